using System;
using System.Configuration;
using IxneMex.Wrapper;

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

            return 0;
        }
    }
}
