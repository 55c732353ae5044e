/*
 * Gives a heating and cooling stage the same temperature control as the media container: when the
 * microcontroller device exists, calibration supplies the channel modes and output type, and a
 * controller is created for the stage. Start and Stop run under one lock and keep an in-use flag
 * that only a successful Start sets. Readings, limits, pause, activity and mode calls forward to
 * the controller and fall back to null, NaN, false or Unknown when none was made. Without the
 * device, or through the parameterless constructor, the stage keeps no controller.
 */
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Calibration;
using BioAssemblyBot.Core.Calibration.RobotCalibration;
using BioAssemblyBot.Core.Calibration.Temperature;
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
    public class TemperatureStage : Stage
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TemperatureStage));

        /// <summary>
        /// Null without the microcontroller device, or after the parameterless constructor.
        /// </summary>
        private readonly TemperatureController _temperatureController;
        private bool _isInUse;
        private readonly object _lockObject = new object();
        private readonly List<TemperatureChannelMode> _temperatureChannelModes;
        private TemperatureStageOutputType _outputType;

        public TemperatureStage(Guid id, string name, CalibrationBoundary bounds, List<RobotTransitionPoint> transitionPointList, CalibrationValues calibrationValues, IPhysicalProvider physical, IGpioManager io,
          bool frontLeftCornerAccessible, bool frontRightCornerAccessible, bool backLeftCornerAccessible, bool backRightCornerAccessible)
          : base(id, name, bounds, transitionPointList, physical, frontLeftCornerAccessible, frontRightCornerAccessible, backLeftCornerAccessible, backRightCornerAccessible)
        {
            var device = io?.FindDevice(GpioManager.MicrocontrollerDeviceName);
            if (device == null)
            {
                Log.Warn($"No {GpioManager.MicrocontrollerDeviceName} device.");
                return;
            }

            // The stage type is set only after the device is found; the early return above leaves
            // StageType untouched by this constructor.
            StageType = StageType.HeatingCooling;
            _temperatureChannelModes = new List<TemperatureChannelMode>();
            // The mode list and output type come back through ref, chosen by StageType, so the
            // assignment above must come before this call.
            CalibrationValuesExtensions.AddThermalChannelModesMediaContainerSpecific(calibrationValues, this, StageType, ref _temperatureChannelModes, ref _outputType);
            // calibrationValues must be non-null here, because its TemperatureHardware setting is
            // read for the controller.
            _temperatureController = new TemperatureController(physical, io, this, _temperatureChannelModes, calibrationValues.TemperatureHardware.DiagnosticsEnabled, "stage");
        }

        //Constructor added for serialization
        public TemperatureStage()
          : base(Guid.Empty, string.Empty, null, null, null, true, true, true, true)
        {
            StageType = StageType.HeatingCooling;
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

        public TemperatureStartResult Start(TemperatureOperationMode operationMode, float targetTemperature, TemperatureOffsetType offsetType)
        {
            lock (_lockObject)
            {
                // Restarting stops the current run first; Monitor locks are re-entrant, so the
                // nested lock in Stop does not block.
                if (_isInUse)
                    Stop();

                if (_isInUse)
                    return TemperatureStartResult.FailureIsInUse;

                // The controller's result is passed back unchanged; only Success marks the stage
                // in use.
                var startReault = _temperatureController.Start(operationMode, targetTemperature);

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

                // The flag clears even if the controller stop returned false or no controller
                // exists, so IsCurrentlyUsed then reads false.
                _isInUse = false;
            }
            return stop;
        }

        public void Pause()
        {
            // Pause and Unpause bypass the lock and leave the in-use flag as it is.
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
