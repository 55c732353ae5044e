/*
 * Runs an aspirate on a single cell dispensing tool and handles tool override during a soft home,
 * either against a simulated mock or against a device reached over HTTP. TryAspirateAsync checks
 * cancellation and whether the tool is busy. It then either runs the mock and makes up impedance
 * events, or posts an aspirate request to the device. Both branches record logs through
 * RecordLogsAndMetrics and copy the returned log URLs onto the response. OverrideTool uses the
 * shared softHomeInProgress flag: if the flag is already set, it first waits for the robot's
 * current tool to be ready, then sets the flag itself for its own work.
 */
#nullable enable
#pragma warning disable CA1031 // Do not catch general exception types
namespace BioAssemblyBot.Core.SingleCell
{
    using CALBETOR.Core.Geometry;
    using CALBETOR.PickAndPlace;
    using CALBETOR.SingleCellDispense.Core.Models;
    using CALBETOR.SingleCellDispense.Core.Models.Requests;
    using CALBETOR.SingleCellDispense.Core.Models.Responses;
    using BioAssemblyBot.ComputerVision;
    using BioAssemblyBot.Core.Physical;
    using BioAssemblyBot.Tools;
    using BioAssemblyBot.Tools.Pipette;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;

    public sealed partial class SingleCellProvider : ISingleCellProvider
    {
        public async Task OverrideTool(IPhysicalProvider prov, CancellationToken ct)
        {
            // When the flag is already set, this call waits for the current tool to be ready
            // before going on. A missing tool, a cancelled token or a false readiness result ends
            // the call with an exception instead.
            if (softHomeInProgress)
            {
                _log.Info("SoftHome Redirect - Overriding Tool");
                _log.Info($"Called by {nameof(OverrideTool)}");
                var tool = prov.Robot.CurrentTool(false);
                if (tool == null)
                {
                    _log.Error("Tool errors");
                    throw new Exception("Tool errors");
                }
                if (ct.IsCancellationRequested)
                {
                    var msg = $"redirect call to soft home stage was cancelled!";
                    _log.Info(msg);
                    throw new TaskCanceledException(msg);
                }
                // .Result blocks the calling thread until the readiness task finishes. The token
                // is also passed in, so cancellation can end the wait.
                if (!tool.BlockTaskUntilReady(ct).Result)
                {
                    _log.Error("Soft home stage redirect tool errors");
                    throw new Exception("Soft home stage redirect tool errors");
                }
                _log.Info("SoftHome Redirect - Resolved Tool");
            }
            // The flag is set only for the length of this block and cleared in finally, so a
            // throwing Initialize does not leave it set for later callers. Outside simulation the
            // block only logs.
            try
            {
                softHomeInProgress = true;
                _log.Info("InitBMC Redirect - SoftHomeStage");

                if (_IsSimulated)
                {
                    await _mock.Initialize();

                    _log.Info("InitBMC Redirect - SoftHomeStageResolved");
                }
            }
            finally
            {
                softHomeInProgress = false;
            }
        }

