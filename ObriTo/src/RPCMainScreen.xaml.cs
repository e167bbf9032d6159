/*
 * Handles a set of main-window interactions: removing a host from the context menu, Enter-key and
 * focus handling for the session, login and host-key inputs, username autocomplete, tray icon
 * setup and label hover styling. The remove flow reads the settings file and asks the user to
 * confirm. It then starts separate STA threads that delete the host on the server, clear its web
 * records and comments, and signal a named system event, and it writes REMOVE_HOST and broadcast
 * JSON into the settings file. Every one of those threads reads ContextMenuClickedItem, so that
 * field has to keep pointing at the chosen host until they all finish. Tray icon and upgrade-menu
 * visibility are then derived from plan type, service type, service state and the minimize-to-tray
 * setting.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObriTo.Common;

namespace ObriTo
{
    public partial class CalvaBexSuit
    {
        #region ContextMenuEvents

        /// <summary>
        /// Chooses between a real removal and an upgrade prompt. A removal happens only when
        /// AccountStatus is not "S" and FreeTrailDays is not "0". That path confirms, removes,
        /// refreshes the tray and returns. Status "S", or trial days of "0", falls through to the
        /// upgrade box further down.
        /// </summary>
        private void ContextMenuRemove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string accountStatus = string.Empty;
                string freeTrailDays = string.Empty;
                accountStatus = ini.Read("AccountStatus", "General Settings");
                // FreeTrailDays is read from a section named by the stored username, so each user
                // has their own trial counter.
                freeTrailDays = ini.Read("FreeTrailDays", ini.Read("Username", "DesktopIconClick"));

                // An empty AccountStatus counts as not "S", so an account with no stored status
                // can still reach the removal path.
                if (accountStatus != "S" || string.IsNullOrEmpty(accountStatus))
                {
                    // A trial count of exactly "0" skips removal and ends at the upgrade box. Any
                    // other value, including an empty string, lets removal proceed.
                    if (freeTrailDays != "0")
                    {
                        // The removal block runs only when the message box returns true. The tray
                        // refresh after this block runs whatever the user answered, because it
                        // sits outside this if.
                        if (CommonUtilityFunctions.ShowMsgBox(
                            this,
                            "Do you wish to remove " + this.ContextMenuClickedItem.MachineName + "?",
                            3,
                            string.Empty))
                        {
                            // The server-side delete runs on its own thread and the UI thread does
                            // not wait for it. The messages and web calls below are issued whether
                            // or not that delete later succeeds.
                            Thread thrdDeleteHostScript = new Thread(CallDeleteHostScript);
                            thrdDeleteHostScript.SetApartmentState(ApartmentState.STA);
                            thrdDeleteHostScript.Start();

                            // With an empty MachineID, only the server delete above is started. No
                            // messages are written, no web cleanup runs, and no event is raised.
                            if (!String.IsNullOrEmpty(ContextMenuClickedItem.MachineID))
                            {
                                // MachineID is concatenated into the JSON as-is, with no escaping.
                                string removeHostMessage = "{\"message_type\":\"REMOVE_HOST\",details: {\"machine_id\":\"" + ContextMenuClickedItem.MachineID + "\"}}";
                                string broadcastMessage = string.Empty;

                                // The placeholders are swapped with string.Replace rather than
                                // string.Format, because the template's literal braces would make
                                // Format throw. Example: MachineID "M1", UserTopic "t7",
                                // MachineName "PC" gives to_machine_id "M1", to_username "t7",
                                // hostdesc "PC", machine_id "M1". {2} and {3} are replaced first,
                                // so a value that itself contains "{0}" or "{1}" would be
                                // rewritten by the later calls.
                                broadcastMessage = "{\"message_type\":\"MESSAGE_TO\",\"to_machine_id\":\"{2}\",\"to_username\":\"{3}\",message_details:{\"type\":\"HostRemoved\",\"hostdesc\":\"{0}\",\"machine_id\":\"{1}\"}}";
                                broadcastMessage = broadcastMessage.Replace("{2}", ContextMenuClickedItem.MachineID);
                                broadcastMessage = broadcastMessage.Replace("{3}", ContextMenuClickedItem.UserTopic);
                                broadcastMessage = broadcastMessage.Replace("{0}", ContextMenuClickedItem.MachineName);
                                broadcastMessage = broadcastMessage.Replace("{1}", ContextMenuClickedItem.MachineID);

                                // Both messages are stored with the current username as key, in
                                // separate sections for the direct remove and the broadcast.
                                ini.Write(ini.Read("Username", "DesktopIconClick"), removeHostMessage, "Remove Host");
                                ini.Write(ini.Read("Username", "DesktopIconClick"), broadcastMessage, "Remove Host Broadcast");
                                // Sub-admins record the host's UserTopic. Everyone else writes an
                                // empty string, so a topic left over from an earlier removal is
                                // always overwritten.
                                if (App.IsSubAdmin)
                                {
                                    ini.Write(ini.Read("Username", "DesktopIconClick"), ContextMenuClickedItem.UserTopic, "Remove Host Topic");
                                }
                                else
                                {
                                    ini.Write(ini.Read("Username", "DesktopIconClick"), string.Empty, "Remove Host Topic");
                                }

                                // These three threads are started without being joined and share
                                // nothing but ContextMenuClickedItem and the settings file, so
                                // their order of completion is not fixed.
                                Thread removeHostThread = new Thread(RemoveLastAccessInf);
                                removeHostThread.SetApartmentState(ApartmentState.STA);
                                removeHostThread.Start();

                                Thread commentDeleteThread = new Thread(DeleteComments);
                                commentDeleteThread.SetApartmentState(ApartmentState.STA);
                                commentDeleteThread.Start();

                                Thread RemoveHostEventThread = new Thread(SetRemoveHostEvent);
                                RemoveHostEventThread.SetApartmentState(ApartmentState.STA);
                                RemoveHostEventThread.Start();
                                // An email failure is only logged, so it cannot stop the
                                // unattended-access check below.
                                try
                                {
                                    SendRemoveEmailAlert(ContextMenuClickedItem.MachineName);
                                }
                                catch (Exception exceptionOccRemoveEmail)
                                {
                                    RPCSuiteLog.WriteLogFile("Exception @ SendRemoveEmail [" + exceptionOccRemoveEmail.ToString() + "]");
                                }

                                // Unattended access is switched off only when the removed host is
                                // this machine (its MachineID equals MACID), ServiceType is "2" or
                                // "3", and the service is marked as started.
                                if (ContextMenuClickedItem.MachineID == MACID)
                                {
                                    if (ini.Read("ServiceType", "General Settings").Trim() == "2" ||
                                        ini.Read("ServiceType", "General Settings").Trim() == "3")
                                    {
                                        if (ini.Read("ServiceStarted", "General Settings").Trim() == "1")
                                        {
                                            this.DisableUnAttendedAccess(true, true);
                                        }
                                    }
                                }
                            }
                        }

                        // The upgrade tray menu is shown only to a "Free User" with LAccountType
                        // "1" who is logged in via the desktop-icon flow. Every other case hides
                        // both the upgrade item and the separator.
                        if (ini.Read("PlanType", "General Settings") == "Free User" && App.LAccountType() == "1")
                        {
                            if (ini.Read("Login", "DesktopIconClick") == "true")
                            {
                                ShowUpgradeMenu();
                            }
                            else
                            {
                                HideUpgradeMenu();
                                HideSeparatorMenu();
                                // The tray rule: for ServiceType "2" or "3" with the service
                                // started, the icon is forced visible and the show/hide checkbox
                                // is disabled. Otherwise MinimizeTray "1" hides the icon and any
                                // other value shows it. The same rule is repeated in the branch
                                // below.
                                if (ini.Read("ServiceType", "General Settings").Trim() == "2" ||
                                    ini.Read("ServiceType", "General Settings").Trim() == "3")
                                {
                                    if (ini.Read("ServiceStarted", "General Settings").Trim() == "1")
                                    {
                                        ShowHidechkBox.IsEnabled = false;
                                        this.notifyIcon.ShowNotifyIcon();
                                    }
                                    else if (ini.Read("MinimizeTray", "General Settings") == "1")
                                    {
                                        this.notifyIcon.HideNotifyIcon();
                                        RPCSuiteLog.WriteLogFile("Hide 2");
                                    }
                                    else
                                    {
                                        this.notifyIcon.ShowNotifyIcon();
                                        RPCSuiteLog.WriteLogFile("Show 1");
                                    }
                                }
                                else if (ini.Read("MinimizeTray", "General Settings") == "1")
                                {
                                    notifyIcon.HideNotifyIcon();
                                    RPCSuiteLog.WriteLogFile("Hide 2");
                                }
                                else
                                {
                                    notifyIcon.ShowNotifyIcon();
                                    RPCSuiteLog.WriteLogFile("Show 1");
                                }
                            }
                        }
                        else
                        {
                            // Accounts that are not free-plan type "1" never see the upgrade item,
                            // but follow the same icon-visibility rule as above.
                            HideUpgradeMenu();
                            HideSeparatorMenu();
                            if (ini.Read("ServiceType", "General Settings").Trim() == "2" ||
                                ini.Read("ServiceType", "General Settings").Trim() == "3")
                            {
                                if (ini.Read("ServiceStarted", "General Settings").Trim() == "1")
                                {
                                    ShowHidechkBox.IsEnabled = false;
                                    this.notifyIcon.ShowNotifyIcon();
                                }
                                else if (ini.Read("MinimizeTray", "General Settings") == "1")
                                {
                                    this.notifyIcon.HideNotifyIcon();
                                    RPCSuiteLog.WriteLogFile("Hide 2");
                                }
                                else
                                {
                                    this.notifyIcon.ShowNotifyIcon();
                                    RPCSuiteLog.WriteLogFile("Show 1");
                                }
                            }
                            else if (ini.Read("MinimizeTray", "General Settings") == "1")
                            {
                                notifyIcon.HideNotifyIcon();
                                RPCSuiteLog.WriteLogFile("Hide 2");
                            }
                            else
                            {
                                notifyIcon.ShowNotifyIcon();
                                RPCSuiteLog.WriteLogFile("Show 1");
                            }
                        }
                        // Returning here keeps the upgrade box from opening after a removal
                        // attempt, whether or not the user confirmed.
                        return;
                    }
                }


                // Reached when status is "S" or trial days are "0". bPopupOpned suppresses the box
                // while another popup is already open.
                try
                {
                    if (!bPopupOpned)
                    {
                        var upgradeBox = new UpgradeBox(this)
                        {
                            Owner = this,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner
                        };
                        // The main window is dimmed while the modal box is open. ShowDialog blocks
                        // until it closes, and then opacity is restored.
                        this.Opacity = 0.3;
                        upgradeBox.ShowDialog();
                        upgradeBox.Opacity = 1;
                        this.Opacity = 1;
                    }
                }
                catch (Exception exception)
                {
                    RPCSuiteLog.WriteLogFile("Exception @ Remove Click showing UpgradeBox [" + exception.ToString() + "]");
                }
            }
            catch (UnauthorizedAccessException UAException)
            {
                // Access-denied errors get their own log prefix. Any other failure in the handler
                // is logged by the next catch, and nothing is shown to the user.
                RPCSuiteLog.WriteLogFile("REMOVE Exception: [" + UAException.ToString() + "]");
            }
            catch (Exception Ex)
            {
                RPCSuiteLog.WriteLogFile(" Exception @ RemoveHost: [" + Ex.ToString() + "]");
            }
        }


        /// <summary>
        /// Runs on a worker thread. It asks the server to delete the host using this machine's
        /// MACID, the viewer credentials and the host's MachineName. The server reply, filled
        /// through the ref argument, is logged in both outcomes. On success it removes the host
        /// from the local lists, ends any viewer process opened for it and updates the
        /// pending-connection state.
        /// </summary>
        private void CallDeleteHostScript()
        {
            try
            {
                ServerCommunicator sCommunicator = new ServerCommunicator();
                if (sCommunicator != null)
                {
                    string response = "";
                    bool status = sCommunicator.DeleteHostInfo(
                        this.MACID,
                        this.m_viewerUsername,
                        this.m_viewerPassword,
                        this.ContextMenuClickedItem.MachineName,
                        ref response);
                    if (status)
                    {
                        // Only entries whose SelfComputer marker is Collapsed are taken out of the
                        // lists. MachineStatus 1 selects the online list and 0 the offline list.
                        // Any other status leaves both lists untouched.
                        if (ContextMenuClickedItem.SelfComputer == Visibility.Collapsed)
                        {
                            if (ContextMenuClickedItem.MachineStatus == 1)
                            {
                                OnlineList.Remove(ContextMenuClickedItem);
                            }
                            else if (ContextMenuClickedItem.MachineStatus == 0)
                            {
                                OfflineList.Remove(ContextMenuClickedItem);
                            }
                        }
                        int pID = 0;
                        // TryGetValue leaves pID at 0 when no viewer process is recorded for this
                        // host name, and 0 means there is nothing to kill.
                        ViewerProcessIdForHostsDictionary.TryGetValue(ContextMenuClickedItem.MachineName, out pID);
                        if (pID != 0)
                        {
                            try
                            {
                                // The dictionary entry is removed before the kill, and errors are
                                // swallowed, so a process that has already exited does not stop
                                // the rest of the cleanup.
                                ViewerProcessIdForHostsDictionary.Remove(ContextMenuClickedItem.MachineName);
                                this.KillProcessByID(pID, false);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        // Drops the host from the connection-attempt map. When the map is empty
                        // afterwards, updatingConnectionStatus is cleared.
                        if (OnlineHoststryingConnection.ContainsKey(ContextMenuClickedItem.MachineName))
                        {
                            OnlineHoststryingConnection.Remove(ContextMenuClickedItem.MachineName);
                        }
                        if (OnlineHoststryingConnection.Count == 0)
                        {
                            updatingConnectionStatus = false;
                        }
                    }
                    else
                    {
                        // The failure message is marshalled onto the UI thread with
                        // Dispatcher.Invoke, because this method runs on a worker thread. The
                        // null-conditional skips it when there is no current Application.
                        System.Windows.Application.Current?.Dispatcher.Invoke(new Action(() =>
                        {
                            CommonUtilityFunctions.ShowMsgBox(
                                this,
                                "Unable to delete computer information, please try later",
                                1,
                                string.Empty);
                        }));
                    }
                    RPCSuiteLog.WriteLogFile("REMOVE result: " + response);
                }
            }
            catch (Exception exceptionOccRemoveHost)
            {
                RPCSuiteLog.WriteLogFile("Exception @ CallDeleteHostScript [" + exceptionOccRemoveHost.ToString() + "]");
            }
        }

        /// <summary>
        /// Opens or creates the named manual-reset event in the Global namespace and sets it. Any
        /// process waiting on that name is released, and the event stays signalled until someone
        /// resets it. Failures, such as lacking rights to create global objects, are only logged.
        /// </summary>
        private static void SetRemoveHostEvent()
        {
            try
            {
                EventWaitHandle handle = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\RPCRemoveHost");
                handle.Set();
                RPCSuiteLog.WriteLogFile("Remove Host event set");
            }
            catch (Exception exp)
            {
                RPCSuiteLog.WriteLogFile("Exception @ SetRemoveHostEvent [" + exp.ToString() + "]");
            }
        }

        /// <summary>
        /// Sends the access token, username and machine id as form data to the comment-delete
        /// endpoint through ExecuteURL. ExecuteURL's boolean result picks the success or failure
        /// log line, and the server text is logged in both cases.
        /// </summary>
        private void DeleteComments()
        {
            try
            {
                // The token comes from the AT section of the same settings file that holds the
                // username.
                string token = ini.Read("ViewerAT", "AT");
                string URL = "https://web1.viewerservice.example/rpcnew/api/computer/comment/delete";
                string result = string.Empty;

                string postData = "token=" + token + "&username=" + HttpUtility.UrlEncode(ini.Read("Username", "DesktopIconClick")) +
                    "&machineId=" + HttpUtility.UrlEncode(ContextMenuClickedItem.MachineID);

                if (ExecuteURL(URL, ref result, postData))
                {
                    RPCSuiteLog.WriteLogFile("web update for Comments delete (remove host) success: " + result);
                }
                else
                {
                    RPCSuiteLog.WriteLogFile("web update for Comments delete (remove host) failed: " + result);
                }
            }
            catch (Exception exception)
            {
                RPCSuiteLog.WriteLogFile("exception in computer comments remove: " + exception.ToString());
            }
        }

        /// <summary>
        /// double check for remove host
        /// </summary>
        private void RemoveLastAccessInf()
        {
            // Sends username and machine_id, with no token, to a second endpoint that clears the
            // host's last-access record. Like DeleteComments, it only logs the outcome and never
            // reports back to the UI.
            try
            {
                string URL = "https://web1.viewerservice.example/rpcnew/api/removeLastAccessInfo";
                string result = string.Empty;
                string postData = "username=" + HttpUtility.UrlEncode(ini.Read("Username", "DesktopIconClick")) +
                    "&machine_id=" + HttpUtility.UrlEncode(ContextMenuClickedItem.MachineID);

                if (ExecuteURL(URL, ref result, postData))
                {
                    RPCSuiteLog.WriteLogFile("web update for remove host success: " + result);
                }
                else
                {
                    RPCSuiteLog.WriteLogFile("web update for remove host failed: " + result);
                }
            }
            catch (Exception exception)
            {
                RPCSuiteLog.WriteLogFile("exception updating web with remove host: " + exception.ToString());
            }
        }

        #endregion ContexttMenuEvents

        /// <summary>
        /// Any key clears the session error text. Enter or Return starts an instant connection only
        /// while the session button is visible.
        /// </summary>
        private void SessionBtn_KeyDown(object sender, KeyEventArgs e)
        {
            ErrorText.Visibility = Visibility.Collapsed;
            ErrorText.Text = string.Empty;

            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                if (SessionBtn.Visibility == Visibility.Visible)
                {
                    // focusKeydown swallows one Enter, for example the Enter that moved focus
                    // here, and is then reset so the next Enter connects.
                    if (!focusKeydown)
                    {
                        // The wait cursor covers the synchronous instantConnect_Click call. The
                        // button is swapped for the "Connecting ..." panel first so it cannot be
                        // pressed twice.
                        Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                        e.Handled = true;
                        SessionBtn.Visibility = Visibility.Collapsed;
                        ConnectingMsg.Content = "Connecting ...";
                        StartConnectStack.Visibility = Visibility.Visible;
                        this.instantConnect_Click(null, null);
                        Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                    }
                    else
                    {
                        focusKeydown = false;
                    }
                }
            }
        }

        public void HideCalvaBexTrayBtn()
        {
            this.notifyIcon.HideOpenCalvaBexButton();
        }
        public void ShowCalvaBexTrayBtn()
        {
            this.notifyIcon.ShowOpenCalvaBexButton();
        }
        /// <summary>
        /// Unlike the hide helpers below, this one does not check notifyIcon for null, so it
        /// expects the tray icon to exist already.
        /// </summary>
        public void ShowUpgradeMenu()
        {
            this.notifyIcon.ShowUpgradeMenu();
        }
        public void HideUpgradeMenu()
        {
            if (this.notifyIcon != null)
            {
                this.notifyIcon.HideUpgradeMenu();
            }
        }
        /// <summary>
        /// Skips silently when there is no tray icon, and logs any failure from hiding the
        /// separator instead of throwing.
        /// </summary>
        public void HideSeparatorMenu()
        {
            if (this.notifyIcon != null)
            {
                try
                {
                    this.notifyIcon.HideSeparator();
                }
                catch (Exception exceptionOccurredHidingSeparator)
                {
                    RPCSuiteLog.WriteLogFile("Exception in HideSeprator:" + exceptionOccurredHidingSeparator.ToString());
                }
            }
        }

        /// <summary>
        /// Creates the tray icon once and wires its eight events only at creation, so repeat calls
        /// never subscribe a handler twice. Later calls just show the open-window button again. The
        /// mode passed to NotifyIcon depends on whether the service is running and on the session
        /// and login state.
        /// </summary>
        public void LaunchNotifyIconForTray(CalvaBexSuit rpcsuite = null)
        {
            if (this.IsRPCServiceRunning())
            {
                if (this.notifyIcon == null)
                {
                    // With the service running, mode 2 is chosen when InSession is "1" and
                    // InstantInSession is not "1". Otherwise mode 1 is chosen. This branch passes
                    // the rpcsuite argument, which defaults to null, rather than this.
                    if (ini.Read("InSession", "General Settings") == "1" && ini.Read("InstantInSession", "General Settings") != "1")
                    {
                        this.notifyIcon = new NotifyIcon(2, rpcsuite, "");
                    }
                    else
                    {
                        this.notifyIcon = new NotifyIcon(1, rpcsuite, "");
                    }
                    this.notifyIcon.openEvent += new EventHandler(this.OpenCalvaBexFromTray);
                    notifyIcon.enableDisableRPCEvent += new EventHandler(this.EnableDisableRPCFromTray);
                    this.notifyIcon.PreferenceRPCEvent += new EventHandler(this.PreferenceFromTray);
                    this.notifyIcon.SendErrorRPCEvent += new EventHandler(this.FeedbackFromTray);
                    this.notifyIcon.closeEvent += new EventHandler(CloseApplication);
                    this.notifyIcon.UpdateEvent += new EventHandler(this.UpgradeCalvaBex);
                    this.notifyIcon.CloseConnectionEvent += new EventHandler(CloseConnection);
                    this.notifyIcon.StartChatEvent += new EventHandler(StartChat);
                }
                else
                {
                    this.notifyIcon.ShowOpenCalvaBexButton();
                }

                // The add-computers item appears only for a "Free User" with LAccountType "1" who
                // is allowed more than one host. Example: nAllowedHostCount 1 hides it and 2 shows
                // it.
                if (ini.Read("PlanType", "General Settings") == "Free User" && App.LAccountType() == "1")
                {
                    if (App.nAllowedHostCount > 1)
                    {
                        this.notifyIcon.ShowAddComputers();
                    }
                    else
                    {
                        this.notifyIcon.HideAddComputers();
                    }
                }
                else
                {
                    this.notifyIcon.HideAddComputers();
                }
            }
            else
            {
                // With the service not running, a logged-in viewer gets mode 0 and anyone else
                // gets mode 3. The add-computers item is not touched in this branch.
                if (this.notifyIcon == null)
                {
                    if (this.ViewerLoggedIn)
                    {
                        this.notifyIcon = new NotifyIcon(0, this, "");
                    }
                    else
                    {
                        this.notifyIcon = new NotifyIcon(3, this, "");
                    }
                    this.notifyIcon.openEvent += new EventHandler(this.OpenCalvaBexFromTray);
                    notifyIcon.enableDisableRPCEvent += new EventHandler(this.EnableDisableRPCFromTray);
                    this.notifyIcon.PreferenceRPCEvent += new EventHandler(this.PreferenceFromTray);
                    this.notifyIcon.SendErrorRPCEvent += new EventHandler(this.FeedbackFromTray);
                    this.notifyIcon.closeEvent += new EventHandler(CloseApplication);
                    this.notifyIcon.UpdateEvent += new EventHandler(this.UpgradeCalvaBex);
                    this.notifyIcon.CloseConnectionEvent += new EventHandler(CloseConnection);
                    this.notifyIcon.StartChatEvent += new EventHandler(StartChat);
                }
                else
                {
                    this.notifyIcon.ShowOpenCalvaBexButton();
                }
            }
        }

        /// <summary>
        /// Enter submits the login through LoginButton_Click. When focusKeyDownUsername is set, the
        /// next key event, of any kind, is swallowed and the flag is reset.
        /// </summary>
        private void password_KeyDown(object sender, KeyEventArgs e)
        {
            if (!focusKeyDownUsername)
            {
                if (e.Key == Key.Enter || e.Key == Key.Return)
                {
                    e.Handled = true;
                    this.LoginButton_Click(null, null);
                }
            }
            else
            {
                focusKeyDownUsername = false;
            }
        }

        /// <summary>
        /// Looks up the viewer process by the trimmed session ID. An unknown ID throws
        /// KeyNotFoundException, which the outer catch logs. The buttons are reset in every case.
        /// </summary>
        private void CancelInstantSessionBtn_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                int id = instantSessionIds[this.SessionIDEditText.Trim()];
                try
                {
                    // The process is killed, given one second, then looked up again.
                    // GetProcessById throws once the process has exited, and the inner catch
                    // leaves messages containing "is not running" out of the log because that is
                    // the expected outcome.
                    Process processByID = System.Diagnostics.Process.GetProcessById(id);
                    if (processByID != null)
                    {
                        processByID.Kill();
                    }
                    Thread.Sleep(1000);
                    processByID = System.Diagnostics.Process.GetProcessById(id);
                    if (processByID != null)
                    {
                        processByID.Kill();
                        processByID = System.Diagnostics.Process.GetProcessById(id);
                        if (processByID != null)
                        {
                            RPCSuiteLog.WriteLogFile("Viewer Exe is not getting terminated... ");
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!ex.Message.Contains("is not running"))
                    {
                        RPCSuiteLog.WriteLogFile("Exception in killing the viewer process... " + ex.Message + Environment.NewLine + ex.StackTrace);
                    }
                }
                SessionBtn.Visibility = Visibility.Visible;
                StartConnectStack.Visibility = Visibility.Collapsed;
            }
            catch (Exception exc)
            {
                RPCSuiteLog.WriteLogFile("Exception in killing the viewer process...  " + exc.Message + Environment.NewLine + exc.StackTrace);
            }
            // The visibility reset is repeated after the outer try so the session button comes
            // back even when the ID lookup failed.
            SessionBtn.Visibility = Visibility.Visible;
            StartConnectStack.Visibility = Visibility.Collapsed;
        }

        //Intellisense For UsernameBox
        private void username_TextChanged(object sender, TextChangedEventArgs e)
        {
            IntellisenseForUsername();
        }

        /// <summary>
        /// Fills the username dropdown from stored usernames. The normal login path reads the
        /// username box and the SSO path reads ssousername. Empty text lists every stored name.
        /// Otherwise names are kept by a case-sensitive StartsWith on the trimmed text, for example
        /// "al" keeps "alice" and "alex" but not "bob". The dropdown is shown only while the login
        /// or SSO grid is visible.
        /// </summary>
        private void IntellisenseForUsername()
        {
            LoginErrorText.Visibility = Visibility.Collapsed;
            OldUserLoginText.Visibility = Visibility.Collapsed;
            // The search list is cleared on every call so matches from earlier keystrokes do not
            // pile up. The refresh makes the bound view drop the stale items.
            StoredUsernameSearchList.Clear();
            UsernameIntellisense.Items.Refresh();

            if (!this.bSSOLogin)
            {
                if (username.Text.Trim() == string.Empty)
                {
                    if (StoredUsernameCompleteList.Count < 1)
                    {
                        this.UsernameIntellisense.Visibility = Visibility.Collapsed;
                        return;
                    }
                    if (LoginGrid.IsVisible || SSOLoginGrid.IsVisible)
                    {
                        UsernameIntellisense.ItemsSource = StoredUsernameCompleteList;
                        // The first entry is preselected only when the dropdown is just opening,
                        // so a selection the user already moved is kept while typing.
                        if (this.UsernameIntellisense.Visibility != Visibility.Visible)
                        {
                            this.UsernameIntellisense.SelectedIndex = 0;
                        }
                        UsernameIntellisense.Items.Refresh();
                        this.UsernameIntellisense.Visibility = Visibility.Visible;
                        return;
                    }
                    else
                    {
                        this.UsernameIntellisense.Visibility = Visibility.Collapsed;
                        return;
                    }
                }
                // The dropdown is bound to the same search list instance each time, which is why
                // Items.Refresh is needed after the list is filled.
                foreach (string str in StoredUsernameCompleteList)
                {
                    if (str.StartsWith(username.Text.Trim()))
                    {
                        StoredUsernameSearchList.Add(str);
                    }
                }
                if (StoredUsernameSearchList.Count < 1)
                {
                    this.UsernameIntellisense.Visibility = Visibility.Collapsed;
                    return;
                }
                if (LoginGrid.IsVisible || SSOLoginGrid.IsVisible)
                {
                    UsernameIntellisense.ItemsSource = StoredUsernameSearchList;
                    UsernameIntellisense.Items.Refresh();
                    this.UsernameIntellisense.Visibility = Visibility.Visible;
                    return;
                }
                else
                {
                    this.UsernameIntellisense.Visibility = Visibility.Collapsed;
                    return;
                }
            }
            // The SSO branch repeats the same rules, using ssousername as the typed text.
            if (ssousername.Text.Trim() == string.Empty)
            {
                if (StoredUsernameCompleteList.Count < 1)
                {
                    this.UsernameIntellisense.Visibility = Visibility.Collapsed;
                    return;
                }
                if (LoginGrid.IsVisible || SSOLoginGrid.IsVisible)
                {
                    UsernameIntellisense.ItemsSource = StoredUsernameCompleteList;
                    if (this.UsernameIntellisense.Visibility != Visibility.Visible)
                    {
                        this.UsernameIntellisense.SelectedIndex = 0;
                    }
                    UsernameIntellisense.Items.Refresh();
                    this.UsernameIntellisense.Visibility = Visibility.Visible;
                    return;
                }
                else
                {
                    this.UsernameIntellisense.Visibility = Visibility.Collapsed;
                    return;
                }
            }
            foreach (string str2 in StoredUsernameCompleteList)
            {
                if (str2.StartsWith(ssousername.Text.Trim()))
                {
                    StoredUsernameSearchList.Add(str2);
                }
            }
            if (StoredUsernameSearchList.Count < 1)
            {
                this.UsernameIntellisense.Visibility = Visibility.Collapsed;
                return;
            }
            if (LoginGrid.IsVisible || SSOLoginGrid.IsVisible)
            {
                UsernameIntellisense.ItemsSource = StoredUsernameSearchList;
                UsernameIntellisense.Items.Refresh();
                this.UsernameIntellisense.Visibility = Visibility.Visible;
            }
            else
            {
                this.UsernameIntellisense.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Editing the password hides both login error messages. The checks avoid setting
        /// Visibility when they are already collapsed.
        /// </summary>
        private void password_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (LoginErrorText.Visibility != Visibility.Collapsed)
            {
                LoginErrorText.Visibility = Visibility.Collapsed;
            }
            if (OldUserLoginText.Visibility != Visibility.Collapsed)
            {
                OldUserLoginText.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The focused element's DataContext identifies the host row. The row is set to height 90
        /// and its key error is hidden. A source that is not a FrameworkElement throws, and that
        /// exception is caught and logged.
        /// </summary>
        private void HostKeyBox_GotFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                GroupListDataModel item = (e.OriginalSource as FrameworkElement).DataContext as GroupListDataModel;
                if (item != null)
                {
                    item.GridHeight = 90;
                    item.ShowErrorHostKey = Visibility.Collapsed;
                }
                if (SessionBtn.Visibility == Visibility.Visible)
                {
                    ErrorText.Visibility = Visibility.Collapsed;
                    ErrorText.Text = string.Empty;
                    ErrorText.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception Ex)
            {
                RPCSuiteLog.WriteLogFile("exception in HostKeyBox_GotFocus: " + Ex.ToString());
            }
        }

        /// <summary>
        /// The hand cursor and hover colour apply only when the window cursor is not Wait, so a
        /// busy indicator is not replaced. The sender must be a Label, or the cast result is null
        /// and the colour assignment throws.
        /// </summary>
        private void ForgotPasswordButton_MouseEnter(object sender, MouseEventArgs e)
        {
            Color c = (Color)ColorConverter.ConvertFromString("#005d9b");

            if (this.Cursor != System.Windows.Input.Cursors.Wait)
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Hand;
                (sender as System.Windows.Controls.Label).Foreground = new SolidColorBrush(c);
            }
        }

        /// <summary>
        /// Restores the arrow cursor and the normal link colour under the same Wait-cursor
        /// condition.
        /// </summary>
        private void ForgotPasswordButton_MouseLeave(object sender, MouseEventArgs e)
        {
            Color c = (Color)ColorConverter.ConvertFromString("#0071bc");
            if (this.Cursor != System.Windows.Input.Cursors.Wait)
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                (sender as System.Windows.Controls.Label).Foreground = new SolidColorBrush(c);
            }
        }

        /// <summary>
        /// This and the following hover handlers tint a Label menu entry light blue on enter and
        /// clear it to transparent on leave. Each one assumes the sender is a Label.
        /// </summary>
        private void logoutStripMenuItem_MouseEnter(object sender, MouseEventArgs e)
        {
            (sender as System.Windows.Controls.Label).Background = System.Windows.Media.Brushes.LightBlue;
        }

        private void logoutStripMenuItem_MouseLeave(object sender, MouseEventArgs e)
        {
            (sender as System.Windows.Controls.Label).Background = System.Windows.Media.Brushes.Transparent;
        }

        private void SendErrorReport_MouseEnter(object sender, MouseEventArgs e)
        {
            (sender as System.Windows.Controls.Label).Background = System.Windows.Media.Brushes.LightBlue;
        }

        private void SendErrorReport_MouseLeave(object sender, MouseEventArgs e)
        {
            (sender as System.Windows.Controls.Label).Background = System.Windows.Media.Brushes.Transparent;
        }

        private void AboutCalvaBex_MouseEnter(object sender, MouseEventArgs e)
        {
            (sender as System.Windows.Controls.Label).Background = System.Windows.Media.Brushes.LightBlue;
        }

        private void AboutCalvaBex_MouseLeave(object sender, MouseEventArgs e)
        {
            (sender as System.Windows.Controls.Label).Background = System.Windows.Media.Brushes.Transparent;
        }

        private void OnlineHelp_MouseEnter(object sender, MouseEventArgs e)
        {
            (sender as System.Windows.Controls.Label).Background = System.Windows.Media.Brushes.LightBlue;
        }

        private void OnlineHelp_MouseLeave(object sender, MouseEventArgs e)
        {
            (sender as System.Windows.Controls.Label).Background = System.Windows.Media.Brushes.Transparent;
        }

        /// <summary>
        /// The width is saved when the window is minimized and put back if it differs on return to
        /// Normal. Returning to Maximized leaves it alone. The layout update is queued at
        /// Background priority so it runs after the pending state-change work, and it targets the
        /// application's MainWindow.
        /// </summary>
        private void MainScreen_StateChanged(object sender, EventArgs e)
        {
            WindowState state = this.WindowState;
            if (state == WindowState.Minimized)
            {
                this.windowActualWidth = this.Width;
            }
            if (state == WindowState.Normal && this.ActualWidth != this.windowActualWidth)
            {
                this.Width = this.windowActualWidth;
            }
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    new Action(() =>
                    {
                        System.Windows.Application.Current.MainWindow.UpdateLayout();
                    }));
        }

        /// <summary>
        /// Same Wait-cursor guard as the forgot-password link, without any colour change.
        /// </summary>
        private void Label_MouseEnter(object sender, MouseEventArgs e)
        {
            if (this.Cursor != System.Windows.Input.Cursors.Wait)
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Hand;
            }
        }

        private void Label_MouseLeave(object sender, MouseEventArgs e)
        {
            if (this.Cursor != System.Windows.Input.Cursors.Wait)
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// Opens the account login page with from=upg in the default browser. It reads the token
        /// from RPCSettings.ini and the topic keyed by the trimmed username. If any of these reads
        /// throws, the catch opens the same page, so the click always lands there unless the launch
        /// itself fails.
        /// </summary>
        private void UpgradeAccountBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                IniFile iniFile = new IniFile("RPCSettings.ini");
                string token = iniFile.Read("ViewerAT", "AT");
                string username = this.ini.Read("Username", "DesktopIconClick");
                string topic = iniFile.Read(username.Trim(), "AT");
                string op = "upgrade";
                string postData = HttpUtility.UrlEncode("token") + "=" + HttpUtility.UrlEncode(token) + "&" +
                    HttpUtility.UrlEncode("topic") + "=" + HttpUtility.UrlEncode(topic) + "&" +
                    HttpUtility.UrlEncode("op") + "=" + HttpUtility.UrlEncode(op);
                Process.Start("https://www.viewerservice.example/rpcnew/login?from=upg");
            }
            catch (Exception)
            {
                Process.Start("https://www.viewerservice.example/rpcnew/login?from=upg");
            }
        }

        /// <summary>
        /// Enter in a host key box acts on the row bound to the focused element. A BlockMessage of
        /// "1" shrinks the row to height 32 and shows the suspension text instead of connecting.
        /// Any other value calls ConnectFunction.
        /// </summary>
        private void HostKeyBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                e.Handled = true;
                GroupListDataModel result = null;
                result = (e.OriginalSource as FrameworkElement).DataContext as GroupListDataModel;

                if (result != null)
                {
                    if (result.BlockMessage != "1")
                    {
                        this.ConnectFunction(result);
                    }
                    else
                    {
                        result.GridHeight = 32;
                        result.ShowErrorHostKey = Visibility.Visible;
                        result.ErrorHostKey = "Your account has been suspended. Contact Admin.";
                    }
                }
                else
                {
                    RPCSuiteLog.WriteLogFile("Selected HostItem null / empty");
                }
            }
        }

        /// <summary>
        /// A click anywhere clears the window context menu, hides both help balloons and resets
        /// their visibility flags. Both dropdowns are closed unless Intellisense is set, and in
        /// that case the flag is consumed so the next click closes them. Marking the event handled
        /// stops it from bubbling further.
        /// </summary>
        private void MainScreen_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.ContextMenu = null;
            if (this.BalloonUp != null)
            {
                this.BalloonUp.Hide();
                balloonVisFlagHelp1 = false;
            }
            if (this.BalloonDown != null)
            {
                this.BalloonDown.Hide();
                balloonVisFlagHelp2 = false;
            }
            if (!Intellisense)
            {
                if (this.SessionIDIntellisense.Visibility == Visibility.Visible)
                {
                    this.SessionIDIntellisense.Visibility = Visibility.Collapsed;
                }
                if (this.UsernameIntellisense.Visibility == Visibility.Visible)
                {
                    this.UsernameIntellisense.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                Intellisense = false;
            }
            e.Handled = true;
        }

        /// <summary>
        /// GotFocus is a routed event that bubbles up from child controls, so focusing any child
        /// hides the balloons and applies the same one-shot Intellisense rule as a mouse click. The
        /// context menu is left in place here.
        /// </summary>
        private void MainScreen_GotFocus(object sender, RoutedEventArgs e)
        {
            if (this.BalloonUp != null)
            {
                this.BalloonUp.Hide();
                balloonVisFlagHelp1 = false;
            }
            if (this.BalloonDown != null)
            {
                this.BalloonDown.Hide();
                balloonVisFlagHelp2 = false;
            }
            if (!Intellisense)
            {
                if (this.SessionIDIntellisense.Visibility == Visibility.Visible)
                {
                    this.SessionIDIntellisense.Visibility = Visibility.Collapsed;
                }
                if (this.UsernameIntellisense.Visibility == Visibility.Visible)
                {
                    this.UsernameIntellisense.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                Intellisense = false;
            }
        }

        /// <summary>
        /// Losing focus hides only the balloons. The dropdowns and the Intellisense flag are left
        /// unchanged.
        /// </summary>
        private void MainScreen_LostFocus(object sender, RoutedEventArgs e)
        {
            if (this.BalloonUp != null)
            {
                this.BalloonUp.Hide();
                balloonVisFlagHelp1 = false;
            }
            if (this.BalloonDown != null)
            {
                this.BalloonDown.Hide();
                balloonVisFlagHelp2 = false;
            }
        }
    }
}
