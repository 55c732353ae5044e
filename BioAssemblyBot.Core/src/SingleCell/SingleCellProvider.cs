using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.ServiceModel;
using System.Net.Http;
using Newtonsoft.Json;
using System.Threading;
using Newtonsoft.Json.Linq;
using log4net;
using System.Drawing;
using System.Linq;
using CALBETOR.SingleCellDispense.Core.Models;
using CALBETOR.SingleCellDispense.Core.Models.Metrics;
using CALBETOR.SingleCellDispense.Core.Models.Requests;
using CALBETOR.SingleCellDispense.Core.Models.Responses;
using BioAssemblyBot.Core.Calibration;
using MathNet.Numerics;
using CALBETOR;
using Grpc.Core;
using System.Security.Cryptography;

namespace BioAssemblyBot.Core.SingleCell
{
    /// <summary>
    /// Single cell provider.
    /// </summary>
    public sealed partial class SingleCellProvider : ISingleCellProvider
    {
        /// <summary>
        /// Waits for the Single Cell Tool to initialize.
        /// </summary>
        /// <param name="cancellationToken">The token to allow for task cancellation.</param>
        /// <returns>A task object wrapping the boolean value that represents whether the tool initialized or not</returns>
        private async Task<bool?> TryWaitForReadyAsync(CancellationToken cancellationToken)
        {
            const int MaxWaitSecondsForReady = 120;

            JObject currentStatus = new JObject();

            // Wait for the tool to become available. Send a command only when it is ready.
            int totalWaitSeconds = 0;
            // The status starts as an empty object, so at least one poll always happens. The loop
            // only ends when the tool reports exactly the Ready value, or when a return inside it
            // fires.
            while (currentStatus.GetValue(StatusKeys.ToolStatus)?.ToString() != SingleCellToolStatus.Ready)
            {
                try
                {
                    // throws on cancellation
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);

                    // get status
                    HttpResponseMessage statusResponse;
                    // A non-success response leaves this inner loop without updating the status.
                    // The outer loop then waits another second and polls again.
                    do
                    {
                        // get status, throws on cancellation
                        statusResponse = await _httpClient.GetAsync(ApiEndPoints.GetToolStatus(), cancellationToken);

                        if (!statusResponse.IsSuccessStatusCode)
                        {
                            break;
                        }
                        else if (statusResponse.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                        {
                            _log.Error($"Internal service error when getting status on single cell tool.");
                            return false;
                        }
                        else
                        {
                            // Only a successful response replaces the cached status. That is why
                            // the outer loop condition can see Ready.
                            currentStatus = JsonConvert.DeserializeObject<JObject>(await statusResponse.Content.ReadAsStringAsync());

                            string errorMessage = currentStatus.GetValue(StatusKeys.ToolError).ToString();
                            // Any non-empty tool error stops the wait at once with false after
                            // showing it to the user. The tool is not polled again.
                            if (!string.IsNullOrEmpty(errorMessage))
                            {
                                EventLog.AddEvent(new BabEvent(errorMessage, BabEvent.SeverityLevel.Error));
                                return false;
                            }
                        }
                    }
                    while ((statusResponse == null) || (statusResponse.StatusCode == System.Net.HttpStatusCode.InternalServerError));
                }
                catch (Exception ex)
                {
                    _log.Error($"Failed to get status from the single cell tool.  Retrying. {ex.Message}");
                }
                // This counts loop passes, not measured time. Each pass adds a one-second delay
                // plus the request time, so the real wait before the timeout is longer than the
                // nominal limit.
                totalWaitSeconds++;

                // With a limit of 120 the timeout fires on the 121st pass, because the check is
                // strictly greater than.
                if (totalWaitSeconds > MaxWaitSecondsForReady)
                {
                    _log.Error($"Timed out waiting for tool to be ready");
                    return false;
                }
                else if (totalWaitSeconds % 5 == 0)
                {
                    // This logs a progress line on every fifth pass, for example at 5, 10 and 15.
                    _log.Error($"Waiting for the single cell print tool to be ready.  total seconds = {totalWaitSeconds}");
                }

            }
            return true;
        }

        /// <summary>
        /// Gets the internal hardware single cell print status asynchronously.
        /// </summary>
        /// <param name="cancellationToken">The token to allow for task cancellation.</param>
        /// <returns>The status of the internal hardware single cell print tool.</returns>
        public async Task<ToolStatusResponse> GetInternalHardwareStatus(CancellationToken cancellationToken)
        {
            HttpResponseMessage responseMessage;
            // This polls with no delay and no attempt limit until a success status arrives. Only
            // cancellation or a thrown request error ends it early.
            do
            {
                // get status, throws on cancellation
                responseMessage = await _httpClient.GetAsync(ApiEndPoints.GetToolStatus(), cancellationToken);

            } while (!responseMessage.IsSuccessStatusCode);

            // The body of the first successful response is deserialized as is. No error field is
            // checked here.
            ToolStatusResponse toolStatusResponse
                = JsonConvert.DeserializeObject<ToolStatusResponse>(
                    await responseMessage.Content.ReadAsStringAsync());

            return toolStatusResponse;
        }

