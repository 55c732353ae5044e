using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace BioAssemblyBot.Core
{
    /// <summary>
    /// Data model for device "status" which can always be queried by the NIRVANA UI for routine checks via SignalR. State updates
    /// are also pushed down the wire by virtue of event handlers and then systematically pushed out to subscribers in NIRVANA 
    /// via the same SignalR mechanism.
    /// </summary>
    [DataContract]
    public class Status
    {
        /// <summary>
        /// Status snapshot of one device, sent to subscribers over SignalR.
        /// </summary>
        public Status(Device device, State state)
        {
            Device = device;
            State = state;
            // Updated starts false and is not a DataMember, so it is never sent over the wire.
            Updated = false; // set to true after we actually get the state; must be actively "toggled" to false to be reset
        }

        [DataMember]
        public Device Device { get; private set; }

        [DataMember]
        public State State { get; private set; }

        public bool Updated { get; set; }
    }
}
