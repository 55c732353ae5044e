/*
 * Limit handling modes; 3 and 5 are the sums of the single modes they name.
 */
namespace Calbetor.Hardware.MotorController.Devices.AllMotion
{
	public enum LimitMode
	{
		Unlimited = 0,
		LimitSensors = 1,
		OverloadReporting = 2,
		LimitSensorsAndOverloadReporting = 3,
		PositionalCorrection = 4,
		LimitSensorsAndPositionalCorrection = 5
	}
}
