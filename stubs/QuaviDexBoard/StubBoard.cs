// Stand-in for the QuaviDex Basic's Smoothieboard (a device), as driven by part 015's QuaviDexBasic through
// IGCodeInterpreter. It interprets the G-code and console commands the device is sent, one line at a time and
// one G/M word at a time (words written together, as in "F1980M6 T0", are split), and keeps the state they
// change: position (absolute/relative mode), homed axes and end stops, tip detector positions and whether the
// tip sits on one, turret tool and engagement, tool offsets, pressure, motors, stage center, loaded tool.
// Its drive is a folder: the device reads and writes configuration.mrlnc and firmware.config there, and the
// board reads "CustomO" (expected R-axis travel) from configuration.mrlnc when it resets.
// Each line gets a reply ending in "ok"; an unknown command gets "unknown command", which fails the exchange.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using QuaviDex.Basic;
using QuaviDex.Printing;

namespace QuaviDexBoard
{
    public sealed class StubBoard : IGCodeInterpreter
    {
        private static readonly Regex WordRegex = new Regex(@"([A-Z])\s*(-?[0-9]*\.?[0-9]*)", RegexOptions.Compiled);
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly object _lock = new object();
        private bool _relative;
        private double _x, _y, _z;
        private readonly bool[] _homed = new bool[3];
        private readonly Dictionary<char, double> _tipDetector = new Dictionary<char, double>();
        private double _toolOffsetR, _toolOffsetT, _toolOffsetZ;

        public StubBoard(string driveDirectory, int? comPortNumber = null, DateTime? buildDate = null)
        {
            Directory.CreateDirectory(driveDirectory);
            DriveLetter = driveDirectory;
            ComPortNumber = comPortNumber;
            ComPortName = comPortNumber.HasValue ? "COM" + comPortNumber : "stub";
            BuildDate = buildDate ?? new DateTime(2020, 1, 1);
            LoadConfiguration();
        }

        public event EventHandler<string> SentMessageEvent;
        public event EventHandler<string> ReceivedMessageEvent;

        public string DriveLetter { get; }
        public string ComPortName { get; }
        public int? ComPortNumber { get; }

        public DateTime BuildDate { get; set; }
        /// <summary>R-axis length the board measures when homing with G36.</summary>
        public double RAxisLength { get; set; } = 150;
        public double ExpectedRAxisLength { get; private set; }
        public double X => _x;
        public double Y => _y;
        public double Z => _z;
        public int Tool { get; private set; }
        public bool TurretEngaged { get; private set; }
        public double Pressure { get; private set; }
        public bool MotorsEnabled { get; private set; }
        public int? LoadedTool { get; private set; }
        public double StageCenterX { get; private set; }
        public double StageCenterY { get; private set; }
        public int ResetCount { get; private set; }
        /// <summary>Every line received, in order.</summary>
        public List<string> Received { get; } = new List<string>();

