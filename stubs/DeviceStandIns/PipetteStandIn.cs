// Stand-in for the TriContinent pipette bridge that TriContinentPipetteTcpClient talks to over TCP:
// text commands ended by "\r"; replies "/0" + status + data + "\x03\r\n", the status '`' when idle and
// '@' when busy, or the error letter (lower case idle, upper case busy). It keeps the plunger position,
// rate, tip and initialisation state; a move lasts as long as its distance at the rate.
using System;
using System.Net;
using System.Net.Sockets;

namespace DeviceStandIns
{
    public sealed class PipetteStandIn : DeviceStandIn
    {
        private const char InvalidCommand = 'b', InvalidOperand = 'c', NotInitialized = 'g', TipEjectError = 'h', CommandOverflow = 'o';
        private const int MaxPosition = 24000;
        private readonly SimAxis _plunger = new SimAxis { Speed = 5000 };
        private bool _initialized, _hasTip;
        private int _correction, _tipPulseDisableFrequency = 50;

        public PipetteStandIn(IPEndPoint endPoint) : base(endPoint)
        {
        }

        protected override void Serve(NetworkStream stream)
        {
            string line;
            while ((line = ReadLine(stream, '\r')) != null)
            {
                string reply;
                lock (Sync) reply = Execute(line.Trim());
                Write(stream, "/0" + reply + "\x03\r\n");
            }
        }

        private string Execute(string line)
        {
            var words = line.Split(new[] { ' ' }, 2);
            var name = line.Contains(" ") ? words[0] : line;
            var hasValue = line.Contains(" ") && int.TryParse(words[1], out _);
            var value = hasValue ? int.Parse(words[1]) : 0;
            var data = "";
            switch (name)
            {
                case "STA": break;
                case "POS": data = _plunger.Position.ToString(); break;
                case "TIP_STATUS": data = _hasTip ? "TIP_PRESENT" : "TIP_ABSENT"; break;
                case "IS_PIPETTE_READY": data = _initialized ? "1" : "0"; break;
                case "GET_TIP_PULSE_DISABLE_FREQ": data = _tipPulseDisableFrequency.ToString(); break;
                default:
                    if (_plunger.Busy) return Status(CommandOverflow);
                    switch (name)
                    {
                        case "RESET_PIPETTE":
                        case "INIT":
                        case "Initialize":
                            _initialized = true;
                            _plunger.MoveTo(0);
                            break;
                        case "CRA":
                            if (!hasValue) return Status(InvalidOperand);
                            _correction = value;
                            _plunger.SetPosition(0); // zeroes the encoder
                            _initialized = true;
                            break;
                        case "RAT":
                            if (!hasValue || value <= 0) return Status(InvalidOperand);
                            _plunger.Speed = value;
                            break;
                        case "ASP":
                        case "DSP":
                            if (!_initialized) return Status(NotInitialized);
                            var target = _plunger.Position + (name == "ASP" ? value : -value);
                            if (!hasValue || value < 0 || target > MaxPosition || target < 0) return Status(InvalidOperand);
                            _plunger.MoveTo(target);
                            break;
                        case "PICKUP_TIP": _hasTip = true; break;
                        case "ETP":
                        case "DROP_TIP":
                        case "StartTipEject_1":
                            if (!_hasTip) return Status(TipEjectError);
                            _hasTip = false;
                            break;
                        case "PREP_PIPETTE_VARS":
                        case "OPTIMIZE_SPEED":
                            if (!_initialized) return Status(NotInitialized);
                            break;
                        default:
                            return Status(InvalidCommand);
                    }
                    break;
            }
            return Status('`') + data;
        }

        /// <summary>The status letter, upper case while the plunger moves.</summary>
        private string Status(char idleLetter)
        {
            return (_plunger.Busy ? (char)(idleLetter - 0x20) : idleLetter).ToString();
        }
    }
}
