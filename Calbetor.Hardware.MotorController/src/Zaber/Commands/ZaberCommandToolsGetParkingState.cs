/*
 * Queries the device's parking state and maps the reply text to ZaberParkingState. It returns
 * whether the reply was recognised.
 */
namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
    /// <summary>
    /// Command type to retrieve the parking state of the device
    /// A response of 0 means unparked, 1 means parked
    /// </summary>
    public class ZaberCommandToolsGetParkingState : ZaberCommand
    {
        protected override string Command => "tools parking state";
        protected ZaberParkingState ParkingState;

        /// <summary>
        /// Protected, so only a derived class can create this command.
        /// </summary>
        protected ZaberCommandToolsGetParkingState(ZaberBase device) : base(device)
        {
            CommandString = $"/{device.DeviceId} {Command}";
        }

        public override bool HandleResponse(object sender, ZaberReturnValueEventArgs eventArgs)
        {
            // Reset before matching, so an unrecognised or null reply leaves Unknown and returns
            // false. A reply of "0" gives Unparked and "1" gives Parked.
            ParkingState = ZaberParkingState.Unknown;
            switch (eventArgs.Response)
            {
                case "0":
                    ParkingState = ZaberParkingState.Unparked;
                    break;
                case "1":
                    ParkingState = ZaberParkingState.Parked;
                    break;
                default:
                    return false;
            }
            return true;
        }
    }
}
