using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    /// Kind of stage; Unknown is the default, zero value.
    /// </summary>
    [DataContract]
    public enum StageType
    {
        [EnumMember]
        Unknown, // = 0

        [EnumMember]
        Ambient, // = 1

        [EnumMember]
        HeatingCooling, // = 2

        [EnumMember]
        Rocker, // = 3

        [EnumMember]
        Modular, // = 4

        /// <summary>
        /// A stage of an earlier layout placed by approximate position; the MigrateForPBR upgrade names it.
        /// </summary>
        [EnumMember]
        OtherApproximate, // = 5
    }
}
