// Stand-in for the AmbientViproHead500 (Viscotec Vipro-Head) motion controller that ViscotecViproDispenser
// talks to over TCP: commands end with "\r" (empty lines are ignored); each gets one reply
// "/0" + status + data + ETX + "\r\n", the status 0x40 plus 0x20 when ready plus the error code (2 bad
// command, 3 bad operand, 7 not initialised). "#00D" asks for the status. It keeps the initialisation,
// the settings (currents, threshold, acceleration, microsteps), the position and the dispense program
// ("/1g...R"), and answers the reports (?0 ?2 ?4 ?5 ?6 ?8 ?aa ?at &) from that state.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using DeviceStandIns;

namespace DispenserStandIns
{
    public sealed class ViproStandIn : DeviceStandIn
    {
        private const int BadCommand = 2, BadOperand = 3, NotInitialized = 7;
        private readonly Dictionary<string, long> _settings = new Dictionary<string, long> { ["j"] = 256, ["V"] = 1000, ["L"] = 100, ["at"] = 0 };
        private readonly SimAxis _axis = new SimAxis();
        private bool _initialized;

        public ViproStandIn(IPEndPoint endPoint) : base(endPoint)
        {
        }

        public string Program { get; private set; }

        protected override void Serve(NetworkStream stream)
        {
            string line;
            while ((line = ReadLine(stream, '\r')) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                string reply;
                lock (Sync) reply = Execute(line);
                Write(stream, "/0" + reply + "\x03\r\n");
            }
        }

        private string Reply(int error, string data = "") => (char)(0x40 | (_axis.Busy ? 0 : 0x20) | error) + data;

        private string Execute(string command)
        {
            if (command == "#00D") return Reply(0);
            if (!command.StartsWith("/1")) return Reply(BadCommand);
            var body = command.Substring(2);
            switch (body)
            {
                case "?0": return Reply(0, _axis.Position.ToString());
                case "?2": return Reply(0, _settings["V"].ToString());
                case "?4": return Reply(0, "0");
                case "?5": return Reply(0, _settings["V"].ToString());
                case "?6": return Reply(0, _settings["j"].ToString());
                case "?8": return Reply(0, _axis.Position.ToString());
                case "?aa": return Reply(0, "4095,0,0,0");
                case "?at": return Reply(0, $"4095,0,{_settings["at"]},{_settings["at"]}");
                case "&": return Reply(0, "Vipro stand-in 1.0");
            }

            if (!body.EndsWith("R")) return Reply(BadCommand);
            body = body.Substring(0, body.Length - 1);
            if (body.StartsWith("g"))
            {
                if (!_initialized) return Reply(NotInitialized);
                if (!body.Contains("G")) return Reply(BadCommand);
                Program = command;
                return Reply(0);
            }

            var match = Regex.Match(body, "^(Z|z|n|j|h|m|at|L)(-?\\d+)$");
            if (!match.Success) return Reply(BadCommand);
            var value = long.Parse(match.Groups[2].Value);
            switch (match.Groups[1].Value)
            {
                case "Z":
                    _initialized = true;
                    _axis.SetPosition(0);
                    break;
                case "z":
                    _axis.SetPosition(value);
                    break;
                case "h":
                case "m":
                    if (value < 0 || value > 100) return Reply(BadOperand);
                    _settings[match.Groups[1].Value] = value;
                    break;
                default:
                    _settings[match.Groups[1].Value] = value;
                    break;
            }
            return Reply(0);
        }
    }
}
