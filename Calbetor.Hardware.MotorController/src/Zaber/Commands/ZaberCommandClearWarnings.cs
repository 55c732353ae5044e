namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    /// <summary>
    /// Command type to clear all warning queues for the device, and reset all warning flags
    /// </summary>
    public class ZaberCommandClearWarnings : ZaberCommand
    {

        protected override string Command => "warnings clear";

        /// <summary>
        /// This constructor is protected, so the command can only be created through a subclass.
        /// </summary>
        protected ZaberCommandClearWarnings(ZaberBase device) : base(device)
        {
            CommandString = $"/{device.DeviceId} {Command}";
        }

        public override bool HandleResponse(object sender, ZaberReturnValueEventArgs eventArgs)
        {
            int responseVal;
            // Success requires a reply that parses as an integer equal to zero. Text that does not
            // parse, or any other number, returns false.
            if (!int.TryParse(eventArgs.Response, out responseVal))
                return false;

            return responseVal == 0;
        }
    }
}
