/*
 * Abort command. It sends the bare symbol as one line, reads no reply, and counts four bytes
 * toward program addresses. Every instance returns the same shared static line array.
 */
namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands
{
    public sealed class IdeaCommandAbort : IdeaCommand
    {
        private const string _symbol = "A";

        private static readonly string[] _command = { _symbol };

        public override string Symbol => _symbol;

        public override string[] Command => _command;

        public override byte Length => 4;
    }
}
