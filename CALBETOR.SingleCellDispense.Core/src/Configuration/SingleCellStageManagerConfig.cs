namespace CALBETOR.SingleCellDispense.Core.Configuration
{
    // JSON deserialization creates/sets the properties
    #pragma warning disable CS8618
    public class SingleCellStageManagerConfig
    {
        /// <summary>
        /// Version of the current configuration
        /// </summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// The ventus max power text
        /// </summary>
        public float TTPVentusMaxPower { get; set; }

        /// <summary>
        /// Client configuration for the TTP Ventus pump
        /// </summary>
        public TTPVentusClientConfig TTPVentusConfig { get; set; } = new TTPVentusClientConfig();

        /// <summary>
        /// The port of the camera stream
        /// </summary>
        public int CameraStreamPort { get; set; } = 8888;

        /// <summary>
        /// Explicit parameterless constructor for deserialization. The initialisers still set
        /// TTPVentusConfig to a fresh instance and CameraStreamPort to 8888.
        /// </summary>
        public SingleCellStageManagerConfig() {}
    }
    #pragma warning restore CS8618
}
