using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CALBETOR.SingleCellDispense.Core.Configuration
{
    /// <summary>
    /// Serial-link settings. Parity and StopBits are kept as strings, so a value that isn't a valid
    /// enum name only fails when it is turned into the serial port's enum.
    /// </summary>
    public class UartConfig
    {
        /// <summary>
        /// The Linux port as seen by the operating system.
        /// On the TTP Ventus, this will almost always be /dev/ttyS0
        /// </summary>
        public string PortName { get; set; } = "/dev/ttyS0";
        /// <summary>
        /// Defaults to communications to 115200
        /// </summary>
        public int BaudRate { get; set; } = 115200;
        /// <summary>
        /// Defaults to communicationg without Parity bits
        /// </summary>
        public string Parity { get; set; } = "None";
        /// <summary>
        /// Defaults to 8 data bits
        /// </summary>
        public int DataBits { get; set; } = 8;
        /// <summary>
        /// Describes the number of stops bits of the serial interface, defaults to 1 stop bit
        /// </summary>
        public string StopBits { get; set; } = "One";
        /// <summary>
        /// Used for Ventus, as we are using their communications kit, and we are in point to point state
        /// we need to keep this flow despite using no flow control. It is recommended you do not change this.
        /// Defaults to enabled
        /// </summary>
        public bool RtsEnable { get; set; } = true;
        /// <summary>
        /// The amount of time to wait on receives in milliseconds. Defaults to 1000
        /// </summary>
        public int ReceiveTimeoutMs { get; set; } = 1000;
        /// <summary>
        /// The amount of time to wait on sends in milliseconds. Defaults to 1000
        /// </summary>
        public int SendTimeoutMs { get; set; } = 1000;
    }
}
