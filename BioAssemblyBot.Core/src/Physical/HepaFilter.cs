using CALBETOR;
using CALBETOR.Core.Geometry;
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    /// ControlType is set by neither constructor, so it keeps its default until it is assigned or
    /// deserialized.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(PhysicalProvider))]
    public class HepaFilter : PhysicalObject, IHepaFilter
    {
        public HepaFilter() : base(null)
        {
        }

        public HepaFilter(IPhysicalProvider physical, bool enabled) : base(physical)
        {
            Enabled = enabled;
        }

        [DataMember]
        [XmlAttribute]
        public bool Enabled { get; set; }

        [DataMember]
        [XmlAttribute]
        public HepaFilterControlType ControlType { get; set; }
    }
}
