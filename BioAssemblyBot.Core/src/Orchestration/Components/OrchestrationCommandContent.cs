/*
 * Commands sent to a running orchestration; Unknown is the implicit zero default, Resume is 3.
 */
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Orchestration.Components
{
    [DataContract]
    public enum OrchestrationCommandContent
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Pause,
        [EnumMember]
        End,
        [EnumMember]
        Resume
    }
}
