/*
 * Declares a single-cell tool: power on and off, initialization with an IPhysicalProvider, a move
 * to the stage camera with autofocus, and aspirate, dispense and calibration calls. Many Try
 * methods return a success flag, alone or in a tuple with a response. Event count and thresholds
 * appear both as SetInitializationRequest arguments and as nullable properties. Impedance,
 * pump-pressure and protocol-log data are queried from a UTC start time. Two bool events report
 * when power on and power off complete.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CALBETOR.Core.Geometry;
using Calbetor.Data.SingleCell.ToolPath;
using CALBETOR.SingleCellDispense.Core.Models;
using CALBETOR.SingleCellDispense.Core.Models.Responses;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.SingleCell
{
    public interface ISingleCellProvider
    {
        Task PowerOnAsync(CancellationToken cancellationToken);
        Task PowerOffAsync();
        Task InitializeAsync(IPhysicalProvider physical, CancellationToken cancellationToken);

        /// <summary>
        /// Returns a bool, a string and a Point3d together rather than one response object.
        /// </summary>
        Task<(bool, string, Point3d)> TryMoveToStageCameraAndAutofocusAsync(
            CancellationToken cancellationToken);

        /// <summary>
        /// Takes the token first; thresholds are ints and the holding pressure is a float in
        /// millibar, as its name gives.
        /// </summary>
        Task SetInitializationRequest(
            CancellationToken cancellationToken,
            int numEvents,
            int lowerEventThreshold,
            int upperEventThreshold,
            bool hasTipExtension,
            float holdingPressureMbar);

        /// <summary>
        /// Read back here and set through SetSingleCellDetectionCameraSamplingPoint, which also
        /// takes an IEventSender.
        /// </summary>
        SixAxisPoint GetSingleCellDetectionCameraSamplingPoint();

        string GetSingleCellStageCameraImagePath();

        /// <summary>
        /// The impedance, pump-pressure and log path getters each take a folderDate string; the
        /// stage camera image path takes none.
        /// </summary>
        string GetImpedancePath(string folderDate);

        string GetPumpPressurePath(string folderDate);

        string GetLogPath(string folderDate);

        void SetSingleCellDetectionCameraSamplingPoint(IEventSender eventSender, SixAxisPoint samplingPoint);

        int TimeoutMs { get; set; }

        Task ShutdownAsync();

        Task<bool> TryPingAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Attempts to aspirate cells. Because aspirate is aborted via robot alarm detect function, it is run as a background task to avoid timeouts.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="numSeconds">Number seconds timeout.</param>
        /// <param name="shouldHaveEvents">Whether the detected cell impedance counter should have events.</param>
        /// <param name="topLevelPathStartTimeUtc">The UTC time at the start of the overall print</param>
        Task<AspirateEventResponse> TryAspirateAsync(CancellationToken cancellationToken, double numSeconds, bool shouldHaveEvents, DateTime topLevelPathStartTimeUtc);

        /// <summary>
        /// All three tuning values are nullable, so a caller may pass null for any of them; the
        /// result pairs a success flag with the calibration response.
        /// </summary>
        Task<(bool, DispenseCalibrateResponse)> TryDispenseCalibrateAsync(
            float? dispenseTimeSeconds,
            float? dispensePressureMbar,
            int? binSize,
            CancellationToken cancellationToken);

        /// <summary>
        /// Well column and row default to -1 when omitted, and overrideSuccess defaults to false.
        /// </summary>
        Task<WrappedDispenseEventResponse> TryDispenseMaterialAsync(
            CancellationToken cancellationToken,
            Guid guid,
            float pressureMbar,
            DateTime topLevelPathStartTimeUtc,
            bool hasTipExtension,
            AspirateOrDispenseLocation dispenseLocation,
            int wellColumn = -1,
            int wellRow = -1,
            string wellName = "",
            bool overrideSuccess = false);

        /// <summary>
        /// Timed dispense taking seconds as a double and pressure as a float; it returns only a
        /// bool, with no event data.
        /// </summary>
        Task<bool> TryDispenseAsync(CancellationToken cancellationToken, double numSeconds, float pressureMillibar);

        /// <summary>
        /// Takes the same well arguments as TryDispenseMaterialAsync, but its override flag is a
        /// nullable bool and the result is a tuple, not a wrapped response.
        /// </summary>
        Task<(bool, DispenseEventResponse)> TryDispenseWithEventsAsync(
            CancellationToken cancellationToken,
            Guid guid,
            float pressureMbar,
            bool hasTipExtension,
            AspirateOrDispenseLocation dispenseLocation,
            int wellColumn = -1,
            int wellRow = -1,
            string wellName = "",
            bool? dispenseSuccessOverridenToFailure = false);

        Task<ToolStatusResponse> GetInternalHardwareStatus(
            CancellationToken cancellationToken);

        Task<bool> TryWaitForIdleAsync(
            CancellationToken cancellationToken);

        Task<int> GetNoiseLevelThresholdAsync();

        int GetMaxAllowedMaterialExtrusionFailures();
        int GetNumberOfFailedMaterialExtrusionsPerClog();
        int GetMaxAllowedMaterialRecognitionFailures();

        /// <summary>
        /// All three metric queries take a UTC start time and an isDispense flag that defaults to
        /// true; only impedance and log queries accept an optional dispense event list.
        /// </summary>
        Task<ImpedanceMetricResponse> GetImpedanceDataAsync(
            CancellationToken cancellationToken,
            DateTime startTimeUtc,
            List<DispenseEvent> dispenseEvents = null,
            bool isDispense = true);

        Task<PumpPressureMetricResponse> GetPumpPressureDataAsync(
            CancellationToken cancellationToken,
            DateTime startTimeUtc,
            bool isDispense = true);

        Task<LogMessageMetricResponse> GetProtocolLogDataAsync(
            CancellationToken cancellationToken,
            DateTime startTimeUtc,
            List<DispenseEvent> dispenseEvents = null,
            bool isDispense = true);

        /// <summary>
        /// Nullable, so an unset value is null rather than zero; they match the int arguments of
        /// SetInitializationRequest.
        /// </summary>
        int? NumberOfEvents { get; set; }
        int? LowerEventThreshold { get; set; }
        int? UpperEventThreshold { get; set; }
        bool HasTipExtension { get; set; }
        IPhysicalProvider PhysicalProvider { get; set; }
        int MaximumPowerOnTime();
        bool GetHardwareSimulated();

        void SetHardwareSimulated(bool isSimulated);
        /// <summary>
        /// Speed is read through this nullable property and written through SetRobotSpeed.
        /// </summary>
        SingleCellToolSpeed? GetRobotSpeed { get; }
        void SetRobotSpeed(SingleCellToolSpeed speed);
        bool PowerState();

        /// <summary>
        /// Captures the top-down image of the single cell tool tip.
        /// </summary>
        /// <returns>The single cell tool snapshot.</returns>
        Task<CameraSnapshot> CaptureSingleCellToolSnapshotAsync();
        event EventHandler<bool> PowerOnComplete;
        event EventHandler<bool> PowerOffComplete;
    }
}
