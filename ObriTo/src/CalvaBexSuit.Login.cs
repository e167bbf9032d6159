using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ObriTo
{
    /// <summary>
    /// The start of the main window (the login the stored settings ask for), the single sign-on
    /// button, the login helpers, and the listeners of the named events that this computer's
    /// host service shares with the window.
    /// </summary>
    public partial class CalvaBexSuit
    {
        private const string AccountsApi = "https://accounts.service.example/rpcnew/api/";
        private const string GroupsApi = "https://www.portal.example/api/v1/computer/";

        #region Start

        /// <summary>
        /// Once the window is shown: the stored login (DesktopIconClick Login "true") runs again,
        /// by single sign-on when the user last signed in that way ([user] SSOLOgin "1"), else
        /// with the stored access token; otherwise the login form is shown.
        /// </summary>
        private void StartStoredLogin()
        {
            LaunchNotifyIconForTray(this);
            // This computer's printers, for printing the files of a remote computer.
            Thread printersThread = new Thread(WriteLocalPrinters);
            printersThread.IsBackground = true;
            printersThread.Start();
            string userName = ini.Read("Username", "DesktopIconClick").Trim();
            bSSOLogin = !string.IsNullOrEmpty(userName) && ini.Read("SSOLOgin", userName) == "1";
            if (ini.Read("Login", "DesktopIconClick") == "true" && !string.IsNullOrEmpty(userName))
            {
                RPCSuiteLog.WriteLogFile("Start : stored login for [" + userName + "] SSO [" + bSSOLogin + "]");
                if (bSSOLogin)
                {
                    ssousername.Text = userName;
                    App.SSO_User_Name = userName;
                }
                else
                {
                    username.Text = userName;
                }
                StartLogin(true);
            }
            else
            {
                RPCSuiteLog.WriteLogFile("Start : login form");
                LoggedInGrid.Visibility = Visibility.Collapsed;
                if (bSSOLogin)
                {
                    ssousername.Text = userName;
                }
                else
                {
                    username.Text = userName;
                }
                ShowLoginForm();
                SignUpNowGrid.Visibility = Visibility.Visible;
                EnableSSOLoginButton();
            }
        }

        /// <summary>The login form of bSSOLogin: single sign-on, or e-mail and password.</summary>
        private void ShowLoginForm()
        {
            LoginGrid.Visibility = bSSOLogin ? Visibility.Collapsed : Visibility.Visible;
            SSOLoginGrid.Visibility = bSSOLogin ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>The password form's link to the single sign-on form.</summary>
        private void ShowSSOLoginForm_Click(object sender, RoutedEventArgs e)
        {
            bSSOLogin = true;
            ShowLoginForm();
        }

        /// <summary>The single sign-on form's link to the password form.</summary>
        private void ShowPasswordLoginForm_Click(object sender, RoutedEventArgs e)
        {
            bSSOLogin = false;
            ShowLoginForm();
        }

        /// <summary>
        /// Back from Preferences, the feedback and set-up forms and the One-Time access panel
        /// (a running One-Time session goes on): the computer list with its banners when logged in
        /// or showing the cached list (SimulateLoggedIn), else the login form with the sign-up
        /// banner.
        /// </summary>
        private void BackFromPreference_Click(object sender, RoutedEventArgs e)
        {
            PreferenceGrid.Visibility = Visibility.Collapsed;
            FeedbackGrid.Visibility = Visibility.Collapsed;
            ConfigureRemoteAccess.Visibility = Visibility.Collapsed;
            EnterPriseConfigureRemoteAccess.Visibility = Visibility.Collapsed;
            ProvideInstantAccessGrid.Visibility = Visibility.Collapsed;
            AccessRemoteComputerGrid.Visibility = Visibility.Collapsed;
            if (ViewerLoggedIn || App.bSimulateLogin)
            {
                LoginGrid.Visibility = Visibility.Collapsed;
                SSOLoginGrid.Visibility = Visibility.Collapsed;
                LoggedInGrid.Visibility = Visibility.Visible;
                ShowUIView("0", null);
            }
            else
            {
                LoggedInGrid.Visibility = Visibility.Collapsed;
                ShowLoginForm();
                SignUpNowGrid.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The single sign-on button: the identity provider's page opens in the browser and the
        /// sign-in waits for it on a worker thread (InitiateSSOLogin).
        /// </summary>
        private void SSOLoginButton_Click(object sender, RoutedEventArgs e)
        {
            string ssoName = ssousername.Text.Trim();
            ssousername.Text = ssoName;
            SSOLoginErrorText.Visibility = Visibility.Collapsed;
            if (ssoName.Length == 0)
            {
                ssousername.Focus();
                SSOLoginErrorText.Text = "Enter your Email address.";
                SSOLoginErrorText.Visibility = Visibility.Visible;
                return;
            }
            bSSOLogin = true;
            App.SSO_User_Name = ssoName;
            App.isFreshLogin = true;

            SSOLoginButton.Visibility = Visibility.Collapsed;
            SSODisableLoginButton.Visibility = Visibility.Visible;
            NonSSOButtonPanel.Visibility = Visibility.Collapsed;
            SSOConnectingPanel.Visibility = Visibility.Visible;
            NonSSODisableButtonPanel.Visibility = Visibility.Visible;
            SSODropDown.IsEnabled = false;
            ssousername.IsEnabled = false;
            SSORemember_CheckBox.IsEnabled = false;
            UsernameDropdown.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;

            Thread ssoThread = new Thread(InitiateSSOLogin);
            ssoThread.SetApartmentState(ApartmentState.STA);
            ssoThread.IsBackground = true;
            ssoThread.Start();
        }

        #endregion

        #region Login helpers

        /// <summary>Makes the element draw its new state at once, even inside a long UI-thread task.</summary>
        public static void Refresh(UIElement uiElement)
        {
            if (uiElement != null)
            {
                uiElement.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => { }));
            }
        }

        /// <summary>Redraws the computer list and the window.</summary>
        public void GeneralRefreshForXaml()
        {
            Action redraw = () =>
            {
                try
                {
                    GroupHostListView.Items.Refresh();
                }
                catch (InvalidOperationException ex)
                {
                    // A row being edited (rename box) defers the list's redraw to the next one.
                    RPCSuiteLog.WriteLogFile("GeneralRefreshForXaml : " + ex.Message);
                }
                UpdateLayout();
                Refresh(this);
            };
            if (Dispatcher.CheckAccess())
            {
                redraw();
            }
            else
            {
                Dispatcher.Invoke(redraw);
            }
        }

        /// <summary>
        /// During a single sign-on login the password panel is hidden, so its error text is shown
        /// in the single sign-on panel too.
        /// </summary>
        private void CopyLoginErrorToSSOPanel()
        {
            if (bSSOLogin)
            {
                SSOLoginErrorText.Text = LoginErrorText.Text;
                SSOLoginErrorText.Visibility = LoginErrorText.Visibility;
                EnableSSOLoginButton();
            }
        }

        /// <summary>
        /// Shows the message for a login the server refused (errorType is the server's own text,
        /// logged) in the panel of the login in use, and re-enables the login buttons.
        /// </summary>
        private void PrintErrorMessage(string errorType, string message)
        {
            RPCSuiteLog.WriteLogFile("Login refused [" + errorType + "] : " + message);
            if (bSSOLogin)
            {
                SSOLoginErrorText.Text = message;
                SSOLoginErrorText.Visibility = Visibility.Visible;
            }
            else
            {
                LoginErrorText.Text = message;
                LoginErrorText.Visibility = Visibility.Visible;
            }
            EnableSSOLoginButton();
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// True when the account server presents a certificate that validates for this computer
        /// (trusted chain, matching name). A login through an intercepting proxy is refused. Throws
        /// when the server cannot be reached.
        /// </summary>
        private bool IsCertificateValid()
        {
            return CertificationValidation.IsCertificateValid(new Uri(AccountsApi));
        }

        private void IsWindows7andAbove()
        {
            Version version = Environment.OSVersion.Version;
            App.IsWindows7orAbove = version.Major > 6 || (version.Major == 6 && version.Minor >= 1);
        }

        private void IsWindows10andAbove()
        {
            // Without an application manifest Windows reports 6.2 from Windows 8 on, so the
            // registry's major version number is read.
            int major = Environment.OSVersion.Version.Major;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    object value = key == null ? null : key.GetValue("CurrentMajorVersionNumber");
                    if (value is int)
                    {
                        major = (int)value;
                    }
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("IsWindows10andAbove : " + ex.Message);
            }
            App.IsWindows10orAbove = major >= 10;
        }

        /// <summary>
        /// When no proxy is set in Proxy Settings, the proxy that Windows uses for the account
        /// server (if any) is written there, so the logins and refreshes go through it too.
        /// </summary>
        private void LoadPoxyDict()
        {
            try
            {
                string proxyType = ini.Read("proxytype", "Proxy Settings").Trim();
                if (!string.IsNullOrEmpty(proxyType) && proxyType != "0")
                {
                    return;
                }
                Uri server = new Uri(AccountsApi);
                IWebProxy systemProxy = WebRequest.GetSystemWebProxy();
                Uri proxy = systemProxy == null ? null : systemProxy.GetProxy(server);
                if (proxy != null && proxy != server && !systemProxy.IsBypassed(server))
                {
                    ini.Write("proxytype", "1", "Proxy Settings");
                    ini.Write("proxyip", proxy.Host, "Proxy Settings");
                    ini.Write("proxyport", proxy.Port.ToString(), "Proxy Settings");
                    RPCSuiteLog.WriteLogFile("LoadPoxyDict : system proxy " + proxy.Host + ":" + proxy.Port);
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ LoadPoxyDict [" + ex.Message + "]");
            }
        }

        /// <summary>Records whether this computer has a sound device (General Settings AudioDevice 1/0).</summary>
        private void CheckForAudioDevice()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SoundDevice"))
                {
                    bool found = searcher.Get().Count > 0;
                    ini.Write("AudioDevice", found ? "1" : "0", "General Settings");
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ CheckForAudioDevice [" + ex.Message + "]");
            }
        }

        /// <summary>This computer's public IP address as the account server sees it; "" on failure.</summary>
        private string GetPublicIP()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(AccountsApi + "publicIP");
                request.Timeout = 12000;
                request.UserAgent = ServerCommunicator.AGENT + App.Version;
                new ServerCommunicator().CheckProxy(ref request);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string ip = reader.ReadToEnd().Trim();
                    IPAddress parsed;
                    return IPAddress.TryParse(ip, out parsed) ? ip : string.Empty;
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ GetPublicIP [" + ex.Message + "]");
                return string.Empty;
            }
        }

        /// <summary>
        /// The account's groups: POST getGroups (token, proxy_topic) answers
        /// {"status":"OK","code":200,"message":{"group_info":[{team_id,team_name,team_user,team_computer}]}}.
        /// On failure the groups known so far are kept.
        /// </summary>
        private List<GroupNameID> FetchGroupsWithHostList(string userName)
        {
            try
            {
                string postData = System.Web.HttpUtility.UrlEncode("token") + "=" + System.Web.HttpUtility.UrlEncode(ini.Read("ViewerAT", "AT"))
                    + "&" + System.Web.HttpUtility.UrlEncode("proxy_topic") + "=" + System.Web.HttpUtility.UrlEncode(ini.Read(userName, "AT"));
                string reply = new ServerCommunicator().PostForm(GroupsApi + "getGroups", postData, string.Empty, string.Empty);
                Dictionary<string, object> data = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.DeserializeObject(reply) as Dictionary<string, object>;
                object status = null, message = null, groupInfo = null;
                if (data == null || !data.TryGetValue("status", out status) || Convert.ToString(status) != "OK"
                    || !data.TryGetValue("message", out message) || !(message is Dictionary<string, object>)
                    || !((Dictionary<string, object>)message).TryGetValue("group_info", out groupInfo))
                {
                    RPCSuiteLog.WriteLogFile("FetchGroupsWithHostList : unexpected reply [" + reply + "]");
                    return lstGroupNameID;
                }
                List<GroupNameID> groups = new List<GroupNameID>();
                foreach (object item in (groupInfo as object[]) ?? new object[0])
                {
                    Dictionary<string, object> group = item as Dictionary<string, object>;
                    if (group == null)
                    {
                        continue;
                    }
                    Func<string, string> text = key => group.ContainsKey(key) && group[key] != null ? Convert.ToString(group[key]) : string.Empty;
                    groups.Add(new GroupNameID { team_id = text("team_id"), team_name = text("team_name"), team_user = text("team_user"), team_computer = text("team_computer") });
                }
                return groups;
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ FetchGroupsWithHostList [" + ex.Message + "]");
                return lstGroupNameID;
            }
        }

        /// <summary>
        /// Opens again the groups the user had open in the list now shown (General Settings List:
        /// 0 all, 1 online, 2 in session, 3 offline).
        /// </summary>
        private void CheckForExpandTreeViewItem(string listTitle)
        {
            List<string> expanded = CurrentExpandGroupList();
            if (Ent_ObsColGrpHostListData == null || expanded == null)
            {
                return;
            }
            // A refresh hands over a new group list (getGroups2); the tree is pointed at it here,
            // before ShowUIView shows the tree.
            if (!ReferenceEquals(GroupHostListView.ItemsSource, Ent_ObsColGrpHostListData))
            {
                GroupHostListView.ItemsSource = Ent_ObsColGrpHostListData;
            }
            foreach (GroupListDataModel group in Ent_ObsColGrpHostListData)
            {
                if (expanded.Contains(group.group_name))
                {
                    group.IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// The logged-in layout: the login panels collapsed, the computer list shown as the group
        /// tree (the flat list hidden), the logout menu item.
        /// </summary>
        private void InitHostTree()
        {
            LoginGrid.Visibility = Visibility.Collapsed;
            SSOLoginGrid.Visibility = Visibility.Collapsed;
            LoggedInGrid.Visibility = Visibility.Visible;
            GroupGrid.Visibility = Visibility.Visible;
            ListGrid.Visibility = Visibility.Hidden;
            GroupHostListView.Visibility = Visibility.Visible;
            LogoutMenu.Visibility = Visibility.Visible;
        }

        /// <summary>Empties the computer list before a login fills it again.</summary>
        private void ClearHostsInTree()
        {
            OnlineList.Clear();
            InsessionList.Clear();
            OfflineList.Clear();
            CompleteHostList.Clear();
            Ent_ObsColGrpHostListData = new List<GroupListDataModel>();
            GroupHostListView.ItemsSource = null;
            HostListView.ItemsSource = null;
        }

        /// <summary>
        /// When the login call failed but this computer was logged in before (stored token), the
        /// last computer list received (the cached .rpc file) is shown, as when logged in.
        /// </summary>
        private void SimulateLoggedIn()
        {
            string userName = ini.Read("Username", "DesktopIconClick");
            if (ini.Read("Login", "DesktopIconClick") != "true" || string.IsNullOrEmpty(ini.Read("ViewerAT", "AT")))
            {
                throw new InvalidOperationException("No stored login to show");
            }
            string cacheFile = App.dataPath + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(userName)) + ".rpc";
            string hostListJson;
            lock (ObriTo.Common.CommonUtilityFunctions._lockObject)
            {
                hostListJson = File.ReadAllText(cacheFile);
            }
            if (hostListJson.Trim() == "No Hosts")
            {
                hostListJson = string.Empty;
            }
            App.bSimulateLogin = true;
            Username = userName;
            ClearHostsInTree();
            bool isNewHost = false;
            Dictionary<string, string> changes = new Dictionary<string, string>();
            m_rpcViewer.PopulateAndDisplayHostList(string.Empty, ref OnlineList, ref InsessionList, ref OfflineList, ref CompleteHostList, hostListJson, ref isNewHost, ref changes, ref bSelfCompterOnline, ref bSelfComputerInsession);
            InitHostTree();
            Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, string.Empty, string.Empty);
            GroupHostListView.ItemsSource = Ent_ObsColGrpHostListData;
            CheckForExpandTreeViewItem(string.Empty);
            ShowUIView("0", null);
            RPCSuiteLog.WriteLogFile("SimulateLoggedIn : cached list shown for [" + userName + "]");
        }

        /// <summary>
        /// Windows login on a listed computer is offered only on enterprise plans; the rows keep
        /// their saved Windows credentials only while it is.
        /// </summary>
        private void UpdateAllowWindowsLogin(bool refresh)
        {
            bool allowed = ini.Read("plan_desc", ini.Read("Username", "DesktopIconClick")).ToLower() == "enterprise";
            App.bAllowWindowsLogin = allowed && !string.IsNullOrEmpty(App.AWLAllowed);
            if (!allowed)
            {
                foreach (GroupListDataModel host in CompleteHostList)
                {
                    host.AllowWindowsLogin = string.Empty;
                }
            }
            if (refresh)
            {
                GeneralRefreshForXaml();
            }
        }

        /// <summary>Logs out (from the tray, or when the certificate check fails).</summary>
        private void logoutFromTray(object sender, EventArgs e)
        {
            logoutToolStripMenuItem_Click(null, null);
            if (notifyIcon != null)
            {
                notifyIcon.UpdateNotifyIcon(0);
            }
        }

        /// <summary>The trusted-device notice closes itself after its 10 s tick.</summary>
        private void TrustedDeviceUIPrompt(object sender, EventArgs e)
        {
            if (Trustedwindow_Grid.Visibility == Visibility.Visible)
            {
                CollapseTrustedPrompt();
            }
        }

        private void CollapseTrustedPrompt()
        {
            Trustedwindow_Grid.Visibility = Visibility.Collapsed;
            if (ini.Read("Login", "DesktopIconClick") != "true")
            {
                SignUpNowGrid.Visibility = Visibility.Visible;
            }
        }

        /// <summary>Fills the preference form from the settings.</summary>
        private void Preferences_Loaded()
        {
            removeWPCheck.IsChecked = ini.Read("RemoveWallpaper", "General Settings") == "1";
            ShowHidechkBox.IsChecked = ini.Read("MinimizeTray", "General Settings") == "1";
        }

        private void removeWPCheck_Click(object sender, RoutedEventArgs e)
        {
            ini.Write("RemoveWallpaper", removeWPCheck.IsChecked == true ? "1" : "0", "General Settings");
        }

        /// <summary>MinimizeTray "1" hides the tray icon.</summary>
        private void ShowHidechkBox_Click(object sender, RoutedEventArgs e)
        {
            ini.Write("MinimizeTray", ShowHidechkBox.IsChecked == true ? "1" : "0", "General Settings");
        }

        /// <summary>
        /// Exit: the tray icon goes and the program ends, with its background listeners.
        /// </summary>
        private void MainScreen_Closing(object sender, CancelEventArgs e)
        {
            RPCSuiteLog.WriteLogFile("RPCSuite : Exit");
            try
            {
                if (notifyIcon != null)
                {
                    notifyIcon.HideNotifyIcon();
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ MainScreen_Closing [" + ex.Message + "]");
            }
            // App.OnExit ends the process, with the listener threads.
            Application.Current.Shutdown();
        }

        #endregion

        #region Background workers

        /// <summary>Waits on a named event of this computer's host service.</summary>
        private static EventWaitHandle OpenServiceEvent(string name, EventResetMode mode)
        {
            return new EventWaitHandle(false, mode, name);
        }

        /// <summary>
        /// A broadcast the window hands to the broker: the message written under the user in
        /// the section is sent over the broker connection when the event is set, then cleared.
        /// </summary>
        private void BroadcastListener(string eventName, string section)
        {
            try
            {
                EventWaitHandle handle = OpenServiceEvent(eventName, EventResetMode.ManualReset);
                while (true)
                {
                    handle.WaitOne();
                    handle.Reset();
                    string userName = ini.Read("Username", "DesktopIconClick");
                    string message = ini.Read(userName, section);
                    if (string.IsNullOrEmpty(message))
                    {
                        continue;
                    }
                    if (webSockForHostList != null && webSockForHostList.isConnected && webSockForHostList.SendData(message))
                    {
                        ini.Write(userName, string.Empty, section);
                        RPCSuiteLog.WriteLogFile(section + " sent to broker");
                    }
                    else
                    {
                        RPCSuiteLog.WriteLogFile(section + " : broker not connected, kept for the next event");
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ BroadcastListener " + eventName + " [" + ex.Message + "]");
            }
        }

        /// <summary>Runs the action on the UI thread each time the named event is set.</summary>
        private void EventListener(string eventName, Action onEvent)
        {
            try
            {
                EventWaitHandle handle = OpenServiceEvent(eventName, EventResetMode.AutoReset);
                while (true)
                {
                    handle.WaitOne();
                    RPCSuiteLog.WriteLogFile(eventName + " received");
                    Dispatcher.Invoke(onEvent);
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ EventListener " + eventName + " [" + ex.Message + "]");
            }
        }

        private void RemoveHostReceiveEvent()
        {
            BroadcastListener("Global\\RPCRemoveHost", "Remove Host Broadcast");
        }

        private void SendMessageToHostEvent()
        {
            BroadcastListener("Global\\RPCMessageToHost", "MessageTo Broadcast");
        }

        private void RenameHostReceiveEvent()
        {
            BroadcastListener("Global\\RPCRenameHost", "Rename Host Broadcast");
        }

        private void EndSessionReceiveEvent()
        {
            BroadcastListener("Global\\RPCEndSession", "End Session Broadcast");
        }

        private void AddGroupBroadcastEvent()
        {
            BroadcastListener("Global\\RPCAddGroup", "Add Group Broadcast");
        }

        private void DeleteGroupBroadcastEvent()
        {
            BroadcastListener("Global\\RPCDeleteGroup", "Delete Group Broadcast");
        }

        private void RenameGroupBroadcastEvent()
        {
            BroadcastListener("Global\\RPCRenameGroup", "Rename Group Broadcast");
        }

        private void WaitForPersonalKeyChangeEvent()
        {
            BroadcastListener("Global\\RPCPersonalKeyChange", "PersonalKey Broadcast");
        }

        /// <summary>This computer was renamed: "old|new" under the user in [Rename Mail] is mailed.</summary>
        private void RenameMailEvent()
        {
            EventListener("Global\\RPCRenameMail", () =>
            {
                string userName = ini.Read("Username", "DesktopIconClick");
                string[] names = ini.Read(userName, "Rename Mail").Split('|');
                if (names.Length == 2)
                {
                    SendRenameEmailAlert(names[0], names[1]);
                    ini.Write(userName, string.Empty, "Rename Mail");
                }
            });
        }

        /// <summary>This computer was removed from the account: [Remove Mail] names it, and it is mailed.</summary>
        private void RemoveMailEvent()
        {
            EventListener("Global\\RPCRemoveMail", () =>
            {
                string userName = ini.Read("Username", "DesktopIconClick");
                string hostName = ini.Read(userName, "Remove Mail");
                if (!string.IsNullOrEmpty(hostName))
                {
                    SendRemoveEmailAlert(hostName);
                    ini.Write(userName, string.Empty, "Remove Mail");
                }
            });
        }

        /// <summary>The host service logged the account out (e.g. from the host's own settings).</summary>
        private void WaitForLogoutEvent()
        {
            EventListener("Global\\RPCLogout", () =>
            {
                if (ViewerLoggedIn)
                {
                    logoutFromTray(null, null);
                }
            });
        }

        /// <summary>The account's status changed (suspended, reactivated): role, plan and banners are read again.</summary>
        private void WaitForAccountStatusChangeEvent()
        {
            EventListener("Global\\RPCAccountStatusChange", () =>
            {
                Thread userTypeThread = new Thread(GetUserType);
                userTypeThread.SetApartmentState(ApartmentState.STA);
                userTypeThread.IsBackground = true;
                userTypeThread.Start();
                ShowConfigureNowGrid();
                GeneralRefreshForXaml();
            });
        }

        /// <summary>The host service asks for the viewer token to be checked and renewed.</summary>
        private void WaitForAccountValidationEvent()
        {
            EventListener("Global\\RPCAccountValidation", () =>
            {
                string accessToken = string.Empty;
                ThreadPool.QueueUserWorkItem(state => ValidateAndGetLatestViewerToken(ref accessToken));
            });
        }

        /// <summary>The broker connection of the computer list starts again after an account change.</summary>
        private void RestartWebSocketEvent()
        {
            EventListener("Global\\RestartWebSocketEvent", () =>
            {
                if (!ViewerLoggedIn)
                {
                    return;
                }
                if (SuiteWebsocketForRefreshThread != null && SuiteWebsocketForRefreshThread.IsAlive)
                {
                    SuiteWebsocketForRefreshThread.Abort();
                }
                SuiteWebsocketForRefreshThread = new Thread(new ThreadStart(StartNewWesockAutoRefresh));
                SuiteWebsocketForRefreshThread.SetApartmentState(ApartmentState.STA);
                SuiteWebsocketForRefreshThread.IsBackground = true;
                SuiteWebsocketForRefreshThread.Start();
            });
        }

        /// <summary>
        /// Another process (the file-transfer window, the host service) may log the account out
        /// by clearing DesktopIconClick Login; the window follows within five seconds.
        /// </summary>
        private void MonitorAccountCredentialChanges()
        {
            try
            {
                while (true)
                {
                    Thread.Sleep(5000);
                    if (ViewerLoggedIn && ini.Read("Login", "DesktopIconClick") != "true")
                    {
                        RPCSuiteLog.WriteLogFile("MonitorAccountCredentialChanges : logged out elsewhere");
                        Dispatcher.Invoke(new Action(() => logoutFromTray(null, null)));
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ MonitorAccountCredentialChanges [" + ex.Message + "]");
            }
        }

        /// <summary>Every five minutes the viewer token is checked; a token the server no longer accepts logs out.</summary>
        private void CheckIfATValidThread()
        {
            try
            {
                while (true)
                {
                    Thread.Sleep(TimeSpan.FromMinutes(5));
                    if (!ViewerLoggedIn)
                    {
                        continue;
                    }
                    string accessToken = string.Empty;
                    ServerCommunicator communicator = new ServerCommunicator(this);
                    if (!communicator.CheckIfATValid(ref accessToken) && NetworkInterface.GetIsNetworkAvailable())
                    {
                        RPCSuiteLog.WriteLogFile("CheckIfATValidThread : token no longer valid");
                        LogoutForInvalidToken();
                        return;
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ CheckIfATValidThread [" + ex.Message + "]");
            }
        }

        /// <summary>
        /// Every ten minutes the relay proxies saved for each listed computer ([host]
        /// HostBestProxy1..HostBestProxyCount) are pinged and saved again fastest first, so a
        /// connection tries the quickest relay first. Unreachable ones go last.
        /// </summary>
        private void StartPingForProxies()
        {
            try
            {
                while (true)
                {
                    List<string> hostNames = new List<string>();
                    Dispatcher.Invoke(new Action(() =>
                    {
                        foreach (GroupListDataModel host in CompleteHostList)
                        {
                            if (!string.IsNullOrEmpty(host.MachineName) && !hostNames.Contains(host.MachineName))
                            {
                                hostNames.Add(host.MachineName);
                            }
                        }
                    }));
                    foreach (string hostName in hostNames)
                    {
                        int count;
                        if (!int.TryParse(ini.Read("HostBestProxyCount", hostName).Trim(), out count) || count < 2)
                        {
                            continue;
                        }
                        List<KeyValuePair<string, long>> timed = new List<KeyValuePair<string, long>>();
                        for (int i = 1; i <= count; i++)
                        {
                            string proxy = ini.Read("HostBestProxy" + i, hostName).Trim();
                            if (!string.IsNullOrEmpty(proxy))
                            {
                                timed.Add(new KeyValuePair<string, long>(proxy, PingTime(proxy.Split(':')[0])));
                            }
                        }
                        // OrderBy is stable, so relays that answer alike keep their order.
                        List<KeyValuePair<string, long>> ordered = new List<KeyValuePair<string, long>>(System.Linq.Enumerable.OrderBy(timed, x => x.Value));
                        for (int i = 0; i < ordered.Count; i++)
                        {
                            ini.Write("HostBestProxy" + (i + 1), ordered[i].Key, hostName);
                        }
                        ini.Write("HostBestProxyCount", ordered.Count.ToString(), hostName);
                    }
                    Thread.Sleep(TimeSpan.FromMinutes(10));
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ StartPingForProxies [" + ex.Message + "]");
            }
        }

        /// <summary>Round trip to the address in ms; long.MaxValue when it does not answer.</summary>
        private static long PingTime(string address)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    PingReply reply = ping.Send(address, 3000);
                    return reply != null && reply.Status == IPStatus.Success ? reply.RoundtripTime : long.MaxValue;
                }
            }
            catch (PingException)
            {
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Free-plan trial check of this computer's Always-ON access: the server confirms the
        /// access is still allowed; when it answers it is not, Always-ON access is turned off.
        /// </summary>
        private void AutoLoginEnableAuthentication()
        {
            try
            {
                string userName = ini.Read("Username", "DesktopIconClick");
                string postData = System.Web.HttpUtility.UrlEncode("token") + "=" + System.Web.HttpUtility.UrlEncode(ini.Read("ViewerAT", "AT"))
                    + "&" + System.Web.HttpUtility.UrlEncode("proxy_topic") + "=" + System.Web.HttpUtility.UrlEncode(ini.Read(userName, "AT"))
                    + "&" + System.Web.HttpUtility.UrlEncode("machine_id") + "=" + System.Web.HttpUtility.UrlEncode(ini.Read("ID", "General Settings").Trim());
                string result = string.Empty;
                if (!ExecuteURL(AccountsApi + "enableAuthentication", ref result, postData))
                {
                    RPCSuiteLog.WriteLogFile("AutoLoginEnableAuthentication : no answer [" + result + "]");
                    return;
                }
                Dictionary<string, object> data = new JavaScriptSerializer().DeserializeObject(result) as Dictionary<string, object>;
                object allowed = null;
                if (data != null && data.TryGetValue("allowed", out allowed) && Convert.ToString(allowed).ToLower() == "false")
                {
                    RPCSuiteLog.WriteLogFile("AutoLoginEnableAuthentication : trial ended, Always-ON access turned off");
                    Dispatcher.Invoke(new Action(() => DisableUnAttendedAccess(true, true)));
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ AutoLoginEnableAuthentication [" + ex.Message + "]");
            }
        }

        /// <summary>
        /// Windows 10 and later: the blank-host-screen option of this computer is shown when the
        /// plan allows it ([user] BHS "1"), with the display driver prompt while the driver is
        /// not installed.
        /// </summary>
        private void DoWork()
        {
            string userName = ini.Read("Username", "DesktopIconClick");
            bool allowed = ini.Read("BHS", userName) == "1";
            bool driverInstalled = ini.Read("BHSDriverInstalled", "General Settings") == "1";
            Dispatcher.Invoke(new Action(() =>
            {
                BlankHostScreenBorder.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
                InstallDisplayDriver.Visibility = allowed && !driverInstalled ? Visibility.Visible : Visibility.Collapsed;
            }));
        }

        /// <summary>Windows 7 and later: this computer's printers are recorded for remote printing.</summary>
        private void DoPrintDriverWork()
        {
            WriteLocalPrinters();
        }

        /// <summary>At start: this computer's Always-ON status line.</summary>
        private void UpdateHostStatusInConstructor()
        {
            UpdateStatusMessage();
        }

        #endregion
    }
}
