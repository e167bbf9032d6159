/*
 * Handles clicks on the host list, the end-session button and instant-access setup. A click on a
 * host row first cancels pending renames everywhere, then decides which per-row buttons to show.
 * That choice depends on the row's rename state, online flag, MachineStatus, user role and how
 * many nodes are selected. Instant access runs on a background STA thread that makes two
 * form-encoded POSTs, register and then generate. Their colon-separated "Success" messages are
 * stored through ini and RPCRegitryAPIs, and the window is updated through the Dispatcher. Every
 * failure path goes through ErrorInstantAccess, which sets m_onError; the thread's finally block
 * reads that flag to keep isInstanceActive false.
 */
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using Newtonsoft.Json;
using ObriTo.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Media;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Control = System.Windows.Forms.Control;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using Process = System.Diagnostics.Process;

namespace ObriTo
{
    public partial class CalvaBexSuit : Window, INotifyPropertyChanged
    {
        #region IO Events

        /// <summary>
        /// Wraps all the click logic in a catch that swallows every exception, so a failure
        /// part-way leaves some rows updated and others not. It resets rename state, then either
        /// clears every selection (click outside a row) or highlights the clicked row and chooses
        /// its buttons.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                try
                {
                    // Any click anywhere cancels pending renames: the rename list is emptied and
                    // every flat-list row drops back to height 32. Errors here are swallowed so
                    // the rest of the handler still runs.
                    TobeRenamedList.Clear();
                    CompleteHostList.ToList().ForEach((x) => { x.RenameGrid = Visibility.Collapsed; x.GridHeight = 32; });
                    OnlineList.ToList().ForEach((x) => { x.RenameGrid = Visibility.Collapsed; x.GridHeight = 32; });
                    UsernameIntellisense.Visibility = Visibility.Collapsed;

                }
                catch(Exception ex)
                {
                }
                // Rows inside the grouped view are separate objects from the flat lists, so their
                // rename panels are collapsed in their own pass.
                Ent_ObsColGrpHostListData.ForEach((x) => 
                {
                    x.Children.ToList().ForEach((y) =>
                    {
                        y.RenameGrid = Visibility.Collapsed;
                        
                    });
                });
               
                GroupListDataModel B = null;
                // The clicked element's DataContext identifies the row. Clicks on empty space, or
                // on elements bound to another type, give null. If OriginalSource is not a
                // FrameworkElement, the as-cast gives null and reading DataContext throws, which
                // the outer catch absorbs.
                GroupListDataModel HeldItem = (e.OriginalSource as FrameworkElement).DataContext as GroupListDataModel;
                // A null row means the click was outside any host. Every row in both views loses
                // its buttons and selection, and the handler returns before any highlighting.
                if (HeldItem == null)
                {

                    try
                    {
                        ClearUISelection();
                        foreach (GroupListDataModel item in CompleteHostList)
                        {
                            item.ShowConnectButton = Visibility.Collapsed;
                            item.ShowFTButton = Visibility.Collapsed;
                            item.ContextMenuArrowButton = Visibility.Collapsed;
                            item.ShowKeyButton = Visibility.Collapsed;
                            item.RenameGrid = Visibility.Collapsed;
                            item.IsItemSelected = false;
                        }
                        Ent_ObsColGrpHostListData.ToList().ForEach((x) =>
                        {
                            x.Children.ToList().ForEach((y) =>
                            {
                                y.ShowConnectButton = Visibility.Collapsed;
                                y.ShowFTButton = Visibility.Collapsed;
                                y.ContextMenuArrowButton = Visibility.Collapsed;
                                y.ShowKeyButton = Visibility.Collapsed;
                                y.RenameGrid = Visibility.Collapsed;
                                y.IsItemSelected = false;

                            });
                        });
                        // Marking the event handled stops it from bubbling to parent handlers. If
                        // the inner catch fires before the return, control falls through with
                        // HeldItem null and the next dereference throws into the outer catch.
                        e.Handled = true;
                        lastHeldItem = null;
                        return;
                    }
                    catch(Exception ex)
                    {
                    }
                }
              
