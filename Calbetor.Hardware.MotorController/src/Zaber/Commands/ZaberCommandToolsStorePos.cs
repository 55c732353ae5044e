/*
 * Asks the device to store a position for an axis, e.g. "/1 1 tools storepos 5000", and parses the
 * integer reply into AbsolutePosition.
 */
namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    public class ZaberCommandToolsStorePos : ZaberCommand
    {
        protected override string Command => "tools storepos";
        protected int? AbsolutePosition;

        public ZaberCommandToolsStorePos(ZaberBase device, int axis, int positionToStore) : base(device)
        {
            CommandString = $"/{device.DeviceId} {axis} {Command} {positionToStore}";
        }

        public override bool HandleResponse(object sender, ZaberReturnValueEventArgs eventArgs)
        {
            // Cleared first, so a non-integer reply leaves it null and the method returns false.
            AbsolutePosition = null;
            int storedPosition;
            if (!int.TryParse(eventArgs.Response, out storedPosition))
                return false;
            AbsolutePosition = storedPosition;
            return true;
        }
    }
}
