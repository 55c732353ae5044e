// Stand-in for a Clippard Cordis pressure controller that ClippardCordisClient talks to over TCP:
// commands and replies end with "\r"; a reply is the command's name, a space and the value.
// It keeps the set pressure in percent of full scale ("PS 1.0 = v"), the output signal ("OS 1.0 ? 1"),
// which follows the set pressure, the PI gains and the model and serial numbers.
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using DeviceStandIns;

namespace DispenserStandIns
{
    public sealed class CordisStandIn : DeviceStandIn
    {
        private readonly string _serial;
        private double _setPercent, _proportionalGain = 1.5, _integralGain = 0.25;

        public CordisStandIn(IPEndPoint endPoint, string serial = "000001") : base(endPoint)
        {
            _serial = serial;
        }

        public double SetPercent
        {
            get { lock (Sync) return _setPercent; }
        }

        protected override void Serve(NetworkStream stream)
        {
            string line;
            while ((line = ReadLine(stream, '\r')) != null)
            {
                string reply;
                lock (Sync) reply = Execute(line.Trim());
                Write(stream, reply + "\r");
            }
        }

        private string Execute(string command)
        {
            var eq = command.IndexOf('=');
            if (eq >= 0)
            {
                var name = command.Substring(0, eq).Trim();
                if (!double.TryParse(command.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out var value)) return "?";
                switch (name)
                {
                    case "PS 1.0":
                        if (value < 0 || value > 100) return "?";
                        _setPercent = value;
                        return "PS " + _setPercent.ToString(CultureInfo.CurrentCulture);
                    case "SP1.0": _proportionalGain = value; return "SP " + value.ToString(CultureInfo.CurrentCulture);
                    case "SI1.0": _integralGain = value; return "SI " + value.ToString(CultureInfo.CurrentCulture);
                    default: return "?";
                }
            }

            switch (command)
            {
                case "T 1.0 ? 1": return "T CORDIS-STANDIN";
                case "U 1.0 ? 1": return "U " + _serial;
                case "SP1.0 ? 1": return "SP " + _proportionalGain.ToString(CultureInfo.CurrentCulture);
                case "SI1.0 ? 1": return "SI " + _integralGain.ToString(CultureInfo.CurrentCulture);
                case "OS 1.0 ? 1": return "OS " + _setPercent.ToString(CultureInfo.CurrentCulture);
                case "PS 1.0 ? 1": return "PS " + _setPercent.ToString(CultureInfo.CurrentCulture);
                default: return "?";
            }
        }
    }
}
