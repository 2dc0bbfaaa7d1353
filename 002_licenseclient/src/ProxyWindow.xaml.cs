/*
 * Lets the user choose no proxy, a manual proxy or automatic proxy detection, and keeps that
 * choice in a JSON file at the path given to the constructor. The constructor fills the form from
 * the file. Enter, the OK button and Enter in a text box all end in SubmitForm. SubmitForm derives
 * the active flag and a normalized URI through GetProxyType and GenerateUri, saves the file, asks
 * MainWindow to re-check it and returns to MainWindow. TestConnection asks MainWindow for an
 * HttpClient of the chosen type and reports whether a request through it returns a body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace license_client
{
    /// <summary>
    /// Interaction logic for ProxyWindow.xaml
    /// </summary>
    public partial class ProxyWindow : Window
    {
        private MainWindow _mainWindow;
        private string _proxyPath;
        /// <summary>
        /// Body of the last test request. The constructor resets it to empty and only
        /// TestConnection writes it.
        /// </summary>
        private string _asyncResponse;

        /// <summary>
        /// All UI text comes from MainWindow, so both windows share one translation source.
        /// </summary>
        private string I18N(string iName)
        {
            return this._mainWindow.I18N(iName);
        }

        public ProxyWindow(MainWindow mainWindow, string proxyPath)
        {
            InitializeComponent();
            this._mainWindow = mainWindow;
            this._proxyPath = proxyPath;
            this._asyncResponse = "";

            // use Translation:
            this.Title = this.I18N("WinProxyTitle");
            this.RadioNoProxy.Content = this.I18N("noProxyRadio");
            this.RadioAutoProxy.Content = this.I18N("autoProxyRadio");
            this.RadioUseProxy.Content = this.I18N("proxyRadio");
            this.LabelProxyName.Content = this.I18N("proxyNameLabel");
            this.LabelProxyPort.Content = this.I18N("proxyPortLabel");
            this.LabelProxyUser.Content = this.I18N("proxyUserLabel");
            this.LabelProxyPassword.Content = this.I18N("proxyPasswordLabel");
            this.ButtonConnection.Content = this.I18N("connectionButton");
            this.ButtonOK.Content = this.I18N("okButton");
            this.ButtonCancel.Content = this.I18N("cancelButton");

            // --- proxy.json bzw. Inhalt holen
            if (File.Exists(proxyPath))
            {
                // IsActive, Url, Port, Username and Password are read directly. Type is tested for
                // presence first, so a file without it still loads and leaves the automatic radio
                // unchecked.
                JObject jObject = JObject.Parse(File.ReadAllText(proxyPath));
                if (jObject["IsActive"].ToString() == "1")
                {
                    this.GroupBoxSetupProxy.IsEnabled = true;
                    this.RadioUseProxy.IsChecked = true;
                }
                if (jObject["Type"] != null)
                {
                    if (jObject["Type"].ToString() == "2")
                    {
                        // A file saved for an automatic proxy also holds IsActive "1", so the
                        // branch above has already enabled the group box and checked the manual
                        // radio before this one is checked.
                        this.RadioAutoProxy.IsChecked = true;
                    }
                }
                this.TextBoxProxyName.Text = jObject["Url"].ToString();
                this.TextBoxProxyPort.Text = jObject["Port"].ToString();
                this.TextBoxProxyUser.Text = jObject["Username"].ToString();
                this.TextBoxProxyPassword.Password = jObject["Password"].ToString();
            }
            this._mainWindow.CenterWindowOnScreen(this);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Every close, including Escape and the title-bar button, runs this handler and brings
            // MainWindow back.
            this._mainWindow.Show();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                this.SubmitForm();
            if (e.Key == Key.Escape)
                this.Close();
            // F1 hides rather than closes this window, so Window_Closing does not fire; HelpWindow
            // receives both this window and MainWindow.
            if (e.Key.ToString() == "F1")
            {
                this.Hide();
                HelpWindow helpWindow = new HelpWindow(this, this._mainWindow);
                helpWindow.Show();
            }
        }

        private void NoProxyRadio_Click(object sender, RoutedEventArgs e)
        {
            // Only the group box is disabled; the typed values stay and SubmitForm still writes
            // them to the file.
            this.GroupBoxSetupProxy.IsEnabled = false;
        }

        private void ProxyRadio_Click(object sender, RoutedEventArgs e)
        {
            this.GroupBoxSetupProxy.IsEnabled = true;
        }

        /// <summary>
        /// Check which proxy type is activated, write values and back Window
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.SubmitForm();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this._mainWindow.Show();
            this.Close();
        }

        private void ProxyTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                this.SubmitForm();
            }
        }

        private void ConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            this.TestConnection();
        }

        /// <summary>
        /// Setzt das Formular ab. Überprüft alle Felder ob vernünftige Inhalte enthalten sind und legt die Proxy Daten als JSON ab.
        /// </summary>
        private void SubmitForm()
        {
            // richtiger Radio Button -->
            // to Json-File write -->
            // call main window check proxy path -->
            // close

            string proxyName = this.TextBoxProxyName.Text;
            string proxyPort = this.TextBoxProxyPort.Text;
            string proxyUser = this.TextBoxProxyUser.Text;
            string proxyPassword = this.TextBoxProxyPassword.Password;
            // The manual and the automatic option write IsActive "1"; Type tells them apart.
            string isActive = ((this.RadioUseProxy.IsChecked.GetValueOrDefault() || this.RadioAutoProxy.IsChecked.GetValueOrDefault()) ? "1" : "0");

            int proxytype = this.GetProxyType();

            string proxyUri = "";
            // Only the manual type gets a Uri; for automatic and no proxy the saved Uri stays
            // empty.
            if (proxytype == MainWindow.cUseProxy)
            {
                proxyUri = this.GenerateUri(proxyName, proxyPort);
                if (string.IsNullOrEmpty(proxyUri) || isActive == "1" && string.IsNullOrEmpty(proxyName))
                {
                    isActive = "0";
                }
            }
            Dictionary<string, string> dictionary = new Dictionary<string, string>
            {
                {
                    "IsActive",
                    isActive
                },
                {
                    "Uri",
                    proxyUri
                },
                {
                    "Url",
                    proxyName
                },
                {
                    "Port",
                    proxyPort
                },
                {
                    "Username",
                    proxyUser
                },
                {
                    "Password",
                    proxyPassword
                },
                {
                    "Type",
                    proxytype.ToString(CultureInfo.InvariantCulture)
                }
            };
            // Indented JSON with the keys the constructor reads, plus Uri.
            string contents = JsonConvert.SerializeObject(dictionary, Formatting.Indented);
            File.WriteAllText(_proxyPath, contents);

            // The file is written first, so CheckProxyFile runs against the saved settings; the
            // window then closes.
            this._mainWindow.CheckProxyFile();
            this._mainWindow.Show();
            this.Close();
        }

        private string GenerateUri(string url, string proxyPort)
        {
            string proxyName = url;
            url = (url.Contains("http") ? url : ("http://" + url));
            string uriString = (proxyPort.Length == 0 || proxyName.Length == 0) ? url : (url + ":" + proxyPort);
            try
            {
                // The typed address itself is the proxy; on any exception the caller receives ""
                // and treats it as no proxy.
                proxyName = ((uriString.Length == 0) ? string.Empty : new Uri(uriString).ToString());
            }
            catch (Exception)
            {
                proxyName = string.Empty;
                // The error text starts with the attempted address, followed by two translated
                // hints separated by a blank line.
                this._mainWindow.ShowError(uriString + this._mainWindow.I18N("MsgErrProxyURIinvalid") + Environment.NewLine + Environment.NewLine + this._mainWindow.I18N("MsgVerifyInfo"));
            }
            return proxyName;
        }

        /// <summary>
        /// Gibt nummerisch wieder welcher Proxytyp ausgewählt ist
        /// </summary>
        /// <returns>
        /// 0 = no proxy
        /// 1 = use proxy
        /// 2 = automatic proxy
        /// </returns>
        private int GetProxyType()
        {
            // Automatic is tested before manual, so it wins if both report checked; with neither
            // checked the result stays cNoProxy.
            int type = MainWindow.cNoProxy;
            if (this.RadioAutoProxy.IsChecked.Value)
            {
                type = MainWindow.cAutoProxy;
            }
            else if (this.RadioUseProxy.IsChecked.Value)
            {
                type = MainWindow.cUseProxy;
            }
            return type;
        }

        /// <summary>
        /// As async void it cannot be awaited by callers, so results reach the user only through
        /// MainWindow's message dialogs.
        /// </summary>
        private async void TestConnection()
        {
            int proxyType = this.GetProxyType();
            if (proxyType.Equals(MainWindow.cNoProxy))
            {
                // With no proxy selected there is nothing to test, and the method returns without
                // any message.
                return;
            }
            HttpClient httpClient = null;

            if (proxyType.Equals(MainWindow.cAutoProxy)) // type proxy --> automatic
            {
                httpClient = this._mainWindow.CreateAutomaticProxy();
            }
            else if (proxyType.Equals(MainWindow.cUseProxy) && !this.TextBoxProxyName.Text.Equals(string.Empty)) // type proxy --> use
            {
                // The manual path reuses GenerateUri, which shows its own error for a bad address.
                // An empty name skips this block and leads to the generic error below.
                string proxyUri = this.GenerateUri(this.TextBoxProxyName.Text, this.TextBoxProxyPort.Text);
                if (!proxyUri.Equals(string.Empty))
                {
                    httpClient = this._mainWindow.CreateManualProxy(proxyUri, this.TextBoxProxyUser.Text, this.TextBoxProxyPassword.Password);
                }
            }

            if (httpClient == null)
            {
                this._mainWindow.ShowError(this.I18N("MsgErrCannotCreateProxy"));
            }
            else
            {
                // Wait cursor and disabled window block a second test or submit while the request
                // runs; both are reset after any caught exception, a timeout included.
                Application.Current.Dispatcher.Invoke(delegate
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    this.IsEnabled = false;
                });
                try
                {
                    // ServicePointManager settings apply to the whole process, so this TLS choice
                    // also affects later requests elsewhere in the application.
                    ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
                    // MainWindow's version URL is the test target; the request goes through
                    // whichever proxy the client was built with.
                    HttpResponseMessage response = await httpClient.GetAsync(this._mainWindow.UrlVersionGet);
                    // An error status, such as a proxy asking for authentication, fails the test.
                    response.EnsureSuccessStatusCode();
                    this._asyncResponse = await response.Content.ReadAsStringAsync();
                    // With a success status, success is judged by a non-empty body from UrlVersionGet.
                    if (this._asyncResponse.Equals(string.Empty))
                    {
                        this._mainWindow.ShowError(this.I18N("MsgErrCannotCreateProxy"));
                    }
                    else
                    {
                        this._mainWindow.ShowInfo(this.I18N("MsgProxyCreated"));
                    }
                }
                catch (HttpRequestException)
                {
                    this._mainWindow.ShowError(this.I18N("MsgErrCannotCreateProxy"));
                }
                catch (NotSupportedException)
                {
                    // NotSupportedException gets its own message that names HTTPS.
                    this._mainWindow.ShowError(this.I18N("MsgErrHTTPSNotSupported"));
                }
                catch (OperationCanceledException)
                {
                    // This also catches the TaskCanceledException that HttpClient raises on a
                    // timeout.
                    this._mainWindow.ShowError(this.I18N("MsgErrCannotCreateProxy"));
                }
                Application.Current.Dispatcher.Invoke(delegate
                {
                    Mouse.OverrideCursor = null;
                    this.IsEnabled = true;
                });
            }
        }
    }
}
