/*
 * Wait-for-move command: the bare symbol as one line, no reply read, counted as four bytes toward
 * program addresses.
 */
namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands
{
    public sealed class IdeaCommandWaitForMove : IdeaCommand
    {
        private const string _symbol = "F";

        private static readonly string[] _command = { _symbol };

        public override string Symbol => _symbol;

        public override string[] Command => _command;

        public override byte Length => 4;
    }
}