        /// <summary>
        /// Gets the sensor noise level threshold.
        /// </summary>
        /// <returns>The sensor noise level threshold.</returns>
        public async Task<int> GetNoiseLevelThresholdAsync()
        {
            const int XaxisPosition = 0;
            const int YaxisPosition = 0;
            const int Top = 0;
            const int Bottom = 265;
            const int Left = 0;
            const int Right = 258;

            var noiseLevelThreshold = 0;

            // Any failure in the move or the sensor read is only logged as a warning. The caller
            // then gets 0, not an exception.
            try
            {
                // move to a fixed position near the Y-axis
                var commandResponse
                    = await MoveAsync(
                       XaxisPosition,
                       YaxisPosition,
                       Top,
                       Bottom,
                       Left,
                       Right,
                       true);

                // When hardware is simulated, a fixed threshold of 20 is used and the sensor is
                // not read. The move above still runs first.
                if (_IsSimulated)
                {
                    noiseLevelThreshold = 20;
                }
                else
                {
                    noiseLevelThreshold = await _defaultNoiseLevelThreshold();
                }
            }
            catch
            {
                _log.Warn("An error occurred while attempting to get the sensor noise level threshold.");
            }

            return noiseLevelThreshold;
        }

        /// <summary>
        /// Gets the maximum allowed material extrusion failures.
        /// </summary>
        /// <returns>The maximum allowed material extrusion failures.</returns>
        public int GetMaxAllowedMaterialExtrusionFailures()
        {
            // This reads a read-only calibration snapshot on every call, so a changed calibration
            // shows on the next call.
            var calibrationValues = CalibrationValues.GetReadOnly();

            return calibrationValues.SingleCell.MaxAllowedMaterialExtrusionFailures;
        }

        /// <summary>
        /// Gets the number of failed material extrusions per clog.
        /// </summary>
        /// <returns>The number of failed material extrusions per clog.</returns>
        public int GetNumberOfFailedMaterialExtrusionsPerClog()
        {
            var calibrationValues = CalibrationValues.GetReadOnly();

            return calibrationValues.SingleCell.NumberOfFailedMaterialExtrusionsPerClog;
        }

        /// <summary>
        /// Gets the maximum allowed material recognition failures.
        /// </summary>
        /// <returns>The maximum allowed material recognition failures.</returns>
        public int GetMaxAllowedMaterialRecognitionFailures()
        {
            var calibrationValues = CalibrationValues.GetReadOnly();

            return calibrationValues.SingleCell.MaxAllowedMaterialRecognitionFailures;
        }

        /// <summary>
        /// Gets the hardware simulated flag.
        /// </summary>
        /// <returns>the hardware simulated flag.</returns>
        public bool GetHardwareSimulated()
        {
            // This flag also decides whether the noise threshold is measured or fixed.
            return _IsSimulated;
        }

        /// <summary>
        /// Sets the hardware simulated flag.
        /// </summary>
        /// <param name="isSimulated">The hardware simulated flag.</param>
        public void SetHardwareSimulated(bool isSimulated)
        {
            // Changing this affects later noise-threshold calls. Nothing already returned changes.
            _IsSimulated = isSimulated;
        }

        /// <summary>
        /// Gets the maximum allowed power on time in milliseconds.
        /// Note: this can eventually be read from a config file
        /// boards can get into a state where the maximum on time is exceeded
        /// and the hardware will refuse to power on
        /// </summary>
        /// <returns>the maximum allowed power on time in ms</returns>
        public int MaximumPowerOnTime()
        {
            // note, if we change the printhead dispense time
            // that will need to be factored into the max on time.
            int maximumOnTime = 65000;

            // 65000 ms is 65 seconds. Per the note above, it must stay above any printhead
            // dispense time.
            return maximumOnTime;
        }

