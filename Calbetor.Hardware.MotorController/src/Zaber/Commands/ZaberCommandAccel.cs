/*
 * Builds a set command for the device's accel setting and accepts any reply. With device id 1 and
 * 500, CommandString becomes "/1 set accel 500".
 */
namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    public class ZaberCommandAccel : ZaberCommandSet
    {
        public ZaberCommandAccel(ZaberBase device, int maxAcceleration) : base(device)
        {
            CommandString += string.Format("accel {0}", maxAcceleration);
        }

        public override bool HandleResponse(object sender, ZaberReturnValueEventArgs args)
        {
            return true;
        }
    }
}
