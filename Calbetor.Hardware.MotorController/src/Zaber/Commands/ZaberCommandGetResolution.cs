namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    /// <summary>
    /// Command type to retrieve the resolution of an axis
    /// </summary>
    public class ZaberCommandGetResolution : ZaberCommandGet
    {
        public ZaberCommandGetResolution(ZaberBase device, int axis) : base(device, axis)
        {
            // Appended after "get ", giving "/{id} {axis} get resolution".
            CommandString += "resolution";
        }
    }
}
