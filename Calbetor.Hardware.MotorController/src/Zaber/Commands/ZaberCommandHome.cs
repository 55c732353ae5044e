/*
 * Builds a home command for one axis, e.g. "/1 2 home" for device 1 and axis 2. It keeps the axis
 * in Axis and accepts any reply without parsing it.
 */
namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    /// <summary>
    /// Command to send to home an axis
    /// </summary>
    public class ZaberCommandHome : ZaberCommand
    {

        protected override string Command => "home";

        public int? Axis = null;

        public ZaberCommandHome(ZaberBase device, int axis) : base(device)
        {
            CommandString = $"/{device.DeviceId} {axis} {Command}";
            Axis = axis;
        }

        public override bool HandleResponse(object sender, ZaberReturnValueEventArgs eventArgs)
        {
            return true;
        }
    }
}
