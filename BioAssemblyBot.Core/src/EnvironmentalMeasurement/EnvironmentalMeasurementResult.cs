/*
 * Mutable record of one sensor reading: sensor id, label, measurement type, unit, time of
 * measurement and value.
 */
using System;

namespace BioAssemblyBot.Core.EnvironmentalMeasurement
{
    public sealed class EnvironmentalMeasurementResult
    {
        private Guid _sensorId;
        private string _label;
        private EnvironmentalMeasurementType _type;
        private EnvironmentalMeasurementUnit _units;
        private DateTime _whenMeasured;
        private double _value;

        public EnvironmentalMeasurementResult() { }

        public Guid SensorId { get => _sensorId; set => _sensorId = value; }
        public string Label { get => _label; set => _label = value; }
        public EnvironmentalMeasurementType Type { get => _type; set => _type = value; }
        public EnvironmentalMeasurementUnit Unit { get => _units; set => _units = value; }
        public DateTime WhenMeasured { get => _whenMeasured; set => _whenMeasured = value; }
        public double Value { get => _value; set => _value = value; }

        /// <summary>
        /// Copies all six values into a new instance, so a holder of the copy is unaffected by
        /// later changes to the original. The label string is shared, which is harmless because
        /// strings are immutable.
        /// </summary>
        public EnvironmentalMeasurementResult Clone()
        {
            return new()
            {
                SensorId = this.SensorId,
                Label = this.Label,
                Type = this.Type,
                Unit = this.Unit,
                WhenMeasured = this.WhenMeasured,
                Value = this.Value
            };
        }
    }
}
