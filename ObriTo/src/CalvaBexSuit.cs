/*
 * Queries the account service for the signed-in user's type, plan and feature flags, and copies
 * the answers into the shared ini settings, the static App role flags and the window's visible
 * controls. Startup code fills in missing defaults and then starts the background worker threads,
 * one of which resolves the machine's public IP. Smaller helpers pick a MAC address, close a
 * download window from a timer, raise property-change notifications and end processes. Settings
 * written to the ini object use the user name as a section for per-user values. Control changes
 * are routed through the window's Dispatcher.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using ObriTo;

namespace ObriTo
{
	public partial class CalvaBexSuit : Window, INotifyPropertyChanged, IComponentConnector, IStyleConnector
	{
		/// <summary>
		/// Posts the viewer token and the user's stored token, then unpacks a reply that is JSON
		/// nested as strings. The top-level "message" value is itself a JSON string, and inside it
		/// "userpreferences" is a third one. For example,
		/// {"message":"{\"usertype\":\"user\",\"plan_desc\":\"Enterprise\"}"} sets App.IsUser and
		/// stores plan_desc as "enterprise". Reads here take the form ini.Read(key, section). Any
		/// parse failure is logged, and values already written stay as they are.
		/// </summary>
		private void GetUserType()
		{
			string accessToken = ini.Read("ViewerAT", "AT");
			string requestUri = "https://accounts.service.example/rpcnew/api/userType";
			string userName = ini.Read("Username", "DesktopIconClick");
			// proxy_topic carries the token stored under the user-name key in the AT section,
			// which is separate from the viewer token read above.
			string postData = "token=" + accessToken + "&proxy_topic=" + ini.Read(userName, "AT");
			string result = string.Empty;
			if (ExecuteURL(requestUri, ref result, postData))
			{
				RPCSuiteLog.WriteLogFile("GetUserType - Result [" + result + "]  sUserName - [" + userName + "]");
				try
				{
					JavaScriptSerializer serializer = new JavaScriptSerializer();
					// Lifts the default length limit so that long replies deserialize instead of
					// throwing.
					serializer.MaxJsonLength = int.MaxValue;
					// A JSON object comes back as Dictionary<string, object>. If the reply is not
					// an object, the cast yields null, the foreach below throws, and the outer
					// catch logs it.
					ICollection response = serializer.DeserializeObject(result) as ICollection;
					object message;
					string messageText = string.Empty;
					string userType = string.Empty;
					foreach (KeyValuePair<string, object> item in response)
					{
						// Key matching here ignores case. Only the first "message" entry is
						// processed, because of the break at the end of this block.
						if (item.Key.ToLower() == "message")
						{
							message = item.Value;
							messageText = message.ToString();
							try
							{
								// message must hold a JSON-encoded string. If it were already an
								// object, ToString would give a type name, deserialization would
								// fail and the inner catch would log it.
								foreach (KeyValuePair<string, object> entry in serializer.DeserializeObject(messageText) as ICollection)
								{
									object preferenceValue;
									string preferencesText = string.Empty;
									if (entry.Key.ToLower() == "userpreferences")
									{
										preferencesText = entry.Value.ToString();
										if (!string.IsNullOrEmpty(preferencesText))
										{
											ICollection preferences = new JavaScriptSerializer
											{
												MaxJsonLength = int.MaxValue
											}.DeserializeObject(preferencesText) as ICollection;
											// The cast assumes userpreferences decodes to a JSON
											// object; an array or scalar throws into the inner
											// catch. is_admin is stored lowercased, so True
											// becomes true.
											if (((Dictionary<string, object>)preferences).TryGetValue("is_admin", out preferenceValue))
											{
												ini.Write("is_admin", preferenceValue.ToString().ToLower(), userName);
											}
											string storedSsoFlag = ini.Read("sso_flag", userName);
											string newSsoFlag = string.Empty;
											if (((Dictionary<string, object>)preferences).TryGetValue("sso_flag", out preferenceValue))
											{
												newSsoFlag = preferenceValue.ToString();
												// The flags are compared ignoring case. Stored
												// "true" against received "TRUE" just rewrites the
												// lowercase value and clears LogoutRequired. When
												// nothing is stored yet, neither branch runs and
												// sso_flag stays unwritten.
												if (storedSsoFlag.ToLower() == newSsoFlag.ToLower())
												{
													ini.Write("sso_flag", preferenceValue.ToString().ToLower(), userName);
													ini.Write("LogoutRequired", "0", userName);
												}
												else if (!string.IsNullOrEmpty(storedSsoFlag))
												{
													// When the flag changed over a non-empty stored
													// value, LogoutRequired is set and the change
													// message runs on a new thread so this call is not
													// blocked. The return below then abandons all
													// remaining entries.
													RPCSuiteLog.WriteLogFile("SSO accoutn preferences changed ");
													ini.Write("sso_flag", preferenceValue.ToString().ToLower(), userName);
													ini.Write("LogoutRequired", "1", userName);
													new Thread((ThreadStart)delegate
													{
														SSOAccountChangedToNonSSOMsg();
													}).Start();
													return;
												}
											}
										}
									}
									// This is a separate if, not an else, so the chain below is
									// also tested for a userpreferences entry. Each recognised
									// user type sets one of the four App flags and writes the same
									// one-hot pattern to the ini.
									if (entry.Key.ToLower() == "usertype")
									{
										userType = entry.Value.ToString();
										// Any value other than the four literals leaves both the
										// App flags and the stored role flags unchanged.
										if (userType.ToLower() == "sub user")
										{
											App.IsSubUser = true;
											App.IsUser = false;
											App.IsSubAdmin = false;
											App.IsSuperAdmin = false;
											// Dispatcher.Invoke runs the ini writes on the
											// window's thread and blocks until they finish. The
											// App flags above are set on the calling thread.
											base.Dispatcher.Invoke((Action)delegate
											{
												ini.Write("SubUser", "1", userName);
												ini.Write("SuperAdmin", "0", userName);
												ini.Write("User", "0", userName);
												ini.Write("SubAdmin", "0", userName);
											});
										}
										else if (userType.ToLower() == "user")
										{
											App.IsUser = true;
											App.IsSubUser = false;
											App.IsSubAdmin = false;
											App.IsSuperAdmin = false;
											base.Dispatcher.Invoke((Action)delegate
											{
												ini.Write("User", "1", userName);
												ini.Write("SubUser", "0", userName);
												ini.Write("SuperAdmin", "0", userName);
												ini.Write("SubAdmin", "0", userName);
											});
										}
										else if (userType.ToLower() == "admin sub user")
										{
											App.IsSubAdmin = true;
											App.IsUser = false;
											App.IsSubUser = false;
											App.IsSuperAdmin = false;
											base.Dispatcher.Invoke((Action)delegate
											{
												ini.Write("SubAdmin", "1", userName);
												ini.Write("SubUser", "0", userName);
												ini.Write("User", "0", userName);
												ini.Write("SuperAdmin", "0", userName);
											});
										}
										else if (userType.ToLower() == "super admin")
										{
											App.IsSuperAdmin = true;
											App.IsUser = false;
											App.IsSubAdmin = false;
											App.IsSubUser = false;
											base.Dispatcher.Invoke((Action)delegate
											{
												ini.Write("SuperAdmin", "1", userName);
												ini.Write("SubUser", "0", userName);
												ini.Write("User", "0", userName);
												ini.Write("SubAdmin", "0", userName);
											});
										}
									}
									else if (entry.Key.ToLower() == "plan_desc")
									{
										if (entry.Value != null)
										{
											// Stores the lowercased plan for the sys_auth check
											// further down. Only "enterprise" shows the expand
											// control. Any other plan hides the expand, add-group
											// and line elements and widens the refresh icon's
											// right margin from 20 to 50.
											App.UserTypePlanDescription = entry.Value.ToString().ToLower();
											ini.Write("plan_desc", entry.Value.ToString().ToLower(), userName);
											if (entry.Value.ToString().ToLower() == "enterprise")
											{
												base.Dispatcher.Invoke((Action)delegate
												{
													ExpandCollapseIcon.Visibility = Visibility.Visible;
													RefreshIcon.Margin = new Thickness(0.0, 0.0, 20.0, 12.0);
												});
											}
											else
											{
												base.Dispatcher.Invoke((Action)delegate
												{
													ExpandCollapseIcon.Visibility = Visibility.Collapsed;
													AddGroupIcon.Visibility = Visibility.Collapsed;
													TBLine.Visibility = Visibility.Collapsed;
													RefreshIcon.Margin = new Thickness(0.0, 0.0, 50.0, 12.0);
												});
											}
										}
									}
									else if (entry.Key.ToLower() == "account_status")
									{
										// Written to the shared General Settings section, not to
										// the per-user section.
										ini.Write("AccountStatus", entry.Value.ToString(), "General Settings");
									}
									else if (entry.Key == "paid_subscription")
									{
										// The key and the value both match case-sensitively here.
										// Only the exact string "YES" counts as paid; anything
										// else leaves PlanType as it was.
										if (entry.Value.ToString() == "YES")
										{
											RPCSuiteLog.WriteLogFile("paid_subscription [" + entry.Value.ToString() + "]");
											ini.Write("PlanType", "Paid User", "General Settings");
											RPCSuiteLog.WriteLogFile("CalvaBex User paid_subscription: [" + entry.Value.ToString() + "] ");
											// Layout depends on the product and on Login. CalvaBex
											// logged in shows both one-time grids, with
											// AlwaysOnRPCGrid spanning 1 column. RPCViewer logged
											// in shows only the connect grid, with span 2. In
											// every other case both grids are hidden and the span
											// is 3.
											if ("CalvaBex" == App.ProductName)
											{
												if (ini.Read("Login", "DesktopIconClick") == "true")
												{
													base.Dispatcher.Invoke((Action)delegate
													{
														OneTimeRPCGrid.Visibility = Visibility.Visible;
														ConnectOneTimeRPCGrid.Visibility = Visibility.Visible;
														Grid.SetColumnSpan(AlwaysOnRPCGrid, 1);
													});
												}
												else
												{
													base.Dispatcher.Invoke((Action)delegate
													{
														OneTimeRPCGrid.Visibility = Visibility.Collapsed;
														ConnectOneTimeRPCGrid.Visibility = Visibility.Collapsed;
														Grid.SetColumnSpan(AlwaysOnRPCGrid, 3);
														// Only the CalvaBex not-logged-in case also hides
														// the options menu item.
														optionsToolStripMenuItem.Visibility = Visibility.Collapsed;
													});
												}
											}
											else if ("RPCViewer" == App.ProductName)
											{
												if (ini.Read("Login", "DesktopIconClick") == "true")
												{
													base.Dispatcher.Invoke((Action)delegate
													{
														OneTimeRPCGrid.Visibility = Visibility.Collapsed;
														ConnectOneTimeRPCGrid.Visibility = Visibility.Visible;
														Grid.SetColumnSpan(AlwaysOnRPCGrid, 2);
													});
												}
												else
												{
													base.Dispatcher.Invoke((Action)delegate
													{
														OneTimeRPCGrid.Visibility = Visibility.Collapsed;
														ConnectOneTimeRPCGrid.Visibility = Visibility.Collapsed;
														Grid.SetColumnSpan(AlwaysOnRPCGrid, 3);
													});
												}
											}
										}
									}
									else if (entry.Key == "file_transfer")
									{
										// These feature keys are stored per user. Only
										// file_transfer is lowercased; the others keep the
										// server's text.
										ini.Write("FTAllowed", entry.Value.ToString().ToLower(), userName);
									}
									else if (entry.Key == "blank_host_screen")
									{
										ini.Write("BHS", entry.Value.ToString(), userName);
									}
									else if (entry.Key == "block_remote_input")
									{
										ini.Write("BRI", entry.Value.ToString(), userName);
									}
									else if (entry.Key == "remote_reboot")
									{
										ini.Write("RemoteReboot", entry.Value.ToString(), userName);
									}
									else if (entry.Key == "hide_tray")
									{
										ini.Write("hide_tray", entry.Value.ToString(), userName);
									}
									// ecomFlag and sys_auth use separate ifs, so they are tested
									// for every entry, whatever the chain above matched.
									if (entry.Key == "ecomFlag")
									{
										ini.Write("ecomflag", entry.Value.ToString(), userName);
									}
									// The plan check reads App.UserTypePlanDescription. It sees
									// this reply's plan only if plan_desc was enumerated before
									// sys_auth; otherwise the value left by an earlier call
									// applies.
									if (entry.Key == "sys_auth" && App.UserTypePlanDescription.ToLower() == "enterprise")
									{
										IniFile settingsIni = new IniFile("RPCSettings.ini");
										string sysAuth = entry.Value.ToString();
										RPCSuiteLog.WriteLogFile("^^^GetUserType - sysauth [" + sysAuth.ToString() + "]");
										string settingsUser = settingsIni.Read("Username", "DesktopIconClick");
										// Writes to the AWL section of a second ini file twice.
										// The first write uses that file's own stored user name
										// with the raw value. The second uses this method's user
										// name, normalized so that only "1" stays "1" and anything
										// else becomes "0".
										settingsIni.Write(settingsUser, sysAuth.ToString(), "AWL");
										if (sysAuth.ToString() == "1")
										{
											settingsIni.Write(userName, "1", "AWL");
										}
										else
										{
											settingsIni.Write(userName, "0", "AWL");
										}
									}
								}
							}
							catch (Exception ex)
							{
								// Failures here are logged with the whole reply, and the break
								// below still ends the outer loop.
								RPCSuiteLog.WriteLogFile("Error getting user type from message: " + result);
								RPCSuiteLog.WriteLogFile("Error-" + ex.Message);
							}
							break;
						}
					}
				}
				catch (Exception ex2)
				{
					RPCSuiteLog.WriteLogFile("Exception getting usertype from result: " + result);
					RPCSuiteLog.WriteLogFile("Error-" + ex2.Message);
				}
			}
			else
			{
				// On a failed request, result holds whatever ExecuteURL left in it.
				RPCSuiteLog.WriteLogFile("Error getting user type: " + result);
			}
		}

		/// <summary>
		/// Lists local printers through WMI and stores their names in General Settings LP, joined
		/// by "|". Printers A and B give "A|B"; no printers give an empty string. A WMI failure is
		/// logged, and LP keeps its previous value.
		/// </summary>
		private void WriteLocalPrinters()
		{
			try
			{
				ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT * from Win32_Printer");
				string printers = string.Empty;
				foreach (ManagementObject item in managementObjectSearcher.Get())
				{
					object propertyValue = item.GetPropertyValue("Name");
					// The first name is appended without a leading separator.
					if (!string.IsNullOrEmpty(printers))
					{
						printers = printers + "|" + propertyValue;
						continue;
					}
					printers += propertyValue;
				}
				ini.Write("LP", printers, "General Settings");
			}
			catch (Exception ex)
			{
				RPCSuiteLog.WriteLogFile("Exception in WriteLocalPrinters : " + ex.Message);
			}
		}

		/// <summary>
		/// Seeds missing settings with defaults and then starts the background workers. Most
		/// workers are aborted if still alive and then recreated, so a repeated call replaces them
		/// instead of running duplicates. The whole body shares one try, so an exception skips
		/// every later step and is only logged.
		/// </summary>
		private void InitilizeVariables()
		{
			try
			{
				// The public-IP lookup runs on its own thread so that network delays do not hold
				// up this method.
				new Thread((ThreadStart)delegate
				{
					ValidatePublicIP();
				}).Start();
				string preventSleep = ini.Read("PreventSleep", "General Settings");
				RPCSuiteLog.WriteLogFile("^^^^strPreventSleep value - [" + preventSleep + "]");
				// Normalizes PreventSleep: empty or "1" becomes "1", and any other value becomes
				// "0".
				if (string.IsNullOrEmpty(preventSleep) || preventSleep == "1")
				{
					ini.Write("PreventSleep", "1", "General Settings");
				}
				else
				{
					ini.Write("PreventSleep", "0", "General Settings");
				}
				string enableLan = ini.Read("EnableLan", "Network Settings");
				RPCSuiteLog.WriteLogFile("^^^^EnableLan value - [" + enableLan + "]");
				// EnableLan is defaulted only when it is missing; an existing value, even "0", is
				// kept.
				if (string.IsNullOrEmpty(enableLan))
				{
					RPCSuiteLog.WriteLogFile("^^^^EnableLan - 1");
					ini.Write("EnableLan", "1", "Network Settings");
				}
				else
				{
					RPCSuiteLog.WriteLogFile("^^^^EnableLan - 0");
				}
				if (string.IsNullOrEmpty(ini.Read("Notify", "General Settings")))
				{
					ini.Write("Notify", "0", "General Settings");
				}
				// AutoUpdate is forced to "1" on every call, unlike the settings around it.
				ini.Write("AutoUpdate", "1", "Advanced Settings");
				if (string.IsNullOrEmpty(ini.Read("ShowRPCNotifications", "General Settings")))
				{
					ini.Write("ShowRPCNotifications", "0", "General Settings");
				}
				// An empty or "-1" Inactivity triggers a batch of defaults that also overwrites
				// EnableLan and the broker address. Once Inactivity holds another value, this
				// batch is not written again.
				if (ini.Read("Inactivity", "General Settings").Trim() == "" || ini.Read("Inactivity", "General Settings").Trim() == "-1")
				{
					ini.Write("CheckUDP", "0", "Advanced Settings");
					ini.Write("RemoveWallpaper", "1", "General Settings");
					ini.Write("DisableAero", "1", "General Settings");
					ini.Write("AutoLock", "0", "General Settings");
					ini.Write("Inactivity", "1440", "General Settings");
					ini.Write("EnableLan", "1", "Network Settings");
					ini.Write("IPAddress", "203.0.113.88", "Broker");
				}
				string fontSmoothing = ini.Read("FontSmothing", "General Settings");
				// Normalizes the key as spelled here: empty or "0" stays "0", and anything else
				// becomes "1".
				if (string.IsNullOrEmpty(fontSmoothing) || fontSmoothing == "0")
				{
					ini.Write("FontSmothing", "0", "General Settings");
				}
				else
				{
					ini.Write("FontSmothing", "1", "General Settings");
				}
				// Applies when the service is type 2 or 3 and started but has no host token for
				// the current user. The token is then copied from RegSettings. If the registration
				// data is incomplete, the service is marked as stopped instead.
				if (ini.Read("HostAT", ini.Read("Username", "DesktopIconClick")).Trim() == "" && (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3") && ini.Read("ServiceStarted", "General Settings").Trim() == "1")
				{
					string regUserName = ini.Read("Username", "RegSettings");
					string hostDescription = ini.Read("Host Description", "RegSettings");
					if (regUserName != string.Empty && hostDescription != string.Empty)
					{
						new ServerCommunicator();
						string regHostToken = ini.Read("HostAT", "RegSettings");
						if (!string.IsNullOrEmpty(regHostToken))
						{
							ini.Write("HostAT", regHostToken, ini.Read("Username", "DesktopIconClick"));
						}
						else
						{
							RPCSuiteLog.WriteLogFile("Couldn't find valid token - couldn't generate one too");
						}
					}
					else
					{
						ini.Write("ServiceStarted", "0", "General Settings");
						RPCSuiteLog.WriteLogFile("Stopping service - Cstr");
					}
				}
				if (ini.Read("HostPT", ini.Read("Username", "DesktopIconClick")).Trim() == "" && (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3") && ini.Read("ServiceStarted", "General Settings").Trim() == "1" && !string.IsNullOrEmpty(ini.Read("Username", "DesktopIconClick").Trim()))
				{
					// Copies the user's account token (key is the user name, section AT) into
					// HostPT, under that user's section.
					ini.Write("HostPT", ini.Read(ini.Read("Username", "DesktopIconClick"), "AT"), ini.Read("Username", "DesktopIconClick"));
				}
				// The credential monitor runs on an STA thread. The short sleep pauses this method
				// before the remaining threads are created.
				m_credentialMonitorThread = new Thread(MonitorAccountCredentialChanges);
				if (m_credentialMonitorThread != null)
				{
					RPCSuiteLog.WriteLogFile(" MonitorAccountCredentialChanges Thread - Started (C).");
					m_credentialMonitorThread.SetApartmentState(ApartmentState.STA);
					m_credentialMonitorThread.Start();
					Thread.Sleep(10);
				}
				// Thread.Abort raises ThreadAbortException inside the old refresh thread before
				// its replacement is created.
				if (ViewerAutoRefreshThread != null && ViewerAutoRefreshThread.IsAlive)
				{
					ViewerAutoRefreshThread.Abort();
				}
				ViewerAutoRefreshThread = new Thread((ThreadStart)delegate
				{
					ViewerAutoRefresh();
				});
				if (ViewerAutoRefreshThread != null)
				{
					ViewerAutoRefreshThread.SetApartmentState(ApartmentState.STA);
					ViewerAutoRefreshThread.Start();
				}
				if (ViewerIncAutoRefreshThread != null && ViewerIncAutoRefreshThread.IsAlive)
				{
					ViewerIncAutoRefreshThread.Abort();
				}
				ViewerIncAutoRefreshThread = new Thread((ThreadStart)delegate
				{
					ViewerAutoRefreshForIncremental_old();
				});
				if (ViewerIncAutoRefreshThread != null)
				{
					ViewerIncAutoRefreshThread.SetApartmentState(ApartmentState.STA);
					ViewerIncAutoRefreshThread.Start();
				}
				if (AutoRefreshThread != null && AutoRefreshThread.IsAlive)
				{
					AutoRefreshThread.Abort();
				}
				AutoRefreshThread = new Thread((ThreadStart)delegate
				{
					AutoRefresh();
				});
				if (AutoRefreshThread != null)
				{
					AutoRefreshThread.SetApartmentState(ApartmentState.STA);
					AutoRefreshThread.Start();
				}
				// Host status is updated synchronously, between starting the refresh workers and
				// starting the session-event workers.
				UpdateHostStatusInConstructor();
				if (m_serviceStart != null && m_serviceStart.IsAlive)
				{
					m_serviceStart.Abort();
				}
				m_serviceStart = new Thread((ThreadStart)delegate
				{
					HostGoingToInsession();
				});
				if (m_serviceStart != null)
				{
					m_serviceStart.SetApartmentState(ApartmentState.STA);
					m_serviceStart.Start();
				}
				if (m_serviceStop != null && m_serviceStop.IsAlive)
				{
					m_serviceStop.Abort();
				}
				m_serviceStop = new Thread(HostComingOutOfInsession);
				if (m_serviceStart != null)
				{
					m_serviceStop.SetApartmentState(ApartmentState.STA);
					m_serviceStop.Start();
				}
				if (m_accountStatus != null && m_accountStatus.IsAlive)
				{
					m_accountStatus.Abort();
				}
				m_accountStatus = new Thread((ThreadStart)delegate
				{
					WaitForAccountValidationEvent();
				});
				m_accountStatus.SetApartmentState(ApartmentState.STA);
				m_accountStatus.Start();
				if (m_websocketRefreshThread != null && m_websocketRefreshThread.IsAlive)
				{
					m_websocketRefreshThread.Abort();
				}
				m_websocketRefreshThread = new Thread((ThreadStart)delegate
				{
					RestartWebSocketEvent();
				});
				if (m_websocketRefreshThread != null)
				{
					m_websocketRefreshThread.SetApartmentState(ApartmentState.STA);
					m_websocketRefreshThread.Start();
				}
				m_hideTrayThread = new Thread((ThreadStart)delegate
				{
					HideTrayEvent();
				});
				if (m_hideTrayThread != null)
				{
					m_hideTrayThread.SetApartmentState(ApartmentState.STA);
					m_hideTrayThread.Start();
				}
				m_showTrayThread = new Thread((ThreadStart)delegate
				{
					ShowTrayEvent();
				});
				if (m_showTrayThread != null)
				{
					m_showTrayThread.SetApartmentState(ApartmentState.STA);
					m_showTrayThread.Start();
				}
				// reInstall is cleared first, so the host info upload happens once per reinstall
				// even if this method runs again.
				if (App.reInstall && (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3") && ini.Read("ServiceStarted", "General Settings").Trim() == "1")
				{
					App.reInstall = false;
					int val = 0;
					new ServerCommunicator(this).UpdateHostInfoScript(true, ini.Read("HostAT", ini.Read("Username", "DesktopIconClick")), ini.Read("Host Description", "RegSettings"), ref val);
				}
				try
				{
					RPCSuiteLog.WriteLogFile("RPCSuite : Login Details : Populated");
				}
				catch (Exception)
				{
					RPCSuiteLog.WriteLogFile("RPCSuite : Login Details : Failed");
				}
				// This waiter is not kept in a field, unlike the workers above, so later calls do
				// not abort or replace it.
				new Thread(WaitingForLeaveNoteEvent).Start();
				// A pending RemoteUpdate value of "1" is reset to "0" once startup reaches this
				// point.
				if (ini.Read("RemoteUpdate", "General Settings") == "1")
				{
					ini.Write("RemoteUpdate", "0", "General Settings");
				}
			}
			catch (Exception ex)
			{
				RPCSuiteLog.WriteLogFile("error at InitilizeVariables: " + ex.Message);
			}
		}

		/// <summary>
		/// Resolves an address only when the stored IP is empty or equals the literal checked
		/// below; any other stored value is kept. The order is: a public lookup, one retry after
		/// 100 ms, and finally the local Ethernet IPv4.
		/// </summary>
		private void ValidatePublicIP()
		{
			try
			{
				string storedIP = ini.Read("IP", "General Settings");
				if (string.IsNullOrEmpty(storedIP) || storedIP == "1.1.1.1")
				{
					string publicIP = GetPublicIP();
					RPCSuiteLog.WriteLogFile("getPublicIP from JSP [" + publicIP + "]");
					if (!string.IsNullOrEmpty(publicIP))
					{
						ini.Write("IP", publicIP, "General Settings");
						return;
					}
					// The first lookup above sits outside this try. An exception from it goes to
					// the outer catch, which replays the whole sequence without checking the
					// stored value.
					try
					{
						Thread.Sleep(100);
						publicIP = GetPublicIP();
						if (!string.IsNullOrEmpty(publicIP))
						{
							ini.Write("IP", publicIP, "General Settings");
							return;
						}
						RPCSuiteLog.WriteLogFile("getRemoteIP api not retuned any value, so writing localip in ini file");
						string localIP = App.GetLocalIPv4(NetworkInterfaceType.Ethernet);
						ini.Write("IP", localIP, "General Settings");
					}
					catch (Exception ex)
					{
						RPCSuiteLog.WriteLogFile("Exception while calling getRemoteIP [" + ex.ToString() + "]");
					}
				}
			}
			catch (Exception)
			{
				// Same sequence as above; it also runs when reading the stored IP fails.
				string publicIP2 = GetPublicIP();
				RPCSuiteLog.WriteLogFile("getPublicIP from JSP [" + publicIP2 + "]");
				if (!string.IsNullOrEmpty(publicIP2))
				{
					ini.Write("IP", publicIP2, "General Settings");
					return;
				}
				Thread.Sleep(100);
				publicIP2 = GetPublicIP();
				if (!string.IsNullOrEmpty(publicIP2))
				{
					ini.Write("IP", publicIP2, "General Settings");
					return;
				}
				RPCSuiteLog.WriteLogFile("getRemoteIP api not retuned any value, so writing localip in ini file");
				string localIP2 = App.GetLocalIPv4(NetworkInterfaceType.Ethernet);
				ini.Write("IP", localIP2, "General Settings");
			}
		}

		/// <summary>
		/// Has the single-object-parameter shape of a timer callback. It marshals to the window's
		/// thread and closes DownloadCompleted if that exists, waiting until the close has run.
		/// Failures are logged.
		/// </summary>
		private void TimeoutForWindow(object state)
		{
			try
			{
				base.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(delegate
				{
					if (DownloadCompleted != null)
					{
						DownloadCompleted.Close();
					}
				}));
			}
			catch (Exception ex)
			{
				RPCSuiteLog.WriteLogFile("Exception closing Main Window: " + ex.Message);
			}
		}

		/// <summary>
		/// Returns the address of the first Ethernet interface that is up, in the order the system
		/// lists them, or null when none qualifies.
		/// </summary>
		public static PhysicalAddress GetMacAddress()
		{
			NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
			foreach (NetworkInterface networkInterface in allNetworkInterfaces)
			{
				if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet && networkInterface.OperationalStatus == OperationalStatus.Up)
				{
					return networkInterface.GetPhysicalAddress();
				}
			}
			return null;
		}

		/// <summary>
		/// Picks a MAC address as a hex string without separators, preferring PrevMACID while it is
		/// still present. With a previous ID: the matching PCI adapter, else the first PCI adapter,
		/// else a match or the first entry among all interfaces. Without one: the first PCI
		/// adapter, else the first interface with a non-empty address. PrevMACID must not be null,
		/// since Trim is called on it.
		/// </summary>
		public string GetMACAddress(string PrevMACID)
		{
			string macAddress = string.Empty;
			if (!string.IsNullOrEmpty(PrevMACID.Trim()))
			{
				string selectedMac = string.Empty;
				try
				{
					ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("Select MACAddress,PNPDeviceID FROM Win32_NetworkAdapter WHERE MACAddress IS NOT NULL AND PNPDeviceID IS NOT NULL");
					foreach (ManagementObject item in managementObjectSearcher.Get())
					{
						// A PNPDeviceID that contains PCI\ limits the choice to adapters on the
						// PCI bus.
						if (item["PNPDeviceID"].ToString().Contains("PCI\\"))
						{
							macAddress = item["MACAddress"].ToString();
							// WMI reports 00:11:22:AA:BB:CC; removing the colons gives
							// 001122AABBCC. That matches the form PhysicalAddress.ToString
							// produces, so addresses from both sources compare with PrevMACID.
							macAddress = macAddress.Replace(":", string.Empty);
							if (PrevMACID == macAddress)
							{
								selectedMac = macAddress;
								break;
							}
							if (string.IsNullOrEmpty(selectedMac.Trim()))
							{
								selectedMac = macAddress;
							}
							// Cleared after a non-match, so a non-empty macAddress after the loop
							// means PrevMACID was found.
							macAddress = string.Empty;
						}
					}
				}
				catch (Exception)
				{
					RPCSuiteLog.WriteLogFile("Exception Fetching MACID with PNPDI");
				}
				// The interface fallback runs only when no PCI adapter matched. A first PCI
				// adapter already held in selectedMac still wins unless an interface matches
				// PrevMACID.
				if (string.IsNullOrEmpty(macAddress.Trim()))
				{
					NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
					foreach (NetworkInterface networkInterface in allNetworkInterfaces)
					{
						if (!(macAddress == string.Empty))
						{
							break;
						}
						networkInterface.GetIPProperties();
						macAddress = networkInterface.GetPhysicalAddress().ToString();
						if (PrevMACID == macAddress)
						{
							selectedMac = macAddress;
							break;
						}
						if (string.IsNullOrEmpty(selectedMac.Trim()))
						{
							selectedMac = macAddress;
						}
						macAddress = string.Empty;
					}
				}
				// selectedMac holds the match or the first candidate, so it replaces the empty
				// macAddress.
				if (!string.IsNullOrEmpty(selectedMac.Trim()))
				{
					macAddress = selectedMac;
				}
			}
			else
			{
				try
				{
					ManagementObjectSearcher managementObjectSearcher2 = new ManagementObjectSearcher("Select MACAddress,PNPDeviceID FROM Win32_NetworkAdapter WHERE MACAddress IS NOT NULL AND PNPDeviceID IS NOT NULL");
					foreach (ManagementObject item2 in managementObjectSearcher2.Get())
					{
						if (item2["PNPDeviceID"].ToString().Contains("PCI\\"))
						{
							macAddress = item2["MACAddress"].ToString();
							macAddress = macAddress.Replace(":", string.Empty);
							break;
						}
					}
				}
				catch (Exception)
				{
					RPCSuiteLog.WriteLogFile("Exception Fetching MACID with PNPDI");
				}
				if (string.IsNullOrEmpty(macAddress.Trim()))
				{
					NetworkInterface[] allNetworkInterfaces2 = NetworkInterface.GetAllNetworkInterfaces();
					foreach (NetworkInterface networkInterface2 in allNetworkInterfaces2)
					{
						// Stops at the first interface whose physical address is non-empty;
						// interfaces that report an empty address are passed over.
						if (!(macAddress == string.Empty))
						{
							break;
						}
						networkInterface2.GetIPProperties();
						macAddress = networkInterface2.GetPhysicalAddress().ToString();
					}
				}
			}
			return macAddress;
		}

		/// <summary>
		/// The handler is copied to a local first, so an unsubscribe on another thread between the
		/// null check and the call cannot leave it null.
		/// </summary>
		protected void OnPropertyChanged(string name)
		{
			PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
			if (propertyChanged != null)
			{
				propertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}

		/// <summary>
		/// Lets the user drag the window with the left mouse button. DragMove throws
		/// InvalidOperationException if that button is not pressed, and that exception is ignored
		/// here.
		/// </summary>
		private void MainScreen_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				DragMove();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Process.GetProcessById throws ArgumentException when no process has that id, and the
		/// exception reaches the caller. The method returns false when the process has already
		/// exited. It returns true once Kill has been attempted, including when Kill threw. With
		/// waitForExit it blocks, with no timeout, until the process ends.
		/// </summary>
		private bool KillProcessByID(int id, bool waitForExit = false)
		{
			using (Process process = Process.GetProcessById(id))
			{
				if (process == null)
				{
					return false;
				}
				if (process.HasExited)
				{
					return false;
				}
				try
				{
					process.Kill();
				}
				catch (Exception)
				{
					return true;
				}
				if (waitForExit)
				{
					process.WaitForExit();
				}
				return true;
			}
		}
	}
}
