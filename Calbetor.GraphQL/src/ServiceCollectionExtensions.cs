/*
 * Adds a GraphQL server with in-memory subscriptions to the service collection and returns the
 * collection so calls can be chained.
 */
using HotChocolate.Subscriptions;
using Microsoft.Extensions.DependencyInjection;

namespace Calbetor.GraphQL
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddCalbetorGraphQL (this IServiceCollection services)
        {
            services.AddGraphQL ().AddInMemorySubscriptions ();

            return services;
        }
    }
}
