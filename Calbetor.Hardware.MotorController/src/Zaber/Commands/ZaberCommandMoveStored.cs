/*
 * Moves an axis to a stored position index: device 1, axis 1 and index 3 give "/1 1 move stored
 * 3".
 */
namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    public class ZaberCommandMoveStored : ZaberCommandMove
    {
        public ZaberCommandMoveStored(ZaberBase device, int axis, int storedPositionIndex) : base(device, axis)
        {
            CommandString += $"stored {storedPositionIndex}";
        }
    }
}
