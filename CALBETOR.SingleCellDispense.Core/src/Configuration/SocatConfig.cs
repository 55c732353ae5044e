namespace CALBETOR.SingleCellDispense.Core.Configuration
{
    /// <summary>
    /// Socket-link settings. The host and both timeouts have defaults, but ServicePort stays 0
    /// unless the JSON sets it.
    /// </summary>
    public class SocatConfig
    {
        /// <summary>
        /// Generally expected to be 0.0.0.0. The local host that socat uses to expose a port over software.
        /// </summary>
        public string ServiceHost { get; set; } = "0.0.0.0";
        /// <summary>
        /// The port that socat will use to expose over software on the service host
        /// </summary>
        public int ServicePort { get; set; }
        /// <summary>
        /// The amount of time to wait on receives in milliseconds. In UART mode this particularity is less important
        /// and because of the hardware layer vs a middle network communication layer in SOCAT. The whole timeout send and receive
        /// logic might be revisted in the future in this sense.
        /// </summary>
        public int ReceiveTimeoutMs { get; set; } = 1000;
        /// <summary>
        /// The amount of time to wait on sends in milliseconds. In UART mode this particularity is less important
        /// and because of the hardware layer vs a middle network communication layer in SOCAT. The whole timeout send and receive
        /// logic might be revisted in the future in this sense.
        /// </summary>
        public int SendTimeoutMs { get; set; } = 1000;
    }
}
