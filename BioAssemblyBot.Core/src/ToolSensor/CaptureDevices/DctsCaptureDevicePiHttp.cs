#region Using Directives

using BioAssemblyBot.ComputerVision.OpenCV;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Provider;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace BioAssemblyBot.Core.ToolSensor.CaptureDevices;

/// <summary>
/// Represents a dual camera device accessing through Pi service tool sensor endpoints.
/// </summary>
public sealed class DctsCaptureDevicePiHttp : IDualCameraToolSensorCaptureDevice
{
    #region Private Fields

    private readonly DctsDiagnosticImageStore diagnosticImageStore;

    private readonly ILog log = LogManager.GetLogger(typeof(DctsCaptureDevicePiHttp));

    private readonly HttpClient httpClient;
    private readonly Uri cameraAEndpointUri;
    private readonly Uri cameraBEndpointUri;
    private readonly Uri cameraPowerOffEndpointUri;
    private readonly Uri cameraPowerOnEndpointUri;
    private readonly int[] httpBuffer;
    private readonly int cameraFrameWidth;
    private readonly int cameraFrameHeight;
    private readonly IRobotProvider robot;
    private readonly OutputDigitalChannel deviceResetOutputDigitalChannel;
    private readonly bool deviceResetOutputDigitalChannelAvailable;
    private readonly OutputDigitalChannel cameraResetOutputDigitalChannel;
    private readonly bool cameraResetOutputDigitalChannelAvailable;
    private readonly TimeSpan retryIntervalDuration;
    private readonly int maxRetryCount;
    private readonly TimeSpan captureTimeout;

    private readonly SemaphoreSlim hasAcquireSemaphoreSlim = new SemaphoreSlim(1, 1 );

    private readonly SemaphoreSlim cameraPowerHasAcquireSemaphoreSlim = new SemaphoreSlim(1, 1);

    // duration the camera stays disabled during a device reset
    private readonly TimeSpan cameraResetOutputDigitalChannelLowPulseDuration = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Duration between output level changes
    /// </summary>
    private readonly TimeSpan setToFireTimerDelayDuration = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Holds the total time to wait before the camera pins are ready
    /// </summary>
    private readonly TimeSpan cameraStartUpDelayDuration;

    /// <summary>
    /// Holds the time to wait after the camera power HTTP request
    /// </summary>
    private readonly TimeSpan cameraPowerHttpEndpointDelayDuration = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Holds the total time to wait for the camera reset
    /// </summary>
    private readonly TimeSpan cameraResetTimeout;

    /// <summary>
    /// Holds the total time to wait for the camera controller reset
    /// </summary>
    private readonly TimeSpan cameraControllerResetTimeout;

    #endregion Private Fields

