// Stand-in for the motor control REST service (MotorControllerClient, part 011): /Motor/OEM/<Op>/<device>/<axis>/...
// Ping, IsBusy, GetPosition (GET, in the unit of the axis's last absolute move); Home, SetVelocity, SetRunCurrent, MoveAbsolute (POST). Each device/axis keeps
// its position, velocity and run current; a move runs at the axis velocity and the axis is busy until it ends.
// Unknown devices or bad values answer an error body (Message, ExceptionMessage) as the client reads it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;

namespace ServiceStandIns
{
    public sealed class MotorServiceStandIn : HttpStandIn
    {
        private const double StepsPerMillimeter = 100;
        private readonly Dictionary<string, Axis> _axes = new Dictionary<string, Axis>();

        private sealed class Axis
        {
            public double From, To, Velocity = 10000, RunCurrent;   // steps, steps/s
            public bool Millimeters;                                  // the unit of the last absolute move, in which the position is read
            public DateTime Start, End;
            public double Position => DateTime.UtcNow >= End ? To : From + (To - From) * (DateTime.UtcNow - Start).TotalSeconds / (End - Start).TotalSeconds;
            public bool Busy => DateTime.UtcNow < End;
        }

        public MotorServiceStandIn(int port, IEnumerable<string> devices, int axesPerDevice = 4) : base(port)
        {
            foreach (var device in devices)
                for (int axis = 0; axis < axesPerDevice; axis++)
                    _axes[device + "/" + axis] = new Axis();
        }

        protected override string Handle(HttpListenerRequest request, string body, out int status, ref string contentType)
        {
            var parts = request.Url.AbsolutePath.Trim('/').Split('/');
            status = 200;
            if (parts.Length < 3 || parts[0] != "Motor" || parts[1] != "OEM")
                return Error(404, "no such resource", out status);
            string op = parts[2];
            if (op == "Ping")
                return "true";
            if (parts.Length < 5)
                return Error(400, "device and axis required", out status);
            Axis axis;
            lock (Sync)
            {
                if (!_axes.TryGetValue(parts[3] + "/" + parts[4], out axis))
                    return Error(404, $"unknown motor {parts[3]} axis {parts[4]}", out status);
                bool post = request.HttpMethod == "POST";
                switch (op)
                {
                    case "IsBusy" when !post:
                        return axis.Busy ? "true" : "false";
                    case "GetPosition" when !post:
                        return Text(axis.Millimeters ? axis.Position / StepsPerMillimeter : axis.Position);
                    case "Home" when post:
                        return Move(axis, 0) ? "true" : Error(409, "axis is busy", out status);
                    case "SetVelocity" when post && parts.Length >= 7:
                        double velocity = Number(parts[5]);
                        if (velocity <= 0)
                            return Error(400, "velocity must be positive", out status);
                        axis.Velocity = parts[6] == "MillimetersPerSec" ? velocity * StepsPerMillimeter : velocity;
                        return Text(velocity);
                    case "SetRunCurrent" when post && parts.Length >= 6:
                        axis.RunCurrent = Number(parts[5]);
                        return string.Empty;
                    case "MoveAbsolute" when post && parts.Length >= 7:
                        bool millimeters = parts[6] == "millimeters";
                        if (!Move(axis, Number(parts[5]) * (millimeters ? StepsPerMillimeter : 1)))
                            return Error(409, "axis is busy", out status);
                        axis.Millimeters = millimeters;
                        return Text(Number(parts[5]));
                }
            }
            return Error(405, $"{request.HttpMethod} {op} not supported", out status);
        }

        private static bool Move(Axis axis, double target)
        {
            if (axis.Busy)
                return false;
            axis.From = axis.Position;
            axis.To = target;
            axis.Start = DateTime.UtcNow;
            axis.End = axis.Start + TimeSpan.FromSeconds(Math.Abs(target - axis.From) / axis.Velocity);
            return true;
        }

        private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

        private static string Text(double value) => value.ToString(CultureInfo.InvariantCulture);

        private static string Error(int code, string message, out int status)
        {
            status = code;
            return Newtonsoft.Json.JsonConvert.SerializeObject(new { Message = "The request failed.", ExceptionMessage = message });
        }
    }
}
