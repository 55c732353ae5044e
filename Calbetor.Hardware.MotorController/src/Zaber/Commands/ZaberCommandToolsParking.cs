namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    /// <summary>
    /// Command type to park or unpark the device
    /// If powerOn is true, this command will unpark the motor
    /// If powerOn is false, this command will park the motor
    /// </summary>
    public class ZaberCommandToolsParking : ZaberCommand
    {
        protected override string Command => "tools parking";

        public ZaberCommandToolsParking(ZaberBase device, bool powerOn) : base(device)
        {
            // The trailing space separates the subcommand.
            CommandString = $"/{device.DeviceId} {Command} ";
            // A true value unparks the motor and a false value parks it.
            if (powerOn)
            {
                CommandString += "unpark";
                return;
            }

            CommandString += "park";
        }

        public override bool HandleResponse(object sender, ZaberReturnValueEventArgs eventArgs)
        {
            return true;
        }
    }
}
