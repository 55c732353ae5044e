// Starts the pick-and-place path server stand-in (see PathServer.cs) until the process is stopped:
//   mono PickAndPlaceServer.exe [--port 5000]
// Part 011 reaches it through a robot name of the form 127.0.0.1:5000.
using System;
using System.Threading;

namespace PickAndPlaceServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 5000;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") { port = int.Parse(args[i + 1]); }
                else { Console.Error.WriteLine("Unknown option " + args[i]); return; }
            }

            var server = new PathServer(port);
            server.Start();
            Console.WriteLine("Pick-and-place path server stand-in serving 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
