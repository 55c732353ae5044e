/*
 * Microstep resolutions; the values are implicit ordinals 0 to 3, not divisors.
 */
namespace Calbetor.Hardware.MotorController.Devices.AllMotion
{
	public enum StepsToMicrosteps
	{
		OneTo2,
		OneTo8,
		OneTo16,
		OneTo256
	}
}
