/*
 * Leveling progress states, serialized by member name through the data contract.
 */
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core
{
    [DataContract]
    public enum LevelingStatus
    {
        [EnumMember] Running,
        [EnumMember] Done,
        [EnumMember] Error
    }
}
