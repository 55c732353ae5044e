/*
 * Orchestration priority levels for serialization; Default is 0, Background is 1.
 */
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Orchestration.Components
{
    [DataContract]
    public enum OrchestratalPriorityLevel
    {
        [EnumMember]
        Default = 0,
        [EnumMember]
        Background = 1,
    }
}
