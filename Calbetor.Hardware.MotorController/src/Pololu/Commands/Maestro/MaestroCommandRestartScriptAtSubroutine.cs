/*
 * Restarts the device script at a numbered subroutine, sent as a fourth byte after the command; no
 * reply is expected, so a send succeeds once written.
 */
namespace Calbetor.Hardware.MotorController.Devices.Pololu.Commands.Maestro
{
    public class MaestroCommandRestartScriptAtSubroutine : MaestroCommand
    {
        protected override byte Command => 0x27;

        public MaestroCommandRestartScriptAtSubroutine(MaestroBase device, byte subroutineNumber) : base(device)
        {
            FullCommand.Add(PololuProtocolByte);
            FullCommand.Add(device.MaestroDeviceId);
            FullCommand.Add(Command);
            FullCommand.Add(subroutineNumber);
        }

        public override uint ExpectsResponseNumberOfBytes()
        {
            return 0;
        }

        /// <summary>
        /// Returns false, but MaestroBase skips this for zero-byte commands.
        /// </summary>
        public override bool HandleResponse(object sender, MaestroReturnValueEventArgs eventArgs)
        {
            return false;
        }
    }
}
