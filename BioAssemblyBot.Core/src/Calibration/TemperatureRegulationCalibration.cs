/*
 * Holds two integer regulation settings. XmlSerializer writes them as XML attributes, and the
 * DataContract serializer handles them as data members.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public sealed class TemperatureRegulationCalibration
    {
        public TemperatureRegulationCalibration()
        {
        }

        [System.Runtime.Serialization.DataMember]
        [XmlAttribute]
        public int PSI { get; set; }

        [System.Runtime.Serialization.DataMember]
        [XmlAttribute]
        public int OffsetDistanceFromTopOfTool { get; set; }
    }
}
