// Starts the service stand-ins on 127.0.0.1 until Enter or end of input:
// mono ServiceStandIns.exe [--motor 5030] [--airknife 5031] [--explorir 5032] [--imager 5033] [--gantry 5034]
//   [--incell 5035] [--incell-root DIR] [--motors M1,M2] [--boards 1,2] [--imagers IMAGER_1] [--bays shuttle_bay_6]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace ServiceStandIns
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var o = new Dictionary<string, string>
            {
                ["motor"] = "5030", ["airknife"] = "5031", ["explorir"] = "5032", ["imager"] = "5033", ["gantry"] = "5034",
                ["incell"] = "5035", ["incell-root"] = ".", ["motors"] = "M1", ["boards"] = "1", ["imagers"] = "IMAGER_1",
                ["bays"] = "shuttle_bay_6",
            };
            for (int i = 0; i + 1 < args.Length; i += 2)
                o[args[i].TrimStart('-')] = args[i + 1];
            var list = new Func<string, string[]>(k => o[k].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            var all = new List<IDisposable>
            {
                new MotorServiceStandIn(int.Parse(o["motor"]), list("motors")),
                new AirKnifeStandIn(int.Parse(o["airknife"])),
                new ExplorIrStandIn(int.Parse(o["explorir"]), list("boards").Select(int.Parse)),
                new ImagerStandIn(int.Parse(o["imager"]), list("imagers")),
                new GantryStandIn(int.Parse(o["gantry"]), list("bays"), TimeSpan.FromSeconds(2)),
                new InCellServiceStandIn(int.Parse(o["incell"]), o["incell-root"], new[] { IPAddress.Loopback }),
            };
            Console.WriteLine("stand-ins running: motor {0}, air knife {1}, ExplorIR {2}, imager {3}, gantry {4}, InCell {5}",
                o["motor"], o["airknife"], o["explorir"], o["imager"], o["gantry"], o["incell"]);
            if (Console.In.ReadLine() == null)
                Thread.Sleep(Timeout.Infinite);
            all.ForEach(s => s.Dispose());
        }
    }
}
