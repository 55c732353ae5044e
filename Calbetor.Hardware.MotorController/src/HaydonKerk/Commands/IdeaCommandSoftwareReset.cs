/*
 * Software reset: sends the bare symbol with no reply and, with no Length override, adds zero
 * bytes in program address sums.
 */
namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands
{
    public sealed class IdeaCommandSoftwareReset : IdeaCommand
    {
        private const string _symbol = "R";

        private static readonly string[] _command = { _symbol };

        public override string Symbol => _symbol;

        public override string[] Command => _command;
    }
}
