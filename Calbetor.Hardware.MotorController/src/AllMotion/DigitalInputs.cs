using System;

namespace Calbetor.Hardware.MotorController.Devices.AllMotion
{
	/// <summary>
	/// Bit flags decoded from the decimal digital input reply.
	/// </summary>
	[Flags]
	public enum DigitalInputs
	{
		/// <summary>
		/// None of the inputs.
		/// </summary>
		Off = 0,

		/// <summary>
		/// The general-purpose switch 1.
		/// </summary>
		Switch1 = 1,

		/// <summary>
		/// The general-purpose switch 2.
		/// </summary>
		Switch2 = 2,

		/// <summary>
		/// The home switch.
		/// </summary>
		Home = 4,

		/// <summary>
		/// The limit switch.
		/// </summary>
		UpperLimit = 8
	}
}
