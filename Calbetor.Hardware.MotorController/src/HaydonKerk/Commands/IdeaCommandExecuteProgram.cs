/*
 * Program-execute command: the symbol followed by a program name padded to exactly ten characters.
 * It reads no reply and, with no Length override, adds zero bytes in address sums.
 */
using System;

namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands
{
    public sealed class IdeaCommandExecuteProgram : IdeaCommand
    {
        private const string _symbol = "m";

        public IdeaCommandExecuteProgram(string programName)
        {
            if (string.IsNullOrWhiteSpace(programName)) { throw new ArgumentNullException(nameof(programName)); }
            // Capping the name at ten characters means the padded name is always exactly ten wide.
            // Example: "home" becomes "mhome" followed by six spaces.
            if (programName.Length > 10) { throw new ArgumentException("Invalid program name '" + programName + "'.", nameof(programName)); }

            this.Command = new[] { _symbol + programName.PadRight(10) };
        }

        public override string Symbol => _symbol;

        public override string[] Command { get; }
    }
}