                // The highlight colour is applied before any branch below. Even rows whose click
                // only cancels a rename get highlighted.
                HeldItem.GridBgColour = "#c5eaf8";
                // The recently used group is found by its display-name string; if no group has
                // exactly that name, its reset is skipped.
                B = Ent_ObsColGrpHostListData.FirstOrDefault(x => x.group_name == "Recently Accessed");
                if (B != null)
                {

                    // Iterates over a copy of the children and skips null entries. Each entry is
                    // returned to its compact state: height 32, no buttons, no host-key error and
                    // the default name margin.
                    foreach (GroupListDataModel item in B.Children.ToList())
                    {
                        if (item != null)
                        {
                            item.ShowConnectButton = Visibility.Collapsed;
                            item.RenameGrid = Visibility.Collapsed;
                            item.GridHeight = 32;
                            item.ErrorHostKey = string.Empty;
                            item.ConnectMachineNameMargiin = new Thickness(30, -30, 0, 10);
                            item.ShowKeyButton = Visibility.Collapsed;
                            item.ContextMenuArrowButton = Visibility.Collapsed;
                            item.ShowFTButton = Visibility.Collapsed;
                        }
                    }

                    if ((HeldItem != null) && !string.IsNullOrEmpty(HeldItem.CurrentGroupName))
                    {
                        GroupListDataModel XYZ = B.Children.ToList().FirstOrDefault(x => x.MachineID == HeldItem.MachineID);

                    }
                    
                }
                // HeldItem is non-null here because of the earlier return. The branches run in
                // order of priority: an open rename panel, then online, then MachineStatus 0, then
                // MachineStatus 2.
                if (HeldItem != null)
                {
                    //To Make Refresh or remove hilight to Group list
                    foreach (GroupListDataModel item in CompleteHostList)
                    {
                        // Buttons on every flat-list row are hidden first, so only the clicked row
                        // can end up showing them.
                        item.ShowConnectButton = Visibility.Collapsed;
                        item.ShowFTButton = Visibility.Collapsed;
                        item.ContextMenuArrowButton = Visibility.Collapsed;
                        item.ShowKeyButton = Visibility.Collapsed;
                    }

                    if (HeldItem.RenameGrid == Visibility.Visible)
                    {
                        
                        #region FixedCode
                        // Clicking a row whose rename panel is open closes it, acting as a cancel.
                        // Only non-self rows shrink to 32; the self-computer row keeps its current
                        // height.
                        HeldItem.RenameGrid = Visibility.Collapsed;
                        
                        //Resize the Grid when Rename Cancel btn is being pressed. 
                        if (HeldItem.SelfComputer != Visibility.Visible)
                        {
                            HeldItem.GridHeight = 32;
                        }

                        OnlineGridExpanded = false;
                        #endregion
                    }
                    else if (HeldItem.IsOnline == true)
                    {                    
                        //To hide Revoke button
                        if (String.IsNullOrEmpty(HeldItem.ConnectionStatus))
                        {
                            // Online rows with no connection status get the connect button and
                            // context arrow. The file-transfer and key buttons are then decided
                            // separately.
                            HeldItem.ShowConnectButton = Visibility.Visible;
                            // The FTAllowed flag is read from the ini section named after the
                            // logged-in user. "1" or a missing value shows the button; any other
                            // value such as "0" sets Hidden, which hides it but keeps its layout
                            // space.
                            string Username = ini.Read("Username", "DesktopIconClick");
                            string FT = string.Empty;
                            FT = ini.Read("FTAllowed", Username);
                            if (FT == "1" || string.IsNullOrEmpty(FT))
                            {
                                HeldItem.ShowFTButton = Visibility.Visible;
                            }
                            else
                            {
                                HeldItem.ShowFTButton = Visibility.Hidden;
                            }
                            HeldItem.ContextMenuArrowButton = Visibility.Visible;
                            // The key button appears only for non-User roles, and only when the
                            // row's AllowPasswordChange is the string "1".
                            if (!App.IsUser)
                            {
                                if (HeldItem.AllowPasswordChange== "1")
                                {
                                    HeldItem.ShowKeyButton = Visibility.Visible;
                                }
                                else
                                {
                                    HeldItem.ShowKeyButton = Visibility.Collapsed;

                                }
                            }
                            else
                            {
                                HeldItem.ShowKeyButton = Visibility.Collapsed;
                            }

                            // For a row whose MachineOS is 6, the file-transfer button is hidden
                            // whatever the permission says, and sub-users get it fully collapsed.
                            if (HeldItem.MachineOS == 6)
                            {
                                HeldItem.ShowFTButton = Visibility.Hidden;
                                if (App.IsSubUser)
                                {
                                    HeldItem.ShowFTButton = Visibility.Collapsed;
                                }
                            }
                        }
                        //To Hide Host Key

                        HeldItem.ShowErrorHostKey = Visibility.Collapsed;
                        // Clearing the host-key error and restoring the margin puts the row's
                        // label back in its compact position.
                        HeldItem.ErrorHostKey = "";
                        HeldItem.ConnectMachineNameMargiin = new Thickness(30, -30, 0, 10);

                        #region FixedCode
                        // Rows whose arrow shows the close icon are left out of all
                        // expand/collapse handling. collapseAllOnlineList uses the same test.
                        if (HeldItem.ArrowIcon != "/Resources/hostlist_closeicon.png")
                        {


                            if (HeldItem.ShowErrorHostKey == Visibility.Visible)
                            {
                                HeldItem.ShowErrorHostKey = Visibility.Collapsed;
                                HeldItem.ConnectionStatus = "";
                                HeldItem.ErrorHostKey = "";
                                HeldItem.ConnectMachineNameMargiin = new Thickness(30, -30, 0, 10);
                            }
                            
                            if (HeldItem.SelfComputer == Visibility.Visible)
                            {
                                HeldItem.ContextMenuArrowButton = Visibility.Visible;
                                
                            }
                            
                            if (HeldItem.SelfComputer != Visibility.Visible)
                            {
                                
                                // Every other online row is collapsed first; passing this row's
                                // MachineName leaves the clicked row untouched.
                                collapseAllOnlineList(HeldItem.MachineName);
                                // A row already at height 50 is left as it is. Any other height
                                // goes on to the connection-state test below.
                                if (HeldItem.GridHeight != 50)
                                {
                                    // Because && binds tighter than ||, this is true when the
                                    // status is empty, or when it is non-empty but the machine has
                                    // no entry in OnlineHoststryingConnection. For example, status
                                    // "Connecting" with an entry present leaves the row expanded.
                                    if (HeldItem.ConnectionStatus == "" || HeldItem.ConnectionStatus != "" && !OnlineHoststryingConnection.ContainsKey(HeldItem.MachineName))
                                    {
                                        // Reached with the key present only when the status is
                                        // empty. The stale tracking entry is dropped before the
                                        // row is collapsed to 32.
                                        if (OnlineHoststryingConnection.ContainsKey(HeldItem.MachineName))
                                        {
                                            OnlineHoststryingConnection.Remove(HeldItem.MachineName);
                                        }
                                        

                                        OnlineGridExpanded = false;
                                        HeldItem.ArrowIcon = "/Resources/ExpandCollapseIcon/computer-dropdown.png";
                                        HeldItem.ShowArrowIcon = Visibility.Collapsed;
                                        HeldItem.GridHeight = 32;
                                        HeldItem.ErrorHostKey = string.Empty;
                                        HeldItem.ConnectMachineNameMargiin = new Thickness(30, -30, 0, 10);
                                        HeldItem.ShowTextBox = Visibility.Collapsed;
                                        if (HeldItem.AllowPasswordChange != "1")
                                        {
                                            HeldItem.ShowKeyButton = Visibility.Collapsed;
                                        }
                                        HeldItem.ShowConnectionStatus = Visibility.Collapsed;
                                        HeldItem.ShowErrorHostKey = Visibility.Collapsed;
                                    }                               
                                    
                                }
                            }
                            
                            #region storeSharedPassword in instance
                            // Unless RememberKey is exactly "1", the typed host key is wiped on
                            // every click. Stored Windows credentials are wiped the same way
                            // unless SaveWinCred is "1".
                            if (this.ini.Read("RememberKey", "Advanced Settings") != "1")
                            {
                                HeldItem.HostKey = "";
                            }

                            if (this.ini.Read("SaveWinCred", "Advanced Settings") != "1")
                            {
                                HeldItem.HostOSUser = "";
                                HeldItem.HostOSPass = "";
                            }
                            #endregion

                            // Walks the whole visual tree for a PasswordBox named HostKeyBox bound
                            // to a row with the same MachineName, then focuses the first match and
                            // stops. The DataContext cast sits outside the inner try, so a box
                            // bound to another type throws into the outer catch.
                            foreach (PasswordBox item in FindVisualChildren<PasswordBox>(this))
                            {
                                if (item.Name == "HostKeyBox" && ((GroupListDataModel)item.DataContext).MachineName == HeldItem.MachineName)
                                {                                
                                    try
                                    {
                                        PasswordBox passwordBox = item as PasswordBox;
                                        if (passwordBox != null) passwordBox.Focus();
                                        break;
                                    }
                                    catch(Exception ex)
                                    {
                                        RPCSuiteLog.WriteLogFile("exception focusing on host key: " + ex.Message);
                                    }
                                }
                            }                        
                        }
                        #endregion
                    }
                    else if (HeldItem.MachineStatus == 0)
                    {

                        // MachineStatus 0 shows only the context arrow, and sub-users get it
                        // hidden.
                        HeldItem.ContextMenuArrowButton = Visibility.Visible;
                        if (App.IsSubUser)
                        {
                            HeldItem.ContextMenuArrowButton = Visibility.Collapsed;
                        }
                    }
                    else if (HeldItem.MachineStatus == 2)
                    {
                        // MachineStatus 2 shows the context arrow only on the enterprise plan, and
                        // only for super-admins and sub-admins. On other plans the arrow keeps
                        // whatever state it already had.
                        if (GetUserPlanTye() == "enterprise")
                        {
                            if (App.IsSuperAdmin || App.IsSubAdmin)
                            {
                                HeldItem.ContextMenuArrowButton = Visibility.Visible;
                            }
                            else
                            {
                                HeldItem.ContextMenuArrowButton = Visibility.Collapsed;
                            }
                        }
                    }
                    // Runs after the branch chain and can override it. For MachineOS 6 a sub-user
                    // gets no context arrow, but gets a connect button when MachineStatus is 1.
                    if ((HeldItem.MachineOS == 6) && (App.IsSubUser))
                    {
                        HeldItem.ContextMenuArrowButton = Visibility.Collapsed;
                        e.Handled = true;
                        if (HeldItem.MachineStatus == 1)
                        {
                            HeldItem.ShowConnectButton = Visibility.Visible;
                        }
                    }
                    // With more than one node selected, every per-row action is hidden, including
                    // wake-on-LAN. With a single selection the row is handed to HostReselection.
                    if (SelectedNodes.Count > 1)
                    {
                        HeldItem.ShowConnectButton = Visibility.Collapsed;
                        HeldItem.ShowFTButton = Visibility.Collapsed;
                        HeldItem.ShowKeyButton = Visibility.Collapsed;
                        HeldItem.ShowSelfKeyButton = Visibility.Collapsed;
                        HeldItem.ContextMenuArrowButton = Visibility.Collapsed;
                        HeldItem.WOLEnabled = Visibility.Collapsed;
                    }
                    else
                    {
                        HostReselection(HeldItem);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Resets every online row except the named one, first in OnlineList and then among the
        /// online rows of CompleteHostList, and always clears OnlineGridExpanded. A row with an
        /// open rename panel only has that panel closed; other non-self rows are fully collapsed
        /// and repainted white.
        /// </summary>
        private void collapseAllOnlineList(string HostDesc)
        {
            OnlineGridExpanded = false;

            foreach (GroupListDataModel item in OnlineList)
            {
                // Rows are matched by MachineName, so every row sharing the given name is skipped,
                // not just the clicked instance.
                if(item.MachineName!= HostDesc)
                {
                    // Self-computer rows and rows showing the close icon are never fully
                    // collapsed. A self row only loses an open rename panel.
                    if (item.SelfComputer != Visibility.Visible && item.ArrowIcon != "/Resources/hostlist_closeicon.png")
                    {
                        if (item.RenameGrid == Visibility.Visible)
                        {
                            OnlineGridExpanded = false;
                            item.RenameGrid = Visibility.Collapsed;
                            item.GridHeight = 32;
                            item.RenameError = "";
                        }
                        else
                        {
                            item.ArrowIcon = "/Resources/ExpandCollapseIcon/computer-dropdown.png";
                            item.ShowArrowIcon = Visibility.Collapsed;
                            item.GridBgColour = "#FFFFFF";
                            item.GridHeight = 32;
                            item.ShowTextBox = Visibility.Collapsed;
                            // The key button stays visible on rows that allow password change,
                            // even when collapsed.
                            if (item.AllowPasswordChange != "1")
                            {
                                item.ShowKeyButton = Visibility.Collapsed;
                            }
                            item.ShowConnectionStatus = Visibility.Collapsed;
                            item.ShowErrorHostKey = Visibility.Collapsed;
                        }
                    }
                    else if (item.SelfComputer == Visibility.Visible && item.RenameGrid == Visibility.Visible)
                    {
                        OnlineGridExpanded = false;
                        item.RenameGrid = Visibility.Collapsed;
                        item.GridHeight = 32;
                        item.RenameError = "";
                    }
                
                }
            }

            foreach (GroupListDataModel item in CompleteHostList)
            {
                // Offline rows in the complete list are left untouched; only online rows other
                // than the named one are reset.
                if (item.IsOnline == true && item.MachineName != HostDesc)
                {
                    if (item.SelfComputer != Visibility.Visible && item.ArrowIcon != "/Resources/hostlist_closeicon.png")
                    {
                        if (item.RenameGrid == Visibility.Visible)
                        {
                            OnlineGridExpanded = false;
                            item.RenameGrid = Visibility.Collapsed;
                            item.GridHeight = 32;
                            item.RenameError = "";
                        }
                        else
                        {
                            item.ArrowIcon = "/Resources/ExpandCollapseIcon/computer-dropdown.png";
                            item.ShowArrowIcon = Visibility.Collapsed;
                            item.GridBgColour = "#FFFFFF";
                            item.GridHeight = 32;
                            item.ShowTextBox = Visibility.Collapsed;
                            if (item.AllowPasswordChange != "1")
                            {
                                item.ShowKeyButton = Visibility.Collapsed;
                            }
                            item.ShowConnectionStatus = Visibility.Collapsed;
                            item.ShowErrorHostKey = Visibility.Collapsed;
                        }
                    }
                    else if (item.SelfComputer == Visibility.Visible && item.RenameGrid == Visibility.Visible)
                    {
                        OnlineGridExpanded = false;
                        item.RenameGrid = Visibility.Collapsed;
                        // Unlike the 32 used for OnlineList, a self row here returns to height 80
                        // when its rename panel closes.
                        item.GridHeight = 80;
                        item.RenameError = "";
                    }
                }
            }
        }
        #endregion

        #region UI Events

        /// <summary>
        /// Closing the main window ends the whole process with exit code 0, which also stops any
        /// background instant-access thread still running.
        /// </summary>
        private void MainScreen_Closed(object sender, EventArgs e)
        {
            Environment.Exit(0);
        }

        /// <summary>
        /// Closes an active instant session and records InstantInSession as "0". It then picks the
        /// sign-up, configure or trial panels from the stored login state.
        /// </summary>
        private void EndSessionBtn_Click(object sender, RoutedEventArgs e)
        {
            if (isInstanceActive)
            {
                // AutoCloseInstant is cleared before CloseInstantAccessSession(false) is called.
                AutoCloseInstant = false;
                CloseInstantAccessSession(false);
                ini.Write("InstantInSession", "0", "General Settings");
            }   

            // The login flag is stored as the text "true". Any other value, including a missing
            // one, shows the sign-up panel.
            if (ini.Read("Login", "DesktopIconClick") == "true")
            {
                SignUpNowGrid.Visibility = System.Windows.Visibility.Collapsed;
                if ((App.IsUser == true) || (App.IsSuperAdmin == true))
                {
                    // The product-name literal decides between the two trial panels. Only users
                    // and super-admins see either of them.
                    if (App.ProductName == "CalvaBex")
                    {
                        ShowFreeTrialGrid();
                    }
                    else
                    {
                        ConfigureNowGrid.Visibility = System.Windows.Visibility.Collapsed;
                        ShowFreeTrialWithoutConfigureGrid();
                        RPCSuiteLog.WriteLogFile("ShowFreeTrialWithoutConfigureGrid15");
                    }
                    // ServiceType "2" or "3" with ServiceStarted "1" forces the no-configure
                    // panel. On the else path above, that means ShowFreeTrialWithoutConfigureGrid
                    // runs a second time.
                    if (((ini.Read("ServiceType", "General Settings").Trim()) == "2" || (ini.Read("ServiceType", "General Settings").Trim()) == "3") &&
                        ((ini.Read("ServiceStarted", "General Settings").Trim()) == "1"))
                    {
                        ConfigureNowGrid.Visibility = System.Windows.Visibility.Collapsed;
                        ShowFreeTrialWithoutConfigureGrid();
                        RPCSuiteLog.WriteLogFile("ShowFreeTrialWithoutConfigureGrid16");
                    }
                }
                else
                {
                    ConfigureNowGrid.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            else
            {
                SignUpNowGrid.Visibility = System.Windows.Visibility.Visible;
                ConfigureNowGrid.Visibility = System.Windows.Visibility.Collapsed;
            }

        }

        #endregion

        #region InstantAccess

        /// <summary>
        /// Posts the loading button to the UI thread and starts SetInstantAccessThread on a new STA
        /// thread. It blocks the caller for 100 ms and always returns true; the real outcome shows
        /// up later in the UI or through ErrorInstantAccess.
        /// </summary>
        public bool SetupInstantAccess1()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(() =>
            {
                ShowCancelOrRefreshButton(InstantSesssionState.LoadingBtn);
            }));

            bool bResult = true;
            //Initialize the random number generator
            m_randomGenerator = new Random();

            //Create and run the thread main
            Thread mainThread = new Thread(new ParameterizedThreadStart(SetInstantAccessThread));
            if (mainThread != null)
            {
                // The worker is set to single-threaded apartment before Start, since the apartment
                // state cannot be changed once a thread is running.
                mainThread.SetApartmentState(ApartmentState.STA);
                mainThread.Start();
            }

            //Sleep for 100 MilliSeconds
            Thread.Sleep(100);

            return bResult;
        }

        /// <summary>
        /// Runs on the worker thread in order: resolve the machine ID, register, sign, generate,
        /// store the results, then update the window. Each failed step logs its own line and calls
        /// ErrorInstantAccess.
        /// </summary>
        public void SetInstantAccessThread(Object threadParams)
        {
            try
            {
                //Get or generate the machine ID
                string MachineID = "";
                // The machine ID is taken from the MACID field first, then from the ini ID, and
                // only then from GetMACAddress. A generated ID is written back to ini only when it
                // is non-empty, so an empty result is retried next time.
                if (String.IsNullOrEmpty(this.MACID))
                {
                    if (String.IsNullOrEmpty(ini.Read("ID", "General Settings").Trim()))
                    {
                        this.MACID = this.GetMACAddress(this.MACID);
                        // Write to ini only of it not empty.
                        if (!String.IsNullOrEmpty(this.MACID))
                        {
                            ini.Write("ID", this.MACID, "General Settings");
                        }
                    }
                    else
                    {
                        this.MACID = ini.Read("ID", "General Settings").Trim();
                    }
                }

                // MACID empty check..
                if (String.IsNullOrEmpty(this.MACID))
                {
                    // Without a machine ID no request is sent. The error is reported and the
                    // method returns.
                    string msg = "RPCSuite : Login : Failed : MACID empty";
                    RPCSuiteLog.WriteLogFile(System.DateTime.Now.ToString() + " " + msg);

                    ErrorInstantAccess("Unable to setup instant access. Try again later");

                    isInstanceActive = false;
                    return;
                }


                MachineID = MACID;


                string bodyString = "";
                string atString = ini.Read("ViewerAT", "AT");

                string productVersion = ini.Read("ProductVersion", "General Settings");

                string Username = ini.Read("Username", "DesktopIconClick");
                // Builds a form-encoded body with every value URL-encoded. proxy_topic is read
                // from the AT section under a key equal to the current username.
                bodyString = "token=" + HttpUtility.UrlEncode(atString)
                    + "&proxy_topic=" + HttpUtility.UrlEncode(ini.Read(Username, "AT"))
                    + "&id=" + HttpUtility.UrlEncode(MachineID)
                    + "&os=" + HttpUtility.UrlEncode(GetCustomOSName())
                    + "&version=" + HttpUtility.UrlEncode(productVersion);

                string urlString = "https://web1.remoteaccess.example/rpcnew/api/ota/v1/register";
                string result = "";
                string resultNull = string.Empty;
                // ExecuteURL fills result through the ref parameter.
                ExecuteURL(urlString, ref result, bodyString);

                RPCSuiteLog.WriteLogFile("postData [id: " + MachineID + "]");
                RPCSuiteLog.WriteLogFile("urlString: " + urlString + "\n result: [" + (string.IsNullOrEmpty(result) ? "empty" : "received") + "]");

                // If the reply does not parse to a JSON object, the as-cast gives null. The
                // TryGetValue below then throws, and the outer catch reports the failure.
                Dictionary<string, object> resultObj = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue }.DeserializeObject(result) as Dictionary<string, object>;
                object Status;
                string status = string.Empty;
                if (resultObj.TryGetValue("status", out Status))
                {
                    status = Status.ToString();
                }

                // The message is taken only when status is "OK". Otherwise resultNull stays empty
                // and the "result is empty" branch runs.
                if(status == "OK")
                {
                    if(resultObj.TryGetValue("message", out Status))
                    {
                        resultNull = Status.ToString();
                    }
                }

                if (resultNull.Length > 0)
                {

                    string retHostAT = "";
                    string retClientID = "";

                    string retClientPass = "";

                    string retHostDesc = "";
                    string retAccess = "";

                    if (resultNull.Contains("Success"))
                    {

                        // The register message is split on ':'. Index 1 is the client ID and index
                        // 2 the client password, so "Success:abc:xyz" gives ID "abc" and password
                        // "xyz". Fewer than three parts throws IndexOutOfRange into the outer
                        // catch.
                        string[] resultArr = resultNull.Split(':');
                        retClientID = resultArr[1].Trim();
                        retClientPass = resultArr[2].Trim();

                        // The signature is an HMAC over "machineID:clientPassword". For example,
                        // machine "M1" and password "P" sign the text "M1:P".
                        string message = MachineID + ":" + retClientPass;
                        string secret = CreateToken(message);

                        bodyString = "token=" + HttpUtility.UrlEncode(atString)
                                    + "&proxy_topic=" + HttpUtility.UrlEncode(ini.Read(Username, "AT"))
                                    + "&client_id=" + HttpUtility.UrlEncode(retClientID)
                                    + "&client_signature=" + HttpUtility.UrlEncode(secret)
                                    +"&mac_id=" + HttpUtility.UrlEncode(MachineID);

                        urlString = "https://web1.remoteaccess.example/rpcnew/api/ota/v1/generate";
                        result = "";
                        resultNull = string.Empty;
                        ExecuteURL(urlString, ref result, bodyString);
                        // The generate reply goes through the same status/message extraction as
                        // the register reply.
                        Dictionary<string, object> resultObj2 = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue }.DeserializeObject(result) as Dictionary<string, object>;
                        object Status1;                        
                        string status1 = string.Empty;
                        if (resultObj2.TryGetValue("status", out Status1))
                        {
                            status1 = Status1.ToString();
                        }
                        
                        if (status1 == "OK")
                        {
                            if (resultObj2.TryGetValue("message", out Status1))
                            {
                                resultNull = Status1.ToString();
                            }
                        }

                        // resultNull was cleared before the generate call, so only a generate
                        // reply with status "OK" and a "Success" message gets past this test.
                        if (resultNull.Contains("Success"))
                        {
                            // Generate message parts: index 1 is the script host description, 2
                            // the host AT and 3 the value stored as Br. Index 4, the OTA username,
                            // is stored only when there are exactly five parts, as in
                            // "Success:d:t:b:u".
                            string[] resultArr1 = resultNull.Split(':');

                            retHostDesc = retClientID;
                            retHostAT = resultArr1[2].Trim();

                            retAccess = resultArr1[3].Trim();
                            ini.Write("Br", retAccess, "RegSettings Instant");
                            if (resultArr1.Count() == 5)
                            {
                                string message2 = resultArr1[4];
                                ini.Write("OTAUsername", message2, "RegSettings Instant");
                            }
                            // The username, password and host description fields all receive the
                            // client ID value.
                            m_instUsername = retClientID;
                            m_instPassword = retClientID;
                            m_instMachineID = MachineID;
                            m_instHostDesc = retHostDesc;
                            ini.Write("ScriptHostDesc", resultArr1[1].Trim(), "RegSettings Instant");
                            ini.Write("HostAT", retHostAT, "RegSettings Instant");
                            ini.Write("HostPT", retClientID, "RegSettings Instant");

                            #region Check if password is already generated, then return the older one

                            // The stored encrypted Access Password is reused, so the host key
                            // stays the same across sessions. A new random key is generated,
                            // encrypted and saved only when decryption gives empty or whitespace.
                            m_instHostkey = RPCRegitryAPIs.AesHostKeyDecrypt(ini.Read("Access Password", "RegSettings Instant"));
                            if (m_instHostkey.ToString().Trim() == string.Empty)
                            {
                                //Generate Random Hostkey
                                m_randomGenerator = new Random();
                                GetRandForHostKey(ref m_instHostkey);
                                string EncryptedPass = RPCRegitryAPIs.AesHostKeyEncrypt(m_instHostkey);
                                ini.Write("Access Password", EncryptedPass, "RegSettings Instant");
                            }
                            #endregion

                            ServerCommunicator TempcommunicatWithServer = new ServerCommunicator();

                            string strNewSessionID = retHostAT;

                            RPCRegitryAPIs objRegApi = new RPCRegitryAPIs();
                            // The host AT is passed as the session ID, together with the HMAC
                            // signature computed earlier.
                            objRegApi.StoreUserData(m_instUsername, m_instPassword, m_instHostDesc, m_instHostkey, strNewSessionID, false, true, resultArr1[1].Trim(), true, false, secret);

                            // ErrorInstantAccess sets m_onError and only this line clears it. The
                            // finally block reads it, so it must be reset before the method
                            // returns on success.
                            m_onError = false;
                            isInstanceActive = true;

                            ini.Write("ServiceStarted", "1", "General Settings");

                            try
                            {
                                RPCSuiteLog.WriteLogFile("Instant access enabled successfully");
                                string username = ini.Read("Username", "DesktopIconClick");
                                // MinimizeTray is reset to "0" and the tray icon is shown. A
                                // failure here is logged but does not undo the enabled state.
                                ini.Write("MinimizeTray", "0", "General Settings");
                                if (notifyIcon != null)
                                {
                                    notifyIcon.ShowNotifyIcon();
                                }
                            }
                            catch (Exception e)
                            {
                                RPCSuiteLog.WriteLogFile("Exception @ Showing tray while instant access system configuration time. [" + e.ToString() + "]");
                            }

                            try
                            {
                                // Invoke runs synchronously, so the ID, host key, green status and
                                // "Ready to connect" text are on screen before "Enabled" is
                                // logged. If the window's dispatcher has shut down,
                                // ObjectDisposedException is caught below.
                                Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(() =>
                                {
                                    sessionIDBox.Text = m_instUsername;
                                    sessionHostKeyBox.Text = m_instHostkey;
                                    ShowCancelOrRefreshButton(InstantSesssionState.CloseSession);

                                    //To make visible color on ready to make it Green
                                    RpcHostStatusColor = RTC;
                                    StatusMessageText.Text = "Ready to connect";
                                    StatusMessageImage.Source = new BitmapImage(new Uri("/Resources/secureicon.png", UriKind.Relative));
                                    // generatedSessionID is copied from the box after it is set,
                                    // so it equals m_instUsername.
                                    generatedSessionID = sessionIDBox.Text;
                                }));
                                RPCSuiteLog.WriteLogFile("RPCSuite : Instant Access : Enabled");

                                
                            }
                            catch (ObjectDisposedException oe)
                            {
                                RPCSuiteLog.WriteLogFile("The Instant Access dialog was closed before the instant access ID was generated and a \"ObjectDisposedException\" was thrown .");
                            }
                        }
                        else
                        {
                            // Each failure branch shows the same user message; only the log line
                            // tells which step failed.
                            RPCSuiteLog.WriteLogFile("Unable to Create CalvaBex Account");
                            ErrorInstantAccess("Unable to setup instant access. Try again later");
                            isInstanceActive = false;
                            return;
                        }
                    }
                    else
                    {
                        RPCSuiteLog.WriteLogFile("Unable to Register Machine");
                        ErrorInstantAccess("Unable to setup instant access. Try again later");
                        isInstanceActive = false;
                        return;
                    }
                }
                else
                {
                    RPCSuiteLog.WriteLogFile("result is empty");
                    ErrorInstantAccess("Unable to setup instant access. Try again later");

                    isInstanceActive = false;
                    return;
                }
                RPCSuiteLog.WriteLogFile("RPCSuite : SetInstantAccessThread : End");
                return;
            }
            catch (Exception e)
            {
                // Unexpected exceptions are logged with a timestamp and the full exception text,
                // then reported like any other failure.
                string msg = "RPCSuite : Login : Failed : Exception {0}";
                msg = String.Format(msg, e.ToString());
                RPCSuiteLog.WriteLogFile(System.DateTime.Now.ToString() + " " + msg);

                ErrorInstantAccess("Unable to setup instant access. Try again later");

                isInstanceActive = false;
                return;
            }
            finally
            {
                // Whenever an error was reported, the instance is marked inactive on every exit
                // path, including returns from inside the try.
                if (m_onError)
                {
                    isInstanceActive = false;
                }
            }
        }

