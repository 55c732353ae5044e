// Stand-in for the link controller service that LinkControllerClient (part 011) talks to: one endpoint at "/",
// GraphQL mutations over HTTP POST and subscriptions over WebSocket ("graphql-ws": connection_init/ack, start,
// data, stop, complete). It keeps the position of each shuttle bay, the link status (step description, system
// state, safety status) and the gamepad status (enabled, connected). A bay move answers success and pushes the
// new link status to every link-status subscriber; a new subscriber first gets the current status.
// Start: dotnet stubs/LinkServer/bin/Debug/net10.0/LinkServer.dll --port 5020 [--bays A,B,C]  (port 0 = any free
// port; the first line written is "listening on port N").
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LinkServer
{
    public static class Program
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, string> Bays = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> LinkStatus = new Dictionary<string, string>
        {
            ["stepDescription"] = "Idle", ["systemState"] = "READY", ["safetyStatus"] = "OK"
        };
        private static readonly Dictionary<string, bool> GamepadStatus = new Dictionary<string, bool>
        {
            ["isEnabled"] = true, ["isConnected"] = false
        };
        private static readonly ConcurrentDictionary<Subscriber, bool> Subscribers = new ConcurrentDictionary<Subscriber, bool>();
        private static readonly Regex Move = new Regex(@"shuttleBay_(\w+)\s*\{\s*pipe(\w+)", RegexOptions.Compiled);

        private sealed class Subscriber
        {
            public WebSocket Socket;
            public string Id;
            public string Status;       // "currentLinkStatus" or "currentGamepadStatus"
            public List<string> Fields;
            public SemaphoreSlim SendLock;
        }

        public static void Main(string[] args)
        {
            int port = 5020;
            string bays = "A,B";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--bays") bays = args[i + 1];
            }
            foreach (var bay in bays.Split(',', StringSplitOptions.RemoveEmptyEntries))
                Bays[bay.Trim().ToUpperInvariant()] = "RETRACTED";

            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
            var app = builder.Build();
            app.UseWebSockets();
            app.Map("/", async (HttpContext context) =>
            {
                if (context.WebSockets.IsWebSocketRequest)
                {
                    using var socket = await context.WebSockets.AcceptWebSocketAsync("graphql-ws");
                    await ServeSocket(socket);
                }
                else if (context.Request.Method == "POST")
                {
                    var body = JsonNode.Parse(await new System.IO.StreamReader(context.Request.Body).ReadToEndAsync());
                    var reply = Execute((string)body?["query"] ?? string.Empty);
                    context.Response.ContentType = "application/json";
                    await context.Response.WriteAsync(reply.ToJsonString());
                }
                else
                {
                    context.Response.StatusCode = 405;
                }
            });
            app.Start();
            var address = app.Urls.First();
            Console.WriteLine("listening on port " + new Uri(address).Port);
            Console.Out.Flush();
            app.WaitForShutdown();
        }

        // Mutation: shuttleBay_<NAME> { pipe<POSITION> { newGantryPosition { success } } }
        private static JsonObject Execute(string query)
        {
            var match = Move.Match(query);
            if (!query.TrimStart().StartsWith("mutation") || !match.Success)
                return Error("unsupported operation");
            string bay = match.Groups[1].Value, position = match.Groups[2].Value;
            bool moved;
            lock (Sync)
            {
                moved = Bays.ContainsKey(bay) && (position == "EXTENDED" || position == "RETRACTED");
                if (moved)
                {
                    Bays[bay] = position;
                    LinkStatus["stepDescription"] = "Shuttle bay " + bay + " " + position;
                    LinkStatus["systemState"] = "READY";
                }
            }
            if (moved)
                Publish("currentLinkStatus");
            var result = new JsonObject { ["newGantryPosition"] = new JsonObject { ["success"] = moved } };
            if (!moved)
                result["commandErrors"] = new JsonObject { ["success"] = "unknown shuttle bay or position: " + bay + " " + position };
            return new JsonObject
            {
                ["data"] = new JsonObject { ["shuttleBay_" + bay] = new JsonObject { ["pipe" + position] = result } }
            };
        }

        private static JsonObject Error(string message) =>
            new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["message"] = message }) };

        private static async Task ServeSocket(WebSocket socket)
        {
            var sendLock = new SemaphoreSlim(1);
            var mine = new List<Subscriber>();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var text = await Receive(socket);
                    if (text == null)
                        break;
                    var message = JsonNode.Parse(text);
                    string type = (string)message["type"], id = (string)message["id"];
                    switch (type)
                    {
                        case "connection_init":
                            await Send(socket, sendLock, new JsonObject { ["type"] = "connection_ack" });
                            break;
                        case "start":
                            var subscriber = Subscribe(socket, sendLock, id, (string)message["payload"]?["query"] ?? string.Empty);
                            if (subscriber == null)
                            {
                                await Send(socket, sendLock, new JsonObject { ["type"] = "error", ["id"] = id, ["payload"] = new JsonObject { ["message"] = "unsupported subscription" } });
                                break;
                            }
                            mine.Add(subscriber);
                            Subscribers[subscriber] = true;
                            await Push(subscriber);
                            break;
                        case "stop":
                            foreach (var s in mine.Where(s => s.Id == id).ToList())
                            {
                                Subscribers.TryRemove(s, out _);
                                mine.Remove(s);
                                await Send(socket, sendLock, new JsonObject { ["type"] = "complete", ["id"] = id });
                            }
                            break;
                        case "connection_terminate":
                            return;
                    }
                }
            }
            catch (WebSocketException)
            {
                // client went away
            }
            finally
            {
                foreach (var s in mine)
                    Subscribers.TryRemove(s, out _);
            }
        }

        // subscription { linkController { currentLinkStatus { a, b } } }: the fields asked for are those answered.
        private static Subscriber Subscribe(WebSocket socket, SemaphoreSlim sendLock, string id, string query)
        {
            var match = Regex.Match(query, @"(currentLinkStatus|currentGamepadStatus)\s*\{([^}]*)\}");
            if (!query.TrimStart().StartsWith("subscription") || !match.Success)
                return null;
            var fields = match.Groups[2].Value.Split(new[] { ',', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            return new Subscriber { Socket = socket, Id = id, Status = match.Groups[1].Value, Fields = fields, SendLock = sendLock };
        }

        private static void Publish(string status)
        {
            foreach (var subscriber in Subscribers.Keys.Where(s => s.Status == status))
                _ = Push(subscriber);
        }

        private static async Task Push(Subscriber subscriber)
        {
            var status = new JsonObject();
            var errors = new JsonArray();
            lock (Sync)
            {
                foreach (var field in subscriber.Fields)
                {
                    if (subscriber.Status == "currentLinkStatus" && LinkStatus.TryGetValue(field, out var text))
                        status[field] = text;
                    else if (subscriber.Status == "currentGamepadStatus" && GamepadStatus.TryGetValue(field, out var flag))
                        status[field] = flag;
                    else
                        errors.Add(new JsonObject { ["message"] = "Cannot query field \"" + field + "\" on " + subscriber.Status });
                }
            }
            var payload = errors.Count > 0
                ? new JsonObject { ["errors"] = errors }
                : new JsonObject { ["data"] = new JsonObject { ["linkController"] = new JsonObject { [subscriber.Status] = status } } };
            try
            {
                await Send(subscriber.Socket, subscriber.SendLock, new JsonObject { ["type"] = "data", ["id"] = subscriber.Id, ["payload"] = payload });
            }
            catch (Exception)
            {
                Subscribers.TryRemove(subscriber, out _);
            }
        }

        private static async Task Send(WebSocket socket, SemaphoreSlim sendLock, JsonObject message)
        {
            var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
            await sendLock.WaitAsync();
            try
            {
                await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                sendLock.Release();
            }
        }

        private static async Task<string> Receive(WebSocket socket)
        {
            var buffer = new byte[8192];
            var text = new StringBuilder();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                    return null;
                }
                text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            } while (!result.EndOfMessage);
            return text.ToString();
        }
    }
}
