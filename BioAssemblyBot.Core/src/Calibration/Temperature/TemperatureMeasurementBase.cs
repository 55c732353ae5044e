/*
 * Provides the state shared by temperature calibrations built from a list of data points of type
 * T: a name, a hardware value, per-location offsets and an optional tool identifier. Subclasses
 * supply the conversion in GetTemperature, the hardware error rate and the temperature limits.
 */
using BioAssemblyBot.Core.Temperature;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration.Temperature
{
    public abstract class TemperatureMeasurementBase<T> : ITemperatureMeasurement
    {
        private TemperatureMeasurementHardware _TemperatureMeasurementEnum;
        private string _Name;
        private List<T> _DataPoints;
        private TemperatureOffsets _Offsets;

        /// <summary>
        /// Guid.Empty is the default, and it is also the value that ShouldSerializeToolIdentifier
        /// treats as unset. The field is protected so subclasses can assign it directly.
        /// </summary>
        protected Guid _ToolIdentifier = Guid.Empty;

        public TemperatureMeasurementBase(TemperatureMeasurementHardware temperatureMeasurement, string name, List<T> datapoints)
        {
            Name = name;
            DataPoints = datapoints;
            _TemperatureMeasurementEnum = temperatureMeasurement;
        }

        public abstract float? GetTemperature(float inputValue, TemperatureOffsetType offsetType, Guid? id);

        public abstract float GetHardwareErrorRate();

        [XmlAttribute]
        public virtual string Name {
            get { return _Name; }
            set { _Name = value; }
        }

        public List<T> DataPoints {
            get { return _DataPoints; }
            set { _DataPoints = value; }
        }

        public TemperatureOffsets Offsets {
            get { return _Offsets; }
            set { _Offsets = value; }
        }

        /// <summary>
        /// XmlSerializer finds this method by its name. It returns false for Guid.Empty, so an
        /// unset identifier is left out of the XML, and reading such an entry back leaves it at
        /// Guid.Empty.
        /// </summary>
        public bool ShouldSerializeToolIdentifier()
        {
            return ToolIdentifier != Guid.Empty;
        }

        [XmlAttribute]
        public Guid ToolIdentifier {
            get { return _ToolIdentifier; }
            set { _ToolIdentifier = value; }
        }

        public abstract float? TemperatureMaximum { get; set; }

        public abstract float? TemperatureMinimum { get; set; }
    }
}
