namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    /// <summary>
    /// Command type to perform an absolute move
    /// </summary>
    public class ZaberCommandMoveAbs : ZaberCommandMove
    {
        /// <summary>
        /// Produces "move abs {value}". The parameter name does not match the absolute move it
        /// builds.
        /// </summary>
        public ZaberCommandMoveAbs(ZaberBase device, int axis, int relativeMovementValue) : base(device, axis)
        {
            CommandString += $"abs {relativeMovementValue}";
        }
    }
}
