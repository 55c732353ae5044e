/*
 * Kinds of calibration restriction, each marked EnumMember so data contracts serialize it by name.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Calibration
{
    [DataContract]
    public enum CalibrationRestrictionType
    {
        [EnumMember] Collision,
        [EnumMember] Speed,
        [EnumMember] Zone
    }
}
