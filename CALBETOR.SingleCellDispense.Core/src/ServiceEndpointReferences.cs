/*
 * Holds the service routes as constant relative paths, grouped into regions by purpose. Each path
 * starts with /api/ followed by one of three segments: scd, inference or stage. No host or port is
 * stored here, so each path has to be joined with an address that comes from elsewhere. Region
 * labels do not always match the segment, so read the path itself rather than its region when
 * working out which service a call reaches.
 */
using System;

namespace CALBETOR.SingleCellDispense.Core
{
    /// <summary>
    /// A singular place to keep all of our api references in a constant/global way. It can be easy to 
    /// mix up endpoints since they feel so redundant if not stored this way. Especially since the 
    /// Single Cell Detection (SCD) & Single Cell Inference (SCI) are two logical separate services that
    /// run on the same image.
    /// </summary>
    public static class ServiceEndpointReferences
    {
        //
        // Single Cell Detection
        //

        #region Common

        public const string Ping = "/api/scd/ping";
        /// <summary>
        /// Distinct from DetectionServiceInitialize, whose path sits under the inference segment
        /// rather than scd.
        /// </summary>
        public const string InitializeTool = "/api/scd/init";
        public const string OverridePressureSettings = "/api/scd/pressure/override";
        public const string Aspirate = "/api/scd/aspirate";
        public const string Dispense = "/api/scd/dispense";
        public const string DispenseEvent = "/api/scd/dispense/event";
        /// <summary>
        /// Shares the impedance capture prefix with CaptureImpedanceDataStart and
        /// CaptureImpedanceDataStop in the host region.
        /// </summary>
        public const string GetImpedanceData = "/api/scd/impedance/capture/data";
        /// <summary>
        /// Tool-side pump data; GetStageManagerPumpData uses the same suffix under the stage
        /// segment.
        /// </summary>
        public const string GetPumpData = "/api/scd/pump/capture/data";
        public const string GetProtocolLogData = "/api/scd/protocol/capture/data";
        /// <summary>
        /// Uses the scd segment; IsDetectionServiceBusy uses the inference segment with the same
        /// busy suffix.
        /// </summary>
        public const string IsToolBusy = "/api/scd/busy";
        public const string DispenseCalibrate = "/api/scd/dispense/calibrate";
        /// <summary>
        /// Although listed under Common, this path and the focus and alignment paths below use the
        /// inference segment, not scd.
        /// </summary>
        public const string ShowLightTowerDetectionROI = "/api/inference/tip/roi/view";
        public const string ShowToolCameraCellDetectionROI = "/api/scd/camera/tip/roi/view";
        public const string GetCurrentFrameFocusScore = "/api/inference/stream/frame/focus";
        public const string GetCurrentFrameAlignment = "/api/inference/stream/frame/alignment";
        public const string ShowCurrentFrameAlignment = "/api/inference/stream/frame/alignment/view";
        
        #endregion
        
        #region AirKnife Service Calls
        
        /// <summary>
        /// The air knife and pump capture paths in this region all use the stage segment.
        /// </summary>
        public const string RunAirKnife = "/api/stage/airknife/run";
        public const string StartAirKnife = "/api/stage/airknife/start";
        public const string StopAirKnife = "/api/stage/airknife/stop";
        public const string GetStageManagerPumpData = "/api/stage/pump/capture/data";
        
        #endregion
        
        #region Lights Service Calls
        
        /// <summary>
        /// All light and color paths use the stage segment.
        /// </summary>
        public const string ToggleLights = "/api/stage/lights/toggle";
        public const string GetLightsStatus = "/api/stage/lights/status";
        public const string GetColor = "/api/stage/lights/getcolor";
        public const string SetColor = "/api/stage/lights/setcolor";
        public const string SetColorRange = "/api/stage/lights/setcolorrange";

        #endregion

        #region Stage Camera Settings Service Calls

        /// <summary>
        /// Stage counterpart of CameraSettings, which uses the scd segment with the same camera
        /// settings suffix.
        /// </summary>
        public const string StageCameraSettings = "/api/stage/camera/settings";

        #endregion
        
        #region Tool Camera Settings Service Calls
        
        public const string CameraSettings = "/api/scd/camera/settings";
        /// <summary>
        /// Shares its suffix with StageManagerRestartVideoStream, which sits under the stage
        /// segment instead.
        /// </summary>
        public const string RestartVideoStream = "/api/scd/camera/restart";
        public const string GetCameraStillImage = "/api/scd/camera/image";
        public const string ReadBarcodesFromCamera = "/api/scd/camera/barcode";
        
        #endregion
        
