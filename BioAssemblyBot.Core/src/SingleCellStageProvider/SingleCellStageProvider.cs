using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CALBETOR.SingleCellDispense.Core.Models.Requests.Color;
using CALBETOR.SingleCellDispense.Core.Models.Responses;
using CALBETOR.SingleCellDispense.Core.Models.Responses.Color;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.SingleCell;
using CALBETOR.SingleCellDispense.Core.Models;
using BioAssemblyBot.Core.SingleCellStageProvider.Mock;
using log4net;
using Newtonsoft.Json;

namespace BioAssemblyBot.Core.SingleCellStageProvider
{
    /// <summary>
    /// Fronts the camera service (snapshots and light tower) and the detection service (focus
    /// scores) over two separate HttpClients. When the simulated flag is set, every hardware call
    /// goes to the mock instead, but the constructor still validates calibration and builds both
    /// clients. So a simulated run still needs calibration data that passes the sanity check.
    /// </summary>
    public sealed class SingleCellStageProvider : ISingleCellStageProvider
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(SingleCellStageProvider));

        private readonly HttpClient _cameraHttpClient;
        private readonly HttpClient _detectionHttpClient;
        private bool _hardwareIsSimulated = false;

        private readonly int _defaultColorRed;
        private readonly int _defaultColorGreen;
        private readonly int _defaultColorBlue;

        private readonly SingleCellStageProviderMock _mock = new SingleCellStageProviderMock();

        public SingleCellStageProvider()
        {
            CalibrationValues values = CalibrationValues.GetReadOnly();
            // Runs before anything reads the calibration. The lines below dereference Camera,
            // Detection and LightColor without null checks, and this check throws first with a
            // list of every problem found.
            SanityCheckSingleCellStageProviderCalibrationData(values);
            _cameraHttpClient = new HttpClient
            {
                BaseAddress = new Uri(CalibrationValues.IPv6Prefix + values.SingleCellStageProvider.Camera.ServiceAddress),
                Timeout = TimeSpan.FromMilliseconds(values.SingleCellStageProvider.Camera.SendTimeout)
            };
            // The detection client's timeout comes from Detection.CaptureSnapshotTimeout, not from
            // a send timeout. It applies to both focus-score endpoints.
            _detectionHttpClient = new HttpClient
            {
                BaseAddress = new Uri(CalibrationValues.IPv6Prefix + values.SingleCellStageProvider.Detection.ServiceAddress),
                Timeout = TimeSpan.FromMilliseconds(values.SingleCellStageProvider.Detection.CaptureSnapshotTimeout)
            };
            // The default colour is read once here. Calibration changes made after construction do
            // not reach SetDefaultLightTowerColorAndIntensityAsync.
            _defaultColorRed = values.SingleCellStageProvider.LightColor.R;
            _defaultColorGreen = values.SingleCellStageProvider.LightColor.G;
            _defaultColorBlue = values.SingleCellStageProvider.LightColor.B;
        }

        /// <summary>
        /// Takes full sized image of current tip location to be displayed on page
        /// </summary>
        /// <returns>CameraSnapshot object containing image memory stream, height, and width</returns>
        public async Task<CameraSnapshot> CaptureSnapshotAsync(CancellationToken cancellationToken)
        {
            // The retry limit is read from calibration on each call, so a changed
            // CameraNumberRetries takes effect without rebuilding the provider.
            if (_hardwareIsSimulated)
            {
                return await _mock.CaptureSnapshotAsync(cancellationToken);
            }

            int numRetries = 0;
            CalibrationValues values = CalibrationValues.GetReadOnly();
            int maxRetries = values.SingleCellStageProvider.Camera.CameraNumberRetries;
            // This empty stream is replaced only when a response succeeds.
            MemoryStream ms = new MemoryStream();

            while (numRetries < maxRetries)
            {
                try
                {
                    string endpoint = nameof(ISingleCellStageProvider.CaptureSnapshotAsync);

                    UriBuilder uri = new UriBuilder(_cameraHttpClient.BaseAddress + endpoint);

                    System.Collections.Specialized.NameValueCollection query = System.Web.HttpUtility.ParseQueryString(uri.Query);
                    query.Add("type", "Color");
                    uri.Query = query.ToString();

                    Task<HttpResponseMessage> getTask = _cameraHttpClient.GetAsync(uri.Uri);

                    // Only a success status ends the loop. Any other status is logged and counts
                    // as one attempt, with no delay before the next try.
                    if (getTask.Result.IsSuccessStatusCode)
                    {
                        var data = await getTask.Result.Content.ReadAsByteArrayAsync();
                        ms = new MemoryStream(data);
                        break;
                    }
                    else
                    {
                        _log.Warn
                        (
                            string.Format
                            (
                                CalibrationValues.ReachableServiceWarning,
                                nameof(CalibrationValues.SingleCellStageProvider) + nameof(CalibrationValues.Camera.SendTimeout),
                                numRetries + 1,
                                maxRetries
                            )
                        );
                        numRetries++;
                    }
                }
                catch (TaskCanceledException e) when (!(e.InnerException is TimeoutException))
                {
                    var message = CalibrationValues.CaputreSnapshotTimeoutError;
                    _log.Error(message);
                    throw new Exception(message);
                }
                catch (Exception e)
                {
                    _log.Warn(string.Format(CalibrationValues.SnapshotTimeoutError, nameof(CalibrationValues.SingleCellStageProvider) + nameof(CalibrationValues.Camera.SendTimeout), numRetries + 1, maxRetries, e));
                    numRetries++;
                }
            }
            // This is reached only when every attempt was used without a success break.
            if (numRetries == maxRetries)
            {
                string message = $"{string.Format(CalibrationValues.CaptureSnapshotFailed, maxRetries)}" + CalibrationValues.HardwareFailAdvice;
                _log.Error(message);
                throw new Exception(message);
            }
            // Width and height come from calibration, not from the returned image. They describe
            // the image only if the camera is configured to match.
            return new CameraSnapshot()
            {
                Width = values.SingleCellStageProvider.Camera.CameraImageWidth,
                Height = values.SingleCellStageProvider.Camera.CameraImageHeight,
                MemoryStream = ms
            };
        }

        /// <summary>
        /// Return the focus Y score. The focus Y score is a standard deviation based on the blue to red channel ratio.
        /// A higher focus Y score means to camera is more in focus, a lower focus Y score means the camera is less in focus
        /// </summary>
        /// <param name="cancellationToken">The cancellation token is used to signal a request to stop operation.</param>
        /// <param name="numSamples">The number of samples</param>
        /// <returns>The Y focus score. The default value is -1 meaning invalid</returns>
        public async Task<FocusYScore> CaptureFocusYScoreFilteredAsync(CancellationToken cancellationToken, int numSamples)
        {
            // Each sample is a full CaptureFocusYScoreAsync call with its own retries, so the
            // samples run one after another. The worst case is numSamples times
            // CameraNumberRetries requests.
            var focus = new List<FocusYScore>(numSamples);
            for (int i = 0; i < numSamples; i++)
            {
                var yScore = await CaptureFocusYScoreAsync(cancellationToken);
                focus.Add(yScore);
            }

            // The result is the plain mean of the samples. For example, scores 10.0, 12.0 and 14.0
            // give 12.0.
            return new FocusYScore(focus.Select(f => f.YFocus).Average());
        }

        /// <summary>
        /// Returns the focus XZ score. This is the focus measurement provided by the Focus API. The focus score is calculated using Laplacian method.
        ///  Confidence - Low = 0, Medium = 1, High = 2 based on the axis that measured with higher XZ value
        ///  XZ value - When Confidence is low represents the Z value. If Confidence is medium represents the X value.
        ///  Else (Confidence is high) represents an average of the X and Z values.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token is used to signal a request to stop operation.</param>
        /// <param name="numSamples">The number of samples</param>
        /// <returns>The XZ Pixel Offset and Confidence. The default value is -1 meaning invalid</returns>
        public async Task<FocusXZScore> CaptureFocusXZScoreFilteredAsync(CancellationToken cancellationToken, int numSamples)
        {
            // With a single sample, the raw result is returned as is, including its pixel values
            // when confidence is Low. The multi-sample path below discards the pixels for a Low
            // majority.
            if (numSamples == 1)
            {
                return await CaptureFocusXZScoreAsync(cancellationToken);
            }

            var focus = new List<FocusXZScore>(numSamples);
            for (int i = 0; i < numSamples; i++)
            {
                var xzScore = await CaptureFocusXZScoreAsync(cancellationToken);
                focus.Add(xzScore);
            }

            // The samples are split by confidence level. The level with the most samples wins, and
            // only that level's samples are averaged.
            List<FocusXZScore> highConfidence = focus.Where(f => f.Confidence == TipAlignmentConfidence.HIGH).ToList();
            List<FocusXZScore> mediumConfidence = focus.Where(f => f.Confidence == TipAlignmentConfidence.LOW).ToList();
            List<FocusXZScore> lowConfidence = focus.Where(f => f.Confidence == TipAlignmentConfidence.NONE).ToList();


            int highCount = highConfidence.Count();
            int mediumCount = mediumConfidence.Count();
            int lowCount = lowConfidence.Count();

            //More high confidences than anything else
            if (highCount >= mediumCount && highCount >= lowCount)
            {
                focus = highConfidence;
                // The cast truncates the mean toward zero. For example, pixels 3 and 4 average to
                // 3.5 and give 3, while -3 and -4 give -3.
                var filteredHighX = (int)focus.Where(f => f.Confidence == TipAlignmentConfidence.HIGH).Select(h => h.XPixel).Average();
                var filteredHighZ = (int)focus.Where(f => f.Confidence == TipAlignmentConfidence.HIGH).Select(h => h.ZPixel).Average();

                //filtered results
                return new FocusXZScore(filteredHighX, filteredHighZ, TipAlignmentConfidence.HIGH);
            }
            //Medium has the next highest
            else if (mediumCount >= lowCount)
            {
                focus = mediumConfidence;
                var filteredMediumX = (int)focus.Where(f => f.Confidence == TipAlignmentConfidence.LOW).Select(h => h.XPixel).Average();
                var filteredMediumZ = (int)focus.Where(f => f.Confidence == TipAlignmentConfidence.LOW).Select(h => h.ZPixel).Average();

                //filtered results
                return new FocusXZScore(filteredMediumX, filteredMediumZ, TipAlignmentConfidence.LOW);
            }
            //Low must have the highest
            else
            {
                // A Low majority returns no pixel offsets at all. Callers must handle null X and
                // Z.
                return new FocusXZScore(null, null, TipAlignmentConfidence.NONE);
            }
        }

        /// <summary>
        /// Return the focus Y score. The focus Y score is a standard deviation based on the blue to red channel ratio.
        /// A higher focus Y score means the camera is more in focus, a lower focus Y score means the camera is less in focus
        /// </summary>
        /// <param name="cancellationToken">The cancellation token is used to signal a request to stop operation.</param>
        /// <returns>The Y focus score. The default value is -1 meaning invalid</returns>
        public async Task<FocusYScore> CaptureFocusYScoreAsync(CancellationToken cancellationToken)
        {
            if (_hardwareIsSimulated)
            {
                var focus = await _mock.CaptureFocusYScoreAsync(cancellationToken);
                _log.Info($"Mock Focus Y Score is {focus.YFocus}.");
                return focus;
            }

            int numRetries = 0;
            CalibrationValues values = CalibrationValues.GetReadOnly();
            int maxRetries = values.SingleCellStageProvider.Camera.CameraNumberRetries;
            // This value is only assigned on success, so it is never returned as 0.0.
            double focusNum = 0.0;
            while (numRetries < maxRetries)
            {
                try
                {
                    HttpResponseMessage getResponse = await _detectionHttpClient.GetAsync(nameof(ISingleCellStageProvider.CaptureFocusYScoreAsync));

                    // An empty body, a body that deserializes to null, or a failure status all
                    // fall through to the warning below. Each counts as one attempt.
                    if (getResponse.IsSuccessStatusCode && getResponse.Content != null)
                    {
                        var result = await getResponse.Content.ReadAsStringAsync();

                        if (!string.IsNullOrEmpty(result))
                        {
                            var response = JsonConvert.DeserializeObject<GetCurrentFrameFocusResponse>(result);

                            if (response != null)
                            {
                                // A score of -1.0 marks an invalid measurement. The throw is
                                // caught by the general handler below, so it uses up one attempt
                                // and is retried rather than failing the call at once.
                                if (response.Score == -1.0)
                                {
                                    throw new Exception(CalibrationValues.FocusCheckFailed + string.Format(CalibrationValues.ReachableServiceAdvice, response.Score));
                                }

                                focusNum = response.Score;
                                _log.Info(string.Format(CalibrationValues.FocusCheckSuccess, focusNum));
                                return new FocusYScore(focusNum);
                            }
                        }
                    }
                    // Unlike the XZ path, the Y path has no delay between attempts.
                    _log.Warn(string.Format(CalibrationValues.ReachableServiceWarning, nameof(CalibrationValues.Detection) + nameof(CalibrationValues.Detection.CaptureSnapshotTimeout), numRetries + 1, maxRetries));
                    numRetries++;
                }
                catch (TaskCanceledException e) when (!(e.InnerException is TimeoutException))
                {
                    var message = CalibrationValues.CaputreFocusScoreTimeoutError;
                    _log.Error(message);
                    throw new Exception(message);
                }
                catch (Exception e)
                {
                    _log.Warn(string.Format(CalibrationValues.TipFocusCheckWarning, nameof(CalibrationValues.Detection) + nameof(CalibrationValues.Detection.CaptureSnapshotTimeout), numRetries + 1, maxRetries) + string.Format(CalibrationValues.SnapTimeoutError, e));
                    numRetries++;
                }
            }
            // This is reached only after all attempts fail. With CameraNumberRetries at 0 or
            // below, the loop never runs and the call throws straight away.
            var message2 = CalibrationValues.HardwareCommunicationWarning + string.Format(CalibrationValues.CaptureFocusScoreFailed, maxRetries) + CalibrationValues.HardwareFailAdvice;
            _log.Error(message2);
            throw new Exception(message2);
        }

        /// <summary>
        /// Returns the focus XZ score. This is the focus measurement provided by the Focus API.
        /// The focus score is calculated using Laplacian method.
        /// Confidence - Low = 0, Medium = 1, High = 2 based on the axis that measured with higher XZ value
        /// XZ value - When Confidence is low represents the Z value. If Confidence is medium represents the X value. Else represents an average of the X and Z values.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token is used to signal a request to stop operation.</param>
        /// <returns>The XZ Pixel Offset and Confidence. The default value is -1 meaning invalid</returns>      
        public async Task<FocusXZScore> CaptureFocusXZScoreAsync(CancellationToken cancellationToken)
        {
            if (_hardwareIsSimulated)
            {
                var focus = await _mock.CaptureFocusXZScoreAsync(cancellationToken);
                _log.Info($"Mock Focus XZ Score Confidence = {focus.Confidence}, XPixel = {focus.XPixel}, Z Pixel = {focus.ZPixel}");
                return focus;
            }

            int numRetries = 0;
            CalibrationValues values = CalibrationValues.GetReadOnly();
            int maxRetries = values.SingleCellStageProvider.Camera.CameraNumberRetries;
            while (numRetries < maxRetries)
            {
                try
                {
                    // The endpoint path is the interface method name, so renaming that interface
                    // member changes the URL requested.
                    HttpResponseMessage getResponse = await _detectionHttpClient.GetAsync(nameof(ISingleCellStageProvider.CaptureFocusXZScoreAsync));

                    if (getResponse.IsSuccessStatusCode && getResponse.Content != null)
                    {
                        var result = await getResponse.Content.ReadAsStringAsync();
                        if (!string.IsNullOrEmpty(result))
                        {
                            var response = JsonConvert.DeserializeObject<GetXZOffsetResponse>(result);
                            if (response != null)
                            {
                                _log.Info(string.Format(CalibrationValues.CalculatedXZOffset, response.XOffset, response.ZOffset, response.Confidence));
                                // Pixel offsets and confidence are passed through without any
                                // filtering. The filtered overload does the averaging.
                                return new FocusXZScore(response.XOffset, response.ZOffset, response.Confidence);
                            }
                        }
                    }

                    // The extra {3} placeholder adds a line break after the warning text.
                    _log.Warn(string.Format(CalibrationValues.TipFocusCheckWarning + "{3}", nameof(CalibrationValues.Detection) + nameof(CalibrationValues.Detection.CaptureSnapshotTimeout), numRetries + 1, maxRetries, Environment.NewLine));
                    numRetries++;

                    //wait one second for the service to catch up
                    await Task.Delay(1000);
                }
                catch (TaskCanceledException e) when (!(e.InnerException is TimeoutException))
                {
                    var message = CalibrationValues.CaputreFocusXZScoreTimeoutError;
                    _log.Error(message);
                    throw new Exception(message);
                }
                catch (Exception e)
                {
                    _log.Warn(string.Format(CalibrationValues.TipFocusCheckWarning + "{3}", nameof(CalibrationValues.Detection) + nameof(CalibrationValues.Detection.CaptureSnapshotTimeout), numRetries + 1, maxRetries, Environment.NewLine) + string.Format(CalibrationValues.SnapTimeoutError, e));
                    numRetries++;

                    //wait one second for the service to catch up
                    await Task.Delay(1000);
                }
            }
            var message2 = CalibrationValues.CapturefocusXZFailed + string.Format(CalibrationValues.HardwareCheckAdvice, maxRetries) + CalibrationValues.HardwareFailAdvice;
            _log.Error(message2);
            throw new Exception(message2);
        }

        /// <summary>
        /// Gets the Light Tower Status
        /// </summary>
        /// <param name="cancellationToken">The cancellation token is used to signal a request to stop operation.</param>
        /// <returns>The Light Tower Enabled or Disabled</returns>
        public async Task<bool?> GetLightTowerStatusAsync(CancellationToken cancellationToken)
        {
            if (_hardwareIsSimulated)
            {
                return await _mock.GetLightTowerStatusAsync(cancellationToken);
            }
            else
            {
                try
                {
                    HttpResponseMessage response = await _cameraHttpClient.GetAsync(nameof(ISingleCellStageProvider.GetLightTowerStatusAsync));

                    if (response.IsSuccessStatusCode)
                    {
                        var result = await response.Content.ReadAsStringAsync();
                        // The light tower is queried through the camera service client, not the
                        // detection client.
                        return JsonConvert.DeserializeObject<GetLightStatusResponse>(result).Enabled;
                    }
                }
                catch (TaskCanceledException e) when (!(e.InnerException is TimeoutException))
                {
                    var message = CalibrationValues.LightTowerSensorTimeoutError;
                    _log.Error(message);
                }
                catch (Exception e)
                {
                    var message = string.Format(CalibrationValues.HardwareError, nameof(ISingleCellStageProvider.GetLightTowerStatusAsync), e.Message, e.InnerException, e.StackTrace);
                    _log.Error(message);
                }
                // Errors are logged, not thrown, so callers must check for null.
                return null;
            }
        }

        /// <summary>
        /// Retrieves the current color and intensity of the light tower
        /// </summary>
        /// <param name="cancellationToken">The cancellation token is used to signal a request to stop operation.</param>
        /// <returns>The Light Tower Current Color and Intensity</returns>
        public async Task<LightTowerColor> GetLightTowerColorAndIntensityAsync(CancellationToken cancellationToken)
        {
            if (_hardwareIsSimulated)
            {
                return await _mock.GetLightTowerColorAndIntensityAsync(cancellationToken);
            }
            else
            {
                try
                {
                    HttpResponseMessage response = await _cameraHttpClient.GetAsync(nameof(ISingleCellStageProvider.GetLightTowerColorAndIntensityAsync));

                    if (response.IsSuccessStatusCode)
                    {
                        var result = await response.Content.ReadAsStringAsync();
                        return new LightTowerColor(JsonConvert.DeserializeObject<GetColorResponse>(result).ColorRanges);
                    }
                }
                catch (TaskCanceledException e) when (!(e.InnerException is TimeoutException))
                {
                    var message = CalibrationValues.LightTowerSensorTimeoutError;
                    _log.Error(message);
                }
                catch (Exception e)
                {
                    var message = string.Format(CalibrationValues.HardwareError, nameof(ISingleCellStageProvider.GetLightTowerColorAndIntensityAsync), e.Message, e.InnerException, e.StackTrace);
                    _log.Error(message);
                }
                return null;
            }
        }

        /// <summary>
        /// Toggles the Light Tower On or Off
        /// </summary>
        /// <param name="cancellationToken">The cancellation token is used to signal a request to stop operation.</param>
        public async Task<bool> ToggleLightTowerAsync(CancellationToken cancellationToken)
        {
            if (_hardwareIsSimulated)
            {
                return await _mock.ToggleLightTowerAsync(cancellationToken);
            }
            else
            {
                try
                {
                    HttpResponseMessage response = await _cameraHttpClient.GetAsync(nameof(ISingleCellStageProvider.ToggleLightTowerAsync));

                    // True means only that the service accepted the request. The new state is not
                    // read back.
                    return response.IsSuccessStatusCode;
                }
                catch (TaskCanceledException e) when (!(e.InnerException is TimeoutException))
                {
                    var message = CalibrationValues.ToggleLightTowerError;
                    _log.Error(message);
                }
                catch (Exception e)
                {
                    var message = string.Format(CalibrationValues.HardwareError, nameof(ISingleCellStageProvider.ToggleLightTowerAsync), e.Message, e.InnerException, e.StackTrace);
                    _log.Error(message);
                }
                return false;
            }
        }

        /// <summary>
        /// Turns the Light Tower on
        /// </summary>
        /// <param name="cancellationToken">The cancellation token is used to signal a request to stop operation.</param>
        public async Task<bool> TurnLightTowerOnAsync(CancellationToken cancellationToken)
        {
            if (_hardwareIsSimulated)
            {
                return await _mock.TurnLightTowerOnAsync(cancellationToken);
            }
            else
            {
                _log.Info(CalibrationValues.TurningLightTowerOn);

                // The state is read first because the only power control is a toggle. Toggling
                // without knowing the state could switch the tower off.
                var lightTowerState = await GetLightTowerStatusAsync(cancellationToken);
                // An unreadable state is treated as a failure, and no toggle is attempted.
                if (lightTowerState == null)
                {
                    _log.Error(CalibrationValues.GetLightTowerStatusError);
                    return false;
                }
                else if (!(bool)lightTowerState && !await ToggleLightTowerAsync(cancellationToken))
                {
                    _log.Error(CalibrationValues.LightTowerPowerError);
                    return false;
                }
                _log.Info(CalibrationValues.LightTowerOnCompleted);
                return true;
            }
        }

        /// <summary>
        /// Turns the Light Tower off
        /// </summary>
        public async Task<bool> TurnLightTowerOffAsync(CancellationToken cancellationToken)
        {
            if (_hardwareIsSimulated)
            {
                return await _mock.TurnLightTowerOffAsync(cancellationToken);
            }
            else
            {
                _log.Info(CalibrationValues.TurningLightTowerOff);

                // The state is read first for the same reason as turning on: a blind toggle could
                // turn the tower on.
                var lightTowerState = await GetLightTowerStatusAsync(cancellationToken);
                if (lightTowerState == null)
                {
                    _log.Error(CalibrationValues.GetLightTowerStatusError);
                    return false;
                }
                else if ((bool)lightTowerState && !await ToggleLightTowerAsync(cancellationToken))
                {
                    _log.Error(CalibrationValues.LightTowerPowerError);
                    return false;
                }

                _log.Info(CalibrationValues.LightTowerOffCompleted);
                return true;
            }
        }

        /// <summary>
        /// Sets the Light Tower Color and Intensity
        /// </summary>
        /// <param name="cancellationToken">The cancellation token is used to signal a request to stop operation.</param>
        /// <param name="colorRange">The Light Tower Color and Intensity to set</param>
        public async Task<bool> SetLightTowerColorAndIntensityAsync(CancellationToken cancellationToken, ColorRange colorRange)
        {
            return await SetLightTowerColorAndIntensityAsync(cancellationToken, new List<ColorRange>() { colorRange });
        }

        /// <summary>
        /// Sets the Light Tower to the default color and intensity
        /// </summary>
        /// <param name="cancellationToken">The cancellation token is used to signal a request to stop operation.</param>
        public async Task<bool> SetDefaultLightTowerColorAndIntensityAsync(CancellationToken cancellationToken)
        {
            // The default colour covers the range 0 to 15, the same 16-position span that the
            // combination routine divides into four blocks.
            return await SetLightTowerColorAndIntensityAsync(cancellationToken, new List<ColorRange>() { new ColorRange(_defaultColorRed, _defaultColorGreen, _defaultColorBlue, 0, 15) });
        }

        /// <summary>
        /// Sets the Light Tower Color and Intensity
        /// </summary>
        /// <param name="cancellationToken">The cancellation token is used to signal a request to stop operation.</param>
        /// <param name="colorRangeList">The Light Tower Color ranges to set</param>
        public async Task<bool> SetLightTowerColorAndIntensityAsync(CancellationToken cancellationToken, List<ColorRange> colorRangeList)
        {
            return await SetLightTowerColorAndIntensityAsync(cancellationToken, new LightTowerColor(colorRangeList));
        }

        /// <summary>
        /// Sets the Light Tower Color and Intensity
        /// </summary>
        /// <param name="cancellationToken">The cancellation token is used to signal a request to stop operation.</param>
        /// <param name="color">The Light Tower Color and Intensity</param>
        public async Task<bool> SetLightTowerColorAndIntensityAsync(CancellationToken cancellationToken, LightTowerColor color)
        {
            if (_hardwareIsSimulated)
            {
                return await _mock.SetLightTowerColorAndIntensityAsync(cancellationToken, color);
            }
            else
            {
                try
                {
                    var content = new StringContent
                    (
                        JsonConvert.SerializeObject
                        (
                            new SetRangeColorRequest(color._colorRanges)
                        ),
                        System.Text.Encoding.UTF8,
                        "application/json"
                    );

                    // This is the only POST. It is also the only hardware request here that passes
                    // the cancellation token to HttpClient.
                    HttpResponseMessage response = await _cameraHttpClient.PostAsync("SetRangeColorAsync", content, cancellationToken);

                    if (response.IsSuccessStatusCode)
                    {
                        var result = await response.Content.ReadAsStringAsync();

                        // The returned value is the Enabled flag from the service reply, not just
                        // the HTTP status.
                        return JsonConvert.DeserializeObject<CALBETOR.SingleCellDispense.Core.Models.Responses.Color.SetColorResponse>(result).Enabled;
                    }
                }
                catch (TaskCanceledException e) when (!(e.InnerException is TimeoutException))
                {
                    var message = CalibrationValues.SetLightTowerError;
                    _log.Error(message);
                }
                catch (Exception e)
                {
                    var message = string.Format(CalibrationValues.HardwareError, nameof(ISingleCellStageProvider.SetLightTowerColorAndIntensityAsync), e.Message, e.InnerException, e.StackTrace);
                    _log.Error(message);
                }

                // Any failure path returns false. Nothing is thrown to the caller.
                return false;
            }
        }

        /// <summary>
        /// Runs through a routine to set the light tower to numerous combinations of colors
        /// and captures images at each one for composite image QC
        /// </summary>
        public async Task<bool> RunColorPositionCombinationsAsync(CancellationToken cancellationToken)
        {
            try
            {
                // If the tower cannot be switched on, the routine stops before setting any colour.
                if (!await TurnLightTowerOnAsync(cancellationToken))
                {
                    return false;
                }

                //Allow 4 intensity values per color
                int stepSize = 4;

                // 255 divided by 4 is 63.75, which rounds to 64. Each channel therefore takes 64
                // levels, 0, 4, 8 up to 252, and never reaches 255.
                int maxR = (int)Math.Round(255.0 / stepSize);
                int maxG = (int)Math.Round(255.0 / stepSize);
                int maxB = (int)Math.Round(255.0 / stepSize);

                // There are four position blocks, indexed 0 to 3. Each block spans stepSize
                // positions: block 0 is 0 to 4, block 1 is 4 to 8, block 2 is 8 to 12 and block 3
                // is 12 to 16.
                int maxPosition = 3;

                // The total is 64 × 64 × 64 × 16 = 4,194,304 combinations. With the one-second
                // pause per combination, a full run takes more than 48 days.
                int numCombinations = maxB * maxG * maxR * (int)Math.Pow((maxPosition + 1), 2);
                int count = 0;

                for (int blue = 0; blue < maxB; blue++)
                {
                    for (int green = 0; green < maxG; green++)
                    {
                        for (int red = 0; red < maxR; red++)
                        {
                            //4 bits to represet 0-15 grid space
                            for (int i = 1; i <= Math.Pow((maxPosition + 1), 2); i++)
                            {
                                //These will be split into 1-4, 5-8, 9-12, 13-16
                                List<ColorRange> colorList = new List<ColorRange>();

                                //split our 4 bits into 4 positions
                                for (int shiftFactor = 0; shiftFactor <= maxPosition; shiftFactor++)
                                {
                                    // Each set bit of i selects one block. For example, i = 5
                                    // (binary 0101) lights blocks 0 and 2, positions 0 to 4 and 8
                                    // to 12. When i = 16, none of the low four bits are set, so
                                    // the list is empty.
                                    if ((i & (1 << shiftFactor)) > 0)
                                    {
                                        int pos = shiftFactor * stepSize;
                                        ColorRange color = new ColorRange(red * stepSize, green * stepSize, blue * stepSize, pos, pos + stepSize);
                                        colorList.Add(color);
                                    }
                                }

                                string msg = $"Setting color range {count+1} of {numCombinations}\t";

                                msg += $"R---{red*stepSize};\tG---{green*stepSize};\tB---{blue*stepSize}";

                                foreach (ColorRange color in colorList)
                                {
                                    msg += $"\t{color.Start}-{color.End}";
                                }

                                _log.Info(msg);
                                EventLog.AddEvent(msg);

                                LightTowerColor colorRanges = new LightTowerColor(colorList);

                                // The tower is switched on again before every colour, so a tower
                                // that turns off mid-run is switched back on. The first failure
                                // ends the whole routine with false.
                                if (!await TurnLightTowerOnAsync(cancellationToken) ||
                                    !await SetLightTowerColorAndIntensityAsync(cancellationToken, colorRanges))
                                {
                                    string message = $"Unable to set color range on the Light Tower. {msg}";
                                    _log.Error(message);
                                    EventLog.AddEvent(new BabEvent(message, BabEvent.SeverityLevel.Anomaly));
                                    return false;
                                }

                                _log.Info($"Successfully set color range on the Light Tower. {msg}");
                                EventLog.AddEvent(msg);

                                // The pause holds each colour on the tower before the next one is
                                // set. Task.Delay is called without the token, so this pause does
                                // not stop early on cancellation.
                                await Task.Delay(1000);
                                count++;
                            }
                        }
                    }
                }

                // The tower is switched off only after a full successful pass. Early returns and
                // exceptions leave it in whatever state it was in.
                if (!await TurnLightTowerOffAsync(cancellationToken))
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _log.Error($"Unable to perform color position combination routine. {ex}");
                return false;
            }
        }

        /// <summary>
        /// Waits for the camera lighting autobalance to settle
        /// </summary>
        /// <param name="cancellationToken">The cancellation token is used to signal a request to stop operation.</param>
        public async Task<bool> WaitForCameraLightingAutobalanceToUpdate(CancellationToken cancellationToken)
        {
            // This is a fixed delay with no check of the camera. It throws TaskCanceledException
            // if the token is cancelled.
            await Task.Delay(3000, cancellationToken);
            return true;
        }

        /// <summary>
        /// Waits for the camera buffer to refresh
        /// </summary>
        /// <param name="cancellationToken">The cancellation token is used to signal a request to stop operation.</param>
        public async Task<bool> WaitForCameraBufferToUpdate(CancellationToken cancellationToken)
        {
            // This is a fixed delay with no check of the camera. It throws TaskCanceledException
            // if the token is cancelled.
            await Task.Delay(1000, cancellationToken);
            return true;
        }

        /// <summary>
        /// Collects every problem before throwing, so one startup shows all the bad entries instead
        /// of only the first. Colour channels must lie in 0 to 255 inclusive, and both service
        /// addresses must be non-empty.
        /// </summary>
        public void SanityCheckSingleCellStageProviderCalibrationData(CalibrationValues values)
        {
            var errors = new List<String>();
            // If the section is missing, none of its sub-checks can run, so this is reported as a
            // single error.
            if (values.SingleCellStageProvider == null)
            {
                _log.Error("SingleCellStageProvider calibration data is null");
                errors.Add("SingleCellStageProvider calibration data is null");
            }
            else
            {
                if (values.SingleCellStageProvider.LightColor == null)
                {
                    _log.Error("SingleCellStageProvider.LightColor calibration data is null");
                    errors.Add("SingleCellStageProvider.LightColor calibration data is null");
                }
                else
                {
                    if (values.SingleCellStageProvider.LightColor.R > 255 ||
                        values.SingleCellStageProvider.LightColor.R < 0)
                    {
                        _log.Error("SingleCellStageProvider.LightColor.R calibration data is not between 0 and 255");
                        errors.Add("SingleCellStageProvider.LightColor.R calibration data is not between 0 and 255");
                    }
                    if (values.SingleCellStageProvider.LightColor.G > 255 ||
                        values.SingleCellStageProvider.LightColor.G < 0)
                    {
                        _log.Error("SingleCellStageProvider.LightColor.G calibration data is not between 0 and 255");
                        errors.Add("SingleCellStageProvider.LightColor.G calibration data is not between 0 and 255");
                    }
                    if (values.SingleCellStageProvider.LightColor.B > 255 ||
                        values.SingleCellStageProvider.LightColor.B < 0)
                    {
                        _log.Error("SingleCellStageProvider.LightColor.B calibration data is not between 0 and 255");
                        errors.Add("SingleCellStageProvider.LightColor.B calibration data is not between 0 and 255");
                    }
                }

                // A missing Camera section and an empty address are reported as one error, not
                // two.
                if (values.SingleCellStageProvider.Camera == null)
                {
                    _log.Error("SingleCellStageProvider.Camera calibration data is null");
                    errors.Add("SingleCellStageProvider.Camera calibration data is null");
                }
                else if (string.IsNullOrEmpty(values.SingleCellStageProvider.Camera.ServiceAddress))
                {
                    _log.Error("SingleCellStageProvider.Camera.ServiceAddress calibration is empty");
                    errors.Add("SingleCellStageProvider.Camera.ServiceAddress calibration is empty");
                }

                if (values.SingleCellStageProvider.Detection == null)
                {
                    _log.Error("SingleCellStageProvider.Detection calibration data is null");
                    errors.Add("SingleCellStageProvider.Detection calibration data is null");
                }
                else if (string.IsNullOrEmpty(values.SingleCellStageProvider.Detection.ServiceAddress))
                {
                    _log.Error("SingleCellStateProvider.Detection.ServiceAddress calibration is empty");
                    errors.Add("SingleCellStateProvider.Detection.ServiceAddress calibration is empty");
                }
            }
            
            // InvalidProgramException is thrown so that construction fails instead of running with
            // bad calibration. The message lists each error with a 1-based number.
            if (errors.Any())
            {

                var message = $"{errors.Count} SingleCellStageProvider Calibration error(s) found:" + Environment.NewLine;
                _log.Error(message);

                for (int i = 0; i < errors.Count; i++)
                {
                    var line = $"Calibration Error {i + 1}: {errors[i]}";
                    _log.Error(line);
                    message = message + Environment.NewLine + line;
                }
                throw new InvalidProgramException(message);
            }
        }

        public bool GetHardwareSimulated()
        {
            return _hardwareIsSimulated;
        }

        /// <summary>
        /// Takes effect on the next call. A call already in progress keeps the path it chose when
        /// it started.
        /// </summary>
        public void SetHardwareSimulated(bool isSimulated)
        {
            _hardwareIsSimulated = isSimulated;
        }
    }
}
