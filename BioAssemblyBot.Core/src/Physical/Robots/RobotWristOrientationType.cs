using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Physical.Robots
{
    /// <summary>
    /// NoWrist carries the EnumMember attribute, so the data contract serializer can send it by
    /// name.
    /// </summary>
    [Serializable]
    [DataContract]
    public enum RobotWristOrientationType
    {
        [EnumMember]
        Unknown = 0, [EnumMember] NoWrist, [EnumMember]
        Flip,
        [EnumMember]
        NoFlip
    }
}
