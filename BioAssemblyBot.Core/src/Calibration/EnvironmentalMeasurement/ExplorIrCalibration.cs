/*
 * Holds the settings for one ExplorIr unit: an id and a display label for each of its seven
 * measurement channels, plus an enable flag and an address. Each channel id starts as a new Guid,
 * so two freshly constructed units never share ids. A deserialized copy keeps its own ids when the
 * serializer assigns the stored values.
 */
using System;

namespace BioAssemblyBot.Core.Calibration.EnvironmentalMeasurement
{
	[Serializable]
	public sealed class ExplorIrCalibration
	{
		public Guid CarbonDioxideSensorId { get; set; } = Guid.NewGuid();
		public string CarbonDioxideSensorLabel { get; set; } = "CO₂";
		public Guid TemperatureSensorId { get; set; } = Guid.NewGuid();
		public string TemperatureSensorLabel { get; set; } = "Temperature";
		public Guid RelativeHumiditySensorId { get; set; } = Guid.NewGuid();
		public string RelativeHumiditySensorLabel { get; set; } = "RH";
		public Guid BarometricPressureSensorId { get; set; } = Guid.NewGuid();
		public string BarometricPressureSensorLabel { get; set; } = "Barometric";
		public Guid AuxiliaryTemperatureSensorId { get; set; } = Guid.NewGuid();
		public string AuxiliaryTemperatureSensorLabel { get; set; } = "Aux-Temperature";
		public Guid AuxiliaryRelativeHumiditySensorId { get; set; } = Guid.NewGuid();
		public string AuxiliaryRelativeHumiditySensorLabel { get; set; } = "Aux-RH";
		public Guid AuxiliaryBarometricPressureSensorId { get; set; } = Guid.NewGuid();
		public string AuxiliaryBarometricPressureSensorLabel { get; set; } = "Aux-Barometric";

		/// <summary>
		/// These have no initializer, so a new unit starts disabled at address 0.
		/// </summary>
		public bool IsEnabled { get; set; }
		public int Address { get; set; }
	}
}
