using CALBETOR;
using CALBETOR.Core.Geometry;
using BioAssemblyBot.Core.Temperature;
using log4net;
using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Physical
{
    [Serializable]
    [DataContract]
    [XmlInclude(typeof(TemperatureMediaContainer))]
    public class MediaContainer : PhysicalObject, IMediaContainer
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public MediaContainer() : base(null)
        {
            Id = Guid.Empty;
            MediaContainerType = MediaContainerType.Ambient;
        }

        public MediaContainer(Guid id, string name, MediaContainerType type, IPhysicalProvider physical) : base(physical)
        {
            Id = id;
            Name = name;
            MediaContainerType = type;
        }

        [XmlAttribute]
        public Guid Id { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public MediaContainerType MediaContainerType { get; set; }

        public override string LoggerFriendlyName => @"MediaContainer (" + Name;
    }
}
