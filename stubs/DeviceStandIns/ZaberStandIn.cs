// Stand-in for a Zaber X-GLP-E stage speaking the Zaber ASCII protocol over TCP: one device, one axis.
// Requests "/dev [axis] command args\n"; replies "@dev axis OK|RJ IDLE|BUSY flag data\r\n", and, with
// comm.alert set, an "!dev 1 IDLE flag" alert before the next reply once a move has ended.
// It keeps position, target, settings, stored positions, park state and the no-reference warning.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace DeviceStandIns
{
    public sealed class ZaberStandIn : DeviceStandIn
    {
        private const double DataUnitsPerMicrostepPerSecond = 1.6384;
        private readonly int _address;
        private readonly SimAxis _axis = new SimAxis();
        private readonly Dictionary<string, long> _settings;
        private readonly Dictionary<long, long> _stored = new Dictionary<long, long>();
        private bool _homed, _parked, _wasBusy;

        public ZaberStandIn(IPEndPoint endPoint, int address = 1) : base(endPoint)
        {
            _address = address;
            _settings = new Dictionary<string, long>
            {
                ["limit.min"] = 0, ["limit.max"] = 1000000, ["maxspeed"] = 153600, ["accel"] = 2000,
                ["comm.alert"] = 0, ["comm.address"] = address, ["driver.current.run"] = 40, ["resolution"] = 64
            };
            _axis.Speed = _settings["maxspeed"] / DataUnitsPerMicrostepPerSecond;
        }

        private string Flag => _homed ? "--" : "WR";

        protected override void Serve(NetworkStream stream)
        {
            string line;
            while ((line = ReadLine(stream, '\n')) != null)
            {
                string reply;
                lock (Sync) reply = Handle(line.Trim());
                if (reply != null) Write(stream, reply);
            }
        }

        private string Handle(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (words.Count == 0 || !words[0].StartsWith("/")) return null;
            var device = words[0].Substring(1);
            words.RemoveAt(0);
            if (!int.TryParse(device, out var address)) // "/get comm.address": all devices answer
            {
                if (device != "") words.Insert(0, device);
                address = 0;
            }
            if (address != 0 && address != _address) return null;

            var axis = 0;
            if (words.Count > 0 && int.TryParse(words[0], out axis)) words.RemoveAt(0);

            var alert = _wasBusy && !_axis.Busy && _settings["comm.alert"] != 0 ? $"!{_address:00} 1 IDLE {Flag}\r\n" : "";
            var data = "0";
            var rejection = axis > 1 ? "BADAXIS" : Execute(words, ref data);
            _wasBusy = _axis.Busy;
            return alert + $"@{_address:00} {axis} {(rejection == null ? "OK" : "RJ")} {(_wasBusy ? "BUSY" : "IDLE")} {Flag} {rejection ?? data}\r\n";
        }

        /// <summary>Runs one command; returns the rejection reason, or null with data set.</summary>
        private string Execute(List<string> w, ref string data)
        {
            var command = string.Join(" ", w.Take(2));
            long value = 0;
            var hasValue = w.Count > 2 && long.TryParse(w[2], out value);
            switch (w.Count == 0 ? "" : w[0])
            {
                case "":
                    return null;
                case "get":
                    if (w.Count == 2 && w[1] == "pos") { data = _axis.Position.ToString(); return null; }
                    if (w.Count != 2 || !_settings.ContainsKey(w[1])) return "BADCOMMAND";
                    data = _settings[w[1]].ToString();
                    return null;
                case "set":
                    if (w.Count != 3 || !_settings.ContainsKey(w[1]) || w[1] == "resolution") return "BADCOMMAND";
                    if (!hasValue || value < 0) return "BADDATA";
                    _settings[w[1]] = value;
                    if (w[1] == "maxspeed") _axis.Speed = value / DataUnitsPerMicrostepPerSecond;
                    return null;
                case "move":
                    if (!hasValue) return "BADCOMMAND";
                    if (_parked) return "PARKED";
                    if (w[1] == "vel")
                    {
                        _axis.MoveTo(value < 0 ? _settings["limit.min"] : _settings["limit.max"], Math.Abs(value) / DataUnitsPerMicrostepPerSecond);
                        return null;
                    }
                    long target;
                    if (w[1] == "abs") target = value;
                    else if (w[1] == "rel") target = _axis.Target + value;
                    else if (w[1] == "stored" && _stored.TryGetValue(value, out var stored)) target = stored;
                    else return "BADDATA";
                    if (target < _settings["limit.min"] || target > _settings["limit.max"]) return "BADDATA";
                    // The axis moves at constant speed from the first instant. The accel setting
                    // is stored but ignored here, whereas a real Zaber device ramps its speed up
                    // and down with it.
                    _axis.MoveTo(target);
                    return null;
                case "home":
                    if (_parked) return "PARKED";
                    _axis.MoveTo(_settings["limit.min"]);
                    _homed = true;
                    return null;
                case "stop":
                case "estop":
                    // Both stop and estop halt the axis at once here. On a real Zaber device, stop
                    // decelerates at the accel setting and only estop stops abruptly.
                    _axis.Stop();
                    return null;
                case "warnings":
                    data = _homed ? "00" : "01 WR";
                    return w.Count == 1 || command == "warnings clear" ? null : "BADCOMMAND";
                case "tools":
                    if (command == "tools storepos" && hasValue && value > 0)
                    {
                        _stored[value] = w.Count > 3 && w[3] != "current" && long.TryParse(w[3], out var p) ? p : _axis.Position;
                        return null;
                    }
                    if (command != "tools parking" || w.Count != 3) return "BADCOMMAND";
                    if (w[2] == "state") { data = _parked ? "1" : "0"; return null; }
                    if (w[2] != "park" && w[2] != "unpark") return "BADCOMMAND";
                    if (_axis.Busy) return "STATUSBUSY";
                    _parked = w[2] == "park";
                    return null;
                default:
                    return "BADCOMMAND";
            }
        }
    }
}
