/*
 * Orchestration lifecycle states, serializable by DataContract; numbering is implicit, so Unknown
 * is 0 and PostValidationFailure is 6.
 */
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Orchestration.Components
{
    [DataContract]
    public enum OrchestratalStatus
    {
        [EnumMember]
        Unknown,

        [EnumMember]
        Ready,

        [EnumMember]
        Executing,

        [EnumMember]
        Finished,

        [EnumMember]
        Faulted,

        [EnumMember]
        Paused,

        [EnumMember]
        PostValidationFailure,
    }
}
