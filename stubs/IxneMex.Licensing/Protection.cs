// Stand-in for IxneMex.License.Protection of the IxneMex licensing library (not served by any registry).
// Only the members part 017 calls. It refuses every licence: verify and checkinLicense always return false.
using IxneMex.CloudLicense;
using IxneMex.General;

namespace IxneMex.License
{
    public class Protection
    {
        public bool verify(string licenseData, string metadata)
        {
            return false;
        }

        public bool checkinLicense(string licenseServiceUrl, string licenseHolderCode, string machineIdentifier, PropertiesBase properties,
                                   WaitDialogSingleton waitDialog, string productName)
        {
            return false;
        }

        public string getMachineIdentifier()
        {
            return CloudProtection.CloudMachineIdentifier();
        }
    }
}
