using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ObriTo.Models;
using WebSocketClient;

namespace ObriTo
{
    /// <summary>
    /// State and helpers of the broker push channel, the forced logouts, wake-on-LAN, this
    /// computer's session status and the remote restart.
    /// </summary>
    public partial class CalvaBexSuit : Window
    {
        /// <summary>The broker socket of StartNewWesockAutoRefresh.</summary>
        private RPCWebSocketClient webSockForHostList;

        /// <summary>The user-type query started when the broker reports a role change.</summary>
        private Thread UserTypeThread;

        /// <summary>Set while a connect click waits for the host; a HostConnect push clears it.</summary>
        public bool bConnectClick = false;

        // Names of the groups expanded in each view of the group tree (All, Online, Offline, In
        // Session). Group renames and deletes pushed by the broker are applied to them.
        public List<string> AllComputerExpandGroupList = new List<string>();
        public List<string> OnLineExpandGroupList = new List<string>();
        public List<string> OffLineExpandGroupList = new List<string>();
        public List<string> InSessionExpandGroupList = new List<string>();

        /// <summary>The host row whose context menu was opened (remove, restart).</summary>
        public GroupListDataModel ContextMenuClickedItem;

        /// <summary>Set when the session-ID box takes the focus, so the first click does not hide its suggestions.</summary>
        public bool Intellisense = false;

        // The do-not-disturb helper started when this computer enters a session.
        private ProcessStartInfo psi;
        private Process proc;

        /// <summary>The viewer connected to this computer, named on the sticky note.</summary>
        private string stickyNoteViewerName = string.Empty;

        /// <summary>The woldata of the last "woldetails" push that named this computer.</summary>
        private string m_wolData = string.Empty;

        private string rpcHostStatusColor = "#145f8e";

        /// <summary>Colour of this computer's status line (Green in a session, RTC ready, Red disconnected).</summary>
        public string RpcHostStatusColor
        {
            get { return rpcHostStatusColor; }
            set
            {
                rpcHostStatusColor = value;
                OnPropertyChanged("RpcHostStatusColor");
            }
        }

        /// <summary>
        /// Makes sure the viewer token is still accepted before the broker is contacted. A valid
        /// token is kept. A rejected one is renewed with the stored login and saved; a rejected
        /// login gives "ShowLoginPage" and any other failure "error: &lt;reason&gt;". Without a
        /// stored password (single sign-on) the stored token is kept: the broker's "invalid
        /// token" reply then leads to the logout, while a network failure only delays the
        /// connect.
        /// </summary>
        private void ValidateAndGetLatestViewerToken(ref string accessToken)
        {
            ServerCommunicator communicator = new ServerCommunicator();
            string token = accessToken;
            if (communicator.CheckIfATValid(ref token))
            {
                if (!string.IsNullOrEmpty(token))
                {
                    accessToken = token;
                }
                return;
            }

            if (string.IsNullOrEmpty(m_viewerUsername) || string.IsNullOrEmpty(m_viewerPassword))
            {
                RPCSuiteLog.WriteLogFile("Viewer token not confirmed and no stored login to renew it; the broker decides");
                return;
            }

            string tokenError = string.Empty;
            string newToken = communicator.GetAccessTokenForViewer(MACID, m_viewerUsername, m_viewerPassword, ref tokenError);
            string reason = !string.IsNullOrEmpty(tokenError) ? tokenError : newToken;
            if (string.IsNullOrEmpty(tokenError) && !string.IsNullOrEmpty(newToken) && !newToken.ToLower().Contains("error")
                && newToken != "AUTHENTICATION FAILED" && newToken != "NO INTERNET")
            {
                ini.Write("ViewerAT", newToken, "AT");
                accessToken = newToken;
            }
            else if (!string.IsNullOrEmpty(reason) && reason.ToLower().Contains("invalid combination"))
            {
                accessToken = "ShowLoginPage";
            }
            else
            {
                accessToken = "error: " + reason;
            }
        }

        /// <summary>
        /// Wakes the computer named by the last "woldetails" push: this computer is one of the
        /// computers (fields 2 onward) asked to send the magic packet, field 1 is the sleeping
        /// computer's MAC address. The packet goes to the local broadcast address, port 9.
        /// </summary>
        private void RunWolDriver()
        {
            try
            {
                string[] wolFields = m_wolData.Split('|');
                if (wolFields.Length < 2 || string.IsNullOrEmpty(wolFields[1].Trim()))
                {
                    RPCSuiteLog.WriteLogFile("WOL: no MAC address in woldata [" + m_wolData + "]");
                    return;
                }
                RPCSuiteLog.WriteLogFile("WOL: waking [" + wolFields[1].Trim() + "]");
                SendWolMagicPacket(wolFields[0] + "|" + wolFields[1].Trim() + "||9");
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception in RunWolDriver: " + ex.Message);
            }
        }

