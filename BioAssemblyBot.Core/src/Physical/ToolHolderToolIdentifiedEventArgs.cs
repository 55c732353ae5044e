/*
 * Event data carrying the ToolIdentifier of a tool that a holder has identified. KnownType
 * attributes register extra types for the data contract serializer to accept.
 */
using System;
using System.Runtime.Serialization;

namespace BioAssemblyBot.Core.Physical
{
    [Serializable]
    [DataContract]
    [KnownType(typeof(PhysicalProvider))]
    [KnownType(typeof(SingleToolHolder))]
    [KnownType(typeof(Temperature.TemperatureToolHolder))]
    public class ToolHolderToolIdentifiedEventArgs : EventArgs
    {
        public ToolHolderToolIdentifiedEventArgs(ToolIdentifier toolIdentifier)
        {
            ToolIdentifier = toolIdentifier;
        }

        [DataMember]
        public ToolIdentifier ToolIdentifier { get; set; }
    }
}
