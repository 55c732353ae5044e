using System.Collections.Generic;
using Calbetor.GraphQL.Model.Data.ResourceData;
using Calbetor.GraphQL.Model.Inputs;
using Calbetor.GraphQL.Models;
using HotChocolate.Subscriptions;

namespace Calbetor.GraphQL.Model.Interfaces
{
    /// <summary>
    /// A robot resource as the GraphQL "Resource" type exposes it. The event sender of each
    /// mutation is a service, not a GraphQL argument.
    /// </summary>
    public interface IResource
    {
        bool Busy { get; }
        bool Reserved { get; }
        string ReservedForExecutionTreeId { get; }
        string ReservedByServiceName { get; }
        string ReservedByUserName { get; }
        IEnumerable<ResourceStatusObject> StatusObjects { get; }

        MutationStatus MutationStatus (MutationStatusInput input, ITopicEventSender eventSender);
        MutationStatus SetReserved (ReserveResourceInput input, ITopicEventSender eventSender);
        MutationStatus SetBusy (ResourceBusyInput input, ITopicEventSender eventSender);
        MutationStatus ReleaseReserved (ITopicEventSender eventSender);
    }
}
