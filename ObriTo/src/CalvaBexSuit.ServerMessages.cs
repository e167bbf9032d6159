/*
 * Partial window code that reacts to server-side account and host events, rebuilds the group and
 * host list, and looks up a host's machine ID through a websocket broker. Most handlers run off
 * the UI thread: they do their work there and send anything that touches WPF controls or shows a
 * dialog through Dispatcher.Invoke, which waits until that UI work has finished. Settings are read
 * and written through the shared ini object by key and section. GetInstantID blocks its caller and
 * keeps reconnecting until the broker returns a host entry whose name matches, filling the
 * caller's ref parameters from that entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ObriTo.Common;
using WebSocketClient;
using WinForms = System.Windows.Forms;

namespace ObriTo
{
    /// <summary>
    /// Interaction logic for CalvaBexSuit.xaml
    /// </summary>
    public partial class CalvaBexSuit : Window, INotifyPropertyChanged
    {
        #region Methodss

        #region public

        /// <summary>
        /// Method to refresh calvaBex window.
        /// </summary>
        private void RefreshItemSource()
        {
            // Rebuilds the visible list in one of two ways. With an empty search box it refetches
            // the groups and shows the view chosen by the saved list setting. Otherwise it reruns
            // the optimized search.
            string searcText = string.Empty;
            // WPF controls may only be read on their owning thread, so the search text is copied
            // out through a synchronous Invoke before anything else runs.
            this.Dispatcher.Invoke(new Action(() =>
            {
                searcText = this.treeSearchBox.Text.ToLower();
            }));

            if (string.IsNullOrEmpty(searcText.ToLower()))
            {
                // Refreshes the shared group list from the server first, so the getGroups2 calls
                // below filter current data.
                lstGroupNameID = FetchGroupsWithHostList(Username);


                // The saved list setting picks the filter passed to getGroups2 and the title
                // shown. For example 0 gives "" and the always-on view, 1 gives "1" and online,
                // and 2 gives "2" and in-session. Any other value fetches groups but shows
                // nothing.
                if (ini.Read("List", "General Settings") == "0")
                {
                    Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "");

                    Thread displayThread = new Thread(() => { DisplayUIThread("Always-ON Remote Access"); });

                    // WPF windows need a single-threaded apartment, so the display thread must be
                    // set to STA before Start or creating UI objects on it fails.
                    displayThread.SetApartmentState(ApartmentState.STA);
                    displayThread.Start();
                }
                else if (ini.Read("List", "General Settings") == "1")
                {
                    Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "1");
                    Thread displayThread = new Thread(() => { DisplayUIThread("Online Computers"); });

                    displayThread.SetApartmentState(ApartmentState.STA);
                    displayThread.Start();
                }
                else if (ini.Read("List", "General Settings") == "2")
                {
                    Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "2");
                    Thread displayThread = new Thread(() => { DisplayUIThread("In Session Computers"); });

                    displayThread.SetApartmentState(ApartmentState.STA);
                    displayThread.Start();

                }
                else if (ini.Read("List", "General Settings") == "3")
                {
                    // Setting 3 maps to filter "0" and not "3", which is the value getGroups2
                    // receives for the offline view.
                    Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "0");
                    Thread displayThread = new Thread(() => { DisplayUIThread("Offline Computers"); });

                    displayThread.SetApartmentState(ApartmentState.STA);
                    displayThread.Start();
                }
            }
            else
            {
                // A non-empty search skips the refetch and filters the existing data on the
                // application's UI thread.
                Application.Current?.Dispatcher.Invoke(new Action(() =>
                {
                    UpdateOptimizedSerachList();
                }));
            }
        }

        private void AddToOriginalObs(GroupNameID gnameId)
        {
        }

        /// <summary>
        /// Renames a group in place in the original collection when a server message carries a new
        /// name for a known team ID. Failures are swallowed, so a missing or odd entry leaves the
        /// list as it was.
        /// </summary>
        private void UpdateExistingGroupName(GroupNameID gnameId)
        {
            try
            {
                // Only group rows whose number, as a string, equals team_id are matched, and the
                // built-in "Default" and "Recently Accessed" groups are never renamed. Only the
                // first match changes.
                GroupListDataModel existingGroup = OriginalObsColGrpHostListData.FirstOrDefault(x => x.Groupinfonumber.ToString() != null &&
              x.IsGroup &&
              (x.Groupinfonumber.ToString() == gnameId.team_id) && x.group_name != "Default" && x.group_name != "Recently Accessed");

                if (existingGroup != null)
                {
                    existingGroup.group_name = gnameId.team_name;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Applies one UpdateExpandList call to each of the four per-view expand lists (all,
        /// online, offline, in-session) so they agree after a rename.
        /// </summary>
        private void UpdateExpandGroupLists(GroupNameID gnameId)
        {
            try
            {
                // All four calls share one try block, so an exception in an earlier list skips the
                // lists after it.
                UpdateExpandList(AllComputerExpandGroupList, gnameId.team_oldComputer, gnameId.team_name);
                UpdateExpandList(OnLineExpandGroupList, gnameId.team_oldComputer, gnameId.team_name);
                UpdateExpandList(OffLineExpandGroupList, gnameId.team_oldComputer, gnameId.team_name);
                UpdateExpandList(InSessionExpandGroupList, gnameId.team_oldComputer, gnameId.team_name);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Signals a named, system-wide auto-reset event so another process waiting on that name
        /// wakes up.
        /// </summary>
        public void SetGlobalEvent(string strEventname)
        {
            EventWaitHandle ev = null;
            if (ev == null)
            {
                EventWaitHandleSecurity eventSecurity = new EventWaitHandleSecurity();
                // The rule grants Everyone (the world SID) Synchronize and Modify, so processes
                // under other accounts can open this event and wait on it or set it.
                eventSecurity.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, AccessControlType.Allow));
                try
                {
                    bool createdNew;
                    // Creates the event, or opens it if the name already exists. Its initial state
                    // is unsignaled.
                    ev = new EventWaitHandle(false, EventResetMode.AutoReset,
                        strEventname, out createdNew, eventSecurity);
                }
                catch (UnauthorizedAccessException)
                {
                    // Creation throws UnauthorizedAccessException when the event already exists
                    // with an ACL the create call cannot satisfy. In that case it is opened with
                    // just the rights needed to set it.
                    ev = EventWaitHandle.OpenExisting(strEventname,
                   EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify);
                }
                try
                {
                    // With AutoReset, Set releases one waiting thread and the event then returns
                    // to unsignaled. If nobody is waiting, it stays signaled until the next wait.
                    if (ev != null)
                        ev.Set();
                    else
                        RPCSuiteLog.WriteLogFile("Event is null");
                }
                catch (Exception ex)
                {
                    RPCSuiteLog.WriteLogFile("Exception while Setting GobalEvent: " + ex.Message);
                }
            }
        }

        // Get Instant ID's
        public string GetInstantID(string hostUsername, string viewerToken, ref string HostVersion, ref string HostIP, ref string Status, ref string hostOSDetail, ref string hostOS, ref string HostStatus, ref string HostPublicIP, ref string HostProxyList)
        {
            // Connects to the broker with the viewer token, reads host_details messages until one
            // names hostUsername, and returns its machine_id. The other host fields go into the
            // ref parameters. It does not return on failure and keeps retrying.
            RPCWebSocketClient websocketBroker = null;
            string hostMachineID = string.Empty;
            bool pageLoad = false;
            int invalidhostcount = 0;
            // The token survives the passes, so a token refreshed after an invalid-token reply is
            // the one the next pass connects with.
            string token = viewerToken;
            // Each pass builds a fresh connection. The loop ends only once a non-empty machine ID
            // has been found.
            while (true)
            {
                string viewerusername = hostUsername;
                // The broker host comes from the WB/Broker setting and falls back to a built-in
                // default host when the setting is empty.
                string broker = ini.Read("WB", "Broker");
                if (string.IsNullOrEmpty(broker))
                    broker = "broker1.example";

                // The machine ID sent is the local ID setting, trimmed, with "_S" appended.
                string strbrokerUrl = string.Format("wss://{0}/proxy/remotehosts?username={1}&action=connect&token={2}&machine_id={3}_S",
                    broker, viewerusername, token, ini.Read("ID", "General Settings").Trim());
                RPCSuiteLog.WriteLogFile("Creating WebsockBroker Instant");
                // Closes any connection left over from a previous pass before replacing it.
                if (websocketBroker != null)
                {
                    if (websocketBroker.isConnected)
                        websocketBroker.CloseConnection();
                    websocketBroker = null;
                }
                string strProxyPort = string.Empty;
                string strProxyHostIp = string.Empty;
                string strProxyUser = string.Empty;
                string strProxyPwd = string.Empty;
                string strProxy = string.Empty;
                string proxyType = ini.Read("proxytype", "Proxy Settings");
                // Proxy types "1" and "2" read the proxy settings. A proxy URL is built only when
                // an IP is set, so with no IP an empty proxy string is passed, even though the
                // user and password are still passed.
                if (proxyType == "1" || proxyType == "2")
                {

                    strProxyHostIp = ini.Read("proxyip", "Proxy Settings");
                    strProxyPort = ini.Read("proxyport", "Proxy Settings");
                    strProxyUser = ini.Read("username", "Proxy Settings");
                    strProxyPwd = ini.Read("password", "Proxy Settings");
                    if ((strProxyHostIp != null) && (strProxyHostIp != string.Empty))
                    {
                        strProxy = "http://" + strProxyHostIp + ":" + strProxyPort;
                    }
                }
                websocketBroker = new RPCWebSocketClient(strbrokerUrl, strProxy, strProxyUser, strProxyPwd);
                // Only a connection that opened resets the failure counter. A connection that did
                // not open falls to the retry delay below.
                if (websocketBroker.isConnected)
                {
                    RPCSuiteLog.WriteLogFile("WebsockBroker Created Instant");
                    invalidhostcount = 0;
                    // Reads messages until a matching host is found or a control message breaks
                    // out. A break without a match makes the outer loop reconnect.
                    while (pageLoad == false)
                    {
                        string receiveChunk = websocketBroker.RecieveDataAsString(); //blocking call
                        // A null read becomes an empty string and falls through to parsing, where
                        // any failure is logged and reading continues.
                        if (receiveChunk == null)
                            receiveChunk = string.Empty;
                        else if (receiveChunk == "ConnectionClosed")
                        {
                            RPCSuiteLog.WriteLogFile(receiveChunk);
                            break;
                        }
                        else if (receiveChunk == "Ping Failed...")
                        {
                            // A failed ping closes the socket, and the outer loop then reconnects
                            // with the same token.
                            RPCSuiteLog.WriteLogFile(receiveChunk);
                            websocketBroker.CloseConnection();
                            websocketBroker = null;
                            break;
                        }
                        else if (receiveChunk.Contains("\"desc\":\"invalid token\"") || receiveChunk.Contains("\"desc\":\"invalid value passed for token\""))
                        {
                            RPCSuiteLog.WriteLogFile(receiveChunk);
                            websocketBroker.CloseConnection();
                            websocketBroker = null;
                            token = ini.Read("HostAT", "RegSettings Instant");
                            break;
                        }
                        else if (receiveChunk.ToLower().Contains("\"error\""))
                        {
                            RPCSuiteLog.WriteLogFile("Received error in broker: wait" + receiveChunk);
                            websocketBroker.CloseConnection();
                            websocketBroker = null;
                            break;
                        }

                        try
                        {
                            JavaScriptSerializer jss = new JavaScriptSerializer();
                            jss.MaxJsonLength = int.MaxValue;
                            // JavaScriptSerializer turns a JSON object into Dictionary<string,
                            // object>. Enumerating it as key/value pairs finds the message's
                            // "type" field without any case sensitivity.
                            ICollection ic = (ICollection)jss.DeserializeObject(receiveChunk);
                            string broker_type = string.Empty;
                            foreach (KeyValuePair<String, Object> Data in ic)
                            {
                                if (Data.Key.ToLower() == "type")
                                {
                                    broker_type = Data.Value.ToString();
                                }
                            }
                            if (!String.IsNullOrEmpty(broker_type))
                            {
                                if (broker_type.ToLower() == "host_details") //Handle the Host Details Response
                                {
                                    // A message whose host list is the literal empty array is
                                    // skipped, because it cannot contain a match.
                                    if (!receiveChunk.Contains("host_details\":[]") && !String.IsNullOrEmpty(receiveChunk.Trim()))
                                    {
                                        JavaScriptSerializer jss1 = new JavaScriptSerializer();
                                        jss1.MaxJsonLength = int.MaxValue;
                                        ICollection nIc = (ICollection)jss1.DeserializeObject(receiveChunk);
                                        object obj = new object();
                                        int arrobj_len = 0;
                                        foreach (KeyValuePair<String, Object> hostInfo in nIc)
                                        {
                                            if (hostInfo.Key.ToLower() == "host_details")
                                            {
                                                obj = hostInfo.Value;
                                                // JSON arrays deserialize as object[], so the
                                                // element count comes from casting the host_details
                                                // value.
                                                arrobj_len = ((System.Object[])(hostInfo.Value)).Length;
                                                break;
                                            }
                                        }
                                        if ((obj != null) && (arrobj_len > 0))
                                        {
                                            for (var t = 0; t < arrobj_len; t++)
                                            {
                                                // Each host entry is parsed in its own try block. An
                                                // entry missing host_name, machine_id or host_ip
                                                // throws on ToString and is skipped, and the loop
                                                // moves on to the next entry.
                                                try
                                                {
                                                    Object dict = ((Object[])(obj))[t];
                                                    object host_name;
                                                    string strHost_name = string.Empty;
                                                    ((Dictionary<string, object>)dict)
                                                                         .TryGetValue("host_name", out host_name);
                                                    strHost_name = host_name.ToString();

                                                    object machine_id;
                                                    string strmachine_id = string.Empty;
                                                    ((Dictionary<string, object>)dict)
                                                                         .TryGetValue("machine_id", out machine_id);
                                                    strmachine_id = machine_id.ToString();

                                                    object host_ip;
                                                    string strhost_ip = string.Empty;
                                                    ((Dictionary<string, object>)dict)
                                                                         .TryGetValue("host_ip", out host_ip);
                                                    strhost_ip = host_ip.ToString();

                                                    try//LANEhancement
                                                    {
                                                        object HostPublicIPTemp;
                                                        // HostPublicIP is reset and refilled from flag2 for
                                                        // every entry examined, before the name check. It
                                                        // therefore ends up holding the value from the last
                                                        // entry read. A missing flag2 is logged and leaves
                                                        // it empty.
                                                        HostPublicIP = string.Empty;
                                                        ((Dictionary<string, object>)dict).TryGetValue("flag2", out HostPublicIPTemp);
                                                        HostPublicIP = HostPublicIPTemp.ToString();
                                                    }
                                                    catch (Exception) { RPCSuiteLog.WriteLogFile("LAN Enhancement : Host Public IP empty."); }

                                                    object HostProxyListTemp;
                                                    string strHostProxyList = string.Empty;
                                                    // HostProxyList is overwritten only when an entry
                                                    // has a "proxy" key. Otherwise the caller's value,
                                                    // or one from an earlier entry, remains.
                                                    if (((Dictionary<string, object>)dict).TryGetValue("proxy", out HostProxyListTemp))
                                                    {
                                                        strHostProxyList = HostProxyListTemp.ToString();
                                                        HostProxyList = strHostProxyList;
                                                    }

                                                    // The name must match exactly and is case-sensitive.
                                                    // Only then are the machine ID, IP, version, status
                                                    // (copied into both Status and HostStatus), OS
                                                    // detail and OS filled in.
                                                    if (hostUsername == strHost_name)
                                                    {
                                                        pageLoad = true;
                                                        hostMachineID = strmachine_id;
                                                        HostIP = strhost_ip;
                                                        object version_;
                                                        ((Dictionary<string, object>)dict)
                                                                                .TryGetValue("version", out version_);
                                                        HostVersion = version_.ToString();
                                                        object host_staus;
                                                        ((Dictionary<string, object>)dict)
                                                                             .TryGetValue("host_status", out host_staus);
                                                        HostStatus = Status = host_staus.ToString();
                                                        object host_os_version;
                                                        ((Dictionary<string, object>)dict)
                                                                             .TryGetValue("host_os_version", out host_os_version);
                                                        hostOSDetail = host_os_version.ToString();

                                                        object host_os;
                                                        ((Dictionary<string, object>)dict).TryGetValue("host_os", out host_os);
                                                        hostOS = host_os.ToString();
                                                        // Leaving the for loop with pageLoad set also ends
                                                        // the read loop, because its condition is now false.
                                                        break;
                                                    }
                                                }
                                                catch (Exception) { }
                                            }
                                        }
                                    }
                                }

                                else
                                {
                                    RPCSuiteLog.WriteLogFile("Unknown type " + broker_type + " received from broker");
                                    RPCSuiteLog.WriteLogFile(receiveChunk);
                                }
                            }
                            else
                            {
                                RPCSuiteLog.WriteLogFile("Empty output from viewer broker call");
                            }
                        }
                        catch (Exception ex) { RPCSuiteLog.WriteLogFile("writing HostList from viewer broker call[GetInstant ID]: " + ex.Message); }
                    }
                    // A whitespace-only machine ID counts as not found, so the outer loop connects
                    // again.
                    if (!String.IsNullOrEmpty(hostMachineID.Trim()))
                        break;
                }
                else
                {
                    // Connection failures are retried every 0.5 s for the first 20 attempts. From
                    // the 21st consecutive failure the wait is 120 s. For example, attempt 20
                    // waits 0.5 s and attempt 21 waits two minutes.
                    invalidhostcount++;
                    if (invalidhostcount < 21)
                        Thread.Sleep(500);
                    else
                        Thread.Sleep(120000);
                }
            }
            // Closes the broker connection before returning, so the caller gets only the ID and no
            // open socket.
            if (websocketBroker != null)
            {
                if (websocketBroker.isConnected)
                    websocketBroker.CloseConnection();
                websocketBroker = null;
            }
            return hostMachineID;
        }

        // Logout
        public void LogoutFormTry_Click()
        {
            // Runs the tray logout on the UI thread and blocks the caller until it finishes.
            this.Dispatcher.Invoke((DispatcherPriority.Normal), new WinForms.MethodInvoker(() =>
            {

                logoutFromTray(null, null);
            }));

        }

        public void LogoutForInvalidToken()
        {
            // Clears the password-changed flag before the logout handler runs on the UI thread, so
            // that logout is not treated as a password change.
            this.Dispatcher.Invoke((DispatcherPriority.Normal), new WinForms.MethodInvoker(() =>
               {
                   App.HasPasswordChanged = false;
                   logoutToolStripMenuItem_Click(null, null);

               }));
        }
        #endregion

        #region private

        /// <summary>
        /// Sets a machine-wide, manual-reset event that stays signaled until it is reset, so any
        /// process waiting on it sees the host connection.
        /// </summary>
        private void HandleHostConnectedMsg()
        {
            try
            {
                // The "Global\\" prefix puts the name in the session-independent namespace, so
                // processes in other logon sessions open the same event.
                EventWaitHandle ev = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\RPCHostConnected");
                ev.Set();
                RPCSuiteLog.WriteLogFile("Host-connected event set");
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception Handling password change: " + ex.Message);
            }
        }

        private void HandlePasswordChangeMsg()
        {
            try
            {
                string dispMsg = "The password for this account has been changed. Log in with your new password to remotely connect to your computers.";
                // The message and the logout run together on the UI thread. Invoke waits for them,
                // so the caller resumes only after the logout code has run.
                this.Dispatcher.Invoke(
                (DispatcherPriority.Normal),
                new WinForms.MethodInvoker(() =>
                {
                    // The flag is cleared before logging out so the logout is not treated as a
                    // password change.
                    App.HasPasswordChanged = false;
                    CommonUtilityFunctions.ShowMsgBox(this, dispMsg, 1);
                    LogoutForSSOSettingsChanged();
                    Mouse.OverrideCursor = Cursors.Arrow;
                }));
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception Handling password change: " + ex.Message);
            }
        }

        private void SSOAccountChangedToNonSSOMsg()
        {
            try
            {
                // Like the password-change handler, but it leaves App.HasPasswordChanged untouched
                // before the same logout.
                string dispMsg = "The SSO settings for your account have been updated. Kindly re-login to your account or contact admin.";

                this.Dispatcher.Invoke(
                (DispatcherPriority.Normal),
                new WinForms.MethodInvoker(() =>
                {
                    CommonUtilityFunctions.ShowMsgBox(this, dispMsg, 1);
                    LogoutForSSOSettingsChanged();
                    Mouse.OverrideCursor = Cursors.Arrow;
                }));
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception Handling password change: " + ex.Message);
            }
        }

        /// <summary>
        /// Logs the user out first and only then shows the error text, so the message appears after
        /// the session has been torn down.
        /// </summary>
        private void HandleLogOut()
        {
            try
            {
                string dispMsg = "An error occurred while configure your system.";
                this.Dispatcher.Invoke(
                (DispatcherPriority.Normal),
                new WinForms.MethodInvoker(() =>
                {
                    App.HasPasswordChanged = false;
                    logoutToolStripMenuItem_Click(null, null);
                    Mouse.OverrideCursor = Cursors.Arrow;
                    CommonUtilityFunctions.ShowMsgBox(this, dispMsg, 1);
                }));
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception Handling password change: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Sends a wake-on-LAN packet described by a saved '|'-separated string. Anything other
        /// than exactly four fields is ignored without logging.
        /// </summary>
        private void SendWolMagicPacket(string SavedWolString)
        {
            string[] WolMacArray = SavedWolString.Split('|');
            if (WolMacArray.Length == 4)
            {
                try
                {
                    // Field 3 must parse as an integer and goes to CBroadCastData with field 2.
                    // Field 1 goes to CWolClient, and field 0 is not used. For "a|b|c|9" that is 9
                    // and "c" for the broadcast data and "b" for the client. A non-numeric field 3
                    // throws and is logged.
                    CBroadCastData broadCastData = new CBroadCastData(Convert.ToInt32(WolMacArray[3]), true, WolMacArray[2]);
                    CWolClient wolclient = new CWolClient(WolMacArray[1]);
                    wolclient.BroadcastMagicPacket(ref broadCastData);
                }
                catch (Exception ex) { RPCSuiteLog.WriteLogFile("Unable to use WOL: exception: " + ex.ToString()); }
            }
        }
        /// <summary>
        /// Tears down the session when the account is cancelled. The logout runs before the notice
        /// is shown, as in HandleLogOut.
        /// </summary>
        private void HandleAccountCancelMsg()
        {
            try
            {
                string dispMsg = "Your account has been cancelled.";
                this.Dispatcher.Invoke(
                (DispatcherPriority.Normal),
                new WinForms.MethodInvoker(() =>
                {
                    App.HasPasswordChanged = false;
                    logoutToolStripMenuItem_Click(null, null);
                    Mouse.OverrideCursor = Cursors.Arrow;
                    CommonUtilityFunctions.ShowMsgBox(this, dispMsg, 1);
                }));
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception Handling Account cancel change: " + ex.Message);
            }
        }

        /// <summary>
        /// On the UI thread, turns off unattended access when this host is removed from the account
        /// and re-enables the next refresh.
        /// </summary>
        private void HandleHostRemovedMsg()
        {
            RPCSuiteLog.WriteLogFile("HandleHostRemovedMsg start");
            try
            {
                this.Dispatcher.Invoke(
                (DispatcherPriority.Normal),
                new WinForms.MethodInvoker(() =>
                {  
                    DisableUnAttendedAccess(true, true);
                  
                    Mouse.OverrideCursor = Cursors.Arrow;
                    RPCSuiteLog.WriteLogFile("Host Has been removed");
                    preventDoubleRefresh = false;
                    // Marks the stored key as the default again so later logic treats this machine
                    // as unconfigured.
                    ini.Write("IsDefaultkey", "1", "RegSettings");
                }));
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception in HandleHostRemovedMsg : " + ex.Message);
            }
        }

        /// <summary>
        /// Refreshes the plan after an upgrade and, if notifications are on, shows a toast for
        /// about six seconds.
        /// </summary>
        private void UpdateOnAccountUpgrade()
        {
            try
            {
                // Acts only when the login flag is "true". Otherwise it just logs that nobody is
                // logged in.
                if (ini.Read("Login", "DesktopIconClick") == "true")
                {
                    RPCSuiteLog.WriteLogFile("Account upgrade called ::  Calling GetUserType to get user plan.");
                    string sUserName = ini.Read("Username", "DesktopIconClick");
                    // Clears the stored trial days in the user's own section before GetUserType
                    // reloads the plan, so no stale count remains.
                    ini.Write("FreeTrailDays", string.Empty, sUserName);
                    GetUserType();
                    if (ini.Read("Notify", "General Settings") == "1")
                    {
                        ToastPopUp_New popUp = null;
                        this.Dispatcher.Invoke(
                        (DispatcherPriority.Normal),
                        new WinForms.MethodInvoker(() =>
                        {
                            popUp = new ToastPopUp_New("", "Your Account has been Upgraded", NotificationType.Information, true, false);
                            popUp.Show();
                        }));
                        // The six-second wait runs on the calling thread. Calling this from the UI
                        // thread would freeze the window for that time and keep the toast from
                        // rendering.
                        Thread.Sleep(6000);
                        this.Dispatcher.Invoke(
                        (DispatcherPriority.Normal),
                        new WinForms.MethodInvoker(() =>
                        {
                            // popUp was assigned inside the first synchronous Invoke, so it is
                            // already set here unless creating the toast threw.
                            if (popUp != null)
                                popUp.Close();
                        }));
                    }

                }
                else
                    RPCSuiteLog.WriteLogFile("User not logged in ");
            }
            catch (Exception ex) { RPCSuiteLog.WriteLogFile("Exception Handling Account Upgrade: " + ex.Message); }
        }

        /// <summary>
        /// Fetches the account details and stores the trial days left under the user's ini section.
        /// For the viewer product it shows or hides the free-trial banners to match.
        /// </summary>
        private void GetFreeTrailDays()
        {
            string strUrl = "https://web1.service.example/api/fetchuserDetails";
            string strCurrentviewerAT = ini.Read("ViewerAT", "AT");
            string sUserName = ini.Read("Username", "DesktopIconClick");

            // proxy_topic is the value whose key is the user name in the "AT" section.
            var postData = "token=" + strCurrentviewerAT + "&proxy_topic=" + ini.Read(sUserName, "AT") + "";
            string strTrailDays = string.Empty;
            string statusjson = string.Empty;
            string subscription_type = string.Empty;

            string trialdaysleft = string.Empty;

            // ExecuteURL fills statusjson with the reply. When it returns false, only the reply
            // text is logged and nothing is changed.
            if (ExecuteURL(strUrl, ref statusjson, postData))
            {

                RPCSuiteLog.WriteLogFile($"GetFreeTrailDays - Result [{statusjson}] sUserName - [{sUserName}]");

                try
                {
                    // "NO INTERNET" is a text reply, not JSON, so it skips parsing and leaves the
                    // subscription type empty.
                    if (statusjson != "NO INTERNET")
                    {
                        JavaScriptSerializer jss = new JavaScriptSerializer();
                        jss.MaxJsonLength = int.MaxValue;
                        ICollection ic = (ICollection)jss.DeserializeObject(statusjson);

                        object status;
                        // The reply is mapped to UserDetailsJson only when it has a status key,
                        // and its fields are used only when status is "OK" and code is 200.
                        if (((Dictionary<string, object>)ic).TryGetValue("status", out status))
                        {
                            UserDetailsJson udj = (UserDetailsJson)jss.Deserialize(statusjson.ToString(),
                                                                                typeof(UserDetailsJson));
                            if (udj.status == "OK" && udj.code == 200)
                            {
                                subscription_type = udj.message.subscription_type;
                                App.UserTypePlanDescription = udj.message.plan_desc;
                                trialdaysleft = udj.message.trialDaysLeft;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    RPCSuiteLog.WriteLogFile("Exception @ inside catch" + ex.ToString());
                }

                try
                {
                    // Only a free-trial plan records trial days. For example, FREE_TRIAL with
                    // trialDaysLeft "5" stores 5 under FreeTrailDays in the user's section.
                    if (subscription_type == "FREE_TRIAL")
                    {
                        strTrailDays = trialdaysleft;
                        string sUserName1 = ini.Read("Username", "DesktopIconClick");
                        ini.Write("FreeTrailDays", strTrailDays, sUserName1);
                    }
                    // For any other plan, or an empty count, the stored value is cleared so the
                    // banner logic below sees no trial.
                    if (string.IsNullOrEmpty(strTrailDays))
                        ini.Write("FreeTrailDays", string.Empty, sUserName);
                }
                catch (Exception)
                { }

                try
                {
                    {
                        if ("RPCViewer" == App.ProductName)
                        {
                            Application.Current?.Dispatcher?.Invoke(new System.Action(() =>
                            {
                                // Runs on the UI thread because it changes grid visibility. A
                                // non-empty day count shows the trial banner, and otherwise both
                                // trial grids are collapsed.
                                if (!String.IsNullOrEmpty(strTrailDays))
                                {
                                    ShowFreeTrialWithoutConfigureGrid();
                                    RPCSuiteLog.WriteLogFile("ShowFreeTrialWithoutConfigureGrid1");
                                }
                                else
                                {
                                    FreeTrialGrid.Visibility = Visibility.Collapsed;
                                    FreeTrialWithoutConfigureGrid.Visibility = Visibility.Collapsed;
                                }
                            }));
                        }
                    }
                }
                catch (Exception ex1)
                {
                    RPCSuiteLog.WriteLogFile("Exception @ outside catch" + ex1.ToString());
                }
            }
            else
                RPCSuiteLog.WriteLogFile("Error getting user type: " + statusjson);
        }

        #endregion private
        #endregion
    }
}
