/*
 * Reads one servo channel's position: the channel number follows the command byte, and the two
 * reply bytes are joined low-first into Position.
 */
namespace Calbetor.Hardware.MotorController.Devices.Pololu.Commands.Maestro
{
    public class MaestroCommandGetPosition : MaestroCommand
    {
        protected override byte Command => 0x10;
        /// <summary>
        /// Null until a two-byte reply is parsed; MaestroBase treats null as a failed read.
        /// </summary>
        public uint? Position;

        public MaestroCommandGetPosition(MaestroBase device, byte servoAddress) : base(device)
        {
            FullCommand.Add(PololuProtocolByte);
            FullCommand.Add(device.MaestroDeviceId);
            FullCommand.Add(Command);
            FullCommand.Add(servoAddress);
        }

        public override uint ExpectsResponseNumberOfBytes()
        {
            return 2;
        }

        public override bool HandleResponse(object sender, MaestroReturnValueEventArgs eventArgs)
        {
            // Anything but exactly two bytes, including extra bytes picked up by the TCP read
            // loop, returns false.
            if (eventArgs.Response.Count != 2)
            {
                return false;
            }

            var byteOne = eventArgs.Response[0];
            var byteTwo = eventArgs.Response[1];
            ConvertTwoBytesToResponse(byteOne, byteTwo, out var posn);
            this.Position = posn;
            return true;
        }
    }
}
