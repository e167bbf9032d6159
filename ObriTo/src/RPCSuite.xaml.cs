/*
 * Keeps the remote-access window in step with signals from other processes: several methods here
 * are endless loops that block on named "Global\\" wait handles and react to host-list changes,
 * session start and end, tray show and hide requests, and leave-note requests. They share state
 * mostly through the ini settings store (sections such as "General Settings", "ConnectedMachine"
 * and a per-user section) and through window fields such as notifyIcon, BallonPopUp, stickyNote
 * and stickyNoteViewerName, with most window changes from listener threads passed through
 * Dispatcher. Session start records the viewer name that the leave-note listener later compares
 * notes against, and session end undoes the tray, toast and status changes that session start
 * made. The list-check methods choose the empty-list message and setup prompts for each list mode.
 * The remote-reboot handler works the other way: it writes a request to the ini store and then
 * sets a named event.
 */
using Microsoft.Win32;
using ObriTo;
using ObriTo.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Timers;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Timer = System.Timers.Timer;

namespace ObriTo
{
    public partial class CalvaBexSuit : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Waits on the manual-reset "Global\\RPCRefreshSuite" event and, on each wake, compares
        /// the signed-in user's host-list file with App.LastReadHostList. A changed list queues a
        /// full DoAutoRefresh on the UI thread, and an unchanged one rebuilds the group list for
        /// the current list mode. The loop ends only when the file reads "cancelled user" or the
        /// thread is aborted; other exceptions are logged and the loop waits again.
        /// </summary>
        private void ViewerAutoRefresh()
        {
            // Manual reset means the handle stays signalled after WaitOne returns. The finally
            // block resets it after each pass, so any Set that lands while a pass is still running
            // is cleared by that reset rather than causing another pass.
            EventWaitHandle eventWaitHandle =
                new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\RPCRefreshSuite");
            while (true)
            {
                try
                {
                    eventWaitHandle.WaitOne();
                    // continue still runs the finally block, so an ignored signal is reset and not
                    // seen again.
                    if (IgnoreAutoRefresh)
                    {
                        continue;
                    }

                    var userName = string.Empty;
                    // Refresh work happens only when the DesktopIconClick section records the
                    // login as the exact string "true"; otherwise the wake does nothing beyond the
                    // reset.
                    if (ini.Read("Login", "DesktopIconClick") == "true")
                    {
                        var latestHostList = string.Empty;
                        try
                        {
                            userName = ini.Read("Username", "DesktopIconClick");
                            if (!(string.IsNullOrEmpty(userName)))
                            {
                                // The host-list file is named after the Base64 of the UTF-8 user
                                // name, so a user name "ab" maps to App.dataPath + "YWI=.rpc".
                                var base64FileforUser = Convert.ToBase64String(Encoding.UTF8.GetBytes(userName));
                                if (File.Exists(App.dataPath + base64FileforUser + ".rpc"))
                                {
                                    var hostListbyUser = string.Empty;
                                    // Taking the shared CommonUtilityFunctions._lockObject keeps
                                    // this read from overlapping other code in the process that
                                    // locks the same object.
                                    lock (CommonUtilityFunctions._lockObject)
                                    {
                                        hostListbyUser = File.ReadAllText(App.dataPath + base64FileforUser + ".rpc");
                                    }

                                    // An empty file leaves latestHostList as string.Empty, which
                                    // is then compared like any other list text.
                                    if (!(string.IsNullOrEmpty(hostListbyUser)))
                                    {
                                        latestHostList = hostListbyUser;
                                    }
                                }
                                else
                                {
                                    RPCSuiteLog.WriteLogFile("File " + App.dataPath + base64FileforUser +
                                                             ".rpc not found");
                                }
                            }
                            else
                            {
                                RPCSuiteLog.WriteLogFile(".rpc file not found for [" + userName + "]");
                            }

                            // This marker text takes the place of the host list for a cancelled
                            // account. The handler runs on its own thread, and break leaves the
                            // loop for good, so this process does no further auto refreshes; the
                            // finally block still resets the handle.
                            if (latestHostList.Trim() == "cancelled user")
                            {
                                var _HandleIfAccountCancelled = new ThreadStart(HandleAccountCancelMsg);
                                var _HandlerThread = new Thread(_HandleIfAccountCancelled);
                                _HandlerThread.Start();
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            RPCSuiteLog.WriteLogFile("Exception reading new Host list: " + ex.Message);
                        }

                        // A missing, empty or unreadable file leaves latestHostList empty. Against
                        // a stored non-empty list that counts as a change, and the refresh below
                        // then records an empty LastReadHostList.
                        if (string.Compare(latestHostList.Trim(), App.LastReadHostList.Trim()) != 0)
                        {
                            // When preventDoubleRefresh is set, the refresh is not queued and the
                            // new list is not recorded, so the next signal compares against the
                            // same old list and tries again.
                            if (!preventDoubleRefresh)
                            {
                                RPCSuiteLog.WriteLogFile("Auto Refresh will be executed");
                                // latestHostList is declared inside the loop body, so this
                                // delegate captures this pass's value even though it runs later on
                                // the UI thread.
                                Dispatcher.BeginInvoke(DispatcherPriority.DataBind, (Delegate)(Action) delegate
                                {
                                    // IgnoreAutoRefresh is checked again because it can change
                                    // between queueing and running. When it is set, the stored
                                    // list is left alone and only the cursor is reset.
                                    if (!IgnoreAutoRefresh)
                                    {
                                        Cursor = Cursors.Wait;
                                        DoAutoRefresh();
                                        if (latestHostList.Trim() != "No Hosts")
                                        {
                                            // LastReadHostList is updated only after DoAutoRefresh
                                            // returns, so a refresh that throws leaves the old
                                            // value and the next signal sees the change again.
                                            App.LastReadHostList = latestHostList.Trim();
                                        }
                                        else
                                        {
                                            // The "No Hosts" marker is not kept as text;
                                            // LastReadHostList instead receives a host_details
                                            // JSON message with an empty array.
                                            App.LastReadHostList = "{\"type\":\"host_details\",\"host_details\":[]}";
                                        }
                                    }

                                    Cursor = Cursors.Arrow;
                                });
                            }
                        }
                        else
                        {
                            try
                            {
                                // An unchanged list still rebuilds the group and host collections
                                // from FetchGroupsWithHostList and filters them again for the list
                                // mode saved under "List" in General Settings.
                                lstGroupNameID = FetchGroupsWithHostList(Username);
                                if (ini.Read("List", "General Settings") == "0")
                                {
                                    // In mode "0" with a search term active, the search list is
                                    // rebuilt on the UI thread; without one, getGroups2 runs here
                                    // with an empty status filter.
                                    if (!string.IsNullOrEmpty(Searchtext))
                                    {
                                        Dispatcher.BeginInvoke(DispatcherPriority.DataBind, (Delegate)(Action)delegate
                                        {
                                            UpdateOptimizedSerachList();
                                        });
                                    }
                                    else
                                    {
                                        Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "");
                                    }

                                    // DisplayUIThread runs on a new STA thread with the title of
                                    // the current mode; WPF needs an STA apartment for any window
                                    // objects that thread creates.
                                    var GetRPC_UI_Thread = new Thread((ThreadStart)delegate
                                    {
                                        DisplayUIThread("Always-ON Remote Access");
                                    });

                                    GetRPC_UI_Thread.SetApartmentState(ApartmentState.STA);
                                    GetRPC_UI_Thread.Start();
                                }
                                else if (ini.Read("List", "General Settings") == "1")
                                {
                                    // Mode "1" passes "1" as the getGroups2 filter and mode "2"
                                    // passes "2", but mode "3" passes "0", so for the offline list
                                    // the mode number and the filter value differ.
                                    Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "1");

                                    var GetRPC_UI_Thread = new Thread((ThreadStart)delegate
                                    {
                                        DisplayUIThread("Online Computers");
                                    });

                                    GetRPC_UI_Thread.SetApartmentState(ApartmentState.STA);
                                    GetRPC_UI_Thread.Start();
                                }
                                else if (ini.Read("List", "General Settings") == "2")
                                {
                                    Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "2");

                                    var GetRPC_UI_Thread = new Thread((ThreadStart)delegate
                                    {
                                        DisplayUIThread("In Session Computers");
                                    });

                                    GetRPC_UI_Thread.SetApartmentState(ApartmentState.STA);
                                    GetRPC_UI_Thread.Start();
                                }
                                else if (ini.Read("List", "General Settings") == "3")
                                {
                                    Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "0");

                                    var GetRPC_UI_Thread = new Thread((ThreadStart)delegate
                                    {
                                        DisplayUIThread("Offline Computers");
                                    });

                                    GetRPC_UI_Thread.SetApartmentState(ApartmentState.STA);
                                    GetRPC_UI_Thread.Start();
                                }

                                // Reached for any mode value, including one that matches none of
                                // the branches above. Its own catch keeps an expansion failure
                                // from being logged as a ViewerAutoRefresh failure.
                                try
                                {
                                    if (isExpandFirstTime)
                                    {
                                        ExpandRecentlyAccessdGroup();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    RPCSuiteLog.WriteLogFile("Exception @ ExpandRecentlyAccessdGroup [" + ex.ToString() +
                                                             "]");
                                }

                            }
                            catch (Exception ex)
                            {
                                RPCSuiteLog.WriteLogFile("Exception @ ViewerAutoRefresh: [" + ex.ToString() + "]");
                            }
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    // An abort ends the loop; the finally block still resets the handle on the way
                    // out.
                    break;
                }
                catch (Exception ex)
                {
                    // Other failures, including ones from WaitOne itself, are logged and the loop
                    // goes back to waiting.
                    RPCSuiteLog.WriteLogFile("Error at waitone() for AutoRefreshEvent: " + ex.Message);
                }
                finally
                {
                    eventWaitHandle.Reset();
                }
            }
        }
        /// <summary>
        /// Waits on the auto-reset "Global\\RPCSessionStart" event. Each signal clears CloseInstant
        /// and switches the tray and status bar to the connected look synchronously on the UI
        /// thread. It then hands the slower work to a fresh thread so the listener can go back to
        /// waiting: launching RpcDND_Console.exe, polling the ini for the viewer name, and showing
        /// the toast or the tray menu items.
        /// </summary>
        private void HostGoingToInsession()
        {
            // Auto reset releases one waiter per Set and clears itself, so this loop needs no
            // explicit Reset, unlike the refresh listener.
            EventWaitHandle eventWaitHandle =
                new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\RPCSessionStart");

            while (true)
            {
                try
                {
                    RPCSuiteLog.WriteLogFile("Waiting for Host Going To Insession");
                    eventWaitHandle.WaitOne();
                    RPCSuiteLog.WriteLogFile("Host Going To Insession");
                    // Because CloseInstant is cleared here, HostComingOutOfInsession takes its
                    // instant-access close path only if the value is set to "1" again after this
                    // point.
                    ini.Write("CloseInstant", "0", "General Settings");


                    // Invoke blocks this listener until the UI update finishes, so the tray and
                    // status bar change before the worker thread below starts.
                    Dispatcher.Invoke(() =>
                        {
                            if (notifyIcon != null)
                            {
                                // Tray state 2 is used only when the instant or the regular
                                // in-session flag is exactly "1"; the status text, image and
                                // colour change regardless.
                                if (ini.Read("InstantInSession", "General Settings") == "1" ||
                                    ini.Read("InSession", "General Settings") == "1")
                                {
                                    RPCSuiteLog.WriteLogFile("^^^^^ Host Going To Insession - Updating tray icon");
                                    notifyIcon.UpdateNotifyIcon(2);
                                }
                            }

                            StatusMessageText.Text = "Connected";
                            StatusMessageImage.Source =
                                new BitmapImage(new Uri("/Resources/Connected.png", UriKind.Relative));
                            RpcHostStatusColor = Green;

                        }
                    );

                    var _HostGoingToInsession = new Thread(() =>
                    {
                        var installataion_path = "";
                        var installataion_path_value = "";
                        try
                        {
                            // IntPtr.Size is 8 only in a 64-bit process. Such a process looks
                            // under WOW6432Node, where 32-bit installs keep their HKLM keys, while
                            // a 32-bit process uses the plain path, which Windows redirects to
                            // that same view.
                            bool is64BitProcess = (IntPtr.Size == 8);
                            string registryLocation;
                            if (is64BitProcess)
                            {
                                registryLocation = "SOFTWARE\\WOW6432Node\\CalvaBex";
                            }
                            else
                            {
                                registryLocation = "SOFTWARE\\CalvaBex";
                            }

                            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryLocation))
                            {
                                if (key != null)
                                {
                                    // If the key is missing, or GetValue returns null and ToString
                                    // throws into the catch below, installataion_path_value stays
                                    // empty and the executable name is used on its own.
                                    installataion_path = key.GetValue("InstallPath").ToString();
                                    if ((installataion_path != null))
                                    {
                                        installataion_path_value = installataion_path.ToString() + "\\";
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        // Output is redirected and no window is created; the second constructor
                        // argument is the argument string passed to the console program. psi and
                        // proc are fields, so each session start replaces the references from the
                        // previous launch.
                        psi = new System.Diagnostics.ProcessStartInfo(installataion_path_value + "RpcDND_Console.exe",
                            "RPC_DND_Console.exe")
                        {
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            CreateNoWindow = true
                        };
                        psi.WorkingDirectory = installataion_path_value;
                        proc = new System.Diagnostics.Process {StartInfo = psi};
                        try
                        {
                            proc.Start();
                            RPCSuiteLog.WriteLogFile("RpcDND_Console launched successfully!!");
                        }
                        catch (Exception e)
                        {
                        }

                        try
                        {
                            string viewerName = string.Empty;
                            // Polls up to 8 times. The Sleep sits in the loop increment, so every
                            // unmatched try waits 500 ms, about 4 seconds in total when the name
                            // never appears. On the enterprise plan FirstName is preferred and
                            // Viewer is the fallback; other plans read only Viewer.
                            for (int j = 0; j < 8; j++, Thread.Sleep(500))
                            {
                                if (GetUserPlanTye().ToLower().ToString() == "enterprise")
                                {
                                    viewerName = ini.Read("FirstName", "ConnectedMachine");
                                    if (string.IsNullOrEmpty(viewerName))
                                    {
                                        viewerName = ini.Read("Viewer", "ConnectedMachine");
                                    }
                                }
                                else
                                {
                                    viewerName = ini.Read("Viewer", "ConnectedMachine");
                                }

                                if (!string.IsNullOrEmpty(viewerName))
                                {
                                    break;
                                }
                            }

                            if (!((string.IsNullOrEmpty(viewerName))))
                            {
                                // stickyNoteViewerName always comes from the Viewer key, even when
                                // the toast shows a FirstName, and is polled up to 10 more times
                                // at 500 ms. The leave-note listener compares open notes against
                                // this value.
                                stickyNoteViewerName = ini.Read("Viewer", "ConnectedMachine");
                                for (int j = 0; (string.IsNullOrEmpty(stickyNoteViewerName)) && j < 10; j++)
                                {
                                    stickyNoteViewerName = ini.Read("Viewer", "ConnectedMachine");
                                    Thread.Sleep(500);
                                }

                                // A ViewerType of "6" selects true for the fifth toast argument
                                // and the Linux variant of the tray in-session items below.
                                var contypeIntxt = ini.Read("ViewerType", "ConnectedMachine");

                                // An open note for this same viewer is switched back to editing;
                                // HostComingOutOfInsession calls StopEditing on it when the
                                // session ends.
                                if (this.stickyNote != null && (string.Equals(this.stickyNote.StickycomputerName,
                                        stickyNoteViewerName)))
                                {
                                    this.Dispatcher.BeginInvoke((Action)(() =>
                                    {
                                        this.stickyNote.StartEditing();
                                    }));
                                }

                                Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    try
                                    {
                                        // Any toast from an earlier session is closed and dropped
                                        // before a new one is built, so BallonPopUp refers to at
                                        // most one toast at a time.
                                        if (BallonPopUp != null)
                                        {
                                            BallonPopUp.Close();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        RPCSuiteLog.WriteLogFile("Exception in Dispatcher ex Message " + ex.Message +
                                                                 " Stack Trace " + ex.StackTrace);
                                    }
                                    BallonPopUp = null;

                                    if ((string.Compare(contypeIntxt, "6")) == 0)
                                    {
                                        BallonPopUp = new ToastPopUp_New("", viewerName, NotificationType.Information,
                                            false, true);
                                    }
                                    else
                                    {
                                        BallonPopUp = new ToastPopUp_New("", viewerName, NotificationType.Information,
                                            false, false);
                                    }

                                    // The toast's close-connection and chat events are wired to
                                    // this window's CloseConnection and StartChat handlers.
                                    BallonPopUp.CloseConnectionEvent += new EventHandler(CloseConnection);
                                    BallonPopUp.StartChatEvent += new EventHandler(StartChat);

                                    var showRPCNotifications_Click = ini.Read("ShowRPCNotifications", "General Settings");
                                    // With notifications on ("1"), the in-session actions live on
                                    // the toast and the tray hides them; otherwise the toast is
                                    // hidden and the tray shows them instead. AdjustWindow runs
                                    // both before and after Show.
                                    if (showRPCNotifications_Click == "1")
                                    {
                                        BallonPopUp.AdjustWindow();
                                        BallonPopUp.Show();
                                        BallonPopUp.AdjustWindow();

                                        notifyIcon.HideInsessionMenuItems();
                                       
                                    }
                                    else
                                    {
                                        BallonPopUp.Hide();
                                        if ((string.Compare(contypeIntxt, "6")) == 0)
                                            notifyIcon.ShowInsessionMenuItemsForLinux();
                                        else
                                            notifyIcon.ShowInsessionMenuItems();
                                    }

                                    // EndedByHost is cleared to "0" for each session in which a
                                    // viewer name was found.
                                    ini.Write("EndedByHost", "0", "ConnectedMachine");
                                }));
                            }
                            else
                            {
                                RPCSuiteLog.WriteLogFile(
                                    "Viewer name is empty, so not showing ToastPopu");
                            }
                        }
                        catch (Exception ex)
                        {
                            RPCSuiteLog.WriteLogFile("Exception ex Message " + ex.Message + " Stack Trace " +
                                                     ex.StackTrace);

                        }
                    });

                    // The listener does not wait for this thread, so another signal can start a
                    // second worker while the first is still polling.
                    _HostGoingToInsession.Start();
                }
                catch (Exception ex)
                {
                    RPCSuiteLog.WriteLogFile("Error at waitone() for GoingToInsessionEvent: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Hides the tray icon each time the auto-reset "Global\\RPCHideTray" event is set, calling
        /// notifyIcon directly on this waiting thread. The inner catch keeps the loop alive after a
        /// failure; the outer catch is reached only when creating the handle fails, and the method
        /// then returns.
        /// </summary>
        public void HideTrayEvent()
        {
            try
            {
                EventWaitHandle hideTrayEventWaitHandle =
                    new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\RPCHideTray");

                while (true)
                {
                    try
                    {
                        RPCSuiteLog.WriteLogFile("Waiting for HideTray Event");
                        hideTrayEventWaitHandle.WaitOne();
                        RPCSuiteLog.WriteLogFile("Received HideTray Event");
                        if (notifyIcon != null)
                        {
                            notifyIcon.HideNotifyIcon();
                            RPCSuiteLog.WriteLogFile("Hide 23");
                        }
                    }
                    catch (Exception ex)
                    {
                        RPCSuiteLog.WriteLogFile("Exception while waiting for HideTray Event" + ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception outer catch while waiting for HideTray Event" + ex.ToString());
            }
        }

        /// <summary>
        /// Does the same as HideTrayEvent for the "Global\\RPCShowTray" event: each signal shows
        /// the tray icon if one exists. It has the same split between the looping inner catch and
        /// the outer catch for handle creation.
        /// </summary>
        private void ShowTrayEvent()
        {
            try
            {
                EventWaitHandle ShowTrayEventWaitHandle =
                    new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\RPCShowTray");

                while (true)
                {
                    try
                    {
                        RPCSuiteLog.WriteLogFile("Waiting for ShowTray Event");
                        ShowTrayEventWaitHandle.WaitOne();
                        RPCSuiteLog.WriteLogFile("Received ShowTray Event");
                        if (notifyIcon != null)
                        {
                            notifyIcon.ShowNotifyIcon();
                        }
                    }
                    catch (Exception ex)
                    {
                        RPCSuiteLog.WriteLogFile("Exception while waiting for ShowTray Event" + ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception outer catch while waiting for ShowTray Event" + ex.ToString());
            }
        }


        // Sticky note

        private void WaitingForLeaveNoteEvent(object obj)
        {
            // Each Set of the auto-reset "Global\\RPCLeaveNote" event opens a sticky note for
            // stickyNoteViewerName, the viewer recorded at the last session start. A note already
            // open for the same viewer is left as it is, and one for a different viewer is closed
            // and replaced.
            EventWaitHandle launchStickyNoteWaitHandle =
                new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\RPCLeaveNote");
            while (true)
            {
                try
                {
                    RPCSuiteLog.WriteLogFile("Waiting For LeaveNote Event");
                    launchStickyNoteWaitHandle.WaitOne();
                    RPCSuiteLog.WriteLogFile("Leave Note Event Recvd...");
                    if (this.stickyNote == null)
                    {
                        // The note is created through Dispatcher.Invoke on the UI thread. The STA
                        // helper thread only carries that call, so the listener is not blocked
                        // while the note opens.
                        Thread _LeaveNoteEventThread = new Thread(() =>
                        {
                            try
                            {


                                this.Dispatcher.Invoke((Action)(() =>
                                {



                                    // CloseStickyNote is subscribed so that closing the note
                                    // clears the field, and the next event then creates a new
                                    // note.
                                    this.stickyNote = new StickyNote(this.stickyNoteViewerName);
                                    this.stickyNote.Show();
                                    this.stickyNote.closeStickyNote += new EventHandler(this.CloseStickyNote);
                                }));
                            }
                            catch (Exception ex)
                            {
                                RPCSuiteLog.WriteLogFile("Exception in Launching Leave Note " + ex.Message);
                            }
                        });
                        _LeaveNoteEventThread.SetApartmentState(ApartmentState.STA);
                        _LeaveNoteEventThread.Start();
                    }
                    else
                    {
                        // Notes are matched by StickycomputerName against the current viewer name;
                        // if the names are equal, the open note is kept and nothing else happens.
                        if (!(string.Equals(stickyNote.StickycomputerName, stickyNoteViewerName)))
                        {
                            Thread _LeaveNoteEventThread = new Thread(() =>
                            {
                                try
                                {
                                    this.Dispatcher.Invoke((Action)(() =>
                                    {
                                        this.stickyNote.Close();
                                        // This Sleep runs on the UI thread inside Invoke, so the
                                        // window does not respond for the 500 ms between closing
                                        // the old note and showing the new one.
                                        Thread.Sleep(500);
                                        this.stickyNote = null;
                                        this.stickyNote = new StickyNote(this.stickyNoteViewerName);
                                        this.stickyNote.Show();
                                        this.stickyNote.closeStickyNote += new EventHandler(this.CloseStickyNote);
                                    }));
                                }
                                catch (Exception ex)
                                {
                                    RPCSuiteLog.WriteLogFile("Exception in Launching Leave Note " + ex.Message);
                                }
                            });
                            _LeaveNoteEventThread.SetApartmentState(ApartmentState.STA);
                            _LeaveNoteEventThread.Start();
                        }

                    }

                }
                catch { }
            }
        }
        /// <summary>
        /// Handles the note's closeStickyNote event by closing the note and clearing the field,
        /// which WaitingForLeaveNoteEvent then treats as no note open.
        /// </summary>
        private void CloseStickyNote(object sender, EventArgs e)
        {
            if (this.stickyNote != null)
            {
                this.stickyNote.Close();
                this.stickyNote = null;
            }
        }
        // End of the Sticky Note event

        private void HostComingOutOfInsession(object obj)
        {
            // Auto-reset listener for "Global\\RPCSessionEnd". Each signal either closes an
            // instant-access session or returns the tray, toast, sticky note and status bar to
            // their idle state, undoing what HostGoingToInsession set up.
            EventWaitHandle eventWaitHandle =
                new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\RPCSessionEnd");
            while (true)
            {
                try
                {
                    RPCSuiteLog.WriteLogFile("Waiting for Host coming Out of remote session  -before wait one");
                    RPCSuiteLog.WriteLogFile("Waiting for Host coming Out of remote session");
                    eventWaitHandle.WaitOne();
                    RPCSuiteLog.WriteLogFile("Waiting for Host coming Out of remote session  - after waitOne");
                    RPCSuiteLog.WriteLogFile("Host coming Out of remote session");

                    // The instant-access path needs all four values exactly: ServiceType "1" or
                    // "3", ServiceStarted "1", InstantInSession "1" and CloseInstant "1".
                    // CloseInstant is cleared before the UI call, so a second signal takes the
                    // idle path instead, and continue skips the idle reset below.
                    if ((ini.Read("ServiceType", "General Settings").Trim() == "1" ||
                         ini.Read("ServiceType", "General Settings").Trim() == "3")
                        && (ini.Read("ServiceStarted", "General Settings").Trim() == "1") && (ini.Read("InstantInSession", "General Settings").Trim() == "1") && (ini.Read("CloseInstant", "General Settings").Trim() == "1"))
                    {
                        ini.Write("CloseInstant", "0", "General Settings");
                        this.Dispatcher.Invoke((Action)(() =>
                        {
                            CloseInstantAccessSession(true);
                            ini.Write("InstantInSession", "0", "General Settings");
                        }));
                        continue;
                    }

                    // Update Tray Icon Based on Service Status
                    Dispatcher.BeginInvoke(DispatcherPriority.DataBind,
                        (System.Delegate)(Action) delegate
                        {
                            // Tray state 1 needs ServiceType "2" or "3" together with
                            // ServiceStarted "1"; every other combination shows state 0. Either
                            // way, the in-session menu items are hidden.
                            if (notifyIcon != null)
                            {
                                if (((ini.Read("ServiceType", "General Settings").Trim() == "2") ||
                                     (ini.Read("ServiceType", "General Settings").Trim() == "3"))
                                    && (ini.Read("ServiceStarted", "General Settings").Trim() == "1"))
                                {
                                    notifyIcon.UpdateNotifyIcon(1);
                                }
                                else
                                {
                                    notifyIcon.UpdateNotifyIcon(0);
                                }

                                notifyIcon.HideInsessionMenuItems();

                            }

                            // The toast is closed and the field cleared, so the next session start
                            // builds a fresh one.
                            if (BallonPopUp != null)
                            {
                                BallonPopUp.Close();
                                BallonPopUp = null;
                            }


                            // An open note stays open but stops editing; HostGoingToInsession
                            // restarts editing if the same viewer connects again.
                            if (this.stickyNote != null)
                            {
                                this.stickyNote.StopEditing();
                            }

                            StatusMessageText.Text = "Ready to connect";
                            StatusMessageImage.Source =
                                new BitmapImage(new Uri("/Resources/secureicon.png", UriKind.Relative));
                            RpcHostStatusColor = RTC;

                        });
                }
                catch (Exception ex)
                {
                    RPCSuiteLog.WriteLogFile("Error at waitone() for ComingOutOfInsessionEvent: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// IntellisenseForInstant runs before Intellisense is set to true, so it sees the flag's
        /// previous value; any error text is then hidden.
        /// </summary>
        private void SessionIdBox_GotFocus(object sender, RoutedEventArgs e)
        {
            IntellisenseForInstant();
            Intellisense = true;
            ErrorText.Visibility = Visibility.Hidden;
            ErrorText.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Focusing the host key box hides the error text and closes the session-ID suggestions if
        /// they are open.
        /// </summary>
        private void HostKeyForInstant_GotFocus(object sender, RoutedEventArgs e)
        {
            ErrorText.Visibility = Visibility.Hidden;
            if (SessionIDIntellisense.Visibility == Visibility.Visible)
                SessionIDIntellisense.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Decides what the full-list view shows. When CompleteHostList is empty, EmptyList becomes
        /// visible and NoListContent is chosen in this order: search, then no internet, then
        /// NoHostForUser, then a generic text; the setup prompts may also be shown. App.IsListEmpty
        /// records whether the list was empty, and a null list changes nothing except hiding
        /// SetupUAccessForNoHost.
        /// </summary>
        private void CompleteListCheck()
        {
            SetupUAccessForNoHost.Visibility = Visibility.Hidden;
            if (CompleteHostList != null)
            {
                // GroupCount counts groups, not hosts; the setup prompts appear only when there
                // are no groups at all, so an account with empty groups gets no prompt.
                var GroupCount = 0;

                GroupCount = GroupNamesList.Count;

                if (CompleteHostList.Count <= 0)
                {
                    EmptyList.Visibility = Visibility.Visible;

                    string accountStatus = string.Empty;
                    accountStatus = ini.Read("AccountStatus", "General Settings");
                    string freeTrialDays = string.Empty;
                    // FreeTrailDays is read from the ini section named after the logged-in user,
                    // so each user has a separate value; a value of exactly "0" blocks the
                    // prompts.
                    freeTrialDays = ini.Read("FreeTrailDays", ini.Read("Username", "DesktopIconClick"));
                    // First prompt check: the account status must differ from "S", the user must
                    // be neither sub-admin nor sub-user, trial days must not be "0", and no group
                    // may exist. For example, status "A", trial days "7" and zero groups show
                    // SetupUAccessForNoHost under the CalvaBex product.
                    if ((accountStatus != "S" || string.IsNullOrEmpty(accountStatus)) && (!App.IsSubAdmin && !App.IsSubUser) && (freeTrialDays != "0" && GroupCount == 0))
                    {
                        if ("CalvaBex" == App.ProductName)
                            SetupUAccessForNoHost.Visibility = Visibility.Visible;
                        else
                        {
                            SetupUAccessForNoHost.Visibility = Visibility.Hidden;
                            SetupUAccessForNoHostGroup.Visibility = Visibility.Hidden;
                        }
                    }

                    if (isSearch)
                    {
                        NoListContent = "No Search Results";
                    }
                    else if (noInternet)
                    {
                        NoListContent = "No Internet Available";
                    }
                    else if (NoHostForUser)
                    {
                        // Under the all-computers mode "0" the message says none were added yet;
                        // the filtered modes only say there are none.
                        if (ini.Read("List", "General Settings") == "0")
                        {
                            NoListContent = "No computers added yet";
                        }
                        else
                        {
                            NoListContent = "No computers";
                        }

                        // The second prompt check runs only when this machine is not both set to
                        // ServiceType "2" or "3" and started with ServiceStarted "1".
                        if (!((ini.Read("ServiceType", "General Settings") == "2") ||
                              (ini.Read("ServiceType", "General Settings") == "3")) ||
                            !(ini.Read("ServiceStarted", "General Settings") == "1"))
                        {
                            // These prompts also require a user or super admin, the CalvaBex
                            // product, and a ShowDefaultGroup value that is not exactly "True".
                            if ((App.IsUser || App.IsSuperAdmin) &&
                                (CompleteHostList.Count <= 0 &&
                                 ini.Read("ShowDefaultGroup", ini.Read("Username", "DesktopIconClick")) != "True") && "CalvaBex" == App.ProductName)
                            {

                                // The status, trial-days and group tests repeat the first check,
                                // and the user or super-admin test above takes the place of the
                                // sub-admin and sub-user test.
                                freeTrialDays = string.Empty;
                                freeTrialDays = ini.Read("FreeTrailDays", ini.Read("Username", "DesktopIconClick"));
                                if ((accountStatus != "S" || string.IsNullOrEmpty(accountStatus)) &&
                                    (freeTrialDays != "0" && GroupCount == 0))
                                {
                                    if ("CalvaBex" == App.ProductName)
                                    {
                                        if (App.IsUser || App.IsSuperAdmin)
                                        {
                                            SetupUAccessForNoHost.Visibility = Visibility.Visible;
                                            SetupUAccessForNoHostGroup.Visibility = Visibility.Visible;
                                        }
                                    }
                                    else
                                    {
                                        SetupUAccessForNoHost.Visibility = Visibility.Hidden;
                                        SetupUAccessForNoHostGroup.Visibility = Visibility.Hidden;
                                    }
                                }
                            }

                        }
                    }

                    else
                    {
                        NoListContent = "No Computers";
                    }

                    // App.IsListEmpty is set only here and in the branch below, after the message
                    // is chosen; a null CompleteHostList leaves the flag at its previous value.
                    App.IsListEmpty = true;
                }
                else
                {
                    App.IsListEmpty = false;
                }
            }
        }

        /// <summary>
        /// Empty-state handler for the online filter. It shows EmptyList with a message chosen in
        /// the same order as CompleteListCheck and never makes a setup prompt visible; a non-empty
        /// list hides EmptyList, and a null list only hides the prompt.
        /// </summary>
        private void OnlineListCheck()
        {
            SetupUAccessForNoHost.Visibility = Visibility.Hidden;
            if (OnlineList != null)
            {
                if (OnlineList.Count <= 0)
                {
                    EmptyList.Visibility = Visibility.Visible;
                    SetupUAccessForNoHost.Visibility = Visibility.Hidden;
                    if (isSearch)
                    {
                        NoListContent = "No Search Results";
                    }
                    else if (noInternet)
                    {
                        NoListContent = "No Internet Available";
                    }
                    else if (NoHostForUser)
                    {
                        NoListContent = "No remote computers are available";

                        // When NoHostForUser is set but this machine runs with ServiceType "2" or
                        // "3" and ServiceStarted "1", the message becomes "No Internet Available"
                        // instead of the no-computers text.
                        if ((ini.Read("ServiceType", "General Settings") == "2") ||
                            (ini.Read("ServiceType", "General Settings") == "3"))
                        {
                            if ((ini.Read("ServiceStarted", "General Settings") == "1"))
                            {
                                NoListContent = "No Internet Available";
                                return;
                            }
                        }
                    }

                    else
                    {
                        NoListContent = "No Computers";
                    }
                }
                else
                {
                    EmptyList.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Empty-state handler for the in-session filter. After the shared message order, it
        /// applies CompleteListCheck's second prompt check and does not touch App.IsListEmpty.
        /// </summary>
        private void InsessionListCheck()
        {
            SetupUAccessForNoHost.Visibility = Visibility.Hidden;
            if (InsessionList != null)
            {
                if (InsessionList.Count <= 0)
                {
                    EmptyList.Visibility = Visibility.Visible;
                    if (isSearch)
                    {
                        NoListContent = "No Search Results";
                    }
                    else if (noInternet)
                    {
                        NoListContent = "No Internet Available";
                    }
                    else if (NoHostForUser)
                    {
                        NoListContent = "No remote computers are available";
                        // Here the service test decides the message: a machine with ServiceType
                        // "2" or "3" and ServiceStarted "1" reports "No Internet Available", and
                        // any other state keeps the no-computers text and may show the setup
                        // prompts.
                        if (!((ini.Read("ServiceType", "General Settings") == "2") ||
                              (ini.Read("ServiceType", "General Settings") == "3")) ||
                            !(ini.Read("ServiceStarted", "General Settings") == "1"))
                        {
                            // The prompt also needs CompleteHostList to be empty, not just the
                            // in-session list, and ShowDefaultGroup in the user's section must not
                            // be "True".
                            if ((App.IsUser || App.IsSuperAdmin) && (CompleteHostList.Count <= 0 &&
                                                                     ini.Read("ShowDefaultGroup",
                                                                         ini.Read("Username",
                                                                             "DesktopIconClick")) != "True") && "CalvaBex" == App.ProductName)
                            {

                                string accountStatus = string.Empty;
                                accountStatus = ini.Read("AccountStatus", "General Settings");
                                string freeTrialDays = string.Empty;
                                freeTrialDays = ini.Read("FreeTrailDays", ini.Read("Username", "DesktopIconClick"));
                                // Same status, trial-days and zero-group test as
                                // CompleteListCheck, here counting GroupNamesList directly.
                                if ((accountStatus != "S" || string.IsNullOrEmpty(accountStatus)) && (freeTrialDays != "0" && GroupNamesList.Count == 0))
                                {
                                    if ("CalvaBex" == App.ProductName)
                                    {
                                        if (App.IsUser || App.IsSuperAdmin)
                                        {
                                            SetupUAccessForNoHost.Visibility = Visibility.Visible;
                                            SetupUAccessForNoHostGroup.Visibility = Visibility.Visible;
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        SetupUAccessForNoHost.Visibility = Visibility.Hidden;
                                        SetupUAccessForNoHostGroup.Visibility = Visibility.Hidden;
                                        return;
                                    }
                                }
                            }
                        }
                        else
                        {
                            NoListContent = "No Internet Available";
                            return;
                        }
                    }
                    else
                    {
                        NoListContent = "No Computers";
                        return;
                    }
                }
                else
                {
                    EmptyList.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Empty-state handler for the offline filter, with the same message order and the same
        /// service-state override as OnlineListCheck; it never makes a setup prompt visible.
        /// </summary>
        private void OfflineListCheck()
        {
            SetupUAccessForNoHost.Visibility = Visibility.Hidden;
            if (OfflineList != null)
            {
                if (OfflineList.Count <= 0)
                {
                    EmptyList.Visibility = Visibility.Visible;
                    if (isSearch)
                    {
                        NoListContent = "No Search Results";
                    }
                    else if (noInternet)
                    {
                        NoListContent = "No Internet Available";
                    }
                    else if (NoHostForUser)
                    {
                        NoListContent = "No remote computers are available";
                        if (((ini.Read("ServiceType", "General Settings") == "2") ||
                             (ini.Read("ServiceType", "General Settings") == "3")) && (ini.Read("ServiceStarted", "General Settings") == "1"))
                        {
                            NoListContent = "No Internet Available";
                            return;
                        }
                    }

                    else
                    {
                        NoListContent = "No Computers";
                        return;
                    }
                }
                else
                {
                    EmptyList.Visibility = Visibility.Hidden;
                }
            }
        }


        // Event handlers

        private void ContextMenuRemoteReboot_Click(object sender, RoutedEventArgs e)
        {
            // Sends a restart request for the host under the context menu. After confirmation it
            // fills a JSON template, stores it in the "RemoteReboot Broadcast" ini section under
            // the user's name and sets the named "Global\\RPCRemoteRebootEvent". Accounts with
            // status "S" get the upgrade dialog instead, and any exception other than
            // UnauthorizedAccessException leads to a second confirmation for a simpler request.
            try
            {
                if (ini.Read("AccountStatus", "General Settings") != "S")
                {
                    var machineName = string.Empty;
                    try
                    {
                        if (!(string.IsNullOrEmpty(ContextMenuClickedItem.MachineName)))
                        {

                            // Names longer than 21 characters are cut to their first 19 plus
                            // "...", so a 25-character name shows as 22 characters, while names of
                            // 20 or 21 characters appear whole. Only the prompt uses the shortened
                            // name; the JSON below gets the full MachineName.
                            if ((ContextMenuClickedItem.MachineName.Length) > 21)
                            {
                                machineName = ContextMenuClickedItem.MachineName.Substring(0, 19) + "...";
                            }
                            else
                            {
                                machineName = ContextMenuClickedItem.MachineName;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                    if (
                        CommonUtilityFunctions.ShowMsgBox(this,
                            "Do you wish to restart " + machineName + "? " + Environment.NewLine +
                            "Your computer will go offline briefly, but once the computer is ready for remote connection, its status will change to online. Do you wish to proceed?",
                            3, "Restart Remote Computer"))
                    {
                        if (!string.IsNullOrEmpty(ContextMenuClickedItem.MachineName))
                        {
                            var inputJsonString = string.Empty;
                            // The host version is parsed by dropping its dots, so "1.2.3" becomes
                            // 123. A non-numeric or null version throws here, before anything is
                            // written, and control moves to the general catch with its fallback
                            // request.
                            var hostVersion = Convert.ToInt32(ContextMenuClickedItem.HostVersion.Replace(".", ""));

                            // The template is filled with string.Replace, because its own JSON
                            // braces would clash with string.Format items: {0} is the host name,
                            // {1} the reboot type, {2} the user topic and {3} the machine ID.
                            inputJsonString =
                                "{\"message_type\":\"MESSAGE_TO\",\"to_machine_id\":\"{3}\",\"to_username\":\"{2}\",message_details:{\"type\":\"RemoteReboot\",\"hostdesc\":\"{0}\",\"rtype\":\"{1}\"}}";
                            inputJsonString = inputJsonString.Replace("{2}", ContextMenuClickedItem.UserTopic);
                            inputJsonString = inputJsonString.Replace("{3}", ContextMenuClickedItem.MachineID);

                            inputJsonString = inputJsonString.Replace("{0}", ContextMenuClickedItem.MachineName);

                            // The clicked item's Name chooses rtype: the two items whose names end
                            // in "Safe" send "2", and the two plain ones send "1". The context
                            // menu and the down-arrow menu share this handler.
                            if (((System.Windows.Controls.MenuItem) sender).Name == "ContextMenuRemoteRebootSafe" ||
                                ((System.Windows.Controls.MenuItem) sender).Name ==
                                "DownArrowContextMenuRemoteRebootSafe")
                            {
                                inputJsonString = inputJsonString.Replace("{1}", "2");
                            }

                            if (((System.Windows.Controls.MenuItem) sender).Name == "ContextMenuRemoteReboot" ||
                                ((System.Windows.Controls.MenuItem) sender).Name == "DownArrowContextMenuRemoteReboot")
                            {
                                inputJsonString = inputJsonString.Replace("{1}", "1");
                            }

                            RPCSuiteLog.WriteLogFile(inputJsonString + "sender name " +
                                                     ((System.Windows.Controls.MenuItem) sender).Name);

                            // The request is stored in the ini store before the event is set, so
                            // it is already in place when any waiter on the event wakes; the
                            // manual-reset handle stays signalled until something resets it.
                            ini.Write(ini.Read("Username", "DesktopIconClick"), inputJsonString,
                                "RemoteReboot Broadcast");
                            var handle = new EventWaitHandle(false, EventResetMode.ManualReset,
                                "Global\\RPCRemoteRebootEvent");
                            handle.Set();
                            RPCSuiteLog.WriteLogFile("RemoteReboot event set");
                            // After the signal, an email alert names the machine, and the item's
                            // arrow tooltip and end-session button are cleared.
                            SendRestartEmailAlert(ContextMenuClickedItem.MachineName);

                            ContextMenuClickedItem.ArrowToolTip = "";
                            ContextMenuClickedItem.ShowEndSession = Visibility.Collapsed;
                        }
                        else
                        {
                            RPCSuiteLog.WriteLogFile(
                                "RemoteReboot event was unsuccessful as machine name couldn't be found");
                        }
                    }
                }
                else
                {
                    // While the upgrade dialog is open the window is dimmed to 30% opacity; the
                    // dialog is not shown if bPopupOpned is already set.
                    Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                    if (!bPopupOpned)
                    {
                        var upgradeBox = new UpgradeBox(this)
                        {
                            Owner = this,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner
                        };
                        this.Opacity = 0.3;
                        upgradeBox.ShowDialog();
                        upgradeBox.Opacity = 1;
                        this.Opacity = 1;
                    }
                }


            }
            catch (UnauthorizedAccessException ex)
            {
                // An access failure is only logged and gets no fallback prompt, unlike the
                // exceptions handled below.
                RPCSuiteLog.WriteLogFile("RemoteReboot  UnauthorizedAccessException Exception: " + ex.Message);
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("RemoteReboot Exception: " + ex.Message);
                // The fallback request has no rtype field and needs no host
                // version, so it also serves hosts whose version could not be read.
                try
                {
                    // The fallback asks again and needs a non-empty MachineID. Its template
                    // numbers the placeholders differently from the main one: {0} is the machine
                    // ID, {1} the user topic and {2} the host name.
                    if (CommonUtilityFunctions.ShowMsgBox(this, "Do you want to send remote reboot request",
                        3, "CalvaBex") && !(string.IsNullOrEmpty(ContextMenuClickedItem.MachineID)))
                    {
                        var inputJsonString = string.Empty;

                        inputJsonString =
                            "{\"message_type\":\"MESSAGE_TO\",\"to_machine_id\":\"{0}\",\"to_username\":\"{1}\",message_details:{\"type\":\"RemoteReboot\",\"hostdesc\":\"{2}\"}}";
                        inputJsonString = inputJsonString.Replace("{0}", ContextMenuClickedItem.MachineID);
                        inputJsonString = inputJsonString.Replace("{1}", ContextMenuClickedItem.UserTopic);

                        inputJsonString = inputJsonString.Replace("{2}", ContextMenuClickedItem.MachineName);

                        ini.Write(ini.Read("Username", "DesktopIconClick"), inputJsonString,
                            "RemoteReboot Broadcast");
                        var handle = new EventWaitHandle(false, EventResetMode.ManualReset,
                            "Global\\RPCRemoteRebootEvent");
                        // Unlike the main path, no email alert is sent after this signal.
                        handle.Set();
                        RPCSuiteLog.WriteLogFile("Remote reboot event set");

                        ContextMenuClickedItem.ArrowToolTip = "";
                        ContextMenuClickedItem.ShowEndSession = Visibility.Collapsed;
                    }
                }
                catch (Exception ex1)
                {
                    // If the fallback itself fails, the user sees a generic error box and the full
                    // exception text is logged.
                    CommonUtilityFunctions.ShowMsgBox(this, "Unable to restart the remote computer, please try later",
                        1, "");
                    RPCSuiteLog.WriteLogFile("error: " + ex1.ToString());
                }
            }
        }
    }
}
