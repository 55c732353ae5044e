// Starts one dispenser stand-in from the command line:
//   mono DispenserStandIns.exe festo|cordis|allmotion|vipro HOST:PORT
// festo listens on UDP, the others on TCP. It runs until killed.
using System;
using System.Net;
using System.Threading;

namespace DispenserStandIns
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: DispenserStandIns festo|cordis|allmotion|vipro HOST:PORT");
                return 2;
            }

            var colon = args[1].LastIndexOf(':');
            var endPoint = new IPEndPoint(IPAddress.Parse(args[1].Substring(0, colon)), int.Parse(args[1].Substring(colon + 1)));
            IDisposable standIn;
            switch (args[0])
            {
                case "festo": standIn = new FestoStandIn(endPoint); break;
                case "cordis": standIn = new CordisStandIn(endPoint); break;
                case "allmotion": standIn = new AllMotionDispenserStandIn(endPoint); break;
                case "vipro": standIn = new ViproStandIn(endPoint); break;
                default:
                    Console.Error.WriteLine("unknown stand-in " + args[0]);
                    return 2;
            }

            Console.WriteLine($"{args[0]} stand-in on {args[1]}");
            using (standIn) Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
