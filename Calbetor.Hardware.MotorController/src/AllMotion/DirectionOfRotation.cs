/*
 * Rotation sense for an axis, either default or reversed.
 */
namespace Calbetor.Hardware.MotorController.Devices.AllMotion
{
	public enum DirectionOfRotation
	{
		Default = 0,
		Reversed = 1
	}
}
