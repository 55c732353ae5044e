namespace CALBETOR.SingleCellDispense.Core.Configuration
{
    /// <summary>
    /// SOCAT is zero, so a client config that omits the type uses the socket settings.
    /// </summary>
    public enum CommunicationType
    {
        SOCAT = 0,
        UART = 1
    }

    /// <summary>
    /// Holds both link settings, but DesiredCommunicationType picks which one applies. The other
    /// may be left null.
    /// </summary>
    public class ClientConfig
    {
        /// <summary>
        /// Describes whether the client should use SOCAT or UART based communication
        /// </summary>
        public CommunicationType DesiredCommunicationType { get; set; }
        /// <summary>
        /// Read when DesiredCommunicationType is SOCAT.
        /// </summary>
        public SocatConfig SocatConfig { get; set; }
        /// <summary>
        /// Read when DesiredCommunicationType is UART.
        /// </summary>
        public UartConfig UartConfig { get; set; }
    }
}
