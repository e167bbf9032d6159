using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using ObriTo.Common;
using ObriTo.RPC_Components;

namespace ObriTo
{
    /// <summary>
    /// Connecting to computers: the viewer launch for a listed computer, the viewer's status
    /// reports, instant access on this computer, the argument encoding for the viewer and the
    /// file-transfer window, autocomplete and the tray commands.
    /// </summary>
    public partial class CalvaBexSuit
    {
        /// <summary>Name of the pipe on which the viewer and the file-transfer window report
        /// "statusID|message" or "statusID|hostDesc|message|left|top" lines.</summary>
        public const string ViewerPipeName = "RPCSuitePipe";

        // Codes that end a connect attempt (see UpdateConnectingMsg).
        private static readonly string[] FinalViewerCodes = { "1002", "1011", "1014", "1015", "1016", "1017", "1018", "1021", "1030" };

        private static readonly Action EmptyDelegate = delegate { };

        /// <summary>The relay server address last fetched by GetP2PServerAddr.</summary>
        public string m_p2pServerIPAddress = string.Empty;

        // Instant remote control and instant file transfer: the partner ID typed, this
        // computer's own instant ID, and the viewer token of the last instant connect.
        private string storedSessionIDText = string.Empty;
        public string generatedSessionID = string.Empty;
        private string LastInstantViewerAT = string.Empty;

        private string sessionIDEditText = string.Empty;

        /// <summary>The partner ID box's text (bound to SessionIdBox).</summary>
        public string SessionIDEditText
        {
            get { return sessionIDEditText; }
            set
            {
                sessionIDEditText = value ?? string.Empty;
                OnPropertyChanged("SessionIDEditText");
            }
        }

        // Instant access on this computer (SetInstantAccessThread): its state, the one-time
        // login it registered, and the random key (1000 to m_maxForPwd).
        public bool isInstanceActive = false;
        public bool AutoCloseInstant = false;
        private bool m_onError = false;
        private Random m_randomGenerator = new Random();
        private int m_maxForPwd = 9999;
        private string m_instUsername = string.Empty;
        private string m_instPassword = string.Empty;
        private string m_instMachineID = string.Empty;
        private string m_instHostDesc = string.Empty;
        private string m_instHostkey = string.Empty;

        // Autocomplete suggestions currently shown for the partner ID and login e-mail boxes.
        public List<string> StoredSessionIDSearchList = new List<string>();
        public List<string> StoredUsernameSearchList = new List<string>();

        // One-shot flags: the next Enter in the instant area / password box is ignored.
        private bool focusKeydown = false;
        private bool focusKeyDownUsername = false;

        /// <summary>Window width before minimising, put back on restore.</summary>
        private double windowActualWidth = 0;

        // Help balloons; hidden whenever the window is clicked or loses focus.
        public Window BalloonUp;
        public Window BalloonDown;

        // The selected host rows and the row clicked last.
        private List<GroupListDataModel> SelectedNodes = new List<GroupListDataModel>();
        private GroupListDataModel lastHeldItem;

        #region Connect to a listed computer

