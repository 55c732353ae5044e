/*
 * Builds the frame that stops the device's running script. The frame holds three bytes: the
 * protocol byte, the device's own ID and the command byte. It carries no data bytes and expects
 * zero response bytes.
 */
using Calbetor.Hardware.Devices;

namespace Calbetor.Hardware.MotorController.Devices.Pololu.Commands.Maestro
{
    public class MaestroCommandStopScript : MaestroCommand
    {
        protected override byte Command
        {
            get { return 0x24; }
        }

        /// <summary>Instantiates a new instance of the <see cref="MaestroCommandStopScript" />
        ///     class.</summary>
        public MaestroCommandStopScript(MaestroBase device)
            : base(device)
        {
            // The order is protocol byte, device ID, then command. This matches the other commands
            // in this set, which then append channel and data bytes.
            this.FullCommand.Add(PololuProtocolByte);
            this.FullCommand.Add(device.MaestroDeviceId);
            this.FullCommand.Add(Command);
        }

        public override uint ExpectsResponseNumberOfBytes()
        {
            return 0;
        }

        /// <summary>
        /// Returning false tells the caller this command consumed nothing from the received bytes.
        /// </summary>
        public override bool HandleResponse(object sender, MaestroReturnValueEventArgs eventArgs)
        {
            // no response bytes, so do not handle
            return false;
        }
    }
}
