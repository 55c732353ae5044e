namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{

    /// <summary>
    /// Command to set a setting value for a specific axis
    /// Child classes should specify this setting value in CommandString
    /// and if not specified in constructor, the axis must be set
    /// </summary>
    public abstract class ZaberCommandSet : ZaberCommand
    {
        protected override string Command => "set";

        public int? Axis;

        /// <summary>
        /// Whole-device form with no axis, so Axis stays null. The trailing space lets subclasses
        /// append "name value".
        /// </summary>
        protected ZaberCommandSet(ZaberBase device) : base(device)
        {
            CommandString = $"/{device.DeviceId} {Command} ";
        }

        protected ZaberCommandSet(ZaberBase device, int axis) : base(device)
        {
            CommandString = $"/{device.DeviceId} {axis} {Command} ";
            Axis = axis;
        }
    }
}
