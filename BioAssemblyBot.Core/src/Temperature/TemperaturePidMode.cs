/*
 * Holds PID gains for one operation mode together with a throttle, shaped for XmlSerializer: the
 * gains and the mode become XML attributes, and the throttle a child element.
 */
using System;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Temperature
{
    [Serializable()]
    public sealed class TemperaturePidMode
    {
        [XmlAttribute]
        public double ProportionalGain;
        [XmlAttribute]
        public double IntegralGain;
        [XmlAttribute]
        public double DerivativeGain;

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor; the gains stay zero until the
        /// attributes are read.
        /// </summary>
        public TemperaturePidMode()
        {

        }
        public TemperaturePidMode(TemperatureOperationMode mode, double proportionalGain, double integralGain, double derivativeGain, TemperatureThrottle throttle)
        {
            OperationMode = mode;
            ProportionalGain = proportionalGain;
            IntegralGain = integralGain;
            DerivativeGain = derivativeGain;
            Throttle = throttle;
        }

        [XmlAttribute]
        public TemperatureOperationMode OperationMode { get; set; }

        [XmlElement]
        public TemperatureThrottle Throttle { get; set; }
    }
}
