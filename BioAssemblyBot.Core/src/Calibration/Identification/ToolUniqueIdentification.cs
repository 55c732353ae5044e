/*
 * Groups a list of voltage-based UniqueIdentification entries under one ToolType for XML
 * calibration.
 */
using BioAssemblyBot.Core.Physical;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Calibration.Identification
{
    public sealed class ToolUniqueIdentification
    {
        public ToolUniqueIdentification()
        {
            Ids = new List<UniqueIdentification>();
        }

        /// <summary>
        /// This constructor leaves Ids null, unlike the parameterless one, so Ids must be assigned
        /// before entries are added.
        /// </summary>
        public ToolUniqueIdentification(ToolType toolType)
        {
            ToolType = toolType;
        }

        private ToolType toolType;
        private List<UniqueIdentification> ids;

        [XmlAttribute]
        public ToolType ToolType { get => toolType; set => toolType = value; }
        /// <summary>
        /// Has no XmlAttribute, so it serializes as a child element holding each
        /// UniqueIdentification.
        /// </summary>
        public List<UniqueIdentification> Ids { get => ids; set => ids = value; }
    }
}
