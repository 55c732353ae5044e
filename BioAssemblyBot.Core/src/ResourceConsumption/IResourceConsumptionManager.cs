using System.Collections.Generic;

namespace BioAssemblyBot.Core.ResourceConsumption
{
    /// <summary>
    /// Maintains ownership over the various resource consumers that the hardware controls. This provides a
    /// point of centralized control to manage contention among the hardware providers.
    /// </summary>
    public interface IResourceConsumptionManager
    {
        /// <summary>
        /// Sets a mapping from the master consumer to its children. This is used to determine which children to shut down if the master shuts down.
        /// For example, if the Pump Master dispenses while the Bio Printer Provider is connected, the manager
        /// will shut down the bio printer provider so that the pump master doesn't reserve resources from the provider.
        /// </summary>
        /// <param name="mappingsList">List of pairs of Master to Dependents</param>
        void SetMappingList(IList<System.Tuple<IResourceConsumer, IList<IResourceConsumer>>> mappingsList);
    }
}
