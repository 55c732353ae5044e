/*
 * Reads the Maestro error word. It sends the protocol byte, the device number and 0x21, then
 * expects two reply bytes, which HandleResponse joins low-first and stores in Error.
 */
namespace Calbetor.Hardware.MotorController.Devices.Pololu.Commands.Maestro
{
    public class MaestroCommandGetErrors : MaestroCommand
    {
        protected override byte Command => 0x21;

        public MaestroErrorsEnum Error;

        public MaestroCommandGetErrors(MaestroBase device) : base(device)
        {
            FullCommand.Add(PololuProtocolByte);
            FullCommand.Add(device.MaestroDeviceId);
            FullCommand.Add(Command);
        }

        public override uint ExpectsResponseNumberOfBytes()
        {
            return 2;
        }

        public override bool HandleResponse(object sender, MaestroReturnValueEventArgs eventArgs)
        {
            // A reply of any other length returns false and leaves Error at its previous value, so
            // callers must check the result before reading Error.
            if (eventArgs.Response.Count != 2)
            {
                return false;
            }

            var byteOne = eventArgs.Response[0];
            var byteTwo = eventArgs.Response[1];
            ConvertTwoBytesToResponse(byteOne, byteTwo, out var posn);
            this.Error = (MaestroErrorsEnum) (int) posn;
            return true;
        }
    }
}
