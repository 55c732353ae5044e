namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    /// <summary>
    /// ZaberCommand to set the peak current to run device at.
    /// Value must be between 0-[maximum current for this device]
    /// </summary>
    public class ZaberCommandSetRunCurrent : ZaberCommandSet
    {
        /// <summary>
        /// The value is not checked against MaximumRunCurrent here, so callers must keep it in
        /// range.
        /// </summary>
        public ZaberCommandSetRunCurrent(ZaberBase device, int runCurrent) : base(device)
        {
            CommandString += $"driver.current.run {runCurrent}";
        }

        public override bool HandleResponse(object sender, ZaberReturnValueEventArgs args)
        {
            return true;
        }
    }
}
