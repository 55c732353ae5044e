using System;

namespace BioAssemblyBot.Core.Calibration.RobotCalibration
{
    /// <summary>
    /// Input Channels for the Robot Arm.
    /// </summary>
    [Serializable]
    public enum RobotInputDigitalEnum
    {
        /// <summary>
        /// Indicates the y-axis of the displacement tool, when not aligned with the stage, will engage this sensor.
        /// </summary>
        DisplacementTool = -1001,

        /// <summary>
        /// Indicates the y-axis of the tip sensor.
        /// </summary>
        TipDetect = -1002,

        /// <summary>
        /// A channel whose name the file does not know; the MigrateMissingIOs upgrade removes it.
        /// </summary>
        Unknown = -9998,
    }
}
