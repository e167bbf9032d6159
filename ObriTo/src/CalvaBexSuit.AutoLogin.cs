/*
 * Runs the automatic sign-in for the main window. It first restarts a logout listener and a
 * trial-days thread, then resolves a stored device ID and username from the settings file. It then
 * calls the viewer's password or SSO login and branches on the integer that login returns. On
 * success (1 or -3) it loads role flags, fetches and draws the host list and group tree, restarts
 * the background event threads, sets the tray icon, shows status toasts and saves the username
 * list; other codes put an error text in the login panel. It ends by adjusting the one-time access
 * panels and resetting the cursor and the fresh-login flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Threading;
using System.ComponentModel;
using ObriTo;
using Newtonsoft.Json;
using System.Web;
using System.Diagnostics;
using System.Web.UI;
using System.Xml.Linq;

namespace ObriTo
{
	public partial class CalvaBexSuit : Window, INotifyPropertyChanged
	{
		#region Function: StartLogin
		public void StartLogin(bool bFromDesktopClick)
		{
			RPCSuiteLog.WriteLogFile("^^ AutoLogin Start");

			// The wait cursor covers the whole sequence and is reset to the arrow near the end of
			// the method and in the exception paths.
			Mouse.OverrideCursor = Cursors.Wait;

			try
			{
				// Every background thread in this method follows the same pattern: abort the
				// previous instance if it is still alive, then create a new STA thread, store it
				// in the same field and start it, so each field holds at most one running
				// listener.
				if (LogoutEventThread != null && LogoutEventThread.IsAlive)
				{
					LogoutEventThread.Abort();
				}
				LogoutEventThread = new Thread(WaitForLogoutEvent);
				LogoutEventThread.SetApartmentState(ApartmentState.STA);
				LogoutEventThread.Start();
			}
			catch (Exception ex)
			{
				RPCSuiteLog.WriteLogFile("exception while AutoLogin - LogoutEventThread [" + ex.ToString() + "]");
			}

			try
			{
				RPCSuiteLog.WriteLogFile("calling - GetFreeTrailDays Thread");
				// This thread is kept only in a local variable, so no later call can abort it the
				// way the field-held threads are aborted.
				Thread FreeTrialThread = new Thread(GetFreeTrailDays);
				if (FreeTrialThread != null)
				{
					FreeTrialThread.SetApartmentState(ApartmentState.STA);
					FreeTrialThread.Start();
				}
			}
			catch (Exception ex)
			{
				RPCSuiteLog.WriteLogFile("exception while Start AutoLogin- GetFreeTrailDays [" + ex.ToString() + "]");
			}

			try
			{
				GetUserType();
				String sUserType = String.Empty;

				// The LogoutRequired key is read from a section named after the stored username. A
				// value of "1" returns here, before any panel is reset and before the login call.
				if (ini.Read("LogoutRequired", ini.Read("Username", "DesktopIconClick")) == "1")
				{
					return;
				}
				// A stored plan type of "Sub User" is blanked before login. Any other plan type is
				// kept as it is.
				if (ini.Read("PlanType", "General Settings") == "Sub User")
				{
					ini.Write("PlanType", string.Empty, "General Settings");
				}
			}
			catch (Exception ex)
			{
				RPCSuiteLog.WriteLogFile("exception while AutoLogin time - GetUserType [" + ex.ToString() + "]");
			}
			Searchtext = String.Empty;

			App.isFreshLogin = true;
			bool bForcefulLogin = false;
			NoHostForUser = false;
			ConfigureNowGrid.Visibility = Visibility.Hidden;
			SetupUAccessForNoHost.Visibility = Visibility.Hidden;
			UsernameIntellisense.Visibility = Visibility.Hidden;
			LoggedInGrid.Visibility = Visibility.Hidden;

			// bSSOLogin decides which login panel is visible and, further down, which login call
			// runs and which fields the failure path clears.
			if (bSSOLogin)
			{
				LoginGrid.Visibility = Visibility.Collapsed;
				SSOLoginGrid.Visibility = Visibility.Visible;
			}
			else
			{
				LoginGrid.Visibility = Visibility.Visible;
				SSOLoginGrid.Visibility = Visibility.Collapsed;
			}

			OneTimeRPCGrid.Visibility = Visibility.Hidden;
			ConnectOneTimeRPCGrid.Visibility = Visibility.Hidden;
			// A span of 3 lets the always-on panel fill the row while both one-time panels are
			// hidden. The tail of the method narrows it to 1 or 2 when those panels are shown.
			Grid.SetColumnSpan(AlwaysOnRPCGrid, 3);
			App.LastReadHostList = string.Empty;

			try
			{
				OldUserLoginText.Visibility = Visibility.Hidden;
				OnlineHoststryingConnection.Clear();
				updatingConnectionStatus = false;

				if (m_rpcViewer == null)
				{
					m_rpcViewer = new ObriTo.RPC_Components.RPCViewer(this);
				}
				RPCSuiteLog.WriteLogFile("RPCSuite : Auto Login : Start");
				string rpcViewerUsername = ini.Read("Username", "DesktopIconClick");
				// Names longer than 20 characters are cut to 17 characters plus "...", giving 20.
				// For example, a 25-character username shows as its first 17 characters in lower
				// case followed by "...".
				if (rpcViewerUsername.Length > 20)
				{
					string strTemp = rpcViewerUsername.Substring(0, 17);
					UsernameForDisplayLabel.Text = strTemp.ToLower() + "...";
				}
				else
				{
					UsernameForDisplayLabel.Text = rpcViewerUsername.ToLower();
				}
				if (m_rpcViewer != null)
				{
					try //to avoid Host offline and unable to remote
					{
						ClearHostsInTree();
						ServerCommunicator serverCommunicator = new ServerCommunicator(this);
						// The device ID is resolved in order: the in-memory MACID, then the ID key
						// in General Settings, then GetMACAddress. Any newly found value is
						// written back, so later runs read it from the file.
						if (String.IsNullOrEmpty(MACID))
						{
							if (String.IsNullOrEmpty(ini.Read("ID", "General Settings").Trim()))
							{
								MACID = GetMACAddress(MACID);
								if (!String.IsNullOrEmpty(MACID))
								{
									ini.Write("ID", MACID, "General Settings");
								}
							}
							else
							{
								MACID = ini.Read("ID", "General Settings").Trim();
							}
						}
						if (String.IsNullOrEmpty(MACID))//check the getting mac address is succcessful or not
						{
							// If every source above came back empty, a random 12-character
							// uppercase string is used instead. It is persisted the same way, so
							// the fallback stays stable across runs.
							MACID = App.RandomString(12).ToUpper();
							if (!String.IsNullOrEmpty(MACID))
							{
								ini.Write("ID", MACID, "General Settings");
							}
							RPCSuiteLog.WriteLogFile(DateTime.Now.ToString() + " MACID API failed ..creating 12 digits random number");
						}
						LoadPoxyDict();
						string viewerPassword1 = string.Empty;
						string viewerPassword2 = string.Empty;

						// The return code selects every branch below. Both 1 and -3 are treated as
						// success; -1, -2, -5, -10, -4, -7, -13 and -14 each have their own
						// branch. Any other value goes to the password-changed path or to the
						// invalid-credentials message.
						int loginSuccessful=0;
						if (!bSSOLogin)
						{
							// The password path passes App.m_LoginPassword and the SSO path passes
							// no password. Both fill the online, in-session and offline lists and
							// the current host list by reference.
							loginSuccessful = m_rpcViewer.LoginAndDisplayHostList(MACID, rpcViewerUsername, App.m_LoginPassword, ref OnlineList, ref InsessionList, ref OfflineList, ref m_isNewAccount, ref m_currentHostList, viewerPassword1, viewerPassword2, bForcefulLogin, bSSOLogin);
						}
						else
						{
							loginSuccessful = m_rpcViewer.LoginAndDisplayHostListWithSSO(MACID, rpcViewerUsername, ref OnlineList, ref InsessionList, ref OfflineList, ref m_isNewAccount, ref m_currentHostList, viewerPassword1, viewerPassword2, bForcefulLogin, bSSOLogin);
						}

						if (loginSuccessful == 1 || loginSuccessful == -3)
						{
							Username = ini.Read("Username", "DesktopIconClick");

							try
							{
								optionsToolStripMenuItem.Visibility = Visibility.Visible;
								if (notifyIcon != null)
								{
									notifyIcon.ShowPreferenceMenuItem();
								}
							}
							catch (Exception) { }

							if (ini.Read("PlanType", "General Settings") == "Free User")
							{
								RPCSuiteLog.WriteLogFile("AutoLogin called plan type : Free User ::  Calling GetUserType to get latest user plan.");
							}

							// These calls set App.IsWindows7orAbove and App.IsWindows10orAbove, so
							// they must run before those flags are read just below.
							IsWindows7andAbove();
							IsWindows10andAbove();
							{
								if (App.IsWindows10orAbove)
								{
									try
									{
										// The DoWork thread starts only on Windows 10 or later.
										// The print-driver thread below needs only Windows 7 or
										// later.
										if (BHSThread != null && BHSThread.IsAlive)
										{
											BHSThread.Abort();
										}

										BHSThread = new Thread(DoWork);
										BHSThread.SetApartmentState(ApartmentState.STA);
										BHSThread.Start();
									}
									catch (Exception ex)
									{
										RPCSuiteLog.WriteLogFile("exception while StartLogin - DoWork [" + ex.ToString() + "]");
									}
								}
							}

							// Implemented From RPViewer - Music Printer Installation, for windows 7 & above operating systems
							if (App.IsWindows7orAbove)
							{
								try
								{
									if (PrinterInstallThread != null && PrinterInstallThread.IsAlive)
									{
										PrinterInstallThread.Abort();
									}

									PrinterInstallThread = new Thread(DoPrintDriverWork);
									PrinterInstallThread.SetApartmentState(ApartmentState.STA);
									PrinterInstallThread.Start();

								}
								catch (Exception ex)
								{
									RPCSuiteLog.WriteLogFile("exception while StartLogin - DoWork [" + ex.ToString() + "]");

								}
							}
						}

						if (loginSuccessful == 1 || loginSuccessful == -3) //added -3 to cater for force login
						{
							// A separate IniFile over RPCSettings.ini is read for the rest of the
							// success path. The local Username here is distinct from the Username
							// member assigned above.
							IniFile l_iniFile = new IniFile("RPCSettings.ini");
							string Username = l_iniFile.Read("Username", "DesktopIconClick");

							// Each role flag is true only when its key in the user's section is
							// exactly "1" after trimming. A missing key or any other value gives
							// false, so more than one flag can be true, or none.
							if (l_iniFile.Read("SubUser", Username).Trim() == "1")
							{
								App.IsSubUser = true;
							}
							else
							{
								App.IsSubUser = false;
							}

							if (l_iniFile.Read("SuperAdmin", Username).Trim() == "1")
							{
								App.IsSuperAdmin = true;
							}
							else
							{
								App.IsSuperAdmin = false;
							}

							if (l_iniFile.Read("User", Username).Trim() == "1")
							{
								App.IsUser = true;
							}
							else
							{
								App.IsUser = false;
							}

							if (l_iniFile.Read("SubAdmin", Username).Trim() == "1")
							{
								App.IsSubAdmin = true;
							}
							else
							{
								App.IsSubAdmin = false;
							}

							// Login is set to "true" and RememberAutoLogin to "0" before the check
							// below reads Login back.
							l_iniFile.Write("Login", "true", "DesktopIconClick");
							l_iniFile.Write("RememberAutoLogin", "0", "General Settings");
							ViewerLoggedIn = true;
							/*CSDK-48*/
							if (l_iniFile.Read("Login", "DesktopIconClick") == "true")
							{
								// The trial-authentication thread starts only when all of these
								// hold: service type 2 or 3, service started, plan type "Free
								// User" and App.LAccountType() returning "1".
								if (l_iniFile.Read("ServiceType", "General Settings").Trim() == "2" || l_iniFile.Read("ServiceType", "General Settings").Trim() == "3")
								{
									if (l_iniFile.Read("ServiceStarted", "General Settings").Trim() == "1" && l_iniFile.Read("PlanType", "General Settings") == "Free User" && App.LAccountType() == "1")
									{
										Thread FreeTrialStatusThread = new Thread(AutoLoginEnableAuthentication);
										FreeTrialStatusThread.SetApartmentState(ApartmentState.STA);
										FreeTrialStatusThread.Start();
									}
								}
							}
							// The per-user SSOLOgin key overwrites bSSOLogin. This affects which
							// fields the exception path clears on a later failure.
							if (l_iniFile.Read("SSOLOgin", rpcViewerUsername) == "1")
							{
								bSSOLogin = true;
							}
							else
							{
								bSSOLogin = false;
							}
							//CMEN-164
							try
							{
								// List is set to "0" here. The empty-list branch further down
								// reads it back to choose its message text.
								l_iniFile.Write("List", "0", "General Settings");
							}
							catch (Exception)
							{
								RPCSuiteLog.WriteLogFile("Unable to Set \"online\" as default tab.");
							}

							// Users and super admins see the configure panel only for one product
							// name, and the free-trial variant otherwise. All other roles have
							// both the configure and sign-up panels hidden and the group list
							// margin set to zero.
							if (App.IsUser || App.IsSuperAdmin)
							{
								if ("CalvaBex" == App.ProductName)
								{
									ConfigureNowGrid.Visibility = Visibility.Visible;
								}
								else
								{
									ConfigureNowGrid.Visibility = Visibility.Hidden;
									ShowFreeTrialWithoutConfigureGrid();
									RPCSuiteLog.WriteLogFile("ShowFreeTrialWithoutConfigureGrid13");
								}
							}
							else
							{
								ConfigureNowGrid.Visibility = Visibility.Hidden;
								SignUpNowGrid.Visibility = Visibility.Hidden;
								GroupHostListView.Margin = new Thickness(0, 0, 0, 0);
							}

							string strAccStatus = l_iniFile.Read("AccountStatus", "General Settings");
							// Account status "S" shows the upgrade banner. The ecomflag value
							// picks the text: "Y" offers reactivation, "S" says to contact the
							// admin and hides the button, and "FT", "N" or empty offers an
							// upgrade. Any other ecomflag leaves the banner text as it was. In
							// every "S" case the trial and configure panels are hidden.
							if (strAccStatus == "S")
							{
								UpgradeGrid.Visibility = Visibility.Visible;
								// The settings file is reopened and the status read again, so the
								// nested checks below compare against the latest stored value.
								l_iniFile = new IniFile("RPCSettings.ini");
								strAccStatus = l_iniFile.Read("AccountStatus", "General Settings");
								string strEcomFlag = l_iniFile.Read("ecomflag", Username);
								if (strEcomFlag == "Y" && strAccStatus == "S")
								{
									UpgradeMsg.Text = "Your account has been suspended. In order to continue using the services, reactivate your account.";
									Upgrade.Content = "Reactivate";
								}
								else if (strEcomFlag == "FT" || strEcomFlag == "S" || string.IsNullOrEmpty(strEcomFlag) || strEcomFlag == "N")
								{
									if (strAccStatus == "S")
									{
										//CMEN-152
										if (strEcomFlag == "S" && strAccStatus == "S")
										{
											UpgradeMsg.Text = "Your account has been suspended. In order to reactivate your account contact your admin.";
											Upgrade.Visibility = Visibility.Hidden;
										}
										else
										{
											UpgradeMsg.Text = "Your account has been suspended. In order to reactivate and continue using the services, upgrade now.";
											Upgrade.Visibility = Visibility.Visible;
											Upgrade.Content = "Upgrade Now";
										}
									}
								}
								FreeTrialWithoutConfigureGrid.Visibility = Visibility.Hidden;
								FreeTrialGrid.Visibility = Visibility.Hidden;
								ConfigureNowGrid.Visibility = Visibility.Hidden;
							}

							//Issue RC005620
							Dictionary<string, string> htUserStatusChange = new Dictionary<string, string>();
							string updatetime = String.Empty;
							string host_Usernames = String.Empty;
							string emails = String.Empty;
							string vATViewer = l_iniFile.Read("ViewerAT", "AT");
							// The host list request uses the viewer access token from the AT
							// section and the current content of the password box.
							serverCommunicator.GetHostList(vATViewer, rpcViewerUsername, password.Password, ref updatetime, ref host_Usernames, ref emails);

							bool isWindowSecurityDependent = false;
							// Fills the three status lists and CompleteHostList, and sets the
							// flags that record whether this computer is online or in session.
							m_rpcViewer.PopulateAndDisplayHostList(host_Usernames, ref OnlineList, ref InsessionList, ref OfflineList, ref CompleteHostList, emails, ref isWindowSecurityDependent, ref htUserStatusChange, ref bSelfCompterOnline, ref bSelfComputerInsession);//issue RC005620
							RPCSuiteLog.WriteLogFile("After PopulateAndDisplayHostList");
							RefreshIcon.Visibility = Visibility.Hidden;
							m_viewerUsername = rpcViewerUsername;
							m_viewerPassword = password.Password;

							InitHostTree();

							string strSubUser = l_iniFile.Read("SubUser", rpcViewerUsername);
							string strSuperAdmin = l_iniFile.Read("SuperAdmin", rpcViewerUsername);
							string strUser = l_iniFile.Read("User", rpcViewerUsername);
							string strSubAdmin = l_iniFile.Read("SubAdmin", rpcViewerUsername);
							// Groups are fetched only when the User key is exactly "0". Otherwise
							// lstGroupNameID keeps whatever it held before getGroups2 builds the
							// tree data from it.
							if (strUser == "0")
							{
								RPCSuiteLog.WriteLogFile("Before FetchGroupsWithHostList");
								lstGroupNameID = FetchGroupsWithHostList(rpcViewerUsername);
								RPCSuiteLog.WriteLogFile("After FetchGroupsWithHostList");
							}
							RPCSuiteLog.WriteLogFile("Before getGroups2");
							Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, "", "");
							GroupHostListView.ItemsSource = Ent_ObsColGrpHostListData;
							RPCSuiteLog.WriteLogFile("After getGroups2");
							CheckForExpandTreeViewItem("");
							GroupGrid.Visibility = Visibility.Visible;
							ListGrid.Visibility = Visibility.Hidden;
							LoggedInGrid.Visibility = Visibility.Visible;
							ComputersLoadGrid.Visibility = Visibility.Hidden;
							GroupHostListView.Visibility = Visibility.Visible;
							GroupHostListView.Items.Refresh();
							Refresh(GroupHostListView);
							// With no group data the view switches to the flat list with the empty
							// message. Because List was just set to "0", the text is "No computers
							// added yet" unless that write failed.
							if (Ent_ObsColGrpHostListData.Count == 0)
							{
								EmptyList.Visibility = Visibility.Visible;
								HostListView.Visibility = Visibility.Hidden;
								GroupHostListView.Visibility = Visibility.Hidden;
								ListGrid.Visibility = Visibility.Visible;
								GroupGrid.Visibility = Visibility.Hidden;
								if (l_iniFile.Read("List", "General Settings") == "0")
								{
									NoListContent = "No computers added yet";
								}
								else
								{
									NoListContent = "No computers";
								}
							}
							// The block of listener threads below runs only when the service is
							// not both of type 2 or 3 and started. Within it, only super admins
							// get the personal-key listener, and only non-User roles get the group
							// add, delete and rename listeners.
							if (!((l_iniFile.Read("ServiceType", "General Settings").Trim() == "2"
													|| l_iniFile.Read("ServiceType", "General Settings").Trim() == "3") &&
									l_iniFile.Read("ServiceStarted", "General Settings").Trim() == "1"))
							{
								// To get update notification
								if (SuiteWebsocketForRefreshThread != null && SuiteWebsocketForRefreshThread.IsAlive)
								{
									SuiteWebsocketForRefreshThread.Abort();
								}

								SuiteWebsocketForRefreshThread = new Thread(StartNewWesockAutoRefresh);
								SuiteWebsocketForRefreshThread.SetApartmentState(ApartmentState.STA);
								SuiteWebsocketForRefreshThread.Start();

								if (AccessTokenCheckThread != null && AccessTokenCheckThread.IsAlive)
								{
									AccessTokenCheckThread.Abort();
								}
								AccessTokenCheckThread = new Thread(CheckIfATValidThread);
								AccessTokenCheckThread.SetApartmentState(ApartmentState.STA);
								AccessTokenCheckThread.Start();

								if (SuitePingThread != null && SuitePingThread.IsAlive)
								{
									SuitePingThread.Abort();
								}

								SuitePingThread = new Thread(StartPingForProxies);
								SuitePingThread.SetApartmentState(ApartmentState.STA);
								SuitePingThread.Start();

								if (RemoveHostReceiveEventthread != null && RemoveHostReceiveEventthread.IsAlive)
								{
									RemoveHostReceiveEventthread.Abort();
								}
								RemoveHostReceiveEventthread = new Thread(RemoveHostReceiveEvent);
								RemoveHostReceiveEventthread.SetApartmentState(ApartmentState.STA);
								RemoveHostReceiveEventthread.Start();

								if (App.IsSuperAdmin)
								{
									if (ChangePersonalKeyEventThread != null && ChangePersonalKeyEventThread.IsAlive)
									{
										ChangePersonalKeyEventThread.Abort();
									}
									ChangePersonalKeyEventThread = new Thread(WaitForPersonalKeyChangeEvent);
									ChangePersonalKeyEventThread.SetApartmentState(ApartmentState.STA);
									ChangePersonalKeyEventThread.Start();
								}

								if (EndSessionReceiveEventthread != null && EndSessionReceiveEventthread.IsAlive)
								{
									EndSessionReceiveEventthread.Abort();
								}
								EndSessionReceiveEventthread = new Thread(EndSessionReceiveEvent);
								EndSessionReceiveEventthread.SetApartmentState(ApartmentState.STA);
								EndSessionReceiveEventthread.Start();

								if (RenameReceiveEventthread != null && RenameReceiveEventthread.IsAlive)
								{
									RenameReceiveEventthread.Abort();
								}
								RenameReceiveEventthread = new Thread(RenameHostReceiveEvent);
								RenameReceiveEventthread.SetApartmentState(ApartmentState.STA);
								RenameReceiveEventthread.Start();

								if (!App.IsUser)
								{
									if (DeleteGroupEventThread != null && DeleteGroupEventThread.IsAlive)
									{
										DeleteGroupEventThread.Abort();
									}
									DeleteGroupEventThread = new Thread(DeleteGroupBroadcastEvent);
									DeleteGroupEventThread.SetApartmentState(ApartmentState.STA);
									DeleteGroupEventThread.Start();

									if (AddGroupEventThread != null && AddGroupEventThread.IsAlive)
									{
										AddGroupEventThread.Abort();
									}
									AddGroupEventThread = new Thread(AddGroupBroadcastEvent);
									AddGroupEventThread.SetApartmentState(ApartmentState.STA);
									AddGroupEventThread.Start();

									if (RenameGroupEventThread != null && RenameGroupEventThread.IsAlive)
									{
										RenameGroupEventThread.Abort();
									}
									RenameGroupEventThread = new Thread(RenameGroupBroadcastEvent);
									RenameGroupEventThread.SetApartmentState(ApartmentState.STA);
									RenameGroupEventThread.Start();
								}
								if (SendMessageToHostEventthread != null && SendMessageToHostEventthread.IsAlive)
								{
									SendMessageToHostEventthread.Abort();
								}
								SendMessageToHostEventthread = new Thread(SendMessageToHostEvent);
								SendMessageToHostEventthread.SetApartmentState(ApartmentState.STA);
								SendMessageToHostEventthread.Start();
								// End: to get update notification

							}

							// The email rename and remove listeners and the account-status
							// listener start on every successful login, whatever the service
							// state.
							if (RenameEmailEventthread != null && RenameEmailEventthread.IsAlive)
							{
								RenameEmailEventthread.Abort();
							}
							RenameEmailEventthread = new Thread(RenameMailEvent);
							RenameEmailEventthread.SetApartmentState(ApartmentState.STA);
							RenameEmailEventthread.Start();

							if (RemoveEmailEventthread != null && RemoveEmailEventthread.IsAlive)
							{
								RemoveEmailEventthread.Abort();
							}
							RemoveEmailEventthread = new Thread(RemoveMailEvent);
							RemoveEmailEventthread.SetApartmentState(ApartmentState.STA);
							RemoveEmailEventthread.Start();

							#region Autologin Account Change Event Thread
							try
							{
								if (AccountStatusChangeEventThread != null && AccountStatusChangeEventThread.IsAlive)
								{
									AccountStatusChangeEventThread.Abort();
								}
								AccountStatusChangeEventThread = new Thread(WaitForAccountStatusChangeEvent);
								AccountStatusChangeEventThread.SetApartmentState(ApartmentState.STA);
								AccountStatusChangeEventThread.Start();
							}
							catch (Exception ex)
							{
								RPCSuiteLog.WriteLogFile("exception while AutoLogin - AccountStatusChangeEventThread [" + ex.ToString() + "]");
							}

							#endregion

							SelectedListName.Text = "Always-ON Remote Access";
							CompleteListCheck();

							if (notifyIcon != null)
							{
								// When the service is of type 2 or 3 and started, the tray shows
								// SERVICE if InSession is "1" and ARMED otherwise. In every other
								// case it shows LOGIN.
								if ((l_iniFile.Read("ServiceType", "General Settings").Trim() == "2"
								|| l_iniFile.Read("ServiceType", "General Settings").Trim() == "3")
								&& l_iniFile.Read("ServiceStarted", "General Settings").Trim() == "1")
								{
									GroupHostListView.Margin = new Thickness(0, 0, 0, 0);
									if (l_iniFile.Read("InSession", "General Settings") == "1")
									{
										notifyIcon.UpdateNotifyIcon(RPC_ICON_STATUS.SERVICE);
									}
									else
									{
										notifyIcon.UpdateNotifyIcon(RPC_ICON_STATUS.ARMED);
									}
								}
								else
								{
									notifyIcon.UpdateNotifyIcon(RPC_ICON_STATUS.LOGIN);
								}
							}

							#region Display Login Notification
							// Toasts appear only when there are status changes and Notify is "1".
							// The loop stops after two entries, taken in the map's enumeration
							// order.
							if (htUserStatusChange.Count > 0 && l_iniFile.Read("Notify", "General Settings") == "1")
							{
								ChangeListQueue.Clear();
								int iIndex = 0;
								foreach (KeyValuePair<string, string> item in htUserStatusChange)
								{
									iIndex++;
									if (iIndex > 2)
									{
										break;
									}

									string strTempHostname = string.Empty;
									// Names longer than 10 characters become their first 9
									// characters plus "...". For example, "WORKSTATION-07" (14
									// characters) shows as "WORKSTATI...", while a name of exactly
									// 10 characters is kept whole.
									if (item.Key.Length > 10)
									{
										strTempHostname = item.Key.Substring(0, 9) + "...";
									}
									else
									{
										strTempHostname = item.Key;
									}

									String strInfo = strTempHostname + " is " + item.Value.ToString();
									ChangeListQueue.Enqueue(strInfo);
								}

								while (ChangeListQueue.Count > 0)
								{
									String strMsg = ChangeListQueue.Dequeue();
									// Each toast gets its own thread, so several toasts show at
									// the same time. The popup is created and closed through the
									// window's Dispatcher because WPF windows must be touched on
									// the UI thread, and the 5000 ms sleep happens off that
									// thread.
									new Thread(() =>
									{
										ToastPopUp_New popUp = null;
										this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)delegate
										{
											popUp = new ToastPopUp_New("", strMsg, NotificationType.Information, true, false);
											popUp.Show();
										});
										Thread.Sleep(5000);
										this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)delegate
										{
											popUp.Close();
											popUp = null;
										});
									}).Start();
								}
								Thread.Sleep(10);
							}
							#endregion

							try
							{
								// Only logins not started from the desktop icon record the
								// username. Both stored lists are then rewritten to
								// StoredValues.xml, and any failure during the save is swallowed.
								if (!bFromDesktopClick)
								{
									if (!StoredUsernameCompleteList.Contains(rpcViewerUsername))
									{
										StoredUsernameCompleteList.Add(rpcViewerUsername);
									}

                                    string sPath = App.dataPath;
                                   
									XElement xEle = new XElement("Data",
										new XElement("SessionIDs", from emp in StoredSessionIDCompleteList
																   select new XElement("sessionID", emp)),
									new XElement("Usernames", from emp in StoredUsernameCompleteList
															  select new XElement("Username", emp)));
                                    // The path is built by plain concatenation, so App.dataPath is
                                    // expected to end with a directory separator.
                                    xEle.Save(sPath + "StoredValues.xml");
                                   
								}
							}
							catch (Exception) { }

							LoggedInLabel.Visibility = Visibility.Visible;
							LoginLabel.Visibility = Visibility.Hidden;
							UsernameIntellisense.Visibility = Visibility.Hidden;
							LogoutMenu.Visibility = Visibility.Visible;

							RPCSuiteLog.WriteLogFile("RPCSuite : AutoLogin : Success");
							// Group controls appear for every role except User and SubUser. Sub
							// users get a narrower expand/collapse margin (360 instead of 415)
							// further down.
							if (!App.IsUser && !App.IsSubUser)
							{
								AddGroupIcon.Visibility = Visibility.Visible;
								TBLine.Visibility = Visibility.Visible;
								AllComputerList.Header = "All Computers / Groups";
								ExpandCollapseIcon.Margin = new Thickness(415, -3, 0, 11);
							}
							else
							{
								AddGroupIcon.Visibility = Visibility.Hidden;
								TBLine.Visibility = Visibility.Hidden;
								AllComputerList.Header = "All Computers";
							}

							// Every role except User shows the expand/collapse icon and uses a
							// 20-pixel right margin for the refresh icon. User hides the icon and
							// uses a 50-pixel margin.
							if (!App.IsUser)
							{
								ExpandCollapseIcon.Visibility = Visibility.Visible;
								RefreshIcon.Margin = new Thickness(0, 0, 20, 12);
								if (App.IsSubUser)
								{
									ExpandCollapseIcon.Margin = new Thickness(360, -3, 0, 11);
								}
							}
							else
							{
								ExpandCollapseIcon.Visibility = Visibility.Hidden;
								RefreshIcon.Margin = new Thickness(0, 0, 50, 12);
							}
						}
						else if (loginSuccessful == -1)
						{
							// Each failure branch from here on writes its message into
							// LoginErrorText. Most also copy it to the SSO panel, so the text
							// shows whichever panel is visible.
							this.LoginErrorText.Text = "Make sure you are connected to the internet";
							this.LoginErrorText.Visibility = Visibility.Visible;
							CopyLoginErrorToSSOPanel();
							RPCSuiteLog.WriteLogFile(DateTime.Now.ToString() + " No Internet Connection");
						}
						else if (loginSuccessful == -2)
						{
							this.LoginErrorText.Text = @"Please download an older version of CalvaBex for using this account.";
							this.LoginErrorText.Visibility = Visibility.Visible;
							CopyLoginErrorToSSOPanel();
							RPCSuiteLog.WriteLogFile(DateTime.Now.ToString() + " Please download an older version of CalvaBex for using this account.");
						}
						else if (loginSuccessful == -5)
						{
							// For this code the error text is cleared, and only the old-account
							// notice is shown.
							this.LoginErrorText.Text = "";
							this.LoginErrorText.Visibility = Visibility.Hidden;
							OldUserLoginText.Visibility = Visibility.Visible;
							RPCSuiteLog.WriteLogFile(DateTime.Now.ToString() + " Old User Account");
						}
						//CAREV-291
						else if (loginSuccessful == -10)
						{
							// The account-cancel handler runs on its own thread. The immediate
							// return skips the cursor reset and the one-time panel logic at the
							// end of the method.
							new Thread(HandleAccountCancelMsg).Start();
							return;
						}
						else if (loginSuccessful == -4)
						{
							// As in the final else branch, a visible configure panel is swapped
							// for the sign-up panel. Login is written as "false" so the stored
							// session is not treated as signed in.
							if (ConfigureNowGrid.Visibility == Visibility.Visible)
							{
								ConfigureNowGrid.Visibility = Visibility.Hidden;
								SignUpNowGrid.Visibility = Visibility.Visible;
							}
							this.LoginErrorText.Text = "Invalid email address or password";
							this.LoginErrorText.Visibility = Visibility.Visible;
							CopyLoginErrorToSSOPanel();
							RPCSuiteLog.WriteLogFile("ObriTo : AUTHENTICATION FAILED Show login page.");
							ini.Write("Login", "false", "DesktopIconClick");
							App.HasPasswordChanged = false;
						}
						//CAREV-751 Resolved, 2Factor authentication popup win closed.
						else if (loginSuccessful == -7)
						{
							// For this code the branch only writes a log entry and changes nothing
							// on screen.
							RPCSuiteLog.WriteLogFile("2FA : 2Factor authentication popup win closed.");
						}
						//CSDK-502
						else if (loginSuccessful == -13)
						{
							RPCSuiteLog.WriteLogFile("2FA : 2Factor authentication was disabled.");
							LoginErrorText.Visibility = Visibility.Visible;
							LoginErrorText.Text = "Two-step verification has been disabled for this account. Try logging in again.";
							CopyLoginErrorToSSOPanel();
						}
						else if (loginSuccessful == -14)
						{
							RPCSuiteLog.WriteLogFile("parent account free trail expired");
							LoginErrorText.Visibility = Visibility.Visible;
							SSOLoginErrorText.Visibility = Visibility.Visible;
							// Both error labels are set directly here rather than through
							// CopyLoginErrorToSSOPanel.
							LoginErrorText.Text = "Parent account free trial expired.";
							SSOLoginErrorText.Text = "Parent account free trial expired.";
						}
						else if (App.HasPasswordChanged)
						{
							// This branch is reached only for codes with no branch of their own,
							// and only while App.HasPasswordChanged is set. It rebuilds the host
							// tree and keeps the logout menu instead of showing an error.
							InitHostTree();
							LogoutMenu.Visibility = Visibility.Visible;
							GeneralRefreshForXaml();
							RPCSuiteLog.WriteLogFile(DateTime.Now.ToString() + " Invalid Email or password - Auto login - password changed");
						}

						else
						{
							// Every remaining code is reported as bad credentials, and a visible
							// configure panel is swapped for the sign-up panel.
							if (ConfigureNowGrid.Visibility == Visibility.Visible)
							{
								ConfigureNowGrid.Visibility = Visibility.Hidden;
								SignUpNowGrid.Visibility = Visibility.Visible;
							}

							this.LoginErrorText.Text = "Invalid email address or password";
							this.LoginErrorText.Visibility = Visibility.Visible;
							CopyLoginErrorToSSOPanel();
							RPCSuiteLog.WriteLogFile(DateTime.Now.ToString() + " Invalid Email or password");

						}
					}
					catch (Exception ex)
					{
						// Any exception in the login sequence first tries SimulateLoggedIn. If
						// that also throws, login is marked false, the credential fields for the
						// current mode are cleared and a server error is shown. Both routes
						// return, so the tail below is skipped.
						Mouse.OverrideCursor = null;
						RPCSuiteLog.WriteLogFile("RPCSuite : Login : Failed : Simulating Login due to: " + ex.ToString());
						try
						{
							SimulateLoggedIn();
						}
						catch (Exception ex1)
						{
							ini.Write("Login", "false", "DesktopIconClick");
							if (!bSSOLogin)
							{
								password.Password = "";
								username.Text = "";
								username.Focus();
							}
							else
							{
								ssousername.Text = "";
								ssousername.Focus();
							}
							Mouse.OverrideCursor = null;
							GeneralRefreshForXaml();
							string sExFormat = "RPCSuite : Login : Failed : Exception {0}";
							sExFormat = string.Format(sExFormat, ex1.ToString());
							RPCSuiteLog.WriteLogFile(DateTime.Now.ToString() + " " + sExFormat);
							this.LoginErrorText.Visibility = Visibility.Visible;
							this.LoginErrorText.Text = "Unable to connect to CalvaBex server. Try again.";
							EnableSSOLoginButton();
						}
						return;
					}
				}
			}
			catch (Exception ex)
			{
				RPCSuiteLog.WriteLogFile("ERROR in Start Login : " + ex.Message + Environment.NewLine + ex.StackTrace);
			}
			finally
			{
				// The suggestion list is hidden on every exit from the block above, including the
				// returns inside it.
				UsernameIntellisense.Visibility = Visibility.Hidden;
			}

			try
			{
				// The tail shows one-time access panels only when LoginGrid is Collapsed. This
				// requires ecomflag "Y", or ecomflag "S" together with account status "Y".
				string accStatus = ini.Read("AccountStatus", "General Settings");
				string userName = ini.Read("Username", "DesktopIconClick");
				string ecomFlag = ini.Read("ecomflag", userName);

				if ("CalvaBex" == App.ProductName)
				{
					// The one-time access panels are shown only when the login panel is Collapsed,
					// which InitHostTree sets after a successful login.
					if (ecomFlag == "Y" &&

							LoginGrid.Visibility == System.Windows.Visibility.Collapsed)
					{
						if ("CalvaBex" == App.ProductName)//for rpc
						{
							// Under this product name both one-time panels are shown, and the
							// always-on panel narrows to a single column.
							OneTimeRPCGrid.Visibility = Visibility.Visible;
							ConnectOneTimeRPCGrid.Visibility = Visibility.Visible;
							Grid.SetColumnSpan(AlwaysOnRPCGrid, 1);
						}
						else if ("RPCViewer" == App.ProductName)
						{
							OneTimeRPCGrid.Visibility = Visibility.Hidden;
							ConnectOneTimeRPCGrid.Visibility = Visibility.Visible;
							Grid.SetColumnSpan(AlwaysOnRPCGrid, 2);
						}
					}

					else if (ecomFlag == "S" && accStatus == "Y" &&
						LoginGrid.Visibility == System.Windows.Visibility.Collapsed)
					{
						if ("CalvaBex" == App.ProductName)
						{
							OneTimeRPCGrid.Visibility = Visibility.Visible;
							ConnectOneTimeRPCGrid.Visibility = Visibility.Visible;
							Grid.SetColumnSpan(AlwaysOnRPCGrid, 1);
						}
						else if ("RPCViewer" == App.ProductName)
						{
							OneTimeRPCGrid.Visibility = Visibility.Hidden;
							ConnectOneTimeRPCGrid.Visibility = Visibility.Visible;
							Grid.SetColumnSpan(AlwaysOnRPCGrid, 2);
						}
					}
				}
				else if ("RPCViewer" == App.ProductName)
				{
					if (ecomFlag == "Y" &&
						LoginGrid.Visibility == System.Windows.Visibility.Collapsed)
					{
						// Under the other product name only the connect panel is shown, and the
						// always-on panel spans two columns. The update goes through
						// Dispatcher.Invoke.
						this.Dispatcher.Invoke(() =>
					   {
						   OneTimeRPCGrid.Visibility = Visibility.Hidden;
						   ConnectOneTimeRPCGrid.Visibility = Visibility.Visible;
						   Grid.SetColumnSpan(AlwaysOnRPCGrid, 2);
					   });
					}

					else if (ecomFlag == "S" && accStatus == "Y" &&
						LoginGrid.Visibility == System.Windows.Visibility.Collapsed)
					{
						this.Dispatcher.Invoke(() =>
						{
							OneTimeRPCGrid.Visibility = Visibility.Hidden;
							ConnectOneTimeRPCGrid.Visibility = Visibility.Visible;
							Grid.SetColumnSpan(AlwaysOnRPCGrid, 2);
						});
					}
				}
			}
			catch (Exception)
			{
				// A failure while reading these flags only restores the cursor, and the final
				// refresh below still runs.
				Mouse.OverrideCursor = Cursors.Arrow;
			}
			GeneralRefreshForXaml();
			// UpdateAllowWindowsLogin(true) runs after the final refresh. isFreshLogin goes back
			// to false here, closing the window that opened when it was set true near the start.
			UpdateAllowWindowsLogin(true);
			Mouse.OverrideCursor = Cursors.Arrow;
			App.isFreshLogin = false;
		}
		#endregion
	}
}
