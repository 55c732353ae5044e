/*
 * Links a material, by Id, to a numbered storage bay and tool slot; both ints default to 0 and
 * nothing range-checks them.
 */
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Materials
{
    [DataContract]
    public sealed class MaterialBayAssignment
    {
        public MaterialBayAssignment()
        { }

        [DataMember]
         public Guid MaterialId { get; set; }

        [DataMember]
        public int BayNumber { get; set; }

        [DataMember]
        public int ToolSlotNumber { get; set; }
    }
}
