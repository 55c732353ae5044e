/*
 * Whether an axis uses its limit inputs; enabled is value 2, not 1.
 */
namespace Calbetor.Hardware.MotorController.Devices.AllMotion
{
	public enum AxisLimitsMode
	{
		Disabled = 0,
		Enabled = 2
	}
}
