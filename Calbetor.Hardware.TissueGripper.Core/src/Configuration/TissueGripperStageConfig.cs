/*
 * Stage settings: a version string defaulting to empty and a camera port defaulting to 8888.
 */
namespace Calbetor.Hardware.TissueGripper.Core.Configuration
{
    public class TissueGripperStageConfig
    {
        public string Version { get; set; } = string.Empty;

        // Camera Configuration
        public int CameraPort { get; set; } = 8888;
    }
}