        /// <summary>
        /// Gets all available logs from the single cell dispense tool web api
        /// and uploads them to s3 (if s3 is configured).  If s3 is not configured, it
        /// will log them to the local "Diagnostic" directory as set in Paths.cs.
        /// </summary>
        /// <param name="cancellationToken">The token to allow for task cancellation.</param>
        /// <param name="materialExtrusionId">The id of the material extrusion.</param>
        /// <param name="addressOnPlate">The well location of the printhead AFTER the material extrusion.</param>
        /// <param name="wellColumn">The well column index of the destination used after the material extrusion.</param>
        /// <param name="wellRow">The well row index of the destination used after the material extrusion.</param>
        /// <param name="startTimeUtc"> The UTC date time when the printhead was interacting with plate ie primeTip or dispense.</param>
        /// <param name="wellPlateStartTime">The UTC date time when the printhead was positioned over the plate.</param>
        /// <param name="dispenseEvents">list of dispense event requests.</param>
        /// <param name="isDispense">
        /// Whether the operation is dispense or primeTip
        /// don't record initial 0 values for primeTip operations
        /// </param>
        /// <returns>The recorded single cell tool logs.</returns>
        private async Task<SingleCellToolLogs> RecordLogsAndMetrics(
            CancellationToken cancellationToken,
            Guid materialExtrusionId,
            AspirateOrDispenseLocation addressOnPlate,
            int wellColumn,
            int wellRow,
            DateTime startTimeUtc,
            DateTime wellPlateStartTime,
            List<DispenseEvent> dispenseEvents,
            bool isDispense)
        {
            // This is the default result returned when the metrics cannot all be gathered: not
            // done, empty messages and minimum dates for every part.
            SingleCellToolLogs singleCellToolLogs
                = new SingleCellToolLogs(
                    false,
                    String.Empty,
                    DateTime.MinValue,
                    String.Empty,
                    DateTime.MinValue,
                    String.Empty,
                    DateTime.MinValue);

            // Metrics are requested only after the idle wait has finished. The result of the wait
            // does not stop the requests.
            bool ready = (await TryWaitForIdleAsync(cancellationToken));

            ImpedanceMetricResponse impedance;
            PumpPressureMetricResponse pressure;
            LogMessageMetricResponse logMessages;
            try
            {
                _log.Info($"Getting {materialExtrusionId} logs at {addressOnPlate}, w: {wellColumn}, h: {wellRow}");

                // get metrics
                Task<ImpedanceMetricResponse> impedanceTask = GetImpedanceDataAsync(
                    cancellationToken,
                    startTimeUtc,
                    dispenseEvents,
                    true);

                Task<PumpPressureMetricResponse> pumpPressureTask = GetPumpPressureDataAsync(
                    cancellationToken,
                    startTimeUtc,
                    isDispense);


                Task<LogMessageMetricResponse> logMessageTask = GetProtocolLogDataAsync(
                    cancellationToken,
                    startTimeUtc,
                    dispenseEvents,
                    isDispense);

                // Wait for the impedance and pressure status to be returned
                await Task.WhenAll(impedanceTask, pumpPressureTask, logMessageTask);

                // Get the data returned from successful web api requests
                impedance = impedanceTask.Result;
                // A null result is only logged. It is passed on to the writers, which receive null
                // for that data set.
                if (impedance == null)
                {
                    _log.Warn($"{materialExtrusionId} missing impedance data");
                }
                pressure = pumpPressureTask.Result;
                if (pressure == null)
                {
                    _log.Warn($"{materialExtrusionId} missing pressure data");
                }
                logMessages = logMessageTask.Result;
                if (logMessages == null)
                {
                    _log.Warn($"{materialExtrusionId} missing log message data");
                }

                _log.Info($"Finished material extrusion at {addressOnPlate}, w: {wellColumn}, h: {wellRow}");

                // can't access these after nulling
                impedanceTask = null;
                pumpPressureTask = null;
                logMessageTask = null;
            }
            catch (Exception ex)
            {
                _log.Error($"Could not get all single cell metrics for Id: {materialExtrusionId} position: {addressOnPlate} " +
                          $"w: {wellColumn}, h: {wellRow}.{Environment.NewLine} {ex.Message}{Environment.NewLine}{ex.Source}{Environment.NewLine}{ex.InnerException}");
                return singleCellToolLogs;
            }

            // The writer overload runs only when all three requests completed without throwing.
            // Any of its data arguments may still be null.
            return await RecordLogsAndMetrics(
                    impedance,
                    pressure,
                    logMessages,
                    materialExtrusionId,
                    addressOnPlate,
                    wellColumn,
                    wellRow,
                    wellPlateStartTime);
        }

        /// <summary>
        /// Returns a folder name for a material extrusion at a specified meniscus index,
        /// at a specified address
        /// </summary>
        /// <param name="wellDepth">The depth of the material extrusion from the well surface.</param>
        /// <param name="clogNumber">The number of the clog operation that this material extrusion belongs to.</param>
        /// <param name="addressOnPlate">The address of the material extrusion on the well plate.</param>
        /// <param name="wellColumn">The well column number of destination well.</param>
        /// <param name="wellRow">The well row number of destination well.</param>
        /// <param name="meniscusIndex">The meniscus index of the material extrusion.</param>
        /// <returns>The folder name for the material extrusion.</returns>
        private string GetFolderNameFromMaterialExtrusionInfo(
            int wellDepth,
            int clogNumber,
            int addressOnPlate,
            int wellColumn,
            int wellRow,
            int meniscusIndex)
        {
            // Each value is joined with its label. For example, depth 2, clog 1, address 5, column
            // 3, row 4 and meniscus 0 give
            // "WellDepth-2-ClogNum-1-AddressOnPlate-5-WellColumn-3-WellRow-4-MeniscusIndex-0".
            return $"WellDepth-{wellDepth}-ClogNum-{clogNumber}-AddressOnPlate-{addressOnPlate}-WellColumn-{wellColumn}-" +
                   $"WellRow-{wellRow}-MeniscusIndex-{meniscusIndex}";
        }

        /// <summary>
        /// Returns the path of the given folder inside the single cell diagnostic directory.
        /// </summary>
        /// <param name="folderName">The name of the folder.</param>
        /// <returns>The path of the folder.</returns>
        private string GetDiagnosticFolderPath(string folderName)
        {
            // Path.Combine gets a single, already joined string here, so the backslash separator
            // comes from the concatenation and the path is in Windows form.
            return Path.Combine(Paths.SingleCellDiagnosticData + "\\" + folderName);
        }

