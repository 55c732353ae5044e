using System;
using System.Linq;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    /// <summary>
    /// This class is the configuration held by an IncubationController.
    /// 
    /// Friendly Name explained:
    /// 
    /// 8/8/2018
    /// This is currently the friently name listed in the G8 driver, in a future version, it will be
    /// set in Manifold Services as some type of unique name (non changable... some string that is derived from the ovserver?)
    /// </summary>
    [Serializable]
    public sealed class Incubator
    {
        /// <summary>
        /// The name the incubator is known by, written as an XML attribute.
        /// </summary>
        [XmlAttribute]
        public string FriendlyName { get; set; }
        [XmlAttribute]
        public string CALBETORIdentifier { get; set; }
    }
}
