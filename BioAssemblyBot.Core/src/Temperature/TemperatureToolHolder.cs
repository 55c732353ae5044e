/*
 * Runs temperature control for whichever tool is mounted in a single tool holder. The constructor
 * creates one TemperatureController per distinct measurement hardware found among the channel
 * modes. AddTool then picks the controller matching the new tool type's capability and sets its
 * operation mode, first stopping every controller when the tool type has changed. Start and Stop
 * share a lock and an in-use flag. The remaining members forward to the selected controller and
 * answer null, NaN, false, Zero or Unknown when no controller is selected, or, for the readings,
 * when HasSuitableTool is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BioAssemblyBot.Core.Calibration.Temperature;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Physical;
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Calibration;
using log4net;

namespace BioAssemblyBot.Core.Temperature
{
    [Serializable]
    [DataContract]
    [KnownType(typeof(RobotTemperatureToolHolder))]
    public class TemperatureToolHolder : SingleToolHolder
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(TemperatureToolHolder));

        #region Private fields
        /// <summary>
        /// One controller per distinct TemperatureMeasurementEnum value, in first-seen order; the
        /// array is filled once in the constructor.
        /// </summary>
        private readonly TemperatureController[] _temperatureControllers;
        /// <summary>
        /// Chosen in AddTool. It stays null before any tool is added, for unsupported tool types,
        /// and when no controller has the needed capability.
        /// </summary>
        private TemperatureController _currentTemperatureController;
        /// <summary>
        /// True only after a Start that returned Success; cleared by Stop.
        /// </summary>
        private bool _isInUse;
        /// <summary>
        /// Starts at the enum's default value; AddTool compares against it to decide whether
        /// controllers must be stopped.
        /// </summary>
        private ToolType _lastAddedToolType;

        /// <summary>
        /// Serializes Start and Stop. Start calls Stop while holding it, which works because a C#
        /// lock is reentrant on the same thread. Pause, Unpause and the other forwarding members do
        /// not take it.
        /// </summary>
        private readonly object _lockObject = new object();
        private readonly ICollection<TemperatureChannelMode> _temperatureChannelModes;
        #endregion  // Private fields


        #region Constructors

        public TemperatureToolHolder( PhysicalObject controllingPhysicalObject, IPhysicalProvider physicalProvider, InputAnalogEnum? toolInputIdentificationEnum, ICollection<TemperatureChannelMode> temperatureChannelModes, IGpioManager io, CalibrationValues calibrationValues)
            : base(controllingPhysicalObject, toolInputIdentificationEnum, physicalProvider)
        {
            _temperatureChannelModes = temperatureChannelModes;

            // Groups the channel modes by hardware. For example, modes on hardware A, A and B give
            // two controllers: the first receives both A modes and the second the B mode.
            TemperatureMeasurementHardware[] temperatureMeasurementHardwares = _temperatureChannelModes.Select(channel => channel.TemperatureMeasurementEnum).Distinct().ToArray();

            _temperatureControllers = new TemperatureController[temperatureMeasurementHardwares.Length];
            for (int i = 0; i < temperatureMeasurementHardwares.Length; i++)
            {
                TemperatureMeasurementHardware temperatureMeasurementHardware = temperatureMeasurementHardwares[i];
                TemperatureChannelMode[] temperatureChannelModesForHardware = _temperatureChannelModes.Where(channel => channel.TemperatureMeasurementEnum == temperatureMeasurementHardware).ToArray();
                // Every controller gets the same provider, IO manager, diagnostics flag and
                // identification channel name; only the channel modes differ.
                _temperatureControllers[i] = new TemperatureController(physicalProvider, io, this, temperatureChannelModesForHardware, calibrationValues.TemperatureHardware.DiagnosticsEnabled, ToolIdentificationChannel.ToString());
            }
        }

        #endregion  // Constructors
        
        #region Public properties
        /// <summary>
        /// Checks the channel modes of the whole holder, not the selected controller, against the
        /// capability the tool type needs. Cooling types need SupportsCooling, heating types need
        /// SupportsHeating, and HeatingCooling and Voltron need SupportsHeatingRing. No tool or any
        /// other type gives false.
        /// </summary>
        public bool HasSuitableTool
        {
            get
            {
                Tool tool = CurrentTool();
                if (tool == null)
                {
                    return false;
                }
                switch (tool.ToolType)
                {
                    case ToolType.Cooling:
                        return _temperatureChannelModes.Any(channel => channel.SupportsCooling);
                    case ToolType.CoolingV2:
                        return _temperatureChannelModes.Any(channel => channel.SupportsCooling);
                    case ToolType.Heating:
                        return _temperatureChannelModes.Any(channel => channel.SupportsHeating);
                    case ToolType.HeatingRingLight365:
                        return _temperatureChannelModes.Any(channel => channel.SupportsHeating);
                    case ToolType.HeatingRingLight405:
                        return _temperatureChannelModes.Any(channel => channel.SupportsHeating);
                    case ToolType.HeatingCooling:
                        return _temperatureChannelModes.Any(channel => channel.SupportsHeatingRing);
                    case ToolType.Voltron:
                        return _temperatureChannelModes.Any(channel => channel.SupportsHeatingRing);
                    case ToolType.HeatingV2:
                        return _temperatureChannelModes.Any(channel => channel.SupportsHeating);
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Each reading is null or NaN when the tool is unsuitable or no controller is selected.
        /// NaN propagates through arithmetic, and every comparison with it is false.
        /// </summary>
        public float? CurrentTemperature => HasSuitableTool ? _currentTemperatureController?.CurrentTemperature : null;

        public float? AverageTemperature => HasSuitableTool ? _currentTemperatureController?.AverageTemperature : null;

        public float TargetTemperature => HasSuitableTool ? _currentTemperatureController?.TargetTemperature ?? float.NaN : float.NaN;

        public float TemperatureMinimumAllowed => HasSuitableTool ? _currentTemperatureController?.TemperatureMinimumAllowed ?? float.NaN : float.NaN;

        public float TemperatureMaximumAllowed => HasSuitableTool ? _currentTemperatureController?.TemperatureMaximumAllowed ?? float.NaN : float.NaN;
        #endregion // Public properties


        #region Public methods
        public virtual TemperatureStartResult Start(TemperatureOperationMode operationMode, float targetTemperature)
        {
            Log.Info($"Start tool holder temperature OperationMode={operationMode}, Target={targetTemperature} °C");
            // Without a suitable tool, nothing is locked or started and the unsupported-mode
            // result is returned.
            if (HasSuitableTool)
            {
                Log.Info($"Start has suitable tool ({operationMode}, Target={targetTemperature} °C)");
                lock (_lockObject)
                {
                    // An active run is stopped first, so a second Start replaces the running
                    // target instead of failing.
                    if (_isInUse)
                    {
                        Stop();
                    }
                    if (!_isInUse)
                    {
                        Log.Info($"Start executing... ({operationMode}, Target={targetTemperature} °C)");
                        // While we have the lock, take the CurrentTool reference in case the tool changes half way through the operation.
                        Tool tool = CurrentTool();
                        // HasSuitableTool is computed from the channel modes, while this call uses
                        // the controller chosen in AddTool.
                        var result = _currentTemperatureController.Start(operationMode, targetTemperature);
                        // Any other result leaves _isInUse false, so the next Start does not call
                        // Stop first.
                        if (result == TemperatureStartResult.Success)
                        {
                            _isInUse = true;
                        }
                        return result;
                    }

                    Log.Info($"Start created monitor ({operationMode}, Target={targetTemperature} °C)");

                    return TemperatureStartResult.FailureIsInUse;
                }
            }

            Log.Info($"Start doesn't have a suitable tool! ({operationMode}, Target={targetTemperature} °C)");
            return TemperatureStartResult.FailureUnsupportedOperationalMode;
        }

        public virtual bool Stop()
        {
            lock (_lockObject)
            {
                // The flag is cleared even when no controller is selected, in which case false is
                // returned.
                var result = _currentTemperatureController?.Stop(this);
                _isInUse = false;
                return result ?? false;
            }
        }

        /// <summary>
        /// Pause and Unpause do nothing when no controller is selected.
        /// </summary>
        public void Pause()
        {
            _currentTemperatureController?.Pause();
        }

        public void Unpause()
        {
            _currentTemperatureController?.Unpause();
        }

        public bool IsActive()
        {
            return _currentTemperatureController != null && _currentTemperatureController.IsActive();
        }

        public void SetAnalogInputValue(ushort analogInputValue)
        {
            _currentTemperatureController?.SetAnalogInputValue(analogInputValue);
        }

        /// <summary>
        /// False when no controller is selected; initialAttainment is passed through unchanged.
        /// </summary>
        public bool IsWithinTemperatureRange(float targetTemperature, bool initialAttainment = false)
        {
            return _currentTemperatureController != null && _currentTemperatureController.IsWithinTemperatureRange(targetTemperature, initialAttainment);
        }

        /// <summary>
        /// Returns 17 minutes (0 days, 0 hours, 17 minutes, 0 seconds) for CoolingV2, and for
        /// HeatingCooling or Voltron in Heating or Cooling mode. It returns zero for the other
        /// handled types, when there is no controller or no tool, and for a ring tool in any other
        /// mode, which leaves the switch by break.
        /// </summary>
        public TimeSpan GetMaterialThermalLagTime()
        {
            if (_currentTemperatureController == null)
            {
                return TimeSpan.Zero;
            }

            Tool tool = CurrentTool();

            if (tool == null)
            {
                return TimeSpan.Zero;
            }

            switch (tool.ToolType)
            {
                case ToolType.Cooling:
                    return TimeSpan.Zero;
                case ToolType.CoolingV2:
                    return new TimeSpan(0, 0, 17, 0);
                case ToolType.Heating:
                case ToolType.HeatingRingLight365:
                case ToolType.HeatingRingLight405:
                    return TimeSpan.Zero;
                case ToolType.HeatingCooling:
                case ToolType.Voltron:
                    switch (_currentTemperatureController.CurrentTemperatureOperationMode)
                    {
                        case TemperatureOperationMode.Heating:
                            return new TimeSpan(0, 0, 17, 0);
                        case TemperatureOperationMode.Cooling:
                            return new TimeSpan(0, 0, 17, 0);
                    }
                    break;
                case ToolType.HeatingV2:
                    return TimeSpan.Zero;
                default:
                    // Tool types without a case here throw, so adding a tool type means handling
                    // it here as well as in HasSuitableTool and AddTool.
                    throw new NotImplementedException($"Not sure what lag delay to return for tool type {tool.ToolType}.");
            }

            return TimeSpan.Zero;
        }
        #endregion  // Public methods

        #region virtual Methods

        /// <summary>
        /// Unknown when no controller is selected.
        /// </summary>
        public TemperatureOperationMode CurrentTemperatureOperationMode => _currentTemperatureController?.CurrentTemperatureOperationMode ?? TemperatureOperationMode.Unknown;

        public virtual TemperatureStartResult SetTemperatureOperationMode(TemperatureOperationMode operationMode, PhysicalObject controllingPhysicalObject)
        {
            // Unknown is returned when no controller is selected.
            return _currentTemperatureController?.SetTemperatureOperationMode(operationMode) ?? TemperatureStartResult.Unknown;
        }

        #endregion // virtual Methods


        #region Overrides

        /// <summary>
        /// This returns the name that should be used when showing this hardware in the logs and GUI.
        /// </summary>
        /// <returns>Friendly name to be printed in logs and GUI.</returns>
        public override string LoggerFriendlyName
        {
            get
            {
                ToolType? toolType = this.CurrentTool()?.ToolType;
                // For example, a mounted Heating tool gives "TemperatureToolHolder : Heating".
                return toolType != null ? $"TemperatureToolHolder : {toolType.ToString()}" : "TemperatureToolHolder";
            }
        }


        public override void AddTool(Tool tool)
        {
            // Controllers are stopped only when the tool type changes; re-adding the same type
            // leaves them running. Each stop is wrapped so that one failing controller is logged
            // while the rest are still stopped and the tool is still added. The tool must not be
            // null. _isInUse is not cleared here, so a following Start calls Stop first.
            if (_lastAddedToolType != tool.ToolType)
            {
                foreach (var tempController in _temperatureControllers)
                {
                    try
                    {
                        tempController.Stop(this);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Exception trying to stop the tempController in AddTool", ex);
                    }
                }
            }

            // Recorded before the switch, so unsupported types are remembered too, and a later
            // supported tool stops the controllers again.
            _lastAddedToolType = tool.ToolType;

            switch (tool.ToolType)
            {
                // Plain heating and cooling tools pick the first controller with the matching
                // capability and force its mode. If no controller has that capability, the field
                // becomes null.
                case ToolType.Heating:
                    _currentTemperatureController = _temperatureControllers.FirstOrDefault(s => s.SupportsHeating);
                    _currentTemperatureController?.SetTemperatureOperationMode(TemperatureOperationMode.Heating);
                    break;

                case ToolType.HeatingV2:
                    _currentTemperatureController = _temperatureControllers.FirstOrDefault(s => s.SupportsHeating);
                    _currentTemperatureController?.SetTemperatureOperationMode(TemperatureOperationMode.Heating);
                    break;

                case ToolType.HeatingRingLight365:
                    _currentTemperatureController = _temperatureControllers.FirstOrDefault(s => s.SupportsHeating);
                    _currentTemperatureController?.SetTemperatureOperationMode(TemperatureOperationMode.Heating);
                    break;

                case ToolType.HeatingRingLight405:
                    _currentTemperatureController = _temperatureControllers.FirstOrDefault(s => s.SupportsHeating);
                    _currentTemperatureController?.SetTemperatureOperationMode(TemperatureOperationMode.Heating);
                    break;

                case ToolType.Cooling:
                    _currentTemperatureController = _temperatureControllers.FirstOrDefault(s => s.SupportsCooling);
                    _currentTemperatureController?.SetTemperatureOperationMode(TemperatureOperationMode.Cooling);
                    break;

                case ToolType.CoolingV2:
                    _currentTemperatureController = _temperatureControllers.FirstOrDefault(s => s.SupportsCooling);
                    _currentTemperatureController?.SetTemperatureOperationMode(TemperatureOperationMode.Cooling);
                    break;

                case ToolType.HeatingCooling:
                    _currentTemperatureController = _temperatureControllers.FirstOrDefault(s => s.SupportsHeatingRing);
                    // Heating is set as default
                    if (_currentTemperatureController?.CurrentTemperatureOperationMode == TemperatureOperationMode.Unknown)
                    {
                        _currentTemperatureController.SetTemperatureOperationMode(TemperatureOperationMode.Heating);
                    }
                    break;

                case ToolType.Voltron:
                    _currentTemperatureController = _temperatureControllers.FirstOrDefault(s => s.SupportsHeatingRing);
                    if (_currentTemperatureController?.CurrentTemperatureOperationMode == TemperatureOperationMode.Unknown)
                    {
                        _currentTemperatureController.SetTemperatureOperationMode(TemperatureOperationMode.Heating);
                    }
                    break;

                default:
                    // Other tool types leave no controller selected, so the forwarding members
                    // report their empty values.
                    _currentTemperatureController = null;
                    break;
            }

            // The base method runs only after the controller has been chosen and its mode set.
            base.AddTool(tool);
        }

        #endregion  // Overrides
    }
}
