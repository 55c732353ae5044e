using System;

namespace BioAssemblyBot.Core
{
    public interface IEventSender
    {
        // Use the SendEvent without an object interface as much as possible
        void SendEvent(string description, BabEvent.SeverityLevel level = BabEvent.SeverityLevel.Normal, string[] responseOptions = null, Action<string> callback = null);
        /// <summary>
        /// The callback is optional and receives a string; responseOptions lists the responses
        /// offered.
        /// </summary>
        void SendEvent(BabEvent babEvent, string[] responseOptions = null, Action<string> callback = null);
    }
}
