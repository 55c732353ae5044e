/*
 * Whether tip measurements are taken anew or reused from cache, serialized by member name.
 */
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Action.Parameters
{
    [DataContract]
    public enum TipMeasurementReuse
    {
        [EnumMember] DoNotReuse,
        [EnumMember] ReuseCachedMeasurements
    }
}
