using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace BioAssemblyBot.Core.Orchestration.Components
{
    [Serializable]
    [DataContract]
    [KnownType(typeof(OrchestrationEventArgs))]
    public class OrchestrationEventArgs : EventArgs
    {
        /// <summary>
        /// The messages of the exceptions that are not null are joined with "--". For example, "A"
        /// and "B" give "A--B".
        /// </summary>
        public OrchestrationEventArgs(OrchestrationException[] exceptions, OrchestratalStatus status)
        {
            Exceptions = exceptions;
            Status = status;

            if (exceptions != null && exceptions.Length > 0)
            {
                Message = String.Join("--", exceptions.Where(e => e != null).Select(e => e.Message));
            }
            else
            {
                Message = String.Empty;
            }
        }

        /// <summary>
        /// With no exceptions given, Message is the empty string.
        /// </summary>
        public OrchestrationEventArgs(OrchestratalStatus status) : this(null, status)
        {

        }

        public OrchestrationException[] Exceptions { get; }

        [DataMember]
        public string Message { get; protected set; }

        [DataMember]
        public OrchestratalStatus Status { get; private set; }

        /// <summary>
        /// Status goes to Unknown, while Message and Exceptions stay as they were.
        /// </summary>
        public void ResetStatus()
        {
            Status = OrchestratalStatus.Unknown;
        }
    }
}
