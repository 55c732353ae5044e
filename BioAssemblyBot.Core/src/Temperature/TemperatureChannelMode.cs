using System.Collections.Generic;
using BioAssemblyBot.Core.Calibration.Gpio;
using BioAssemblyBot.Core.Calibration.Temperature;
using BioAssemblyBot.Core.Gpio;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.Temperature
{
    /// <summary>
    /// Information to add/remove a tool/object to/from the temperature controller.
    /// </summary>
    public class TemperatureChannelMode
    {
        private readonly TemperatureOperationMode operationMode;
        private readonly InputAnalogEnum inputAnalogEnum;
        /// <summary>
        /// The mode and fan outputs are nullable for channels without that hardware. The signal
        /// output is always required.
        /// </summary>
        private readonly OutputDigitalEnum? outputDigitalModeEnum;
        private readonly OutputDigitalEnum outputDigitalSignalEnum;
        private readonly OutputDigitalEnum? outputDigitalFanEnum;
        private readonly TemperatureMeasurementHardware measurementHardware;
        /// <summary>
        /// A null limit means no bound is given for that side.
        /// </summary>
        private readonly float? minimumTemperature;
        private readonly float? maximumTemperature;
        /// <summary>
        /// The list is stored by reference, not copied. Later changes to the caller's list show
        /// through TemperaturePIDModes.
        /// </summary>
        private readonly IList<TemperaturePidMode> temperaturePidModes;
        private readonly PhysicalObject controllingPhysicalObject;

        /// <summary>
        /// Immutable description of one temperature channel: which input to read, which outputs
        /// drive it, its limits and its PID modes.
        /// </summary>
        public TemperatureChannelMode(TemperatureOperationMode mode, PhysicalObject controllingPhysicalObject, TemperatureMeasurementHardware temperatureMeasurementEnum, InputAnalogEnum inputAnalogTransducerValueEnum, OutputDigitalEnum? outputDigitalModeEnum,
            OutputDigitalEnum outputDigitalSignalEnum, OutputDigitalEnum? outputDigitalFanEnum, float? minimumTemperature, float? maximumTemperature, IList<TemperaturePidMode> temperaturePIDModes)
        {
            // Parameter names differ from the field names. temperatureMeasurementEnum is stored as
            // measurementHardware, and inputAnalogTransducerValueEnum as inputAnalogEnum.
            measurementHardware = temperatureMeasurementEnum;
            operationMode = mode;
            this.controllingPhysicalObject = controllingPhysicalObject;
            inputAnalogEnum = inputAnalogTransducerValueEnum;
            this.outputDigitalModeEnum = outputDigitalModeEnum;
            this.outputDigitalSignalEnum = outputDigitalSignalEnum;
            this.outputDigitalFanEnum = outputDigitalFanEnum;
            this.minimumTemperature = minimumTemperature;
            this.maximumTemperature = maximumTemperature;
            this.temperaturePidModes = temperaturePIDModes;
        }

        /// <summary>
        /// Used to specify whether a tool is controlled for heating or for cooling.
        /// </summary>
        public TemperatureOperationMode OperationMode => operationMode;

        /// <summary>
        /// The analog input enum of the tool/object.
        /// </summary>
        public InputAnalogEnum InputAnalogEnum => inputAnalogEnum;

        /// <summary>
        /// The digital output enum associated with a backup temperature controller, if it exists. This signal
        /// is used to control a backup controller.
        /// </summary>
        public OutputDigitalEnum? OutputDigitalModeEnum => outputDigitalModeEnum;

        /// <summary>
        /// The main output digital signal to activate/deactivate the tool/object.
        /// </summary>
        public OutputDigitalEnum OutputDigitalSignalEnum => outputDigitalSignalEnum;

        /// <summary>
        /// The output digital signal to activate/deactivate the fan, if it exists.
        /// </summary>
        public OutputDigitalEnum? OutputDigitalFanEnum => outputDigitalFanEnum;

        /// <summary>
        /// The enum associated with the measurement hardware that we read.
        /// </summary>
        public TemperatureMeasurementHardware TemperatureMeasurementEnum => measurementHardware;

        /// <summary>
        /// The minimum allowable temperature of the object.
        /// </summary>
        public float? MinimumTemperature => minimumTemperature;

        /// <summary>
        /// The maximum allowable temperature of the object.
        /// </summary>
        public float? MaximumTemperature => maximumTemperature;

        /// <summary>
        /// The collection of PID modes associated with this channel.
        /// </summary>
        public IList<TemperaturePidMode> TemperaturePIDModes => temperaturePidModes;

        /// <summary>
        /// The physical object.
        /// </summary>
        public PhysicalObject ControllingPhysicalObject => controllingPhysicalObject;

        public bool SupportsCooling => operationMode == TemperatureOperationMode.Cooling;

        public bool SupportsHeating => operationMode == TemperatureOperationMode.Heating;

        /// <summary>
        /// A channel whose mode output switches one element between heating and cooling.
        /// </summary>
        public bool SupportsHeatingRing => outputDigitalModeEnum.HasValue;
    }
}
