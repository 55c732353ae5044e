using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Physical
{
    /// <summary>
    /// Integer values are noted beside each member; new types go at the end to keep them.
    /// </summary>
    [Serializable]
    [DataContract]
    public enum RobotType
    {
        [EnumMember]
        Unknown, // = 0

        [EnumMember]
        C4, // = 1

        [EnumMember]
        T3, // = 2

        [EnumMember]
        LS3, // = 3

        [EnumMember]
        QuaviDexBasic, // = 4

        [EnumMember]
        T6, // = 5

        [EnumMember]
        KR6, // = 6, a robot the storage-bay rollback above the outside point requires; no robot class builds one
    }
}
