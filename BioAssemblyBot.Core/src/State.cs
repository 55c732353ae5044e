/*
 * Operating states; Unknown is first and so the zero default, each serialized by member name.
 */
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core
{
    [DataContract]
    public enum State
    {
        [EnumMember] Unknown,
        [EnumMember] Running,
        [EnumMember] Anomaly,
        [EnumMember] Faulted,
        [EnumMember] Disabled
    }
}
