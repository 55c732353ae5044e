/*
 * Sends the whole device home with a three-byte frame carrying no channel, and expects no reply.
 */
namespace Calbetor.Hardware.MotorController.Devices.Pololu.Commands.Maestro
{
    public class MaestroCommandGoHome : MaestroCommand
    {
        protected override byte Command => 0x22;

        public MaestroCommandGoHome(MaestroBase device) : base(device)
        {
            FullCommand.Add(PololuProtocolByte);
            FullCommand.Add(device.MaestroDeviceId); 
            FullCommand.Add(Command);
        }

        public override uint ExpectsResponseNumberOfBytes()
        {
            return 0;
        }

        /// <summary>
        /// The send paths in MaestroBase return true before reaching this, since zero reply bytes
        /// are expected.
        /// </summary>
        public override bool HandleResponse(object sender, MaestroReturnValueEventArgs eventArgs)
        {
            return false;
        }
    }
}
