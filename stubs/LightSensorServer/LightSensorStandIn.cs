// Stand-in for the light-sensor service (a server of another program) that part 011's LightSensorController
// talks to over GraphQL POST at http://HOST:PORT/graphql. Each sensor sees the irradiance of the light in
// front of it (set with SetIrradiance, e.g. by a test or a light stand-in) and measures it within its range
// (readings are clamped to Min..Max). It answers the two root fields the client sends, each under its alias:
//   query {sensor_<ID>: read(includeHistoric: false|true)}  -> {"results":[{"Value":w/cm2,"Timestamp":…}, …]}
//   query {sensor_<ID>: get_parameter}                      -> {"results":[{"parameter":{"items":[{"name":"irradiance","values":{"Min":…,"Max":…}}]}}]}
// A read with includeHistoric: true returns every reading taken so far, oldest first; otherwise a new reading only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace LightSensorServer
{
    public sealed class LightSensorStandIn : IDisposable
    {
        private static readonly Regex Field = new Regex(@"(\w+)\s*:\s*(read|get_parameter)\b\s*(\(([^)]*)\))?");

        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private readonly Dictionary<string, Sensor> _sensors = new Dictionary<string, Sensor>();

        /// <summary>Adds a sensor that measures irradiance from <paramref name="minimum"/> to <paramref name="maximum"/>.</summary>
        public void AddSensor(string id, float minimum, float maximum)
        {
            lock (_lock) _sensors[id] = new Sensor { Minimum = minimum, Maximum = maximum };
        }

        /// <summary>The irradiance of the light now falling on the sensor.</summary>
        public void SetIrradiance(string id, float irradiance)
        {
            lock (_lock) _sensors[id].Irradiance = irradiance;
        }

        public int ReadingCount(string id)
        {
            lock (_lock) return _sensors[id].Readings.Count;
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
            if (!string.Equals(context.Request.Url.AbsolutePath.TrimEnd('/'), "/graphql", StringComparison.OrdinalIgnoreCase) || context.Request.HttpMethod != "POST")
            {
                Reply(context, 404, new JObject { ["errors"] = Errors("POST /graphql only") });
                return;
            }

            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) { body = reader.ReadToEnd(); }
            string query = JObject.Parse(body).Value<string>("query") ?? string.Empty;

            var data = new JObject();
            var errors = new JArray();
            lock (_lock)
            {
                foreach (Match field in Field.Matches(query))
                {
                    string alias = field.Groups[1].Value;
                    string id = alias.StartsWith("sensor_") ? alias.Substring("sensor_".Length) : alias;
                    if (!_sensors.TryGetValue(id, out var sensor))
                    {
                        errors.Add(new JObject { ["message"] = "No sensor " + id, ["path"] = new JArray(alias) });
                        data[alias] = null;
                        continue;
                    }
                    data[alias] = field.Groups[2].Value == "read"
                        ? Read(sensor, Regex.IsMatch(field.Groups[4].Value, @"includeHistoric\s*:\s*true"))
                        : Parameters(sensor);
                }
            }
            if (data.Count == 0)
                errors.Add(new JObject { ["message"] = "Expected read or get_parameter" });

            var reply = new JObject { ["data"] = data };
            if (errors.Count > 0)
                reply["errors"] = errors;
            Reply(context, 200, reply);
        }

        private static JObject Read(Sensor sensor, bool includeHistoric)
        {
            var reading = new JObject
            {
                ["Value"] = Math.Min(sensor.Maximum, Math.Max(sensor.Minimum, sensor.Irradiance)),
                ["Timestamp"] = DateTime.UtcNow.ToString("o"),
            };
            sensor.Readings.Add(reading);
            var results = includeHistoric ? sensor.Readings.Select(r => r.DeepClone()) : new[] { reading.DeepClone() };
            return new JObject { ["results"] = new JArray(results) };
        }

        private static JObject Parameters(Sensor sensor) => new JObject
        {
            ["results"] = new JArray(new JObject
            {
                ["parameter"] = new JObject
                {
                    ["items"] = new JArray(new JObject
                    {
                        ["name"] = "irradiance",
                        ["values"] = new JObject { ["Min"] = sensor.Minimum, ["Max"] = sensor.Maximum },
                    }),
                },
            }),
        };

        private static JArray Errors(string message) => new JArray(new JObject { ["message"] = message });

        private static void Reply(HttpListenerContext context, int status, JObject body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private sealed class Sensor
        {
            public float Minimum;
            public float Maximum;
            public float Irradiance;
            public readonly List<JObject> Readings = new List<JObject>();
        }
    }
}
