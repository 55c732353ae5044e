/*
 * Temperature control kinds, serialized by member name through the data contract.
 */
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core
{
    [DataContract]
    public enum TemperatureControlType
    {
        [EnumMember] Ambient,
        [EnumMember] Heated,
        [EnumMember] Cooled
    }
}
