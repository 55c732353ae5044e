// Stand-in for AllMotion EZStepper / EZ4AXIS controllers (addresses 1-16) speaking the AllMotion OEM
// protocol over TCP: request STX, address ('0'+n), sequence, command text, ETX, XOR checksum; reply STX,
// '0', status (0x40 | 0x20 when ready | error code), data, ETX, checksum. Frames with a bad checksum get
// no answer, as on the device. Each address keeps its axes (position, target, velocity, settings),
// digital outputs and input thresholds, and the dispensing-cycle settings aSR/aRR (extend/retract length)
// and aRV/aFV/aBV (extend/dispense/retract velocity) of 006 Commands, which are stored at once (with the aM before them);
// any other command string runs only when it ends in R, and a run sent
// while an axis still moves fails with error 15. Program loops and stored programs (g G H S e s) are
// not modelled and answer error 2 (bad command).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace DeviceStandIns
{
    /// <summary>
    /// Serve cuts frames and checks their checksum, Execute splits each command into tokens under
    /// the shared lock and answers the query tokens itself, and Apply changes the per-address
    /// Device that GetDevice creates on first use, so any address gets an answer here, where a bus
    /// with no controller at that address would stay silent.
    /// </summary>
    public sealed class EzStepperStandIn : DeviceStandIn
    {
        private const byte Stx = 0x02, Etx = 0x03;
        private const int BadCommand = 2, BadOperand = 3, Busy = 15;
        private const int InputLevel = 16383; // unconnected inputs are pulled high (full ADC scale)
        private static readonly Regex Token = new Regex(@"\G(aSR|aRR|aRV|aFV|aBV|aM|aE|at|\?a8|\?aA|\?aa|\?4|[A-Za-z&?])([-0-9,]*)");
        private static readonly string[] CycleSettings = { "aSR", "aRR", "aRV", "aFV", "aBV" };
        private readonly int _axisCount;
        private readonly Dictionary<int, Device> _devices = new Dictionary<int, Device>();

        private sealed class Device
        {
            public SimAxis[] Axes;
            public Dictionary<string, int>[] Settings;
            public int CurrentAxis;
            public string Outputs = "";
            public DateTime WaitUntil = DateTime.MinValue;
            public bool IsBusy => Axes.Any(a => a.Busy) || DateTime.UtcNow < WaitUntil;
        }

        public EzStepperStandIn(IPEndPoint endPoint, int axisCount = 1) : base(endPoint)
        {
            _axisCount = axisCount;
        }

        /// <summary>A stored setting (e.g. "V", "aFV") of an axis (1-based), null when never set.</summary>
        public int? Setting(int address, int axis, string name)
        {
            lock (Sync) return GetDevice(address).Settings[axis - 1].TryGetValue(name, out var value) ? value : (int?)null;
        }

        protected override void Serve(NetworkStream stream)
        {
            var frame = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b == Stx) frame.Clear();
                frame.Add((byte)b);
                if (b != Etx || frame[0] != Stx) continue;
                if ((b = stream.ReadByte()) < 0) return;
                if (frame.Aggregate((byte)0, (x, y) => (byte)(x ^ y)) != b || frame.Count < 4) continue;
                var address = frame[1] - '0';
                var command = Encoding.ASCII.GetString(frame.ToArray(), 3, frame.Count - 4);
                string reply;
                lock (Sync) reply = Execute(address, command);
                var bytes = new List<byte> { Stx, (byte)'0' };
                bytes.AddRange(Encoding.ASCII.GetBytes(reply));
                bytes.Add(Etx);
                bytes.Add(bytes.Aggregate((byte)0, (x, y) => (byte)(x ^ y)));
                stream.Write(bytes.ToArray(), 0, bytes.Count);
            }
        }

        private Device GetDevice(int address)
        {
            if (!_devices.TryGetValue(address, out var device))
            {
                _devices[address] = device = new Device
                {
                    Axes = Enumerable.Range(0, _axisCount).Select(i => new SimAxis { Speed = 305 }).ToArray(),
                    Settings = Enumerable.Range(0, _axisCount).Select(i => new Dictionary<string, int>()).ToArray()
                };
            }
            return device;
        }

        /// <summary>Returns the reply body: the status character followed by any data.</summary>
        private string Execute(int address, string command)
        {
            var device = GetDevice(address);
            var tokens = new List<Match>();
            for (var m = Token.Match(command); m.Success && m.Length > 0; m = m.NextMatch()) tokens.Add(m);
            if (tokens.Sum(t => t.Length) != command.Length) return Status(device, BadCommand);

            var data = "";
            var run = tokens.Last().Groups[1].Value == "R";
            if (run && device.IsBusy) return Status(device, Busy);
            var settingsOnly = tokens.Any(t => CycleSettings.Contains(t.Groups[1].Value)); // stored at once, no R
            foreach (var token in tokens)
            {
                var name = token.Groups[1].Value;
                var operands = token.Groups[2].Value.Split(',').Select(o => int.TryParse(o, out var v) ? v : (int?)null).ToArray();
                var single = operands[0];
                switch (name)
                {
                    case "Q": break;
                    case "T":
                        foreach (var axis in device.Axes) axis.Stop();
                        device.WaitUntil = DateTime.MinValue;
                        break;
                    // A fixed text, unlike the controller, which reports its own firmware version.
                    case "&": data = "EZ stand-in 1.0"; break;
                    case "?aA":
                    case "?a8": data = string.Join(",", device.Axes.Select(a => a.Position)); break;
                    case "?4":
                        var axisNumber = single ?? device.CurrentAxis + 1;
                        if (axisNumber < 1 || axisNumber > _axisCount) return Status(device, BadOperand);
                        data = DigitalInputs(device, axisNumber - 1).ToString();
                        break;
                    case "?aa":
                        if (single < 1 || single > _axisCount) return Status(device, BadOperand);
                        // All four inputs read the fixed full-scale level here, whereas the
                        // controller reports the voltage measured on each.
                        data = string.Join(",", Enumerable.Range(0, 4).Select(i => InputLevel));
                        break;
                    case "R": break;
                    default:
                        if (!run && !settingsOnly) break; // a command string without R is not executed
                        var error = Apply(device, name, token.Groups[2].Value, operands);
                        if (error != 0) return Status(device, error);
                        break;
                }
            }
            return Status(device, 0) + data;
        }

        private static int DigitalInputs(Device device, int axis)
        {
            var settings = device.Settings[axis];
            var inputs = 0;
            if (InputLevel > (settings.TryGetValue("at1", out var t1) ? t1 : 0)) inputs |= 1;
            if (InputLevel > (settings.TryGetValue("at2", out var t2) ? t2 : 0)) inputs |= 2;
            // The home flag follows position zero here, unlike the controller, which reads it from
            // its home switch input.
            if (device.Axes[axis].Position == 0) inputs |= 4; // home flag at position zero
            return inputs;
        }

        private int Apply(Device device, string name, string text, int?[] operands)
        {
            var axis = device.Axes[device.CurrentAxis];
            var settings = device.Settings[device.CurrentAxis];
            var single = operands[0];
            switch (name)
            {
                case "aM":
                    if (single < 1 || single > _axisCount) return BadOperand;
                    device.CurrentAxis = single.Value - 1;
                    return 0;
                case "A":
                    if (operands.Length == 1 && single != null) { axis.MoveTo(single.Value); return 0; }
                    if (operands.Length != _axisCount) return BadOperand;
                    for (var i = 0; i < _axisCount; i++)
                        if (operands[i] != null) device.Axes[i].MoveTo(operands[i].Value);
                    return 0;
                case "P":
                case "D":
                    var sign = name == "P" ? 1 : -1;
                    if (text == "0") { axis.MoveTo(sign * (long)int.MaxValue); return 0; } // endless
                    if (operands.Length == 1) { axis.MoveTo(axis.Target + sign * (single ?? 0)); return 0; }
                    if (operands.Length != _axisCount) return BadOperand;
                    for (var i = 0; i < _axisCount; i++) device.Axes[i].MoveTo(device.Axes[i].Target + sign * (operands[i] ?? 0));
                    return 0;
                case "Z":
                    axis.MoveTo(0);
                    return 0;
                case "z":
                    axis.SetPosition(single ?? 0);
                    return 0;
                case "r":
                    return 0; // the encoder follows the commanded position exactly here
                case "M":
                    if (single == null || single < 0 || single > 29999) return BadOperand;
                    device.WaitUntil = DateTime.UtcNow.AddMilliseconds(single.Value);
                    return 0;
                case "V":
                    if (single == null || single < 1) return BadOperand;
                    axis.Speed = single.Value;
                    settings[name] = single.Value;
                    return 0;
                case "m":
                    if (operands.Length == _axisCount && _axisCount > 1)
                    {
                        for (var i = 0; i < _axisCount; i++) device.Settings[i]["m"] = operands[i] ?? 0;
                        return 0;
                    }
                    goto default;
                case "at": // [axis digit when multi-axis] input digit, five-digit threshold
                    var digits = _axisCount > 1 && text.Length > 0 ? text.Substring(1) : text;
                    var target = _axisCount > 1 && text.Length > 0 ? text[0] - '1' : 0;
                    if (digits.Length != 6 || digits[0] != '1' && digits[0] != '2' || target < 0 || target >= _axisCount) return BadOperand;
                    device.Settings[target]["at" + digits[0]] = int.Parse(digits.Substring(1));
                    return 0;
                case "J":
                    device.Outputs = text;
                    return 0;
                // These are only stored: on the controller they set motor and motion parameters,
                // but here they leave the simulated moves unchanged.
                case "F": case "f": case "n": case "aE": case "L": case "h": case "j":
                default:
                    if (!"F f n aE L h m j aSR aRR aRV aFV aBV".Split(' ').Contains(name)) return BadCommand;
                    if (single == null || operands.Length != 1) return BadOperand;
                    settings[name] = single.Value;
                    return 0;
            }
        }

        private static string Status(Device device, int error)
        {
            return ((char)(0x40 | (device.IsBusy ? 0 : 0x20) | error)).ToString();
        }
    }
}
