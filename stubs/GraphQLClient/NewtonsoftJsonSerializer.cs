// Stand-in for the GraphQL.Client library's Json.NET serializer and client contract (see GraphQLRequest.cs).
using System;
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Client.Abstractions;
using Newtonsoft.Json;

namespace GraphQL.Client.Abstractions
{
    public interface IGraphQLJsonSerializer
    {
        string SerializeToString(GraphQLRequest request);

        GraphQLResponse<TResponse> DeserializeFromString<TResponse>(string json);
    }

    public interface IGraphQLClient
    {
        Task<GraphQLResponse<TResponse>> SendQueryAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default);

        Task<GraphQLResponse<TResponse>> SendMutationAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default);

        IObservable<GraphQLResponse<TResponse>> CreateSubscriptionStream<TResponse>(GraphQLRequest request);
    }
}

namespace GraphQL.Client.Serializer.Newtonsoft
{
    public class NewtonsoftJsonSerializer : IGraphQLJsonSerializer
    {
        /// <summary>
        /// This stub's parameterless constructor uses plain Json.NET settings, unlike the
        /// library's, which defaults to camel-case property names and its own enum converter.
        /// </summary>
        public NewtonsoftJsonSerializer()
            : this(new JsonSerializerSettings())
        {
        }

        public NewtonsoftJsonSerializer(JsonSerializerSettings jsonSerializerSettings)
        {
            JsonSerializerSettings = jsonSerializerSettings;
        }

        public JsonSerializerSettings JsonSerializerSettings { get; }

        public string SerializeToString(GraphQLRequest request) => JsonConvert.SerializeObject(request, JsonSerializerSettings);

        public GraphQLResponse<TResponse> DeserializeFromString<TResponse>(string json) =>
            JsonConvert.DeserializeObject<GraphQLResponse<TResponse>>(json, JsonSerializerSettings);
    }
}
