/*
 * Builds the host lists behind a machine search box. The viewer's lists are copied without
 * duplicates, and the complete list is filtered by a case-insensitive name match and split by
 * MachineStatus into online, in-session and offline rows. Those rows are then combined, in that
 * order, into CompleteHostList before a grouped view or an empty-state message is chosen. Regular
 * online and in-session machines get two separate row objects, one for the per-status list and one
 * for the combined list, while offline rows and the local-machine row are shared by both. The
 * local-machine test reads settings through ini and sets App.bAllowWindowsLogin when it matches.
 * GetMachineIcon turns a shifted OS value and a status into an icon path for the self rows, and
 * CalcualteTime alternates two timestamps across calls to report whether the last two calls were
 * more than 1.5 seconds apart.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Media;
using System.Net.NetworkInformation;
using System.Runtime.Remoting.Messaging;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interactivity;
using System.Windows.Media.Effects;
using System.Management;
using System.Diagnostics;
using Microsoft.Win32;
using ObriTo.RPC_Components;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObriTo
{
    public partial class CalvaBexSuit : Window, INotifyPropertyChanged 
    {
        /// <summary>
        /// Rebuilds the online, in-session, offline and complete host lists from the viewer's
        /// lists, keeping only machines whose name contains the search box text, ignoring case. It
        /// then chooses between the grouped view, the "No Results" message and the "No Search
        /// Results" message. When auto is true, a refresh is not forced even if a search is active.
        /// Any exception is logged and the window is left as it was at that point.
        /// </summary>
        private void UpdateSearchList(bool auto = false)
        {
            // The lists are cleared near the top of this block. If an exception occurs partway
            // through the loop, the bound lists keep whatever rows were added before it, so the
            // window can show a partial result until the next call.
            try
            {
                // This is reset on every call, before the search text is even inspected, so each
                // rebuild starts with the flag false whatever the search outcome.
                OnlineGridExpanded = false;
                // Whitespace-only text counts as no search. However, the untrimmed text is still
                // used for matching below, so a search of spaces matches only names that contain
                // those spaces.
                if (treeSearchBox.Text.Trim() == string.Empty)
                {
                    // isSearch is a field, so its value survives after this method returns. Here
                    // it only gates the refresh below.
                    isSearch = false;


                }
                else
                {
                    // Any text with at least one non-space character sets this, for example "a" or
                    // " a ".
                    isSearch = true;
                }
                // A refresh is run only for a user-typed search (auto is false), so the list data
                // is current before it is filtered.
                if (isSearch && !auto)
                {
                    // The refresh runs before the search text is read and before the viewer lists
                    // are copied, so this rebuild copies the viewer lists as they stand after the
                    // call.
                    GeneralRefreshForXaml();
                }
                // This is read once and reused for every row and for the view choice at the end.
                // All three status branches and the final search therefore test against the same
                // text.
                string SearchText = treeSearchBox.Text;
                // All working and bound lists are cleared first, so every call starts from an
                // empty state. If the viewer lists are empty, every result list stays empty.
                tempCompleteList.Clear();
                tempOnlineList.Clear();
                tempInsessionList.Clear();
                tempOfflineList.Clear();
                // The bound result lists are emptied too. Without this, rows from the previous
                // search would stay alongside the new matches.
                CompleteHostList.Clear();
                OnlineList.Clear();
                InsessionList.Clear();
                OfflineList.Clear();
                // Each status branch increments its own counter. iOnline rises only when a row is
                // actually added to OnlineList, iInSession rises on every match, and iOffline
                // rises on every offline row.
                int iOnline = 0;
                int iOffline = 0;
                int iInSession = 0;
                string userNameTitle = "";
                string hostTitle = "";
                string lastAccessedUsernameShadow = "";
                // These three values are read once per rebuild and reused for every row in the
                // local-machine test. ServiceType and ServiceStarted, in contrast, are read again
                // from ini for each matching row.
                userNameTitle = ini.Read("Username", "RegSettings");
                hostTitle = ini.Read("Host Description", "RegSettings");
                lastAccessedUsernameShadow = ini.Read("Username", "DesktopIconClick");


                // Copies each viewer list while dropping entries that Contains finds already
                // present. This removes duplicate entries, as judged by the item type's equality,
                // before filtering.
                for (int i = 0; i < m_rpcViewer.ComleteListViewer.Count; i++)
                {
                    if (!tempCompleteList.Contains(m_rpcViewer.ComleteListViewer[i]))
                    {
                        tempCompleteList.Add(m_rpcViewer.ComleteListViewer[i]);
                    }
                }

                // This is the same copy-and-skip pass for the online entries. The row-building
                // loop below reads only tempCompleteList and takes each machine's status from its
                // MachineStatus, not from which of these lists it appears in.
                for (int i = 0; i < m_rpcViewer.OnlineListViewer.Count; i++)
                {
                    if (!tempOnlineList.Contains(m_rpcViewer.OnlineListViewer[i]))
                    {
                        tempOnlineList.Add(m_rpcViewer.OnlineListViewer[i]);
                    }
                }
                // This is the same pass for the in-session entries. Because it uses Contains, two
                // entries that compare equal under the item type's equality keep only the first.
                for (int i = 0; i < m_rpcViewer.InsessinListViewer.Count; i++)
                {
                    if (!tempInsessionList.Contains(m_rpcViewer.InsessinListViewer[i]))
                    {
                        tempInsessionList.Add(m_rpcViewer.InsessinListViewer[i]);
                    }
                }
                // This is the same pass for the offline entries.
                for (int i = 0; i < m_rpcViewer.OfflineListViewer.Count; i++)
                {
                    if (!tempOfflineList.Contains(m_rpcViewer.OfflineListViewer[i]))
                    {
                        tempOfflineList.Add(m_rpcViewer.OfflineListViewer[i]);
                    }
                }

                // This collects the combined-list rows for online machines. It is added to
                // CompleteHostList first, so online machines appear at the top.
                List<GroupListDataModel> ListItems = new List<GroupListDataModel>();

                // This collects the combined-list rows for in-session machines. It goes into
                // CompleteHostList after the online rows and before the offline ones.
                List<GroupListDataModel> InsessionItems = new List<GroupListDataModel>();
                // Rows are built in the order of tempCompleteList. The name checks below therefore
                // keep the first entry with a given name within each list.
                for (int i = 0; i < tempCompleteList.Count; i++)
                {
                    // These four values are read for every entry before the status test. UserTopic
                    // and HostVersion feed all the row kinds, while WOL and WOLString are used
                    // only by offline rows.
                    Visibility WOL = tempCompleteList[i].WOLEnabled;
                    string WOLString = tempCompleteList[i].WOLString;
                    string UserTopic = tempCompleteList[i].UserTopic;
                    string HostVersion = tempCompleteList[i].HostVersion;
                    // Status 1 is online, 2 is in session and 0 is offline. Entries with any other
                    // status are skipped entirely.
                    if (tempCompleteList[i].MachineStatus == 1) // Online
                    {
                        // The match is a case-insensitive substring test. An empty search text
                        // matches every machine. A null MachineName would throw here and abort the
                        // whole rebuild into the outer catch.
                        if (tempCompleteList[i].MachineName.ToLower().Contains(SearchText.ToLower()))
                        {
                            // Online rows carry the trimmed name, but in-session and offline rows
                            // use MachineName untrimmed. For example, "PC1 " and "PC1" collapse to
                            // one online row under the name checks, yet stay two separate offline
                            // rows.
                            string lvchMachineName = tempCompleteList[i].MachineName.Trim();
                            // HostKey and MachineID are trimmed here too. A null in either throws,
                            // and that exception ends the whole rebuild in the outer catch.
                            string HostKey = tempCompleteList[i].HostKey.Trim();
                            // MachineOS is shifted down by one before it reaches GetMachineIcon.
                            // There, type 1 picks the Mac icon, type 5 picks the Linux icon and
                            // every other value picks the Windows icon. The same value 5 is also
                            // used to hide the file transfer button.
                            int lvchMachineType = tempCompleteList[i].MachineOS - 1;
                            string lvchMachineID = tempCompleteList[i].MachineID.Trim();
                            string HostIPAddress = tempCompleteList[i].HostIPAddress;
                            bool SupportsIntegratedSound = tempCompleteList[i].SupportsIntegratedSound;
                            bool AllowRename = tempCompleteList[i].AllowRename;
                            // The arrow visibility is copied from the source entry for regular
                            // rows. The self row below ignores it and collapses the arrow.
                            Visibility tempArrowIcon = tempCompleteList[i].ShowArrowIcon;

                            // Service types "2" and "3" enable detection of the machine this
                            // client runs on. Every other service type always takes the plain
                            // online path.
                            if (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
                            {
                                // The current computer is recognised only when the service has
                                // started, the registered username equals the last desktop-icon
                                // username, and the host description equals this machine's name.
                                // All three comparisons are trimmed.
                                if (ini.Read("ServiceStarted", "General Settings").Trim() == "1" && userNameTitle.Trim() == lastAccessedUsernameShadow.Trim() && hostTitle.Trim() == lvchMachineName.Trim())
                                {

                                    // This row is for the machine the client itself runs on. It
                                    // shows the "You're on this computer!" label, hides the
                                    // connect button and the arrow, and uses a taller row with a
                                    // shifted name. The MachineIcon here comes from this window's
                                    // own GetMachineIcon rather than the viewer's.
                                    GroupListDataModel OnlineHost = new GroupListDataModel()
                                    {
                                        MachineIcon = GetMachineIcon(lvchMachineType, 1),
                                        GridBgColour = "#FFFFFF",
                                        ConnectionStatus = "You’re on this computer!",
                                        ConnectionStatusColor = CalvaBexSuit.Blue,
                                        SupportsIntegratedSound = SupportsIntegratedSound,
                                        UserTopic = UserTopic,
                                        HostVersion = HostVersion,
                                        AllowRename = AllowRename,
                                        SelfComputerGridHeight = 32.0,
                                        MachineNameMargin = new Thickness(64, -20, 0, 0),
                                        ShowConnectionStatus = Visibility.Collapsed,
                                        SelfComputer = Visibility.Visible
                                    };
                                    // Recognising the local machine enables Windows login
                                    // application-wide. Nothing in this method resets the flag.
                                    App.bAllowWindowsLogin = true;
                                    // The name is set after the initializer but before the name
                                    // checks at the end of this branch. Those checks compare
                                    // against this value.
                                    OnlineHost.MachineName = lvchMachineName;
                                    OnlineHost.IsOnline = true;
                                    OnlineHost.MachineID = lvchMachineID;
                                    OnlineHost.HostOSDetail = tempCompleteList[i].HostOSDetail;
                                    // This arrow path is the same one the free-user pass below
                                    // filters on. Changing it here breaks that filter.
                                    OnlineHost.ArrowIcon = "/Resources/ExpandCollapseIcon/computer-dropdown.png";
                                    OnlineHost.ShowArrowIcon = Visibility.Collapsed;
                                    // Status 1 together with the dropdown arrow path means this
                                    // row is also picked up by the free-user pass near the end.
                                    // That pass sets "Online" on the row and then hides its state
                                    // text.
                                    OnlineHost.MachineStatus = 1;
                                    OnlineHost.AllowPasswordChange = tempCompleteList[i].AllowPasswordChange;
                                    // The self key button appears only when the host allows
                                    // password change ("1") and the app runs as super admin.
                                    if (tempCompleteList[i].AllowPasswordChange == "1" && App.IsSuperAdmin)
                                    {
                                        OnlineHost.ShowSelfKeyButton = Visibility.Visible;
                                    }
                                    else
                                    {
                                        OnlineHost.ShowSelfKeyButton = Visibility.Collapsed;
                                    }
                                    // AllowWindowsLogin is copied per row, separately from the
                                    // application-wide App.bAllowWindowsLogin flag set above.
                                    OnlineHost.AllowWindowsLogin = tempCompleteList[i].AllowWindowsLogin;

                                    OnlineHost.HostIPAddress = HostIPAddress;
                                    OnlineHost.HostProxyAddress = tempCompleteList[i].HostProxyAddress;
                                    OnlineHost.HostLastAccessStartTime = tempCompleteList[i].HostLastAccessStartTime;
                                    OnlineHost.HostLastAccessEndTime = tempCompleteList[i].HostLastAccessEndTime;
                                    OnlineHost.HostRecentAccessTime = tempCompleteList[i].HostRecentAccessTime;


                                    // Neither the connect button nor the file transfer button is
                                    // shown on the self row. The type 5 check below then changes
                                    // only the file transfer button, from Collapsed to Hidden.
                                    OnlineHost.ShowConnectButton = Visibility.Collapsed;
                                    OnlineHost.ShowFTButton = Visibility.Collapsed;
                                    // For type 5 the file transfer button is set to Hidden, which
                                    // keeps its layout space, rather than Collapsed.
                                    if (lvchMachineType == 5)
                                    {
                                        OnlineHost.ShowFTButton = Visibility.Hidden;
                                    }

                                    // Duplicates are judged by MachineName. The online count grows
                                    // only when a row is actually added.
                                    if (!OnlineList.Any(a => a.MachineName == OnlineHost.MachineName))
                                    {
                                        OnlineList.Add(OnlineHost);
                                        iOnline++;
                                    }
                                    // The same object goes into OnlineList and ListItems here,
                                    // unlike the regular path, which builds two copies. A change
                                    // made to the self row through either list shows in both.
                                    if (!ListItems.Any(a => a.MachineName == OnlineHost.MachineName))
                                    {
                                        ListItems.Add(OnlineHost);
                                    }

                                }
                                else
                                {
                                    // Two separate objects are built for each online machine. One
                                    // goes into OnlineList; the other, which also carries the user
                                    // state text and colour, goes into the grouped ListItems.
                                    // Editing one row therefore never changes the other.
                                    GroupListDataModel OnlineHost = new GroupListDataModel()
                                    {

                                        MachineIcon = m_rpcViewer.GetMachineIcon(lvchMachineType, 1),
                                        GridBgColour = "#FFFFFF",
                                        MachineName = lvchMachineName,
                                        ShowArrowIcon = tempArrowIcon,
                                        ArrowIcon = tempCompleteList[i].ArrowIcon,
                                        IsOnline = true,
                                        HostKey = HostKey,
                                        SupportsIntegratedSound = SupportsIntegratedSound,
                                        UserTopic = UserTopic,
                                        HostVersion = HostVersion,
                                        AllowRename = AllowRename,
                                        MachineID = lvchMachineID,
                                        MachineStatus = 1
                                    };
                                    OnlineHost.AllowPasswordChange = tempCompleteList[i].AllowPasswordChange;
                                    // The key button is collapsed unless password change is
                                    // exactly "1". Otherwise it keeps the model's default
                                    // visibility.
                                    if (tempCompleteList[i].AllowPasswordChange != "1")
                                    {
                                        OnlineHost.ShowKeyButton = Visibility.Collapsed;
                                    }
                                    // From here on, the viewer's per-row display state is carried
                                    // over to the new row: status text, animation, height, colour,
                                    // buttons and access times.
                                    OnlineHost.AllowWindowsLogin = tempCompleteList[i].AllowWindowsLogin;
                                    OnlineHost.HostIPAddress = HostIPAddress;
                                    OnlineHost.HostOSDetail = tempCompleteList[i].HostOSDetail;
                                    OnlineHost.ConnectionStatus = tempCompleteList[i].ConnectionStatus;
                                    OnlineHost.ShowConnectionStatus = tempCompleteList[i].ShowConnectionStatus;
                                    OnlineHost.ShowAnimation = tempCompleteList[i].ShowAnimation;
                                    OnlineHost.GridHeight = tempCompleteList[i].GridHeight;
                                    // This overwrites the "#FFFFFF" set in the initializer, so the
                                    // background colour actually shown comes from the source
                                    // entry.
                                    OnlineHost.GridBgColour = tempCompleteList[i].GridBgColour;
                                    OnlineHost.ErrorHostKey = tempCompleteList[i].ErrorHostKey;

                                    OnlineHost.ShowConnectButton = tempCompleteList[i].ShowConnectButton;
                                    // This copies the source's file transfer visibility. For type
                                    // 5, the check just below replaces it with Hidden regardless
                                    // of the source value.
                                    OnlineHost.ShowFTButton = tempCompleteList[i].ShowFTButton;
                                    OnlineHost.ConnectionStatusColor = tempCompleteList[i].ConnectionStatusColor;

                                    OnlineHost.HostProxyAddress = tempCompleteList[i].HostProxyAddress;
                                    OnlineHost.HostLastAccessStartTime = tempCompleteList[i].HostLastAccessStartTime;
                                    OnlineHost.HostLastAccessEndTime = tempCompleteList[i].HostLastAccessEndTime;
                                    OnlineHost.HostRecentAccessTime = tempCompleteList[i].HostRecentAccessTime;

                                    if (lvchMachineType == 5)
                                    {
                                        OnlineHost.ShowFTButton = Visibility.Hidden;
                                    }

                                    // OnlineList gets only this first object. The second object
                                    // built next is meant for ListItems alone.
                                    if (!OnlineList.Any(a => a.MachineName == OnlineHost.MachineName))
                                    {
                                        OnlineList.Add(OnlineHost);
                                        iOnline++;
                                    }




                                    // This row starts from the same initializer values as
                                    // OnlineHost. It differs only by the state text, state colour
                                    // and ShowState set below, which appear in the combined list
                                    // only.
                                    GroupListDataModel OnlineHost2 = new GroupListDataModel()
                                    {

                                        MachineIcon = m_rpcViewer.GetMachineIcon(lvchMachineType, 1),
                                        GridBgColour = "#FFFFFF",
                                        MachineName = lvchMachineName,
                                        ShowArrowIcon = tempArrowIcon,
                                        ArrowIcon = tempCompleteList[i].ArrowIcon,
                                        IsOnline = true,
                                        HostKey = HostKey,
                                        SupportsIntegratedSound = SupportsIntegratedSound,
                                        UserTopic = UserTopic,
                                        HostVersion = HostVersion,
                                        AllowRename = AllowRename,
                                        MachineID = lvchMachineID,
                                        MachineStatus = 1
                                    };
                                    OnlineHost2.AllowPasswordChange = tempCompleteList[i].AllowPasswordChange;
                                    if (tempCompleteList[i].AllowPasswordChange != "1")
                                    {
                                        OnlineHost2.ShowKeyButton = Visibility.Collapsed;
                                    }


                                    OnlineHost2.AllowWindowsLogin = tempCompleteList[i].AllowWindowsLogin;
                                    OnlineHost2.HostIPAddress = HostIPAddress;
                                    OnlineHost2.HostOSDetail = tempCompleteList[i].HostOSDetail;

                                    // The "Online" state text and the ShowState value are applied
                                    // only for the user role. The green state colour is set for
                                    // every role.
                                    if (App.IsUser)
                                    {
                                        OnlineHost2.DisplayState = "Online";
                                    }

                                    // The green colour is set even when DisplayState stays unset
                                    // for non-user roles. The free-user pass later may still fill
                                    // in the "Online" text.
                                    OnlineHost2.StateColour = "#35ac19";
                                    if (App.IsUser)
                                    {
                                        OnlineHost2.ShowState = tempCompleteList[i].ShowState;
                                    }

                                    OnlineHost2.ConnectionStatus = tempCompleteList[i].ConnectionStatus;
                                    OnlineHost2.ShowConnectionStatus = tempCompleteList[i].ShowConnectionStatus;
                                    OnlineHost2.ShowAnimation = tempCompleteList[i].ShowAnimation;
                                    OnlineHost2.GridHeight = tempCompleteList[i].GridHeight;
                                    // As with the first object, the source colour replaces the
                                    // white default from the initializer.
                                    OnlineHost2.GridBgColour = tempCompleteList[i].GridBgColour;
                                    OnlineHost2.ErrorHostKey = tempCompleteList[i].ErrorHostKey;

                                    OnlineHost2.ShowConnectButton = tempCompleteList[i].ShowConnectButton;
                                    OnlineHost2.ShowFTButton = tempCompleteList[i].ShowFTButton;
                                    OnlineHost2.ConnectionStatusColor = tempCompleteList[i].ConnectionStatusColor;

                                    OnlineHost2.HostProxyAddress = tempCompleteList[i].HostProxyAddress;
                                    OnlineHost2.HostLastAccessStartTime = tempCompleteList[i].HostLastAccessStartTime;
                                    OnlineHost2.HostLastAccessEndTime = tempCompleteList[i].HostLastAccessEndTime;
                                    OnlineHost2.HostRecentAccessTime = tempCompleteList[i].HostRecentAccessTime;

                                    if (lvchMachineType == 5)
                                    {
                                        OnlineHost2.ShowFTButton = Visibility.Hidden;
                                    }

                                    // ListItems has no counter of its own. Its size can differ
                                    // from iOnline only through rows skipped as duplicates in one
                                    // list but not the other.
                                    if (!ListItems.Any(a => a.MachineName == OnlineHost2.MachineName))
                                    {
                                        ListItems.Add(OnlineHost2);
                                    }
                                }
                            }
                            else
                            {
                                // For other service types, no row is treated as the local machine.
                                // App.bAllowWindowsLogin is therefore left untouched by this
                                // branch, and every online match gets the regular pair of rows.
                                GroupListDataModel OnlineHost = new GroupListDataModel()
                                {

                                    MachineIcon = m_rpcViewer.GetMachineIcon(lvchMachineType, 1),
                                    GridBgColour = "#FFFFFF",
                                    MachineName = lvchMachineName,
                                    ShowArrowIcon = tempArrowIcon,
                                    ArrowIcon = tempCompleteList[i].ArrowIcon,
                                    IsOnline = true,
                                    HostKey = HostKey,
                                    SupportsIntegratedSound = SupportsIntegratedSound,
                                    UserTopic = UserTopic,
                                    HostVersion = HostVersion,
                                    AllowRename = AllowRename,
                                    MachineID = lvchMachineID,
                                    MachineStatus = 1
                                };
                                OnlineHost.AllowPasswordChange = tempCompleteList[i].AllowPasswordChange;
                                if (tempCompleteList[i].AllowPasswordChange != "1")
                                {
                                    OnlineHost.ShowKeyButton = Visibility.Collapsed;
                                }
                                OnlineHost.AllowWindowsLogin = tempCompleteList[i].AllowWindowsLogin;
                                OnlineHost.HostIPAddress = HostIPAddress;
                                OnlineHost.HostOSDetail = tempCompleteList[i].HostOSDetail;
                                OnlineHost.ConnectionStatus = tempCompleteList[i].ConnectionStatus;
                                OnlineHost.ShowConnectionStatus = tempCompleteList[i].ShowConnectionStatus;
                                OnlineHost.ShowAnimation = tempCompleteList[i].ShowAnimation;
                                OnlineHost.GridHeight = tempCompleteList[i].GridHeight;
                                OnlineHost.GridBgColour = tempCompleteList[i].GridBgColour;
                                OnlineHost.ErrorHostKey = tempCompleteList[i].ErrorHostKey;

                                OnlineHost.ShowConnectButton = tempCompleteList[i].ShowConnectButton;
                                OnlineHost.ShowFTButton = tempCompleteList[i].ShowFTButton;
                                OnlineHost.ConnectionStatusColor = tempCompleteList[i].ConnectionStatusColor;

                                OnlineHost.HostProxyAddress = tempCompleteList[i].HostProxyAddress;
                                OnlineHost.HostLastAccessStartTime = tempCompleteList[i].HostLastAccessStartTime;
                                OnlineHost.HostLastAccessEndTime = tempCompleteList[i].HostLastAccessEndTime;
                                OnlineHost.HostRecentAccessTime = tempCompleteList[i].HostRecentAccessTime;

                                if (lvchMachineType == 5)
                                {
                                    OnlineHost.ShowFTButton = Visibility.Hidden;
                                }

                                if (!OnlineList.Any(a => a.MachineName == OnlineHost.MachineName))
                                {
                                    OnlineList.Add(OnlineHost);
                                    iOnline++;
                                }




                                // This is the combined-list copy for this path, built with the
                                // same fields as the OnlineHost2 of the service-type branch.
                                GroupListDataModel OnlineHost2 = new GroupListDataModel()
                                {

                                    MachineIcon = m_rpcViewer.GetMachineIcon(lvchMachineType, 1),
                                    GridBgColour = "#FFFFFF",
                                    MachineName = lvchMachineName,
                                    ShowArrowIcon = tempArrowIcon,
                                    ArrowIcon = tempCompleteList[i].ArrowIcon,
                                    IsOnline = true,
                                    HostKey = HostKey,
                                    SupportsIntegratedSound = SupportsIntegratedSound,
                                    UserTopic = UserTopic,
                                    HostVersion = HostVersion,
                                    AllowRename = AllowRename,
                                    MachineID = lvchMachineID,
                                    MachineStatus = 1
                                };
                                OnlineHost2.AllowPasswordChange = tempCompleteList[i].AllowPasswordChange;
                                if (tempCompleteList[i].AllowPasswordChange != "1")
                                {
                                    OnlineHost2.ShowKeyButton = Visibility.Collapsed;
                                }
                                OnlineHost2.AllowWindowsLogin = tempCompleteList[i].AllowWindowsLogin;
                                OnlineHost2.HostIPAddress = HostIPAddress;
                                OnlineHost2.HostOSDetail = tempCompleteList[i].HostOSDetail;

                                // The same role rule applies here as in the service-type branch:
                                // state text and ShowState are set only when App.IsUser is true.
                                if (App.IsUser)
                                {
                                    OnlineHost2.DisplayState = "Online";
                                }

                                OnlineHost2.StateColour = "#35ac19";
                                if (App.IsUser)
                                {
                                    OnlineHost2.ShowState = tempCompleteList[i].ShowState;
                                }

                                OnlineHost2.ConnectionStatus = tempCompleteList[i].ConnectionStatus;
                                OnlineHost2.ShowConnectionStatus = tempCompleteList[i].ShowConnectionStatus;
                                OnlineHost2.ShowAnimation = tempCompleteList[i].ShowAnimation;
                                OnlineHost2.GridHeight = tempCompleteList[i].GridHeight;
                                OnlineHost2.GridBgColour = tempCompleteList[i].GridBgColour;
                                OnlineHost2.ErrorHostKey = tempCompleteList[i].ErrorHostKey;

                                OnlineHost2.ShowConnectButton = tempCompleteList[i].ShowConnectButton;
                                OnlineHost2.ShowFTButton = tempCompleteList[i].ShowFTButton;
                                OnlineHost2.ConnectionStatusColor = tempCompleteList[i].ConnectionStatusColor;

                                OnlineHost2.HostProxyAddress = tempCompleteList[i].HostProxyAddress;
                                OnlineHost2.HostLastAccessStartTime = tempCompleteList[i].HostLastAccessStartTime;
                                OnlineHost2.HostLastAccessEndTime = tempCompleteList[i].HostLastAccessEndTime;
                                OnlineHost2.HostRecentAccessTime = tempCompleteList[i].HostRecentAccessTime;

                                if (lvchMachineType == 5)
                                {
                                    OnlineHost2.ShowFTButton = Visibility.Hidden;
                                }

                                // This name check is separate from the one on OnlineList. A name
                                // already present in one list can still be added to the other.
                                if (!ListItems.Any(a => a.MachineName == OnlineHost2.MachineName))
                                {
                                    ListItems.Add(OnlineHost2);
                                }
                            }

                        }
                    }
                    else if (tempCompleteList[i].MachineStatus == 2) // InSession
                    {
                        // This is the same case-insensitive substring test as for online rows.
                        // Here the row names remain untrimmed.
                        if (tempCompleteList[i].MachineName.ToLower().Contains(SearchText.ToLower())) // In Session
                        {
                            // The same MachineOS shift as in the online branch, so the icon and
                            // file transfer rules follow the same values.
                            int lvchMachineType = tempCompleteList[i].MachineOS - 1;
                            string lvchMachineID = tempCompleteList[i].MachineID.Trim();
                            // The End Session visibility is copied from the source entry to both
                            // regular in-session rows. The self row does not set it.
                            Visibility tempEndSession = tempCompleteList[i].ShowEndSession;
                            bool SupportsIntegratedSound = tempCompleteList[i].SupportsIntegratedSound;

                            // The same local-machine test as in the online branch. It decides
                            // between the self row and the regular in-session row with its End
                            // Session control.
                            if (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
                            {
                                // This compares the trimmed source name with the trimmed host
                                // description, which gives the same result as the online branch's
                                // test on the already trimmed name.
                                if (ini.Read("ServiceStarted", "General Settings").Trim() == "1" && userNameTitle.Trim() == lastAccessedUsernameShadow.Trim() && hostTitle.Trim() == tempCompleteList[i].MachineName.Trim())
                                {
                                    // The icon comes from this window's GetMachineIcon with status
                                    // 2, so it is one of the in-session animated images chosen by
                                    // the shifted OS value.
                                    GroupListDataModel InsessionHost = new GroupListDataModel()
                                    {
                                        MachineIcon = GetMachineIcon(lvchMachineType, 2),
                                        GridBgColour = "#FFFFFF",
                                        ConnectionStatus = "You’re on this computer!",
                                        SupportsIntegratedSound = SupportsIntegratedSound,
                                        UserTopic = UserTopic,
                                        HostVersion = HostVersion,
                                        ConnectionStatusColor = CalvaBexSuit.Blue,
                                        SelfComputerGridHeight = 32.0,
                                        MachineNameMargin = new Thickness(64, -20, 0, 0),
                                        ShowConnectionStatus = Visibility.Collapsed,
                                        SelfComputer = Visibility.Visible,
                                    };
                                    // Matching the local machine in session enables the flag as
                                    // well, just as it does for the online self row.
                                    App.bAllowWindowsLogin = true;
                                    // The untrimmed name is stored here. The in-session name
                                    // checks below therefore compare untrimmed names.
                                    InsessionHost.MachineName = tempCompleteList[i].MachineName;
                                    // In-session rows are marked not online, the same as offline
                                    // rows. IsOnline is true only for status 1.
                                    InsessionHost.IsOnline = false;
                                    InsessionHost.MachineID = lvchMachineID;
                                    InsessionHost.HostOSDetail = tempCompleteList[i].HostOSDetail;
                                    InsessionHost.HostLastAccessStartTime = tempCompleteList[i].HostLastAccessStartTime;
                                    InsessionHost.HostLastAccessEndTime = tempCompleteList[i].HostLastAccessEndTime;
                                    InsessionHost.HostRecentAccessTime = tempCompleteList[i].HostRecentAccessTime;

                                    // The self row shows neither button. For type 5, the file
                                    // transfer button is changed to Hidden just below.
                                    InsessionHost.ShowConnectButton = Visibility.Collapsed;
                                    InsessionHost.ShowFTButton = Visibility.Collapsed;

                                    InsessionHost.HostProxyAddress = tempCompleteList[i].HostProxyAddress;

                                    // Status 2 keeps this row out of the free-user "Online" pass,
                                    // which acts only on status 1. Collapsing the arrow also keeps
                                    // it out of that pass's arrow filter.
                                    InsessionHost.MachineStatus = 2;
                                    InsessionHost.ShowArrowIcon = Visibility.Collapsed;
                                    if (lvchMachineType == 5)
                                    {
                                        InsessionHost.ShowFTButton = Visibility.Hidden;
                                    }
                                    // The self row goes into both the in-session list and the
                                    // grouped items. Duplicates are judged by name.
                                    if (!InsessionList.Any(a => a.MachineName == InsessionHost.MachineName))
                                    {
                                        InsessionList.Add(InsessionHost);
                                    }
                                    // As with the online self row, the same object is stored in
                                    // both in-session lists.
                                    if (!InsessionItems.Any(a => a.MachineName == InsessionHost.MachineName))
                                    {
                                        InsessionItems.Add(InsessionHost);
                                    }
                                }
                                else
                                {
                                    // This is the per-status in-session row. It has the End
                                    // Session icon and tooltip but no state text or state colour,
                                    // which appear only on the combined-list copy.
                                    GroupListDataModel InsessionHost = new GroupListDataModel()
                                    {
                                        MachineIcon = m_rpcViewer.GetMachineIcon(lvchMachineType, 2),
                                        GridBgColour = "#FFFFFF",
                                        MachineName = tempCompleteList[i].MachineName,
                                        SupportsIntegratedSound = SupportsIntegratedSound,
                                        UserTopic = UserTopic,
                                        HostVersion = HostVersion,
                                        EndSessionIcon = "/Resources/endsession.png",
                                        ArrowToolTip = "End Session",
                                        ShowEndSession = tempEndSession,
                                        IsOnline = false,
                                        MachineStatus = 2,
                                        MachineID = lvchMachineID,
                                        HostOSDetail = tempCompleteList[i].HostOSDetail,
                                        HostProxyAddress = tempCompleteList[i].HostProxyAddress,
                                        HostLastAccessStartTime = tempCompleteList[i].HostLastAccessStartTime,
                                        HostLastAccessEndTime = tempCompleteList[i].HostLastAccessEndTime,
                                        HostRecentAccessTime = tempCompleteList[i].HostRecentAccessTime,
                                    };
                                    if (lvchMachineType == 5)
                                    {
                                        InsessionHost.ShowFTButton = Visibility.Hidden;
                                    }
                                    // InsessionList has no counter tied to it. iInSession is
                                    // incremented after this whole block, whether or not this add
                                    // happened.
                                    if (!InsessionList.Any(a => a.MachineName == InsessionHost.MachineName))
                                    {
                                        InsessionList.Add(InsessionHost);
                                    }


                                    // This is the combined-list copy. It carries "In Session" and
                                    // a blue state colour for every role, unlike online rows,
                                    // whose state text depends on App.IsUser.
                                    GroupListDataModel InsessionHost2 = new GroupListDataModel()
                                    {
                                        MachineIcon = m_rpcViewer.GetMachineIcon(lvchMachineType, 2),
                                        GridBgColour = "#FFFFFF",
                                        MachineName = tempCompleteList[i].MachineName,
                                        EndSessionIcon = "/Resources/endsession.png",
                                        ArrowToolTip = "End Session",
                                        SupportsIntegratedSound = SupportsIntegratedSound,
                                        UserTopic = UserTopic,
                                        HostVersion = HostVersion,
                                        ShowEndSession = tempEndSession,
                                        IsOnline = false,
                                        MachineStatus = 2,
                                        MachineID = lvchMachineID,
                                        HostOSDetail = tempCompleteList[i].HostOSDetail,
                                        DisplayState = "In Session",
                                        StateColour = "#3b90c8",
                                        HostProxyAddress = tempCompleteList[i].HostProxyAddress,
                                        HostLastAccessStartTime = tempCompleteList[i].HostLastAccessStartTime,
                                        HostLastAccessEndTime = tempCompleteList[i].HostLastAccessEndTime,
                                        HostRecentAccessTime = tempCompleteList[i].HostRecentAccessTime
                                    };
                                    if (lvchMachineType == 5)
                                    {
                                        InsessionHost2.ShowFTButton = Visibility.Hidden;
                                    }
                                    // The name check looks only at InsessionItems. A name that
                                    // already appears among online rows can still be added here.
                                    if (!InsessionItems.Any(a => a.MachineName == InsessionHost2.MachineName))
                                    {
                                        InsessionItems.Add(InsessionHost2);
                                    }
                                    // The connect button is collapsed after the row has already
                                    // been added. This still takes effect because the list holds
                                    // the same object.
                                    InsessionHost2.ShowConnectButton = Visibility.Collapsed;
                                }
                            }
                            else
                            {

                                // For other service types, no in-session row is treated as the
                                // local machine, and each match gets the regular pair of rows with
                                // End Session controls.
                                GroupListDataModel InsessionHost = new GroupListDataModel()
                                {
                                    MachineIcon = m_rpcViewer.GetMachineIcon(lvchMachineType, 2),
                                    GridBgColour = "#FFFFFF",
                                    MachineName = tempCompleteList[i].MachineName,
                                    SupportsIntegratedSound = SupportsIntegratedSound,
                                    UserTopic = UserTopic,
                                    HostVersion = HostVersion,
                                    EndSessionIcon = "/Resources/endsession.png",
                                    ArrowToolTip = "End Session",
                                    ShowEndSession = tempEndSession,
                                    IsOnline = false,
                                    MachineStatus = 2,
                                    MachineID = lvchMachineID,
                                    HostOSDetail = tempCompleteList[i].HostOSDetail,
                                    HostProxyAddress = tempCompleteList[i].HostProxyAddress,
                                    HostLastAccessStartTime = tempCompleteList[i].HostLastAccessStartTime,
                                    HostLastAccessEndTime = tempCompleteList[i].HostLastAccessEndTime,
                                    HostRecentAccessTime = tempCompleteList[i].HostRecentAccessTime,
                                };
                                if (lvchMachineType == 5)
                                {
                                    InsessionHost.ShowFTButton = Visibility.Hidden;
                                }
                                if (!InsessionList.Any(a => a.MachineName == InsessionHost.MachineName))
                                {
                                    InsessionList.Add(InsessionHost);
                                }


                                // This is built the same way as the combined-list copy in the
                                // service-type branch, with the "In Session" text and blue state
                                // colour.
                                GroupListDataModel InsessionHost2 = new GroupListDataModel()
                                {
                                    MachineIcon = m_rpcViewer.GetMachineIcon(lvchMachineType, 2),
                                    GridBgColour = "#FFFFFF",
                                    MachineName = tempCompleteList[i].MachineName,
                                    EndSessionIcon = "/Resources/endsession.png",
                                    ArrowToolTip = "End Session",
                                    SupportsIntegratedSound = SupportsIntegratedSound,
                                    UserTopic = UserTopic,
                                    HostVersion = HostVersion,
                                    ShowEndSession = tempEndSession,
                                    IsOnline = false,
                                    MachineStatus = 2,
                                    MachineID = lvchMachineID,
                                    HostOSDetail = tempCompleteList[i].HostOSDetail,
                                    DisplayState = "In Session",
                                    StateColour = "#3b90c8",
                                    HostProxyAddress = tempCompleteList[i].HostProxyAddress,
                                    HostLastAccessStartTime = tempCompleteList[i].HostLastAccessStartTime,
                                    HostLastAccessEndTime = tempCompleteList[i].HostLastAccessEndTime,
                                    HostRecentAccessTime = tempCompleteList[i].HostRecentAccessTime
                                };
                                if (lvchMachineType == 5)
                                {
                                    InsessionHost2.ShowFTButton = Visibility.Hidden;
                                }
                                if (!InsessionItems.Any(a => a.MachineName == InsessionHost2.MachineName))
                                {
                                    InsessionItems.Add(InsessionHost2);
                                }
                                // As in the service-type branch, the collapse takes effect on the
                                // object already held by InsessionItems.
                                InsessionHost2.ShowConnectButton = Visibility.Collapsed;
                            }
                            // The in-session count grows for every match, even when a duplicate
                            // name was not added. It can therefore exceed the number of rows.
                            iInSession++;
                        }
                    }
                    else if (tempCompleteList[i].MachineStatus == 0) // Offline
                    {
                        // Offline entries use the same name test. Entries whose status is not 0, 1
                        // or 2 never reach any branch.
                        if (tempCompleteList[i].MachineName.ToLower().Contains(SearchText.ToLower())) // Offline
                        {
                            int lvchMachineType = tempCompleteList[i].MachineOS - 1;
                            string lvchMachineID = tempCompleteList[i].MachineID.Trim();
                            // Status 3 is passed for the offline icon. The same object is later
                            // added to CompleteHostList as part of OfflineList, so offline rows
                            // are shared between the two lists.
                            GroupListDataModel temp = new GroupListDataModel()
                            {
                                MachineIcon = m_rpcViewer.GetMachineIcon(lvchMachineType, 3),
                                GridBgColour = "#FFFFFF",
                                IsOnline = false,
                                MachineID = lvchMachineID,
                                UserTopic = UserTopic,
                                HostVersion = HostVersion,
                                MachineStatus = 0,
                                MachineName = tempCompleteList[i].MachineName,
                                HostOSDetail = tempCompleteList[i].HostOSDetail,
                                ShowArrowIcon = Visibility.Collapsed,
                                HDColour = "#8a8a8a",
                                WOLEnabled = WOL,
                                WOLString = WOLString,
                                HostProxyAddress = tempCompleteList[i].HostProxyAddress,
                                HostLastAccessStartTime = tempCompleteList[i].HostLastAccessStartTime,
                                HostLastAccessEndTime = tempCompleteList[i].HostLastAccessEndTime,
                                HostRecentAccessTime = tempCompleteList[i].HostRecentAccessTime
                            };

                            // Offline rows show neither the connect button nor the file transfer
                            // button. Type 5 then changes the file transfer button to Hidden
                            // instead of Collapsed.
                            temp.ShowConnectButton = Visibility.Collapsed;
                            temp.ShowFTButton = Visibility.Collapsed;
                            if (lvchMachineType == 5)
                            {
                                temp.ShowFTButton = Visibility.Hidden;
                            }
                            // Offline rows are added without a name check, so duplicate names each
                            // get a row and each add to the count.
                            OfflineList.Add(temp);
                            iOffline++;
                        }
                    }
                }


                // The order sets the display order of the complete list: online first, then in
                // session, then offline. The offline rows are the same objects held in
                // OfflineList.
                CompleteHostList.AddRange(ListItems);
                // In-session rows follow the online rows. Only the combined-list copies are added
                // here, not the objects held in InsessionList.
                CompleteHostList.AddRange(InsessionItems);
                // The offline objects themselves are appended, so a later change to an offline row
                // in CompleteHostList is also seen through OfflineList.
                CompleteHostList.AddRange(OfflineList);

                // Exceptions raised while choosing the view are caught by the inner handler below.
                // They do not reach the outer catch and are not written to the log.
                try
                {
                    // Need to add follwoing properties to avoid UI refresh issue 
                    HostListView.ItemsSource = null;
                    // For free users, rows showing the dropdown arrow get the "Online" text when
                    // their status is 1. The self row also carries the dropdown arrow, so the
                    // second pass hides its state text.
                    if (App.IsUser && IsFreeUser())
                    {
                        // ToList materialises the matches so that List.ForEach can run on them.
                        // The items are the same objects held in CompleteHostList, so the state
                        // text set here shows in that list.
                        CompleteHostList.Where(x => x.ArrowIcon == "/Resources/ExpandCollapseIcon/computer-dropdown.png").ToList().ForEach(x =>
                        {
                            if (x.MachineStatus == 1)
                            {
                                x.DisplayState = "Online";
                            }
                        });

                        // This second pass runs after the first, so a self row first gets "Online"
                        // and then has its state hidden. Reversing the two passes would not change
                        // that outcome, because they set different properties.
                        CompleteHostList.Where(x => x.ArrowIcon == "/Resources/ExpandCollapseIcon/computer-dropdown.png").ToList().ForEach(x =>
                        {
                            if (x.ConnectionStatus == "You’re on this computer!")
                            {
                                x.ShowState = Visibility.Collapsed;
                            }
                        });
                    }
                    // These two lines set the default before the view choice. Every branch below
                    // may then switch the empty message on and the host list off.
                    HostListView.Visibility = Visibility.Visible;
                    EmptyList.Visibility = Visibility.Collapsed;

                    // An empty search shows every group. Here ToLower does not change emptiness,
                    // and a search of spaces is not empty.
                    if (String.IsNullOrEmpty(SearchText.ToLower()))
                    {
                        // In this branch the grouping is called with an empty search string. Its
                        // result count alone decides whether the "No Results" fallback below is
                        // shown.
                        Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, "", "");
                        // An empty string is passed here in both the no-search and the search
                        // paths.
                        CheckForExpandTreeViewItem("");
                        GroupGrid.Visibility = Visibility.Visible;
                        ListGrid.Visibility = Visibility.Collapsed;
                        GroupHostListView.Visibility = Visibility.Visible;
                        // No groups at all switches the window to the list grid with the "No
                        // Results" message.
                        if (Ent_ObsColGrpHostListData.Count == 0)
                        {
                            EmptyList.Visibility = Visibility.Visible;
                            HostListView.Visibility = Visibility.Collapsed;
                            GroupHostListView.Visibility = Visibility.Collapsed;
                            ListGrid.Visibility = Visibility.Visible;
                            GroupGrid.Visibility = Visibility.Collapsed;
                            NoListContent = "No Results";

                        }
                    }
                    else
                    {
                        // The new list is replaced on the next line by the LINQ result, so only
                        // that result is used.
                        List<GroupListDataModel> searchOut = new List<GroupListDataModel>();
                        // This search re-runs the name match on the combined list. If nothing
                        // matches, the grouped view is skipped and "No Search Results" is shown
                        // instead.
                        searchOut = CompleteHostList.Where(a => a.MachineName.ToLower().Contains(SearchText.ToLower())).ToList();
                        // At least one match is enough to go to the grouped view. That view can
                        // still fall back to "No Results" if the grouping returns no groups.
                        if (searchOut.Count > 0)
                        {

                            // The untrimmed search text is passed to the grouping here, unlike the
                            // empty string used when no search is active.
                            Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, SearchText, "");
                            CheckForExpandTreeViewItem("");
                            GroupGrid.Visibility = Visibility.Visible;
                            ListGrid.Visibility = Visibility.Collapsed;
                            GroupHostListView.Visibility = Visibility.Visible;
                            // This is the same fallback as in the no-search branch. A search can
                            // match rows yet still end with the "No Results" text when no group is
                            // returned.
                            if (Ent_ObsColGrpHostListData.Count == 0)
                            {
                                EmptyList.Visibility = Visibility.Visible;
                                HostListView.Visibility = Visibility.Collapsed;
                                GroupHostListView.Visibility = Visibility.Collapsed;
                                ListGrid.Visibility = Visibility.Visible;
                                GroupGrid.Visibility = Visibility.Collapsed;
                                NoListContent = "No Results";
                                
                            }
                        }
                        else
                        {
                            // In this path ListGrid and GroupGrid keep whatever visibility they
                            // had before.
                            EmptyList.Visibility = Visibility.Visible;
                            HostListView.Visibility = Visibility.Collapsed;
                            GroupHostListView.Visibility = Visibility.Collapsed;
                            // This text differs from "No Results", so the message shows whether
                            // the search itself found nothing or the grouping came back empty.
                            NoListContent = "No Search Results";
                        }
                    }
                }
                catch (Exception dse)
                {
                    // Only the message is read here. The window keeps whatever visibility settings
                    // were made before the exception.
                    var message = dse.Message;
                }


            }
            catch (Exception ex)
            {
                var message = ex.Message;
                // The log entry holds the message and the stack trace, separated by a newline,
                // after a fixed prefix.
                RPCSuiteLog.WriteLogFile("Exception in search box . . . " + ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }
        /// <summary>
        /// Maps a machine type and a host status (1 online, 2 in session, 3 offline) to an icon
        /// path. Type 1 gives the Mac icon, type 5 the Linux icon, and anything else the Windows
        /// icon. A status outside 1 to 3 falls through the switch and keeps the default Windows
        /// online icon.
        /// </summary>
        public string GetMachineIcon(int strMachineType, int strHostStatus)
        {
            // This default is returned for any unknown host status.
            string strIconValue = "/Resources/Windows_online_1.png";
            // In this file the method is called only with status 1 and status 2, for the self
            // rows. Regular rows get their icon from the viewer's method instead.
            switch (strHostStatus)
            {
                case 1:
                    // Callers pass MachineOS minus one. For example, MachineOS 2 becomes 1 and
                    // picks the Mac online icon.
                    if (strMachineType == 1)
                    {
                        strIconValue = "/Resources/mac_online_1.png";
                    }
                    else if (strMachineType == 5)
                    {
                        strIconValue = "/Resources/linux-online.png";
                    }
                    else
                    {
                        // This sets the same path as the default, so types such as 0, 2 or -1 all
                        // get the Windows online icon.
                        strIconValue = "/Resources/Windows_online_1.png";
                    }
                    break;
                // In-session icons are .gif files, while the online and offline icons are .png
                // files.
                case 2:
                    if (strMachineType == 1)
                    {
                        strIconValue = "/Resources/mac_insession_1.gif";
                    }
                    else if (strMachineType == 5)
                    {
                        strIconValue = "/Resources/linux-insession.gif";
                    }
                    else
                    {
                        strIconValue = "/Resources/Windows_insession_1.gif";
                    }
                    break;
                // Offline is status 3 here, whereas MachineStatus uses 0 for offline.
                // UpdateSearchList passes 3 explicitly for offline rows.
                case 3:
                    if (strMachineType == 1)
                    {
                        strIconValue = "/Resources/mac_offline_1.png";
                    }
                    else if (strMachineType == 5)
                    {
                        strIconValue = "/Resources/linux-offline.png";
                    }
                    else
                    {
                        strIconValue = "/Resources/Windows_offline_1.png";
                    }
                    break;
            }
            // Example: GetMachineIcon(5, 3) returns the Linux offline path, and GetMachineIcon(1,
            // 7) returns the default Windows online path.
            return strIconValue;
        }
        /// <summary>
        /// Toggles between stamping _time1 and _time2 on successive calls, then returns true when
        /// the two stamps are more than 1.5 seconds apart in either direction. Returns false when
        /// the last two calls fall within 1.5 seconds of each other. On the first call _time2 still
        /// holds its earlier value, so the result depends on whatever that field held before.
        /// </summary>
        private bool CalcualteTime()
        {
            // The result stays false unless the span falls outside the 1.5-second window below.
            bool v = false;
            // Istimevalid decides which stamp is overwritten. It flips on every call, so calls
            // always alternate between _time1 and _time2.
            if (!Istimevalid)
            {
                // An odd-numbered call stamps _time1. On that call the span is measured against
                // the _time2 set by the previous call, or against _time2's earlier value on the
                // very first call.
                _time1 = DateTime.Now;
                Istimevalid = true;

            }
            else
            {
                // An even-numbered call stamps _time2, so the span is measured from the _time1 set
                // by the call just before.
                _time2 = DateTime.Now;
                Istimevalid = false;
            }



            // Example: calls at 10.0 s, 11.0 s and 13.0 s. The second call gives 11.0 − 10.0 = 1.0
            // s and returns false. The third sets _time1 to 13.0, giving 11.0 − 13.0 = −2.0 s,
            // which is below the negative limit and returns true.
            TimeSpan time = _time2 - _time1;
            // The threshold is 1.5 seconds either way. The difference is taken in both signs
            // because _time1 and _time2 alternate as the latest stamp, so on odd calls _time2 is
            // older and the span is negative. Example: clicks at 10.0 s and 11.0 s give a span of
            // 1.0 s, which returns false; clicks at 10.0 s and 12.0 s give 2.0 s, which returns
            // true.
            TimeSpan pos = TimeSpan.Parse("00:00:01.5");
            // TimeSpan.Parse accepts the leading minus sign, giving minus one and a half seconds.
            // Both limits are parsed again on every call.
            TimeSpan neg = TimeSpan.Parse("-00:00:01.5");

            // A span of exactly 1.5 seconds in either direction returns false, because both
            // comparisons are strict.
            if (time > pos || time < neg)
                v = true;

            // Both stamps and the span are logged on every call, whatever the result.
            RPCSuiteLog.WriteLogFile("_time1:" + _time1.ToString().Trim());
            RPCSuiteLog.WriteLogFile("_time2:" + _time2.ToString().Trim());
            RPCSuiteLog.WriteLogFile("time diff:" + time.ToString().Trim());
            RPCSuiteLog.WriteLogFile("time diff:" + time.ToString().Trim());

            // Because each call overwrites one stamp, the answer always compares the current call
            // with the one just before it, never with older calls.
            return v;
        }
    }
}
