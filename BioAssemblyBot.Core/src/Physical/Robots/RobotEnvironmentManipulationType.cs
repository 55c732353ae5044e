/*
 * Data contract enum of manipulator kinds; Unknown is zero, then SixAxisArm, FourAxisArm and
 * PolarSpinnerAndTurret take 1 to 3.
 */
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Physical.Robots
{
    [Serializable]
    [DataContract]
    public enum RobotEnvironmentManipulationType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        SixAxisArm,
        [EnumMember]
        FourAxisArm,
        [EnumMember]
        PolarSpinnerAndTurret
    }
}
