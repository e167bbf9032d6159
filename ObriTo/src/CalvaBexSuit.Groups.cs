using System;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObriTo.Common;
using ObriTo.Models;

namespace ObriTo
{
    /// <summary>
    /// State and helpers of the group tree (expand, collapse, context menu, create) and of
    /// turning off Always-ON access on this computer.
    /// </summary>
    public partial class CalvaBexSuit : Window
    {
        /// <summary>User-Agent prefix of the web requests (the same as ServerCommunicator's).</summary>
        private const string AGENT = ServerCommunicator.AGENT;

        /// <summary>
        /// Set by the caller of DisableUnAttendedAccess to pick its mode: switching this computer
        /// from Always-ON to One-Time access, or logging out. With neither set the plain disable
        /// runs.
        /// </summary>
        public bool OverRide_AlwayaON_Disable = false;
        public bool Logout_AlwaysON_Disable = false;

        /// <summary>The group row under the mouse when the group tree was clicked or its menu opened.</summary>
        public GroupListDataModel ContextMenuClickedGroup;

        /// <summary>Name of the group whose context menu was opened (delete acts on it).</summary>
        public string GroupName = string.Empty;

        /// <summary>The group chosen in GroupCombobox.</summary>
        public GroupNameID SelectedGrop;

        // Set while UpdateGroupComboBox replaces the combo's items and selection.
        private bool updatingGroupComboBox = false;

        /// <summary>
        /// False while Always-ON access runs on this computer. The One-Time access button stays
        /// usable then: its handler asks to turn Always-ON off.
        /// </summary>
        public bool EnableInstantAccess { get; set; } = true;

        /// <summary>
        /// Accepts a server certificate only when it is trusted, valid and issued for the server's
        /// host name.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }
            RPCSuiteLog.WriteLogFile("ValidateServerCertificate : certificate refused [" + sslPolicyErrors.ToString() + "] " + (certificate != null ? certificate.Subject : string.Empty));
            return false;
        }

        /// <summary>
        /// The Always-ON button of this computer (its text is SetupUAccessContent): when Always-ON
        /// access runs here it is turned off after the user confirms; otherwise its set-up form
        /// opens for a logged-in user or super admin, or the upgrade box when the account is
        /// suspended or its trial has ended.
        /// </summary>
        private void SetupUAccess_Click(object sender, RoutedEventArgs e)
        {
            string serviceType = ini.Read("ServiceType", "General Settings").Trim();
            if (IsRPCServiceRunning() && (serviceType == "2" || serviceType == "3"))
            {
                DisableUnAttendedAccess(false, true);
                serviceType = ini.Read("ServiceType", "General Settings").Trim();
                if (serviceType != "2" && serviceType != "3")
                {
                    m_isUAccessSetup = false;
                    // A computer that also had One-Time access (type 3, now 1) shows that state.
                    UpdateStatusMessage();
                }
                Mouse.OverrideCursor = null;
            }
            else if (!ViewerLoggedIn || !(App.IsUser || App.IsSuperAdmin))
            {
                RPCSuiteLog.WriteLogFile("Set-up of Always-ON access is for a logged-in user or super admin");
            }
            else if (ini.Read("AccountStatus", "General Settings") == "S" || ini.Read("FreeTrailDays", ini.Read("Username", "DesktopIconClick")) == "0")
            {
                if (!bPopupOpned)
                {
                    UpgradeBox upgrade = new UpgradeBox(this) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                    Opacity = 0.3;
                    upgrade.ShowDialog();
                    Opacity = 1;
                }
            }
            else
            {
                enableUnattendedAccess();
            }
        }