        /// <summary>
        /// Starts the viewer for a row through RPCViewer.ConnectToHost. The Windows login typed
        /// in the prompt goes with the key to the host-description store, from where the viewer
        /// logs in and the next connect reads both; the key also goes with the viewer's
        /// arguments. Returns true when a viewer process was started (its id is recorded under
        /// the machine name).
        /// </summary>
        private bool ConnectToSelectedHost(GroupListDataModel heldItem)
        {
            if (heldItem == null)
            {
                return false;
            }
            try
            {
                if (m_rpcViewer == null)
                {
                    m_rpcViewer = new RPCViewer(this);
                }

                if (heldItem.AllowWindowsLogin == "1" && !string.IsNullOrEmpty(heldItem.HostOSUser))
                {
                    CommonUtilityFunctions.AddToHostDescriptionXML(heldItem.MachineName, heldItem.HostKey, heldItem.HostOSUser, heldItem.HostOSPass);
                }

                // The relay server address is fetched fresh; the stored one is used when the
                // server cannot be reached.
                GetP2PServerAddr(null);
                string p2pServerAddr = m_p2pServerIPAddress;
                if (string.IsNullOrEmpty(p2pServerAddr))
                {
                    p2pServerAddr = ini.Read("IPAddress", "Broker");
                }

                ServerCommunicator communicator = new ServerCommunicator();
                bool hasLocalProxy = communicator.CheckIfThereIsLocalProxy(ref communicator.m_proxyName, ref communicator.m_proxyPort, ref communicator.m_proxyUsername, ref communicator.m_proxyPwd);

                int oldProcessId = 0;
                ViewerProcessIdForHostsDictionary.TryGetValue(heldItem.MachineName, out oldProcessId);
                ViewerProcessIdForHostsDictionary.Remove(heldItem.MachineName);

                m_rpcViewer.ConnectToHost(heldItem.MachineName, heldItem.HostKey, p2pServerAddr, hasLocalProxy);

                int processId = 0;
                if (ViewerProcessIdForHostsDictionary.TryGetValue(heldItem.MachineName, out processId) && processId > 0)
                {
                    OnlineHoststryingConnection[heldItem.MachineName] = "Connecting...";
                    updatingConnectionStatus = true;
                    RPCSuiteLog.WriteLogFile("Viewer started for [" + heldItem.MachineName + "] pid [" + processId + "]");
                    // When the viewer ends without a final report, its end counts as "1018", so
                    // the row does not stay in the connecting state.
                    try
                    {
                        string hostDesc = heldItem.MachineName;
                        Process viewer = Process.GetProcessById(processId);
                        viewer.EnableRaisingEvents = true;
                        viewer.Exited += (s, ev) =>
                        {
                            if (OnlineHoststryingConnection.ContainsKey(hostDesc))
                            {
                                GetPipeData("1018", hostDesc, "Viewer closed", 0, 0);
                            }
                        };
                    }
                    catch (Exception ex)
                    {
                        RPCSuiteLog.WriteLogFile("Viewer of [" + heldItem.MachineName + "] cannot be watched [" + ex.Message + "]");
                    }
                    return true;
                }
                if (oldProcessId != 0)
                {
                    ViewerProcessIdForHostsDictionary[heldItem.MachineName] = oldProcessId;
                }
                RPCSuiteLog.WriteLogFile("Viewer could not be started for [" + heldItem.MachineName + "]");
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ ConnectToSelectedHost [" + ex.ToString() + "]");
            }
            return false;
        }

        /// <summary>
        /// Writes a comma-separated proxy list for a host the way ConnectFunction does:
        /// HostBestProxy1..N and HostBestProxyCount under the host's section, or the first two
        /// entries as HostBestProxy / HostSecondBestProxy when that fails. ObbeZa and the viewer
        /// read them back.
        /// </summary>
        private void SaveBestProxy(string proxyList, string hostSection)
        {
            string[] hostproxies = (proxyList ?? string.Empty).Split(',');
            try
            {
                for (int i = 1; i <= hostproxies.Length; i++)
                {
                    ini.Write("HostBestProxy" + i, hostproxies[i - 1].Trim(), hostSection);
                }
                ini.Write("HostBestProxyCount", hostproxies.Length.ToString(), hostSection);
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception while writing best proxies in ini file, so we are going to old method. [" + ex.ToString() + "]");
                ini.Write("HostBestProxy", hostproxies[0].Trim(), hostSection);
                ini.Write("HostSecondBestProxy", hostproxies.Length > 1 ? hostproxies[1].Trim() : string.Empty, hostSection);
            }
        }

        /// <summary>
        /// Encodes one command-line value for the viewer or ObbeZa: Base64 of the UTF-8 bytes.
        /// RPCViewer.DecryptPasswords is the decoding side. Base64 has no spaces or quotes, so
        /// the value is one argument as it is; an empty value is written as "" so that it still
        /// takes its position among the space-separated arguments.
        /// </summary>
        public void EncryptPasswords(string plainText, ref string encryptedText)
        {
            encryptedText = string.IsNullOrEmpty(plainText) ? "\"\"" : Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
        }

