// Stand-in for the Festo pressure regulator that FestoRegulatorController talks to over UDP: one ASCII
// command per datagram, one reply per datagram. Per air line Pn it keeps local control, the min/max
// limits (set by "Pn.S.L=dddd" to the limit last queried), the setpoint ("Pn.S.W[=dddd]") and the
// actual pressure, which reaches the setpoint RampMilliseconds after a change ("Pn.S.V.R" -> "=dddd");
// "M1.S.SH.R"/"M1.S.SH.SEC" keep the sample-hold unit. Pressures are in tenths of a PSI.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DispenserStandIns
{
    public sealed class FestoStandIn : IDisposable
    {
        private const int RampMilliseconds = 200;
        private readonly UdpClient _udp;
        private readonly object _sync = new object();
        private readonly Dictionary<int, Line> _lines = new Dictionary<int, Line>();
        private string _sampleHoldUnit = "MS";

        private sealed class Line
        {
            public bool Local;
            public int Min, Max = 1000, Setpoint, From;
            public string LastLimit = "MIN";
            public DateTime Changed = DateTime.MinValue;

            public int Actual => (DateTime.UtcNow - Changed).TotalMilliseconds >= RampMilliseconds ? Setpoint : From;
        }

        public FestoStandIn(IPEndPoint endPoint)
        {
            _udp = new UdpClient(endPoint);
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint).Port;

        /// <summary>The setpoint of air line n (1-based), tenths of a PSI.</summary>
        public int Setpoint(int line)
        {
            lock (_sync) return Get(line).Setpoint;
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    var request = Encoding.ASCII.GetString(_udp.Receive(ref remote)).Trim();
                    string reply;
                    lock (_sync) reply = Execute(request);
                    var bytes = Encoding.ASCII.GetBytes(reply);
                    _udp.Send(bytes, bytes.Length, remote);
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private Line Get(int n)
        {
            if (!_lines.TryGetValue(n, out var line)) _lines[n] = line = new Line();
            return line;
        }

        private string Execute(string request)
        {
            if (request == "M1.S.SH.R") return _sampleHoldUnit;
            if (request == "M1.S.SH.SEC") { _sampleHoldUnit = "SEC"; return "OK"; }
            if (request.Length < 3 || request[0] != 'P' || !int.TryParse(request.Substring(1, request.IndexOf('.') - 1), out var n)) return "ERR";
            var line = Get(n);
            var command = request.Substring(request.IndexOf('.') + 1);
            string value = null;
            var eq = command.IndexOf('=');
            if (eq >= 0)
            {
                value = command.Substring(eq + 1);
                command = command.Substring(0, eq);
            }

            switch (command)
            {
                case "G.P.L": return line.Local ? "OK" : "NO";
                case "G.C.L": line.Local = true; return "OK";
                case "S.L.MIN": line.LastLimit = "MIN"; return $"02={line.Min:0000}";
                case "S.L.MAX": line.LastLimit = "MAX"; return $"02={line.Max:0000}";
                case "S.V.R": return $"={line.Actual:0000}";
            }

            if (value == null) return command == "S.W" ? $"02={line.Setpoint:0000}" : "ERR";
            if (!line.Local || !int.TryParse(value, out var tenths) || tenths < 0) return "ERR";
            switch (command)
            {
                case "S.L":
                    if (line.LastLimit == "MIN") line.Min = tenths; else line.Max = tenths;
                    return "OK";
                case "S.W":
                    if (tenths < line.Min || tenths > line.Max) return "ERR";
                    line.From = line.Actual;
                    line.Setpoint = tenths;
                    line.Changed = DateTime.UtcNow;
                    return "OK";
                default:
                    return "ERR";
            }
        }

        public void Dispose() => _udp.Close();
    }
}
