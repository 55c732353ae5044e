namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    /// <summary>
    /// Command type to retrieve the position of an axis
    /// </summary>
    public class ZaberCommandGetPos : ZaberCommandGet
    {
        public ZaberCommandGetPos(ZaberBase device, int axis) : base(device, axis)
        {
            // Appended after "get ", giving "/{id} {axis} get pos".
            CommandString += "pos";
        }
    }
}
