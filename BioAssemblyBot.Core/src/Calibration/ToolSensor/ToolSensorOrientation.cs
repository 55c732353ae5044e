/*
 * Names six tool sensor orientations, three plain and three second-tip forms, marked for binary
 * and data-contract serialization by member name.
 */
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Calibration.ToolSensor
{
    [Serializable]
    [DataContract]
    public enum ToolSensorOrientation
    {
        [EnumMember]
        First,

        [EnumMember]
        Second,

        [EnumMember]
        Third,

        [EnumMember]
        FirstSecondTip,

        [EnumMember]
        SecondSecondTip,

        [EnumMember]
        ThirdSecondTip
    }
}
