/*
 * Exposes the subscription's resource field as ResourceType, resolved whenever an event is
 * published to the "resource" topic.
 */
using Calbetor.GraphQL;
using Calbetor.GraphQL.Model.Types;
using HotChocolate.Types;

namespace Calbetor.BioApp.GraphQL.Types
{
    public class SubscriptionType<T> : ObjectType<T> where T : Subscription
    {
        /// <summary>
        /// The null argument only selects the method; at runtime the parameter receives the event
        /// message.
        /// </summary>
        protected override void Configure (IObjectTypeDescriptor<T> descriptor)
            => descriptor.Field (t => t.Resource (null))
                         .Type<ResourceType> ()
                         .SubscribeToTopic<object> ("resource");
    }
}
