/*
 * Return-to-address command, written as "V<destination>" and counted as four bytes toward program
 * addresses.
 */
using System;

namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands
{
    public sealed class IdeaCommandReturnTo : IdeaCommand
    {
        private const string _symbol = "V";

        public IdeaCommandReturnTo(int destination)
        {
            // The destination must be a multiple of four between 0 and 87036. Example: 40 gives
            // "V40", and 42 throws.
            if (destination < 0 || destination > 87036 || destination % 4 != 0)
            {
                throw new ArgumentException($"Invalid destination '{destination}'.", nameof(destination));
            }

            this.Command = new[] { _symbol + destination };
        }

        public override string Symbol => _symbol;

        public override string[] Command { get; }

        public override byte Length => 4;
    }
}
