/*
 * Per-axis motor settings: direction, limit polarity, currents, starting motion values, microstep
 * resolution, encoder and analog input thresholds.
 */
using Newtonsoft.Json;

namespace Calbetor.Hardware.MotorController.Devices.AllMotion.Configuration
{
	public sealed class EzStepperPerAxisOptions
	{
		/// <summary>
		/// A constant belongs to the type, not to instances, so it is never part of an axis's own
		/// settings.
		/// </summary>
		[JsonIgnore]
		public const int DefaultEncoderRatio = 1000;

		/// <summary>
		/// An axis is enabled unless configuration turns it off; EncoderRatio has no initializer,
		/// so it is zero unless set.
		/// </summary>
		public bool IsEnabled { get; set; } = true;


		public DirectionOfRotation DirectionOfRotation { get; set; }

		public LimitPolarity LimitPolarity { get; set; }

		public bool IsRangeLimited { get; set; }

		public int HoldCurrent { get; set; }

		public int MoveCurrent { get; set; }

		public int StartingVelocity { get; set; }

		public int StartingAcceleration { get; set; }

		public StepsToMicrosteps MicrostepResolution { get; set; }

		public bool HasEncoder { get; set; }

		public int EncoderRatio { get; set; }

		public int Input1AdcThreshold { get; set; }

		public int Input2AdcThreshold { get; set; }
	}
}
