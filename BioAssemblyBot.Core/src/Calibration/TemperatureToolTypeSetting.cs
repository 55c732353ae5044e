/*
 * Lists the PID temperature modes for one tool type. The type is written as an XML attribute and
 * the modes go under TemperaturePidModes.
 */
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Temperature;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    [System.Serializable]
    public class TemperatureToolTypeSetting 
    { 
        [XmlAttribute]
        public ToolType ToolType;

        [XmlArray("TemperaturePidModes")]
        public List<TemperaturePidMode> TemperaturePidModes;       
    }
}
