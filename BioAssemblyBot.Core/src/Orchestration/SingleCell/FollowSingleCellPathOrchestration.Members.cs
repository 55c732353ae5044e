using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CALBETOR.Core.Geometry;
using CALBETOR.SingleCellDispense.Core.Models;
using CALBETOR.SingleCellDispense.Core.Models.Responses;
using Calbetor.Data.SingleCell;
using Calbetor.Data.SingleCell.ToolPath;
using BioAssemblyBot.Core.Containers;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.SingleCell.Enums;
using BioAssemblyBot.Core.SingleCellStageProvider;
using log4net;

namespace BioAssemblyBot.Core.Orchestration.SingleCell
{
    /// <summary>
    /// The constructor the factory calls and the members the other pieces of the class call and no
    /// piece holds.
    /// </summary>
    public sealed partial class FollowSingleCellPathOrchestration : PrintStateOrchestration
    {
        /// <summary>
        /// The coordinate space the single-cell tool moves in (the other pieces pass 1).
        /// </summary>
        private enum RoboticArm
        {
            Pipette = 1
        }

        private readonly bool _powerHigh;
        private readonly string _barcode;
        private readonly int? _startingWayPointIndex;
        private readonly int? _endingWayPointIndex;
        private readonly int? _numberOfEventsOverride;
        private readonly int? _lowerEventThresholdOverride;
        private readonly int? _upperEventThresholdOverride;
        private readonly bool? _hasTipExtensionOverride;
        private readonly float? _pressureOverride;
        private readonly float? _durationOverride;

        // Run settings the factory does not hand on: no iteration cap, plate-type filter, stage
        // scan, alternate impedance, sub-region or exposure slider position.
        private readonly int? _maxIterations;
        private readonly int? _plateType;
        private readonly bool _stageCameraScanEnabled;
        private readonly bool? _isStageImagingCancelled;
        private readonly double? _cameraExposureSliderPosition;
        private readonly object _pipettingToolManager;
        // No temperature unit is handed on, so the wait on it (.7) has nothing to wait on.
        private readonly ISingleCellProvider _tacanProvider;
        private readonly EventHandler<BeforeCallOfNextTipAsyncEventArgs> _beforeFinalCallOfNextTipAsyncIsInvoked;

        private readonly List<SingleCellWellWorkflowExecutionResult> _completedSingleCellWellActionWorkflowResults = new List<SingleCellWellWorkflowExecutionResult>();
        private readonly HashSet<string> _microplatesInUse = new HashSet<string>();
        private DateTime _runStartTimeUtc = DateTime.UtcNow;

        public FollowSingleCellPathOrchestration(
            IRobotProvider robot,
            IPhysicalProvider physical,
            ISingleCellProvider singleCell,
            ISingleCellStageProvider singleCellStage,
            TipStationData tipStationData,
            IEventSender eventSender,
            string pathName,
            bool useHighPower,
            string barcode,
            int? overrideStartingWayPointIndex = null,
            int? overrideEndingWayPointIndex = null,
            int? overrideNumberOfEvents = null,
            int? overrideLowerEventThreshold = null,
            int? overrideUpperEventThreshold = null,
            bool? overrideHasTipExtension = null,
            float? overrideDispensePressureMbar = null,
            float? overrideAspirateTimeSeconds = null)
            : base(robot, "Follow Single Cell Path")
        {
            _logger = LogManager.GetLogger(typeof(FollowSingleCellPathOrchestration));
            _robotProvider = robot;
            _physicalProvider = physical;
            _singleCellProvider = singleCell;
            _singleCellStageProvider = singleCellStage;
            _tipStationData = tipStationData;
            _eventSender = eventSender;
            PathName = pathName;
            _powerHigh = useHighPower;
            _barcode = barcode;
            _startingWayPointIndex = overrideStartingWayPointIndex;
            _endingWayPointIndex = overrideEndingWayPointIndex;
            _numberOfEventsOverride = overrideNumberOfEvents;
            _lowerEventThresholdOverride = overrideLowerEventThreshold;
            _upperEventThresholdOverride = overrideUpperEventThreshold;
            _hasTipExtensionOverride = overrideHasTipExtension;
            _pressureOverride = overrideDispensePressureMbar;
            _durationOverride = overrideAspirateTimeSeconds;
        }

