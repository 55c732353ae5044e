/*
 * Runs a closed temperature loop for one robot tool holder, storage bay, stage or media container.
 * The loop runs on PID gains and limits chosen from a set of channel modes, each naming an
 * operation mode, measurement hardware and digital outputs. Raw analog samples arrive through
 * SetAnalogInputValue and are turned into temperatures by a calibration measurement object looked
 * up per tool or per hardware type. The PID base reads the process value and setpoint through
 * delegates wired in the constructor and writes its output back, which becomes an on/off duty
 * pattern on the channel's digital signal. Start selects the channel, measurement and PID mode and
 * enables the loop; Stop disables it, drops the outputs and clears the channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.Temperature;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Physical;
using log4net;

namespace BioAssemblyBot.Core.Temperature
{
    /// <summary>
    /// Inherits the loop itself from PID and supplies its measurement, setpoint and output
    /// handling; the _isActive flag and the current channel mode together decide whether GPIO calls
    /// may proceed.
    /// </summary>
    public class TemperatureController : PID, IWebApiLiteController
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TemperatureController));

        /// <summary>
        /// Lock object held by StartInternal and Stop so that starting and stopping, including
        /// their GPIO changes and the setpoint write, do not interleave.
        /// </summary>
        private readonly object _TargetTemperature = new object();

        /// <summary>
        /// Guards _analogInputValueQueue and _currentFrameRate, which are replaced on start and
        /// stop and trimmed on each new sample.
        /// </summary>
        private readonly object _AnalogInputValueLock = new object();
        private float _targetTemperature;
        /// <summary>
        /// Rolling window of recent raw samples, capped at the current ballpark frame rate, used by
        /// GetAverageTemperature.
        /// </summary>
        private Queue<ushort> _analogInputValueQueue = new Queue<ushort>();

        private readonly ICollection<TemperatureChannelMode> _temperatureChannelModes;
        private TemperatureChannelMode _currentTemperatureChannelMode;
        private readonly IGpioManager _gpioManager;
        private ITemperatureMeasurement _currentTemperatureMeasurement;
        private ushort _analogInputValue;
        private bool _isActive;
        private int _currentFrameRate;
        /// <summary>
        /// Caps _exceededRangeQueue and serves as the PID interval handed to Initialize.
        /// </summary>
        public const int MaximumFrameRatePlcSupports = 13;
        /// <summary>
        /// Chosen by the kind of controlling object and passed with bayId to every temperature
        /// conversion.
        /// </summary>
        private readonly TemperatureOffsetType temperatureOffsetType;
        /// <summary>
        /// Set only on the storage bay path; null otherwise.
        /// </summary>
        private readonly Guid? bayId;
        private readonly IPhysicalProvider _Physical;
        private readonly float _Interval;
        private readonly bool _DiagEnabled;
        private readonly string _DiagMeasurementHWName;
        private readonly PhysicalObject _ControllingPhysicalObject;
        private readonly bool _isRobotArm;
        private readonly bool _isStorageBay;
        private readonly TemperatureStorageBay _temperatureStorageBay;
        private readonly bool _isToolHolder;
        private readonly TemperatureToolHolder _temperatureToolHolder;
        private readonly bool _isStage;
        private readonly TemperatureStage _temperatureStage;
        private readonly bool _isMediaContainer;
        private readonly TemperatureMediaContainer _temperatureMediaContainer;
        /// <summary>
        /// Recent throttle decisions, true for frames where the output signal was switched on; the
        /// share of true entries is the duty already delivered.
        /// </summary>
        private Queue<bool> _exceededRangeQueue = new Queue<bool>(MaximumFrameRatePlcSupports);

        public TemperatureController(IPhysicalProvider physical, IGpioManager io, PhysicalObject controllingPhysicalObject, ICollection<TemperatureChannelMode> channelModes, bool diagnosticsEnabled, string diagnosticsMeasurementHardwareName)
        {
            // The frame rate comes from the constant, so it is 13 here and also becomes the PID
            // interval below.
            var frameRate = MaximumFrameRatePlcSupports;

            if (frameRate <= 0)
            {
                throw new Exception(string.Format("Temperature Controller can only be used with robot or PLCs with a FrameRate above 0 but received '{0}'", frameRate));
            }

            // A controller needs at least one non-null channel, because ChannelModes.First() and
            // Max/Min over the modes are used without further checks later.
            if (channelModes == null || channelModes.Count == 0)
            {
                throw new Exception($"{nameof(channelModes)} must have at least 1 channel");
            }

            if (channelModes.Any(x => x == null))
            {
                throw new Exception($"{nameof(channelModes)} can not contain a null entry or null values");
            }

            _gpioManager = io;

            // Rejects configurations that map one operation mode to the same analog input more
            // than once. For example two Heating modes on the same input form a group of two and
            // throw; two Heating modes on different inputs pass here but later make
            // SetTemperatureOperationMode fail, since it needs exactly one match.
            var misconfigured = channelModes
                .GroupBy(x => new { x.OperationMode, x.InputAnalogEnum })
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();

            var misconfiguredString = string.Empty;

            // Builds one line per duplicated pair so that every duplicate is reported in a single
            // exception.
            foreach (var group in misconfigured)
            {
                misconfiguredString += $"{nameof(TemperatureChannelMode)} with {nameof(group.OperationMode)} {group.OperationMode} " +
                                       $"destined for {nameof(group.InputAnalogEnum)} {group.InputAnalogEnum} was configured more than once{Environment.NewLine}";
            }

            if (misconfiguredString != string.Empty)
            {
                throw new NotSupportedException(misconfiguredString);
            }

            _temperatureChannelModes = channelModes;

            // Physical supplies calibration data and is required before the measurement lookup
            // below.
            _Physical = physical ?? throw new Exception($"{nameof(_Physical)} is null");

            if (controllingPhysicalObject == null)
            {
                throw new ArgumentNullException($"{nameof(controllingPhysicalObject)} value was null. A non null tool holder must be passed in.");
            }

            // Robot arm
            if (controllingPhysicalObject is RobotTemperatureToolHolder robotTemperatureToolHolder)
            {
                // On the robot arm the stored controlling object is the holder's own controlling
                // object, while tool lookups use the holder itself.
                _ControllingPhysicalObject = robotTemperatureToolHolder.ControllingPhysicalObject;
                _isRobotArm = true;
                _isToolHolder = true;
                _temperatureToolHolder = robotTemperatureToolHolder;
                temperatureOffsetType = TemperatureOffsetType.RobotArm;
            }
            // Tool holder
            else if (controllingPhysicalObject is TemperatureToolHolder temperatureToolHolder)
            {
                // Storage bay
                if (temperatureToolHolder.ControllingPhysicalObject is TemperatureStorageBay temperatureStorageBay)
                {
                    _ControllingPhysicalObject = temperatureStorageBay;
                    _isStorageBay = true;
                    _temperatureStorageBay = temperatureStorageBay;
                    bayId = _temperatureStorageBay.Id;
                    _isToolHolder = true;
                    _temperatureToolHolder = temperatureToolHolder;
                    temperatureOffsetType = TemperatureOffsetType.StorageBay;
                }
            }
            // Stage
            else if (controllingPhysicalObject is TemperatureStage temperatureStage)
            {
                // A stage has no tool, so _isToolHolder stays false and GetPidMode uses the fixed
                // Stage hardware.
                _ControllingPhysicalObject = temperatureStage;
                _isStage = true;
                _temperatureStage = temperatureStage;
                temperatureOffsetType = TemperatureOffsetType.Stage;
            }
            // Other
            else if (controllingPhysicalObject is TemperatureMediaContainer temperatureMediaContainer)
            {
                _ControllingPhysicalObject = temperatureMediaContainer;
                _isMediaContainer = true;
                _temperatureMediaContainer = temperatureMediaContainer;
                temperatureOffsetType = TemperatureOffsetType.MediaContainer;
            }
            else
            {
                throw new ArgumentException($"{nameof(TemperatureController)} expecting {nameof(PhysicalObject)} derived from {nameof(RobotTemperatureToolHolder)} but instead received {nameof(_ControllingPhysicalObject)} of {controllingPhysicalObject.GetType().Name}");
            }

            // Try to pick any temperature channel so temperature can be computed in helper functions and for ball parking cal and validation.
            var modeToUse = ChannelModes.First();

            // A measurement is preselected only when every channel uses the same hardware, so
            // temperatures can be read before Start; with mixed hardware it stays null until an
            // operation mode is chosen.
            if (ChannelModes.All(x => x.TemperatureMeasurementEnum == modeToUse.TemperatureMeasurementEnum))
            {
                if (_isToolHolder)
                {
                    // A tool-specific calibration is preferred; with no tool mounted Guid.Empty is
                    // used as the key, and a null result falls through to the generic hardware
                    // calibration.
                    var tool = _temperatureToolHolder.CurrentTool();

                    var uniqueTool = tool?.Identifier ?? Guid.Empty;

                    _currentTemperatureMeasurement = _Physical.CalibrationValues.TemperatureHardware.GetForUniqueTool(uniqueTool, modeToUse.TemperatureMeasurementEnum);
                }

                if (_currentTemperatureMeasurement == null)
                {
                    _currentTemperatureMeasurement = _Physical.CalibrationValues.TemperatureHardware.Get(modeToUse.TemperatureMeasurementEnum);
                }
            }

            // Connects the PID base to this class: the process value is the current temperature,
            // the setpoint is TargetTemperature, and the output goes to
            // InvokePlcOutputAnalogValue.
            ReadPV = GetCurrentTemperature;
            ReadSP = GetTargetTemperature;
            WriteOV = InvokePlcOutputAnalogValue;
            _Interval = frameRate;

            _DiagEnabled = diagnosticsEnabled;
            _DiagMeasurementHWName = diagnosticsMeasurementHardwareName;
        }

        /// <summary>
        /// The temperature measurement hardware
        /// </summary>
        public TemperatureMeasurementHardware? MeasurementHardware => ChannelModes?.FirstOrDefault()?.TemperatureMeasurementEnum;

        /// <summary>
        /// The target temperature
        /// </summary>
        public float TargetTemperature
        {
            get => _targetTemperature;

            set => _targetTemperature = value;
        }

        /// <summary>
        /// True when at least one configured channel offers the capability, not only the channel
        /// currently selected.
        /// </summary>
        public bool SupportsCooling => _temperatureChannelModes.Any(x => x.SupportsCooling);

        public bool SupportsHeating => _temperatureChannelModes.Any(x => x.SupportsHeating);

        public bool SupportsHeatingRing => _temperatureChannelModes.Any(x => x.SupportsHeatingRing);

        public float? TemperatureMaximumAllowed
        {
            // The envelope spans all channels: channels allowing 4 to 25 and 20 to 60 give a
            // maximum of 60 and, below, a minimum of 4. The constructor guarantees a non-empty
            // collection, so Max and Min have input.
            get => ChannelModes?.Max(x => x.MaximumTemperature);
        }

        public float? TemperatureMinimumAllowed
        {
            get => ChannelModes?.Min(x => x.MinimumTemperature);
        }

        /// <summary>
        /// The channel for which additional temperature mode parameters are available
        /// </summary>
        public ICollection<TemperatureChannelMode> ChannelModes
        {
            get => _temperatureChannelModes;
        }

        /// <summary>
        /// Getter and setter as a method pair; the selected channel is null before Start and after
        /// Stop, and several methods treat null as not running.
        /// </summary>
        private TemperatureChannelMode CurrentTemperatureChannelMode()
        {
            return _currentTemperatureChannelMode;
        }

        private void CurrentTemperatureChannelMode(TemperatureChannelMode value)
        {
            _currentTemperatureChannelMode = value;
        }

        /// <summary>
        /// Reports Unknown whenever no channel is selected.
        /// </summary>
        public TemperatureOperationMode CurrentTemperatureOperationMode => CurrentTemperatureChannelMode()?.OperationMode ?? TemperatureOperationMode.Unknown;

        /// <summary>
        /// Set the temperature measurement hardware based on the given temperature operational mode.
        /// </summary>
        /// <param name="operationMode">The Temperature operation mode to use</param>
        /// <returns>the result of selecting the temperature measurement hardware</returns>
        public TemperatureStartResult SetTemperatureOperationMode(TemperatureOperationMode operationMode)
        {
            // Unknown only clears the measurement and reports success; the selected channel is
            // left as it was.
            if (operationMode == TemperatureOperationMode.Unknown)
            {
                _currentTemperatureMeasurement = null;

                return TemperatureStartResult.Success;
            }

            // Exactly one channel must carry the requested mode; none or several both fail without
            // changing the selection.
            var options = ChannelModes.Where(x => x.OperationMode.Equals(operationMode)).ToList();
            var choices = options.ToList();

            if (choices.Count != 1)
            {
                Log.Error($"Found an unsupported number of {operationMode} choices, lighting up temperature is not supported");

                return TemperatureStartResult.FailureUnsupportedOperationalMode;
            }

            var channel = choices.ToList().First();

            // The channel is stored before the measurement is resolved, so a hardware lookup
            // failure below still leaves this channel selected.
            CurrentTemperatureChannelMode(channel);

            // Cleared first so that a measurement resolved for an earlier channel cannot survive
            // when the new lookups return null.
            _currentTemperatureMeasurement = null;

            // Same lookup order as the constructor: the per-tool calibration for the mounted tool,
            // then the generic calibration for the channel's hardware.
            if (_isToolHolder)
            {
                var tool = _temperatureToolHolder.CurrentTool();

                var uniqueTool = tool?.Identifier ?? Guid.Empty;

                _currentTemperatureMeasurement = _Physical.CalibrationValues.TemperatureHardware.GetForUniqueTool(uniqueTool, channel.TemperatureMeasurementEnum);
            }

            if (_currentTemperatureMeasurement == null)
            {
                _currentTemperatureMeasurement = _Physical.CalibrationValues.TemperatureHardware.Get(channel.TemperatureMeasurementEnum);
            }

            if (_currentTemperatureMeasurement == null)
            {
                Log.Error($"Could not find temperature hardware for {operationMode} with no {nameof(TemperatureController)} {nameof(ITemperatureMeasurement)} set");

                return TemperatureStartResult.FailureUnknownTemperatureHardware;
            }

            return TemperatureStartResult.Success;
        }

        /// <summary>
        /// Entry point for running the loop: a PID mode must be found for the operation mode and
        /// the current hardware before any state changes.
        /// </summary>
        public TemperatureStartResult Start(TemperatureOperationMode operationMode, float targetTemperature)
        {
            var pidMode = GetPidMode(operationMode);

            if (pidMode != null)
            {
                return StartInternal(operationMode, targetTemperature, pidMode);
            }

            Log.Error($"{nameof(operationMode)} not supported, no {nameof(TemperaturePidMode)} could be chosen for {operationMode}");

            return TemperatureStartResult.FailureUnknownPIDMode;
        }

        /// <summary>
        /// Resolves which hardware to search PID modes for: the mounted tool's hardware for tool
        /// holders, or the fixed Stage or MediaContainer value.
        /// </summary>
        private TemperaturePidMode GetPidMode(TemperatureOperationMode operationMode)
        {
            if (_isToolHolder)
            {
                // Waits for the tool lookup to finish before returning; Unknown here means no tool
                // or a tool type without a hardware mapping.
                var measurementHardware = WaitForToolHolderAsync();

                if (measurementHardware == TemperatureMeasurementHardware.Unknown)
                {
                    Log.Error("Tool holder on the robot did not contain a tool, so temperature controller could not get PID OpMode");

                    return null;
                }

                return GetPidMode(operationMode, measurementHardware);
            }

            if (_isStage)
            {
                return GetPidMode(operationMode, TemperatureMeasurementHardware.Stage);
            }

            if (_isMediaContainer)
            {
                return GetPidMode(operationMode, TemperatureMeasurementHardware.MediaContainer);
            }

            Log.Error("Need to determine how to get PID opmode, valid values are R1, R2, IR1, IR2");

            return null;
        }

        /// <summary>
        /// Synchronous wrapper that waits for the result of the async tool lookup.
        /// </summary>
        private TemperatureMeasurementHardware WaitForToolHolderAsync()
        {
            return WaitForToolHolderCoreAsync().Result;
        }
        private async Task<TemperatureMeasurementHardware> WaitForToolHolderCoreAsync()
        {
            var tool = await _temperatureToolHolder.CurrentToolAsync();

            if (tool == null)
            {
                return TemperatureMeasurementHardware.Unknown;
            }

            // Maps each supported tool type to the hardware key used by channel modes and PID
            // modes; any other type yields Unknown, which GetPidMode treats as having no tool.
            var toolType = tool.ToolType;
            TemperatureMeasurementHardware temperatureMeasurementHardware;
            switch (toolType)
            {
                case ToolType.Cooling:
                    temperatureMeasurementHardware = TemperatureMeasurementHardware.CoolingTool;
                    break;
                case ToolType.CoolingV2:
                    temperatureMeasurementHardware = TemperatureMeasurementHardware.CoolingV2Tool;
                    break;
                case ToolType.Heating:
                    temperatureMeasurementHardware = TemperatureMeasurementHardware.HeatingTool;
                    break;
                case ToolType.HeatingV2:
                    temperatureMeasurementHardware = TemperatureMeasurementHardware.HeatingV2Tool;
                    break;
                case ToolType.HeatingRingLight365:
                    temperatureMeasurementHardware = TemperatureMeasurementHardware.HeatingRingLight365Tool;
                    break;
                case ToolType.HeatingRingLight405:
                    temperatureMeasurementHardware = TemperatureMeasurementHardware.HeatingRingLight405Tool;
                    break;
                case ToolType.HeatingCooling:
                    temperatureMeasurementHardware = TemperatureMeasurementHardware.HeatingCoolingTool;
                    break;
                case ToolType.Voltron:
                    temperatureMeasurementHardware = TemperatureMeasurementHardware.VoltronTool;
                    break;
                default:
                    temperatureMeasurementHardware = TemperatureMeasurementHardware.Unknown;
                    break;
            }
            return temperatureMeasurementHardware;
        }

        /// <summary>
        /// Order matters: windows are reset, the target is range-checked, the channel is selected,
        /// the PID is initialised, outputs are switched, and only then is the target set and the
        /// loop enabled.
        /// </summary>
        private TemperatureStartResult StartInternal(TemperatureOperationMode operationMode, float targetTemperature, TemperaturePidMode temperaturePidMode)
        {
            // Fresh windows so that throttle history and averages from a previous run do not carry
            // into this one.
            _exceededRangeQueue = new Queue<bool>(MaximumFrameRatePlcSupports);

            lock (_AnalogInputValueLock)
            {
                // The sample window is sized from the microcontroller's current ballpark frame
                // rate; SetAnalogInputValue keeps it trimmed to that rate.
                _currentFrameRate = _gpioManager.BallparkFrameRate(GpioManager.MicrocontrollerDeviceName);
                _analogInputValueQueue = new Queue<ushort>(_currentFrameRate);
            }
            
            if (operationMode == TemperatureOperationMode.Unknown)
            {
                Log.Error($"Could not {nameof(Start)} for (object) ({_ControllingPhysicalObject?.LoggerFriendlyName}) {MeasurementHardware} because {nameof(operationMode)} is Unknown");

                return TemperatureStartResult.FailureUnknownOperationalMode;
            }

            // This only logs; the range checks below compare against null and evaluate to false in
            // that case.
            if (!TemperatureMaximumAllowed.HasValue || !TemperatureMinimumAllowed.HasValue)
            {
                Log.Error($"Could not {nameof(Start)} for (object) ({_ControllingPhysicalObject?.LoggerFriendlyName}) {MeasurementHardware} because {nameof(TemperatureMinimumAllowed)}={TemperatureMinimumAllowed} and/or {nameof(TemperatureMaximumAllowed)}={TemperatureMaximumAllowed}");
            }

            // Lifted comparisons with a null bound give false, so a missing bound does not mark
            // the target too low or too high. Example: min 4, max 60, target 70 returns
            // FailureTemperatureTooHigh.
            var tooLow = targetTemperature < TemperatureMinimumAllowed;
            var tooHigh = targetTemperature > TemperatureMaximumAllowed;

            if (tooLow || tooHigh)
            {
                Log.Error($"Could not {nameof(Start)} with target temperature {targetTemperature} for (object) ({_ControllingPhysicalObject?.LoggerFriendlyName}) {MeasurementHardware} because it is outside of {nameof(TemperatureMinimumAllowed)}={TemperatureMinimumAllowed} and {nameof(TemperatureMaximumAllowed)}={TemperatureMaximumAllowed}");

                return tooLow ? TemperatureStartResult.FailureTemperatureTooLow : TemperatureStartResult.FailureTemperatureTooHigh;
            }

            lock (_TargetTemperature)
            {
                if (ChannelModes != null)
                {
                    // Selecting the channel must come before TurnOnPidModeGpio, which returns
                    // without setting anything when no channel is selected.
                    var startResult = SetTemperatureOperationMode(operationMode);

                    if (startResult != TemperatureStartResult.Success)
                    {
                        return startResult;
                    }

                    // The PID is configured with the selected mode's gains, the allowed
                    // temperature envelope, the constants 1000 and 0, the frame-rate interval and
                    // the diagnostics settings.
                    Initialize(temperaturePidMode.ProportionalGain, temperaturePidMode.IntegralGain, temperaturePidMode.DerivativeGain, TemperatureMaximumAllowed.Value, TemperatureMinimumAllowed.Value, 1000, 0, _Interval, _DiagEnabled, _DiagMeasurementHWName);

                    // Lights are switched off while sensing unless the lights calibration allows
                    // them to stay on.
                    if (!_Physical.CalibrationValues.LightsHardware.AllowedOnDuringTemperatureSensing)
                    {
                        _gpioManager.SetLights(GpioManager.MicrocontrollerDeviceName, false, _Physical);
                    }

                    // Switches on the channel's mode output and, when cooling, its fan output.
                    TurnOnPidModeGpio(true);
                }

                Log.Info($"TargetTemperature set internally to {targetTemperature} for {_ControllingPhysicalObject?.LoggerFriendlyName} {MeasurementHardware}");

                // Set before Enable so the setpoint reader returns the new target from the first
                // enabled cycle.
                TargetTemperature = targetTemperature;

                Log.Info($"Setting TargetTemperature to {targetTemperature} for {_ControllingPhysicalObject?.LoggerFriendlyName} {MeasurementHardware}");

                Enable();

                Log.Info($"TargetTemperature is set to {targetTemperature} for {_ControllingPhysicalObject?.LoggerFriendlyName} {MeasurementHardware}");

                // Set last, so Stop only tears down a run that got through every step above.
                _isActive = true;
            }

            return TemperatureStartResult.Success;
        }

        /// <summary>
        /// Scans every channel with the given hardware and keeps the last PID mode whose operation
        /// mode matches, so a later duplicate overrides an earlier one.
        /// </summary>
        private TemperaturePidMode GetPidMode(TemperatureOperationMode operationMode, TemperatureMeasurementHardware measurementHardware)
        {
            TemperaturePidMode temperaturePidMode = null;

            foreach (var channelMode in ChannelModes)
            {
                if (channelMode.TemperatureMeasurementEnum == measurementHardware)
                {
                    foreach (var temperatureMode in channelMode.TemperaturePIDModes)
                    {
                        if (temperatureMode.OperationMode == operationMode)
                        {
                            temperaturePidMode = temperatureMode;
                        }
                    }
                }
            }

            if (temperaturePidMode != null)
            {
                return temperaturePidMode;
            }

            Log.Error($"{nameof(TemperatureController)} invalid {nameof(TemperatureOperationMode)} or {nameof(TemperatureMeasurementHardware)}: {operationMode}, {measurementHardware}");

            return null;
        }

        public bool IsActive()
        {
            return _isActive;
        }

        /// <summary>
        /// Stops temp control of the Supplied Physical Object
        /// </summary>
        /// <param name="controllingPhysicalObject">Non-null physical object to control temperature</param>
        /// <returns>True if successful</returns>
        public bool Stop(PhysicalObject controllingPhysicalObject)
        {
            // Shares the start lock, so a stop waits for a start in progress to finish.
            lock (_TargetTemperature)
            {
                Log.Info($"Setting TargetTemperature from {TargetTemperature} to 0 for {controllingPhysicalObject.LoggerFriendlyName}" +
                         $" {MeasurementHardware} _isActive {_isActive}");

                // Skip trying to turn off temperature, since there is some concern that brownouts could occur otherwise.
                // Robot Status Quo cannot handle interruption in getting GPIO data responses.
                if (!_isActive)
                {
                    return true;
                }
                
                Log.Info($"Setting TargetTemperature from {TargetTemperature} to 0 for {controllingPhysicalObject.LoggerFriendlyName}" +
                         $" {MeasurementHardware}");
                // The loop is disabled before the outputs drop, then both the throttled signal and
                // the mode and fan outputs are switched off while the channel is still selected,
                // since the GPIO helpers need it to find the signals.
                Disable();
                TurnOnSpecialModeGpio(false);
                TurnOnPidModeGpio(false);
                // Zero is the resting setpoint after a stop.
                TargetTemperature = 0;

                // The average window is emptied so GetAverageTemperature falls back to the latest
                // single sample until new samples arrive.
                lock (_AnalogInputValueLock)
                {
                    _analogInputValueQueue = new Queue<ushort>(_currentFrameRate);
                }

                // The channel is cleared before _isActive is reset; no GPIO call happens in
                // between, so the guard in the GPIO helpers is not reached.
                CurrentTemperatureChannelMode(null);
                _isActive = false;
                Log.Info($"TargetTemperature is set to {TargetTemperature} for {controllingPhysicalObject.LoggerFriendlyName}" +
                         $" {MeasurementHardware}");
            }

            return true;
        }

        /// <summary>
        /// Narrows the double result to float; null when no measurement can be resolved.
        /// </summary>
        public float? CurrentTemperature
        {
            get
            {
                var result = GetCurrentTemperature();

                return result.HasValue ? (float?)result : null;
            }
        }
        /// <summary>
        /// Converts the most recent raw sample, not the average, using the offset type and bay Id
        /// chosen in the constructor.
        /// </summary>
        public double? GetCurrentTemperature()
        {
            var result = GetTemperatureMeasurement()?.GetTemperature(_analogInputValue, temperatureOffsetType, bayId);

            return result.HasValue ? (double?)result : null;
        }

        public float? AverageTemperature
        {
            get => GetAverageTemperature();
        }
        /// <summary>
        /// Converts the mean of the buffered raw samples rather than averaging converted
        /// temperatures; with an empty window it returns the latest single reading.
        /// </summary>
        public float? GetAverageTemperature()
        {
            lock (_AnalogInputValueLock)
            {
                if (_analogInputValueQueue.Count == 0)
                {
                    return CurrentTemperature;
                }

                // Sums as float so ushort values do not overflow during accumulation. Example:
                // samples 1000, 1002 and 1004 sum to 3006, and dividing by 3 gives 1002.
                var averageAnalogInputValue = _analogInputValueQueue.Aggregate(0f, (a, b) => a + b) / _analogInputValueQueue.Count;
                
                return GetTemperatureMeasurement()?.GetTemperature(averageAnalogInputValue, temperatureOffsetType, bayId);
            }
        }

        /// <summary>
        /// Returns the measurement chosen for the selected channel, or else resolves one on demand
        /// the same way the constructor does; the on-demand result is not stored.
        /// </summary>
        private ITemperatureMeasurement GetTemperatureMeasurement()
        {
            var temperatureMeasurement = _currentTemperatureMeasurement;

            if (temperatureMeasurement != null)
            {
                return temperatureMeasurement;
            }

            var modeToUse = ChannelModes.First();

            // With mixed hardware across channels and none selected, no measurement is guessed and
            // callers get null temperatures.
            if (ChannelModes.Any(x => x.TemperatureMeasurementEnum != modeToUse.TemperatureMeasurementEnum))
            {
                return null;
            }

            if (_isToolHolder)
            {
                var tool = _temperatureToolHolder.CurrentTool();

                var uniqueTool = tool?.Identifier ?? Guid.Empty;

                temperatureMeasurement = _Physical.CalibrationValues.TemperatureHardware.GetForUniqueTool(uniqueTool, modeToUse.TemperatureMeasurementEnum);
            }

            if (temperatureMeasurement != null)
            {
                return temperatureMeasurement;
            }

            // Falls back to the generic calibration when the tool has no tool-specific one or no
            // tool holder is involved.
            return _Physical.CalibrationValues.TemperatureHardware.Get(modeToUse.TemperatureMeasurementEnum);
        }

        /// <summary>
        /// Return to the temperature controller the desired process value
        /// </summary>
        private double? GetTargetTemperature()
        {
            // Setpoint reader wired into the PID base in the constructor.
            return TargetTemperature;
        }

        /// <summary>
        /// Apply the PID control output value by throttling the special mode gpio
        /// </summary>
        /// <param name="outputValue"></param>
        private void InvokePlcOutputAnalogValue(double outputValue)
        {
            // Share of recent frames where the signal was on. Example: 4 true entries among 13
            // give about 0.31.
            double throttleValue = 0;

            if (_exceededRangeQueue.Count > 0)
            {
                throttleValue = _exceededRangeQueue.Count(d => d) / (double)_exceededRangeQueue.Count;
            }

            var outputThrottlePercentage = 0.0;

            // With no channel selected the requested percentage stays 0, so the comparison below
            // yields false and the signal is driven off.
            if (CurrentTemperatureChannelMode() != null && MeasurementHardware.HasValue)
            {
                var toHeat = CurrentTemperatureChannelMode().OperationMode == TemperatureOperationMode.Heating;

                var toCool = CurrentTemperatureChannelMode().OperationMode == TemperatureOperationMode.Cooling;

                // Cooling inverts the scale, so a low PID output asks for more cooling. Example
                // with OutMin 0 and OutMax 1000: an output of 250 gives 0.75 when cooling and 0.25
                // when heating.
                if (toCool)
                {
                    outputThrottlePercentage = (OutMax - outputValue) / (OutMax - OutMin);
                }
                else if (toHeat)
                {
                    outputThrottlePercentage = (outputValue - OutMin) / (OutMax - OutMin);
                }
                else
                {
                    throw new NotSupportedException($"CurrentTemperatureChannelMode of {CurrentTemperatureChannelMode().OperationMode} not supported");
                }

                // GetPidMode returns null when no channel with the selected channel's hardware has a
                // PID mode for this operation, and throttling is then skipped.
                var temperatureMode = GetPidMode(CurrentTemperatureChannelMode().OperationMode, CurrentTemperatureChannelMode().TemperatureMeasurementEnum);

                // A configured throttle can rescale the requested percentage based on the current
                // and target temperatures and the allowed envelope.
                if (temperatureMode?.Throttle != null && TemperatureMinimumAllowed != null && TemperatureMaximumAllowed != null)
                {
                    outputThrottlePercentage = temperatureMode.Throttle.ThrottleRequest(
                        (float)outputThrottlePercentage,
                        CurrentTemperatureChannelMode().OperationMode,
                        CurrentTemperature,
                        TargetTemperature,
                        (float)TemperatureMinimumAllowed,
                        (float)TemperatureMaximumAllowed);
                }
            }

            // The signal is switched on only when the requested percentage exceeds the share of
            // recent on frames, so over the last 13 frames the on share is pushed toward the
            // requested percentage. Example: request 0.5 against a history of 0.31 switches on,
            // and the share rises.
            var throttle = outputThrottlePercentage > throttleValue;

            _exceededRangeQueue.Enqueue(throttle);

            // Keeps only the newest MaximumFrameRatePlcSupports decisions so the duty measurement
            // tracks recent behaviour.
            while (_exceededRangeQueue.Count > MaximumFrameRatePlcSupports)
            {
                _exceededRangeQueue.Dequeue();
            }

            TurnOnSpecialModeGpio(throttle);
        }

        /// <summary>
        /// Turns on or off the gpio signal for the independent PID mode control. SPECIAL MODE.
        /// </summary>
        /// <param name="state">the desired state of the independent PID mode gpio</param>
        private void TurnOnSpecialModeGpio(bool state)
        {
            // An active loop without a selected channel means the controller state is
            // inconsistent, so this throws; when inactive it simply has nothing to switch.
            if (CurrentTemperatureChannelMode() == null && _isActive)
            {
                throw new Exception($"Temperature Mode error: {DateTime.Now} " +
                                    $"Attempted to use temperature channel when one is not set. " +
                                    $"Gpio state = {state}");
            }

            if (CurrentTemperatureChannelMode() == null)
            {
                return;
            }

            // The throttled heating or cooling signal is required on every channel mode, unlike
            // the optional mode and fan outputs.
            var gpioSignal = CurrentTemperatureChannelMode().OutputDigitalSignalEnum;
            
            SetGpioSignal(gpioSignal, state);
        }

        /// <summary>
        /// Turns on or off the gpio signal for temperature mode control
        /// </summary>
        /// <param name="state">the desired state of the temperature mode gpio</param>
        private void TurnOnPidModeGpio(bool state)
        {
            // Same guard as TurnOnSpecialModeGpio: throws if active with no channel, otherwise
            // returns when no channel is selected.
            if (CurrentTemperatureChannelMode() == null && _isActive)
            {
                throw new Exception($"Temperature Mode error: {DateTime.Now} " +
                                    $"Attempted to use temperature channel when one is not set. " +
                                    $"Gpio state = {state}");
            }

            if (CurrentTemperatureChannelMode() == null)
            {
                return;
            }

            // The mode output is optional per channel and is skipped when not configured.
            var gpioSignal = CurrentTemperatureChannelMode().OutputDigitalModeEnum;

            if (gpioSignal != null)
            {
                SetGpioSignal(gpioSignal.Value, state);
            }

            var fanGpioSignal = CurrentTemperatureChannelMode().OutputDigitalFanEnum;

            // The fan is switched only for cooling, so a heating channel with a fan output leaves
            // the fan untouched.
            if (fanGpioSignal != null && CurrentTemperatureChannelMode().OperationMode == TemperatureOperationMode.Cooling)
            {
                SetGpioSignal(fanGpioSignal.Value, state);
            }
        }

        private void SetGpioSignal(OutputDigitalEnum signal, bool state)
        {
            // Throws when the microcontroller device is not registered, so a missing device stops
            // the caller instead of leaving an output unchanged.
            if (_gpioManager.FindDevice(GpioManager.MicrocontrollerDeviceName) == null)
            {
                throw new Exception($"Temperature gpio error: {DateTime.Now} " +
                                    $"Gpio bool {signal.ToString()} device not found. " +
                                    $"State attempted = {state.ToString()}");
            }

            // After the output is set, a trace line records the signal and state.
            _gpioManager.SetDigitalOutput(signal, state);
            
            System.Diagnostics.Trace.WriteLine($"{DateTime.Now} Gpio signal characterized: {signal.ToString()} digital is : {state.ToString()}");
        }

        /// <summary>
        /// Called for each new raw reading; it updates both the latest sample and the rolling
        /// window.
        /// </summary>
        public void SetAnalogInputValue(ushort analogInputValue)
        {
            // Written outside the lock; GetCurrentTemperature reads this single value, while the
            // averaging path reads only the queue.
            _analogInputValue = analogInputValue;

            lock (_AnalogInputValueLock)
            {
                _analogInputValueQueue.Enqueue(analogInputValue);

                // The frame rate is re-read on every sample, so the window shrinks at once if the
                // rate drops; extra samples are removed from the oldest end.
                _currentFrameRate = _gpioManager.BallparkFrameRate(GpioManager.MicrocontrollerDeviceName);

                while (_analogInputValueQueue.Count > _currentFrameRate)
                {
                    _analogInputValueQueue.Dequeue();
                }
            }
        }

        /// <summary>
        /// With initialAttainment the check is one-sided for the current operation mode; otherwise
        /// it is a symmetric band around the target.
        /// </summary>
        public bool IsWithinTemperatureRange(float targetTemperature, bool initialAttainment = false)
        {
            var currentTemperature = GetCurrentTemperature();

            // Tolerance is half the hardware error rate, but never less than 1 degree. Example: an
            // error rate of 3 gives 1.5, and an error rate of 1 gives 0.5, raised to 1. When no
            // measurement hardware can be resolved, the current temperature is null as well and
            // the range checks return false.
            var temperatureError = (GetTemperatureMeasurement()?.GetHardwareErrorRate() ?? 0f) / 2f;

            // The one-sided checks depend on the selected channel; called with no channel
            // selected, the mode is Unknown and this throws.
            if (initialAttainment)
            {
                switch (CurrentTemperatureOperationMode)
                {
                    case TemperatureOperationMode.Cooling:

                        // In the case of cooling, target temperature is always the upper bound.
                        return currentTemperature <= targetTemperature + Math.Max(temperatureError, 1f);

                    case TemperatureOperationMode.Heating:

                        // In the case of heating, target temperature is always the lower bound.
                        return currentTemperature >= targetTemperature - Math.Max(temperatureError, 1f);

                    default:
                        throw new NotSupportedException($"Attempt to use TemperatureOperationMode {CurrentTemperatureOperationMode} in case where initialAttainment == true");
                }
            }
            
            // Both sides use the same tolerance. Example: target 37 and error rate 4 give a
            // tolerance of 2, so 35 through 39 count as within range.
            return currentTemperature >= targetTemperature - Math.Max(temperatureError, 1f) && currentTemperature <= targetTemperature + Math.Max(temperatureError, 1f);
        }
    }
}
