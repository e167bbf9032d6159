/*
 * Refreshes and redraws this window's list of remote computers, which is held in four lists:
 * complete, online, in session and offline. DoRefresh saves a copy of the four lists and asks
 * m_rpcViewer to refill them by reference. It puts the saved copy back when the refresh fails or
 * there is no internet, then redraws the view, shows change toasts and updates the tray icon and
 * menu. UpdateFinalUI redraws without refetching: empty search text rebuilds the grouped view on a
 * new STA thread, while any other text rebuilds the search results on the UI dispatcher. Both
 * redraw paths read the "List" setting to choose a filter and heading, and they share
 * lstGroupNameID, Searchtext and Ent_ObsColGrpHostListData. The plan helpers read the user's plan
 * from RPCSettings.ini to decide what that user may see.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Management;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Interop;
using System.Windows.Input;
using System.ComponentModel;
using System.Web;
using Newtonsoft.Json;
using System.Data;
using System.Windows.Documents;

namespace ObriTo
{
    public partial class CalvaBexSuit : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Redraws the list from data already held, without contacting the server. searchText must
        /// not be null, because ToLower runs before the empty check and would throw
        /// NullReferenceException. The empty path filters on the Searchtext field, not on this
        /// parameter.
        /// </summary>
        public void UpdateFinalUI(string searchText)
        {
            if (string.IsNullOrEmpty(searchText.ToLower()))
            {
                try
                {
                    // App.bSimulateLogin asks for a one-time reload of lstGroupNameID for the
                    // current Username. Clearing the flag afterwards makes later redraws reuse the
                    // cached groups.
                    if (App.bSimulateLogin)
                    {
                        lstGroupNameID = FetchGroupsWithHostList(this.Username);
                        App.bSimulateLogin = false;
                    }
                }
                catch (Exception ex)
                {
                    RPCSuiteLog.WriteLogFile("Exeption @ calling groups list in DoAutoRefresh [" + ex.ToString() + "]");
                    // A failed fetch never reaches the line that clears the flag, and the flag is
                    // set true again here, so the next call retries the group fetch.
                    App.bSimulateLogin = true;
                }
				// The "List" setting picks both the filter passed to getGroups2 and the heading.
				// "0" gives filter "" with Always-ON Remote Access, "1" gives "1" with Online
				// Computers and "2" gives "2" with In Session Computers. "3" maps to filter "0"
				// with Offline Computers. Any other value leaves Ent_ObsColGrpHostListData and the
				// display untouched.
				if (ini.Read("List", "General Settings") == "0")
				{
					Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext,"");
					// DisplayUIThread gets its own thread, which is set to STA before Start
					// because WPF objects can only be created on STA threads. This method returns
					// without waiting for that thread.
					Thread myThread = new Thread(() => DisplayUIThread("Always-ON Remote Access"));
					myThread.SetApartmentState(ApartmentState.STA);
					myThread.Start();
				}
				else if (ini.Read("List", "General Settings") == "1")
				{
					Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext,"1");
					Thread myThread = new Thread(() => DisplayUIThread("Online Computers"));
					myThread.SetApartmentState(ApartmentState.STA);
					myThread.Start();
				}
				else if (ini.Read("List", "General Settings") == "2")
				{
					Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "2");
					Thread myThread = new Thread(() => DisplayUIThread("In Session Computers"));
					myThread.SetApartmentState(ApartmentState.STA);
					myThread.Start();
				}
				else if (ini.Read("List", "General Settings") == "3")
				{
					Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "0");
					Thread myThread = new Thread(() => DisplayUIThread("Offline Computers"));
					myThread.SetApartmentState(ApartmentState.STA);
					myThread.Start();
				}
			}
			else
			{
				try
				{
					// Search path: FinalCollection is rebuilt first. If that throws, the error is
					// logged and the search list below is still redrawn from the previous
					// FinalCollection.
					FinalCollection = GetCompleteObs();
				}
				catch (Exception ex)
				{
					RPCSuiteLog.WriteLogFile(string.Format("Error in {0} , Error : ", System.Reflection.MethodBase.GetCurrentMethod().Name) + ex?.Message);
				}
				try
				{
					// Dispatcher.Invoke is synchronous, so UpdateFinalUI returns only after the
					// search list has been rebuilt on the UI thread.
					Application.Current.Dispatcher.Invoke(() =>
					{
						UpdateOptimizedSerachList();
					});
				}
				catch (Exception ex)
				{
					RPCSuiteLog.WriteLogFile("Error in UpdateFinalUI, Error : " + ex.Message);
				}
			}

        }

        /// <summary>
        /// Returns true only when the stored plan_desc is exactly "free", compared
        /// case-sensitively. The plan is looked up under the username stored in the
        /// DesktopIconClick section, and an empty value is polled again.
        /// </summary>
        private bool IsFreeUser()
        {
            bool flag_plan = false;
            int cnt = 0;
            try
            {
                // Trace: reads happen at cnt 0 through 5, so there are six attempts with five 100
                // ms sleeps between them. A plan that stays empty therefore blocks the calling
                // thread for about 500 ms and then returns false. Any non-empty plan ends the loop
                // at once.
                while (true)
                {
                    IniFile ini = new IniFile("RPCSettings.ini");
                    string username = ini.Read("Username", "DesktopIconClick");
                    string userplan1 = ini.Read("plan_desc", username);

                    if (!string.IsNullOrEmpty(userplan1))
                    {
                        if (userplan1 == "free")
                        {
                            flag_plan = true;
                        }
                        break;
                    }
                    if (cnt >= 5)
                    {
                        break;
                    }
                    Thread.Sleep(100);
                    cnt++;
                }
            }
            catch (Exception ex)
            {
                // An exception stops the polling, and the method returns false, the same result as
                // a plan other than "free".
                RPCSuiteLog.WriteLogFile("Exception while Getting User plan type [" + ex.ToString() + "]");
            }

            return flag_plan;
        }

        /// <summary>
        /// Maps the plan from GetUserPlanTye to a group count. Only the exact lowercase strings
        /// "consumer/soho", "consumer" and "soho" give 5. "team", "enterprise", any other string,
        /// null and empty all give the default of 10.
        /// </summary>
        private int GetGroupDisplayCount()
        {
            int CountTobeDisplayed = 10;
            string strUserPlanTye = GetUserPlanTye();

            if (!string.IsNullOrEmpty(strUserPlanTye))
            {
                switch (strUserPlanTye)
                {
                    case "team":
                    case "enterprise":
                        CountTobeDisplayed = 10;
                        break;
                    case "consumer/soho":
                    case "consumer":
                    case "soho":
                        CountTobeDisplayed = 5;
                        break;
                }
            }
            return CountTobeDisplayed;
        }

        /// <summary>
        /// Allows group access only for the enterprise plan, compared case-insensitively, unlike
        /// IsFreeUser, which needs an exact "free". It reads the file once with no retry, so an
        /// empty or missing plan_desc returns false.
        /// </summary>
        private bool CanAccessGroups()
        {
            bool canaccess = false;
            IniFile ini = new IniFile("RPCSettings.ini");
            string username = ini.Read("Username", "DesktopIconClick");
            string userplan1 = ini.Read("plan_desc", username);
            if (!string.IsNullOrEmpty(userplan1))
            {
                if (userplan1.ToLower() == "enterprise")
                {
                    canaccess = true;
                }
            }
            return canaccess;
        }

        /// <summary>
        /// Full refresh: refetches the host lists through m_rpcViewer, then redraws them.
        /// App.isRefreshActive marks the run for other code. When App.HasPasswordChanged is set,
        /// the lists are not touched and GeneralRefreshForXaml runs instead.
        /// </summary>
        public void DoRefresh()
        {
			App.isRefreshActive = true;
            if (App.HasPasswordChanged == false)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // preventDoubleRefresh stops a nested or overlapping call from rebuilding the
                // lists while another rebuild is running. Such a call skips straight to the menu
                // and tray step below. The finally block resets the flag, even after the early
                // return.
                if (preventDoubleRefresh == false)
                {
                    // Connection-attempt tracking is reset before the lists are refetched.
                    // OnlineHoststryingConnection is static, so clearing it affects every instance
                    // of the window.
                    OnlineGridExpanded = false;
                    CalvaBexSuit.OnlineHoststryingConnection.Clear();
                    updatingConnectionStatus = false;
                    preventDoubleRefresh = true;
                    try
                    {
                        // Clearing the search box makes the redraw further down take the grouped
                        // view instead of search results.
                        treeSearchBox.Text = "";

                        // The four lists are copied before being cleared, so the last known
                        // computers can be put back if the server refresh fails or there is no
                        // connection.
                        List<GroupListDataModel> tmpCompleteHostList = new List<GroupListDataModel>();
                        List<GroupListDataModel> tmpOnlineList = new List<GroupListDataModel>();
                        List<GroupListDataModel> tmpInsessionList = new List<GroupListDataModel>();
                        List<GroupListDataModel> tmpOfflineList = new List<GroupListDataModel>();

                        if (CompleteHostList.Count != 0)
                        {
                            tmpCompleteHostList.AddRange(CompleteHostList);
                        }
                        if (OnlineList.Count != 0)
                        {
                            tmpOnlineList.AddRange(OnlineList);
                        }
                        if (InsessionList.Count != 0)
                        {
                            tmpInsessionList.AddRange(InsessionList);
                        }
                        if (OfflineList.Count != 0)
                        {
                            tmpOfflineList.AddRange(OfflineList);
                        }

                        CompleteHostList.Clear();
                        OnlineList.Clear();
                        InsessionList.Clear();
                        OfflineList.Clear();

                        Dictionary<string, string> ChangedOnlineList = new Dictionary<string, string>();
                        // This flag is set only by a counted false return from RefreshHostList.
                        // Thrown exceptions do not set it; they take the early-return path in the
                        // catch below.
                        bool rpcviewerException = false;

                        if (m_rpcViewer != null)
                        {
                            try
                            {
                                bool isLicenseUpdated = false;
                                // RefreshHostList refills all four lists by reference for this
                                // MACID. It also reports license changes, the computers whose
                                // state changed (name to new state), and whether this computer is
                                // online or in session.
                                if (m_rpcViewer.RefreshHostList(this.MACID, ref OnlineList, ref InsessionList, ref OfflineList, ref CompleteHostList, ref isLicenseUpdated, ref ChangedOnlineList, ref bSelfCompterOnline, ref bSelfComputerInsession) == false)
                                {
                                    // A false return counts as a failure only when ServiceType is
                                    // 2 or 3 and ServiceStarted is 1. Otherwise the lists keep
                                    // whatever RefreshHostList left in them.
                                    if ((ini.Read("ServiceType", "General Settings").Trim() == "2") || (ini.Read("ServiceType", "General Settings").Trim() == "3"))
                                    {
                                        if (ini.Read("ServiceStarted", "General Settings").Trim() == "1")
                                            rpcviewerException = true;
                                    }
                                }

                                    // After every refresh, failed or not: when the local computer
                                    // is online, the tray icon shows the host listener only if the
                                    // service type is 2 or 3 and the service has started. In all
                                    // other cases it shows session start.
                                    if (bSelfCompterOnline == true)
                                    {
                                        try
                                        {
                                            if (notifyIcon != null)
                                            {
                                                if ((ini.Read("ServiceType", "General Settings").Trim() == "2") || (ini.Read("ServiceType", "General Settings").Trim() == "3"))
                                                {
                                                    if (ini.Read("ServiceStarted", "General Settings").Trim() == "1")
                                                        notifyIcon.UpdateNotifyIcon((int)RPCSuiteIcon.RPCHostListener);
                                                    else
                                                        notifyIcon.UpdateNotifyIcon((int)RPCSuiteIcon.RPCSessionStart);
                                                }
                                                else
                                                    notifyIcon.UpdateNotifyIcon((int)RPCSuiteIcon.RPCSessionStart);
                                            }
                                            // When this computer reports online, any sticky note
                                            // being edited is taken out of edit mode.
                                            if (stickyNote != null)
                                                stickyNote.StopEditing();
                                        }
                                        catch (Exception ex)
                                        {
                                            RPCSuiteLog.WriteLogFile("Exception in - DoRefresh [" + ex.ToString() + "]");
                                        }
                                    }
                                    else if (bSelfComputerInsession == true)
                                    {
                                        try
                                        {
                                            //Set event only if PC is InSession.
                                            RPCSuiteLog.WriteLogFile("Setting event Hostis going to Insession - Dorefresh");
                                            // Signals the named auto-reset event
                                            // Global\RPCSessionStart. The Global prefix makes the
                                            // event visible across sessions. Setting it releases
                                            // one waiting thread, in any process, and the event
                                            // then resets. It is set only when this computer is in
                                            // session and not reported online.
                                            EventWaitHandle RPCSessionStart = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\RPCSessionStart");
                                            RPCSessionStart.Set();
                                        }
                                        catch (Exception ex)
                                        {
                                            RPCSuiteLog.WriteLogFile("Exception while Setting insession event - DoRefresh() [" + ex.ToString() + "]");
                                        }
                                    }
                            }
                            catch (Exception ex)
                            {
                                // The snapshot is put back, so the lists keep the last known
                                // computers.
                                CompleteHostList.Clear();
                                OnlineList.Clear();
                                InsessionList.Clear();
                                OfflineList.Clear();
                                CompleteHostList.AddRange(tmpCompleteHostList);
                                OnlineList.AddRange(tmpOnlineList);
                                InsessionList.AddRange(tmpInsessionList);
                                OfflineList.AddRange(tmpOfflineList);
                                RPCSuiteLog.WriteLogFile("Error in Refresh: " + ex.Message.ToString());
                                // The error text is shown on its own STA thread, so this method
                                // can go on to start the timer and return at once.
                                Thread myThread = new Thread(() => DisplayErrorMessageThread("Unable to connect to CalvaBex server. Try again."));
                                myThread.SetApartmentState(ApartmentState.STA);
                                myThread.Start();
                                if (timerViewerClose == null)
                                {
                                    timerViewerClose = new System.Windows.Threading.DispatcherTimer();
                                }
                                // timerViewerClose is reused when it already exists and is
                                // restarted with a 7000 ms interval. Timer_TickViewerClose runs
                                // when it elapses.
                                timerViewerClose.Interval = TimeSpan.FromMilliseconds(7000);
                                timerViewerClose.IsEnabled = true;
                                timerViewerClose.Tick += new EventHandler(Timer_TickViewerClose);
                                Mouse.OverrideCursor = Cursors.Arrow;
                                // The early return skips the redraw, the toasts and the menu and
                                // tray step, and App.isRefreshActive is not reset. The finally
                                // block still clears preventDoubleRefresh and the cursor.
                                return;
                            }
                        }

                        // When there is no internet, or a failure was counted above, the saved
                        // entries are appended back onto the four lists.
                        if (this.noInternet || rpcviewerException)
                        {
                            if (tmpCompleteHostList.Count != 0)
                                CompleteHostList.AddRange(tmpCompleteHostList);
                            if (tmpOnlineList.Count != 0)
                                OnlineList.AddRange(tmpOnlineList);
                            if (tmpInsessionList.Count != 0)
                                InsessionList.AddRange(tmpInsessionList);
                            if (tmpOfflineList.Count != 0)
                                OfflineList.AddRange(tmpOfflineList);
                        }

                        // Detaches the old items from HostListView before the view is redrawn.
                        HostListView.ItemsSource = null;

                        // Applies only to free users on a user account, and only to rows with the
                        // computer-dropdown arrow icon. MachineStatus 1 is shown as "Online", and
                        // the row for this computer hides its state. IsFreeUser can block here for
                        // about 500 ms.
                        if (App.IsUser)
                        {
                            if (IsFreeUser())
                            {
                                CompleteHostList.Where(x => x.ArrowIcon == "/Resources/ExpandCollapseIcon/computer-dropdown.png").ToList().ForEach(x => { if (x.MachineStatus == 1) { x.DisplayState = "Online"; } });
                                CompleteHostList.Where(x => x.ArrowIcon == "/Resources/ExpandCollapseIcon/computer-dropdown.png").ToList().ForEach(x => { if (x.ConnectionStatus == "You’re on this computer!") { x.ShowState = Visibility.Collapsed; } });
                            }
                        }
                        HostListView.Visibility = Visibility.Visible;
                        EmptyList.Visibility = Visibility.Collapsed;
                        SetupUAccessForNoHost.Visibility = Visibility.Collapsed;
                        SetupUAccessForNoHostGroup.Visibility = Visibility.Collapsed;
						// Uses the same "List" mapping as UpdateFinalUI. The box was cleared
						// above, so this takes the grouped path unless the text was set again in
						// between. The search path calls UpdateOptimizedSerachList directly,
						// without rebuilding FinalCollection.
						if (string.IsNullOrEmpty(treeSearchBox.Text.ToLower().ToLower()))
						{
							if (ini.Read("List", "General Settings") == "0")
							{
								Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "");
								Thread myThread = new Thread(() => DisplayUIThread("Always-ON Remote Access"));
								myThread.SetApartmentState(ApartmentState.STA);
								myThread.Start();
							}
							else if (ini.Read("List", "General Settings") == "1")
							{
								Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "1");
								Thread myThread = new Thread(() => DisplayUIThread("Online Computers"));
								myThread.SetApartmentState(ApartmentState.STA);
								myThread.Start();
							}
							else if (ini.Read("List", "General Settings") == "2")
							{
								Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "2");
								Thread myThread = new Thread(() => DisplayUIThread("In Session Computers"));
								myThread.SetApartmentState(ApartmentState.STA);
								myThread.Start();
							}
							else if (ini.Read("List", "General Settings") == "3")
							{
								Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "0");
								Thread myThread = new Thread(() => DisplayUIThread("Offline Computers"));
								myThread.SetApartmentState(ApartmentState.STA);
								myThread.Start();
							}

						}
                        else
                        {
                            UpdateOptimizedSerachList();
						}

                        // Change toasts appear only when the Notify setting is "1" and at least
                        // one computer changed state in this refresh.
                        if (ChangedOnlineList.Count > 0 && (ini.Read("Notify", "General Settings") == "1"))
                        {
                            ChangeListQueue.Clear();
                            int cnt = 0;
                            foreach (var item in ChangedOnlineList)
                            {
                                // cnt is raised before the check, so the first two changes are
                                // queued and the loop stops at the third. For example, five
                                // changes give two toasts.
                                cnt++;

                                if (cnt > 2)
                                {
                                    break;
                                }
                                string CompName = string.Empty;
                                // Names longer than 10 characters are cut to 9 characters plus
                                // "...". "WORKSTATION-01" (14 characters) becomes "WORKSTATI...",
                                // while a name of exactly 10 characters is kept whole.
                                if (item.Key.Length > 10)
                                    CompName = item.Key.Substring(0, 9) + "...";
                                else
                                    CompName = item.Key;
                                string Message = CompName + " is " + item.Value;
                                ChangeListQueue.Enqueue(Message);
                            }

                            while (ChangeListQueue.Count > 0)
                            {
                                string msg = ChangeListQueue.Dequeue();
                                // Each message gets its own thread, so the toasts appear together.
                                // msg is declared inside the loop, so each thread captures its own
                                // text. Each thread creates and shows its popup on the window's
                                // dispatcher, sleeps 7 s off the UI thread, then closes the popup
                                // on the dispatcher.
                                new Thread(() =>
                                {
                                    ToastPopUp_New popUp = null;
                                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(delegate
                                    {
                                        popUp = new ToastPopUp_New("",msg, NotificationType.Information, true, false);
                                        popUp.Show();
                                    }));
                                    System.Threading.Thread.Sleep(7000);
                                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(delegate
                                    {
                                        popUp.Close();
                                        popUp = null;
                                    }));
                                }).Start();
                            }
                            Thread.Sleep(10);
                        }

                        if (noInternet)
                        {
                            // With no internet, the message is shown in the window itself and uses
                            // the same 7-second timer as the failure path.
                            ViewerUnableToConnect.Text = "No Internet Connection.";
                            ViewerUnableToConnect.Visibility = Visibility.Visible;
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
                        // Runs after normal completion, after an uncaught exception and after the
                        // early return alike.
                        preventDoubleRefresh = false;
                        Mouse.OverrideCursor = null;
                    }
                }

                try
                {
                    // This menu and tray step also runs when the guarded rebuild was skipped. The
                    // upgrade menu appears only when PlanType is "Free User", the account type is
                    // "1" and Login under DesktopIconClick is "true". Every other case hides the
                    // upgrade and separator entries.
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
                            try
                            {
                                // In RPCViewer, the tray icon follows MinimizeTray only while
                                // ShowHidechkBox is enabled: "1" hides it and any other value
                                // shows it. With the check box disabled, the icon is left as it
                                // is. Other products always show the icon. Exceptions here are
                                // swallowed by the empty catch.
                                if ("RPCViewer" == App.ProductName)
                                {
                                    if (ShowHidechkBox.IsEnabled)
                                    {
                                        if (ini.Read("MinimizeTray", "General Settings") == "1")
                                        {
                                            notifyIcon.HideNotifyIcon();
                                            RPCSuiteLog.WriteLogFile("Hide 15");
                                        }
                                        else
                                        {
                                            notifyIcon?.ShowNotifyIcon();
                                        }
                                    }
                                }
                                else
                                {
                                    notifyIcon?.ShowNotifyIcon();
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    else
                    {
                        // Applies the same tray rule as the free-user branch above.
                        HideUpgradeMenu();
                        HideSeparatorMenu();
                        try
                        {
                            if ("RPCViewer" == App.ProductName)
                            {
                                string username = ini.Read("Username", "DesktopIconClick");
                                if (ShowHidechkBox.IsEnabled)
                                {
                                    if (ini.Read("MinimizeTray", "General Settings") == "1")
                                    {
                                        notifyIcon.HideNotifyIcon();
                                        RPCSuiteLog.WriteLogFile("Hide 16");
                                    }
                                    else
                                    {
                                        notifyIcon?.ShowNotifyIcon();
                                    }
                                }
                            }
                            else
                            {
                                notifyIcon?.ShowNotifyIcon();
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    RPCSuiteLog.WriteLogFile("Exception at Refresh Menu: " + ex.ToString());
                }
            }
            else
            {
                RPCSuiteLog.WriteLogFile("Refresh disabled as password has changed");
                this.GeneralRefreshForXaml();
            }

			App.isRefreshActive = false;
		}
        /// <summary>
        /// Waits 5 s on the calling thread, then runs DoRefresh synchronously on the window's
        /// dispatcher, with the window showing a wait cursor during the refresh. If this is called
        /// from the UI thread, the sleep freezes the window for those 5 s.
        /// </summary>
        private void StartRefreshOnMaxHostReached()
        {
            System.Threading.Thread.Sleep(5000);
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(delegate
            {
                this.Cursor = Cursors.Wait;
                DoRefresh();
                this.Cursor = Cursors.Arrow;
            }));
        }


        /// <summary>
        /// Both branches behave the same for the caller. Dispatcher.Invoke blocks until the action
        /// finishes and passes its exceptions back to the caller, just as the direct call does.
        /// </summary>
        public void DispatchIfNecessary(Action action)
        {
            if (!Dispatcher.CheckAccess())//check if the current thread has access to the dispatcher thread
                Dispatcher.Invoke(action);//invoke if the current thread doesnt own the dispatcher
            else
                action();                //if the current thread owns the dispatcher then execute the code
        }
    }
}
