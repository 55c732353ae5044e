/*
 * Parking state of a device; zero means not yet known.
 */
namespace Calbetor.Hardware.MotorController.Devices.Zaber.Commands
{
	public enum ZaberParkingState
	{
		Unknown = 0,
		Parked = 1,
		Unparked = 2
	}
}
