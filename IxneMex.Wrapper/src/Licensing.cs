/*
 * Validates the product identity and licensing settings, then creates a per-user directory under
 * ApplicationData that backs a ZensazaProperties store. Each public call builds a new store from
 * that directory and writes the endpoint into its licenseServer property. VerifyLicense first
 * tries Protection.verify on the stored licenseData and shows the licensing dialog only if that
 * fails. CheckInLicense calls Protection.checkinLicense against a service URL built from the
 * endpoint and, on success, empties licenseData.
 */
using System;
using System.IO;
using System.Windows.Forms;
using IxneMex.General;
using IxneMex.License;

namespace IxneMex.Wrapper
{
    public sealed class Licensing
    {
        private readonly string _licensingEndPoint;

        private readonly string _metadata;

        private readonly DirectoryInfo _licenseFileDirectory;

        private readonly string _product;

        private readonly string _licenseFilePath;

        public Licensing(string manufacturer, string product, string version, string licensingEndPoint, string metadata, string licenseFilePath)
        {
            // Fields are assigned before validation, but any failed check throws, so no instance
            // is created with bad arguments. licenseFilePath is never checked, and the form
            // ignores it when it is blank.
            _licensingEndPoint = licensingEndPoint;
            _metadata = metadata;
            _product = product;
            _licenseFilePath = licenseFilePath;

            if (string.IsNullOrWhiteSpace(manufacturer))
            {
                throw new ArgumentNullException("manufacturer");
            }

            if (string.IsNullOrWhiteSpace(_product))
            {
                throw new ArgumentNullException("product");
            }

            if (string.IsNullOrWhiteSpace(version))
            {
                throw new ArgumentNullException("version");
            }

            // Only null is rejected here, so an empty endpoint passes, unlike the other required
            // strings.
            if (_licensingEndPoint == null)
            {
                throw new ArgumentNullException("licensingEndPoint");
            }

            if (string.IsNullOrWhiteSpace(_metadata))
            {
                throw new ArgumentNullException("metadata");
            }

            // Building the object has a disk side effect, because the directory tree is created
            // here and not on first use.
            _licenseFileDirectory = CreateLicenseFileDirectory(product, version, manufacturer);
        }

        /// <summary>
        /// Creates each missing level in turn. For example, manufacturer "M", product "P" and
        /// version "2.1" give ApplicationData\M\P\2.1, and that deepest directory is returned.
        /// </summary>
        private static DirectoryInfo CreateLicenseFileDirectory(string product, string version, string manufacturer)
        {
            var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), manufacturer);

            if (!Directory.Exists(appData))
            {
                Directory.CreateDirectory(appData);
            }

            var productDirectory = Path.Combine(appData, product);

            if (!Directory.Exists(productDirectory))
            {
                Directory.CreateDirectory(productDirectory);
            }

            var versionDirectory = Path.Combine(productDirectory, version);

            if (!Directory.Exists(versionDirectory))
            {
                Directory.CreateDirectory(versionDirectory);
            }

            return new DirectoryInfo(versionDirectory);
        }

        public bool VerifyLicense()
        {
            // The store is rebuilt on every call, so the endpoint set next is applied again each
            // time.
            var properties = new ZensazaProperties(_licenseFileDirectory.FullName);
            properties.setProperty("licenseServer", _licensingEndPoint);

            var protection = new Protection();
            // A successful check returns true without showing any UI.
            if (protection.verify(properties.getProperty("licenseData"), _metadata))
            {
                return true;
            }

            // The using block disposes the form once the modal dialog closes. True is returned
            // only when the control reported a license at close.
            using (var form = new FormLicensing(properties, _product, _metadata, _licenseFilePath))
            {
                return form.ShowDialog() == DialogResult.Yes;
            }
        }

        public bool CheckInLicense()
        {
            var properties = new ZensazaProperties(_licenseFileDirectory.FullName);
            properties.setProperty("licenseServer", _licensingEndPoint);

            // This form is never shown; it is created only for its Icon, which the wait dialog
            // passed below uses.
            var form = new FormLicensing(properties, _product, _metadata, _licenseFilePath);

            var protection = new Protection();
            if (!protection.checkinLicense("http://" + _licensingEndPoint + "/axis/services/LicenseService?wsdl", properties.getProperty("licenseHolderCode"),
                                           protection.getMachineIdentifier(), properties, new WaitDialogSingleton(form.Icon), _product))
            {
                return false;
            }

            // After a successful check-in, a later VerifyLicense passes an empty licenseData to
            // Protection.verify.
            properties.setProperty("licenseData", String.Empty);

            return true;
        }
    }
}
