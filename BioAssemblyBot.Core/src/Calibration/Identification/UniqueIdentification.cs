/*
 * One Guid-keyed identification target, holding an expected voltage, a bad voltage and a tolerance
 * range, stored as XML attributes.
 */
using System;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration.Identification
{
    public class UniqueIdentification
    {
        public UniqueIdentification()
        {
            Identifier = Guid.Empty;
            Voltage = 0;
            BadVoltage = 0;
            // The parameterless default gives 0 for both voltages and a tolerance of 0.25; XML
            // attributes that are present overwrite these after construction.
            Range = 0.25f;
        }

        /// <summary>
        /// Takes every value explicitly, with no range or ordering checks.
        /// </summary>
        public UniqueIdentification(Guid identifier, float voltage, float badVoltage, float range)
        {
            Identifier = identifier;
            Voltage = voltage;
            BadVoltage = badVoltage;
            Range = range;
        }

        private float voltage;
        private float badVoltage;
        private float range;
        private Guid identifier;

        [XmlAttribute]
        public float Voltage { get => voltage; set => voltage = value; }
        [XmlAttribute]
        public float BadVoltage { get => badVoltage; set => badVoltage = value; }
        [XmlAttribute]
        public float Range { get => range; set => range = value; }
        /// <summary>
        /// The Guid is written and read as an attribute string in standard Guid format.
        /// </summary>
        [XmlAttribute]
        public Guid Identifier { get => identifier; set => identifier = value; }
    }
}
