/*
 * Sets the current position to a given value as "Z<position>", counted as twelve bytes. There is
 * no range check, so -500 gives "Z-500".
 */
namespace Calbetor.Hardware.MotorController.Devices.HaydonKerk.Commands
{
    public sealed class IdeaCommandSetPositionAs : IdeaCommand
    {
        private const string _symbol = "Z";

        public IdeaCommandSetPositionAs(long position)
        {
            this.Command = new[] { _symbol + position };
        }

        public override string Symbol => _symbol;

        public override string[] Command { get; }

        public override byte Length => 12;
    }
}
