/*
 * Keeps the list of thermocouple calibrations and finds one by hardware value, with an optional
 * match on tool identifier as well. Both lookups return the first match in list order, or null
 * when nothing matches.
 */
using BioAssemblyBot.Core.Temperature;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration.Temperature
{
    public sealed class TemperatureHardwareCalibration
    {
        private bool _DiagnosticsEnabled;
        private List<ThermocoupleTransducer> _TemperatureMeasurement;

        public TemperatureHardwareCalibration()
        {
            // The list starts empty, so on a fresh instance both lookups return null instead of
            // throwing.
            TemperatureMeasurement = new List<ThermocoupleTransducer>();
        }

        [XmlAttribute]
        public bool DiagnosticsEnabled {
            get { return _DiagnosticsEnabled; }
            set { _DiagnosticsEnabled = value; }
        }

        public ITemperatureMeasurement Get(TemperatureMeasurementHardware temperatureEnum)
        {
            // ToolIdentifier is not checked here, so when several entries share a hardware value
            // the earliest one in the list wins.
            return TemperatureMeasurement.FirstOrDefault(a => a.TemperatureMeasurement.Equals(temperatureEnum));
        }

        public ITemperatureMeasurement GetForUniqueTool(Guid toolIdentifier, TemperatureMeasurementHardware temperatureEnum)
        {
            return TemperatureMeasurement.FirstOrDefault(a => a.ToolIdentifier == toolIdentifier && a.TemperatureMeasurement.Equals(temperatureEnum));
        }

        public List<ThermocoupleTransducer> TemperatureMeasurement {
            get { return _TemperatureMeasurement; }
            set { _TemperatureMeasurement = value; }
        }
    }
}
