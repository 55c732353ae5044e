// Stand-in for the GPIO service (a server of another program) that part 011's GpioService talks to over
// GraphQL POST at http://HOST:PORT/GraphQL. The client's text is not always valid GraphQL (ids: ["a"*],
// objects asked for with no selection), so the request is matched on its root field, with arguments read
// leniently. It keeps each board's channels (digital inputs/outputs, analog inputs/outputs, PWM per
// digital output) and answers from them:
//   {systemId} · systemStatus{gpioService{devices{id}}} · gpioConfiguration{devices(ids:…){…gpioCards} | {id signalConfigurations{…}}}
//   gpioState(deviceId:"…"){digitalInputs digitalOutputs digitalPwms analogInputs analogOutputs}
//   mutation setDigitalInputs|setDigitalOutputs|setDigitalOutputPwms|setAnalogInputs|setAnalogOutputs(deviceChannelValueList:[{deviceId channel value|enabled dutyCycle frequency}])
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace GpioServer
{
    /// <summary>
    /// Test code registers boards with AddDevice, then drives inputs and reads outputs through the
    /// public methods, under the same lock that the request thread takes while it answers. Start
    /// listens on the loopback address only and answers requests one at a time on one background
    /// thread, until Dispose closes the listener. Any exception thrown while answering becomes a
    /// 500 reply with a GraphQL-style errors array. Each request is routed by the first identifier
    /// after an opening brace, and its arguments are pulled out with regular expressions rather
    /// than a parser.
    /// </summary>
    public sealed class GpioServiceStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private readonly List<Board> _boards = new List<Board>();

        public string SystemId { get; set; } = "GPIO-1";

        public int DeviceCount => _boards.Count;

        public void AddDevice(string id, int digitalInputs, int digitalOutputs, int analogInputs, int analogOutputs)
        {
            lock (_lock)
                _boards.Add(new Board(id, digitalInputs, digitalOutputs, analogInputs, analogOutputs));
        }

        /// <summary>Drives an input as the field wiring would (a door switch, a sensor voltage).</summary>
        public void SetDigitalInput(string deviceId, int channel, bool value)
        {
            lock (_lock) _boards.Single(b => b.Id == deviceId).DigitalInputs[channel] = value;
        }

        public void SetAnalogInput(string deviceId, int channel, double value)
        {
            lock (_lock) _boards.Single(b => b.Id == deviceId).AnalogInputs[channel] = value;
        }

        public bool DigitalOutput(string deviceId, int channel)
        {
            lock (_lock) return _boards.Single(b => b.Id == deviceId).DigitalOutputs[channel];
        }

        public double AnalogOutput(string deviceId, int channel)
        {
            lock (_lock) return _boards.Single(b => b.Id == deviceId).AnalogOutputs[channel];
        }

        public void Start(int port)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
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
                catch (Exception e) { Reply(context, 500, new JObject { ["errors"] = Errors(e.Message) }); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            if (!string.Equals(context.Request.Url.AbsolutePath.TrimEnd('/'), "/graphql", StringComparison.OrdinalIgnoreCase))
            {
                Reply(context, 404, new JObject { ["errors"] = Errors("No such endpoint") });
                return;
            }
            if (context.Request.HttpMethod != "POST")
            {
                Reply(context, 405, new JObject { ["errors"] = Errors("POST only") });
                return;
            }

            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) { body = reader.ReadToEnd(); }
            string query = JObject.Parse(body).Value<string>("query") ?? string.Empty;
            string root = RootField(query);

            var reply = new JObject();
            lock (_lock)
            {
                switch (root)
                {
                    case "systemId":
                        reply["data"] = new JObject { ["systemId"] = SystemId };
                        break;
                    case "systemStatus":
                        reply["data"] = new JObject
                        {
                            ["systemStatus"] = new JObject
                            {
                                ["gpioService"] = new JObject { ["devices"] = new JArray(_boards.Select(b => new JObject { ["id"] = b.Id })) }
                            }
                        };
                        break;
                    case "gpioConfiguration":
                        reply["data"] = new JObject { ["gpioConfiguration"] = new JObject { ["devices"] = Configuration(query) } };
                        break;
                    case "gpioState":
                        var board = FindBoard(Argument(query, "deviceId"));
                        if (board == null)
                        {
                            reply["data"] = new JObject { ["gpioState"] = null };
                            reply["errors"] = Errors("Unknown GPIO device id " + Argument(query, "deviceId"));
                        }
                        else
                        {
                            reply["data"] = new JObject { ["gpioState"] = board.State(query) };
                        }
                        break;
                    case "setDigitalInputs":
                    case "setDigitalOutputs":
                    case "setDigitalOutputPwms":
                    case "setAnalogInputs":
                    case "setAnalogOutputs":
                        reply["data"] = new JObject { [root] = Set(root, query) };
                        break;
                    default:
                        reply["errors"] = Errors("Unknown root field " + root);
                        break;
                }
            }
            Reply(context, 200, reply);
        }

        private JArray Configuration(string query)
        {
            // ids: ["a","b"*] – the trailing * asks for every device; without it only the listed ids.
            var match = Regex.Match(query, @"ids\s*:\s*\[([^\]]*)\]");
            var ids = match.Success ? Regex.Matches(match.Groups[1].Value, "\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList() : new List<string>();
            bool all = !match.Success || match.Groups[1].Value.Contains("*");
            var boards = _boards.Where(b => all || ids.Contains(b.Id));
            bool signals = query.Contains("signalConfigurations");
            return new JArray(boards.Select(b => signals ? b.SignalConfigurations() : b.Cards()));
        }

        private JArray Set(string root, string query)
        {
            var results = new JArray();
            foreach (var entry in Entries(query))
            {
                string deviceId = entry.TryGetValue("deviceId", out var d) ? d : null;
                var board = FindBoard(deviceId);
                var response = new JObject { ["deviceId"] = deviceId, ["errorMessages"] = new JArray(), ["invalidChannelNumber"] = false };
                results.Add(new JObject { ["deviceId"] = deviceId, ["responses"] = new JArray(response) });
                int channel;
                if (!entry.TryGetValue("channel", out var c) || !int.TryParse(c, out channel))
                {
                    response["invalidChannelNumber"] = true;
                    ((JArray)response["errorMessages"]).Add("No channel number given");
                    continue;
                }
                response["channel"] = channel;
                if (board == null)
                {
                    ((JArray)response["errorMessages"]).Add("Unknown GPIO device id " + deviceId);
                    continue;
                }
                string error = board.Set(root, channel, entry);
                if (error != null)
                {
                    response["invalidChannelNumber"] = error.StartsWith("Invalid channel");
                    ((JArray)response["errorMessages"]).Add(error);
                    continue;
                }
                string text = entry.TryGetValue("value", out var v) ? v : entry["enabled"];
                response["value"] = bool.TryParse(text, out bool flag) ? new JValue(flag)
                    : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? new JValue(number)
                    : new JValue(text);
            }
            return results;
        }

        private Board FindBoard(string id) => _boards.FirstOrDefault(b => b.Id == id);

        private static string RootField(string query)
        {
            var match = Regex.Match(query, @"\{\s*([A-Za-z_]\w*)");
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        private static string Argument(string query, string name)
        {
            var match = Regex.Match(query, name + "\\s*:\\s*\"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>The objects of deviceChannelValueList as name → text (quotes dropped).</summary>
        private static IEnumerable<Dictionary<string, string>> Entries(string query)
        {
            int start = query.IndexOf("deviceChannelValueList", StringComparison.Ordinal);
            int open = start < 0 ? -1 : query.IndexOf('[', start);
            int close = open < 0 ? -1 : query.IndexOf(']', open);
            if (close < 0)
                yield break;
            foreach (Match obj in Regex.Matches(query.Substring(open, close - open), @"\{([^{}]*)\}"))
            {
                var entry = new Dictionary<string, string>();
                foreach (Match pair in Regex.Matches(obj.Groups[1].Value, @"(\w+)\s*:\s*(""[^""]*""|[^,\s}]*)"))
                    entry[pair.Groups[1].Value] = pair.Groups[2].Value.Trim('"');
                yield return entry;
            }
        }

        private static JArray Errors(string message) => new JArray(new JObject { ["message"] = message });

        private static void Reply(HttpListenerContext context, int status, JObject body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private sealed class Board
        {
            public Board(string id, int digitalInputs, int digitalOutputs, int analogInputs, int analogOutputs)
            {
                Id = id;
                DigitalInputs = new bool[digitalInputs];
                DigitalOutputs = new bool[digitalOutputs];
                Pwms = new Pwm[digitalOutputs];
                AnalogInputs = new double[analogInputs];
                AnalogOutputs = new double[analogOutputs];
            }

            public string Id { get; }
            public bool[] DigitalInputs { get; }
            public bool[] DigitalOutputs { get; }
            public Pwm[] Pwms { get; }
            public double[] AnalogInputs { get; }
            public double[] AnalogOutputs { get; }

            public JObject Cards() => new JObject
            {
                ["id"] = Id,
                ["name"] = Id,
                ["gpioCards"] = new JObject
                {
                    ["numOfDigitalInputsCards"] = DigitalInputs.Length,
                    ["numOfDigitalOutputsCards"] = DigitalOutputs.Length,
                    ["numOfAnalogInputsCards"] = AnalogInputs.Length,
                    ["numOfAnalogOutputsCards"] = AnalogOutputs.Length,
                    ["digitalInputsCardOffset"] = 0,
                    ["digitalOutputsCardOffset"] = 0,
                    ["analogInputsCardOffset"] = 0,
                    ["analogOutputsCardOffset"] = 0,
                    ["address"] = "127.0.0.1",
                    ["version"] = "1.0"
                }
            };

            public JObject SignalConfigurations()
            {
                var signals = new JArray();
                void Add(int count, int type, string prefix, bool physical)
                {
                    for (int i = 0; i < count; i++)
                        signals.Add(new JObject
                        {
                            ["pinNumber"] = i, ["cardNumber"] = 0, ["signalName"] = prefix + i, ["type"] = type,
                            ["invertedLogic"] = false, ["physicalPort"] = physical, ["dotNetInterfaceType"] = null,
                            ["pressureSensorPowerSupply"] = null, ["resistance"] = type == 2 ? 250 : (int?)null, ["description"] = prefix + " " + i
                        });
                }
                Add(DigitalInputs.Length, 0, "DI", true);
                Add(DigitalOutputs.Length, 1, "DO", true);
                Add(AnalogInputs.Length, 2, "AI", true);
                Add(AnalogOutputs.Length, 3, "AO", true);
                return new JObject { ["id"] = Id, ["signalConfigurations"] = signals };
            }

            /// <summary>Each group the query names, as a list of {channel value} (PWMs: {channel enabled dutyCycle frequency}).</summary>
            public JObject State(string query)
            {
                var state = new JObject();
                if (query.Contains("digitalInputs"))
                    state["digitalInputs"] = new JArray(DigitalInputs.Select((v, i) => new JObject { ["channel"] = i, ["value"] = v }));
                if (query.Contains("digitalOutputs"))
                    state["digitalOutputs"] = new JArray(DigitalOutputs.Select((v, i) => new JObject { ["channel"] = i, ["value"] = v }));
                if (query.Contains("digitalPwms"))
                    state["digitalPwms"] = new JArray(Pwms.Select((p, i) => new JObject { ["channel"] = i, ["enabled"] = p.Enabled, ["dutyCycle"] = p.DutyCycle, ["frequency"] = p.Frequency }));
                if (query.Contains("analogInputs"))
                    state["analogInputs"] = new JArray(AnalogInputs.Select((v, i) => new JObject { ["channel"] = i, ["value"] = v }));
                if (query.Contains("analogOutputs"))
                    state["analogOutputs"] = new JArray(AnalogOutputs.Select((v, i) => new JObject { ["channel"] = i, ["value"] = v }));
                return state;
            }

            /// <summary>Sets one channel; returns an error text, or null when it was set.</summary>
            public string Set(string root, int channel, Dictionary<string, string> entry)
            {
                int count = root == "setDigitalInputs" ? DigitalInputs.Length
                    : root == "setAnalogInputs" ? AnalogInputs.Length
                    : root == "setAnalogOutputs" ? AnalogOutputs.Length
                    : DigitalOutputs.Length;
                if (channel < 0 || channel >= count)
                    return "Invalid channel " + channel + " on " + Id;
                try
                {
                    switch (root)
                    {
                        case "setDigitalInputs": DigitalInputs[channel] = bool.Parse(entry["value"]); break;
                        case "setDigitalOutputs": DigitalOutputs[channel] = bool.Parse(entry["value"]); break;
                        case "setAnalogInputs": AnalogInputs[channel] = double.Parse(entry["value"], CultureInfo.InvariantCulture); break;
                        case "setAnalogOutputs": AnalogOutputs[channel] = double.Parse(entry["value"], CultureInfo.InvariantCulture); break;
                        case "setDigitalOutputPwms":
                            Pwms[channel] = new Pwm
                            {
                                Enabled = bool.Parse(entry["enabled"]),
                                DutyCycle = int.Parse(entry["dutyCycle"]),
                                Frequency = int.Parse(entry["frequency"])
                            };
                            break;
                    }
                }
                catch (Exception e) when (e is FormatException || e is KeyNotFoundException || e is ArgumentNullException)
                {
                    return "Bad value for channel " + channel + ": " + e.Message;
                }
                return null;
            }
        }

        private struct Pwm
        {
            public bool Enabled;
            public int DutyCycle;
            public int Frequency;
        }
    }
}