        #endregion

        #region Viewer status reports

        /// <summary>
        /// Listens on the suite pipe for status lines from the viewer and ObbeZa and hands each
        /// one to GetPipeData. Runs on a background thread for the life of the window.
        /// </summary>
        public void StartViewerPipeListener()
        {
            Thread pipeThread = new Thread(ViewerPipeListener);
            pipeThread.IsBackground = true;
            pipeThread.Start();
        }

        private void ViewerPipeListener()
        {
            while (true)
            {
                try
                {
                    PipeSecurity security = new PipeSecurity();
                    security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                    security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
                    NamedPipeServerStream server = new NamedPipeServerStream(ViewerPipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.None, 4096, 4096, security);
                    server.WaitForConnection();
                    // Each sender is read on its own thread, so the next one can connect at once.
                    Thread readerThread = new Thread(() => ReadPipeClient(server));
                    readerThread.IsBackground = true;
                    readerThread.Start();
                }
                catch (ThreadAbortException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    RPCSuiteLog.WriteLogFile("Exception @ ViewerPipeListener [" + ex.ToString() + "]");
                    Thread.Sleep(1000);
                }
            }
        }

        private void ReadPipeClient(NamedPipeServerStream server)
        {
            try
            {
                using (server)
                using (StreamReader reader = new StreamReader(server, Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        HandlePipeLine(line);
                    }
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ ReadPipeClient [" + ex.Message + "]");
            }
        }

        private void HandlePipeLine(string line)
        {
            if (string.IsNullOrEmpty(line.Trim()))
            {
                return;
            }
            string[] parts = line.Split('|');
            if (parts.Length == 2)
            {
                GetPipeData(parts[0].Trim(), string.Empty, parts[1], 0, 0);
                return;
            }
            int left = 0;
            int top = 0;
            if (parts.Length > 3)
            {
                int.TryParse(parts[3], out left);
            }
            if (parts.Length > 4)
            {
                int.TryParse(parts[4], out top);
            }
            GetPipeData(parts[0].Trim(), parts.Length > 1 ? parts[1] : string.Empty, parts.Length > 2 ? parts[2] : string.Empty, left, top);
        }

        /// <summary>Every row that shows the given computer: the flat lists and the group tree.</summary>
        private List<GroupListDataModel> FindHostRows(string hostDesc)
        {
            List<GroupListDataModel> rows = new List<GroupListDataModel>();
            foreach (GroupListDataModel row in CompleteHostList.Concat(OnlineList).Concat(InsessionList).Concat(OfflineList))
            {
                if (row != null && row.MachineName == hostDesc && !rows.Contains(row))
                {
                    rows.Add(row);
                }
            }
            foreach (GroupListDataModel group in Ent_ObsColGrpHostListData.ToList())
            {
                foreach (GroupListDataModel row in group.Children.ToList())
                {
                    if (row != null && row.MachineName == hostDesc && !rows.Contains(row))
                    {
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Shows a viewer report on a listed computer's rows. Progress text stays in the
        /// connecting state; a final code puts the row back to its idle look, with the error
        /// text for the failure codes. A lockout (1021, 1030) is also stored as the host's
        /// ConnectAllowTime, which the file transfer enforces.
        /// </summary>
        private void UpdateHostRowStatus(List<GroupListDataModel> rows, string statusID, string msg, string hostDesc)
        {
            if (!FinalViewerCodes.Contains(statusID))
            {
                string progress = msg.Contains("Retrying") ? "Connecting..." : msg;
                Pipe_Color = Blue;
                OnlineHoststryingConnection[hostDesc] = progress;
                updatingConnectionStatus = true;
                foreach (GroupListDataModel row in rows)
                {
                    row.ConnectionStatus = progress;
                    row.ConnectionStatusColor = Blue;
                    row.ShowConnectionStatus = Visibility.Visible;
                }
                return;
            }

            string error = string.Empty;
            switch (statusID)
            {
                case "1021":
                    error = "Too many failed attempts. Try in 2 minutes.";
                    BlockTime(120, hostDesc);
                    break;
                case "1030":
                    int blockSeconds;
                    error = int.TryParse(msg.Trim(), out blockSeconds) ? BlockTime(blockSeconds, hostDesc) : msg;
                    if (ini.Read("RememberKey", "Advanced Settings") == "1")
                    {
                        new Thread(() => CommonUtilityFunctions.AddToHostDescriptionXML(hostDesc, "", "", "")).Start();
                    }
                    break;
                case "1014":
                case "1015":
                    // A refused key is not kept: the next connect asks for it again.
                    error = statusID == "1015" ? "Enter a valid key" : msg;
                    new Thread(() => CommonUtilityFunctions.AddToHostDescriptionXML(hostDesc, "", "", "")).Start();
                    break;
                case "1016":
                case "1017":
                    error = "Unable to connect. Try again.";
                    break;
            }

            if (OnlineHoststryingConnection.ContainsKey(hostDesc))
            {
                OnlineHoststryingConnection.Remove(hostDesc);
            }
            if (OnlineHoststryingConnection.Count == 0)
            {
                updatingConnectionStatus = false;
            }
            Pipe_Color = string.IsNullOrEmpty(error) ? Blue : Red;

            foreach (GroupListDataModel row in rows)
            {
                row.ShowAnimation = Visibility.Collapsed;
                row.CloseViewerButtonEnable = true;
                row.ConnectButtonEnable = true;
                row.ArrowIcon = "/Resources/ExpandCollapseIcon/computer-dropdown.png";
                row.ShowArrowIcon = Visibility.Collapsed;
                row.GridBgColour = "#FFFFFF";
                row.ConnectionStatus = string.Empty;
                row.ShowConnectionStatus = Visibility.Collapsed;
                row.ShowTextBox = Visibility.Collapsed;
                if (string.IsNullOrEmpty(error))
                {
                    row.GridHeight = 32;
                    row.ErrorHostKey = string.Empty;
                    row.ShowErrorHostKey = Visibility.Collapsed;
                    row.ConnectMachineNameMargiin = new Thickness(30, -30, 0, 10);
                }
                else
                {
                    row.GridHeight = 48;
                    row.ErrorHostKey = error;
                    row.ShowErrorHostKey = Visibility.Visible;
                    row.ConnectMachineNameMargiin = new Thickness(30, -38, 0, 10);
                }
            }
        }

        #endregion

        #region Instant remote control and instant access

        /// <summary>Redraws a control at once, while the UI thread is busy with a connect.</summary>
        public void RefreshControl(UIElement uiElement)
        {
            uiElement.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
        }

        /// <summary>
        /// This computer's OS as sent to the instant-access register call, e.g. "Windows 10 Pro
        /// 64-bit". Falls back to the framework's OS version text.
        /// </summary>
        private string GetCustomOSName()
        {
            string osName = string.Empty;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        osName = Convert.ToString(key.GetValue("ProductName", string.Empty));
                    }
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ GetCustomOSName [" + ex.Message + "]");
            }
            if (string.IsNullOrEmpty(osName))
            {
                osName = Environment.OSVersion.VersionString;
            }
            return osName + (Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit");
        }

        /// <summary>
        /// Shows one of the instant-access buttons: the busy button while the ID is set up, the
        /// end-session button once it is ready, the refresh button after a failure.
        /// </summary>
        private void ShowCancelOrRefreshButton(InstantSesssionState state)
        {
            InstantAccessLoadingBtn.Visibility = state == InstantSesssionState.LoadingBtn ? Visibility.Visible : Visibility.Collapsed;
            EndSessionBtn.Visibility = state == InstantSesssionState.CloseSession ? Visibility.Visible : Visibility.Collapsed;
            RefreshInstantAccessBtn.Visibility = state == InstantSesssionState.RefreshBtn ? Visibility.Visible : Visibility.Collapsed;
            RefreshInstantAccessBtn.IsEnabled = state == InstantSesssionState.RefreshBtn;
        }

        /// <summary>Set up (or set up again) instant access on this computer.</summary>
        private void RefreshInstantAccessBtn_Click(object sender, RoutedEventArgs e)
        {
            RefreshInstantAccessBtn.IsEnabled = false;
            SetupInstantAccess1();
        }

        #endregion

        #region Host list selection

        /// <summary>Clears the selection: no row is marked, and idle rows lose the highlight.</summary>
        private void ClearUISelection()
        {
            foreach (GroupListDataModel row in SelectedNodes.ToList())
            {
                UnmarkRow(row);
            }
            SelectedNodes.Clear();
            if (lastHeldItem != null)
            {
                UnmarkRow(lastHeldItem);
            }
            lastHeldItem = null;
        }

        /// <summary>Makes the clicked row the single selected row.</summary>
        private void HostReselection(GroupListDataModel heldItem)
        {
            foreach (GroupListDataModel row in SelectedNodes.ToList())
            {
                if (row != heldItem)
                {
                    UnmarkRow(row);
                }
            }
            if (lastHeldItem != null && lastHeldItem != heldItem)
            {
                UnmarkRow(lastHeldItem);
            }
            SelectedNodes.Clear();
            SelectedNodes.Add(heldItem);
            heldItem.IsItemSelected = true;
            lastHeldItem = heldItem;
        }

        private static void UnmarkRow(GroupListDataModel row)
        {
            row.IsItemSelected = false;
            // A row that is connecting keeps its connecting background.
            if (row.ArrowIcon != "/Resources/hostlist_closeicon.png")
            {
                row.GridBgColour = "#FFFFFF";
            }
        }

        /// <summary>All descendants of a given type, depth first (used to find a row's key box).</summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child is T)
                    {
                        yield return (T)child;
                    }
                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>Remembers the row whose context menu opens, for Remove and Restart.</summary>
        private void HostContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = sender as ContextMenu;
            FrameworkElement target = menu != null ? menu.PlacementTarget as FrameworkElement : null;
            GroupListDataModel row = target != null ? target.DataContext as GroupListDataModel : null;
            if (row != null)
            {
                ContextMenuClickedItem = row;
            }
        }

        #endregion

        #region Autocomplete

        /// <summary>Reads the stored partner IDs and login e-mails from StoredValues.xml.</summary>
        public void LoadStoredValues()
        {
            try
            {
                string path = App.dataPath + "StoredValues.xml";
                if (!File.Exists(path))
                {
                    return;
                }
                XElement doc = XElement.Load(path);
                StoredSessionIDCompleteList.Clear();
                StoredUsernameCompleteList.Clear();
                foreach (XElement id in doc.Elements("SessionIDs").Elements("sessionID"))
                {
                    if (!string.IsNullOrEmpty(id.Value) && !StoredSessionIDCompleteList.Contains(id.Value))
                    {
                        StoredSessionIDCompleteList.Add(id.Value);
                    }
                }
                foreach (XElement name in doc.Elements("Usernames").Elements("Username"))
                {
                    if (!string.IsNullOrEmpty(name.Value) && !StoredUsernameCompleteList.Contains(name.Value))
                    {
                        StoredUsernameCompleteList.Add(name.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("error reading \"StoredValues.xml\". [" + ex.Message + "]");
            }
        }

        /// <summary>A partner ID clicked in the suggestions goes into the ID box; the key box is next.</summary>
        private void SessionIDIntellisense_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The items take no focus: the clicked item gives the value.
            PickSessionID((e.OriginalSource as FrameworkElement)?.DataContext as string);
        }

        /// <summary>An e-mail clicked in the suggestions goes into the login box in use.</summary>
        private void UsernameIntellisense_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            PickUsername((e.OriginalSource as FrameworkElement)?.DataContext as string);
        }

        /// <summary>
        /// While the partner-ID suggestions are shown, Up and Down move their selection and Enter
        /// takes the selected ID; that Enter then only sets focusKeydown, so SessionBtn_KeyDown
        /// does not connect with it.
        /// </summary>
        private void SessionIdBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            string picked = SuggestionKey(SessionIDIntellisense, e);
            if (picked != null)
            {
                focusKeydown = true;
                PickSessionID(picked);
            }
        }

        /// <summary>
        /// The same for the e-mail suggestions under the login box in use; after a pick in the
        /// password form the password box swallows the next key (focusKeyDownUsername).
        /// </summary>
        private void username_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            string picked = SuggestionKey(UsernameIntellisense, e);
            if (picked != null)
            {
                focusKeyDownUsername = !bSSOLogin;
                PickUsername(picked);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Up and Down move the selection of a suggestion list that is shown; Enter gives its
        /// selected item, any other key null.
        /// </summary>
        private static string SuggestionKey(ListBox list, KeyEventArgs e)
        {
            if (list.Visibility != Visibility.Visible)
            {
                return null;
            }
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                list.SelectedIndex = Math.Max(0, Math.Min(list.Items.Count - 1, list.SelectedIndex + (e.Key == Key.Down ? 1 : -1)));
                if (list.SelectedItem != null)
                {
                    list.ScrollIntoView(list.SelectedItem);
                }
                e.Handled = true;
            }
            return e.Key == Key.Enter ? list.SelectedItem as string : null;
        }

        private void PickSessionID(string picked)
        {
            if (string.IsNullOrEmpty(picked))
            {
                return;
            }
            SessionIDEditText = picked;
            SessionIdBox.Text = picked;
            SessionIDIntellisense.Visibility = Visibility.Collapsed;
            HostKeyForInstant.Focus();
        }

        private void PickUsername(string picked)
        {
            if (string.IsNullOrEmpty(picked))
            {
                return;
            }
            if (bSSOLogin)
            {
                // The text change shows the list again (IntellisenseForUsername), so it is
                // closed after.
                ssousername.Text = picked;
            }
            else
            {
                username.Text = picked;
                password.Focus();
            }
            UsernameIntellisense.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region Login form and tray commands

        /// <summary>The login button (and Enter in the password box): log in with the form.</summary>
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            StartLogin();
        }

        /// <summary>
        /// The host service counts as running when this computer is set up for access
        /// (ServiceType 1 instant, 2/3 unattended) and the setup has started it.
        /// </summary>
        public bool IsRPCServiceRunning()
        {
            string serviceType = ini.Read("ServiceType", "General Settings").Trim();
            return (serviceType == "1" || serviceType == "2" || serviceType == "3") &&
                ini.Read("ServiceStarted", "General Settings").Trim() == "1";
        }

        private void OpenCalvaBexFromTray(object sender, EventArgs e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                Show();
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
                Activate();
            }));
        }

