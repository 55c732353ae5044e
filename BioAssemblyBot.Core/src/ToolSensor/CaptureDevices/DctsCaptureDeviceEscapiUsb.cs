/*
 * Drives two ESCAPI USB cameras as one dual-camera tool sensor: it captures one frame from each
 * camera into caller-supplied Mats and saves each frame as a diagnostic image. A single
 * SemaphoreSlim serializes capture, recovery and power switching, and every path that touches the
 * camera objects holds it. The cameras are created lazily on the first capture and re-created
 * during warm-up. Recovery escalates with the attempt number: early attempts only wait, the
 * second-to-last re-creates the cameras, and the last also power-cycles them through a robot
 * digital output. Each blocking method simply waits on its async twin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using BioAssemblyBot.ComputerVision;
using BioAssemblyBot.ComputerVision.OpenCV;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Provider;
using log4net;

namespace BioAssemblyBot.Core.ToolSensor.CaptureDevices
{
    public sealed class DctsCaptureDeviceEscapiUsb : IDualCameraToolSensorCaptureDevice
    {
        /// <summary>
        /// Validates the settings, allocates the frame buffers and picks the power channel. When
        /// maxRetryCount is 0 it returns before reading retryIntervalDuration, so that field stays
        /// TimeSpan.Zero and any retry interval passed in is ignored.
        /// </summary>
        public DctsCaptureDeviceEscapiUsb(
            bool allowCameraInitializationFailure,
            float cameraExposureSetting,
            TimeSpan captureTimeout,
            TimeSpan cameraResetTimeout,
            DctsDiagnosticImageStore diagnosticImageStore,
            int frameWidth,
            int frameHeight,
            IRobotProvider robot,
            IEnumerable<OutputDigitalChannel> deviceResetOutputDigitalChannels,
            TimeSpan retryIntervalDuration,
            int maxRetryCount)
        {
            this.allowCameraInitializationFailure = allowCameraInitializationFailure;
            this.cameraExposureSetting = cameraExposureSetting;
            this.captureTimeout = captureTimeout;
            if (this.captureTimeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("captureTimeout", "timeout must be a positive value");
            }

            this.cameraResetTimeout = cameraResetTimeout;
            if (this.cameraResetTimeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("cameraResetTimeout", "timeout must be a positive value");
            }

            this.diagnosticImageStore = diagnosticImageStore ?? throw new ArgumentNullException(nameof(diagnosticImageStore));

            this.frameWidth = frameWidth;
            if (this.frameWidth <= 0)
            {
                throw new ArgumentOutOfRangeException("frameWidth", "frameWidth must be a positive value");
            }

            this.frameHeight = frameHeight;
            if (this.frameHeight <= 0)
            {
                throw new ArgumentOutOfRangeException("frameHeight", "frameHeight must be a positive value");
            }

            // One int per pixel. This buffer is shared by both cameras and by warm-up, so every
            // capture overwrites it.
            this.rgb = new int[frameWidth * frameHeight];
            this.argb = new byte[this.rgb.Length * 4]; // 32bits per pixel. as rgb=24bits, a=8bits

            this.robot = robot ?? throw new ArgumentNullException(nameof(robot));
            // The channel list is materialized once so it can be searched twice. The first pass
            // looks for a name ending in "cameraA.power". Only if that finds nothing does a second
            // pass take the first name containing "Camera" in any case. If neither matches, the
            // channel is Unavailable, and power-cycling is skipped or logged instead.
            var outputChannels = deviceResetOutputDigitalChannels.ToArray();
            this.deviceResetOutputDigitalChannel =
                outputChannels.FirstOrDefault(c => c.Name.EndsWith("cameraA.power", StringComparison.InvariantCultureIgnoreCase)) ??
                OutputDigitalChannel.Unavailable;
            if (this.deviceResetOutputDigitalChannel == OutputDigitalChannel.Unavailable)
            {
                this.deviceResetOutputDigitalChannel =
                    outputChannels.FirstOrDefault(c => c.Name.IndexOf("Camera", StringComparison.InvariantCultureIgnoreCase) >= 0) ??
                    OutputDigitalChannel.Unavailable;
            }
            this.hasDeviceResetOutputDigitalChannel = this.deviceResetOutputDigitalChannel != OutputDigitalChannel.Unavailable;

            this.maxRetryCount = maxRetryCount;
            if (this.maxRetryCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxRetryCount), "value must not be a negative value");
            }
            // With no retries allowed, ResetForCaptureFailureAsync rejects every attemptCount of 0
            // or more, so no retry interval is needed.
            if (this.maxRetryCount == 0)
            {
                return;
            }

            this.retryIntervalDuration = retryIntervalDuration;
            if (this.retryIntervalDuration <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(retryIntervalDuration), "timeout must be a positive value");
            }
        }

        public void Capture(string cameraALabel, Mat cameraAOutput, string cameraBLabel, Mat cameraBOutput)
        {
            // Wait() rethrows failures wrapped in an AggregateException, so callers see the
            // wrapped camera error inside it.
            CaptureAsync(cameraALabel, cameraAOutput, cameraBLabel, cameraBOutput).Wait();
        }

        public async Task CaptureAsync(string cameraALabel, Mat cameraAOutput, string cameraBLabel, Mat cameraBOutput)
        {
            // The same timeout bounds both the wait for the lock and each camera's capture. If the
            // lock cannot be taken, this method throws, unlike the reset and power methods, which
            // only log and return.
            bool captureLockTaken = await this.deviceLock.WaitAsync(this.captureTimeout);
            if (!captureLockTaken)
            {
                throw new TimeoutException("Unable to acquire the device lock.");
            }

            try
            {
                // The cameras are re-created when either one is null. This covers the first
                // capture, and also the case where InitializeCamerasAsync created cameraA but then
                // failed on cameraB.
                if (this.cameraA == null || this.cameraB == null)
                {
                    await this.InitializeCamerasAsync();
                }

                try
                {
                    log.Debug(nameof(this.cameraA) + " (" + cameraALabel + "): start capturing");
                    // The timeout is passed in whole milliseconds; for example, a 5 s
                    // captureTimeout becomes 5000.
                    await this.cameraA.CaptureAsync(this.rgb, (int)this.captureTimeout.TotalMilliseconds);
                    Buffer.BlockCopy(this.rgb, 0, this.argb, 0, this.argb.Length);
                    // The frame is decoded into the caller's Mat before cameraB reuses the rgb
                    // buffer. cameraA must therefore be fully decoded and saved before the cameraB
                    // block runs.
                    OpenCVFunctions.imdecode(this.rgb, this.frameWidth, this.frameHeight, cameraAOutput);
                    this.diagnosticImageStore.SaveDiagnosticImage(cameraAOutput, cameraALabel + " Raw", false);
                    log.Debug($"{nameof(this.cameraA)} capture completed");
                }
                catch (Exception ex)
                {
                    // The error message carries the camera and its label. A failure here stops the
                    // method before cameraB is captured, and the cameras are not reset; recovery
                    // is left to ResetForCaptureFailure.
                    var innerMessage = nameof(this.cameraA) + " capture failed (" + cameraALabel + "). Message: " + ex.Message;
                    log.Error(innerMessage, ex);
                    throw new Exception(innerMessage, ex);
                }

                try
                {
                    log.Debug(nameof(this.cameraB) + " (" + cameraBLabel + "): start capturing");
                    await this.cameraB.CaptureAsync(this.rgb, (int)this.captureTimeout.TotalMilliseconds);
                    Buffer.BlockCopy(this.rgb, 0, this.argb, 0, this.argb.Length);
                    OpenCVFunctions.imdecode(this.rgb, this.frameWidth, this.frameHeight, cameraBOutput);
                    this.diagnosticImageStore.SaveDiagnosticImage(cameraBOutput, cameraBLabel + " Raw", false);
                    log.Debug($"{nameof(this.cameraB)} capture completed");
                }
                catch (Exception ex)
                {
                    var innerMessage = nameof(this.cameraB) + " capture failed (" + cameraBLabel + "). Message: " + ex.Message;
                    log.Error(innerMessage, ex);
                    throw new Exception(innerMessage, ex);
                }
            }
            finally
            {
                this.deviceLock.Release();
            }
        }

        /// <summary>
        /// Attempts to reset the USB capture devices.
        /// When the device is in unstable state, this method is supposed to make stabilized.
        /// </summary>
        public void ResetForCaptureFailure(int attemptCount)
        {
            this.ResetForCaptureFailureAsync(attemptCount).Wait();
        }

        public async Task ResetForCaptureFailureAsync(int attemptCount)
        {
            // attemptCount must lie below maxRetryCount. For example, with maxRetryCount 3, the
            // accepted attempts are 0, 1 and 2, and attempt 3 throws.
            if (attemptCount >= this.maxRetryCount)
            {
                throw new ArgumentOutOfRangeException(nameof(attemptCount), string.Format("should be less than {0} (was {1})", this.maxRetryCount, attemptCount));
            }

            // If the lock is busy, the method logs and returns without throwing, so the caller
            // just retries.
            bool lockTaken = await this.deviceLock.WaitAsync(this.captureTimeout);
            if (!lockTaken)
            {
                log.Warn("unable to acquire lock, continue retry");
                return;
            }
            try
            {
                log.Warn(string.Format("wait for duration of {0} seconds to avoid continuous faulting of the camera device (#{1})", this.retryIntervalDuration.TotalSeconds, attemptCount));
                // Every accepted attempt waits this interval first, whatever recovery follows.
                await Task.Delay(this.retryIntervalDuration);

                // Recovery escalates by attempt. With maxRetryCount 3: attempt 0 only waits;
                // attempt 1 waits and then re-creates and test-captures the cameras; attempt 2
                // also power-cycles them first. With maxRetryCount 1, only attempt 0 is valid; it
                // matches maxRetryCount - 1 and power-cycles the cameras.
                if (attemptCount == this.maxRetryCount - 2)
                {
                    log.Warn("Pausing USB devices to seize resources");
                }
                else if (attemptCount == this.maxRetryCount - 1)
                {
                    if (this.hasDeviceResetOutputDigitalChannel)
                    {
                        log.Warn("Issuing device reset");

                        await this.PowerOffDeviceResetAsync();
                    }
                    else
                    {
                        log.Error("Unavailable deviceResetOutputDigitalChannel");
                    }
                }
                else
                {
                    log.Debug(string.Format("Nothing to do before retry for attempt #{0}", attemptCount));
                    // Returning here skips warm-up, so the cameras are kept as they are for the
                    // next capture.
                    return;
                }

                // Warm-up also runs on the last attempt when no power channel exists, so the
                // cameras are at least re-created.
                await this.WarmUpCamerasAsync(this.cameraResetTimeout);
            }
            catch (Exception ex)
            {
                // Power-switch failures are logged and swallowed here, and the lock is still
                // released.
                log.Error($"Exception while handling capture failure. Message: {ex.Message}", ex);
            }
            finally
            {
                this.deviceLock.Release();
            }
        }

        /// <summary>
        /// Attempts to reset the USB capture devices.
        /// When the device is in unstable state, this method is supposed to make stabilized.
        /// </summary>
        public void FullReset()
        {
            this.FullResetAsync().Wait();
        }

        /// <summary>
        /// Power-cycles the cameras and warms them up. If the lock is busy, or any step fails, the
        /// method only logs and does not throw.
        /// </summary>
        public async Task FullResetAsync()
        {
            bool captureLockTaken = await this.deviceLock.WaitAsync(this.captureTimeout);
            if (!captureLockTaken)
            {
                log.Warn("unable to acquire lock, continue retry");
                return;
            }
            try
            {
                try
                {
                    // power-cycle the camera device
                    await this.PowerOffDeviceResetAsync();

                    await this.WarmUpCamerasAsync(this.cameraResetTimeout);
                }
                catch (Exception ex)
                {
                    this.log.Error("Exception while handling capture failure. Message: " + ex.Message, ex);
                }
            }
            finally
            {
                this.deviceLock.Release();
            }
        }

        /// <summary>
        /// Writing true is what CameraPowerOffAsync does, and writing false is what
        /// CameraPowerOnAsync does. This is therefore an off/on cycle, with a one-second gap
        /// between the two writes. A false result from either write throws, and the output is not
        /// written back after a failed second write. The caller must already hold deviceLock.
        /// </summary>
        private async Task PowerOffDeviceResetAsync()
        {
            bool result = await this.robot.SetOutputAsync(this.deviceResetOutputDigitalChannel.Channel, true);
            if (!result)
            {
                throw new Exception("SetOutputAsync power-off command failed.");
            }

            await Task.Delay(this.powerResetDeviceNoResponseTimeout);

            result = await this.robot.SetOutputAsync(this.deviceResetOutputDigitalChannel.Channel, false);
            if (!result)
            {
                throw new Exception("SetOutputAsync command failed.");
            }
        }

        /// <summary>
        /// This must run under deviceLock, because it replaces the shared camera fields. Dispose
        /// failures are logged and ignored, so a broken camera object never blocks re-creation.
        /// </summary>
        private async Task InitializeCamerasAsync()
        {
            // dispose broken ESCAPI before using it
            try
            {
                this.cameraA?.Dispose();
            }
            catch (Exception ex)
            {
                this.log.Error("cameraA dispose failed.", ex);
            }
            this.cameraA = null;

            try
            {
                this.cameraB?.Dispose();
            }
            catch (Exception ex)
            {
                this.log.Error("cameraB dispose failed.", ex);
            }
            this.cameraB = null;

            // Exactly two devices are required. Device index 0 becomes cameraA and index 1 becomes
            // cameraB.
            var numberOfCameraDevices = ESCAPICamera.NumberOfDevices;
            if (numberOfCameraDevices != 2)
            {
                throw new InvalidOperationException(string.Format("unexpected number of ESCAPI camera devices (#{0})", numberOfCameraDevices));
            }

            try
            {
                this.cameraA = await ESCAPICamera.CreateAsync(0, this.frameWidth, this.frameHeight, this.cameraExposureSetting, this.allowCameraInitializationFailure);
            }
            catch (Exception ex)
            {
                this.log.Error("cameraA creation failed. Message: " + ex.Message);
                this.cameraA = null;
                // Rethrowing here leaves cameraB null, so the next CaptureAsync re-initializes
                // both cameras.
                throw;
            }

            try
            {
                this.cameraB = await ESCAPICamera.CreateAsync(1, this.frameWidth, this.frameHeight, this.cameraExposureSetting, this.allowCameraInitializationFailure);
            }
            catch (Exception ex)
            {
                this.log.Error("cameraB creation failed. Message: " + ex.Message);
                this.cameraB = null;
                throw;
            }
        }

        public void CameraPowerOn()
        {
            CameraPowerOnAsync().Wait();
        }

        /// <summary>
        /// Checks for a power channel before taking the lock, so a missing channel never waits.
        /// Unlike FullResetAsync, a failed output write propagates to the caller; the lock is still
        /// released.
        /// </summary>
        public async Task CameraPowerOnAsync()
        {
            if (!this.hasDeviceResetOutputDigitalChannel)
            {
                log.Warn("Skipping power on the device reset output digital channel");
                return;
            }

            bool lockTaken = await this.deviceLock.WaitAsync(this.captureTimeout);
            if (!lockTaken)
            {
                this.log.Warn("unable to power-on camera");
                return;
            }
            try
            {
                log.Info("Power on the device reset output digital channel");
                bool result = await this.robot.SetOutputAsync(this.deviceResetOutputDigitalChannel.Channel, false);
                if (!result)
                {
                    throw new Exception("SetOutputAsync command failed.");
                }

                // After the cameras are powered on, they are re-created and test-captured until
                // they respond.
                await this.WarmUpCamerasAsync(this.cameraResetTimeout);
            }
            finally
            {
                this.deviceLock.Release();
            }
        }

        /// <summary>
        /// Re-creates the camera instances and captures once from each camera,
        /// retrying until it succeeds or the given duration has elapsed.
        /// </summary>
        private async Task WarmUpCamerasAsync(TimeSpan warmUpDuration)
        {
            // Elapsed time is measured on the wall clock from this moment.
            var now = DateTime.Now;

            // The do-while loop makes at least one attempt. An attempt that starts just before the
            // deadline can run past it. Each attempt spends controlDelay plus up to two capture
            // timeouts. For example, with a 10 s limit and 1 s delays, there are at most about ten
            // attempts.
            do
            {
                try
                {
                    await Task.Delay(this.controlDelay);

                    await this.InitializeCamerasAsync();

                    log.Debug("capturing cameraA");
                    // Both frames land in the shared rgb buffer and are discarded; the captures
                    // only prove that the cameras respond.
                    await this.cameraA.CaptureAsync(this.rgb, (int)this.captureTimeout.TotalMilliseconds);
                    log.Debug("capturing cameraB");
                    await this.cameraB.CaptureAsync(this.rgb, (int)this.captureTimeout.TotalMilliseconds);

                    var seconds = DateTime.Now.Subtract(now).TotalSeconds;
                    log.Debug(string.Format("cameraB warmed up until {0} seconds elapsed", seconds));
                    return;
                }
                catch (Exception ex)
                {
                    var seconds = DateTime.Now.Subtract(now).TotalSeconds;
                    // Errors are logged and the loop continues. When time runs out, the method
                    // returns normally, so callers cannot tell whether warm-up succeeded.
                    log.Debug(string.Format("warming up - camera still not capturing after {0} seconds elapsed ({1})", seconds, ex.Message));
                }
            }
            while (DateTime.Now.Subtract(now) < warmUpDuration);
        }

        public void CameraPowerOff()
        {
            CameraPowerOffAsync().Wait();
        }

        /// <summary>
        /// Switches the cameras off through the output without disposing the camera objects.
        /// </summary>
        public async Task CameraPowerOffAsync()
        {
            if (!this.hasDeviceResetOutputDigitalChannel)
            {
                log.Warn("Skipping power off the device reset output digital channel");
                return;
            }

            bool lockTaken = await this.deviceLock.WaitAsync(this.captureTimeout);
            if (!lockTaken)
            {
                this.log.Warn("unable to power-off camera");
                return;
            }
            try
            {
                log.Info("power off the device reset output digital channel");
                // A false result throws after the lock is released; no warm-up follows.
                bool result = await this.robot.SetOutputAsync(this.deviceResetOutputDigitalChannel.Channel, true);
                if (!result)
                {
                    throw new Exception("SetOutputAsync command failed.");
                }
            }
            finally
            {
                this.deviceLock.Release();
            }
        }

        private readonly bool allowCameraInitializationFailure;

        private readonly DctsDiagnosticImageStore diagnosticImageStore;

        private readonly float cameraExposureSetting;

        private readonly int[] rgb;

        /// <summary>
        /// Four bytes per pixel, the same size in bytes as rgb. The BlockCopy calls therefore copy
        /// the whole frame.
        /// </summary>
        private readonly byte[] argb;

        private readonly ILog log = LogManager.GetLogger(typeof(DctsCaptureDeviceEscapiUsb));

        private readonly int frameWidth, frameHeight;

        /// <summary>
        /// Locks the device access and capture task.
        /// </summary>
        private readonly SemaphoreSlim deviceLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Used both as the lock-wait limit and as each camera's capture timeout.
        /// </summary>
        private readonly TimeSpan captureTimeout;

        private readonly int maxRetryCount;

        private readonly TimeSpan retryIntervalDuration;

        private readonly IRobotProvider robot;
        private readonly OutputDigitalChannel deviceResetOutputDigitalChannel;
        private readonly bool hasDeviceResetOutputDigitalChannel;

        /// <summary>
        /// Delay between switching the device reset output digital channel off and on again.
        /// </summary>
        private readonly TimeSpan powerResetDeviceNoResponseTimeout = TimeSpan.FromSeconds(1);

        /// <summary>
        /// The pause before each warm-up attempt.
        /// </summary>
        private readonly TimeSpan controlDelay = TimeSpan.FromSeconds(1);

        private readonly TimeSpan cameraResetTimeout;

        /// <summary>
        /// These fields are null until the first initialization and are replaced only while
        /// deviceLock is held.
        /// </summary>
        private ESCAPICamera cameraA, cameraB;
    }
}
