using System;
using System.Configuration;
using System.Threading;
using IxneMex.Wrapper;
using QuaviDex.Basic;
using QuaviDex.Basic.Automation;

namespace ZENSAZA
{
    public static class Program
    {
        [STAThread]
        public static int Main()
        {
            var settings = ConfigurationManager.AppSettings;

            var licensing = new Licensing(settings["Manufacturer"], settings["Product"], settings["Version"], settings["LicensingEndPoint"],
                                          settings["Metadata"], settings["LicenseFilePath"]);
            if (!licensing.VerifyLicense())
            {
                Console.Error.WriteLine(settings["Product"] + " is not licensed on this machine; it stops.");
                return 1;
            }

            // The other parts are created and started here, after the licence gate, as each comes in.

            // QuaviDex Basic on the board its settings name (the stand-in board here: discovery needs WMI),
            // served to automation clients until stopped.
            IGCodeInterpreter board = new QuaviDexBoard.StubBoard(settings["QuaviDexBoardDrive"]);
            var basic = new QuaviDexBasic(board);
            using (var host = new AutomationHost(basic))
            {
                string project = null;
                host.OpenZensazaProjectFileRequested += path => project = path;
                host.StartPrintRequested += () => basic.RunAsync(project);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }

            return 0;
        }
    }
}
