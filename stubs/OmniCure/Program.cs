// Starts the OmniCure LX500 stand-in (see Lx500StandIn.cs) until the process is stopped:
//   mono OmniCure.exe [--port 5070] [--heads 1] [--max-irradiance 10]
// It serves the LX500's CR-terminated lines over TCP on 127.0.0.1 (not a serial port: Mono 6.8 cannot open a
// pseudo-terminal as one). While running, "fault HEAD BITS" on standard input sets a head's fault bits.
using System;
using System.Globalization;
using System.Threading;

namespace OmniCureStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 5070, heads = 1;
            float maximum = 10f;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--heads": heads = int.Parse(args[i + 1]); break;
                    case "--max-irradiance": maximum = float.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                    default: Console.Error.WriteLine("Unknown option " + args[i]); return;
                }
            }
            var device = new Lx500StandIn(heads, maximum);
            device.Start(port);
            Console.WriteLine("OmniCure LX500 stand-in on 127.0.0.1:" + device.Port);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 3 && parts[0] == "fault")
                    device.SetHeadFault(int.Parse(parts[1]), int.Parse(parts[2]));
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
