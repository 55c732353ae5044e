// Starts the Epson controller stand-in (see EpsonControllerStandIn.cs) on 127.0.0.1 until the process is stopped:
//   mono EpsonController.exe [--password epson] [--remote 5000] [--spel 5001] [--status 5002] [--health 5003] [--points 5004]
// Operator lines on stdin: "estop on|off", "safeguard on|off", "input <bit> on|off", "status".
using System;
using System.Collections.Generic;
using System.Threading;

namespace EpsonController
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var options = new Dictionary<string, string>
            {
                { "--password", "epson" }, { "--remote", "5000" }, { "--spel", "5001" }, { "--status", "5002" }, { "--health", "5003" }, { "--points", "5004" },
            };
            for (var i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];

            using (var controller = new EpsonControllerStandIn(options["--password"], int.Parse(options["--remote"]), int.Parse(options["--spel"]),
                       int.Parse(options["--status"]), int.Parse(options["--health"]), int.Parse(options["--points"])))
            {
                Console.WriteLine($"Epson controller stand-in on 127.0.0.1: remote {controller.RemotePort}, spel {controller.SpelPort}, " +
                                  $"status {controller.StatusPort}, health {controller.HealthPort}, points {controller.PointsPort}");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var words = line.Trim().ToLowerInvariant().Split(' ');
                    switch (words[0])
                    {
                        case "estop": controller.SetEmergencyStop(words.Length > 1 && words[1] == "on"); break;
                        case "safeguard": controller.SetSafeguard(words.Length > 1 && words[1] == "on"); break;
                        case "input" when words.Length > 2: controller.SetInput(int.Parse(words[1]), words[2] == "on"); break;
                        case "status": Console.WriteLine($"running {controller.Running}, error {controller.ErrorCode}"); break;
                    }
                }
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
