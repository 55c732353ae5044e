/*
 * Kinds of media container, serialized by member name through DataContract and EnumMember.
 */
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Physical
{
    [DataContract]
    public enum MediaContainerType
    {
        [EnumMember]
        Unknown, // = 0

        [EnumMember]
        Ambient, // = 1

        [EnumMember]
        Cooling, // = 2
    }
}
