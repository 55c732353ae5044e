/*
 * Runs a single-cell tool path on the robot by walking its waypoints and turning each one's action
 * into motion, dispenser, camera, tip-station or waste-station calls. FollowPathAsync picks the
 * waypoints first. A per-waypoint switch then lays run-level overrides held in fields (pressure,
 * duration, event counts, thresholds, tip extension) over the waypoint's own values before calling
 * the class's helpers. Sub-paths run through a recursive call, either from a FollowPath waypoint
 * or between wells of a plate dispense. The method tracks the robot's last pose to skip moves that
 * change nothing, and it removes used tips from the shared tip-station list and stores that list.
 */
using CALBETOR.Core.Geometry;
using CALBETOR.SingleCellDispense.Core.Models;
using BioAssemblyBot.Core.Containers;
using BioAssemblyBot.Core.Containers.SingleCell;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.SingleCell;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BioAssemblyBot.Core.Orchestration.SingleCell
{
    public sealed partial class FollowSingleCellPathOrchestration : PrintStateOrchestration
    {
        /// <summary>
        /// Walks the waypoints of one path in order and performs each action on the robot. A null
        /// pathToFollow marks the top-level call: only DispenseSingleEventInNextWellIndex waypoints
        /// of workflow run, and rootWorkflow is used for naming. A non-null pathToFollow runs all
        /// the waypoints of that sub-path. Cancellation seen inside most actions stops motion
        /// and returns quietly. Cancellation seen between waypoints or before starting throws
        /// TaskCanceledException instead.
        /// </summary>
        private async Task FollowPathAsync(Calbetor.Data.SingleCell.ToolPath.SingleCellWorkflow rootWorkflow, Guid runId, Calbetor.Data.SingleCell.ToolPath.SingleCellWorkflow pathToFollow, Calbetor.Data.SingleCell.ToolPath.SingleCellWorkflow workflow, List<Microplate> microplates, List<TipStation> tipStations, CancellationToken token)
        {
            // Checked before any waypoint is chosen or the robot is queried. At the top level the
            // exception reaches the caller. In a nested call it is thrown inside the parent's try
            // block, whose cancellation catch stops motion and returns, so the parent ends
            // quietly.
            if (token.IsCancellationRequested)
            {
                var cancelMessage = o.aff(-86245488);
                _logger.Info(cancelMessage);
                throw new TaskCanceledException(cancelMessage);
            }

            // Filled by one of two routes: a filtered top-level selection from workflow, or the
            // full waypoint list of a requested sub-path.
            Calbetor.Data.SingleCell.ToolPath.SingleCellWayPoint[] wayPoints;
            if (pathToFollow == null)
            {
                // At the top level the switch below only ever sees
                // DispenseSingleEventInNextWellIndex waypoints, so isContinuousPath is always
                // false there. TryGetStepSequenceNumber gives the order here, while nested paths
                // sort by SequenceNumber.
                var dispenseWayPoints = workflow.WayPoints.Where(step => step.Action == Calbetor.Data.SingleCell.ToolPath.SingleCellAction.DispenseSingleEventInNextWellIndex);
                wayPoints = dispenseWayPoints.OrderBy(step => step.TryGetStepSequenceNumber()).ToArray();
                if (_maxIterations.HasValue)
                {
                    // _maxIterations keeps waypoints whose Iterations is at most the limit. With a
                    // limit of 2, waypoints with Iterations 1 and 2 stay and 3 is dropped. The
                    // filter runs on the already sorted array, so the order is kept.
                    wayPoints = wayPoints.Where(step => step.Iterations <= _maxIterations.Value).ToArray();
                }
                if (_plateType.HasValue)
                {
                    // _plateType keeps only waypoints whose PlateType equals the run's plate type.
                    // If the filters leave nothing, the loop below never runs: the start pose is
                    // logged and the method returns without moving the robot.
                    wayPoints = wayPoints.Where(step => step.PlateType.Value == _plateType).ToArray();
                }

                // From here on pathToFollow names the root workflow in log text and step
                // descriptions, even though the waypoints came from workflow.
                pathToFollow = rootWorkflow;
            }
            else
            {
                // Nested calls run the steps of the requested sub-path, in sequence order.
                wayPoints = pathToFollow.WayPoints.OrderBy(step => step.SequenceNumber).ToArray();
            }

            // The starting pose seeds lastPosition and lastOrientation, which MoveToPosition
            // compares against to skip moves that would not change the pose. Cases that end at a
            // new pose refresh them from the robot; cases that do not refresh them leave the
            // previous values.
            var startPosition = Robot.GetFullPositionAsSixAxisPoint();
            _logger.Info(string.Format(o.aff(-86245406), pathToFollow.Name, startPosition));
            var lastPosition = new Point3d(startPosition.XYZ.X, startPosition.XYZ.Y, startPosition.XYZ.Z);
            var lastOrientation = new Point3d(startPosition.UVW.U, startPosition.UVW.V, startPosition.UVW.W);

            // Waypoints run strictly one after another; each case finishes its awaited work before
            // the next index starts.
            for (int index = 0; index < wayPoints.Length; ++index)
            {
                // Cancellation between waypoints throws instead of returning, unlike most
                // per-action catches. This check sits outside every case's try block, so at the
                // top level it reaches the caller, and in a nested call the parent's catch absorbs
                // it.
                if (token.IsCancellationRequested)
                {
                    var stepCancelMessage = string.Format(o.aff(-86245572), index);
                    _logger.Info(stepCancelMessage);
                    throw new TaskCanceledException(stepCancelMessage);
                }
                // Set at the start of every waypoint, including None, so the robot reports
                // printing for the whole walk.
                Robot.PrintState = PrintStates.Printing;

                var isContinuousPath = false;
                var wayPoint = wayPoints[index];

                // A move is continuous only when it and the next waypoint are both MoveToPosition.
                // For Move, Move, Dispense, the first move blends into the second, while the
                // second is a normal point move because its successor is not a move. The last
                // waypoint is never continuous.
                if (index < wayPoints.Length - 1)
                {
                    var nextWayPoint = wayPoints[index + 1];
                    if (wayPoint.Action == Calbetor.Data.SingleCell.ToolPath.SingleCellAction.MoveToPosition && nextWayPoint.Action == Calbetor.Data.SingleCell.ToolPath.SingleCellAction.MoveToPosition)
                    {
                        isContinuousPath = true;
                    }
                }

                // Logged before any work, so the log shows which waypoint was active when a
                // failure or cancellation follows.
                _logger.Info(string.Format(o.aff(-86245729), pathToFollow.Name, wayPoint.Name, wayPoint.Action));
                // Shows path and waypoint names; the plate dispense case overwrites it with plate
                // and well detail.
                Robot.StepDescription = o.aff(-86245680) + pathToFollow.Name + o.aff(-86270359) + wayPoint.Name;
                // Catch pattern of the cases: cancellation not caused by a timeout either stops
                // motion and returns, or is rethrown in DispenseEvents, DispenseForDuration and
                // StopAndWait. An AggregateException goes to HandleAggregateExceptionForExecution,
                // and if that returns, the loop moves on. Any other exception, including ones
                // thrown inside the same try, is logged and rethrown as a new Exception with a
                // prefixed message.
                switch (wayPoint.Action)
                {
                    case Calbetor.Data.SingleCell.ToolPath.SingleCellAction.InitializeDispenser:
                        try
                        {
                            // Initialization must be followed by an idle dispenser before settings
                            // are sent. A false idle result while the token is cancelled becomes a
                            // TaskCanceledException, which the catch below turns into a quiet
                            // stop. Otherwise the not-ready exception is thrown inside the try and
                            // rewrapped by the general catch.
                            await _singleCellProvider.InitializeAsync(_physicalProvider, token);
                            if (!await _singleCellProvider.TryWaitForIdleAsync(token))
                            {
                                if (token.IsCancellationRequested)
                                {
                                    var canceledMessage = o.aff(-86245636);
                                    _logger.Info(canceledMessage);
                                    throw new TaskCanceledException(canceledMessage);
                                }
                                var notReadyMessage = o.aff(-86245817);
                                _logger.Error(notReadyMessage);
                                throw new Exception(notReadyMessage);
                            }

                            // PowerHigh is set from the run field before actions that may move the
                            // robot, so every waypoint applies the same power setting.
                            Robot.PowerHigh = _powerHigh;

                            // Each of the four settings below takes the waypoint value unless the
                            // matching run-level override has a value, and the log line records
                            // both old and new. Example: a waypoint asking for 1 event with an
                            // override of 3 sends 3.
                            var numberOfEvents = wayPoint.NumberOfEvents;
                            if (_numberOfEventsOverride.HasValue)
                            {
                                _logger.Info(string.Format(o.aff(-86245999), wayPoint.NumberOfEvents) + string.Format(o.aff(-86245918), _numberOfEventsOverride));
                                numberOfEvents = _numberOfEventsOverride.Value;
                            }

                            var lowerEventThreshold = wayPoint.LowerEventThreshold;
                            if (_lowerEventThresholdOverride.HasValue)
                            {
                                _logger.Info(string.Format(o.aff(-86246135), wayPoint.LowerEventThreshold) + string.Format(o.aff(-86245918), _lowerEventThresholdOverride));
                                lowerEventThreshold = _lowerEventThresholdOverride.Value;
                            }

                            var upperEventThreshold = wayPoint.UpperEventThreshold;
                            if (_upperEventThresholdOverride.HasValue)
                            {
                                _logger.Info(string.Format(o.aff(-86246057), wayPoint.UpperEventThreshold) + string.Format(o.aff(-86245918), _upperEventThresholdOverride));
                                upperEventThreshold = _upperEventThresholdOverride.Value;
                            }

                            var hasTipExtension = wayPoint.HasTipExtension;
                            if (_hasTipExtensionOverride.HasValue)
                            {
                                _logger.Info(string.Format(o.aff(-86246235), wayPoint.HasTipExtension) + string.Format(o.aff(-86245918), _hasTipExtensionOverride));
                                hasTipExtension = _hasTipExtensionOverride.Value;
                            }

                            // HoldingPressureMbar has no override and always comes from the
                            // waypoint. The log line after it reports the values actually sent,
                            // overrides included.
                            await _singleCellProvider.SetInitializationRequest(token, numberOfEvents, lowerEventThreshold, upperEventThreshold, hasTipExtension, wayPoint.HoldingPressureMbar);
                            _logger.Info(string.Format(o.aff(-86246387), numberOfEvents) + string.Format(o.aff(-86246322), lowerEventThreshold, upperEventThreshold));
                        }
                        catch (TaskCanceledException TaskCanceledException) when (!(TaskCanceledException.InnerException is TimeoutException))
                        {
                            // The message goes to both the logger and the event log, then motion
                            // is halted before returning, so later waypoints of this path do not
                            // run.
                            var message = o.aff(-86246315);
                            _logger.Error(message);
                            EventLog.AddEvent(message);
                            StopMotion();
                            return;
                        }
                        catch (AggregateException AggregateException)
                        {
                            // This catch does not rethrow by itself; whether the run stops is left
                            // to HandleAggregateExceptionForExecution.
                            HandleAggregateExceptionForExecution(AggregateException, o.aff(-86248538));
                        }
                        catch (Exception Exception)
                        {
                            // The new Exception carries the caught message between a prefix and a
                            // suffix, so callers see the general Exception type whatever was
                            // thrown inside.
                            var message = o.aff(-86248500) + Exception.Message + o.aff(-86364880);
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;

                    case Calbetor.Data.SingleCell.ToolPath.SingleCellAction.AspirateFromMediaStation:
                        try
                        {
                            // Aspiration sets power but not speed; ChangeSpeed is not called for
                            // this action.
                            Robot.PowerHigh = _powerHigh;

                            // The duration override replaces the waypoint duration for both the
                            // aspiration and the log. The media station and the
                            // must-contain-events flag still come from the waypoint.
                            var aspirationDuration = wayPoint.Duration;
                            if (_durationOverride.HasValue)
                            {
                                aspirationDuration = _durationOverride.Value;
                                _logger.Info(string.Format(o.aff(-86248480), wayPoint.Duration) + string.Format(o.aff(-86248667), aspirationDuration));
                            }

                            await AspirateFromMediaStationAsync(token, runId, wayPoint.MediaStationName, aspirationDuration, wayPoint.AspirationMustContainEvents, false);
                            _logger.Info(string.Format(o.aff(-86248631), aspirationDuration));
                        }
                        catch (TaskCanceledException TaskCanceledException) when (!(TaskCanceledException.InnerException is TimeoutException))
                        {
                            var message = o.aff(-86248603);
                            _logger.Error(message);
                            EventLog.AddEvent(message);
                            StopMotion();
                            return;
                        }
                        catch (AggregateException AggregateException)
                        {
                            HandleAggregateExceptionForExecution(AggregateException, o.aff(-86248776));
                        }
                        catch (Exception Exception)
                        {
                            var message = o.aff(-86248757) + Exception.Message + o.aff(-86364880);
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;

                    case Calbetor.Data.SingleCell.ToolPath.SingleCellAction.DispenseEvents:
                        // Declared outside the try so the response lives on into the second try
                        // block, where it is handed to waste-station dispensing.
                        var dispenseResponse = default(WrappedDispenseEventResponse);
                        try
                        {
                            // Two separate try blocks follow: the first dispenses events, the
                            // second optionally dispenses into waste. Each has its own
                            // cancellation behaviour.
                            Robot.PowerHigh = _powerHigh;

                            var dispensePressure = wayPoint.PressureMbar;
                            if (_pressureOverride.HasValue)
                            {
                                // The override is cast to float before replacing the waypoint
                                // pressure. Only pressure is overridden here; event count,
                                // approach distance and duration come from the waypoint unchanged.
                                dispensePressure = (float)_pressureOverride.Value;
                                _logger.Info(string.Format(o.aff(-86248732), wayPoint.PressureMbar) + string.Format(o.aff(-86248918), dispensePressure));
                            }

                            dispenseResponse = await DispenseEventsAsync(token, wayPoint, wayPoint.NumberOfEvents, wayPoint.MicroplateName, wayPoint.WasteStationName, wayPoint.WashStationName, wayPoint.Duration, wayPoint.SingleCellApproachDistance, dispensePressure, runId);
                            _logger.Info(string.Format(o.aff(-86248886), dispensePressure, dispenseResponse));
                        }
                        catch (System.ArgumentException ArgumentException)
                        {
                            var message = o.aff(-86248842) + ArgumentException.Message;
                            _logger.Error(message);
                            throw;
                        }
                        catch (TaskCanceledException TaskCanceledException) when (!(TaskCanceledException.InnerException is TimeoutException))
                        {
                            var message = o.aff(-86249069);
                            _logger.Error(message);
                            EventLog.AddEvent(message);
                            throw;
                        }
                        catch (Exception Exception)
                        {
                            // The wrapped message reports the waypoint's event count and
                            // thresholds, not any run-level overrides.
                            var message = string.Format(o.aff(-86248992), wayPoint.NumberOfEvents) + string.Format(o.aff(-86249180), wayPoint.LowerEventThreshold, wayPoint.UpperEventThreshold) + o.aff(-86249143) + Exception.Message;
                            _logger.Error(message);
                            throw new Exception(message);
                        }

                        try
                        {
                            // Waste dispensing after the event dispense happens only when the
                            // provider reports a tip extension. It reuses the dispense response
                            // and the waypoint's thresholds, stations and tool speed, and passes
                            // null for the two optional integers.
                            if (_singleCellProvider.HasTipExtension)
                            {
                                await DispenseIntoWasteStation(wayPoint.LowerEventThreshold, wayPoint.UpperEventThreshold, wayPoint.WasteStationName, dispenseResponse, default(int?), default(int?), wayPoint.NumberOfEvents, wayPoint.MicroplateName, wayPoint.ToolSpeed, token, wayPoint.WashStationName);
                            }
                        }
                        catch (TaskCanceledException TaskCanceledException) when (!(TaskCanceledException.InnerException is TimeoutException))
                        {
                            // Unlike the first block, cancellation during waste dispensing stops
                            // motion and ends this call quietly.
                            var message = o.aff(-86249127);
                            _logger.Error(message);
                            EventLog.AddEvent(message);
                            StopMotion();
                            return;
                        }
                        catch (AggregateException AggregateException)
                        {
                            HandleAggregateExceptionForExecution(AggregateException, o.aff(-86249293));
                        }
                        catch (Exception Exception)
                        {
                            var message = o.aff(-86249278) + Exception.Message + o.aff(-86364880);
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;

                    case Calbetor.Data.SingleCell.ToolPath.SingleCellAction.DispenseForDuration:
                        try
                        {
                            Robot.PowerHigh = _powerHigh;

                            // Uses the same pressure override as DispenseEvents; the duration has
                            // no override.
                            var purgePressure = wayPoint.PressureMbar;
                            if (_pressureOverride.HasValue)
                            {
                                purgePressure = (float)_pressureOverride.Value;
                                _logger.Info(string.Format(o.aff(-86249217), wayPoint.PressureMbar) + string.Format(o.aff(-86248918), purgePressure));
                            }

                            var purgeDuration = wayPoint.Duration;

                            // A duration of zero or less is refused. The exception is thrown
                            // inside the try, so the general catch below rewraps it with the
                            // waypoint pressure and duration in the message.
                            if (purgeDuration <= 0)
                            {
                                var durationMessage = string.Format(o.aff(-86249417), purgeDuration);
                                _logger.Error(durationMessage);
                                throw new Exception(durationMessage);
                            }

                            // Each purge gets a fresh Guid, and the location is passed as Unknown.
                            var purgeResult = await DispenseForDurationAsync(token, purgeDuration, purgePressure, wayPoint.MicroplateName, Guid.NewGuid(), AspirateOrDispenseLocation.Unknown);
                            _logger.Info(string.Format(o.aff(-86247532), purgePressure, purgeDuration, purgeResult));
                        }
                        catch (System.ArgumentException ArgumentException)
                        {
                            var message = o.aff(-86247442) + ArgumentException.Message;
                            _logger.Error(message);
                            throw;
                        }
                        catch (TaskCanceledException TaskCanceledException) when (!(TaskCanceledException.InnerException is TimeoutException))
                        {
                            var message = o.aff(-86247675);
                            _logger.Error(message);
                            EventLog.AddEvent(message);
                            throw;
                        }
                        catch (Exception Exception)
                        {
                            var message = string.Format(o.aff(-86247598), wayPoint.PressureMbar) + string.Format(o.aff(-86247781), wayPoint.Duration) + o.aff(-86249143) + Exception.Message;
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;

                    case Calbetor.Data.SingleCell.ToolPath.SingleCellAction.DispenseSingleEventInNextWellIndex:
                        // Adds the plate name to the step description. Inside the well loop it is
                        // extended again with the current well name.
                        Robot.StepDescription = o.aff(-86245680) + pathToFollow.Name + o.aff(-86247766) + Environment.NewLine + wayPoint.Name + o.aff(-86332658) + wayPoint.MicroplateName;

                        try
                        {
                            // The plate is matched by exact Name among the microplates passed in,
                            // and the first match wins if names repeat. A missing or empty plate
                            // throws inside the try, so the general catch stops motion and wraps
                            // the error.
                            var microplate = microplates.FirstOrDefault(plate => plate.Name == wayPoint.MicroplateName);
                            if (microplate == null)
                            {
                                throw new KeyNotFoundException(o.aff(-86261967) + wayPoint.MicroplateName + o.aff(-86365291));
                            }

                            // Logs the plate geometry used by the well placement below: size,
                            // approach distance, height delta, corner wells and tip usage shape.
                            _logger.Info(o.aff(-86261905) + wayPoint.MicroplateName + o.aff(-86247773));
                            _logger.Info(string.Format(o.aff(-86247699), microplate.ColumnCount, microplate.RowCount));
                            _logger.Info(string.Format(o.aff(-86247926), microplate.SingleCellApproachDistance, microplate.HeightDelta));
                            _logger.Info(string.Format(o.aff(-86247859), microplate.FirstWellLocation.XYZ));
                            _logger.Info(string.Format(o.aff(-86247829), microplate.FirstRowLastWellLocation));
                            _logger.Info(string.Format(o.aff(-86248033), microplate.LastWellLocation));
                            _logger.Info(string.Format(o.aff(-86248004), microplate.TipUsageShape));

                            if (microplate.Wells.Count == 0)
                            {
                                throw new InvalidOperationException(o.aff(-86261905) + microplate.Name + o.aff(-86261894));
                            }

                            // The chosen string is used only in the per-well log lines.
                            string imageCaptureColor;
                            if (wayPoint.Action == Calbetor.Data.SingleCell.ToolPath.SingleCellAction.DispenseSingleEventInNextWellIndex)
                            {
                                imageCaptureColor = o.aff(-86262034);
                            }
                            else
                            {
                                throw new ArgumentOutOfRangeException(o.aff(-86262032), string.Format(o.aff(-86262267), wayPoint.Action));
                            }

                            // Announces the plate name, size and the run's _barcode before any
                            // well is dispensed.
                            FireOnUpdate(new WellPlateIdentifierStatusEventArgs(Status, microplate.Name, microplate.ColumnCount, microplate.RowCount, _barcode));
                            // Both points start from the calibrated sampling point; the sensor
                            // approach point is then raised on Z by CellSensorApproachDistance.
                            // Example: a sampling Z of 10 with an approach distance of 5 gives a
                            // sensor approach Z of 15.
                            var samplingPoint = new SixAxisPoint(ReadOnlyCalibration.SingleCellStageProvider.SamplingPoint);
                            var sensorApproachPoint = new SixAxisPoint(ReadOnlyCalibration.SingleCellStageProvider.SamplingPoint);
                            sensorApproachPoint.XYZ.Z += ReadOnlyCalibration.SingleCell.CellSensorApproachDistance;

                            Robot.PowerHigh = _powerHigh;

                            // Speed for the whole plate comes from the waypoint via ChangeSpeed
                            // before any motion.
                            ChangeSpeed(wayPoint);

                            // Turning the light tower off only happens with a tip extension. A
                            // false result or any exception, cancellation included, is logged and
                            // otherwise ignored, so a light-tower problem never stops the
                            // dispense.
                            try
                            {
                                if (_singleCellProvider.HasTipExtension && !(await _singleCellStageProvider.TurnLightTowerOffAsync(token)))
                                {
                                    _logger.Error(o.aff(-86247970));
                                }
                            }
                            catch (Exception lightTowerException)
                            {
                                var lightTowerMessage = o.aff(-86248145) + string.Format(o.aff(-86248065), lightTowerException.Message, lightTowerException.InnerException, lightTowerException.StackTrace) + o.aff(-86248261);
                                _logger.Error(lightTowerMessage);
                            }

                            // With a tip extension, if the robot is near neither the sampling
                            // point nor the sensor approach point, motion is stopped and the robot
                            // goes to the sensor approach point on a continuous path. If it is
                            // already near either point, it stays where it is.
                            if (_singleCellProvider.HasTipExtension && !Robot.IsNear(samplingPoint) && !Robot.IsNear(sensorApproachPoint))
                            {
                                StopMotion();
                                _logger.Info(o.aff(-86248252));
                                Robot.MoveToPointContinuousPath(sensorApproachPoint);
                            }

                            // failureCount counts failed wells across the whole plate and is
                            // checked only on the impedance-only branch. wellCount counts
                            // dispensed wells since the last sub-path run.
                            var failureCount = 0;
                            var wellCount = 0;

                            var wellIndices = new List<int>();
                            // The traversal type picks the order of well indices from the plate.
                            // An unknown type throws NotImplementedException, which the general
                            // catch wraps after stopping motion.
                            switch (wayPoint.MicroplateWellTraversalPathType)
                            {
                                case Calbetor.Data.SingleCell.ToolPath.SingleCellMicroplateWellTraversalPathType.Default:
                                    wellIndices = microplate.GetDefaultWellTraversalList();
                                    break;

                                case Calbetor.Data.SingleCell.ToolPath.SingleCellMicroplateWellTraversalPathType.SerpentineRow:
                                    wellIndices = microplate.GetSerpentineRowWellTraversalList();
                                    break;

                                case Calbetor.Data.SingleCell.ToolPath.SingleCellMicroplateWellTraversalPathType.Traveling:
                                    wellIndices = microplate.GetTravelingWellTraversalList();
                                    break;

                                default:
                                    throw new NotImplementedException(string.Format(o.aff(-86248203), wayPoint.MicroplateWellTraversalPathType) + o.aff(-86248397));
                            }

                            // Start and end of the plate are written to the event log with wording
                            // that depends on whether a tip extension is fitted.
                            if (_singleCellProvider.HasTipExtension)
                            {
                                EventLog.AddEvent(o.aff(-86248352) + microplate.Name + o.aff(-86250600));
                            }
                            else
                            {
                                EventLog.AddEvent(o.aff(-86250581) + microplate.Name + o.aff(-86250600));
                            }

                            foreach (var wellIndex in wellIndices)
                            {
                                // Cancellation between wells throws inside the try. The catch
                                // below then stops motion and returns quietly instead of letting
                                // it reach the caller.
                                if (token.IsCancellationRequested)
                                {
                                    var wellCancelMessage = o.aff(-86250534);
                                    _logger.Info(wellCancelMessage);
                                    throw new TaskCanceledException(wellCancelMessage);
                                }

                                // Indices at or beyond rows times columns are skipped with a
                                // warning and do not count toward wellCount. Example: on an 8 by
                                // 12 plate, index 96 is skipped.
                                var plateWellCount = microplate.RowCount * microplate.ColumnCount;
                                if (wellIndex >= plateWellCount)
                                {
                                    _logger.Warn(string.Format(o.aff(-86262735), wellIndex, microplate.Name, plateWellCount));
                                    continue;
                                }

                                // Row-major split of the index: row is the index divided by the
                                // column count, rounded down, and column is the remainder.
                                // Example: with 12 columns, index 13 gives row 1, column 1, and
                                // index 11 gives row 0, column 11.
                                var row = Math.Floor(wellIndex / (double)microplate.ColumnCount);
                                var column = Math.Floor(wellIndex - row * microplate.ColumnCount);

                                // The well name comes from the plate and is used only for logs and
                                // the step description; motion uses the computed location.
                                var wellName = microplate.GetWellName(wellIndex);
                                _logger.Info(string.Format(o.aff(-86250715), wellName, imageCaptureColor, wayPoint.NumberOfEvents));

                                Robot.StepDescription = o.aff(-86245680) + pathToFollow.Name + o.aff(-86247766) + Environment.NewLine + wayPoint.Name + o.aff(-86332658) + wayPoint.MicroplateName + o.aff(-86250664) + wellName;

                                Point3d wellLocation;
                                // A one-well plate uses FirstWellLocation directly. A single row
                                // or column interpolates along the line from first to last well
                                // over max(rows, columns) positions by index. A grid uses
                                // PointOnPlane with the first, first-row-last and last well
                                // corners plus the row and column. CheckTipangle receives the
                                // corner orientations before interpolation.
                                if (microplate.RowCount == 1 && microplate.ColumnCount == 1)
                                {
                                    wellLocation = new Point3d(microplate.FirstWellLocation.XYZ);
                                }
                                else if (microplate.RowCount == 1 || microplate.ColumnCount == 1)
                                {
                                    CheckTipangle(microplate.FirstWellLocation.UVW, microplate.LastWellLocation.UVW);
                                    var lineWellCount = microplate.RowCount > microplate.ColumnCount ? microplate.RowCount : microplate.ColumnCount;
                                    wellLocation = Point3d.PointOnLine(microplate.FirstWellLocation.XYZ, microplate.LastWellLocation.XYZ, lineWellCount, wellIndex);
                                }
                                else
                                {
                                    CheckTipangle(microplate.FirstWellLocation.UVW, microplate.FirstRowLastWellLocation.UVW, microplate.LastWellLocation.UVW);
                                    wellLocation = Point3d.PointOnPlane(microplate.FirstWellLocation.XYZ, microplate.FirstRowLastWellLocation.XYZ, microplate.LastWellLocation.XYZ, microplate.RowCount, microplate.ColumnCount, row, column);
                                }

                                // Every well uses FirstWellLocation's orientation. The approach
                                // point sits SingleCellApproachDistance above the well on Z.
                                // Example: a well at Z 2 with an approach distance of 5 gives an
                                // approach Z of 7.
                                var wellApproachPoint = new SixAxisPoint(new Point3d(wellLocation.X, wellLocation.Y, wellLocation.Z + microplate.SingleCellApproachDistance), microplate.FirstWellLocation.UVW);
                                var wellPoint = new SixAxisPoint(wellLocation, microplate.FirstWellLocation.UVW);

                                _logger.Info(string.Format(o.aff(-86250646), sensorApproachPoint));
                                _logger.Info(string.Format(o.aff(-86250856), samplingPoint));
                                _logger.Info(string.Format(o.aff(-86250824), wellName, wellApproachPoint));
                                _logger.Info(string.Format(o.aff(-86250780), wellName, imageCaptureColor, wellPoint));

                                // With a tip extension, the per-well workflow has no failure count
                                // or limit here. Without one, the impedance-only workflow returns
                                // two results used for failure counting and is given
                                // _runStartTimeUtc instead of runId.
                                if (_singleCellProvider.HasTipExtension)
                                {
                                    await PerformWellDispenseCALBETORTipExtensionWorkflowAsync(token, wellName, wayPoint, wellIndex, (int)column, (int)row, wellApproachPoint, wellPoint, microplate, runId);
                                }
                                else
                                {
                                    var impedanceResult = await PerformWellDispenseImpedanceOnlyWorkflowAsync(token, wellName, wayPoint, wellIndex, (int)column, (int)row, wellApproachPoint, wellPoint, microplate, _runStartTimeUtc);

                                    // A well counts as failed when the first result is true or the
                                    // second equals true; a second result that is false or null
                                    // does not count.
                                    if (impedanceResult.Item1 || impedanceResult.Item2 == true)
                                    {
                                        failureCount++;
                                        _logger.Info(o.aff(-86250978) + wellName + o.aff(-86250956) + string.Format(o.aff(-86250934), microplate.Name, failureCount));
                                    }
                                    // The limit is exceeded, not reached: with
                                    // NumberOfFailuresBeforeStopping of 2, the third failed well
                                    // stops the plate. The thrown Exception is caught below, which
                                    // stops motion and rewraps it.
                                    if (failureCount > wayPoint.NumberOfFailuresBeforeStopping)
                                    {
                                        // The event log gets a normal-severity entry with the
                                        // plate and failure count before the exception is raised.
                                        EventLog.AddEvent(new BabEvent(string.Format(o.aff(-86251110), microplate.Name, failureCount), BabEvent.SeverityLevel.Normal, DateTime.Now));

                                        var failureMessage = string.Format(o.aff(-86251052), microplate.Name, failureCount) + string.Format(o.aff(-86251258), wayPoint.NumberOfFailuresBeforeStopping) + o.aff(-86251188);
                                        _logger.Info(failureMessage);
                                        throw new Exception(failureMessage);
                                    }
                                }

                                // Every dispensed well counts. When following between wells is on
                                // and the count reaches WellCountBetweenFollowingPath, the counter
                                // resets and the sub-path runs. Example: with a value of 4, the
                                // sub-path runs after wells 4, 8 and 12; a value of 0 or 1 runs it
                                // after every well.
                                wellCount++;
                                if (wayPoint.IsPathFollowedBetweenWells && wellCount >= wayPoint.WellCountBetweenFollowingPath)
                                {
                                    wellCount = 0;
                                    if (wayPoint.PathToFollow == null)
                                    {
                                        // A missing sub-path is only detected when the first
                                        // follow is due, so earlier wells have already been
                                        // dispensed.
                                        throw new InvalidOperationException(string.Format(o.aff(-86251179), wayPoint.Name, wayPoint.Action, o.aff(-86251354)));
                                    }
                                    // The nested call gets the same root workflow, workflow, plate
                                    // and tip lists and token. If it ends quietly on cancellation,
                                    // the next pass of this loop sees the token, throws, and the
                                    // catch below stops the plate.
                                    await FollowPathAsync(rootWorkflow, runId, wayPoint.PathToFollow, workflow, microplates, tipStations, token);
                                }
                            }

                            // Refreshes the tracked pose from the robot, because the well moves
                            // happen inside the helpers and do not update lastPosition or
                            // lastOrientation.
                            var endPosition = Robot.GetFullPositionAsSixAxisPoint();
                            lastPosition = endPosition.XYZ;
                            lastOrientation = endPosition.UVW.ToPoint3d();

                            if (_singleCellProvider.HasTipExtension)
                            {
                                EventLog.AddEvent(o.aff(-86248352) + microplate.Name + o.aff(-86251321));
                            }
                            else
                            {
                                EventLog.AddEvent(o.aff(-86250581) + microplate.Name + o.aff(-86251321));
                            }
                        }
                        catch (TaskCanceledException TaskCanceledException) when (!(TaskCanceledException.InnerException is TimeoutException))
                        {
                            var message = o.aff(-86251308);
                            EventLog.AddEvent(message);
                            _logger.Info(message);
                            StopMotion();
                            return;
                        }
                        catch (AggregateException AggregateException)
                        {
                            HandleAggregateExceptionForExecution(AggregateException, o.aff(-86251461));
                        }
                        catch (Exception Exception)
                        {
                            var message = o.aff(-86251430) + Exception.Message + o.aff(-86364880);
                            _logger.Error(message);
                            StopMotion();
                            throw new Exception(message);
                        }
                        break;

                    case Calbetor.Data.SingleCell.ToolPath.SingleCellAction.AddTipsToTipStation:
                        try
                        {
                            Robot.PowerHigh = _powerHigh;
                            // Calls WashTipWithWashingStation with the waypoint's wash station and
                            // WashIterations, the current tip-extension state, and null for both
                            // optional integers. A false result throws inside the try and is
                            // rewrapped by the general catch.
                            if (!WashTipWithWashingStation(token, wayPoint, default(int?), default(int?), wayPoint.WashStationName, _singleCellProvider.HasTipExtension, wayPoint.WashIterations))
                            {
                                var washMessage = o.aff(-86249593);
                                _logger.Error(washMessage);
                                throw new Exception(washMessage);
                            }
                        }
                        catch (TaskCanceledException TaskCanceledException) when (!(TaskCanceledException.InnerException is TimeoutException))
                        {
                            var message = o.aff(-86249527);
                            _logger.Error(message);
                            EventLog.AddEvent(message);
                            StopMotion();
                            return;
                        }
                        catch (AggregateException AggregateException)
                        {
                            HandleAggregateExceptionForExecution(AggregateException, o.aff(-86249728));
                        }
                        catch (Exception Exception)
                        {
                            // This case's wrapped message includes the caught exception's message,
                            // inner exception, stack trace and source, not just the message.
                            var message = string.Format(o.aff(-86249705), Exception.Message, Exception.InnerException, Exception.StackTrace, Exception.Source);
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;

                    case Calbetor.Data.SingleCell.ToolPath.SingleCellAction.RemoveTipsFromTipStation:
                        try
                        {
                            Robot.PowerHigh = _powerHigh;
                            // Ejection goes to the waypoint's waste station and passes runId and
                            // the tip-extension state. A false result is rewrapped as an error by
                            // the general catch.
                            if (!EjectTipIntoWasteStation(token, wayPoint.WasteStationName, runId, _singleCellProvider.HasTipExtension))
                            {
                                var ejectMessage = o.aff(-86249613);
                                _logger.Error(ejectMessage);
                                throw new Exception(ejectMessage);
                            }
                        }
                        catch (TaskCanceledException TaskCanceledException) when (!(TaskCanceledException.InnerException is TimeoutException))
                        {
                            var message = o.aff(-86249801);
                            _logger.Error(message);
                            EventLog.AddEvent(message);
                            StopMotion();
                            return;
                        }
                        catch (AggregateException AggregateException)
                        {
                            HandleAggregateExceptionForExecution(AggregateException, o.aff(-86249978));
                        }
                        catch (Exception Exception)
                        {
                            var message = o.aff(-86249965) + Exception.Message + o.aff(-86364880);
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;

                    case Calbetor.Data.SingleCell.ToolPath.SingleCellAction.PickUpTipFromTipStation:
                        try
                        {
                            // The station is found by exact name. It must exist, have at least one
                            // tip left and pass IsTipStationInvalid before a tip is chosen; each
                            // failure throws inside the try and is wrapped.
                            var tipStation = tipStations.FirstOrDefault(station => station.Name == wayPoint.TipStationName);
                            if (tipStation == null)
                            {
                                throw new KeyNotFoundException(o.aff(-86265825) + wayPoint.TipStationName + o.aff(-86365291));
                            }
                            if (tipStation.Tips.Count == 0)
                            {
                                throw new InvalidOperationException(o.aff(-86265752) + tipStation.Name + o.aff(-86249890));
                            }
                            if (IsTipStationInvalid(tipStation, out string tipStationError))
                            {
                                throw new InvalidOperationException(o.aff(-86263830) + tipStationError);
                            }
                            // The lowest remaining index is used, so tips are taken in index
                            // order. With Tips holding 3, 5 and 9, this pickup uses 3 and the next
                            // uses 5. An index at or beyond rows times columns is refused.
                            var tipIndex = tipStation.Tips.Min();
                            var tipCount = tipStation.RowCount * tipStation.ColumnCount;
                            if (tipIndex >= tipCount)
                            {
                                throw new InvalidOperationException(string.Format(o.aff(-86264243), tipIndex, tipStation.Name, tipCount));
                            }
                            // Uses the same row-major split and the same one-point, line and plane
                            // placement rules as the wells, built from this station's tip corners.
                            var tipRow = Math.Floor(tipIndex / (double)tipStation.ColumnCount);
                            var tipColumn = Math.Floor(tipIndex - tipRow * tipStation.ColumnCount);
                            _logger.Info(string.Format(o.aff(-86249879), tipStation.Name, (int)tipRow, (int)tipColumn));
                            Point3d tipLocation;
                            if (tipStation.RowCount == 1 && tipStation.ColumnCount == 1)
                            {
                                tipLocation = new Point3d(tipStation.FirstTipLocation.XYZ.X, tipStation.FirstTipLocation.XYZ.Y, tipStation.FirstTipLocation.XYZ.Z);
                            }
                            else if (tipStation.RowCount == 1 || tipStation.ColumnCount == 1)
                            {
                                CheckTipangle(tipStation.FirstTipLocation.UVW, tipStation.LastTipLocation.UVW);
                                var lineTipCount = tipStation.RowCount > tipStation.ColumnCount ? tipStation.RowCount : tipStation.ColumnCount;
                                tipLocation = Point3d.PointOnLine(tipStation.FirstTipLocation.XYZ, tipStation.LastTipLocation.XYZ, lineTipCount, tipIndex);
                            }
                            else
                            {
                                CheckTipangle(tipStation.FirstTipLocation.UVW, tipStation.FirstRowLastTipLocation.UVW, tipStation.LastTipLocation.UVW);
                                tipLocation = Point3d.PointOnPlane(tipStation.FirstTipLocation.XYZ, tipStation.FirstRowLastTipLocation.XYZ, tipStation.LastTipLocation.XYZ, tipStation.RowCount, tipStation.ColumnCount, tipRow, tipColumn);
                            }
                            // All tips use FirstTipLocation's orientation, and the approach point
                            // is SingleCellApproachDistance above the tip on Z.
                            var tipApproachPoint = new SixAxisPoint(new Point3d(tipLocation.X, tipLocation.Y, tipLocation.Z + tipStation.SingleCellApproachDistance), tipStation.FirstTipLocation.UVW);
                            _logger.Info(string.Format(o.aff(-86264640), tipApproachPoint));

                            var tipPoint = new SixAxisPoint(tipLocation, tipStation.FirstTipLocation.UVW);
                            _logger.Info(string.Format(o.aff(-86264607), tipPoint));

                            // The retract height adds TipLength on top of the approach distance.
                            // Example: a tip at Z 10 with approach 5 and length 30 gives a retract
                            // Z of 45.
                            var tipRetractPoint = new SixAxisPoint(new Point3d(tipLocation.X, tipLocation.Y, tipLocation.Z + tipStation.SingleCellApproachDistance + tipStation.TipLength), tipStation.FirstTipLocation.UVW);
                            _logger.Info(string.Format(o.aff(-86264831), tipRetractPoint));

                            Robot.PowerHigh = _powerHigh;
                            ChangeSpeed(wayPoint);

                            // Order of moves: waypoint speed to the approach point, then default
                            // speed for the descent unless the waypoint speed is Normal or Safe,
                            // then waypoint speed again for the retract. WaitForStop follows the
                            // approach and the descent but not the retract.
                            Robot.MoveToPoint(tipApproachPoint);
                            Robot.WaitForStop();

                            // reset the speed
                            if (wayPoint.ToolSpeed != Calbetor.Data.SingleCell.ToolPath.SingleCellToolSpeed.Normal && wayPoint.ToolSpeed != Calbetor.Data.SingleCell.ToolPath.SingleCellToolSpeed.Safe)
                            {
                                Robot.Speed = ReadOnlyCalibration.Default.Speed;
                                Robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;
                            }

                            Robot.MoveToPoint(tipPoint);
                            Robot.WaitForStop();
                            ChangeSpeed(wayPoint);

                            Robot.MoveToPoint(tipRetractPoint);

                            // The used index is removed only after the moves. The whole
                            // tipStations list is then stored and listeners are notified, so later
                            // pickups in this run see the reduced set.
                            tipStation.Tips.Remove(tipIndex);
                            TipStationData.StoreTipStations(tipStations);

                            _tipStationData.OnTipStationsUpdated();

                            var tipEndPosition = Robot.GetFullPositionAsSixAxisPoint();
                            lastPosition = tipEndPosition.XYZ;
                            lastOrientation = tipEndPosition.UVW.ToPoint3d();
                        }
                        catch (TaskCanceledException TaskCanceledException) when (!(TaskCanceledException.InnerException is TimeoutException))
                        {
                            var message = o.aff(-86250068);
                            _logger.Error(message);
                            EventLog.AddEvent(message);
                            StopMotion();
                            return;
                        }
                        catch (AggregateException AggregateException)
                        {
                            HandleAggregateExceptionForExecution(AggregateException, o.aff(-86249985));
                        }
                        catch (Exception Exception)
                        {
                            var message = o.aff(-86250229) + Exception.Message + o.aff(-86364880);
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;

                    case Calbetor.Data.SingleCell.ToolPath.SingleCellAction.PickUpTipExtensionFromTipStation:
                        try
                        {
                            // Mirrors tip pickup, but the station is found by
                            // TipExtensionStationName and the lowest remaining index is removed
                            // from it.
                            var extensionStation = tipStations.FirstOrDefault(station => station.Name == wayPoint.TipExtensionStationName);
                            if (extensionStation == null)
                            {
                                throw new KeyNotFoundException(o.aff(-86250208) + wayPoint.TipExtensionStationName + o.aff(-86365291));
                            }
                            if (extensionStation.Tips.Count == 0)
                            {
                                throw new InvalidOperationException(o.aff(-86265752) + extensionStation.Name + o.aff(-86250155));
                            }
                            if (IsTipStationInvalid(extensionStation, out string extensionStationError))
                            {
                                throw new InvalidOperationException(o.aff(-86250126) + extensionStationError);
                            }
                            // As with tips, the smallest remaining index is picked and must lie
                            // below rows times columns.
                            var extensionIndex = extensionStation.Tips.Min();
                            var extensionCount = extensionStation.RowCount * extensionStation.ColumnCount;
                            if (extensionIndex >= extensionCount)
                            {
                                throw new InvalidOperationException(string.Format(o.aff(-86264243), extensionIndex, extensionStation.Name, extensionCount));
                            }
                            var extensionRow = Math.Floor(extensionIndex / (double)extensionStation.ColumnCount);
                            var extensionColumn = Math.Floor(extensionIndex - extensionRow * extensionStation.ColumnCount);
                            _logger.Info(string.Format(o.aff(-86249879), extensionStation.Name, (int)extensionRow, (int)extensionColumn));
                            Point3d extensionLocation;
                            if (extensionStation.RowCount == 1 && extensionStation.ColumnCount == 1)
                            {
                                extensionLocation = new Point3d(extensionStation.FirstTipLocation.XYZ.X, extensionStation.FirstTipLocation.XYZ.Y, extensionStation.FirstTipLocation.XYZ.Z);
                            }
                            else if (extensionStation.RowCount == 1 || extensionStation.ColumnCount == 1)
                            {
                                CheckTipangle(extensionStation.FirstTipLocation.UVW, extensionStation.LastTipLocation.UVW);
                                var lineExtensionCount = extensionStation.RowCount > extensionStation.ColumnCount ? extensionStation.RowCount : extensionStation.ColumnCount;
                                extensionLocation = Point3d.PointOnLine(extensionStation.FirstTipLocation.XYZ, extensionStation.LastTipLocation.XYZ, lineExtensionCount, extensionIndex);
                            }
                            else
                            {
                                CheckTipangle(extensionStation.FirstTipLocation.UVW, extensionStation.FirstRowLastTipLocation.UVW, extensionStation.LastTipLocation.UVW);
                                extensionLocation = Point3d.PointOnPlane(extensionStation.FirstTipLocation.XYZ, extensionStation.FirstRowLastTipLocation.XYZ, extensionStation.LastTipLocation.XYZ, extensionStation.RowCount, extensionStation.ColumnCount, extensionRow, extensionColumn);
                            }
                            var extensionApproachPoint = new SixAxisPoint(new Point3d(extensionLocation.X, extensionLocation.Y, extensionLocation.Z + extensionStation.SingleCellApproachDistance), extensionStation.FirstTipLocation.UVW);
                            _logger.Info(string.Format(o.aff(-86250324), extensionApproachPoint));
                            var extensionPoint = new SixAxisPoint(extensionLocation, extensionStation.FirstTipLocation.UVW);
                            _logger.Info(string.Format(o.aff(-86250301), extensionPoint));
                            // Same height rule as tips: the retract point adds TipLength to the
                            // approach distance above the extension location.
                            var extensionRetractPoint = new SixAxisPoint(new Point3d(extensionLocation.X, extensionLocation.Y, extensionLocation.Z + extensionStation.SingleCellApproachDistance + extensionStation.TipLength), extensionStation.FirstTipLocation.UVW);
                            _logger.Info(string.Format(o.aff(-86250244), extensionRetractPoint));

                            Robot.PowerHigh = _powerHigh;
                            ChangeSpeed(wayPoint);
                            Robot.MoveToPoint(extensionApproachPoint);
                            Robot.WaitForStop();

                            // reset the speed
                            if (wayPoint.ToolSpeed != Calbetor.Data.SingleCell.ToolPath.SingleCellToolSpeed.Normal && wayPoint.ToolSpeed != Calbetor.Data.SingleCell.ToolPath.SingleCellToolSpeed.Safe)
                            {
                                Robot.Speed = ReadOnlyCalibration.Default.Speed;
                                Robot.Acceleration = ReadOnlyCalibration.Default.Acceleration;
                            }

                            Robot.MoveToPoint(extensionPoint);
                            Robot.WaitForStop();
                            ChangeSpeed(wayPoint);

                            Robot.MoveToPoint(extensionRetractPoint);

                            // The extension index is removed and the full list is stored and
                            // announced, exactly as for tips.
                            extensionStation.Tips.Remove(extensionIndex);
                            TipStationData.StoreTipStations(tipStations);

                            _tipStationData.OnTipStationsUpdated();

                            var extensionEndPosition = Robot.GetFullPositionAsSixAxisPoint();
                            lastPosition = extensionEndPosition.XYZ;
                            lastOrientation = extensionEndPosition.UVW.ToPoint3d();
                        }
                        catch (TaskCanceledException TaskCanceledException) when (!(TaskCanceledException.InnerException is TimeoutException))
                        {
                            var message = o.aff(-86250456);
                            _logger.Error(message);
                            EventLog.AddEvent(message);
                            StopMotion();
                            return;
                        }
                        catch (AggregateException AggregateException)
                        {
                            HandleAggregateExceptionForExecution(AggregateException, o.aff(-86250383));
                        }
                        catch (Exception Exception)
                        {
                            var message = o.aff(-86252653) + Exception.Message + o.aff(-86364880);
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;

                    case Calbetor.Data.SingleCell.ToolPath.SingleCellAction.PlaceTipExtensionInWasteStationFork:
                        try
                        {
                            Robot.PowerHigh = _powerHigh;
                            // Unlike the pickups, speed is set once before the lookups and is not
                            // changed during the fork moves.
                            ChangeSpeed(wayPoint);

                            // The waste station comes from _physicalProvider by
                            // TipExtensionWasteStationName. It must be of type
                            // SingleCellTipExtensionsOnly, have a fork location with no NaN
                            // component, and have an approach distance above 5. Each failed check
                            // throws inside the try and is wrapped by the general catch.
                            var wasteStation = _physicalProvider.WasteStations.FirstOrDefault(station => station.Station.Name == wayPoint.TipExtensionWasteStationName);
                            if (wasteStation == null)
                            {
                                var missingMessage = o.aff(-86266445) + wayPoint.TipExtensionWasteStationName + o.aff(-86252578);
                                _logger.Error(missingMessage);
                                throw new InvalidOperationException(missingMessage);
                            }
                            if (wasteStation.Station.WasteType != WasteType.SingleCellTipExtensionsOnly)
                            {
                                var wasteTypeMessage = o.aff(-86266445) + wayPoint.TipExtensionWasteStationName + o.aff(-86252709) + wayPoint.TipExtensionWasteStationName + o.aff(-86266673);
                                _logger.Error(wasteTypeMessage);
                                throw new InvalidOperationException(wasteTypeMessage);
                            }
                            var forkLocation = wasteStation.Station.RemovalForkLocation;
                            if (forkLocation == null || float.IsNaN(forkLocation.XYZ.X) || float.IsNaN(forkLocation.XYZ.Y) || float.IsNaN(forkLocation.XYZ.Z) || float.IsNaN(forkLocation.UVW.U) || float.IsNaN(forkLocation.UVW.V) || float.IsNaN(forkLocation.UVW.W))
                            {
                                var forkMessage = o.aff(-86252840) + wayPoint.TipExtensionWasteStationName + o.aff(-86269088) + wayPoint.TipExtensionWasteStationName + o.aff(-86269248);
                                _logger.Error(forkMessage);
                                throw new InvalidOperationException(forkMessage);
                            }
                            if (wasteStation.Station.SingleCellApproachDistance <= 5)
                            {
                                var approachMessage = string.Format(o.aff(-86253027), wayPoint.TipExtensionWasteStationName, 5f) + o.aff(-86253175);
                                _logger.Error(approachMessage);
                                throw new InvalidOperationException(approachMessage);
                            }

                            // The moves go in four steps: above the fork, offset 6 on X; down to
                            // fork height at that offset; across to the fork location; then
                            // straight up by the approach distance. Example: a fork at (100, 50,
                            // 20) with approach 10 goes to (106, 50, 30), (106, 50, 20), (100, 50,
                            // 20), then (100, 50, 30).
                            var forkApproachPoint = new SixAxisPoint(forkLocation);
                            forkApproachPoint.XYZ.X += 6.0f;
                            forkApproachPoint.XYZ.Z += (float)wasteStation.Station.SingleCellApproachDistance;

                            var forkEntryPoint = new SixAxisPoint(forkLocation);
                            forkEntryPoint.XYZ.X += 6.0f;

                            // Each MoveToPoint returning false throws with the target point in the
                            // message. WaitForStop runs only after reaching the fork, before the
                            // retract.
                            if (!Robot.MoveToPoint(forkApproachPoint))
                            {
                                var approachMoveMessage = string.Format(o.aff(-86253084), forkApproachPoint);
                                _logger.Error(approachMoveMessage);
                                throw new Exception(approachMoveMessage);
                            }
                            if (!Robot.MoveToPoint(forkEntryPoint))
                            {
                                var entryMoveMessage = string.Format(o.aff(-86253280), forkEntryPoint);
                                _logger.Error(entryMoveMessage);
                                throw new Exception(entryMoveMessage);
                            }
                            if (!Robot.MoveToPoint(forkLocation))
                            {
                                var forkMoveMessage = string.Format(o.aff(-86253215), forkLocation);
                                _logger.Error(forkMoveMessage);
                                throw new Exception(forkMoveMessage);
                            }
                            Robot.WaitForStop();
                            var forkRetractPoint = new SixAxisPoint(forkLocation);
                            forkRetractPoint.XYZ.Z += (float)wasteStation.Station.SingleCellApproachDistance;
                            if (!Robot.MoveToPoint(forkRetractPoint))
                            {
                                var retractMoveMessage = string.Format(o.aff(-86253399), forkRetractPoint);
                                _logger.Error(retractMoveMessage);
                                throw new Exception(retractMoveMessage);
                            }
                        }
                        catch (TaskCanceledException TaskCanceledException) when (!(TaskCanceledException.InnerException is TimeoutException))
                        {
                            var message = o.aff(-86253342);
                            _logger.Error(message);
                            EventLog.AddEvent(message);
                            StopMotion();
                            return;
                        }
                        catch (AggregateException AggregateException)
                        {
                            HandleAggregateExceptionForExecution(AggregateException, o.aff(-86253494));
                        }
                        catch (Exception Exception)
                        {
                            var message = o.aff(-86269773) + Exception.Message + o.aff(-86364880);
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;

                    case Calbetor.Data.SingleCell.ToolPath.SingleCellAction.MoveToStageCameraAndAutofocus:
                        try
                        {
                            // Both light-tower calls must succeed. Because of short-circuiting,
                            // the tower is not turned on when setting the default color and
                            // intensity fails.
                            if (!(await _singleCellStageProvider.SetDefaultLightTowerColorAndIntensityAsync(token)) || !(await _singleCellStageProvider.TurnLightTowerOnAsync(token)))
                            {
                                var lightTowerMessage = o.aff(-86253457);
                                _logger.Error(lightTowerMessage);
                                throw new Exception(lightTowerMessage);
                            }

                            // Autofocus runs only after the autobalance wait returns true. Its
                            // result pair gives success first and the error text second, and that
                            // text becomes the exception message.
                            if (await _singleCellStageProvider.WaitForCameraLightingAutobalanceToUpdate(token))
                            {
                                Robot.PowerHigh = _powerHigh;

                                // Result blocks until autofocus finishes; a fault from that task
                                // arrives as an AggregateException and goes to the handler below.
                                var autofocusResult = _singleCellProvider.TryMoveToStageCameraAndAutofocusAsync(token).Result;
                                if (!autofocusResult.Item1)
                                {
                                    _logger.Error(autofocusResult.Item2);
                                    throw new Exception(autofocusResult.Item2);
                                }
                            }
                            else
                            {
                                var autobalanceMessage = o.aff(-86251564);
                                _logger.Error(autobalanceMessage);
                                throw new Exception(autobalanceMessage);
                            }
                        }
                        catch (TaskCanceledException TaskCanceledException) when (!(TaskCanceledException.InnerException is TimeoutException))
                        {
                            var message = o.aff(-86251551);
                            _logger.Error(message);
                            EventLog.AddEvent(message);
                            StopMotion();
                            return;
                        }
                        catch (AggregateException AggregateException)
                        {
                            HandleAggregateExceptionForExecution(AggregateException, o.aff(-86251704));
                        }
                        catch (Exception Exception)
                        {
                            var message = o.aff(-86251665) + Exception.Message + o.aff(-86364880);
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;

                    case Calbetor.Data.SingleCell.ToolPath.SingleCellAction.CheckDispenserReady:
                        try
                        {
                            Robot.PowerHigh = _powerHigh;

                            // A false idle wait with the token cancelled becomes a cancellation,
                            // which the catch below turns into a quiet stop. Otherwise the
                            // dispenser is reported not ready and the error is rewrapped.
                            if (!(await _singleCellProvider.TryWaitForIdleAsync(token)))
                            {
                                if (token.IsCancellationRequested)
                                {
                                    var canceledMessage = o.aff(-86251876);
                                    _logger.Info(canceledMessage);
                                    throw new TaskCanceledException(canceledMessage);
                                }
                                var notReadyMessage = o.aff(-86251796);
                                _logger.Error(notReadyMessage);
                                throw new Exception(notReadyMessage);
                            }
                        }
                        catch (TaskCanceledException TaskCanceledException) when (!(TaskCanceledException.InnerException is TimeoutException))
                        {
                            var message = o.aff(-86251972);
                            _logger.Error(message);
                            EventLog.AddEvent(message);
                            StopMotion();
                            return;
                        }
                        catch (AggregateException AggregateException)
                        {
                            HandleAggregateExceptionForExecution(AggregateException, o.aff(-86252151));
                        }
                        catch (Exception Exception)
                        {
                            var message = o.aff(-86252098) + Exception.Message + o.aff(-86364880);
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;

                    case Calbetor.Data.SingleCell.ToolPath.SingleCellAction.FollowPath:
                        try
                        {
                            Robot.PowerHigh = _powerHigh;

                            // A FollowPath waypoint must name a sub-path. The check throws inside
                            // the try and is wrapped.
                            if (wayPoint.PathToFollow == null)
                            {
                                throw new InvalidOperationException(string.Format(o.aff(-86270337), wayPoint.Name, wayPoint.Action));
                            }
                            // The sub-path's own waypoints all run, sorted by SequenceNumber.
                            // Afterwards the tracked pose is refreshed from the robot, because the
                            // sub-path's moves do not update this call's locals.
                            await FollowPathAsync(rootWorkflow, runId, wayPoint.PathToFollow, workflow, microplates, tipStations, token);

                            var pathEndPosition = Robot.GetFullPositionAsSixAxisPoint();
                            lastPosition = pathEndPosition.XYZ;
                            lastOrientation = pathEndPosition.UVW.ToPoint3d();
                        }
                        catch (TaskCanceledException TaskCanceledException) when (!(TaskCanceledException.InnerException is TimeoutException))
                        {
                            var message = o.aff(-86252063);
                            _logger.Error(message);
                            EventLog.AddEvent(message);
                            StopMotion();
                            return;
                        }
                        catch (AggregateException AggregateException)
                        {
                            HandleAggregateExceptionForExecution(AggregateException, o.aff(-86252237));
                        }
                        catch (Exception Exception)
                        {
                            var message = o.aff(-86252223) + Exception.Message + o.aff(-86364880);
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;

                    case Calbetor.Data.SingleCell.ToolPath.SingleCellAction.MoveToPosition:
                        try
                        {
                            // A placement with U, V and W all within Double.Epsilon of zero is
                            // refused; any nonzero angle lets the move through.
                            if (Math.Abs(wayPoint.Placement.U) < Double.Epsilon &&
                                Math.Abs(wayPoint.Placement.V) < Double.Epsilon &&
                                Math.Abs(wayPoint.Placement.W) < Double.Epsilon)
                            {
                                throw new InvalidOperationException(o.aff(-86276475) + wayPoint.Name);
                            }

                            var targetPosition = new Point3d(wayPoint.Placement.X, wayPoint.Placement.Y, wayPoint.Placement.Z);
                            var targetOrientation = new Point3d(wayPoint.Placement.U, wayPoint.Placement.V, wayPoint.Placement.W);
                            // Position and orientation are compared separately with NearEqual
                            // against the tracked pose. If the position changed, the robot moves
                            // to the full six-axis target, blended when isContinuousPath is true.
                            // If only the orientation changed, SetAbsoluteOrientation rotates in
                            // place. If neither changed, nothing moves.
                            var isPositionChanged = !lastPosition.NearEqual(targetPosition);

                            var isOrientationChanged = !lastOrientation.NearEqual(targetOrientation);
                            Robot.PowerHigh = _powerHigh;
                            ChangeSpeed(wayPoint);

                            if (isPositionChanged)
                            {
                                _logger.Info(string.Format(o.aff(-86261777), wayPoint.Placement.X, wayPoint.Placement.Y, wayPoint.Placement.Z, wayPoint.Placement.U, wayPoint.Placement.V, wayPoint.Placement.W));
                                if (isContinuousPath)
                                {
                                    Robot.MoveToPointContinuousPath(new SixAxisPoint(targetPosition, targetOrientation));
                                }
                                else
                                {
                                    Robot.MoveToPoint(new SixAxisPoint(targetPosition, targetOrientation));
                                }

                                // lastOrientation is updated only when it differed; the move
                                // already used the target orientation either way.
                                lastPosition = targetPosition;
                                if (isOrientationChanged)
                                {
                                    lastOrientation = targetOrientation;
                                }
                            }
                            else if (isOrientationChanged)
                            {
                                _logger.Info(string.Format(o.aff(-86276832), wayPoint.Placement.U, wayPoint.Placement.V, wayPoint.Placement.W));
                                Robot.SetAbsoluteOrientation(targetOrientation.X, targetOrientation.Y, targetOrientation.Z);

                                lastOrientation = targetOrientation;
                            }
                        }
                        catch (TaskCanceledException TaskCanceledException) when (!(TaskCanceledException.InnerException is TimeoutException))
                        {
                            var message = o.aff(-86252167);
                            _logger.Error(message);
                            EventLog.AddEvent(message);
                            StopMotion();
                            return;
                        }
                        catch (AggregateException AggregateException)
                        {
                            HandleAggregateExceptionForExecution(AggregateException, o.aff(-86252339));
                        }
                        catch (Exception Exception)
                        {
                            var message = o.aff(-86252323) + Exception.Message + o.aff(-86364880);
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;

                    case Calbetor.Data.SingleCell.ToolPath.SingleCellAction.RunCameraExposureAutobalance:
                        try
                        {
                            // Result blocks until the color and position combinations finish. A
                            // fault from that task arrives as an AggregateException; a false
                            // result becomes an error.
                            if (_singleCellStageProvider.RunColorPositionCombinationsAsync(token).Result == false)
                            {
                                var autobalanceMessage = o.aff(-86252297);
                                _logger.Error(autobalanceMessage);
                                throw new Exception(autobalanceMessage);
                            }
                        }
                        catch (TaskCanceledException TaskCanceledException) when (!(TaskCanceledException.InnerException is TimeoutException))
                        {
                            var message = o.aff(-86252487);
                            _logger.Error(message);
                            EventLog.AddEvent(message);
                            StopMotion();
                            return;
                        }
                        catch (AggregateException AggregateException)
                        {
                            HandleAggregateExceptionForExecution(AggregateException, o.aff(-86500437));
                        }
                        catch (Exception Exception)
                        {
                            var message = o.aff(-86500416) + Exception.Message + o.aff(-86364880);
                            _logger.Error(message);
                            throw new Exception(message);
                        }

                        break;

                    case Calbetor.Data.SingleCell.ToolPath.SingleCellAction.RunCellDispenseCalibration:
                        try
                        {
                            Robot.PowerHigh = _powerHigh;

                            // Start and end UTC times bracket the calibration call, and together
                            // with the new id they go into the reported response.
                            var calibrationId = Guid.NewGuid();
                            var calibrationStart = DateTime.UtcNow;

                            if (_pressureOverride.HasValue)
                            {
                                _logger.Info(o.aff(-86500605) + string.Format(o.aff(-86248918), _pressureOverride));
                            }
                            // The duration is cast to float and the nullable pressure override is
                            // passed as it is. The same 50 is also recorded in the response built
                            // below.
                            var calibration = await _singleCellProvider.TryDispenseCalibrateAsync((float)wayPoint.Duration, _pressureOverride, 50, token);
                            var isCalibrated = calibration.Item1;
                            var calibrationResponse = calibration.Item2;
                            var calibrationEnd = DateTime.UtcNow;

                            if (!isCalibrated)
                            {
                                var calibrationFailedMessage = o.aff(-86500488);
                                _logger.Error(calibrationFailedMessage);
                                throw new Exception(calibrationFailedMessage);
                            }
                            // lowerValue and upperValue stay 0 when no bin has events. Otherwise,
                            // bins with Count above zero are sorted by LowerValue, and the range
                            // runs from the first bin's LowerValue to the last bin's UpperValue.
                            // Example: bins 10-20 with 0 events, 40-50 with 2 and 20-30 with 5
                            // give 20 and 50.
                            var lowerValue = 0;
                            var upperValue = 0;
                            var binsWithEvents = calibrationResponse != null ? calibrationResponse.Results.Bins.Where(bin => bin.Count > 0).ToList() : default(List<ImpedanceRangeBin>);
                            var calibrationSummary = default(string);
                            if (calibrationResponse?.Results?.Bins == null || !binsWithEvents.Any())
                            {
                                calibrationSummary = o.aff(-86500682);
                            }
                            else
                            {
                                if (binsWithEvents.Count() >= 1)
                                {
                                    binsWithEvents = binsWithEvents.OrderBy(bin => bin.LowerValue).ToList();
                                    lowerValue = binsWithEvents[0].LowerValue;
                                    upperValue = binsWithEvents[binsWithEvents.Count() - 1].UpperValue;
                                }
                                // The summary wording depends on the total number of bins, empty
                                // ones included. One bin uses the single-range text; more bins use
                                // the text that reports the bin count and the event range.
                                if (calibrationResponse?.Results?.Bins == null || !calibrationResponse.Results.Bins.Any())
                                {
                                    calibrationSummary = o.aff(-86500682);
                                }
                                else if (calibrationResponse != null && calibrationResponse.Results.Bins.Count() == 1)
                                {
                                    calibrationSummary = string.Format(o.aff(-86500853), lowerValue, upperValue);
                                }
                                else
                                {
                                    calibrationSummary = string.Format(o.aff(-86500768), calibrationResponse?.Results.Bins.Count()) + string.Format(o.aff(-86500976), lowerValue, upperValue, Environment.NewLine) + o.aff(-86500913);
                                }
                            }

                            // All bins, including those with no events, are reported in the
                            // response, together with the average time between events and the
                            // event range.
                            var rangeResponses = new List<ImpedanceRangeResponse>();
                            foreach (var bin in calibrationResponse.Results.Bins)
                            {
                                rangeResponses.Add(new ImpedanceRangeResponse(bin));
                            }

                            var calibrateEventResponse = new WrappedDispenseCalibrateEventResponse(calibrationId, calibrationStart, calibrationEnd, (float)wayPoint.Duration, 50, calibrationResponse.Results.AverageTimeBetweenEvents, rangeResponses, lowerValue, upperValue);
                            // The calibration result is published to listeners before the summary
                            // is logged and added to the event log.
                            FireOnUpdate(new DispenseCalibrateStatusEventArgs(Status, calibrateEventResponse));

                            _logger.Info(calibrationSummary);
                            EventLog.AddEvent(calibrationSummary);
                        }
                        catch (TaskCanceledException TaskCanceledException) when (!(TaskCanceledException.InnerException is TimeoutException))
                        {
                            var message = o.aff(-86501062);
                            _logger.Error(message);
                            EventLog.AddEvent(message);
                            StopMotion();
                            return;
                        }
                        catch (AggregateException AggregateException)
                        {
                            HandleAggregateExceptionForExecution(AggregateException, o.aff(-86501243));
                        }
                        catch (Exception Exception)
                        {
                            var message = o.aff(-86501208) + Exception.Message + o.aff(-86364880);
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;

                    case Calbetor.Data.SingleCell.ToolPath.SingleCellAction.WashTipExtensionWithWashingStation:
                        try
                        {
                            Robot.PowerHigh = _powerHigh;

                            // Washes the tip extension with the waypoint's wash station, waste
                            // station and duration, the fixed 0f value and runId. A false result
                            // is wrapped as an error.
                            if (!WashTipExtension(
                                    token,
                                    wayPoint,
                                    wayPoint.WashStationName,
                                    wayPoint.WasteStationName,
                                    wayPoint.Duration,
                                    0f,
                                    runId))
                            {
                                var washMessage = o.aff(-86260129);
                                _logger.Error(washMessage);
                                throw new Exception(washMessage);
                            }
                        }
                        catch (TaskCanceledException TaskCanceledException) when (!(TaskCanceledException.InnerException is TimeoutException))
                        {
                            var message = o.aff(-86501159);
                            _logger.Error(message);
                            EventLog.AddEvent(message);
                            StopMotion();
                            return;
                        }
                        catch (AggregateException AggregateException)
                        {
                            HandleAggregateExceptionForExecution(AggregateException, o.aff(-86501331));
                        }
                        catch (Exception Exception)
                        {
                            var message = o.aff(-86501315) + Exception.Message + o.aff(-86364880);
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;

                    case Calbetor.Data.SingleCell.ToolPath.SingleCellAction.MoveToSafetyHeight:
                        try
                        {
                            // ChangeSpeed runs before the safety move, so the waypoint's speed
                            // applies to it. A false MoveToSafety result is reported as an error.
                            ChangeSpeed(wayPoint);
                            Robot.PowerHigh = _powerHigh;

                            if (!Robot.MoveToSafety(false))
                            {
                                var safetyMessage = o.aff(-86277718);
                                _logger.Error(safetyMessage);
                                throw new Exception(safetyMessage);
                            }
                        }
                        catch (TaskCanceledException TaskCanceledException) when (!(TaskCanceledException.InnerException is TimeoutException))
                        {
                            var message = o.aff(-86501289);
                            _logger.Error(message);
                            EventLog.AddEvent(message);
                            StopMotion();
                            return;
                        }
                        catch (AggregateException AggregateException)
                        {
                            HandleAggregateExceptionForExecution(AggregateException, o.aff(-86499413));
                        }
                        catch (Exception Exception)
                        {
                            var message = o.aff(-86499404) + Exception.Message + o.aff(-86364880);
                            _logger.Error(message);
                            throw new Exception(message);
                        }

                        break;

                    case Calbetor.Data.SingleCell.ToolPath.SingleCellAction.StopAndWait:
                        try
                        {
                            Robot.PowerHigh = _powerHigh;
                            // Duration is in seconds and is converted to milliseconds with
                            // truncation: 2.5 waits 2500 ms, and 0.0004 waits 0 ms. Zero or
                            // negative durations skip the wait but are still logged.
                            if (wayPoint.Duration > 0)
                            {
                                await Task.Delay((int)(wayPoint.Duration * 1000), token);
                            }
                            _logger.Info(string.Format(o.aff(-86499349), wayPoint.Duration));
                        }
                        catch (System.ArgumentException ArgumentException)
                        {
                            var message = o.aff(-86499576) + ArgumentException.Message;
                            _logger.Error(message);
                            throw;
                        }
                        catch (TaskCanceledException TaskCanceledException) when (!(TaskCanceledException.InnerException is TimeoutException))
                        {
                            var message = o.aff(-86499546);
                            _logger.Error(message);
                            EventLog.AddEvent(message);
                            throw;
                        }
                        catch (Exception Exception)
                        {
                            var message = string.Format(o.aff(-86499458), wayPoint.Duration) + o.aff(-86249143) + Exception.Message;
                            _logger.Error(message);
                            throw new Exception(message);
                        }

                        break;

                    case Calbetor.Data.SingleCell.ToolPath.SingleCellAction.MoveStageCameraExposureSlider:
                        try
                        {
                            // The slider moves to the run's _cameraExposureSliderPosition, not to
                            // a waypoint value. Only the general catch is present, so any
                            // exception here, cancellation included, is rewrapped with the
                            // waypoint duration in the message.
                            MoveStageCameraExposureSlider(_cameraExposureSliderPosition);
                        }
                        catch (Exception Exception)
                        {
                            var message = string.Format(o.aff(-86499684), wayPoint.Duration) + o.aff(-86249143) + Exception.Message;
                            _logger.Error(message);
                            throw new Exception(message);
                        }
                        break;

                    // None does nothing beyond the print state and step description already set
                    // for the waypoint.
                    case Calbetor.Data.SingleCell.ToolPath.SingleCellAction.None:
                        break;

                    default:
                        // An action with no case throws outside any try. The error leaves the
                        // method unwrapped, and motion is not stopped here.
                        throw new InvalidOperationException(string.Format(o.aff(-86499643), pathToFollow.Name, wayPoint.Name, wayPoint.Action));
                }
            }
        }
    }
}
