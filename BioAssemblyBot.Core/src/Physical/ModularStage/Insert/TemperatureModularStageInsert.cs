using System;
using System.Runtime.Serialization;
using CALBETOR;

namespace BioAssemblyBot.Core.Physical.ModularStage.Insert
{
    [Serializable]
    [DataContract]
    public class TemperatureModularStageInsert : ModularStageInsertBase, IModularStageInsert
    {
        public TemperatureModularStageInsert(Guid id, IPhysicalProvider physical) : base(id, ModularStageInsertType.Temperature, physical)
        {
        }

        public TemperatureModularStageInsert()
        {
            Id = Guid.Empty;
            InsertType = ModularStageInsertType.Temperature;
        }
    }
}
