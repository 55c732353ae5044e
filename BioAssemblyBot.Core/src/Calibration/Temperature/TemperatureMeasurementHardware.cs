namespace BioAssemblyBot.Core.Calibration.Temperature
{
    /// <summary>
    /// Enumerates the various hardware that thermistors are connected on to be used for temperature measurement.
    /// </summary>
    public enum TemperatureMeasurementHardware
    {
        /// <summary>
        /// Default value for enum.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Used for the Heating Tool or Heating Incubator
        /// </summary>
        HeatingTool = 1,

        /// <summary>
        /// Used for the Cooling Tool
        /// </summary>
        CoolingTool = 2,

        /// <summary>
        /// Used for the Stage
        /// </summary>
        Stage = 3,

        /// <summary>
        /// Used for the Combination Heating and Cooling tool.
        /// </summary>
        HeatingCoolingTool = 4,

        /// <summary>
        /// Used for the V2 Cooling Tool (same as the original for now)
        /// </summary>
        CoolingV2Tool = 5,

        /// <summary>
        /// Used for the 365nm Heating Ring Light Irradiator
        /// </summary>
        HeatingRingLight365Tool = 6,

        /// <summary>
        /// Used for the Voltron Tool
        /// </summary>
        VoltronTool = 7,

        /// <summary>
        /// Used for the 405nm Heating Ring Light Irradiator
        /// </summary>
        HeatingRingLight405Tool = 8,

        /// <summary>
        /// Used for the Media Container
        /// </summary>
        MediaContainer = 9,

        /// <summary>
        /// Used for the V2 Heat Tool
        /// </summary>
        HeatingV2Tool = 10
    }
}
