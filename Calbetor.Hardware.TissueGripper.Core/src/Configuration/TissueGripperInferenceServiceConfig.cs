/*
 * Settings for the inference service: a scale for each camera, network addresses and ports for the
 * stage manager and the tool, camera stream client options, paths for saved and debug videos, and
 * a debug video toggle. String properties default to empty rather than null, and properties with
 * no initializer default to zero or false.
 */
namespace Calbetor.Hardware.TissueGripper.Core.Configuration
{
    public class TissueGripperInferenceServiceConfig
    {
        public string Version { get; set; } = string.Empty;

        public float BoreCameraPixelsPerMillimeter { get; set; } = 18;
        public float SideCameraPixelsPerMillimeter { get; set; } = 6.8f;

        public string TissueGripperStageManagerServiceAddress { get; set; } = "10.253.0.201";
        public int TissueGripperStageManagerServicePort { get; set; } = 5006;
        /// <summary>
        /// Both video stream ports default to 8888, the same default as CameraPort in the stage and
        /// tool configs.
        /// </summary>
        public int TissueGripperStageManagerVideoStreamPort { get; set; } = 8888;

        public string TissueGripperToolAddress { get; set; } = "10.253.0.200";
        public int TissueGripperToolPort { get; set; } = 5000;
        public int TissueGripperToolVideoStreamPort { get; set; } = 8888;

        // Camera Stream Client Configuration Parameters
        public int RotateStageCameraFrame { get; set; }
        public int RotateToolCameraFrame { get; set; }
        public int CameraStreamBufferOffset { get; set; }
        public bool ShowDebugWindow { get; set; }

        public string SavedVideosPath { get; set; } = string.Empty;
        public int RecordedVideoMaxFrameLength { get; set; }

        public string DebugBoreVideoPath { get; set; } = string.Empty;
        public string DebugSideVideoPath { get; set; } = string.Empty;

        // Operation Toggles
        public bool DebugVideoModeEnabled { get; set; }
    }
}
