/*
 * Pairs a tool type with an optional Guid, both serialized as data members. A null Identifier
 * describes the tool by its type alone.
 */
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Physical
{
    [DataContract]
    public class ToolIdentifier
    {
        public ToolIdentifier(ToolType toolType, Guid? toolIdentifier)
        {
            Type = toolType;
            Identifier = toolIdentifier;
        }

        [DataMember]
        public ToolType Type { get; set; }

        [DataMember]
        public Guid? Identifier { get; set; }
    }
}
