/*
 * Opens a properties store at the given path and adds a LicenseAcknowledgements node (with
 * "EULARTF" and an empty string) when GetPropertyNames returns null or lacks that name.
 */
using System.Linq;
using IxneMex.General;

namespace IxneMex.Wrapper
{
    public class ZensazaProperties : PropertiesBase
    {
        public ZensazaProperties(string propertiesFilePath)
            : base(propertiesFilePath)
        {
            var names = GetPropertyNames();

            if (names == null || names.All(name => name != "LicenseAcknowledgements"))
            {
                addPropertyNode("LicenseAcknowledgements", "EULARTF", string.Empty);
            }
        }
    }
}
