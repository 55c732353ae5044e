/*
 * Builds "/{id} {axis} stop" for one axis, records the axis in Axis, and returns true for any
 * reply.
 */
namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    /// <summary>
    /// Command type to stop an axis
    /// </summary>
    public class ZaberCommandStop : ZaberCommand
    {
        public int? Axis = null;

        /// <summary>
        /// The base constructor reads this before the constructor here runs, which works because it
        /// returns a constant.
        /// </summary>
        protected override string Command => "stop";

        public ZaberCommandStop(ZaberBase device, int axis) : base(device)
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