        /// <summary>Drops a deleted group from one of the expanded-groups lists.</summary>
        private void RemoveFromExpandList(List<string> expandList, string groupName)
        {
            if (expandList != null && !string.IsNullOrEmpty(groupName))
            {
                expandList.RemoveAll(x => string.Equals(x, groupName, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>Renames a group in one of the expanded-groups lists.</summary>
        private void UpdateExpandList(List<string> expandList, string oldName, string newName)
        {
            if (expandList == null || string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName))
            {
                return;
            }
            for (int i = 0; i < expandList.Count; i++)
            {
                if (string.Equals(expandList[i], oldName, StringComparison.OrdinalIgnoreCase))
                {
                    expandList[i] = newName;
                }
            }
        }

        /// <summary>
        /// Logs out of the account: the Log out menu item, and the forced logouts (server
        /// pushes, rejected token, certificate failure), which pass a null sender. Logging out
        /// from the menu also ends this computer's Always-ON access, after the user agrees ("No"
        /// keeps the user logged in); a forced logout leaves the host service as it is. The push
        /// channel stops, the viewer token is dropped and the login form is shown.
        /// </summary>
        private void logoutToolStripMenuItem_Click(object sender, RoutedEventArgs e)
        {
            RPCSuiteLog.WriteLogFile("Logout " + (sender == null ? "forced" : "requested"));
            try
            {
                string serviceType = ini.Read("ServiceType", "General Settings").Trim();
                if (sender != null && (serviceType == "2" || serviceType == "3") && ini.Read("ServiceStarted", "General Settings").Trim() == "1")
                {
                    Logout_AlwaysON_Disable = true;
                    try
                    {
                        DisableUnAttendedAccess(false, false);
                    }
                    finally
                    {
                        Logout_AlwaysON_Disable = false;
                    }
                    // DisableUnAttendedAccess clears Login only when the user agreed.
                    if (ini.Read("Login", "DesktopIconClick") == "true")
                    {
                        Mouse.OverrideCursor = null;
                        RPCSuiteLog.WriteLogFile("Logout cancelled: Always-ON access kept");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception while disabling Always-ON access at logout: " + ex.Message);
            }

            ini.Write("Login", "false", "DesktopIconClick");
            ini.Write("ViewerAT", string.Empty, "AT");
            ViewerLoggedIn = false;
            App.bSimulateLogin = false;
            App.LastReadHostList = string.Empty;
            Searchtext = string.Empty;

            // The receive loop of the push channel ends once its socket is closed, since Login is
            // now "false".
            try
            {
                RPCWebSocketClient socket = webSockForHostList;
                if (socket != null && socket.isConnected)
                {
                    socket.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception while closing the broker socket at logout: " + ex.Message);
            }

            try
            {
                BackFromPreference_Click(null, null);
                password.Password = string.Empty;
                LogoutMenu.Visibility = Visibility.Collapsed;
                LoggedInLabel.Visibility = Visibility.Hidden;
                LoginLabel.Visibility = Visibility.Visible;
                OneTimeRPCGrid.Visibility = Visibility.Collapsed;
                ConnectOneTimeRPCGrid.Visibility = Visibility.Collapsed;
                Grid.SetColumnSpan(AlwaysOnRPCGrid, 3);
                ConfigureNowGrid.Visibility = Visibility.Collapsed;
                FreeTrialGrid.Visibility = Visibility.Collapsed;
                FreeTrialWithoutConfigureGrid.Visibility = Visibility.Collapsed;
                UpgradeGrid.Visibility = Visibility.Collapsed;
                SignUpNowGrid.Visibility = Visibility.Visible;
                if (notifyIcon != null)
                {
                    notifyIcon.HideUpgradeMenu();
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception while showing the login form at logout: " + ex.Message);
            }
            Mouse.OverrideCursor = null;
            RPCSuiteLog.WriteLogFile("RPCSuite : Logout : Done");
        }

        /// <summary>
        /// Forced logout after the account's password or single sign-on setting changed: the
        /// login form that matches the account's current sso_flag is shown with the e-mail filled
        /// in, and the pending logout mark is cleared so the next login goes through.
        /// </summary>
        private void LogoutForSSOSettingsChanged()
        {
            string userName = ini.Read("Username", "DesktopIconClick");
            string ssoFlag = ini.Read("sso_flag", userName).Trim().ToLower();
            bSSOLogin = ssoFlag == "1" || ssoFlag == "true";
            if (!string.IsNullOrEmpty(userName))
            {
                ini.Write("SSOLOgin", bSSOLogin ? "1" : "0", userName);
                ini.Write("LogoutRequired", "0", userName);
            }
            App.HasPasswordChanged = false;
            logoutToolStripMenuItem_Click(null, null);
            try
            {
                if (bSSOLogin)
                {
                    ssousername.Text = userName;
                    ssousername.Focus();
                }
                else
                {
                    username.Text = userName;
                    password.Focus();
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception in LogoutForSSOSettingsChanged: " + ex.Message);
            }
        }

        /// <summary>
        /// "End Session" on the in-session toast: this computer's host service is told to end
        /// the remote session (named event Global\RPCCloseConnection); its session-end signal
        /// then resets the status and closes the toast.
        /// </summary>
        private void CloseConnection(object sender, EventArgs e)
        {
            try
            {
                RPCSuiteLog.WriteLogFile("Session ended from this computer");
                ini.Write("EndedByHost", "1", "ConnectedMachine");
                SetGlobalEvent("Global\\RPCCloseConnection");
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception in CloseConnection: " + ex.Message);
            }
        }

        /// <summary>
        /// "Chat" on the in-session toast: this computer's host service opens the chat with the
        /// connected viewer (named event Global\RPCStartChat).
        /// </summary>
        private void StartChat(object sender, EventArgs e)
        {
            try
            {
                RPCSuiteLog.WriteLogFile("Chat requested from this computer");
                SetGlobalEvent("Global\\RPCStartChat");
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception in StartChat: " + ex.Message);
            }
        }

        /// <summary>
        /// Ends instant access on this computer, either from the "End session" button
        /// (sessionEnded false) or when the one-time session has closed (true). The host service
        /// stops serving the one-time ID: ServiceType drops back to "0" (service stopped) or, with
        /// Always-ON access also set up, to "2". The ID and key are cleared and the panel offers a
        /// new ID.
        /// </summary>
        private void CloseInstantAccessSession(bool sessionEnded)
        {
            RPCSuiteLog.WriteLogFile("Closing instant access session [" + (sessionEnded ? "session ended" : "end session clicked") + "]");
            try
            {
                isInstanceActive = false;
                // Instant access is ServiceType "1", or "3" next to Always-ON ("2").
                string serviceType = ini.Read("ServiceType", "General Settings").Trim();
                if (serviceType == "3")
                {
                    serviceType = "2";
                    ini.Write("ServiceType", serviceType, "General Settings");
                }
                else if (serviceType == "1")
                {
                    serviceType = "0";
                    ini.Write("ServiceType", serviceType, "General Settings");
                    ini.Write("ServiceStarted", "0", "General Settings");
                }
                ini.Write("InstantInSession", "0", "General Settings");

                bool alwaysOnStarted = serviceType == "2" && ini.Read("ServiceStarted", "General Settings").Trim() == "1";
                if (notifyIcon != null)
                {
                    notifyIcon.UpdateNotifyIcon(alwaysOnStarted ? 1 : 0);
                    notifyIcon.HideInsessionMenuItems();
                }

                if (BallonPopUp != null)
                {
                    BallonPopUp.Close();
                    BallonPopUp = null;
                }

                sessionIDBox.Text = string.Empty;
                sessionHostKeyBox.Text = string.Empty;
                generatedSessionID = string.Empty;
                ShowCancelOrRefreshButton(InstantSesssionState.RefreshBtn);
                // Always-ON access still answers for this computer; otherwise nothing does.
                if (alwaysOnStarted)
                {
                    StatusMessageText.Text = "Ready to connect";
                    StatusMessageImage.Source = new BitmapImage(new Uri("/Resources/secureicon.png", UriKind.Relative));
                    RpcHostStatusColor = RTC;
                }
                else
                {
                    StatusMessageText.Text = "Disconnected";
                    StatusMessageImage.Source = new BitmapImage(new Uri("/Resources/Disconnected.png", UriKind.Relative));
                    RpcHostStatusColor = Red;
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception in CloseInstantAccessSession: " + ex.Message);
            }
        }
    }
}
