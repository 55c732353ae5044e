/*
 * Drives a mechanical dispensing tool through one axis of a stepper controller reached by host and
 * port, converting microliter volumes, rates and accelerations into motor steps using calibration
 * values. The constructor builds controller options in which only the calibrated axis is enabled.
 * StartCommunicationThread then subscribes to robot tool changes, and whenever this tool type is
 * attached, a background loop retries ConfigureAsync until the device is set up. Configuration,
 * status reads, parameter writes, moves and stops are serialized by one single-permit semaphore. A
 * mock mode skips device calls, and a cache of the last applied mechanical parameters avoids
 * rewriting identical settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Calbetor.Hardware.MotorController.Devices.AllMotion;
using Calbetor.Hardware.MotorController.Devices.AllMotion.Configuration;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.DispensingTool.Puredyne;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Physical.Dispenser;
using BioAssemblyBot.Core.Provider;
using log4net;
using Microsoft.Extensions.Options;
using AllMotionMechanicalDispenser = BioAssemblyBot.Core.Calibration.AllMotionMechanicalDispenser;

namespace BioAssemblyBot.Core.DispensingTool {
    /// <summary>
    /// Keeps a dispensing tool configured while it is attached and turns microliter-based requests
    /// into command strings for its motor axis.
    /// </summary>
    public class AmbientPuredyneDispensingTool {
        private readonly ILog _log = LogManager.GetLogger(typeof(AmbientPuredyneDispensingTool));

        /// <summary>
        /// Source of the connection timing, the axis and controller address, the motion limits and
        /// the steps-per-microliter conversion.
        /// </summary>
        private readonly AmbientPuredyneKitBCalibration _calibration;
        private readonly IRobotProvider _robot;
        /// <summary>
        /// Wait after the tool is attached before the first configuration attempt is made.
        /// </summary>
        private readonly TimeSpan _toolConnectedInitializationDelay;
        private readonly EzStepperController _motorController;
        private readonly int _motorControllerAddress;
        private readonly int _motorAxisNumber;
        /// <summary>
        /// Upper bound on how long status, dispense and stop calls wait for the device semaphore
        /// before throwing TimeoutException.
        /// </summary>
        private readonly TimeSpan _timeout;
        private readonly TimeSpan _retryDelay;
        private readonly IDispenserProvider _pneumaticDispenser;
        /// <summary>
        /// Cache of the last parameters written to the controller.
        /// SetMechanicalDispensingParametersAsync skips the write when a request matches it, and
        /// configure, stop and cycle completion clear it so the next request is written again.
        /// </summary>
        private readonly MechanicalDispensingParameters _mechanicalDispensingParameters = new MechanicalDispensingParameters();
        /// <summary>
        /// Stays null until StartCommunicationThread is called, and ShouldSkip treats that as "not
        /// ready".
        /// </summary>
        private IPhysicalProvider _physicalProvider;
        /// <summary>
        /// Cancels the current background configuration loop when a new tool-change event starts
        /// another one.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Makes the check-cancel-replace of the background loop atomic when tool-change events
        /// overlap.
        /// </summary>
        private readonly object _connectionThreadLock = new object();
        /// <summary>
        /// True only after ConfigureAsync finishes both device commands; it is reset when the tool
        /// is detached or a configuration attempt fails, forcing a fresh configuration.
        /// </summary>
        private bool _configured;
        private bool _mockEnabled;

        /// <summary>
        /// One permit, so at most one operation talks to the motor controller at a time.
        /// </summary>
        private readonly SemaphoreSlim _deviceSemaphoreSlim = new SemaphoreSlim(1, 1);

        public const int AirLineCount = 1;
        public const double MinimumPressure = 0;
        public const double MaximumPressure = 7.25;

        /// <summary>
        /// All three dependencies are required; a null argument throws ArgumentNullException before
        /// any field is derived.
        /// </summary>
        public AmbientPuredyneDispensingTool(AmbientPuredyneKitBCalibration calibration, IRobotProvider robot, IDispenserProvider pneumaticDispenser) {
            _calibration = calibration ?? throw new ArgumentNullException(nameof(calibration));
            _robot = robot ?? throw new ArgumentNullException(nameof(robot));
            _pneumaticDispenser = pneumaticDispenser ?? throw new ArgumentNullException(nameof(pneumaticDispenser));

            _toolConnectedInitializationDelay = TimeSpan.FromSeconds(_calibration.ToolConnectedInitializationDelaySeconds);
            _timeout = TimeSpan.FromSeconds(_calibration.TimeoutSeconds);
            _retryDelay = TimeSpan.FromSeconds(_calibration.ConnectionRetrySeconds);
            _motorControllerAddress = calibration.MotorControllerAddress;
            _motorAxisNumber = calibration.MotorAxisNumber;
            // Only axes 1 to 4 exist on the controller configured in GetOptions, so any other
            // number fails here rather than when commands are built.
            if (_motorAxisNumber < 1 || _motorAxisNumber > 4) {
                throw new NotImplementedException($"MotorAxisNumber '{_motorAxisNumber}' is expected to be between 1 and 4, inclusive");
            }
            // Must run after the calibration, address and axis fields are set, because GetOptions
            // reads _motorControllerAddress and _motorAxisNumber and its step conversions read
            // _calibration.
            var options = GetOptions(_calibration);
            _motorController = new EzStepperController(new Puredyne.PuredyneLogger(_log), options);
        }

        /// <summary>
        /// Builds controller options for one device with four axes, where only the calibrated axis
        /// gets the real settings and the other three are disabled.
        /// </summary>
        private IOptions<EzStepperOptions> GetOptions(AmbientPuredyneKitBCalibration calibration) {
            var axisSettings = new EzStepperPerAxisOptions {
                HasEncoder = false,
                Input1AdcThreshold = ushort.MaxValue,
                Input2AdcThreshold = ushort.MaxValue,
                IsRangeLimited = true,
            };
            // Maps the calibration's enums onto the controller library's enums; an unlisted value
            // throws NotImplementedException.
            axisSettings.DirectionOfRotation = calibration.DirectionOfRotation switch {
                AllMotionMechanicalDispenser.DirectionOfRotation.Default => DirectionOfRotation.Default,
                AllMotionMechanicalDispenser.DirectionOfRotation.Reversed => DirectionOfRotation.Reversed,
                _ => throw new NotImplementedException(),
            };
            axisSettings.LimitPolarity = calibration.LimitPolarity switch {
                AllMotionMechanicalDispenser.LimitPolarity.NormallyClosed => LimitPolarity.NormallyClosed,
                AllMotionMechanicalDispenser.LimitPolarity.NormallyOpen => LimitPolarity.NormallyOpen,
                _ => throw new NotImplementedException(),
            };
            // Only 2 and 16 microsteps per step are accepted; any other MicrostepLength throws
            // ArgumentException at construction.
            axisSettings.MicrostepResolution = calibration.MicrostepLength switch {
                2 => StepsToMicrosteps.OneTo2,
                16 => StepsToMicrosteps.OneTo16,
                _ => throw new ArgumentException(message: "Unsupported/invalid value", paramName: nameof(calibration.MicrostepLength))
            };
            axisSettings.HoldCurrent = calibration.HoldCurrent;
            axisSettings.MoveCurrent = calibration.MoveCurrent;
            // Starting acceleration and velocity go through the same microliter-to-step conversion
            // as runtime moves, so each is at least 1.
            axisSettings.StartingAcceleration = GetAccelerationSteps(calibration.StartingAcceleration);
            axisSettings.StartingVelocity = GetStepsFromMicroliters(calibration.StartingVelocity);

            var targetAxisOptions = axisSettings;
            var offSettings = new EzStepperPerAxisOptions { IsEnabled = false };

            // Timeout and reconnection delay are passed in seconds as stored in calibration, and
            // the polling interval in milliseconds is reused as the wait after a terminate
            // command.
            return Options.Create<EzStepperOptions>(new EzStepperOptions {
                CommunicationTimeout = calibration.TimeoutSeconds,
                Host = calibration.Host,
                Port = calibration.Port,
                ReconnectionDelay = calibration.ConnectionRetrySeconds,
                TerminateWhenBusyMaxAttempts = 1,
                PollingInterval = calibration.OperationCompletedPollingIntervalMs,
                WaitDurationAfterTerminate = calibration.OperationCompletedPollingIntervalMs,
                Devices = new List<EzStepperPerDeviceOptions> {
                new EzStepperPerDeviceOptions {
                    // The same options instance is shared by whichever axis slot matches
                    // _motorAxisNumber; the other three slots get offSettings.
                    Address = _motorControllerAddress,
                    AxisCount = 4,
                    AxisOne = _motorAxisNumber == 1 ? targetAxisOptions: offSettings,
                    AxisTwo = _motorAxisNumber == 2 ? targetAxisOptions: offSettings,
                    AxisThree = _motorAxisNumber == 3 ? targetAxisOptions: offSettings,
                    AxisFour = _motorAxisNumber == 4 ? targetAxisOptions: offSettings,
                }
            }
            });
        }

        /// <summary>
        /// Switches mock mode on or off. When mock mode goes from enabled to disabled while this
        /// tool is still attached, it keeps retrying ConfigureAsync until it succeeds, the tool is
        /// removed, or cancellation is requested.
        /// </summary>
        public async Task SetMockEnablementAsync(PuredyneMockEnablement mockEnablement, CancellationToken cancelToken = default) {
            // The previous value decides whether a reconnect is needed; turning off a mode that
            // was already off starts no loop.
            var wasMockEnabled = _mockEnabled;
            _mockEnabled = mockEnablement switch {
                PuredyneMockEnablement.Disabled => false,
                PuredyneMockEnablement.Enabled => true,
                _ => throw new NotImplementedException($"Unrecognized mockEnablement '{mockEnablement}'"),
            };
            if (_mockEnabled) {
                _log.Info("Session mock is enabled");
            } else {
                _log.Info("Stopping session mock...");
                // Checked once before the loop; inside the loop the tool is re-checked on every
                // pass.
                var mockConnectedAnymore = wasMockEnabled && _physicalProvider.Robot.CurrentTool()?.ToolType == ToolType.AmbientPuredyneKitB;
                while (mockConnectedAnymore) {
                    cancelToken.ThrowIfCancellationRequested();
                    if (_physicalProvider.Robot.CurrentTool()?.ToolType != ToolType.AmbientPuredyneKitB) {
                        _log.Warn("Stopped session mock");
                        return;
                    }
                    try {
                        // If the device was already marked configured, ConfigureAsync returns at
                        // once and no commands are resent.
                        await ConfigureAsync(cancelToken);
                        return;
                    } catch (Exception ex) {
                        // Clearing the flag makes the next pass attempt a full configuration
                        // instead of returning early.
                        _configured = false;
                        _log.Error("Failed to connect: " + ex.Message, ex);
                    }

                    // Throws OperationCanceledException if the token is cancelled during the wait
                    // between attempts.
                    await Task.Delay(_retryDelay, cancelToken);
                }
            }
        }

        /// <summary>
        /// Runs on every tool change raised by the physical provider. When this tool is attached,
        /// it starts a detached retry loop that configures the device; when any other tool is
        /// attached, it marks the device as unconfigured.
        /// </summary>
        private void OnRobotToolIdentified(object sender, RobotToolIdentifiedEventArgs e) {
            // A disabled calibration makes the whole handler a no-op, so the tool is never
            // configured.
            if (!_calibration.IsEnabled) {
                return;
            }
            lock (_connectionThreadLock) {
                // Leaves any running loop alone; that loop sees the different tool on its next
                // check and stops.
                if (_physicalProvider.Robot.CurrentTool()?.ToolType != ToolType.AmbientPuredyneKitB) {
                    _configured = false;
                    return;
                }

                // Cancels an earlier loop so that only one configuration loop runs per attachment.
                if (_cancellationTokenSource != null) {
                    _cancellationTokenSource.Cancel();
                    _cancellationTokenSource = null;
                }

                _cancellationTokenSource = new CancellationTokenSource();
                var cancel = _cancellationTokenSource.Token;

                //https://docs.microsoft.com/en-us/archive/msdn-magazine/2014/march/async-programming-patterns-for-asynchronous-mvvm-applications-commands
#pragma warning disable CS4014 // Intentionally do not await; mimics an event handler
                Task.Run(async () => {
                    // Gives the newly attached tool time to come up before the first attempt.
                    _log.Info(string.Format("Delaying {0} seconds", _toolConnectedInitializationDelay.TotalSeconds) + " to allow activation");
                    await Task.Delay(_toolConnectedInitializationDelay, cancel);
                    while (true) {
                        // Exits the loop once a newer tool-change event has cancelled this token.
                        cancel.ThrowIfCancellationRequested();
                        if (_physicalProvider.Robot.CurrentTool()?.ToolType != ToolType.AmbientPuredyneKitB) {
                            _log.Warn("Stopped session mock");
                            return;
                        }
                        try {
                            await ConfigureAsync(cancel);
                            return;
                        } catch (Exception ex) {
                            // Forces the next attempt to reconfigure fully instead of returning
                            // early.
                            _configured = false;
                            _log.Error("Failed to connect: " + ex.Message, ex);
                        }

                        await Task.Delay(_retryDelay, cancel);
                    }
                }, cancel);
#pragma warning restore
            }
        }

        /// <summary>
        /// Sets up the controller unless mocked or already configured. Each call clears the cached
        /// mechanical parameters first, so the next set request always writes them.
        /// </summary>
        private async Task ConfigureAsync(CancellationToken cancelToken) {
            _mechanicalDispensingParameters.Clear();
            if (_mockEnabled) {
                _log.Info("Session is mocked");
                return;
            }
            if (_configured) {
                _log.Info("Already configured");
                return;
            }

            _log.Info("Acquiring lock to configure...");
            // Waits with no timeout, only the cancellation token, so a long-running operation
            // delays configuration rather than failing it.
            await _deviceSemaphoreSlim.WaitAsync(cancelToken);
            try {
                // Reset before the device commands, so that if either command throws, the tool
                // stays marked unconfigured.
                _configured = false;

                //set options -> this registers the device
                await _motorController.ConfigureDevice(_motorControllerAddress, cancelToken);

                // Sends the command string built by ConfigureAxis to the device registered just
                // above.
                await _motorController.SendCustomCommand(_motorControllerAddress, ConfigureAxis, LogUtils.LogToDebug, cancelToken: cancelToken);
                _configured = true;
            } finally {
                _deviceSemaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Blocking wrapper around GetStatusAsync with no cancellation token.
        /// </summary>
        public PuredyneStatus GetStatus() {
            return GetStatusAsync().Result;
        }

        /// <summary>
        /// Returns fixed values in mock mode; otherwise reads inputs, firmware and positions under
        /// the device semaphore and turns the bit flags into booleans.
        /// </summary>
        public async Task<PuredyneStatus> GetStatusAsync(CancellationToken cancelToken = default) {
            if (_mockEnabled) {
                _log.Info("Session is mocked");
                return new PuredyneStatus {
                    DigitalInput1 = false,
                    DigitalInput2 = true,
                    DigitalInput3 = false,
                    DigitalInput4 = true,
                    AnalogInput1 = 0,
                    AnalogInput2 = 1,
                    Position = 3,
                    FirmwareInfo = "mock firmware"
                };
            }

            if (!await _deviceSemaphoreSlim.WaitAsync(_timeout, cancelToken)) {
                throw new TimeoutException($"Time expired waiting for device to become available");
            }

            try {
                var status = new PuredyneStatus();

                var digitalInputs = await _motorController.ReadDigitalInputs(_motorControllerAddress, _motorAxisNumber, cancelToken);
                var analogInputs = await _motorController.ReadAnalogInputs(_motorControllerAddress, _motorAxisNumber, cancelToken);
                var firmwareInfo = await _motorController.ReadFirmwareInfo(_motorControllerAddress, cancelToken);
                var position = await _motorController.ReadPositions(_motorControllerAddress, cancelToken);

                // Each boolean is true only when its flag bit is set: input 1 is Switch1, input 2
                // is Switch2, input 3 is Home, input 4 is UpperLimit.
                status.DigitalInput1 = (digitalInputs.Inputs & DigitalInputs.Switch1) == DigitalInputs.Switch1;
                status.DigitalInput2 = (digitalInputs.Inputs & DigitalInputs.Switch2) == DigitalInputs.Switch2;
                status.DigitalInput3 = (digitalInputs.Inputs & DigitalInputs.Home) == DigitalInputs.Home;
                status.DigitalInput4 = (digitalInputs.Inputs & DigitalInputs.UpperLimit) == DigitalInputs.UpperLimit;
                status.AnalogInput1 = analogInputs.Input1;
                status.AnalogInput2 = analogInputs.Input2;
                status.FirmwareInfo = firmwareInfo;
                {
                    var tmp = position.Positions;
                    // Picks the position of the calibrated axis; a null reading for that axis
                    // throws instead of returning a default.
                    status.Position = _calibration.MotorAxisNumber switch {
                        1 => tmp.AxisOne ?? throw new Exception($"Value is not available"),
                        2 => tmp.AxisTwo ?? throw new Exception($"Value is not available"),
                        3 => tmp.AxisThree ?? throw new Exception($"Value is not available"),
                        4 => tmp.AxisFour ?? throw new Exception($"Value is not available"),
                        _ => throw new NotImplementedException($"Axis '{_motorAxisNumber}' is not implemented"),
                    };
                }

                return status;
            } finally {
                _deviceSemaphoreSlim.Release();
            }
        }

        /// <summary>
        /// True when the robot is disconnected or StartCommunicationThread has not supplied a
        /// physical provider; the caller then returns without doing anything.
        /// </summary>
        private bool ShouldSkip(string operationName) {
            if (!_robot.IsConnected) {
                _log.Warn("Robot is not connected, ignoring '" + operationName + "'");
                return true;
            }
            if (_physicalProvider == null) {
                _log.Warn("Physical provider is not set, ignoring '" + operationName + "'");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stops whatever the controller is running, then writes both travel limits and the three
        /// velocities to the target axis in one command string. It expects the caller to hold the
        /// device semaphore.
        /// </summary>
        private async Task WriteMechanicalDispensingParametersAsync(
            int retractRateSteps,
            int retractLengthSteps,
            int dispenseRateSteps,
            int extendRateSteps,
            int extendLengthSteps) {
            // Uses CancellationToken.None, so this terminate is not cancellable.
            await _motorController.TerminateCommand(_motorControllerAddress, CancellationToken.None);

            await _motorController.SendCustomCommand(_motorControllerAddress, tw => {
                Commands.WriteDesignateTargetAxis(4, tw, _motorAxisNumber);
                // The extend length goes to the SR limit and the retract length to the RR limit;
                // the R, F and B velocities take the extend, dispense and retract rates in that
                // order.
                Commands.WriteSettingSRLimitRangePosition(tw, extendLengthSteps);
                Commands.WriteSettingRRLimitRangePosition(tw, retractLengthSteps);
                Commands.WriteSettingRUnitVelocity(tw, extendRateSteps);
                Commands.WriteSettingFUnitVelocity(tw, dispenseRateSteps);
                Commands.WriteSettingBUnitVelocity(tw, retractRateSteps);
            }, LogUtils.LogToDebug);
        }

        /// <summary>
        /// Validates microliter values, converts them to steps, and writes them under the device
        /// semaphore. In mock mode it returns after validation, so invalid input still throws even
        /// when mocked.
        /// </summary>
        private async Task ApplyMechanicalDispensingParametersAsync(
            double extendLength,
            double extendRate,
            double dispenseRate,
            double retractLength,
            double retractRate) {
            // Lengths must be non-negative. A rate is checked against MaximumRate only when its
            // length is positive, so a zero length accepts any rate.
            if (extendLength < 0) {
                throw new ArgumentOutOfRangeException(nameof(extendLength), $"Value was {extendLength}, maybe it needs absolute value");
            }
            if (extendLength > 0 && extendRate > _calibration.MaximumRate) {
                throw new ArgumentOutOfRangeException(nameof(extendRate), $"If value is greater than 0, it must be <= {_calibration.MaximumRate}");
            }
            if (retractLength < 0) {
                throw new ArgumentOutOfRangeException(nameof(retractLength), $"Value was {retractLength}, maybe it needs absolute value");
            }
            if (retractLength > 0 && retractRate > _calibration.MaximumRate) {
                throw new ArgumentOutOfRangeException(nameof(retractRate), $"If value is greater than 0, it must be <= {_calibration.MaximumRate}");
            }
            // The dispense rate is required even when both lengths are zero.
            if (dispenseRate <= 0) {
                throw new ArgumentOutOfRangeException(nameof(dispenseRate), $"Value must be greater than 0");
            }
            if (_mockEnabled) {
                _log.Info($"Session is mocked, ignoring {nameof(ApplyMechanicalDispensingParametersAsync)}");
                return;
            }

            // This wait has no cancellation token and uses TimeoutSeconds directly.
            if (!await _deviceSemaphoreSlim.WaitAsync(TimeSpan.FromSeconds(_calibration.TimeoutSeconds))) {
                throw new TimeoutException($"Time expired waiting for shared device");
            }
            try {
                _log.Info("Got lock to write");
                _log.Info("--> Mechanical Dispensing Settings -->");
                _log.Info($"extendLength: {extendLength}, extendRate: {extendRate}");
                _log.Info($"dispenseRate: {dispenseRate}");
                _log.Info($"retractLength: {retractLength}, retractRate: {retractRate}");
                _log.Info("Converting to steps");

                // The conversion has a floor of one step, so a length of 0 µL is still written as
                // 1 step.
                var extendUL = GetStepsFromMicroliters(extendLength);
                var extend = GetStepsFromMicroliters(extendRate);
                var dispense = GetStepsFromMicroliters(dispenseRate);
                var retractUL = GetStepsFromMicroliters(retractLength);
                var withdraw = GetStepsFromMicroliters(retractRate);

                _log.Info($"in steps: extendLength: {extendUL}, extendRate: {extend}");
                _log.Info($"in steps: dispenseRate: {dispense}");
                _log.Info($"in steps: retractLength: {retractUL}, retractRate: {withdraw}");

                // Arguments are passed in the callee's parameter order: retract rate, retract
                // length, dispense rate, extend rate, extend length.
                await WriteMechanicalDispensingParametersAsync(withdraw, retractUL, dispense, extend, extendUL);
            } finally {
                _deviceSemaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Public entry point that stops all pneumatic dispensing, then writes mechanical
        /// parameters only when they differ from the cached set, and records them after a
        /// successful write.
        /// </summary>
        public async Task SetMechanicalDispensingParametersAsync(
            double extendLength,
            double extendRate,
            double dispenseRate,
            double retractLength,
            double retractRate) {
            if (ShouldSkip(nameof(SetMechanicalDispensingParametersAsync))) {
                return;
            }
            // The robot must currently hold this tool type, or the call throws instead of being
            // skipped.
            if (_physicalProvider.Robot.CurrentTool()?.ToolType != ToolType.AmbientPuredyneKitB) {
                throw new InvalidOperationException("The dispensing tool is not connected");
            }
            // Pneumatic dispensing is stopped even when the parameters match and nothing else is
            // written.
            await _pneumaticDispenser.StopAllAsync();
            if (_mechanicalDispensingParameters.IsMatch(
                    extendLength,
                    extendRate,
                    dispenseRate,
                    retractLength,
                    retractRate)) {
                _log.Info($"=== {nameof(SetMechanicalDispensingParametersAsync)}: parameters match ({_mechanicalDispensingParameters}), not changing ===");
                return;
            }
            await ApplyMechanicalDispensingParametersAsync(
                extendLength,
                extendRate,
                dispenseRate,
                retractLength,
                retractRate);
            // Recorded only after the apply step succeeds, so a failed write leaves the old cache
            // in place. In mock mode the apply step returns early but the values are still
            // recorded.
            _mechanicalDispensingParameters.Set(
                extendLength,
                extendRate,
                dispenseRate,
                retractLength,
                retractRate);
        }

        /// <exception cref="ArgumentOutOfRangeException"></exception>
        /// <exception cref="TimeoutException"></exception>
        public async Task DispenseOrWithdrawAsync(
            double volume,
            double acceleration,
            double rate,
            DispensingToolDirection direction,
            DispensingToolStart start,
            CancellationToken cancelToken = default) {
            // Volume, acceleration and rate must all be strictly positive; these checks run before
            // the mock check.
            if (volume <= 0) {
                throw new ArgumentOutOfRangeException(nameof(volume), $"Value was {volume}");
            }
            if (acceleration <= 0) {
                throw new ArgumentOutOfRangeException(nameof(acceleration), $"Value was {acceleration}");
            }
            if (rate <= 0) {
                throw new ArgumentOutOfRangeException(nameof(rate), $"Value was {rate}");
            }
            if (_mockEnabled) {
                _log.Info($"=== Disabled mode, ignoring {nameof(DispenseOrWithdrawAsync)}({volume}uL, {acceleration}uL/sec², {rate}uL/sec, " + $"{direction}, {start}) ===");
                return;
            }

            // Holds the semaphore only while the command string is sent; it does not wait for the
            // move to finish.
            if (!await _deviceSemaphoreSlim.WaitAsync(_timeout, cancelToken)) {
                throw new TimeoutException($"Time expired waiting for device to become available");
            }
            try {
                // Example: with StepsPerRotation 3200 and MicrolitersPerRotation 10, there are 320
                // steps per µL, so 2.5 µL becomes 800 steps.
                var totalSteps = GetStepsFromMicroliters(volume);
                var convertAccelerationToSteps = GetAccelerationSteps(acceleration);
                var convertRateToSteps = GetStepsFromMicroliters(rate);

                await _motorController.SendCustomCommand(_motorControllerAddress, tw => {
                    // Selects a per-axis character value that is passed as the first argument of
                    // WriteDesignateTargetAxis.
                    var axisDesignation = _motorAxisNumber switch {
                        1 => (char)0x68,
                        2 => (char)0xC8,
                        3 => (char)0x130,
                        4 => (char)0x190,
                        _ => throw new NotImplementedException($"Axis '{_motorAxisNumber}' is not implemented"),
                    };
                    // Everything after this in the string applies to the selected axis:
                    // acceleration, a relative move whose sign follows the direction, velocity,
                    // and then the start command.
                    Commands.WriteDesignateTargetAxis(axisDesignation, tw, _motorAxisNumber);
                    Commands.WriteSetAcceleration(tw, convertAccelerationToSteps);
                    switch (direction) {
                        case DispensingToolDirection.Dispense:
                            Commands.WriteMovePositive(tw, totalSteps);
                            break;
                        case DispensingToolDirection.Withdraw:
                            Commands.WriteMoveNegative(tw, totalSteps);
                            break;
                        default:
                            throw new NotImplementedException($"Direction '{direction}' is not implemented");
                    }
                    Commands.WriteSetVelocity(tw, convertRateToSteps);
                    // Reads and updates per-tool state on the physical provider, so this must run
                    // after StartCommunicationThread.
                    var motorController = _physicalProvider.CurrentPuredyneKitBMotorController;
                    switch (start) {
                        case DispensingToolStart.Immediately:

                            // Only when both SyringeMode and NozzlePurging are set does the start
                            // use the multi-section move written as the final command; any other
                            // combination uses a plain run.
                            if ((motorController.SyringeMode, motorController.NozzlePurging) == (true, true)) {
                                Commands.WriteMoveTargetAxisToPositionMultipleSectionsAndMore(consecutivelyFinalCommandString: true, textWriter: tw);
                            } else {
                                Commands.WriteRun(tw);
                            }
                            // Cleared after every immediate start, so the purge variant is picked
                            // at most once until NozzlePurging is set again.
                            motorController.NozzlePurging = false;
                            break;
                        case DispensingToolStart.WaitForInput:
                            // Writes a multi-section distance of 0 before the run.
                            Commands.WriteMoveTargetAxisToDistanceMultipleSections(tw, 0);
                            Commands.WriteRun(tw);
                            break;
                        default:
                            throw new NotImplementedException($"Start is '{start}'");
                    }
                }, LogUtils.LogToDebug, cancelToken: cancelToken);
            } finally {
                _deviceSemaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Clears the cached parameters and then waits for the controller to be idle, so the next
        /// set request rewrites the settings.
        /// </summary>
        public async Task CompleteDispensingCycle() {
            _mechanicalDispensingParameters.Clear();
            await WaitForReady();
        }

        /// <summary>
        /// Clears the cache, then, under the semaphore, terminates the current command and waits
        /// until the controller reports ready.
        /// </summary>
        public async Task StopAsync(CancellationToken cancelToken = default) {
            _mechanicalDispensingParameters.Clear();
            if (_mockEnabled) {
                _log.Info($"Session is mocked, ignoring {nameof(StopAsync)}");
                return;
            }

            if (!await _deviceSemaphoreSlim.WaitAsync(_timeout, cancelToken)) {
                throw new TimeoutException($"Time expired waiting for device to become available");
            }

            try {
                await _motorController.TerminateCommand(_motorControllerAddress, cancelToken);
                await _motorController.WaitForReady(_motorControllerAddress, cancelToken);
            } finally {
                _deviceSemaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Converts µL/s² to steps with the same ratio, divides by a fixed constant, truncates, and
        /// applies a floor of 1. Example: 320 steps/µL and 10 µL/s² gives 3200 steps, and 3200 /
        /// 1525.87890625 ≈ 2.097, so the result is 2.
        /// </summary>
        private int GetAccelerationSteps(double microlitersPerSecondSquared) {
            return Math.Max((int)(GetStepsFromMicroliters(microlitersPerSecondSquared) / 1525.87890625), 1);
        }

        /// <summary>
        /// Multiplies by StepsPerRotation / MicrolitersPerRotation and truncates toward zero, with
        /// a minimum of 1. Example: 0.001 µL at 320 steps/µL gives 0.32, which becomes 1.
        /// </summary>
        private int GetStepsFromMicroliters(double microliters) {
            var stepsPerMicroliter = _calibration.StepsPerRotation / _calibration.MicrolitersPerRotation;
            return Math.Max((int)(microliters * stepsPerMicroliter), 1);
        }

        /// <summary>
        /// Waits for the controller to be idle without taking the device semaphore; in mock mode it
        /// returns immediately.
        /// </summary>
        public async Task WaitForReady(CancellationToken cancelToken = default) {
            if (_mockEnabled) {
                _log.Info("session is mocked");
                return;
            }
            await _motorController.WaitForReady(_motorControllerAddress, cancelToken);
        }

        /// <exception cref="ArgumentNullException"></exception>
        public void StartCommunicationThread(IPhysicalProvider physicalProvider) {
            _log.Debug($"📗 Starting communication thread");
            _physicalProvider = physicalProvider ?? throw new ArgumentNullException(nameof(physicalProvider));
            _physicalProvider.RobotToolChanged += OnRobotToolIdentified;
        }

        /// <summary>
        /// Command string sent once per configuration: it targets the calibrated axis, resets the
        /// stored position to a fixed value, and starts execution.
        /// </summary>
        private void ConfigureAxis(TextWriter writer) {
            // axis target: this sets the device that all subsequent commands are directed
            Commands.WriteDesignateTargetAxis(4, writer, _motorAxisNumber);
            //positions
            Commands.WriteResetPosition(writer, 2000000000);
            //Tells the motor to start auto-executing all the commands.
            Commands.WriteRun(writer);
        }
    }
}
