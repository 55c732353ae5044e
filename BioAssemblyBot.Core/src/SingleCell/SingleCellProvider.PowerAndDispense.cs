using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using CALBETOR.SingleCellDispense.Core.Models;
using CALBETOR.SingleCellDispense.Core.Models.Responses;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.Gpio;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CALBETOR.SingleCellDispense.Core;
using Grpc.Core;

namespace BioAssemblyBot.Core.SingleCell
{
    public sealed partial class SingleCellProvider : ISingleCellProvider
    {
        /// <summary>
        /// Ensures that the tool is powered on.
        /// </summary>
        /// <returns>True if the tool is detected to be powered on at the end of this operation.</returns>
        private async Task<bool> EnsurePoweredOnAsync(CancellationToken cancellationToken)
        {
            // In simulated mode there is no tool to power, so the caller is told it is on without
            // touching the output or the flag.
            if (_IsSimulated) return true;

            bool pinged = false;

            // The flag is read under the same mutex that PowerOnAsync writes it under, so a
            // half-finished power-on is never seen.
            lock (this._Mutex)
            {
                if (_IsPoweredOn)
                {
                    pinged = true;
                }
            }

            // The lock is released before awaiting, since a lock block cannot contain an await.
            // Two callers that both see the flag unset may therefore both start PowerOnAsync.
            if (!pinged)
            {
                await PowerOnAsync(cancellationToken);
            }

            // This reads the flag after PowerOnAsync has returned. That method can return normally
            // with the flag false when the boot wait is cancelled, so false here means "not
            // powered", not an exception.
            return _IsPoweredOn;
        }
        /// <summary>
        /// Returns null only when EnsurePoweredOnAsync reports the tool is not powered. Otherwise
        /// the result comes from one of the two branches.
        /// </summary>
        public async Task<LogMessageMetricResponse> GetLogDataAsync(CancellationToken cancellationToken, DateTime eventLogFilterStartDatetimeUtc, List<DispenseEvent> latestCellDispenses, bool includeProtocolLogData = false)
        {
            if (await EnsurePoweredOnAsync(cancellationToken))
            {
                LogMessageMetricResponse returnResult;
                if (_IsSimulated)
                {
                    returnResult = await _mock.GetProtocolLogDataAsync(cancellationToken, eventLogFilterStartDatetimeUtc, latestCellDispenses, includeProtocolLogData);
                }
                else
                {
                    returnResult = await simulatedLogMessageMetricResponseAsync();
                }
                return returnResult;
            }

            return null;
        }
        /// <summary>
        /// Turns on the robot's tool power output, then waits a fixed 65 s for boot and confirms
        /// with a ping. An output already on is first turned off until the tool stops answering.
        /// Every exit except the cancelled boot wait throws on failure. Every exit
        /// also reports to PowerOnComplete: true after a confirmed ping, false on every failure.
        /// </summary>
        public async Task PowerOnAsync(CancellationToken cancellationToken)
        {
            _log.Info("[PowerTool] Powering on tool...");

            // This block only runs when the power output was already set when this method was
            // entered.
            if (_gpio.GetDigitalOutput(OutputDigitalEnum.RobotToolPowerSignal) == true)
            {
                _log.Info("[PowerTool] Power signal was previously on, cycling power.");
                _gpio.SetDigitalOutput(OutputDigitalEnum.RobotToolPowerSignal, false);

                var now = DateTime.UtcNow;

                bool? pinged;

                // Pings about once a second (1000 ms delay) for up to 65000 ms, which is roughly
                // 65 attempts. The loop exits early on the first ping that fails, as the tool is off.
                do
                {
                    pinged = await TryPingAsync(cancellationToken);

                    if (pinged == true)
                    {
                        // Cancellation is only checked between pings. A ping already in flight is
                        // not interrupted here.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            var errStr = "[PowerTool] Tool appears online after power cycle request, and cancellation was requested!";
                            _log.Info(errStr);
                            throw new TaskCanceledException(errStr);
                        }

                        await Task.Delay(1000);
                    }
                }
                while (pinged == true && (DateTime.UtcNow - now).TotalMilliseconds < 65000);

                // The loop ended by timeout, with the tool still answering. Cancellation is
                // reported separately so callers can tell it apart from a plain timeout.
                if (pinged == true)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        var errStr = "[PowerTool] Tool still appears to be online after waiting, and cancellation was requested!";
                        _log.Error(errStr);
                        PowerOnComplete?.Invoke(this, false);

                        throw new TaskCanceledException(errStr);
                    }

