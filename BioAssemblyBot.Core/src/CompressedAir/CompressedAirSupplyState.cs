/*
 * Health states of the compressed air supply, fixed at 0 to 3, serialized as data-contract members
 * by name.
 */
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.CompressedAir
{
    [DataContract]
    public enum CompressedAirSupplyState
    {
        [EnumMember]
        Unknown = 0,

        [EnumMember]
        InconsistentPressure = 1,

        [EnumMember]
        Error = 2,

        [EnumMember]
        Good = 3
    }
}
