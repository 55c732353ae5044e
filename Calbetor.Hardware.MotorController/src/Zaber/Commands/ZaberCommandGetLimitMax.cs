namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    /// <summary>
    /// Command type to retrieve the max limit for a given axis
    /// </summary>
    public class ZaberCommandGetLimitMax : ZaberCommandGet
    {
        public ZaberCommandGetLimitMax(ZaberBase device, int axis) : base(device, axis)
        {
            // Appended after "get ", giving "/{id} {axis} get limit.max".
            CommandString += "limit.max";
        }
    }
}
