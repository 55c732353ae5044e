namespace Calbetor.Hardware.MotorController.Devices.Pololu.Commands.Maestro
{
    /// <summary>
    /// Builds the six-byte set-speed request for one servo channel; the device sends nothing back.
    /// </summary>
    public class MaestroCommandSetSpeed : MaestroCommand
    {
        protected override byte Command
        {
            get { return 0x07; }
        }

        /// <summary>Instantiates a new instance of the <see cref="MaestroCommandSetSpeed" />
        ///     class.</summary>
        /// <param name="servoAddress">Servo channel number 0 to 30</param>
        /// <param name="speed">Speed value 0 to 65535</param>
        public MaestroCommandSetSpeed(MaestroBase device, byte servoAddress, uint speed)
            : base(device)
        {
            byte lsb;
            byte msb;
            // Speed goes out as two bytes, low first, through the same helper used for
            // acceleration and target.
            ConvertToTwoBytes(speed, out lsb, out msb);

            // The byte order here must match the other channel commands: protocol byte, device id,
            // command, channel, low, high.
            this.FullCommand.Add(PololuProtocolByte);
            this.FullCommand.Add(device.MaestroDeviceId);
            this.FullCommand.Add(Command);
            this.FullCommand.Add(servoAddress);
            this.FullCommand.Add(lsb);
            this.FullCommand.Add(msb);
        }

        public override uint ExpectsResponseNumberOfBytes()
        {
            return 0;
        }

        public override bool HandleResponse(object sender, MaestroReturnValueEventArgs eventArgs)
        {
            // no response bytes, so do not handle
            return false;
        }
    }
}
