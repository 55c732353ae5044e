// Starts one device stand-in from the command line:
//   mono DeviceStandIns.exe zaber|maestro|ezstepper|pipette HOST:PORT [option]
// option: zaber device address (default 1), maestro device number and channel count (default 12,6),
// ezstepper axis count (default 1). It runs until killed.
using System;
using System.Net;
using System.Threading;

namespace DeviceStandIns
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: DeviceStandIns zaber|maestro|ezstepper|pipette HOST:PORT [option]");
                return 2;
            }

            var colon = args[1].LastIndexOf(':');
            var endPoint = new IPEndPoint(IPAddress.Parse(args[1].Substring(0, colon)), int.Parse(args[1].Substring(colon + 1)));
            var option = args.Length > 2 ? args[2] : null;
            DeviceStandIn standIn;
            switch (args[0])
            {
                case "zaber":
                    standIn = new ZaberStandIn(endPoint, option == null ? 1 : int.Parse(option));
                    break;
                case "maestro":
                    var parts = (option ?? "12,6").Split(',');
                    standIn = new MaestroStandIn(endPoint, byte.Parse(parts[0]), int.Parse(parts[1]));
                    break;
                case "ezstepper":
                    standIn = new EzStepperStandIn(endPoint, option == null ? 1 : int.Parse(option));
                    break;
                case "pipette":
                    standIn = new PipetteStandIn(endPoint);
                    break;
                default:
                    Console.Error.WriteLine($"unknown stand-in '{args[0]}'");
                    return 2;
            }

            Console.WriteLine($"{args[0]} stand-in listening on {endPoint.Address}:{standIn.Port}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
