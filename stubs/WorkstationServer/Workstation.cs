// Stand-in for the tissue assembly workstation's GraphQL server (a device server of another program), as
// called by part 007's TissueAssemblyWorkstationClient. Serves POST /graphql on 127.0.0.1 and dispatches on
// "operationName" (RaiseBoat, LowerBoat, WorkstationStatus) without parsing the GraphQL query. It keeps the
// boat's position and state, the two probe temperatures and the storage bay's tool, answers from them, and
// moves the boat on raise/lower. Enum values are spelled as part 007's enums name them.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace WorkstationServer
{
    public sealed class Workstation : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();

        public Workstation(int port)
        {
            Uri = new Uri("http://127.0.0.1:" + port + "/graphql");
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public Uri Uri { get; }
        public string BoatPosition { get; set; } = "LOWERED";
        public string BoatState { get; set; } = "Idle";
        public double TemperatureA { get; set; } = 37.0;
        public double TemperatureB { get; set; } = 37.0;
        /// <summary>Tool type held in the storage bay; null when the bay is empty.</summary>
        public string Tool { get; set; }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() => _listener.Close();

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; } // listener closed

                try { Answer(context); }
                catch (Exception e) { Reply(context, 500, e.Message); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            if (context.Request.Url.AbsolutePath.TrimEnd('/') != "/graphql") { Reply(context, 404, "No such endpoint"); return; }
            if (context.Request.HttpMethod != "POST") { Reply(context, 405, "POST only"); return; }

            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) { body = reader.ReadToEnd(); }
            string operation = JObject.Parse(body).Value<string>("operationName");

            JObject data;
            lock (_lock)
            {
                switch (operation)
                {
                    case "RaiseBoat": data = new JObject { ["tissueComponentBoat"] = new JObject { ["raise"] = MoveBoat("RAISED") } }; break;
                    case "LowerBoat": data = new JObject { ["tissueComponentBoat"] = new JObject { ["lower"] = MoveBoat("LOWERED") } }; break;
                    case "WorkstationStatus": data = Status(); break;
                    default: Reply(context, 400, "Unknown operation: " + operation); return;
                }
            }
            Reply(context, 200, new JObject { ["data"] = data }.ToString());
        }

        // A boat already at the target position is not moved and the mutation fails.
        private JObject MoveBoat(string position)
        {
            bool moved = BoatPosition != position;
            BoatPosition = position;
            return new JObject
            {
                ["mutationId"] = Guid.NewGuid().ToString(),
                ["executionState"] = moved ? "COMPLETED" : "FAILED",
                ["message"] = moved ? "Boat " + position : "Boat already " + position
            };
        }

        private JObject Status() => new JObject
        {
            ["tissueComponentBoat"] = new JObject { ["position"] = BoatPosition, ["state"] = BoatState },
            ["mediaContainer"] = new JObject
            {
                ["temperatureProbeA"] = new JObject { ["currentTemperature"] = TemperatureA },
                ["temperatureProbeB"] = new JObject { ["currentTemperature"] = TemperatureB }
            },
            ["storageBay"] = new JObject
            {
                ["hasTool"] = Tool != null,
                ["tool"] = Tool == null ? null : new JObject { ["toolType"] = Tool }
            }
        };

        private static void Reply(HttpListenerContext context, int status, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = status == 200 ? "application/json" : "text/plain";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
