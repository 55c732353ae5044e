// Stand-in for the AllMotion controller of the mechanical (syringe) dispensers that
// AllMotionMechanicalDispenser talks to over TCP: commands end with "\r\n"; each gets one reply
// "/0" + status + data + ETX + "\r\n". The status byte is 0x40, plus 0x20 when ready, plus the error
// code (2 bad command, 3 bad operand). It keeps the axis position (Z), the jog moves (JA), which take
// their distance at their velocity, the velocity (VE/VA), the axis settings (SL, LD, HC, CC, IO, AC,
// EF), the uploaded programs ("S..." ... "R") and the inputs (IP, AL, AN).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DeviceStandIns;

namespace DispenserStandIns
{
    public sealed class AllMotionDispenserStandIn : DeviceStandIn
    {
        private const int BadCommand = 2, BadOperand = 3;
        private static readonly string[] Known = { "Z", "IP", "AL", "AN", "VE", "VA", "JA", "EF", "SL", "LD", "HC", "CC", "IO", "AC" };
        private readonly SimAxis _axis = new SimAxis();
        private readonly Dictionary<string, string> _settings = new Dictionary<string, string>();
        private readonly List<string> _programs = new List<string>();
        private int _velocity = 1000, _inputs;

        public AllMotionDispenserStandIn(IPEndPoint endPoint) : base(endPoint)
        {
        }

        public long Position
        {
            get { lock (Sync) return _axis.Position; }
        }

        public IReadOnlyList<string> Programs
        {
            get { lock (Sync) return _programs.ToArray(); }
        }

        protected override void Serve(NetworkStream stream)
        {
            string line;
            while ((line = ReadLine(stream, '\n')) != null)
            {
                string reply;
                lock (Sync) reply = Execute(line.Trim());
                Write(stream, "/0" + reply + "\x03\r\n");
            }
        }

        private string Reply(int error, string data = "") => (char)(0x40 | (_axis.Busy ? 0 : 0x20) | error) + data;

        private string Execute(string command)
        {
            if (command == "%CLEAR")
            {
                _axis.Stop();
                _programs.Clear();
                return Reply(0);
            }
            if (command == "RS") return Reply(0);
            if (command == "VR") return Reply(0, "AllMotion stand-in 1.0");
            if (command == "MA") return Reply(0);
            if (command.Length > 1 && command[0] == 'S' && command.EndsWith("R"))
            {
                _programs.Add(command);
                return Reply(0);
            }

            var name = new string(command.TakeWhile(char.IsLetter).ToArray());
            var args = command.Substring(name.Length).Split(',').Select(a => a.Trim()).ToArray();
            if (!Known.Contains(name)) return Reply(BadCommand);
            if (args.Any(a => !long.TryParse(a, out _))) return Reply(BadOperand);
            var values = args.Select(long.Parse).ToArray();
            switch (name)
            {
                case "Z": return Reply(0, _axis.Position.ToString());
                case "IP": return Reply(0, _inputs.ToString());
                case "AL": return Reply(0, $"{Setting("IO", 4095)},{0},{0},{0}");
                case "AN": return Reply(0, string.Join(",", Enumerable.Repeat("0", 8)));
                case "VE": return Reply(0, _velocity.ToString());
                case "VA":
                    _velocity = (int)values[0];
                    return Reply(0);
                case "JA":
                    if (values.Length != 3 || values[1] <= 0) return Reply(BadOperand);
                    if (_axis.Busy) return Reply(BadCommand);
                    _axis.Speed = values[1];
                    _axis.MoveTo(_axis.Position + values[2]);
                    return Reply(0);
                case "EF":
                case "SL":
                case "LD":
                case "HC":
                case "CC":
                case "IO":
                case "AC":
                    if (values.Length == 0) return Reply(BadOperand);
                    _settings[name + (values.Length > 1 ? values[0].ToString() : "")] = string.Join(",", values);
                    return Reply(0);
                default:
                    return Reply(BadCommand);
            }
        }

        private string Setting(string name, long fallback) =>
            _settings.Where(s => s.Key.StartsWith(name)).Select(s => s.Value.Split(',').Last()).FirstOrDefault() ?? fallback.ToString();
    }
}
