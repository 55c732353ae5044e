/*
 * Carries one storage bay's temperature readings and limits as a data contract, identified by bay
 * number and bay type, with a tool type as well.
 */
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Temperature
{
	/// <summary>
	///     Simple communication container for serializing Insert state from the BioAssemblyBot to NIRVANA UI
	/// </summary>
	[DataContract]
    public class StorageBayTemperatureState
    {
        public StorageBayTemperatureState() { }

        [DataMember]
        public int Number { get; set; }

        [DataMember]
        public Physical.StorageBayType Type { get; set; }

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

        /// <summary>
        /// Unlike the stage and media container models, this one has no operation mode field, only
        /// this tool type.
        /// </summary>
        [DataMember]
        public Physical.ToolType ToolType { get; set; }
    }
}