        #region Host Service Calls
        
        public const string GetToolVersion = "/api/scd/version";
        public const string GetToolStatus = "/api/scd/status";
        public const string ValvePinsState = "/api/scd/valve/pins";
        public const string SetValvesForDispensing = "/api/scd/valve/dispense";
        public const string SetValvesForAspiration = "/api/scd/valve/aspirate";
        public const string SetValvesForAtmosphere = "/api/scd/valve/atmosphere";
        /// <summary>
        /// Same path string as SetAtmospherePressureState below, so the constant alone does not
        /// tell those two calls apart.
        /// </summary>
        public const string GetAtmosphericPressure = "/api/scd/pressure/atmosphere";
        public const string ReadCurrentPressure = "/api/scd/pressure/current";
        public const string SetTargetPressureState = "/api/scd/pressure/target";
        public const string SetAtmospherePressureState = "/api/scd/pressure/atmosphere";
        public const string ApplyHoldingPressure = "/api/scd/pressure/holding";
        /// <summary>
        /// Start and stop pairs for impedance and pump capture; the matching data paths are
        /// GetImpedanceData and GetPumpData in Common.
        /// </summary>
        public const string CaptureImpedanceDataStart = "/api/scd/impedance/capture/start";
        public const string CaptureImpedanceDataStop = "/api/scd/impedance/capture/stop";
        public const string CapturePumpDataStart = "/api/scd/pump/capture/start";
        public const string CapturePumpDataStop = "/api/scd/pump/capture/stop";
        /// <summary>
        /// Tool host reboot path; StageManagerReboot is its stage counterpart.
        /// </summary>
        public const string RebootTool = "/api/scd/host/reboot";
        public const string ToolCurrentTimeUTC = "/api/scd/host/time";
        /// <summary>
        /// Nests DetectionMode inside a class, so CellTrackerConfig refers to it as
        /// CellTrackingDetectionMode.DetectionMode.
        /// </summary>
        public const string GetJournalEntries = "/api/scd/host/journal/{type}";
        public const string GetRunningServices = "/api/scd/host/services";
        public const string GetHostTemp = "/api/scd/host/temp";
        public const string RotateJournalLogs = "/api/scd/host/flushjournal";

        #endregion

        //
        // Single Cell Inference
        //

        #region Stage
        #region Detection Service Calls
        
        public const string CellExitTipTrigger =  "/api/scd/detection/trigger";
        
        #endregion
        
        #region Inference Service Calls
        
        /// <summary>
        /// Unlike CellExitTipTrigger just above, which uses the scd segment, every path in this
        /// region uses the inference segment.
        /// </summary>
        public const string IsDetectionServiceBusy = "/api/inference/busy";
        public const string DetectionServiceInitialize = "/api/inference/init";
        public const string ResetTrackedCells = "/api/inference/tracking/reset";
        public const string StartStreamingVideo = "/api/inference/stream/start";
        public const string StopStreamingVideo = "/api/inference/stream/stop";
        public const string StartProcessingVideo = "/api/inference/process/start";
        public const string StopProcessingVideo = "/api/inference/process/stop";
        public const string NotifyNewCellEvent = "/api/inference/notify/impedance";
        public const string CellDetectionROI = "/api/inference/tip/roi";
        public const string DetectCellDetectionROI = "/api/inference/tip/roi/detect";
        public const string GetCurrentFrame = "/api/inference/stream/frame";
        public const string ListLatestDispenseImages = "/api/inference/dispense/image";
        /// <summary>
        /// The {imageName} placeholder has to be replaced with an image name before the path is
        /// requested.
        /// </summary>
        public const string GetDispenseImage = "/api/inference/dispense/image/{imageName}";
        public const string FixImageShift = "/api/inference/stream/alignment/fix";
        public const string StartCapturingRawVideo = "/api/inference/stream/raw/start";
        public const string StopCapturingRawVideo = "/api/inference/stream/raw/stop";

        #endregion
        #endregion

        #region Stage Manager Common
        /// <summary>
        /// These stage paths mirror the scd version, status, camera restart, reboot, time and
        /// temperature paths under the stage segment.
        /// </summary>
        public const string GetStageManagerVersion = "/api/stage/version";
        public const string GetStageManagerStatus = "/api/stage/status";
        public const string StageManagerRestartVideoStream = "/api/stage/camera/restart";
        public const string StageManagerReboot = "/api/stage/host/reboot";
        public const string StageManagerCurrentTimeUTC = "/api/stage/host/time";
        public const string GetStageManagerHostTemp = "/api/stage/host/temp";
        #endregion
    }
}
