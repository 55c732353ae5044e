// Stand-in for the single-cell dispensing tool's HTTP service (a device's server) that part 011's
// SingleCellProvider calls, under the paths the provider requests and part 010's
// ServiceEndpointReferences routes. It keeps the tool's state: power (off: every request answers 503),
// the cells held in the tip, the pressure samples of the pump, the impedance events of the cells that
// passed the tip, the initialisation (events per dispense, impedance window, holding pressure), the
// busy time of the running command, the camera image, light colour, stage transform and detection region.
//   GET  /ping, /api/scd/ping                       200 while powered
//   GET  /api/isBusy, /api/scd/busy                 {"isBusy"} while an aspirate or dispense runs
//   GET  /api/scd/status                            {"status":{...}} the tool's parts
//   POST /initialize, /api/scd/init                 SCDInitRequest: events, impedance window, pressures
//   POST /start/aspirateWithAllLogs, /api/scd/aspirate   {"seconds"}: takes up CellsPerSecond cells a
//                                                   second at AspiratePressure; {"numEvents"}
//   POST /api/dispense, /api/scd/dispense           {"seconds","pressure"}: pushes cells out at that pressure
//   POST /api/scd/dispense/event                    DispenseEventRequest: dispenses the initialised number
//                                                   of cells, one impedance event each; DispenseEventResponse
//   GET  /api/scd/pump/capture/data                 {"entries":[{"timeStamp","pressure"}]}
//   GET  /api/scd/impedance/capture/data            {"entries":[{"timeStamp","impedance"}]}
//   GET  /api/scd/protocol/capture/data             {"entries":[{"timeStamp","message"}]} the commands handled
//   GET  /api/camera/image, /api/scd/camera/image   the camera image file (404 without one)
//   POST /api/color, /api/transform, /api/inference/tip/roi   kept as sent
// Times are Unix milliseconds. A command runs for its seconds; its pressure samples are 100 ms apart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SingleCellTool
{
    public sealed class ToolServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _sync = new object();
        private bool _powered;
        private DateTime _busyUntil = DateTime.MinValue;
        private int _numEvents;
        private int _lowImpedance;
        private int _highImpedance;
        private float _holdingPressure;
        private readonly List<JObject> _pressures = new List<JObject>();
        private readonly List<JObject> _impedances = new List<JObject>();
        private readonly List<JObject> _log = new List<JObject>();

        /// <param name="prefix">For example http://127.0.0.1:8092/ (ends with a slash).</param>
        public ToolServer(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>The tool's power; switching it off empties the tip and forgets the initialisation.</summary>
        public bool Powered
        {
            get { lock (_sync) return _powered; }
            set
            {
                lock (_sync)
                {
                    if (_powered && !value)
                    {
                        CellsInTip = 0;
                        _numEvents = 0;
                        _busyUntil = DateTime.MinValue;
                    }
                    _powered = value;
                }
            }
        }

        /// <summary>Cells taken up per second of aspiration.</summary>
        public double CellsPerSecond { get; set; } = 2;

        /// <summary>Pump pressure while aspirating, in mbar.</summary>
        public float AspiratePressure { get; set; } = -20;

        public int CellsInTip { get; private set; }

        public string CameraImagePath { get; set; }

        public JToken Color { get; private set; }

        public JToken Transform { get; private set; }

        public JToken DetectionRegion { get; private set; }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var context = _listener.GetContext();
                    Task.Run(() => Answer(context));
                }
            }
            catch (HttpListenerException) { }
            catch (ObjectDisposedException) { }
        }

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath.TrimEnd('/');
                string text = new StreamReader(context.Request.InputStream).ReadToEnd();
                JObject body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                object reply = null;
                byte[] raw = null;
                lock (_sync)
                {
                    if (!_powered)
                    {
                        response.StatusCode = 503;
                    }
                    else
                    {
                        reply = Handle(path, body, response, ref raw);
                        _log.Add(new JObject { ["timeStamp"] = Now, ["message"] = $"{context.Request.HttpMethod} {path} {response.StatusCode}" });
                    }
                }
                if (reply != null)
                {
                    raw = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                    response.ContentType = "application/json";
                }
                if (raw != null) response.OutputStream.Write(raw, 0, raw.Length);
            }
            catch (Exception e)
            {
                response.StatusCode = 500;
                Console.Error.WriteLine(e);
            }
            finally
            {
                response.Close();
            }
        }

        private object Handle(string path, JObject body, HttpListenerResponse response, ref byte[] raw)
        {
            bool busy = DateTime.UtcNow < _busyUntil;
            switch (path)
            {
                case "/ping":
                case "/api/scd/ping":
                    return new JObject { ["ok"] = true };
                case "/api/isBusy":
                case "/api/scd/busy":
                    return new JObject { ["isBusy"] = busy };
                case "/api/scd/status":
                    return new JObject
                    {
                        ["status"] = new JObject { ["ttpVentusFunctional"] = true, ["dispenseHeadFunctional"] = true, ["impedanceTipSaturated"] = false }
                    };
                case "/initialize":
                case "/api/scd/init":
                    _numEvents = (int?)body["numEvents"] ?? 1;
                    _lowImpedance = (int?)body["lowImpedance"] ?? 0;
                    _highImpedance = (int?)body["highImpedance"] ?? 0;
                    _holdingPressure = (float?)body["holdingPressureOverride"] ?? _holdingPressure;
                    if (_numEvents < 1 || _lowImpedance > _highImpedance)
                    {
                        response.StatusCode = 400;
                        return null;
                    }
                    return new JObject { ["initialized"] = true };
                case "/start/aspirateWithAllLogs":
                case "/api/scd/aspirate":
                {
                    if (busy) return Refuse(response);
                    double seconds = (double?)body["seconds"] ?? 0;
                    int cells = (int)(seconds * CellsPerSecond);
                    long start = Now;
                    RunPump(start, seconds, AspiratePressure);
                    for (int i = 0; i < cells; i++)
                    {
                        _impedances.Add(new JObject { ["timeStamp"] = start + (long)((i + 0.5) * 1000 / CellsPerSecond), ["impedance"] = (_lowImpedance + _highImpedance) / 2 });
                    }
                    CellsInTip += cells;
                    return new JObject { ["numEvents"] = cells };
                }
                case "/api/dispense":
                case "/api/scd/dispense":
                {
                    if (busy) return Refuse(response);
                    double seconds = (double?)body["seconds"] ?? 0;
                    float pressure = (float?)body["pressure"] ?? _holdingPressure;
                    int cells = Math.Min(CellsInTip, (int)(seconds * CellsPerSecond));
                    CellsInTip -= cells;
                    RunPump(Now, seconds, pressure);
                    return new JObject { ["dispensed"] = cells };
                }
                case "/api/scd/dispense/event":
                    return DispenseEvents(body, response, busy);
                case "/api/scd/pump/capture/data":
                case "/api/v1/pump_pressure":
                    return new JObject { ["entries"] = new JArray(_pressures.Where(p => (long)p["timeStamp"] <= Now)) };
                case "/api/scd/impedance/capture/data":
                case "/api/v1/sensor_charge":
                    return new JObject { ["entries"] = new JArray(_impedances.Where(p => (long)p["timeStamp"] <= Now)) };
                case "/api/scd/protocol/capture/data":
                    return new JObject { ["entries"] = new JArray(_log) };
                case "/api/camera/image":
                case "/api/scd/camera/image":
                    if (CameraImagePath == null || !File.Exists(CameraImagePath))
                    {
                        response.StatusCode = 404;
                        return null;
                    }
                    raw = File.ReadAllBytes(CameraImagePath);
                    response.ContentType = "image/png";
                    return null;
                case "/api/color":
                    Color = body;
                    return new JObject { ["enabled"] = true };
                case "/api/transform":
                    Transform = body["transform"];
                    return new JObject { ["ok"] = true };
                case "/api/inference/tip/roi":
                    DetectionRegion = body;
                    return new JObject { ["ok"] = true };
                default:
                    response.StatusCode = 404;
                    return null;
            }
        }

        private static object Refuse(HttpListenerResponse response)
        {
            response.StatusCode = 409;
            return new JObject { ["error"] = "busy" };
        }

        /// <summary>Marks the tool busy for the command and records its pump samples, 100 ms apart.</summary>
        private void RunPump(long start, double seconds, float pressure)
        {
            _busyUntil = DateTimeOffset.FromUnixTimeMilliseconds(start).UtcDateTime.AddSeconds(seconds);
            for (long t = 0; t <= (long)(seconds * 1000); t += 100)
            {
                _pressures.Add(new JObject { ["timeStamp"] = start + t, ["pressure"] = pressure });
            }
            _pressures.Add(new JObject { ["timeStamp"] = start + (long)(seconds * 1000) + 1, ["pressure"] = _holdingPressure });
        }

        private object DispenseEvents(JObject body, HttpListenerResponse response, bool busy)
        {
            if (busy) return Refuse(response);
            if (_numEvents < 1)
            {
                response.StatusCode = 400;
                return new JObject { ["error"] = "not initialized" };
            }
            float pressure = (float?)body["pressureOverride"] ?? _holdingPressure;
            double timeout = (double?)body["timeout"] ?? 10;
            int cells = Math.Min(_numEvents, CellsInTip);
            CellsInTip -= cells;
            long start = Now;
            // Each cell takes half a second to pass the tip; without enough cells the tool pumps until the timeout.
            double seconds = cells == _numEvents ? cells * 0.5 : Math.Min(timeout, 1.0);
            RunPump(start, seconds, pressure);
            var events = new JArray();
            for (int i = 0; i < cells; i++)
            {
                long time = start + (long)((i + 0.5) * 500);
                int impedance = (_lowImpedance + _highImpedance) / 2;
                _impedances.Add(new JObject { ["timeStamp"] = time, ["impedance"] = impedance });
                events.Add(new JObject
                {
                    ["state"] = 1,
                    ["event"] = new JObject { ["impedanceEventTimestamp"] = time, ["impedanceValue"] = impedance },
                    ["cellDispenseTimestamp"] = time,
                });
            }
            bool enough = cells == _numEvents;
            bool overridden = (bool?)body["dispenseSuccessOverridenToFailure"] ?? false;
            return new JObject
            {
                ["dispenseIsGood"] = enough && !overridden,
                ["dispensesMatchedExpectedNumber"] = enough,
                ["dispensesMatchedExpectedImpedance"] = true,
                ["dispenseFailureIsTimeout"] = !enough,
                ["materialExtruded"] = cells > 0,
                ["latestCellDispenses"] = events,
                ["images"] = new JArray(),
            };
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
