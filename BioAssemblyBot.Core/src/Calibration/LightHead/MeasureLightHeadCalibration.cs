/*
 * Groups two speed and acceleration pairs with one LightHeadPosition entry per tool type.
 */
namespace BioAssemblyBot.Core.Calibration.LightHead
{
    using log4net;
    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class MeasureLightHeadCalibration
    {
        public MeasureLightHeadCalibration()
        {
            // Starts as an empty array rather than null, so callers can enumerate it without a
            // null check.
            this.LightHeadPositions = new LightHeadPosition[] { };
        }

        [XmlAttribute]
        public double HighSpeed { get; set; }

        [XmlAttribute]
        public double HighAcceleration { get; set; }

        [XmlAttribute]
        public double LowSpeed { get; set; }

        [XmlAttribute]
        public double LowAcceleration { get; set; }
        
        public LightHeadPosition[] LightHeadPositions { get; set; }
    }
}
