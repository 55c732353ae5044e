using System.Collections.Generic;
using BioAssemblyBot.Core.ToolSensor;

namespace BioAssemblyBot.Core.Calibration
{
    /// <summary>
    /// Marked Serializable only, with no DataContract, so every public property is serialized by
    /// the default rules.
    /// </summary>
    [System.Serializable]
    public sealed class ToolTcpProxyCalibration
    {
        /// <summary>
        /// Denotes whether or not to use proxied readings
        /// </summary>
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Denotes the source in which tool sensor readings will be retrieved from
        /// </summary>
        public ToolProxySourceType SourceType { get; set; }
        /// <summary>
        /// The host of the system where tool sensor readings will be retrieved from
        /// </summary>
        public string ProxiedHost { get; set; } = "127.0.0.1";
        /// <summary>
        /// The port where the system is expecting tool sensor readings to be retrieved from
        /// </summary>
        public string ProxiedPort { get; set; } = "2843";
        /// <summary>
        /// The list of tools to proxy readings for
        /// </summary>
        /// <remarks>TcpProxyTool's Channel = [0..N] where N ideally matches index</remarks>
        public List<TcpProxyTool> ProxiedTools { get; set; } = new List<TcpProxyTool>();
    }
}