        /// <summary>
        /// Returns false when IsBusyAsync reports the tool busy and true otherwise. A token that is
        /// already cancelled raises TaskCanceledException instead of returning.
        /// </summary>
        private async Task<bool> IsSingleCellDispenseNotRanning(CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
            {
                string msg = $"Check if single cell dispense is not ranning was cancelled!";
                _log.Info(msg);
                throw new TaskCanceledException(msg);
            }

            // Blocks on the busy query's result. Only a result of true gives false here.
            if (IsBusyAsync(ct).Result == true)
            {
                _log.Error("Tool is already running something else, cannot home now");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Aspirates for the given seconds. In the device branch, failures come back as a response
        /// with zero events, success false, the error text, and empty URLs with default dates, not
        /// as exceptions. logEndTime is passed to RecordLogsAndMetrics as the end of the log
        /// window.
        /// </summary>
        public async Task<AspirateEventResponse> TryAspirateAsync(CancellationToken ct, double seconds, bool captureImpedanceLogs, DateTime logEndTime)
        {
            string errorMessage = string.Empty;

            if (ct.IsCancellationRequested)
            {
                string msg = $"aspirate call was cancelled before issuing the aspirate command!";
                _log.Info(msg);
                throw new TaskCanceledException(msg);
            }

            // The two branches below differ only in message text and return the same failure
            // response.
            if (!await IsSingleCellDispenseNotRanning(ct))
            {
                if (captureImpedanceLogs)
                {
                    errorMessage = $"Tool is already running something else, cannot aspirate with impedance logs (for {seconds} seconds)";
                    _log.Error(errorMessage);
                    return new AspirateEventResponse(0, false, errorMessage, string.Empty, default(DateTime), string.Empty, default(DateTime), string.Empty, default(DateTime));
                }
                errorMessage = $"Tool is already running something else, cannot aspirate (for {seconds} seconds)";
                _log.Error(errorMessage);
                return new AspirateEventResponse(0, false, errorMessage, string.Empty, default(DateTime), string.Empty, default(DateTime), string.Empty, default(DateTime));
            }

            // Taken before the aspirate starts. It is the start of the log window and, in
            // simulation, the epoch of the first fake event.
            DateTime dt = DateTime.UtcNow;

            if (_IsSimulated)
            {
                var evResponse = await _mock.TryAspirate(seconds);

                var events = new List<DispenseEvent>();
                var random = new Random();
                // The fake event count is 0 to 2999. A count of zero passes an empty event list to
                // logging.
                int fakeImpedances = random.Next(3000);
                long fakeDispenseStartTime = SingleCellProvider.ConvertUTCToEpoch(dt);
                long timeTicker = SingleCellProvider.ConvertUTCToEpoch(dt);
                for (int evCntr = 0; evCntr < fakeImpedances; evCntr++)
                {
                    events.Add(new DispenseEvent(CellState.UNKNOWN, new ImpedanceEvent(timeTicker, random.Next(65530)), fakeDispenseStartTime));
                    // random.Next(2) is 0 or 1, so each timestamp steps by 1 or 2. For example,
                    // starting at epoch T, events might fall at T, T+2, T+3.
                    timeTicker += 1 + (long)(random.Next(2));
                }

                // The made-up events are passed with the final flag false. The device branch
                // instead passes null events and true.
                var log = await RecordLogsAndMetrics(ct, Guid.NewGuid(), AspirateOrDispenseLocation.Unknown, 0, 0, dt, logEndTime, events, false);
                evResponse.ImpedanceUrl = log.ImpedanceUrl;
                evResponse.ImpedanceUrlExpirationDate = log.ImpedanceUrlExpirationDate;
                evResponse.PumpPressureUrl = log.PumpPressureUrl;
                evResponse.PumpPressureUrlExpirationDate = log.PumpPressureUrlExpirationDate;
                evResponse.LogMessageUrl = log.LogMessageUrl;
                evResponse.LogMessageUrlExpirationDate = log.LogMessageUrlExpirationDate;
                // A log failure is only logged, and the aspirate response is still returned
                // unchanged.
                if (!log.SuccessfullyRetrievedAndCommittedToDisk)
                {
                    _log.Info("Failed to obtain or commit one or more logs, continuing anyway");
                }
                return evResponse;
            }
            else
            {
                HttpResponseMessage returnMessage;
                try
                {
                    var content = new StringContent(JsonConvert.SerializeObject(new AspirateRequest { Seconds = seconds }), System.Text.Encoding.UTF8, "application/json");
                    // The token is passed so that cancelling can stop the request in flight.
                    returnMessage = await _httpClient.PostAsync("/start/aspirateWithAllLogs", content, ct);
                }
                catch (HttpRequestException he)
                {
                    errorMessage = "requested aspirate failed due to an underlying issue on SingleCellProvider";
                    _log.Error($"Error message {he.Message}, inner exception {he.InnerException}, stacktrace {he.StackTrace}");
                    return new AspirateEventResponse(0, false, errorMessage, string.Empty, default(DateTime), string.Empty, default(DateTime), string.Empty, default(DateTime));
                }
                catch (TaskCanceledException te) when (te.InnerException is TimeoutException)
                {
                    errorMessage = "requested aspirate was cancelled by the user!";
                    _log.Error($"Error message {te.Message}, inner exception {te.InnerException}, stacktrace {te.StackTrace}");
                    return new AspirateEventResponse(0, false, errorMessage, string.Empty, default(DateTime), string.Empty, default(DateTime), string.Empty, default(DateTime));
                }
                catch (TaskCanceledException ce)
                {
                    errorMessage = "Requested aspirate was cancelled by the user!";
                    _log.Error($"Error message {ce.Message}, inner exception {ce.InnerException}, stacktrace {ce.StackTrace}");
                    return new AspirateEventResponse(0, false, errorMessage, string.Empty, default(DateTime), string.Empty, default(DateTime), string.Empty, default(DateTime));
                }
                catch (Exception e)
                {
                    // Unlike the other handlers, this one puts the exception details into the
                    // returned error message as well as the log.
                    errorMessage = $"Requested aspirate failed due to an underlying issue on the device. Error message {e.Message}, inner exception {e.InnerException}, stacktrace {e.StackTrace}";
                    _log.Error(errorMessage);
                    return new AspirateEventResponse(0, false, errorMessage, string.Empty, default(DateTime), string.Empty, default(DateTime), string.Empty, default(DateTime));
                }

                AspirateEventResponse evResponse;
                SingleCellToolLogs log;
                try
                {
                    // A non-success status returns before the body is read.
                    if (!returnMessage.IsSuccessStatusCode)
                    {
                        errorMessage = $"aspirate for {seconds} seconds DispensingDevice call failed with {returnMessage.StatusCode} ";
                        errorMessage += $"ReasonPhrase {returnMessage.ReasonPhrase} and aspirate with ";
                        errorMessage += $"Content {returnMessage.Content}";
                        _log.Error(errorMessage);
                        return new AspirateEventResponse(0, false, errorMessage, string.Empty, default(DateTime), string.Empty, default(DateTime), string.Empty, default(DateTime));
                    }
                    string responseString = await returnMessage.Content.ReadAsStringAsync();
                    var successMessage = JsonConvert.DeserializeObject<AspirateResponse>(responseString);

                    bool success = false;
                    // With impedance logs requested, success also needs the device to report at
                    // least one event. A reply with NumEvents 0 gives success false and the
                    // events-only message.
                    if (captureImpedanceLogs)
                    {
                        bool partialSuccess = (successMessage.NumEvents > 0) && captureImpedanceLogs;
                        success = returnMessage.IsSuccessStatusCode && partialSuccess;
                        if (!returnMessage.IsSuccessStatusCode)
                        {
                            errorMessage = $"Requested aspirate for {seconds} seconds successful but failed";
                        }
                        else if (!partialSuccess)
                        {
                            errorMessage = $"Requested aspirate for {seconds} seconds for events only, but failed";
                        }
                    }
                    else
                    {
                        // Without impedance logs, success depends only on the HTTP status.
                        success = returnMessage.IsSuccessStatusCode;
                        if (!success)
                        {
                            errorMessage = $"Requested aspirate for {seconds} seconds successful but failed";
                        }
                    }

                    // NumEvents comes from the device reply. The URL fields start empty and are
                    // filled from the log record further down.
                    evResponse = new AspirateEventResponse(successMessage.NumEvents, success, errorMessage, string.Empty, default(DateTime), string.Empty, default(DateTime), string.Empty, default(DateTime));
                    // An exception thrown here is caught below. It turns the whole aspirate into a
                    // failure response, even though the device already reported success.
                    log = await RecordLogsAndMetrics(ct, Guid.NewGuid(), AspirateOrDispenseLocation.Unknown, 0, 0, dt, logEndTime, null, true);
                }
                catch (Exception e)
                {
                    errorMessage = $"Requested aspirate for {seconds} seconds failed while handling the device response. Error message {e.Message}, inner exception {e.InnerException}, stacktrace {e.StackTrace}";
                    _log.Error(errorMessage);
                    return new AspirateEventResponse(0, false, errorMessage, string.Empty, default(DateTime), string.Empty, default(DateTime), string.Empty, default(DateTime));
                }

                // Copies the log locations and their expiry dates onto the response, as the
                // simulated branch does.
                evResponse.ImpedanceUrl = log.ImpedanceUrl;
                evResponse.ImpedanceUrlExpirationDate = log.ImpedanceUrlExpirationDate;
                evResponse.PumpPressureUrl = log.PumpPressureUrl;
                evResponse.PumpPressureUrlExpirationDate = log.PumpPressureUrlExpirationDate;
                evResponse.LogMessageUrl = log.LogMessageUrl;
                evResponse.LogMessageUrlExpirationDate = log.LogMessageUrlExpirationDate;
                // As in simulation, a log that could not be fetched or written does not change the
                // success value already set.
                if (!log.SuccessfullyRetrievedAndCommittedToDisk)
                {
                    _log.Info("Failed to obtain or commit one or more logs, continuing anyway");
                }
                return evResponse;
            }
        }
    }
}
