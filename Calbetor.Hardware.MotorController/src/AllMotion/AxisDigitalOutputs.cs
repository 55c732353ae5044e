/*
 * Flag set for four digital outputs of an axis; values combine bitwise.
 */
using System;

namespace Calbetor.Hardware.MotorController.Devices.AllMotion
{
	[Flags]
	public enum AxisDigitalOutputs
	{
		Off = 0,
		One = 1,
		Two = 2,
		Three = 4,
		Four = 8
	}
}
