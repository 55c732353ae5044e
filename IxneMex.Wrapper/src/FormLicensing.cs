/*
 * A fixed dialog that hosts a LicensingControl above a Close button. The main constructor checks
 * its inputs, sets the title and the control's required metadata and optional license file path,
 * and then initialises the control. Closing the dialog turns the control's IsLicensed state into
 * DialogResult.Yes or No, which callers read from ShowDialog.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using IxneMex.General;
using IxneMex.License;

namespace IxneMex.Wrapper
{
    public sealed class FormLicensing : Form
    {
        private LicensingControl _licensingControl;

        private Button _buttonClose;

        private IContainer components = null;

        public FormLicensing()
        {
            // This constructor throws InvalidOperationException whenever DesignMode is false, so
            // runtime code must use the parameterised constructor.
            if ((!DesignMode))
            {
                throw new InvalidOperationException("This constructor is only available in design mode.");
            }

            InitializeComponent();
        }

        public FormLicensing(PropertiesBase properties, string productName, string metadata, string licenseFilePath)
        {
            if (properties == null)
            {
                throw new ArgumentNullException("properties");
            }

            if (string.IsNullOrWhiteSpace(productName))
            {
                throw new ArgumentNullException("productName");
            }

            InitializeComponent();

            Text = productName + " Software Licensing";

            // The single metadata string is wrapped in a one-element array, so a null metadata
            // gives an array holding one null.
            _licensingControl.RequiredMetaData = new[] {metadata};

            if (!string.IsNullOrWhiteSpace(licenseFilePath))
            {
                _licensingControl.LicenseFilePath = licenseFilePath;
            }

            // This call comes after InitializeComponent, so Icon is already loaded from resources,
            // and after RequiredMetaData and LicenseFilePath are set on the control.
            _licensingControl.init(properties, new WaitDialogSingleton(Icon), productName);
        }

        private void _buttonClose_Click(object sender, EventArgs e)
        {
            // Licensing.VerifyLicense treats only Yes as success.
            DialogResult = (_licensingControl.IsLicensed ? DialogResult.Yes : DialogResult.No);
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormLicensing));
            this._licensingControl = new IxneMex.License.LicensingControl();
            this._buttonClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // _licensingControl
            // 
            this._licensingControl.IsAgreementHandledElsewhere = false;
            this._licensingControl.LicensingEmailAddress = null;
            this._licensingControl.Location = new System.Drawing.Point(12, 12);
            this._licensingControl.ManualLicenseUrl = null;
            this._licensingControl.MinimumSize = new System.Drawing.Size(467, 499);
            this._licensingControl.Name = "_licensingControl";
            this._licensingControl.ProductKeySuffix = null;
            this._licensingControl.ShowInternalLicenseServerOption = true;
            this._licensingControl.Size = new System.Drawing.Size(467, 499);
            this._licensingControl.TabIndex = 0;
            // 
            // _buttonClose
            // 
            this._buttonClose.Location = new System.Drawing.Point(402, 366);
            this._buttonClose.Name = "_buttonClose";
            this._buttonClose.Size = new System.Drawing.Size(75, 23);
            this._buttonClose.TabIndex = 2;
            this._buttonClose.Text = "Close";
            this._buttonClose.UseVisualStyleBackColor = true;
            this._buttonClose.Click += new System.EventHandler(this._buttonClose_Click);
            // 
            // FormLicensing
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(491, 403);
            this.Controls.Add(this._buttonClose);
            this.Controls.Add(this._licensingControl);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormLicensing";
            this.Text = "Software Licensing";
            this.ResumeLayout(false);
        }
    }
}
