/*
 * Starts external file-transfer sessions from the main window and handles a few small UI events
 * around them. The instant path checks a partner ID and a four-character key, registers this
 * machine with the server and signs a second request with the machine key it gets back. It then
 * looks up the host's details on a worker thread and passes a space-separated list of encrypted
 * values to ObbeZa.exe in App.InstallPath. The unattended path starts from a computer-list row,
 * checks account, suspension and timed-block state kept in the ini store, resolves a key and
 * Windows credentials, adds an access token and launches the same executable. Both paths write
 * per-host values into the ini store. The instant path also adds the partner ID to
 * StoredSessionIDCompleteList, the same list the suggestion drop-down filters.
 */
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using ObriTo;
using ObriTo.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Media;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Windows.Markup;
using System.Xml.Linq;
using System.Xml.Serialization;
using WebSocketSharp;

namespace ObriTo
{
	public partial class CalvaBexSuit : Window, INotifyPropertyChanged, IComponentConnector, IStyleConnector
	{
		/// <summary>
		/// Every early exit puts the form back in its idle state: the error text is shown,
		/// SessionBtn returns and the progress stack is hidden. The checks run in order, so the
		/// first one that fails decides which message appears.
		/// </summary>
		private void InstantFileTransfer()
		{
			ErrorText.Visibility = System.Windows.Visibility.Hidden;
			SessionBtn.Visibility = System.Windows.Visibility.Hidden;
			ConnectingMsg.Content = "Connecting ...";
			StartConnectStack.Visibility = System.Windows.Visibility.Visible;
			// Both values are kept on the window rather than in locals. Only the partner ID is
			// trimmed here, which is why the self-connect check trims the generated ID separately.
			storedSessionIDText = SessionIdBox.Text.Trim();
			generatedSessionID = sessionIDBox.Text;
			ConnectingMsg.Content = "";
			ErrorText.Visibility = System.Windows.Visibility.Hidden;
			if (storedSessionIDText == "")
			{
				ErrorText.Text = "Enter Partner's ID";
				ErrorText.Visibility = System.Windows.Visibility.Visible;
				SessionBtn.Visibility = System.Windows.Visibility.Visible;
				StartConnectStack.Visibility = System.Windows.Visibility.Hidden;
				ConnectingMsg.Content = "";
				return;
			}
			// Both sides are compared after trimming. For example, a generated ID of " 123456 "
			// and a typed "123456" are treated as the same computer and rejected.
			if (storedSessionIDText == generatedSessionID.Trim())
			{
				ErrorText.Text = "Cannot connect to your own computer.";
				ErrorText.Visibility = System.Windows.Visibility.Visible;
				SessionBtn.Visibility = System.Windows.Visibility.Visible;
				StartConnectStack.Visibility = System.Windows.Visibility.Hidden;
				ConnectingMsg.Content = "";
				return;
			}
			if (HostKeyForInstant.Password == "")
			{
				ErrorText.Text = "Enter valid Key";
				ErrorText.Visibility = System.Windows.Visibility.Visible;
				SessionBtn.Visibility = System.Windows.Visibility.Visible;
				StartConnectStack.Visibility = System.Windows.Visibility.Hidden;
				ConnectingMsg.Content = "";
				return;
			}
			// Length counts every character in the PasswordBox, spaces included. "12 3" passes
			// this check, while "123" and "12345" fail it.
			if (HostKeyForInstant.Password.Length != 4)
			{
				ErrorText.Text = "Key should be of 4 characters";
				ErrorText.Visibility = System.Windows.Visibility.Visible;
				SessionBtn.Visibility = System.Windows.Visibility.Visible;
				StartConnectStack.Visibility = System.Windows.Visibility.Hidden;
				ConnectingMsg.Content = "";
				return;
			}
			string resultArr = "";
			// The first request registers this machine. Its body is a single url-encoded form
			// field holding MACID.
			string postData = string.Concat(HttpUtility.UrlEncode("id"), "=", HttpUtility.UrlEncode(MACID));
			string serverURL = "https://www1.access-vendor.example/cgi-bin/rpc/v1/register_machine.cgi";
			ExecuteURL(serverURL, ref resultArr, postData);
			try
			{
				string hostClientID = string.Empty;
				string machineKey = string.Empty;
				// "Success" may appear anywhere in the reply. The reply is then read as
				// colon-separated fields: index 1 is the client ID and index 2 is the machine key.
				// A success reply with fewer than three fields throws IndexOutOfRangeException,
				// which the catch below turns into "Unable to establish Connection".
				if (resultArr.Contains("Success"))
				{
					string[] registerParts = resultArr.Split(new char[]
					{
						':'
					});
					hostClientID = registerParts[1].Trim();
					machineKey = registerParts[2].Trim();
					// The signature is CreateToken over "MACID:machineKey" with an empty second
					// argument. The second request sends it together with the client ID from
					// registration and the partner ID as host_client_id.
					string tokenSource = string.Concat(MACID, ":", machineKey);
					string signature = CreateToken(tokenSource, "");
					resultArr = "";
					postData = string.Concat(HttpUtility.UrlEncode("client_id"), "=", HttpUtility.UrlEncode(hostClientID), "&", HttpUtility.UrlEncode("client_signature"), "=", HttpUtility.UrlEncode(signature), "&", HttpUtility.UrlEncode("host_client_id"), "=", HttpUtility.UrlEncode(storedSessionIDText));
					string apiUrl = "https://www1.access-vendor.example/cgi-bin/rpc/v2/get_instant_access_details.cgi";
					ExecuteURL(apiUrl, ref resultArr, postData);
					if (resultArr.Contains("Success"))
					{
						// The partner ID is written as both the first and second arguments, with
						// "AT" in the last position, which takes a section name elsewhere in this
						// file.
						ini.Write(storedSessionIDText.Trim(), storedSessionIDText.Trim(), "AT");
						ConnectingMsg.Content = "Connected";
						// The access-details reply is also split on colons. Index 1 becomes the
						// try-op argument, index 2 goes both to GetInstantID and, unencrypted, to
						// the last command-line position, and index 3 is the access detail. For
						// example, "Success:x:y:z" gives try-op "x", lookup value "y" and access
						// detail "z". A reply with fewer than four fields throws into the catch.
						string[] resultArr2 = resultArr.Split(new char[]
						{
							':'
						});
						// The client ID and the session ID both come from the partner ID, so the
						// fifth and seventh command-line positions encrypt the same text.
						string viewerClientID = storedSessionIDText.Trim();
						string hostSessionID = storedSessionIDText.Trim();
						string instantHostMacID = string.Empty;
						string hostIP = string.Empty;
						string viewerVersion = string.Empty;
						string compID = string.Empty;
						string serversHost = string.Empty;
						string compIDHostLan = string.Empty;
						string sessionIDEncrypt = string.Empty;
						string threeEncrypt = string.Empty;
						string fourEncrypt = string.Empty;
						string viewertryOp = string.Empty;
						string instantStatus = string.Empty;
						string oneEncrypt = string.Empty;
						string accessDetailEncrypt = string.Empty;
						string versionEncrypt = string.Empty;
						string osDetailEncrypt = string.Empty;
						string accessDetail = resultArr2[3].Trim();
						string InstantStatus = string.Empty;
						string HostOSDetail = string.Empty;
						string HostOS = string.Empty;
						string HostStatus = string.Empty;
						string HostPublicIP = string.Empty;
						string HostProxyList = string.Empty;
						// The worker signals this manual-reset event once GetInstantID has filled
						// the locals. The lambda captures those locals, so the worker writes
						// straight into them.
						EventWaitHandle NewEventForInstant = new EventWaitHandle(false, EventResetMode.ManualReset);
						(new Thread(() =>
						{
							instantHostMacID = GetInstantID(storedSessionIDText, resultArr2[2].Trim(), ref viewerVersion, ref hostIP, ref InstantStatus, ref HostOSDetail, ref HostOS, ref HostStatus, ref HostPublicIP, ref HostProxyList);
							NewEventForInstant.Set();
						})).Start();
						// Blocks the UI thread for at most 20 seconds. If the lookup is slower,
						// the method carries on with whatever the ref locals hold at that moment,
						// usually empty. instantHostMacID then stays empty and the "Unable to get
						// Instant CalvaBex Host Details" branch is taken.
						NewEventForInstant.WaitOne(20000);
						// Proxies returned by the lookup are stored per partner ID through
						// SaveBestProxy. When there are none, only a log line is written and the
						// launch still goes ahead.
						if (!string.IsNullOrEmpty(HostProxyList))
						{
							SaveBestProxy(HostProxyList, storedSessionIDText);
						}
						else
						{
							RPCSuiteLog.WriteLogFile("For instant FT access - No proxies received ");
						}
						// Only the exact string "0" counts as offline. An empty status, as left by
						// a timed-out lookup, passes this check.
						if (HostStatus == "0")
						{
							ErrorText.Text = "Remote computer is Offline";
							ErrorText.Visibility = System.Windows.Visibility.Visible;
							SessionBtn.Visibility = System.Windows.Visibility.Visible;
							StartConnectStack.Visibility = System.Windows.Visibility.Hidden;
							ConnectingMsg.Content = "";
							return;
						}
						// These fallbacks give every value a non-empty text before encryption. The
						// host IP gets a fixed IP literal, the version falls back to App.Version
						// and then a fixed literal, and the OS detail becomes "0.0".
						if (string.IsNullOrEmpty(hostIP))
						{
							RPCSuiteLog.WriteLogFile("hostIP null - InstantFT - so setting [1.1.1.1]");
							hostIP = "1.1.1.1";
						}
						if (string.IsNullOrEmpty(viewerVersion))
						{
							viewerVersion = App.Version;
							if (string.IsNullOrEmpty(viewerVersion))
							{
								viewerVersion = "7.4.7";
							}
						}
						if (string.IsNullOrEmpty(HostOSDetail.Trim()))
						{
							HostOSDetail = "0.0";
						}
						// The host MAC ID has no fallback, and without it nothing is launched.
						// This exit also hides the suggestion list and resets the cursor, which
						// the other exits in this method do not.
						if (string.IsNullOrEmpty(instantHostMacID))
						{
							ErrorText.Visibility = System.Windows.Visibility.Hidden;
							ErrorText.Text = "Unable to get Instant CalvaBex Host Details";
							ErrorText.Visibility = System.Windows.Visibility.Visible;
							SessionBtn.Visibility = System.Windows.Visibility.Visible;
							StartConnectStack.Visibility = System.Windows.Visibility.Hidden;
							ConnectingMsg.Content = "";
							SessionIDIntellisense.Visibility = System.Windows.Visibility.Hidden;
							Cursor = System.Windows.Input.Cursors.Arrow;
							return;
						}
						// HostOS is stored under a section named by the partner ID. The unattended
						// path writes the same key under the machine name.
						ini.Write("HostOS", HostOS.ToString(), storedSessionIDText.ToString());
						string hostIPEncrypt = string.Empty;
						// Each call writes its encrypted result into the ref string. The constants
						// "3", "4", "0" and "1" are encrypted too, so only the final lookup field
						// reaches the process as plain text.
						EncryptPasswords(viewerClientID, ref compID);
						EncryptPasswords(instantHostMacID, ref serversHost);
						EncryptPasswords(HostKeyForInstant.Password, ref compIDHostLan);
						EncryptPasswords(hostSessionID, ref sessionIDEncrypt);
						EncryptPasswords("3", ref threeEncrypt);
						EncryptPasswords("4", ref fourEncrypt);
						EncryptPasswords(resultArr2[1].Trim(), ref viewertryOp);
						EncryptPasswords("0", ref instantStatus);
						EncryptPasswords("1", ref oneEncrypt);
						EncryptPasswords(accessDetail, ref accessDetailEncrypt);
						EncryptPasswords(hostIP, ref hostIPEncrypt);
						EncryptPasswords(viewerVersion, ref versionEncrypt);
						EncryptPasswords(HostOSDetail, ref osDetailEncrypt);
						// Positional argument order for ObbeZa: host IP, "0", then two
						// network-mode arguments, client ID, host MAC ID, session ID, key,
						// version, access detail, try-op and the raw field 2. Changing the order
						// or the count shifts every later argument.
						string instantCommandLine = string.Concat(hostIPEncrypt, " ");
						instantCommandLine = string.Concat(instantCommandLine, instantStatus);
						instantCommandLine = string.Concat(instantCommandLine, " ");
						// With EnableLan set to "1", the third and fourth positions are the
						// encrypted "1" and "3". Otherwise they are the encrypted "0" and "4".
						if (ini.Read("EnableLan", "Network Settings") == "1")
						{
							instantCommandLine = string.Concat(instantCommandLine, oneEncrypt);
							instantCommandLine = string.Concat(instantCommandLine, " ");
							instantCommandLine = string.Concat(instantCommandLine, threeEncrypt);
							instantCommandLine = string.Concat(instantCommandLine, " ");
						}
						else
						{
							instantCommandLine = string.Concat(instantCommandLine, instantStatus);
							instantCommandLine = string.Concat(instantCommandLine, " ");
							instantCommandLine = string.Concat(instantCommandLine, fourEncrypt);
							instantCommandLine = string.Concat(instantCommandLine, " ");
						}
						instantCommandLine = string.Concat(instantCommandLine, compID);
						instantCommandLine = string.Concat(instantCommandLine, " ");
						instantCommandLine = string.Concat(instantCommandLine, serversHost);
						instantCommandLine = string.Concat(instantCommandLine, " ");
						instantCommandLine = string.Concat(instantCommandLine, sessionIDEncrypt);
						instantCommandLine = string.Concat(instantCommandLine, " ");
						instantCommandLine = string.Concat(instantCommandLine, compIDHostLan);
						instantCommandLine = string.Concat(instantCommandLine, " ");
						instantCommandLine = string.Concat(instantCommandLine, versionEncrypt);
						instantCommandLine = string.Concat(instantCommandLine, " ");
						instantCommandLine = string.Concat(instantCommandLine, accessDetailEncrypt);
						instantCommandLine = string.Concat(instantCommandLine, " ");
						instantCommandLine = string.Concat(instantCommandLine, viewertryOp);
						instantCommandLine = string.Concat(instantCommandLine, " ");
						instantCommandLine = string.Concat(instantCommandLine, resultArr2[2].Trim());
						// The executable path is InstallPath concatenated directly with the file
						// name, so InstallPath must end with a directory separator. The form
						// returns to idle immediately and does not wait for the process.
						Process.Start(new ProcessStartInfo(string.Concat(App.InstallPath, "ObbeZa.exe"), instantCommandLine));
						SessionBtn.Visibility = System.Windows.Visibility.Visible;
						StartConnectStack.Visibility = System.Windows.Visibility.Hidden;
						// The typed ID and key are cleared so the next session starts from empty
						// fields.
						SessionIDEditText = "";
						HostKeyForInstant.Password = "";
						// The Contains check keeps duplicates out of the history. The ID is added
						// before the file is written, so the saved file includes it.
						if (!StoredSessionIDCompleteList.Contains(storedSessionIDText.ToString()))
						{
							StoredSessionIDCompleteList.Add(storedSessionIDText.ToString());
						}
						try
						{
							// The file is written under App.dataPath. Both the ID and username lists
							// are rewritten together, because Save replaces the whole file.
							string baseDirectory = App.dataPath;
							// The saved file holds a Data root containing SessionIDs/sessionID and
							// Usernames/Username elements, one element for each list entry.
							XElement dataElement = new XElement("Data", new object[]
							{
								new XElement("SessionIDs", from emp in StoredSessionIDCompleteList
                                                           select new XElement("sessionID", emp))
							});
							dataElement.Add(new XElement("Usernames", from emp in StoredUsernameCompleteList
                                                                   select new XElement("Username", emp)));
							dataElement.Save(string.Concat(baseDirectory, "StoredValues.xml"));
						}
						catch
						{
							// A failure while building or saving the file is only logged, because
							// the session process has already been started by this point.
							RPCSuiteLog.WriteLogFile("error reading \"StoredValues.xml\".");
						}
						return;
					}
					// Reached when registration succeeded but the access-details reply did not
					// contain "Success".
					ErrorText.Text = "Invalid Access ID or Key";
					ErrorText.Visibility = System.Windows.Visibility.Visible;
					SessionBtn.Visibility = System.Windows.Visibility.Visible;
					StartConnectStack.Visibility = System.Windows.Visibility.Hidden;
					ConnectingMsg.Content = "";
					return;
				}
				// Reached when the registration reply did not contain "Success".
				ErrorText.Text = "Unable to establish Connection";
				ErrorText.Visibility = System.Windows.Visibility.Visible;
				SessionBtn.Visibility = System.Windows.Visibility.Visible;
				StartConnectStack.Visibility = System.Windows.Visibility.Hidden;
				ConnectingMsg.Content = "";
			}
			catch (Exception exception)
			{
				// This catch covers the whole exchange, including short server replies and a
				// failing Process.Start. It logs the message and stack trace, then restores the
				// idle form and the arrow cursor.
				RPCSuiteLog.WriteLogFile(string.Concat("RPCSuite : InstantAccess : Failed : Exception ", exception.Message, Environment.NewLine, exception.StackTrace));
				ErrorText.Text = "Unable to establish Connection";
				ErrorText.Visibility = System.Windows.Visibility.Visible;
				SessionBtn.Visibility = System.Windows.Visibility.Visible;
				StartConnectStack.Visibility = System.Windows.Visibility.Hidden;
				ConnectingMsg.Content = "";
				Cursor = System.Windows.Input.Cursors.Arrow;
			}
		}

