namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    /// <summary>
    /// Command type to set the comm.alert setting
    /// If communication alerts are enabled, the device will send back a reply when it is reset
    /// </summary>
    public class ZaberCommandSetCommAlert : ZaberCommandSet
    {
        /// <summary>
        /// Produces "comm.alert 1" when alertOn is true and "comm.alert 0" when it is false. Every
        /// reply is accepted.
        /// </summary>
        public ZaberCommandSetCommAlert(ZaberBase device, bool alertOn) : base(device)
        {
            CommandString += "comm.alert";
            if (alertOn)
            {
                CommandString += " 1";
                return;
            }

            CommandString += " 0";
        }

        public override bool HandleResponse(object sender, ZaberReturnValueEventArgs eventArgs)
        {
            return true;
        }
    }
}
