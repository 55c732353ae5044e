/*
 * Carries a stage's temperature state as a data contract, keyed by stage type rather than an id,
 * with operation mode, allowed range, target, active flag and current reading, all settable
 * DataMembers.
 */
using System.Runtime.Serialization;
using BioAssemblyBot.Core.Physical;

namespace BioAssemblyBot.Core.Temperature
{
	[DataContract]
    public class StageTemperatureState
    {
        public StageTemperatureState() { }

        [DataMember]
        public StageType Type { get; set; }

        [DataMember]
        public TemperatureOperationMode Mode { get; set; }

        [DataMember]
        public float TemperatureMaximumAllowed { get; set; }

        [DataMember]
        public float TemperatureMinimumAllowed { get; set; }

        [DataMember]
        public float TargetTemperature { get; set; }

        [DataMember]
        public bool IsActive { get; set; }

        [DataMember]
        public float Temperature { get; set; }
    }
}
