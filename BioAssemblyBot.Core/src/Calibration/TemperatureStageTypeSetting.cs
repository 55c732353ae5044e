/*
 * Lists the PID temperature modes for one stage type. The type is written as an XML attribute and
 * the modes go under TemperaturePidModes.
 */
using System.Collections.Generic;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Temperature;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    [System.Serializable]
    public class TemperatureStageTypeSetting 
    {
        [XmlAttribute]
        public StageType StageType;

        [XmlArray("TemperaturePidModes")]
        public List<TemperaturePidMode> TemperaturePidModes;
    }
}
