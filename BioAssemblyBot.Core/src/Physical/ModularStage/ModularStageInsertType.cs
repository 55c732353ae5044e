/*
 * Data contract enum of insert kinds; each member carries EnumMember, and Unknown, listed first,
 * has value zero.
 */
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Physical.ModularStage
{
    #region Using Directives
    #endregion
    [DataContract]
    public enum ModularStageInsertType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Ambient,
        [EnumMember]
        Temperature,
        [EnumMember]
        LightSensor
    }
}
