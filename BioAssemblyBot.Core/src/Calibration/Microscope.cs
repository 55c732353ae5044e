/*
 * Holds one microscope's display name and identifier, both written as XML attributes of its
 * element.
 */
using System;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    [Serializable]
    public sealed class Microscope
    {
        [XmlAttribute]
        public String FriendlyName { get; set; }
        [XmlAttribute]
        public String CALBETORIdentifier { get; set; }
    }
}
