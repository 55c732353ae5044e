using System;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    /// <summary>
    /// This class is the configuration that is held by the implimenter of the ImagerController class.
    /// 
    /// Friendly Name explained:
    /// 
    /// 8/8/2018
    /// This is currently the friently name listed in the G8 driver, in a future version, it will be
    /// set in Manifold Services as some type of unique name (non changable... some string that is derived from the ovserver?)
    /// </summary>
    [Serializable]
    public sealed class Imager
    {
        /// <summary>
        /// The name the imager is known by, written as an XML attribute.
        /// </summary>
        [XmlAttribute]
        public string FriendlyName { get; set; }

        [XmlAttribute]
        public string CALBETORIdentifier { get; set; }
    }
}
