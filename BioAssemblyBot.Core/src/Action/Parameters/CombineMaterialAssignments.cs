/*
 * Two choices for how material assignments combine, serialized by member name.
 */
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Action.Parameters
{
    [DataContract]
    public enum CombineMaterialAssignments
    {
        [EnumMember] DoNotCombine,
        [EnumMember] OneTool
    }
}
