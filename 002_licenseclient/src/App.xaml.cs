using System.Linq;
using System.Windows;

namespace license_client
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Creates the main window, shows the stored state and runs the requests given on the
        /// command line (/get, /update, /release, /test, /silent, /verysilent).
        /// </summary>
        /// <param name="sender">Sender of this event</param>
        /// <param name="e">Arguments from the sender, holding the command line</param>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            MainWindow mainWindow = new MainWindow();
            mainWindow.CheckInstallationJson();
            mainWindow.ReadSettingsFile();
            mainWindow.UpdateLicenseStatus();

            string[] args = e.Args.Select(iArg => iArg.ToLowerInvariant()).ToArray();
            if (args.Contains("/silent") || args.Contains("/verysilent"))
            {
                // Silent runs stay hidden and end through MainWindow_Closing after the request.
                mainWindow.SetSilent();
                mainWindow.SetShutDown();
                if (args.Contains("/verysilent"))
                {
                    mainWindow.SetVerySilent();
                }
            }
            else
            {
                mainWindow.Show();
            }

            if (args.Contains("/update"))
            {
                mainWindow.SetModeUpdate();
            }
            if (args.Contains("/get") || args.Contains("/update"))
            {
                mainWindow.GetLicense(mainWindow.LicenseInput.Text, mainWindow.SublicenseInput.Text, mainWindow.CustomerInput.Text);
            }
            else if (args.Contains("/release"))
            {
                mainWindow.ReleaseLicense(mainWindow.SublicenseInput.Text);
            }
            else if (args.Contains("/test"))
            {
                mainWindow.ConnectionTest();
            }
        }
    }
}
