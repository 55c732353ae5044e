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

        /// <summary>
        /// A bay shared by tools that is not offered as a dispensing destination.
        /// </summary>
        [EnumMember]
        Common, // = 6

        /// <summary>
        /// Holds the Delrin block that stage leveling measures against.
        /// </summary>
        [EnumMember]
        DelrinHolder, // = 7

        /// <summary>
        /// No bay type; the move-away rollback refuses such a bay.
        /// </summary>
        [EnumMember]
        None, // = 8
    }
}
