using System.Runtime.Serialization;
namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    /// Ambient is zero, so an unset bay type reads as Ambient rather than unknown.
    /// </summary>
    [DataContract]
    public enum StorageBayType
    {
        [EnumMember]
        Ambient, // = 0

        [EnumMember]
        Heating, // = 1

        [EnumMember]
        Cooling, // = 2

        [EnumMember]
        DisplacementSensor, // = 3

        [EnumMember]
        Voltron, // = 4

        [EnumMember]
        Universal, // = 5
    }
}
