/*
 * Asks the device whether its script is running; the one-byte reply sets IsScriptRunning, and
 * MicroMaestro6.IsMoving relies on it.
 */
namespace Calbetor.Hardware.MotorController.Devices.Pololu.Commands.Maestro
{
    public class MaestroCommandGetScriptStatus : MaestroCommand
    {
        protected override byte Command => 0x2E;

        public bool? IsScriptRunning;

        public MaestroCommandGetScriptStatus(MaestroBase device) : base(device)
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
            // Only 0x00 and 0x01 are accepted; others return false and leave IsScriptRunning
            // unset.
            if (movingStatusByte != 0x00 && movingStatusByte != 0x01)
            {
                return false;
            }

            // The mapping is inverted relative to GetMovingState: 0x00 gives true and 0x01 gives
            // false.
            this.IsScriptRunning = movingStatusByte == 0x00;
            return true;
        }
    }
}
