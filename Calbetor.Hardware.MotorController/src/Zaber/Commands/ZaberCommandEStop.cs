namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    /// <summary>
    /// Command type to set the emergency stop for the device
    /// </summary>
    public class ZaberCommandEStop : ZaberCommand
    {
        protected override string Command => "estop";

        public int? Axis = null;

        /// <summary>
        /// The axis number comes right after the device id, so the estop applies to that single
        /// axis.
        /// </summary>
        public ZaberCommandEStop(ZaberBase device, int axis) : base(device)
        {
            CommandString = $"/{device.DeviceId} {axis} {Command}";
            Axis = axis;
        }

        public override bool HandleResponse(object sender, ZaberReturnValueEventArgs eventArgs)
        {
            return true;
        }
    }
}
