/*
 * Stores one calibration pair: a unitless hardware reading and the temperature it corresponds to.
 * Equality compares values, so two points holding the same numbers are equal.
 */
using System;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration.Temperature
{
    public sealed class ThermocoupleTransducerDataPoint : IEquatable<ThermocoupleTransducerDataPoint>
    {
        private float _Unitless;
        private float _Temperature;

        public ThermocoupleTransducerDataPoint()
        {
        }

        public ThermocoupleTransducerDataPoint(float unitless, float temperature)
        {
            Unitless = unitless;
            Temperature = temperature;
        }

        [XmlAttribute]
        public float Unitless {
            get { return _Unitless; }
            set { _Unitless = value; }
        }

        [XmlAttribute]
        public float Temperature {
            get { return _Temperature; }
            set { _Temperature = value; }
        }

        #region IEquatable<ThermocoupleTransducerDataPoint>
        public override bool Equals(object obj)
        {
            // Null, or an object of any other type, compares unequal before the cast is attempted.
            if (obj == null || obj.GetType() != GetType()) {
                return false;
            }

            return Equals((ThermocoupleTransducerDataPoint)obj);
        }

        public bool Equals(ThermocoupleTransducerDataPoint other)
        {
            // If at least one instance is not defined (null) we cannot compare. 
            if (other == null) {
                return false;
            }

            // Float values are compared exactly, so readings that differ only by rounding count as
            // different points.
            return Unitless == other.Unitless && Temperature == other.Temperature;
        }

        public override int GetHashCode()
        {
            // Combines both fields, so points that are equal under Equals always produce the same
            // hash.
            return (712837331 ^ Unitless.GetHashCode()) * 1143478241 ^ Temperature.GetHashCode();
        }
        #endregion
    }
}
