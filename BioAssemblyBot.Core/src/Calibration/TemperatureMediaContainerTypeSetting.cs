/*
 * Lists the PID temperature modes for one media container type. XmlSerializer writes the type as
 * an attribute and the modes under a TemperaturePidModes element.
 */
using System.Collections.Generic;
using BioAssemblyBot.Core.Physical;
using BioAssemblyBot.Core.Temperature;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    [System.Serializable]
    public class TemperatureMediaContainerTypeSetting
    {
        [XmlAttribute]
        public MediaContainerType MediaContainerType;

        [XmlArray("TemperaturePidModes")]
        public List<TemperaturePidMode> TemperaturePidModes;
    }
}
