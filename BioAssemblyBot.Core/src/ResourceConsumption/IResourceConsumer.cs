using System;

namespace BioAssemblyBot.Core.ResourceConsumption
{
    /// <summary>
    /// A hardware service whose CPU and memory use a manager can pause and resume.
    /// </summary>
    public interface IResourceConsumer
    {
        /// <summary>
        /// Notifies subscribed managers that the class's consumption has changed requiring the manager to take some action
        /// to account for the change.
        /// </summary>
        event EventHandler<ResourceConsumerEventArgs> ResourceConsumptionChangedEvent;

        /// <summary>
        /// Checks to see if it is in the state to consume resources.
        /// </summary>
        bool IsActive();

        /// <summary>
        /// Pauses the resource consumption given the currently available resources.
        /// </summary>
        /// <param name="cpuAvailablePercent">Available cpu percent.</param>
        /// <param name="memoryAvailableMb">Available memory in MB.</param>
        void PauseResourceConsumption(float cpuAvailablePercent, float memoryAvailableMb);

        /// <summary>
        /// Resumes consuming the resources given the currently available resources.
        /// </summary>
        /// <param name="cpuAvailablePercent">Available cpu percent.</param>
        /// <param name="memoryAvailableMb">Available memory in MB.</param>
        void ResumeResourceConsumption(float cpuAvailablePercent, float memoryAvailableMb);
    }
}
