using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Navigation;
using System.Globalization;
using System.ComponentModel;
using System.Windows.Threading;

namespace license_client
{
    /// <summary>
    /// Interaction logic for HelpWindow.xaml
    /// </summary>
    public partial class HelpWindow : Window
    {
        private MainWindow mainWindow = null;
        private SublicenseWindow sublicenseWindow = null;
        private ProxyWindow proxyWindow = null;

        /// <summary>
        /// I18N method to get string values from language files.
        /// </summary>
        /// <param name="iName">Index key</param>
        /// <returns>Index value</returns>
        private string I18N(string iName)
        {
            // Every lookup goes through mainWindow, which the MainWindow, sublicense and proxy
            // constructors set.
            return mainWindow.I18N(iName);
        }

        /// <summary>
        /// Default constructor for HelpWindow.
        /// </summary>
        public HelpWindow()
        {
            // Loads only the XAML; texts, version and centering are not set and mainWindow stays
            // null.
            InitializeComponent();
        }

        /// <summary>
        /// Constructor to initialize the HelpWindow. 
        /// Additionally, it sets the reference to MainWindow for the client.
        /// </summary>
        /// <param name="mainWindow">MainWindow reference</param>
        public HelpWindow(MainWindow mainWindow)
        {
            InitializeComponent();
            this.mainWindow = mainWindow;

            // Must run after InitializeComponent, which creates the named TextBlocks that this
            // assigns to.
            InitializeComponents();
        }

        /// <summary>
        /// Constructor to initialize the HelpWindow. 
        /// Additionally, it sets the reference to SublicenseWindow for the client.
        /// </summary>
        /// <param name="sublicenseWindow">SublicenseWindow reference</param>
        /// <param name="mainWindow">MainWindow reference</param>
        public HelpWindow(SublicenseWindow sublicenseWindow, MainWindow mainWindow)
        {
            InitializeComponent();
            this.sublicenseWindow = sublicenseWindow;
            this.mainWindow = mainWindow;

            InitializeComponents();
        }

        /// <summary>
        /// Constructor to initialize the HelpWindow. 
        /// Additionally, it sets the reference to ProxyWindow for the client.
        /// </summary>
        /// <param name="proxyWindow">ProxyWindow reference</param>
        /// <param name="mainWindow">MainWindow reference</param>
        public HelpWindow(ProxyWindow proxyWindow, MainWindow mainWindow)
        {
            InitializeComponent();
            this.proxyWindow = proxyWindow;
            this.mainWindow = mainWindow;

            InitializeComponents();
        }

        /// <summary>
        /// Helper Method to initialize some components as fast as possible.
        /// </summary>
        private void InitializeComponents()
        {            
            // Title
            Title = I18N("helpLabel");

            // Main Text
            featuresTextBlock.Text = I18N("features");
            licenseClientHeadTextBlock.Text = I18N("licenseClientHead");
            licenseClientBodyTextBlock.Text = I18N("licenseClientBody");
            sublicenseHeadTextBlock.Text = I18N("sublicenseHead");
            sublicenseBodyTextBlock.Text = I18N("sublicenseBody");
            proxyHeadTextBlock.Text = I18N("proxyHead");
            proxyBodyTextBlock.Text = I18N("proxyBody");
            updateHeadTextBlock.Text = I18N("updateHead");
            updateBodyTextBlock.Text = I18N("updateBody");

            // Actually deactivated
            updateHeadTextBlock.Visibility = Visibility.Collapsed;
            // The update texts are still looked up and assigned, but both blocks stay hidden and
            // take no layout space.
            updateBodyTextBlock.Visibility = Visibility.Collapsed;

            // Copyright
            copyrightTextBlock.Text = string.Format(CultureInfo.CurrentCulture, "Copyright © MELNOMEX GmbH {0}", DateTime.Now.Year);

            // Version
            versionTextBlock.Text = "Version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // Center window
            mainWindow.CenterWindowOnScreen(this);
        }

        /// <summary>
        /// Opens the target of the hyperlink.
        /// </summary>
        /// <param name="sender">Sender of this event</param>
        /// <param name="e">Arguments from the sender</param>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The same handler serves the mailto and https links, handing the URI to the shell so
            // the default mail or web program opens it.
            Process.Start(e.Uri.ToString());
        }

        /// <summary>
        /// Closes the window and reopens the parent window.
        /// </summary>
        /// <param name="sender">Sender of this event</param>
        /// <param name="e">Arguments from the sender</param>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Order matters: the sublicense and proxy references are checked first, so mainWindow
            // is shown only when neither was given. Each reference is cleared after Show so the
            // window holds no link to its parent once closed.
            if (sublicenseWindow != null)
            {
                sublicenseWindow.Show();
                sublicenseWindow = null;
            }
            else if (proxyWindow != null)
            {
                proxyWindow.Show();
                proxyWindow = null;
            }
            else
            {
                // Last fallback in this chain, so the window built with a sublicense or proxy
                // reference never reaches it. With the parameterless constructor mainWindow is
                // still null here and closing throws a NullReferenceException.
                mainWindow.Show();
                mainWindow = null;
            }
        }

        /// <summary>
        /// Closes the window if the escape key was pressed.
        /// </summary>
        /// <param name="sender">Sender of this event</param>
        /// <param name="e">Arguments from the sender</param>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Window events
            if (e.Key == Key.Escape)
            {
                // Close raises Closing, so Escape also shows the parent window again.
                Close();
            }
        }
    }
}
