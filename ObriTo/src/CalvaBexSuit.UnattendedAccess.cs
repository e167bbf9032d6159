/*
 * Turns off always-on (unattended) remote access for this host, and provides the helpers for HTTP
 * POST, proxy credentials, broker address lookup and the status indicator. The disable method
 * keeps its state in the ini settings (ServiceType, ServiceStarted, InSession, Login, the personal
 * key) and tells other processes through named Global\ wait handles. Each settings value is
 * written before its event is set, so a listener that wakes on the event reads the new value. The
 * method also restarts a fixed set of background listener threads whose fields live on the window,
 * and finishes by setting the red Disconnected status, the tray icon and the layout.
 */
namespace ObriTo
{
    using ObriTo.Common;
    using System;
    using System.ComponentModel;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media.Imaging;

    public partial class CalvaBexSuit : Window, INotifyPropertyChanged, IComponentConnector, IStyleConnector
    {
        #region Private Methods

        /// <summary>
        /// Helps to disable un attended access
        /// </summary>
        /// <param name="suppressMessage"></param>
        /// <param name="refresh"></param>
        private void DisableUnAttendedAccess(bool suppressMessage = false, bool refresh = true)
        {
            // The three branches are tested in order: OverRide_AlwayaON_Disable switches to
            // one-time access, Logout_AlwaysON_Disable handles a logout, and otherwise a plain
            // disable runs. When both flags are set only the first branch runs. In every branch,
            // suppressMessage set to true skips the confirmation dialog, and a declined dialog
            // leaves all state unchanged.
            if (this.OverRide_AlwayaON_Disable)
            {
                // Only this branch uses ShowMsgBoxWithNote, which takes the extra "1" argument.
                // The `||` short-circuits, so with suppressMessage true no dialog is built at all.
                if (suppressMessage || CommonUtilityFunctions.ShowMsgBoxWithNote(this, "This computer is currently configured for Always-ON Remote Access. Do you wish to disable this and enable One-Time Remote Access?", "1", 3, "CalvaBex Confirmation"))
                {
                    // The JSON payload carries an empty wol value. It is stored under "WOL
                    // Updated" in the section named after the DesktopIconClick username, and is
                    // written before the event below is signalled so that the listener reads the
                    // new payload.
                    string wolupdate = "{\"message_type\":\"HOST_DETAILS_UPDATE\",\"details\":{\"wol\":\"" + "" + "\"}}";
                    this.ini.Write("WOL Updated", wolupdate, this.ini.Read("Username", "DesktopIconClick"));

                    // A name with the Global\ prefix makes the event visible across sessions. With
                    // ManualReset it stays signalled after Set until something resets it, and this
                    // method never resets it.
                    EventWaitHandle m_rpcWolValUpChange = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\RPCWolUpdate");  /*WOl*/
                    m_rpcWolValUpChange.Set();

                    RPCSuiteLog.WriteLogFile("WOL Disabled on host disable");
                    // Blocks the calling thread for one second after the WOL signal and before the
                    // UI and service state change.
                    Thread.Sleep(1000);
                    this.OnlineGridExpanded = false;
                    // The wait cursor applies to the whole application while the rest of the
                    // disable runs.
                    Mouse.OverrideCursor = Cursors.Wait;
                    RPCSuiteLog.WriteLogFile("SERVICE STOPPED AT START ENABLE REMOTE ACCESS - supressed: " + suppressMessage.ToString());
                    // In this branch, ServiceStarted is cleared and the balloon is closed only
                    // when the host is not in a session (InSession other than "1" after trimming).
                    // The other two branches test ServiceType "3" instead.
                    if (!(this.ini.Read("InSession", "General Settings").Trim() == "1"/*in session*/))
                    {
                        this.ini.Write("ServiceStarted", "0", "General Settings");
                        if (this.BallonPopUp != null)
                        {
                            // The field is nulled after Close so that later null checks see no
                            // open popup and do not close the same popup twice.
                            this.BallonPopUp.Close();
                            this.BallonPopUp = (ToastPopUp_New)null;
                        }
                    }
                    // Takes the setup button content from resource ID17. UpdateStatusMessage uses
                    // ID18 for the running, non-instant case.
                    this.SetupUAccessContent = Properties.Resources.ID17;
                    if (this.notifyIcon != null)
                    {
                        // Puts the tray icon into state 0 whenever a tray icon exists.
                        this.notifyIcon.UpdateNotifyIcon(0);
                    }

                    // The refresh thread is restarted only when Login is "true" and the trimmed
                    // ServiceType is neither "2" nor "3". For example, Login "true" with
                    // ServiceType "1" restarts it, while ServiceType "3" leaves the old thread as
                    // it is.
                    if (this.ini.Read("Login", "DesktopIconClick") == "true" && this.ini.Read("ServiceType", "General Settings").Trim() != "2" && this.ini.Read("ServiceType", "General Settings").Trim() != "3")
                    {
                        // Every listener below follows the same steps: abort the thread held in
                        // the field if it is still alive, create a new STA thread on the handler,
                        // store it in the field and start it. Keeping the latest thread in the
                        // field is what lets the next call abort it.
                        if (this.SuiteWebsocketForRefreshThread != null && this.SuiteWebsocketForRefreshThread.IsAlive)
                            this.SuiteWebsocketForRefreshThread.Abort();
                        this.SuiteWebsocketForRefreshThread = new Thread(new ThreadStart(this.StartNewWesockAutoRefresh));
                        this.SuiteWebsocketForRefreshThread.SetApartmentState(ApartmentState.STA);
                        this.SuiteWebsocketForRefreshThread.Start();
                    }

                    // The remove-host listener is restarted for every role, unlike the
                    // personal-key and group listeners.
                    if (RemoveHostReceiveEventthread != null && RemoveHostReceiveEventthread.IsAlive)
                        this.RemoveHostReceiveEventthread.Abort();
                    this.RemoveHostReceiveEventthread = new Thread(new ThreadStart(this.RemoveHostReceiveEvent));
                    this.RemoveHostReceiveEventthread.SetApartmentState(ApartmentState.STA);
                    this.RemoveHostReceiveEventthread.Start();

                    // The personal-key listener runs only for super admins.
                    if (App.IsSuperAdmin)
                    {
                        /*Personalkey*/
                        if (ChangePersonalKeyEventThread != null && ChangePersonalKeyEventThread.IsAlive)
                            this.ChangePersonalKeyEventThread.Abort();
                        this.ChangePersonalKeyEventThread = new Thread(new ThreadStart(this.WaitForPersonalKeyChangeEvent));
                        this.ChangePersonalKeyEventThread.SetApartmentState(ApartmentState.STA);
                        this.ChangePersonalKeyEventThread.Start();
                        /*Personalkey*/
                    }
                    // The end-session listener is restarted in all three branches.
                    if (this.EndSessionReceiveEventthread != null && this.EndSessionReceiveEventthread.IsAlive)
                        this.EndSessionReceiveEventthread.Abort();
                    this.EndSessionReceiveEventthread = new Thread(new ThreadStart(this.EndSessionReceiveEvent));
                    this.EndSessionReceiveEventthread.SetApartmentState(ApartmentState.STA);
                    this.EndSessionReceiveEventthread.Start();

                    if (RenameEmailEventthread != null && RenameEmailEventthread.IsAlive)
                        this.RenameEmailEventthread.Abort();
                    this.RenameEmailEventthread = new Thread(new ThreadStart(this.RenameMailEvent));
                    this.RenameEmailEventthread.SetApartmentState(ApartmentState.STA);
                    this.RenameEmailEventthread.Start();

                    if (RemoveEmailEventthread != null && RemoveEmailEventthread.IsAlive)
                        this.RemoveEmailEventthread.Abort();
                    this.RemoveEmailEventthread = new Thread(new ThreadStart(this.RemoveMailEvent));
                    this.RemoveEmailEventthread.SetApartmentState(ApartmentState.STA);
                    this.RemoveEmailEventthread.Start();

                    // The group listeners and the personal-key reset apply only when the role is
                    // not a plain user.
                    if (!App.IsUser)
                    {
                        /*Group*/
                        if (DeleteGroupEventThread != null && DeleteGroupEventThread.IsAlive)
                            this.DeleteGroupEventThread.Abort();
                        this.DeleteGroupEventThread = new Thread(new ThreadStart(this.DeleteGroupBroadcastEvent));
                        this.DeleteGroupEventThread.SetApartmentState(ApartmentState.STA);
                        this.DeleteGroupEventThread.Start();

                        if (AddGroupEventThread != null && AddGroupEventThread.IsAlive)
                            this.AddGroupEventThread.Abort();
                        this.AddGroupEventThread = new Thread(new ThreadStart(this.AddGroupBroadcastEvent));
                        this.AddGroupEventThread.SetApartmentState(ApartmentState.STA);
                        this.AddGroupEventThread.Start();

                        if (RenameGroupEventThread != null && RenameGroupEventThread.IsAlive)
                            this.RenameGroupEventThread.Abort();
                        this.RenameGroupEventThread = new Thread(new ThreadStart(this.RenameGroupBroadcastEvent));
                        this.RenameGroupEventThread.SetApartmentState(ApartmentState.STA);
                        this.RenameGroupEventThread.Start();
                        /*Group*/

                        String username = ini.Read("Username", "RegSettings");//registry will have only one username always
                        // A HostPT that is empty or has fewer than 4 characters skips the reset
                        // here, so Substring(0, 4) cannot throw.
                        String strPT = ini.Read("HostPT", username);//HostPT is personal key
                        if (!String.IsNullOrEmpty(strPT) && strPT.Length >= 4)
                        {
                            // strIsDefaultkey is overwritten with "1" before it is used, so
                            // IsDefaultkey is always written as "1". The new access key is the
                            // first four characters of HostPT. For example, "ABCD9876" gives
                            // "ABCD".
                            String strIsDefaultkey = "0";
                            string keyString = strPT.Substring(0, 4);
                            strIsDefaultkey = "1";
                            this.ini.Write("IsDefaultkey", strIsDefaultkey, "RegSettings");
                            // The four-character key is stored only in the form returned by
                            // AesHostKeyEncrypt, under "Access Password".
                            String strValue = RPCRegitryAPIs.AesHostKeyEncrypt(keyString);
                            this.ini.Write("Access Password", strValue, "RegSettings");
                            // Set after the password write, so the process that waits on
                            // RPCChangeSelfPKey sees the new value.
                            EventWaitHandle evtPkeyChange = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\RPCChangeSelfPKey");
                            evtPkeyChange.Set();
                        }
                    }

                    // These lines touch WPF elements, which must be accessed from the thread that
                    // owns them, so this method has to run on the window's dispatcher thread.
                    this.RpcHostStatusColor = Red;
                    StatusMessageText.Text = "Disconnected";
                    StatusMessageImage.Source = new BitmapImage(new Uri("/Resources/Disconnected.png", UriKind.Relative));

                    RPCSuiteLog.WriteLogFile(" RPCSuite : CalvaBex : Disabled");
                    // SetEventForDisable runs on its own STA thread. No field keeps that thread,
                    // so later calls cannot abort it.
                    Thread ThreadObj = new Thread(new ThreadStart(SetEventForDisable));
                    ThreadObj.SetApartmentState(ApartmentState.STA);
                    ThreadObj.Start();

                    // A second one-second pause comes before the optional XAML refresh.
                    Thread.Sleep(1000);
                    if (refresh)
                    {
                        // Callers pass refresh false to skip the general refresh. Status text,
                        // tray and layout are still updated.
                        GeneralRefreshForXaml();
                    }
                    // The layout reset hides the blank-screen border and the display-driver
                    // control and moves WLBorder to a 160 top margin.
                    BlankHostScreenBorder.Visibility = Visibility.Collapsed;
                    InstallDisplayDriver.Visibility = Visibility.Hidden;
                    WLBorder.Margin = new Thickness(20, 160, 20, 0);

                    // Any exception while updating the checkbox or tray icon is swallowed, so the
                    // disable still completes.
                    try
                    {
                        this.ShowHidechkBox.IsEnabled = true;
                        String minimizeTray = ini.Read("MinimizeTray", "General Settings");
                        if (notifyIcon != null)
                        {
                            // Only the exact value "1" hides the tray icon. Any other value,
                            // including an empty or missing setting, shows it.
                            if (minimizeTray == "1")
                            {
                                this.notifyIcon.HideNotifyIcon();
                            }
                            else
                            {
                                this.notifyIcon.ShowNotifyIcon();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            else if (this.Logout_AlwaysON_Disable)
            {
                // The logout branch asks through ShowMsgBox without the note argument. The same
                // `||` short-circuit applies.
                if (suppressMessage || CommonUtilityFunctions.ShowMsgBox(this, "Logging out from your account will disable Always-ON Remote Access on this machine. Do you wish to continue?", 3, "CalvaBex Confirmation"))
                {
                    //####### Sending disable to backend.
                    try
                    {
                        // Login is written as "false" before anything else in this branch. Because
                        // of that, the Login == "true" test further down fails, so this branch
                        // normally does not restart the websocket refresh thread. A failure in the
                        // email alert is swallowed after Login is already written.
                        this.ini.Write("Login", "false", "DesktopIconClick"); //this is mandatory to stop auto-refreshing
                        string strDesc = ini.Read("Host Description", "RegSettings");
                        SendDisabledEmailAlert(strDesc);
                    }
                    catch (Exception)
                    {
                    }

                    // In this branch the personal key is reset before the WOL update. The other
                    // two branches do it after restarting the listener threads.
                    if (!App.IsUser)
                    {
                        string username = ini.Read("Username", "RegSettings");//registry will have only one username always
                        string strPT = ini.Read("HostPT", username);//HostPT is personal key
                        // An empty personal key, or one shorter than 4 characters, skips the reset
                        // here, so Substring cannot throw.
                        if (!String.IsNullOrEmpty(strPT) && strPT.Length >= 4)
                        {
                            // As above, IsDefaultkey always ends up as "1", and only the first
                            // four characters of HostPT are encrypted into "Access Password".
                            String strIsDefaultkey = "0";
                            string keyString = strPT.Substring(0, 4);
                            strIsDefaultkey = "1";
                            this.ini.Write("IsDefaultkey", strIsDefaultkey, "RegSettings");
                            String strValue = RPCRegitryAPIs.AesHostKeyEncrypt(keyString);
                            this.ini.Write("Access Password", strValue, "RegSettings");
                            EventWaitHandle evtPkeyChange = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\RPCChangeSelfPKey");
                            evtPkeyChange.Set();
                        }
                    }

                    // This is the same empty-WOL payload and signal as in the first branch,
                    // written before the event is set.
                    string wolupdate = "{\"message_type\":\"HOST_DETAILS_UPDATE\",\"details\":{\"wol\":\"" + "" + "\"}}";
                    this.ini.Write("WOL Updated", wolupdate, this.ini.Read("Username", "DesktopIconClick"));

                    EventWaitHandle m_rpcWolValUpChange = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\RPCWolUpdate");  /*WOl*/
                    m_rpcWolValUpChange.Set();

                    RPCSuiteLog.WriteLogFile("WOL Disabled on host disable");
                    // One-second pause after the WOL signal, matching the other branches.
                    Thread.Sleep(1000);
                    this.OnlineGridExpanded = false;
                    Mouse.OverrideCursor = Cursors.Wait;
                    RPCSuiteLog.WriteLogFile("SERVICE STOPPED AT START ENABLE REMOTE ACCESS - supressed: " + suppressMessage.ToString());
                    // Unless the trimmed ServiceType is "3", ServiceStarted is cleared and the
                    // balloon is closed. When it is "3", ServiceType is rewritten to "1" and
                    // ServiceStarted is left untouched.
                    if (!(this.ini.Read("ServiceType", "General Settings").Trim() == "3"))
                    {
                        this.ini.Write("ServiceStarted", "0", "General Settings");
                        if (this.BallonPopUp != null)
                        {
                            this.BallonPopUp.Close();
                            this.BallonPopUp = (ToastPopUp_New)null;
                        }
                    }
                    else this.ini.Write("ServiceType", "1", "General Settings");
                    this.SetupUAccessContent = Properties.Resources.ID17;
                    // Only the logout branch sets EnableInstantAccess here. The other branches
                    // leave it to later status updates.
                    this.EnableInstantAccess = true;
                    if (this.notifyIcon != null)
                    {
                        this.notifyIcon.UpdateNotifyIcon(0);
                    }

                    // Login was written as "false" at the top of this branch, so this condition
                    // normally fails here.
                    if (this.ini.Read("Login", "DesktopIconClick") == "true" && this.ini.Read("ServiceType", "General Settings").Trim() != "2" && this.ini.Read("ServiceType", "General Settings").Trim() != "3")
                    {
                        if (this.SuiteWebsocketForRefreshThread != null && this.SuiteWebsocketForRefreshThread.IsAlive)
                            this.SuiteWebsocketForRefreshThread.Abort();
                        this.SuiteWebsocketForRefreshThread = new Thread(new ThreadStart(this.StartNewWesockAutoRefresh));
                        this.SuiteWebsocketForRefreshThread.SetApartmentState(ApartmentState.STA);
                        this.SuiteWebsocketForRefreshThread.Start();
                    }

                    // The listener restarts follow the same abort-then-start pattern as the first
                    // branch.
                    if (RemoveHostReceiveEventthread != null && RemoveHostReceiveEventthread.IsAlive)
                        this.RemoveHostReceiveEventthread.Abort();
                    this.RemoveHostReceiveEventthread = new Thread(new ThreadStart(this.RemoveHostReceiveEvent));
                    this.RemoveHostReceiveEventthread.SetApartmentState(ApartmentState.STA);
                    this.RemoveHostReceiveEventthread.Start();

                    if (RenameEmailEventthread != null && RenameEmailEventthread.IsAlive)
                        this.RenameEmailEventthread.Abort();
                    this.RenameEmailEventthread = new Thread(new ThreadStart(this.RenameMailEvent));
                    this.RenameEmailEventthread.SetApartmentState(ApartmentState.STA);
                    this.RenameEmailEventthread.Start();

                    if (RemoveEmailEventthread != null && RemoveEmailEventthread.IsAlive)
                        this.RemoveEmailEventthread.Abort();
                    this.RemoveEmailEventthread = new Thread(new ThreadStart(this.RemoveMailEvent));
                    this.RemoveEmailEventthread.SetApartmentState(ApartmentState.STA);
                    this.RemoveEmailEventthread.Start();

                    // The personal-key listener is again limited to super admins.
                    if (App.IsSuperAdmin)
                    {
                        /*Personalkey*/
                        if (ChangePersonalKeyEventThread != null && ChangePersonalKeyEventThread.IsAlive)
                            this.ChangePersonalKeyEventThread.Abort();
                        this.ChangePersonalKeyEventThread = new Thread(new ThreadStart(this.WaitForPersonalKeyChangeEvent));
                        this.ChangePersonalKeyEventThread.SetApartmentState(ApartmentState.STA);
                        this.ChangePersonalKeyEventThread.Start();
                        /*Personalkey*/
                    }
                    if (this.EndSessionReceiveEventthread != null && this.EndSessionReceiveEventthread.IsAlive)
                        this.EndSessionReceiveEventthread.Abort();
                    this.EndSessionReceiveEventthread = new Thread(new ThreadStart(this.EndSessionReceiveEvent));
                    this.EndSessionReceiveEventthread.SetApartmentState(ApartmentState.STA);
                    this.EndSessionReceiveEventthread.Start();

                    // The rename-host listener is restarted in the logout and plain-disable
                    // branches but not in the one-time-access branch.
                    if (this.RenameReceiveEventthread != null && this.RenameReceiveEventthread.IsAlive)
                        this.RenameReceiveEventthread.Abort();
                    this.RenameReceiveEventthread = new Thread(new ThreadStart(this.RenameHostReceiveEvent));
                    this.RenameReceiveEventthread.SetApartmentState(ApartmentState.STA);
                    this.RenameReceiveEventthread.Start();

                    // Group listeners only for non-user roles. This branch has already done its
                    // key reset above, so no reset follows here.
                    if (!App.IsUser)
                    {
                        /*Group*/
                        if (DeleteGroupEventThread != null && DeleteGroupEventThread.IsAlive)
                            this.DeleteGroupEventThread.Abort();
                        this.DeleteGroupEventThread = new Thread(new ThreadStart(this.DeleteGroupBroadcastEvent));
                        this.DeleteGroupEventThread.SetApartmentState(ApartmentState.STA);
                        this.DeleteGroupEventThread.Start();

                        if (AddGroupEventThread != null && AddGroupEventThread.IsAlive)
                            this.AddGroupEventThread.Abort();
                        this.AddGroupEventThread = new Thread(new ThreadStart(this.AddGroupBroadcastEvent));
                        this.AddGroupEventThread.SetApartmentState(ApartmentState.STA);
                        this.AddGroupEventThread.Start();

                        if (RenameGroupEventThread != null && RenameGroupEventThread.IsAlive)
                            this.RenameGroupEventThread.Abort();
                        this.RenameGroupEventThread = new Thread(new ThreadStart(this.RenameGroupBroadcastEvent));
                        this.RenameGroupEventThread.SetApartmentState(ApartmentState.STA);
                        this.RenameGroupEventThread.Start();
                        /*Group*/
                    }

                    // The status changes to red and Disconnected before SetEventForDisable is
                    // signalled on a separate thread.
                    this.RpcHostStatusColor = Red;
                    StatusMessageText.Text = "Disconnected";
                    StatusMessageImage.Source = new BitmapImage(new Uri("/Resources/Disconnected.png", UriKind.Relative));

                    RPCSuiteLog.WriteLogFile(" RPCSuite : CalvaBex : Disabled");
                    Thread ThreadObj = new Thread(new ThreadStart(SetEventForDisable));
                    ThreadObj.SetApartmentState(ApartmentState.STA);
                    ThreadObj.Start();

                    // Here the tray update runs before the pause and refresh, which is the reverse
                    // of the first branch.
                    try
                    {
                        this.ShowHidechkBox.IsEnabled = true;
                        String minimizeTray = ini.Read("MinimizeTray", "General Settings");
                        if (notifyIcon != null)
                        {
                            if (minimizeTray == "1")
                            {
                                this.notifyIcon.HideNotifyIcon();
                            }
                            else
                            {
                                this.notifyIcon.ShowNotifyIcon();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // One-second pause before the optional general refresh.
                    Thread.Sleep(1000);
                    if (refresh)
                    {
                        GeneralRefreshForXaml();
                    }
                    BlankHostScreenBorder.Visibility = Visibility.Collapsed;
                    InstallDisplayDriver.Visibility = Visibility.Hidden;
                    WLBorder.Margin = new Thickness(20, 160, 20, 0);

                    // After logout, both one-time access grids are hidden.
                    OneTimeRPCGrid.Visibility = Visibility.Collapsed;
                    ConnectOneTimeRPCGrid.Visibility = Visibility.Collapsed;
                    // AlwaysOnRPCGrid is widened to span three columns to fill the space left by
                    // the hidden grids.
                    Grid.SetColumnSpan(AlwaysOnRPCGrid, 3);
                }
            }
            else if (suppressMessage || CommonUtilityFunctions.ShowMsgBox(this, "Are you sure you want to disable Always-ON Remote Access on this machine?", 3, "CalvaBex Confirmation"))
            {
                //####### Sending disable to backend.
                string strDesc = "";
                // A failure reading the description or sending the disabled alert is swallowed,
                // and the disable continues.
                try
                {
                    strDesc = ini.Read("Host Description", "RegSettings");
                    SendDisabledEmailAlert(strDesc);
                }
                catch (Exception)
                {
                }

                // The plain-disable branch writes the same empty-WOL payload and event as the
                // other two branches.
                string wolupdate = "{\"message_type\":\"HOST_DETAILS_UPDATE\",\"details\":{\"wol\":\"" + "" + "\"}}";
                this.ini.Write("WOL Updated", wolupdate, this.ini.Read("Username", "DesktopIconClick"));

                EventWaitHandle m_rpcWolValUpChange = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\RPCWolUpdate");  /*WOl*/
                m_rpcWolValUpChange.Set();

                RPCSuiteLog.WriteLogFile("WOL Disabled on host disable");
                Thread.Sleep(1000);
                this.OnlineGridExpanded = false;
                Mouse.OverrideCursor = Cursors.Wait;
                RPCSuiteLog.WriteLogFile("SERVICE STOPPED AT START ENABLE REMOTE ACCESS - supressed: " + suppressMessage.ToString());
                // As in the logout branch, ServiceStarted is cleared and the balloon is closed
                // unless the trimmed ServiceType is "3".
                if (!(this.ini.Read("ServiceType", "General Settings").Trim() == "3"))
                {
                    this.ini.Write("ServiceStarted", "0", "General Settings");
                    if (this.BallonPopUp != null)
                    {
                        this.BallonPopUp.Close();
                        this.BallonPopUp = (ToastPopUp_New)null;
                    }
                }
                // The three checks run in order, and each one reads ServiceType again: "1" becomes
                // "0", "2" becomes "0" and "3" becomes "1". Any other value is left as it is.
                // Because the "1" check comes first, a "3" that was rewritten to "1" is not
                // reduced further to "0".
                if (this.ini.Read("ServiceType", "General Settings").Trim() == "1")
                {
                    this.ini.Write("ServiceType", "0", "General Settings");
                    RPCSuiteLog.WriteLogFile("@@@@@@ Stopping Service 6");
                }
                // This check sees the value left by the step above, so a ServiceType that just
                // became "0" does not match.
                if (this.ini.Read("ServiceType", "General Settings").Trim() == "2")
                {
                    this.ini.Write("ServiceType", "0", "General Settings");
                    RPCSuiteLog.WriteLogFile("@@@@@@ Stopping Service 7");
                }
                // A "3" ends up as "1", which matches the rewrite done in the logout branch.
                if (this.ini.Read("ServiceType", "General Settings").Trim() == "3")
                {
                    this.ini.Write("ServiceType", "1", "General Settings");
                }
                // Uses the same ID17 setup content and tray state 0 as the other branches.
                this.SetupUAccessContent = Properties.Resources.ID17;
                if (this.notifyIcon != null)
                {
                    this.notifyIcon.UpdateNotifyIcon(0);
                }

                // An exception anywhere in the restarts, key reset, status or refresh is logged
                // and skips the remaining steps in this block. The layout reset after the catch
                // still runs.
                try
                {
                    // After the rewrite above, ServiceType is no longer "2" or "3", so this
                    // condition in effect depends only on Login being "true".
                    if (this.ini.Read("Login", "DesktopIconClick") == "true" && this.ini.Read("ServiceType", "General Settings").Trim() != "2" && this.ini.Read("ServiceType", "General Settings").Trim() != "3")
                    {
                        RPCSuiteLog.WriteLogFile("DisableUnAttendedAccess:Inside if loop ");
                        if (this.SuiteWebsocketForRefreshThread != null && this.SuiteWebsocketForRefreshThread.IsAlive)
                            this.SuiteWebsocketForRefreshThread.Abort();
                        this.SuiteWebsocketForRefreshThread = new Thread(new ThreadStart(this.StartNewWesockAutoRefresh));
                        this.SuiteWebsocketForRefreshThread.SetApartmentState(ApartmentState.STA);
                        this.SuiteWebsocketForRefreshThread.Start();
                    }

                    // The same abort-then-start listener restarts as in the other branches.
                    if (RemoveHostReceiveEventthread != null && RemoveHostReceiveEventthread.IsAlive)
                        this.RemoveHostReceiveEventthread.Abort();
                    this.RemoveHostReceiveEventthread = new Thread(new ThreadStart(this.RemoveHostReceiveEvent));
                    this.RemoveHostReceiveEventthread.SetApartmentState(ApartmentState.STA);
                    this.RemoveHostReceiveEventthread.Start();

                    if (RenameEmailEventthread != null && RenameEmailEventthread.IsAlive)
                        this.RenameEmailEventthread.Abort();
                    this.RenameEmailEventthread = new Thread(new ThreadStart(this.RenameMailEvent));
                    this.RenameEmailEventthread.SetApartmentState(ApartmentState.STA);
                    this.RenameEmailEventthread.Start();

                    if (RemoveEmailEventthread != null && RemoveEmailEventthread.IsAlive)
                        this.RemoveEmailEventthread.Abort();
                    this.RemoveEmailEventthread = new Thread(new ThreadStart(this.RemoveMailEvent));
                    this.RemoveEmailEventthread.SetApartmentState(ApartmentState.STA);
                    this.RemoveEmailEventthread.Start();

                    // Personal-key listener only for super admins.
                    if (App.IsSuperAdmin)
                    {
                        /*Personalkey*/
                        if (ChangePersonalKeyEventThread != null && ChangePersonalKeyEventThread.IsAlive)
                            this.ChangePersonalKeyEventThread.Abort();
                        this.ChangePersonalKeyEventThread = new Thread(new ThreadStart(this.WaitForPersonalKeyChangeEvent));
                        this.ChangePersonalKeyEventThread.SetApartmentState(ApartmentState.STA);
                        this.ChangePersonalKeyEventThread.Start();
                        /*Personalkey*/
                    }
                    if (this.EndSessionReceiveEventthread != null && this.EndSessionReceiveEventthread.IsAlive)
                        this.EndSessionReceiveEventthread.Abort();
                    this.EndSessionReceiveEventthread = new Thread(new ThreadStart(this.EndSessionReceiveEvent));
                    this.EndSessionReceiveEventthread.SetApartmentState(ApartmentState.STA);
                    this.EndSessionReceiveEventthread.Start();

                    // The rename-host listener, as in the logout branch.
                    if (this.RenameReceiveEventthread != null && this.RenameReceiveEventthread.IsAlive)
                        this.RenameReceiveEventthread.Abort();
                    this.RenameReceiveEventthread = new Thread(new ThreadStart(this.RenameHostReceiveEvent));
                    this.RenameReceiveEventthread.SetApartmentState(ApartmentState.STA);
                    this.RenameReceiveEventthread.Start();

                    // In this branch, the group listeners and the personal-key reset apply only to
                    // non-user roles.
                    if (!App.IsUser)
                    {
                        /*Group*/
                        if (DeleteGroupEventThread != null && DeleteGroupEventThread.IsAlive)
                            this.DeleteGroupEventThread.Abort();
                        this.DeleteGroupEventThread = new Thread(new ThreadStart(this.DeleteGroupBroadcastEvent));
                        this.DeleteGroupEventThread.SetApartmentState(ApartmentState.STA);
                        this.DeleteGroupEventThread.Start();

                        if (AddGroupEventThread != null && AddGroupEventThread.IsAlive)
                            this.AddGroupEventThread.Abort();
                        this.AddGroupEventThread = new Thread(new ThreadStart(this.AddGroupBroadcastEvent));
                        this.AddGroupEventThread.SetApartmentState(ApartmentState.STA);
                        this.AddGroupEventThread.Start();

                        if (RenameGroupEventThread != null && RenameGroupEventThread.IsAlive)
                            this.RenameGroupEventThread.Abort();
                        this.RenameGroupEventThread = new Thread(new ThreadStart(this.RenameGroupBroadcastEvent));
                        this.RenameGroupEventThread.SetApartmentState(ApartmentState.STA);
                        this.RenameGroupEventThread.Start();
                        /*Group*/

                        String username = ini.Read("Username", "RegSettings");//registry will have only one username always
                        // HostPT is read from the section named after the RegSettings username,
                        // not from a fixed section.
                        String strPT = ini.Read("HostPT", username);//HostPT is personal key
                        // A HostPT shorter than 4 characters skips the reset, so SendMessageToHost
                        // and the status update below still run.
                        if (!String.IsNullOrEmpty(strPT) && strPT.Length >= 4)
                        {
                            // IsDefaultkey is always written as "1" here too, and the first four
                            // characters of HostPT become the encrypted "Access Password" before
                            // the event is set.
                            String strIsDefaultkey = "0";
                            string keyString = strPT.Substring(0, 4);
                            strIsDefaultkey = "1";
                            this.ini.Write("IsDefaultkey", strIsDefaultkey, "RegSettings");
                            String strValue = RPCRegitryAPIs.AesHostKeyEncrypt(keyString);
                            this.ini.Write("Access Password", strValue, "RegSettings");
                            EventWaitHandle evtPkeyChange = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\RPCChangeSelfPKey");
                            evtPkeyChange.Set();
                        }
                    }
                    // Only the plain-disable branch starts the send-message-to-host listener.
                    if (SendMessageToHostEventthread != null && SendMessageToHostEventthread.IsAlive)
                        this.SendMessageToHostEventthread.Abort();
                    this.SendMessageToHostEventthread = new Thread(new ThreadStart(this.SendMessageToHostEvent));
                    this.SendMessageToHostEventthread.SetApartmentState(ApartmentState.STA);
                    this.SendMessageToHostEventthread.Start();

                    // Status goes to red and Disconnected, then SetEventForDisable runs on an
                    // untracked STA thread.
                    this.RpcHostStatusColor = Red;
                    StatusMessageText.Text = "Disconnected";
                    StatusMessageImage.Source = new BitmapImage(new Uri("/Resources/Disconnected.png", UriKind.Relative));

                    RPCSuiteLog.WriteLogFile(" RPCSuite : CalvaBex : Disabled");
                    Thread ThreadObj = new Thread(new ThreadStart(SetEventForDisable));
                    ThreadObj.SetApartmentState(ApartmentState.STA);
                    ThreadObj.Start();

                    // Tray and checkbox errors are swallowed, as in the other branches.
                    try
                    {
                        this.ShowHidechkBox.IsEnabled = true;
                        String minimizeTray = ini.Read("MinimizeTray", "General Settings");
                        if (notifyIcon != null)
                        {
                            if (minimizeTray == "1")
                            {
                                this.notifyIcon.HideNotifyIcon();
                            }
                            else
                            {
                                this.notifyIcon.ShowNotifyIcon();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // One-second pause, then the optional refresh inside the outer try.
                    Thread.Sleep(1000);
                    if (refresh)
                    {
                        GeneralRefreshForXaml();
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged. The method goes on to the layout reset
                    // below.
                    RPCSuiteLog.WriteLogFile("Exception in DisableUnAttendedAccess: " + ex.Message);
                }
                // Runs whether or not the try block above threw, so the layout always ends up
                // collapsed in this branch.
                BlankHostScreenBorder.Visibility = Visibility.Collapsed;
                InstallDisplayDriver.Visibility = Visibility.Hidden;
                WLBorder.Margin = new Thickness(20, 160, 20, 0);
            }
        }

        /// <summary>
        /// Helps to execute a given URL
        /// </summary>
        /// <param name="url"></param>
        /// <param name="result"></param>
        /// <param name="postData"></param>
        /// <returns></returns>
        private bool ExecuteURL(string url, ref string result, string postData)
        {
            // Returns true only for an HTTP 200 response whose body was read into result. Any
            // other status sets result to "NO INTERNET" and returns false. An exception returns
            // false and leaves result as the caller passed it.
            bool returnStatus = true;
            try
            {
                // ServicePointManager is process-wide, so this callback also applies to every
                // later HttpWebRequest in the process, not only this one.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                // The 12000 ms timeout covers GetRequestStream and GetResponse.
                request.Timeout = 12000;
                request.Method = "POST";
                // The request's default proxy gets credentials from settings. When the proxy type
                // is not "1" or "2", those credentials are the empty strings set just below.
                System.Net.IWebProxy wp = request.Proxy;
                string username = string.Empty;
                string password = string.Empty;
                this.GetProxyCredentials(ref username, ref password);
                RPCSuiteLog.WriteLogFile("Proxy : ExecuteURL : UserName = " + username);
                // The username is logged, and the password is not.
                wp.Credentials = new System.Net.NetworkCredential(username,password);
                request.Proxy = wp;

                // ASCII encoding turns any non-ASCII character into '?', one byte per character,
                // so ContentLength matches the byte count sent.
                byte[] postBytes = ASCIIEncoding.ASCII.GetBytes(postData);
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = postBytes.Length;
                // The user agent is AGENT with App.Version appended.
                request.UserAgent = AGENT + App.Version;
                System.IO.Stream requestStream = request.GetRequestStream();
                requestStream.Write(postBytes, 0, postBytes.Length);
                requestStream.Close();
                // HttpWebRequest throws WebException for error status codes such as 404 or 500, so
                // those cases reach the catch block rather than the else branch.
                System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse();

                // On the 200 path the body is read fully before the response and reader are
                // closed.
                if (response != null && response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    System.IO.StreamReader str = new System.IO.StreamReader(response.GetResponseStream());
                    result = str.ReadToEnd();
                    response.Close();
                    str.Close();
                }
                else
                {
                    // A non-200 response that did not throw is reported with the same "NO
                    // INTERNET" text that callers check for.
                    result = "NO INTERNET";
                    returnStatus = false;
                }
            }
            catch (Exception ex)
            {
                // The full exception text is logged, and result is not changed.
                returnStatus = false;
                RPCSuiteLog.WriteLogFile("exeption: @ ExecuteURL" + ex.ToString());
                return returnStatus;
            }
            return returnStatus;
        }

        /// <summary>
        /// To get proxy credentials
        /// </summary>
        /// <param name="Proxy_Uname"></param>
        /// <param name="Proxy_password"></param>
        public void GetProxyCredentials(ref string Proxy_Uname, ref string Proxy_password)
        {
            // Only proxytype "1" or "2" fills the credentials. For any other value, including a
            // missing setting, the ref arguments keep whatever the caller passed in.
            String proxysetting = ini.Read("proxytype", "Proxy Settings");
            if (proxysetting == "1" || proxysetting == "2")
            {
                Proxy_Uname = ini.Read("username", "Proxy Settings");
                Proxy_password = ini.Read("password", "Proxy Settings");
            }
        }

        /// <summary>
        /// Helps to get p2p server address
        /// </summary>
        public void GetP2PServerAddr(object threadParams)
        {
            // Asks the server for the P2P broker address and saves it to memory and to the
            // settings file.
            ServerCommunicator srvWrapper = new ServerCommunicator();
            string strResponse = "";
            if (srvWrapper != null)
            {
                srvWrapper.GetP2PServerAddress(ref strResponse);
                // A response containing "NO INTERNET" leaves m_p2pServerIPAddress and the settings
                // unchanged.
                if (!strResponse.Contains("NO INTERNET"))
                {
                    // Nothing changes unless "Success: " appears in the response.
                    int index = strResponse.IndexOf("Success: ");
                    if (index != -1)
                    {
                        // The offset 9 is the length of "Success: ". For example, "Success:
                        // node-a\n" gives "node-a\n", the newline becomes a space, and Trim leaves
                        // "node-a".
                        string res = strResponse.Substring(index + 9);
                        res = res.Replace('\n', ' ');
                        m_p2pServerIPAddress = res.Trim();
                        // This local IniFile hides the window's ini field, so the address is
                        // written into RPCSettings.INI under the Broker section.
                        IniFile ini = new IniFile("RPCSettings.INI");
                        if (ini != null)
                        {
                            ini.Write("IPAddress", m_p2pServerIPAddress, "Broker");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// To update status message
        /// </summary>
        private void UpdateStatusMessage()
        {
            // There are three outcomes. If the service is not running, the status is red,
            // Disconnected and instant access is on. If it is running with ServiceType "1", the
            // status is green or red by InSession and instant access is on. If it is running with
            // any other type, the secure status, ID18 content and instant access off are used.
            if (IsRPCServiceRunning())
            {
                // Unlike DisableUnAttendedAccess, this compares without Trim, so a stored " 1"
                // falls through to the secure, non-instant branch.
                if (ini.Read("ServiceType", "General Settings") == "1")
                {
                    // Only "1" counts as in session. Any other value shows Disconnected even
                    // though the service is running.
                    if (ini.Read("InSession", "General Settings") == "1"/*in session*/)
                    {
                        RpcHostStatusColor = Green;
                        StatusMessageText.Text = "Connected";
                        StatusMessageImage.Source = new BitmapImage(new Uri("/Resources/Connected.png", UriKind.Relative));
                    }
                    else
                    {
                        RpcHostStatusColor = Red;
                        StatusMessageText.Text = "Disconnected";
                        StatusMessageImage.Source = new BitmapImage(new Uri("/Resources/Disconnected.png", UriKind.Relative));
                    }
                    EnableInstantAccess = true;
                }
                else
                {
                    // Any running ServiceType other than exact "1", such as "2" or "3", marks
                    // unattended access as set up and turns instant access off.
                    RpcHostStatusColor = RTC;
                    StatusMessageText.Text = Properties.Resources.ID19;
                    StatusMessageImage.Source = new BitmapImage(new Uri("/Resources/secureicon.png", UriKind.Relative));
                    m_isUAccessSetup = true;

                    SetupUAccessContent = Properties.Resources.ID18;
                    EnableInstantAccess = false;
                }
            }
            else
            {
                // When the service is not running, the indicator is the same red Disconnected
                // state that DisableUnAttendedAccess sets.
                RpcHostStatusColor = Red;
                StatusMessageText.Text = "Disconnected";
                StatusMessageImage.Source = new BitmapImage(new Uri("/Resources/Disconnected.png", UriKind.Relative));
                EnableInstantAccess = true;
            }
        }

        #endregion Private Methods
    }
}
