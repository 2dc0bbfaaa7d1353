/*
 * Lets the user enter a customer number and password, fetch that customer's licenses from a web
 * service, pick one license, see its sublicenses in a grid and claim a free one. A search posts a
 * JSON request through the main window's HTTP client. Each returned license becomes a button, and
 * the first button is clicked automatically, which posts a second request for that license's
 * sublicenses. The IsReady flag, switched by StartSync and StopSync, keeps a new request from
 * starting while one is running. OK is enabled only for a row with the localized not-occupied
 * status, and closing by any route shows the main window again.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace license_client
{
    public partial class SublicenseWindow : Window
    {
        /// <summary>
        /// Set once a license search has finished, whether it found licenses or not;
        /// Window_Activated searches on its own only while this is false, and Window_Closing resets
        /// it.
        /// </summary>
        private bool mInitializedLicenselist = false;
        /// <summary>
        /// License number of the selected button, read from its Tag in License_Click and passed to
        /// GetLicense on OK.
        /// </summary>
        private string mLicense;
        /// <summary>
        /// License_Click sets this button back to normal weight before bolding the clicked one, so
        /// it must already hold a button before the first click; the finally block in
        /// GetLicensesAsync assigns it first.
        /// </summary>
        private Button mSelectedLicenseBtn;
        private SubLicItem mSelectedSublicense;
        private MainWindow mMainWindow;

        private string I18N(string iName)
        {
            return mMainWindow.I18N(iName);
        }

        /// <summary>
        /// False while a request is running; LookForLicenses and License_Click do nothing then, so
        /// extra Return presses or clicks are dropped rather than queued.
        /// </summary>
        private bool IsReady { get; set; } = true;

        /// <summary>
        /// Builds only the controls; mMainWindow stays null here.
        /// </summary>
        public SublicenseWindow()
        {
            InitializeComponent();
        }

        public SublicenseWindow(MainWindow iMainWindow, string iCustomer)
        {
            // Assigned before anything else because every I18N call below goes through it.
            mMainWindow = iMainWindow;
            InitializeComponent();
            Title = I18N("sublicenseGroupBox");

            // localize the controls of the SublicenseWindow
            CustomerNoLbl.Content = I18N("customerLabel");
            PasswordLbl.Content = I18N("passwordLabel");
            rememberPasswordCheckbox.Content = I18N("rememberPassword");
            SearchButton.Content = I18N("searchButton");
            OKButton.Content = I18N("okButton");
            CancelButton.Content = I18N("cancelButton");
            LicenseGroupBox.Header = I18N("licenseGroupBox");
            SublicenseGroupBox.Header = I18N("sublicenseGroupBox");
            SublicenseGrid.Columns[0].Header = I18N("reservation");
            SublicenseGrid.Columns[1].Header = I18N("sublicense");
            SublicenseGrid.Columns[2].Header = I18N("use");
            // An empty customer argument falls back to the number saved in the main window; a
            // given one replaces the saved value.
            if (string.IsNullOrEmpty(iCustomer))
            {
                CustomerInput.Text = iMainWindow.SavedCustomer;
            }
            else
            {
                CustomerInput.Text = iCustomer;
                mMainWindow.SavedCustomer = iCustomer;
            }
            // The checkbox starts ticked, so pressing Search keeps saving the fields unless the
            // user unticks it.
            PasswordInput.Password = iMainWindow.SavedPassword;
            rememberPasswordCheckbox.IsChecked = true;
            mInitializedLicenselist = false;
            mMainWindow.CenterWindowOnScreen(this);
        }

        /// <summary>
        /// Runs on every activation, including the return from the help window, but searches on its
        /// own only when both fields are filled and no search has finished yet.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            // Once a search has run, the OK button keeps the state that the selection gave it.
            if (!mInitializedLicenselist)
            {
                OKButton.IsEnabled = false;
            }
            if ((CustomerInput.Text.Length > 0) && (PasswordInput.Password.Length > 0) && (!mInitializedLicenselist))
            {
                LookForLicenses();
            }
        }

        /// <summary>
        /// Return searches without touching the saved customer and password; only the Search button
        /// updates them.
        /// </summary>
        private void CustomerInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                LookForLicenses();
            }
        }

        private void PasswordInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                LookForLicenses();
            }
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            // With the box unticked, both saved values are cleared rather than left at their old
            // contents.
            if (rememberPasswordCheckbox.IsChecked.GetValueOrDefault())
            {
                mMainWindow.SavedPassword = PasswordInput.Password;
                mMainWindow.SavedCustomer = CustomerInput.Text;
            }
            else
            {
                mMainWindow.SavedPassword = "";
                mMainWindow.SavedCustomer = "";
            }
            LookForLicenses();
        }

		private void SublicenseGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            SublicenseSelectCurrent();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
            else if (e.Key.ToString() == "F1")
            {
                // Hidden rather than closed, so Window_Closing does not run and the main window is
                // not shown; the help window receives this window.
                Hide();
                HelpWindow helpWindow = new HelpWindow(this, mMainWindow);
                helpWindow.Show();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Escape, Cancel, OK and the title bar all end here, so the main window reappears after
        /// each of them.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            mInitializedLicenselist = false;
            mMainWindow.Show();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The status is compared with localized text, the same text AddSublicensesToGrid
            // stored, so an occupied row just closes the window.
            if (mSelectedSublicense.Status == I18N("NotOccupied"))
            {
                mMainWindow.GetLicense(mLicense, mSelectedSublicense.Id, CustomerInput.Text, "");
                // The settings file is read again after GetLicense.
                mMainWindow.ReadSettingsFile();
            }
            Close();
        }

        /// <summary>
        /// StartSync(false) marks a request as running and shows the refresh icon; StartSync(true),
        /// used by StopSync, reverses both.
        /// </summary>
        private void StartSync(bool iIsReady = false)
        {
            IsReady = iIsReady;
            RefreshIcon.Visibility = iIsReady ? Visibility.Hidden : Visibility.Visible;
        }

        private void StopSync()
        {
            StartSync(true);
        }

        private void LookForLicenses()
        {
            if (IsReady)
            {
                StartSync(false);
                // Sent as compact JSON with the three keys I_CUSTOMER_NO, I_PASSWORD and I_APPNO.
                JObject requestObject = new JObject
                {
                    ["I_CUSTOMER_NO"] = CustomerInput.Text,
                    ["I_PASSWORD"] = PasswordInput.Password,
                    ["I_APPNO"] = MainWindow.ApplicationNo
                };
                // Not awaited: the async void method returns at its first await, and IsReady stays
                // false until its finally block runs.
                GetLicensesAsync(requestObject.ToString(Formatting.None));
            }
        }

        private async void GetLicensesAsync(string iRequest)
        {
            try
            {
                // Old buttons are removed before the request, so a failed search leaves the panel
                // empty and the finally block selects nothing.
                LicenseStackPanel.Children.Clear();
                // The JSON travels as one form field named "request".
                FormUrlEncodedContent content = new FormUrlEncodedContent(new Dictionary<string, string> { { "request", iRequest } });
                HttpResponseMessage response = await mMainWindow.InternetClient.PostAsync(mMainWindow.UrlLicensesGet, content);
                string responseText = await response.Content.ReadAsStringAsync();
                JObject jsonObject = JObject.Parse(responseText);
                string message = I18N("MsgErrUnknown");
                // A reply without O_ERR is reported as an unknown error tagged with this method's
                // name; the return still runs the finally block.
                if (jsonObject["O_ERR"] == null)
                {
                    message = I18N("MsgErrUnknown") + "(GetLicensesAsync)";
                    mMainWindow.ShowError(message);
                    return;
                }
                string errorCode = jsonObject["O_ERR"].ToString();
                if (errorCode == "200")
                {
                    AddLicensesToStackPanel((JArray)jsonObject["licenses"]);
                    return;
                }
                // Codes not listed keep the generic unknown-error text set above; several negative
                // codes share the no-license message.
                switch (errorCode)
                {
                    case "-1":
                    case "-2":
                    case "-3":
                        message = I18N("MsgNoLicenseFound");
                        break;
                    case "-4":
                        message = I18N("MsgErrNoSublicenseAvailable");
                        break;
                    case "-5":
                    case "-6":
                        message = I18N("MsgNoLicenseFound");
                        break;
                    case "-7":
                        message = I18N("MsgErrLicenseAlreadyToOther");
                        break;
                    case "-8":
                        message = I18N("MsgErrNoValidLicensePassword");
                        break;
                    case "-9":
                        message = I18N("MsgErrAlreadyAssignedLicense");
                        break;
                    case "-10":
                        message = I18N("MsgErrNoValidPassword");
                        break;
                    case "-11":
                        message = I18N("MsgErrNoValidSublicense");
                        break;
                    case "-12":
                        message = I18N("MsgErrUnclosedLicense");
                        break;
                    case "400":
                        message = I18N("MsgErr400");
                        break;
                    case "401":
                        message = I18N("MsgErr401");
                        break;
                    case "404":
                        message = I18N("MsgErr404");
                        break;
                    case "410":
                        message = I18N("MsgErr410");
                        break;
                    case "411":
                        message = I18N("MsgErr411");
                        break;
                    case "412":
                        message = I18N("MsgErr412");
                        break;
                    case "413":
                        message = I18N("MsgErr413");
                        break;
                    case "414":
                        message = I18N("MsgErr414");
                        break;
                    case "415":
                        message = I18N("MsgErr415");
                        break;
                }
                mMainWindow.ShowError(message);
            }
            catch (HttpRequestException ex)
            {
                mMainWindow.ShowError(I18N("MsgVerifyConnection") + Environment.NewLine + Environment.NewLine + ex.Message);
            }
            catch (Exception ex)
            {
                mMainWindow.ShowError(ex.Message);
            }
            finally
            {
                // Must run before License_Click below, which does nothing while IsReady is false.
                StopSync();
                // Set after every search, found or not, so that activating the window does not
                // search again.
                mInitializedLicenselist = true;
                // The first license is clicked automatically; mSelectedLicenseBtn is set to it
                // first so the normal-weight reset in License_Click has a target.
                if (LicenseStackPanel.Children.Count > 0)
                {
                    mSelectedLicenseBtn = (Button)LicenseStackPanel.Children[0];
                    License_Click(mSelectedLicenseBtn, EventArgs.Empty);
                }
            }
        }

        private void AddLicensesToStackPanel(JArray iLicenses)
        {
            foreach (JToken license in iLicenses)
            {
                // A license without f_no, lt_name or l_kind_of_use throws here, and the exception
                // is shown by the catch in GetLicensesAsync.
                string licenseNo = license["f_no"].ToString();
                string licenseName = license["lt_name"].ToString();
                string kindOfUse = license["l_kind_of_use"].ToString();
                TextBlock textBlock = new TextBlock
                {
                    Text = string.Format(CultureInfo.CurrentCulture, "{0} {1}", licenseName, licenseNo),
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center
                };
                // For name "Basic", number "1001" and kind "Network" the text is "Basic 1001", a
                // line break, then "Network"; an empty kind leaves one line.
                if (kindOfUse.Length > 0)
                {
                    textBlock.Text = string.Format(CultureInfo.CurrentCulture, "{0}\n{1}", textBlock.Text, kindOfUse);
                }
                Button licenseButton = new Button
                {
                    Content = textBlock,
                    Tag = licenseNo,
                    Width = LicenseStackPanel.Width - 260,
                    Padding = new Thickness(5, 3, 5, 3)
                };
                // Thickness is a struct, so it is copied, changed and assigned back; setting
                // Margin.Top directly would not compile.
                Thickness margin = licenseButton.Margin;
                margin.Top = 10;
                licenseButton.Margin = margin;
                licenseButton.Click += License_Click;
                LicenseStackPanel.Children.Add(licenseButton);
            }
        }

        /// <summary>
        /// Takes EventArgs so it serves both as the buttons' Click handler and as the direct call
        /// from GetLicensesAsync.
        /// </summary>
        private void License_Click(object sender, EventArgs e)
        {
            if (IsReady)
            {
                StartSync(false);
                mSelectedLicenseBtn.FontWeight = FontWeights.Normal;
                // Uses the fields' current text, not the values of the last search, and unlike the
                // license search sends no I_APPNO.
                string customer = CustomerInput.Text;
                string password = PasswordInput.Password;
                Button clickedButton = (Button)sender;
                mSelectedLicenseBtn = clickedButton;
                mSelectedLicenseBtn.FontWeight = FontWeights.Bold;
                mLicense = clickedButton.Tag.ToString();
                JObject requestObject = new JObject
                {
                    ["I_LICENSE_NO"] = mLicense,
                    ["I_CUSTOMER_NO"] = customer,
                    ["I_PASSWORD"] = password
                };
                GetSublicensesAsync(requestObject.ToString(Formatting.None));
            }
        }

        private async void GetSublicensesAsync(string iRequest)
        {
            try
            {
                // Rows of the previous license are removed before the new request.
                if (!SublicenseGrid.Items.IsEmpty)
                {
                    SublicenseGrid.Items.Clear();
                    SublicenseGrid.Items.Refresh();
                }
                JObject jsonObject = null;
                // Up to three posts, retried only when the reply is not valid JSON; after a bad
                // reply on the first or second attempt the thread sleeps 125 ms, and on the third
                // the error with the raw reply is shown and jsonObject stays null.
                int attempt = 3;
                do
                {
                    FormUrlEncodedContent content = new FormUrlEncodedContent(new Dictionary<string, string> { { "request", iRequest } });
                    HttpResponseMessage response = await mMainWindow.InternetClient.PostAsync(mMainWindow.UrlSublicensesGet, content);
                    string responseText = await response.Content.ReadAsStringAsync();
                    try
                    {
                        jsonObject = JObject.Parse(responseText);
                    }
                    catch (Exception ex)
                    {
                        if (attempt == 1)
                        {
                            mMainWindow.ShowError(I18N("MsgVerifyConnection") + "\n\n" + ex.Message + "\n\n" + responseText);
                        }
                        else
                        {
                            // Thread.Sleep is synchronous, so the window stays unresponsive for
                            // the 125 ms wait.
                            Thread.Sleep(125);
                        }
                    }
                    if (jsonObject != null)
                    {
                        break;
                    }
                    attempt--;
                } while (attempt > 0);

                if (jsonObject != null)
                {
                    // Any code other than "200" shows the server's own O_MSG text instead of a
                    // localized message.
                    if (jsonObject["O_ERR"].ToString() == "200")
                    {
                        AddSublicensesToGrid((JArray)jsonObject["sublicense-state"]);
                        return;
                    }
                    mMainWindow.ShowError(jsonObject["O_MSG"].ToString());
                }
            }
            catch (HttpRequestException ex)
            {
                mMainWindow.ShowError(I18N("MsgVerifyConnection") + "\n\n" + ex.Message);
            }
            catch (Exception ex)
            {
                mMainWindow.ShowError(ex.Message);
            }
            finally
            {
                // Runs on every path, so the license buttons accept clicks again.
                StopSync();
            }
        }

        private void AddSublicensesToGrid(JArray iSublicenses)
        {
            // Each entry is parsed again from its text; f_occupied "0" means free, and any other
            // value counts as occupied.
            foreach (JToken sublicense in iSublicenses.Children())
            {
                JObject sublicenseObject = JObject.Parse(sublicense.ToString());
                string status = sublicenseObject["f_occupied"].ToString() == "0" ? I18N("NotOccupied") : I18N("Occupied");
                SubLicItem item = new SubLicItem(sublicenseObject["f_no"].ToString(), sublicenseObject["f_usage"].ToString(), status);
                SublicenseGrid.Items.Add(item);
            }
            // The first row becomes current and is stored as the selected sublicense.
            if (SublicenseGrid.Items.Count > 0)
            {
                SublicenseGrid.CurrentItem = SublicenseGrid.Items[0];
                mSelectedSublicense = (SubLicItem)SublicenseGrid.CurrentItem;
            }
            // With exactly one row, the OK button is updated here as well, through
            // SublicenseSelectCurrent.
            if (SublicenseGrid.Items.Count == 1 && SublicenseGrid.CurrentItem != null)
            {
                SublicenseSelectCurrent();
            }
        }

        /// <summary>
        /// Runs on each change of selected cells and after a single-row load; OK is enabled only
        /// when a current row exists and its status equals the localized not-occupied text.
        /// </summary>
        private void SublicenseSelectCurrent()
        {
            if (SublicenseGrid.Items.Count > 0)
            {
                mSelectedSublicense = (SubLicItem)SublicenseGrid.CurrentItem;
            }
            else
            {
                mSelectedSublicense = null;
            }
            OKButton.IsEnabled = mSelectedSublicense != null && mSelectedSublicense.Status == I18N("NotOccupied");
        }
    }
}
