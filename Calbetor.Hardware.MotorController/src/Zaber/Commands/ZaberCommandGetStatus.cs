/*
 * Sends only the device address, e.g. "/1" for device id 1, and treats every reply as handled.
 */
namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    public sealed class ZaberCommandGetStatus : ZaberCommand
    {

        /// <summary>
        /// Empty, so the base constructor leaves CommandString empty until the constructor here
        /// replaces it.
        /// </summary>
        protected override string Command => string.Empty;

        public int? Axis;

        public ZaberCommandGetStatus(ZaberBase device) : base(device)
        {
            CommandString = $"/{device.DeviceId}";
        }

        public override bool HandleResponse(object sender, ZaberReturnValueEventArgs eventArgs)
        {
            return true;
        }
    }
}
