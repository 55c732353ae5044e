using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using CALBETOR;
using log4net;

namespace BioAssemblyBot.Core.Physical.ModularStage.Insert
{
    [Serializable]
    [DataContract]
    [XmlInclude(typeof(AmbientModularStageInsert))]
    [XmlInclude(typeof(TemperatureModularStageInsert))]
    [XmlInclude(typeof(LightSensorModularStageInsert))]
    public class ModularStageInsertBase : PhysicalObject, IModularStageInsert
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ModularStageInsertBase));

        public ModularStageInsertBase(Guid id, ModularStageInsertType insertType, IPhysicalProvider physical) : base(physical)
        {
            Id = id;
            InsertType = insertType;
        }

        public ModularStageInsertBase() : base(null)
        {
            Id = Guid.Empty;
            InsertType = ModularStageInsertType.Unknown;
        }

        [XmlAttribute]
        public Guid Id { get; set; }
        
        [XmlAttribute]
        public ModularStageInsertType InsertType { get; set; }

        public virtual int PowerOnDelayTimeMs => 0;
    }
}
