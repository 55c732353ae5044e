/*
 * Serializable ways to identify a tool; Unknown comes first, so it is zero, the default for unset
 * fields.
 */
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    [Serializable]
    [DataContract]
    public enum ToolIdentificationTypeEnum
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        AnalogVoltage0To24,
        [EnumMember]
        DigitalBitToolPresenceOnly,
    }
}
