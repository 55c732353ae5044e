namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    /// <summary>
    /// Command type to perform a velocity move
    /// </summary>
    public class ZaberCommandMoveVel : ZaberCommandMove
    {
        /// <summary>
        /// Sends a velocity move. The value's sign selects the direction.
        /// </summary>
        public ZaberCommandMoveVel(ZaberBase device, int axis, int velocity) : base(device, axis)
        {
            CommandString += $"vel {velocity}";
        }
    }
}
