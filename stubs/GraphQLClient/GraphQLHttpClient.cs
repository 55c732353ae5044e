// Stand-in for the GraphQL.Client library's HTTP client (see GraphQLRequest.cs). Queries and mutations are
// POSTed as JSON ({query, operationName, variables}) to the endpoint; the reply is read as a GraphQL response.
// Subscriptions open a WebSocket to the same endpoint (ws://) and speak the "graphql-ws" protocol:
// connection_init, start, then one "data" message per event until "complete" or disposal (stop).
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Client.Abstractions;
using Newtonsoft.Json.Linq;

namespace GraphQL.Client.Http
{
    public class GraphQLHttpClient : IGraphQLClient, IDisposable
    {
        private readonly IGraphQLJsonSerializer _serializer;
        private int _subscriptionCount;

        public GraphQLHttpClient(string endPoint, IGraphQLJsonSerializer serializer)
            : this(new Uri(endPoint), serializer)
        {
        }

        public GraphQLHttpClient(Uri endPoint, IGraphQLJsonSerializer serializer)
        {
            EndPoint = endPoint;
            _serializer = serializer;
            HttpClient = new HttpClient();
        }

        public Uri EndPoint { get; }

        public HttpClient HttpClient { get; }

        public Task<GraphQLResponse<TResponse>> SendQueryAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default) =>
            PostAsync<TResponse>(request, cancellationToken);

        public Task<GraphQLResponse<TResponse>> SendMutationAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default) =>
            PostAsync<TResponse>(request, cancellationToken);

        private async Task<GraphQLResponse<TResponse>> PostAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken)
        {
            var content = new StringContent(_serializer.SerializeToString(request), Encoding.UTF8, "application/json");
            using (var response = await HttpClient.PostAsync(EndPoint, content, cancellationToken).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A failed status with a GraphQL body (data or errors) is still a GraphQL response.
                if (!response.IsSuccessStatusCode && !LooksLikeGraphQLResponse(body))
                    throw new GraphQLHttpRequestException(response.StatusCode, body);
                return _serializer.DeserializeFromString<TResponse>(body);
            }
        }

        private static bool LooksLikeGraphQLResponse(string body)
        {
            try
            {
                var json = JObject.Parse(body);
                return json["data"] != null || json["errors"] != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public IObservable<GraphQLResponse<TResponse>> CreateSubscriptionStream<TResponse>(GraphQLRequest request) =>
            new SubscriptionStream<TResponse>(this, request);

        public void Dispose() => HttpClient.Dispose();

        private sealed class SubscriptionStream<TResponse> : IObservable<GraphQLResponse<TResponse>>
        {
            private readonly GraphQLHttpClient _client;
            private readonly GraphQLRequest _request;

            public SubscriptionStream(GraphQLHttpClient client, GraphQLRequest request)
            {
                _client = client;
                _request = request;
            }

            public IDisposable Subscribe(IObserver<GraphQLResponse<TResponse>> observer)
            {
                // Each Subscribe here opens its own WebSocket and takes its id from a counter on
                // the client; GraphQL.Client instead carries all subscriptions of one client over
                // a single shared WebSocket connection, told apart by their ids.
                var subscription = new Subscription(Interlocked.Increment(ref _client._subscriptionCount).ToString());
                Task.Run(() => subscription.RunAsync(_client, _request, observer));
                return subscription;
            }

            private sealed class Subscription : IDisposable
            {
                private readonly string _id;
                private readonly ClientWebSocket _socket = new ClientWebSocket();
                private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

                public Subscription(string id)
                {
                    _id = id;
                    _socket.Options.AddSubProtocol("graphql-ws");
                }

                public async Task RunAsync(GraphQLHttpClient client, GraphQLRequest request, IObserver<GraphQLResponse<TResponse>> observer)
                {
                    try
                    {
                        var uri = new UriBuilder(client.EndPoint) { Scheme = client.EndPoint.Scheme == "https" ? "wss" : "ws" }.Uri;
                        await _socket.ConnectAsync(uri, _cancel.Token).ConfigureAwait(false);
                        await SendAsync(new JObject { ["type"] = "connection_init", ["payload"] = new JObject() }).ConfigureAwait(false);
                        await SendAsync(new JObject
                        {
                            ["id"] = _id,
                            ["type"] = "start",
                            ["payload"] = JObject.Parse(client._serializer.SerializeToString(request))
                        }).ConfigureAwait(false);

                        while (!_cancel.IsCancellationRequested)
                        {
                            string text = await ReceiveAsync().ConfigureAwait(false);
                            if (text == null)
                                break;
                            var message = JObject.Parse(text);
                            switch ((string)message["type"])
                            {
                                case "data":
                                    observer.OnNext(client._serializer.DeserializeFromString<TResponse>(message["payload"].ToString()));
                                    break;
                                case "error":
                                case "connection_error":
                                    throw new WebSocketException("GraphQL subscription error: " + message["payload"]);
                                case "complete":
                                    observer.OnCompleted();
                                    return;
                            }
                        }
                        if (!_cancel.IsCancellationRequested)
                            observer.OnCompleted();
                    }
                    catch (Exception e)
                    {
                        if (!_cancel.IsCancellationRequested)
                            observer.OnError(e);
                    }
                }

                private Task SendAsync(JObject message)
                {
                    var bytes = Encoding.UTF8.GetBytes(message.ToString(Newtonsoft.Json.Formatting.None));
                    return _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cancel.Token);
                }

                private async Task<string> ReceiveAsync()
                {
                    var buffer = new byte[8192];
                    using (var stream = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _cancel.Token).ConfigureAwait(false);
                            if (result.MessageType == WebSocketMessageType.Close)
                                return null;
                            stream.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);
                        return Encoding.UTF8.GetString(stream.ToArray());
                    }
                }

                public void Dispose()
                {
                    if (_cancel.IsCancellationRequested)
                        return;
                    try
                    {
                        if (_socket.State == WebSocketState.Open)
                        {
                            SendAsync(new JObject { ["id"] = _id, ["type"] = "stop" }).Wait(1000);
                            _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait(1000);
                        }
                    }
                    catch (Exception)
                    {
                        // The socket is going away either way.
                    }
                    _cancel.Cancel();
                    _socket.Dispose();
                }
            }
        }
    }

    public class GraphQLHttpRequestException : Exception
    {
        /// <summary>
        /// This stub keeps only the status code and the body; the library's
        /// GraphQLHttpRequestException is also built from the response headers and exposes them.
        /// </summary>
        public GraphQLHttpRequestException(HttpStatusCode statusCode, string content)
            : base($"The HTTP request failed with status code {statusCode}")
        {
            StatusCode = statusCode;
            Content = content;
        }

        public HttpStatusCode StatusCode { get; }

        public string Content { get; }
    }
}
