/*
 * Runs one sign-in attempt for this window, by password or by SSO, and turns the outcome into UI
 * state, saved settings and background work. It resets the login panels, checks the active address
 * box, works out a device ID, reads proxy credentials and calls the RPCViewer login method, which
 * returns an int code. Codes 1 and -3 save the user to the ini files, start listener threads, load
 * the host list, set the tray icon, queue change toasts and rewrite StoredValues.xml. Code 1 alone
 * then builds the group tree and the one-time access panels. Other codes, and WebException bodies
 * parsed as JSON, become error text. Controls are used directly throughout, so the method has to
 * run on the window's dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;
using ObriTo.RPC_Components;
using System.Threading;
using Microsoft.Win32;
using System.Security.Principal;
using System.Windows.Interactivity;
using System.Windows.Media.Animation;
using System.Reflection.Emit;
using System.Security.AccessControl;
using GalaSoft.MvvmLight.Messaging;
using System.Xml.Serialization;
using System.Security;
using System.ServiceProcess;

namespace ObriTo
{
    /// <summary>
    /// Partial Class -  S-U-I-T-E Logic for Logins
    /// </summary>
    public partial class CalvaBexSuit : Window, INotifyPropertyChanged
    {

        #region SSO Login
        /// <summary>
        /// SSO Login
        /// </summary>
        public void StartLogin()
        {
            // Per-login state is reset before any check, so an early validation return still
            // leaves the search text empty and the flags reset.
            Searchtext = string.Empty;
            // CheckForOffline is not changed anywhere in this method, so both login calls always
            // receive true for it.
            bool CheckForOffline = true;
            // The flag is raised before any UI or network work, so it is already true while the
            // login call, the host-list load and the threads started below are running.
            App.isFreshLogin = true;
            // NoHostForUser is cleared at the start of each attempt. Nothing in this method sets
            // it back to true.
            NoHostForUser = false;
            try
            {
                // Errors from hiding these panels are swallowed so that the login can still go on.
                CertificateErrorMessage.Visibility = Visibility.Collapsed;
                // The proxy error and both no-host setup panels are hidden together with the
                // certificate message, so messages from an earlier attempt do not stay on screen.
                LocalProxyErrorMessage.Visibility = Visibility.Collapsed;
                SetupUAccessForNoHost.Visibility = Visibility.Collapsed;
                SetupUAccessForNoHostGroup.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
            // The wait cursor lasts for the whole attempt. The finally block resets it to null on
            // every exit, and the fall-through path then sets it to Arrow.
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            // The address suggestion list is hidden here, again on the empty-address returns and
            // again in the finally block.
            UsernameIntellisense.Visibility = Visibility.Collapsed;
            // The logged-in view is hidden at the start of every attempt, and nothing later in
            // this method shows it again.
            LoggedInGrid.Visibility = System.Windows.Visibility.Collapsed;
            // Exactly one of the password grid and the SSO grid is made visible, chosen by
            // bSSOLogin.
            if (bSSOLogin == true)
            {
                LoginGrid.Visibility = System.Windows.Visibility.Collapsed;
                SSOLoginGrid.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                LoginGrid.Visibility = System.Windows.Visibility.Visible;
                SSOLoginGrid.Visibility = System.Windows.Visibility.Collapsed;
            }
            // Both one-time access panels start hidden, and the always-on grid spans three
            // columns. Only the code 1 branch near the end narrows the span to 1 or 2 when it
            // shows those panels.
            OneTimeRPCGrid.Visibility = System.Windows.Visibility.Collapsed;
            ConnectOneTimeRPCGrid.Visibility = System.Windows.Visibility.Collapsed;
            System.Windows.Controls.Grid.SetColumnSpan(AlwaysOnRPCGrid, 3);
            // The configure panel starts hidden and the sign-up panel visible. The success branch
            // changes both according to the role and the service state.
            ConfigureNowGrid.Visibility = System.Windows.Visibility.Collapsed;
            SignUpNowGrid.Visibility = System.Windows.Visibility.Visible;
            // The last read host list is cleared so that no list from an earlier session carries
            // over into this attempt.
            App.LastReadHostList = String.Empty;
            try
            {
                // The old-account notice is hidden at the start and is shown again only for result
                // code -5.
                OldUserLoginText.Visibility = System.Windows.Visibility.Collapsed;
                // Connection tracking from any earlier session is reset: the list of hosts being
                // connected is emptied and the status-update flag is cleared.
                OnlineHoststryingConnection.Clear();
                updatingConnectionStatus = false;
                // The viewer is created once with this window as its owner and then reused by
                // later attempts, so its state can outlive a single login.
                if (m_rpcViewer == null)
                {
                    m_rpcViewer = new RPCViewer(this);
                }
                // The start of each attempt is logged before validation, so the log also shows
                // attempts rejected for empty input.
                RPCSuiteLog.WriteLogFile("RPCSuite : Login : Start");

                if (bSSOLogin == false)
                {
                    // The box is rewritten only when trimming changes it, and an all-blank entry
                    // is rejected below.
                    if (username.Text != username.Text.Trim())
                    {
                        // Trimming in place means later reads of username.Text, including the
                        // login call and the saved username, see no leading or trailing spaces.
                        username.Text = username.Text.Trim();
                    }
                    if (username.Text.Trim().Length == 0)
                    {
                        // Focus goes back to the empty box before the message is shown. The return
                        // still passes through the finally block, which clears the cursor
                        // override.
                        username.Focus();
                        LoginErrorText.Text = "Enter your Email address.";
                        LoginErrorText.Visibility = System.Windows.Visibility.Visible;
                        UsernameIntellisense.Visibility = Visibility.Collapsed;
                        return;
                    }

                    // A password is required only for non-SSO login; the SSO path checks the
                    // address alone.
                    if (password.Password.Length == 0 && bSSOLogin == false)
                    {
                        // For an empty password the return leaves the address box as it is, so
                        // only the password has to be typed again.
                        password.Focus();
                        LoginErrorText.Text = "Enter your password.";
                        LoginErrorText.Visibility = System.Windows.Visibility.Visible;
                        return;
                    }
                }
                else
                {
                    if (ssousername.Text != ssousername.Text.Trim())
                    {
                        // The SSO box is trimmed in the same way, so loginName, which trims it
                        // once more, matches the box text exactly.
                        ssousername.Text = ssousername.Text.Trim();
                    }
                    if (ssousername.Text.Trim().Length == 0)
                    {
                        // For SSO the message goes to the SSO error label, not to the
                        // password-form label used above.
                        ssousername.Focus();
                        SSOLoginErrorText.Text = "Enter your Email address.";
                        SSOLoginErrorText.Visibility = System.Windows.Visibility.Visible;
                        UsernameIntellisense.Visibility = Visibility.Collapsed;
                        return;
                    }
                }
                // The password is copied to App before the sign-in call, and App.m_LoginPassword
                // is what is passed to it.
                App.m_LoginPassword = password.Password;
                if (m_rpcViewer != null)
                {
                    // This try has two handlers. WebException, carrying a server error response,
                    // gets its body mapped to a message, and any other exception becomes a
                    // connection error. Both clear the entered credentials.
                    try
                    {
                        // The host tree is emptied before the new login, so a failed attempt
                        // leaves no hosts from the previous account.
                        ClearHostsInTree();
                        // This communicator is created for each attempt and is used only for the
                        // GetHostList call in the success branch.
                        ServerCommunicator m_server = new ServerCommunicator(this);

                        // The device ID is resolved in a fixed order: the value already in memory,
                        // then the "ID" key in "General Settings", then GetMACAddress. Whatever is
                        // found is written back so later logins reuse the same ID.
                        if (string.IsNullOrEmpty(MACID))
                        {
                            // The stored ID is trimmed before it is tested and again before it is
                            // used, so an entry of only spaces counts as missing.
                            if (String.IsNullOrEmpty(ini.Read("ID", "General Settings").Trim()))
                            {
                                // GetMACAddress is called with the current MACID, which is empty
                                // at this point.
                                MACID = GetMACAddress(MACID);
                                if (!string.IsNullOrEmpty(MACID))
                                {
                                    // Only a non-empty result is written back, so an empty lookup
                                    // leaves the ini entry untouched and the random fallback below
                                    // takes over.
                                    ini.Write("ID", MACID, "General Settings");
                                }
                            }
                            else
                            {
                                MACID = ini.Read("ID", "General Settings").Trim();
                            }
                        }

                        // If every earlier source gave nothing, a 12-character random upper-case
                        // ID is used instead. It is persisted so the device keeps the same ID
                        // after this point.
                        if (string.IsNullOrEmpty(MACID))
                        {
                            MACID = App.RandomString(12).ToUpper();
                            if (!string.IsNullOrEmpty(MACID))
                            {
                                ini.Write("ID", MACID, "General Settings");
                            }
                            // The log line carries the local time, since this fallback replaces
                            // the device's usual ID source.
                            RPCSuiteLog.WriteLogFile(DateTime.Now.ToString() + " MACID API failed ..creating 12 digits random number");
                        }
                        RPCSuiteLog.WriteLogFile("ProxyFullListArray 11: ");
                        // The proxy dictionary is loaded on every attempt, before the proxy
                        // credentials are read and before the login call.
                        LoadPoxyDict();
                        string sProxyUserName = string.Empty;
                        string sProxyPassword = string.Empty;
                        // Proxy credentials are read only for proxy types "1" and "2". For any
                        // other type they are passed as empty strings.
                        string checkForSavedProxyType = ini.Read("proxytype", "Proxy Settings");
                        // The comparison is exact and untrimmed. A stored value of "1" or "2"
                        // selects credentials, while " 1" or an empty value leaves both strings
                        // empty.
                        if (checkForSavedProxyType == "1" || checkForSavedProxyType == "2")
                        {
                            sProxyUserName = ini.Read("username", "Proxy Settings");
                            sProxyPassword = ini.Read("password", "Proxy Settings");
                        }
                        // Only the proxy username is written to the log. The password read with it
                        // is passed on to the login call.
                        RPCSuiteLog.WriteLogFile("Proxy : StartLogin : Read Value UserName : " + sProxyUserName);
                        // 0 is not among the codes handled below, so a result left at 0 would land
                        // in the final else and show the bad address or password message.
                        int LoginResult = 0;
                        RPCSuiteLog.WriteLogFile("Application login start");
                        // An SSO login signs in the address of the SSO box through the SSO call,
                        // a password login the username box with its password. The outcome is an
                        // int code that drives all the branches below.
                        string loginName = bSSOLogin ? ssousername.Text.Trim() : username.Text;
                        if (bSSOLogin)
                        {
                            // The SSO call takes no password. Both calls get the same ref fields
                            // for the host lists, the new-account flag and the current host list,
                            // so either call can change them.
                            LoginResult = m_rpcViewer.LoginAndDisplayHostListWithSSO(MACID, loginName, ref OnlineList, ref InsessionList, ref OfflineList, ref m_isNewAccount, ref m_currentHostList, sProxyUserName, sProxyPassword, CheckForOffline, bSSOLogin);
                        }
                        else
                        {
                            // username.Text was trimmed during validation, so the name passed here
                            // equals loginName for a password login.
                            LoginResult = m_rpcViewer.LoginAndDisplayHostList(MACID, username.Text, App.m_LoginPassword, ref OnlineList, ref InsessionList, ref OfflineList, ref m_isNewAccount, ref m_currentHostList, sProxyUserName, sProxyPassword, CheckForOffline, bSSOLogin);
                        }
                        RPCSuiteLog.WriteLogFile("Application login end");

                        // The account status is filled in only in the success branch, from ini2.
                        // The other branches leave it empty.
                        string UserAccountStatus = "";

                        // The flag starts false on every attempt. It becomes true only in the
                        // success branches, and while false it lets the unattended-access shutdown
                        // below run.
                        bool LoginLastScrollFixCondition = false;
                        // Codes 1 and -3 both take the signed-in path here. Only code 1 reaches
                        // the group list and one-time access setup further down.
                        if (LoginResult == 1 || LoginResult == -3)
                        {
                            // ini2 is a separate IniFile opened on RPCSettings.ini by name. It is
                            // used for the display username, the per-address SSO flag, the account
                            // status and the service reset below.
                            IniFile ini2 = new IniFile("RPCSettings.ini");
                            // The trimmed login name is saved under "Username" in the
                            // DesktopIconClick section of ini2 before any certificate check, so it
                            // is stored even when that check later signs the user out.
                            ini2.Write("Username", loginName, "DesktopIconClick");
                            // Long addresses are cut for the label. For example, a 25-character
                            // address keeps its first 17 characters plus "...", giving 20
                            // characters, so no label is longer than 20.
                            if (loginName.Length > 20)
                            {
                                string lable = loginName.Substring(0, 17);
                                UsernameForDisplayLabel.Text = lable.ToLower() + "...";
                            }
                            else
                            {
                                // Names of 20 characters or fewer are shown in full, also in lower
                                // case. For example, a 12-character address appears unchanged
                                // apart from case.
                                UsernameForDisplayLabel.Text = loginName.ToLower();
                            }


                            if (bSSOLogin)
                            {
                                // The SSO flag is written into a section named after the box text,
                                // so each address keeps its own "1" or "0" for the next sign-in.
                                ini2.Write("SSOLOgin", "1", ssousername.Text);
                            }
                            else
                            {
                                ini2.Write("SSOLOgin", "0", username.Text);
                            }

                            // An exception thrown by IsCertificateValid is only logged. Sign-in
                            // then goes on as if the certificate were valid.
                            try
                            {
                                // A failed certificate check shows its message and logs out
                                // through the tray handler on the dispatcher. It then returns
                                // before any listener or tray state is set up.
                                if (!IsCertificateValid())
                                {
                                    try
                                    {
                                        // The logout is sent through the application dispatcher
                                        // only when both the application and its dispatcher exist.
                                        // Otherwise the method returns without logging out.
                                        if (System.Windows.Application.Current != null && System.Windows.Application.Current.Dispatcher != null)
                                        {
                                            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                                            {
                                                CertificateErrorMessage.Visibility = Visibility.Visible;
                                                // logoutFromTray is called with a null sender and
                                                // null arguments, as a direct call rather than a
                                                // tray event.
                                                logoutFromTray(null, null);
                                            }));
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        RPCSuiteLog.WriteLogFile("Exception while logout from application in case of Certification Authentication failed [" + ex.ToString() + "]");
                                    }
                                    // The return comes before the unattended-access check, so a
                                    // certificate failure does not disable a running service even
                                    // though the flag is still false.
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                RPCSuiteLog.WriteLogFile("Exception while validating certificate- IsCertificateValid [" + ex.ToString() + "]");
                            }
                            // From this point the flag marks a completed sign-in. The block at the
                            // next check uses it to turn off unattended access only when sign-in
                            // did not succeed.
                            LoginLastScrollFixCondition = true;

                            try
                            {
                                // Showing the options menu and the tray preference item is best
                                // effort. An exception from either is swallowed and sign-in goes
                                // on.
                                optionsToolStripMenuItem.Visibility = System.Windows.Visibility.Visible;
                                if (notifyIcon != null)
                                {
                                    notifyIcon.ShowPreferenceMenuItem();
                                }
                            }
                            catch (Exception ex)
                            {

                            }
                            try
                            {
                                // The audio device check runs on every successful sign-in. An
                                // exception from it is logged and does not stop the login.
                                CheckForAudioDevice();
                            }
                            catch (Exception ex)
                            {
                                RPCSuiteLog.WriteLogFile("Exception while checking CheckForAudioDevice - StartLogin [" + ex.ToString() + "]");
                            }
                            // A trusted-device prompt left open by an earlier -6 result is hidden
                            // once sign-in succeeds.
                            if (Trustedwindow_Grid.Visibility == Visibility.Visible)
                            {
                                Trustedwindow_Grid.Visibility = System.Windows.Visibility.Collapsed;
                            }

                            // Account status "S" shows the upgrade panel. Paid plans get
                            // reactivation wording and both free-trial panels are hidden.
                            UserAccountStatus = ini2.Read("AccountStatus", "General Settings");
                            if (UserAccountStatus == "S")
                            {
                                UpgradeGrid.Visibility = System.Windows.Visibility.Visible;

                                // Plan type and account status are read again from ini2 inside
                                // this branch, and both are compared below in lower case.
                                string accountSubType = ini2.Read("PlanType", "General Settings");
                                UserAccountStatus = ini2.Read("AccountStatus", "General Settings");

                                // Both comparisons ignore case, so a plan of "Paid User" with
                                // status "S" gets the reactivation text. Any other plan keeps the
                                // default upgrade wording.
                                if (accountSubType.ToLower() == "paid user" && UserAccountStatus.ToLower() == "s")
                                {
                                    UpgradeMsg.Text = "Your account has been suspended. In order to continue using the services, reactivate your account.";
                                    Upgrade.Content = "Reactivate";
                                }

                                // A suspended account never sees the free-trial panels in this
                                // branch, whatever its plan.
                                FreeTrialWithoutConfigureGrid.Visibility = System.Windows.Visibility.Collapsed;
                                FreeTrialGrid.Visibility = System.Windows.Visibility.Collapsed;
                            }

                            // Sub admins and sub users have the service flags reset to "0" in the
                            // ini file, so later reads of ServiceType and ServiceStarted see no
                            // running service.
                            if (App.IsSubAdmin || App.IsSubUser)
                            {
                                // The reset is written to ini2, so it is not the same write as the
                                // service checks below that read through ini.
                                ini2.Write("ServiceStarted", "0", "General Settings");
                                ini2.Write("ServiceType", "0", "General Settings");
                            }

                        }
                        else
                        {
                            // Every failed code clears the stored login flag in ini before the
                            // specific branch shows its message.
                            ini.Write("Login", "false", "DesktopIconClick");
                            try
                            {
                                // Enabling the SSO button is best effort here. An exception is
                                // swallowed so the failure handling below still runs.
                                EnableSSOLoginButton();
                            }
                            catch (Exception ex)
                            {

                            }
                        }

                        // When sign-in fails while service type "2" or "3" is marked started,
                        // unattended access is disabled and its button text is reset.
                        if (!LoginLastScrollFixCondition)
                        {
                            if (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
                            {
                                if (ini.Read("ServiceStarted", "General Settings").Trim() == "1")
                                {
                                    // Both arguments are true in this call. Afterwards the setup
                                    // flag is cleared and the button text is reset to the ID17
                                    // resource.
                                    DisableUnAttendedAccess(true, true);
                                    m_isUAccessSetup = false;
                                    SetupUAccessContent = Properties.Resources.ID17;

                                    // The cursor goes back to Arrow at once here. The finally
                                    // block later sets it to null.
                                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                                }
                            }
                        }

                        // The same two codes are checked again. This block holds the rest of the
                        // successful-login work and runs after the unattended-access check above.
                        if (LoginResult == 1 || LoginResult == -3)
                        {
                            // Both version checks are called immediately before
                            // App.IsWindows10orAbove and App.IsWindows7orAbove are read, and those
                            // flags decide which of the two workers start.
                            IsWindows7andAbove();
                            IsWindows10andAbove();
                            if (App.IsWindows10orAbove)
                            {
                                try
                                {
                                    // Each background worker is aborted if still alive before a
                                    // new one is created. This keeps repeated logins from leaving
                                    // two copies of the same worker running.
                                    if (BHSThread != null && BHSThread.IsAlive)
                                    {
                                        BHSThread.Abort();
                                    }
                                    // These workers run on STA threads, as the other background
                                    // threads in this method do.
                                    BHSThread = new Thread(new ThreadStart(DoWork));
                                    BHSThread.SetApartmentState(ApartmentState.STA);
                                    BHSThread.Start();
                                }
                                catch (Exception ex)
                                {
                                    RPCSuiteLog.WriteLogFile("exception while StartLogin - DoWork [" + ex.ToString() + "]");
                                }
                            }

                            if (App.IsWindows7orAbove)
                            {
                                try
                                {
                                    if (PrinterInstallThread != null && PrinterInstallThread.IsAlive)
                                    {
                                        PrinterInstallThread.Abort();
                                    }
                                    // The print driver worker is replaced in the same way as the
                                    // worker above: an older live thread is aborted, then a new
                                    // STA thread is started.
                                    PrinterInstallThread = new Thread(new ThreadStart(DoPrintDriverWork));
                                    PrinterInstallThread.SetApartmentState(ApartmentState.STA);
                                    PrinterInstallThread.Start();
                                }
                                catch (Exception ex)
                                {
                                    RPCSuiteLog.WriteLogFile("exception while StartLogin - DoWork [" + ex.ToString() + "]");
                                }
                            }

                            // The login flag is set to "true" and automatic login to "0" before
                            // the username is saved.
                            ini.Write("Login", "true", "DesktopIconClick");
                            ini.Write("RememberAutoLogin", "0", "General Settings");

                            // ViewerLoggedIn is set before the username is saved and before the
                            // host list is requested.
                            ViewerLoggedIn = true;

                            if (!bSSOLogin)
                            {
                                // The raw box text goes to the ini file while Username receives
                                // the trimmed value. Both boxes were trimmed during validation, so
                                // the two match.
                                ini.Write("Username", username.Text, "DesktopIconClick");
                                Username = username.Text.Trim();
                            }
                            else
                            {
                                ini.Write("Username", ssousername.Text, "DesktopIconClick");
                                Username = ssousername.Text.Trim();
                            }

                            if (ini.Read("Login", "DesktopIconClick") == "true")
                            {
                                // With "Login" just written as "true", this test depends only on
                                // the service and plan values that follow.
                                if (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
                                {
                                    // Automatic authentication starts only when every condition
                                    // holds at once: service type "2" or "3", service started,
                                    // plan "Free User", and LAccountType returning "1".
                                    if (ini.Read("ServiceStarted", "General Settings").Trim() == "1" && ini.Read("PlanType", "General Settings") == "Free User" && App.LAccountType() == "1")
                                    {

                                        // This thread is not kept in a field, so unlike the
                                        // workers above, a later login cannot abort it before
                                        // starting another.
                                        Thread autoEnableAuthenticationThread = new Thread(new ThreadStart(AutoLoginEnableAuthentication));
                                        autoEnableAuthenticationThread.SetApartmentState(ApartmentState.STA);
                                        autoEnableAuthenticationThread.Start();

                                    }
                                }
                            }
                            // The flag was already set in the first success block. It is set here
                            // again for the rest of the successful path.
                            LoginLastScrollFixCondition = true;
                            try
                            {
                                RPCSuiteLog.WriteLogFile("calling - GetFreeTrailDays Thread");
                                // The free-trial and user-type lookups run on their own threads,
                                // so this method carries on without waiting for their results.
                                Thread freetrialthread = new Thread(new ThreadStart(GetFreeTrailDays));
                                if (freetrialthread != null)
                                {
                                    freetrialthread.SetApartmentState(ApartmentState.STA);
                                    freetrialthread.Start();
                                }
                            }
                            catch (Exception ex)
                            {
                                RPCSuiteLog.WriteLogFile("exception while StartLogin - GetFreeTrailDays [" + ex.ToString() + "]");
                            }
                            try
                            {
                                RPCSuiteLog.WriteLogFile("calling - GetUserType Thread");
                                // The user-type lookup is also started without waiting, so
                                // role-dependent code below reads App flags that this thread has
                                // not necessarily updated yet.
                                Thread getUserTypeThread = new Thread(new ThreadStart(GetUserType));
                                if (getUserTypeThread != null)
                                {
                                    getUserTypeThread.SetApartmentState(ApartmentState.STA);
                                    getUserTypeThread.Start();
                                }
                            }
                            catch (Exception ex)
                            {
                                RPCSuiteLog.WriteLogFile("exception while StartLogin - GetUserType [" + ex.ToString() + "]");
                            }

                            try
                            {
                                // The default list tab is stored as "0"; a failure here is only
                                // logged.
                                ini.Write("List", "0", "General Settings");
                            }
                            catch (Exception ex)
                            {
                                RPCSuiteLog.WriteLogFile("Unable to Set \"online\" as default tab.");
                            }

                            // Ordinary users and super admins see the configure panel unless
                            // unattended service is already running. All other roles get the
                            // free-trial panel and a zero margin on the host list.
                            if (App.IsUser || App.IsSuperAdmin)
                            {
                                // For users and super admins the configure panel is shown first,
                                // then hidden again when unattended service "2" or "3" is running.
                                ConfigureNowGrid.Visibility = System.Windows.Visibility.Visible;

                                if ((ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3") && ini.Read("ServiceStarted", "General Settings").Trim() == "1")
                                {
                                    ConfigureNowGrid.Visibility = System.Windows.Visibility.Collapsed;
                                    SignUpNowGrid.Visibility = System.Windows.Visibility.Collapsed;
                                }
                            }
                            else
                            {
                                ConfigureNowGrid.Visibility = System.Windows.Visibility.Collapsed;
                                // Roles other than user and super admin always get the free-trial
                                // panel without configure, whatever the service state.
                                ShowFreeTrialWithoutConfigureGrid();
                                RPCSuiteLog.WriteLogFile("ShowFreeTrialWithoutConfigureGrid12");
                                SignUpNowGrid.Visibility = System.Windows.Visibility.Collapsed;
                                GroupHostListView.Margin = new Thickness(0, 0, 0, 0);
                            }

                            // The dictionary starts empty and is filled by
                            // PopulateAndDisplayHostList. When it stays empty, no toasts are
                            // queued.
                            Dictionary<string, string> TempHostListForNotify = new Dictionary<string, string>();
                            string OnlineHostList;
                            string OfflineHostList;
                            string InsessionHostList;
                            // The three list strings start empty. If GetHostList leaves a ref
                            // argument unchanged, the populate call receives an empty string for
                            // that list.
                            OnlineHostList = string.Empty;
                            InsessionHostList = string.Empty;
                            OfflineHostList = string.Empty;
                            // The host list request uses the access token stored under key
                            // "ViewerAT" in section "AT". The host list comes back as three
                            // strings: online, in-session and offline.
                            string AccessTokenForHostList = ini.Read("ViewerAT", "AT");
                            if (!bSSOLogin)
                            {
                                // For a password login the host list is requested with the access
                                // token, the address and the typed password.
                                m_server.GetHostList(AccessTokenForHostList, username.Text, password.Password, ref OnlineHostList, ref InsessionHostList, ref OfflineHostList);
                            }
                            else
                            {
                                // The SSO call passes the same password box value as the password
                                // path, after the SSO address.
                                m_server.GetHostList(AccessTokenForHostList, ssousername.Text, password.Password, ref OnlineHostList, ref InsessionHostList, ref OfflineHostList);
                            }

                            // m_isNewHost is local and is set only by the populate call. Nothing
                            // else in this method reads it.
                            bool m_isNewHost = false;
                            // PopulateAndDisplayHostList fills TempHostListForNotify. That
                            // dictionary drives the change toasts shown further down.
                            m_rpcViewer.PopulateAndDisplayHostList(InsessionHostList, ref OnlineList, ref InsessionList, ref OfflineList, ref CompleteHostList, OfflineHostList, ref m_isNewHost, ref TempHostListForNotify, ref bSelfCompterOnline, ref bSelfComputerInsession);

                            // The event listeners start only when this machine is not running
                            // service type "2" or "3" as started. Otherwise none of the threads in
                            // this block are created.
                            if (!(ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3") || !(ini.Read("ServiceStarted", "General Settings").Trim() == "1"))
                            {
                                if (SuiteWebsocketForRefreshThread != null && SuiteWebsocketForRefreshThread.IsAlive)
                                {
                                    SuiteWebsocketForRefreshThread.Abort();
                                }
                                // The websocket refresh worker is the first listener started, and
                                // it is replaced the same way as the other workers.
                                SuiteWebsocketForRefreshThread = new Thread(new ThreadStart(StartNewWesockAutoRefresh));
                                SuiteWebsocketForRefreshThread.SetApartmentState(ApartmentState.STA);
                                SuiteWebsocketForRefreshThread.Start();

                                if (AccessTokenCheckThread != null && AccessTokenCheckThread.IsAlive)
                                {
                                    AccessTokenCheckThread.Abort();
                                }
                                // The access-token check runs as its own STA thread, replacing any
                                // live one from an earlier login.
                                AccessTokenCheckThread = new Thread(new ThreadStart(CheckIfATValidThread));
                                AccessTokenCheckThread.SetApartmentState(ApartmentState.STA);
                                AccessTokenCheckThread.Start();

                                if (SuitePingThread != null && SuitePingThread.IsAlive)
                                {
                                    SuitePingThread.Abort();
                                }
                                // The proxy ping worker is restarted on each successful login
                                // under the same service condition as the listeners.
                                SuitePingThread = new Thread(new ThreadStart(StartPingForProxies));
                                SuitePingThread.SetApartmentState(ApartmentState.STA);
                                SuitePingThread.Start();
                                if (RenameEmailEventthread != null && RenameEmailEventthread.IsAlive)
                                {
                                    RenameEmailEventthread.Abort();
                                }
                                // The email rename and email remove listeners are kept in separate
                                // fields, so each one can be aborted on its own at the next login.
                                RenameEmailEventthread = new Thread(new ThreadStart(RenameMailEvent));
                                RenameEmailEventthread.SetApartmentState(ApartmentState.STA);
                                RenameEmailEventthread.Start();
                                if (RemoveEmailEventthread != null && RemoveEmailEventthread.IsAlive)
                                {
                                    RemoveEmailEventthread.Abort();
                                }
                                RemoveEmailEventthread = new Thread(new ThreadStart(RemoveMailEvent));
                                RemoveEmailEventthread.SetApartmentState(ApartmentState.STA);
                                RemoveEmailEventthread.Start();
                                if (RemoveHostReceiveEventthread != null && RemoveHostReceiveEventthread.IsAlive)
                                {
                                    RemoveHostReceiveEventthread.Abort();
                                }
                                // The host removal listener is restarted here, together with the
                                // other host event listeners in this block.
                                RemoveHostReceiveEventthread = new Thread(new ThreadStart(RemoveHostReceiveEvent));
                                RemoveHostReceiveEventthread.SetApartmentState(ApartmentState.STA);
                                RemoveHostReceiveEventthread.Start();
                                // The personal-key listener is started only for super admins. The
                                // group add, delete and rename listeners are started for every
                                // role except ordinary users.
                                if (App.IsSuperAdmin == true)
                                {
                                    if (ChangePersonalKeyEventThread != null && ChangePersonalKeyEventThread.IsAlive)
                                    {
                                        ChangePersonalKeyEventThread.Abort();
                                    }
                                    // Only super admins get this listener. For other roles any
                                    // thread already in this field is neither aborted nor replaced
                                    // here.
                                    ChangePersonalKeyEventThread = new Thread(new ThreadStart(WaitForPersonalKeyChangeEvent));
                                    ChangePersonalKeyEventThread.SetApartmentState(ApartmentState.STA);
                                    ChangePersonalKeyEventThread.Start();
                                }

                                if (EndSessionReceiveEventthread != null && EndSessionReceiveEventthread.IsAlive)
                                {
                                    EndSessionReceiveEventthread.Abort();
                                }
                                // The end-session listener starts for every role, as long as the
                                // service condition above holds.
                                EndSessionReceiveEventthread = new Thread(new ThreadStart(EndSessionReceiveEvent));
                                EndSessionReceiveEventthread.SetApartmentState(ApartmentState.STA);
                                EndSessionReceiveEventthread.Start();

                                if (RenameReceiveEventthread != null && RenameReceiveEventthread.IsAlive)
                                {
                                    RenameReceiveEventthread.Abort();
                                }

                                // The host rename listener, like the others, replaces a live
                                // thread before a new one starts.
                                RenameReceiveEventthread = new Thread(new ThreadStart(RenameHostReceiveEvent));
                                RenameReceiveEventthread.SetApartmentState(ApartmentState.STA);
                                RenameReceiveEventthread.Start();
                                if (!App.IsUser)
                                {
                                    if (DeleteGroupEventThread != null && DeleteGroupEventThread.IsAlive)
                                    {
                                        DeleteGroupEventThread.Abort();
                                    }
                                    // The group delete, add and rename listeners run only for
                                    // roles other than ordinary user. For users, threads already
                                    // in these fields are left untouched.
                                    DeleteGroupEventThread = new Thread(new ThreadStart(DeleteGroupBroadcastEvent));
                                    DeleteGroupEventThread.SetApartmentState(ApartmentState.STA);
                                    DeleteGroupEventThread.Start();

                                    if (AddGroupEventThread != null && AddGroupEventThread.IsAlive)
                                    {
                                        AddGroupEventThread.Abort();
                                    }
                                    AddGroupEventThread = new Thread(new ThreadStart(AddGroupBroadcastEvent));
                                    AddGroupEventThread.SetApartmentState(ApartmentState.STA);
                                    AddGroupEventThread.Start();

                                    if (RenameGroupEventThread != null && RenameGroupEventThread.IsAlive)
                                    {
                                        RenameGroupEventThread.Abort();
                                    }
                                    RenameGroupEventThread = new Thread(new ThreadStart(RenameGroupBroadcastEvent));
                                    RenameGroupEventThread.SetApartmentState(ApartmentState.STA);
                                    RenameGroupEventThread.Start();

                                }
                                if (SendMessageToHostEventthread != null && SendMessageToHostEventthread.IsAlive)
                                {
                                    SendMessageToHostEventthread.Abort();
                                }
                                // The send-message listener is the last thread started in this
                                // block and runs for every role.
                                SendMessageToHostEventthread = new Thread(new ThreadStart(SendMessageToHostEvent));
                                SendMessageToHostEventthread.SetApartmentState(ApartmentState.STA);
                                SendMessageToHostEventthread.Start();

                            }

                            // The account-status listener starts on every successful sign-in,
                            // whatever the service state. Its failure to start is logged, not
                            // rethrown.
                            try
                            {
                                if (AccountStatusChangeEventThread != null && AccountStatusChangeEventThread.IsAlive)
                                {
                                    AccountStatusChangeEventThread.Abort();
                                }
                                AccountStatusChangeEventThread = new Thread(new ThreadStart(WaitForAccountStatusChangeEvent));
                                AccountStatusChangeEventThread.SetApartmentState(ApartmentState.STA);
                                AccountStatusChangeEventThread.Start();
                            }
                            catch (Exception ex)
                            {
                                RPCSuiteLog.WriteLogFile("exception while Login - AccountStatusChangeEventThread [" + ex.ToString() + "]");
                            }

                            // The refresh icon is hidden once sign-in succeeds. The code 1 branch
                            // later only moves its margin.
                            RefreshIcon.Visibility = System.Windows.Visibility.Collapsed;

                            // The password is kept only for non-SSO logins. After an SSO login,
                            // m_viewerPassword keeps whatever value it held before.
                            if (!bSSOLogin)
                            {
                                m_viewerUsername = username.Text;
                                m_viewerPassword = password.Password;
                            }
                            else
                            {
                                m_viewerUsername = ssousername.Text;
                            }
                            // The host tree is initialised before the full-list check and the list
                            // title are set.
                            InitHostTree();

                            // The full-list check runs after the host tree is initialised, and the
                            // list title is then set to the always-on text.
                            CompleteListCheck();
                            SelectedListName.Text = "Always-ON Remote Access";

                            if (notifyIcon != null)
                            {

                                // The tray icon state depends on the setup. With unattended
                                // service running it is 2 when the ini says in-session and 1
                                // otherwise. Without it, the "CalvaBex" product gets 0 and other
                                // products get 1. If an update throws, the tray icon is launched
                                // again.
                                if ((ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3") && ini.Read("ServiceStarted", "General Settings").Trim() == "1")
                                {
                                    // With unattended service running, the host list margin is set
                                    // to zero before the tray icon is updated.
                                    GroupHostListView.Margin = new Thickness(0, 0, 0, 0);
                                    if (ini.Read("InSession", "General Settings") == "1")
                                    {
                                        try
                                        {
                                            // Tray state 2 is used only when the ini section says
                                            // the machine is in session.
                                            notifyIcon.UpdateNotifyIcon(2);
                                        }
                                        catch (Exception msg)
                                        {
                                            // A second update is attempted here after relaunching
                                            // the tray. That call is not guarded, so its exception
                                            // would reach the outer catch.
                                            LaunchNotifyIconForTray(this);
                                            notifyIcon.UpdateNotifyIcon(2);
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            notifyIcon.UpdateNotifyIcon(1);
                                        }
                                        catch (Exception ex)
                                        {
                                            RPCSuiteLog.WriteLogFile("Exception while launching Tray - StartLogin -1 [" + ex.ToString() + "]");
                                            // In this branch the tray is only relaunched after a
                                            // failed update to state 1. No second update follows,
                                            // unlike the in-session branch above.
                                            LaunchNotifyIconForTray(this);
                                        }
                                    }
                                }
                                else if ("CalvaBex" == App.ProductName)
                                {
                                    try
                                    {
                                        // The tray state is 0 only when the service is not running
                                        // and App.ProductName equals the compared name exactly.
                                        notifyIcon.UpdateNotifyIcon(0);
                                    }
                                    catch (Exception ex)
                                    {
                                        RPCSuiteLog.WriteLogFile("Exception while launching Tray - StartLogin -2 [" + ex.ToString() + "]");
                                        LaunchNotifyIconForTray(this);
                                    }

                                }
                                else
                                {

                                    try
                                    {
                                        // Every other product without a running service gets tray
                                        // state 1, and a failed update relaunches the tray.
                                        notifyIcon.UpdateNotifyIcon(1);
                                    }
                                    catch (Exception ex)
                                    {
                                        RPCSuiteLog.WriteLogFile("Exception while launching Tray - StartLogin 3 [" + ex.ToString() + "]");
                                        LaunchNotifyIconForTray(this);
                                    }
                                }
                            }

                            // Because count is incremented before the test, at most displayLimit
                            // (2) host changes are queued. Any further entries in
                            // TempHostListForNotify are dropped.
                            int displayLimit = 2;
                            int count = 0;
                            // With three entries, for example, the first two are queued, the third
                            // raises count to 3, which exceeds 2, and the loop stops.
                            if (TempHostListForNotify.Count > 0)
                            {
                                // Toasts appear only when the "Notify" setting is "1". The queue
                                // is cleared first so no older messages are shown.
                                if (ini.Read("Notify", "General Settings") == "1")
                                {
                                    ChangeListQueue.Clear();
                                    foreach (KeyValuePair<string, string> host in TempHostListForNotify)
                                    {
                                        count++;
                                        if (count > displayLimit)
                                            break;
                                        string hostName = string.Empty;
                                        // Host names longer than 10 characters keep their first 9
                                        // characters plus "...". For example, "WORKSTATION-01"
                                        // becomes "WORKSTATI...".
                                        if (host.Key.Length > 10)
                                        {
                                            hostName = host.Key.Substring(0, 9) + "...";
                                        }
                                        else
                                        {
                                            hostName = host.Key;
                                        }
                                        // Each message joins the shortened host name, " is " and
                                        // the dictionary value. For example, a host "PC1" with
                                        // value "X" gives "PC1 is X".
                                        string msg = hostName + " is " + host.Value;
                                        ChangeListQueue.Enqueue(msg);
                                    }
                                    while (ChangeListQueue.Count > 0)
                                    {
                                        // msg is declared inside the loop, so each thread's lambda
                                        // captures its own message.
                                        string msg = ChangeListQueue.Dequeue();
                                        // Each toast gets its own thread. It is created and shown
                                        // on the dispatcher, kept for 5000 ms, then closed on the
                                        // dispatcher, so the UI thread never sleeps.
                                        Thread thread = new Thread(new ThreadStart(() =>
                                        {
                                            ToastPopUp_New popUp = null;
                                            // Dispatcher.Invoke blocks this worker until the popup
                                            // exists on the UI thread, so popUp is set before the
                                            // sleep begins.
                                            Dispatcher.Invoke(DispatcherPriority.Normal,
                                            (System.Windows.Forms.MethodInvoker)delegate
                                            {
                                                popUp = new ToastPopUp_New("", msg, NotificationType.Information, true, false);
                                                popUp.Show();
                                            });
                                            // The five-second wait runs on the worker thread, so
                                            // several toasts stay visible at the same time.
                                            System.Threading.Thread.Sleep(5000);
                                            Dispatcher.Invoke(DispatcherPriority.Normal,
                                            (System.Windows.Forms.MethodInvoker)delegate
                                            {
                                                // The popup is closed on the dispatcher and the
                                                // captured reference is cleared.
                                                popUp.Close();
                                                popUp = null;
                                            });
                                        }));
                                        // New threads are foreground by default, so each toast
                                        // thread keeps running until its popup closes, even if the
                                        // window closes first.
                                        thread.Start();
                                    }
                                    // The short sleep only yields after the toast threads are
                                    // started. It does not wait for them to finish.
                                    System.Threading.Thread.Sleep(10);
                                }
                            }

                            try
                            {
                                if (bSSOLogin == false)
                                {
                                    // An address is added to the stored list only if it is not
                                    // already there, so the saved file holds each address once.
                                    if (!StoredUsernameCompleteList.Contains(username.Text.Trim()))
                                    {
                                        StoredUsernameCompleteList.Add(username.Text.Trim());
                                    }
                                }
                                else
                                {
                                    if (!StoredUsernameCompleteList.Contains(ssousername.Text.Trim()))
                                    {
                                        StoredUsernameCompleteList.Add(ssousername.Text.Trim());
                                    }
                                }


                                // The file name is appended without a separator, so App.dataPath
                                // must already end with one.
                                string path = App.dataPath;
                                // The XML file holds a Data root with a SessionIDs section of
                                // sessionID elements and a Usernames section of Username elements.
                                // It is rewritten in full on each successful login.
                                XElement SaveDetails = new XElement("Data", new XElement("SessionIDs", from emp in StoredSessionIDCompleteList
                                                                                                       select new XElement("sessionID", emp)));

                                // Both lists are written in full, so an address added above
                                // appears in the saved file right away.
                                SaveDetails.Add(new XElement("Usernames", from emp in StoredUsernameCompleteList
                                                                          select new XElement("Username", emp)));

                                // Saving replaces any existing StoredValues.xml with the lists
                                // held in memory.
                                SaveDetails.Save(path + "StoredValues.xml");

                            }
                            catch (Exception ex)
                            {
                                // A failure while saving is only logged, and the logged-in UI
                                // below is still shown.
                                RPCSuiteLog.WriteLogFile("Exception @ StartLogin [" + ex.ToString() + "]");
                            }


                            // The logged-in label and logout menu replace the login label only
                            // after all the setup above has run without escaping the try.
                            LoggedInLabel.Visibility = System.Windows.Visibility.Visible;
                            LoginLabel.Visibility = System.Windows.Visibility.Collapsed;
                            UsernameIntellisense.Visibility = Visibility.Collapsed;
                            LogoutMenu.Visibility = System.Windows.Visibility.Visible;

                            RPCSuiteLog.WriteLogFile("RPCSuite : Login : Success");


                            // The layout follows the role. Roles other than user and sub user get
                            // the add-group icon, a group-aware header and a wider icon offset.
                            // Sub users get a narrower offset, and users keep the existing margin.
                            if (!App.IsUser && !App.IsSubUser)
                            {
                                AddGroupIcon.Visibility = System.Windows.Visibility.Visible;
                                TBLine.Visibility = System.Windows.Visibility.Visible;
                                AllComputerList.Header = "All Computers / Groups";
                                // The 415-pixel offset leaves space for the add-group icon shown
                                // to these roles.
                                ExpandCollapseIcon.Margin = new Thickness(415, -3, 0, 11);
                            }
                            else
                            {
                                AddGroupIcon.Visibility = System.Windows.Visibility.Collapsed;
                                TBLine.Visibility = System.Windows.Visibility.Collapsed;
                                AllComputerList.Header = "All Computers";
                                if (App.IsSubUser)
                                {
                                    ExpandCollapseIcon.Margin = new Thickness(360, -3, 0, 11);
                                }
                            }

                            if (bSSOLogin)
                            {
                                // After a successful SSO login the SSO button is enabled again. A
                                // password login leaves the button as it is.
                                EnableSSOLoginButton();
                            }

                        }
                        else if (LoginResult == -1)
                        {
                            // No-internet text always goes to the password label. For SSO the same
                            // text is also shown in the SSO label.
                            LoginErrorText.Text = "Make sure you are connected to the internet";
                            LoginErrorText.Visibility = System.Windows.Visibility.Visible;

                            RPCSuiteLog.WriteLogFile("No Internet Connection");

                            if (bSSOLogin)
                            {
                                EnableSSOLoginButton();
                                SSOLoginErrorText.Text = "Make sure you are connected to the internet";
                                SSOLoginErrorText.Visibility = System.Windows.Visibility.Visible;
                            }

                        }
                        else if (LoginResult == -2)
                        {
                            // For code -2 both labels, when SSO is used, show the same
                            // older-version text, and the text is logged as is.
                            LoginErrorText.Text = "Please download an older version of CalvaBex for using this account.";

                            LoginErrorText.Visibility = System.Windows.Visibility.Visible;

                            if (bSSOLogin)
                            {
                                EnableSSOLoginButton();
                                SSOLoginErrorText.Text = "Please download an older version of CalvaBex for using this account.";
                                SSOLoginErrorText.Visibility = System.Windows.Visibility.Visible;
                            }

                            RPCSuiteLog.WriteLogFile("Please download an older version of CalvaBex for using this account.");

                        }
                        else if (LoginResult == -5)
                        {
                            // Code -5 clears and hides the error label and shows the old-account
                            // notice in its place.
                            LoginErrorText.Text = "";
                            LoginErrorText.Visibility = System.Windows.Visibility.Collapsed;
                            OldUserLoginText.Visibility = System.Windows.Visibility.Visible;

                            RPCSuiteLog.WriteLogFile("Old User Account");

                        }
                        else if (LoginResult == -6)
                        {
                            // Code -6 shows the trusted-device prompt and hides the sign-up panel.
                            // The success path hides the prompt again later.
                            RPCSuiteLog.WriteLogFile("User enabled trusted device option : Showing trusted window");
                            Trustedwindow_Grid.Visibility = System.Windows.Visibility.Visible;
                            SignUpNowGrid.Visibility = System.Windows.Visibility.Collapsed;

                            // The trusted-device timer is created only once and ticks every 10000
                            // ms. Later -6 results reuse the existing timer without adding another
                            // handler.
                            if (timerTrusted == null)
                            {
                                timerTrusted = new DispatcherTimer();
                                timerTrusted.Interval = TimeSpan.FromMilliseconds(10000);
                                // Setting IsEnabled starts the timer, so the first
                                // TrustedDeviceUIPrompt tick comes about 10 seconds after the
                                // first -6 result.
                                timerTrusted.IsEnabled = true;
                                timerTrusted.Tick += new EventHandler(TrustedDeviceUIPrompt);
                            }
                        }
                        else if (LoginResult == -7)
                        {
                            // Code -7 only writes a log line. No message is shown and the login UI
                            // stays as it was.
                            RPCSuiteLog.WriteLogFile("2FA : 2Factor authentication popup win closed.");
                        }
                        else if (LoginResult == -8)
                        {
                            try
                            {
                                // The two-step dialog for sub users is modal, so this branch
                                // blocks until it is closed.
                                MonitorMsg = new MultipleMonitorMsg("Two-step Verification");
                                MonitorMsg.ShowDialog();
                                // The field is cleared after the dialog closes, so no closed
                                // window stays referenced.
                                if (MonitorMsg != null)
                                {
                                    MonitorMsg = null;
                                }
                            }
                            catch (Exception ex)
                            {
                                RPCSuiteLog.WriteLogFile("Exception : 2FA sub user window.");
                            }
                            RPCSuiteLog.WriteLogFile("2FA : 2Factor authentication call for sub user.");
                        }
                        else if (LoginResult == -9)
                        {
                            // The password-form text for -9 has no final period, while the SSO
                            // text adds one.
                            LoginErrorText.Text = "Preference for two-step verification has been updated for this account";

                            LoginErrorText.Visibility = System.Windows.Visibility.Visible;

                            if (bSSOLogin)
                            {
                                EnableSSOLoginButton();
                                SSOLoginErrorText.Text = "Preference for two-step verification has been updated for this account.";
                                SSOLoginErrorText.Visibility = System.Windows.Visibility.Visible;
                            }

                            RPCSuiteLog.WriteLogFile("2FA : Retun result : 2FA Status has been changed");
                        }
                        else if (LoginResult == -10)
                        {
                            // For a cancelled account both labels get the same text when SSO is
                            // used, and the SSO button is enabled again.
                            LoginErrorText.Text = "Your Account has been cancelled";

                            LoginErrorText.Visibility = System.Windows.Visibility.Visible;

                            if (bSSOLogin)
                            {
                                EnableSSOLoginButton();
                                SSOLoginErrorText.Text = "Your Account has been cancelled";
                                SSOLoginErrorText.Visibility = System.Windows.Visibility.Visible;
                            }

                            RPCSuiteLog.WriteLogFile("2FA : Suite Login : Account cancelled.");
                        }
                        else if (LoginResult == -11)
                        {
                            // Code -11 clears the login flag, the password and the matching
                            // username box. Only the error text differs between SSO and password
                            // login.
                            ini.Write("Login", "false", "DesktopIconClick");
                            password.Password = "";
                            if (bSSOLogin)
                            {
                                EnableSSOLoginButton();
                                SSOLoginErrorText.Text = "Single Sign-On session has expired. Try again.";
                                SSOLoginErrorText.Visibility = System.Windows.Visibility.Visible;
                                ssousername.Text = "";
                                ssousername.Focus();
                            }
                            else
                            {
                                LoginErrorText.Text = "Unable to connect to CalvaBex server. Try again.";
                                LoginErrorText.Visibility = Visibility.Visible;
                                username.Text = "";
                                username.Focus();
                            }
                            // The log text is fixed, so it reads the same for the SSO and password
                            // cases of -11.
                            RPCSuiteLog.WriteLogFile("2FA : No Internet connection : WebExceptionStatus.Timeout.");
                        }
                        else if (LoginResult == -12)
                        {
                            // Code -12 always writes to the SSO label and enables the SSO button,
                            // whichever login type was used.
                            EnableSSOLoginButton();
                            SSOLoginErrorText.Text = "Your account is not Single Sign-On enabled. Sign in to non-SSO account or contact admin to enable Single Sign-On.";
                            SSOLoginErrorText.Visibility = System.Windows.Visibility.Visible;
                            RPCSuiteLog.WriteLogFile("Your account is not Single Sign-On enabled. Sign in to non-SSO account or contact admin to enable Single Sign-On.");
                        }
                        else if (LoginResult == -13)
                        {
                            // For -13 the password label is made visible before its text is set.
                            // For SSO the SSO label gets the same message.
                            RPCSuiteLog.WriteLogFile("2FA : 2Factor authentication was disabled.");
                            LoginErrorText.Visibility = Visibility.Visible;
                            LoginErrorText.Text = "Two-step verification has been disabled for this account. Try logging in again.";
                            if (bSSOLogin)
                            {
                                EnableSSOLoginButton();
                                SSOLoginErrorText.Text = "Two-step verification has been disabled for this account. Try logging in again.";
                                SSOLoginErrorText.Visibility = System.Windows.Visibility.Visible;
                            }
                        }
                        else if (LoginResult == -14)
                        {
                            // For -14 the log line comes first, then the password label, then the
                            // SSO label when SSO is used.
                            RPCSuiteLog.WriteLogFile("parent account free trail expired");
                            LoginErrorText.Visibility = Visibility.Visible;
                            LoginErrorText.Text = "Parent account free trial expired.";
                            if (bSSOLogin)
                            {
                                EnableSSOLoginButton();
                                SSOLoginErrorText.Text = "Parent account free trial expired.";
                                SSOLoginErrorText.Visibility = System.Windows.Visibility.Visible;
                            }
                        }
                        else if (LoginResult == -4)
                        {
                            EnableSSOLoginButton();
                            // Code -4 sets the same text in both the SSO and the password error
                            // labels.
                            SSOLoginErrorText.Text = LoginErrorText.Text = "Invalid email address";
                            LoginErrorText.Visibility = System.Windows.Visibility.Visible;
                            SSOLoginErrorText.Visibility = System.Windows.Visibility.Visible;
                            RPCSuiteLog.WriteLogFile("Invalid Email");
                        }
                        else
                        {
                            // Any code not handled above, including 0, is reported as a bad
                            // address or password.
                            LoginErrorText.Text = "Invalid email address or password";
                            LoginErrorText.Visibility = System.Windows.Visibility.Visible;
                            RPCSuiteLog.WriteLogFile("Invalid Email or password");

                        }

                        // Only code 1 loads groups. They are fetched only when CanAccessGroups
                        // allows it, and otherwise the previous lstGroupNameID is passed to
                        // getGroups2.
                        if (LoginResult == 1)
                        {
                            if (!App.IsUser)
                            {
                                // Roles other than ordinary user see the expand icon, and the
                                // refresh icon sits 50 pixels from the right. Users get a hidden
                                // expand icon and a 20-pixel margin.
                                ExpandCollapseIcon.Visibility = System.Windows.Visibility.Visible;
                                RefreshIcon.Margin = new System.Windows.Thickness(0d, 0d, 50d, 12d);
                            }
                            else
                            {
                                ExpandCollapseIcon.Visibility = System.Windows.Visibility.Hidden;
                                RefreshIcon.Margin = new System.Windows.Thickness(0d, 0d, 20d, 12d);
                            }

                            if (CanAccessGroups())
                            {
                                // FetchGroupsWithHostList uses Username, which the success block
                                // above set from the trimmed box text. Code 1 always passes
                                // through that block first.
                                lstGroupNameID = FetchGroupsWithHostList(Username);
                            }

                            // Both string arguments are empty here, and the result becomes the
                            // items source of the group host list view.
                            Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, "", "");

                            GroupHostListView.ItemsSource = Ent_ObsColGrpHostListData;

                            // The tree view items are checked with an empty argument, then view
                            // "0" is shown and the list view is refreshed.
                            CheckForExpandTreeViewItem("");

                            ShowUIView("0", null);

                            GroupHostListView.Items.Refresh();

                            // The 50 ms sleep runs on the calling thread after the list refresh
                            // and before the one-time access flags are read.
                            System.Threading.Thread.Sleep(50);

                            // One-time access is read per user: the "ecomflag" key sits in a
                            // section named after the trimmed address. "Y" alone shows the panels.
                            // "S" needs AccountStatus "Y" as well, and both cases need the login
                            // grid to be collapsed.
                            string oneTimeRPCAvaill = ini.Read("ecomflag", loginName.Trim());
                            // The account status for the "S" case is read from the ini instance,
                            // not from ini2.
                            string IsEcomOne = ini.Read("AccountStatus", "General Settings");
                            RPCSuiteLog.WriteLogFile("RPCSuite : Login : ecomflag [" + loginName.Trim() + "]" + oneTimeRPCAvaill + "]");

                            // Only the first compared product name gets one-time access panels
                            // here. Other products leave the panels as they were reset at the
                            // start.
                            if ("CalvaBex" == App.ProductName)
                            {
                                if (oneTimeRPCAvaill == "Y" && LoginGrid.Visibility == System.Windows.Visibility.Collapsed)
                                {

                                    if ("CalvaBex" == App.ProductName)
                                    {
                                        Dispatcher.Invoke(new Action(() =>
                                        {
                                            // Dispatcher.Invoke runs on the UI thread and waits
                                            // for the change to finish.
                                            OneTimeRPCGrid.Visibility = System.Windows.Visibility.Visible;
                                            ConnectOneTimeRPCGrid.Visibility = System.Windows.Visibility.Visible;
                                            // A column span of 1 leaves room beside the always-on
                                            // grid for the two one-time access panels.
                                            System.Windows.Controls.Grid.SetColumnSpan(AlwaysOnRPCGrid, 1);
                                        }));
                                    }
                                    else if ("RPCViewer" == App.ProductName)
                                    {
                                        Dispatcher.Invoke(new Action(() =>
                                        {
                                            OneTimeRPCGrid.Visibility = System.Windows.Visibility.Hidden;
                                            ConnectOneTimeRPCGrid.Visibility = System.Windows.Visibility.Visible;
                                            System.Windows.Controls.Grid.SetColumnSpan(AlwaysOnRPCGrid, 2);
                                        }));
                                    }
                                }
                                else if (oneTimeRPCAvaill == "S" && IsEcomOne == "Y" && LoginGrid.Visibility == System.Windows.Visibility.Collapsed)
                                {
                                    if ("CalvaBex" == App.ProductName)
                                    {
                                        OneTimeRPCGrid.Visibility = System.Windows.Visibility.Visible;
                                        ConnectOneTimeRPCGrid.Visibility = System.Windows.Visibility.Visible;
                                        // The "S" case sets the same panels and span as the "Y"
                                        // case, but directly rather than through
                                        // Dispatcher.Invoke.
                                        System.Windows.Controls.Grid.SetColumnSpan(AlwaysOnRPCGrid, 1);
                                    }
                                    else if ("RPCViewer" == App.ProductName)
                                    {
                                        OneTimeRPCGrid.Visibility = System.Windows.Visibility.Hidden;
                                        ConnectOneTimeRPCGrid.Visibility = System.Windows.Visibility.Visible;
                                        System.Windows.Controls.Grid.SetColumnSpan(AlwaysOnRPCGrid, 2);
                                    }
                                }
                            }
                        }
                    }
                    catch (WebException wexp)
                    {
                        // The full exception text is logged before its body is read, so the log
                        // also holds failures whose body cannot be parsed.
                        RPCSuiteLog.WriteLogFile("Exception @ Start Login  " + wexp.ToString());

                        try
                        {
                            // Error bodies are read from the web response. If there is no response
                            // or no stream, the exception goes to the catch below, which treats
                            // the failure like a timeout.
                            using (var stream = wexp.Response.GetResponseStream())
                            using (var reader = new StreamReader(stream))
                            {
                                String responsemessage = string.Empty;
                                String errorMsg = string.Empty;
                                try
                                {
                                    var responseLog = reader.ReadToEnd();
                                    System.Web.Script.Serialization.JavaScriptSerializer jsSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                                    // The length limit is raised to its maximum so that large
                                    // error bodies still deserialize.
                                    jsSerializer.MaxJsonLength = Int32.MaxValue;
                                    // A body that is not a JSON object makes the "as" cast return
                                    // null, so the TryGetValue call throws and the catch below
                                    // leaves both strings empty.
                                    var response = jsSerializer.DeserializeObject(responseLog) as Dictionary<string, object>;
                                    object value;
                                    // The description is read only when the body has a "status"
                                    // key. When parsing fails, responsemessage stays empty and the
                                    // switch takes the default message.
                                    if (response.TryGetValue("status", out value))
                                    {
                                        responsemessage = value.ToString();
                                        // The body is parsed a second time as RootObject. The
                                        // null-conditional makes errorMsg null when the errors
                                        // list is empty.
                                        var google = jsSerializer.Deserialize<RootObject>(responseLog);
                                        errorMsg = google.errors.FirstOrDefault()?.description;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    RPCSuiteLog.WriteLogFile("2FA : Exception at WebException(Suite) " + ex);
                                }

                                // The status is compared in lower case, so "FORBIDDEN" and
                                // "forbidden" take the same case, and an empty status falls to
                                // default.
                                switch (responsemessage.ToLower())
                                {
                                    // "forbidden" with "Invalid login attempts" shows a one-minute
                                    // retry message. Any other description under "forbidden" is
                                    // reported as a bad address or password.
                                    case "forbidden":
                                        if (errorMsg == "Invalid login attempts")
                                        {
                                            // PrintErrorMessage gets both the server description
                                            // and the text chosen for the user.
                                            PrintErrorMessage(errorMsg, "Too many failed attempts. Try again after a minute.");
                                        }
                                        else
                                        {
                                            PrintErrorMessage(errorMsg, "Invalid email address or password");
                                        }
                                        break;

                                    case "unauthorized":

                                        // Three spellings of the expired-trial description are
                                        // accepted here.
                                        if (errorMsg.Contains("Parent account free triall expired") || errorMsg == "Parent account free trail expired" || errorMsg == "Parent account free trial expired")
                                        {
                                            PrintErrorMessage(errorMsg, "Parent account free trial expired");
                                            RPCSuiteLog.WriteLogFile("^^^Account info : Parent account free trial expired");
                                        }
                                        else if (errorMsg == "2FA Status has been changed.")
                                        {
                                            // A changed 2FA status is only logged in this case. No
                                            // message is passed to PrintErrorMessage.
                                            RPCSuiteLog.WriteLogFile("^^^Account info : 2FA Status has been changed");
                                        }
                                        else if (errorMsg.ToLower() == "canceled user" || errorMsg.ToLower() == "error: cancelled user")
                                        {

                                            PrintErrorMessage(errorMsg, "Your Account has been cancelled");

                                            RPCSuiteLog.WriteLogFile("^^^Account info : Your Account has been cancelled");
                                        }
                                        else if (errorMsg == "Invalid username or password")
                                        {
                                            PrintErrorMessage(errorMsg, "Invalid email address or password");
                                            RPCSuiteLog.WriteLogFile("^^^Account info : Invalid email address or password");
                                        }
                                        else if (errorMsg == "Invalid token")
                                        {
                                            // An invalid token is reported as an invalid email
                                            // address, not as a bad password.
                                            PrintErrorMessage(errorMsg, "Invalid email address");
                                            RPCSuiteLog.WriteLogFile("^^^Account info : Invalid token : Invalid email address");
                                        }
                                        else if (errorMsg == "Parent account suspended")
                                        {
                                            // A suspended parent account shows its description
                                            // text unchanged as the user message.
                                            PrintErrorMessage(errorMsg, "Parent account suspended");
                                            RPCSuiteLog.WriteLogFile("^^^Account info : Parent account suspended");
                                        }
                                        else
                                        {
                                            // Unknown "unauthorized" descriptions fall back to a
                                            // bad-address message for SSO and a bad address or
                                            // password for password login.
                                            RPCSuiteLog.WriteLogFile("^^^Account info :" + errorMsg);
                                            if (bSSOLogin)
                                            {
                                                PrintErrorMessage(errorMsg, "Invalid email address");
                                            }
                                            else
                                            {
                                                PrintErrorMessage(errorMsg, "Invalid email address or password");
                                            }
                                        }
                                        break;

                                    case "bad_request":
                                        // "SSO_USER" means the account must sign in through SSO.
                                        // The lower-cased comparisons below match the server text
                                        // exactly, spelling included.
                                        if (errorMsg == "SSO_USER")
                                        {
                                            PrintErrorMessage(errorMsg, "Your account is Single Sign-On enabled. Sign in to SSO account");
                                            RPCSuiteLog.WriteLogFile("^^^Account info : Your account is Single Sign-On enabled. Sign in to SSO account");
                                        }
                                        else if (errorMsg.ToLower() == "an error occured during authentiction. enter valid credentials.")
                                        {
                                            // The two lower-cased failures with "contact admin"
                                            // wording share one message, while the authentication
                                            // failure above maps to an invalid address.
                                            PrintErrorMessage(errorMsg, "Invalid email address");
                                            RPCSuiteLog.WriteLogFile("^^^Account info :" + errorMsg);
                                        }
                                        else if (errorMsg.ToLower() == "could not login. contact admin for assistance.")
                                        {
                                            PrintErrorMessage(errorMsg, "Login could not be completed. Contact admin for assistance.");
                                            RPCSuiteLog.WriteLogFile("^^^Account info :" + errorMsg);
                                        }
                                        else if (errorMsg.ToLower() == "saml authentication has failed. contact admin for assistance.")
                                        {
                                            PrintErrorMessage(errorMsg, "Login could not be completed. Contact admin for assistance.");
                                            RPCSuiteLog.WriteLogFile("^^^Account info :" + errorMsg);
                                        }
                                        else
                                        {
                                            PrintErrorMessage(errorMsg, "Invalid email address or password");
                                            RPCSuiteLog.WriteLogFile("^^^Account info : Invalid email address or password");
                                        }
                                        break;


                                    case "internal_server_error":
                                        // Any internal_server_error, whatever its description,
                                        // shows the passcode message.
                                        PrintErrorMessage(errorMsg, "An error occurred while generating passcode. Try again later.");
                                        RPCSuiteLog.WriteLogFile("^^^Account info : An error occurred while generating passcode. Try again later");
                                        break;

                                    default:
                                        // The default case covers an empty status, which is what
                                        // is left when the body could not be parsed.
                                        PrintErrorMessage(errorMsg, "An error occurred. Try again.");
                                        RPCSuiteLog.WriteLogFile("^^^Account info : An error occurred. Try again");
                                        break;
                                }
                            }
                            // The SSO button is enabled again after any mapped WebException,
                            // whichever login type was used.
                            EnableSSOLoginButton();
                        }
                        catch (Exception ex1)
                        {
                            // A failure while reading the error body clears the stored login flag,
                            // the password and the address, then shows the connection message.
                            ini.Write("Login", "false", "DesktopIconClick");
                            password.Password = "";
                            if (!bSSOLogin)
                            {
                                username.Text = "";
                                username.Focus();
                            }
                            else
                            {
                                ssousername.Text = "";
                                ssousername.Focus();

                                SSOLoginErrorText.Visibility = System.Windows.Visibility.Visible;
                                // For SSO the expiry message goes to the SSO label, and the
                                // password label below also gets the connection message.
                                SSOLoginErrorText.Text = "The Single Sign-On has expired. Try again";
                            }
                            // The XAML refresh runs before the connection message is shown.
                            GeneralRefreshForXaml();
                            RPCSuiteLog.WriteLogFile("RPCSuite : WebException inner : Login : Failed : Due to Timeout [" + ex1.ToString() + "]");
                            LoginErrorText.Visibility = Visibility.Visible;
                            LoginErrorText.Text = "Unable to connect to CalvaBex server. Try again.";
                            // The cursor is set to Arrow before the return, and the finally block
                            // then sets it to null.
                            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                            return;
                        }



                    }
                    catch (Exception ex)
                    {
                        // Any other exception from the sign-in steps resets the cursor and clears
                        // the credentials before returning. The finally block then sets the cursor
                        // to null.
                        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                        ini.Write("Login", "false", "DesktopIconClick");
                        password.Password = "";
                        if (!bSSOLogin)
                        {
                            username.Text = "";
                            username.Focus();
                        }
                        else
                        {
                            ssousername.Text = "";
                            ssousername.Focus();
                        }
                        GeneralRefreshForXaml();
                        RPCSuiteLog.WriteLogFile("RPCSuite: WebException Outer : Login: Failed : Due to Timeout[" + ex.ToString() + "]");
                        LoginErrorText.Visibility = Visibility.Visible;
                        LoginErrorText.Text = "Unable to connect to CalvaBex server. Try again.";
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown before the inner try, such as while resetting state or
                // creating the viewer, are only logged here. The method then falls through to the
                // common ending and clears isFreshLogin.
                RPCSuiteLog.WriteLogFile("ERROR in Start Login : " + ex.ToString());
            }

            finally
            {
                // This finally block also runs on every early return inside the try. On those
                // paths the override cursor is reset to null, and the Arrow assignment below is
                // skipped.
                UsernameIntellisense.Visibility = Visibility.Collapsed;
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
            // The XAML refresh runs after the finally block, so it sees the cursor override
            // already cleared.
            GeneralRefreshForXaml();
            // On this path the cursor ends as Arrow rather than null, unlike the early returns.
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
            // App.isFreshLogin is cleared only when the method falls through to this point. The
            // early returns for empty input, certificate failure and connection errors leave it
            // true.
            App.isFreshLogin = false;
            try
            {
                // The window is raised only after a fresh install or an SSO login. Otherwise the
                // call only writes a log line.
                if (App.bFreshInstall || bSSOLogin)
                {
                    // Setting Topmost to true and then straight back to false raises the window
                    // above others without keeping it pinned on top.
                    Topmost = true;
                    Topmost = false;
                }
                else
                {
                    // This line is logged whenever neither condition holds, that is, for a
                    // password login without a fresh install.
                    RPCSuiteLog.WriteLogFile("^^^Fresh Installation - Not HWND_TOPMOST ");
                }
            }
            catch (Exception ex)
            {

            }
        }

        #endregion

    }
}
