/*
 * Actions taken between layers; Unknown is first, so it is zero, the default for unset values.
 */
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core
{
    [DataContract]
    public enum BetweenLayersMethod
    {
        [EnumMember] Unknown,
        [EnumMember] None,
        [EnumMember] Pause
    }
}
