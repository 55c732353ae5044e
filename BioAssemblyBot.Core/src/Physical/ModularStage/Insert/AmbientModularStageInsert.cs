using System;
using System.Runtime.Serialization;
using CALBETOR;

namespace BioAssemblyBot.Core.Physical.ModularStage.Insert
{
    [Serializable]
    [DataContract]
    public class AmbientModularStageInsert : ModularStageInsertBase, IModularStageInsert
    {
        public AmbientModularStageInsert(Guid id, IPhysicalProvider physical) : base(id, ModularStageInsertType.Ambient, physical)
        {
        }

        public AmbientModularStageInsert()
        {
            Id = Guid.Empty;
            InsertType = ModularStageInsertType.Ambient;
        }
    }
}