        /// <summary>
        /// The One-Time Remote Access button (OneTimeRPCGrid): opens the instant-access form and
        /// sets up this computer's one-time ID and key. While Always-ON access runs here it is
        /// turned off first (the user is asked); when the user keeps it, or a session is in
        /// progress, nothing else happens.
        /// </summary>
        private void OneTimeRemoteAccess_Click(object sender, RoutedEventArgs e)
        {
            string serviceType = ini.Read("ServiceType", "General Settings").Trim();
            if (IsRPCServiceRunning() && (serviceType == "2" || serviceType == "3"))
            {
                OverRide_AlwayaON_Disable = true;
                try
                {
                    DisableUnAttendedAccess(false, true);
                }
                finally
                {
                    OverRide_AlwayaON_Disable = false;
                    Mouse.OverrideCursor = null;
                }
                if (ini.Read("ServiceStarted", "General Settings").Trim() == "1")
                {
                    RPCSuiteLog.WriteLogFile("One-Time access not started: Always-ON access kept or a session is in progress");
                    return;
                }
                m_isUAccessSetup = false;
            }

            AccessRemoteComputerGrid.Visibility = Visibility.Collapsed;
            PreferenceGrid.Visibility = Visibility.Collapsed;
            FeedbackGrid.Visibility = Visibility.Collapsed;
            ConfigureRemoteAccess.Visibility = Visibility.Collapsed;
            EnterPriseConfigureRemoteAccess.Visibility = Visibility.Collapsed;
            LoggedInGrid.Visibility = Visibility.Collapsed;
            LoginGrid.Visibility = Visibility.Collapsed;
            SSOLoginGrid.Visibility = Visibility.Collapsed;
            ProvideInstantAccessGrid.Visibility = Visibility.Visible;
            if (!isInstanceActive)
            {
                SetupInstantAccess1();
            }
        }

        /// <summary>
        /// Tells this computer's host service that Always-ON access was turned off (named event
        /// Global\RPCDisableService). The settings (ServiceStarted, ServiceType, Access Password)
        /// are written before this runs; the service reads them when the event is signalled.
        /// </summary>
        private void SetEventForDisable()
        {
            try
            {
                SetGlobalEvent("Global\\RPCDisableService");
                RPCSuiteLog.WriteLogFile("Disable event set for the host service");
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ SetEventForDisable [" + ex.Message + "]");
            }
        }

        /// <summary>
        /// Shows a message over this window (an information box, or an error box when
        /// isInformation is false). It may be called from any thread.
        /// </summary>
        private void DisplayGeneralMessage(string message, bool isInformation)
        {
            if (string.IsNullOrEmpty(message))
            {
                RPCSuiteLog.WriteLogFile("DisplayGeneralMessage : empty message not shown");
                return;
            }
            Action show = () =>
            {
                Mouse.OverrideCursor = Cursors.Arrow;
                CommonUtilityFunctions.ShowMsgBox(this, message, isInformation ? 1 : 0, "CalvaBex");
            };
            if (Dispatcher.CheckAccess())
            {
                show();
            }
            else
            {
                Dispatcher.Invoke(show);
            }
        }

        #region Group tree

        /// <summary>
        /// Fills GroupCombobox with the account's groups and selects the group chosen before (or
        /// the first one when that group is gone).
        /// </summary>
        private void UpdateGroupComboBox()
        {
            if (updatingGroupComboBox)
            {
                return;
            }
            updatingGroupComboBox = true;
            try
            {
                // A view that binds the combo's items keeps its binding; otherwise the list is set here.
                if (!System.Windows.Data.BindingOperations.IsDataBound(GroupCombobox, ItemsControl.ItemsSourceProperty) &&
                    !ReferenceEquals(GroupCombobox.ItemsSource, lstGroupNameID))
                {
                    GroupCombobox.ItemsSource = lstGroupNameID;
                }
                else
                {
                    GroupCombobox.Items.Refresh();
                }
                GroupNameID selected = null;
                if (lstGroupNameID != null)
                {
                    if (SelectedGrop != null)
                    {
                        selected = lstGroupNameID.FirstOrDefault(x => x != null && x.team_id == SelectedGrop.team_id);
                    }
                    if (selected == null)
                    {
                        selected = lstGroupNameID.FirstOrDefault(x => x != null);
                    }
                }
                GroupCombobox.SelectedItem = selected;
                SelectedGrop = selected;
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ UpdateGroupComboBox [" + ex.Message + "]");
            }
            finally
            {
                updatingGroupComboBox = false;
            }
        }

