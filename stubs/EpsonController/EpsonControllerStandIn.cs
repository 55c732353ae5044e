// Stand-in for the Epson robot controller (a device) as part 012's clients talk to it. Five TCP listeners on
// 127.0.0.1: remote ethernet (login, status, reset, start/stop of the ebtsup task, I/O), SPEL (one reply line per
// command line, errors start "[ERROR]"), status stream (pushed pose line), health stream (pushed wear line) and the
// points service (curve files). It keeps the robot's state (motor, power, pose of the flange in world, speed and
// accelerations, tools, local frames, I/O bits (outputs 0-127: standard and expansion I/O), brakes, torque settings,
// errors, labelled points, curves) and answers every command from it; moves change the pose the status stream pushes.
// Moves finish at once.
// Conventions taken from the callers: frame 0 (also LOCAL_0 and WORLD) is world, frames 1-15 are LOCAL frames
// (origin and a rotation about Z); the first value of an absolute offset ("LMOVE cs,-x, y, z,…") carries one
// leading '-' marker; a move outside the reach puts the controller in error 4001 until RESET.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace EpsonController
{
    public sealed class EpsonControllerStandIn : IDisposable
    {
        private const double Reach = 900, MinZ = -300, MaxZ = 1200;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly Regex PointValue = new Regex(@"\b([XYZUVW])\(\s*([-+0-9.Ee]+)\s*,?\s*\)", RegexOptions.Compiled);
        private static readonly Regex ShiftTerm = new Regex(@"([+-])SHIFT\(HERE, (X|Y|Z|U|V|W|RX|RY|RZ|TOOLU)=([-+0-9.E]+)\)", RegexOptions.Compiled);
        private static readonly Regex CurvePoint = new Regex(@"XYZ\(([^,]+),([^,]+),([^,]+),\) UVW\(([^,]+),([^,]+),([^)]+)\)", RegexOptions.Compiled);
        private static readonly Dictionary<int, string> Messages = new Dictionary<int, string>
        {
            { 1, "SYNTAX ERROR" }, { 2, "Emergency stop or safeguard is active." }, { 4001, "Arm reached the limit of motion range." },
            { 4100, "Motor is off." }, { 4200, "Controller is in error state." }, { 7003, "Curve file not found." }, { 7004, "Point label not defined." },
        };

        private readonly object _lock = new object();
        private readonly List<TcpListener> _listeners = new List<TcpListener>();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly string _password;
        private volatile bool _stopped;

        // robot state
        private bool _running, _estopPressed, _estopLatched, _safeguard, _paused, _motor, _powerHigh, _sfw, _torqueMode, _righty = true;
        private int _errorCode, _tool, _moves;
        private double _speed = 5, _accel = 10, _rotSpeed = 50, _rotAccel = 50, _cpSpeed = 1, _cpAccel = 1;
        private double[] _flange = { 0, 400, 300, 0, 0, 180 };
        private readonly double[] _peak = new double[6], _wear = new double[6];
        private readonly bool[] _brakes = { true, true, true, true, true, true }, _collision = new bool[6], _jtStop = new bool[6], _pjtStop = new bool[6];
        private readonly int[][] _torqueLimits = { new[] { 30, 30, 30, 30, 30, 30 }, new[] { 100, 100, 100, 100, 100, 100 }, new[] { -1, -1, -1, -1, -1, -1 } };
        private readonly double[] _jointRange = new double[6];
        private uint _inputs;
        private readonly bool[] _outputs = new bool[128];
        private readonly Dictionary<int, double[]> _tools = new Dictionary<int, double[]> { { 0, new double[6] } };
        private readonly Dictionary<int, double[]> _locals = new Dictionary<int, double[]>();
        private readonly Dictionary<string, double[]> _labels = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "safety", new double[] { 0, 400, 300, 0, 0, 180 } },
        };
        private readonly Dictionary<string, List<double[]>> _curves = new Dictionary<string, List<double[]>>(StringComparer.OrdinalIgnoreCase);

        public EpsonControllerStandIn(string password, int remotePort = 0, int spelPort = 0, int statusPort = 0, int healthPort = 0, int pointsPort = 0)
        {
            _password = password;
            RemotePort = Listen(remotePort, ServeRemote);
            SpelPort = Listen(spelPort, ServeSpel);
            StatusPort = Listen(statusPort, s => Push(s, 50, StatusLine));
            HealthPort = Listen(healthPort, s => Push(s, 200, HealthLine));
            PointsPort = Listen(pointsPort, ServePoints);
        }

        public int RemotePort { get; }
        public int SpelPort { get; }
        public int StatusPort { get; }
        public int HealthPort { get; }
        public int PointsPort { get; }

        // The operator's panel: emergency stop button, safeguard door, input wiring.
        public void SetEmergencyStop(bool pressed) { lock (_lock) { _estopPressed = pressed; if (pressed) { _estopLatched = true; _running = false; _motor = false; } } }
        public void SetSafeguard(bool open) { lock (_lock) _safeguard = open; }
        public void SetInput(int bit, bool on) { lock (_lock) _inputs = on ? _inputs | (1u << bit) : _inputs & ~(1u << bit); }
        public bool GetOutput(int bit) { lock (_lock) return _outputs[bit]; }
        public int ErrorCode { get { lock (_lock) return _errorCode; } }
        // What the operator sees on the controller: the tool centre point in world, the shoulder, brakes, joint ranges.
        public double[] Pose { get { lock (_lock) return Tcp(); } }
        public double[] Flange { get { lock (_lock) return (double[])_flange.Clone(); } }
        public double[] ToolOffset(int tool) { lock (_lock) return _tools.TryGetValue(tool, out var t) ? (double[])t.Clone() : null; }
        public bool Lefty { get { lock (_lock) return !_righty; } }
        public bool Brake(int joint) { lock (_lock) return _brakes[joint - 1]; }
        public double JointRange(int joint) { lock (_lock) return _jointRange[joint - 1]; }
        // The teach pendant: stores a labelled point (world pose).
        public void TeachPoint(string label, params double[] world) { lock (_lock) _labels[label] = world; }
        public bool Running { get { lock (_lock) return _running; } }

        public void Dispose()
        {
            _stopped = true;
            foreach (var l in _listeners) l.Stop();
            lock (_clients) foreach (var c in _clients) c.Close();
        }

        // A port that a stand-in of this process has served is not taken again: the clients of a
        // robot left running keep reconnecting to their old ports, and would reach a later stand-in.
        private static readonly HashSet<int> ServedPorts = new HashSet<int>();

        private int Listen(int port, Action<NetworkStream> serve)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var served = new List<TcpListener>();
            lock (ServedPorts)
                while (port == 0 && !ServedPorts.Add(((IPEndPoint)listener.LocalEndpoint).Port))
                {
                    served.Add(listener); // held until a new port is found, so it isn't handed out again
                    listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                }
            served.ForEach(l => l.Stop());
            _listeners.Add(listener);
            new Thread(() =>
            {
                try
                {
                    while (!_stopped)
                    {
                        var client = listener.AcceptTcpClient();
                        lock (_clients) _clients.Add(client);
                        new Thread(() =>
                        {
                            try { using (client) serve(client.GetStream()); }
                            catch (Exception) { /* client went away */ }
                        }) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { /* listener stopped */ }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static void Write(NetworkStream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private void Push(NetworkStream stream, int periodMs, Func<string> line)
        {
            while (!_stopped)
            {
                Write(stream, line() + "\r\n");
                Thread.Sleep(periodMs);
            }
        }

        private static string F(double v) => Math.Round(v, 3).ToString("0.###", Inv);
        private static double D(string s) => double.Parse(s.Trim(), NumberStyles.Float, Inv);
        private static string OnOff(bool b) => b ? "On" : "Off";
        private static string Bit(bool b) => b ? "(1)" : "(0)";

        // ---------------------------------------------------------------- remote ethernet
        private void ServeRemote(NetworkStream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            var loggedIn = false;
            string line;
            while (!_stopped && (line = reader.ReadLine()) != null)
            {
                if (line.Length == 0) continue;
                string reply;
                lock (_lock) reply = Remote(line, ref loggedIn);
                Write(stream, reply);
            }
        }

        private string Remote(string line, ref bool loggedIn)
        {
            const string accepted = "ACCEPTED\r\n";
            if (line.StartsWith("$LOGIN ", StringComparison.OrdinalIgnoreCase))
            {
                loggedIn = line.Substring(7) == _password;
                return loggedIn ? accepted : RemoteError(line, 98);
            }
            if (!loggedIn) return RemoteError(line, 11);

            Match m;
            switch (line.ToUpperInvariant())
            {
                case "1,RESET":
                    _errorCode = 0;
                    _paused = false;
                    _powerHigh = false;
                    if (!_estopPressed) _estopLatched = false;
                    return accepted;
                case "1,CLEAR_ERROR":
                    _errorCode = 0;
                    return accepted;
                case "1,END":
                    _running = false;
                    return accepted;
                case "1,$STAT/CTRL$/END":
                    return ControllerStatus() + "\r\n";
            }
            if ((m = Regex.Match(line, @"^1,xqt (\w+)$", RegexOptions.IgnoreCase)).Success)
            {
                if (!m.Groups[1].Value.Equals("ebtsup", StringComparison.OrdinalIgnoreCase)) return "NOAPPLICATION\r\n";
                if (!Ready || _safeguard) return RemoteError(line, 14);
                _running = true;
                return accepted;
            }
            if ((m = Regex.Match(line, @"^OFF(\d+)=(0|1)$", RegexOptions.IgnoreCase)).Success)
                return SetOutput(int.Parse(m.Groups[1].Value), m.Groups[2].Value == "1") ? accepted : RemoteError(line, 15);
            if ((m = Regex.Match(line, @"^HSI(\d+)$", RegexOptions.IgnoreCase)).Success)
                return Input(int.Parse(m.Groups[1].Value)) ? "1\r\n" : "0\r\n";
            if ((m = Regex.Match(line, @"^HIN(\d+)$", RegexOptions.IgnoreCase)).Success)
                return ((_inputs >> (8 * int.Parse(m.Groups[1].Value))) & 0xFF).ToString("X") + "\r\n";
            if ((m = Regex.Match(line, @"^1,\$CMD/(.+)\$/END$", RegexOptions.IgnoreCase)).Success)
                return RemoteQuery(m.Groups[1].Value) + "\r\n\r\n";
            return RemoteError(line, 99);
        }

        private string RemoteQuery(string query)
        {
            Match m;
            if (query.Equals("STAT/CTRL", StringComparison.OrdinalIgnoreCase)) return ControllerStatus();
            if ((m = Regex.Match(query, @"^ERROR_MESSAGE\$\((-?\d+)\)$", RegexOptions.IgnoreCase)).Success)
            {
                var code = int.Parse(m.Groups[1].Value);
                return code + " " + (code == 0 ? "No error." : Messages.TryGetValue(code, out var text) ? text : "Undocumented error.");
            }
            if ((m = Regex.Match(query, @"^HSO(\d+)$", RegexOptions.IgnoreCase)).Success && int.Parse(m.Groups[1].Value) < _outputs.Length)
                return $"sw({m.Groups[1].Value}) = {(_outputs[int.Parse(m.Groups[1].Value)] ? 1 : 0)}";
            if ((m = Regex.Match(query, @"^HOUTW(\d+)$", RegexOptions.IgnoreCase)).Success && int.Parse(m.Groups[1].Value) < _outputs.Length / 8)
                return $"sw({m.Groups[1].Value}) = {OutputPort(int.Parse(m.Groups[1].Value))}";
            return RemoteError(query, 15).TrimEnd();
        }

        private static string RemoteError(string line, int code) => $"$ERR,{line} line: 0 code: {code}\r\n";

        private bool Ready => _errorCode == 0 && !_estopLatched;

        // test,teach,auto,warn,serr,safeguard,estop,err,paused,running,ready,code
        private string ControllerStatus() =>
            string.Join(",", 0, 0, 1, 0, 0, _safeguard ? 1 : 0, _estopLatched ? 1 : 0, _errorCode != 0 ? 1 : 0, _paused ? 1 : 0, _running ? 1 : 0, Ready ? 1 : 0, _errorCode);

        // ---------------------------------------------------------------- streams
        private string StatusLine()
        {
            lock (_lock)
            {
                var p = Tcp();
                return $"Motor={OnOff(_motor)} Eact={OnOff(_estopLatched)} Safety={OnOff(_safeguard)} Error Code={_errorCode} Pause={OnOff(_paused)} " +
                       $"Movemdlg={F(p[0])} {F(p[1])} {F(p[2])} {F(p[3])} {F(p[4])} {F(p[5])} Arm={(_righty ? 2 : 1)} Vel=0";
            }
        }

        // Health is the worst joint's wear in percent; UTCosts the wear of each joint, aTCosts each joint's peak
        // torque, uTCosts the wear again, uTCost the number of joints whose wear reached 100%.
        private string HealthLine()
        {
            lock (_lock)
            {
                var wear = _wear.Select(w => Math.Min(100, (int)w)).ToArray();
                var peak = _peak.Select(t => (int)Math.Round(t)).ToArray();
                return $"Health = {wear.Max()} 0 0 0 0 0 UTCosts = {string.Join(" ", wear)} aTCosts = {string.Join(" ", peak)} " +
                       $"uTCosts = {string.Join(" ", wear)} uTCost = {wear.Count(w => w >= 100)} 0 0 0 0 0";
            }
        }

        // ---------------------------------------------------------------- points service
        private void ServePoints(NetworkStream stream)
        {
            Write(stream, "SendPoints 1.1 ready, accepts >>curve=index,count,bitmask\r\n");
            var reader = new StreamReader(stream, Encoding.ASCII);
            string name;
            while (!_stopped && (name = reader.ReadLine()) != null)
            {
                if (name.Trim().Length == 0) continue;
                var countLine = reader.ReadLine();
                if (countLine != null && countLine.StartsWith(">>curve=")) countLine = reader.ReadLine();
                var points = new List<double[]>();
                string reply;
                if (!int.TryParse(countLine, out var count) || count < 1)
                    reply = "ERROR point count expected, got: " + countLine;
                else
                {
                    for (var i = 0; i < count; i++)
                    {
                        var m = CurvePoint.Match(reader.ReadLine() ?? string.Empty);
                        if (m.Success) points.Add(Enumerable.Range(1, 6).Select(g => D(m.Groups[g].Value)).ToArray());
                    }
                    if (points.Count != count)
                        reply = $"ERROR {count - points.Count} of {count} points could not be read";
                    else
                    {
                        lock (_lock) _curves[name] = points;
                        reply = $"CURVE file {name}.xy created (Point Ids 300 to {299 + count})";
                    }
                }
                Write(stream, reply + "\r\n");
            }
        }

        // ---------------------------------------------------------------- SPEL
        private void ServeSpel(NetworkStream stream)
        {
            Write(stream, "Epson RC+ controller stand-in, SPEL ready\r\n");
            var reader = new StreamReader(stream, Encoding.ASCII);
            string line;
            while (!_stopped && (line = reader.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                Write(stream, Execute(line.Trim()) + "\r\n");
            }
        }

        /// <summary>Runs one command line; statements split by ';' run in order and the last one answers.</summary>
        private string Execute(string line)
        {
            var statements = line.StartsWith("LOCAL", StringComparison.OrdinalIgnoreCase) ? new[] { line } : line.Split(';');
            var reply = "OK";
            foreach (var statement in statements.Select(s => s.Trim()).Where(s => s.Length > 0))
            {
                var wait = Regex.Match(statement, @"^WAIT ([-+0-9.Ee]+)$", RegexOptions.IgnoreCase);
                if (wait.Success)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(Math.Min(5, D(wait.Groups[1].Value))));
                    continue;
                }
                lock (_lock) reply = Statement(statement, statement.ToUpperInvariant());
                if (reply.StartsWith("[ERROR]")) break;
            }
            return reply;
        }

        private static string Error(int code)
        {
            var category = code == 4001 ? "ControllerError" : "RuntimeError";
            return $"[ERROR] --  Errors --\n1 [{category} {code}] {Messages[code]}\n";
        }

        private string Statement(string s, string u)
        {
            Match m;
            // queries and settings
            if (u == "TLSET(1)") return "Tool " + _tool;
            if ((m = Regex.Match(u, @"^TLSET (\d+)$")).Success)
            {
                var tool = int.Parse(m.Groups[1].Value);
                if (!_tools.ContainsKey(tool)) return Error(1);
                _tool = tool;
                return "OK";
            }
            if ((m = Regex.Match(u, @"^TLSET ([012]),\s*(.*)$")).Success)
            {
                var limits = _torqueLimits[int.Parse(m.Groups[1].Value)];
                if (m.Groups[2].Value.Length == 0) return string.Join(" ", limits.Select(l => $"({l})"));
                var values = m.Groups[2].Value.Split(',').Select(v => int.Parse(v.Trim())).ToArray();
                for (var j = 0; j < 6; j++) limits[j] = values.Length == 1 ? values[0] : j < values.Length ? values[j] : limits[j];
                return "OK";
            }
            if (u == "CU 4") return _speed.ToString("0.0##", Inv);
            if (u == "CU 0") return Bit(_powerHigh);
            if ((m = Regex.Match(u, @"^CU 0, ([01])$")).Success) { _powerHigh = m.Groups[1].Value == "1"; return Bit(_motor); }
            if (u == "CU 7, 2, 0, 7") return Bit(_torqueMode);
            if ((m = Regex.Match(u, @"^CU 7, 2, 0, (ON|OFF)$")).Success) { _torqueMode = m.Groups[1].Value == "ON"; return "OK"; }
            if (u == "CU 7, 2, 0, 6") return string.Join(", ", Enumerable.Range(0, 6).Select(j => $"CU {j + 1},{Bit(_collision[j])}"));
            if ((m = Regex.Match(u, @"^CU 7, 2, 0, 6, (ON|OFF)(?:, ([1-6]))?$")).Success)
            {
                for (var j = 0; j < 6; j++)
                    if (!m.Groups[2].Success || j == int.Parse(m.Groups[2].Value) - 1) _collision[j] = m.Groups[1].Value == "ON";
                return "OK";
            }
            if ((m = Regex.Match(u, @"^SPEED ([-+0-9.E]+)$")).Success) { _speed = D(m.Groups[1].Value); return "OK"; }
            if (u == "ACCEL") return _accel.ToString("0.0##", Inv);
            if ((m = Regex.Match(u, @"^ACCEL ([-+0-9.E]+)$")).Success) { _accel = D(m.Groups[1].Value); return "OK"; }
            if (u == "GR SPEED") return _rotSpeed.ToString("0.0##", Inv);
            if ((m = Regex.Match(u, @"^GR SPEED=([-+0-9.E]+)$")).Success) { _rotSpeed = D(m.Groups[1].Value); return "OK"; }
            if (u == "GR ACCEL") return _rotAccel.ToString("0.0##", Inv);
            if ((m = Regex.Match(u, @"^GR ACCEL=([-+0-9.E]+)$")).Success) { _rotAccel = D(m.Groups[1].Value); return "OK"; }
            if ((m = Regex.Match(u, @"^CP (\d+)$")).Success) { _cpSpeed = int.Parse(m.Groups[1].Value); return "OK"; }
            if ((m = Regex.Match(u, @"^CP (\d+),(\d+)$")).Success) { _cpAccel = int.Parse(m.Groups[1].Value); return "OK"; }
            if ((m = Regex.Match(u, @"^MOTOR (ON|OFF)$")).Success)
            {
                if (m.Groups[1].Value == "ON" && (_estopLatched || _errorCode != 0)) return Error(_errorCode != 0 ? 4200 : 2);
                _motor = m.Groups[1].Value == "ON";
                for (var j = 0; j < 6; j++) _brakes[j] = !_motor;
                // turning the motor on restores the default motion parameters and low power
                if (_motor) { _speed = 5; _accel = 10; _rotSpeed = 50; _rotAccel = 50; _powerHigh = false; }
                return "OK";
            }
            if (u == "SFW 0") return Bit(_sfw);
            if ((m = Regex.Match(u, @"^SFW 0,(ON|OFF)$")).Success) { _sfw = m.Groups[1].Value == "ON"; return "OK"; }
            if ((m = Regex.Match(u, @"^BRAKE ([1-6])$")).Success) return Bit(_brakes[int.Parse(m.Groups[1].Value) - 1]);
            if ((m = Regex.Match(u, @"^BRKSET (ON|OFF), ([1-6])$")).Success) { _brakes[int.Parse(m.Groups[2].Value) - 1] = m.Groups[1].Value == "ON"; return "OK"; }
            if ((m = Regex.Match(u, @"^(P?JTSTOP) (ON|OFF),([1-6])$")).Success)
            {
                (m.Groups[1].Value == "JTSTOP" ? _jtStop : _pjtStop)[int.Parse(m.Groups[3].Value) - 1] = m.Groups[2].Value == "ON";
                return "OK";
            }
            // JRANGE values are only stored and read back through JointRange: MoveTo checks only
            // the reach circle and the Z limits, whereas on an Epson controller JRange sets the
            // joint's permitted range of motion.
            if ((m = Regex.Match(u, @"^JRANGE ([1-6]),([-+0-9.E]+)$")).Success) { _jointRange[int.Parse(m.Groups[1].Value) - 1] = D(m.Groups[2].Value); return "OK"; }
            if (u == "PEAK_TRQ 1") { Array.Clear(_peak, 0, 6); return "OK"; }
            if (u == "PEAK_TRQ 0") return string.Join(" ", _peak.Select(F));
            if ((m = Regex.Match(u, @"^P(\d)([ADVIP])([1-6])$")).Success)
                return "  " + Math.Max(0, 100 - (int)_wear[int.Parse(m.Groups[3].Value) - 1]);
            if (u == "RESET SYSTEM") { _errorCode = 0; _powerHigh = false; return "OK"; }
            if (u == "WAIT RP=0") return "OK";

            // I/O
            if ((m = Regex.Match(u, @"^BIT SW\((\d+)\)$")).Success) return Bit(Input(int.Parse(m.Groups[1].Value)));
            if ((m = Regex.Match(u, @"^BIT OPORT\((\d+)\)$")).Success) return Bit(GetOutput(int.Parse(m.Groups[1].Value)));
            if ((m = Regex.Match(u, @"^(ON|OFF) (\d+)$")).Success) return SetOutput(int.Parse(m.Groups[2].Value), m.Groups[1].Value == "ON") ? "OK" : Error(1);
            if ((m = Regex.Match(u, @"^OP\((\d+),(ON|OFF|1|0)\)$")).Success)
                return SetOutput(int.Parse(m.Groups[1].Value), m.Groups[2].Value == "ON" || m.Groups[2].Value == "1") ? "OK" : Error(1);
            if ((m = Regex.Match(u, @"^PRINT ((?:BIT|OP) ?\(\d\)(?::(?:BIT|OP) ?\(\d\))*)$")).Success)
                return string.Join(",", m.Groups[1].Value.Split(':').Select(item =>
                    item.StartsWith("BIT") ? (int)(_inputs >> (8 * int.Parse(Regex.Match(item, @"\d").Value)) & 0xFF) : OutputPort(int.Parse(Regex.Match(item, @"\d").Value))));

            // frames, tools and points
            if ((m = Regex.Match(u, @"^PRINT VRDEF\(\d+,EPSONRC80MAJOR\)$")).Success) return "7050200";
            if ((m = Regex.Match(u, @"^PRINT LOCAL_DEF\((\d+),DATUM\)$")).Success)
            {
                var f = Frame(int.Parse(m.Groups[1].Value));
                return $"({F(f[0])}, {F(f[1])}, {F(f[2])}) ({F(f[3])}, 0, 0)";
            }
            if (u.StartsWith("LOCAL "))
            {
                var n = Regex.Match(u, @"^LOCAL (\d+)");
                var org = Regex.Match(u, @"ORG\(([^,]+),([^,]+),([^)]+)\)");
                var xAxis = Regex.Match(u, @"X_AXIS\(([^,]+),([^,]+),([^)]+)\)");
                var number = int.Parse(n.Groups[1].Value);
                if (!org.Success || !xAxis.Success || number < 1 || number > 15) return Error(1);
                var yaw = Math.Atan2(D(xAxis.Groups[2].Value) - D(org.Groups[2].Value), D(xAxis.Groups[1].Value) - D(org.Groups[1].Value)) * 180 / Math.PI;
                _locals[number] = new[] { D(org.Groups[1].Value), D(org.Groups[2].Value), D(org.Groups[3].Value), yaw };
                return "OK";
            }
            if ((m = Regex.Match(u, @"^TOOL\((\d+),(.+)\)$")).Success)
            {
                var offset = ParsePoint(m.Groups[2].Value, out _);
                if (offset == null) return Error(1);
                _tools[int.Parse(m.Groups[1].Value)] = offset;
                return "OK";
            }
            if ((m = Regex.Match(u, @"^WHERE\((.+)\)$")).Success)
            {
                var arg = m.Groups[1].Value;
                var label = Regex.Match(arg, @"^(.+),(\d+)$");
                double[] p;
                if (label.Success)
                {
                    if (!_labels.TryGetValue(label.Groups[1].Value, out var world)) return Error(7004);
                    p = FromWorld(int.Parse(label.Groups[2].Value), world);
                }
                else
                    p = FromWorld(arg == "LOCAL_0" || arg == "WORLD" ? 0 : int.Parse(arg), Tcp());
                return $"({F(p[0])}, {F(p[1])}, {F(p[2])}) ({F(p[3])}, {F(p[4])}, {F(p[5])}) {(_righty ? -1 : 1)}";
            }
            if ((m = Regex.Match(u, @"^PRINT P_CNV\((.+),(\d+),(\d+)\)$")).Success)
            {
                var p = ParsePoint(m.Groups[1].Value, out _);
                return p == null ? Error(1) : PrintPoint(FromWorld(int.Parse(m.Groups[3].Value), ToWorld(int.Parse(m.Groups[2].Value), p)));
            }
            if ((m = Regex.Match(u, @"^PRINT (.+?)(?:,(\d+))?(?:/(\d+))?$")).Success)
            {
                double[] world;
                if (m.Groups[1].Value.Contains("X(")) world = ParsePoint(m.Groups[1].Value, out _);
                else if (!_labels.TryGetValue(m.Groups[1].Value, out world)) return Error(7004);
                if (world == null) return Error(1);
                if (m.Groups[3].Success && _tools.TryGetValue(int.Parse(m.Groups[3].Value), out var tool))
                    world = world.Select((v, i) => i < 3 ? v + tool[i] : v).ToArray();
                return PrintPoint(FromWorld(m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0, world));
            }

            // motion
            if ((m = Regex.Match(u, @"^MOVEX? (.+)$")).Success) return MoveCommand(m.Groups[1].Value);
            if ((m = Regex.Match(u, @"^JUMP3 (.+?)(,FINE 0,0)?$")).Success)
            {
                var points = m.Groups[1].Value.Split(':').Select(p => ParsePoint(p, out _)).ToList();
                if (points.Count != 3 || points.Any(p => p == null)) return Error(1);
                foreach (var p in points)
                {
                    var reply = MoveTo(p);
                    if (reply != "OK") return reply;
                }
                return "OK";
            }
            if ((m = Regex.Match(u, @"^LMOVE (.+?)(?: TILL SW\((\d+)\)=(ON|OFF))?$")).Success)
            {
                var parts = m.Groups[1].Value.Split(',').Select(p => p.Trim()).ToArray();
                if (parts.Length != 6 && parts.Length != 8) return Error(1);
                if (m.Groups[2].Success && Input(int.Parse(m.Groups[2].Value)) == (m.Groups[3].Value == "ON")) return "OK";
                var cs = int.Parse(parts[0]);
                var target = FromWorld(cs, Tcp());
                var count = parts.Length == 6 ? 3 : 6;
                for (var i = 0; i < count; i++) target[i] = D(i == 0 && parts[1].StartsWith("-") ? parts[1].Substring(1) : parts[1 + i]);
                if (parts.Length == 6) _righty = parts[4] != "1";
                return MoveTo(ToWorld(cs, target));
            }
            if ((m = Regex.Match(u, @"^[LG]MODIFY (\d+),\s*(.*)$")).Success)
            {
                var cs = int.Parse(m.Groups[1].Value);
                var target = FromWorld(cs, Tcp());
                var shifts = ShiftTerm.Matches(m.Groups[2].Value);
                if (shifts.Count > 0)
                {
                    foreach (Match shift in shifts)
                    {
                        var axis = "XYZUVW".IndexOf(shift.Groups[2].Value, StringComparison.Ordinal);
                        if (shift.Groups[2].Value.Length == 1 && axis >= 0)
                            target[axis] += (shift.Groups[1].Value == "-" ? -1 : 1) * D(shift.Groups[3].Value);
                    }
                }
                else if (m.Groups[2].Value.Length > 0)
                {
                    var values = m.Groups[2].Value.Split(',').Select(v => v.Trim()).ToArray();
                    if (values.Length < 3) return Error(1);
                    for (var i = 0; i < 3; i++) target[3 + i] = D(values[values.Length - 3 + i]);
                }
                return MoveTo(ToWorld(cs, target));
            }
            if ((m = Regex.Match(u, @"^CVMOVE ([^,\s]+)(?:,FINE 0,0)?,NONE$")).Success)
            {
                if (!_curves.TryGetValue(m.Groups[1].Value, out var curve)) return Error(7003);
                foreach (var p in curve)
                {
                    var reply = MoveTo(ToWorld(1, p));
                    if (reply != "OK") return reply;
                }
                return "OK";
            }
            return Error(1);
        }

        private string MoveCommand(string arg)
        {
            var zHere = arg.Contains(",,,Z=HERE");
            arg = arg.Replace(",,,Z=HERE", string.Empty).Replace(",FINE 0,0", string.Empty);
            var label = Regex.Match(arg, @"^(.+)!0!$");
            if (label.Success)
                return _labels.TryGetValue(label.Groups[1].Value, out var world) ? MoveTo(world) : Error(7004);

            var p = ParsePoint(arg.Split(':')[0], out var cs);
            if (p == null) return Error(1);
            if (zHere) p[2] = FromWorld(cs, Tcp())[2];
            var shoulder = Regex.Match(arg, @"/([RL])(\s|$)");
            if (shoulder.Success) _righty = shoulder.Groups[1].Value == "R";
            return MoveTo(ToWorld(cs, p));
        }

        /// <summary>Moves the tool centre point to a world pose, from the current tool.</summary>
        private string MoveTo(double[] tcp)
        {
            if (_estopLatched || _safeguard) return Error(2);
            if (_errorCode != 0) return Error(4200);
            if (!_motor) return Error(4100);
            var offset = _tools[_tool];
            var flange = tcp.Select((v, i) => i < 3 ? v - offset[i] : v).ToArray();
            if (Math.Sqrt(flange[0] * flange[0] + flange[1] * flange[1]) > Reach || flange[2] < MinZ || flange[2] > MaxZ)
            {
                _errorCode = 4001;
                _running = false;
                return Error(4001);
            }
            for (var j = 0; j < 6; j++)
            {
                var delta = Math.Abs(flange[j] - _flange[j]);
                if (delta > 0) _peak[j] = Math.Max(_peak[j], Math.Min(100, 5 + delta * _accel / 100));
                _wear[j] += delta / 10000;
            }
            _flange = flange;
            _moves++;
            return "OK";
        }

        private double[] Tcp()
        {
            var offset = _tools[_tool];
            return _flange.Select((v, i) => i < 3 ? v + offset[i] : v).ToArray();
        }

        private double[] Frame(int cs) => cs != 0 && _locals.TryGetValue(cs, out var f) ? f : new double[4];

        private double[] ToWorld(int cs, double[] p)
        {
            var f = Frame(cs);
            var r = f[3] * Math.PI / 180;
            return new[] { f[0] + p[0] * Math.Cos(r) - p[1] * Math.Sin(r), f[1] + p[0] * Math.Sin(r) + p[1] * Math.Cos(r), f[2] + p[2], p[3] + f[3], p[4], p[5] };
        }

        private double[] FromWorld(int cs, double[] p)
        {
            var f = Frame(cs);
            var r = f[3] * Math.PI / 180;
            double dx = p[0] - f[0], dy = p[1] - f[1];
            return new[] { dx * Math.Cos(r) + dy * Math.Sin(r), -dx * Math.Sin(r) + dy * Math.Cos(r), p[2] - f[2], p[3] - f[3], p[4], p[5] };
        }

        private static double[] ParsePoint(string expression, out int cs)
        {
            var c = Regex.Match(expression, @"\)\s*/(\d+)");
            cs = c.Success ? int.Parse(c.Groups[1].Value) : 0;
            var values = PointValue.Matches(expression.ToUpperInvariant());
            if (values.Count < 4) return null;
            var p = new double[6];
            foreach (Match v in values) p["XYZUVW".IndexOf(v.Groups[1].Value, StringComparison.Ordinal)] = D(v.Groups[2].Value);
            return p;
        }

        private string PrintPoint(double[] p) =>
            $"X({F(p[0])} Y({F(p[1])} Z({F(p[2])} U({F(p[3])} V({F(p[4])} W({F(p[5])} {(_righty ? "/R" : "/L")} /AB /NF /NJ4 /NJ6";

        private bool Input(int bit) => bit >= 0 && bit < 24 && (_inputs & (1u << bit)) != 0;

        private bool SetOutput(int bit, bool on)
        {
            if (bit < 0 || bit >= _outputs.Length) return false;
            _outputs[bit] = on;
            return true;
        }

        private int OutputPort(int port) => Enumerable.Range(0, 8).Sum(b => _outputs[8 * port + b] ? 1 << b : 0);
    }
}
