/*
 * Runs a single sign-on login for the main window and then builds the signed-in view from the
 * results. InitiateSSOLogin first settles a machine ID and proxy credentials from ini settings,
 * then makes one blocking login call through a new RPCViewer and posts every control change to the
 * window's dispatcher. On a success status it checks the certificate, stores login state, fetches
 * and shows host lists and groups, and starts background STA threads, aborting any earlier
 * instance held in the same field first. Failure statuses and WebException error bodies are turned
 * into user messages. A finally block and a last dispatcher post restore the cursor and bring the
 * window forward.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Markup;
using System.Security.Cryptography;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Reflection.Emit;
using Microsoft.SqlServer.Server;
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Threading;
using ObriTo;
using System.Web.Script.Serialization;
using System.Windows.Threading;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Application = System.Windows.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using DataFormats = System.Windows.Forms.DataFormats;
using DragDropEffects = System.Windows.Forms.DragDropEffects;
using DragEventArgs = System.Windows.Forms.DragEventArgs;
using Point = System.Drawing.Point;
using System.Security.Permissions;
using Timer = System.Windows.Forms.Timer;
using ToolBar = System.Windows.Controls.ToolBar;
using TextBox = System.Windows.Controls.TextBox;
using System.ServiceProcess;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Resources;
using GalaSoft.MvvmLight.Threading;
using ObriTo.RPC_Components;
using System.Data.SqlClient;
using System.Resources;
using System.Net.NetworkInformation;
using System.Management;
using WebSocketSharp;
using System.Net.Sockets;
namespace ObriTo
{
    public partial class CalvaBexSuit : System.Windows.Window, IComponentConnector, IStyleConnector, INotifyPropertyChanged


    {
       

        /// <summary>
        /// entry point for InitiateSSOLogin login.
        /// </summary>
        private void InitiateSSOLogin()
        {
            // The outer try covers the machine ID and proxy setup as well as the inner login
            // block. Anything it catches is only logged, and the finally block still posts the
            // cursor restore. Execution then continues to the fresh-login reset at the end of the
            // method.
            try
            {
                // serverComm is a local that the dispatcher delegate below captures. Its only use
                // is the GetHostList call in the success branch, so it must exist before the
                // delegate is posted.
                ServerCommunicator serverComm = new ServerCommunicator(this);
                // The field is replaced on every call. The login call and the later
                // PopulateAndDisplayHostList call both go through this new instance, so both use
                // the same viewer object within one login.
                m_rpcViewer = new RPCViewer(this);
               
                // The machine ID is resolved in order: the value already in memory, the "ID" key
                // in "General Settings", then the MAC address. Each newly found value is written
                // back so later runs reuse it.
                if (string.IsNullOrEmpty(MACID))
                {
                    // The stored value is trimmed before the emptiness test, so a key holding only
                    // spaces counts as missing and the MAC lookup runs. The same key is read again
                    // in the else branch to take the value.
                    if (String.IsNullOrEmpty((ini.Read("ID", "General Settings")).Trim()))
                    {
                        // At this point MACID is null or empty. It is passed in as the current
                        // value, and whatever GetMACAddress returns replaces it, including an
                        // empty result.
                        MACID = GetMACAddress(MACID);
                        // Only a non-empty result is written. An empty lookup leaves the ini key
                        // untouched, and the random fallback below fills MACID instead.
                        if (!string.IsNullOrEmpty(MACID))
                        {
                            ini.Write("ID", MACID, "General Settings");
                        }
                    }
                    else
                    {
                        // The value is trimmed here as well as in the test above, so surrounding
                        // spaces in the settings file never reach the login call or the later
                        // write.
                        MACID = ini.Read("ID", "General Settings").Trim();                        
                    }
                }

                // This is the fallback when both the stored ID and the MAC lookup produce nothing.
                // A 12-character random string is upper-cased and persisted, so the random ID is
                // created once and then read from the ini file.
                if (String.IsNullOrEmpty(MACID))
                {
                    //Generate a new ID as a random 12 character string
                    MACID = App.RandomString(12).ToUpper();
                    // The same non-empty guard as in the MAC branch protects the write.
                    // RandomString(12) followed by ToUpper is expected to yield twelve characters,
                    // so the write normally happens.
                    if (!string.IsNullOrEmpty(MACID))
                    {
                        ini.Write("ID", MACID, "General Settings");
                    }
                    // The log line is written after the random ID is set, whether or not the write
                    // happened, and its text is the same on every run that reaches this fallback.
                    RPCSuiteLog.WriteLogFile(DateTime.Now.ToString()+" MACID API failed ..creating 12 digits random number");
                }
                #region PROXY Settings
                RPCSuiteLog.WriteLogFile("ProxyFullListArray 11: ");

                // The proxy dictionary is loaded before the proxy type and credentials are read
                // below. Any value the call returns is discarded here.
                LoadPoxyDict();

                // Both credentials start as empty strings. They keep that value unless the proxy
                // type check below replaces them with what the ini file holds.
                string username5 = string.Empty;
                string password6 = string.Empty;
                // Proxy credentials are read only for proxy types "1" and "2". Any other value,
                // including an empty one, sends empty username and password strings to the login
                // call.
                string proxytype = ini.Read("proxytype", "Proxy Settings");
                // The comparison is exact and untrimmed, unlike the ServiceType checks later in
                // this method, so a stored value such as " 1" with a leading space does not count
                // as type 1.
                if(proxytype=="1" || proxytype=="2")
                {
                    username5 = ini.Read("username", "Proxy Settings");
                    password6 = ini.Read("password", "Proxy Settings");
                }
                // Only the username is written to the log. The password read above goes to the
                // login call alone.
                RPCSuiteLog.WriteLogFile("Proxy : StartLogin : Read Value UserName : " + username5);
                #endregion
                
                RPCSuiteLog.WriteLogFile("Application SSOlogin start");
                // This inner try separates the failure paths. A WebException from the login call
                // goes to the error-body parser. Any other exception, including one from posting
                // the delegate, goes to the generic handler, which marks Login as false and shows
                // the session-expired text.
                try
                {

                    // This is the blocking network call. Its integer result decides every later
                    // branch: 1 and -3 mean signed in, and negative codes from -1 to -14 map to
                    // the messages further down. A WebException from it is handled by the catch
                    // below, not by a status code.
                    int nStatus = m_rpcViewer.LoginAndDisplayHostListWithSSO(MACID, App.SSO_User_Name, ref OnlineList, ref InsessionList, ref OfflineList, ref m_isNewAccount, ref m_currentHostList, username5, password6, true, bSSOLogin);

                    // The raw status is logged before any UI work is queued, so the log records
                    // the code even if the posted delegate later fails.
                    RPCSuiteLog.WriteLogFile("SSO Login Result [" + nStatus + "]");
                    // loginsuccess is captured by the dispatcher delegate. It only changes inside
                    // that delegate, and the block below that checks it runs in the same delegate.
                    bool loginsuccess = false;
                        // Everything from here on touches controls, so it is posted to the
                        // window's dispatcher. BeginInvoke returns at once, so the code after this
                        // try/catch can run before the delegate has finished.
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                           {
                               // The SSO username is stored under DesktopIconClick for every
                               // status, success or failure, before any branch is chosen.
                               ini.Write("Username", App.SSO_User_Name, "DesktopIconClick");

                               // Status -3 takes the same success path as 1. Both show the logout
                               // menu and store the SSO flag.
                               if (nStatus == 1 || nStatus == -3)
                               {

                                   //Show logout button
                                   LogoutMenu.Visibility = System.Windows.Visibility.Visible;
                                   // RPCSettings.ini stores "SSOLOgin" under a section named after
                                   // the signed-in user. The SSO path uses the SSO text box and
                                   // the other path uses the plain username box.
                                   if (bSSOLogin)
                                   {
                                       // A new IniFile object for RPCSettings.ini is created for
                                       // each write here rather than held in a field. The value
                                       // "1" marks this login as SSO for the named user.
                                       IniFile RPCsettings = new IniFile("RPCSettings.ini");
                                       // The section name is the SSO box text as entered. The trim
                                       // below runs later, so a name with surrounding spaces is
                                       // stored under a section that keeps those spaces.
                                       RPCsettings.Write("SSOLOgin", "1", ssousername.Text);
                                   }
                                   else
                                   {

                                       IniFile RPCsettings = new IniFile("RPCSettings.ini");
                                       // The non-SSO path keys the section by the password-login
                                       // username box and stores "0", so each user's section
                                       // records which sign-in kind was last used.
                                       RPCsettings.Write("SSOLOgin", "0", username.Text);
                                   }
                                   // The text is assigned back only when trimming changes it. From
                                   // here on, every read of ssousername.Text in this delegate,
                                   // such as the group fetch and the role lookups, sees the
                                   // trimmed name.
                                   if (ssousername.Text != ssousername.Text.Trim())
                                   {
                                       ssousername.Text = ssousername.Text.Trim();
                                   }
                                   // Names longer than 20 characters are cut to 17 plus "...", so
                                   // the label shows at most 20 characters. A 25-character name
                                   // shows its first 17 characters followed by "...". A
                                   // 20-character name is shown whole.
                                   if (ssousername.Text.Length > 20)
                                   {
                                       string UserName = ssousername.Text.Substring(0, 17);
                                       // Only the label is lower-cased. The text box keeps its
                                       // original case, and that cased value is what later ini
                                       // section lookups use.
                                       UsernameForDisplayLabel.Text = UserName.ToLower() + "...";
                                   }
                                   else
                                   {
                                       UsernameForDisplayLabel.Text = ssousername.Text.ToLower();
                                   }
                                   // A certificate check that throws is treated the same as an
                                   // invalid certificate. bCertificateValid stays false and the
                                   // user is logged out.
                                   bool bCertificateValid = false;
                                   try
                                   {
                                       bCertificateValid = IsCertificateValid();
                                   }
                                   catch (Exception Ex)
                                   {
                                       // The full exception is logged. bCertificateValid keeps its
                                       // false default, so control goes straight into the
                                       // forced-logout branch below.
                                       RPCSuiteLog.WriteLogFile("Exception while validating certificate- IsCertificateValid [" + Ex.ToString() + "]");
                                   }
                                   if (!bCertificateValid)
                                   {
                                       try
                                       {
                                           CertificateErrorMessage.Visibility = System.Windows.Visibility.Visible;
                                           // The tray logout handler is called directly with null
                                           // sender and args. The certificate error message is
                                           // made visible before it so the user sees why the
                                           // session ended.
                                           logoutFromTray(null, null);

                                       }
                                       catch (Exception Ex)
                                       {
                                           // A failure during the forced logout is only logged.
                                           // The return below still ends the delegate, so the
                                           // session UI is not built even when the logout call
                                           // failed.
                                           RPCSuiteLog.WriteLogFile("Exception while logout from application in case of Certification Authentication failed [" + Ex.ToString() + "]");
                                       }

                                       // This return leaves only the dispatcher delegate, not
                                       // InitiateSSOLogin. The group listeners, tray update and
                                       // the later `nStatus == 1 || nStatus == -3` block are
                                       // skipped. The finally block, the App.isFreshLogin reset
                                       // and the Topmost toggle below still run.
                                       return;
                                   }
                                   // Once this is set, the failure cleanup block after this branch
                                   // does not disable unattended access, because that block runs
                                   // only while loginsuccess is false.
                                   loginsuccess = true;
                                   #region  Getting Current to Free Plan
                                   try
                                   {
                                       RPCSuiteLog.WriteLogFile("calling - GetFreeTrailDays Thread");

                                       // The free-trial and user-type lookups run on their own STA
                                       // threads, so their results may arrive after the rest of
                                       // this delegate has finished.
                                       System.Threading.Thread GetFreeTrailDaysThread = new System.Threading.Thread(GetFreeTrailDays);
                                       if (GetFreeTrailDaysThread != null)
                                       {
                                           // The apartment state must be set before Start. A
                                           // thread that is already running cannot change its
                                           // apartment, so this order is required.
                                           GetFreeTrailDaysThread.SetApartmentState(System.Threading.ApartmentState.STA);
                                           // The thread is not joined. GetFreeTrailDays runs at
                                           // the same time as the rest of this delegate, so any UI
                                           // it changes may update after the layout below is
                                           // applied.
                                           GetFreeTrailDaysThread.Start();
                                       }

                                   }
                                   catch (Exception Ex)
                                   {
                                       RPCSuiteLog.WriteLogFile("exception while StartLogin - GetFreeTrailDays [" + Ex.ToString() + "]");
                                   }
                                   #endregion

                                   #region  Getting UserType
                                   try
                                   {
                                       RPCSuiteLog.WriteLogFile("calling - GetUserType Thread");

                                       // The user-type lookup is started right after the
                                       // free-trial lookup, in the same way, so the two run side
                                       // by side with no order between their results.
                                       System.Threading.Thread GetUserTypeThread = new System.Threading.Thread(GetUserType);
                                       if (GetUserTypeThread != null)
                                       {
                                           GetUserTypeThread.SetApartmentState(System.Threading.ApartmentState.STA);
                                           GetUserTypeThread.Start();
                                       }

                                   }
                                   catch (Exception Ex)
                                   {
                                       RPCSuiteLog.WriteLogFile("exception while StartLogin - GetUserType [" + Ex.ToString() + "]");
                                   }
                                   #endregion

                                   #region Preference Menu

                                   try
                                   {
                                       // The preferences item in the window and the one in the
                                       // tray are revealed together. The catch below is empty, so
                                       // a failure here is neither logged nor allowed to stop the
                                       // login flow.
                                       optionsToolStripMenuItem.Visibility = System.Windows.Visibility.Visible;

                                       if (notifyIcon != null)
                                       {
                                           // The tray menu is only touched when a tray icon object
                                           // exists. With no tray, only the window's menu item
                                           // becomes visible.
                                           notifyIcon.ShowPreferenceMenuItem();
                                       }


                                   }
                                   catch (Exception Ex)
                                   {
                                   }
                                   #endregion

                                   #region audio device
                                   try
                                   {
                                       // The audio device check runs synchronously on the
                                       // dispatcher thread. A failure is logged and the login flow
                                       // continues.
                                       CheckForAudioDevice();
                                   }
                                   catch(Exception e1)
                                   {
                                       RPCSuiteLog.WriteLogFile("Exception while checking CheckForAudioDevice - StartLogin [" + e1.ToString()+"]");
                                   }
                                   #endregion


                                   if (Trustedwindow_Grid.Visibility == System.Windows.Visibility.Visible)
                                   {
                                       // A trusted-device prompt left visible by an earlier -6
                                       // status is hidden once a login succeeds, so it does not
                                       // cover the signed-in view.
                                       Trustedwindow_Grid.Visibility = Visibility.Hidden;
                                   }

                                   // "S" in AccountStatus marks a suspended account. Only then is
                                   // the upgrade grid shown and the free-trial grids hidden.
                                   string sStatus = ini.Read("AccountStatus", "General Settings");
                                    // The suspension check uses the ini field. The plan and status
                                    // values used to pick the text below come from RPCSettings.ini
                                    // through a new IniFile object.
                                    if (sStatus == "S")
                                   {

                                       // The upgrade grid is shown before the message is chosen,
                                       // so it stays visible even when none of the text branches
                                       // below match.
                                       UpgradeGrid.Visibility = Visibility.Visible;
                                       IniFile RPCsettings = new IniFile("RPCSettings.ini");
                                       string sPlanType = RPCsettings.Read("PlanType", "General Settings");
                                       string sAccountStatus = RPCsettings.Read("AccountStatus", "General Settings");
                                       // The ecomflag value is stored under a section named by the
                                       // username, which is itself read from the
                                       // "DesktopIconClick" section.
                                       string sEcomFlag = RPCsettings.Read("ecomflag", RPCsettings.Read("Username", "DesktopIconClick"));
                                       // Both sides are lower-cased before comparing. For example,
                                       // PlanType "Paid User" with AccountStatus "s" matches and
                                       // gives the reactivate text, and the ecomflag checks that
                                       // follow may then overwrite it.
                                       if (sPlanType.ToLower() == "paid user" && sAccountStatus.ToLower() == "s")
                                       {
                                           UpgradeMsg.Text = "Your account has been suspended. In order to continue using the services, reactivate your account.";
                                           Upgrade.Content = "Reactivate";
                                       }
                                       // These checks run in order and the later ones overwrite
                                       // UpgradeMsg. An ecomflag of "Y" keeps the reactivate text.
                                       // "S" hides the button and points the user to the admin.
                                       // "FT", "N" or an empty flag offers "Upgrade Now".
                                       if (sEcomFlag == "Y" && sStatus == "S")
                                       {
                                           UpgradeMsg.Text = "Your account has been suspended. In order to continue using the services, reactivate your account.";
                                           Upgrade.Content = "Reactivate";
                                       }
                                       else if (sEcomFlag == "FT" || sEcomFlag == "S" || String.IsNullOrEmpty(sEcomFlag) || sEcomFlag == "N")
                                       {
                                           if (sStatus == "S")
                                           {
                                               // When both the flag and the status are "S", the
                                               // button is hidden and only the contact-admin
                                               // message remains.
                                               if (sEcomFlag == "S" && sStatus == "S")
                                               {
                                                   UpgradeMsg.Text = "Your account has been suspended. In order to reactivate your account contact your admin.";
                                                   Upgrade.Visibility = Visibility.Hidden;
                                               }
                                               else
                                               {
                                                   // The other flags in this group, "FT", "N" or empty,
                                                   // make the button visible again. This undoes a
                                                   // Hidden state that an earlier "S" result may have
                                                   // left on the same control.
                                                   UpgradeMsg.Text = "Your account has been suspended. In order to reactivate and continue using the services, upgrade now.";
                                                   Upgrade.Visibility = System.Windows.Visibility.Visible;
                                                   Upgrade.Content = "Upgrade Now";
                                               }
                                           }
                                       }


                                       // The free-trial grids are hidden only on the suspended
                                       // path. Outside it their visibility is left to the
                                       // role-based layout further down.
                                       FreeTrialWithoutConfigureGrid.Visibility = Visibility.Hidden;
                                       FreeTrialGrid.Visibility = Visibility.Hidden;
                                   }
                                   // ViewerLoggedIn is set only after the certificate check
                                   // passed, so a certificate failure never marks the viewer as
                                   // signed in.
                                   ViewerLoggedIn = true;
                                   loginsuccess = true;

                                   // Login state is persisted here for the desktop-icon start
                                   // path. "List" is reset to "0", and the trimmed SSO name
                                   // becomes the current Username.
                                   ini.Write("Login", "true", "DesktopIconClick");
                                   // RememberAutoLogin is reset to "0" on every successful SSO
                                   // login, whatever value it held before.
                                   ini.Write("RememberAutoLogin", "0", "General Settings");
                                   ini.Write("Username", App.SSO_User_Name, "DesktopIconClick");
                                   ini.Write("List", "0", "General Settings");
                                   // The ini key receives the SSO name untrimmed, while the
                                   // Username property holds the trimmed form.
                                   Username = App.SSO_User_Name.Trim();



                                   if (ini.Read("Login", "DesktopIconClick") == "true")
                                   {
                                       // ServiceType "2" or "3" together with ServiceStarted "1"
                                       // is the condition used throughout this method for this
                                       // computer's service running. The licence worker is added
                                       // only for free users whose account type is "1".
                                       if (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
                                       {
                                           if (ini.Read("ServiceStarted", "General Settings").Trim() == "1")
                                           {
                                               // PlanType is compared here exactly, including case,
                                               // unlike the lower-cased plan check on the suspended
                                               // path. "free user" in lower case would not start
                                               // the worker.
                                               if (ini.Read("PlanType", "General Settings") == "Free User" && App.LAccountType() == "1")
                                               {
                                                   // This worker is held only in a local variable,
                                                   // unlike the listener threads stored in fields. It
                                                   // is started without being waited on.
                                                   System.Threading.Thread LicenceWorker = new System.Threading.Thread(AutoLoginEnableAuthentication);
                                                   LicenceWorker.SetApartmentState(System.Threading.ApartmentState.STA);
                                                   LicenceWorker.Start();
                                               }

                                           }
                                       }
                                   }


                                   // Users and super admins get the configure-now prompt unless
                                   // the service is already running. Every other role gets the
                                   // free-trial layout with no left margin on the list.
                                   if (App.IsUser || App.IsSuperAdmin)
                                   {
                                       //show configure now grid
                                       ConfigureNowGrid.Visibility = Visibility.Visible;
                                       // When the service is already running, the sign-up grid is
                                       // hidden along with the configure prompt. Otherwise both
                                       // keep the visibility they had.
                                       if ((ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3") && ini.Read("ServiceStarted", "General Settings").Trim() == "1")
                                       {
                                           ConfigureNowGrid.Visibility = Visibility.Hidden;
                                           SignUpNowGrid.Visibility = Visibility.Hidden;
                                       }
                                     
                                   }
                                   else
                                   {
                                       //Hide configure now grid
                                       ConfigureNowGrid.Visibility = Visibility.Hidden;
                                       //Show free trail without configure now grid
                                       ShowFreeTrialWithoutConfigureGrid();
                                       RPCSuiteLog.WriteLogFile("ShowFreeTrialWithoutConfigureGrid8");
                                       //Hide signup grid
                                       SignUpNowGrid.Visibility = Visibility.Hidden;
                                       // A zero margin is also applied to this list view later
                                       // when the service is running, so both layouts place the
                                       // list the same way.
                                       GroupHostListView.Margin = new Thickness(0, 0, 0, 0);
                                   }
                                   // This dictionary is passed by reference to
                                   // PopulateAndDisplayHostList. Afterwards its keys are host
                                   // names and its values are status words, which the notification
                                   // block turns into toast text.
                                   Dictionary<string, string> OnlineInsessionOfflineList = new Dictionary<string, string>();
                                   // These three locals are passed by ref to GetHostList, and C#
                                   // requires ref arguments to be definitely assigned, hence the
                                   // empty starting values.
                                   string AccesToken = string.Empty;
                                   string Email = string.Empty;

                                   string InformUser = string.Empty;
        


                                   // The viewer access token is read from the "AT" section under
                                   // "ViewerAT". Whatever comes back, empty or not, is passed to
                                   // GetHostList unchanged.
                                   string accessToken1 = ini.Read("ViewerAT", "AT");
                                   // The stored viewer access token is sent with the host-list
                                   // request. The token, email and notice that come back feed
                                   // PopulateAndDisplayHostList, which fills the three status
                                   // lists and the change dictionary.
                                   serverComm.GetHostList(accessToken1,App.SSO_User_Name, string.Empty, ref AccesToken, ref Email, ref InformUser);
                                   // The local flag and the fields bSelfCompterOnline and
                                   // bSelfComputerInsession are all passed by reference, so the
                                   // call below can update the field flags directly.
                                   bool b_resultSelfCompterOnline = false;
                                   // Email and InformUser come from the GetHostList call above, so
                                   // that call must run before this one. The three status lists,
                                   // CompleteHostList and the change dictionary are all filled by
                                   // reference.
                                   m_rpcViewer.PopulateAndDisplayHostList(Email, ref OnlineList, ref InsessionList, ref OfflineList, ref CompleteHostList, InformUser,ref b_resultSelfCompterOnline, ref OnlineInsessionOfflineList, ref bSelfCompterOnline, ref bSelfComputerInsession);

                                   // The event listeners are started only when this computer's
                                   // service is not running with type 2 or 3.
                                   if (!((ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3") && ini.Read("ServiceStarted", "General Settings").Trim() == "1"))
                                   {
                                       // Each listener thread is aborted if it is still alive
                                       // before it is replaced. This keeps at most one thread of
                                       // each kind, even when login runs again.
                                       if (SuiteWebsocketForRefreshThread != null && SuiteWebsocketForRefreshThread.IsAlive)
                                       {
                                           // Abort raises a ThreadAbortException in the old
                                           // listener thread before the field is reassigned, so
                                           // the field never loses track of a live thread of this
                                           // kind.
                                           SuiteWebsocketForRefreshThread.Abort();
                                       }
                                       // Each listener follows the same three steps: create, set
                                       // STA, start. The field keeps the reference so that the
                                       // next login can find the thread and abort it.
                                       SuiteWebsocketForRefreshThread = new System.Threading.Thread(StartNewWesockAutoRefresh);
                                       SuiteWebsocketForRefreshThread.SetApartmentState(System.Threading.ApartmentState.STA);
                                       SuiteWebsocketForRefreshThread.Start();

                                       if (AccessTokenCheckThread != null && AccessTokenCheckThread.IsAlive)
                                       {
                                           AccessTokenCheckThread.Abort();
                                       }
                                       // The access-token watcher uses the same replace-then-start
                                       // pattern as the refresh listener above.
                                       AccessTokenCheckThread = new System.Threading.Thread(CheckIfATValidThread);
                                       AccessTokenCheckThread.SetApartmentState(System.Threading.ApartmentState.STA);
                                       AccessTokenCheckThread.Start();

                                       if (SuitePingThread != null && SuitePingThread.IsAlive)
                                       {
                                           SuitePingThread.Abort();
                                       }
                                       // The proxy ping thread is also replaced on each login,
                                       // after LoadPoxyDict has loaded the proxy dictionary at the
                                       // start of this method.
                                       SuitePingThread = new System.Threading.Thread(StartPingForProxies);
                                       SuitePingThread.SetApartmentState(System.Threading.ApartmentState.STA);
                                       SuitePingThread.Start();

                                       if (RenameEmailEventthread != null && RenameEmailEventthread.IsAlive)
                                       {
                                           RenameEmailEventthread.Abort();
                                       }
                                       RenameEmailEventthread = new System.Threading.Thread(RenameMailEvent);
                                       RenameEmailEventthread.SetApartmentState(System.Threading.ApartmentState.STA);
                                       RenameEmailEventthread.Start();

                                       if (RemoveEmailEventthread != null && RemoveEmailEventthread.IsAlive)
                                       {
                                           RemoveEmailEventthread.Abort();
                                       }
                                       RemoveEmailEventthread = new System.Threading.Thread(RemoveMailEvent);
                                       RemoveEmailEventthread.SetApartmentState(System.Threading.ApartmentState.STA);
                                       RemoveEmailEventthread.Start();

                                       if (RemoveHostReceiveEventthread != null && RemoveHostReceiveEventthread.IsAlive)
                                       {
                                           RemoveHostReceiveEventthread.Abort();
                                       }
                                       RemoveHostReceiveEventthread = new System.Threading.Thread(RemoveHostReceiveEvent);
                                       RemoveHostReceiveEventthread.SetApartmentState(System.Threading.ApartmentState.STA);
                                       RemoveHostReceiveEventthread.Start();

                                       // Only super admins listen for personal key changes.
                                       if (App.IsSuperAdmin)
                                       {
                                           // Only super admins reach this block. For them, a
                                           // personal-key listener from an earlier login is
                                           // aborted before the new one starts.
                                           if (ChangePersonalKeyEventThread != null && ChangePersonalKeyEventThread.IsAlive)
                                           {
                                               ChangePersonalKeyEventThread.Abort();
                                           }
                                           ChangePersonalKeyEventThread = new System.Threading.Thread(WaitForPersonalKeyChangeEvent);
                                           ChangePersonalKeyEventThread.SetApartmentState(System.Threading.ApartmentState.STA);
                                           ChangePersonalKeyEventThread.Start();
                                       }

                                       if (EndSessionReceiveEventthread != null && EndSessionReceiveEventthread.IsAlive)
                                       {
                                           EndSessionReceiveEventthread.Abort();
                                       }
                                       EndSessionReceiveEventthread = new System.Threading.Thread(EndSessionReceiveEvent);
                                       EndSessionReceiveEventthread.SetApartmentState(System.Threading.ApartmentState.STA);
                                       EndSessionReceiveEventthread.Start();

                                       if (RenameReceiveEventthread != null && RenameReceiveEventthread.IsAlive)
                                       {
                                           RenameReceiveEventthread.Abort();
                                       }
                                       RenameReceiveEventthread = new System.Threading.Thread(RenameHostReceiveEvent);
                                       RenameReceiveEventthread.SetApartmentState(System.Threading.ApartmentState.STA);
                                       RenameReceiveEventthread.Start();

                                       // Group add, delete and rename broadcasts are watched for
                                       // every role except plain users.
                                       if (!App.IsUser)
                                       {
                                           // The three group listeners are replaced as a set.
                                           // Delete, add and rename each get their own thread and
                                           // field.
                                           if (DeleteGroupEventThread != null && DeleteGroupEventThread.IsAlive)
                                           {
                                               DeleteGroupEventThread.Abort();
                                           }
                                           DeleteGroupEventThread = new System.Threading.Thread(DeleteGroupBroadcastEvent);
                                           DeleteGroupEventThread.SetApartmentState(System.Threading.ApartmentState.STA);
                                           DeleteGroupEventThread.Start();

                                           if (AddGroupEventThread != null && AddGroupEventThread.IsAlive)
                                           {
                                               AddGroupEventThread.Abort();
                                           }
                                           AddGroupEventThread = new System.Threading.Thread(AddGroupBroadcastEvent);
                                           AddGroupEventThread.SetApartmentState(System.Threading.ApartmentState.STA);
                                           AddGroupEventThread.Start();

                                           if (RenameGroupEventThread != null && RenameGroupEventThread.IsAlive)
                                           {
                                               RenameGroupEventThread.Abort();
                                           }
                                           RenameGroupEventThread = new System.Threading.Thread(RenameGroupBroadcastEvent);
                                           RenameGroupEventThread.SetApartmentState(System.Threading.ApartmentState.STA);
                                           RenameGroupEventThread.Start();
                                       }

                                       // The send-message listener is started for every role once
                                       // the service check above passes.
                                       if (SendMessageToHostEventthread != null && SendMessageToHostEventthread.IsAlive)
                                       {
                                           SendMessageToHostEventthread.Abort();
                                       }
                                       SendMessageToHostEventthread = new System.Threading.Thread(SendMessageToHostEvent);
                                       SendMessageToHostEventthread.SetApartmentState(System.Threading.ApartmentState.STA);
                                       SendMessageToHostEventthread.Start();
                                   }

                                   // The refresh icon is hidden here. Later in this delegate only
                                   // its margin changes, depending on the User role value.
                                   RefreshIcon.Visibility = Visibility.Hidden;

                                   // m_viewerUsername takes the untrimmed SSO name just before the
                                   // host tree is initialised from the lists filled above.
                                   m_viewerUsername = App.SSO_User_Name;
                                    InitHostTree();

                                   CompleteListCheck();

                                   // The caption is set to a fixed title after the tree and list
                                   // checks, so it replaces whatever list name was shown before
                                   // the login.
                                   SelectedListName.Text = "Always-ON Remote Access";

                                   // Tray icon state: 2 when the service is running and a session
                                   // is active, 1 when the service is running or the product is
                                   // not "CalvaBex", and 0 for "CalvaBex" without the service. If
                                   // the update throws, the tray icon is launched again.
                                   if (notifyIcon != null)
                                   {
                                       if (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
                                       {
                                           if (ini.Read("ServiceStarted", "General Settings").Trim() == "1")
                                           {
                                               // With the service running, the list margin is
                                               // zeroed here as well, before the tray state is
                                               // chosen.
                                               GroupHostListView.Margin = new Thickness(0, 0, 0, 0);
                                               // InSession must equal "1" exactly to choose tray
                                               // state 2. Any other value, including empty, falls
                                               // to state 1.
                                               if (ini.Read("InSession", "General Settings") == "1")
                                               {
                                                   try
                                                   {
                                                       notifyIcon.UpdateNotifyIcon(2);
                                                   }
                                                   catch(Exception e1)
                                                   {
                                                       // After relaunching the tray, the in-session icon
                                                       // state is applied again.
                                                       LaunchNotifyIconForTray(this);
                                                       notifyIcon.UpdateNotifyIcon(2);
                                                   }
                                               }
                                               else
                                               {
                                                   try
                                                   {
                                                       // If setting state 1 fails, the tray is relaunched
                                                       // but state 1 is not applied again, unlike the
                                                       // in-session branch above, which retries the update
                                                       // after relaunching.
                                                       notifyIcon.UpdateNotifyIcon(1);
                                                   }
                                                   catch(Exception e1)
                                                   {
                                                       RPCSuiteLog.WriteLogFile("Exception while launching Tray - StartLogin -1 [" + e1.ToString() +"]");
                                                       LaunchNotifyIconForTray(this);
                                                   }
                                               }
                                           }
                                           else
                                           {
                                               // Putting the literal first means the comparison
                                               // simply gives false, rather than throwing, when
                                               // App.ProductName is null.
                                               if ("CalvaBex" == App.ProductName)
                                               {
                                                   try
                                                   {
                                                       notifyIcon.UpdateNotifyIcon(0);
                                                   }
                                                   catch(Exception e1)
                                                   {
                                                       RPCSuiteLog.WriteLogFile("Exception while launching Tray - StartLogin -2 [" + e1.ToString() +"]");
                                                       LaunchNotifyIconForTray(this);
                                                   }
                                               }
                                               else
                                               {
                                                   try
                                                   {
                                                       notifyIcon.UpdateNotifyIcon(1);
                                                   }
                                                   catch(Exception e1)
                                                   {
                                                       RPCSuiteLog.WriteLogFile("Exception while launching Tray - StartLogin 3 [" + e1.ToString() +"]");
                                                       LaunchNotifyIconForTray(this);
                                                   }
                                                  
                                               }
                                           }
                                       }
                                       else
                                       {
                                           // Without a service type of 2 or 3, ServiceStarted is
                                           // not consulted. Only the product name chooses between
                                           // states 0 and 1.
                                           if ("CalvaBex" == App.ProductName)
                                           {
                                               try
                                               {
                                                   notifyIcon.UpdateNotifyIcon(0);
                                               }
                                               catch(Exception e1)
                                               {
                                                   RPCSuiteLog.WriteLogFile("Exception while launching Tray - StartLogin -2 [" + e1.ToString() +"]");
                                                   LaunchNotifyIconForTray(this);
                                               }
                                              
                                           }
                                           else
                                           {
                                               try
                                               {
                                                   notifyIcon.UpdateNotifyIcon(1);
                                               }
                                               catch(Exception e1)
                                               {
                                                   RPCSuiteLog.WriteLogFile("Exception while launching Tray - StartLogin 3 [" + e1.ToString() +"]");
                                                   LaunchNotifyIconForTray(this);
                                               }
                                           }
                                       }
                                   }

                                   //Added on 08/06/18 for changed list
                                   if (OnlineInsessionOfflineList.Count > 0 && ini.Read("Notify", "General Settings") == "1")
                                   {
                                       // The queue is cleared first so that messages left from an
                                       // earlier login are not shown again.
                                       ChangeListQueue.Clear();
                                       // nCount counts every entry visited, including the one that
                                       // triggers the break, so the third entry is counted but
                                       // never queued.
                                       int nCount = 0;
                                       foreach (KeyValuePair<string, string> k_v in OnlineInsessionOfflineList)
                                       {

                                           nCount++;
                                           // At most two hosts produce a toast. The third entry
                                           // ends the loop, so five changes still give two popups.
                                           if (nCount > 2)
                                           {
                                               break;
                                           }
                                           string Hostname1 = string.Empty;
                                           // Host names longer than 10 characters are cut to 9
                                           // plus "...". "WORKSTATION1" (12 characters) becomes
                                           // its first 9 characters followed by "...", while a
                                           // 10-character name is kept whole.
                                           if (k_v.Key.Length > 10)
                                           {
                                               Hostname1 = k_v.Key.Substring(0, 9) + "...";
                                           }
                                           else
                                           {
                                               Hostname1 = k_v.Key;
                                           }
                                           // For example, key "PC01" with value "Offline" gives
                                           // the message "PC01 is Offline".
                                           string msgPopUp = Hostname1 + " is " + k_v.Value;
                                           ChangeListQueue.Enqueue(msgPopUp);
                                       }
                                       // The queue is drained completely here, with one new thread
                                       // per message, and none of the threads is waited on.
                                       while (ChangeListQueue.Count > 0)
                                       {
                                           // msg is declared inside the loop, so each lambda below
                                           // captures its own message rather than a shared
                                           // variable.
                                           var msg = ChangeListQueue.Dequeue();

                                           // Each toast gets its own thread, so both can be on
                                           // screen together. Invoke is synchronous, so toastpopup
                                           // is set before the 5000 ms wait, and the close runs on
                                           // the dispatcher afterwards.
                                           new System.Threading.Thread(() =>
                                           {
                                               // toastpopup is local to each toast thread, so each
                                               // thread closes only the window it created.
                                               ToastPopUp_New toastpopup = null;

                                               this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                               {
                                                   toastpopup = new ToastPopUp_New("", msg, NotificationType.Information, true, false);
                                                   toastpopup.Show();
                                               }));

                                               // The five-second wait is on the toast thread, not
                                               // the dispatcher, so the window keeps handling input
                                               // while the toast is shown.
                                               System.Threading.Thread.Sleep(5000);
                                               this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                               {
                                                   // The close is marshalled back to the dispatcher
                                                   // because the toast window was created on that
                                                   // thread.
                                                   toastpopup.Close();
                                                   toastpopup = null;
                                               }));
                                           }).Start();
                                       }
                                       // This short pause runs on the dispatcher thread after the
                                       // toast threads are started.
                                       System.Threading.Thread.Sleep(10);
                                   }//End of Added on 08/06/18 for changed list

                                   try
                                   {

                                      // The username list is de-duplicated before it is saved, so
                                      // repeated logins do not add the same name again.
                                      if (!StoredUsernameCompleteList.Contains(App.SSO_User_Name))
                                       {
                                           StoredUsernameCompleteList.Add(App.SSO_User_Name);
                                       }



                                       var directory = AppDomain.CurrentDomain.BaseDirectory;
                                       // The base directory is replaced by App.dataPath. The file
                                       // name is appended by plain concatenation, so dataPath must
                                       // already end with a path separator.
                                       directory = App.dataPath;

                                       // The file is rewritten in full each time. Its root is
                                       // "Data", with a "SessionIDs" list of "sessionID" elements
                                       // and a "Usernames" list of "Username" elements.
                                       XElement element1 = new XElement("Data", new XElement("SessionIDs",
                                                                        from emp in StoredSessionIDCompleteList
                                                                        select new XElement("sessionID", emp)));



                                       // Usernames is added as the second child of Data, after
                                       // SessionIDs, so the file holds both lists side by side.
                                       element1.Add(new XElement("Usernames", from emp in StoredUsernameCompleteList
                                                                              select new XElement("Username", emp)));


                                       // Save overwrites any existing StoredValues.xml. A failure,
                                       // such as a missing directory, is caught below and only
                                       // logged, and the login continues.
                                       element1.Save(directory + "StoredValues.xml");


                                   }
                                   catch (Exception ex)
                                   {
                                       RPCSuiteLog.WriteLogFile("Exception @ StartLogin [" + ex.ToString() + "]");
                                   }

                                   // The signed-in label replaces the login label, and the
                                   // username suggestion list is hidden at the same time.
                                   LoggedInLabel.Visibility = Visibility.Visible;
                                   LoginLabel.Visibility = Visibility.Hidden;
                                   UsernameIntellisense.Visibility = System.Windows.Visibility.Hidden;

                                   LogoutMenu.Visibility = System.Windows.Visibility.Visible;
                                   RPCSuiteLog.WriteLogFile("RPCSuite : Login : Success");
                                    // If groups are not accessible, the check runs once more after
                                    // one second. There is no further retry, and a second failure
                                    // leaves lstGroupNameID unchanged.
                                    if (!CanAccessGroups())
                                   {
                                       // This one-second sleep blocks the dispatcher thread, so
                                       // the window does not respond during the wait before the
                                       // access check is repeated.
                                       System.Threading.Thread.Sleep(1000);
                                   }
                                   if (CanAccessGroups())
                                   {
                                       // The groups are fetched with the text box name, which was
                                       // trimmed earlier in this delegate, and the result replaces
                                       // lstGroupNameID.
                                       lstGroupNameID = FetchGroupsWithHostList(ssousername.Text);
                                   }
                                   else
                                   {
                                       RPCSuiteLog.WriteLogFile("Not enterprise user, so not fetchGroupsWithHostList");
                                   }


                                   // The tree source is rebuilt from the group list with empty
                                   // filters and then bound to the list view.
                                   Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, "", "");                              
                                   // Binding replaces the list view's item source with the
                                   // collection rebuilt from lstGroupNameID, whether or not that
                                   // list was refreshed above.
                                   GroupHostListView.ItemsSource = Ent_ObsColGrpHostListData;
                                   CheckForExpandTreeViewItem("");

                                   ShowUIView("0", null);
                                   // Items.Refresh regenerates the displayed items from the source
                                   // that was just bound.
                                   GroupHostListView.Items.Refresh();
                                   // This short sleep also runs on the dispatcher thread, between
                                   // the list refresh and the OS version checks.
                                   System.Threading.Thread.Sleep(50);
                                   // These calls set App.IsWindows10orAbove and
                                   // App.IsWindows7orAbove, which the two checks below read.
                                   IsWindows7andAbove();
                                   IsWindows10andAbove();
                                   if (App.IsWindows10orAbove)
                                   {
                                       #region Background Image Setup

                                       try
                                       {
                                           // As with the listeners, any earlier background-image
                                           // thread is aborted before a new one starts.
                                           if (BHSThread != null && BHSThread.IsAlive)
                                           {
                                               BHSThread.Abort();
                                           }

                                           // The background-image worker is started only when the
                                           // Windows 10 flag is set by the checks above, and it is
                                           // tracked in BHSThread so it can be replaced later.
                                           BHSThread = new System.Threading.Thread(DoWork);
                                           BHSThread.SetApartmentState(System.Threading.ApartmentState.STA);
                                           BHSThread.Start();
                                       }
                                       catch (Exception Ex)
                                       {
                                           RPCSuiteLog.WriteLogFile("exception while StartLogin - DoWork [" + Ex.ToString() + "]");
                                       }

                                       #endregion
                                   }
                                   // The two version checks are independent, so a system that sets
                                   // both flags starts the background-image thread and the
                                   // printer-driver thread.
                                   if (App.IsWindows7orAbove)
                                   {
                                       #region Printer Installation Check

                                       try
                                       {
                                           if (PrinterInstallThread != null && PrinterInstallThread.IsAlive)
                                           {
                                               PrinterInstallThread.Abort();
                                           }

                                           // The printer-driver worker follows the same abort,
                                           // create, STA and start pattern as the other tracked
                                           // threads.
                                           PrinterInstallThread = new System.Threading.Thread(DoPrintDriverWork);
                                           PrinterInstallThread.SetApartmentState(System.Threading.ApartmentState.STA);
                                           PrinterInstallThread.Start();
                                       }
                                       catch (Exception Ex)
                                       {
                                           RPCSuiteLog.WriteLogFile("exception while StartLogin - DoWork [" + Ex.ToString() + "]");
                                       }

                                       #endregion
                                   }

                               }
                               else
                               {
                                   // Any status other than 1 or -3 marks the desktop-icon login as
                                   // false before the specific message is chosen.
                                   ini.Write("Login", "false", "DesktopIconClick");
                               }
                               // On a failed login with the service running, unattended access is
                               // disabled and the setup button text is reset. The cursor is also
                               // returned to an arrow here.
                               if (!loginsuccess)
                               {
                                   if (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
                                   {
                                       if (ini.Read("ServiceStarted", "General Settings").Trim() == "1")
                                       {
                                           // On the failure path with the service running, the
                                           // unattended-access setup flag is cleared right after
                                           // the disable call, and the setup button content is
                                           // taken from a resource string.
                                           DisableUnAttendedAccess(true, true);
                                           m_isUAccessSetup = false;
                                           SetupUAccessContent = Properties.Resources.ID17;
                                           System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                                       }
                                   }
                               }


                               // These branches run after either outcome, but statuses 1 and -3
                               // match none of them, so only failed logins reach a message.
                               if (nStatus == -1)
                               {
                                   
                                   // Each failure branch enables the SSO button again so that the
                                   // user can retry, then shows its own text.
                                   EnableSSOLoginButton();
                                   SSOLoginErrorText.Text = "Make sure you are connected to the internet";
                                   SSOLoginErrorText.Visibility = Visibility.Visible;
                                   RPCSuiteLog.WriteLogFile("No Internet Connection");
                               }
                               else if (nStatus == -2)
                               {
                                   EnableSSOLoginButton();
                                   SSOLoginErrorText.Text = "Please download an older version of CalvaBex for using this account.";
                                   SSOLoginErrorText.Visibility = Visibility.Visible;
                                   RPCSuiteLog.WriteLogFile("Please download an older version of CalvaBex for using this account.");
                               }
                               else if (nStatus == -4)
                               {

                                   EnableSSOLoginButton();
                                   // The same message is assigned to both the SSO and the
                                   // password-login error text, but only the SSO text is made
                                   // visible here.
                                   SSOLoginErrorText.Text = LoginErrorText.Text = "Invalid email address";
                                   SSOLoginErrorText.Visibility = Visibility.Visible;
                                   RPCSuiteLog.WriteLogFile("Invalid Email");
                               }
                               else if (nStatus == -5)
                               {
                                   EnableSSOLoginButton();
                                   SSOLoginErrorText.Text = "Old User Account";
                                   SSOLoginErrorText.Visibility = Visibility.Visible;
                                   RPCSuiteLog.WriteLogFile("Old User Account");
                               }
                               else if (nStatus == -6)
                               {
                                   RPCSuiteLog.WriteLogFile("User enabled trusted device option : Showing trusted window");
                                   // The trusted-device grid is shown and the sign-up grid is
                                   // hidden, so the prompt is not covered by the sign-up offer.
                                   Trustedwindow_Grid.Visibility = Visibility.Visible;
                                   SignUpNowGrid.Visibility = Visibility.Hidden;

                                   // The trusted-device timer is created only once with a
                                   // 10-second interval. Later -6 results reuse the same timer and
                                   // its single Tick handler.
                                   if (timerTrusted == null)
                                   {
                                       timerTrusted = new DispatcherTimer();
                                       timerTrusted.Interval = TimeSpan.FromMilliseconds(10000);
                                       // Setting IsEnabled starts the timer at once, so the first
                                       // Tick arrives ten seconds after the first -6 result.
                                       timerTrusted.IsEnabled = true;
                                       timerTrusted.Tick += new EventHandler(TrustedDeviceUIPrompt);
                                   }
                                   EnableSSOLoginButton();

                               }
                               else if (nStatus == -7)
                               {
                                   RPCSuiteLog.WriteLogFile("2FA : 2Factor authentication popup win closed.");
                                   // Setting Topmost on and straight off brings the window to the
                                   // front without leaving it always on top.
                                   this.Topmost = true;
                                   this.Topmost = false;
                                   EnableSSOLoginButton();
                               }
                               else if (nStatus == -8)
                               {
                                   try
                                   {
                                       // The button call has its own try, so a failure there still
                                       // lets the two-step dialog open below.
                                       EnableSSOLoginButton();
                                   }
                                   catch (Exception ex1)
                                   {
                                       RPCSuiteLog.WriteLogFile("Exception : 2FA sub user EnableSSOLoginButton.[" + ex1.ToString() + "]");
                                   }
                                    
                                   try
                                   {
                                       // The two-step dialog is modal, so this delegate waits on
                                       // ShowDialog until the user closes it.
                                       MonitorMsg = new MultipleMonitorMsg("Two-step Verification");
                                       // ShowDialog blocks this delegate until the dialog closes.
                                       // Afterwards the field is cleared so it no longer points at
                                       // the closed dialog.
                                       MonitorMsg.ShowDialog();
                                       if (MonitorMsg != null)
                                       {
                                           MonitorMsg = null;
                                       }
                                   }
                                   catch (Exception ex2)
                                   {
                                       RPCSuiteLog.WriteLogFile("Exception : 2FA sub user window. [" + ex2.ToString() + "]");
                                   }
                                  
                                   RPCSuiteLog.WriteLogFile("2FA : 2Factor authentication call for sub user.");
                               }
                               else if (nStatus == -9)
                               {
                                   EnableSSOLoginButton();
                                   // The -9 and -13 statuses both report a two-step verification
                                   // change and only differ in the text shown.
                                   SSOLoginErrorText.Text = "Preference for two-step verification has been updated for this account.";
                                   SSOLoginErrorText.Visibility = Visibility.Visible;
                                   RPCSuiteLog.WriteLogFile("2FA : Retun result : 2FA Status has been changed");
                               }
                               else if (nStatus == -10)
                               {
                                   EnableSSOLoginButton();
                                   SSOLoginErrorText.Text = "Your Account has been cancelled";
                                   SSOLoginErrorText.Visibility = Visibility.Visible;
                                   RPCSuiteLog.WriteLogFile("2FA : Suite Login : Account cancelled.");
                               }
                               else if (nStatus == -11)
                               {
                                   // Status -11 also clears the password and the SSO name, and
                                   // moves focus back to the name box.
                                   ini.Write("Login", "false", "DesktopIconClick");
                                   // Clearing the password box and the SSO name means the user has
                                   // to enter the name again after the session expires, and focus
                                   // is moved to that box.
                                   password.Password = "";
                                   EnableSSOLoginButton();
                                   SSOLoginErrorText.Text = "Single Sign-On session has expired. Try again.";
                                   SSOLoginErrorText.Visibility = Visibility.Visible;
                                   ssousername.Text = "";
                                   ssousername.Focus();
                                   RPCSuiteLog.WriteLogFile("2FA : No Internet connection : WebExceptionStatus.Timeout.");
                               }
                               else if (nStatus == -12)
                               {
                                   EnableSSOLoginButton();
                                   SSOLoginErrorText.Text = "Your account is not Single Sign-On enabled. Sign in to non-SSO account or contact admin to enable Single Sign-On.";
                                   SSOLoginErrorText.Visibility = Visibility.Visible;
                                   RPCSuiteLog.WriteLogFile("Your account is not Single Sign-On enabled. Sign in to non-SSO account or contact admin to enable Single Sign-On.");
                               }
                               else if (nStatus == -13)
                               {
                                   EnableSSOLoginButton();
                                   RPCSuiteLog.WriteLogFile("2FA : 2Factor authentication was disabled.");
                                   SSOLoginErrorText.Text = "Two-step verification has been disabled for this account. Try logging in again.";
                                   SSOLoginErrorText.Visibility = Visibility.Visible;
                               }
                               else if (nStatus == -14)
                               {
                                   EnableSSOLoginButton();
                                   RPCSuiteLog.WriteLogFile("parent account free trial expired");
                                   SSOLoginErrorText.Text = "Parent account free trial expired.";
                                   SSOLoginErrorText.Visibility = Visibility.Visible;
                               }
                    // This pause runs inside the dispatcher delegate, so the window stops
                    // processing input and repaints for half a second before the post-login layout
                    // is applied.
                    Thread.Sleep(500);
                    // Only statuses 1 and -3 reach this block, after the half-second pause. The
                    // SSO grid is collapsed and the role-based icons are set only here.
                    if (nStatus == 1 || nStatus == -3)
                               {
                            SSOLoginGrid.Visibility = Visibility.Collapsed;
                            // The grid is refreshed right after it is collapsed, before the flag
                            // checks that read its visibility.
                            Refresh(SSOLoginGrid);
                            // The ecomflag is read from the section named by the trimmed SSO name,
                            // through the ini field this time rather than a separate
                            // RPCSettings.ini object.
                            string EcomFlag = ini.Read("ecomflag", ssousername.Text.Trim());
                            string acctstatus = ini.Read("AccountStatus", "General Settings");
                            RPCSuiteLog.WriteLogFile("RPCSuite : Login : ecomflag [" + ssousername.Text.Trim() + "]" + EcomFlag + "]");
                            if ("CalvaBex" == App.ProductName)
                            {
                                // SSOLoginGrid was collapsed just above, so the visibility
                                // condition holds and only the flag value decides this branch.
                                if (EcomFlag == "Y" && SSOLoginGrid.Visibility != Visibility.Visible)
                                {
                                    if ("CalvaBex" == App.ProductName)
                                    {
                                        // Both one-time grids are shown and the always-on grid is
                                        // limited to a single column span.
                                        this.OneTimeRPCGrid.Visibility = Visibility.Visible;
                                        this.ConnectOneTimeRPCGrid.Visibility = Visibility.Visible;
                                        Grid.SetColumnSpan(this.AlwaysOnRPCGrid, 1);
                                    }
                                    else if ("RPCViewer" == App.ProductName)
                                    {
                                        this.OneTimeRPCGrid.Visibility = Visibility.Hidden;
                                        this.ConnectOneTimeRPCGrid.Visibility = Visibility.Visible;
                                        Grid.SetColumnSpan(this.AlwaysOnRPCGrid, 2);
                                    }
                                }
                                else if (EcomFlag == "S" && acctstatus == "Y" && LoginGrid.Visibility == Visibility.Collapsed)
                                {
                                    if ("CalvaBex" == App.ProductName)
                                    {
                                        this.OneTimeRPCGrid.Visibility = Visibility.Visible;
                                        this.ConnectOneTimeRPCGrid.Visibility = Visibility.Visible;
                                        Grid.SetColumnSpan(this.AlwaysOnRPCGrid, 1);
                                    }
                                    else if ("RPCViewer" == App.ProductName)
                                    {
                                        this.OneTimeRPCGrid.Visibility = Visibility.Hidden;
                                        this.ConnectOneTimeRPCGrid.Visibility = Visibility.Visible;
                                        Grid.SetColumnSpan(this.AlwaysOnRPCGrid, 2);
                                    }
                                }
                            }
                                   // The role values come from sections named by the SSO box text.
                                   // A value of exactly "1" for SuperAdmin or SubAdmin selects the
                                   // admin layout.
                                   string sSuperAdmin = ini.Read("SuperAdmin", ssousername.Text);
                                   string sSubadmin = ini.Read("SubAdmin", ssousername.Text);
                                   string sUser = ini.Read("User", ssousername.Text);
                                   if (sSuperAdmin == "1" || sSubadmin == "1")
                                   {
                                       RPCSuiteLog.WriteLogFile("Showing Create Group icon");
                                       AddGroupIcon.Visibility = Visibility.Visible;
                                       TBLine.Visibility = Visibility.Visible;
                                       AllComputerList.Header = "All Computers / Groups";
                                       // The expand/collapse icon uses fixed offsets: admins get
                                       // 415 from the left, sub users 360, and other non-admins
                                       // keep whatever margin it already had.
                                       ExpandCollapseIcon.Margin = new Thickness(415, -3, 0, 11);
                                       Refresh(AddGroupIcon);
                                       Refresh(TBLine);
                                       Refresh(ExpandCollapseIcon);

                                   }
                                   else
                                   {
                                       RPCSuiteLog.WriteLogFile("Not Create Group icon");

                                       AddGroupIcon.Visibility = Visibility.Hidden;
                                       TBLine.Visibility = Visibility.Hidden;
                                       AllComputerList.Header = "All Computers";
                                       if (App.IsSubUser)
                                       {
                                           ExpandCollapseIcon.Margin = new Thickness(360, -3, 0, 11);
                                       }
                                       Refresh(AddGroupIcon);
                                       Refresh(TBLine);
                                       Refresh(ExpandCollapseIcon);
                                   }
                                   // The SSO button is enabled again on success as well, after the
                                   // role layout is applied.
                                   EnableSSOLoginButton();
                                   // Only an exact "0" for User shows the expand icon with a right
                                   // margin of 20. Any other value, including empty, hides it and
                                   // uses 50.
                                   if (sUser == "0")
                                   {
                                       ExpandCollapseIcon.Visibility = Visibility.Visible;
                                       RefreshIcon.Margin = new Thickness(0, 0, 20, 12);
                                   }
                                   else
                                   {
                                       ExpandCollapseIcon.Visibility = Visibility.Hidden;
                                       RefreshIcon.Margin = new Thickness(0, 0, 50, 12);
                                   }
                                   Refresh(ExpandCollapseIcon);
                                   Refresh(RefreshIcon);
                       }
                           }));
                }
                catch (System.Net.WebException ex)
                {
                    // The whole exception, including its message, is logged before the response
                    // body is examined.
                    RPCSuiteLog.WriteLogFile("Exception @ SSOStart Login  " + ex.ToString());
                    try
                    {
                        
                        // If the exception has no Response, this line throws. The outer catch then
                        // shows the session-expired message.
                        using (System.IO.Stream stream = ex.Response.GetResponseStream())
                        using (var reader = new StreamReader(stream))
                        {
                            // Both start empty. If parsing fails, svalue stays empty, the switch
                            // takes the default case and PrintErrorMessage receives an empty
                            // description.
                            string svalue = string.Empty;
                            string sErrorType = string.Empty;
                            try
                            {
                                // The whole body is read as text first, because it is parsed twice
                                // below.
                                var responseString = reader.ReadToEnd();
                                var javaScriptSerializer = new JavaScriptSerializer();

                                // The limit is raised so that a large error body still
                                // deserializes.
                                javaScriptSerializer.MaxJsonLength = Int32.MaxValue;
                                // JavaScriptSerializer turns a JSON object into a
                                // Dictionary<string, object>, so the dictionary cast below works
                                // only when the body is a JSON object.
                                var data = (javaScriptSerializer.DeserializeObject(responseString) as System.Collections.ICollection);

                                object statusvalue;

                                // If the body is not a JSON object, the cast throws and is caught
                                // just below. svalue stays empty and the default message is shown.
                                if (((Dictionary<string, object>)data).TryGetValue("status", out statusvalue ))
                                {
                                    // The status is turned into text with ToString, so a
                                    // non-string value is compared in its text form.
                                    svalue = statusvalue.ToString();
                                    // The body is parsed a second time into RootObject to reach
                                    // the errors list. An empty list gives a null description
                                    // through FirstOrDefault and ?., and a null list makes
                                    // FirstOrDefault throw, which the catch below handles with
                                    // svalue already set.
                                    var resResult = javaScriptSerializer.Deserialize<RootObject>(responseString);
                                    sErrorType = resResult.errors.FirstOrDefault()?.description;
                                }
                            }
                            catch (Exception ex1)
                            {
                                RPCSuiteLog.WriteLogFile("Exception at SSOStart Login " + ex1.ToString());
                            }
                            // The status is compared in lower case. The description in sErrorType
                            // is compared by its exact text in several branches.
                            switch (svalue.ToLower())
                            {
                                // The forbidden status is split by the exact description. Only
                                // "Invalid login attempts" gets the wait-a-minute text, and every
                                // other description gets the credentials text.
                                case "forbidden":
                                    if (sErrorType == "Invalid login attempts")
                                    {
                                        // Each message is posted with BeginInvoke, so the text
                                        // appears only after this handler has finished on the
                                        // calling thread.
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                        {
                                            PrintErrorMessage(sErrorType, "Too many failed attempts. Try again after a minute.");
                                        }));

                                        RPCSuiteLog.WriteLogFile("SSO : forbidden : Invalid login attempts");
                                    }
                                    else
                                    {
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                        {
                                            PrintErrorMessage(sErrorType, "Invalid email address or password");
                                        }));

                                        RPCSuiteLog.WriteLogFile("SSO : forbidden : Invalid email address or password");
                                    }
                                    break;
                                // In this case a null description makes the Contains call throw,
                                // and the catch further down then shows the session-expired
                                // message instead.
                                case "unauthorized":
                                    
                                    // Several spellings of the parent-trial message are accepted,
                                    // because the match is on the server's exact text.
                                    if (sErrorType.Contains("Parent account free triall expired") || sErrorType == "Parent account free trail expired" || sErrorType == "Parent account free trial expired")
                                    {
                                        
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                        {
                                            PrintErrorMessage(sErrorType, "Parent account free trial expired");
                                        }));

                                        RPCSuiteLog.WriteLogFile("^^^Account info : unauthorized: Parent account free trial expired");
                                    }
                                    else if (sErrorType == "2FA Status has been changed.")
                                    {
                                        // This description only logs. No message is posted, but
                                        // the button is still enabled again by the post that
                                        // follows the switch.
                                        RPCSuiteLog.WriteLogFile("^^^Account info : unauthorized : 2FA Status has been changed");
                                    }
                                    else if (sErrorType.ToLower() == "canceled user" || sErrorType.ToLower() == "error: cancelled user")
                                    {
                                        // Both spellings, "canceled user" and "error: cancelled
                                        // user", are matched after lower-casing, so any mix of
                                        // case in the server text is accepted.
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                        {
                                            PrintErrorMessage(sErrorType, "Your Account has been cancelled");
                                        }));

                                        RPCSuiteLog.WriteLogFile("^^^Account info : unauthorized : Your Account has been cancelled");
                                    }
                                    else if (sErrorType == "Invalid username or password")
                                    {
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                        {
                                            PrintErrorMessage(sErrorType, "Invalid email address or password");
                                        }));

                                        RPCSuiteLog.WriteLogFile("^^^Account info : unauthorized : Invalid email address or password");
                                    }
                                    else if (sErrorType == "Invalid token")
                                    {
                                        // An invalid-token description is shown as an email
                                        // problem rather than a credentials problem.
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                        {
                                            PrintErrorMessage(sErrorType, "Invalid email address");
                                        }));

                                        RPCSuiteLog.WriteLogFile("^^^Account info : Invalid token : unauthorized : Invalid email address");
                                    }
                                    else
                                    {
                                        RPCSuiteLog.WriteLogFile("^^^Account info : unauthorized :" + sErrorType);
                                        // The fallback message leaves out "or password" for SSO
                                        // sign-in, since no password is entered there.
                                        if (bSSOLogin)
                                        {
                                            // For SSO sign-in, unknown unauthorized descriptions
                                            // get the email-only text. Password sign-in gets the
                                            // email-or-password text.
                                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                            {
                                                PrintErrorMessage(sErrorType, "Invalid email address");
                                            }));
                                        }
                                        else
                                        {
                                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                            {
                                                PrintErrorMessage(sErrorType, "Invalid email address or password");
                                            }));
                                        }
                                    }
                                    break;
                                case "internal_server_error":
                                    // internal_server_error always shows the passcode text,
                                    // whatever the description says.
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                    {
                                        PrintErrorMessage(sErrorType, "An error occurred while generating passcode. Try again later.");
                                    }));
                                    RPCSuiteLog.WriteLogFile("^^^Account info :internal_server_error: An error occurred while generating passcode. Try again later");
                                    break;
                                case "bad_request":
                                    // "SSO_USER" is matched exactly and tells the user to sign in
                                    // through the SSO path instead.
                                    if (sErrorType == "SSO_USER")
                                    {
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                        {
                                            PrintErrorMessage(sErrorType, "Your account is Single Sign-On enabled. Sign in to SSO account");
                                        }));

                                        RPCSuiteLog.WriteLogFile("^^^Account info : bad_request :Your account is Single Sign-On enabled. Sign in to SSO account");
                                    }
                                    else
                                    {
                                        // The comparison text is the server's own wording in lower
                                        // case, so the description must match it letter for letter
                                        // after lower-casing.
                                        if (sErrorType.ToLower() == "an error occured during authentiction. enter valid credentials.")
                                        {
                                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                            {
                                                PrintErrorMessage(sErrorType, "Invalid email address");
                                            }));

                                            RPCSuiteLog.WriteLogFile("^^^Account info : bad_request :" + sErrorType);
                                        }
                                        else if (sErrorType.ToLower() == "could not login. contact admin for assistance." || sErrorType == "Could not login. Contact admin for assistance.")
                                        {
                                            // The contact-admin and SAML-failure descriptions both
                                            // map to the same login-could-not-be-completed
                                            // message.
                                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                            {
                                                PrintErrorMessage(sErrorType, "Login could not be completed. Contact admin for assistance.");
                                            }));

                                            RPCSuiteLog.WriteLogFile("^^^Account info : bad_request :" + sErrorType);
                                        }
                                        else if (sErrorType.ToLower() == "saml authentication has failed. contact admin for assistance." || sErrorType == "SAML authentication has failed. Contact admin for assistance.")
                                        {
                                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                            {
                                                PrintErrorMessage(sErrorType, "Login could not be completed. Contact admin for assistance.");
                                            }));

                                            RPCSuiteLog.WriteLogFile("^^^Account info : bad_request :" + sErrorType);
                                        }
                                        else
                                        {
                                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                            {
                                                PrintErrorMessage(sErrorType, "Invalid email address or password");
                                            }));

                                            RPCSuiteLog.WriteLogFile("^^^Account info : bad_request : Invalid email address or password");
                                        }
                                    }
                                    break;
                                default:
                                    // Any other status, including the empty one left after a parse
                                    // failure, gets the generic try-again message.
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                                    {
                                        PrintErrorMessage(sErrorType, "An error occurred. Try again.");
                                    }));
                                    RPCSuiteLog.WriteLogFile("^^^Account info : An error occurred. Try again [ " + sErrorType + "]");
                                    break;
                            }
                        }
                        // After any mapped error, the SSO button is enabled again on the
                        // dispatcher.
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                        {
                            // This post is queued after the message post at the same priority, so
                            // the button is enabled after the error text has been set.
                            EnableSSOLoginButton();

                        }));

                    }
                    catch (Exception ex2)
                    {
                        // Only this path and the generic handler below mark the desktop-icon login
                        // false. Errors that were parsed from the body leave that key as it was.
                        ini.Write("Login", "false", "DesktopIconClick");
                        // Invoke is synchronous here, so the error UI is in place before the log
                        // line and the return.
                        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                        {
                        
                            // Focus returns to the SSO name box and the session-expired text is
                            // shown before the refresh runs.
                            EnableSSOLoginButton();
                            ssousername.Focus();
                            SSOLoginErrorText.Visibility = Visibility.Visible;
                            SSOLoginErrorText.Text = "The Single Sign-On session has expired. Try again";
                            GeneralRefreshForXaml();
                        });

                        RPCSuiteLog.WriteLogFile("RPCSuite : WebException inner : SSO Login : Failed : Due to Timeout [" + ex2.ToString() + "]");
                        // This return happens inside the outer try, so the finally block still
                        // restores the cursor. The App.isFreshLogin reset and the Topmost toggle
                        // after the try are skipped on this path.
                        return;
                    }
                    
                }
                catch (Exception ex5)
                {
                    // Login is marked false on the calling thread before the message delegate is
                    // posted.
                    ini.Write("Login", "false", "DesktopIconClick");
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                    {
                        ssousername.Focus();
                        EnableSSOLoginButton();
                        GeneralRefreshForXaml();
                        SSOLoginErrorText.Visibility = Visibility.Visible;
                        SSOLoginErrorText.Text = "The Single Sign-On session has expired. Try again";
                        // The log line is written inside the posted delegate, so it appears only
                        // when the dispatcher runs that delegate.
                        RPCSuiteLog.WriteLogFile("RPCSuite: WebException Outer : Login: Failed : Due to Timeout[" + ex5.ToString() + "]");
                    }));

                    // As with the WebException path, this return runs the finally block but skips
                    // resetting App.isFreshLogin and the Topmost toggle.
                    return;
                }
               
            }
            catch (Exception ex)
            {

                // Only the exception is logged. No message is shown, and after the finally block
                // runs the method goes on to clear the fresh-login flag and post the Topmost step.
                RPCSuiteLog.WriteLogFile("ERROR in Start Login : " + ex.ToString());
               
            }
            finally
            {
                // This runs on every path, including early returns, and restores the arrow cursor
                // and hides the username suggestions.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                {
                    UsernameIntellisense.Visibility = System.Windows.Visibility.Hidden;
                    GeneralRefreshForXaml();
                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                }));
            }
            #region Fresh Login complete

            // BeginInvoke returns at once, so this flag may be cleared before the posted login
            // work has run on the dispatcher.
            App.isFreshLogin = false;
            #endregion
            try
            {
                // This is posted last at Normal priority, so it runs after the earlier posts from
                // this method, including the login delegate and the finally block's cursor
                // restore.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(delegate
                {
                    // The window is raised to the front after a fresh install or an SSO sign-in.
                    // Otherwise only a log line is written.
                    if (App.bFreshInstall || bSSOLogin)
                    {
                        this.Topmost = true;
                        this.Topmost = false;
                    }
                    else
                    {
                        RPCSuiteLog.WriteLogFile("^^^Fresh Installation - Not HWND_TOPMOST ");
                    }
                }));
            }
            catch (Exception e)
            {
            }
        }

    }
}