        /// <summary>
        /// Returns the Base64 HMAC-SHA256 of the message, using a key assigned inside the method.
        /// The 32-byte hash always gives 44 Base64 characters. ASCII encoding turns any non-ASCII
        /// character in the message into '?' before hashing.
        /// </summary>
        private string CreateToken(string message, string secret = "")
        {
            secret = "<HMAC_SECRET>";
            secret = secret ?? "";
            var encoding = new System.Text.ASCIIEncoding();
            byte[] keyByte = encoding.GetBytes(secret);
            byte[] messageBytes = encoding.GetBytes(message);
            using (var hmacsha256 = new HMACSHA256(keyByte))
            {
                byte[] hashmessage = hmacsha256.ComputeHash(messageBytes);
                return Convert.ToBase64String(hashmessage);
            }
        }

        private void GetRandForHostKey(ref string hostKey)
        {
            // NextCryptoInt excludes its upper bound, so the key is a decimal number from 1000 to
            // m_maxForPwd. For example, if m_maxForPwd were 9999, the key would be 1000 to 9999.
            hostKey = NextCryptoInt(1000, m_maxForPwd + 1).ToString();
        }

        /// <summary>
        /// Returns a uniform value in [minValue, maxValue) using a cryptographic generator and
        /// rejection sampling. When the two bounds are equal it returns minValue.
        /// </summary>
        private static int NextCryptoInt(int minValue, int maxValue)
        {
            if (minValue > maxValue)
            {
                throw new ArgumentOutOfRangeException("minValue");
            }
            // The difference is computed in long so that wide ranges such as int.MinValue to
            // int.MaxValue do not overflow.
            uint range = (uint)((long)maxValue - minValue);
            if (range == 0)
            {
                return minValue;
            }
            // limit is the largest multiple of range that fits in a uint. For range 9000 it is
            // 4294962000 (477218 × 9000), so each remainder 0 to 8999 comes from exactly 477218
            // accepted values. Draws at or above limit are redrawn.
            uint limit = uint.MaxValue - (uint.MaxValue % range);
            byte[] buffer = new byte[4];
            uint value;
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                do
                {
                    rng.GetBytes(buffer);
                    value = BitConverter.ToUInt32(buffer, 0);
                } while (value >= limit);
            }
            // The offset is added in long and stays below maxValue, so the cast back to int cannot
            // overflow.
            return (int)(minValue + (long)(value % range));
        }

        /// <summary>
        /// Invoke waits for the UI-thread work to finish, so the worker thread stays blocked until
        /// the message box call returns. The box shows a fixed message, sets m_onError, and
        /// switches the panel to the refresh state with a red "Disconnected" status.
        /// </summary>
        public void ErrorInstantAccess(string strMsg)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                m_onError = true;
                ObriTo.Common.CommonUtilityFunctions.ShowMsgBox(this, "Unable to setup instant access. Try again later", 1, "");
                isInstanceActive = false;
                ShowCancelOrRefreshButton(InstantSesssionState.RefreshBtn);
                RefreshInstantAccessBtn.IsEnabled = true;

                StatusMessageText.Text = "Disconnected";
                StatusMessageImage.Source = new BitmapImage(new Uri("/Resources/Disconnected.png", UriKind.Relative));
                RpcHostStatusColor = Red;
                // The balloon popup is closed and the field set to null, so later code does not
                // find a stale popup.
                if (BallonPopUp != null)
                {
                    BallonPopUp.Close();
                    BallonPopUp = null;
                }
            }));


        }
        #endregion
    }
}
