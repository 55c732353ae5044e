// Starts the workstation stand-in (see Workstation.cs) until the process is stopped:
//   mono WorkstationServer.exe [--port 6271] [--state Idle] [--position LOWERED] [--tool AmbientTissueGripper]
//                              [--temperature-a 37] [--temperature-b 37]
using System;
using System.Globalization;
using System.Threading;

namespace WorkstationServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 6271;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") { port = int.Parse(args[i + 1]); }
            }

            var workstation = new Workstation(port);
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--port": break;
                    case "--state": workstation.BoatState = value; break;
                    case "--position": workstation.BoatPosition = value; break;
                    case "--tool": workstation.Tool = value; break;
                    case "--temperature-a": workstation.TemperatureA = double.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--temperature-b": workstation.TemperatureB = double.Parse(value, CultureInfo.InvariantCulture); break;
                    default: Console.Error.WriteLine("Unknown option " + args[i]); return;
                }
            }

            workstation.Start();
            Console.WriteLine("Workstation stand-in serving " + workstation.Uri);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
