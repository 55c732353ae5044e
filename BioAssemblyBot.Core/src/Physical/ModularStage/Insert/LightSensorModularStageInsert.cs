using System;
using System.Runtime.Serialization;
using CALBETOR;

namespace BioAssemblyBot.Core.Physical.ModularStage.Insert
{
    [Serializable]
    [DataContract]
    public class LightSensorModularStageInsert : ModularStageInsertBase, IModularStageInsert
    {
        private const int WaitForSilexAndILT1005ToPowerOnTime = 60;

        public LightSensorModularStageInsert(Guid id, IPhysicalProvider physical) : base(id, ModularStageInsertType.LightSensor, physical)
        {
        }

        public LightSensorModularStageInsert()
        {
            Id = Guid.Empty;
            InsertType = ModularStageInsertType.LightSensor;
        }

        public override int PowerOnDelayTimeMs => WaitForSilexAndILT1005ToPowerOnTime * 1000;
    }
}
