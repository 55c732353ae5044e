namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    /// <summary>
    /// Command type to retrieve the min limit for a given axis
    /// </summary>
    public class ZaberCommandGetLimitMin : ZaberCommandGet
    {
        public ZaberCommandGetLimitMin(ZaberBase device, int axis) : base(device, axis)
        {
            // Appended after "get ", giving "/{id} {axis} get limit.min".
            CommandString += "limit.min";
        }
    }
}
