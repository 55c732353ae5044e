/*
 * Part of SingleCellProvider that reads the single-cell noise threshold, asks the dispense server
 * to calibrate, powers the tool off, and turns per-job metric responses into CSV files plus URLs
 * that expire. In simulation (_IsSimulated) the threshold and calibration calls go to _mock
 * instead of the calibration values or HTTP. Calibration posts through _httpClient only after
 * WaitForServerReady succeeds, and it reports each failure as (false, null) instead of throwing.
 * Power-off cancels pending aspirate work by replacing the token source, switches off the tool
 * power output, and raises PowerOffComplete with the outcome. Log export creates dated
 * directories, writes three CSVs at the same time, and only then builds the result URLs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using log4net;
using Newtonsoft.Json;
using CALBETOR.SingleCellDispense.Core.Models.Responses;
using BioAssemblyBot.Core.SingleCell.StatusEvents;

using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.ComputerVision;

namespace BioAssemblyBot.Core.SingleCell
{
    public sealed partial class SingleCellProvider : ISingleCellProvider
    {

        #region singleCellDispense.config values

        /// <summary>
        /// Returns the threshold from _mock when simulated, otherwise from the read-only
        /// single-cell calibration values; the non-simulated path does no asynchronous work.
        /// </summary>
        private async Task<int> _defaultNoiseLevelThreshold()
        {
            if (_IsSimulated)
            {
                return await _mock.GetNoiseLevelThreshold();
            }
            else
            {
                return CalibrationValues.GetReadOnly().SingleCell.NoiseLevelThreshold;
            }
        }

        #endregion

        /// <summary>
        /// Returns (true, parsed response) only when the server was ready, the POST came back with
        /// a success status, and the body was read and deserialized; every other path logs and
        /// returns (false, null). In simulation only defaultSpeed, defaultDepth and cxl are handed
        /// to the mock.
        /// </summary>
        public async Task<(bool, DispenseCalibrateResponse)> TryDispenseCalibrateAsync(float? defaultSpeed = null, float? defaultDepth = null
            , int? numOfPulses = null, CancellationToken cxl = default)
        {
            if (!await WaitForServerReady(cxl)) { _log.Error(o.aff(-86401487)); return (false, null); }

            if (_IsSimulated)
            {
                return await _mock.TryDispenseCalibrate(
                    defaultSpeed
                    , defaultDepth
                    , cxl
                );
            }
            else
            {
                HttpResponseMessage response;
                try
                {
                    string jsonBody = o.aff(-86401420);
                    // If any option is set, the body is rebuilt from an opening piece, one
                    // formatted fragment for each non-null value in the order speed, depth,
                    // pulses, and a closing piece; for example, setting only defaultDepth = 3
                    // gives opening + depth fragment + closing.
                    if (defaultSpeed != null || defaultDepth != null || numOfPulses != null)
                    {
                        jsonBody = o.aff(-86401651);
                        if (defaultSpeed != null)
                        {
                            jsonBody += string.Format(o.aff(-86401659), defaultSpeed);
                        }
                        if (defaultDepth != null)
                        {
                            jsonBody += string.Format(o.aff(-86401620), defaultDepth);
                        }
                        if (numOfPulses != null)
                        {
                            jsonBody += string.Format(o.aff(-86401588), numOfPulses);
                        }
                        jsonBody += o.aff(-86288485);
                    }

                    StringContent content = new StringContent(jsonBody, Encoding.UTF8, o.aff(-86474798));

                    // cxl is passed to the POST, so cancelling it surfaces as a
                    // TaskCanceledException, which the clauses below handle.
                    response = await _httpClient.PostAsync(o.aff(-86401577), content, cxl);
                }
                catch (HttpRequestException ex)
                {
                    _log.Error(string.Format(o.aff(-86401547), ex.Message, ex.InnerException, ex.StackTrace));
                    return (false, null);
                }
                // catch InnerException/stacktrace detail following this format https://stackoverflow.com/questions/10319526/understanding-a-taskcanceledexception?rq=1
                catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
                {
                    // This filtered clause is tried before the plain TaskCanceledException clause,
                    // so a timeout wrapped in a TaskCanceledException is logged apart from a
                    // cancellation.
                    _log.Error(string.Format(o.aff(-86401710), ex.Message, ex.InnerException, ex.StackTrace));
                    return (false, null);
                }
                catch (TaskCanceledException ex)
                {
                    // Any other cancellation, including one requested through cxl, ends here.
                    _log.Error(string.Format(o.aff(-86401862), ex.Message, ex.InnerException, ex.StackTrace));
                    return (false, null);
                }
                catch (Exception ex)
                {
                    // response is never assigned on any failure path, so each catch has to return
                    // at once.
                    _log.Error(string.Format(o.aff(-86402024), ex.Message, ex.InnerException, ex.StackTrace));
                    return (false, null);
                }

                try
                {
                    if (response.IsSuccessStatusCode)
                    {
                        string responseString = await response.Content.ReadAsStringAsync();
                        var dispenseCalibrateResponse = JsonConvert.DeserializeObject<DispenseCalibrateResponse>(responseString);
                        return (true, dispenseCalibrateResponse);
                    }
                    // IsSuccessStatusCode is false at this point, so this returns (false, null)
                    // without reading the body.
                    return (response.IsSuccessStatusCode, null);
                }
                catch (Exception ex)
                {
                    // A failure while reading or deserializing the body also ends as (false,
                    // null).
                    _log.Error(string.Format(o.aff(-86401944), ex.Message, ex.InnerException, ex.StackTrace));
                    return (false, null);
                }
            }
        }

        /// <summary>
        /// Runs the steps in order: cancel aspirate work, switch off tool power, clear the
        /// logs-ready flag, then mark the tool as powered off. PowerOffComplete is raised with the
        /// outcome in both cases, and on failure the method also throws after raising it.
        /// </summary>
        public async Task PowerOffAsync()
        {
            _log.Info(o.aff(-86414168));

            // Cancelling before replacing the source lets any work that holds the old token see
            // the cancellation, while later aspirate calls get the new, uncancelled
            // _aspirateCancellationToken.
            _aspirateCancellationTokenSource.Cancel();
            _aspirateCancellationTokenSource = new CancellationTokenSource();
            _aspirateCancellationToken = _aspirateCancellationTokenSource.Token;

            // A false return from SetDigitalOutput is the failure signal; _IsPoweredOn is left
            // unchanged in that case.
            if (!_gpio.SetDigitalOutput(Calibration.Gpio.OutputDigitalEnum.RobotToolPowerSignal, false))
            {
                string msg = o.aff(-86414117);
                _log.Error(msg);
                // The flag is cleared under _singleCellToolLoggingLock on both paths, so logs are
                // reported as not ready even when power-off fails.
                lock (_singleCellToolLoggingLock)
                {

                    _singleCellToolLogsReady = false;
                }
                PowerOffComplete?.Invoke(this, false);
                throw new Exception(msg);
            }

            _log.Info(o.aff(-86414242));
            lock (_singleCellToolLoggingLock)
            {

                _singleCellToolLogsReady = false;
            }
            // _IsPoweredOn is cleared under _Mutex, and only after the power output was switched
            // off.
            lock (_Mutex)
            {
                _IsPoweredOn = false;
            }

            PowerOffComplete?.Invoke(this, true);
        }


        /// <summary>
        /// Compresses the impedance entries, writes impedance, pump pressure and log message CSVs
        /// under directories derived from jobTimestamp, and returns their URLs with expiration
        /// times. Any failure while compressing or exporting returns the default result below,
        /// whose success flag is false.
        /// </summary>
        public async Task<SingleCellToolLogs> GetSingleCellToolLogsAsync(
             DateTime jobTimestamp
            , Guid jobGuid
            , AspirateOrDispenseLocation location
            , int wellColumn
            , int wellRow
            , ImpedanceMetricResponse impedanceMetric
            , PumpPressureMetricResponse pumpPressureMetric
            , LogMessageMetricResponse logMessageMetric
        )
        {
            // The failure result has success false, empty URLs and DateTime.MinValue expirations.
            SingleCellToolLogs result = new SingleCellToolLogs(false, String.Empty, DateTime.MinValue,
                string.Empty, DateTime.MinValue, string.Empty, DateTime.MinValue);
            ImpedanceCompressed impedanceCompressedMetric = default;

            try
            {
                // If impedanceMetric or its Entries is null, start and end are both the current
                // UTC epoch and values is empty. If Entries is non-null but empty, Min throws, and
                // the catch turns that into the failure result.
                long startTime = impedanceMetric?.Entries == null ? ConvertUTCToEpoch(DateTime.UtcNow) : impedanceMetric.Entries.Min(x => x.TimeStamp);
                long endTime = impedanceMetric?.Entries == null ? ConvertUTCToEpoch(DateTime.UtcNow) : impedanceMetric.Entries.Max(x => x.TimeStamp);
                List<int> values = impedanceMetric?.Entries == null ? new List<int>() : impedanceMetric.Entries.Select(x => x.Impedance).ToList();

                impedanceCompressedMetric = new ImpedanceCompressed(
                    startTime
                    , endTime
                    , 1
                    , values
                );
            }
            catch (Exception ex)
            {
                // Nothing is written to disk on this path.
                _log.Error($@"(Non Fatal) Unable to Zip sctc impedance values: { ex.Message}, 
                                     exception source: { ex.Source}, 
                                     inner exception: { ex.InnerException}");
                return result;
            }

            // The date directory and the three metric directories are created if missing, all
            // keyed on jobTimestamp down to the second.
            var datePath = GetDatePath(jobTimestamp.Year, jobTimestamp.Month, jobTimestamp.Day, jobTimestamp.Hour, jobTimestamp.Minute, jobTimestamp.Second);
            if (!Directory.Exists(datePath))
            {
                Directory.CreateDirectory(datePath);
            }

            var impedanceDirectory = GetImpedanceAbsolutePath(jobTimestamp.Year, jobTimestamp.Month, jobTimestamp.Day, jobTimestamp.Hour, jobTimestamp.Minute, jobTimestamp.Second);
            if (!Directory.Exists(impedanceDirectory))
            {
                Directory.CreateDirectory(impedanceDirectory);
            }

            var pressureDirectory = GetPumpPressureAbsolutePath(jobTimestamp.Year, jobTimestamp.Month, jobTimestamp.Day, jobTimestamp.Hour, jobTimestamp.Minute, jobTimestamp.Second);
            if (!Directory.Exists(pressureDirectory))
            {
                Directory.CreateDirectory(pressureDirectory);
            }

            var messagesDirectory = GetLogMessageAbsolutePath(jobTimestamp.Year, jobTimestamp.Month, jobTimestamp.Day, jobTimestamp.Hour, jobTimestamp.Minute, jobTimestamp.Second);
            if (!Directory.Exists(messagesDirectory))
            {
                Directory.CreateDirectory(messagesDirectory);
            }

            // wellRow and wellColumn are zero-based here but one-based in the names: row 0, column
            // 2 is written as 1 and 3. The same location, well and jobGuid go into all three
            // names.
            var impedanceFileName = string.Format(o.aff(-86412500), location, wellRow + 1, wellColumn + 1, jobGuid);
            var pressureFileName = string.Format(o.aff(-86412472), location, wellRow + 1, wellColumn + 1, jobGuid);
            var messageFileName = string.Format(o.aff(-86412441), location, wellRow + 1, wellColumn + 1, jobGuid);

            // The file name is joined straight onto the directory string with no separator added,
            // and the result is then normalized by Path.GetFullPath.
            var impedanceFilePath = Path.GetFullPath(impedanceDirectory + impedanceFileName);
            var pressureFilePath = Path.GetFullPath(pressureDirectory + pressureFileName);
            var messageFilePath = Path.GetFullPath(messagesDirectory + messageFileName);

            // One utcNow feeds all three expirations, so they are identical: with
            // _delayUntilExpiration of 2 hours and utcNow at 10:00 UTC, each one is 12:00 UTC.
            var utcNow = DateTime.UtcNow;

            DateTime impedanceGenerationTimestamp = utcNow + _delayUntilExpiration;
            DateTime pumpPressureGenerationTimestamp = utcNow + _delayUntilExpiration;
            DateTime logMessageGenerationTimestamp = utcNow + _delayUntilExpiration;

            // The three exports start together on the thread pool, and each gets its own path,
            // name and metric.
            var tasks = new[]
            {
                Task.Factory.StartNew(
                    () =>
                        ExportImpedanceCsv(impedanceFilePath, impedanceFileName, impedanceCompressedMetric, jobGuid, location, wellColumn, wellRow)
                ),
                Task.Factory.StartNew(
                    () =>
                        ExportPumpPressureCsv(pressureFilePath, pressureFileName, pumpPressureMetric, jobGuid, location, wellColumn, wellRow)
                ),
                Task.Factory.StartNew(
                    () =>
                        ExportLogMessagesCsv(messageFilePath, messageFileName, logMessageMetric, jobGuid, location, wellColumn, wellRow)
                )
             };

            Task allTasks = null;
            try
            {
                // Awaiting WhenAll rethrows only the first failure, so the catch reads
                // allTasks.Exception to log every inner exception, numbered i of count, before
                // returning the failure result.
                allTasks = Task.WhenAll(tasks);
                await allTasks;
            }
            catch
            {
                if (allTasks != null && allTasks.Exception != null && allTasks.Exception.InnerExceptions.Any())
                {
                    var count = allTasks.Exception.InnerExceptions.Count();
                    int i = 1;
                    foreach (var ex in allTasks.Exception.InnerExceptions)
                    {
                        _log.Error(
                            string.Format(o.aff(-86412663), i, count, ex.Message, ex.Source, ex.InnerException)
                        );
                        i++;
                    }
                    return result;
                }
            }

            // The URLs combine fixed pieces with the machine name, the file id built from
            // jobTimestamp and each file name; they are built only after all exports have
            // finished.
            var timeStamp = GetFileId(jobTimestamp.Year, jobTimestamp.Month, jobTimestamp.Day, jobTimestamp.Hour, jobTimestamp.Minute, jobTimestamp.Second);

            var impedanceApiUrl = $@"{o.aff(-86369062)}{System.Environment.MachineName}{o.aff(-86412580)}{timeStamp}{o.aff(-86412788)}{impedanceFileName}";
            var pumpPressureApiUrl = $@"{o.aff(-86369062)}{System.Environment.MachineName}{o.aff(-86412580)}{timeStamp}{o.aff(-86412774)}{pressureFileName}";
            var logMessageApiUrl = $@"{o.aff(-86369062)}{System.Environment.MachineName}{o.aff(-86412580)}{timeStamp}{o.aff(-86412753)}{messageFileName}";

            // The expirations are the times computed before the exports started, so the time spent
            // exporting does not extend them.
            var impedanceExpirationDate = impedanceGenerationTimestamp;
            var pumpPressureExpirationDate = pumpPressureGenerationTimestamp;
            var logMessageExpirationDate = logMessageGenerationTimestamp;

            result =
                new SingleCellToolLogs(
                    true,
                    impedanceApiUrl,
                    impedanceExpirationDate,
                    pumpPressureApiUrl,
                    pumpPressureExpirationDate,
                    logMessageApiUrl,
                    logMessageExpirationDate
                );

            return result;
        }
    }
}
