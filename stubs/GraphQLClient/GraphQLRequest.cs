// Stand-in for the GraphQL.Client library's request and response types (namespace GraphQL), written from
// part 011's callers: a request carries the query text, the operation name and the variables; a response
// carries the data the server returned (a JObject when T is object or dynamic) and its errors.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GraphQL
{
    public class GraphQLRequest
    {
        public GraphQLRequest()
        {
        }

        public GraphQLRequest(string query, object variables = null, string operationName = null)
        {
            Query = query;
            Variables = variables;
            OperationName = operationName;
        }

        [JsonProperty("query")]
        public string Query { get; set; }

        [JsonProperty("operationName", NullValueHandling = NullValueHandling.Ignore)]
        public string OperationName { get; set; }

        [JsonProperty("variables", NullValueHandling = NullValueHandling.Ignore)]
        public object Variables { get; set; }
    }

    public class GraphQLResponse<T>
    {
        [JsonProperty("data")]
        public T Data { get; set; }

        [JsonProperty("errors")]
        public GraphQLError[] Errors { get; set; }

        [JsonProperty("extensions")]
        public JObject Extensions { get; set; }
    }

    public class GraphQLError
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("path")]
        public object[] Path { get; set; }

        [JsonProperty("extensions")]
        public JObject Extensions { get; set; }
    }
}
