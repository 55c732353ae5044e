/*
 * Named low and high states for four inputs on each of four axes. The values follow a digit
 * pattern: the hundreds digit is the axis, the units digit is the input, and the tens digit is 1
 * for High and 0 for Low. So Axis3Input2High is 312, and its Low partner is 302.
 */
namespace Calbetor.Hardware.MotorController.Devices.AllMotion
{
	public enum AxisInputState
	{
		Axis1Input1Low = 101,
		Axis1Input1High = 111,
		Axis1Input2Low = 102,
		Axis1Input2High = 112,
		Axis1Input3Low = 103,
		Axis1Input3High = 113,
		Axis1Input4Low = 104,
		Axis1Input4High = 114,
		Axis2Input1Low = 201,
		Axis2Input1High = 211,
		Axis2Input2Low = 202,
		Axis2Input2High = 212,
		Axis2Input3Low = 203,
		Axis2Input3High = 213,
		Axis2Input4Low = 204,
		Axis2Input4High = 214,
		Axis3Input1Low = 301,
		Axis3Input1High = 311,
		Axis3Input2Low = 302,
		Axis3Input2High = 312,
		Axis3Input3Low = 303,
		Axis3Input3High = 313,
		Axis3Input4Low = 304,
		Axis3Input4High = 314,
		Axis4Input1Low = 401,
		Axis4Input1High = 411,
		Axis4Input2Low = 402,
		Axis4Input2High = 412,
		Axis4Input3Low = 403,
		Axis4Input3High = 413,
		Axis4Input4Low = 404,
		Axis4Input4High = 414,
	}
}
