/*
 * Decides which trial, upgrade or suspended banner the main window shows, prepares the
 * unattended-access setup panel, and runs an instant connection to a partner computer. The connect
 * click checks account status and remaining trial days, then calls InstantRemoteControl (or
 * InstantFileTransfer). InstantRemoteControl validates the partner ID and four-character key,
 * registers this machine with the web API, and fetches the partner's details. It then queries the
 * host on a background thread for up to 20 seconds and starts the viewer process with a
 * space-separated list of encrypted arguments. The code shares state through the class-level ini
 * settings reader, the MACID, storedSessionIDText and generatedSessionID fields, and the session
 * ID collections that are written to StoredValues.xml.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Xml.Linq;
using System.Security.Principal;
using ObriTo.Common;
using Newtonsoft.Json;

namespace ObriTo
{
    public partial class CalvaBexSuit : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Chooses between the upgrade banner and the trial banner from two settings: the trial day
        /// count, stored in a section named by the signed-in Username, and AccountStatus under
        /// General Settings. When a day count exists and the status is not 'S', the value '0' shows
        /// the upgrade banner and any other value shows the count. Otherwise the ecomflag setting
        /// picks a suspended message. Those changes are queued on the dispatcher, so they are
        /// applied after this method has returned. Any exception is logged and swallowed, and the
        /// grids keep whatever visibility they already had.
        /// </summary>
        private void ShowFreeTrialWithoutConfigureGrid()
        {

            try
            {
                string strRemainingFreeTrailDays = string.Empty;
                // The section name is itself read from settings (Username under DesktopIconClick),
                // so each signed-in user has their own day count.
                strRemainingFreeTrailDays = ini.Read("FreeTrailDays", ini.Read("Username", "DesktopIconClick"));
                string strCountStatus = ini.Read("AccountStatus", "General Settings");
                // The trial path needs a non-empty day count and a status other than 'S'. For
                // example, days '5' with status 'A' shows '5 Days', while days '5' with status
                // 'S', or an empty day count, falls to the ecomflag checks below.
                if (!string.IsNullOrEmpty(strRemainingFreeTrailDays) && (strCountStatus != "S"))
                {
                    // Only the exact string '0' counts as an expired trial; any other non-empty
                    // text, such as '00', is shown as a day count.
                    if (strRemainingFreeTrailDays == "0")
                    {
                        UpgradeGrid.Visibility = Visibility.Visible;
                        FreeTrialWithoutConfigureGrid.Visibility = Visibility.Collapsed;
                        FreeTrialGrid.Visibility = Visibility.Collapsed;
                        IniFile ini = new IniFile("RPCSettings.ini");
                        // The plan type and the account status are both read from this
                        // RPCSettings.ini instance, as in the other banner blocks.
                        if ((ini.Read("PlanType", "General Settings").ToLower() == "paid user") && (ini.Read("AccountStatus", "General Settings").ToLower() == "s"))
                        {
                            // The plan type and status are compared after ToLower, so 'Paid User'
                            // and 'S' match as well as their lower-case forms.
                            UpgradeMsg.Text = "Your account has been suspended. In order to continue using the services, reactivate your account.";
                            Upgrade.Content = "Reactivate";
                        }
                        RPCSuiteLog.WriteLogFile("FreeTrailDays left so showing Upgrade banner");
                    }
                    else
                    {
                        // Both day labels get the same text; a stored value of '12' becomes '12
                        // Days' in each.
                        DaysText.Text = strRemainingFreeTrailDays + " Days";
                        DaysText1.Text = strRemainingFreeTrailDays + " Days";
                        FreeTrialWithoutConfigureGrid.Visibility = Visibility.Visible;
                        FreeTrialGrid.Visibility = Visibility.Collapsed;
                        UpgradeGrid.Visibility = Visibility.Collapsed;
                        RPCSuiteLog.WriteLogFile("FreeTrailDays left +[" + strRemainingFreeTrailDays + "] showing FreeTrail banner without configure grid.");

                    }

                }
                else
                {
                    // ecomflag comes from the same per-user section as the trial days and decides
                    // which suspended wording and button state apply.
                    string strEcomflag = ini.Read("ecomflag", ini.Read("Username", "DesktopIconClick"));
                    // Flag 'Y' with status 'S' leads to the reactivate wording. BeginInvoke queues
                    // the delegate and returns at once, so a caller that checks grid visibility
                    // right after this method sees the state from before these changes.
                    if ((strEcomflag == "Y") && (strCountStatus == "S"))
                    {
                        // A Windows Forms MethodInvoker is used only as the delegate type handed
                        // to the WPF dispatcher.
                        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new System.Windows.Forms.MethodInvoker(delegate ()
                {

                    UpgradeGrid.Visibility = Visibility.Visible;
                    // A new reader for RPCSettings.ini is created inside the delegate, so the plan
                    // type and status reflect the file contents at the time the delegate runs, not
                    // at the time it was queued.
                    IniFile ini = new IniFile("RPCSettings.ini");
                    string strPlanType = ini.Read("PlanType", "General Settings");

                    string strAccountStatus = ini.Read("AccountStatus", "General Settings");
                    if ((strPlanType.ToLower() == "paid user") && (strAccountStatus.ToLower() == "s"))
                    {
                        UpgradeMsg.Text = "Your account has been suspended. In order to continue using the services, reactivate your account.";
                        Upgrade.Content = "Reactivate";
                    }

                    // strEcomflag and strCountStatus are the values captured from the enclosing
                    // method when the delegate was created.
                    if ((strEcomflag == "Y") && (strCountStatus == "S"))
                    {
                        UpgradeMsg.Text = "Your account has been suspended. In order to continue using the services, reactivate your account.";
                        Upgrade.Content = "Reactivate";
                    }
                    else if ((strEcomflag == "FT") || (strEcomflag == "S") || (string.IsNullOrEmpty(strEcomflag)) || (strEcomflag == "N"))
                    {
                        if ((strCountStatus == "S"))
                        {
                            // Flag 'S' sends the user to an admin and hides the button. The other
                            // flags show the button with the text 'Upgrade Now'.
                            if ((strEcomflag == "S") && (strCountStatus == "S"))
                            {
                                UpgradeMsg.Text = "Your account has been suspended. In order to reactivate your account contact your admin.";
                                Upgrade.Visibility = Visibility.Collapsed;
                            }
                            else
                            {
                                UpgradeMsg.Text = "Your account has been suspended. In order to reactivate and continue using the services, upgrade now.";

                                Upgrade.Visibility = Visibility.Visible;
                                Upgrade.Content = "Upgrade Now";
                            }
                        }
                    }

                    // Whichever message was chosen, the trial and configure grids are hidden, so
                    // only the upgrade banner remains visible.
                    FreeTrialWithoutConfigureGrid.Visibility = Visibility.Collapsed;
                    FreeTrialGrid.Visibility = Visibility.Collapsed;
                    ConfigureNowGrid.Visibility = Visibility.Collapsed;

                    RPCSuiteLog.WriteLogFile("Account cancelled/suspended, so showing upgrade banner");
                }));
                    }
                    else if ((strEcomflag == "FT") || (strEcomflag == "S") || (string.IsNullOrEmpty(strEcomflag)) || (strEcomflag == "N"))
                    {
                        // For flags 'FT', 'S', 'N' or empty, the suspended banner appears only
                        // when the account status is 'S'; with any other status this branch leaves
                        // every grid as it was.
                        if ((strCountStatus == "S"))
                        {
                            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new System.Windows.Forms.MethodInvoker(delegate ()
                    {

                        UpgradeGrid.Visibility = Visibility.Visible;
                        IniFile ini = new IniFile("RPCSettings.ini");
                        string strPlanType = ini.Read("PlanType", "General Settings");

                        string strAccountStatus = ini.Read("AccountStatus", "General Settings");

                        // The rule matches the one above: flag 'S' hides the button and points to
                        // an admin, while 'FT', 'N' or an empty flag offer 'Upgrade Now'.
                        if ((strEcomflag == "S") && (strCountStatus == "S"))
                        {
                            UpgradeMsg.Text = "Your account has been suspended. In order to reactivate your account contact your admin.";
                            Upgrade.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            UpgradeMsg.Text = "Your account has been suspended. In order to reactivate and continue using the services, upgrade now.";

                            Upgrade.Visibility = Visibility.Visible;
                            Upgrade.Content = "Upgrade Now";
                        }
                        // The trial and configure grids are collapsed after the message is set,
                        // leaving the upgrade banner as the only visible banner.
                        FreeTrialWithoutConfigureGrid.Visibility = Visibility.Collapsed;
                        FreeTrialGrid.Visibility = Visibility.Collapsed;
                        ConfigureNowGrid.Visibility = Visibility.Collapsed;

                        RPCSuiteLog.WriteLogFile("Free Account cancelled/suspended, so showing upgrade banner");
                    }));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The full exception text goes to the log and the exception is not rethrown, so
                // the caller continues as if the banners had been set.
                RPCSuiteLog.WriteLogFile("Exception @ ShowFreeTrialWithoutConfigureGrid [" + ex.ToString() + "]");
            }
        }
        /// <summary>
        /// Switches the main area to the unattended-access setup panel. It clears the enterprise
        /// error, shows the logged-in or login label, hides the other panels, and shows the
        /// personal or enterprise form depending on App.IsUser. It then refreshes the banners,
        /// fills in the host description, clears both key fields, moves focus to the first empty
        /// field, and resets the list margins.
        /// </summary>
        void enableUnattendedAccess()
        {
            EntConfigErrorMessage.Text = "";
            EntConfigErrorMessage.Visibility = Visibility.Collapsed;
            // Only the exact string 'true' counts as logged in; a missing or different value shows
            // the login label.
            if (ini.Read("Login", "DesktopIconClick") == "true")
            {
                LoggedInLabel.Visibility = Visibility.Visible;
                LoginLabel.Visibility = Visibility.Collapsed;
            }
            else
            {
                LoggedInLabel.Visibility = Visibility.Collapsed;
                LoginLabel.Visibility = Visibility.Visible;
            }
            AccessRemoteComputerGrid.Visibility = Visibility.Collapsed;
            PreferenceGrid.Visibility = Visibility.Collapsed;
            FeedbackGrid.Visibility = Visibility.Collapsed;
            ConfigureNowGrid.Visibility = Visibility.Collapsed;


            // App.IsUser true selects the personal configure form; false selects the enterprise
            // form. The description box filled below follows the same choice.
            if (App.IsUser == true)
            {
                ConfigureRemoteAccess.Visibility = Visibility.Visible;
                EnterPriseConfigureRemoteAccess.Visibility = Visibility.Collapsed;
            }
            else
            {
                ConfigureRemoteAccess.Visibility = Visibility.Collapsed;
                EnterPriseConfigureRemoteAccess.Visibility = Visibility.Visible;
            }
            ProvideInstantAccessGrid.Visibility = Visibility.Collapsed;
            LoggedInGrid.Visibility = Visibility.Collapsed;
            LoginGrid.Visibility = Visibility.Collapsed;
            SSOLoginGrid.Visibility = Visibility.Collapsed;
            SignUpNowGrid.Visibility = Visibility.Collapsed;
            ConfigureNowGrid.Visibility = Visibility.Collapsed;

            // The banner choice may queue dispatcher work, so the visibility checks that follow
            // run against the grid states set just above, not against that queued work.
            ShowFreeTrialWithoutConfigureGrid();
            RPCSuiteLog.WriteLogFile("ShowFreeTrialWithoutConfigureGrid5");

            // SignUpNowGrid and ConfigureNowGrid were collapsed a few lines earlier, so the
            // visible list, either HostListView or GroupHostListView, gets a zero margin.
            if ((SignUpNowGrid.Visibility == Visibility.Collapsed) && (ConfigureNowGrid.Visibility == Visibility.Collapsed))
            {
                if (ListGrid.Visibility == Visibility.Visible)
                {
                    HostListView.Margin = new Thickness(0, 0, 0, 0);
                }
                else
                {
                    GroupHostListView.Margin = new Thickness(0, 0, 0, 0);
                }
            }


            // The key fields are reset to this empty value each time the panel opens, so a key is
            // never carried over from an earlier visit.
            string password = "";

            // A blank or whitespace-only Host Description under RegSettings falls back to
            // Environment.MachineName. For example, '  ' becomes the computer's name.
            string hostName = ini.Read("Host Description", "RegSettings");
            if (string.IsNullOrEmpty(hostName.Trim()))
            {
                hostName = Environment.MachineName;
            }
            if (App.IsUser == true)
            {
                hostHostDesc.Text = hostName;
                hostHostDesc.Focus();
            }
            else
            {
                EnterPrisehostHostDesc.Text = hostName;
                EnterPrisehostHostDesc.Focus();
            }
            // The chained assignment clears the key box and the confirmation box together.
            hostHostKeyConfirm.Password = hostHostKey.Password = password;
            // These Focus calls run one after another, so only the last one holds. The final focus
            // is then decided by the checks below.
            hostHostKey.Focus();
            hostHostKeyConfirm.Focus();
            enableRemoteAccess.Focus();

            // Focus goes to the first empty field, in the order description, key, confirmation,
            // and otherwise to the enable button. For example, with description 'PC1' and both
            // keys just cleared, focus lands on hostHostKey.
            if (string.IsNullOrEmpty(hostHostDesc.Text.Trim()))
            {
                if (App.IsUser == true)
                {
                    hostHostDesc.Focus();
                }
                else
                {
                    EnterPrisehostHostDesc.Focus();
                }
            }
            else if (string.IsNullOrEmpty(hostHostKey.Password.Trim()))
            {
                hostHostKey.Focus();
            }
            else if (string.IsNullOrEmpty(hostHostKeyConfirm.Password.Trim()))
            {
                hostHostKeyConfirm.Focus();
            }
            else
            {
                enableRemoteAccess.Focus();
            }

            // When a sign-up or configure banner is visible, GroupHostListView gets a 34-unit
            // bottom margin to leave room for it; otherwise the visible list sits flush.
            if ((SignUpNowGrid.Visibility == Visibility.Collapsed) && (ConfigureNowGrid.Visibility == Visibility.Collapsed))
            {
                if (ListGrid.Visibility == Visibility.Visible)
                {
                    HostListView.Margin = new Thickness(0, 0, 0, 0);
                }
                else
                {
                    GroupHostListView.Margin = new Thickness(0, 0, 0, 0);
                }
            }
            else
            {
                GroupHostListView.Margin = new Thickness(0, 0, 0, 34);
            }

        }

        /// <summary>
        /// Gates the connect button. An attempt proceeds only when AccountStatus is not 'S' and the
        /// per-user trial days are not '0'. For example, status 'A' with days '3' proceeds, as does
        /// an empty day count, because only '0' blocks. Status 'S' or days '0' opens the upgrade
        /// dialog instead, unless bPopupOpned already marks a popup as open.
        /// </summary>
        private void instantConnect_Click(object sender, RoutedEventArgs e)
        {
            string strAccountStatus = string.Empty;

            strAccountStatus = ini.Read("AccountStatus", "General Settings");
            string strRemainingFreeTrailDays = string.Empty;
            strRemainingFreeTrailDays = ini.Read("FreeTrailDays", ini.Read("Username", "DesktopIconClick"));
            if (((string.IsNullOrEmpty(strAccountStatus)) || (strAccountStatus != "S")) && (strRemainingFreeTrailDays != "0"))
            {

                // A key that contains whitespace anywhere is rejected before the UI switches to
                // the connecting state, so InstantRemoteControl never receives such a key.
                if (HostKeyForInstant.Password.Any(char.IsWhiteSpace))
                {
                    ErrorText.Visibility = Visibility.Visible;
                    ErrorText.Text = "Key cannot contain spaces";
                    return;

                }

                // The error text is preset and then hidden; a later step makes it visible only if
                // that step fails.
                ErrorText.Text = "Remote computer is Offline";
                ErrorText.Visibility = Visibility.Collapsed;
                // When the VPN setting is '1', no attempt is started and only the cursor is reset
                // below.
                if (ini.Read("VPN", "General Settings") != "1")
                {
                    SessionBtn.Visibility = Visibility.Collapsed;
                    ConnectingMsg.Content = "Connecting ...";
                    StartConnectStack.Visibility = Visibility.Visible;
                    RefreshControl(StartConnectStack);
                    RefreshControl(ConnectingMsg);
                    RefreshControl(SessionBtn);
                    // The radio buttons choose remote control or file transfer. If neither is
                    // checked, no attempt runs and the connecting stack stays shown.
                    if (RadioRemoteControl.IsChecked == true)
                    {
                        // InstantRemoteControl runs synchronously on the UI thread, including its
                        // web calls and a wait of up to 20 seconds. The wait cursor is set for
                        // that span and reset to Arrow after the call returns.
                        Mouse.OverrideCursor = Cursors.Wait;
                        InstantRemoteControl();
                    }
                    else if (RadioFileTransfer.IsChecked == true)
                    {
                        Mouse.OverrideCursor = Cursors.Wait;
                        InstantFileTransfer();
                    }
                    SessionIDIntellisense.Visibility = Visibility.Collapsed;
                }
                Mouse.OverrideCursor = Cursors.Arrow;
            }
            else
            {
                Mouse.OverrideCursor = Cursors.Arrow;
                if (bPopupOpned == false)
                {
                    // The dialog is owned by this window and centered on it. The window is dimmed
                    // to 0.3 opacity while ShowDialog blocks, then both are restored.
                    UpgradeBox objUpgradeBox = new UpgradeBox(this) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                    this.Opacity = 0.3;
                    objUpgradeBox.ShowDialog();
                    objUpgradeBox.Opacity = 1;
                    this.Opacity = 1;
                }

                // Returning here skips any connection work, whether or not the dialog was shown.
                return;
            }



        }

        /// <summary>
        /// Runs one instant remote-control attempt on the calling thread. It validates the partner
        /// ID and key, resolves this machine's ID, and calls the register and details endpoints. It
        /// then queries the host on a worker thread, builds the viewer's argument string, and
        /// starts the viewer. Each failure path shows its own message in ErrorText, restores the
        /// connect button and hides the connecting stack. For example, partner ID 'abc' with key
        /// 'k9z1' passes validation, while key 'k9z' stops with the four-character message.
        /// </summary>
        private void InstantRemoteControl()
        {
            SessionBtn.Visibility = Visibility.Collapsed;
            ConnectingMsg.Content = "Connecting ...";
            StartConnectStack.Visibility = Visibility.Visible;
            // The trimmed partner ID is kept in storedSessionIDText, which later names ini
            // entries, the saved session list and the instantSessionIds key. generatedSessionID
            // holds this machine's own ID exactly as displayed.
            storedSessionIDText = SessionIdBox.Text.Trim();
            generatedSessionID = sessionIDBox.Text;




            ErrorText.Visibility = Visibility.Collapsed;
            // Validation order is: empty partner ID, partner ID equal to this machine's ID, empty
            // key, then wrong key length. The first failing check returns with its own message.
            if (storedSessionIDText == "")
            {
                SessionIdBox.Focus();
                ErrorText.Text = "Enter Partner's ID";
                ErrorText.Visibility = Visibility.Visible;
                SessionBtn.Visibility = Visibility.Visible;
                StartConnectStack.Visibility = Visibility.Collapsed;
                ConnectingMsg.Content = "";
                SessionIDIntellisense.Visibility = Visibility.Collapsed;
                return;
            }

            else if (storedSessionIDText == generatedSessionID.Trim())
            {
                SessionIdBox.Focus();
                ErrorText.Text = "Cannot connect to your own computer.";
                ErrorText.Visibility = Visibility.Visible;
                SessionBtn.Visibility = Visibility.Visible;
                StartConnectStack.Visibility = Visibility.Collapsed;
                ConnectingMsg.Content = "";
                SessionIDIntellisense.Visibility = Visibility.Collapsed;
                return;
            }

            else if (HostKeyForInstant.Password == "")
            {
                HostKeyForInstant.Focus();

                ErrorText.Text = "Enter valid Key";
                ErrorText.Visibility = Visibility.Visible;
                SessionBtn.Visibility = Visibility.Visible;
                StartConnectStack.Visibility = Visibility.Collapsed;
                ConnectingMsg.Content = "";
                return;
            }
            else if (HostKeyForInstant.Password.Length != 4)
            {
                HostKeyForInstant.Focus();


                ErrorText.Text = "Key should be of 4 characters";
                ErrorText.Visibility = Visibility.Visible;
                SessionBtn.Visibility = Visibility.Visible;
                StartConnectStack.Visibility = Visibility.Collapsed;
                ConnectingMsg.Content = "";
                return;
            }

            // MACID is cached in a field. On the first attempt it comes from the ID setting or, if
            // that is blank, from GetMACAddress. A non-empty computed value is written back to ID
            // so later runs read it instead.
            string macid = "";
            if (string.IsNullOrEmpty(MACID))
            {
                if (string.IsNullOrEmpty(ini.Read("ID", "General Settings").Trim()))
                {
                    MACID = GetMACAddress(MACID);
                    if (!string.IsNullOrEmpty(MACID))
                    {
                        ini.Write("ID", MACID, "General Settings");
                    }
                }
                else
                {
                    MACID = ini.Read("ID", "General Settings").Trim();
                }
            }
            // With no machine ID the attempt cannot register, so it stops and clears
            // isInstanceActive.
            if (string.IsNullOrEmpty(MACID))
            {
                string errMsg = "RPCSuite : Login : Failed : MACID empty";
                RPCSuiteLog.WriteLogFile(DateTime.Now.ToString() + " " + errMsg);
                ErrorInstantAccess("Unable to setup instant access. Try again later");
                isInstanceActive = false;
                return;
            }
            macid = MACID;
            //Connect with host using the given session id and key
            string strInstantResultReg = "";

            string postData = "";
            // The register request sends the viewer token, a proxy topic read from the AT section
            // under the username as key, the machine ID, the OS name and the product version. Each
            // value is URL-encoded so that characters such as '&' or '=' inside a value cannot
            // split the form fields.
            string api = "https://web1.portal.example/rpcnew/api/ota/v1/register";
            string viewerToken = ini.Read("ViewerAT", "AT");
            string ProductVersion = ini.Read("ProductVersion", "General Settings");
            var viewerUserName = ini.Read("Username", "DesktopIconClick");
            string strjsonPostResult = string.Empty;
            postData = "token=" + HttpUtility.UrlEncode(viewerToken) + "&proxy_topic=" + HttpUtility.UrlEncode(ini.Read(viewerUserName, "AT")) + "&id=" + HttpUtility.UrlEncode(macid) + "&os=" + HttpUtility.UrlEncode(GetCustomOSName()) + "&version=" + HttpUtility.UrlEncode(ProductVersion);
            // ExecuteURL returns the response body through its ref argument; the JSON handling
            // below works on that string.
            ExecuteURL(api, ref strjsonPostResult, postData);
            JavaScriptSerializer jsonSerializerClient = new JavaScriptSerializer();
            // MaxJsonLength is raised to Int32.MaxValue so that long replies are not rejected by
            // the serializer's length limit.
            jsonSerializerClient.MaxJsonLength = Int32.MaxValue;
            // A failed POST (empty result), a reply that is not JSON or not a JSON object leaves
            // strInstantResultReg empty, and the attempt ends as "Unable to establish Connection".
            System.Collections.ICollection objData = null;
            try
            {
                objData = jsonSerializerClient.DeserializeObject(strjsonPostResult) as System.Collections.ICollection;
            }
            catch (Exception exParse)
            {
                RPCSuiteLog.WriteLogFile("RPCSuite : InstantAccess : register reply is not JSON : " + exParse.Message);
            }
            Dictionary<string, object> regReply = objData as Dictionary<string, object>;
            object objValue;
            string strkeyStatus = string.Empty;
            // A null regReply leaves strkeyStatus empty, and the check below then short-circuits
            // before regReply is used again, so no null dereference occurs.
            if (regReply != null && regReply.TryGetValue("status", out objValue))
            {
                strkeyStatus = objValue.ToString();
            }
            // The message is taken only when the status is exactly 'OK'; the comparison is
            // case-sensitive, so 'ok' is treated as a failure.
            if (strkeyStatus == "OK" && regReply.TryGetValue("message", out objValue))
            {
                strInstantResultReg = objValue.ToString();
            }

            try
            {
                string strClientID = string.Empty;
                string strClientSign = string.Empty;
                // A successful register message is colon-separated: index 1 is the client ID and
                // index 2 is the signature source. For example, 'Success:C1:S1' gives client ID
                // 'C1' and source 'S1'. A message with fewer than three parts throws an index
                // error, which the catch below turns into the generic failure.
                if (strInstantResultReg.Contains("Success"))
                {
                    string[] strRegArr = strInstantResultReg.Split(':');
                    strClientID = strRegArr[1].Trim();
                    strClientSign = strRegArr[2].Trim();
                    // The client signature is built by CreateToken from the machine ID and the
                    // returned source joined by a colon, such as 'M:S1', with an empty second
                    // argument.
                    string ClientSignText1 = macid + ":" + strClientSign;
                    string ClientSign = CreateToken(ClientSignText1, "");
                    string postData1 = "";

                    // The details request identifies the partner by its trimmed ID as
                    // host_client_id, together with the client ID and signature from the register
                    // step.
                    postData1 = "client_id=" + HttpUtility.UrlEncode(strClientID) + "&client_signature=" + HttpUtility.UrlEncode(ClientSign) + "&host_client_id=" + HttpUtility.UrlEncode(storedSessionIDText);
                    string api1 = "https://web1.portal.example/rpcnew/api/ota/v1/details";
                    strInstantResultReg = "";
                    string strjsonPostResultDetail = string.Empty;
                    ExecuteURL(api1, ref strjsonPostResultDetail, postData1);
                    jsonSerializerClient.MaxJsonLength = Int32.MaxValue;
                    // This reply is parsed without a guard. An unparsable reply, a null result or
                    // a non-object reply makes the parse or the dictionary cast throw, and the
                    // attempt ends in the outer catch with the generic connection message.
                    objData = jsonSerializerClient.DeserializeObject(strjsonPostResultDetail) as System.Collections.ICollection;
                    objValue = new object();
                    strkeyStatus = string.Empty;
                    if (((Dictionary<string, object>)objData).TryGetValue("status", out objValue))
                    {
                        strkeyStatus = objValue.ToString();
                    }
                    if (strkeyStatus == "OK" && ((Dictionary<string, object>)objData).TryGetValue("message", out objValue))
                    {
                        strInstantResultReg = objValue.ToString();
                    }
                    if (strInstantResultReg.Contains("Success"))
                    {
                        // The partner ID is recorded in the AT section with itself as the value.
                        ini.Write(storedSessionIDText.Trim(), storedSessionIDText.Trim(), "AT");
                        // The details message is colon-separated. Index 1 becomes the encrypted
                        // viewer token argument, index 2 is the access token used for the host
                        // query and appended unencrypted at the end, and index 3 is the session
                        // encryption key. For example, 'Success:V:T:K' sets LastInstantViewerAT to
                        // 'T' and the key to 'K'.
                        string[] resultArr2 = strInstantResultReg.Split(':');
                        LastInstantViewerAT = resultArr2[2].Trim();
                        string strEncryptionKey = resultArr2[3].Trim();
                        string hostIP = string.Empty, InstantVersion = string.Empty, instantHostMacID = string.Empty, InstantStatus = string.Empty, HostOSDetail = string.Empty, HostPublicIP = string.Empty, HostProxyList = string.Empty, HostOS = string.Empty, HostStatus = string.Empty;
                        // GetInstantID runs on its own STA thread and sets a manual-reset event
                        // when it finishes, while the UI thread waits up to 20000 ms. The lambda
                        // captures the result locals, so after the wait they hold whatever the
                        // thread has written; on a timeout they may still be empty.
                        var NewEventForInstant = new EventWaitHandle(false, EventResetMode.ManualReset);
                        Thread myThreadStartingUdp = new Thread(() =>
                        {
                            instantHostMacID = GetInstantID(storedSessionIDText, resultArr2[2].Trim(), ref InstantVersion, ref hostIP, ref InstantStatus, ref HostOSDetail, ref HostOS, ref HostStatus, ref HostPublicIP, ref HostProxyList);
                            NewEventForInstant.Set();
                        });
                        myThreadStartingUdp.TrySetApartmentState(ApartmentState.STA);
                        myThreadStartingUdp.Start();
                        NewEventForInstant.WaitOne(20000);
                        // A non-empty proxy list from the host query is handed to SaveBestProxy
                        // together with the partner ID; an empty list is only logged.
                        if (!string.IsNullOrEmpty(HostProxyList))
                        {
                            SaveBestProxy(HostProxyList, storedSessionIDText);
                        }
                        else
                        {
                            RPCSuiteLog.WriteLogFile("For instant access - No proxies received ");
                        }

                        RPCSuiteLog.WriteLogFile("MACID for instant host - " + instantHostMacID);
                        // A worker still running after the timeout is aborted before its result
                        // values are used.
                        if (myThreadStartingUdp != null && myThreadStartingUdp.IsAlive)
                        {
                            myThreadStartingUdp.Abort();
                        }
                        // The status checks run in this order: host status '0' (offline), instant
                        // status '2' (partner already in a session), then instant status '0'. The
                        // first match ends the attempt with its own message.
                        if (HostStatus == "0")
                        {
                            ErrorText.Text = "Remote computer is Offline";
                            ErrorText.Visibility = Visibility.Visible;
                            SessionBtn.Visibility = Visibility.Visible;
                            StartConnectStack.Visibility = Visibility.Collapsed;
                            ConnectingMsg.Content = "";
                            return;
                        }
                        else if (InstantStatus == "2")
                        {
                            RPCSuiteLog.WriteLogFile("System is in In-Session state. Aborting Instant Connection");
                            ErrorText.Visibility = Visibility.Collapsed;
                            ErrorText.Text = "Your Partner is In Session at the moment";
                            ErrorText.Visibility = Visibility.Visible;
                            SessionBtn.Visibility = Visibility.Visible;
                            StartConnectStack.Visibility = Visibility.Collapsed;
                            ConnectingMsg.Content = "";
                            SessionIDIntellisense.Visibility = Visibility.Collapsed;
                            this.Cursor = Cursors.Arrow;
                            return;
                        }
                        else if (InstantStatus == "0")
                        {
                            RPCSuiteLog.WriteLogFile("System is in offline state. Aborting Instant Connection");
                            ErrorText.Visibility = Visibility.Collapsed;
                            ErrorText.Text = "The remote computer is offline at the moment";
                            ErrorText.Visibility = Visibility.Visible;
                            SessionBtn.Visibility = Visibility.Visible;
                            StartConnectStack.Visibility = Visibility.Collapsed;
                            ConnectingMsg.Content = "";
                            SessionIDIntellisense.Visibility = Visibility.Collapsed;
                            this.Cursor = Cursors.Arrow;
                            return;
                        }
                        // Missing values are filled so that every argument slot of the viewer's
                        // command line holds a value. An empty host IP or OS detail gets a fixed
                        // string, and an empty version takes App.Version or, failing that, a fixed
                        // version string.
                        if (string.IsNullOrEmpty(hostIP))
                        {
                            RPCSuiteLog.WriteLogFile("hostIP - InstantRC- so setting [1.1.1.1]");
                            hostIP = "1.1.1.1";
                        }
                        if (string.IsNullOrEmpty(InstantVersion))
                        {
                            InstantVersion = App.Version;
                            if (string.IsNullOrEmpty(InstantVersion))
                            {
                                InstantVersion = "7.5.1";
                            }
                        }


                        if (string.IsNullOrEmpty(HostOSDetail.Trim()))
                        {
                            HostOSDetail = "0.0";
                        }
                        // Without the host's machine ID the attempt stops here, before any viewer
                        // arguments are built.
                        if (string.IsNullOrEmpty(instantHostMacID))
                        {
                            ErrorText.Visibility = Visibility.Collapsed;
                            ErrorText.Text = "Unable to get Instant CalvaBex Host Details";
                            ErrorText.Visibility = Visibility.Visible;
                            SessionBtn.Visibility = Visibility.Visible;
                            StartConnectStack.Visibility = Visibility.Collapsed;
                            ConnectingMsg.Content = "";
                            RPCSuiteLog.WriteLogFile("Unable to fetch macid of host. Aborting Instant Connection");
                            SessionIDIntellisense.Visibility = Visibility.Collapsed;
                            this.Cursor = Cursors.Arrow;
                            return;
                        }

                        // The route defaults to 'GO_TCP'. When both the viewer's stored public IP
                        // and the host's public IP, with anything after the first ':' removed, are
                        // known, equal addresses select 'GO_LAN', and ':INSTANT' is then appended.
                        // For example, host 'X:443' with own IP 'X' gives 'GO_LAN:INSTANT'. If
                        // either address is empty, the route stays plain 'GO_TCP'.
                        string uriInstant = "GO_TCP";
                        if (string.IsNullOrEmpty(HostPublicIP) == false)
                        {
                            string CurrentIPofHost = string.Empty;
                            if (HostPublicIP.Contains(":"))
                            {
                                CurrentIPofHost = HostPublicIP.Substring(0, HostPublicIP.IndexOf(':'));
                            }
                            else
                            {
                                CurrentIPofHost = HostPublicIP;
                            }
                            string MyIP = ini.Read("IP", "General Settings");

                            if ((string.IsNullOrEmpty(MyIP) == false) && (string.IsNullOrEmpty(CurrentIPofHost) == false))
                            {
                                if (MyIP == CurrentIPofHost)
                                {
                                    uriInstant = "GO_LAN";
                                }
                                else
                                {
                                    uriInstant = "GO_TCP";
                                }
                                uriInstant += ":INSTANT";
                                RPCSuiteLog.WriteLogFile("LAN Enhancement : Public IP of Viewer : " + MyIP + ", Public IP of Host : " + CurrentIPofHost + ", Connection going through : " + uriInstant);
                            }
                            else
                            {
                                RPCSuiteLog.WriteLogFile("LAN Enhancement : Public IP of Viewer is Empty (OR) Public IP of Host is Empty");
                            }

                        }

                        // The host OS is stored in an ini section named after the partner ID.
                        ini.Write("HostOS", HostOS.ToString(), storedSessionIDText.ToString());



                        string encrptStoredSessionID = storedSessionIDText.Trim();
                        string encrptHostMACID = storedSessionIDText.Trim();
                        string encrptPassword = storedSessionIDText.Trim();
                        string encrptEncryptionKey = string.Empty;
                        string encrptMachineID = string.Empty;
                        string encrptFromSystem = string.Empty;
                        string encrptFileTransfer = string.Empty;
                        string encrption_End = string.Empty;
                        string encrptSessionEncryptionKey = string.Empty;
                        string encrptViewerAT = string.Empty;
                        string encrptRemoteTransfer = string.Empty;
                        string encrptHostIP = string.Empty;
                        string encrptInstantHostMacID = string.Empty;
                        string encrptInstantVersion = string.Empty;
                        string encrptInstantHostOS = string.Empty;


                        // Each value is passed through EncryptPasswords separately, and the result
                        // is written to its own ref variable.
                        EncryptPasswords(encrptStoredSessionID, ref encrptEncryptionKey);
                        EncryptPasswords(encrptHostMACID, ref encrptMachineID);
                        EncryptPasswords(HostKeyForInstant.Password, ref encrption_End);
                        EncryptPasswords(encrptPassword, ref encrptFromSystem);
                        // The encrypted '1' and '0' serve as flag arguments. The same two values
                        // are reused below for the sound slot, so they are computed only once.
                        EncryptPasswords("1", ref encrptFileTransfer);
                        EncryptPasswords("0", ref encrptRemoteTransfer);
                        EncryptPasswords(strEncryptionKey, ref encrptSessionEncryptionKey);
                        EncryptPasswords(resultArr2[1].Trim(), ref encrptViewerAT);
                        EncryptPasswords(hostIP, ref encrptHostIP);
                        EncryptPasswords(instantHostMacID, ref encrptInstantHostMacID);
                        EncryptPasswords(InstantVersion, ref encrptInstantVersion);
                        EncryptPasswords(HostOSDetail, ref encrptInstantHostOS);
                        // The arguments are joined with single spaces in a fixed order: session
                        // ID, host machine ID, key, system, file-transfer flag, remote flag,
                        // session key, host IP, viewer token, sound flag, version, optional OS,
                        // raw token, route. Inserting or removing a slot shifts every later
                        // position.
                        strInstantResultReg = string.Copy(encrptEncryptionKey);
                        strInstantResultReg += " ";
                        strInstantResultReg += encrptInstantHostMacID;
                        strInstantResultReg += " ";
                        strInstantResultReg += encrption_End;
                        strInstantResultReg += " ";
                        strInstantResultReg += encrptFromSystem;
                        strInstantResultReg += " ";
                        strInstantResultReg += encrptFileTransfer;
                        strInstantResultReg += " ";
                        strInstantResultReg += encrptRemoteTransfer;
                        strInstantResultReg += " ";
                        GetP2PServerAddr(null);
                        strInstantResultReg += encrptSessionEncryptionKey;
                        strInstantResultReg += " ";
                        strInstantResultReg += encrptHostIP;
                        strInstantResultReg += " ";
                        strInstantResultReg += encrptViewerAT;
                        strInstantResultReg += " ";
                        // A ReceiveSound setting of '1' places the encrypted '1' in this slot; any
                        // other value places the encrypted '0'.
                        if (ini.Read("ReceiveSound", "General Settings") != "1")
                        {
                            strInstantResultReg += encrptRemoteTransfer;
                        }
                        else
                        {
                            strInstantResultReg += encrptFileTransfer;
                        }
                        strInstantResultReg += " ";
                        strInstantResultReg += encrptInstantVersion;
                        // The host OS slot is added only when App.IsWindows7orAbove is true;
                        // otherwise there is one argument fewer and every slot after it moves up
                        // one position.
                        if (App.IsWindows7orAbove)
                        {
                            strInstantResultReg += " ";
                            strInstantResultReg += encrptInstantHostOS;
                        }
                        strInstantResultReg += " ";
                        // The access token from the details reply is appended unencrypted,
                        // followed by the route chosen above.
                        strInstantResultReg += resultArr2[2].Trim();
                        strInstantResultReg += " ";
                        strInstantResultReg += uriInstant;
                        try
                        {
                            // The viewer is started from App.InstallPath. On success, its process
                            // ID is stored in instantSessionIds under the partner ID, replacing
                            // any earlier entry, and the partner ID is added to the saved list
                            // once only.
                            Process p = Process.Start(new ProcessStartInfo(App.InstallPath + "RPCCoreViewer.exe", strInstantResultReg));
                            if (StoredSessionIDCompleteList.Contains(storedSessionIDText.ToString()) == false)
                            {
                                StoredSessionIDCompleteList.Add(storedSessionIDText.ToString());
                            }
                            if (instantSessionIds.ContainsKey(storedSessionIDText))
                                instantSessionIds.Remove(storedSessionIDText);
                            instantSessionIds.Add(storedSessionIDText, p.Id);
                        }
                        catch (Exception exValU)
                        {
                            try
                            {
                                RPCSuiteLog.WriteLogFile("Exception while launching RPCViewer [" + exValU.ToString() + "], so going with Impersonation method  ");
                                // If starting the process directly throws, the viewer is launched
                                // through ImpersonationUtils.LaunchAsCurrentUser, and its returned
                                // ID is recorded in the same way. A second failure is only logged,
                                // and the method still goes on to save the list.
                                int usrPID = ImpersonationUtils.LaunchAsCurrentUser("RPCCoreViewer.exe " + strInstantResultReg, "RPCCoreViewer.exe");
                                if (StoredSessionIDCompleteList.Contains(storedSessionIDText.ToString()) == false)
                                {
                                    StoredSessionIDCompleteList.Add(storedSessionIDText.ToString());
                                }
                                if (instantSessionIds.ContainsKey(storedSessionIDText))
                                    instantSessionIds.Remove(storedSessionIDText);

                                instantSessionIds.Add(storedSessionIDText, usrPID);


                            }
                            catch (Exception exIn)
                            {
                                RPCSuiteLog.WriteLogFile("Exception while launching RPCViewer with Impersonation method  [" + exIn.ToString() + "]");

                            }

                        }

                        //save session ids and usernames in xml
                        try
                        {
                            // StoredValues.xml under App.dataPath is rewritten in full with two
                            // children, SessionIDs and Usernames, each holding one element per
                            // stored entry. A failure while writing is only logged.
                            string SessionIDDataPath = App.dataPath;
                            XElement doc = new XElement("Data",
                                new XElement("SessionIDs",
                                    from emp in StoredSessionIDCompleteList
                                    select new XElement("sessionID", emp)));

                            doc.Add(new XElement("Usernames",
                                    from emp in StoredUsernameCompleteList
                                    select new XElement("Username", emp)));

                            doc.Save(SessionIDDataPath + "StoredValues.xml");
                        }
                        catch
                        {
                            RPCSuiteLog.WriteLogFile("error reading \"StoredValues.xml\".");
                        }

                    }
                    else
                    {
                        // A details reply without 'Success' is reported as an invalid ID or key,
                        // and focus returns to the partner ID box.
                        SessionIdBox.Focus();
                        ErrorText.Visibility = Visibility.Collapsed;
                        ErrorText.Text = "Invalid Access ID or Key";
                        ErrorText.Visibility = Visibility.Visible;
                        SessionBtn.Visibility = Visibility.Visible;
                        StartConnectStack.Visibility = Visibility.Collapsed;
                        ConnectingMsg.Content = "";
                        SessionIDIntellisense.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    // This branch covers a failed register call, a non-'OK' status, and a message
                    // without 'Success'.
                    ErrorText.Visibility = Visibility.Collapsed;
                    ErrorText.Text = "Unable to establish Connection";
                    ErrorText.Visibility = Visibility.Visible;
                    SessionBtn.Visibility = Visibility.Visible;
                    StartConnectStack.Visibility = Visibility.Collapsed;
                    ConnectingMsg.Content = "";
                }



            }
            catch (Exception errMsg)
            {
                // Any exception in the two-step exchange, including index errors from short
                // messages and failed casts, is logged with its stack trace and shown to the user
                // as a generic failure.
                RPCSuiteLog.WriteLogFile("RPCSuite : InstantAccess : Failed : Exception " + errMsg.Message + Environment.NewLine + errMsg.StackTrace);
                ErrorText.Visibility = Visibility.Collapsed;
                ErrorText.Text = "Unable to establish Instant CalvaBex Connection";
                ErrorText.Visibility = Visibility.Visible;
                SessionBtn.Visibility = Visibility.Visible;
                StartConnectStack.Visibility = Visibility.Collapsed;
                ConnectingMsg.Content = "";
                this.Cursor = Cursors.Arrow;
                return;
            }
            // The window cursor is reset here. The click handler separately resets
            // Mouse.OverrideCursor after this method returns.
            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Opens the forgot-password web page through Process.Start, which uses the system's
        /// default handler for the address.
        /// </summary>
        private void ForgotPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.portal.example/rpcnew/forgotPassword");
        }
    }
}
