/*
 * Tool settings: pump pins, version string and camera port.
 */
using System;

namespace Calbetor.Hardware.TissueGripper.Core.Configuration
{
    public sealed class TissueGripperToolConfig
    {
        /// <summary>
        /// Has no initializer, so it is null until assigned.
        /// </summary>
        public PeristalticPumpConfig PumpConfig { get; set; }

        public string Version { get; set; } = string.Empty;

        // Camera Configuration
        public int CameraPort { get; set; } = 8888;
    }
}