        /// <summary>
        /// Lets the group tree build only the rows on screen (and reuse them while scrolling), so
        /// expanding every group of a large account stays quick.
        /// </summary>
        private void EnableVirtualization()
        {
            VirtualizingPanel.SetIsVirtualizing(GroupHostListView, true);
            VirtualizingPanel.SetIsVirtualizingWhenGrouping(GroupHostListView, true);
            VirtualizingPanel.SetVirtualizationMode(GroupHostListView, VirtualizationMode.Recycling);
            ScrollViewer.SetCanContentScroll(GroupHostListView, true);
        }

        /// <summary>
        /// The list of expanded group names of the view chosen under "List" (0 all, 1 online,
        /// 2 in session, 3 offline), kept so a redrawn tree opens the same groups.
        /// </summary>
        private System.Collections.Generic.List<string> CurrentExpandGroupList()
        {
            switch (ini.Read("List", "General Settings"))
            {
                case "1":
                    return OnLineExpandGroupList;
                case "2":
                    return InSessionExpandGroupList;
                case "3":
                    return OffLineExpandGroupList;
                default:
                    return AllComputerExpandGroupList;
            }
        }

        /// <summary>Opens the named group and remembers it as open in the current view.</summary>
        private void ExpandGroups(string groupName)
        {
            if (string.IsNullOrEmpty(groupName))
            {
                return;
            }
            System.Collections.Generic.List<string> expandList = CurrentExpandGroupList();
            if (!expandList.Any(x => string.Equals(x, groupName, StringComparison.OrdinalIgnoreCase)))
            {
                expandList.Add(groupName);
            }
            foreach (GroupListDataModel group in Ent_ObsColGrpHostListData.Where(x => x != null && x.group_name == groupName))
            {
                group.IsExpanded = true;
            }
        }

        /// <summary>Closes the named group and forgets it as open in the current view.</summary>
        private void CollaspeGroups(string groupName)
        {
            if (string.IsNullOrEmpty(groupName))
            {
                return;
            }
            CurrentExpandGroupList().RemoveAll(x => string.Equals(x, groupName, StringComparison.OrdinalIgnoreCase));
            foreach (GroupListDataModel group in Ent_ObsColGrpHostListData.Where(x => x != null && x.group_name == groupName))
            {
                group.IsExpanded = false;
            }
        }

        /// <summary>
        /// A computer row of the group tree was right-clicked: it becomes the row the computer
        /// actions (remove, restart) work on, and the group actions are hidden. When the row
        /// carries its own menu, that menu opens; otherwise no menu opens.
        /// </summary>
        private void OpenContextmenu(GroupListDataModel hostItem, ContextMenuEventArgs e)
        {
            ContextMenuClickedItem = hostItem;
            ContextMenuSeparatorGroup.Visibility = Visibility.Collapsed;
            ContextMenuRenameGroup.Visibility = Visibility.Collapsed;
            ContextMenuDeleteGroup.Visibility = Visibility.Collapsed;
            ContextMenuCreateGroup.Visibility = Visibility.Collapsed;

            bool rowHasOwnMenu = false;
            DependencyObject element = e.OriginalSource as DependencyObject;
            while (element != null && element != GroupHostListView)
            {
                FrameworkElement frameworkElement = element as FrameworkElement;
                if (frameworkElement != null && frameworkElement.ContextMenu != null)
                {
                    rowHasOwnMenu = true;
                    break;
                }
                element = (element is Visual || element is System.Windows.Media.Media3D.Visual3D)
                    ? VisualTreeHelper.GetParent(element)
                    : LogicalTreeHelper.GetParent(element);
            }
            if (!rowHasOwnMenu)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// A group was created (CreateGroup): its name is known from now on, and the groups are
        /// fetched again and the tree redrawn off the UI thread.
        /// </summary>
        public void GroupCreated(GroupNameID group)
        {
            if (group != null && !string.IsNullOrEmpty(group.team_name) && !GroupNamesList.Contains(group.team_name))
            {
                GroupNamesList.Add(group.team_name);
            }
            Thread refreshThread = new Thread(() =>
            {
                try
                {
                    RefreshItemSource();
                }
                catch (Exception ex)
                {
                    RPCSuiteLog.WriteLogFile("Exception @ GroupCreated refresh [" + ex.Message + "]");
                }
            });
            refreshThread.SetApartmentState(ApartmentState.STA);
            refreshThread.Start();
        }

        #endregion
    }
}
