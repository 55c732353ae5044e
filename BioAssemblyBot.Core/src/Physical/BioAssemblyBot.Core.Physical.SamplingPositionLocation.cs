/*
 * Sampling position as center, left or right, serialized by member name through DataContract.
 */
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Physical
{
    [DataContract]
    public enum SamplingPositionLocation
    {
        [EnumMember]
        Center, // = 0

        [EnumMember]
        Left, // = 1

        [EnumMember]
        Right, // = 2
    }
}
