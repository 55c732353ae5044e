/*
 * Wraps a media container around a temperature controller, built from calibration data when the
 * microcontroller device is present, and forwards readings, limits and start, stop, pause and mode
 * requests to it. Start and Stop share one lock and a local in-use flag, so the flag follows the
 * outcome of those calls rather than the controller's own activity, which IsActive reports
 * instead. When the device is missing, or the parameterless constructor is used, no controller
 * exists: readings then come back null or NaN, and most calls do nothing or return false or
 * Unknown.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Physical;
using log4net;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Temperature
{
    [Serializable()]
    [DataContractAttribute()]
    public class TemperatureMediaContainer : MediaContainer
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TemperatureMediaContainer));
        /// <summary>
        /// Null when the microcontroller device was not found or the object came from the
        /// parameterless constructor; the null-conditional members below then fall back to
        /// defaults.
        /// </summary>
        private readonly TemperatureController _temperatureController;
        /// <summary>
        /// Set only by a successful Start and cleared by every Stop; IsCurrentlyUsed reads it
        /// without the lock.
        /// </summary>
        private bool _isInUse;
        private readonly object _lockObject = new object();

        private readonly List<TemperatureChannelMode> _temperatureChannelModes;

        private TemperatureMediaContainerOutputType _outputType;

        public TemperatureMediaContainer(Guid id, string name, MediaContainerType type, IPhysicalProvider physical, CalibrationValues calibrationValues, IGpioManager io)
          : base(id, name, type, physical)
        {
            // io may be null; the null-conditional call then treats that the same as a missing
            // device.
            var device = io?.FindDevice(GpioManager.MicrocontrollerDeviceName);
            if (device == null)
            {
                Log.Warn($"No {GpioManager.MicrocontrollerDeviceName} device.");
                // Returning here leaves the channel mode list, the output type and the controller
                // unset.
                return;
            }

            _temperatureChannelModes = new List<TemperatureChannelMode>();
            // Fills the channel mode list and sets the output type through ref for this
            // container's type. The list is then handed to the controller, and calibrationValues
            // must be non-null on this path because its TemperatureHardware is read next.
            CalibrationValuesExtensions.AddThermalChannelModesMediaContainerSpecific(calibrationValues, this, MediaContainerType, ref _temperatureChannelModes,
              ref _outputType);
            _temperatureController = new TemperatureController(physical, io, this, _temperatureChannelModes, calibrationValues.TemperatureHardware.DiagnosticsEnabled, "media container");
        }

        //Constructor added for serialization
        public TemperatureMediaContainer()
          : base(Guid.Empty, string.Empty, MediaContainerType.Unknown, null)
        {
            // No controller exists on this path, so every temperature reading is null or NaN.
            MediaContainerType = MediaContainerType.Cooling;
        }

        public float TemperatureMinimumAllowed => _temperatureController?.TemperatureMinimumAllowed ?? float.NaN;

        public float TemperatureMaximumAllowed => _temperatureController?.TemperatureMaximumAllowed ?? float.NaN;

        [DataMember()]
        [XmlIgnore()]
        public float? CurrentTemperature => _temperatureController?.CurrentTemperature;

        [DataMember()]
        [XmlIgnore()]
        public float? AverageTemperature => _temperatureController?.AverageTemperature;

        [DataMember()]
        [XmlIgnore()]
        public float TargetTemperature => _temperatureController?.TargetTemperature ?? float.NaN;

        public TemperatureStartResult Start(TemperatureOperationMode operationMode, float targetTemperature)
        {
            lock (_lockObject)
            {
                // A running container is stopped before restarting; the lock is re-entrant, so
                // Stop can take it again on this thread without blocking.
                if (_isInUse)
                    Stop();

                if (_isInUse)
                    return TemperatureStartResult.FailureIsInUse;

                var startReault = _temperatureController.Start(operationMode, targetTemperature);

                // Any result other than Success leaves the flag false, for example
                // FailureTemperatureTooHigh.
                if (startReault == TemperatureStartResult.Success)
                    _isInUse = true;

                return startReault;
            }
        }

        public bool Stop()
        {
            bool stop;
            lock (_lockObject)
            {
                stop = _temperatureController?.Stop(this) ?? false;

                // Cleared even when the controller reports that stopping failed or no controller
                // exists.
                _isInUse = false;
            }
            return stop;
        }

        public void Pause()
        {
            _temperatureController?.Pause();
        }

        public void Unpause()
        {
            _temperatureController?.Unpause();
        }

        public override bool IsCurrentlyUsed()
        {
            return _isInUse;
        }

        public bool IsActive()
        {
            return _temperatureController != null && _temperatureController.IsActive();
        }

        public void SetAnalogInputValue(ushort analogInputValue)
        {
            _temperatureController?.SetAnalogInputValue(analogInputValue);
        }

        public bool IsWithinTemperatureRange(float targetTemperature, bool initialAttainment = false)
        {
            return _temperatureController != null && _temperatureController.IsWithinTemperatureRange(targetTemperature, initialAttainment);
        }

        public TemperatureOperationMode CurrentTemperatureOperationMode => _temperatureController?.CurrentTemperatureOperationMode ?? TemperatureOperationMode.Unknown;

        public TemperatureStartResult SetTemperatureOperationMode(TemperatureOperationMode operationMode)
        {
            return _temperatureController?.SetTemperatureOperationMode(operationMode) ?? TemperatureStartResult.Unknown;
        }
    }
}
