namespace Calbetor.Hardware.MotorController.Devices.Pololu.Commands.Maestro
{
    /// <summary>
    /// Builds the six-byte set-target request for one servo channel; the device sends nothing back.
    /// </summary>
    public class MaestroCommandSetTarget : MaestroCommand
    {
        protected override byte Command
        {
            get { return 0x04; }
        }

        /// <summary>Instantiates a new instance of the <see cref="MaestroCommandSetTarget" />
        ///     class, which sets a position (or more correctly in the case
        ///     of non-continuous-rotation servos, a target.</summary>
        /// <param name="servoAddress">Servo channel number 0 to 30</param>
        /// <param name="target">Target value</param>
        public MaestroCommandSetTarget(MaestroBase device, byte servoAddress, uint target)
            : base(device)
        {
            byte lsb;
            byte msb;
            // The target is split into two bytes by the shared helper, so its range is bounded by
            // what that split can carry.
            ConvertToTwoBytes(target, out lsb, out msb);

            // Low byte is sent before high byte; swapping them would move the servo to a different
            // target.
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
