/*
 * Data contract enum of controller kinds; Unknown is zero, so RC700Background, TSeries and RC90
 * are 1, 2 and 3.
 */
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Physical.Robots
{
    [Serializable]
    [DataContract]
    public enum RobotControllerType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        RC700Background,
        [EnumMember]
        TSeries,
        [EnumMember]
        RC90
    }
}
