// Starts the light-sensor service stand-in (see LightSensorStandIn.cs) until the process is stopped:
//   mono LightSensorServer.exe [--port 5056] [--sensor ID:MIN:MAX[:IRRADIANCE]]...
// The default port is the calibration's default ServicePort; with no --sensor, one sensor "ILT" (0..10, seeing 0).
// While running, a line "ID IRRADIANCE" on standard input sets the irradiance that sensor sees.
using System;
using System.Globalization;
using System.Threading;

namespace LightSensorServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 5056;
            var server = new LightSensorStandIn();
            bool any = false;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--sensor":
                        var parts = args[i + 1].Split(':');
                        server.AddSensor(parts[0], Parse(parts[1]), Parse(parts[2]));
                        if (parts.Length > 3)
                            server.SetIrradiance(parts[0], Parse(parts[3]));
                        any = true;
                        break;
                    default: Console.Error.WriteLine("Unknown option " + args[i]); return;
                }
            }
            if (!any)
                server.AddSensor("ILT", 0, 10);

            server.Start(port);
            Console.WriteLine("Light-sensor service stand-in serving http://127.0.0.1:" + port + "/graphql");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                    server.SetIrradiance(parts[0], Parse(parts[1]));
            }
            Thread.Sleep(Timeout.Infinite);
        }

        private static float Parse(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }
}