        /// <summary>Turns unattended access off when it is on, or opens its setup form.</summary>
        private void EnableDisableRPCFromTray(object sender, EventArgs e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                OpenCalvaBexFromTray(sender, e);
                SetupUAccess_Click(null, null);
            }));
        }

        private void PreferenceFromTray(object sender, EventArgs e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                OpenCalvaBexFromTray(sender, e);
                settingsToolStripMenuItem_Click(null, null);
            }));
        }

        /// <summary>Opens the window on the feedback form.</summary>
        private void FeedbackFromTray(object sender, EventArgs e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                OpenCalvaBexFromTray(sender, e);
                AccessRemoteComputerGrid.Visibility = Visibility.Collapsed;
                PreferenceGrid.Visibility = Visibility.Collapsed;
                ConfigureRemoteAccess.Visibility = Visibility.Collapsed;
                EnterPriseConfigureRemoteAccess.Visibility = Visibility.Collapsed;
                ProvideInstantAccessGrid.Visibility = Visibility.Collapsed;
                LoggedInGrid.Visibility = Visibility.Collapsed;
                LoginGrid.Visibility = Visibility.Collapsed;
                SSOLoginGrid.Visibility = Visibility.Collapsed;
                FeedbackGrid.Visibility = Visibility.Visible;
            }));
        }

        private void CloseApplication(object sender, EventArgs e)
        {
            Dispatcher.Invoke(new Action(() => xToolStripMenuItem_Click(null, null)));
        }

        private void UpgradeCalvaBex(object sender, EventArgs e)
        {
            Dispatcher.Invoke(new Action(() => UpgradeAccountBtn_Click(null, null)));
        }

        #endregion
    }
}
