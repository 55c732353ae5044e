// Stand-in for a network of ExplorIR CO2 sensor boards behind one TCP port (ExplorIrNetwork, part 011). ASCII lines
// ending "\r\n": "@<addr>" selects a board (reply "@ <addr>"), "K <n>" sets the mode and answers "K <n>" (the client
// uses it as the CO2 multiplier), "Z <n>" answers channel n of the selected board: 2 CO2 (ppm / multiplier),
// 3/13 temperature (x10 + 1000), 5/15 humidity (x10), 7/17 pressure (x10 mbar). "I REBOOT" resets the board's mode.
// Each board keeps its environment (set through Set); unknown boards or commands answer "E 00001".
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ServiceStandIns
{
    public sealed class ExplorIrStandIn : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly object _sync = new object();
        private readonly Dictionary<int, Board> _boards = new Dictionary<int, Board>();
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        public sealed class Board
        {
            public double Co2Ppm = 450, Temperature = 21.5, Humidity = 44.8, Pressure = 1011.2;
            public double AuxTemperature = 22.0, AuxHumidity = 40.0, AuxPressure = 1011.0;
            public int Mode = 1;
        }

        public ExplorIrStandIn(int port, IEnumerable<int> addresses)
        {
            foreach (var address in addresses)
                _boards[address] = new Board();
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Set(int address, Action<Board> change)
        {
            lock (_sync)
                change(_boards[address]);
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    lock (_sync)
                        _clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // listener stopped
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                int selected = -1;
                var line = new StringBuilder();
                int b;
                try
                {
                    while ((b = stream.ReadByte()) >= 0)
                    {
                        // "I REBOOT" comes without a line end and wants no reply.
                        if (line.ToString() + (char)b == "I REBOOT")
                        {
                            lock (_sync)
                                if (_boards.TryGetValue(selected, out var board)) board.Mode = 1;
                            line.Clear();
                            continue;
                        }
                        if (b != '\n')
                        {
                            if (b != '\r') line.Append((char)b);
                            continue;
                        }
                        string reply = Answer(line.ToString().Trim(), ref selected);
                        line.Clear();
                        var bytes = Encoding.ASCII.GetBytes(reply + "\r\n");
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (IOException)
                {
                    // client went away
                }
            }
        }

        private string Answer(string command, ref int selected)
        {
            lock (_sync)
            {
                if (command.StartsWith("@") && int.TryParse(command.Substring(1), out int address) && _boards.ContainsKey(address))
                {
                    selected = address;
                    return "@ " + address;
                }
                if (!_boards.TryGetValue(selected, out var board))
                    return "E 00001";
                var parts = command.Split(' ');
                if (parts.Length != 2 || !int.TryParse(parts[1], out int n))
                    return "E 00001";
                if (parts[0] == "K")
                {
                    board.Mode = n;
                    return "K " + n.ToString("00000");
                }
                if (parts[0] != "Z")
                    return "E 00001";
                double raw;
                switch (n)
                {
                    case 2: raw = board.Co2Ppm / (board.Mode == 0 ? 0.1 : board.Mode); break;
                    case 3: raw = board.Temperature * 10 + 1000; break;
                    case 5: raw = board.Humidity * 10; break;
                    case 7: raw = board.Pressure * 10; break;
                    case 13: raw = board.AuxTemperature * 10 + 1000; break;
                    case 15: raw = board.AuxHumidity * 10; break;
                    case 17: raw = board.AuxPressure * 10; break;
                    default: return "E 00001";
                }
                return "Z " + Math.Round(raw).ToString("00000");
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_sync)
                _clients.ForEach(c => c.Close());
        }
    }
}
