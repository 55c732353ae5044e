/*
 * Runs a single-cell dispense path as an orchestration step, with Execute blocking on ExecuteAsync
 * until the run ends. ExecuteAsync checks the tip station against stored tools, reads the path
 * file, runs the pre-run steps and the well workflow, then may capture a stage grid image and home
 * the stage. For each run it creates a private CancellationTokenSource and keeps it in a field,
 * and a robot PropertyChanged handler cancels that source when the print state reaches Finishing.
 * The finally block disposes the source and unsubscribes the handler. The helpers below raise the
 * head to a safety or approach height before moving sideways, and they report progress through
 * FireOnUpdate event args, the event sender and the shared list of completed well results.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CALBETOR.Core.Geometry;
using CALBETOR.SingleCellDispense.Core.Models.Requests;
using CALBETOR.SingleCellDispense.Core.Models.Responses;
using Calbetor.Data.SingleCell;
using Calbetor.Data.SingleCell.ToolPath;
using BioAssemblyBot.Core.Containers;
using BioAssemblyBot.Core.Containers.SingleCell;
using BioAssemblyBot.Core.Orchestration.Components;
using BioAssemblyBot.Core.Orchestration.SingleCell.EventArgs;
using BioAssemblyBot.Core.Orchestration.StorageBays;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.SingleCell;
using BioAssemblyBot.Core.SingleCell.Enums;
using BioAssemblyBot.Core.SingleCellStageProvider;
using BioAssemblyBot.Core.SingleCellStageProvider.Exceptions;
using log4net;
using Microsoft.Extensions.Logging;

namespace BioAssemblyBot.Core.Orchestration.SingleCell
{
    public sealed partial class FollowSingleCellPathOrchestration : PrintStateOrchestration
    {
        #region Fields

        /// <summary>
        /// log4net logger that receives every info, warning and error line written in this part of
        /// the class.
        /// </summary>
        private readonly ILog _logger;
        private readonly IEventSender _eventSender;
        private readonly TipStationData _tipStationData;
        private readonly IPhysicalProvider _physicalProvider;
        private readonly IRobotProvider _robotProvider;
        private readonly ISingleCellProvider _singleCellProvider;
        private readonly ISingleCellStageProvider _singleCellStageProvider;
        /// <summary>
        /// In ExecuteAsync this flag only leads to a warning in the log before the path file is
        /// read.
        /// </summary>
        private readonly bool _skipToolTip;
        private readonly string _microplateName;
        private readonly int? _numberOfWellEvents;
        private readonly int? _sortByColumn;
        private readonly int? _sortByRow;
        private readonly int? _columnFilter;
        private readonly int? _rowFilter;
        private readonly bool? _isFluorescenceSC;
        /// <summary>
        /// The per-well impedance workflow casts this to float, so it must hold a value whenever
        /// that workflow runs.
        /// </summary>
        private readonly float? _analyzingWellVolumeUL;
        private readonly float? _loadingTipVolumeUL;

        /// <summary>
        /// Set together with _singleCellPath at the start of RunWorkflowAsync, from the parsed path
        /// data.
        /// </summary>
        private SingleCellPathData _singleCellSource;
        private SingleCellPath _singleCellPath;
        /// <summary>
        /// Token that Execute passes to ExecuteAsync, which hands it to the workflow. It is
        /// separate from the per-run source held in the next field.
        /// </summary>
        private CancellationToken _orchestrationCancellationTokenToUse;
        /// <summary>
        /// Holds the source created for the current run so OnRobotPropertyChangedHandler can reach
        /// it. The finally block of ExecuteAsync disposes it and sets it back to null.
        /// </summary>
        private CancellationTokenSource _orchestrationCancellationTokenSourceUsed;
        public readonly String PathName;

        #endregion

        #region Private Functions

        /// <summary>
        /// Reads and gets the tool path data.
        /// </summary>
        /// <returns></returns>
        private SingleCellPathData GetToolPathData()
        {
            // The file location comes from Paths.SingleCellPathData. A missing file stops the run
            // before anything is read or parsed.
            string filePath = Paths.SingleCellPathData;
            if (!File.Exists(filePath))
            {
                throw new InvalidOperationException("Test! single cell path sspecified file does not exist: " + filePath);
            }
            _logger.Info("Test! single cell path read file at " + filePath);
            string encoded = File.ReadAllText(filePath);

            // A null result from Parse becomes a general Exception whose message includes the
            // whole raw file text, so the log shows what failed to parse.
            SingleCellPathData path = SingleCellPathData.Parse(encoded);

            if (path == null)
            {
                throw new Exception("Test! single cell path actual decoded did not equal expected." + encoded);
            }

            return path;
        }

        public override void Execute()
        {
            try
            {
                // Blocks the calling thread until the whole path run ends; any fault surfaces here
                // wrapped in an AggregateException. A run refused or stopped early ends Faulted.
                Status = ExecuteAsync(_orchestrationCancellationTokenToUse).Result
                    ? OrchestratalStatus.Finished
                    : OrchestratalStatus.Faulted;
            }
            catch (Exception exc)
            {
                // Faults from ExecuteAsync reach this catch wrapped in an AggregateException
                // because they come out of Task.Result.
                _logger.Error("Problem with execute orchestration.", exc);
                FireOnExceptionThrown(new OrchestrationException(this, exc.Message));
                Status = OrchestratalStatus.Faulted;

                // Trace: ExecuteAsync throws TaskCanceledException when the token is already
                // cancelled, .Result wraps it, InnerException is a TaskCanceledException, and the
                // run is logged at Info and added to EventLog instead of being sent as an error
                // event.
                if (exc is AggregateException aggregate)
                {
                    // Each inner exception is rendered in full and joined with "\n=== ". Two inner
                    // faults A and B give "A\n=== B", which is logged and, unless it is a
                    // cancellation, sent as one error event.
                    string handled = string.Join("\n=== ", aggregate.InnerExceptions.Select(e => e.ToString()));
                    _logger.Error(handled);

                    // Only the first inner exception decides between error event and cancellation.
                    // A null InnerException goes to the cancellation branch.
                    if (aggregate.InnerException != null &&
                        !(aggregate.InnerException is TaskCanceledException))
                    {
                        _eventSender.SendEvent(handled, BabEvent.SeverityLevel.Error);
                    }
                    else
                    {
                        string message = "Task Canceled Exception";
                        _logger.Info(message);
                        EventLog.AddEvent(message);
                    }
                }
                else if (!(exc.InnerException is TaskCanceledException))
                {
                    _eventSender.SendEvent(exc.Message, BabEvent.SeverityLevel.Error);
                }
                else
                {
                    string message = "Task Canceled Exception";
                    _logger.Info(message);
                    EventLog.AddEvent(message);
                }
            }
        }

        private async Task<bool> ExecuteAsync(CancellationToken cancellationTokenForPath)
        {
            // An early cancellation throws instead of returning false, so Execute reports it
            // through the cancellation path, not as a refused run.
            if (cancellationTokenForPath.IsCancellationRequested)
            {
                string message = "Task was cancelled before it got started.";
                _logger.Info(message);

                throw new TaskCanceledException(message);
            }

            TipStation tipStation = GetSingleCellTipStation();

            // A conflict here returns false before the handler is subscribed and before any source
            // is created, so nothing needs cleaning up. The event is sent with no button list and
            // a callback that does nothing.
            if (TryCheckTipStationIntersectsStoredTool(tipStation, out string intersectingStoredToolMessage))
            {
                _logger.Error(intersectingStoredToolMessage);
                _eventSender.SendEvent(intersectingStoredToolMessage, BabEvent.SeverityLevel.Error, null, _ => { });
                return false;
            }

            // CurrentTool(false) returning null means there is no working tool, and the run ends
            // as Faulted with no event sent.
            Tool firstWorkingTool = Robot.Robot.CurrentTool(false);

            if (firstWorkingTool == null)
            {
                return false;
            }

            // This source is not linked to cancellationTokenForPath. It only gates the stage
            // imaging and homing steps further down, while the workflow itself watches the
            // caller's token.
            CancellationTokenSource orchestrationCancellationTokenSource = new CancellationTokenSource();

            // Subscribed before the try so the matching unsubscribe in finally always pairs with
            // it once control reaches this point.
            Robot.PropertyChanged += OnRobotPropertyChangedHandler;

            _orchestrationCancellationTokenSourceUsed = orchestrationCancellationTokenSource;

            try
            {
                // A second intersection check inside the try. A conflict here throws, so the
                // finally still disposes the source and unsubscribes. Bay numbers are shown
                // 1-based: a bay with Number 0 appears as "bay 1".
                if (ToolAndBayBoundsChecker.TryGetIntersectingStoredTool(
                    firstWorkingTool,
                    tipStation,
                    Robot.Robot.PhysicalProvider,
                    out StorageBay storageBay))
                {
                    Tool storedTool = storageBay.ToolHolder.CurrentTool(false);

                    string message =
                        $"The first required tool ({firstWorkingTool.ToolType}) currently overlaps the spot where the {tipStation.Name} is and is stored in bay {storageBay.Number + 1}.";

                    throw new InvalidOperationException(message);
                }

                if (_skipToolTip)
                {
                    _logger.Warn("Skipping tool tip.");
                }

                // The path file is read only after the intersection checks pass, so a missing or
                // unparsable file still goes through the finally cleanup.
                SingleCellPathData singleCellPathData = GetToolPathData();

                await PerformPreRunAsync();

                // A failed move to the initial height ends the run as false before any well is
                // touched.
                if (!MoveToInitialHeight())
                    return false;

                // The workflow gets the caller's token. The per-run source below only reflects the
                // robot reaching the Finishing print state.
                await RunWorkflowAsync(singleCellPathData, _singleCellProvider, _singleCellStageProvider, cancellationTokenForPath);

                // Homes the stage with CancellationToken.None so homing still runs after a
                // cancellation. A result other than Success is only logged. The function returns
                // true on every path, so each caller that tests it returns false right after
                // homing.
                async Task<bool> shouldTryAndHomeAsync()
                {
                    SingleCellStageHomeRequestResult singleCellStageHomeRequestResult =
                       await _singleCellStageProvider.StageHomeAsync(CancellationToken.None).ConfigureAwait(false);

                    if (singleCellStageHomeRequestResult != SingleCellStageHomeRequestResult.Success)
                    {
                        _logger.Warn($"Executing home request to single cell stage scanner after orchestration completed returned != success; result: {singleCellStageHomeRequestResult}.");
                    }
                    else
                    {
                        _logger.Info("Performed a stage scanner home command.");
                    }

                    return true;
                };

                // Imaging runs when stage scanning is enabled and imaging has not been marked
                // cancelled, where a null marker counts as not cancelled. If imaging is marked
                // cancelled, no homing happens and the run returns true.
                if (_stageCameraScanEnabled)
                {
                    if ((!_isStageImagingCancelled.HasValue) || (!_isStageImagingCancelled.Value))
                    {
                        // If the robot already reached Finishing before the scan starts, the stage
                        // is homed and the run returns false without scanning.
                        if (orchestrationCancellationTokenSource.IsCancellationRequested)
                        {
                            if (await shouldTryAndHomeAsync().ConfigureAwait(false))
                            {
                                return false;
                            }
                        }

                        try
                        {
                            // Passed as maxRetryCount; the scan also receives the per-run source
                            // itself, so a Finishing transition can stop the capture.
                            const int maxRetryCount = 1;

                            _logger.Info($"Before stage image scan grid.");

                            Bitmap image = await _singleCellStageProvider.CreateStageImageScanGridAsync(
                                maxRetryCount: maxRetryCount,
                                cancellationTokenSource: orchestrationCancellationTokenSource).ConfigureAwait(false);

                            _logger.Info($"After stage image scan grid.");

                            LastGeneratedStageGridImage = image;
                        }
                        catch (StageGridImageCaptureFailedException e)
                        {
                            _logger.Info($"Capture stage grid image was cancelled for path perhaps because the timout was exceeded and it stopped trying to capture the image. Still proceeding with path orchestration normally. {e.Message}/{e.StackTrace}");
                        }
                        catch (StageImagingHomingException e)
                        {
                            _logger.Info($"Capture stage grid image currently determined that homing was required or recommended and the timeout was exceeded and it stopped trying to capture the image. Still proceeding with path orchestration normally. {e.Message}/{e.StackTrace}");
                        }
                        catch (Exception e)
                        {
                            _logger.Warn($"Capture stage grid image was cancelled for path for some unexpected reason. Still proceeding with path orchestration normally but it's important this is resolved. {e.Message}/{e.StackTrace}");
                        }

                        {
                            // After the scan, the stored image is set back to null and the stage
                            // is homed on both branches. Only a cancelled per-run source makes the
                            // run return false; otherwise it reaches return true.
                            if (orchestrationCancellationTokenSource.IsCancellationRequested)
                            {
                                LastGeneratedStageGridImage = null;

                                if (await shouldTryAndHomeAsync().ConfigureAwait(false))
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                LastGeneratedStageGridImage = null;

                                await shouldTryAndHomeAsync().ConfigureAwait(false);
                            }
                        }
                    }
                }
                else if (orchestrationCancellationTokenSource.IsCancellationRequested)
                {
                    if (await shouldTryAndHomeAsync().ConfigureAwait(false))
                    {
                        return false;
                    }
                }

                return true;
            }
            finally
            {
                // The source is disposed and the field cleared on every exit, including early
                // returns and exceptions, so no later run sees this run's source.
                if (null != _orchestrationCancellationTokenSourceUsed)
                {
                    _orchestrationCancellationTokenSourceUsed.Dispose();
                    _orchestrationCancellationTokenSourceUsed = null;
                }

                // Unsubscribing here keeps the handler from staying attached to Robot after the
                // run and cancelling a later run's source.
                Robot.PropertyChanged -= OnRobotPropertyChangedHandler;
            }
        }

        /// <summary>
        /// Returns true with a user-facing message when the current tool collides with a tool
        /// stored in a bay at the tip station. When it returns false, the message is empty.
        /// </summary>
        private bool TryCheckTipStationIntersectsStoredTool(TipStation tipStation, out string message)
        {
            message = string.Empty;

            Tool firstWorkingTool = Robot.Robot.CurrentTool(false);

            // Without a current tool no conflict is reported here. ExecuteAsync then stops at its
            // own null check.
            if (firstWorkingTool == null)
            {
                return false;
            }

            if (!ToolAndBayBoundsChecker.TryGetIntersectingStoredTool(
                firstWorkingTool,
                tipStation,
                Robot.Robot.PhysicalProvider,
                out StorageBay storageBay))
            {
                return false;
            }

            Tool storedTool = storageBay.ToolHolder.CurrentTool(false);

            // The message names the stored tool's type and the 1-based bay number, e.g. Number 2
            // gives "Bay 3's stored tool".
            message =
                $"Bay {storageBay.Number + 1}'s stored tool ({storedTool.ToolType}) overlaps {tipStation.Name}. Clear the conflict or pick another tip/stub, then retry.";

            return true;
        }

        /// <summary>
        /// Reacts only to the "WatchedPropertyName" property while the robot's print state is
        /// Finishing. Every other change is ignored.
        /// </summary>
        private void OnRobotPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "WatchedPropertyName")
            {
                return;
            }

            if (Robot.PrintState != PrintStates.Finishing)
            {
                return;
            }

            try
            {
                // Any exception from Cancel, such as one thrown on a source that was already
                // disposed or by a registered callback, is logged here so it does not reach
                // whoever raised PropertyChanged.
                _orchestrationCancellationTokenSourceUsed.Cancel();
            }
            catch (Exception exception)
            {
                _logger.Error("Problem cancelling the orchestration: " + exception.Message, exception);
            }
        }

        private async Task RunWorkflowAsync(SingleCellPathData singleCellPathData,
            ISingleCellProvider singleCellProvider,
            ISingleCellStageProvider singleCellStageProvider,
            CancellationToken cancellationTokenForPath)
        {
            // A null argument throws before either field is changed, so _singleCellSource and
            // _singleCellPath always come from the same data.
            _singleCellSource = singleCellPathData ?? throw new ArgumentNullException(nameof(singleCellPathData), "Single cell dispense path provider must not be null.");
            _singleCellPath = singleCellPathData.AsPath();

            // Captured before microplate preparation, so durations measured from it by
            // ExecuteWorkflowAsync include the preparation time.
            DateTime orchestrationStartTimeUtc = DateTime.UtcNow;

            try
            {
                List<Microplate> microplates = await PrepareRequiredMicroplatesAsync(singleCellPathData, cancellationTokenForPath);

                // The tip wash configuration is built from the prepared microplates, so this step
                // has to follow PrepareRequiredMicroplatesAsync.
                List<TipStation> tipWashConfiguration =
                    await GetTipWashConfigurationAsync(microplates).ConfigureAwait(false);

                await ExecuteWorkflowAsync(_singleCellPath,
                    orchestrationStartTimeUtc,
                    _singleCellPath,
                    singleCellPathData,
                    microplates,
                    tipWashConfiguration,
                    cancellationTokenForPath).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Every fault is logged twice, once with the exception and once as message/stack
                // text, then rethrown so ExecuteAsync and Execute still see it.
                _logger.Error("Performing precheck collision.", exception);
                string message = $"{exception.Message}/{exception.StackTrace}";
                _logger.Error(message);
                throw;
            }
        }

        /// <summary>
        /// Flatten unwraps nested aggregates so each leaf exception is visited once. The predicate
        /// returns true for every exception, so Handle never rethrows.
        /// </summary>
        private void HandleAggregateExceptionForExecution(
           AggregateException aggregateException,
           string messageToShow)
        {
            aggregateException.Flatten()
              .Handle(e =>
              {
                  // Listed types and unlisted ones differ only in the log text, where unlisted
                  // ones get "Unexpected, please address". Both send the same messageToShow as an
                  // error event.
                  if (e is TimeoutException
                      || e is AggregateException
                      || e is TaskCanceledException
                      || e is TipWasteException
                      || e is InvalidOperationException
                      || e is OrchestrationException
                      || e is NotImplementedException
                      || e is ArgumentException
                      || e is ArgumentNullException
                      || e is FileNotFoundException)
                  {
                      _logger.Error($"{messageToShow} Exception details: {e.Message}/{e.StackTrace}", e);
                      _eventSender.SendEvent($"{messageToShow}", BabEvent.SeverityLevel.Error);
                  }
                  else
                  {
                      _logger.Error($"{messageToShow} Unexpected, please address. Exception details: {e.Message}/{e.StackTrace}", e);
                      _eventSender.SendEvent($"{messageToShow}", BabEvent.SeverityLevel.Error);
                  }

                  return true;
              });
        }

        /// <summary>
        /// Move only on the Z-axis until final position is at least as high as the safety position.
        /// It is meant to bring the needle to a position that allows us to move horizontally above the working area without hitting the stage or bumping into
        /// anything currently installed in the robot, currently labware, a tool, or an attachment..
        /// </summary>
        private void MoveUpToSafeZHeight()
        {
            // Both positions are read with the argument 1, as in every other robot position call
            // in this file.
            SixAxisPoint currentPosition = Robot.GetFullPositionAsSixAxisPoint(1);
            SixAxisPoint toolSafetyPosition = Robot.GetSafety(1);

            /* Should only move up. We don't mind the head flipping or any of the other axes being different. */
            if (currentPosition.XYZ.Z < toolSafetyPosition.XYZ.Z)
            {
                _logger.Info("Because tip is lower than safety, moving the robot up until tip is at least at safety.");

                SixAxisPoint adjustedPosition = new SixAxisPoint(currentPosition);
                adjustedPosition.XYZ.Z = toolSafetyPosition.XYZ.Z;

                Robot.MoveToPointContinuousPath(adjustedPosition, 1);
            }
        }

        /// <summary>
        /// Runs one well's impedance dispense. Outcomes: a bad-well recommendation gives (false,
        /// true) when the before-next-tip hook is set and (true, null) when it is not. A needed tip
        /// change gives (false, null). A successful dispense also returns (false, null). Faults are
        /// rethrown.
        /// </summary>
        public async Task<(bool, bool?)> PerformWellDispenseImpedanceOnlyWorkflowAsync(
            CancellationToken cancellationToken,
            string wellName,
            SingleCellWayPoint wayPoint,
            int wellIndex,
            int wellColumn,
            int wellRow,
            SixAxisPoint wellApproachPos,
            SixAxisPoint wellActionPos,
            Microplate microplate,
            DateTime topLevelPathStartTimeUtc)
        {
            // A fresh UUID for each call identifies this well in the microplate marks, the status
            // events and the stored result.
            Guid wellUUID = Guid.NewGuid();
            // The plate name is added to the in-use set only when the microplate is non-null and
            // has at least one well.
            if (null != microplate && microplate.Wells.Count > 0)
            {
                _microplatesInUse.Add(microplate.Name);
            }

            // Only a value of true means the provider recommends marking the well bad. False or
            // null lets the dispense go ahead.
            bool? result = await NextTipRecDone().ConfigureAwait(false);
            if (result.HasValue)
            {
                if (result.Value == true)
                {
                    // The bad well is marked on the plate, reported with zero blows, and added to
                    // the completed results before either return below.
                    microplate.MarkWellForUseAsBad(wellUUID, wellRow, wellColumn);

                    FireSCDispenseActionForWellUpdate(0, wellName, null, null, AspirateOrDispenseLocation.Well,
                        SingleCellDispenseState.Bad, wellUUID, wellRow, wellColumn);

                    SingleCellWellWorkflowExecutionResult badWellResult =
                        SingleCellWellWorkflowExecutionResult.WithSuppliedDispenseState(SingleCellDispenseFinalState.Bad, wellUUID,
                            wellRow, wellColumn, wellName);

                    _completedSingleCellWellActionWorkflowResults.Add(badWellResult);

                    // A registered hook is invoked with fresh event args and ends this call with
                    // (false, true). Without a hook the well is only logged as skipped.
                    if (_beforeFinalCallOfNextTipAsyncIsInvoked != null)
                    {
                        _beforeFinalCallOfNextTipAsyncIsInvoked(this, new EventArgs.BeforeCallOfNextTipAsyncEventArgs());
                        return (false, true);
                    }

                    string isBadFromRecommendation = $"Workflow going to skip {wellName}/{wellRow},{wellColumn}/{wellUUID}, 'mark as bad' was recommended by provider.";
                    _logger.Info(isBadFromRecommendation);
                    return (true, null);
                }
            }

            bool tipChangeNeeded = false;

            try
            {
                bool? analysisCanBeDone = await GetWouldTipChangeNeedDelayForAnalysisAsync(cancellationToken, microplate, wellUUID).ConfigureAwait(false);

                // Only a value of true counts as a needed tip change. Null and false both continue
                // to the dispense.
                tipChangeNeeded = analysisCanBeDone.HasValue && analysisCanBeDone.Value;

                if (tipChangeNeeded)
                {
                    _logger.Info($"A tip change is needed, aborting dispense impedance workflow for well with name {wellName}, index {wellIndex}, at row,column {wellRow},{wellColumn}, with microplate name {microplate.Name}, approach position {wellApproachPos}, and at action position {wellActionPos}, before calling next tip.");
                    return (false, null);
                }

                float forceSensingFactor = (float)DispenseForceSensingFactor;

                _logger.Info($"Performing PerformDispenseForceSensingLogicFromRequiredVolume() with volume {_analyzingWellVolumeUL}uL and FSF {forceSensingFactor}, at well matching uuid {wellUUID} row,colun {wellRow}/{wellColumn}, index {wellIndex}");

                try
                {
                    // The volume cast to float needs _analyzingWellVolumeUL to hold a value. The
                    // call is made with pipetteDelay set to false.
                    await PerformDispenseForceSensingLogicFromRequiredVolume(
                            requiredVolume: (float)_analyzingWellVolumeUL,
                            wellUUID: wellUUID,
                            cancellationToken: cancellationToken,
                            microplate: microplate,
                            forceSensingFactor: forceSensingFactor,
                            pipetteDelay: false)
                    .ConfigureAwait(false);

                    _logger.Info($"Completed PerformDispenseForceSensingLogicFromRequiredVolume() with volume {_analyzingWellVolumeUL}uL and FSF {forceSensingFactor}, matching uuid {wellUUID} row,column {wellRow},{wellColumn}, index {wellIndex}");

                    // The well is marked good only after the dispense call returns without
                    // throwing. The status event sends the state Empty, while the stored result
                    // records Good.
                    microplate.MarkWellForUseAsGood(wellUUID, wellRow, wellColumn);

                    FireSCDispenseActionForWellUpdate(0, wellName, null, null,
                        AspirateOrDispenseLocation.Well, SingleCellDispenseState.Empty, wellUUID, wellRow, wellColumn);

                    SingleCellWellWorkflowExecutionResult goodWellResult =
                      SingleCellWellWorkflowExecutionResult.WithSuppliedDispenseState(SingleCellDispenseFinalState.Good, wellUUID,
                          wellRow, wellColumn, wellName);

                    _completedSingleCellWellActionWorkflowResults.Add(goodWellResult);
                }
                catch (Exception)
                {
                    throw;
                }
            }
            catch (Exception exception)
            {
                _logger.Error($"Exception doing workflow for well at uuid {wellUUID} at row,column {wellRow}/{wellColumn} on {microplate.Name} with index {wellIndex}", exception);

                throw;
            }
            finally
            {
                _logger.Info($"Finally block, dispense impedance workflow for well with name {wellName}, index {wellIndex}, at action position {wellActionPos}");

                if (tipChangeNeeded)
                {
                    _logger.Info($"Would go up here because tip change is needed, but for now doesn't? For well with name {wellName}, index {wellIndex}, at row,column {wellRow},{wellColumn}, with microplate name {microplate.Name}, approach position {wellApproachPos}, and at action position {wellActionPos}");
                }
            }

            return (false, null);
        }

        private void FireSCDispenseActionForWellUpdate(int numberOfBlows,
            string microplateName,
            string wasteStationName,
            string washStationName,
            AspirateOrDispenseLocation isInWasteOrWell,
            SingleCellDispenseState newState,
            Guid uuid,
            int rowNumber,
            int columnNumber)
        {
            // Well sends one status event with the given state and blow count. Waste and wash
            // locations each send a station event and then a well event forced to Empty with zero
            // blows, whatever newState was. Any other location sends nothing.
            switch (isInWasteOrWell)
            {
                default:
                    break;

                case AspirateOrDispenseLocation.Well:
                    FireOnUpdate(new WellStatusEventArgs(Status, microplateName, rowNumber, columnNumber, newState, numberOfBlows, uuid));
                    break;

                case AspirateOrDispenseLocation.WasteStation:
                    FireOnUpdate(new WasteStationStatusEventArgs(Status, microplateName, rowNumber, columnNumber, wasteStationName, uuid));
                    FireOnUpdate(new WellStatusEventArgs(Status, microplateName, rowNumber, columnNumber, SingleCellDispenseState.Empty, 0, uuid));
                    break;

                case AspirateOrDispenseLocation.WashStation:
                    FireOnUpdate(new WashStationStatusEventArgs(Status, microplateName, rowNumber, columnNumber, washStationName, uuid));
                    FireOnUpdate(new WellStatusEventArgs(Status, microplateName, rowNumber, columnNumber, SingleCellDispenseState.Empty, 0, uuid));
                    break;
            }
        }

        private bool PerformWasteStationDispenseWorkflow(CancellationToken cancellationToken, string wasteStationName, DateTime dispenseWorkflowStartTimeUtc, bool setFluorescenceWhileScanning, float? knownWellSurfaceZResult,
            double? velocityThresholdResult, string microplateName, int? wellColumn, int? wellRow, string wayPointId)
        {
            // A null or empty station name returns true without any robot motion.
            if (!string.IsNullOrEmpty(wasteStationName))
            {
                if (!GoToWasteStationSprayNozzle(wasteStationName, out SixAxisPoint wasteStationApproachPos, out _, out SixAxisPoint wasteStationActionReferencePos))
                {
                    _logger.Error("Couldn't get last known positions for waste station named: " + wasteStationName + ".");
                    return false;
                }

                SixAxisPoint currentRobotPosition = new SixAxisPoint(Robot.GetFullPositionAsSixAxisPoint(1));

                // The head is first raised straight up to the approach height. Example: current Z
                // 5 and approach Z 30 moves to Z 30 with X and Y unchanged, before the sideways
                // move to the approach point.
                if (currentRobotPosition.XYZ.Z < wasteStationApproachPos.XYZ.Z)
                {
                    SixAxisPoint adjustedPosition = new SixAxisPoint(currentRobotPosition);
                    adjustedPosition.XYZ.Z = wasteStationApproachPos.XYZ.Z;

                    if (!Robot.MoveToPoint(adjustedPosition, 1))
                    {
                        _logger.Error("Workflow going to skip waste station because moving up to the approach height failed for waste station named: " + wasteStationName);
                        return false;
                    }
                }

                if (!Robot.MoveToPoint(wasteStationApproachPos, 1))
                {
                    _logger.Error("Workflow going to skip waste station because moving to the approach position failed for waste station named: " + wasteStationName);
                    return false;
                }

                // Speed Level10 is used for the approach-to-action segment and Level11 after the
                // dispense. The previous speed is not saved in this method.
                ChangeSpeed(SingleCellToolSpeed.Level10);

                // The action point is the stored reference plus an X offset. Example: reference X
                // 100 and offset 2.5 give X 102.5, with Y, Z and orientation unchanged.
                SixAxisPoint wasteStationActionPos = new SixAxisPoint(wasteStationActionReferencePos);
                float wasteStationXOffset = GetWasteStationXOffset();
                wasteStationActionPos.XYZ.X += wasteStationXOffset;

                if (!Robot.MoveToPoint(wasteStationActionPos, 1))
                {
                    _logger.Error($"Workflow going to skip waste station because move request to action position {wasteStationActionPos} did not return success for waste station named: {wasteStationName}");
                    return false;
                }

                _logger.Info($"Moved to waste station action position {wasteStationActionPos} for waste station named: {wasteStationName}");

                // A dispense event happens only when all five optional values are present.
                // Otherwise the head just visits the station, waits and returns.
                if (velocityThresholdResult.HasValue && knownWellSurfaceZResult.HasValue && microplateName != null && wellRow.HasValue && wellColumn.HasValue)
                {
                    AspirateOrDispenseLocation location = AspirateOrDispenseLocation.WasteStation;
                    Guid wasteDispenseUUID = Guid.NewGuid();

                    // Blocks on the async dispense with .Result, so a fault there comes out as an
                    // AggregateException from this method.
                    WrappedDispenseEventResponse dispenseResponse = PerformDispenseEventAsync(cancellationToken, wasteDispenseUUID, microplateName, knownWellSurfaceZResult.Value,
                        dispenseWorkflowStartTimeUtc, setFluorescenceWhileScanning, location, wellRow.Value, wellColumn.Value, string.Empty, false).Result;

                    DispenseFailureType? dispenseFailureType = dispenseResponse.DispenseFailureType;

                    // A failed dispense is only logged. The waste-station update below is still
                    // fired with the Bad state.
                    if (dispenseFailureType.HasValue)
                    {
                        _logger.Error($"Dispense into waste station failed with failure type {dispenseResponse.DispenseFailureType}");
                    }

                    FireSCDispenseActionForWellUpdate(0, microplateName, wasteStationName, string.Empty, location,
                        SingleCellDispenseState.Bad, wasteDispenseUUID, wellRow.Value, wellColumn.Value);
                }

                // A fixed one-second pause that blocks the calling thread before the post-dispense
                // motion.
                Thread.Sleep(1000);

                PerformPostDispenseMotion(cancellationToken, wasteStationActionPos);

                ChangeSpeed(SingleCellToolSpeed.Level11);

                if (!Robot.MoveToPoint(wasteStationApproachPos, 1))
                {
                    _logger.Error("Moving back to the approach position failed for waste station named: " + wasteStationName + ".");
                    return false;
                }
            }

            return true;
        }

        private bool MoveToManualTipAccessPosition(CancellationToken cancellationToken)
        {
            // When the provider reports no speed, Level3 is taken as the speed to restore later.
            SingleCellToolSpeed? previousRobotSpeed = _singleCellProvider.GetRobotSpeed;

            if (!previousRobotSpeed.HasValue)
            {
                previousRobotSpeed = SingleCellToolSpeed.Level3;
            }

            bool? previousPowerHigh = Robot.PowerHigh;

            try
            {
                SixAxisPoint currentPosition = new SixAxisPoint(Robot.GetFullPositionAsSixAxisPoint(1));
                SixAxisPoint safetyPosition = Robot.GetSafety(1);

                // Raises the head to safety height first so the later moves do not start low over
                // the work area.
                if (currentPosition.XYZ.Z < safetyPosition.XYZ.Z)
                {
                    SixAxisPoint adjustedPosition = new SixAxisPoint(currentPosition);
                    adjustedPosition.XYZ.Z = safetyPosition.XYZ.Z;

                    if (!Robot.MoveToPointContinuousPath(adjustedPosition, 1))
                    {
                        _logger.Error("Moving up to safety height before manual tip access failed.");
                        return false;
                    }
                }

                // Each cancellation check throws TaskCanceledException into this method's own
                // catch, which restores power and speed and then falls through to the final
                // return.
                if (cancellationToken.IsCancellationRequested)
                {
                    string message = "Task was cancelled before moving the tool to the manual access position.";
                    _logger.Info(message);

                    throw new TaskCanceledException(message);
                }

                if (!Robot.MoveToSafety(true, true))
                {
                    _logger.Error("Moving to safety before manual tip access failed.");
                    return false;
                }

                // Series400 models get one extra step: after moving to safety, the head is lowered
                // by 25 along Z.
                if (_physicalProvider.ModelSeries == ModelSeries.Series400)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        string message = "Task was cancelled before moving the tool to the manual access position.";
                        _logger.Info(message);

                        throw new TaskCanceledException(message);
                    }

                    currentPosition = new SixAxisPoint(Robot.GetFullPositionAsSixAxisPoint(1));
                    currentPosition.XYZ.Z -= 25f;

                    if (!Robot.MoveToPointContinuousPath(currentPosition, 1))
                    {
                        _logger.Error("Lowering the tool for manual tip access failed.");
                        return false;
                    }
                }

                // High power is set before the head rotation. The saved value is restored in the
                // catch or by the response callback.
                Robot.PowerHigh = true;

                if (cancellationToken.IsCancellationRequested)
                {
                    string message = "Task was cancelled before moving the tool to the manual access position.";
                    _logger.Info(message);

                    throw new TaskCanceledException(message);
                }

                currentPosition = new SixAxisPoint(Robot.GetFullPositionAsSixAxisPoint(1));
                // The position before rotation is kept so the response callback can use it.
                SixAxisPoint previousPosition = currentPosition;
                SixAxisPoint rotatedPosition = new SixAxisPoint(currentPosition);
                // Turns U by 180. Example: U 90 becomes -90, with X, Y, Z and the other angles
                // kept.
                rotatedPosition.UVW.U -= 180f;

                if (!Robot.SetAbsoluteOrientation(rotatedPosition.UVW, 1))
                {
                    _logger.Error("Rotating the head for manual tip access failed.");
                    return false;
                }

                currentPosition = new SixAxisPoint(Robot.GetFullPositionAsSixAxisPoint(1));
                SixAxisPoint accessPosition = new SixAxisPoint(currentPosition);
                // After the rotation the position is read again and Y is reduced by 20 to reach
                // the access point.
                accessPosition.XYZ.Y -= 20f;

                if (!Robot.MoveToPointContinuousPath(accessPosition, 1))
                {
                    _logger.Error("Moving the tool to the manual access position failed.");
                    return false;
                }

                // Power, speed, the prior position and the rotated orientation are restored by
                // OnManualTipAccessResponse when the user answers. This method does not restore
                // them on its normal path.
                _eventSender.SendEvent(
                    "The tool has been moved to the manual access position." + Environment.NewLine +
                    "The head has been rotated away from the work area." + Environment.NewLine +
                    "Check or replace the tip as required." + Environment.NewLine +
                    "Keep clear of the robot while it is moving." + Environment.NewLine +
                    "Do not move the robot by hand." + Environment.NewLine + Environment.NewLine +
                    "Press the button when finished to continue.",
                    BabEvent.SeverityLevel.Normal,
                    new string[] { "OK" },
                    response => OnManualTipAccessResponse(response, previousPowerHigh, previousRobotSpeed, previousPosition, rotatedPosition));
            }
            catch (Exception exception)
            {
                // Every exception lands here and is logged at Info level. Power and speed are
                // restored only when a previous value was known.
                _logger.Info($"Problem moving the tool to the manual access position: {exception.Message} {exception.InnerException}");

                if (previousPowerHigh.HasValue)
                {
                    Robot.PowerHigh = previousPowerHigh.Value;
                }

                if (previousRobotSpeed.HasValue)
                {
                    ChangeSpeed(previousRobotSpeed.Value);
                }
            }

            return true;
        }

        /// <summary>
        /// wellName is used as the tip station name. Each failure path fires a
        /// WashStationToolStatusEventArgs with a fresh Guid and success false, and then returns
        /// false.
        /// </summary>
        private bool RunTipStationToolWorkflow(
            CancellationToken cancellationToken,
            SingleCellWayPoint wayPoint,
            int? wellRow,
            int? wellColumn,
            string wellName,
            bool performSlowMotion,
            int overallWayPointIndex)
        {
            // Start time used for the elapsed duration reported in every status event fired by
            // this method.
            DateTime wayPointStart = DateTime.UtcNow;

            if (!string.IsNullOrEmpty(wellName))
            {
                // The current speed is saved, with Level3 as the default, so the finally block can
                // restore it after the Level2 moves.
                SingleCellToolSpeed? previousRobotSpeed = _singleCellProvider.GetRobotSpeed;

                if (!previousRobotSpeed.HasValue)
                {
                    previousRobotSpeed = SingleCellToolSpeed.Level3;
                }

                ChangeSpeed(SingleCellToolSpeed.Level2);

                // The method gets the station's above, mount-approach and mount-action positions
                // from GoToWashStationSprayNozzle. One of its out positions is discarded.
                if (!GoToWashStationSprayNozzle(wellName,
                    out SixAxisPoint tipStationAbovePosition,
                    out _,
                    out SixAxisPoint tipStationMountApproachPosition,
                    out SixAxisPoint tipStationMountActionPosition))
                {
                    _logger.Error("Couldn't get last known tip station positions for tip station named: " + wellName + ", skipping tool wash.");

                    FireOnUpdate(new WashStationToolStatusEventArgs(Status,
                        Guid.NewGuid(),
                        wellName,
                        wayPoint.WashSequenceType,
                        overallWayPointIndex,
                        wayPointStart,
                        DateTime.UtcNow - wayPointStart,
                        false));

                    return false;
                }

                SixAxisPoint currentPosition = new SixAxisPoint(Robot.GetFullPositionAsSixAxisPoint(1));
                SixAxisPoint safetyPosition = Robot.GetSafety(1);

                // Raises Z to safety before any sideways move, as the other helpers do.
                if (currentPosition.XYZ.Z < safetyPosition.XYZ.Z)
                {
                    SixAxisPoint adjustedPosition = new SixAxisPoint(currentPosition);
                    adjustedPosition.XYZ.Z = safetyPosition.XYZ.Z;

                    if (!Robot.MoveToPointContinuousPath(adjustedPosition, 1))
                    {
                        _logger.Error("Workflow going to skip tip station tool wash because moving up to safety failed for tip station named: " + wellName);

                        FireOnUpdate(new WashStationToolStatusEventArgs(Status,
                            Guid.NewGuid(),
                            wellName,
                            wayPoint.WashSequenceType,
                            overallWayPointIndex,
                            wayPointStart,
                            DateTime.UtcNow - wayPointStart,
                            false));

                        return false;
                    }
                }

                bool? previousPowerHigh = Robot.PowerHigh;
                Robot.PowerHigh = true;

                // The point above the station has its Z replaced with the safety Z, so the move
                // over the station happens at safety height.
                SixAxisPoint tipStationSafetyPosition = new SixAxisPoint(tipStationAbovePosition);
                tipStationSafetyPosition.XYZ.Z = safetyPosition.XYZ.Z;

                if (!Robot.MoveToPointContinuousPath(tipStationSafetyPosition, 1))
                {
                    _logger.Error("Workflow going to skip tip station tool wash because moving above the tip station failed for tip station named: " + wellName);

                    FireOnUpdate(new WashStationToolStatusEventArgs(Status,
                        Guid.NewGuid(),
                        wellName,
                        wayPoint.WashSequenceType,
                        overallWayPointIndex,
                        wayPointStart,
                        DateTime.UtcNow - wayPointStart,
                        false));

                    return false;
                }

                // Becomes false only when the final MoveToSafety fails, and is then reported as
                // the wash's success flag.
                bool movedToSafety = true;
                // The try/finally makes the speed change, the safety move and the power and speed
                // restore happen even when the wash throws. The exception then leaves the method
                // without the status event below.
                try
                {
                    PerformTipStationToolWorkflow(
                        cancellationToken,
                        wayPoint,
                        wellName,
                        wellRow,
                        wellColumn,
                        performSlowMotion,
                        tipStationMountApproachPosition,
                        tipStationMountActionPosition,
                        overallWayPointIndex);
                }
                finally
                {
                    // Level2 is used for the retreat to safety before the saved speed is restored.
                    ChangeSpeed(SingleCellToolSpeed.Level2);

                    if (!Robot.MoveToSafety(false, false))
                    {
                        _logger.Error("Moving back to safety after the tool wash failed for tip station named: " + wellName);
                        movedToSafety = false;

                        if (previousPowerHigh.HasValue)
                        {
                            Robot.PowerHigh = previousPowerHigh.Value;
                        }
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

                // The final status event reports movedToSafety, so a wash that completed but could
                // not get back to safety is reported as unsuccessful.
                FireOnUpdate(new WashStationToolStatusEventArgs(Status,
                    Guid.NewGuid(),
                    wellName,
                    wayPoint.WashSequenceType,
                    overallWayPointIndex,
                    wayPointStart,
                    DateTime.UtcNow - wayPointStart,
                    movedToSafety));

                if (!movedToSafety)
                {
                    return false;
                }
            }
            else
            {
                _logger.Error("No tip station name was specified in the motion path.");

                FireOnUpdate(new WashStationToolStatusEventArgs(Status,
                    Guid.NewGuid(),
                    wellName,
                    wayPoint.WashSequenceType,
                    overallWayPointIndex,
                    wayPointStart,
                    DateTime.UtcNow - wayPointStart,
                    false));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Moves between the approach and action positions to rinse the last working tool.
        /// </summary>
        /// <param name="tipStationMountApproachPosition"></param>
        /// <param name="tipStationMountActionPosition"></param>
        private void PerformTipStationToolWorkflow(
            CancellationToken cancellationToken,
            SingleCellWayPoint wayPoint,
            string wellName,
            int? wellRow,
            int? wellColumn,
            bool performSlowMotion,
            SixAxisPoint tipStationMountApproachPosition,
            SixAxisPoint tipStationMountActionPosition,
            int overallWayPointIndex)
        {
            // The wash type sets the motion: DipShake runs the dip-shake routine, and SlowMotion
            // switches to SlowMotion speed first. Any other type throws NotSupportedException,
            // which passes through the caller's finally.
            switch (wayPoint.WashSequenceType)
            {
                case SingleCellToolWashSequenceType.DipShake:
                    PerformTipStationToolDipShakeWorkflow(
                        cancellationToken,
                        tipStationMountApproachPosition,
                        overallWayPointIndex);
                    break;

                case SingleCellToolWashSequenceType.SlowMotion:
                    ChangeSpeed(SingleCellToolSpeed.SlowMotion);

                    PerformTipStationToolSlowMotionWorkflow(
                        cancellationToken,
                        tipStationMountApproachPosition,
                        overallWayPointIndex);
                    break;

                default:
                    throw new NotSupportedException($"Unsupported tip station tool wash sequence type {wayPoint.WashSequenceType}");
            }

            if (cancellationToken.IsCancellationRequested)
            {
                string message = "Task was cancelled before set tool heat check method was called";
                _logger.Info(message);

                throw new TaskCanceledException(message);
            }

            // Both branches run the same steps, a move to the action point, a cancellation check,
            // a blocking wash and a status update. They differ only in the name of the Guid
            // variable.
            if (!performSlowMotion)
            {
                // A Duration of zero or less skips the action move and the wash entirely, leaving
                // the head at the approach position from the sequence above.
                if (wayPoint.Duration > 0)
                {
                    if (!Robot.MoveToPoint(tipStationMountActionPosition, 1))
                    {
                        string message = $"Workflow going to skip spot because move request to tip station action position {tipStationMountActionPosition} did not return success.";
                        _logger.Error(message);

                        throw new Exception(message);
                    }

                    if (cancellationToken.IsCancellationRequested)
                    {
                        string message = "Task was cancelled before workflow call to go into wells";
                        _logger.Info(message);

                        throw new TaskCanceledException(message);
                    }

                    Guid tipStationDispenseImpendanceEventVerdictUUID = Guid.NewGuid();

                    // Blocks on the async wash with .Result, passing the waypoint's duration,
                    // pressure, plate name and the new verdict Guid.
                    bool couldPerformToolWash = CouldPerformTipStationToolWash(cancellationToken, wayPoint.Duration, wayPoint.PressureMbar, wayPoint.MicroplateName, tipStationDispenseImpendanceEventVerdictUUID, AspirateOrDispenseLocation.WashStation).Result;

                    if (!couldPerformToolWash)
                    {
                        string message = $"Task expected to clean the tool with wash station {wellName} was unsuccessful (could not move to it) for duration {wayPoint.Duration} and pressure {wayPoint.PressureMbar}";

                        _logger.Error(message);

                        throw new Exception(message);
                    }

                    // Null row or column values are sent as -1. With the WashStation location this
                    // fires a wash-station event and then a well event set to Empty.
                    FireSCDispenseActionForWellUpdate(wayPoint.NumberOfEvents, wayPoint.MicroplateName, wayPoint.WasteStationName, wayPoint.WashStationName, AspirateOrDispenseLocation.WashStation,
                        SingleCellDispenseState.Empty, tipStationDispenseImpendanceEventVerdictUUID, !wellRow.HasValue ? -1 : wellRow.Value, !wellColumn.HasValue ? -1 : wellColumn.Value);
                }
            }
            else
            {
                if (wayPoint.Duration > 0)
                {
                    if (!Robot.MoveToPoint(tipStationMountActionPosition, 1))
                    {
                        string message = $"Workflow going to skip spot because move request to tip station action position {tipStationMountActionPosition} did not return success.";
                        _logger.Error(message);

                        throw new Exception(message);
                    }

                    if (cancellationToken.IsCancellationRequested)
                    {
                        string message = "Task was cancelled before workflow call to go into wells";
                        _logger.Info(message);

                        throw new TaskCanceledException(message);
                    }

                    Guid wellUUID = Guid.NewGuid();

                    bool couldPerformToolWash = CouldPerformTipStationToolWash(cancellationToken, wayPoint.Duration, wayPoint.PressureMbar, wayPoint.MicroplateName, wellUUID, AspirateOrDispenseLocation.WashStation).Result;

                    if (!couldPerformToolWash)
                    {
                        string message = $"Task expected to clean the tool with wash station {wellName} was unsuccessful (could not move to it) for duration {wayPoint.Duration} and pressure {wayPoint.PressureMbar}";

                        _logger.Error(message);

                        throw new Exception(message);
                    }

                    FireSCDispenseActionForWellUpdate(wayPoint.NumberOfEvents, wayPoint.MicroplateName, wayPoint.WasteStationName, wayPoint.WashStationName, AspirateOrDispenseLocation.WashStation,
                        SingleCellDispenseState.Empty, wellUUID, !wellRow.HasValue ? -1 : wellRow.Value, !wellColumn.HasValue ? -1 : wellColumn.Value);
                }
            }
        }

        #endregion
    }
}
