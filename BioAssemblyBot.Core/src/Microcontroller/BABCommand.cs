/*
 * Command codes carried as IBABMessage.MessageType, stored in a short so each fits 16 bits; codes
 * 3 to 10 pair getters and setters for pressure and vacuum units and values, and End uses 32767,
 * the largest short value.
 */
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Microcontroller
{
    [DataContract]
    public enum BABCommand : short
    {
        [EnumMember]
        Status = 1,

        [EnumMember]
        RequestControl = 2,

        [EnumMember]
        GetPressureUnit = 3,

        [EnumMember]
        SetPressureUnit = 4,

        [EnumMember]
        GetVacuumUnit = 5,

        [EnumMember]
        SetVacuumUnit = 6,

        [EnumMember]
        GetPressure = 7,

        [EnumMember]
        SetPressure = 8,

        [EnumMember]
        GetVacuum = 9,

        [EnumMember]
        SetVacuum = 10,

        [EnumMember]
        SetOutput = 11,

        [EnumMember]
        GetDisplacement = 12,

        [EnumMember]
        SetLights = 13,

        [EnumMember]
        End = 32767
    }
}
