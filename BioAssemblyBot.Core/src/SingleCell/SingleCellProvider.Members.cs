using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Provider;
using BioAssemblyBot.Core.SingleCell.Mock;
using BioAssemblyBot.Core.SingleCellStageProvider;
using CALBETOR.Core.Geometry;
using CALBETOR.SingleCellDispense.Core;
using CALBETOR.SingleCellDispense.Core.Models;
using CALBETOR.SingleCellDispense.Core.Models.Metrics;
using CALBETOR.SingleCellDispense.Core.Models.Requests;
using CALBETOR.SingleCellDispense.Core.Models.Responses;
using Calbetor.Data.SingleCell.ToolPath;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BioAssemblyBot.Core.SingleCell
{
    /// <summary>
    /// The provider's state (one field per role: logger, HTTP client of the tool's service, stage
    /// provider, robot, GPIO, simulated device) and the members its other pieces and its interface
    /// call.
    /// </summary>
    public sealed partial class SingleCellProvider : ISingleCellProvider
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(SingleCellProvider));

        private readonly HttpClient _httpClient;
        private readonly ISingleCellStageProvider _singleCellStageProvider;
        private readonly IRobotProvider _robotProvider;
        private readonly IGpioManager _gpio;
        private SingleCellProviderMock _simulatedDevice;
        private bool _IsSimulated;

        private bool _IsPoweredOn;
        private readonly object _Mutex = new object();
        private CancellationTokenSource _aspirateCancellationTokenSource = new CancellationTokenSource();
        private CancellationToken _aspirateCancellationToken;
        private readonly object _singleCellToolLoggingLock = new object();
        private bool _singleCellToolLogsReady;
        private bool softHomeInProgress;
        private SingleCellToolSpeed? _robotSpeed;
        private PumpPressureMetricResponse _pressureMetricsRecorded = new PumpPressureMetricResponse();
        private readonly List<string> logData = new List<string>();

        /// <summary>No S3 service is configured in this tree, so logs stay in the diagnostic folders.</summary>
        private readonly ISingleCellS3Services awsS3Services = null;

        /// <summary>Largest tip offset in pixels, in X and Z, that counts as aligned.</summary>
        private const int XMAXPIXELERROR = 5;
        private const int _autofocusMaxAttempts = 3;
        /// <summary>Number of focus samples averaged for each focus reading.</summary>
        private const int focusScoreFilter = 3;
        private readonly TimeSpan scopeImageInterval = TimeSpan.FromSeconds(1);
        /// <summary>How long the links to a job's logs stay valid.</summary>
        private readonly TimeSpan _delayUntilExpiration = TimeSpan.FromDays(7);

        /// <param name="robotProvider">The robot that carries the tool.</param>
        /// <param name="gpio">Switches the tool's power signal.</param>
        /// <param name="singleCellStageProvider">The stage camera used for autofocus.</param>
        public SingleCellProvider(IRobotProvider robotProvider, IGpioManager gpio, ISingleCellStageProvider singleCellStageProvider)
        {
            _robotProvider = robotProvider;
            _gpio = gpio;
            _singleCellStageProvider = singleCellStageProvider;
            _aspirateCancellationToken = _aspirateCancellationTokenSource.Token;

            var calibration = CalibrationValues.GetReadOnly().SingleCell;
            TimeoutMs = calibration.Timeout;
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(CalibrationValues.IPv6Prefix + calibration.ServiceAddress),
                Timeout = TimeSpan.FromMilliseconds(calibration.Timeout)
            };
        }

        /// <summary>The simulated tool, made on first use.</summary>
        private SingleCellProviderMock _mock => _simulatedDevice ?? (_simulatedDevice = new SingleCellProviderMock());

        public int TimeoutMs { get; set; }
        public int? NumberOfEvents { get; set; }
        public int? LowerEventThreshold { get; set; }
        public int? UpperEventThreshold { get; set; }
        public bool HasTipExtension { get; set; }
        public IPhysicalProvider PhysicalProvider { get; set; }

        /// <summary>The experiment the uploaded logs are filed under.</summary>
        public Guid ExperimentId { get; set; }

        /// <summary>When set, the logs of a failed upload are read back by date folder.</summary>
        public bool DropMaterialExtrusionOnBadMetricData { get; set; }

        public event EventHandler<bool> PowerOnComplete;
        public event EventHandler<bool> PowerOffComplete;

        public SingleCellToolSpeed? GetRobotSpeed => _robotSpeed;

        public void SetRobotSpeed(SingleCellToolSpeed speed)
        {
            _robotSpeed = speed;
        }

        public bool PowerState()
        {
            lock (_Mutex)
            {
                return _IsPoweredOn;
            }
        }

        /// <summary>
        /// Keeps the physical model, powers the tool on if it is off and waits until it is idle.
        /// </summary>
        public async Task InitializeAsync(IPhysicalProvider physical, CancellationToken cancellationToken)
        {
            PhysicalProvider = physical;
            await OverrideTool(physical, cancellationToken);
            if (!await EnsurePoweredOnAsync(cancellationToken))
            {
                throw new Exception("The single cell tool did not power on.");
            }
            if (!await TryWaitForIdleAsync(cancellationToken))
            {
                throw new Exception("The single cell tool did not become idle.");
            }
        }

        public SixAxisPoint GetSingleCellDetectionCameraSamplingPoint()
        {
            return CalibrationValues.GetReadOnly().SingleCellStageProvider.SamplingPoint;
        }

        public void SetSingleCellDetectionCameraSamplingPoint(IEventSender eventSender, SixAxisPoint samplingPoint)
        {
            try
            {
                var calibration = CalibrationValues.GetWritableLock();
                calibration.SingleCellStageProvider.SamplingPoint = samplingPoint;
                CalibrationValues.CommitWritableLock(calibration);
            }
            finally
            {
                CalibrationValues.ReleaseWritableLock();
            }
            _log.Info($"Single cell detection camera sampling point set to {samplingPoint} by {eventSender}");
        }

        public string GetSingleCellStageCameraImagePath()
        {
            return _IsSimulated
                ? _mock.GetMockedSingleCellDetectionCameraImagePath()
                : Path.Combine(Paths.SingleCellDiagnosticData, "SingleCellStageCamera.png");
        }

        /// <summary>Milliseconds since the Unix epoch.</summary>
        public static long ConvertUTCToEpoch(DateTime utc)
        {
            return new DateTimeOffset(utc.ToUniversalTime()).ToUnixTimeMilliseconds();
        }

        public static DateTime ConvertEpochToUTC(long epochMilliseconds)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(epochMilliseconds).UtcDateTime;
        }

        /// <summary>
        /// True when the tool can take a request: always when simulated, otherwise when it answers
        /// a ping.
        /// </summary>
        private async Task<bool> WaitForServerReady(CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return false;
            return _IsSimulated || await TryPingAsync(cancellationToken);
        }

        /// <summary>The tool's HTTP service is used (not the simulated tool).</summary>
        private bool IsCommLinkReady => !_IsSimulated;

        /// <summary>The tool's service port, for the log.</summary>
        private int GetCurrentSingleCellApiPort() => _httpClient.BaseAddress.Port;

        /// <summary>
        /// Dispenses with events on the tool: the request names the dispense, its place and the
        /// pressure, and the reply holds the impedance events of the cells dispensed.
        /// </summary>
        public async Task<(bool, DispenseEventResponse)> TryDispenseWithEventsAsync(
            CancellationToken cancellationToken,
            Guid guid,
            float pressureMbar,
            bool hasTipExtension,
            AspirateOrDispenseLocation dispenseLocation,
            int wellColumn = -1,
            int wellRow = -1,
            string wellName = "",
            bool? dispenseSuccessOverridenToFailure = false)
        {
            if (_IsSimulated)
            {
                var simulated = await _mock.TryDispenseWithEventsAsync(cancellationToken, guid, hasTipExtension, dispenseLocation, wellColumn, wellRow, wellName);
                return (simulated.DispenseIsGood, simulated);
            }
            try
            {
                var request = new DispenseEventRequest
                {
                    Timeout = TimeoutMs / 1000.0,
                    PressureOverride = pressureMbar,
                    DispenseGuid = guid,
                    DispenseLocation = dispenseLocation.ToString(),
                    DispenseLocationWellColumn = wellColumn,
                    DispenseLocationWellRow = wellRow,
                    DispenseLocationWellName = wellName,
                    DispenseSuccessOverriddenToFailure = dispenseSuccessOverridenToFailure,
                };
                var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                HttpResponseMessage response = await _httpClient.PostAsync(ServiceEndpointReferences.DispenseEvent, content, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    _log.Error($"Dispense {guid} failed with {response.StatusCode}");
                    return (false, new DispenseEventResponse());
                }
                var dispense = JsonConvert.DeserializeObject<DispenseEventResponse>(await response.Content.ReadAsStringAsync());
                return (dispense.DispenseIsGood, dispense);
            }
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                _log.Error($"Dispense {guid} timed out: {ex.Message}");
                return (false, new DispenseEventResponse { DispenseFailureIsTimeout = true });
            }
            catch (Exception ex)
            {
                _log.Error($"Dispense {guid} failed: {ex.Message}");
                return (false, new DispenseEventResponse());
            }
        }

        /// <summary>
        /// Dispenses the material at a place; the dispense with events does the work and its logs
        /// are committed with it.
        /// </summary>
        public Task<WrappedDispenseEventResponse> TryDispenseMaterialAsync(
            CancellationToken cancellationToken,
            Guid guid,
            float pressureMbar,
            DateTime topLevelPathStartTimeUtc,
            bool hasTipExtension,
            AspirateOrDispenseLocation dispenseLocation,
            int wellColumn = -1,
            int wellRow = -1,
            string wellName = "",
            bool overrideSuccess = false)
        {
            return TryDispenseAsync(guid, cancellationToken, hasTipExtension, dispenseLocation, wellColumn, wellRow, wellName,
                topLevelPathStartTimeUtc, pressureMbar, overrideSuccess);
        }

        /// <summary>Records the logs and metrics of a dispense.</summary>
        private Task<SingleCellToolLogs> CommitTasks(
            CancellationToken cancellationToken,
            Guid dispenseEventId,
            bool shouldAspirate,
            AspirateOrDispenseLocation aspirateOrDispenseLocation,
            int volume,
            int userPlannedVolumeInMicroliters,
            DateTime dispenseProcedureStartDateTimeUtc,
            DateTime singleCellToolStartDatetimeUTC,
            List<DispenseEvent> latestSingleCellToolResponse)
        {
            return RecordLogsAndMetrics(cancellationToken, dispenseEventId, aspirateOrDispenseLocation, volume, userPlannedVolumeInMicroliters,
                dispenseProcedureStartDateTimeUtc, singleCellToolStartDatetimeUTC, latestSingleCellToolResponse, !shouldAspirate);
        }

        /// <summary>Where the local copies of the tool's logs are kept.</summary>
        private static string SingleCellSourceData => Path.Combine(Paths.SingleCellDiagnosticData, "Source");

        /// <summary>
        /// Reads the tool's metrics again and stores them in today's folder.
        /// </summary>
        private async Task GetMaterialExtrusionDiagnosticsByDateFolder()
        {
            string folderDate = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            Directory.CreateDirectory(GetLogPath(folderDate));
            var impedance = await GetImpedanceDataAsync(CancellationToken.None, DateTime.MinValue);
            File.WriteAllText(GetImpedancePath(folderDate), JsonConvert.SerializeObject(impedance));
            var pressure = await GetPumpPressureDataAsync(CancellationToken.None, DateTime.MinValue, false);
            File.WriteAllText(GetPumpPressurePath(folderDate), JsonConvert.SerializeObject(pressure));
        }

        /// <summary>
        /// The impedance values of the simulation template, one whole number per line; other
        /// lines are skipped, and a missing file gives none.
        /// </summary>
        private static List<int> GetSimulationValuesFromTemplateFile(string templateFilePath)
        {
            if (!File.Exists(templateFilePath)) return new List<int>();
            return File.ReadAllLines(templateFilePath)
                .Select(line => int.TryParse(line.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? (int?)value : null)
                .Where(value => value.HasValue)
                .Select(value => value.Value)
                .ToList();
        }

        /// <summary>
        /// The tool's pressure history: one sample whose members are the pump events, each with its
        /// event name ("actual" for a measured pressure), time in Unix milliseconds and value.
        /// </summary>
        private async Task<History> GetHistoryPressure(CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await _httpClient.GetAsync(ServiceEndpointReferences.GetPumpData, cancellationToken);
            response.EnsureSuccessStatusCode();
            var data = JsonConvert.DeserializeObject<PumpPressureMetricResponse>(await response.Content.ReadAsStringAsync());
            var sample = new PressureSample();
            int index = 0;
            foreach (var entry in data.Entries)
            {
                sample[(index++).ToString(CultureInfo.InvariantCulture)] = new JObject
                {
                    ["event"] = "actual",
                    ["time"] = entry.TimeStamp,
                    ["value"] = entry.Pressure,
                };
            }
            return new History(sample);
        }

        /// <summary>True when both lists hold the same number of items and each pair matches.</summary>
        private static bool IsSame<T>(List<T> first, List<T> second, Func<T, T, bool> match)
        {
            return first.Count == second.Count && first.Zip(second, match).All(equal => equal);
        }

        private enum RequestName
        {
            GET_PRESSURE,
        }

        /// <summary>
        /// Waits until the tool has worked through its queued requests before the next action.
        /// </summary>
        private async Task CheckQueueDepthForNextActionAsync(CancellationToken cancellationToken, RequestName requestName, int attempt)
        {
            if (!await TryWaitForIdleAsync(cancellationToken))
            {
                _log.Warn($"The single cell tool is still busy after {requestName} (attempt {attempt}).");
            }
        }

        /// <summary>A measured pressure.</summary>
        private sealed class Pressure
        {
            public double Value { get; set; }
            public DateTime Timestamp { get; set; }
        }

        /// <summary>
        /// Pressure samples: read from the tool as one object of events, or built from measured
        /// pressures, whose <c>actual</c> list the metrics return.
        /// </summary>
        private sealed class History
        {
            public History(PressureSample sample)
            {
                samples = new List<PressureSample> { sample };
            }

            public History(List<Pressure> pressures)
            {
                var actual = pressures.Select(p => new PumpPressureEntry(ConvertUTCToEpoch(p.Timestamp), (float)p.Value)).ToList();
                samples = new List<PressureSample> { new PressureSample { actual = actual } };
            }

            public List<PressureSample> samples { get; }
        }

        /// <summary>
        /// One pressure sample: the pump events by key (each with event, time and value), and the
        /// measured pressures once culled.
        /// </summary>
        private sealed class PressureSample : Dictionary<string, JObject>
        {
            public List<PumpPressureEntry> actual { get; set; }
        }

        /// <summary>The tool's HTTP routes (part 010's references).</summary>
        private static class ApiEndPoints
        {
            public static string LogMessageMetric => ServiceEndpointReferences.GetProtocolLogData;

            public static string GetToolStatus() => ServiceEndpointReferences.GetToolStatus;

            public static class StreamingMetrics
            {
                public static string GetMetrics() => ServiceEndpointReferences.GetPumpData;
            }
        }

        /// <summary>Members of the tool's status reply.</summary>
        private static class StatusKeys
        {
            public const string ToolStatus = "toolStatus";
            public const string ToolError = "toolError";
        }

        private static class SingleCellToolStatus
        {
            public const string Ready = "ready";
        }

        /// <summary>
        /// Sets the tool camera's detection region (top, bottom, left, right in pixels) at the
        /// given position.
        /// </summary>
        private async Task<HttpResponseMessage> MoveAsync(int x, int y, int top, int bottom, int left, int right, bool waitForIdle)
        {
            var roi = new ROI(x + left, y + top, right - left, bottom - top);
            var content = new StringContent(JsonConvert.SerializeObject(roi), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await _httpClient.PostAsync(ServiceEndpointReferences.CellDetectionROI, content);
            if (waitForIdle)
            {
                await TryWaitForIdleAsync(CancellationToken.None);
            }
            return response;
        }

        /// <summary>Saves the stage camera's current image where the stage image path points.</summary>
        private void SendScopeImage()
        {
            var snapshot = _singleCellStageProvider.CaptureSnapshotAsync(CancellationToken.None).Result;
            if (snapshot?.MemoryStream == null) return;
            string path = GetSingleCellStageCameraImagePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, snapshot.MemoryStream.ToArray());
        }

        /// <summary>Forgets the thresholds and the power state of the tool.</summary>
        private void ResetControllerState()
        {
            lock (_Mutex)
            {
                _IsPoweredOn = false;
            }
            NumberOfEvents = null;
            LowerEventThreshold = null;
            UpperEventThreshold = null;
            HasTipExtension = false;
        }

        /// <summary>
        /// Measures the tip against the stage camera in X and Z and moves to the centre found.
        /// </summary>
        private async Task<MeasurementResult3d> XZMeasurementAndMovement(CancellationToken cancellationToken, SixAxisPoint start)
        {
            var (endPoint, xFound, zFound) = await FindFluidBoxWall(start, cancellationToken);
            return new MeasurementResult3d(endPoint, xFound, zFound);
        }

        /// <summary>Focuses the tip against the stage camera in Y.</summary>
        private Task<AutoFocusResult> YMeasurementAndMovement(CancellationToken cancellationToken, SixAxisPoint start)
        {
            return AutoFocusYAsync(cancellationToken, start);
        }

        /// <summary>The point an XZ measurement ended at and whether each axis was found.</summary>
        private sealed class MeasurementResult3d
        {
            private readonly SixAxisPoint _point;
            private readonly bool _xFound;
            private readonly bool _zFound;

            public MeasurementResult3d(SixAxisPoint point, bool xFound, bool zFound)
            {
                _point = point;
                _xFound = xFound;
                _zFound = zFound;
            }

            public bool xValuesIdentical() => _xFound;
            public bool zValuesIdentical() => _zFound;
            public SixAxisPoint GetMeasurementPoint() => new SixAxisPoint(_point);
        }

        /// <summary>Well depth index of a well: rows are numbered after the columns of a row.</summary>
        private static class CartographyTools
        {
            public static int PlateDepthsAddressing(int wellColumn, int wellRow) => wellRow * 1000 + wellColumn;
        }

        private (bool, string, DateTime) WriteMetricFile(object data, string path, string what)
        {
            if (data == null)
            {
                return (false, $"No {what} data", DateTime.MinValue);
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllText(path, JsonConvert.SerializeObject(data, Formatting.Indented));
                return (true, path, DateTime.Now);
            }
            catch (Exception ex)
            {
                _log.Error($"Writing {what} data to {path} failed: {ex.Message}");
                return (false, ex.Message, DateTime.MinValue);
            }
        }

        private Task<(bool, string, DateTime)> LogEiSingleCellTool(ImpedanceMetricResponse data, Guid materialExtrusionId, int wellDepth,
            AspirateOrDispenseLocation addressOnPlate, int wellColumn, int wellRow, DateTime wellPlateStartTime)
        {
            return Task.FromResult(WriteMetricFile(data, GetEiFileForMaterialExtrusion(wellDepth, 0, (int)addressOnPlate, wellColumn, wellRow, 0), "impedance"));
        }

        private Task<(bool, string, DateTime)> LogPressureSingleCellTool(PumpPressureMetricResponse data, Guid materialExtrusionId, int wellDepth,
            AspirateOrDispenseLocation addressOnPlate, int wellColumn, int wellRow, DateTime wellPlateStartTime)
        {
            return Task.FromResult(WriteMetricFile(data, GetPtFileForMaterialExtrusion(wellDepth, 0, (int)addressOnPlate, wellColumn, wellRow, 0), "pump pressure"));
        }

        private (bool, string, DateTime) LogLogFile(LogMessageMetricResponse data, Guid materialExtrusionId, int wellDepth,
            AspirateOrDispenseLocation addressOnPlate, int wellColumn, int wellRow, DateTime wellPlateStartTime)
        {
            return WriteMetricFile(data, GetLogFileForMaterialExtrusion(wellDepth, 0, (int)addressOnPlate, wellColumn, wellRow, 0) + materialExtrusionId + ".json", "log message");
        }

        private static string GetFileId(int year, int month, int day, int hour, int minute, int second)
        {
            return $"{year:D4}{month:D2}{day:D2}-{hour:D2}{minute:D2}{second:D2}";
        }

        private static string GetDatePath(int year, int month, int day, int hour, int minute, int second)
        {
            return Path.Combine(Paths.SingleCellDiagnosticData, GetFileId(year, month, day, hour, minute, second)) + Path.DirectorySeparatorChar;
        }

        private static string GetImpedanceAbsolutePath(int year, int month, int day, int hour, int minute, int second)
        {
            return Path.Combine(GetDatePath(year, month, day, hour, minute, second), "Impedance") + Path.DirectorySeparatorChar;
        }

        private static string GetPumpPressureAbsolutePath(int year, int month, int day, int hour, int minute, int second)
        {
            return Path.Combine(GetDatePath(year, month, day, hour, minute, second), "PumpPressure") + Path.DirectorySeparatorChar;
        }

        private static string GetLogMessageAbsolutePath(int year, int month, int day, int hour, int minute, int second)
        {
            return Path.Combine(GetDatePath(year, month, day, hour, minute, second), "LogMessages") + Path.DirectorySeparatorChar;
        }

        private static void WriteCsv(string filePath, string header, IEnumerable<string> rows)
        {
            File.WriteAllLines(filePath, new[] { header }.Concat(rows));
        }

        private static void ExportImpedanceCsv(string filePath, string fileName, ImpedanceCompressed data, Guid jobGuid,
            AspirateOrDispenseLocation location, int wellColumn, int wellRow)
        {
            WriteCsv(filePath, "job,location,column,row,startTime,endTime,hz,impedance",
                (data?.ImpedanceEvents ?? new List<int>()).Select(v => string.Join(",", jobGuid, location, wellColumn, wellRow, data.TimeStampStart, data.TimeStampEnd, data.TimeStampHz, v)));
        }

        private static void ExportPumpPressureCsv(string filePath, string fileName, PumpPressureMetricResponse data, Guid jobGuid,
            AspirateOrDispenseLocation location, int wellColumn, int wellRow)
        {
            WriteCsv(filePath, "job,location,column,row,timeStamp,pressure",
                (data?.Entries ?? new List<PumpPressureEntry>()).Select(e => string.Join(",", jobGuid, location, wellColumn, wellRow, e.TimeStamp, e.Pressure.ToString(CultureInfo.InvariantCulture))));
        }

        private static void ExportLogMessagesCsv(string filePath, string fileName, LogMessageMetricResponse data, Guid jobGuid,
            AspirateOrDispenseLocation location, int wellColumn, int wellRow)
        {
            WriteCsv(filePath, "job,location,column,row,timeStamp,message",
                (data?.Entries ?? new List<LogMessageEntry>()).Select(e => string.Join(",", jobGuid, location, wellColumn, wellRow, e.TimeStamp, "\"" + (e.Message ?? "").Replace("\"", "\"\"") + "\"")));
        }
    }

    /// <summary>Whether an autofocus run found focus.</summary>
    public sealed class AutoFocusResult
    {
        public readonly bool found;

        public AutoFocusResult(bool found)
        {
            this.found = found;
        }
    }

    /// <summary>Uploads a job's single-cell logs to S3.</summary>
    public interface ISingleCellS3Services
    {
        Task<(bool, DateTime)> UploadSingleCellExperimentDetailsFolder(string folder, string experimentId, string zipName, Guid materialExtrusionId,
            DateTime impedanceStart, DateTime impedanceEnd, DateTime pressureStart, DateTime pressureEnd);
    }

    /// <summary>The colour of the tool's light.</summary>
    public sealed class SetColorRequest
    {
        [JsonProperty("red")]
        public float? Red { get; set; }

        [JsonProperty("green")]
        public float? Green { get; set; }

        [JsonProperty("blue")]
        public float? Blue { get; set; }
    }

    /// <summary>The stage transform handed to the tool.</summary>
    public sealed class SetTransformRequest
    {
        [JsonProperty("transform")]
        public double[] Transform { get; set; }
    }
}
