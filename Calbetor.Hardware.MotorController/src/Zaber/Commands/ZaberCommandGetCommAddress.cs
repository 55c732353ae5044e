/*
 * Asks the device for its comm.address setting and parses the reply as a float into Setting,
 * returning whether parsing worked.
 */
namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    /// <summary>
    /// Command to retrieve the communication address of the device
    /// </summary>
    public class ZaberCommandGetCommAddress : ZaberCommand
    {

        protected override string Command => "get";

        public float? Setting;

        public ZaberCommandGetCommAddress(ZaberBase device) : base(device)
        {
            // This text is fixed and carries no device id, so every instance sends the same string
            // whatever device is passed.
            CommandString = $"/get comm.address";
        }

        public override bool HandleResponse(object sender, ZaberReturnValueEventArgs eventArgs)
        {
            // Cleared first so that a reply that fails to parse leaves Setting null and the method
            // returns false.
            Setting = null;

            float settingValue;
            if (!float.TryParse(eventArgs.Response, out settingValue))
                return false;

            Setting = settingValue;
            return true;
        }
    }
}
