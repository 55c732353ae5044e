/*
 * Runs an application update as soon as the window is built, mirrors its progress in a bar, then
 * shuts the app down with exit code 1 on success or -1 after showing the error. The user cannot
 * close the window meanwhile.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using Squirrel;

namespace UpdateZENSAZA
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Needs InitializeComponent first so the progress bar exists; it is not awaited, so
            // the constructor returns while the update runs.
            ApplyUpdates();
        }

        async void ApplyUpdates()
        {
            string urlBase = "https://updates.vendor.example/squirrel_internal";
            string appName = "ZENSAZAAppInternal";

            using (UpdateManager uMgr = new UpdateManager(urlBase, appName))
            {
                try
                {
                    // Progress is passed through the Dispatcher because the callback may run off
                    // the UI thread.
                    await uMgr.UpdateApp(progress => this.Dispatcher.Invoke(new Action(() => _progressBar.Value = progress)));
                    App.Current.Shutdown(1);
                }
                catch (AggregateException ae)
                {
                    // One message box per inner exception, all shown before the failure exit.
                    foreach (var ex in ae.InnerExceptions)
                    {
                        this.Dispatcher.Invoke(new Action(() => MessageBox.Show(ex.Message, "ZENSAZA Update Failed")));
                    }
                    App.Current.Shutdown(-1);
                }
                catch (Exception ex)
                {
                    this.Dispatcher.Invoke(new Action(() => MessageBox.Show(ex.Message, "ZENSAZA Update Failed")));
                    App.Current.Shutdown(-1);
                }
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true; //disable closing
        }
    }
}
