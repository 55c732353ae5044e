using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Physical.Robots
{
    /// <summary>
    /// NoWrist carries no EnumMember attribute, so the data contract serializer cannot send it by
    /// name.
    /// </summary>
    [Serializable]
    [DataContract]
    public enum RobotWristOrientationType
    {
        [EnumMember]
        Unknown = 0, NoWrist, [EnumMember]
        Flip,
        [EnumMember]
        NoFlip
    }
}
