using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Calbetor.GraphQL.Model.Data.ResourceData;
using Calbetor.GraphQL.Model.Enumerations;
using Calbetor.GraphQL.Model.Inputs;
using Calbetor.GraphQL.Model.Interfaces;
using Calbetor.GraphQL.Models;
using HotChocolate.Subscriptions;

namespace Calbetor.GraphQL.BaseClasses
{
    /// <summary>
    /// Base of every resource served through ResourceType. Keeps the busy and reservation state,
    /// remembers the status of each mutation by its id, and sends itself on the subscription's
    /// "resource" topic after each change. A subclass supplies its status objects.
    /// </summary>
    public abstract class AbstractResource : IResource
    {
        private readonly ConcurrentDictionary<string, MutationStatus> _mutations = new ConcurrentDictionary<string, MutationStatus> ();

        public bool Busy { get; private set; }
        public bool Reserved { get; private set; }
        public string ReservedForExecutionTreeId { get; private set; }
        public string ReservedByServiceName { get; private set; }
        public string ReservedByUserName { get; private set; }
        public abstract IEnumerable<ResourceStatusObject> StatusObjects { get; }

        /// <summary>
        /// The status of an earlier mutation of this resource, or null when the id is unknown.
        /// </summary>
        public MutationStatus MutationStatus (MutationStatusInput input, [HotChocolate.Service] ITopicEventSender eventSender)
            => input?.MutationId != null && _mutations.TryGetValue (input.MutationId, out var status) ? status : null;

        public MutationStatus SetReserved (ReserveResourceInput input, [HotChocolate.Service] ITopicEventSender eventSender)
        {
            Reserved = true;
            ReservedForExecutionTreeId = input.ExecutionTreeId;
            ReservedByServiceName = input.ServiceName;
            ReservedByUserName = input.UserName;
            return Changed (eventSender, "Reserved");
        }

        public MutationStatus SetBusy (ResourceBusyInput input, [HotChocolate.Service] ITopicEventSender eventSender)
        {
            var status = BusyFlag (input);
            Send (eventSender);
            return status;
        }

        public MutationStatus ReleaseReserved ([HotChocolate.Service] ITopicEventSender eventSender)
        {
            Reserved = false;
            ReservedForExecutionTreeId = null;
            ReservedByServiceName = null;
            ReservedByUserName = null;
            return Changed (eventSender, "Released");
        }

        /// <summary>
        /// Sets the busy flag without telling subscribers; SetBusy does both.
        /// </summary>
        public MutationStatus BusyFlag (ResourceBusyInput input)
        {
            Busy = input.Busy;
            return Record (Busy ? "Busy" : "Not busy");
        }

        private MutationStatus Changed (ITopicEventSender eventSender, string message)
        {
            var status = Record (message);
            Send (eventSender);
            return status;
        }

        private MutationStatus Record (string message)
        {
            var status = new MutationStatus { MutationId = Guid.NewGuid ().ToString (), ExecutionState = MutationExecutionState.COMPLETED, Message = message };
            _mutations [status.MutationId] = status;
            return status;
        }

        // Subscribers listen on the topic named after the subscription field; the payload type is
        // object, as the subscription subscribes with.
        private void Send (ITopicEventSender eventSender)
            => eventSender?.SendAsync<object> (Subscription.GraphQLMethod (nameof (Subscription.Resource)), this).AsTask ().Wait ();
    }
}
