/*
 * Label command: the symbol followed by a name padded to ten characters, counted as twelve bytes
 * toward program addresses.
 */
using System;

namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands
{
    public sealed class IdeaCommandLabel : IdeaCommand
    {
        private const string _symbol = "B";

        public IdeaCommandLabel(string name)
        {
            // Null, empty or whitespace-only names throw. Names longer than ten characters are
            // kept whole.
            if (string.IsNullOrWhiteSpace(name)) { throw new ArgumentNullException(nameof(name)); }

            this.Command = new[] { _symbol + name.PadRight(10) };
        }

        public override string Symbol => _symbol;

        public override string[] Command { get; }

        public override byte Length => 12;
    }
}
