namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    /// <summary>
    /// A Zaber command that executes a move command.
    /// Implementations should specify in CommandString what type
    /// of move should be performed (absolute, relative, velocity, index)
    /// and the value to move to (depending on move type)
    /// </summary>
    public abstract class ZaberCommandMove : ZaberCommand
    {
        protected override string Command => "move";

        public int? Axis = null;

        protected ZaberCommandMove(ZaberBase device, int axis) : base(device)
        {
            // The trailing space lets subclasses append the move type and its value directly.
            CommandString = $"/{device.DeviceId} {axis} {Command} ";
            Axis = axis;
        }

        /// <summary>
        /// Every reply is accepted, so a move is not checked here.
        /// </summary>
        public override bool HandleResponse(object sender, ZaberReturnValueEventArgs eventArgs)
        {
            return true;
        }
    }
}
