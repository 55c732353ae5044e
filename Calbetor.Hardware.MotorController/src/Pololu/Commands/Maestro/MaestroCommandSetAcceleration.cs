using Calbetor.Hardware.Devices;

namespace Calbetor.Hardware.MotorController.Devices.Pololu.Commands.Maestro
{
    /// <summary>
    /// Builds the six-byte set-acceleration request for one servo channel; the device sends nothing
    /// back.
    /// </summary>
    public class MaestroCommandSetAcceleration : MaestroCommand
    {
        protected override byte Command
        {
            get { return 0x09; }
        }

        /// <summary>Instantiates a new instance of the <see cref="MaestroCommandSetAcceleration" />
        ///     class.</summary>
        /// <param name="servoAddress">Servo channel number 0 to 30</param>
        /// <param name="acceleration">Acceleration value 0 to 65535</param>
        public MaestroCommandSetAcceleration(MaestroBase device, byte servoAddress, uint acceleration)
            : base(device)
        {
            byte lsb;
            byte msb;
            // The value is split into a low and a high byte, so only values that fit in the split
            // survive; see the helper for how larger values are cut.
            ConvertToTwoBytes(acceleration, out lsb, out msb);

            // Order is fixed by the protocol: protocol byte, device id, command, channel, then low
            // byte before high byte.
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
