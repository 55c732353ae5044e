/*
 * Device-name command: the symbol followed by the name padded to ten characters, counted as twelve
 * bytes toward program addresses.
 */
using System;

namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands
{
    public sealed class IdeaCommandDeviceName : IdeaCommand
    {
        private const string _symbol = "n";

        public IdeaCommandDeviceName(string name)
        {
            // Null, empty and whitespace-only names all throw ArgumentNullException.
            if (string.IsNullOrWhiteSpace(name)) { throw new ArgumentNullException(nameof(name)); }

            // Names longer than ten characters are not cut. Shorter names are padded with spaces
            // to ten.
            this.Command = new[] { _symbol + name.PadRight(10) };
        }

        public override string Symbol => _symbol;

        public override string[] Command { get; }

        public override byte Length => 12;
    }
}
