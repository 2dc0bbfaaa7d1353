/*
 * Runs a WPF window that obtains, stores and releases a per-computer license through an HTTP
 * license server and records each outcome for other programs. Initalize finds a data folder,
 * builds the Ini folder paths from it, picks German or English resources, reads the server address
 * from Server.ini and builds the HttpClient from proxy.json. GetLicense, ReleaseLicense and
 * ConnectionTest mark the window busy, then hand off to async void workers whose finally blocks
 * write Result, ErrCode and ErrMsg into settings.json. License text is decoded from the .li2 file
 * and searched by field name to tell dongle, evaluation and server licenses apart. mResult also
 * becomes the process exit code when the window closes.
 */
using IniParser;
using IniParser.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;
using System.Resources;
using System.Windows.Input;
using System.Reflection;
using System.Windows.Controls;
using System.Net.Http;
using System.Windows.Media;
using System.Net.NetworkInformation;
using System.Linq;

namespace license_client
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IDisposable
    {
        // Global variables initalization ------------- Start -------------------------------
        private string mAppFullVersion = "";
        /// <summary>
        /// Built once in Initalize from the first network interface that is up, as colon-separated
        /// hex pairs, and sent as I_MAC_ADDRESS with every license request.
        /// </summary>
        private string mMacAddress = "";
        /// <summary>
        /// Host name from Dns.GetHostName; sent with license and release requests and shown in the
        /// status bar.
        /// </summary>
        private string mComputerName = "";
        /// <summary>
        /// Base data folder ending in a backslash; every other path in this class is appended to it
        /// with no separator added.
        /// </summary>
        private string mPublicDocPath = "";
        /// <summary>
        /// Server base address from Server.ini or the built-in default; the endpoint properties
        /// below append their paths directly, so the value must end with '/'.
        /// </summary>
        private string mUrlDomain;
        public string UrlLicensesGet { get { return mUrlDomain + "web/site/licenselist"; } }
        public string UrlSublicensesGet { get { return mUrlDomain + "web/site/sublicense-state"; } }
        /// <summary>
        /// Answers the connection test; on success its O_MSG is shown as the server version.
        /// </summary>
        public string UrlVersionGet { get { return mUrlDomain + "web/site/version"; } }
        /// <summary>
        /// Receives the form POST carrying the JSON request built in GetLicense.
        /// </summary>
        private string UrlLicense { get { return mUrlDomain + "web/site/license"; } }
        /// <summary>
        /// Receives the form POST carrying the JSON request built in ReleaseLicenseAsync.
        /// </summary>
        private string UrlLicenseRelease { get { return mUrlDomain + "web/site/release"; } }
        // Globale Variablen ------------
        private string mIniServer = "Server.ini";               // read Server.ini
        /// <summary>
        /// Relative to mPublicDocPath; LicenseFileSave always writes the server license to this
        /// path.
        /// </summary>
        private string mLicenseFileName = "License\\license.li2"; // default location for license file
        /// <summary>
        /// Deleted when a server license is saved; EvalLicenseFound and ServerLicenseFound read
        /// this file instead when mLicenseFile does not exist.
        /// </summary>
        private string mTestLicenseName = "License\\ZZZ_Testlizenz.li2";
        /// <summary>
        /// Normally mPublicDocPath plus mLicenseFileName, but EvalLicenseFound and
        /// ServerLicenseFound can leave it pointing at the test license; LicenseFileSave sets it
        /// back before writing.
        /// </summary>
        private string mLicenseFile = "";                       // final location for license file
        private string mProxyJsonFN = "proxy.json";
        private string mLanguageFile = "Language.ini";
        private string mInstJsonFN = "installation.json";       // installation specific license settings
        /// <summary>
        /// Set by SetSilent, which also hides the window; suppresses ShowInfo message boxes and
        /// makes ConnectionTestAsync skip parsing the server answer.
        /// </summary>
        private bool mIsSilent = false;                         // disable any info messages
        /// <summary>
        /// Suppresses ShowError message boxes unless mIsTalkative is also set; errors are still
        /// logged.
        /// </summary>
        private bool mIsVerySilent = false;                     // disable any info and error messages
        /// <summary>
        /// Each async worker checks this in its finally block and closes the window, which ends the
        /// process with mResult as the exit code.
        /// </summary>
        private bool mIsShutDown = false;                       // in silent mode close client after the request
        /// <summary>
        /// Read from settings.json key IsTalkative ("1" means true); makes ShowDebugInfo show and
        /// log its messages and forces info and error boxes even in silent modes.
        /// </summary>
        private bool mIsTalkative = false;                      // some extra info
        private bool mIsFloatingLicense = false;                // client license can be a floating one, but not used in the first place
        /// <summary>
        /// When true, GetLicense sends an empty I_SUBLICENSE_NO; SaveLicenseDetails stores
        /// UseFloating as "1" only if mIsFloatingLicense is true as well.
        /// </summary>
        private bool mUseAsFloatingLicense = false;             // the client license will be used as floating license on the server side
        private string mSettingsJsonFN = "settings.json";       // stores license-, sublicense-, customer-no, etc.
        /// <summary>
        /// Chosen in Initalize before any message can be shown; I18N and all message texts depend
        /// on it.
        /// </summary>
        private ResourceManager mResMngr;
        /// <summary>
        /// Holds the server's O_ERR text, or "-999" when an answer has no O_ERR; persisted by
        /// SaveResult and SaveLicenseDetails.
        /// </summary>
        private string mErrCode = "";
        private string mErrMsg = "";
        /// <summary>
        /// Values set in this class: 0 nothing done or connection ok, 1 license updated, 2 license
        /// obtained, 3 released, 4 local license deleted, 5 settings file problem, -2 transport or
        /// other exception, -3 server refused.
        /// </summary>
        private int mResult = 0;                                // Error Codes: < 0
        /// <summary>
        /// Only "GET" and "UPDATE" are used; after a successful license request it chooses mResult
        /// 2 or 1.
        /// </summary>
        private string mMode = "GET";
        /// <summary>
        /// If this file exists with a USER section, SaveLicenseDetails mirrors license, sublicense
        /// and customer numbers into it.
        /// </summary>
        private string mLicenseIniFile = "License2C.ini";
        /// <summary>
        /// Created by CheckProxyFile at the end of Initalize and used for every request; released
        /// by Dispose.
        /// </summary>
        private HttpClient mInternet;
        /// <summary>
        /// Values of the Type field in proxy.json; CheckProxyFile compares only against cAutoProxy.
        /// </summary>
        public const int cNoProxy = 0;
        public const int cUseProxy = 1;
        public const int cAutoProxy = 2;
        public const string ApplicationNo = "10000";
        /// <summary>
        /// The async workers set this late, so it is final only after their finally blocks have
        /// run.
        /// </summary>
        public int Result { get { return mResult; } }
        public string SettingsJsonFile { get { return mSettingsJsonFN; } }
        /// <summary>
        /// Makes the next request worker close the window when it finishes.
        /// </summary>
        public void SetShutDown() { this.mIsShutDown = true; }
        public void SetModeUpdate() { this.mMode = "UPDATE"; }
        public bool IsModeUpdate() { return this.mMode == "UPDATE"; }
        /// <summary>
        /// Looks the name up in the German or English resource set chosen in Initalize.
        /// </summary>
        public string I18N(string iName) { return mResMngr.GetString(iName); }
        public HttpClient InternetClient { get { return this.mInternet; } }

        /// <summary>
        /// False until Initalize finishes and while a request runs (StartSync sets false, StopSync
        /// sets true); GetLicense and ReleaseLicense do nothing while it is false.
        /// </summary>
        public bool IsReady { get; set; }

        /// <summary>
        /// Centers the specified window on the screen.
        /// </summary>
        /// <param name="window">The window to center.</param>
        public void CenterWindowOnScreen(Window window)
        {
            // WPF applies WindowStartupLocation only when the window is first shown, so this call
            // matters only before Show.
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        public void SetSilent()
        {
            // Info messages are suppressed from here on; errors still appear unless SetVerySilent
            // is called too.
            this.mIsSilent = true;
            this.Hide();
        }
        public void SetVerySilent()
        {
            // Does not hide the window; it only stops error message boxes.
            this.mIsVerySilent = true;
        }

        /// <summary>
        /// Saves program status to library settings file.
        /// </summary>
        private void SaveResult()
        {
            // ShowDebugInfo shows this only when mIsTalkative is set.
            ShowDebugInfo("Writing result: " + this.SettingsJsonFile);
            // Only an existing settings.json is updated, so with no file the outcome of a request
            // is not persisted; GetLicense creates the file beforehand through SaveLicenseDetails.
            if (File.Exists(mSettingsJsonFN))
            {
                try
                {
                    JObject json = JObject.Parse(File.ReadAllText(mSettingsJsonFN));
                    // Timestamp in day.month.year hours:minutes:seconds form; Result is stored as
                    // text, e.g. "-3".
                    json["Last"] = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                    json["Result"] = mResult.ToString();
                    json["ErrCode"] = mErrCode;
                    // Line breaks become spaces so the stored message stays on one line.
                    json["ErrMsg"] = mErrMsg.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
                    string librarySettings = JsonConvert.SerializeObject(json, Newtonsoft.Json.Formatting.Indented);
                    File.WriteAllText(mSettingsJsonFN, librarySettings);
                }
                catch (Exception)
                {
                    // A file that fails to parse is backed up and deleted, and mResult becomes 5.
                    SettingsFileCorrupt();
                }
            }
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // The close is never cancelled; the application exits with mResult as its code, e.g. 3
            // after a successful release.
            e.Cancel = false;
            Application.Current.Shutdown(this.mResult);
        }
        // Global variables initalization --------------- END -------------------------------
        #region constructor

        /// <summary>
        /// Window initialization. 
        /// </summary>
        public MainWindow()
        {
            // Must run first: it calls InitializeComponent, which creates the named controls, and
            // sets mResMngr, both used by the following lines.
            Initalize();
            Closing += MainWindow_Closing;
            Title = I18N("ProgramName");
            fileMenu.Header = I18N("fileMenu");
            exitMenu.Header = I18N("exitMenu");
            settingsMenu.Header = I18N("settingsMenu");
            proxyMenuItem.Header = I18N("proxyMenuItem");
            connectiontestMenuItem.Header = I18N("connectionButton");
            helpMenuItem.Header = I18N("helpMenuItem");
            CustomerLabel.Content = I18N("customerLabel");
            LicenseLabel.Content = I18N("licenseLabel");
            SublicenseLabel.Content = I18N("sublicenseLabel");
            GetLicenseButton.Content = I18N("getLicenseButton");
            SublicenseButton.Content = I18N("sublicenseButton");
            ReleaseLicenseButton.Content = I18N("releaseLicenseButton");
            // The floating check box starts hidden, disabled and unchecked.
            FloatingLicenseCB.Visibility = Visibility.Hidden;
            FloatingLicenseCB.Content = I18N("floatingCB");
            FloatingLicenseCB.IsEnabled = false;
            FloatingLicenseCB.IsChecked = false;
            InfoLeftTextBlock.Text = I18N("infoLeftTextBlock");
            infoRightTextBlock.Text = I18N("infoRightTextBlock");
            ShowDebugInfo("Initialization complete!");
        }
        #endregion

        #region IDisposable member
        ~MainWindow() { Dispose(false); }
        private bool disposedValue = false; // Zur Erkennung redundanter Aufrufe.
        /// <summary>
        /// Both the finalizer and Dispose() dispose the HttpClient; disposedValue makes a second
        /// call do nothing.
        /// </summary>
        protected virtual void Dispose(bool iDisposing)
        {
            if (!disposedValue)
            {
                if (mInternet != null)
                {
                    mInternet.Dispose();
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer would only repeat the work, so it is
            // suppressed.
            GC.SuppressFinalize(this);
        }
        #endregion

        #region private properties

        /// <summary>
        /// Folder name under the common documents folder that holds the client's data.
        /// </summary>
        private const string mAppDir = "ELEKTROMANAGER11";
        /// <summary>
        /// Executable looked up in the Bin folder beside this client's folder; its product version
        /// is sent as I_FULL_VERSION.
        /// </summary>
        private const string mAppName = "ELEKTROMANAGER.exe";
        /// <summary>
        /// Process name checked before a release is allowed.
        /// </summary>
        private const string mProcessNameEM = "ELEKTROMANAGER";
        public string SavedPassword { get; set; } = "";
        public string SavedCustomer { get; set; } = "";
        #endregion

        #region private methods

        /// <summary>
        /// Initalizes Server address, load Language.ini and set up translator (resource manager).
        /// </summary>
        private void Initalize()
        {
            // First choice: the application folder directly under the common documents folder.
            mPublicDocPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments) + "\\" + mAppDir + "\\";
            if (!Directory.Exists(mPublicDocPath))
            {
                // Used only when the first folder does not exist: the same folder name one level
                // deeper, under a fixed subfolder.
                mPublicDocPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments) + "\\RENBERIA\\" + mAppDir + "\\";
            }
            // Relative to the process working directory; a UserDataPath found in its Application
            // section overrides both folders above and is used exactly as written, so it needs a
            // trailing backslash.
            string appIni = "..\\ProgramData\\Product\\Application.ini";
            if (File.Exists(appIni))
            {
                try
                {
                    var parser = new FileIniDataParser();
                    IniData applicationData = parser.ReadFile(appIni);
                    if (applicationData["Application"] != null)
                    {
                        if (applicationData["Application"]["UserDataPath"] != null)
                        {
                            mPublicDocPath = applicationData["Application"]["UserDataPath"];
                        }
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message + Environment.NewLine + appIni, "License Client - ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Shutdown is only requested; the rest of Initalize still runs after this
                    // call.
                    Application.Current.Shutdown();
                }
            }

            mLicenseFile = mPublicDocPath + mLicenseFileName;            // Lizenz-Datei (Dongle oder normale)
            string strIniPath = mPublicDocPath + "Ini\\";
            mIniServer = strIniPath + mIniServer;                       // Server.ini
            mSettingsJsonFN = strIniPath + mSettingsJsonFN;             // settings.json
            mLicenseIniFile = strIniPath + mLicenseIniFile;             // License2C.ini
            mProxyJsonFN = strIniPath + mProxyJsonFN;                   // proxy.json
            mInstJsonFN = strIniPath + mInstJsonFN;                     // installation.json
            // Created so that writes of settings.json and the log file in this folder can succeed.
            if (!Directory.Exists(strIniPath))
            {
                Directory.CreateDirectory(strIniPath);
            }


            // read language from Language.ini file
            mLanguageFile = mPublicDocPath + mLanguageFile;              // Language.ini
            // German unless Language.ini names another language; only the exact value "de" selects
            // German, any other value selects English.
            string language = "de";
            if (File.Exists(mLanguageFile))
            {
                try
                {
                    var lParser = new FileIniDataParser();
                    IniData lData = lParser.ReadFile(mLanguageFile);
                    if (lData["MAIN"] != null)
                    {
                        if (lData["MAIN"]["Language"] != null)
                        {
                            language = lData["MAIN"]["Language"];
                        }
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message + Environment.NewLine + mLanguageFile, "License Client - ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
                    Application.Current.Shutdown();
                }
            }
            if (language == "de")
            {
                mResMngr = new ResourceManager("license_client.lang_de", Assembly.GetExecutingAssembly());
            }
            else
            {
                mResMngr = new ResourceManager("license_client.lang_en", Assembly.GetExecutingAssembly());
            }
            // Read settings
            this.mIsTalkative = GetSettingsFileParam("IsTalkative", "0") == "1";
            // "1" in the Floating or UseFloating keys turns the flags on; a missing file leaves
            // both false.
            this.mIsFloatingLicense = GetSettingsFileParam("Floating", "0") == "1";
            this.mUseAsFloatingLicense = GetSettingsFileParam("UseFloating", "0") == "1";
            // Creates the XAML controls that the rest of this method and the constructor use.
            InitializeComponent();
            // read Server.ini file
            if (File.Exists(mIniServer))
            {
                try
                {
                    var parser = new FileIniDataParser();
                    IniData serverData = parser.ReadFile(mIniServer);
                    // Only the SERVER section's UrlDomain key is read; a missing section or key
                    // leaves mUrlDomain unset.
                    if (serverData["SERVER"] != null)
                    {
                        if (serverData["SERVER"]["UrlDomain"] != null)
                        {
                            mUrlDomain = serverData["SERVER"]["UrlDomain"];
                        }
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message + Environment.NewLine + mIniServer, "License Client - ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
                    Application.Current.Shutdown();
                }
            }
            // Falls back to the built-in server when Server.ini is missing, lacks the key or holds
            // an empty value.
            if (string.IsNullOrEmpty(this.mUrlDomain))
            {
                this.mUrlDomain = "https://licenses.example/license_server/";
            }
            // Set MAC as uppercase pairs separated by colon (:)
            string rawMac = (from nic in NetworkInterface.GetAllNetworkInterfaces()
                             where nic.OperationalStatus == OperationalStatus.Up
                             select nic.GetPhysicalAddress().ToString())
                             .FirstOrDefault();
            // PhysicalAddress.ToString yields uppercase hex without separators; every pair gets a
            // colon after it and the last colon is cut, so "001A2B3C4D5E" becomes
            // "00:1A:2B:3C:4D:5E". Only the first interface that is up is used.
            for (int i = 0, iCount = rawMac.Length; i < iCount; i += 2)
            {
                mMacAddress = mMacAddress + rawMac.Substring(i, 2) + ":";
            }
            // Cuts the trailing colon left by the loop; skipped when no pair was added, e.g. for
            // an empty physical address.
            if (!string.IsNullOrEmpty(mMacAddress))
            {
                mMacAddress = mMacAddress.Substring(0, mMacAddress.Length - 1);
            }
            mComputerName = Dns.GetHostName();
            ComputerNameStatus.Text = I18N("Computername") + ": " + mComputerName;
            // Shows this client's product version, read from the file named by the app domain's
            // friendly name.
            VersionStatusText.Text = I18N("Version") + ": " + FileVersionInfo.GetVersionInfo(AppDomain.CurrentDomain.FriendlyName).ProductVersion;
            // Base directory plus "..\Bin\", i.e. a Bin folder beside the client's own folder.
            string appPath = AppDomain.CurrentDomain.BaseDirectory + "..\\Bin\\" + mAppName;
            ShowDebugInfo("Reading " + mProcessNameEM + " version: " + appPath);
            mAppFullVersion = FileVersionInfo.GetVersionInfo(appPath).ProductVersion;
            // Must run before any request, since it creates mInternet.
            CheckProxyFile();
            CenterWindowOnScreen(this);
            // From here on GetLicense and ReleaseLicense accept calls.
            this.IsReady = true;
        }

        #endregion private methods

        #region events

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // F1 does the same as the help menu item: hides this window and opens the help window
            // with a reference back to it.
            if (e.Key.ToString() == "F1")
            {
                this.Hide();
                HelpWindow hw = new HelpWindow(this);
                hw.Show();
            }
        }

        private void CustomerInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Return in any of the three input boxes requests the license directly, without the
            // dongle prompt and empty-field checks of the button; GetLicense still ignores it
            // while a request runs.
            if (e.Key == Key.Return)
            {
                GetLicense(LicenseInput.Text, SublicenseInput.Text, CustomerInput.Text);
            }
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // Closing triggers MainWindow_Closing, which ends the application with mResult.
            this.Close();
        }
        private void LicenseInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                GetLicense(LicenseInput.Text, SublicenseInput.Text, CustomerInput.Text);
            }
        }

        private void SublicenseInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                GetLicense(LicenseInput.Text, SublicenseInput.Text, CustomerInput.Text);
            }
        }

        private void HelpMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
            HelpWindow hw = new HelpWindow(this);
            hw.Show();
        }
        private void ProxyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
            // The proxy window receives the full path of proxy.json.
            ProxyWindow pw = new ProxyWindow(this, this.mProxyJsonFN);

            pw.Show();
        }

        private void SublicenseMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            // The sublicense window receives the current customer number text.
            SublicenseWindow sw = new SublicenseWindow(this, CustomerInput.Text);
            sw.Show();
        }

        private void ReleaseLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            // CheckRunningMainApplication shows its own message when the main application is
            // running, so nothing else is reported here.
            if (!CheckRunningMainApplication())
            {
                ReleaseLicense(SublicenseInput.Text);
            }
        }
        private void ConnectionTestButton_Click(object sender, RoutedEventArgs e)
        {
            ConnectionTest();
        }

        private void GetLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            bool err = false;
            // A decodable license file marked as dongle triggers a Yes/No prompt; No aborts before
            // any field is checked.
            if (DongleLicenseFound())
            {
                MessageBoxResult result = MessageBox.Show(I18N("MsgDongleLicenseFound"), I18N("MsgInformation"), MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (result == MessageBoxResult.No)
                {
                    return;
                }
            }
            // Fields are checked in order license, sublicense, customer, and only the first empty
            // one is reported.
            if (LicenseInput.Text.Length == 0)
            {
                ShowError(I18N("MsgLicenseNoEmpty"));
                err = true;
            }
            else if (SublicenseInput.Text.Length == 0)
            {
                ShowError(I18N("MsgSublicenseNoEmpty"));
                err = true;
            }
            else if (CustomerInput.Text.Length == 0)
            {
                ShowError(I18N("MsgCustomerNoEmpty"));
                err = true;
            }
            if (!err)
            {
                GetLicense(LicenseInput.Text, SublicenseInput.Text, CustomerInput.Text);
            }
        }

        #endregion events

        #region request server data
        /// <summary>
        /// Verifies the connection to the http(s) server.
        /// </summary>
        public void ConnectionTest()
        {
            // Unlike GetLicense, this does not check IsReady; it marks the window busy and starts
            // the async test, which returns to the caller at its first await.
            this.mResult = 0;
            this.StartSync();
            ConnectionTestAsync();
        }
        private async void ConnectionTestAsync()
        {
            try
            {
                this.mErrCode = "";
                this.mErrMsg = "";
                // Asks the version endpoint; the proxy set up in CheckProxyFile applies here too.
                HttpResponseMessage response = await mInternet.GetAsync(this.UrlVersionGet);
                // In silent mode the body is not parsed, so an error status, such as a proxy
                // asking for authentication, must fail the test here (mResult -2).
                if (this.mIsSilent)
                {
                    response.EnsureSuccessStatusCode();
                }
                string responseBody = await response.Content.ReadAsStringAsync();
                if (responseBody.Length > 0)
                {
                    // In silent mode the body is not parsed at all, so any non-empty answer with a
                    // success status counts as success (mResult 0).
                    if (!this.mIsSilent)
                    {
                        // Outside silent mode the body must be JSON; a parse failure is caught
                        // below and gives mResult -2.
                        var json = JObject.Parse(responseBody);
                        if (json["O_ERR"] == null)
                        {
                            // An answer without O_ERR is reported with code -999, while mResult
                            // keeps the 0 set in ConnectionTest.
                            this.mErrCode = "-999";
                            this.mErrMsg = I18N("MsgErrUnknown") + " (ConnectionTestAsync)" + "\n\n" + json["message"]?.ToString() + "\n Code: " + json["code"]?.ToString() + ", Status: " + json["status"]?.ToString();
                            ShowError(this.mErrMsg);
                        }
                        else
                        {
                            // The connection test treats O_ERR "200" as success, unlike the
                            // license calls, which use "0".
                            if (json["O_ERR"].ToString() == "200")
                            {
                                this.mResult = 0;
                                ShowInfo(I18N("MsgVerifyConnectionSuccess") + "\n\n" + I18N("serverVersion") + json["O_MSG"].ToString());
                            }
                            else
                            {
                                // Any other O_ERR gives -3, and the whole response body is shown
                                // and stored as the message.
                                this.mResult = -3;
                                String msg = I18N("MsgVerifyConnection") + "\n\n" + responseBody;
                                this.mErrCode = json["O_ERR"].ToString();
                                this.mErrMsg = msg;
                                ShowError(msg);
                            }
                        }
                    }
                }
            }
            catch (HttpRequestException e)
            {
                // Network failures and, in silent mode, non-success status codes from
                // EnsureSuccessStatusCode end here with -2.
                this.mResult = -2;
                ShowError(I18N("MsgVerifyConnection") + "\n\n" + e.Message);
            }
            catch (Exception)
            {
                this.mResult = -2;
                // With no text ShowError falls back to the generic "try again" message.
                ShowError();
            }
            finally
            {
                // Runs on every path so the busy state ends, the result is persisted and a pending
                // shutdown happens.
                StopSync(); // always execute
                ShowDebugInfo(@"Connection test - Result: " + mResult);
                SaveResult(); // always save
                if (this.mIsShutDown)
                {
                    Close();
                }
            }
        }
        /// <summary>
        /// Requests the license for this computer.
        /// </summary>
        /// <param name="iLicense">The license no.</param>
        /// <param name="iSublicense">The sublicense no.</param>
        /// <param name="iCustomer">The customer no. or "0" if not available.</param>
        public void GetLicense(string iLicense, string iSublicense, string iCustomer = "0", string iUseFloating = "")
        {
            // While another request runs, or before Initalize finishes, the call is ignored
            // without any message.
            if (this.IsReady)
            {
                this.mResult = 0;
                this.mErrCode = "";
                this.mErrMsg = "";
                this.StartSync();
                // Prevents a second click until the worker's finally block enables the button
                // again.
                this.GetLicenseButton.IsEnabled = false;
                // An empty iUseFloating keeps the current setting; "1" turns it on and any other
                // value turns it off.
                if (iUseFloating != "")
                {
                    this.mUseAsFloatingLicense = (iUseFloating == "1");
                }
                // Rewrites settings.json with the new numbers, IsActive "0" and cleared error
                // fields, so the file exists for the SetSettingsFileParam calls that follow.
                SaveLicenseDetails(iLicense, iSublicense, iCustomer); // because all other writes are derived from it
                if (this.mIsTalkative)
                {
                    ShowInfo("Request sublicense '" + iSublicense + "' for '" + mComputerName + "'...");
                }
                // The JSON is built by concatenation with values inserted as they are; the
                // sublicense is left empty when the license is used as floating and I_PASSWORD is
                // always empty.
                string request = "{\"I_CUSTOMER_NO\":\"" + iCustomer +
                    "\",\"I_SUBLICENSE_NO\":\"" + (!this.mUseAsFloatingLicense ? iSublicense : "") +
                    "\",\"I_LICENSE_NO\":\"" + iLicense +
                    "\",\"I_COMPUTER_NAME\":\"" + this.mComputerName +
                    "\",\"I_MAC_ADDRESS\":\"" + this.mMacAddress +
                    "\",\"I_PASSWORD\":\"" + "" +
                    "\",\"I_FULL_VERSION\":\"" + this.mAppFullVersion + "\"}";
                // Returns at the worker's first await, so the outcome arrives later through
                // mResult and settings.json.
                GetLicenseAsync(request);
            }
        }
        private async void GetLicenseAsync(string iRequest)
        {
            try
            {
                // The JSON travels as the single form field "request" in a URL-encoded body.
                var values = new Dictionary<string, string>
                    {
                       { "request", iRequest }
                    };
                var content = new FormUrlEncodedContent(values);
                string responseBody = await (await mInternet.PostAsync(this.UrlLicense, content)).Content.ReadAsStringAsync();
                // Sets mResult and the status from the answer; a body that is not JSON throws and
                // is caught below with -2.
                LicenseFileSave(responseBody);
            }
            catch (HttpRequestException e)
            {
                this.mResult = -2;
                ShowError(I18N("MsgVerifyConnection") + "\n\n" + e.Message);
            }
            catch (Exception e)
            {
                this.mResult = -2;
                ShowError(e.Message);
            }
            finally
            {
                // Always runs, so the busy state, the button and the stored result are restored
                // even after an exception.
                StopSync();
                this.GetLicenseButton.IsEnabled = true;
                ShowDebugInfo("Get License - Result: " + mResult);
                SaveResult(); // always save
                if (this.mIsShutDown)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Removes local license files, keeping any file that ServerLicenseFound identifies as a
        /// server license.
        /// </summary>
        private void DeleteLocalLicense()
        {
            // never delete the valid server license
            if (File.Exists(mLicenseFile) && !ServerLicenseFound())
            {
                File.Delete(mLicenseFile);
                // 4 marks that the main license file was deleted; later steps may still overwrite
                // it.
                this.mResult = 4;
                ShowDebugInfo("Delete: " + mLicenseFile);
            }
            string dir = Path.GetDirectoryName(mLicenseFile);
            // never delete the valid server license
            foreach (string file in Directory.GetFiles(dir, "*.*li2*"))
            {

                if (!ServerLicenseFound(file))
                {
                    File.Delete(file);
                    ShowDebugInfo("Delete: " + file);
                }
            }
            foreach (string file in Directory.GetFiles(dir, "*license*.*"))
            {
                File.Delete(file);
                ShowDebugInfo("Delete: " + file);
            }
        }
        /// <summary>
        /// Parses the server's answer to a license request, saves the license on success and maps
        /// error codes to messages otherwise.
        /// </summary>
        public void LicenseFileSave(string iLicense)
        {
            JObject json = JObject.Parse(iLicense);
            // No O_ERR means an unexpected answer: code -999 is shown, and mResult keeps its
            // earlier value.
            if (json["O_ERR"] == null)
            {
                this.mErrCode = "-999";
                this.mErrMsg = I18N("MsgErrUnknown") + " (LicenseFileSave)" + "\n\n" + json["message"]?.ToString() + "\n Code: " + json["code"]?.ToString() + ", Status: " + json["status"]?.ToString();
                ShowError(this.mErrMsg);
                return;
            }
            mErrCode = json["O_ERR"].ToString();
            // O_ERR "0" means the server granted the license and O_FILE holds its content.
            if (this.mErrCode == "0")
            {
                // The Base64 encode and decode cancel out, so newBytes are the UTF-8 bytes of the
                // O_FILE text.
                byte[] newBytes = Convert.FromBase64String(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json["O_FILE"].ToString())));
                // delete Eval or previous license file
                if (File.Exists(mPublicDocPath + mTestLicenseName))
                {
                    // An evaluation license gives way to the server license.
                    File.Delete(mPublicDocPath + mTestLicenseName);
                }
                // Resets the path, since EvalLicenseFound or ServerLicenseFound may have left it
                // pointing at the test license.
                mLicenseFile = mPublicDocPath + mLicenseFileName;
                File.WriteAllBytes(mLicenseFile, newBytes);
                // Reads the sublicense number back from the stored file into the input box and
                // settings.json.
                ReadLicenseFileSublicenseNo();
                IsFloatingLicense();
                // The customer box is enabled only while no license is active, so its state from
                // before SetLicenseStatus picks "completed" for a new activation and "updated"
                // when a license already existed.
                bool isNewActivation = CustomerInput.IsEnabled;
                // Stores IsActive "1" and refreshes the status line, which disables the inputs and
                // enables release.
                SetLicenseStatus("1");
                if (this.mMode == "UPDATE")
                {
                    // An update request reports 1, a normal request 2.
                    this.mResult = 1;
                }
                else
                {
                    this.mResult = 2;
                }
                if (isNewActivation)
                {
                    ShowInfo(I18N("MsgLicenseComplete"));
                }
                else
                {
                    ShowInfo(I18N("MsgLicenseUpdated"));
                }
            }
            else
            {
                switch (mErrCode)
                {
                    // Codes -1 to -6 all give the same "no license found" message.
                    case "-1":
                    case "-2":
                    case "-3":
                    case "-4":
                    case "-5":
                    case "-6":
                        this.mErrMsg = I18N("MsgNoLicenseFound") + Environment.NewLine + Environment.NewLine + I18N("MsgVerifyInfo");
                        break;
                    case "-7":
                        this.mErrMsg = I18N("MsgErrLicenseAlreadyToOther");
                        break;
                    case "-8":
                        this.mErrMsg = I18N("MsgErrNoValidLicensePassword");
                        break;
                    case "-9":
                        this.mErrMsg = I18N("MsgErrAlreadyAssignedLicense");
                        break;
                    case "-10":
                        this.mErrMsg = I18N("MsgErrNoValidPassword");
                        break;
                    case "-11":
                        this.mErrMsg = I18N("MsgErrNoValidSublicense");
                        break;
                    case "-12":
                        this.mErrMsg = I18N("MsgErrUnclosedLicense");
                        break;
                    case "400":
                        this.mErrMsg = I18N("MsgErr400");
                        break;
                    case "401":
                        this.mErrMsg = I18N("MsgErr401");
                        break;
                    case "404":
                        this.mErrMsg = I18N("MsgErr404");
                        break;
                    case "410":
                        this.mErrMsg = I18N("MsgErr410");
                        break;
                    case "411":
                        this.mErrMsg = I18N("MsgErr411");
                        break;
                    case "412":
                        this.mErrMsg = I18N("MsgErr412");
                        break;
                    case "413":
                        this.mErrMsg = I18N("MsgErr413");
                        break;
                    case "414":
                        this.mErrMsg = I18N("MsgErr414");
                        break;
                    case "415":
                        this.mErrMsg = I18N("MsgErr415");
                        break;
                    default:
                        // Unmapped codes show the generic message with O_MSG appended when
                        // present.
                        this.mErrMsg = I18N("MsgErrUnknown") + " (LicenseFileSave)" + " - ";
                        if (json["O_MSG"] != null)
                        {
                            this.mErrMsg += json["O_MSG"].ToString();
                        }
                        break;
                }
                // Any refusal removes the local license, marks it inactive and sets mResult to -3.
                DeleteLocalLicense();
                SetLicenseStatus("0");
                this.mResult = -3;
                ShowError(this.mErrMsg);
            }
        }
        /// <summary>
        /// Releases the specified sublicense.
        /// </summary>
        /// <param name="iSublicense">The sublicense no.</param>
        public void ReleaseLicense(string iSublicense)
        {
            // Ignored while another request runs or before Initalize finishes.
            if (this.IsReady)
            {
                this.mResult = 0;
                this.mErrCode = "";
                this.mErrMsg = "";
                if (this.mIsTalkative)
                {
                    ShowInfo("Release sublicense '" + iSublicense + "' for '" + mComputerName + "'...");
                }
                this.StartSync();
                ReleaseLicenseAsync(iSublicense);
            }
        }
        private async void ReleaseLicenseAsync(string iSublicense)
        {
            try
            {
                // Only the sublicense and the computer name are sent for a release.
                string request = "{\"I_SUBLICENSE_NO\":\"" + iSublicense +
                    "\", \"I_COMPUTER_NAME\":\"" + this.mComputerName + "\"}";
                var values = new Dictionary<string, string>
                    {
                       { "request", request }
                    };
                var content = new FormUrlEncodedContent(values);
                string responseBody = await (await mInternet.PostAsync(UrlLicenseRelease, content)).Content.ReadAsStringAsync();
                var json = JObject.Parse(responseBody);
                if (json["O_ERR"] == null)
                {
                    // Unexpected answer: reported as -999 while mResult stays 0; the finally block
                    // still runs after the return.
                    this.mErrCode = "-999";
                    this.mErrMsg = I18N("MsgErrUnknown") + " (ReleaseLicenseAsync)" + "\n\n" + json["message"]?.ToString() + "\n Code: " + json["code"]?.ToString() + ", Status: " + json["status"]?.ToString();
                    ShowError(this.mErrMsg);
                    return;
                }
                else
                    mErrCode = json["O_ERR"].ToString();
                // -5 and 400 are treated like a release as well, so the local license is removed
                // and mResult becomes 3.
                if (this.mErrCode == "0" || this.mErrCode == "1" || this.mErrCode == "-5" || this.mErrCode == "400") // ("0" = released or "1" = NoOnOther)
                {
                    DeleteLocalLicense();
                    SetLicenseStatus("0");
                    this.mResult = 3;
                    ShowInfo(I18N("MsgLicenseReleased"));
                    return;
                }
                else
                {
                    this.mResult = -3;
                    this.mErrMsg = json["O_MSG"].ToString();
                    ShowError(this.mErrMsg);
                    // On 401 the local license is removed too, but mResult stays -3.
                    if (mErrCode == "401")
                    {
                        DeleteLocalLicense();
                        SetLicenseStatus("0");
                    }
                    // Returning inside try still runs the finally block.
                    return;
                }
            }
            catch (HttpRequestException e)
            {
                this.mResult = -2;
                ShowError(I18N("MsgVerifyConnection") + "\n\n" + e.Message);
            }
            catch (Exception e)
            {
                this.mResult = -2;
                ShowError(e.Message);
            }
            finally
            {
                StopSync();
                ShowDebugInfo("Release license result: " + mResult);
                SaveResult(); // always save
                if (this.mIsShutDown)
                {
                    Close();
                }
            }
        }
        #endregion request server data
        /// <summary>
        /// Is license file found?
        /// </summary>
        /// <returns>True if found, false otherwise.</returns>
        public bool LicenseFileFound()
        {
            // Checks only that the file at mLicenseFile exists, not that it can be read or
            // decoded.
            bool found = File.Exists(mLicenseFile);
            return found;
        }
        /// <summary>
        /// Reads and decodes mLicenseFile; returns true only when the decoded text is longer than
        /// 12 characters.
        /// </summary>
        private bool ReadLicenseFile(ref string oLicense)
        {
            bool found = false;
            try
            {
                byte[] bytes = System.IO.File.ReadAllBytes(mLicenseFile);
                oLicense = Decrypt(bytes);
                found = oLicense.Length > 12;
            }
            catch (Exception)
            {
                ShowError(I18N("MsgErrLicenseCorrupt"));
                // An unreadable or undecodable license is treated as corrupt: an error is shown
                // and local license files are removed.
                DeleteLocalLicense();   // if final license file can not be read -> delete
                found = false;
            }
            return found;
        }
        /// <summary>
        /// Searching for dongle license.
        /// </summary>
        /// <returns>True if found, false otherwise.</returns>
        public bool DongleLicenseFound()
        {
            bool found = LicenseFileFound();
            string oLicense = "";
            if (found)
            {
                found = ReadLicenseFile(ref oLicense);
            }
            // For decoded text containing "dongle=true;" the five characters from start + 7 are
            // "true;", so the search finds "true".
            if (found)  // get dongle in license
            {
                int start = oLicense.IndexOf("dongle", StringComparison.OrdinalIgnoreCase);
                found = oLicense.Substring(start + 7, 5).IndexOf("true", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            return found;
        }
        /// <summary>
        /// Search Eval in license file
        /// </summary>
        /// <returns></returns>
        public bool EvalLicenseFound()
        {
            // Checks the license file, or the test license when the license file is missing; in
            // that case mLicenseFile stays pointed at the test license.
            bool found = LicenseFileFound();
            string lic = "";
            if (found)
            {
                found = ReadLicenseFile(ref lic);
            }
            else
            {
                mLicenseFile = mPublicDocPath + mTestLicenseName;
                found = LicenseFileFound() && ReadLicenseFile(ref lic);
            }
            if (found)  // get Eval in license
            {
                // "KIND_OF_USE" has 11 letters plus one separator, so for "KIND_OF_USE=Eval;" the
                // five characters from start + 12 are "Eval;".
                int start = lic.IndexOf("KIND_OF_USE", StringComparison.OrdinalIgnoreCase);
                found = lic.Substring(start + 12, 5).IndexOf("Eval", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            return (found);
        }

        /// <summary>
        /// With a file name, that file is checked and mLicenseFile is restored afterwards; without
        /// one, a missing license file makes it read the test license and leaves mLicenseFile on
        /// that path.
        /// </summary>
        public bool ServerLicenseFound(string iFilename = "")
        {
            string orgFilename = "";
            if (iFilename != "")
            {
                orgFilename = mLicenseFile;
                mLicenseFile = iFilename;
            }
            bool found = LicenseFileFound();
            string lic = "";
            if (found)
            {
                found = ReadLicenseFile(ref lic);
            }
            else
            {
                mLicenseFile = mPublicDocPath + mTestLicenseName;
                found = LicenseFileFound() && ReadLicenseFile(ref lic);
            }
            if (found)  // get Server in license
            {
                int start = lic.IndexOf("KIND_OF_USE", StringComparison.OrdinalIgnoreCase);
                // Six characters from the value's start are compared, enough for "Server".
                found = lic.Substring(start + 12, 6).IndexOf("Server", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            if (orgFilename != "")
            {
                mLicenseFile = orgFilename;
            }
            return found;
        }
        /// <summary>
        /// Read License and returns sublicense number.
        /// </summary>
        /// <returns>Returns sublicense number if found, "" otherwise.</returns>
        public string ReadLicenseFileSublicenseNo()
        {
            // Extracts the value between "sublicense_no" and "app_name" from the decoded license,
            // then copies it into the input box and settings.json.
            string license = "";
            string sublicense_no = "";
            bool found = LicenseFileFound();
            if (found)
            {
                found = ReadLicenseFile(ref license); // get sublicense in license
            }
            if (found)
            {
                // 13 letters plus one separator give the offset 14; for
                // "sublicense_no=4711;app_name=..." starting at 0, start is 14, end is 19 and the
                // length 19 - 14 - 1 = 4 yields "4711".
                int start = 14 + license.IndexOf("sublicense_no", StringComparison.OrdinalIgnoreCase);
                int end = license.IndexOf("app_name", StringComparison.OrdinalIgnoreCase);
                sublicense_no = license.Substring(start, end - start - 1);
            }
            // An empty result leaves the input box and settings.json unchanged.
            if (sublicense_no.Length > 0)
            {
                this.SublicenseInput.Text = sublicense_no;
                SetSettingsFileParam("Sublicense", sublicense_no);
            }
            return sublicense_no;
        }

        /// <summary>
        /// Returns mIsFloatingLicense, which comes from settings.json or GetLicense; an unreadable
        /// license file still shows an error and removes local license files.
        /// </summary>
        private bool IsFloatingLicense()
        {
            string lic = "";
            if (ReadLicenseFile(ref lic))
            {
                int start = 9 + lic.IndexOf("Floating", StringComparison.OrdinalIgnoreCase); //  "Floating":true
                int end = lic.IndexOf("dongle", StringComparison.OrdinalIgnoreCase);
                string hit = lic.Substring(start, end - start - 1);                
            }
            return mIsFloatingLicense;
        }

        /// <summary>
        /// Decodes license bytes in groups of three: the first byte's position in key1 gives the
        /// high nibble and the third byte's position in key2 the low nibble, e.g. positions 4 and 1
        /// give 4 * 16 + 1 = 65, 'A'; the middle byte is ignored.
        /// </summary>
        private string Decrypt(byte[] iSource)
        {
            string key1 = "7E3DA4F681B50C29";
            string key2 = "A79681FDC42BE350";
            string target = "";
            // The loop runs while i <= Length - 3, so every complete group is decoded.
            for (int i = 0, iCount = (iSource.Length - 2); i < iCount; i += 3)
            {
                Int32 c1 = key1.IndexOf((char)iSource[i]);
                Int32 c2 = key2.IndexOf((char)iSource[i + 2]);
                // A group whose first or third byte is missing from its key is skipped without
                // output.
                if (c1 >= 0 && c2 >= 0)
                {
                    char c = Convert.ToChar(c1 * 16 + c2);
                    switch (c)
                    {
                        // Line feeds and spaces are dropped and carriage returns become ';', so
                        // each line becomes a ';'-terminated field, as the field searches above
                        // expect.
                        case '\n':
                        case ' ':
                            break;
                        case '\r':
                            target += ";";
                            break;
                        default:
                            target += c;
                            break;
                    }
                }

            }
            return target;
        }

        private void FloatingLicenseCB_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void FloatingLicenseCB_Unchecked(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Checks the proxy.json file.
        /// </summary>
        public void CheckProxyFile()
        {
            // No proxy.json gives a plain HttpClient.
            if (File.Exists(mProxyJsonFN))
            {
                JObject json = JObject.Parse(File.ReadAllText(mProxyJsonFN));
                // Only IsActive 1 enables a proxy; any other value gives a plain HttpClient.
                if ((int)json["IsActive"] == 1)
                {
                    // Type cAutoProxy (2) uses the automatic handler; any other or missing Type
                    // uses the manual proxy, which needs Uri, Username and Password in the file.
                    if (json["Type"] != null && (int)json["Type"] == cAutoProxy)
                    {
                        mInternet = CreateAutomaticProxy();
                    }
                    else
                    {
                        // The manual proxy needs Uri, Username and Password in the file.
                        mInternet = CreateManualProxy(json["Uri"].ToString(), json["Username"].ToString(), json["Password"].ToString());
                    }
                }
                else
                {
                    mInternet = new HttpClient();
                }
            }
            else
            {
                mInternet = new HttpClient();
            }
        }
        /// <summary>
        /// Creates proxy with the default system credentials.
        /// </summary>
        /// <returns></returns>
        public HttpClient CreateAutomaticProxy()
        {
            // Sets no explicit proxy, so the handler's default proxy handling applies, with the
            // current user's credentials.
            return new HttpClient(new HttpClientHandler
            {
                UseDefaultCredentials = true,
            });

        }
        /// <summary>
        /// Creates proxy with or without username and password.
        /// </summary>
        /// <param name="iProxyUri">The proxy address.</param>
        /// <param name="iUserName">The username.</param>
        /// <param name="iPassword">The password.</param>
        /// <returns></returns>
        public HttpClient CreateManualProxy(string iProxyUri, string iUserName, string iPassword)
        {
            // Default credentials apply only when both strings are empty; if either is set, e.g. a
            // user name with an empty password, a NetworkCredential is used.
            bool useDefaultCredentials = (iUserName.Length == 0 && iPassword.Length == 0);
            var proxy = new WebProxy
            {
                Address = new Uri(iProxyUri),
                BypassProxyOnLocal = false,
                UseDefaultCredentials = useDefaultCredentials
            };
            if (!useDefaultCredentials)
            {
                proxy.Credentials = new NetworkCredential(userName: iUserName, password: iPassword);
            }
            // true makes the HttpClient dispose the handler together with itself.
            return new HttpClient(new HttpClientHandler { Proxy = proxy }, true);

        }
        /// <summary>
        /// Backs up and deletes a corrupt settings.json file.
        /// </summary>
        private void SettingsFileCorrupt()
        {
            // 5 marks the settings file as unusable.
            this.mResult = 5;
            System.IO.FileInfo pInfo = new System.IO.FileInfo(this.mSettingsJsonFN);
            // '.' and '/' in the short date and ':' in the long time become '_', so the backup
            // name is valid as a file name.
            string sBackupPath = pInfo.DirectoryName + "\\settings_" + DateTime.Now.ToShortDateString().Replace('.', '_').Replace('/', '_') + "_" + DateTime.Now.ToLongTimeString().Replace(':', '_') + ".bak";
            File.Copy(this.mSettingsJsonFN, sBackupPath);
            // Deleted after copying; the next SaveLicenseDetails writes a new file.
            File.Delete(this.mSettingsJsonFN);
            ShowError(I18N("MsgSettingsFailure"));
        }
        /// <summary>
        /// Reads the settings file.
        /// </summary>
        public void ReadSettingsFile()
        {
            // The fields are cleared first, so a missing or corrupt file leaves them empty and
            // both floating flags false.
            LicenseInput.Text = "";
            SublicenseInput.Text = "";
            CustomerInput.Text = "";
            this.mIsFloatingLicense = false;
            this.mUseAsFloatingLicense = false;
            if (File.Exists(mSettingsJsonFN))
            {
                try
                {
                    JObject json = JObject.Parse(File.ReadAllText(mSettingsJsonFN));

                    // A missing key makes the indexer return null and ToString throw, so an older
                    // file lacking a key is handled as corrupt.
                    LicenseInput.Text = json["License"].ToString();
                    SublicenseInput.Text = json["Sublicense"].ToString();
                    CustomerInput.Text = json["Customer"].ToString();
                    this.mIsFloatingLicense = (json["Floating"].ToString() == "1");
                    this.mUseAsFloatingLicense = (json["UseFloating"].ToString() == "1");
                }
                catch (Exception)
                {
                    // old or corrupt file
                    SettingsFileCorrupt();
                }
            }
        }
        /// <summary>
        /// Gets a parameter from settings.json file.
        /// </summary>
        /// <param name="iParam">The keyword to search for.</param>
        /// <param name="iDefault">The default value, if keyword is not available.</param>
        /// <returns>
        /// Returns iDefault is the specified keyword is not available, otherwise the value of the keyword in settings.json file.
        /// </returns>
        private string GetSettingsFileParam(string iParam, string iDefault = "")
        {
            // Returns iDefault when the file is missing; a missing key throws, so the whole file
            // is backed up and deleted and iDefault is returned.
            string param = iDefault;
            if (File.Exists(mSettingsJsonFN))
            {
                try
                {
                    JObject json = JObject.Parse(File.ReadAllText(mSettingsJsonFN));
                    param = json[iParam].ToString();
                }
                catch (Exception)
                {
                    // old or corrupt file
                    SettingsFileCorrupt();
                }
            }
            return param;
        }
        /// <summary>
        /// Writes a paramater to the settings.json file.
        /// </summary>
        /// <param name="iParam">The parameter name to set.</param>
        /// <param name="iValue">The parameter content.</param>
        /// <returns></returns>
        private bool SetSettingsFileParam(string iParam, string iValue)
        {
            // Changes one key in an existing file and returns true; with no file it returns false
            // and sets mResult to 5.
            bool isOk = false;
            if (File.Exists(mSettingsJsonFN))
            {
                try
                {
                    JObject json = JObject.Parse(File.ReadAllText(mSettingsJsonFN));
                    json[iParam] = iValue;
                    string settings = JsonConvert.SerializeObject(json, Newtonsoft.Json.Formatting.Indented);
                    File.WriteAllText(mSettingsJsonFN, settings);
                    isOk = true;
                }
                catch (Exception)
                {
                    // old or corrupt file
                    SettingsFileCorrupt();
                }
            }
            else
            {
                this.mResult = 5;
            }
            return isOk;
        }
        /// <summary>
        /// Writes the settings.json file.
        /// </summary>
        /// <param name="iLicense">The license number.</param>
        /// <param name="iSublicense">The sublicense no.</param>
        /// <param name="iCustomer">The customer no.</param>
        /// <param name="iIsActive">The license is active. 0 = false, 1 = true.</param>
        public void SaveLicenseDetails(string iLicense = "", string iSublicense = "", string iCustomer = "0", string iIsActive = "0")
        {
            // Both floating values come from the fields, not from parameters.
            string floating = (mIsFloatingLicense ? "1" : "0");
            string useFloating = (mIsFloatingLicense && mUseAsFloatingLicense ? "1" : "0");
            string isTalkative = (mIsTalkative ? "1" : "0");
            // Replaces the whole file, dropping any key not listed here.
            Dictionary<String, String> jsonContent = new Dictionary<String, String>
               {
                   { "Customer", iCustomer }, { "License", iLicense}, { "Sublicense", iSublicense },
                   { "IsActive", iIsActive}, { "Floating", floating }, {"UseFloating", useFloating },
                   { "Last", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")},
                   { "Result", this.mResult.ToString() },
                   { "ErrCode", this.mErrCode },
                   { "ErrMsg", this.mErrMsg.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ") },
                   { "IsTalkative", isTalkative }
               };
            string settings = JsonConvert.SerializeObject(jsonContent, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(mSettingsJsonFN, settings);

            if (File.Exists(mLicenseIniFile))
            {
                // License2C.ini is updated only when it exists and has a USER section; it is never
                // created here.
                var parser = new FileIniDataParser();
                IniData licIniData = parser.ReadFile(mLicenseIniFile);
                if (licIniData["USER"] != null)
                {
                    licIniData["USER"]["LicenseNo"] = iLicense;
                    licIniData["USER"]["SublicenseNo"] = iSublicense;
                    licIniData["USER"]["CustomerNo"] = iCustomer;
                    parser.WriteFile(mLicenseIniFile, licIniData);
                }
            }
        }
        /// <summary>
        /// Sets the license status: if already connected it stores iIsActive in settings.json file, otherwise saves all.
        /// </summary>
        /// <param name="iIsActive">The active. 0 = false, 1 = true</param>
        private void SetLicenseStatus(string iIsActive = "0")
        {
            // With no settings file the current input box values are saved along with the status.
            if (!SetSettingsFileParam("IsActive", iIsActive))
            {
                SaveLicenseDetails(LicenseInput.Text, SublicenseInput.Text, CustomerInput.Text, iIsActive);
            }
            UpdateLicenseStatus(iIsActive);
        }
        /// <summary>
        /// Determines the local license state and updates the status line.
        /// </summary>
        /// <param name="iIsActive">
        /// The license status:
        ///  0 = no license, no other or connected to a different computer
        ///  1 = active license for this computer
        ///  </param>
        public void UpdateLicenseStatus(string iIsActive = null)
        {
            // A null status means the one stored in settings.json, or "0" if there is none.
            if ((iIsActive == null) && File.Exists(mSettingsJsonFN))
            {
                iIsActive = GetSettingsFileParam("IsActive", "0");
            }
            bool found = LicenseFileFound();
            // EvalLicenseFound runs on every call and may repoint mLicenseFile at the test
            // license.
            bool eval = EvalLicenseFound();
            // Active when the stored status is "1" and the license file exists, or whenever an
            // evaluation license exists; e.g. "1" with no file and no evaluation license becomes
            // "0".
            if (((iIsActive == "1") & found) | eval)
            {
                iIsActive = "1";
            }
            else
            {
                iIsActive = "0";
            }

            if (iIsActive == "0")
            {
                // The inactive state removes local license files and re-enables the request
                // inputs.
                DeleteLocalLicense();
                LicenseStatus.Text = I18N("MsgLicenseNone");
                EnableGetLicense(true);
            }
            else
            {
                if (eval)
                {
                    LicenseStatus.Text = I18N("MsgLicenseEval");
                    // An evaluation license counts as active but keeps the request inputs open and
                    // release disabled.
                    EnableGetLicense(true); // don't allow release
                }
                else
                {
                    LicenseStatus.Text = I18N("MsgLicenseActive");
                    EnableGetLicense(false);
                }
            }
        }
        /// <summary>
        /// Installation specific license parameters can be set in installation.json file -> now it's save and delete file.
        /// </summary>
        public void CheckInstallationJson()
        {
            // installation.json seeds the license numbers only when settings.json has no License
            // value, and is deleted so it is used once.
            if (File.Exists(mInstJsonFN))
            {
                JObject json = JObject.Parse(File.ReadAllText(mInstJsonFN));
                if (GetSettingsFileParam("License", "").Length == 0)
                {
                    SaveLicenseDetails(json["LicenseNo"].ToString(), json["SublicenseNo"].ToString(), json["CustomerNo"].ToString(), "0");
                }
                File.Delete(mInstJsonFN);
            }
            else
            {
                // Without either file an empty settings.json is created, so later updates find a
                // file.
                if (!File.Exists(mSettingsJsonFN))
                {
                    SaveLicenseDetails("", "", "0", "0");
                }
            }
        }

        /// <summary>
        /// true means no active license: inputs are usable, release is disabled and the status
        /// circle is red; false means active, with release enabled and a light green circle.
        /// </summary>
        private void EnableGetLicense(bool iIsEnabled = true)
        {
            CustomerInput.IsEnabled = iIsEnabled;
            LicenseInput.IsEnabled = iIsEnabled;
            SublicenseInput.IsEnabled = iIsEnabled;
            SublicenseButton.IsEnabled = iIsEnabled;
            ReleaseLicenseButton.IsEnabled = !iIsEnabled;
            this.statusEllipse.Fill = iIsEnabled ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.LightGreen);
            this.statusEllipse.Stroke = iIsEnabled ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.LightGreen);
        }



        /// <summary>
        /// Starts the sync refresh animated icon if no processing of service call is active.
        /// </summary>
        public void StartSync(bool iIsReady = false)
        {
            // false marks the window busy and shows the refresh icon; true marks it ready and
            // hides the icon.
            this.IsReady = iIsReady;
            if (iIsReady)
            {
                RefreshIcon.Visibility = Visibility.Hidden;
            }
            else
            {
                RefreshIcon.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Stops a running sync refresh animated icon.
        /// </summary>
        public void StopSync()
        {
            StartSync(true);
        }

        /// <summary>
        /// Looks for running processes under four names in turn, stopping at the first name with a
        /// match; a match shows a message and blocks the release.
        /// </summary>
        private bool CheckRunningMainApplication()
        {
            bool isRunning = false;
            Process[] eProcesses = Process.GetProcessesByName(mProcessNameEM);
            if (eProcesses.Length != 0) 
            {
                ShowDebugInfo("Gefunden:"+ mProcessNameEM);
            }
            if (eProcesses.Length == 0)
            {
                eProcesses = Process.GetProcessesByName(mAppName);
                if (eProcesses.Length != 0)
                {
                    ShowDebugInfo("Gefunden: " + mAppName);
                }
            }
            if (eProcesses.Length == 0)
            {
                eProcesses = Process.GetProcessesByName("MK");
                if (eProcesses.Length != 0)
                {
                    ShowDebugInfo("Gefunden: MK");
                }
            }
            if (eProcesses.Length == 0)
            {
                eProcesses = Process.GetProcessesByName("MK.exe");
                if (eProcesses.Length != 0)
                {
                    ShowDebugInfo("Gefunden: MK.exe");
                }
            }
            if (eProcesses.Length != 0)
            {
                isRunning = true;
                ShowInfo(I18N("MsgLicenseReleaseFailure"));
            }
            return isRunning;
        }

        /// <summary>
        /// Logs and shows an error message if Silent is off.
        /// </summary>
        /// <param name="iError">The error message to show.</param>
        public void ShowError(string iError = "")
        {
            // An empty text becomes the generic "try again" message so something is always logged.
            if (String.IsNullOrEmpty(iError))
            {
                iError = I18N("MsgErrorTryAgain") + " (Empty Error Message)";
            }
            Log(iError);
            // Every error is logged; the box appears unless very silent mode is on, and talkative
            // mode always shows it.
            if (!this.mIsVerySilent || this.mIsTalkative)
            {
                MessageBox.Show(iError, I18N("MsgError"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Logs and shows an information message if Silent is off.
        /// </summary>
        /// <param name="iMessage">The information to show.</param>
        public void ShowInfo(string iMessage)
        {
            Log(iMessage);
            // Every message is logged; the box appears unless silent mode is on, and talkative
            // mode always shows it.
            if (!this.mIsSilent || this.mIsTalkative)
            {
                MessageBox.Show(iMessage, I18N("MsgInformation"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        public void ShowDebugInfo(string iMessage)
        {
            // Outside talkative mode debug messages are neither logged nor shown.
            if (this.mIsTalkative)
            {
                Log(iMessage);
                MessageBox.Show(iMessage, I18N("MsgInformation"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        /// <summary>
        /// Logs message.
        /// </summary>
        /// <param name="iMessage">The information to log.</param>
        public void Log(string iMessage)
        {
            // One line per message, in the Ini folder beside settings.json.
            File.AppendAllText(Path.GetDirectoryName(mSettingsJsonFN) + "\\license_client.log", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + iMessage.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ") + Environment.NewLine);
        }
    }
}
