/*
 * Asks the whole device, not one channel, whether servos are moving: the frame carries no channel
 * byte, and the single reply byte sets IsMoving.
 */
namespace Calbetor.Hardware.MotorController.Devices.Pololu.Commands.Maestro
{
    public class MaestroCommandGetMovingState : MaestroCommand
    {
        protected override byte Command => 0x13;

        /// <summary>
        /// Stays null until a valid reply is parsed.
        /// </summary>
        public bool? IsMoving;

        public MaestroCommandGetMovingState(MaestroBase device) : base(device)
        {
            this.FullCommand.Add(this.PololuProtocolByte);
            this.FullCommand.Add(device.MaestroDeviceId);
            this.FullCommand.Add(this.Command);
        }

        public override uint ExpectsResponseNumberOfBytes()
        {
            return 1;
        }

        public override bool HandleResponse(object sender, MaestroReturnValueEventArgs eventArgs)
        {
            if (eventArgs.Response.Count != 1)
            {
                return false;
            }

            var movingStatusByte = eventArgs.Response[0];
            // Only 0x00 and 0x01 are accepted; any other byte returns false and leaves IsMoving
            // null or at its earlier value.
            if (movingStatusByte != 0x00 && movingStatusByte != 0x01)
            {
                return false;
            }

            this.IsMoving = movingStatusByte == 0x01;
            return true;
        }
    }
}
