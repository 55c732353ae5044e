// Starts the GPIO service stand-in (see GpioServiceStandIn.cs) until the process is stopped:
//   mono GpioServer.exe [--port 5010] [--system-id GPIO-1] [--device ID:DI:DO:AI:AO]...
// Each --device adds a board with that many digital inputs, digital outputs, analog inputs and analog outputs
// (default: one board "GPIO-1-IO" with 16:16:8:8).
using System;
using System.Threading;

namespace GpioServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 5010;
            string systemId = "GPIO-1";
            var server = new GpioServiceStandIn();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--port": port = int.Parse(value); break;
                    case "--system-id": systemId = value; break;
                    case "--device":
                        var parts = value.Split(':');
                        server.AddDevice(parts[0], int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]), int.Parse(parts[4]));
                        break;
                    default: Console.Error.WriteLine("Unknown option " + args[i]); return;
                }
            }
            if (server.DeviceCount == 0)
                server.AddDevice("GPIO-1-IO", 16, 16, 8, 8);

            server.SystemId = systemId;
            server.Start(port);
            Console.WriteLine("GPIO service stand-in serving http://127.0.0.1:" + port + "/GraphQL");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
