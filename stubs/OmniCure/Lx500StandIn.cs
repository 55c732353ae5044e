// Stand-in for the OmniCure LX500 UV LED light controller (a device; the real one is a USB serial port,
// 19200 8N1, CR-terminated ASCII). Mono 6.8 cannot open a pseudo-terminal as a serial port, so this stand-in
// serves the same CR-terminated lines over TCP on 127.0.0.1: each line received is one command, each reply
// is one line ending in CR. It keeps four heads (present or not, irradiance set point, exposure time in
// tenths of a second, on/off, fault bits) and answers the commands the controller's LX500Command classes send:
//   LINK -> LINKOK · BYE -> BYEOK · 905MOFF (clear alarm: drops the over-temperature bit) -> 905OK
//   SSTS -> "SSTS h1 h2 h3 h4 unit" (head bits: 0 on, 3 open circuit, 4 short circuit, 5/6 sense lines,
//           7 over temperature, 8+9 calibrated as irradiance; unit bits: 3 a head is on, 0 alarm)
//   EIRAD[,,w1[,,w2…]] -> "EIRADw1 w2 w3 w4" (set points in W/cm², clamped to each head's maximum)
//   13 t1 [t2…] -> "13H1=TN=t1,H2=OFF,…" (exposure times)
//   EXON[,,0|1[,,…]] -> "EXON o1 o2 o3 o4" (a head switched on goes off by itself after its exposure time)
// An absent head never switches on. SetHeadFault injects the bits a faulty lamp reports.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace OmniCureStandIn
{
    public sealed class Lx500StandIn : IDisposable
    {
        public const int OpenCircuit = 0x8, ShortCircuit = 0x10, OverTemperature = 0x80;

        private readonly object _lock = new object();
        private readonly Head[] _heads = Enumerable.Range(0, 4).Select(_ => new Head()).ToArray();
        private TcpListener _listener;

        public Lx500StandIn(int heads = 1, float maximumIrradiance = 10f)
        {
            for (int i = 0; i < heads && i < 4; i++)
            {
                _heads[i].Present = true;
                _heads[i].Maximum = maximumIrradiance;
            }
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public bool Linked { get; private set; }

        /// <summary>Whether head 1..4 is emitting now.</summary>
        public bool IsOn(int head)
        {
            lock (_lock) return On(_heads[head - 1]);
        }

        public float Irradiance(int head)
        {
            lock (_lock) return _heads[head - 1].Irradiance;
        }

        /// <summary>Sets the fault bits head 1..4 reports (e.g. OpenCircuit for a failed lamp); a critical fault switches it off.</summary>
        public void SetHeadFault(int head, int bits)
        {
            lock (_lock)
            {
                _heads[head - 1].Faults = bits;
                if ((bits & (OpenCircuit | ShortCircuit)) != 0)
                    _heads[head - 1].OnUntil = null;
            }
        }

        /// <summary>Listens on 127.0.0.1 (port 0: any free port) and answers each connection line by line.</summary>
        public void Start(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose() => _listener?.Stop();

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception) { return; } // listener stopped
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var line = new StringBuilder();
                int b;
                try
                {
                    while ((b = stream.ReadByte()) >= 0)
                    {
                        if (b == '\n')
                            continue;
                        if (b != '\r')
                        {
                            line.Append((char)b);
                            continue;
                        }
                        if (line.Length == 0)
                            continue;
                        var reply = Encoding.ASCII.GetBytes(Answer(line.ToString().Trim()) + "\r");
                        line.Clear();
                        stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (IOException) { } // client gone
            }
        }

        /// <summary>The reply (without its CR) to one command line.</summary>
        public string Answer(string command)
        {
            lock (_lock)
            {
                var fields = command.Split(new[] { ",," }, StringSplitOptions.None);
                var name = fields[0].Split(' ')[0];
                switch (name)
                {
                    case "LINK":
                        Linked = true;
                        return "LINKOK";
                    case "BYE":
                        Linked = false;
                        return "BYEOK";
                    case "905MOFF":
                        foreach (var head in _heads)
                            head.Faults &= ~OverTemperature;
                        return "905OK";
                    case "SSTS":
                        return "SSTS " + string.Join(" ", _heads.Select(Status)) + " " + UnitStatus();
                    case "EIRAD":
                        for (int i = 1; i < fields.Length && i <= 4; i++)
                        {
                            var head = _heads[i - 1];
                            if (head.Present && float.TryParse(fields[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                                head.Irradiance = Math.Max(0, Math.Min(head.Maximum, value));
                        }
                        return "EIRAD" + string.Join(" ", _heads.Select(h => h.Irradiance.ToString("0.00", CultureInfo.InvariantCulture)));
                    case "13":
                        var times = fields[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
                        for (int i = 0; i < times.Length && i < 4; i++)
                            if (int.TryParse(times[i], out var tenths) && _heads[i].Present)
                                _heads[i].ExposureTenths = tenths;
                        return "13" + string.Join(",", _heads.Select((h, i) => "H" + (i + 1) + "=" + (h.Present ? "TN=" + h.ExposureTenths : "OFF")));
                    case "EXON":
                        for (int i = 1; i < fields.Length && i <= 4; i++)
                        {
                            var head = _heads[i - 1];
                            bool on = fields[i].Trim() == "1";
                            head.OnUntil = on && head.Present && (head.Faults & (OpenCircuit | ShortCircuit)) == 0
                                ? DateTime.UtcNow.AddMilliseconds(head.ExposureTenths * 100)
                                : (DateTime?)null;
                        }
                        return "EXON " + string.Join(" ", _heads.Select(h => On(h) ? 1 : 0));
                    default:
                        return "Err";
                }
            }
        }

        private static bool On(Head head) => head.OnUntil.HasValue && head.OnUntil > DateTime.UtcNow;

        private static int Status(Head head) =>
            head.Present ? 0x300 | 0x60 | head.Faults | (On(head) ? 1 : 0) : 0;

        private int UnitStatus() =>
            (_heads.Any(On) ? 0x8 : 0) | (_heads.Any(h => h.Faults != 0) ? 0x1 : 0);

        private sealed class Head
        {
            public bool Present;
            public float Maximum;
            public float Irradiance;
            public int ExposureTenths = 10;
            public DateTime? OnUntil;
            public int Faults;
        }
    }
}
