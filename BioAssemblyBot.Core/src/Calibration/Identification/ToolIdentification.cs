using BioAssemblyBot.Core.Physical;
using System;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration.Identification
{
    /// <summary>
    /// This class is unique voltage identifier to identify a tool/target.
    /// 
    /// It works by having a channel to read using a plus and minus, and
    /// a targeted identification voltage. 
    /// 
    /// toolType is an enumeration, in future versions this class or something else
    /// may need to be expanded to name targets (particle, liquide, powder)
    /// or have things like an expected window of color for a wavelength for
    /// light sensor types.
    /// 
    /// A voltage of 4.8072 once tested was read as 4.807013 in the level,
    /// so a range of 0.001 failed, but a range of 0.005 passed. Other
    /// ranges of 0.0001 may be appropriate in the future.
    /// 
    /// </summary>
    public sealed class ToolIdentification
    {
        /// <summary>
        /// A default instance is Unknown with zero voltages and zero range. This is what the XML
        /// deserializer builds before it sets attributes.
        /// </summary>
        public ToolIdentification()
        {        
            ToolType = ToolType.Unknown;
        }

        public ToolIdentification(ToolType toolType, float voltage, float badVoltage, float range)
        {
            ToolType = toolType;
            Voltage = voltage;
            BadVoltage = badVoltage;
            Range = range;
        }

        private ToolType toolType;
        private float voltage;
        private float badVoltage;
        private float range;

        [XmlAttribute]
        public ToolType ToolType { get => toolType; set => toolType = value; }
        [XmlAttribute]
        public float Voltage { get => voltage; set => voltage = value; }
        [XmlAttribute]
        public float BadVoltage { get => badVoltage; set => badVoltage = value; }
        /// <summary>
        /// Range is the tolerance around Voltage. A tested 4.8072 read as 4.807013, a gap of about
        /// 0.0002, and that failed at 0.001 but passed at 0.005.
        /// </summary>
        [XmlAttribute]
        public float Range { get => range; set => range = value; }
    }
}