        /// <summary>
        /// Returns the path to the materialExtrusion directory
        /// for Single Cell.
        /// </summary>
        /// <param name="wellDepth">The depth of the material extrusion from the well surface.</param>
        /// <param name="clogNumber">The number of the clog operation that this material extrusion belongs to.</param>
        /// <param name="addressOnPlate">The address of the material extrusion on the well plate.</param>
        /// <param name="wellColumn">The well column number of destination well.</param>
        /// <param name="wellRow">The well row number of destination well.</param>
        /// <param name="meniscusIndex">The meniscus index of the material extrusion.</param>
        /// <returns>The materialExtrusion directory folder for Single Cell.</returns>
        private string GetMaterialExtrusionRootDirectory(
            int wellDepth,
            int clogNumber,
            int addressOnPlate,
            int wellColumn,
            int wellRow,
            int meniscusIndex)
        {
            // All per-extrusion file paths below are built from this folder, so changing the name
            // format moves every metric file.
            return GetDiagnosticFolderPath(GetFolderNameFromMaterialExtrusionInfo(
                wellDepth,
                clogNumber,
                addressOnPlate,
                wellColumn,
                wellRow,
                meniscusIndex));
        }

        /// <summary>
        /// Returns the impedance file path for the given date folder.
        /// </summary>
        /// <param name="folderDate">Date of folder to read from.</param>
        /// <returns>Path to the impedance file for the requested folder.</returns>
        public string GetImpedancePath(string folderDate)
        {
            // This uses the same file name as the per-extrusion impedance path, so date folders
            // and extrusion folders share one layout.
            return GetDiagnosticFolderPath(folderDate) + "\\elec-imp-data.xml";
        }

        /// <summary>
        /// Returns the full path to the electrical impedance file for the material extrusion,
        /// including the file name.
        /// </summary>
        /// <param name="wellDepth">The depth of the material extrusion from the well surface.</param>
        /// <param name="clogNumber">The number of the clog operation that this material extrusion belongs to.</param>
        /// <param name="addressOnPlate">The address of the material extrusion on the well plate.</param>
        /// <param name="wellColumn">The well column number of destination well.</param>
        /// <param name="wellRow">The well row number of destination well.</param>
        /// <param name="meniscusIndex">The meniscus index of the material extrusion.</param>
        /// <returns>The file name for the electrical impedance.</returns>
        private string GetEiFileForMaterialExtrusion(
            int wellDepth,
            int clogNumber,
            int addressOnPlate,
            int wellColumn,
            int wellRow,
            int meniscusIndex)
        {
            return GetMaterialExtrusionRootDirectory(
                wellDepth,
                clogNumber,
                addressOnPlate,
                wellColumn,
                wellRow,
                meniscusIndex) + "\\elec-imp-data.xml";
        }

        /// <summary>
        /// Returns the pump pressure file path for the given date folder.
        /// </summary>
        /// <param name="folderDate">Date of folder to read from.</param>
        /// <returns>Path to the pump pressure file for the requested folder.</returns>
        public string GetPumpPressurePath(string folderDate)
        {
            // This uses the same file name as the per-extrusion pressure path.
            return GetDiagnosticFolderPath(folderDate) + "\\pump-pressure-data.xml";
        }

        /// <summary>
        /// Returns the full path to the pressures file for the material extrusion,
        /// including the file name.
        /// </summary>
        /// <param name="wellDepth">The depth of the material extrusion from the well surface.</param>
        /// <param name="clogNumber">The number of the clog operation that this material extrusion belongs to.</param>
        /// <param name="addressOnPlate">The address of the material extrusion on the well plate.</param>
        /// <param name="wellColumn">The well column number of destination well.</param>
        /// <param name="wellRow">The well row number of destination well.</param>
        /// <param name="meniscusIndex">The meniscus index of the material extrusion.</param>
        /// <returns>The file name for the pressure.</returns>
        private string GetPtFileForMaterialExtrusion(
            int wellDepth,
            int clogNumber,
            int addressOnPlate,
            int wellColumn,
            int wellRow,
            int meniscusIndex)
        {
            return GetMaterialExtrusionRootDirectory(
                wellDepth,
                clogNumber,
                addressOnPlate,
                wellColumn,
                wellRow,
                meniscusIndex) + "\\pump-pressure-data.xml";
        }

        /// <summary>
        /// Returns the log file path for the given date folder.
        /// </summary>
        /// <param name="folderDate">Date of folder to read from.</param>
        /// <returns>Path to the print log file for the requested folder.</returns>
        public string GetLogPath(string folderDate)
        {
            // The trailing separator is kept so that callers can append a log file name directly.
            return GetDiagnosticFolderPath(folderDate) + "\\Logs\\";
        }

        /// <summary>
        /// Returns the path of the log folder for the material extrusion.
        /// </summary>
        /// <param name="wellDepth">The depth of the material extrusion from the well surface.</param>
        /// <param name="clogNumber">The number of the clog operation that this material extrusion belongs to.</param>
        /// <param name="addressOnPlate">The address of the material extrusion on the well plate.</param>
        /// <param name="wellColumn">The well column number of destination well.</param>
        /// <param name="wellRow">The well row number of destination well.</param>
        /// <param name="meniscusIndex">The meniscus index of the material extrusion.</param>
        /// <returns>The path for the Log.</returns>
        private string GetLogFileForMaterialExtrusion(
            int wellDepth,
            int clogNumber,
            int addressOnPlate,
            int wellColumn,
            int wellRow,
            int meniscusIndex)
        {
            // This ends with a separator, like the date-folder log path, so both forms can be used
            // the same way.
            return GetMaterialExtrusionRootDirectory(
                wellDepth,
                clogNumber,
                addressOnPlate,
                wellColumn,
                wellRow,
                meniscusIndex) + "\\Logs\\";
        }

