/*
 * Tip measurement planes, XZ as 0 and YZ as 1, serializable by DataContract.
 */
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Orchestration.Components
{
    [DataContract]
    public enum TipMeasurementType
    {
        [EnumMember]
        XZ,
        [EnumMember]
        YZ
    }
}