		/// <summary>
		/// Handles a computer row's file-transfer button; the row model is the clicked element's
		/// DataContext. The steps are the account gate, then suspension, then a timed block, then,
		/// unless VPN is "1", the credential loop, the command line, the token and the launch. Any
		/// exception is logged and restores the arrow cursor.
		/// </summary>
		private void UnAttendedFT_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				RPCSuiteLog.WriteLogFile("Unattend FT started");
				Cursor = System.Windows.Input.Cursors.Wait;
				string accountStatus = string.Empty;
				string launchedMachine = string.Empty;
				accountStatus = ini.Read("AccountStatus", "General Settings");
				string freeTrialDays = string.Empty;
				// Trial days are read from a section whose name is itself read from the ini store
				// (key "Username" in "DesktopIconClick"), so the value depends on which user is
				// stored.
				freeTrialDays = ini.Read("FreeTrailDays", ini.Read("Username", "DesktopIconClick"));
				// The upgrade dialog is shown for account status "S" or zero trial days.
				// bPopupOpned stops a second popup from opening, and the window is dimmed to 0.3
				// opacity while the modal dialog is open.
				if (accountStatus == "S" && !string.IsNullOrEmpty(accountStatus) || freeTrialDays == "0")
				{
					Cursor = System.Windows.Input.Cursors.Arrow;
					if((!bPopupOpned))
                    {
						UpgradeBox upgrade = new UpgradeBox(this);
						upgrade.Owner = this;
						upgrade.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
						Opacity = 0.3;
						upgrade.ShowDialog();
						upgrade.Opacity = 1;
						Opacity = 1;
					}
				}
				else if (ini.Read("AccountStatus", "General Settings") != "S")
				{
					OnlineGridExpanded = false;
					GroupListDataModel groupListDataModel = null;
					// If the source's DataContext is not a GroupListDataModel, the cast yields
					// null, and the next line throws into the outer catch.
					groupListDataModel = (e.OriginalSource as FrameworkElement).DataContext as GroupListDataModel;
					// BlockMessage "1" shows the suspension text in the row and launches nothing.
					if (groupListDataModel.BlockMessage == "1")
					{
						groupListDataModel.ShowErrorHostKey = System.Windows.Visibility.Visible;
						groupListDataModel.ErrorHostKey = "Your account has been suspended. Contact Admin.";
					}
					else
					{
						try
						{
							// ConnectAllowTime is stored per machine as '|'-separated text. Its
							// first part is a date-time before which connecting is refused.
							string connectAllowTime = ini.Read("ConnectAllowTime", groupListDataModel.MachineName);
							if (!string.IsNullOrEmpty(connectAllowTime))
							{
								string[] allowTimeParts = connectAllowTime.Split(new char[]
								{
									'|'
								});
								if (!string.IsNullOrEmpty(allowTimeParts[0]))
								{
									DateTime allowTime = Convert.ToDateTime(allowTimeParts[0]);
									// Example: an allow time 90.4 seconds ahead gives
									// Convert.ToInt32 a value of 90, and BlockTime(90, name)
									// supplies the row text; the row grows to height 48 to fit it.
									// Once the time has passed, the entry is cleared so later
									// clicks skip this check. In both cases this click ends here.
									if (DateTime.Compare(DateTime.Now, allowTime) == -1)
									{
										double totalSeconds = (allowTime - DateTime.Now).TotalSeconds;
										string blockMessage = BlockTime(Convert.ToInt32(totalSeconds), groupListDataModel.MachineName);
										groupListDataModel.ErrorHostKey = blockMessage;
										groupListDataModel.ShowErrorHostKey = System.Windows.Visibility.Visible;
										groupListDataModel.GridHeight = 48;
										groupListDataModel.ConnectMachineNameMargiin = new System.Windows.Thickness(30, -38, 0, 10);
										groupListDataModel.ConnectionStatus = string.Empty;
										string launchTime = string.Concat(new string[] { DateTime.Now.Year.ToString(), DateTime.Now.Month.ToString(), DateTime.Now.Day.ToString(), DateTime.Now.Hour.ToString(), DateTime.Now.Minute.ToString(), DateTime.Now.Second.ToString() });
										ini.Write("UnattendedFTLaunch", launchTime, groupListDataModel.MachineName);
									}
									else
									{
										ini.Write("ConnectAllowTime", string.Empty, groupListDataModel.MachineName);
									}
									return;
								}
							}
						}
						catch (Exception exception)
						{
							// A value that fails to parse is logged, and the click continues as if
							// no block were set.
							RPCSuiteLog.WriteLogFile(string.Concat("Exception @ UnAttened FT, showing many attempts failed case [", exception.ToString(), "]"));
						}
						OnlineGridExpanded = false;
						// When VPN is "1", the whole launch is skipped and only the key and
						// credential clearing below runs.
						if (ini.Read("VPN", "General Settings") != "1")
						{
							GroupListDataModel xmlData = (e.OriginalSource as FrameworkElement).DataContext as GroupListDataModel;
							// Searches the visual tree for the PasswordBox named HostKeyBox whose
							// row has the same MachineName, and copies the typed key into the
							// model.
							foreach (PasswordBox passwordBox in FindVisualChildren<PasswordBox>(this))
							{
								if (passwordBox.Name != "HostKeyBox" || ((GroupListDataModel)passwordBox.DataContext).MachineName != xmlData.MachineName)
								{
									continue;
								}
								xmlData.HostKey = passwordBox.Password;
								break;
							}
							bool cancelled = false;
							bool keyPrompted = false;
							// This loop resolves the key and Windows credentials. A cancelled
							// prompt returns, and a 2 to 15 character key breaks out. When no key
							// is required, "0000" is used. A key outside that range gets one retry
							// only if no prompt has been shown yet in this click; otherwise the
							// method returns.
							while (true)
							{
								// When "FTOSCred Valid" is "1", the row's key and Windows
								// credentials are discarded and the machine's description entry is
								// cleared on a background thread. VerifyStoredCred and the prompts
								// then start from empty values.
								if (ini.Read("FTOSCred Valid", "General Settings") == "1")
								{
									xmlData.HostKey = string.Empty;
									xmlData.HostOSUser = string.Empty;
									xmlData.HostOSPass = string.Empty;
									string machineName = xmlData.MachineName;
									(new Thread(() => CommonUtilityFunctions.AddToHostDescriptionXML(machineName, "", "", ""))).Start();
								}
								VerifyStoredCred(xmlData);
								// A prompt is considered for app users, for rows that allow key
								// changes but have no key, and for rows that allow Windows login
								// but have neither a user nor a password stored.
								if (App.IsUser || (xmlData.AllowPasswordChange == "1" && (xmlData.HostKey == null || xmlData.HostKey.Trim() == "")) || xmlData.AllowWindowsLogin == "1" && string.IsNullOrEmpty(xmlData.HostOSUser) && string.IsNullOrEmpty(xmlData.HostOSPass))
								{
									RPCSuiteLog.WriteLogFile("User / Super Admin, Set the personal key, asking personal key for connect");
									System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
									bConnectClick = true;
									// EnterHostKey returns the key, the OS user, the OS password
									// and, at index 3, "true" when the values were accepted;
									// otherwise the model keeps what it had. Mode "2" is passed
									// when Windows login is also allowed, and mode "1" when that
									// condition is not checked.
									string[] credentials = new string[4];
									if (string.IsNullOrEmpty(xmlData.HostKey) && (xmlData.AllowPasswordChange == "1" || App.IsUser) && xmlData.AllowWindowsLogin == "1" && string.IsNullOrEmpty(xmlData.HostOSUser) && string.IsNullOrEmpty(xmlData.HostOSPass))
									{
										keyPrompted = true;
										credentials = EnterHostKey(xmlData.MachineName, "", ref cancelled, "2", xmlData.MachineOS);
										if (credentials[3] == "true")
										{
											xmlData.HostKey = credentials[0];
											xmlData.HostOSUser = credentials[1];
											xmlData.HostOSPass = credentials[2];
										}
									}
									else if (string.IsNullOrEmpty(xmlData.HostKey) && (xmlData.AllowPasswordChange == "1" || App.IsUser) && string.IsNullOrEmpty(xmlData.HostOSUser) && string.IsNullOrEmpty(xmlData.HostOSPass))
									{
										keyPrompted = true;
										credentials = EnterHostKey(xmlData.MachineName, "", ref cancelled, "1", xmlData.MachineOS);
										if (credentials[3] == "true")
										{
											xmlData.HostKey = credentials[0];
											xmlData.HostOSUser = credentials[1];
											xmlData.HostOSPass = credentials[2];
										}
									}
									else if (!App.IsUser && (xmlData.AllowPasswordChange == "0" || string.IsNullOrEmpty(xmlData.AllowPasswordChange)))
									{
										// For non-user rows where key changes are off, the key is
										// dropped. The mode "0" prompt runs only when Windows
										// credentials are allowed and missing.
										xmlData.HostKey = string.Empty;
										if (string.IsNullOrEmpty(xmlData.HostOSUser) && string.IsNullOrEmpty(xmlData.HostOSPass) && xmlData.AllowWindowsLogin == "1" && string.IsNullOrEmpty(xmlData.HostKey))
										{
											keyPrompted = true;
											credentials = EnterHostKey(xmlData.MachineName, "", ref cancelled, "0", xmlData.MachineOS);
											if (credentials[3] == "true")
											{
												xmlData.HostKey = credentials[0];
												xmlData.HostOSUser = credentials[1];
												xmlData.HostOSPass = credentials[2];
											}
										}
									}
								}
								if (cancelled)
								{
									Cursor = System.Windows.Input.Cursors.Arrow;
									return;
								}
								else if (xmlData.HostKey != null && xmlData.HostKey.Trim() != "" && (App.IsUser || !(xmlData.AllowPasswordChange == "0")))
								{
									if (xmlData.HostKey.Length <= 15 && xmlData.HostKey.Length >= 2)
									{
										break;
									}
									xmlData.ErrorHostKey = "Enter a valid key";
									xmlData.ShowErrorHostKey = System.Windows.Visibility.Visible;
									// Unlike the threaded clear above, this clears the machine's
									// description entry synchronously before the retry or the
									// return.
									CommonUtilityFunctions.AddToHostDescriptionXML(xmlData.MachineName, "", "", "");
									if (!keyPrompted)
									{
										keyPrompted = true;
										continue;
									}
									else
									{
										Cursor = System.Windows.Input.Cursors.Arrow;
										return;
									}
								}
								else
								{
									// When no key is required, the placeholder "0000" is encrypted
									// into the key position.
									xmlData.HostKey = "0000";
									break;
								}
							}
							string userTopic = xmlData.UserTopic;
							string userTopicEncrypt = string.Empty;
							string machineIDEncrypt = string.Empty;
							string keyEncrypt = string.Empty;
							string computerName = string.Empty;
							string hostKeyEncrypt = string.Empty;
							string serversHost = string.Empty;
							string machineNameEncrypt = string.Empty;
							string zeroEncrypt = string.Empty;
							string oneEncrypt = string.Empty;
							string brokerEncrypt = string.Empty;
							string hostIPAddress = string.Empty;
							string hostVersion = string.Empty;
							string hostOSUser = string.Empty;
							string hostOSPass = string.Empty;
							if (string.IsNullOrEmpty(xmlData.HostIPAddress))
							{
								RPCSuiteLog.WriteLogFile("hostIP null - UnattendFT - so setting [1.1.1.1]");
								// The fixed fallback IP is written back into the row model, so
								// later clicks see it as the row's address.
								xmlData.HostIPAddress = "1.1.1.1";
							}
							SaveBestProxy(xmlData.HostProxyAddress, xmlData.MachineName);
							ini.Write("HostOS", xmlData.MachineOS.ToString(), xmlData.MachineName);
							EncryptPasswords(userTopic, ref userTopicEncrypt);
							EncryptPasswords(xmlData.MachineID, ref machineIDEncrypt);
							EncryptPasswords(xmlData.HostKey, ref keyEncrypt);
							EncryptPasswords(xmlData.MachineName, ref computerName);
							// hostKeyEncrypt and serversHost hold the encrypted constants "3" and
							// "4", not a key or a host. computerName and machineNameEncrypt both
							// encrypt MachineName, which fills positions 7 and 11.
							EncryptPasswords("3", ref hostKeyEncrypt);
							EncryptPasswords("4", ref serversHost);
							EncryptPasswords(xmlData.MachineName, ref machineNameEncrypt);
							EncryptPasswords("0", ref zeroEncrypt);
							EncryptPasswords("1", ref oneEncrypt);
							EncryptPasswords(ini.Read("WB", "Broker"), ref brokerEncrypt);
							EncryptPasswords(xmlData.HostIPAddress, ref hostIPAddress);
							EncryptPasswords(xmlData.HostVersion, ref hostVersion);
							EncryptPasswords(xmlData.HostOSUser, ref hostOSUser);
							EncryptPasswords(xmlData.HostOSPass, ref hostOSPass);
							// The unattended order is: host IP, "0", two values chosen by
							// EnableLan as in the instant path, user topic, machine ID, machine
							// name, key, host version, broker, machine name again, access token,
							// OS user and OS password. Every value is encrypted except the token.
							string instantCommandLine = string.Concat(hostIPAddress, " ");
							instantCommandLine = string.Concat(instantCommandLine, zeroEncrypt);
							instantCommandLine = string.Concat(instantCommandLine, " ");
							if (ini.Read("EnableLan", "Network Settings") == "1")
							{
								instantCommandLine = string.Concat(instantCommandLine, oneEncrypt);
								instantCommandLine = string.Concat(instantCommandLine, " ");
								instantCommandLine = string.Concat(instantCommandLine, hostKeyEncrypt);
								instantCommandLine = string.Concat(instantCommandLine, " ");
							}
							else
							{
								instantCommandLine = string.Concat(instantCommandLine, zeroEncrypt);
								instantCommandLine = string.Concat(instantCommandLine, " ");
								instantCommandLine = string.Concat(instantCommandLine, serversHost);
								instantCommandLine = string.Concat(instantCommandLine, " ");
							}
							instantCommandLine = string.Concat(instantCommandLine, userTopicEncrypt);
							instantCommandLine = string.Concat(instantCommandLine, " ");
							instantCommandLine = string.Concat(instantCommandLine, machineIDEncrypt);
							instantCommandLine = string.Concat(instantCommandLine, " ");
							instantCommandLine = string.Concat(instantCommandLine, computerName);
							instantCommandLine = string.Concat(instantCommandLine, " ");
							if (xmlData.HostKey.Trim() != string.Empty)
							{
								instantCommandLine = string.Concat(instantCommandLine, keyEncrypt);
							}
							else
							{
								instantCommandLine = string.Concat(instantCommandLine, zeroEncrypt);
							}
							instantCommandLine = string.Concat(instantCommandLine, " ");
							instantCommandLine = string.Concat(instantCommandLine, hostVersion);
							instantCommandLine = string.Concat(instantCommandLine, " ");
							instantCommandLine = string.Concat(instantCommandLine, brokerEncrypt);
							instantCommandLine = string.Concat(instantCommandLine, " ");
							instantCommandLine = string.Concat(instantCommandLine, machineNameEncrypt);
							instantCommandLine = string.Concat(instantCommandLine, " ");
							ServerCommunicator serverCommunicator = new ServerCommunicator();
							string accessToken = string.Empty;
							string tokenError = string.Empty;
							// The cached viewer token comes from the ini store, and CheckIfATValid
							// may replace it through ref. If the token is reported invalid, a new
							// one is requested with MACID and the stored viewer username and
							// password. Any exception aborts the launch and shows a message box.
							accessToken = ini.Read("ViewerAT", "AT");
							try
							{
								if (!serverCommunicator.CheckIfATValid(ref accessToken))
								{
									accessToken = serverCommunicator.GetAccessTokenForViewer(MACID, m_viewerUsername, m_viewerPassword, ref tokenError);
								}
							}
							catch (Exception)
							{
								Cursor = System.Windows.Input.Cursors.Arrow;
								CommonUtilityFunctions.ShowMsgBox(this, "Unable to connect to CalvaBex server. Try again.", 1, "");
								return;
							}
							instantCommandLine = string.Concat(instantCommandLine, accessToken.Trim());
							instantCommandLine = string.Concat(instantCommandLine, " ");
							instantCommandLine = string.Concat(instantCommandLine, hostOSUser);
							instantCommandLine = string.Concat(instantCommandLine, " ");
							instantCommandLine = string.Concat(instantCommandLine, hostOSPass);
							// The log records fixed text instead of the command line, which
							// carries the token and the encrypted credentials.
							RPCSuiteLog.WriteLogFile("cmdline : [hidden]");
							Process.Start(new ProcessStartInfo(string.Concat(App.InstallPath, "ObbeZa.exe"), instantCommandLine));
							try
							{
								// launchedMachine is set only after Process.Start has returned, so
								// the final stamp is written only when a launch happened. The row
								// then collapses back to height 32 and shows as Online; exceptions
								// from these setters are ignored.
								launchedMachine = xmlData.MachineName;
								xmlData.ConnectionStatus = "";
								xmlData.ShowAnimation = System.Windows.Visibility.Collapsed;
								xmlData.GridBgColour = "#FFFFFF";
								xmlData.ArrowIcon = "/Resources/ExpandCollapseIcon/computer-dropdown.png";
								xmlData.ShowArrowIcon = System.Windows.Visibility.Collapsed;
								xmlData.GridHeight = 32;
								xmlData.ErrorHostKey = string.Empty;
								xmlData.ConnectMachineNameMargiin = new System.Windows.Thickness(30, -30, 0, 10);
								xmlData.ShowConnectionStatus = System.Windows.Visibility.Collapsed;
								xmlData.ShowTextBox = System.Windows.Visibility.Collapsed;
								// The key button stays visible only on rows where
								// AllowPasswordChange is "1".
								if (!(xmlData.AllowPasswordChange == "1"))
								{
									xmlData.ShowKeyButton = System.Windows.Visibility.Collapsed;
								}
								xmlData.StateColour = "#35ac19";
								xmlData.DisplayState = "Online";
							}
							catch (Exception)
							{
							}
						}
						// Unless RememberKey or SaveWinCred is "1", the key and Windows
						// credentials are dropped from the row after the attempt. This applies
						// whether the process was launched or VPN skipped it, because
						// groupListDataModel is the same DataContext object read earlier.
						if (ini.Read("RememberKey", "Advanced Settings") != "1")
						{
							groupListDataModel.HostKey = "";
						}
						if (ini.Read("SaveWinCred", "Advanced Settings") != "1")
						{
							groupListDataModel.HostOSUser = "";
							groupListDataModel.HostOSPass = "";
						}
					}
				}
				else
				{
					// Shows the same dimmed upgrade dialog when a second read of AccountStatus
					// returns "S".
					Cursor = System.Windows.Input.Cursors.Arrow;
					if (!bPopupOpned)
					{
						UpgradeBox upgradeBox = new UpgradeBox(this)
						{
							Owner = this,
							WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
						};
						Opacity = 0.3;
						upgradeBox.ShowDialog();
						Opacity = 1;
					}
				}
				Cursor = System.Windows.Input.Cursors.Arrow;
				RPCSuiteLog.WriteLogFile("Unattend FT end");
				// The stamp goes under the launched computer's section; the upgrade, blocked and
				// VPN paths launch nothing and write no stamp.
				string launchStamp = string.Concat(new string[] { DateTime.Now.Year.ToString(), DateTime.Now.Month.ToString(), DateTime.Now.Day.ToString(), DateTime.Now.Hour.ToString(), DateTime.Now.Minute.ToString(), DateTime.Now.Second.ToString() });
				if (!string.IsNullOrEmpty(launchedMachine))
				{
					ini.Write("UnattendedFTLaunch", launchStamp, launchedMachine);
				}
			}
			catch (Exception ex)
			{
				Cursor = System.Windows.Input.Cursors.Arrow;
				RPCSuiteLog.WriteLogFile(string.Concat("Exception @ UnAttendedFT_Click [", ex.ToString(), "]"));
			}
		}

		/// <summary>
		/// Shows a hand cursor unless the window is busy. The tooltip follows whichever mode radio
		/// button is checked, and if neither is checked, the previous tooltip stays.
		/// </summary>
		private void SessionBtn_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (Cursor != System.Windows.Input.Cursors.Wait)
			{
				System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Hand;
			}
			bool? isChecked = RadioRemoteControl.IsChecked;
			if (isChecked.GetValueOrDefault() & isChecked.HasValue)
			{
				SessionBtn.ToolTip = "View and access a remote computer";
				return;
			}
			isChecked = RadioFileTransfer.IsChecked;
			if (isChecked.GetValueOrDefault() && isChecked.HasValue)
			{
				SessionBtn.ToolTip = "Transfer files / folders between local and remote computers";
			}
		}

		/// <summary>
		/// Clears TobeRenamedList, then opens the sign-up page through the default shell handler. A
		/// launch failure is only logged.
		/// </summary>
		private void SignUpButton_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			TobeRenamedList.Clear();
			try
			{
				Process.Start("https://www.access-vendor.example/rpcnew/signup");
			}
			catch (Exception exception)
			{
				RPCSuiteLog.WriteLogFile(string.Concat("Exception for Signup for old users: ", exception.Message));
			}
		}

		/// <summary>
		/// Opens the security FAQ section in the default browser.
		/// </summary>
		private void KnowMore_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			Process.Start("https://www.access-vendor.example/faq_security#sec8");
		}

		/// <summary>
		/// Drives the suggestion list under the partner ID box from StoredSessionIDCompleteList,
		/// the history that the instant path saves.
		/// </summary>
		private void IntellisenseForInstant()
		{
			ErrorText.Visibility = System.Windows.Visibility.Hidden;
			// An empty box shows the whole history, or hides the list when the history is empty.
			if (SessionIdBox.Text.Trim() == string.Empty)
			{
				StoredSessionIDSearchList.Clear();
				SessionIDIntellisense.Items.Refresh();
				if (StoredSessionIDCompleteList.Count <= 0)
				{
					SessionIDIntellisense.Items.Refresh();
					SessionIDIntellisense.Visibility = System.Windows.Visibility.Hidden;
					return;
				}
				SessionIDIntellisense.ItemsSource = StoredSessionIDCompleteList;
				SessionIDIntellisense.Items.Refresh();
				SessionIDIntellisense.Visibility = System.Windows.Visibility.Visible;
				SessionIDIntellisense.Opacity = 1;
				return;
			}
			ErrorText.Visibility = System.Windows.Visibility.Hidden;
			// The search list is cleared first so matches from earlier keystrokes do not carry
			// over.
			StoredSessionIDSearchList.Clear();
			SessionIDIntellisense.Items.Refresh();
			foreach (string str in StoredSessionIDCompleteList)
			{
				// StartsWith is a case- and culture-sensitive prefix match. Example: with history
				// "123456", "129000" and "555111", typing "12" lists the first two.
				if (!str.StartsWith(SessionIdBox.Text.Trim()))
				{
					continue;
				}
				StoredSessionIDSearchList.Add(str);
			}
			if (StoredSessionIDSearchList.Count > 0)
			{
				SessionIDIntellisense.ItemsSource = StoredSessionIDSearchList;
				SessionIDIntellisense.Items.Refresh();
				SessionIDIntellisense.Visibility = System.Windows.Visibility.Visible;
				SessionIDIntellisense.Opacity = 1;
				return;
			}
			// When no entry matches, the list is hidden.
			SessionIDIntellisense.Items.Refresh();
			SessionIDIntellisense.Visibility = System.Windows.Visibility.Hidden;
		}

		/// <summary>
		/// Opens two download links. If the first Process.Start throws, the second is not attempted
		/// and the exception is only logged.
		/// </summary>
		private void OldUserLoginTextBtn_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				Process.Start("https://www.access-vendor.example/downloads/RemoteAccessHost.exe");
				Process.Start("https://www.access-vendor.example/downloads/RemoteAccessViewer.exe");
			}
			catch (Exception exception)
			{
				RPCSuiteLog.WriteLogFile(string.Concat("Exception for old user download: ", exception.Message));
			}
		}

		/// <summary>
		/// Switches to a hand cursor on hover, but leaves the cursor alone while the window shows
		/// Wait so the busy indicator is not replaced.
		/// </summary>
		private void Label_MouseEnter_1(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (Cursor != System.Windows.Input.Cursors.Wait)
			{
				System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Hand;
			}
		}

		/// <summary>
		/// Restores the arrow cursor on leave, with the same Wait exception as the enter handler.
		/// </summary>
		private void Label_MouseLeave_1(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (Cursor != System.Windows.Input.Cursors.Wait)
			{
				System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
			}
		}

		private void username_GotFocus(object sender, System.Windows.RoutedEventArgs e)
		{
			// Fills the username suggestions before the Intellisense flag is set.
			IntellisenseForUsername();
			Intellisense = true;
		}

		private void username_LostFocus(object sender, System.Windows.RoutedEventArgs e)
		{
			// Hides the username suggestions as soon as the box loses focus.
			UsernameIntellisense.Visibility = System.Windows.Visibility.Hidden;
		}
	}
}