        /// <summary>
        /// Saves all logs from the single cell tool to a backup location.
        /// </summary>
        /// <returns>Task wrapping operation.</returns>
        private async Task<SingleCellToolLogs> RecordLogsAndMetrics
            (
            ImpedanceMetricResponse impedanceData,
            PumpPressureMetricResponse pumpPressureData,
            LogMessageMetricResponse protocolLogData,
            Guid materialExtrusionId,
            AspirateOrDispenseLocation addressOnPlate,
            int wellColumn,
            int wellRow,
            DateTime wellPlateStartTime
            )
        {
            // The well depth is derived from the column and row and feeds every path built below.
            int wellDepth = CartographyTools.PlateDepthsAddressing(wellColumn, wellRow);
            Guid dispenseGuid = Guid.Empty;
            String csvWriteSuccessString = string.Empty;

            // set status
            if (impedanceData != null)
            {
                // set guid
                dispenseGuid = materialExtrusionId;
            }
            else if (pumpPressureData != null)
            {
                // set guid
                dispenseGuid = materialExtrusionId;
            }

            //
            // log impedance data 
            //
            (bool impedanceDone, String impedanceMessage, DateTime impedanceWordDocumentDateTime) =
                await LogEiSingleCellTool(
                    impedanceData,
                    materialExtrusionId,
                    wellDepth,
                    addressOnPlate,
                    wellColumn,
                    wellRow,
                    wellPlateStartTime);

            //
            // log pressure data
            //
            bool pressureCsvWriteDone;
            // The message from the pressure write is overwritten by the log-file write below. The
            // result therefore carries the log-file message in its csv slot.
            DateTime pressureCsvWriteDoneDateTime;
            (pressureCsvWriteDone, csvWriteSuccessString, pressureCsvWriteDoneDateTime)
                = await LogPressureSingleCellTool(
                        pumpPressureData,
                        materialExtrusionId,
                        wellDepth,
                        addressOnPlate,
                        wellColumn,
                        wellRow,
                        wellPlateStartTime
                        );

            //
            // log to file
            //
            bool logRecordingDone;
            // This reuses csvWriteSuccessString, which replaces the value set by the pressure
            // write.
            DateTime logRecordingDoneDateTime;
            (logRecordingDone, csvWriteSuccessString, logRecordingDoneDateTime)
                = LogLogFile(
                    protocolLogData,
                    materialExtrusionId,
                    wellDepth,
                    addressOnPlate,
                    wellColumn,
                    wellRow,
                    wellPlateStartTime
                    );

            // saves all logs to s3 with a subfolder based on the experiment Id
            if (this.awsS3Services != null)
            {
                // The experiment id is formatted as a hyphenated guid and names the upload
                // subfolder.
                string experimentId =
                    ExperimentId.ToString("d");

                string folder;
                DateTime nowDateTime = DateTime.Now;

                // The folder name is the local time down to ten-thousandths of a second, so calls
                // made within the same tick would share a name.
                folder = nowDateTime.ToString("yyy-MM-dd-HH-mm-ss-ffff");
                // This is a relative path, so the folder is created under the process working
                // directory, not under the diagnostic directory.
                Directory.CreateDirectory(folder);

                DateTime uploadToS3DoneDateTime;
                bool uploadToS3Succeeded = false;

                // Note: you can't get the "Id" property with the IFileRecord interface type
                // FileRecord parent
                Guid impedanceFileParentExperimentGuid = Guid.Empty;
                Guid pumpPressureFileParentExperimentGuid = Guid.Empty;
                Guid protocolLogFileParentExperimentGuid = Guid.Empty;

                if (impedanceData != null)
                {
                    impedanceFileParentExperimentGuid = materialExtrusionId;
                }
                if (pumpPressureData != null)
                {
                    pumpPressureFileParentExperimentGuid = materialExtrusionId;
                }
                if (protocolLogData != null)
                {
                    protocolLogFileParentExperimentGuid = materialExtrusionId;
                }

                // This is MinValue unless both impedance and pressure data are present. Otherwise
                // it is the first pressure sample converted to local time, and MinValue when there
                // are no samples.
                DateTime impedanceAndPressureMetricsFilesTimestamp 
                        = impedanceData == null || pumpPressureData == null ? DateTime.MinValue :
                            (pumpPressureData.Entries.Count > 0 ? ConvertEpochToUTC(pumpPressureData.Entries.First().TimeStamp) : DateTime.MinValue)
                                .ToLocalTime();

                // Missing data or empty metric lists are sent as DateTime.MinValue, not skipped,
                // so the upload always receives four timestamps.
                try
                {
                    (uploadToS3Succeeded, uploadToS3DoneDateTime) =
                        (await awsS3Services.UploadSingleCellExperimentDetailsFolder(
                            Paths.SingleCellDiagnosticData,
                            experimentId,
                            folder + ".zip",
                            materialExtrusionId,
                            impedanceData == null ? DateTime.MinValue : (impedanceData.Entries.Count > 0 ? ConvertEpochToUTC(impedanceData.Entries.First().TimeStamp).ToLocalTime() : DateTime.MinValue),
                            impedanceData == null ? DateTime.MinValue : (impedanceData.Entries.Count > 0 ? ConvertEpochToUTC(impedanceData.Entries.Last().TimeStamp).ToLocalTime() : DateTime.MinValue),
                            pumpPressureData == null ? DateTime.MinValue : impedanceAndPressureMetricsFilesTimestamp,
                            pumpPressureData == null ? DateTime.MinValue : (pumpPressureData.Entries.Count > 0 ? ConvertEpochToUTC(pumpPressureData.Entries.Last().TimeStamp).ToLocalTime() : DateTime.MinValue)));

                    string s3TimeMessage =
                        $"s3 upload success = {uploadToS3Succeeded} at {uploadToS3DoneDateTime.ToString("yyyy-MM-dd-HH-mm-ss-ffff")}";

                    _log.Info(s3TimeMessage);
                }
                catch (Exception e)
                {
                    _log.Error($"Issue uploading FileRecord to s3: {e.Message} {e.StackTrace} {e.InnerException}");
                    // these will still record locally even if s3 upload fails
                    impedanceDone = true;
                    logRecordingDone = true;
                    pressureCsvWriteDone = true;

                    // Diagnostics are recovered by date folder only when the application is set to
                    // drop extrusions on bad metric data.
                    if (DropMaterialExtrusionOnBadMetricData)
                    {
                        _log.Warn($"recovering logs and metrics for failed material extrusion for Id: {materialExtrusionId}");
                        // try to get the data directly if the single cell command fails
                        await GetMaterialExtrusionDiagnosticsByDateFolder();
                    }
                }

                // don't need to wait for these to complete
                // remove local logs if any writes are successful after S3 attempt
                // if s3 is configured and upload fails, keep local file so user can
                // upload later
                // writes of impedance, pressure and log recordings return dates of DateTime.Min
                // if there is a failure of the write
                if (impedanceDone || pressureCsvWriteDone || logRecordingDone || uploadToS3Succeeded == true)
                {
                    _log.Info("writing backup log and pressure files");
                    _log.Info("back up of single cell socket log and pressure files");

                    // The source folder is deleted only if it exists. Its name is the same
                    // timestamp as the folder created above.
                    try
                    {
                        if (Directory.Exists($@"{SingleCellSourceData}\{folder}"))
                        {
                            _log.Info("deleting data from of single cell socket log and pressure files");
                            Directory.Delete($@"{SingleCellSourceData}\{folder}", true);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed deletion is logged and ignored and does not change the returned
                        // result.
                        _log.Error($"exception deleting source data: \n{e.Message}" +
                                  $"\n{e.StackTrace}\n{e.Source}");
                        // ignore deletion problems with source folder
                    }
                }
            }
            else
            {
                // Without an S3 service nothing is uploaded and no source folder is deleted.
                _log.Error("no valid awsS3Service reference.  cannot upload single cell logs and metrics");
            }
            _log.Info("finished writing logs and pressure files");
            // Overall success needs all three local writes to be done. The log-message slot is
            // always an empty string.
            return new SingleCellToolLogs(impedanceDone && logRecordingDone && pressureCsvWriteDone, impedanceMessage, impedanceWordDocumentDateTime, csvWriteSuccessString, pressureCsvWriteDoneDateTime, "", logRecordingDoneDateTime);
        }

        /// <summary>
        /// Check ee folders for getting the earliest and latest
        /// impedance metric response timestamp values.
        /// </summary>
        /// <param name="cancellationToken">The token to allow for task cancellation.</param>
        /// <param name="startTimeUtc">UTC date tim representing the time prime tip or dispesne
        ///     operation started.
        /// </param>
        /// <param name="dispenseEvents">List of dispense event requests.</param>
        /// <param name="isDispense">flag indicting primeTip or dispense operation.</param>
        /// <returns>The impedance metric response.</returns>
        public async Task<ImpedanceMetricResponse> GetImpedanceDataAsync(
            CancellationToken cancellationToken,
            DateTime startTimeUtc,
            List<DispenseEvent> dispenseEvents = null,
            bool isDispense = true)
        {
            // All parameters are ignored. The response is always built from the template file,
            // with fresh timestamps.
            return await GetImpedanceMetricsAsync();
        }

        /// <summary>
        /// Builds the simulated impedance metric response from the modeled
        /// impedance values of the template file.
        /// </summary>
        /// <returns>The impedance metric response.</returns>
        private async Task<ImpedanceMetricResponse> GetImpedanceMetricsAsync()
        {
            // The leading separator is needed because this name is concatenated to the working
            // directory, not combined with it.
            const string FitFilename = "\\unexported_calibration_file.txt";

            var impendanceMetricResponse = new ImpedanceMetricResponse();

            // gets the modeled impedance values
            string templateFilePath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + FitFilename;
            var playbackValues = GetSimulationValuesFromTemplateFile(templateFilePath);

            // get timestamp with milliseconds for an offset from current time
            // when outputting simulated impedance values
            long unixMillisecondsTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            List<ImpedanceEntry> impedanceEntries = new List<ImpedanceEntry>();
            // Entries are spaced one millisecond apart, starting 1 ms after now. For example, the
            // third value is stamped now plus 3 ms.
            long offsetInMilliseconds = 1;

            // create a list of ImpedanceEntries
            foreach (int element in playbackValues)
            {
                ImpedanceEntry impedanceEntry
                    = new ImpedanceEntry(unixMillisecondsTimestamp + offsetInMilliseconds, element);
                impedanceEntries.Add(impedanceEntry);

                offsetInMilliseconds++;
            }
            impendanceMetricResponse.Entries = impedanceEntries;

            // This is the method's only await.
            await Task.Delay(1);

            return impendanceMetricResponse;
        }

        /// <summary>
        /// Gets the pump pressure asynchronously.
        /// </summary>
        /// <param name="cancellationToken">Token to allow for task cancellation.</param>
        /// <param name="startTimeUtc">Time offset to use to to get the pump pressure associated with a specific dispense operation.</param>
        /// <param name="isDispense">True if the pump pressure is for a dispense operation; otherwise, false if it was for a prime tip operation.</param>
        /// <returns>The pump pressure data.</returns>
        public async Task<PumpPressureMetricResponse> GetPumpPressureDataAsync(
            CancellationToken cancellationToken,
            DateTime startTimeUtc,
            bool isDispense = true)
        {
            // A success breaks out after the first pass, and any exception is rethrown. A second
            // pass therefore only happens if neither of those occurs.
            int noOfRetries = 2;

            History ret = null;

            List<double> values = new List<double>();
            List<Pressure> pressures = new List<Pressure>();

            for (int attempt = 1; attempt <= noOfRetries; attempt++)
            {
                _log.Info($"{nameof(GetPumpPressureDataAsync)} attempt {attempt} out of {noOfRetries}");

                cancellationToken.ThrowIfCancellationRequested();

                // The pressure history is read from the tool again on every attempt, not cached.
                History history = await GetHistoryPressure(cancellationToken);

                // process history ( "timeout", "actual") to get time ordered values
                var jsonKeys = JObject.FromObject(history.samples[0]).Properties().ToList();

                for (int i = 0; i < jsonKeys.Count; i++)
                {
                    JObject pressureEvent = JObject.FromObject(history.samples[0])[jsonKeys[i].Name] as JObject;
                    string eventItem = pressureEvent["event"].ToString();

                    // The time is in Unix milliseconds. For example, 1500 becomes the epoch plus
                    // 1.5 seconds in UTC.
                    var unixTimestamp = Double.Parse(pressureEvent["time"].ToString());

                    var timestamp =
                            new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(unixTimestamp)
                                .ToUniversalTime();

                    // noPressure means a pump pressure was not found (e.g., dispense failure)
                    bool noPressure = false;

                    // if dispense failed, compare after the pressure noticeably changed from 0
                    if (isDispense && startTimeUtc > DateTime.MinValue && eventItem == "actual")
                    {
                        // only search during this time and the next 3 seconds
                        TimeSpan duration = TimeSpan.FromSeconds(3);

                        // For a dispense, the early-exit check only applies to samples more than 3
                        // seconds after the start.
                        DateTime endTimeUtc = startTimeUtc + duration;

                        if (timestamp > endTimeUtc)
                        {
                            // noPressure indicates no material was actually extruded and it only appears to be
                            // by using the pressure metrics.  Therefore use this as a condition to stop searching
                            noPressure = values.Where(p => p.Equals(0.0)).Count() >= values.Count;

                            // bail if we found no pump pressure and the pressure change time has expired
                            if (noPressure)
                            {
                                // This pushes the index past the end, so the for loop stops after
                                // this sample is handled.
                                i += jsonKeys.Count;
                            }
                        }
                    }

                    // cull everything before the pressure noticeably changed from 0
                    if ((startTimeUtc == DateTime.MinValue) || (timestamp >= startTimeUtc))
                    {
                        // Values are rounded to three decimals, for example 1.23456 becomes 1.235.
                        // The later comparison against the socket values is exact.
                        double number = Math.Round(Double.Parse(pressureEvent["value"].ToString()), 3);
                        values.Add(number);
                        var newPressure = new Pressure
                        {
                            Value = number,
                            Timestamp = timestamp,
                        };
                        pressures.Add(newPressure);
                    }
                }

                try
                {
                    using (var request
                        = new System.Net.Http.HttpRequestMessage())
                    {
                        var impedanceResponse
                            = await _httpClient.GetAsync(ApiEndPoints.StreamingMetrics.GetMetrics(), cancellationToken);

                        var pumpPressureMetricResponse
                            = JsonConvert.DeserializeObject<PumpPressureMetricResponse>
                                    (await impedanceResponse.Content.ReadAsStringAsync());

                        // get the socket based metrics timestamps converted to UTC so that they can be compared
                        // to the pressure API metrics
                        var socket_based_pressures = new List<Pressure>();
                        // Both the copy and the original response entries get their timestamps
                        // converted to UTC, so the deserialized response is changed in place.
                        pumpPressureMetricResponse.Entries.ForEach(p =>
                        {
                            socket_based_pressures.Add(
                                new Pressure()
                                {
                                    Timestamp = ConvertEpochToUTC(p.TimeStamp),
                                    Value = Math.Round(p.Pressure, 3)
                                });
                        });

                        // Two samples match only if both value and timestamp are exactly equal, so
                        // any rounding or clock difference makes the sources disagree.
                        var isEqualFromSocketVsRest = IsSame(pressures, socket_based_pressures, (p, s) => ((p.Value == s.Value) && p.Timestamp == s.Timestamp));

                        if (!isEqualFromSocketVsRest)
                        {
                            // something wrong with socket values.  Use third data source to generate metrics.
                            if (isDispense && startTimeUtc > DateTime.MinValue)
                            {
                                // only search during this time and the next 5 seconds
                                TimeSpan duration = TimeSpan.FromSeconds(5);

                                // When the sources disagree, a dispense keeps a 5 second window
                                // after the start. This is wider than the 3 second window used
                                // during the scan.
                                DateTime endTimeUtc = startTimeUtc + duration;

                                // cull everything between now and until complete
                                ret = new History(pressures.Where(w => w.Timestamp >= startTimeUtc && w.Timestamp <= endTimeUtc).ToList());
                            }
                            else if (isDispense == false && startTimeUtc > DateTime.MinValue)
                            {
                                // cull everything between now and until complete
                                ret = new History(pressures.Where(w => w.Timestamp >= startTimeUtc).ToList());
                            }
                            else
                            {
                                ret = new History(pressures);
                            }

                            _log.Info($"{nameof(GetPumpPressureDataAsync)} info from port = {GetCurrentSingleCellApiPort()}");
                        }
                        else
                        {
                            // When both sources agree, the socket-based list is returned.
                            ret = new History(socket_based_pressures);
                        }
                    }

                    _log.Info("END L2C PRESSURE CALL");
                    // Passed here, so the call was successful;
                    break;
                }
                catch (Exception ex)
                {
                    _log.Info($"Exception in {nameof(GetPumpPressureDataAsync)} = {ex.Message}", ex);
                    // The exception is rethrown, so no further attempt runs. The finally block
                    // still performs the queue-depth check for this attempt.
                    throw;
                }
                finally
                {
                    // check the queue depth after retrieving the pressure data
                    await CheckQueueDepthForNextActionAsync(
                        cancellationToken, RequestName.GET_PRESSURE, attempt);
                }
            }

            // Only the actual samples of the built history are returned, and the dispense id is
            // always Guid.Empty.
            _pressureMetricsRecorded = new PumpPressureMetricResponse { Entries = ret.samples[0].actual };
            return _pressureMetricsRecorded;
        }

        /// <summary>
        /// Gets the pump pressure asynchronously without a cancellation token.
        /// </summary>
        /// <returns>The pump pressure data.</returns>
        public async Task<PumpPressureMetricResponse> GetPumpPressureDataAsync()
        {
            PumpPressureMetricResponse pumpPressureMetricResponse
                = new PumpPressureMetricResponse();

            try
            {
                // The empty response created above is replaced by the last pressure metrics recorded.
                // No request is made.
                pumpPressureMetricResponse = _pressureMetricsRecorded;
            }
            catch (Exception ex)
            {
                _log.Warn($"{nameof(GetPumpPressureDataAsync)} issue = {ex.Message}", ex);
                throw;
            }

            return pumpPressureMetricResponse;
        }

        /// <summary>
        /// Gets the protocol log asynchronously.
        /// </summary>
        /// <param name="cancellationToken">Token to allow for task cancellation.</param>
        /// <param name="startTimeUtc">UTC date time representing prime tip operation start.</param>
        /// <param name="dispenseEvents">Dispense events used during the prime tip operation.</param>
        /// <param name="isDispense">
        /// - isDispense indicates whether the log messages are for
        /// a dispense or primeTip operation.
        /// </param>
        /// <returns>The protocol log metric response.</returns>
        public async Task<LogMessageMetricResponse> GetProtocolLogDataAsync(
            CancellationToken cancellationToken,
            DateTime startTimeUtc,
            List<DispenseEvent> dispenseEvents = null,
            bool isDispense = true)
        {
            // All parameters are ignored. The messages always come from the stored log data.
            return await simulatedLogMessageMetricResponseAsync();
        }

        /// <summary>
        /// Uses HttpClient to call the single cell print tool webApi service that
        /// gets the protocol log metric response.
        /// </summary>
        /// <returns>The protocol log metric response.</returns>
        private async Task<LogMessageMetricResponse> simulatedLogMessageMetricResponseAsync()
        {
            HttpResponseMessage simulatedProtocolLogResponse
                 = new HttpResponseMessage(System.Net.HttpStatusCode.NoContent);

            List<LogMessageEntry> logMessages = new List<LogMessageEntry>();
            long offset = 1;
            // Each message is stamped one hour after the previous one, starting one hour after
            // now. For example, the third message is at now plus 3 hours.
            foreach (string item in logData)
            {
                logMessages.Add(new LogMessageEntry()
                {
                    TimeStamp = ConvertUTCToEpoch(DateTime.UtcNow.AddHours(offset)),
                    Message = item
                });
                offset++;
            }
            // The result carries no dispense id. An empty log data source yields an empty array.
            return new LogMessageMetricResponse { Entries = logMessages };
        }

        /// <summary>
        /// Get the current image of the single cell tool.
        /// </summary>
        /// <returns>Task wrapping the value of the image.</returns>
        public async Task<CameraSnapshot> CaptureSingleCellToolSnapshotAsync()
        {
            _log.Info("Capturing single cell image.");
            var lazy = new Lazy<System.Drawing.Image>(() => null);
            Point tl = new Point(0, 0);
            Point br = new Point(0, 0);

            // gets the simulated image
            CameraSnapshot cameraSnapshot = new CameraSnapshot(lazy, true, tl, br, true);

            return cameraSnapshot;
        }

        /// <summary>
        /// Resets the controller.
        /// </summary>
        private void ResetController()
        {
            // This delegates fully to ResetControllerState.
            ResetControllerState();
        }
    }
}
