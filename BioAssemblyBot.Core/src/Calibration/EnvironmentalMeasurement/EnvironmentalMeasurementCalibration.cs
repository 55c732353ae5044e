using System;

namespace BioAssemblyBot.Core.Calibration.EnvironmentalMeasurement
{
	/// <summary>
	/// Root object for the environmental sensor settings; it always starts with a non-null network
	/// object.
	/// </summary>
	[Serializable]
	public sealed class EnvironmentalMeasurementCalibration
	{
		/// <summary>
		/// Describes extensions of the Explore IR networking environment.
		/// </summary>
		public ExplorIrNetworkCalibration ExplorIrNetwork { get; set; } = new ExplorIrNetworkCalibration();
	}
}
