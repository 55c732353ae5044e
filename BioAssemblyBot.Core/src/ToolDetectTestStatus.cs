/*
 * Tool detection test progress states, serialized by member name.
 */
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core
{
    [DataContract]
    public enum ToolDetectTestStatus
    {
        [EnumMember] Running,
        [EnumMember] Done,
        [EnumMember] Error
    }
}
