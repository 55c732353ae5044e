/*
 * Builds a device-wide maxspeed set command with no axis, e.g. "/1 set maxspeed 1000" for device
 * id 1, and accepts any reply.
 */
namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{

    /// <summary>
    /// Command type to set maximum speed
    /// </summary>
    public class ZaberCommandSetMaxSpeed : ZaberCommandSet
    {
        public ZaberCommandSetMaxSpeed(ZaberBase device, int maxSpeed) : base(device)
        {
            CommandString += $"maxspeed {maxSpeed}";
        }

        public override bool HandleResponse(object sender, ZaberReturnValueEventArgs args)
        {
            return true;
        }
    }
}
