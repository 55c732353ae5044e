namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    /// <summary>
    /// Command to retrieve all warnings that are flagged in a device's warning queue
    /// </summary>
    public class ZaberCommandWarnings : ZaberCommand
    {
        protected override string Command => "warnings";

        public ZaberCommandWarnings(ZaberBase device) : base(device)
        {
            CommandString = $"/{device.DeviceId} {Command}";
        }

        /// <summary>
        /// Every reply is accepted, and the warning flags are not parsed here.
        /// </summary>
        public override bool HandleResponse(object sender, ZaberReturnValueEventArgs eventArgs)
        {
            return true;
        }
    }
}
