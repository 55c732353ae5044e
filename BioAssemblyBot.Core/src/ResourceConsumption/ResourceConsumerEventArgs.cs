/*
 * Event data holding one flag, given at construction, for whether a consumer became active.
 */
using System;

namespace BioAssemblyBot.Core.ResourceConsumption
{
    public sealed class ResourceConsumerEventArgs : EventArgs
    {
        private readonly bool isActive;
        
        public ResourceConsumerEventArgs(bool isActive)
        {
            this.isActive = isActive;
        }
    }
}
