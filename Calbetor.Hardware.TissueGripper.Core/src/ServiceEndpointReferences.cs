/*
 * Relative HTTP route paths, with no host or port, for the tool, stage and inference services,
 * grouped under the prefixes /api/tg/tool, /api/tg/stage and /api/tg/inf. Because they are const,
 * the values are compiled into any assembly that references them, so changing one means rebuilding
 * those assemblies too.
 */
namespace Calbetor.Hardware.TissueGripper.Core
{
    public static class ServiceEndpointReferences
    {
        // Tool
        public const string RunToolPeristalticPump = "/api/tg/tool/pump/run";
        public const string StopToolPeristalticPump = "/api/tg/tool/pump/stop";
        public const string ToggleLights = "/api/tg/tool/lights/toggle";
        public const string GetLightsStatus = "/api/tg/tool/lights/status";
        /// <summary>
        /// Each camera restart route is on the tool or stage service itself, not under /inf.
        /// </summary>
        public const string RestartToolVideoStream = "/api/tg/tool/camera/restart";
        public const string GetToolVersion = "/api/tg/tool/version";
        /// <summary>
        /// The tool and the stage each have matching reboot, time and temperature routes under
        /// their own /host/ segment.
        /// </summary>
        public const string RebootTool = "/api/tg/tool/host/reboot";
        public const string ToolCurrentTimeUTC = "/api/tg/tool/host/time";
        public const string GetToolHostTemp = "/api/tg/tool/host/temp";
        public const string GetJournalEntries = "/api/tg/tool/host/logs";

        // Stage
        public const string GetStageVersion = "/api/tg/stage/version";
        public const string RebootStage = "/api/tg/stage/host/reboot";
        public const string StageCurrentTimeUTC = "/api/tg/stage/host/time";
        public const string GetStageHostTemp = "/api/tg/stage/host/temp";
        public const string RestartStageVideoStream = "/api/tg/stage/camera/restart";

        // Inference
        public const string GetInferenceServiceVersion = "/api/tg/inf/version";

        // Inference > Camera Capture
        public const string GetStageCameraStatus = "/api/tg/inf/camera/stage/status";
        /// <summary>
        /// Camera routes on the inference service put stage or tool before the action, so each
        /// action has a stage twin and a tool twin.
        /// </summary>
        public const string GetToolCameraStatus = "/api/tg/inf/camera/tool/status";
        public const string SaveStageCameraVideo = "/api/tg/inf/camera/stage/video/save";
        public const string SaveToolCameraVideo = "/api/tg/inf/camera/tool/video/save";
        public const string GetStageCameraStill = "/api/tg/inf/camera/stage/still";
        public const string GetToolCameraStill = "/api/tg/inf/camera/tool/still";
        public const string SetStageCameraStreamStatus = "/api/tg/inf/camera/stage/stream";
        public const string SetToolCameraStreamStatus = "/api/tg/inf/camera/tool/stream";
        public const string SetStageCameraProcessStatus = "/api/tg/inf/camera/stage/process";
        public const string SetToolCameraProcessStatus = "/api/tg/inf/camera/tool/process";

        // Inference > Ring Analysis
        public const string GetRingPickupStatus = "/api/tg/inf/camera/tool/ring/pickup/status";
        public const string GetRingPickupAnalysis = "/api/tg/inf/camera/tool/ring/analysis";
        /// <summary>
        /// This is the analysis route with /image appended, and the stack routes follow the same
        /// pattern.
        /// </summary>
        public const string GetLatestRingPickupAnalysisImage = "/api/tg/inf/camera/tool/ring/analysis/image";

        // Inference > Stack Analysis
        public const string GetStageCameraAnalysis = "/api/tg/inf/camera/stage/stack/analysis";
        /// <summary>
        /// Stack analysis sits under the stage camera, while ring analysis above sits under the
        /// tool camera.
        /// </summary>
        public const string GetLatestStackAnalysisImage = "/api/tg/inf/camera/stage/stack/analysis/image";

        // Inference > Bore Alignment
        public const string GetToolCameraOffset = "/api/tg/inf/camera/tool/position";
    }
}