                    var errMsg = $"[PowerTool] Tool still appears to be online after waiting {65}s while trying to power cycle it -- exiting!";
                    _log.Error(errMsg);
                    PowerOnComplete?.Invoke(this, false);

                    throw new Exception(errMsg);
                }

                // The flag is set before the output is written again below. A failure of
                // SetDigitalOutput then clears it back to false.
                lock (this._Mutex)
                {
                    _log.Info("[PowerTool] Tool signalled as off!");
                    this._IsPoweredOn = true;
                }

                PowerOnComplete?.Invoke(this, true);
            }

            // A false return from the GPIO write is treated as fatal. The flag is cleared so
            // EnsurePoweredOnAsync will try again on the next call.
            if (!_gpio.SetDigitalOutput(OutputDigitalEnum.RobotToolPowerSignal, true))
            {
                var errMsg = "[PowerTool] Robot PLC signal failed, couldn't power tool!";
                _log.Error(errMsg);

                lock (this._Mutex)
                {
                    this._IsPoweredOn = false;
                }

                PowerOnComplete?.Invoke(this, false);

                throw new Exception(errMsg);
            }

            try
            {
                // This delay uses _aspirateCancellationToken, not the method's token, so the boot
                // wait is cancelled independently of the caller. A full cycle through the block
                // above can take about 65 s of polling plus 65 s of boot.
                await Task.Delay(65000, _aspirateCancellationToken); // 65 seconds for robot to start up
            }
            catch (TaskCanceledException)
            {
                _log.Info("[PowerTool] Waiting for the tool to boot was cancelled.");
                lock (_Mutex)
                {
                    this._IsPoweredOn = false;
                }
                PowerOnComplete?.Invoke(this, false);
                return;
            }

            _log.Info("[PowerTool] Waited for the tool to boot, checking if connected now");

            // A single ping after the boot wait; there is no retry here.
            if (await TryPingAsync(cancellationToken))
            {
                _log.Info("[PowerTool] Tool is now connected after waiting for it to boot!");
            }
            else
            {
                var errStr = $"[PowerTool] Tool failed to connect after waiting for it to boot {65}s!";
                _log.Error(errStr);

                lock (this._Mutex)
                {
                    this._IsPoweredOn = false;
                }

                PowerOnComplete?.Invoke(this, false);

                throw new Exception(errStr);
            }
            lock (this._Mutex)
            {
                this._IsPoweredOn = true;
            }

            PowerOnComplete?.Invoke(this, true);
        }
        /// <summary>
        /// Checks the event and threshold settings and makes sure the tool is on, then dispenses
        /// and commits the tool logs. Failures are classified into a DispenseFailureType. Early
        /// failures come back as a response carrying a failure type, not as exceptions.
        /// </summary>
        public async Task<WrappedDispenseEventResponse> TryDispenseAsync(Guid dispenseEventId,
            CancellationToken cancellationToken,
            bool shouldAspirate,
            AspirateOrDispenseLocation aspirateOrDispenseLocation,
            // used to give legacy tools working power, these are now only used in simulated mode
            // nominally (i.e. outside of simulated mode) these are unused, and the assay designer
            // (or whatnot) should pass in pre-calibrated thresholds in absolute Ohms rather than
            // ratios of impedance
            int standardDispenseThresholdA, // sets MaxDispenseThresholdPercent in dispense microservice call
            int lowerThresholdA, // sets MinDispenseThresholdPercent in dispense microservice call
            string projectAndRunId,
            DateTime singleCellToolStartDatetimeUTC,
            float percentPerSuccessfulEvent,
            bool includeProtocolLogData = false)
        {
            // All three settings must be set before any dispense, because the later steps use
            // NumberOfEvents and the thresholds' .Value. Checking first keeps those accesses from
            // failing.
            if (NumberOfEvents == null || LowerEventThreshold == null || UpperEventThreshold == null)
            {
                var failMsg =
                    $"Call to GRPC TryDispenseWithEventsAsync failed due to incomplete event & threshold settings";

                _log.Error(string.Format("NumberOfEvents: {0}, LowerEventThreshold: {1}, UpperEventThreshold: {2}",
                    NumberOfEvents,
                    LowerEventThreshold,
                    UpperEventThreshold));

                return new WrappedDispenseEventResponse(dispenseEventId, failMsg,
                    DispenseFailureType.DispenseParametersNotSet);
            }

            // An exception thrown inside PowerOnAsync propagates out of this method; only a false
            // result is turned into a response here.
            if (!await EnsurePoweredOnAsync(cancellationToken)) {

                var powerFailMsg =
                $"Powering on tool failed, this should NEVER happen! (aka this is a grpc + C# bug)";

                _log.Error("Unable to power on the single cell tool before dispensing.");

                return new WrappedDispenseEventResponse(dispenseEventId, powerFailMsg,
                DispenseFailureType.SingleCellHardwareNotReady);
            }

            // This is a timestamp, not a stopwatch. It marks the dispense start that is passed to
            // CommitTasks.
            var dispenseStopwatch = DateTime.UtcNow;

            DispenseEventResponse dispenseEventResponse;
            SingleCellToolLogs mostRecentLogs;

            if (_IsSimulated)
            {
                // getting the latest cell dispenses does not require configure await since we are not dealing with a user interface task
                var dispenseResponse = await _mock.TryDispenseWithEventsAsync(cancellationToken, dispenseEventId, shouldAspirate, aspirateOrDispenseLocation, standardDispenseThresholdA, lowerThresholdA, projectAndRunId);

                dispenseEventResponse = dispenseResponse;

                mostRecentLogs =
                    await CommitTasks(cancellationToken: cancellationToken,
                        dispenseEventId: dispenseEventId,
                        shouldAspirate: true,
                        /// are we aspirating or dispensing from the bottom of the tip
                        aspirateOrDispenseLocation: aspirateOrDispenseLocation,
                        /// how many mcl fluid moves we are doing
                        volume: standardDispenseThresholdA,
                        /// how many mcl the user originally planned the system on this operation
                        userPlannedVolumeInMicroliters: lowerThresholdA,
                        /// the date/time the dispense procedure has began
                        dispenseProcedureStartDateTimeUtc: dispenseStopwatch,
                        /// the date/time the single celll tool began on this procedure
                        singleCellToolStartDatetimeUTC: singleCellToolStartDatetimeUTC,
                        /// the relevant information we need from grpc client to include currently only latest cell dispensses
                        latestSingleCellToolResponse:  dispenseEventResponse.LatestCellDispenses);
            }
            else
            {
                var (dispenseSucceeded, response) =
                    await TryDispenseWithEventsAsync(cancellationToken, dispenseEventId, percentPerSuccessfulEvent, shouldAspirate, aspirateOrDispenseLocation, standardDispenseThresholdA, lowerThresholdA, projectAndRunId, includeProtocolLogData);

                dispenseEventResponse = response;

                // A timeout is let through to log committing so its logs are still stored. It is
                // then classified as Timeout below.
                if (!dispenseSucceeded && !response.DispenseFailureIsTimeout)
                {
                    _log.Error(string.Format("Dispense {0} at {1} from {2} to {3} failed!",
                        dispenseEventId, aspirateOrDispenseLocation, standardDispenseThresholdA, lowerThresholdA));

                    return new WrappedDispenseEventResponse(dispenseEventId, "Call to GRPC TryDispenseWithEventsAsync failed",
                        DispenseFailureType.SingleCellServiceEndpointFailed);
                }

                _log.Info(string.Format("Dispense {0} at {1} from {2} to {3} finished, committing tool logs...",
                    dispenseEventId, aspirateOrDispenseLocation, standardDispenseThresholdA, lowerThresholdA));

                mostRecentLogs =
                    await CommitTasks(cancellationToken: cancellationToken,
                        dispenseEventId: dispenseEventId,
                        shouldAspirate: true,
                        aspirateOrDispenseLocation: aspirateOrDispenseLocation,
                        volume: standardDispenseThresholdA,
                        userPlannedVolumeInMicroliters: lowerThresholdA,
                        dispenseProcedureStartDateTimeUtc: dispenseStopwatch,
                        singleCellToolStartDatetimeUTC: singleCellToolStartDatetimeUTC,
                        latestSingleCellToolResponse: null);
            }

            if (!mostRecentLogs.SuccessfullyRetrievedAndCommittedToDisk)
            {
                _log.Info("Third and final attempt to retrieve logs");
            }

            DispenseFailureType? reason = null;


            // The checks run in priority order: good, then timeout, then wrong event count, then
            // anything else. A response with the exact event count that is still not good is
            // classified as NotGoodEvents.
            if (dispenseEventResponse.DispenseIsGood)
            {
                _log.Info($"Dispensed {dispenseEventId} at {aspirateOrDispenseLocation} from  {standardDispenseThresholdA:F3} to {lowerThresholdA:F3}...");
                
            }
            else if (dispenseEventResponse.DispenseFailureIsTimeout)
            {
                reason = DispenseFailureType.SingleCellServiceEndpointTimedOut;

                _log.Info(string.Format("Failed to complete dispense {0} at {1} from {2} to {3}! We need {4} events. ", dispenseEventId, aspirateOrDispenseLocation, standardDispenseThresholdA, lowerThresholdA, NumberOfEvents) +
                        string.Format("Number of Events: {0}; Failure Reason: {1}", dispenseEventResponse.LatestCellDispenses.Count(), reason));
            }
            else if (dispenseEventResponse.LatestCellDispenses.Count() != NumberOfEvents)
            {
                reason = DispenseFailureType.WrongNumberOfCellsDispensed;

                _log.Info(string.Format("Failed to complete dispense {0} at {1} from {2} to {3}! We need {4} events. ", dispenseEventId, aspirateOrDispenseLocation, standardDispenseThresholdA, lowerThresholdA, NumberOfEvents) +
                        string.Format("Number of Events: {0}; Failure Reason: {1}", dispenseEventResponse.LatestCellDispenses.Count(), reason));
            }
            else
            {
                reason = DispenseFailureType.ImpedanceValuesOutOfRange;

                _log.Info(string.Format("Failed to complete dispense {0} at {1} from {2} to {3}! We need {4} events. ", dispenseEventId, aspirateOrDispenseLocation, standardDispenseThresholdA, lowerThresholdA, NumberOfEvents) +
                        string.Format("Number of Events: {0}; Failure Reason: {1} (bad events)", dispenseEventResponse.LatestCellDispenses.Count(), reason));
            }

            // The counter starts at 1 so the logged dispense numbers are 1-based.
            int i = 1;
            foreach (var item in dispenseEventResponse.LatestCellDispenses)
            {
                _log.Info(
                    $"dispense#__: {i} range.start__: {LowerEventThreshold}" +
                    string.Format("range.end__: {0} Impedance Volume:  {1} impedance_ckt_event:  {2}",
                        UpperEventThreshold, item.Event.ImpedanceValue, item.Event.ImpedanceEventTimestamp));

                var itemSerializedObject = JsonConvert.SerializeObject(item);

                _log.Info(itemSerializedObject);
                i++;
            }

            // LowerEventThreshold and UpperEventThreshold are non-null here because of the guard
            // at the top of the method.
            return new WrappedDispenseEventResponse(
                dispenseEventId,
                dispenseEventResponse,
                LowerEventThreshold.Value,
                UpperEventThreshold.Value,
                hasTipExtension: HasTipExtension,
                impedanceMetricUrl: mostRecentLogs.ImpedanceUrl, impedanceMetricExpirationDate: mostRecentLogs.ImpedanceUrlExpirationDate,
                pumpPressureMetricUrl: mostRecentLogs.PumpPressureUrl, pumpPressureMetricExpirationDate: mostRecentLogs.PumpPressureUrlExpirationDate,
                logMessageMetricUrl: mostRecentLogs.LogMessageUrl, logMessageMetricExpirationDate: mostRecentLogs.LogMessageUrlExpirationDate,
                dispenseSuccess: dispenseEventResponse.DispenseIsGood,
                humanReadableError: string.Empty,
                dispenseFailureType: reason
                );
        }
        /// <summary>
        /// The width and height come from the calibration file in one branch and from
        /// client.latestCameraImage in the other. In the latter case the client must update that
        /// image before the values are read.
        /// </summary>
        public async Task<CameraSnapshot> TakeCameraSnapshotAsync(CancellationToken cancellationToken)
        {
            if (_IsSimulated)
            {
                // no pipette tool, no camera to use, use default demo settings
                var calibrationValues = CalibrationValues.GetReadOnly();

                var w = calibrationValues.SingleCell.CameraImageWidth;
                var h = calibrationValues.SingleCell.CameraImageHeight;

                // The stream only wraps the returned byte array; ToArray returns a copy of it as
                // the snapshot data.
                using (var ms = new MemoryStream(File.ReadAllBytes(_mock.GetMockedSingleCellDetectionCameraImagePath())))
                {
                    return new CameraSnapshot(w, h, ms.ToArray(), "image/png");
                }
            }
            else
            {
                // latestCameraImage is read after this await, so it reflects the image taken by
                // this call.
                var picture = await TakePictureAsync();
                var bytes = picture.MemoryStream.ToArray();

                // no support yet for non-PNG images in Pipette tool
                var imageFormat = "image/png";

                return new CameraSnapshot
                    (picture.Width, picture.Height, bytes, imageFormat);
            }
        }

        /// <summary>
        /// Only the simulated branch calls into the client. In the other mode this method completes
        /// without doing anything.
        /// </summary>
        public async Task ShutdownAsync()
        {
            if (_IsSimulated)
            {
                await _mock.Shutdown();
            }
        }
    }
}