    #region Public Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="DctsCaptureDevicePiHttp"/> class.
    /// </summary>
    /// <exception cref="System.InvalidOperationException">
    /// </exception>
    public DctsCaptureDevicePiHttp(
        string cameraServiceBaseUri,
        TimeSpan captureTimeout,
        TimeSpan cameraStartUpDelayDuration,
        TimeSpan cameraResetTimeout,
        TimeSpan cameraControllerResetTimeout,
        DctsDiagnosticImageStore diagnosticImageStore,
        int frameWidth,
        int frameHeight,
        IRobotProvider robot,
        IEnumerable<OutputDigitalChannel> deviceResetOutputDigitalChannels,
        TimeSpan retryIntervalDuration,
        int maxRetryCount)
    {
        // capture timeout must be greater than 0 seconds
        this.captureTimeout = captureTimeout;

        if (this.captureTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException("captureTimeout", "captureTimeout must be greater than 0 seconds");

        // camera start up delay duration must be greater than 0 seconds
        this.cameraStartUpDelayDuration = cameraStartUpDelayDuration;

        // A negative start-up delay is clamped to zero with a warning instead of throwing, and a
        // zero delay skips the wait in CameraPowerOnAsync.
        if (this.cameraStartUpDelayDuration <= TimeSpan.Zero)
        {
            log.Warn($"cameraStartUpDelayDuration ({this.cameraStartUpDelayDuration.TotalSeconds} seconds) must be greater than 0 seconds. cameraStartUpDelayDuration set to zero.");

            this.cameraStartUpDelayDuration = TimeSpan.Zero;
        }

        // camera reset timeout must be greater than 0 seconds
        this.cameraResetTimeout = cameraResetTimeout;

        if (cameraResetTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException("cameraResetTimeout", "cameraResetTimeout must be greater than 0 seconds");

        // camera controller reset timeout must be greater than 0 seconds
        this.cameraControllerResetTimeout = cameraControllerResetTimeout;

        if (cameraControllerResetTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException("cameraControllerResetTimeout", "cameraControllerResetTimeout must be greater than 0 seconds");

        // instantiate HttpClient
        httpClient = new HttpClient() { Timeout = this.captureTimeout };

        // set up endpoint uris
        if (!Uri.TryCreate(cameraServiceBaseUri, UriKind.Absolute, out Uri baseUri))
            throw new ArgumentException("Invalid base URI: " + cameraServiceBaseUri, nameof(cameraServiceBaseUri));

        // These resolve against the base URI. Without a trailing slash on the base path, its last
        // segment is replaced rather than extended.
        cameraAEndpointUri = new Uri(baseUri, new Uri("GetLatestCameraAFrame", UriKind.Relative));
        cameraBEndpointUri = new Uri(baseUri, new Uri("GetLatestCameraBFrame", UriKind.Relative));
        cameraPowerOffEndpointUri = new Uri(baseUri, new Uri("RestartCamera", UriKind.Relative));
        cameraPowerOnEndpointUri = new Uri(baseUri, new Uri("TurnOnCamera", UriKind.Relative));

        this.diagnosticImageStore = diagnosticImageStore ?? throw new ArgumentNullException(nameof(diagnosticImageStore));

        // frame must be at least 1 pixel wide
        this.cameraFrameWidth = frameWidth;

        if (this.cameraFrameWidth <= 0)
            throw new ArgumentOutOfRangeException(nameof(frameWidth), "Tool sensor camera frame width must be most be at least 1 pixel.");

        // frame must be at least 1 pixel high
        this.cameraFrameHeight = frameHeight;

        if (this.cameraFrameHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(frameHeight), "Tool sensor camera frame height must be most be at least 1 pixel.");

        // create receive buffer
        httpBuffer = new int[frameWidth * frameHeight];

        this.robot = robot ?? throw new ArgumentNullException(nameof(robot));

        // The deviceResetOutputDigitalChannels sequence is enumerated once here, so both lookups
        // below see the same set of channels. Channels are matched by exact label; if a label
        // appears twice, the first match wins.
        OutputDigitalChannel[] outputDigitalChannels = deviceResetOutputDigitalChannels.ToArray();

        deviceResetOutputDigitalChannel =
            outputDigitalChannels.FirstOrDefault(odc => odc.Label == "Tool Sensor Device Reset")
            ?? OutputDigitalChannel.Unavailable;

        // Reference comparison against the shared Unavailable instance marks whether the label was
        // found.
        deviceResetOutputDigitalChannelAvailable =
            !ReferenceEquals(deviceResetOutputDigitalChannel, OutputDigitalChannel.Unavailable);

        cameraResetOutputDigitalChannel =
            outputDigitalChannels.FirstOrDefault(odc => odc.Label == "Tool Sensor Camera Enable")
            ?? OutputDigitalChannel.Unavailable;

        cameraResetOutputDigitalChannelAvailable =
            !ReferenceEquals(cameraResetOutputDigitalChannel, OutputDigitalChannel.Unavailable);

        this.maxRetryCount = maxRetryCount;

        if (this.maxRetryCount < 0)
            throw new ArgumentOutOfRangeException("maxRetryCount", "maxRetryCount must be 0 or greater.");

        // With no retries, the retry interval is never used, so it is left at zero and not
        // validated.
        if (this.maxRetryCount == 0)
            return;

        this.retryIntervalDuration = retryIntervalDuration;

        if (this.retryIntervalDuration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(retryIntervalDuration), "retryIntervalDuration must be at least greater than 0 seconds");
    }

    #endregion Public Constructors

    #region Public Methods

    /// <summary>
    /// Capture an image from specified camera and datum as an OpenCV 8-bit, 3-channel BGR image.
    /// </summary>
    /// <param name="cameraAOutput">Rendered image from camera A.</param>
    /// <param name="cameraBOutput">Rendered image from camera B.</param>
    public void Capture(string cameraALabel, Mat cameraAOutput, string cameraBLabel, Mat cameraBOutput)
    {
        // Blocks on the async call. Failures arrive wrapped in AggregateException.
        CaptureAsync(cameraALabel, cameraAOutput, cameraBLabel, cameraBOutput).Wait();
    }

    /// <summary>
    /// Capture an image from specified camera and datum as an OpenCV 8-bit, 3-channel BGR image.
    /// </summary>
    /// <param name="cameraAOutput">Rendered image from camera A.</param>
    /// <param name="cameraBOutput">Rendered image from camera B.</param>
    public async Task CaptureAsync(string cameraALabel, Mat cameraAOutput, string cameraBLabel, Mat cameraBOutput)
    {
        // Waits for the lock no longer than captureTimeout, so a capture queued behind a slow
        // reset fails with TimeoutException instead of blocking indefinitely.
        if (await hasAcquireSemaphoreSlim.WaitAsync(this.captureTimeout))
        {
            try
            {
                try
                {
                    log.Debug($"Getting camera {cameraALabel}'s diagnostic images...");
                    byte[] cameraARect = await httpClient.GetByteArrayAsync(cameraAEndpointUri);

                    // Copies the received bytes into the front of the shared int buffer. BlockCopy
                    // counts bytes, so the buffer holds width*height*4 bytes. For example, 640x480
                    // gives 1,228,800 bytes, and a response longer than that throws. Any bytes
                    // past the response keep data from the previous frame.
                    Buffer.BlockCopy(cameraARect, 0, httpBuffer, 0, cameraARect.Length);
                    // Decodes from the shared buffer. This is only valid while
                    // hasAcquireSemaphoreSlim is held, because every capture and reset path writes
                    // into the same httpBuffer.
                    OpenCVFunctions.imdecode(httpBuffer, cameraFrameWidth, cameraFrameHeight, cameraAOutput);

                    diagnosticImageStore.SaveDiagnosticImage(cameraAOutput, $"{cameraALabel}-Tool-DCTS", false);
                    log.Debug($"Received camera A diagnostic image {cameraARect.Length} bytes from service.");
                }
                catch (Exception exception)
                {
                    var message = $"Error capturing camera {cameraALabel} diagnostic image: {exception.Message}";
                    log.Error(message, exception);

                    // Wraps the failure with the camera label and rethrows. Camera B is never
                    // requested once camera A has failed, so the caller sees one failed capture
                    // and can call ResetForCaptureFailure.
                    throw new Exception(message, exception);
                }

                try
                {
                    log.Debug($"Getting camera {cameraBLabel}'s diagnostic images...");
                    byte[] cameraBRect = await httpClient.GetByteArrayAsync(cameraBEndpointUri);

                    Buffer.BlockCopy(cameraBRect, 0, httpBuffer, 0, cameraBRect.Length);
                    OpenCVFunctions.imdecode(httpBuffer, cameraFrameWidth, cameraFrameHeight, cameraBOutput);

                    diagnosticImageStore.SaveDiagnosticImage(cameraBOutput, $"{cameraBLabel}-Tool-DCTS", false);
                    log.Debug($"Received camera B diagnostic image {cameraBRect.Length} bytes from service.");
                }
                catch (Exception exception)
                {
                    var message = $"Error capturing camera {cameraBLabel} diagnostic image: {exception.Message}";
                    log.Error(message, exception);

                    throw new Exception(message, exception);
                }
            }
            finally
            {
                hasAcquireSemaphoreSlim.Release();
            }
        }
        else
        {
            throw new TimeoutException("Capture: Can not acquire hasAcquireSemaphoreSlim - Timed out");
        }
    }

    /// <summary>
    /// Reset device if previous capture failed.
    /// </summary>
    /// <param name="attemptCount">Number of attempts after capture has failed.</param>
    public void ResetForCaptureFailure(int attemptCount)
    {
        ResetForCaptureFailureAsync(attemptCount).Wait();
    }

    /// <summary>
    /// Reset device if previous capture failed.
    /// </summary>
    /// <param name="attemptCount">Number of attempts after capture has failed.</param>
    public async Task ResetForCaptureFailureAsync(int attemptCount)
    {
        // attemptCount is zero-based and must stay below maxRetryCount. With maxRetryCount of 0,
        // every call throws here, which is why the constructor skips the retry interval check in
        // that case.
        if (attemptCount >= maxRetryCount)
            throw new ArgumentOutOfRangeException(
                "attemptCount",
                $"maxRetryCount ({maxRetryCount}) must be at least equal to or less than attempt count ({attemptCount}).");

        if (await hasAcquireSemaphoreSlim.WaitAsync(this.captureTimeout))
        {
            try
            {
                bool requestTimedOut = false;

                try
                {
                    // probe camera A endpoint to find out whether the service still responds
                    await this.httpClient.GetByteArrayAsync(cameraAEndpointUri);
                }
                catch (OperationCanceledException)
                {
                    // A cancellation here means the HttpClient timeout (captureTimeout) expired.
                    // That is treated as the service not responding at all, so the controller is
                    // reset at once, without the escalation below.
                    requestTimedOut = true;
                }
                catch (Exception exception)
                {
                    // Any other failure means the service answered in some way, so the code falls
                    // through to the timed wait and the attempt-based escalation.
                    log.Error($"Failed requesting camera A frame. Exception {exception.Message}", exception);
                }

                if (requestTimedOut)
                {
                    log.Warn("Camera A frame request timed out. Resetting device...");

                    await this.DeviceReset();
                    await this.DeviceOrCameraResetAsync(this.cameraControllerResetTimeout);

                    return;
                }

                log.Warn($"Waiting {this.retryIntervalDuration.TotalSeconds} seconds before retry attempt {attemptCount}...");
                await Task.Delay(this.retryIntervalDuration);

                // try to power cycle cameras
                if (attemptCount == this.maxRetryCount - 2)
                    if (this.cameraResetOutputDigitalChannelAvailable)
                    {
                        await this.CameraPowerCycleAsync();
                        await this.DeviceOrCameraResetAsync(this.cameraResetTimeout);
                    }

                // try to reset entire tool sensor controller via GPIO
                if (attemptCount == this.maxRetryCount - 1)
                    if (this.deviceResetOutputDigitalChannelAvailable)
                    {
                        await this.DeviceReset();
                        await this.DeviceOrCameraResetAsync(this.cameraControllerResetTimeout);
                    }
            }
            catch (Exception exception)
            {
                // Reset failures are logged and not rethrown, so the caller's retry loop continues
                // with the next attempt.
                log.Error($"Failed resetting for retry attempt {attemptCount}. Exception {exception.Message}", exception);
            }
            finally
            {
                hasAcquireSemaphoreSlim.Release();
            }
        }
        else
        {
            // If the lock cannot be taken within captureTimeout, the reset is skipped and only a
            // warning is logged. The caller gets no exception.
            log.Warn("Will not clear service request queues because hasAcquireSemaphoreSlim is currently held.");
        }
    }

    /// <summary>
    /// Power cycles the cameras using HTTP and GPIO.
    /// </summary>
    private async Task CameraPowerCycleAsync()
    {
        log.Warn("Power cycling cameras...");

        HttpResponseMessage response = null;

        try
        {
            // The camera power on endpoint is posted first, before the output goes high. A failed
            // request is only logged, so the output pulse below still runs.
            response = await this.httpClient.PostAsync(this.cameraPowerOnEndpointUri, null);
        }
        catch (Exception exception)
        {
            log.Error($"Failed sending camera power off request. Exception: {exception.Message}", exception);
        }

        // NotFound is only logged; any other non-success status passes silently. After a thrown
        // exception, response stays null and the check is skipped.
        if (response?.StatusCode == HttpStatusCode.NotFound)
            log.Error("Pi HTTP400 Rejected: Bad requesting trying to power off the camera.");

        // High on this output disables the cameras. The output stays high for
        // setToFireTimerDelayDuration (1 s) before going low again.
        if (!await robot.SetOutputAsync(cameraResetOutputDigitalChannel.Channel, true))
            throw new Exception("Camera power off: robot.SetOutputAsync(dctsPowerDisableOutput, true) failed");

        await Task.Delay(setToFireTimerDelayDuration);

        if (!await robot.SetOutputAsync(cameraResetOutputDigitalChannel.Channel, false))
            throw new Exception("Camera power on: robot.SetOutputAsync(dctsPowerDisableOutput, false) failed");

        try
        {
            // Posted after the cameras are re-enabled. On a failed request, response still refers
            // to the earlier reply, so the check below can report the earlier status.
            response = await this.httpClient.PostAsync(this.cameraPowerOffEndpointUri, null);
        }
        catch (Exception exception)
        {
            log.Error($"Failed sending camera power on request. Exception: {exception.Message}", exception);
        }

        if (response?.StatusCode == HttpStatusCode.NotFound)
            log.Error("Pi HTTP400 Rejected: Bad requesting trying to power off the camera.");
    }

    /// <summary>
    /// Resets the entire tool sensor controller and cameras.
    /// </summary>
    public void FullReset()
    {
        FullResetAsync().Wait();
    }

    /// <summary>
    /// Resets the entire tool sensor controller and cameras.
    /// </summary>
    public async Task FullResetAsync()
    {
        if (await hasAcquireSemaphoreSlim.WaitAsync(this.captureTimeout))
        {
            try
            {
                log.Warn("Performing full reset of tool sensor...");

                await this.DeviceReset();
                await this.DeviceOrCameraResetAsync(this.cameraControllerResetTimeout);
            }
            catch (Exception exception)
            {
                log.Error($"Failed full reset of tool sensor. Exception: {exception.Message}", exception);
            }
            finally
            {
                hasAcquireSemaphoreSlim.Release();
            }
        }
        else
        {
            log.Warn("Will not clear service request queues because hasAcquireSemaphoreSlim is currently held.");
        }
    }

    /// <summary>
    /// Resets the tool sensor controller via GPIO.
    /// </summary>
    private async Task DeviceReset()
    {
        // try to reset entire tool sensor controller via GPIO
        log.Warn("Resetting device...");

        // Order matters. The cameras are disabled before the controller reset pulse, and they stay
        // disabled for the 10 s low pulse after it. So both resets last about 1 s + 1 s + 10 s =
        // 12 s in total, and the cameras come back only after the controller has begun restarting.
        if (!await this.robot.SetOutputAsync(this.cameraResetOutputDigitalChannel.Channel, true))
            throw new Exception("Camera power off: robot.SetOutputAsync(dctsPowerDisableOutput, true) failed");

        await Task.Delay(setToFireTimerDelayDuration);

        if (!await this.robot.SetOutputAsync(this.deviceResetOutputDigitalChannel.Channel, true))
            throw new Exception("Device reset: robot.SetOutputAsync(deviceResetOutput, true) failed");

        await Task.Delay(setToFireTimerDelayDuration);

        if (!await this.robot.SetOutputAsync(this.deviceResetOutputDigitalChannel.Channel, false))
            throw new Exception("Device reset: robot.SetOutputAsync(deviceResetOutput, false) failed");

        await Task.Delay(cameraResetOutputDigitalChannelLowPulseDuration);

        if (!await this.robot.SetOutputAsync(this.cameraResetOutputDigitalChannel.Channel, false))
            throw new Exception("Camera power on: robot.SetOutputAsync(dctsPowerDisableOutput, false) failed");
    }

    /// <summary>
    /// Polls until the service answers both a power request and a frame request from each camera,
    /// or until the timeout. Each attempt can itself take up to captureTimeout, so the total wait
    /// can exceed the timeout by up to one attempt plus the 1 s delay. At least one attempt is
    /// always made.
    /// </summary>
    private async Task DeviceOrCameraResetAsync(TimeSpan timeout)
    {
        log.Info($"Waiting up to {timeout.TotalSeconds} seconds for Pi reboot...");

        Stopwatch stopwatch = Stopwatch.StartNew();

        do
        {
            try
            {
                var response = await this.httpClient.PostAsync(this.cameraPowerOffEndpointUri, null);

                // A NotFound reply still counts as a live service. Only a thrown exception, such
                // as a connection failure, an HTTP timeout or a non-success frame request, keeps
                // the loop going.
                if (response.StatusCode == HttpStatusCode.NotFound)
                    log.Error("Pi HTTP400 Rejected: Bad requesting trying to power off the camera.");

                // Gives the service time to act on the power request before frames are requested.
                await Task.Delay(this.cameraPowerHttpEndpointDelayDuration);

                await this.SendImageCaptureCommand();

                log.Info($"Pi is rebooted. Took {stopwatch.Elapsed.TotalSeconds} seconds.");

                return;
            }
            catch (Exception exception)
            {
                log.Debug($"Still waiting for Pi to reboot: {stopwatch.Elapsed.TotalSeconds} seconds. Exception: {exception.Message}");
            }
        }
        while ((stopwatch.Elapsed) < timeout);

        // Thrown to the caller's catch. In ResetForCaptureFailureAsync and FullResetAsync it is
        // logged; from CameraPowerOnAsync it propagates.
        throw new TimeoutException($"Timed out waiting for Pi reboot: {stopwatch.Elapsed.TotalSeconds} seconds.");
    }

    /// <summary>
    ///  Requests a frame from each camera so that queued requests are processed.
    /// </summary>
    /// <returns></returns>
    private async Task SendImageCaptureCommand()
    {
        log.Debug("Clearing camera 1 request queues...");

        // Both requests must succeed, because the frame request throws on a non-success status.
        // Their bytes are discarded; the requests only drain queued work.
        await this.httpClient.GetByteArrayAsync(this.cameraAEndpointUri);

        log.Debug("Clearing camera 2 request queues...");

        await this.httpClient.GetByteArrayAsync(this.cameraBEndpointUri);
    }

    /// <summary>
    /// This method sets the tool sensor power disable OUTPUT OFF using GPIO and waits for the camera to start up.
    /// This will renable the tool sensor after it has been disabled
    /// </summary>
    public void CameraPowerOn()
    {
        CameraPowerOnAsync().Wait();
    }

    /// <summary>
    /// This method sets the tool sensor power disable OUTPUT OFF using GPIO and waits for the camera to start up.
    /// This will renable the tool sensor after it has been disabled
    /// </summary>
    /// <exception cref="System.Exception">CameraPowerOn robot.SetOutputAsync failed</exception>
    public async Task CameraPowerOnAsync()
    {
        // Without the camera enable channel, no output is driven and no reboot wait is done.
        if (!this.cameraResetOutputDigitalChannelAvailable)
        {
            log.Warn("Camera Reset Output Digital Channel is not available.");

            return;
        }

        // request camera power mutex
        if (await hasAcquireSemaphoreSlim.WaitAsync(this.captureTimeout))
        {
            try
            {
                // power disable channel does NOT want to be HIGH
                log.Info("Preparing to power on cameras.");
                // Low on the camera enable output enables the cameras. The start-up wait and the
                // reboot poll follow, and a poll that never succeeds throws TimeoutException out
                // of this method.
                if (!await robot.SetOutputAsync(cameraResetOutputDigitalChannel.Channel, false))
                    throw new Exception($"Camera power on: robot.SetOutputAsync(dctsPowerDisableOutput, false) failed");

                if (this.cameraStartUpDelayDuration > TimeSpan.Zero)
                {
                    log.Info($"Waiting {this.cameraStartUpDelayDuration.TotalSeconds} seconds for camera to finish starting up...");

                    // wait for DCTS power output to be in a known good the state
                    await Task.Delay(cameraStartUpDelayDuration);
                }

                await this.DeviceOrCameraResetAsync(this.cameraResetTimeout);
            }
            finally
            {
                hasAcquireSemaphoreSlim.Release();
            }
        }
        else
        {
            log.Warn($"CameraPowerOn: Can not acquire CameraPowerHasAcquireSemaphoreSlim - Timed out");
        }
    }

    /// <summary>
    /// This method sets the tool sensor power disable OUTPUT ON using GPIO
    /// This will disable the tool sensor so an external source can power it
    /// </summary>
    public void CameraPowerOff()
    {
        CameraPowerOffAsync().Wait();
    }

    /// <summary>
    /// This method sets the tool sensor power disable OUTPUT ON using GPIO
    /// This will disable the tool sensor so an external source can power it
    /// </summary>
    /// <exception cref="System.Exception">CameraPowerOff robot.SetOutputAsync failed</exception>
    public async Task CameraPowerOffAsync()
    {
        if (!this.cameraResetOutputDigitalChannelAvailable)
        {
            log.Warn("Camera Reset Output Digital Channel is not available.");

            return;
        }

        // request camera power mutex
        if (await hasAcquireSemaphoreSlim.WaitAsync(this.captureTimeout))
        {
            try
            {
                log.Info("Preparing to power off camera..");

                // The camera power on endpoint is posted before the output is driven high. This
                // mirrors the order in CameraPowerCycleAsync. Exceptions here propagate, and the
                // lock is still released.
                var response = await this.httpClient.PostAsync(this.cameraPowerOnEndpointUri, null);

                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    log.Error("Pi HTTP400 Rejected: Bad requesting trying to power off the camera.");

                // power disable channel HIGH disables the camera
                if (!await robot.SetOutputAsync(cameraResetOutputDigitalChannel.Channel, true))
                    throw new Exception($"Camera power on: robot.SetOutputAsync(dctsPowerDisableOutput, false) failed");
            }
            finally
            {
                hasAcquireSemaphoreSlim.Release();
            }
        }
        else
        {
            log.Warn(
                $"CameraPowerOn: Can not acquire CameraPowerHasAcquireSemaphoreSlim - Timed out");
        }
    }

    #endregion Public Methods
}
