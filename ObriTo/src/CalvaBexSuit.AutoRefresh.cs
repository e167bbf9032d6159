/*
 * Refreshes the host list in the main window. DoAutoRefresh snapshots the four host lists and
 * clears them, then asks m_rpcViewer to refill them, and puts the snapshot back when the fetch
 * throws or comes back empty during a connection problem. It then updates the tray icon or sets a
 * named session event, rebuilds the grouped view or the search results, raises change toasts and
 * sets the upgrade menu. View changes go through short-lived STA threads that marshal back to the
 * dispatcher and end in ShowUIView, which always finishes with ShowConfigureNowGrid.
 * preventDoubleRefresh guards against overlapping refreshes, and App.isRefreshActive frames the
 * whole call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace ObriTo
{
    /// <summary>
    /// Interaction logic for CalvaBexSuit.xaml
    /// </summary>
    public partial class CalvaBexSuit : INotifyPropertyChanged
    {
        #region AutoRefresh

        /// <summary>
        /// Runs one refresh pass on the dispatcher thread; it must be, because it sets
        /// Mouse.OverrideCursor and HostListView properties directly. When the password has changed
        /// it skips the fetch and falls back to GeneralRefreshForXaml. Otherwise it fetches only
        /// when no other refresh, expanded online grid or connection-status update is in progress.
        /// The upgrade-menu update and the first-time group expansion still run when the fetch is
        /// skipped.
        /// </summary>
        public void DoAutoRefresh()
        { 
            // Raised for the whole pass and cleared at the end of the method, so other code can
            // tell that a refresh is under way.
            App.isRefreshActive = true;
            this.HandleRequestToBringIntoView = true;

            if (!(App.HasPasswordChanged))
            {
                // Any one of these three flags skips the fetch and only shows RefreshIcon again.
                // preventDoubleRefresh in particular stops a second refresh from starting while
                // this one is still rebuilding the lists.
                if (!(preventDoubleRefresh) && !(this.OnlineGridExpanded) && !(updatingConnectionStatus))
                {
                    Mouse.OverrideCursor = Cursors.Wait;

                    // Set before the try so that the finally block below always clears it, even on
                    // the early return after a failed fetch.
                    preventDoubleRefresh = true;
                    if (App.NewNewAccount)
                        RefreshIcon.Visibility = Visibility.Hidden;
                    try
                    {
                        // Copies of the current contents, taken before the lists are cleared. They
                        // are the only way to restore the view if the fetch fails or returns
                        // nothing. AddRange copies the references, so the copies keep the same
                        // item objects.
                        List<GroupListDataModel> PreviousCompleteHostListAddList = new List<GroupListDataModel>();
                        List<GroupListDataModel> PreviousOnlineListAddList = new List<GroupListDataModel>();
                        List<GroupListDataModel> PreviousInsessionListAddList = new List<GroupListDataModel>();
                        List<GroupListDataModel> PreviousOfflineListAddList = new List<GroupListDataModel>();
                        if (CompleteHostList.Count != 0)
                        {
                            PreviousCompleteHostListAddList.AddRange(CompleteHostList);
                        }
                        if (OnlineList.Count != 0)
                        {
                            PreviousOnlineListAddList.AddRange(OnlineList);
                        }
                        if (InsessionList.Count != 0)
                        {
                            PreviousInsessionListAddList.AddRange(InsessionList);
                        }
                        if (OfflineList.Count != 0)
                        {
                            PreviousOfflineListAddList.AddRange(OfflineList);
                        }
                        // The shared lists are emptied before the fetch because
                        // AutoRefreshHostList receives them by ref and fills them in place.
                        CompleteHostList.Clear();
                        OnlineList.Clear();
                        InsessionList.Clear();
                        OfflineList.Clear();
                        // Becomes true when the fetch reports an unsuccessful result without
                        // throwing. It is one of the triggers for keeping the previous entries
                        // further down.
                        bool bIsTemporaryIssue = false;
                        // Filled by the fetch with machine name and new state pairs. It drives the
                        // change toasts built later, where each key is shown as the machine name.
                        Dictionary<string, string> newChangeList = new Dictionary<string, string>();
                        // With no m_rpcViewer nothing is fetched, so the lists stay empty. They
                        // are refilled from the snapshot only if noInternet is set, because
                        // bIsTemporaryIssue stays false on this path.
                        if (m_rpcViewer != null)
                        {
                            try
                            {
                                bool temp = false;
                                // All results come back through the ref arguments: the four lists,
                                // the success flag temp, the change list and the two flags
                                // describing this computer's own state. The fetch also receives
                                // MACID.
                                m_rpcViewer.AutoRefreshHostList(MACID, ref OnlineList, ref InsessionList, ref OfflineList, ref CompleteHostList, ref temp, ref newChangeList, ref bSelfCompterOnline, ref bSelfComputerInsession);
                                RPCSuiteLog.WriteLogFile("Do auto refresh complete.");
                                // A false temp means the server call did not succeed. It is
                                // treated as a temporary problem rather than an empty account.
                                if (!temp)
                                {
                                    bIsTemporaryIssue = true;
                                }

                                // Only one of the two self-state branches runs, and being online
                                // takes precedence over being in session. The tray work is wrapped
                                // in its own try, so a tray failure is only logged and does not
                                // undo the fetched lists.
                                if (bSelfCompterOnline)
                                {
                                    try
                                    {
                                        if (notifyIcon != null)
                                        {
                                            // The values read here are compared as trimmed
                                            // strings. ServiceType 2 or 3 together with
                                            // ServiceStarted 1 is the only case that passes 1 to
                                            // UpdateNotifyIcon; every other combination passes 0.
                                            if (ini.Read("ServiceType").Trim() == "2" || ini.Read("ServiceType").Trim() == "3")
                                            {
                                                if (ini.Read("ServiceStarted").Trim() == "1")
                                                {
                                                    try
                                                    {
                                                        notifyIcon.UpdateNotifyIcon(1);
                                                        // Tray visibility is changed only while
                                                        // ShowHidechkBox is enabled. When MinimizeTray under
                                                        // General Settings is "1" the icon is hidden, and it
                                                        // is shown for any other value.
                                                        if (ShowHidechkBox.IsEnabled)
                                                        {
                                                            if (ini.Read("MinimizeTray","General Settings") == "1")
                                                                notifyIcon.HideNotifyIcon();
                                                            else
                                                                notifyIcon.ShowNotifyIcon();
                                                        }
                                                    }
                                                    catch (Exception)
                                                    {
                                                        // If the tray call throws, the icon is created again
                                                        // with LaunchNotifyIconForTray and the same steps
                                                        // are retried once. A second failure escapes to the
                                                        // outer catch and is only logged.
                                                        LaunchNotifyIconForTray(this);
                                                        notifyIcon.UpdateNotifyIcon(1);
                                                        if (ShowHidechkBox.IsEnabled)
                                                        {
                                                            if (ini.Read("MinimizeTray", "General Settings") == "1")
                                                                notifyIcon.HideNotifyIcon();
                                                            else
                                                                notifyIcon.ShowNotifyIcon();
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    try
                                                    {
                                                        notifyIcon.UpdateNotifyIcon(0);
                                                        if (ShowHidechkBox.IsEnabled)
                                                        {
                                                            if (ini.Read("MinimizeTray", "General Settings") == "1")
                                                                notifyIcon.HideNotifyIcon();
                                                            else
                                                                notifyIcon.ShowNotifyIcon();
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        RPCSuiteLog.WriteLogFile("Exception @ DoAutoRefresh, Manupulating tray operation [" + ex.ToString() + "]");
                                                        // Same single-retry pattern as above, but the
                                                        // exception is logged before relaunching.
                                                        LaunchNotifyIconForTray(this);
                                                        notifyIcon.UpdateNotifyIcon(0);
                                                        if (ShowHidechkBox.IsEnabled)
                                                        {
                                                            if (ini.Read("MinimizeTray", "General Settings") == "1")
                                                                notifyIcon.HideNotifyIcon();
                                                            else
                                                                notifyIcon.ShowNotifyIcon();
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                try
                                                {
                                                    notifyIcon.UpdateNotifyIcon(0);
                                                    if (ShowHidechkBox.IsEnabled)
                                                    {
                                                        if (ini.Read("MinimizeTray", "General Settings") == "1")
                                                            notifyIcon.HideNotifyIcon();
                                                        else
                                                            notifyIcon.ShowNotifyIcon();
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    RPCSuiteLog.WriteLogFile("Exception @ DoAutoRefresh, Manupulating tray operation [" + ex.ToString() + "]");
                                                    // Same relaunch-and-retry step for the branch where
                                                    // the service settings do not match.
                                                    LaunchNotifyIconForTray(this);
                                                    notifyIcon.UpdateNotifyIcon(0);
                                                    if (ShowHidechkBox.IsEnabled)
                                                    {
                                                        if (ini.Read("MinimizeTray", "General Settings") == "1")
                                                            notifyIcon.HideNotifyIcon();
                                                        else
                                                            notifyIcon.ShowNotifyIcon();
                                                    }
                                                }
                                            }
                                        }
                                        // Any edit open in the sticky note is ended whenever this
                                        // computer is reported online, even when notifyIcon is
                                        // null.
                                        if (stickyNote != null)
                                        {
                                            stickyNote.StopEditing();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        RPCSuiteLog.WriteLogFile("Exception in - DoAutoRefresh  [" + ex.ToString() + "]");
                                    }
                                }
                                else if (bSelfComputerInsession)
                                {
                                    try
                                    {
                                        RPCSuiteLog.WriteLogFile("Setting event Hostis going to Insession - DoAutoRefresh");
                                        // Opens or creates the system-wide auto-reset event named
                                        // Global\RPCSessionStart and signals it. With auto-reset,
                                        // one waiting thread in any process is released and the
                                        // event then resets itself.
                                        EventWaitHandle ewhConnected = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\RPCSessionStart");
                                        ewhConnected.Set();
                                    }
                                    catch(Exception ex)
                                    {
                                        RPCSuiteLog.WriteLogFile("Exception while Setting insession event - DoAutoRefresh() [" + ex.ToString() + "]");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // On a fetch failure, the old lists are restored, an error is
                                // shown, and the method returns before the views are rebuilt.
                                CompleteHostList.Clear();
                                OnlineList.Clear();
                                InsessionList.Clear();
                                OfflineList.Clear();
                                CompleteHostList.AddRange(PreviousCompleteHostListAddList);
                                OnlineList.AddRange(PreviousOnlineListAddList);
                                InsessionList.AddRange(PreviousInsessionListAddList);
                                OfflineList.AddRange(PreviousOfflineListAddList);
                                // The timer is created on first use and reused afterwards. It is
                                // re-armed with a 7000 ms interval so that Timer_TickViewerClose
                                // runs once the error has been on screen for about 7 seconds.
                                if (timerViewerClose == null)
                                {
                                    timerViewerClose = new System.Windows.Threading.DispatcherTimer();
                                }
                                timerViewerClose.Interval = TimeSpan.FromMilliseconds(7000);
                                timerViewerClose.IsEnabled = true;
                                timerViewerClose.Tick += new EventHandler(Timer_TickViewerClose);

                                RPCSuiteLog.WriteLogFile("Error in Refresh: " + ex.Message.ToString());
                                // The message is set from a separate STA thread.
                                // DisplayErrorMessageThread marshals back through
                                // Dispatcher.Invoke, so the text appears once the dispatcher
                                // thread is free.
                                System.Threading.Thread UpdateNoConnectionThread = new System.Threading.Thread(delegate ()
                                {
                                    DisplayErrorMessageThread("Unable to connect to CalvaBex server. Try again.");
                                });
                                UpdateNoConnectionThread.SetApartmentState(System.Threading.ApartmentState.STA);
                                UpdateNoConnectionThread.Start();

                                // Leaves before the views are rebuilt. The finally block still
                                // runs, so the guard flag and the wait cursor are cleared.
                                return;
                            }
                         
                        }


                        // The previous entries come back only when all four lists are empty, the
                        // cause is no internet or an unsuccessful fetch, and NoHostForUser is
                        // false. For example, if the fetch returns temp false and nothing else, a
                        // snapshot of 5 hosts is restored. If NoHostForUser is true, the empty
                        // result is kept and shown.
                        if ((noInternet || bIsTemporaryIssue)
                            && !NoHostForUser && CompleteHostList.Count == 0 && OnlineList.Count == 0 && InsessionList.Count == 0 && OfflineList.Count == 0)
                        {
                            // Keep previous entries if issue due to netwrok issue, server issue or 0 hosts from server
                            if (PreviousCompleteHostListAddList.Count != 0)
                            {
                                CompleteHostList.AddRange(PreviousCompleteHostListAddList);
                            }
                            if (PreviousOnlineListAddList.Count != 0)
                            {
                                OnlineList.AddRange(PreviousOnlineListAddList);
                            }
                            if (PreviousInsessionListAddList.Count != 0)
                            {
                                InsessionList.AddRange(PreviousInsessionListAddList);
                            }
                            if (PreviousOfflineListAddList.Count != 0)
                            {
                                OfflineList.AddRange(PreviousOfflineListAddList);
                            }
                        }
                        
                        // Detaches the flat list view before the rebuild. Only the free-user
                        // branch of ShowUIView assigns a new ItemsSource.
                        HostListView.ItemsSource = null;


                        // Applied only to entries that carry the dropdown arrow icon. For example,
                        // such an entry with MachineStatus 1 gets DisplayState "Online". An entry
                        // whose ConnectionStatus is the on-this-computer text gets ShowState
                        // collapsed.
                        if (App.IsUser && IsFreeUser())
                        {
                            (from x in CompleteHostList where (x.ArrowIcon == "/Resources/ExpandCollapseIcon/computer-dropdown.png") select x).ToList().ForEach(x => { if (x.MachineStatus == 1) { x.DisplayState = "Online"; } }); // Updates the Display State and ArrowIcon details as Free user can see only two status Online and offline
                            (from x in CompleteHostList where (x.ArrowIcon == "/Resources/ExpandCollapseIcon/computer-dropdown.png") select x).ToList().ForEach(X => { if (X.ConnectionStatus == "You’re on this computer!") { X.ShowState = Visibility.Collapsed; } });
                        }
                        // Resets the list panels to their default state before the view for the
                        // current mode decides what to show or hide.
                        HostListView.Visibility = Visibility.Visible;
                        EmptyList.Visibility = Visibility.Collapsed;
                        SetupUAccessForNoHost.Visibility = Visibility.Collapsed;
                        SetupUAccessForNoHostGroup.Visibility = Visibility.Collapsed;
                        // With no search text the grouped view for the selected list is rebuilt.
                        // Otherwise the search results are rebuilt from the new lists through
                        // GetCompleteObs and UpdateOptimizedSerachList.
                        if (String.IsNullOrEmpty(Searchtext.ToLower()))
                        {
                            try
                            {
                                // The group list is fetched only while bSimulateLogin is set. The
                                // flag is cleared after a successful fetch so that later refreshes
                                // reuse lstGroupNameID.
                                if (App.bSimulateLogin == true)
                                {
                                    lstGroupNameID = FetchGroupsWithHostList(Username);
                                    App.bSimulateLogin = false; // Set here to call Group List to get latest values
                                }
                            }
                            catch (Exception ex)
                            {
                                RPCSuiteLog.WriteLogFile("Exeption @ calling groups list in DoAutoRefresh [" + ex.ToString() + "]");
                                // If the group fetch throws, lstGroupNameID keeps its old value.
                                // The flag is set back so that the next refresh tries the fetch
                                // again.
                                App.bSimulateLogin = true; // Set here to call Group List to get latest values
                            }

                            // The List setting picks the filter passed to getGroups2 and the label
                            // shown. "0" maps to "", "1" to "1", "2" to "2" and "3" to "0". Any
                            // other value leaves Ent_ObsColGrpHostListData unchanged and starts no
                            // view update.
                            if (ini.Read("List") == "0")
                            {
                                Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "");
                                // The worker thread only marshals back with Dispatcher.Invoke.
                                // Because this method holds the dispatcher thread, the label and
                                // ShowUIView changes run after the current work finishes.
                                System.Threading.Thread UpdateUIThread = new System.Threading.Thread(delegate ()
                                {
                                    DisplayUIThread("Always-ON Remote Access");
                                });
                                UpdateUIThread.SetApartmentState(System.Threading.ApartmentState.STA);
                                UpdateUIThread.Start();
                                try
                                {
                                    // The recently accessed group is expanded only in the "0" mode
                                    // here. The same call is repeated at the end of the method for
                                    // every path.
                                    if (isExpandFirstTime)
                                    {
                                        ExpandRecentlyAccessdGroup();
                                    }
                                }
                                catch(Exception ex)
                                {
                                    RPCSuiteLog.WriteLogFile("Exception @ ExpandRecentlyAccessdGroup -DoAuto Refresh()  [" + ex.ToString() + "]");
                                }                                       
                            }
                            else if (ini.Read("List") == "1")
                            {
                                Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "1");
                                System.Threading.Thread UpdateUIHostOnlineThread = new System.Threading.Thread(delegate ()
                                {
                                    DisplayUIThread("Online Computers");
                                });
                                UpdateUIHostOnlineThread.SetApartmentState(System.Threading.ApartmentState.STA);
                                UpdateUIHostOnlineThread.Start();
                            }
                            else if (ini.Read("List") == "2")
                            {
                                Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "2");
                                System.Threading.Thread UpdateUIInsessionThread = new System.Threading.Thread(delegate ()
                                {
                                    DisplayUIThread("In Session Computers");
                                });
                                UpdateUIInsessionThread.SetApartmentState(System.Threading.ApartmentState.STA);
                                UpdateUIInsessionThread.Start();
                            }
                            else if (ini.Read("List") == "3")
                            {
                                // Note the mapping: List "3" passes "0" to getGroups2, paired with
                                // the "Offline Computers" label.
                                Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "0");
                                System.Threading.Thread UpdateUIOfflineThread = new System.Threading.Thread(delegate ()
                                {
                                    DisplayUIThread("Offline Computers");
                                });
                                UpdateUIOfflineThread.SetApartmentState(System.Threading.ApartmentState.STA);
                                UpdateUIOfflineThread.Start();
                            }

                            // The setup prompt for users without hosts applies only to the
                            // CalvaBex product. It is hidden once any host or group exists.
                            if ("CalvaBex" == App.ProductName)
                            {
                                int GroupCount = 0;
                               
                                // Counts the known group names. A single group is enough to hide
                                // the setup prompt even when there are no hosts.
                                GroupCount = GroupNamesList.Count;

                                if (CompleteHostList.Count > 0 || GroupCount > 0)
                                {
                                    App.Current?.Dispatcher.Invoke(delegate
                                    {
                                        SetupUAccessForNoHost.Visibility = Visibility.Collapsed;
                                        SetupUAccessForNoHostGroup.Visibility = Visibility.Collapsed;
                                    });
                                }
                                else
                                {
                                    App.Current?.Dispatcher.Invoke(delegate
                                    {
                                        // The setup prompt is shown only if every one of these
                                        // holds: no hosts and no groups, AccountStatus is not "S",
                                        // FreeTrailDays is not "0", and the user is a user or a
                                        // super admin. Failing any one leaves the prompt
                                        // collapsed, as set earlier.
                                        string odAccountStatus = String.Empty;
                                        odAccountStatus = ini.Read("AccountStatus", "General Settings");

                                        string odFreeTrailDays = String.Empty;
                                        // FreeTrailDays is read from a section named after the
                                        // Username value stored under DesktopIconClick, so each
                                        // account has its own value.
                                        odFreeTrailDays = ini.Read("FreeTrailDays", ini.Read("Username", "DesktopIconClick"));

                                        if (odAccountStatus != "S" || String.IsNullOrEmpty(odAccountStatus))
                                        {
                                            if (odFreeTrailDays != "0")
                                            {
                                                if (App.IsUser || App.IsSuperAdmin)
                                                {
                                                    SetupUAccessForNoHost.Visibility = Visibility.Visible;
                                                    SetupUAccessForNoHostGroup.Visibility = Visibility.Visible;
                                                }
                                            }
                                        }
                                    });
                                }
                            }
                            else
                            {
                                // Other product names always hide the setup prompt here.
                                SetupUAccessForNoHost.Visibility = Visibility.Collapsed;
                                SetupUAccessForNoHostGroup.Visibility = Visibility.Collapsed; // This visibility is handled in UI control code
                            }
                        }
                        else
                        {
                            try
                            {
                                // If building the search collection throws, the error is only
                                // logged. UpdateOptimizedSerachList still runs, using whatever
                                // FinalCollection holds.
                                FinalCollection = GetCompleteObs();
                            }
                            catch (Exception ex)
                            {
                                RPCSuiteLog.WriteLogFile($"Error in {System.Reflection.MethodInfo.GetCurrentMethod().Name} , Error : " + ex?.Message);
                            }
                            UpdateOptimizedSerachList();
                        }

                        // Change toasts are raised only when the fetch reported changes and the
                        // Notify setting is "1".
                        if(newChangeList.Count > 0)
                        {
                            if(ini.Read("Notify") == "1")
                            {
                                // The queue is cleared first so that toasts from an earlier
                                // refresh that were never shown do not pile up.
                                ChangeListQueue.Clear(); // Clear the previous taost list
                                int counter = 0;
                                
                                foreach (KeyValuePair<string, string> kvp in newChangeList)
                                {
                                    counter++;
                                    // Only the first two changes are turned into toasts. For
                                    // example, with 5 changes the counter reaches 3 on the third
                                    // entry and the loop stops, so 2 toasts are shown.
                                    if(counter>2)
                                    {
                                        break;// To handle only 2 notification at a time.
                                    }
                                    string strMachineName = String.Empty;
                                    // Names longer than 10 characters are cut to 9 characters plus
                                    // "...". "WORKSTATION-01" (14 characters) becomes
                                    // "WORKSTATI...", while a name of exactly 10 characters is
                                    // kept whole.
                                    if (kvp.Key.Length > 10)
                                    {
                                        strMachineName = kvp.Key.Substring(0, 9) + "...";
                                    }
                                    else
                                    {
                                        strMachineName = kvp.Key;
                                    }
                                    string message = strMachineName + " is " + kvp.Value;
                                    ChangeListQueue.Enqueue(message);
                                }

                                while (ChangeListQueue.Count > 0)
                                {
                                    string strPopUpMessage = ChangeListQueue.Dequeue();
                                    // Each toast gets its own thread. It creates and shows the
                                    // popup on the dispatcher thread, sleeps 7000 ms off the UI
                                    // thread, then closes it on the dispatcher again. The window
                                    // is created on the dispatcher thread because it is closed
                                    // there too.
                                    new System.Threading.Thread(() =>
                                    {
                                        ToastPopUp_New popUp = null;
                                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(delegate ()
                                        {
                                            popUp = new ToastPopUp_New("", strPopUpMessage, NotificationType.Information, true, false);
                                            popUp.Show();
                                        }));

                                        System.Threading.Thread.Sleep(7000);
                                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(delegate ()
                                        {
                                            popUp.Close();
                                            popUp = null;
                                        }));
                                    }).Start();
                                    // A 10 ms pause between thread starts, so two toasts are
                                    // started almost together.
                                    System.Threading.Thread.Sleep(10);
                                }
                                
                            }
                        }

                        // Runs after the view has been rebuilt, so the no-internet message appears
                        // over the restored or current entries. It uses the same 7000 ms close
                        // timer as the fetch-failure path.
                        if (noInternet)
                        {
                            System.Threading.Thread UpdateNoNetworkThread = new System.Threading.Thread(delegate ()
                            {
                                DisplayErrorMessageThread("No Internet Connection.");
                            });
                            UpdateNoNetworkThread.SetApartmentState(System.Threading.ApartmentState.STA);
                            UpdateNoNetworkThread.Start();

                            if (timerViewerClose == null)
                            {
                                timerViewerClose = new System.Windows.Threading.DispatcherTimer();
                            }
                            timerViewerClose.Interval = TimeSpan.FromMilliseconds(7000);
                            timerViewerClose.IsEnabled = true;
                            timerViewerClose.Tick += new EventHandler(Timer_TickViewerClose);
                        }
                    }
                    finally
                    {

                        // Always clears the guard and the wait cursor, including after the early
                        // return in the fetch catch block.
                        preventDoubleRefresh = false;
                        Mouse.OverrideCursor = null;
                    }
                }
                else
                {
                    // When the refresh is skipped, RefreshIcon is made visible again, so the user
                    // can trigger a refresh later.
                    RefreshIcon.Visibility = Visibility.Visible;
                }
                try
                {

                    // The upgrade menu appears only when PlanType is "Free User", LAccountType
                    // returns "1" and Login under DesktopIconClick is "true". Every other case
                    // hides both the upgrade item and its separator.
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
                        }
                    }
                    else
                    {
                        HideUpgradeMenu();
                        HideSeparatorMenu();
                    }
                }
                catch (Exception ex)
                {
                    RPCSuiteLog.WriteLogFile("Exception at Refresh Menu: " + ex.ToString());
                }
            }
            else
            {
                // No fetch happens while the password is marked as changed. Only the general XAML
                // refresh runs.
                RPCSuiteLog.WriteLogFile("Auto Refresh disabled as password has changed");
                GeneralRefreshForXaml();
            }

            try
            {
                // Runs on every path through the method, including the password-changed branch and
                // the skipped-refresh branch.
                if (isExpandFirstTime)
                {
                    ExpandRecentlyAccessdGroup();
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ ExpandRecentlyAccessdGroup -DoAuto Refresh() - last  [" + ex.ToString() + "]");
            }
            // Not reached after the early return in the fetch catch block; every other path ends
            // here.
            App.isRefreshActive = false;
        }

        /// <summary>
        /// Switches to the empty "No Search Results" layout through ShowUIView mode "2".
        /// </summary>
        private void DisplayUIThreadForNoSearchResult()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                ShowUIView("2", null);
            }));
        }
        /// <summary>
        /// Called from worker threads. Each step is marshalled to the dispatcher: set the message
        /// text, show it, and reset the cursor to an arrow so the wait cursor does not remain while
        /// the error is visible.
        /// </summary>
        private void DisplayErrorMessageThread(string v)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                ViewerUnableToConnect.Text = v;
            }));

            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                ViewerUnableToConnect.Visibility = Visibility.Visible;
            }));

            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }));
        }

        /// <summary>
        /// Sets the list label and shows the given list in the flat layout (mode "1"). That layout
        /// is applied only for free users.
        /// </summary>
        private void DisplayUIThreadForSearch(string v, List<GroupListDataModel> SearchList)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                SelectedListName.Text = v;
            }));
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                ShowUIView("1", SearchList);
            }));
        }
        /// <summary>
        /// Same as the search variant, applied to the online list.
        /// </summary>
        private void DisplayUIThreadForOnline(string v, List<GroupListDataModel> OnlineList)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                SelectedListName.Text = v;
            }));
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                ShowUIView("1", OnlineList);
            }));
        }
        /// <summary>
        /// Same as the search variant, applied to the in-session list.
        /// </summary>
        private void DisplayUIThreadForInSession(string v, List<GroupListDataModel> InsessionList)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                SelectedListName.Text = v;
            }));
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                ShowUIView("1", InsessionList);
            }));
        }
        /// <summary>
        /// Same as the search variant, applied to the offline list.
        /// </summary>
        private void DisplayUIThreadForOffline(string v, List<GroupListDataModel> OfflineList)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                SelectedListName.Text = v;
            }));
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                ShowUIView("1", OfflineList);
            }));
        }
        /// <summary>
        /// Called from the STA threads started by DoAutoRefresh. On the dispatcher thread it
        /// updates the tree expansion for the label, then the label itself, then the grouped view
        /// (mode "0"). Any exception, including a failure to marshal, is logged and swallowed.
        /// </summary>
        private void DisplayUIThread(string v)
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    CheckForExpandTreeViewItem(v);
                }));
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    SelectedListName.Text = v;
                }));
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    ShowUIView("0", null);
                }));
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ DisplayUIThread [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Queues GeneralRefreshForXaml with BeginInvoke, so the caller does not wait for it.
        /// </summary>
        private void UIControlsUpdate()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                GeneralRefreshForXaml();
            }));
        }
        /// <summary>
        /// Asynchronously shows the server connection error text.
        /// </summary>
        private void UpdateTemporaryIssue()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                ViewerUnableToConnect.Text = "Unable to connect to CalvaBex server. Try again.";
                ViewerUnableToConnect.Visibility = Visibility.Visible;
            }));
        }
        /// <summary>
        /// Hides RefreshIcon synchronously, so the caller returns only after the dispatcher has run
        /// the change.
        /// </summary>
        private void UpdateRefreshIcon()
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(delegate ()
            {
                RefreshIcon.Visibility = Visibility.Hidden;
            }));
        }
        private bool IsSearchActive { get; set; }

        /// <summary>
        /// ShowType selects the layout: "0" for the grouped view of Ent_ObsColGrpHostListData, "1"
        /// for a flat list from SearchList, "2" for the no-results state. Any other value changes
        /// no layout. The layout changes only when no overlay panel is open, but error marking and
        /// ShowConfigureNowGrid run regardless.
        /// </summary>
        private void ShowUIView(string ShowType, List<GroupListDataModel> SearchList)
        {
            // If any of the six overlay panels is visible, the list layout is left alone so it
            // does not appear over that panel.
            if (EnterPriseConfigureRemoteAccess.Visibility == Visibility.Collapsed && FeedbackGrid.Visibility == Visibility.Collapsed
                && ConfigureRemoteAccess.Visibility == Visibility.Collapsed && PreferenceGrid.Visibility == Visibility.Collapsed && AccessRemoteComputerGrid.Visibility == Visibility.Collapsed
    && ProvideInstantAccessGrid.Visibility == Visibility.Collapsed)
            {
                switch (ShowType)
                {
                    case "0":
                        GroupGrid.Visibility = Visibility.Visible;
                        ListGrid.Visibility = Visibility.Collapsed;

                        GroupHostListView.Visibility = Visibility.Visible;
                        // An empty grouped collection switches to the empty-list layout. The
                        // message depends on the List setting: "No computers added yet" in the "0"
                        // mode and "No computers" in the filtered modes.
                        if (Ent_ObsColGrpHostListData.Count == 0)
                        {
                            EmptyList.Visibility = Visibility.Visible;
                            HostListView.Visibility = Visibility.Collapsed;
                            GroupHostListView.Visibility = Visibility.Collapsed;
                            ListGrid.Visibility = Visibility.Visible;
                            GroupGrid.Visibility = Visibility.Collapsed;
                            if (ini.Read("List") == "0")
                            {
                                NoListContent = "No computers added yet";
                            }
                            else
                            {
                                NoListContent = "No computers";
                            }
                        }
                        else
                        {
                            if (ini.Read("List") != "0")
                            {
                                // In the filtered modes, the first group named "Default" is moved
                                // to the top. For example, [A, Default, B] becomes [Default, A,
                                // B]. Failures in the move are ignored.
                                List<GroupListDataModel> HostsList = Ent_ObsColGrpHostListData.Where(x => x.group_name == "Default").ToList();
                                try
                                {
                                    if (HostsList != null && HostsList.Count > 0 && Ent_ObsColGrpHostListData.Contains(HostsList[0]))
                                    {
                                        Ent_ObsColGrpHostListData.Remove(HostsList[0]);
                                        Ent_ObsColGrpHostListData.Insert(0, HostsList[0]);
                                    }
                                }
                                catch(Exception) { }
                            }
                            // Each machine still waiting to be renamed gets its rename grid shown,
                            // both in the flat host list and among the children of every group, so
                            // the rename UI survives the rebuild.
                            foreach (String item in TobeRenamedList)
                            {
                                (from x in CompleteHostList where (x.MachineName == item) select x).ToList()
                                .ForEach(x =>
                                {
                                    if (x.RenameGrid == Visibility.Collapsed)
                                        x.RenameGrid = Visibility.Visible;
                                });

                                (from x in Ent_ObsColGrpHostListData select x).ToList()
                                .ForEach(x =>
                                {
                                    (from y in x.Children.ToList() where ((y.MachineName == item)) select y).ToList()
                                    .ForEach(z =>
                                    {
                                        if (z.RenameGrid == Visibility.Collapsed)
                                            z.RenameGrid = Visibility.Visible;
                                    });
                                });
                            }
                        }
                        break;

                    case "1":
                        // The flat layout is applied only for free users; for other users mode "1"
                        // changes nothing. An empty SearchList shows "No Results".
                        if (App.IsUser && IsFreeUser())
                        {
                            if (SearchList.Count > 0)
                            {
                                ListGrid.Visibility = Visibility.Visible;
                                GroupGrid.Visibility = Visibility.Collapsed;
                                HostListView.Visibility = Visibility.Visible;
                                HostListView.ItemsSource = SearchList;
                            }
                            else
                            {
                                EmptyList.Visibility = Visibility.Visible;
                                HostListView.Visibility = Visibility.Collapsed;
                                GroupHostListView.Visibility = Visibility.Collapsed;
                                ListGrid.Visibility = Visibility.Visible;
                                GroupGrid.Visibility = Visibility.Collapsed;
                                NoListContent = "No Results";
                            }
                        }
                        break;

                    case "2":
                        ListGrid.Visibility = Visibility.Visible;
                        GroupGrid.Visibility = Visibility.Collapsed;
                        HostListView.Visibility = Visibility.Collapsed;
                        GroupHostListView.Visibility = Visibility.Collapsed;
                        EmptyList.Visibility = Visibility.Visible;
                        NoListContent = "No Search Results";
                        break;
                }
            }
            // Host name from the AWL section, used to flag a credential error on the matching
            // child entry.
            string ConnectedHost = ini.Read("connectedhost", "AWL");
            if (App.showErrorMessage)
            {
                (from x in Ent_ObsColGrpHostListData select x).ToList().ForEach(x =>
                {
                    (from y in x.Children.ToList() where (!String.IsNullOrEmpty(y.MachineName)) select y).ToList()
                    .ForEach(
                    z =>
                    {
                        // MachineName is lowercased but ConnectedHost is not, so a match requires
                        // the stored value to already be lowercase. Matching entries get the error
                        // text, a taller row (48) and a shifted name margin.
                        if (!String.IsNullOrEmpty(ConnectedHost) && z.MachineName.ToLower() == ConnectedHost)
                        {
                            z.ErrorHostKey = "Invalid username or password";
                            z.ShowErrorHostKey = Visibility.Visible;
                            z.GridHeight = 48;
                            z.ConnectMachineNameMargiin = new Thickness(30, -38, 0, 10);
                        }
                    });
                });
            }
            ShowConfigureNowGrid();
        }

        /// <summary>
        /// Only for the product named in App.ProductName's check, it chooses which account-status
        /// grid to show, and logs any exception. Exactly one of three outcomes follows: the
        /// free-trial grid without configure when the service settings match or the user is neither
        /// a user nor a super admin, the free-trial grid when the ecom flag is not "Y", or the
        /// configure grid when the flag is "Y" and AccountStatus is not "S".
        /// </summary>
        private void ShowConfigureNowGrid()
        {
            try
            {
                if (App.ProductName == "CalvaBex")
                {
                    // ServiceType 2 or 3 with ServiceStarted 1 hides the configure grid, whatever
                    // the role or open panels.
                    if ((ini.Read("ServiceType").Trim() == "2" || ini.Read("ServiceType").Trim() == "3") && ini.Read("ServiceStarted").Trim() == "1")
                    {
                        ConfigureNowGrid.Visibility = Visibility.Collapsed;
                        ShowFreeTrialWithoutConfigureGrid();
                        RPCSuiteLog.WriteLogFile("ShowFreeTrialWithoutConfigureGrid9");
                    }
                    else
                    {
                        if (App.IsUser || App.IsSuperAdmin)
                        {
                            // With an overlay panel open, nothing here changes, which keeps the
                            // grids out of the way of that panel.
                            if (EnterPriseConfigureRemoteAccess.Visibility == Visibility.Collapsed && FeedbackGrid.Visibility == Visibility.Collapsed
                                && ConfigureRemoteAccess.Visibility == Visibility.Collapsed && PreferenceGrid.Visibility == Visibility.Collapsed && AccessRemoteComputerGrid.Visibility == Visibility.Collapsed
                                && ProvideInstantAccessGrid.Visibility == Visibility.Collapsed)
                            {
                                string accountStatus = String.Empty;
                                accountStatus = ini.Read("AccountStatus", "General Settings");

                                string username = ini.Read("Username", "DesktopIconClick");
                                // The ecom flag is read from a section named after the stored user
                                // name, so each account has its own value.
                                string sEcomFlag = ini.Read("ecomflag", username);
                                if (sEcomFlag != "Y")
                                {
                                    ShowFreeTrialGrid();
                                }
                                else if (sEcomFlag == "Y" && accountStatus != "S")
                                {
                                    // Shows only the configure grid and hides the three trial and
                                    // upgrade grids. When the flag is "Y" and AccountStatus is
                                    // "S", neither branch runs and the grids are left as they are.
                                    ConfigureNowGrid.Visibility = Visibility.Visible;
                                    FreeTrialWithoutConfigureGrid.Visibility = Visibility.Collapsed;
                                    FreeTrialGrid.Visibility = Visibility.Collapsed;
                                    UpgradeGrid.Visibility = Visibility.Collapsed;
                                    RPCSuiteLog.WriteLogFile("Showing Configure grid, since account status is not S and ecom flag Y");
                                }
                            }
                        }
                        else
                        {
                            ConfigureNowGrid.Visibility = Visibility.Collapsed;
                            ShowFreeTrialWithoutConfigureGrid();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ ShowConfigureNowGrid [" + ex.ToString() + "]");
            }
        }
        #endregion

        #region Free user

        /// <summary>
        /// Each edit clears any error shown for the session ID. It removes every whitespace
        /// character from the text, so "12 34 5" becomes "12345", then runs the suggestion lookup
        /// for instant access.
        /// </summary>
        private void SessionIdBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ErrorText.Visibility = Visibility.Collapsed;
            ErrorText.Text = "";
            string text = SessionIdBox.Text;

            // Empty or null text is written back unchanged; any other text is filtered with
            // Char.IsWhiteSpace, which also removes tabs and line breaks.
            SessionIdBox.Text = String.IsNullOrEmpty(text) ? text : new string(text.Where(x => !Char.IsWhiteSpace(x)).ToArray());
            IntellisenseForInstant();
        }
        #endregion
    }
}
