namespace BioAssemblyBot.Core
{
    /// <summary>
    /// The calibration file versions at which CalibrationValues.ForceUpdate runs an upgrade step,
    /// in ascending order. BioAssemblyBotCalibration is the version a new calibration starts at and
    /// matches the assembly version of this library.
    /// </summary>
    public static class AppVersions
    {
        public const string MigratePhysicalObjects = "1.1.0.0";
        public const string AlignStorageBayToEvanthe = "1.2.0.0";
        public const string MigrateForPBR = "1.3.0.0";
        public const string AmbientBayToolIdentification = "1.4.0.0";
        public const string AmbientBayLargeCapacityToolIdentification = "1.5.0.0";
        public const string AlignStorageBayToEvanthe_Series400 = "1.6.0.0";
        public const string AlignFordwardLargeCapacity = "1.7.0.0";
        public const string MigrateMissingIOs = "1.8.0.0";
        public const string AlignQuaviDexLinkLayoutA = "1.9.0.0";
        public const string BioAssemblyBotCalibration = "1.9.0.0";
    }
}
