namespace CALBETOR.SingleCellDispense.Core.Configuration
{
    // JSON deserialization creates/sets the properties
    #pragma warning disable CS8618
    public sealed class TTPVentusClientConfig : ClientConfig
    {
        /// <summary>
        /// Per-phase pump settings. The Dispense, Aspirate and Holding properties each hold one,
        /// and any of them is null if its JSON section is missing.
        /// </summary>
        public sealed class PumpConfig
        {
            /// <summary>
            /// The target pressure to pull
            /// </summary>
            public float Pressure_mbar { get; set; }
            /// <summary>
            /// Gains are whole numbers. JSON values with fractions will not fit an int.
            /// </summary>
            public int PID_P { get; set; }
            /// <summary>
            /// Integral gain. It defaults to 0 when omitted.
            /// </summary>
            public int PID_I { get; set; }
            /// <summary>
            /// Derivative gain. It defaults to 0 when omitted.
            /// </summary>
            public int PID_D { get; set; }
        }
        
        /// <summary>
        /// Configuration for the dispense pump pressure
        /// </summary>
        public PumpConfig Dispense { get; set; }

        /// <summary>
        /// How long in milliseconds to wait after setting the pump to vent after
        /// pressure source has been removed. This is a min just to give the pump time to stabilize.
        /// Defaults to 100ms.
        /// </summary>
        public int PostAtmosphereDelay { get; set; } = 100;

        /// <summary>
        /// Configuration for the aspirate pump pressure
        /// </summary>
        public PumpConfig Aspirate { get; set; }
        /// <summary>
        /// Configuration for the holding pump pressure
        /// </summary>
        public PumpConfig Holding { get; set; }

        /// <summary>
        /// How long in milliseconds to wait to give atmospheric setting time, if pump is in low state, before setting valves back for aspirate in stop forced mode.
        /// Defaults to 100ms.
        /// </summary>
        public int StopDispenseDelay { get; set; } = 100;
    }
    #pragma warning restore CS8618
}
