namespace BioAssemblyBot.Core.Calibration.Temperature
{
    /// <summary>
    /// Enumerates the types of offsets for thermistors.
    /// As example, a thermistor on the Cooling Tool will need an offset based on where the tool is.
    /// It may measure a different temperature based on whether the tool is engaged to the arm or in the bay.
    /// </summary>
    public enum TemperatureOffsetType
    {
        /// <summary>
        /// Default value for enum.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Reserved for thermistors that never need an offset applied. Such as the stage thermistor.
        /// </summary>
        None = 1,

        /// <summary>
        /// Reserved for future use.
        /// </summary>
        Stage = 2,

        /// <summary>
        /// Used for the Heating Tool, Cooling Tool or Combination Tool when the tool is currently engaged to the arm.
        /// </summary>
        RobotArm = 3,

        /// <summary>
        /// Used for the Heating Tool, Cooling Tool or Combination Tool when the tool is currently in the storage bay.
        /// </summary>
        StorageBay = 4,

        /// <summary>
        /// Used for the Media Container
        /// </summary>
        MediaContainer = 5
    }
}
