/*
 * Dispenser condition for DataContract serialization; Unknown is 0, the value an unset field
 * holds.
 */
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Physical.Dispenser
{
    [DataContract]
    public enum DispenserState
    {
        [EnumMember]
        Unknown, // = 0

        [EnumMember]
        InconsistentPressure, // = 1

        [EnumMember]
        Error, // = 2

        [EnumMember]
        Good, // = 3
    }
}
