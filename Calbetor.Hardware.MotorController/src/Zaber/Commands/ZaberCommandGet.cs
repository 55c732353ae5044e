namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    /// <summary>
    /// Command to retrieve a setting from the device
    /// Specify the axis this command applies to (-1 for whole device)
    /// This custom setting also needs to be parsed from the response,
    /// store it in Setting if successful
    /// </summary>
    public abstract class ZaberCommandGet : ZaberCommand
    {
        /// <summary>
        /// The trailing space lets subclasses append the setting name directly, for example "get
        /// pos".
        /// </summary>
        protected override string Command => "get ";

        public int? Axis;
        public float? Setting;

        protected ZaberCommandGet(ZaberBase device) : base(device)
        {
            CommandString = $"/{device.DeviceId} {Command}";
        }

        /// <summary>
        /// This overload targets one axis. The parameterless one leaves Axis null and addresses the
        /// whole device.
        /// </summary>
        protected ZaberCommandGet(ZaberBase device, int axis) : base(device)
        {
            CommandString = $"/{device.DeviceId} {axis} {Command}";
            Axis = axis;
        }

        public override bool HandleResponse(object sender, ZaberReturnValueEventArgs eventArgs)
        {
            // Setting is cleared first, so a failed parse never leaves the value from an earlier
            // reply.
            Setting = null;

            float settingValue;
            if (!float.TryParse(eventArgs.Response, out settingValue))
                return false;

            Setting = settingValue;
            return true;
        }
    }
}
