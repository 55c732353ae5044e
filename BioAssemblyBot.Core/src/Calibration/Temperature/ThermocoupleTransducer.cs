/*
 * Converts a unitless hardware reading into a Celsius temperature by fitting a curve through the
 * calibration data points and then adding a location offset. GetTemperature fits a straight line
 * to exactly two points and a polynomial of degree count minus one to more; when the Unitless
 * values are distinct, that curve passes through every point. The offset is either the robot arm
 * value or a matching storage bay entry in Offsets. XmlSerializer uses the parameterless
 * constructor, and the full constructor checks that the input voltage range is ordered.
 */
using BioAssemblyBot.Core.Temperature;
using MathNet.Numerics.Optimization.TrustRegion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration.Temperature
{
    public class ThermocoupleTransducer : TemperatureMeasurementBase<ThermocoupleTransducerDataPoint> 
    {
        private float _InputLineLowVoltage;
        private float _InputLineHighVoltage;
        private TemperatureMeasurementHardware _TemperatureMeasurement;
        private float _ErrorRangeCelsius;
        private float? _TemperatureMaximum;
        private float? _TemperatureMinimum;

        public ThermocoupleTransducer()
            : base(TemperatureMeasurementHardware.Unknown, string.Empty, null)
        {
        }

        public ThermocoupleTransducer(
            TemperatureMeasurementHardware measurementEnum,
            string name, 
            List<ThermocoupleTransducerDataPoint> datapoints, 
            float voltageLineLow, 
            float voltageLineHigh, 
            float errorRangeCelsius,
            TemperatureOffsets offsets,
            float? temperatureMaximum,
            float? temperatureMinimum)
            : base(measurementEnum, name, datapoints)
        {
            // Equal voltages are rejected as well, so a newly constructed instance starts with a
            // voltage range of positive width.
            if (voltageLineLow >= voltageLineHigh) {
                throw new Exception(string.Format("Temperature calibration {0} low line voltage {1} must be less than high {2}.", name, voltageLineLow, voltageLineHigh));
            }
            InputLineLowVoltage = voltageLineLow;
            InputLineHighVoltage = voltageLineHigh;
            _TemperatureMeasurement = measurementEnum;
            ErrorRangeCelsius = errorRangeCelsius;
            Offsets = offsets;
            TemperatureMaximum = temperatureMaximum;
            TemperatureMinimum = temperatureMinimum;
        }

        [XmlIgnore]
        public ThermocoupleTransducerDataPoint LowTempUnitlessOffset {
            get
            {
                // Returns the first point that has the lowest Temperature. With no list, or with
                // fewer than two points, it yields null. It is XmlIgnore because its value comes
                // from DataPoints.
                return DataPoints != null && DataPoints.Count() >= 2 ? 
                    DataPoints.First(a => a.Temperature == DataPoints.Min(b => b.Temperature))
                    : null;
            }
        }

        [XmlIgnore]
        public ThermocoupleTransducerDataPoint HighTempUnitlessOffset
        {
            get
            {
                // Works like LowTempUnitlessOffset but for the highest Temperature; ties go to the
                // earliest point in the list.
                return DataPoints != null && DataPoints.Count() >= 2 ?
                    DataPoints.First(a => a.Temperature == DataPoints.Max(b => b.Temperature))
                    : null;
            }
        }

        [XmlAttribute]
        public float InputLineLowVoltage {
            get { return _InputLineLowVoltage; }
            set { _InputLineLowVoltage = value; }
        }

        [XmlAttribute]
        public float InputLineHighVoltage {
            get { return _InputLineHighVoltage; }
            set { _InputLineHighVoltage = value; }
        }

        [XmlAttribute]
        public TemperatureMeasurementHardware TemperatureMeasurement {
            get { return _TemperatureMeasurement; }
            set { _TemperatureMeasurement = value; }
        }

        [XmlAttribute]
        public float ErrorRangeCelsius {
            get { return _ErrorRangeCelsius; }
            set { _ErrorRangeCelsius = value; }
        }

        [XmlElement]
        public override float? TemperatureMaximum {
            get { return _TemperatureMaximum; }
            set { _TemperatureMaximum = value; }
        }

        [XmlElement]
        public override float? TemperatureMinimum {
            get { return _TemperatureMinimum; }
            set { _TemperatureMinimum = value; }
        }

        public override float? GetTemperature(float unitlessValue, TemperatureOffsetType offsetType, Guid? offsetIdentifier)
        {
            float result;

            var x = DataPoints.Select(a => (double)a.Unitless).ToArray();
            var y = DataPoints.Select(a => (double)a.Temperature).ToArray();
            int cnt = DataPoints.Count;
            // Fewer than two points cannot define a curve, so the call throws
            // ArgumentOutOfRangeException naming the calibration.
            if (cnt < 2) {
                throw new ArgumentOutOfRangeException("GetTemperature:Requires at least two calibration datapoints: " + Name);
            }
            if (cnt == 2) {                
                var k = MathNet.Numerics.Fit.LineFunc(x,y);
                result = (float)k(unitlessValue);
            }
            else {                
                // The degree equals the point count minus one. Three points give a quadratic, so
                // adding points raises the degree instead of smoothing the fit.
                var n = DataPoints.Count - 1;

                var k = MathNet.Numerics.Fit.PolynomialFunc(
                    x,
                    y,
                    n,
                    MathNet.Numerics.LinearRegression.DirectRegressionMethod.QR);

                result = (float)k(unitlessValue);                
            }
            

            // Starts at zero, so the fitted value is returned unchanged when Offsets is missing,
            // no bay matches, or the offset type is anything other than StorageBay or RobotArm.
            float val = 0;
            if (Offsets != null) {
                switch (offsetType) {
                    case TemperatureOffsetType.StorageBay:
                        // Only the first bay entry with a matching Id is applied; a null
                        // offsetIdentifier matches no entry.
                        var bayOffset = Offsets.StorageBays.FirstOrDefault(a => a.Id == offsetIdentifier);
                        if (bayOffset != null) {
                            val += bayOffset.OffsetCelsius;
                        }
                        break;
                    case TemperatureOffsetType.RobotArm:
                        var armOffset = Offsets.OffsetOnRobotArmCelsius;
                        val += armOffset;
                        break;
                }
            }

            return result + val;
        }

        public override float GetHardwareErrorRate()
        {
            return ErrorRangeCelsius;
        }
    }
}
