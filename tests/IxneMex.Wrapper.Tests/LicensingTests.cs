/*
 * Runs licensing calls with the config home redirected to a fresh temporary folder, and drives the
 * licensing dialog through RunClosingDialog, which closes it and reports its title. Refusal is
 * checked three ways: VerifyLicense returns false, CheckInLicense returns false and leaves stored
 * data alone, and the program's Main returns 1 with a message on standard error.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using IxneMex.Wrapper;
using Xunit;

namespace IxneMex.Wrapper.Tests
{
    // Needs an X display (xvfb-run): the licensing dialog is a WinForms form.
    public class LicensingTests : IDisposable
    {
        /// <summary>
        /// A new folder name per test instance, so tests never share licence data.
        /// </summary>
        private readonly string _appData = Path.Combine(Path.GetTempPath(), "ixnemex-tests-" + Guid.NewGuid().ToString("N"));

        public LicensingTests()
        {
            // ApplicationData on Mono is XDG_CONFIG_HOME: keep the licence folders out of the user's own.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _appData);
        }

        public void Dispose()
        {
            Directory.Delete(_appData, true);
        }

        [Fact]
        public void VerifyLicense_IsRefused_AfterShowingTheDialog()
        {
            var licensing = new Licensing("Maker", "Viewer", "2.1", "127.0.0.1:8080", "Viewer", "");

            Assert.False(RunClosingDialog(licensing.VerifyLicense, out var dialogTitle));
            Assert.Equal("Viewer Software Licensing", dialogTitle);
        }

        [Fact]
        public void CheckInLicense_IsRefused_AndKeepsTheLocalLicence()
        {
            // The folder is built from the same three values given to Licensing; the property is
            // stored there before check-in and read back after it.
            var folder = Path.Combine(_appData, "Maker", "Viewer", "2.1");
            var licensing = new Licensing("Maker", "Viewer", "2.1", "127.0.0.1:8080", "Viewer", "");
            new ZensazaProperties(folder).setProperty("licenseData", "stored");

            Assert.False(licensing.CheckInLicense());
            Assert.Equal("stored", new ZensazaProperties(folder).getProperty("licenseData"));
        }

        [Fact]
        public void Start_StopsWithNonZeroCode_WhenTheLicenceIsRefused()
        {
            var error = new StringWriter();
            var consoleError = Console.Error;
            // Standard error is captured so the refusal message can be checked, and it is restored
            // in finally even when an assert fails.
            Console.SetError(error);
            try
            {
                Assert.Equal(1, RunClosingDialog(ZENSAZA.Program.Main, out var dialogTitle));
                Assert.Equal("ZENSAZA Software Licensing", dialogTitle);
            }
            finally
            {
                Console.SetError(consoleError);
            }

            Assert.Contains("not licensed", error.ToString());
        }

        // Runs the call on its own STA thread, where a timer presses the dialog's Close button as a user would.
        // Fails rather than hangs when the call does not return.
        private static T RunClosingDialog<T>(Func<T> call, out string dialogTitle)
        {
            var result = default(T);
            string title = null;
            Exception error = null;
            var thread = new Thread(() =>
            {
                // A WinForms timer ticks only while this thread pumps messages, as a shown dialog
                // does; each tick looks for a visible FormLicensing, keeps its title and clicks
                // its only button.
                using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
                {
                    timer.Tick += (sender, e) =>
                    {
                        var form = Application.OpenForms.OfType<FormLicensing>().FirstOrDefault(f => f.Visible);
                        if (form != null)
                        {
                            title = form.Text;
                            form.Controls.OfType<Button>().Single().PerformClick();
                        }
                    };
                    timer.Start();
                    try
                    {
                        // The result or exception is stored in captured variables that the test
                        // thread reads only after Join.
                        result = call();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                }
            }) { IsBackground = true };
            // WinForms forms need a single-threaded apartment, and as a background thread it will
            // not keep the process alive if it is still stuck after the timeout.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            // The 60 second limit turns a dialog that never closes into a failed assert;
            // dialogTitle stays null when no dialog was seen.
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "the licensing dialog was not closed");
            if (error != null)
            {
                throw error;
            }

            dialogTitle = title;
            return result;
        }
    }
}
