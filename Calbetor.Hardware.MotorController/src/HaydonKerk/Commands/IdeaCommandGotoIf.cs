/*
 * Conditional jump command. It writes a program address and the combined condition flags as
 * "L<destination>,<flags>" and counts eight bytes toward program addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands
{
    public sealed class IdeaCommandGotoIf : IdeaCommand
    {
        private const string _symbol = "L";

        public IdeaCommandGotoIf(int destination, IEnumerable<IdeaIoCondition> conditions)
        {
            // The destination must be a multiple of four between 0 and 86012. Example: 8 passes
            // and 10 throws. The Length values shown for the commands are all multiples of four,
            // so offsets from AddressOf pass this check.
            if (destination < 0 || destination > 86012 || destination % 4 != 0)
            {
                throw new ArgumentException($"Invalid destination: '{destination}'.", nameof(destination));
            }

            // The conditions are ORed together as 16-bit flags, and an empty sequence yields 0.
            // Example: two conditions with values 1 and 4 give 5. A null sequence throws.
            var io = conditions.Aggregate((ushort)0, (current, condition) => (ushort)(current | (ushort)condition));

            this.Command = new[] { $"{_symbol}{destination},{io}" };
        }

        public override string Symbol => _symbol;

        public override string[] Command { get; }

        public override byte Length => 8;
    }
}
