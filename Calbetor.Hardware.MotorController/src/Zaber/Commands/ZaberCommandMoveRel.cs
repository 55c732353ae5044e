namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    /// <summary>
    /// Command type to perform a relative move
    /// </summary>
    public class ZaberCommandMoveRel : ZaberCommandMove
    {
        /// <summary>
        /// Produces "move rel {value}". The parameter name does not match the relative move it
        /// builds.
        /// </summary>
        public ZaberCommandMoveRel(ZaberBase device, int axis, int absoluteMovementValue) : base(device, axis)
        {
            CommandString += $"rel {absoluteMovementValue}";
        }
    }
}
