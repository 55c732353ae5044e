/*
 * Event data that adds the storage bay to the tool identifier carried by the base class, so
 * handlers learn which bay the identified tool is in. StorageBay is serialized as a data member
 * alongside the inherited identifier.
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
    [KnownType(typeof(StorageBay))]
    public class StorageBayToolIdentifiedEventArgs : ToolHolderToolIdentifiedEventArgs
    {
        public StorageBayToolIdentifiedEventArgs(StorageBay bay, ToolIdentifier toolIdentifier)
            : base(toolIdentifier)
        {
            StorageBay = bay;
        }

        [DataMember]
        public StorageBay StorageBay { get; set; }
    }
}
