/*
 * Runs one single-cell tool path from start to finish and performs the per-well material dispenses
 * inside it. StartOrchestration loads the toolpath data and picks the path. It then loads tips,
 * verifies calibration and hands the path to ExecuteWorkflowAsync. A try/catch/finally around
 * these steps turns every outcome into a Status value and resets the robot.
 * RunMaterialDispenseEventsAsync wraps TryDispenseMaterialAsync in a retry loop: it records
 * tracker events under one correlation id, washes the nozzle after a set number of non-extrusions
 * and throws once the attempt budget is spent. Both single-shot dispense helpers fire an update
 * event and then wait for the provider to go idle, turning a failed wait into a cancellation or a
 * fault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calbetor.Data.SingleCell.ToolPath;
using CALBETOR.SingleCellDispense.Core.Models.Responses;
using BioAssemblyBot.Core.Containers;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.SingleCell.Enums;

namespace BioAssemblyBot.Core.Orchestration.SingleCell
{
    public sealed partial class FollowSingleCellPathOrchestration : PrintStateOrchestration
    {
        #region Public Methods

        /// <summary>
        /// Reports the run's outcome through Status rather than by throwing, except when the path
        /// is missing. Every exit from inside the try passes through the finally block, which
        /// detaches the property handler, cancels the per-run token source and returns the robot to
        /// Ready.
        /// </summary>
        public async Task StartOrchestration(
            Guid autoSaveId,
            Guid mainCorrelationId,
            string sliceId,
            string pathName,
            string subRegionName,
            CancellationToken cancellationToken,
            IProgress<OrchestratalStatus> progress = null)
        {

            Status = OrchestratalStatus.Executing;
            // Each run gets its own source, linked to the caller's token; the finally block cancels
            // that source after the run.
            _orchestrationCancellationTokenSourceUsed = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Every later step receives this stored token rather than the caller's, so cancelling
            // either the caller's token or the per-run source stops the run.
            _orchestrationCancellationTokenToUse = _orchestrationCancellationTokenSourceUsed.Token;

            _singleCellSource = GetToolPathData();
            // The lookup matches on the PathName and SubRegionName properties. If two paths share
            // both values, FirstOrDefault takes the first in source order.
            _singleCellPath = _singleCellSource.Paths.FirstOrDefault(path =>
                path.Name == PathName &&
                path.SubRegionName == SubRegionName);

            // This throw comes before the handler is attached and before the try block, so none of
            // the finally cleanup runs for it and the exception reaches the caller.
            if (_singleCellPath == null)
                throw new KeyNotFoundException("Path not found: " + PathName);

            // populate lists with microplate and tip station data
            List<Microplate> microplates = MicroplateData.GetMicroplates();
            List<TipStation> tipStations = TipStationData.GetTipStations();

            // Attached here and detached in the finally block, so any return or exception from
            // inside the try still detaches it.
            Robot.PropertyChanged += OnRobotPropertyChangedHandler;
            Robot.PrintState = PrintStates.Calibration;
            Robot.StepDescription = "Calibrating Robot";

            try
            {
                // load tips from tip box or tip rack
                var calibrationTipLocations = await LoadPipettingTipAsync(
                    _singleCellSource,
                    _singleCellProvider,
                    _pipettingToolManager,
                    _orchestrationCancellationTokenToUse);

                // Tip loading can end early on cancellation without throwing. Returning here still
                // runs the finally block, which sees the cancelled token and marks the run
                // Faulted.
                if (_orchestrationCancellationTokenToUse.IsCancellationRequested)
                {
                    var message = "Cancellation";
                    Log.Error(message);
                    EventLog.AddEvent(message);
                    return;
                }

                // verify calibration and complete tip setup
                if (!calibrationTipLocations.VerifyCalibrationAndCompleteTipSetup(
                    out var microplateBedName, 
                    out var logFileName))
                {
                    // The step description keeps the newline. The event log copy below replaces it
                    // with a space so the entry stays on one line.
                    var msg = "Calibration failed with logfile named: " + Environment.NewLine
                        + "\t" + logFileName
                        + ".log. Please relaunch the application and try again.";

                    Robot.StepDescription = msg;
                    EventLog.AddEvent(new BabEvent(msg.Replace(
                        Environment.NewLine,
                        " "), 
                        BabEvent.SeverityLevel.Error));
                    Log.Error(msg);
                    // This return leaves Status at Executing, so the finally block decides the
                    // outcome; that block cancels the source first, so this exit ends as Faulted.
                    return;
                }

                // Movement is prepared and collision detection enabled only after calibration has
                // passed.
                Robot.PrepareToMove();
                Robot.SetCollisionDetection(true);

                Robot.StepDescription = "Beginning calibration";
                // Waits for the provider to report idle before the workflow starts; the result of
                // this wait is not checked here.
                await _singleCellProvider.TryWaitForIdleAsync(_orchestrationCancellationTokenToUse);

                // follow the selected path
                await ExecuteWorkflowAsync(
                    _singleCellPath,
                    DateTime.UtcNow,
                    null,
                    _singleCellSource,
                    microplates,
                    tipStations,
                    _orchestrationCancellationTokenToUse);

                // Reached only when the workflow returns without throwing. On an exception,
                // collision detection keeps its current setting because the finally block does not
                // change it.
                Robot.SetCollisionDetection(false);
                Robot.StepDescription = "";

                Robot.PrintState = PrintStates.Ready;
                Status = OrchestratalStatus.Finished;
            }
            catch (TaskCanceledException tCe) when (!(tCe.InnerException is TimeoutException))
            {
                // The filter admits cancellations that have no TimeoutException inside, such as
                // the TaskCanceledException thrown by the dispense helpers below. A cancellation
                // that wraps a TimeoutException skips this block and is handled as a general
                // error.
                Log.Error($"The current toolpath has been interrupted before it could finish.{Environment.NewLine}" +
                          $"Details:{Environment.NewLine} {tCe.Message}.{Environment.NewLine}" +
                          $"Inner Exception: {tCe.InnerException}.{Environment.NewLine}" +
                          $"Source: {tCe.Source}");
                Status = OrchestratalStatus.Faulted;
            }
            catch (Exception ex)
            {
                // Any other failure, including a timeout-caused cancellation, is logged, raised
                // through FireOnExceptionThrown and sent to the event sender.
                Log.Error("Calibration orchestration error", ex);
                FireOnExceptionThrown(new OrchestrationException(this, ex.Message));

                if (ex is AggregateException multiException)
                {
                    // For an AggregateException, InnerException is the first inner exception, so
                    // only its message is sent; when there is none, the placeholder text is sent
                    // instead.
                    var output = multiException.InnerException?.Message ?? "<unknown>";
                    _eventSender.SendEvent(output, BabEvent.SeverityLevel.Error);
                }
                else
                {
                    _eventSender.SendEvent(ex.Message, BabEvent.SeverityLevel.Error);
                }

                Status = OrchestratalStatus.Faulted;
            }
            finally
            {
                // return robot to ready state
                Robot.PropertyChanged -= OnRobotPropertyChangedHandler;
                Robot.StepDescription = string.Empty;
                // Cancelling the per-run source after the run stops any work still holding its
                // token; the call is skipped when the source is already cancelled.
                if (!_orchestrationCancellationTokenToUse.IsCancellationRequested)
                {
                    _orchestrationCancellationTokenSourceUsed.Cancel();
                }

                // Only these three print states are reset to Ready; any other state the workflow
                // set is left unchanged.
                if (Robot.PrintState == PrintStates.Calibration ||
                    Robot.PrintState == PrintStates.Finishing ||
                    Robot.PrintState == PrintStates.Printing)
                {
                    Robot.PrintState = PrintStates.Ready;
                }

                // Catches exits by return, where Status was never set. The source is cancelled
                // just above, so IsCancellationRequested is always true at this point, and such
                // runs end as Faulted.
                if (Status == OrchestratalStatus.Executing)
                {
                    Status = _orchestrationCancellationTokenToUse.IsCancellationRequested
                        ? OrchestratalStatus.Faulted
                        : OrchestratalStatus.Finished;
                }
            }
        }

        #endregion

        #region Private Methods (Aspirate & Dispense)

        /// <summary>
        /// Performs one tracked dispense at a well (row, column) with retries. All tracker events
        /// share the correlation id created here, so StartingTrackedDispense, any Empty or Bad
        /// entries and EndingTrackedDispense group together. The method returns the last response,
        /// throws on nozzle faults, cancellation or a spent attempt budget, and returns early if a
        /// wash fails.
        /// </summary>
        private async Task<WrappedDispenseEventResponse> RunMaterialDispenseEventsAsync(
            CancellationToken cancellationToken, 
            SingleCellWayPoint wp, 
            AspirateOrDispenseLocation location,
            int sliceIndex,
            int row,
            int column,
            string nozzletreatmentPath,
            string negativevoltagePath,
            string bedName, 
            double positiveCurrent,
            float trackedDuration,
            float washDuration,
            DateTime currentTime,
            string pathName,
            bool isFirstOrLastBed)
        {
            var correlationId = Guid.NewGuid();

            // start tracker
            AddDispenseAndTrackerEvents(
                sliceIndex,
                bedName,
                nozzletreatmentPath,
                negativevoltagePath,
                location,
                SingleCellDispenseState.StartingTrackedDispense,
                correlationId,
                row,
                column);

            // extrusionFailureCounter is the attempt number shown in messages and compared against
            // the maximum. numberOfMaterialExtrusionFailures counts non-extrusions since the last
            // wash.
            int extrusionFailureCounter = 1;
            int numberOfMaterialExtrusionFailures = 0;
            WrappedDispenseEventResponse dispenseResponse;

            // The loop runs at least once and repeats while the last response has no inner
            // response or extruded nothing, and the attempt number is still within the maximum.
            do {
                // dispense material and check material extruded for loaded nozzle.
                dispenseResponse = await TryDispenseMaterialAsync(
                    cancellationToken,
                    correlationId,
                    bedName,
                    trackedDuration,
                    currentTime,
                    _singleCellProvider.HasTipExtension,
                    location,
                    row,
                    column,
                    pathName,
                    isFirstOrLastBed);

                // Failure types are handled before the extrusion check. FaultedState and
                // TiltedNozzleNotDetected close the tracker, mark it Bad and throw.
                // NozzleInUseByAnotherProcess closes and marks it Bad but keeps looping. Null,
                // Cancelled and other types fall through to the checks below.
                switch (dispenseResponse.DispenseFailureType)
                {
                    case null:
                        break;

                    case DispenseFailureType.FaultedState:
                    {
                        // The number placed in this message is sliceIndex.
                        var msg = $@"SingleCell Nozzle Spray Failed with DispenseFailureType enum of {sliceIndex}.";

                        Log.Error(msg);

                        AddDispenseAndTrackerEvents(
                            sliceIndex,
                            bedName,
                            nozzletreatmentPath,
                            negativevoltagePath,
                            location,
                            SingleCellDispenseState.EndingTrackedDispense,
                            correlationId,
                            row,
                            column);

                        AddDispenseAndTrackerEvents(
                            sliceIndex,
                            bedName,
                            nozzletreatmentPath,
                            negativevoltagePath,
                            location,
                            SingleCellDispenseState.Bad,
                            correlationId,
                            row,
                            column);

                        throw new ArgumentException(msg);
                    }

                    case DispenseFailureType.TiltedNozzleNotDetected:
                    {
                        var msg = string.Concat($@"The nozzle was not detected. " +
                                                $@"Task cannot continue.", 
                            Environment.NewLine, 
                            Environment.NewLine, 
                            $@"Please clean the nozzle and reset.");
                        Log.Error(msg);

                        AddDispenseAndTrackerEvents(
                            sliceIndex,
                            bedName,
                            nozzletreatmentPath,
                            negativevoltagePath,
                            location,
                            SingleCellDispenseState.EndingTrackedDispense,
                            correlationId,
                            row,
                            column);

                        // Unlike the other Bad entries, this one is recorded with slice index 0
                        // rather than sliceIndex.
                        AddDispenseAndTrackerEvents(
                            0,
                            bedName,
                            nozzletreatmentPath,
                            negativevoltagePath,
                            location,
                            SingleCellDispenseState.Bad,
                            correlationId,
                            row,
                            column);

                        throw new ArgumentException(msg);
                    }

                    case DispenseFailureType.Cancelled:
                    {
                        var msg = $"Dispense did not complete. Failure type {dispenseResponse.DispenseFailureType}.";
                        Log.Error(msg);
                        break;
                    }

                    case DispenseFailureType.NozzleInUseByAnotherProcess:
                    {
                        var msg = $"NozzleInUseByAnotherProcess. Failure type {dispenseResponse.DispenseFailureType}.";
                        Log.Error(msg);

                        // The loop continues after these entries, so a later successful attempt
                        // records a second EndingTrackedDispense under the same correlation id.
                        AddDispenseAndTrackerEvents(
                            sliceIndex,
                            bedName,
                            nozzletreatmentPath,
                            negativevoltagePath,
                            location,
                            SingleCellDispenseState.EndingTrackedDispense,
                            correlationId,
                            row,
                            column);

                        AddDispenseAndTrackerEvents(
                            sliceIndex,
                            bedName,
                            nozzletreatmentPath,
                            negativevoltagePath,
                            location,
                            SingleCellDispenseState.Bad,
                            correlationId,
                            row,
                            column);
                        break;
                    }

                    default:
                    {
                        var msg = $"Dispense failed. Failure type {dispenseResponse.DispenseFailureType}.";
                        Log.Error(msg);
                        break;
                    }
                }

                // A missing inner response counts as a failed attempt but does not add to the wash
                // count. It never triggers a wash and only uses up the attempt budget.
                if (dispenseResponse?.DispenseEventResponse == null)
                {
                    var message =
                        $"Dispense attempt {extrusionFailureCounter} out of the defined" +
                        $" {_singleCellProvider.GetMaxAllowedMaterialExtrusionFailures()} failures allowed has failed.";
                    Log.Info(message);
                    EventLog.AddEvent(new BabEvent(
                        message, 
                        BabEvent.SeverityLevel.Error, 
                        DateTime.Now
                    ));
                }
                else if (!dispenseResponse.DispenseEventResponse.MaterialExtruded)
                {
                    var message = 
                        $"Dispense attempt {extrusionFailureCounter} out of the defined " +
                        $"{_singleCellProvider.GetMaxAllowedMaterialExtrusionFailures()} failures allowed has failed. " +
                        "Retrying dispense operation.";
                    Log.Info(message);
                    EventLog.AddEvent(new BabEvent(
                        message,
                        BabEvent.SeverityLevel.Error,
                        DateTime.Now));

                    // dispense was not successful, try again
                    numberOfMaterialExtrusionFailures++;

                    // nozzle is clogged. need to clean and try again
                    AddDispenseAndTrackerEvents(
                        sliceIndex,
                        bedName,
                        nozzletreatmentPath,
                        negativevoltagePath,
                        location,
                        SingleCellDispenseState.Empty,
                        correlationId,
                        row,
                        column);

                    // With four failures per clog, the fourth, eighth and later consecutive
                    // non-extrusions each trigger a wash. A value of zero here makes the modulo
                    // throw DivideByZeroException.
                    if ((numberOfMaterialExtrusionFailures %
                        _singleCellProvider.GetNumberOfFailedMaterialExtrusionsPerClog()) == 0)
                    {
                        EventLog.AddEvent(new BabEvent(
                            "Terminating current path to wash nozzle.", 
                            BabEvent.SeverityLevel.Error, 
                            DateTime.Now));
                        Log.Info(string.Concat(nameof(FollowSingleCellPathOrchestration)
                            ,"  - There have been ",
                            _singleCellProvider.GetNumberOfFailedMaterialExtrusionsPerClog(),
                            " failed material extrusions. Performing nozzle Wash process."));
                        numberOfMaterialExtrusionFailures = 0;
                        // Rolls the attempt number back so a full clog cycle costs one attempt of
                        // the budget. With two per clog: attempt 1 fails and the counter goes to
                        // 2; attempt 2 fails and washes, the counter drops to 1, and the increment
                        // below brings it back to 2. With one per clog, nothing is rolled back.
                        extrusionFailureCounter -=
                            (_singleCellProvider.GetNumberOfFailedMaterialExtrusionsPerClog() - 1);
                        // go to the wash station and wash the nozzle
                        if (cancellationToken.IsCancellationRequested)
                        {
                            // Cancellation is checked before the wash, so no wash starts on a
                            // cancelled run.
                            const string exceptionMessage = "Cancellation Requested.";
                            Log.Info(exceptionMessage);
                            throw new TaskCanceledException(exceptionMessage);
                        }

                        // WashNozzle runs synchronously with this well's position and the wash
                        // current and duration; a false result ends the dispense.
                        if (!WashNozzle(
                            cancellationToken,
                            wp,
                            negativevoltagePath,
                            nozzletreatmentPath,
                            positiveCurrent,
                            washDuration,
                            currentTime,
                            bedName,
                            row,
                            column))
                        {
                            Log.Error("Bad Wash Replace Nozzle");
                            // This early return skips the EndingTrackedDispense entry and the
                            // max-failure check, and hands back the non-extruded response.
                            return dispenseResponse;
                        }

                        EventLog.AddEvent(new BabEvent(
                            "Washing Completed.", 
                            BabEvent.SeverityLevel.Normal, 
                            DateTime.Now));
                    }
                }

                // This runs on every pass, including a successful one: success on the last allowed
                // attempt leaves the counter at max+1 but exits through the first loop condition.
                extrusionFailureCounter++;

                // Checked after every attempt, including a successful one, so a cancellation that
                // arrives during a good dispense still throws.
                if (cancellationToken.IsCancellationRequested)
                {
                    const string exceptionMessage = "Cancellation Requested.";
                    Log.Info(exceptionMessage);
                    throw new TaskCanceledException(exceptionMessage);
                }
            } while ((dispenseResponse?.DispenseEventResponse == null ||
                      !dispenseResponse.DispenseEventResponse.MaterialExtruded) &&
                     extrusionFailureCounter <= _singleCellProvider.GetMaxAllowedMaterialExtrusionFailures());

            // Closes the tracker both on success and on a spent budget, before the exception below
            // is thrown.
            AddDispenseAndTrackerEvents(
                sliceIndex,
                bedName,
                nozzletreatmentPath,
                negativevoltagePath,
                location,
                SingleCellDispenseState.EndingTrackedDispense,
                correlationId,
                row,
                column);

            // A counter above max is also reached when the final allowed attempt succeeds, because
            // the counter is incremented before the loop test, so only a dispense that extruded
            // nothing throws.
            if (dispenseResponse?.DispenseEventResponse?.MaterialExtruded != true &&
                extrusionFailureCounter > _singleCellProvider.GetMaxAllowedMaterialExtrusionFailures())
            {
                var msg = "Max extrusion failures exceed. " +
                          $"{_singleCellProvider.GetMaxAllowedMaterialExtrusionFailures()}";
                Log.Info(msg);
                throw new Exception(msg);
            }

            return dispenseResponse;
        }

        /// <summary>
        /// Makes a single dispense attempt. When the provider reports zero or fewer events, it
        /// builds a FaultedState response itself instead of calling the provider, and the caller
        /// then throws on that type. In both cases an update event is fired and the provider is
        /// waited idle before the method returns.
        /// </summary>
        private async Task<WrappedDispenseEventResponse> TryDispenseMaterialAsync(
            CancellationToken cancellationToken, 
            Guid correlationId, 
            string bedName, 
            float trackedDuration,
            DateTime currentTime,
            bool hasTipExtension, 
            AspirateOrDispenseLocation location,
            int row,
            int column,
            string pathName,
            bool isFirstOrLastBed)
        {
            var rtnVal = default(WrappedDispenseEventResponse);

            var startTime = DateTime.UtcNow;
            rtnVal = _singleCellProvider.NumberOfEvents <= 0
                ? new WrappedDispenseEventResponse(
                    correlationId, 
                    string.Format("Number of events are zero for slice: {0}.", _singleCellProvider.NumberOfEvents) +
                    " Skipping dispense operations.", 
                    DispenseFailureType.FaultedState)
                : await _singleCellProvider.TryDispenseMaterialAsync(
                    cancellationToken,
                    correlationId,
                    trackedDuration,
                    currentTime,
                    hasTipExtension,
                    location,
                    row,
                    column,
                    pathName,
                    isFirstOrLastBed);

            // The elapsed time covers only the dispense call, not the idle wait that follows.
            FireOnUpdate(new DispenseEventsToolStatusEventArgs(
                Status, 
                bedName, 
                rtnVal, 
                rtnVal.Guid, 
                location, 
                DateTime.UtcNow - startTime));    

            // A failed wait is split by cause: cancellation becomes a TaskCanceledException and
            // anything else a general Exception, so callers can tell the two apart by type.
            var success = await _singleCellProvider.TryWaitForIdleAsync(cancellationToken);

            if (!success)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    var msg = $"{nameof(FollowSingleCellPathOrchestration)} {nameof(TryDispenseMaterialAsync)} run cancelled.";
                    Log.Info(msg);
                    throw new TaskCanceledException(msg);
                }
                var errMsg = $"{nameof(FollowSingleCellPathOrchestration)} {nameof(TryDispenseMaterialAsync)} - Nozzle Movement BAD.";
                Log.Error(errMsg);
                throw new Exception(errMsg);
            }

            return rtnVal;
        }

        /// <summary>
        /// A timed dispense that drives the provider with a positive current for the tracked
        /// duration, reports the timing and waits idle with the same failure split. It returns the
        /// provider's own bool, so a false result is returned rather than thrown once the wait
        /// succeeds.
        /// </summary>
        private async Task<bool> TryDispenseMaterialsAsync(
            CancellationToken cancellationToken,
            double positiveCurrent,
            float trackedDuration,
            Guid correlationId,
            string bedName,
            AspirateOrDispenseLocation aspirateOrDispenseLocation)
        {
            // dispense materials 
            var startTime = DateTime.UtcNow;
            var status = await _singleCellProvider.TryDispenseAsync(
                cancellationToken,
                positiveCurrent,
                trackedDuration);


            // Unlike the event-based dispense, this update carries the start time as well as the
            // elapsed duration.
            FireOnUpdate(new DispenseTimedToolStatusEventArgs(
                Status, 
                bedName, 
                correlationId, 
                status, 
                aspirateOrDispenseLocation, 
                startTime, 
                DateTime.UtcNow - startTime));


            var success = await _singleCellProvider.TryWaitForIdleAsync(cancellationToken);

            if (!success)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    var msg = $"{nameof(FollowSingleCellPathOrchestration)} {nameof(TryDispenseMaterialsAsync)} run cancelled.";
                    Log.Info(msg);
                    throw new TaskCanceledException(msg);
                }
                var errMsg = $"{nameof(FollowSingleCellPathOrchestration)} {nameof(TryDispenseMaterialsAsync)} - Nozzle Movement BAD.";
                Log.Error(errMsg);
                throw new Exception(errMsg);
            }

            return status;
        }

        #endregion
    }
}
