using System;
using System.Xml.Serialization;
using BioAssemblyBot.Core.Physical.Dispenser;

namespace BioAssemblyBot.Core.Calibration
{
	/// <summary>
	/// Dispenser connection and pressure settings; values missing from the XML keep the defaults
	/// set in the initializers and the constructor.
	/// </summary>
	[Serializable]
	public class DispenserCalibration
	{
		[XmlAttribute]
		public DispenserType Type { get; set; }

		[XmlAttribute]
		public string Host { get; set; }

		[XmlAttribute]
		public int Port { get; set; }

		[XmlAttribute]
		public int Port2 { get; set; }

		[XmlAttribute]
		public double MaximumPressure { get; set; }

		[XmlAttribute]
		public double MinimumPressure { get; set; }

		/// <summary>
		/// An initializer default of 100 applies whenever the attribute is absent from the stored
		/// XML.
		/// </summary>
		[XmlAttribute]
		public double PressureOffThreshold { get; set; } = 100.0;

		/// <summary>
		/// The number of seconds to wait after resetting the dispense hardware.
		/// </summary>
		public int ResetHardwareWaitTimeInSeconds { get; set; } = 65;

		//This is cached readonly data that should not change without user informaiton.
		//True is warnings
		//And False is errors

		[XmlAttribute]
		public bool WarnOnPressureProblems { get; set; }

		[XmlAttribute]
		public bool FlipOutputs { get; set; }

		public DispenserCalibration()
		{
			// Pressure problems are reported as warnings unless the stored XML sets this to false,
			// which turns them into errors.
			WarnOnPressureProblems = true;
			FlipOutputs = false;
		}

		#region Pressure Monitoring - Errors and Warnings

		/// <summary>
		/// The interval in milliseconds during which always-on pressure monitoring takes
		/// place (see <see cref="Core.Physical.Dispenser.IDispenseControl.PressureWithinPermissibleBounds"/>).
		/// </summary>
		[XmlAttribute]
		public int PressureMonitoringIntervalMilliseconds { get; set; } = 5000;

		/// <summary>
		/// The number of logged pressure values kept.
		/// - At a 5000 ms monitoring interval, a 60-minute period
		///		holds 720 value points.
		/// </summary>
		[XmlAttribute]
		public int PressureMonitoringLogCapacity { get; set; } = 720;
        #endregion
    }
}