        public bool Execute(string command, out string response)
        {
            lock (_lock)
            {
                SentMessageEvent?.Invoke(this, "Sent: " + command);
                var reply = new StringBuilder();
                var success = true;
                foreach (var line in command.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
                {
                    Received.Add(line);
                    var answer = Answer(line);
                    success &= answer.EndsWith("ok", StringComparison.Ordinal);
                    reply.Append(answer).Append('\n');
                }

                response = reply.ToString();
                ReceivedMessageEvent?.Invoke(this, "Recv: " + response);
                return success;
            }
        }

        public bool Reset(out string response) => Execute(SmoothieboardCommandCodes.RESET, out response);

        private string Answer(string line)
        {
            switch (line)
            {
                case SmoothieboardCommandCodes.RESET:
                    ResetCount++;
                    LoadConfiguration();
                    return "smoothie restarting\nok";
                case "version":
                    return "Build Date: " + BuildDate.ToString("yyyy/MM/dd HH:mm:ss", Inv) + ", Version: stand-in\nok";
            }

            var replies = new List<string>();
            // Split "G1 X1 F1980M6 T0" into "G1 X1 F1980" and "M6 T0": each G or M word starts a command.
            var words = WordRegex.Matches(line).Cast<Match>().Select(m => Tuple.Create(m.Groups[1].Value[0], m.Groups[2].Value)).ToList();
            for (var i = 0; i < words.Count; i++)
            {
                if (words[i].Item1 != 'G' && words[i].Item1 != 'M')
                {
                    return "unknown command: " + line;
                }

                var end = i + 1;
                while (end < words.Count && words[end].Item1 != 'G' && words[end].Item1 != 'M')
                {
                    end++;
                }

                var args = new Dictionary<char, double>();
                foreach (var w in words.Skip(i + 1).Take(end - i - 1))
                {
                    args[w.Item1] = w.Item2.Length == 0 ? double.NaN : double.Parse(w.Item2, Inv);
                }

                var reply = Run(words[i].Item1 + words[i].Item2, args);
                if (reply == null)
                {
                    return "unknown command: " + line;
                }

                replies.Add(reply);
                i = end - 1;
            }

            replies.Add("ok");
            return string.Join("\n", replies.Where(r => r.Length > 0));
        }

        /// <summary>Runs one command; returns its reply text (empty for none) or null when it is unknown.</summary>
        private string Run(string code, Dictionary<char, double> args)
        {
            switch (code)
            {
                case "G0":
                case "G1":
                    _x = Axis(args, 'X', _x);
                    _y = Axis(args, 'Y', _y);
                    _z = Axis(args, 'Z', _z);
                    return string.Empty;
                case "G4":
                case "G20":
                case "G21":
                case "G43":
                case "M155":
                    return string.Empty;
                case "G90":
                    _relative = false;
                    return string.Empty;
                case "G91":
                    _relative = true;
                    return string.Empty;
                case "G28":
                case "G28.0":
                    // "T" (or no axis) homes all three axes.
                    var all = args.ContainsKey('T') || !(args.ContainsKey('X') || args.ContainsKey('Y') || args.ContainsKey('Z'));
                    if (all || args.ContainsKey('X')) { _x = 0; _homed[0] = true; }
                    if (all || args.ContainsKey('Y')) { _y = 0; _homed[1] = true; }
                    if (all || args.ContainsKey('Z')) { _z = 0; _homed[2] = true; }
                    return string.Empty;
                case "G36":
                    _x = _y = _z = 0;
                    _homed[0] = _homed[1] = _homed[2] = true;
                    return "<json>" + string.Format(Inv, "{{\"Operation\":\"G36\",\"IsCalibrationRequired\":{0},\"RadiusTravelDistance\":{1},\"ExpectedRadiusTravelDistance\":{2}}}",
                        ExpectedRAxisLength > 0 && ExpectedRAxisLength != RAxisLength ? "true" : "false", RAxisLength, ExpectedRAxisLength) + "</json>";
                case "M0":
                    // "M0Z0": end stop states; an axis at 0 after homing presses its end stop.
                    return "<json>" + string.Format(Inv, "{{\"X\":{0},\"Y\":{1},\"Z\":{2}}}", EndStop(0, _x), EndStop(1, _y), EndStop(2, _z)) + "</json>";
                case "M6":
                    var t = (int)args['T'];
                    Tool = t % 100;
                    TurretEngaged = t < 100;
                    return string.Empty;
                case "M8":
                    // Tip detection: the tip is driven onto the R detector.
                    if (!_tipDetector.ContainsKey('R') || !_tipDetector.ContainsKey('S'))
                    {
                        return "error: tip detector position not set";
                    }

                    _x = _tipDetector['R'];
                    _y = _tipDetector['S'];
                    return string.Empty;
                case "M9":
                    _z += 5;
                    return string.Empty;
                case "M17":
                    MotorsEnabled = true;
                    return string.Empty;
                case "M114":
                    return string.Format(Inv, "X:{0:0.000} Y:{1:0.000} Z:{2:0.000}", _x, _y, _z);
                case "M181":
                    return "<json>" + string.Format(Inv, "{{\"Tool\":{0},\"Engaged\":{1}}}", Tool, TurretEngaged ? "true" : "false") + "</json>";
                case "M182":
                    return "<json>" + string.Format(Inv, "{{\"R\":{0},\"T\":{1}}}", OnDetector('R', 'S'), OnDetector('Q', 'T')) + "</json>";
                case "M192":
                    if (args.Count == 0)
                    {
                        return string.Format(Inv, "R:{0} T:{1}", _toolOffsetR, _toolOffsetT);
                    }

                    if (args.Count == 1 && args.ContainsKey('R'))
                    {
                        return string.Format(Inv, "R:{0} T:{1} Z:{2}", _toolOffsetR, _toolOffsetT, _toolOffsetZ);
                    }

                    _toolOffsetR = args.TryGetValue('R', out var r) ? r : _toolOffsetR;
                    _toolOffsetT = args.TryGetValue('T', out var tt) ? tt : _toolOffsetT;
                    _toolOffsetZ = args.TryGetValue('Z', out var tz) ? tz : _toolOffsetZ;
                    return string.Empty;
                case "M193":
                    foreach (var a in args)
                    {
                        _tipDetector[a.Key] = a.Value;
                    }

                    return string.Empty;
                case "M197":
                    StageCenterX = args['X'];
                    StageCenterY = args['Y'];
                    return string.Empty;
                case "M200":
                    // With S it sets the pressure; alone it turns the motors off.
                    if (args.TryGetValue('S', out var s)) { Pressure = s; } else { MotorsEnabled = false; }
                    return string.Empty;
                case "M701":
                    LoadedTool = (int)args['E'] - 100;
                    return string.Empty;
                case "M702":
                    return string.Empty;
                case "M805":
                    return string.Empty;
                case "M999":
                    _relative = false;
                    Pressure = 0;
                    return string.Empty;
                default:
                    return null;
            }
        }

        private double Axis(Dictionary<char, double> args, char axis, double current)
        {
            if (!args.TryGetValue(axis, out var value) || double.IsNaN(value))
            {
                return current;
            }

            return _relative ? current + value : value;
        }

        private int EndStop(int axis, double position) => _homed[axis] && Math.Abs(position) < 0.001 ? 1 : 0;

        private string OnDetector(char xKey, char yKey) =>
            _tipDetector.TryGetValue(xKey, out var dx) && _tipDetector.TryGetValue(yKey, out var dy) && Math.Abs(_x - dx) < 0.5 && Math.Abs(_y - dy) < 0.5 ? "true" : "false";

        /// <summary>Reads the expected R-axis travel ("CustomO") from the drive's configuration file.</summary>
        private void LoadConfiguration()
        {
            var file = Path.Combine(DriveLetter, "configuration.mrlnc");
            var match = File.Exists(file) ? Regex.Match(File.ReadAllText(file), @"(?m)^CustomO[ ]*:[ ]*([^;]*);") : Match.Empty;
            ExpectedRAxisLength = match.Success ? double.Parse(match.Groups[1].Value, Inv) : 0;
        }
    }
}
