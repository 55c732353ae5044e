// Stand-in for IxneMex.License.LicensingControl of the IxneMex licensing library (not served by any registry).
// Only the members part 017 calls. It shows what it was given and never licenses: IsLicensed is always false.
using System.Windows.Forms;
using IxneMex.General;

namespace IxneMex.License
{
    public class LicensingControl : UserControl
    {
        private readonly Label _label = new Label { Dock = DockStyle.Fill };

        public LicensingControl()
        {
            Controls.Add(_label);
        }

        public bool IsAgreementHandledElsewhere { get; set; }

        public string LicensingEmailAddress { get; set; }

        public string ManualLicenseUrl { get; set; }

        public string ProductKeySuffix { get; set; }

        public bool ShowInternalLicenseServerOption { get; set; }

        public string[] RequiredMetaData { get; set; }

        public string LicenseFilePath { get; set; }

        public bool IsLicensed
        {
            get { return false; }
        }

        public void init(PropertiesBase properties, WaitDialogSingleton waitDialog, string productName)
        {
            _label.Text = "Product: " + productName
                          + "\nLicence server: " + properties.getProperty("licenseServer")
                          + "\nRequired metadata: " + string.Join(", ", RequiredMetaData ?? new string[0])
                          + "\nLicence file: " + LicenseFilePath
                          + "\nMachine identifier: " + new Protection().getMachineIdentifier()
                          + "\n\nNot licensed: this build has only a stand-in of the licensing library, which refuses every licence.";
        }
    }
}