        /// <summary>
        /// The last stage grid image the run captured; null outside the scan.
        /// </summary>
        public Bitmap LastGeneratedStageGridImage { get; private set; }

        /// <summary>
        /// No sub-region is chosen, so the path without one is followed.
        /// </summary>
        public string SubRegionName { get; }

        /// <summary>
        /// No CSV batch impedance is set, so the way point's pressure is used.
        /// </summary>
        private double? AlternateImpedance { get; }

        /// <summary>
        /// The tool reads no force, so the factor leaves the dispense unchanged.
        /// </summary>
        private double DispenseForceSensingFactor => 1.0;

        /// <summary>
        /// The tip station the path names first, else the first one stored.
        /// </summary>
        private TipStation GetSingleCellTipStation()
        {
            List<TipStation> tipStations = TipStationData.GetTipStations();

            string named = File.Exists(Paths.SingleCellPathData)
                ? GetToolPathData().WayPoints.Select(w => w.TipStationName).FirstOrDefault(n => !string.IsNullOrEmpty(n))
                : null;

            return tipStations.FirstOrDefault(t => t.Name == named) ?? tipStations.FirstOrDefault();
        }

        /// <summary>
        /// The robot is readied and the tool must answer before anything moves.
        /// </summary>
        private async Task PerformPreRunAsync()
        {
            Robot.PrepareToMove();

            if (!await _singleCellProvider.TryPingAsync(_orchestrationCancellationTokenToUse).ConfigureAwait(false))
            {
                throw new InvalidOperationException("The single cell tool does not answer.");
            }
        }

        private bool MoveToInitialHeight()
        {
            MoveUpToSafeZHeight();

            return Robot.GetFullPositionAsSixAxisPoint(1).XYZ.Z >= Robot.GetSafety(1).XYZ.Z;
        }

        /// <summary>
        /// The microplates the way points name, as stored; a plate no file holds fails the run.
        /// </summary>
        private Task<List<Microplate>> PrepareRequiredMicroplatesAsync(SingleCellPathData singleCellPathData, CancellationToken cancellationToken)
        {
            List<Microplate> stored = MicroplateData.GetMicroplates();
            List<Microplate> microplates = new List<Microplate>();

            foreach (string name in singleCellPathData.WayPoints.Select(w => w.MicroplateName).Where(n => !string.IsNullOrEmpty(n)).Distinct())
            {
                Microplate microplate = stored.FirstOrDefault(m => m.Name == name);

                if (microplate == null)
                {
                    throw new KeyNotFoundException("Microplate not found: " + name);
                }

                microplates.Add(microplate);
            }

            return Task.FromResult(microplates);
        }

        private Task<List<TipStation>> GetTipWashConfigurationAsync(List<Microplate> microplates)
        {
            return Task.FromResult(TipStationData.GetTipStations());
        }

        /// <summary>
        /// Follows the workflow from its top level; the start time is the one the well records
        /// count from.
        /// </summary>
        private Task ExecuteWorkflowAsync(SingleCellWorkflow rootWorkflow,
            DateTime orchestrationStartTimeUtc,
            SingleCellWorkflow workflow,
            SingleCellPathData singleCellPathData,
            List<Microplate> microplates,
            List<TipStation> tipStations,
            CancellationToken cancellationToken)
        {
            _runStartTimeUtc = orchestrationStartTimeUtc;

            return FollowPathAsync(rootWorkflow, Guid.NewGuid(), null, workflow ?? rootWorkflow, microplates, tipStations, cancellationToken);
        }

        /// <summary>
        /// The robot has no halt command; motion ends when the robot comes to rest.
        /// </summary>
        private void StopMotion()
        {
            Robot.WaitForStop();
        }

        private Task<bool> WaitForPipetteArmToStopAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() => Robot.WaitForStop(), cancellationToken);
        }

        /// <summary>
        /// The X offset of the waste nozzle from the station's action point: none is calibrated.
        /// </summary>
        private float GetWasteStationXOffset()
        {
            return 0f;
        }

        /// <summary>
        /// The way points marked as the lower left of the stage.
        /// </summary>
        private static bool LowerLeftFlag(SingleCellWayPoint wayPoint)
        {
            return wayPoint.IsLowerLeft;
        }

        /// <summary>
        /// Robot point labels: the travel point is the labelled point raised to safety height.
        /// </summary>
        private bool GetZTravelHeightKey(string key, out SixAxisPoint travelLocation, out SixAxisPoint currentSafeHeight)
        {
            travelLocation = null;
            currentSafeHeight = Robot.GetPoint(key, 1);

            if (currentSafeHeight == null)
            {
                return false;
            }

            travelLocation = new SixAxisPoint(currentSafeHeight);
            travelLocation.XYZ.Z = Math.Max(travelLocation.XYZ.Z, Robot.GetSafety(1).XYZ.Z);

            return true;
        }

        private async Task<bool> InitializeFocusYStageAsync(CancellationToken cancellationToken)
        {
            return await _singleCellStageProvider.CaptureFocusYScoreAsync(cancellationToken).ConfigureAwait(false) != null;
        }

        /// <summary>
        /// A tip station needs at least one row and column and its corner tips.
        /// </summary>
        private static bool IsTipStationInvalid(TipStation tipStation, out string error)
        {
            error = null;

            if (tipStation.RowCount < 1 || tipStation.ColumnCount < 1)
            {
                error = $"{tipStation.Name} has {tipStation.RowCount} rows and {tipStation.ColumnCount} columns.";
            }
            else if (tipStation.FirstTipLocation == null
                || (tipStation.RowCount * tipStation.ColumnCount > 1 && tipStation.LastTipLocation == null)
                || (tipStation.RowCount > 1 && tipStation.ColumnCount > 1 && tipStation.FirstRowLastTipLocation == null))
            {
                error = $"{tipStation.Name} lacks a corner tip location.";
            }

            return error != null;
        }

        private void MoveStageCameraExposureSlider(double? position)
        {
            throw new NotSupportedException($"The stage camera has no exposure slider (position {position}).");
        }

        /// <summary>
        /// After the user's OK the head is turned back and the tool returns to where it was, then
        /// power and speed are restored.
        /// </summary>
        private void OnManualTipAccessResponse(string response, bool? previousPowerHigh, SingleCellToolSpeed? previousRobotSpeed,
            SixAxisPoint previousPosition, SixAxisPoint rotatedPosition)
        {
            if (!Robot.SetAbsoluteOrientation(previousPosition.UVW, 1) || !Robot.MoveToPointContinuousPath(previousPosition, 1))
            {
                _logger.Error("Returning the tool from the manual access position failed.");
            }

            if (previousPowerHigh.HasValue)
            {
                Robot.PowerHigh = previousPowerHigh.Value;
            }

            if (previousRobotSpeed.HasValue)
            {
                ChangeSpeed(previousRobotSpeed.Value);
            }
        }

        private void SetSuckAndBlow()
        {
            _logger.Info("The single cell tool has no suck and blow setting.");
        }

        /// <summary>
        /// The waste station sweep from the action point.
        /// </summary>
        private void PerformPostDispenseMotion(CancellationToken cancellationToken, SixAxisPoint actionPosition)
        {
            DispenseIntoWasteStationUsingSweep(cancellationToken, actionPosition);
        }

        private void PerformTipStationToolDipShakeWorkflow(CancellationToken cancellationToken, SixAxisPoint approachPosition, int overallWayPointIndex)
        {
            FollowPath(cancellationToken, approachPosition, 1);
        }

        private void PerformTipStationToolSlowMotionWorkflow(CancellationToken cancellationToken, SixAxisPoint approachPosition, int overallWayPointIndex)
        {
            FollowClogBurstPath(cancellationToken, approachPosition, 1);
        }

        /// <summary>
        /// Flushes the tool at the wash station for the duration and pressure given.
        /// </summary>
        private async Task<bool> CouldPerformTipStationToolWash(CancellationToken cancellationToken, double duration, float pressureMbar,
            string microplateName, Guid guid, AspirateOrDispenseLocation location)
        {
            return await DispenseForDurationAsync(cancellationToken, duration, pressureMbar, microplateName, guid, location).ConfigureAwait(false);
        }

        /// <summary>
        /// Pressure dispense for a number of seconds; the outcome is sent as a timed dispense.
        /// </summary>
        private async Task<bool> DispenseForDurationAsync(CancellationToken cancellationToken, double numberOfSeconds, float pressureMbar,
            string microplateName, Guid guid, AspirateOrDispenseLocation location)
        {
            DateTime startTime = DateTime.UtcNow;

            bool status = await _singleCellProvider.TryDispenseAsync(cancellationToken, numberOfSeconds, pressureMbar).ConfigureAwait(false);

            FireOnUpdate(new DispenseTimedToolStatusEventArgs(Status, microplateName, guid, status, location, startTime, DateTime.UtcNow - startTime));

            return status;
        }

        /// <summary>
        /// Dispenses the way point's events at the current position.
        /// </summary>
        private Task<WrappedDispenseEventResponse> DispenseEventsAsync(CancellationToken cancellationToken, SingleCellWayPoint wayPoint, int numberOfEvents,
            string microplateName, string wasteStationName, string washStationName, double duration, double approachDistance, float pressureMbar, Guid runId)
        {
            return _singleCellProvider.TryDispenseMaterialAsync(cancellationToken, Guid.NewGuid(), pressureMbar, _runStartTimeUtc,
                _singleCellProvider.HasTipExtension, AspirateOrDispenseLocation.Unknown, wellName: microplateName ?? string.Empty);
        }

        private Task<WrappedDispenseEventResponse> WrappedDispenseEvent(CancellationToken cancellationToken, SingleCellWayPoint wayPoint, int numberOfEvents,
            string microplateName, string wasteStationName, string washStationName, double duration, double approachDistance, float pressureMbar,
            DateTime startTimeUtc, AspirateOrDispenseLocation location, int trialNumber, int numberOfTrials, string imageCoordFilename, bool overrideSuccess)
        {
            return _singleCellProvider.TryDispenseMaterialAsync(cancellationToken, Guid.NewGuid(), pressureMbar, startTimeUtc,
                _singleCellProvider.HasTipExtension, location, trialNumber, numberOfTrials, imageCoordFilename, overrideSuccess);
        }

        private Task<WrappedDispenseEventResponse> PerformDispenseEventAsync(CancellationToken cancellationToken, Guid guid, string microplateName,
            float knownWellSurfaceZ, DateTime startTimeUtc, bool setFluorescenceWhileScanning, AspirateOrDispenseLocation location,
            int wellRow, int wellColumn, string wellName, bool overrideSuccess)
        {
            return _singleCellProvider.TryDispenseMaterialAsync(cancellationToken, guid, ReadOnlyCalibration.SingleCell.TipExtensionWorkflowDispenseIntoWasteStationPressureInMillibar,
                startTimeUtc, _singleCellProvider.HasTipExtension, location, wellColumn, wellRow, wellName, overrideSuccess);
        }

        /// <summary>
        /// Tip extension: down to the well, dispense, the well's state sent, back up.
        /// </summary>
        private async Task PerformWellDispenseCALBETORTipExtensionWorkflowAsync(CancellationToken cancellationToken, string wellName, SingleCellWayPoint wayPoint,
            int wellIndex, int wellColumn, int wellRow, SixAxisPoint wellApproachPoint, SixAxisPoint wellPoint, Microplate microplate, Guid runId)
        {
            if (!Robot.MoveToPoint(wellApproachPoint) || !Robot.MoveToPoint(wellPoint))
            {
                throw new Exception($"Could not move into well {wellName} of {microplate.Name}.");
            }

            Guid wellUUID = Guid.NewGuid();
            WrappedDispenseEventResponse response = await _singleCellProvider.TryDispenseMaterialAsync(cancellationToken, wellUUID, wayPoint.PressureMbar, _runStartTimeUtc,
                true, AspirateOrDispenseLocation.Well, wellColumn, wellRow, wellName).ConfigureAwait(false);

            SingleCellDispenseState state = response.DispenseSuccess ? SingleCellDispenseState.Good : SingleCellDispenseState.Bad;
            FireSCDispenseActionForWellUpdate(wayPoint.NumberOfEvents, microplate.Name, null, null, AspirateOrDispenseLocation.Well, state, wellUUID, wellRow, wellColumn);
            _completedSingleCellWellActionWorkflowResults.Add(SingleCellWellWorkflowExecutionResult.WithSuppliedDispenseState(
                response.DispenseSuccess ? SingleCellDispenseFinalState.Good : SingleCellDispenseFinalState.Bad, wellUUID, wellRow, wellColumn, wellName));

            if (!Robot.MoveToPoint(wellApproachPoint))
            {
                throw new Exception($"Could not move out of well {wellName} of {microplate.Name}.");
            }
        }

        /// <summary>
        /// The tool gives no tip recommendation.
        /// </summary>
        private Task<bool?> NextTipRecDone()
        {
            return Task.FromResult<bool?>(null);
        }

        /// <summary>
        /// The single cell tool changes no tip between wells.
        /// </summary>
        private Task<bool?> GetWouldTipChangeNeedDelayForAnalysisAsync(CancellationToken cancellationToken, Microplate microplate, Guid wellUUID)
        {
            return Task.FromResult<bool?>(false);
        }

        /// <summary>
        /// Dispenses into the well with events; a dispense the tool does not confirm fails.
        /// </summary>
        private async Task PerformDispenseForceSensingLogicFromRequiredVolume(float requiredVolume, Guid wellUUID, CancellationToken cancellationToken,
            Microplate microplate, float forceSensingFactor, bool pipetteDelay)
        {
            (bool success, DispenseEventResponse _) = await _singleCellProvider.TryDispenseWithEventsAsync(cancellationToken, wellUUID,
                requiredVolume * forceSensingFactor, _singleCellProvider.HasTipExtension, AspirateOrDispenseLocation.Well).ConfigureAwait(false);

            if (!success)
            {
                throw new InvalidOperationException($"The dispense into {microplate.Name} ({wellUUID}) failed.");
            }
        }

        /// <summary>
        /// Tracker and dispense states are sent as well updates.
        /// </summary>
        private void AddDispenseAndTrackerEvents(int sliceIndex, string bedName, string nozzleTreatmentPath, string negativeVoltagePath,
            AspirateOrDispenseLocation location, SingleCellDispenseState state, Guid correlationId, int row, int column)
        {
            FireSCDispenseActionForWellUpdate(sliceIndex, bedName, null, null, location, state, correlationId, row, column);
        }

        /// <summary>
        /// Sprays at the wash station: down to the spray point, dispense the way point's pressure
        /// for its duration as often as asked, back up.
        /// </summary>
        private bool SprayAtWashStation(CancellationToken cancellationToken, SingleCellWayPoint wayPoint, int? wellRow, int? wellColumn,
            string washStationName, bool hasTipExtension, int numberOfSprays)
        {
            if (!GoToWashStationSprayNozzle(washStationName, out SixAxisPoint transitionPt, out _, out _, out SixAxisPoint sprayLoc)
                || !Robot.MoveToPoint(transitionPt, 1) || !Robot.MoveToPoint(sprayLoc, 1))
            {
                return false;
            }

            for (int spray = 0; spray < numberOfSprays; spray++)
            {
                if (!DispenseForDurationAsync(cancellationToken, wayPoint.Duration, wayPoint.PressureMbar, washStationName, Guid.NewGuid(), AspirateOrDispenseLocation.WashStation).Result)
                {
                    return false;
                }
            }

            return Robot.MoveToPoint(transitionPt, 1);
        }

        private bool AspirateFromMediaStation(CancellationToken cancellationToken, string mediaStationName, DateTime timeStamp, bool hasTipExtension,
            float volume, double duration, string route, int? magTarget, int? wellId, string wellName)
        {
            AspirateFromMediaStationAsync(cancellationToken, Guid.NewGuid(), mediaStationName, duration, false, false).Wait();

            return true;
        }

        /// <summary>
        /// Down into the media station, aspirate for the duration, back up; a failed aspirate, or
        /// one without events where they are required, throws.
        /// </summary>
        private async Task AspirateFromMediaStationAsync(CancellationToken cancellationToken, Guid runId, string mediaStationName, double duration,
            bool mustContainEvents, bool performClogBurst)
        {
            if (!GoToMediaStationSprayLocation(mediaStationName, out SixAxisPoint startLocation, out SixAxisPoint endLocation))
            {
                throw new KeyNotFoundException("Media station not found: " + mediaStationName);
            }

            if (!Robot.MoveToPoint(startLocation, 1) || !Robot.MoveToPoint(endLocation, 1))
            {
                throw new Exception("Could not move into media station " + mediaStationName);
            }

            DateTime timestamp = DateTime.UtcNow;
            AspirateEventResponse aspirateResponse = await _singleCellProvider.TryAspirateAsync(cancellationToken, duration, mustContainEvents, _runStartTimeUtc).ConfigureAwait(false);

            FireOnUpdate(new AspirateToolStatusEventArgs(Status, runId, aspirateResponse.HardwareAspiratedSuccessfully, AspirateOrDispenseLocation.MediaStation, timestamp, DateTime.UtcNow - timestamp,
                aspirateResponse.ImpedanceUrl, aspirateResponse.ImpedanceUrlExpirationDate, aspirateResponse.PumpPressureUrl, aspirateResponse.PumpPressureUrlExpirationDate,
                aspirateResponse.LogMessageUrl, aspirateResponse.LogMessageUrlExpirationDate));

            if (!aspirateResponse.HardwareAspiratedSuccessfully || (mustContainEvents && !aspirateResponse.HasEvents))
            {
                throw new Exception($"Aspirate at {mediaStationName} failed. {aspirateResponse.HumanReadableError}");
            }

            await TryClogBurstAsync(cancellationToken, performClogBurst).ConfigureAwait(false);

            if (!Robot.MoveToPoint(startLocation, 1))
            {
                throw new Exception("Could not move out of media station " + mediaStationName);
            }
        }

        /// <summary>
        /// The tip station tool wash, as many times as asked.
        /// </summary>
        private bool WashTipWithWashingStation(CancellationToken cancellationToken, SingleCellWayPoint wayPoint, int? wellRow, int? wellColumn,
            string washStationName, bool hasTipExtension, int washIterations)
        {
            for (int iteration = 0; iteration < Math.Max(1, washIterations); iteration++)
            {
                if (!RunTipStationToolWorkflow(cancellationToken, wayPoint, wellRow, wellColumn, washStationName,
                    wayPoint.WashSequenceType == SingleCellToolWashSequenceType.SlowMotion, wayPoint.SequenceNumber))
                {
                    return false;
                }
            }

            return true;
        }

        private bool WashTipExtension(CancellationToken cancellationToken, SingleCellWayPoint wayPoint, string washStationName, string wasteStationName,
            double duration, float height, Guid runId)
        {
            return WashTipWithWashingStation(cancellationToken, wayPoint, null, null, washStationName, true, wayPoint.WashIterations);
        }

        private bool WashNozzle(CancellationToken cancellationToken, SingleCellWayPoint wayPoint, string negativeVoltagePath, string nozzleTreatmentPath,
            double positiveCurrent, float washDuration, DateTime currentTime, string bedName, int row, int column)
        {
            return WashTipWithWashingStation(cancellationToken, wayPoint, row, column, wayPoint.WashStationName, _singleCellProvider.HasTipExtension, 1);
        }

        /// <summary>
        /// Visits the waste station and releases what the tip holds there.
        /// </summary>
        private bool EjectTipIntoWasteStation(CancellationToken cancellationToken, string wasteStationName, Guid runId, bool hasTipExtension)
        {
            return PerformWasteStationDispenseWorkflow(cancellationToken, wasteStationName, _runStartTimeUtc, false, null, null, null, null, null, runId.ToString());
        }

        /// <summary>
        /// Appends the dispense outcome to the single-cell diagnostics.
        /// </summary>
        private void SaveDispenseToFile(int numberOfEvents, string microplateName, string wasteStationName, string washStationName,
            AspirateOrDispenseLocation location, SingleCellDispenseState state, Guid guid, int trialNumber, int numberOfTrials)
        {
            Directory.CreateDirectory(Paths.SingleCellDiagnosticData);
            File.AppendAllText(Path.Combine(Paths.SingleCellDiagnosticData, "Dispenses.csv"),
                string.Join(",", DateTime.UtcNow.ToString("o"), guid, microplateName, wasteStationName, washStationName, location, state, numberOfEvents, trialNumber, numberOfTrials) + Environment.NewLine);

            FireSCDispenseActionForWellUpdate(numberOfEvents, microplateName, wasteStationName, washStationName, location, state, guid, numberOfTrials, trialNumber);
        }

        /// <summary>
        /// How far above the well's floor the tip works: the fraction of the plate's height delta.
        /// </summary>
        private float SetWellZOffset(Microplate microplate, float fraction)
        {
            return (float)(microplate.HeightDelta * fraction);
        }

        /// <summary>
        /// After a good dispense the tip goes straight up by the plate's approach distance.
        /// </summary>
        private void SetWellZOffset(CancellationToken cancellationToken, Microplate microplate, SixAxisPoint position)
        {
            SixAxisPoint above = new SixAxisPoint(position);
            above.XYZ.Z += (float)microplate.SingleCellApproachDistance;
            Robot.MoveToPoint(above, (int)RoboticArm.Pipette);
        }

        /// <summary>
        /// After a waste dispense the tip goes back up to the approach height of the shuffle.
        /// </summary>
        private void SetWellZOffset(CancellationToken cancellationToken, SixAxisPoint position)
        {
            SixAxisPoint above = new SixAxisPoint(position);
            above.XYZ.Z += getWasteStationShuffleHeight();
            Robot.MoveToPoint(above, (int)RoboticArm.Pipette);
        }

        /// <summary>
        /// Tip setup for the run: every tip station a way point names must be stored and hold tips.
        /// </summary>
        private Task<SingleCellTipSetup> LoadPipettingTipAsync(SingleCellPathData singleCellPathData, ISingleCellProvider singleCellProvider,
            object pipettingToolManager, CancellationToken cancellationToken)
        {
            return Task.FromResult(new SingleCellTipSetup(singleCellPathData, TipStationData.GetTipStations()));
        }

        private sealed class SingleCellTipSetup
        {
            private readonly SingleCellPathData _pathData;
            private readonly List<TipStation> _tipStations;

            public SingleCellTipSetup(SingleCellPathData pathData, List<TipStation> tipStations)
            {
                _pathData = pathData;
                _tipStations = tipStations;
            }

            public bool VerifyCalibrationAndCompleteTipSetup(out string microplateBedName, out string logFileName)
            {
                microplateBedName = _pathData.WayPoints.Select(w => w.MicroplateName).FirstOrDefault(n => !string.IsNullOrEmpty(n));
                logFileName = Path.Combine(Paths.SingleCellDiagnosticData, Paths.SingleCellDiagnosticLogData);

                return _pathData.WayPoints
                    .Select(w => w.TipStationName)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .All(n => _tipStations.Any(t => t.Name == n && t.Tips.Count > 0));
            }
        }
    }
}
