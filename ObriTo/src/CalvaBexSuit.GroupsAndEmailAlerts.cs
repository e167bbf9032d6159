/*
 * Handles the group list of the main window and sends email alerts about machines. Mouse and
 * selection handlers toggle group expansion and record the clicked group in
 * ContextMenuClickedGroup and GroupName. They also choose which context-menu items appear, and the
 * create and delete menu handlers later read those fields along with account settings from ini.
 * Each Send...EmailAlert method starts a new STA thread whose ...Request method rejects empty
 * names, calls one EmailAlerts operation and logs the payload it returns. Deleting a group sends a
 * form-encoded POST; on an OK reply the group list is reloaded using the saved "List" filter, and
 * on an error reply the status and first error description are parsed.
 */
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Windows.Resources;
using System.Net.NetworkInformation;
using System.Windows.Media.Imaging;
using System.Security.Cryptography;
using ObriTo.Common;
namespace ObriTo
{
    /// <summary>
    /// Interaction logic for CalvaBexSuit.xaml
    /// </summary>
    public partial class CalvaBexSuit : Window,INotifyPropertyChanged
    {
        #region Header
        private void GroupHeader_MouseEnter(object sender, MouseEventArgs e)
        {
        }
        #endregion
        private void GroupHostListView_Selected(object sender, RoutedEventArgs e)
        {
            return;
        }

        /// <summary>
        /// Because this handler assigns ContextMenuClickedGroup, the field holds the group under
        /// the most recent mouse-down until GroupListView_ContextMenuOpening resets it.
        /// </summary>
        private void GroupHostListView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Each mouse-down on a group header toggles its expanded state. If the clicked element
            // has no GroupListDataModel context, nothing changes; content elements such as a Run
            // are read through FrameworkContentElement.
            ContextMenuClickedGroup = ((e.OriginalSource as FrameworkElement)?.DataContext ?? (e.OriginalSource as FrameworkContentElement)?.DataContext) as GroupListDataModel;
            if (ContextMenuClickedGroup != null)
            {
                if (ContextMenuClickedGroup.IsExpanded)
                {
                    ContextMenuClickedGroup.IsExpanded = false;
                }
                else
                {
                    ContextMenuClickedGroup.IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// A null selection, or an item that is not a GroupNameID, does not clear SelectedGrop.
        /// UpdateGroupComboBox is called instead and SelectedGrop keeps its earlier value. Any
        /// exception is swallowed, which also leaves SelectedGrop unchanged.
        /// </summary>
        private void GroupCombobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                GroupNameID selectedGroup = GroupCombobox.SelectedItem as GroupNameID;
                if (selectedGroup == null)
                {
                    UpdateGroupComboBox();
                    return;
                }
                else
                {
                    SelectedGrop = selectedGroup;

                }
            }
            catch (Exception ex) { }
        }


        private void HostListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }


        #region ValueGetter

        /// <summary>
        /// A null or empty name returns before any thread is created. Otherwise
        /// SendAddEmailAlertRequest runs on a new STA thread, so the caller does not wait for
        /// EmailAlerts.AddComputer. The thread is not marked IsBackground, so it is a foreground
        /// thread and the process does not end until it finishes. The catch here only covers
        /// creating and starting the thread; errors raised inside the alert call are caught in
        /// SendAddEmailAlertRequest.
        /// </summary>
        public void SendAddEmailAlert(string machineName)
        {
            if (string.IsNullOrEmpty(machineName))
            {
                return;
            }
            try
            {
                Thread backgroundProcessThread = new Thread(() => SendAddEmailAlertRequest(machineName));
                backgroundProcessThread.SetApartmentState(ApartmentState.STA);
                backgroundProcessThread.Start();
            }
            catch (Exception ex)
            {
                JALVERASuiteLog.WriteLogFile("Error While Sending add computer email alert. Exception : " + ex);
            }
        }

        /// <summary>
        /// Runs on the worker thread started by SendAddEmailAlert. AddComputer fills webPayLoad
        /// through its ref parameter. Success is logged only when AddComputer returns true and the
        /// payload is non-empty. For example, a true result with webPayLoad still empty is logged
        /// on the failure line, together with the empty payload.
        /// </summary>
        private void SendAddEmailAlertRequest(string machineName)
        {
            if (string.IsNullOrEmpty(machineName))
            {
                return;
            }
            string webPayLoad = string.Empty;
            try
            {
                EmailAlerts alert = new EmailAlerts();
                if (alert.AddComputer(machineName, ref webPayLoad) && !string.IsNullOrEmpty(webPayLoad))
                {
                    JALVERASuiteLog.WriteLogFile("Email Alert status for add computer alert  ,Result : " + webPayLoad);
                }
                else
                {
                    JALVERASuiteLog.WriteLogFile("Email Alert status failed for add computer alert ,Result : " + webPayLoad);
                }
            }
            catch (Exception ex)
            {
                JALVERASuiteLog.WriteLogFile("Error while sending email alert for add computer alert, Error : " + ex.ToString());
            }
        }

        /// <summary>
        /// Follows the same pattern as SendAddEmailAlert: an empty name returns at once, otherwise
        /// the remove request runs on its own foreground STA thread.
        /// </summary>
        private void SendRemoveEmailAlert(string machinename)
        {
            if (string.IsNullOrEmpty(machinename))
            {
                return;
            }
            try
            {
                Thread backgroundProcessThread = new Thread(() => SendRemoveEmailAlertRequest(machinename));
                backgroundProcessThread.SetApartmentState(ApartmentState.STA);
                backgroundProcessThread.Start();
            }
            catch (Exception ex)
            {
                JALVERASuiteLog.WriteLogFile("Error While Sending remove computer email alert. Exception : " + ex?.Message);
            }
        }

        /// <summary>
        /// Worker-thread body for remove alerts. Success is logged only when RemoveComputer returns
        /// true and also fills webPayLoad with non-empty text; every other outcome is logged as a
        /// failure, with whatever payload came back.
        /// </summary>
        private void SendRemoveEmailAlertRequest(string computerName)
        {
            if (string.IsNullOrEmpty(computerName))
            {
                return;
            }
            string webPayLoad = string.Empty;
            try
            {
                EmailAlerts alert = new EmailAlerts();
                if (alert.RemoveComputer(computerName, ref webPayLoad) && !string.IsNullOrEmpty(webPayLoad))
                {
                    JALVERASuiteLog.WriteLogFile("Email Alert status for remove computer ,Result : " + webPayLoad);
                }
                else
                {
                    JALVERASuiteLog.WriteLogFile("Email Alert status failed for remove computer ,Result : " + webPayLoad);
                }
            }
            catch (Exception ex)
            {
                JALVERASuiteLog.WriteLogFile("Error while sending email alert for  remove computer ,Error : " + ex?.Message);
            }
        }

        /// <summary>
        /// Neither name is checked here, so a thread is started even when one is empty.
        /// SendRenameEmailAlertRequest then returns on that thread without logging anything.
        /// </summary>
        private void SendRenameEmailAlert(string computerName, string newComputerName)
        {

            try
            {
                Thread backgroundProcessThread = new Thread(() => SendRenameEmailAlertRequest(computerName, newComputerName));
                backgroundProcessThread.SetApartmentState(ApartmentState.STA);
                backgroundProcessThread.Start();
            }
            catch (Exception ex)
            {
                JALVERASuiteLog.WriteLogFile("Error While Sending Rename computer email alert. Exception : " + ex?.Message);
            }
        }

        /// <summary>
        /// Both the old and the new name must be non-empty before RenameComputer is called. The
        /// payload rule is the same as for the other alerts: a true result counts as success only
        /// with non-empty webPayLoad.
        /// </summary>
        private void SendRenameEmailAlertRequest(string computerName, string newComputerName)
        {
            if (string.IsNullOrEmpty(computerName) || string.IsNullOrEmpty(newComputerName))
            {
                return;
            }
            string webPayLoad = string.Empty;
            try
            {
                EmailAlerts alert = new EmailAlerts();
                if (alert.RenameComputer(computerName, newComputerName, ref webPayLoad) && !string.IsNullOrEmpty(webPayLoad))
                {
                    JALVERASuiteLog.WriteLogFile("Email Alert status for rename computer ,Result : " + webPayLoad);
                }
                else
                {
                    JALVERASuiteLog.WriteLogFile("Email Alert status failed for rename computer ,Result : " + webPayLoad);
                }
            }
            catch (Exception ex)
            {
                JALVERASuiteLog.WriteLogFile("Error while sending email alert for  rename computer ,Error : " + ex?.Message);
            }
        }

        /// <summary>
        /// Starts the disable alert on a separate foreground STA thread after rejecting a null or
        /// empty name.
        /// </summary>
        private void SendDisabledEmailAlert(string machineName)
        {
            if (string.IsNullOrEmpty(machineName))
            {
                return;
            }
            try
            {
                Thread backgroundProcessThread = new Thread(() => SendDisabledEmailAlertRequest(machineName));
                backgroundProcessThread.SetApartmentState(ApartmentState.STA);
                backgroundProcessThread.Start();
            }
            catch (Exception ex)
            {
                JALVERASuiteLog.WriteLogFile("Error While Sending disable computer email alert. Exception : " + ex?.Message);
            }
        }

        /// <summary>
        /// Calls EmailAlerts.DisableComputer on the worker thread and logs the outcome. A false
        /// result or an empty payload takes the failure branch; exceptions are logged by message
        /// only.
        /// </summary>
        private void SendDisabledEmailAlertRequest(string machineName)
        {
            if (string.IsNullOrEmpty(machineName))
            {
                return;
            }
            string webPayLoad = string.Empty;
            try
            {
                EmailAlerts alert = new EmailAlerts();
                if (alert.DisableComputer(machineName, ref webPayLoad) && !string.IsNullOrEmpty(webPayLoad))
                {
                    JALVERASuiteLog.WriteLogFile("Email Alert status for disbale computer ,Result : " + webPayLoad);
                }
                else
                {
                    JALVERASuiteLog.WriteLogFile("Email Alert status failed for disbale computer ,Result : " + webPayLoad);
                }
            }
            catch (Exception ex)
            {
                JALVERASuiteLog.WriteLogFile("Error while sending email alert for  disbale computer ,Error : " + ex?.Message);
            }
        }

        /// <summary>
        /// Starts the restart alert on a separate foreground STA thread after rejecting a null or
        /// empty name.
        /// </summary>
        private void SendRestartEmailAlert(string machineName)
        {
            if (string.IsNullOrEmpty(machineName))
            {
                return;
            }
            try
            {
                Thread backgroundProcessThread = new Thread(() => SendRestartEmailAlertRequest(machineName));
                backgroundProcessThread.SetApartmentState(ApartmentState.STA);
                backgroundProcessThread.Start();
            }
            catch (Exception ex)
            {
                JALVERASuiteLog.WriteLogFile("Error While Sending restart computer email alert. Exception : " + ex?.Message);
            }
        }

        /// <summary>
        /// Calls EmailAlerts.RestartComputer on the worker thread. Success needs both a true return
        /// and a non-empty webPayLoad; exceptions are logged by message only.
        /// </summary>
        private void SendRestartEmailAlertRequest(string machineName)
        {
            if (string.IsNullOrEmpty(machineName))
            {
                return;
            }
            string webPayLoad = string.Empty;
            try
            {
                EmailAlerts alert = new EmailAlerts();
                if (alert.RestartComputer(machineName, ref webPayLoad) && !string.IsNullOrEmpty(webPayLoad))
                {
                    JALVERASuiteLog.WriteLogFile("Email Alert status for restart computer ,Result : " + webPayLoad);
                }
                else
                {
                    JALVERASuiteLog.WriteLogFile("Email Alert status failed for restart computer ,Result : " + webPayLoad);
                }
            }
            catch (Exception ex)
            {
                JALVERASuiteLog.WriteLogFile("Error while sending email alert for  restart computer ,Error : " + ex?.Message);
            }
        }
        /// <summary>
        /// Starts the uninstall alert on a separate foreground STA thread after rejecting a null or
        /// empty name.
        /// </summary>
        private void SendUnistallEmailAlert(string machineName)
        {
            if (string.IsNullOrEmpty(machineName))
            {
                return;
            }
            try
            {
                Thread backgroundProcessThread = new Thread(() => SendUnistallEmailAlertRequest(machineName));
                backgroundProcessThread.SetApartmentState(ApartmentState.STA);
                backgroundProcessThread.Start();
            }
            catch (Exception ex)
            {
                JALVERASuiteLog.WriteLogFile("Error While Sending unistall computer email alert. Exception : " + ex?.Message);
            }
        }

        /// <summary>
        /// Calls EmailAlerts.UnistallComputer on the worker thread and logs the payload on either
        /// branch. Success needs a true return and non-empty webPayLoad.
        /// </summary>
        private void SendUnistallEmailAlertRequest(string machineName)
        {
            if (string.IsNullOrEmpty(machineName))
            {
                return;
            }
            string webPayLoad = string.Empty;
            try
            {
                EmailAlerts alert = new EmailAlerts();
                if (alert.UnistallComputer(machineName, ref webPayLoad) && !string.IsNullOrEmpty(webPayLoad))
                {
                    JALVERASuiteLog.WriteLogFile("Email Alert status for unistall computer ,Result : " + webPayLoad);
                }
                else
                {
                    JALVERASuiteLog.WriteLogFile("Email Alert status failed for unistall computer ,Result : " + webPayLoad);
                }
            }
            catch (Exception ex)
            {
                JALVERASuiteLog.WriteLogFile("Error while sending email alert for  unistall computer ,Error : " + ex?.Message);
            }
        }
        #endregion

        /// <summary>
        /// The hand cursor is set only when the window's own Cursor property is not Wait, so a busy
        /// indicator is not replaced on hover. The hover image shows the action a click would take:
        /// when App.IfGroupIsExpanded is true the collapse image is shown, otherwise the expand
        /// image. The tooltip is always set on ExpandCollapseIcon, even if the sender is some other
        /// Image.
        /// </summary>
        private void ExpandCollapseIcon_MouseEnter(object sender, MouseEventArgs e)
        {
            if (Cursor != System.Windows.Input.Cursors.Wait)
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Hand;
            }

            if (true == App.IfGroupIsExpanded)
            {
                if (sender is System.Windows.Controls.Image)
                {
                    (sender as System.Windows.Controls.Image).Source = new BitmapImage(new Uri("/Resources/collapse-icon-hover.png", System.UriKind.Relative));
                    ExpandCollapseIcon.ToolTip = "Collapse all groups";
                }
            }
            else
            {
                if (sender is System.Windows.Controls.Image)
                {
                    (sender as System.Windows.Controls.Image).Source = new BitmapImage(new Uri("/Resources/expand-icon-hover.png", System.UriKind.Relative));
                    ExpandCollapseIcon.ToolTip = "Expand all groups";
                }
            }
        }

        /// <summary>
        /// Reverses the hover: restores the arrow cursor, unless the window's Cursor is Wait, and
        /// shows the plain icon that matches App.IfGroupIsExpanded.
        /// </summary>
        private void ExpandCollapseIcon_MouseLeave(object sender, MouseEventArgs e)
        {
            if (Cursor != System.Windows.Input.Cursors.Wait)
            {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
            }

            if (true == App.IfGroupIsExpanded)
            {
                if (sender is System.Windows.Controls.Image)
                {
                    (sender as System.Windows.Controls.Image).Source = new BitmapImage(new Uri("/Resources/collapse-icon.png", System.UriKind.Relative));
                    ExpandCollapseIcon.ToolTip = "Collapse all groups";
                }
            }
            else
            {
                if (sender is System.Windows.Controls.Image)
                {
                    (sender as System.Windows.Controls.Image).Source = new BitmapImage(new Uri("/Resources/expand-icon.png", System.UriKind.Relative));
                    ExpandCollapseIcon.ToolTip = "Expand all groups";
                }
            }
        }
        /// <summary>
        /// Flips App.IfGroupIsExpanded and applies the new state to every group in
        /// Ent_ObsColGrpHostListData. A null sender marks a call from code rather than a real
        /// click. In that case only the IsExpanded flags, the icon and the tooltip change:
        /// IsShowRecentlyAlways is not set, and EnableVirtualization, ExpandGroups and
        /// CollaspeGroups are not called.
        /// </summary>
        private void ExpandCollapseIcon_Click(object sender, MouseButtonEventArgs e)
        {
            // Clicking the icon drops any names waiting in TobeRenamedList, as the other list-area
            // clicks in this file do.
            TobeRenamedList.Clear();
            if (sender != null)
            {
                App.IsShowRecentlyAlways = 1;
            }

            if (false == App.IfGroupIsExpanded)
            {
                App.IfGroupIsExpanded = true;
                App.IfExpandCollapseClick = true;
                foreach (GroupListDataModel item in Ent_ObsColGrpHostListData)
                {
                    item.IsExpanded = true;
                    if (sender != null)
                    {
                        // EnableVirtualization runs once for each group inside the loop, always
                        // before ExpandGroups is called with that group's name.
                        EnableVirtualization();
                        ExpandGroups(item.group_name);
                    }
                }
                // The icon set here is the non-hover image for the new state. For example, after
                // expanding, the collapse image is shown, because the next click would collapse.
                ExpandCollapseIcon.Source = new BitmapImage(new Uri("/Resources/collapse-icon.png", System.UriKind.Relative));
                ExpandCollapseIcon.ToolTip = "Collapse all groups";
            }
            else
            {
                App.IfGroupIsExpanded = false;
                App.IfExpandCollapseClick = true;
                foreach (GroupListDataModel item in Ent_ObsColGrpHostListData)
                {
                    item.IsExpanded = false;
                    if (sender != null)
                    {
                        CollaspeGroups(item.group_name);
                    }
                }
                ExpandCollapseIcon.Source = new BitmapImage(new Uri("/Resources/expand-icon.png", System.UriKind.Relative));
                ExpandCollapseIcon.ToolTip = "Expand all groups";
            }
            // Reassigns ItemsSource from the field, so the view is bound to whatever collection
            // Ent_ObsColGrpHostListData currently refers to.
            GroupHostListView.ItemsSource = Ent_ObsColGrpHostListData;
        }

        /// <summary>
        /// Opens the sign-up page through the shell's default handler for the address. If
        /// Process.Start throws, for example because no handler is registered, the error is only
        /// logged.
        /// </summary>
        private void NewToJALVERA_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TobeRenamedList.Clear();
            try
            {
                System.Diagnostics.Process.Start("https://www.portal.example/signup");
            }
            catch (Exception ex)
            {
                JALVERASuiteLog.WriteLogFile("Exception for Signup for old users: " + ex.Message);
            }
        }

        /// <summary>
        /// Unlike the other hover handlers in this file, these two set the cursor without first
        /// checking for the Wait cursor.
        /// </summary>
        private void NewToJALVERA_MouseEnter(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Hand;
        }

        private void NewToJALVERA_MouseLeave(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
        }

        private void FTBorder_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Replays the list-filter click that matches the saved "List" setting, passing null for
        /// sender and event args. "0" shows all computers, "1" online, "2" in session and "3"
        /// offline. Any other value, including an empty or missing setting, falls back to all
        /// computers, so the click handlers must accept null arguments.
        /// </summary>
        private void ComputerListRefresh()
        {
            string strComputerList = ini.Read("List", "General Settings");


            switch (strComputerList)
            {
                case "0":
                    AllComputerList_Click(null, null);
                    break;
                case "1":
                    OnlineComputerList_Click(null, null);
                    break;
                case "2":
                    InsessionComputerList_Click(null, null);
                    break;
                case "3":
                    OfflineComputerList_Click(null, null);
                    break;
                default:
                    AllComputerList_Click(null, null);
                    break;
            }
        }

        /// <summary>
        /// Cancels any inline rename: clears TobeRenamedList, hides RenameGrid on every entry of
        /// CompleteHostList and restores the 32-unit row height. The new List is a snapshot that
        /// allows ForEach over the collection without changing the collection itself.
        /// </summary>
        private void RenameGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TobeRenamedList.Clear();

            new List<GroupListDataModel>(CompleteHostList).ForEach(x =>
            {
                x.RenameGrid = Visibility.Collapsed;
                x.GridHeight = 32;
            });
        }

        /// <summary>
        /// Same rename cancel as RenameGrid_MouseDown. A click on this panel also hides every
        /// rename grid and resets each row to height 32.
        /// </summary>
        private void RenameStPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TobeRenamedList.Clear();

            new List<GroupListDataModel>(CompleteHostList).ForEach(x =>
            {
                x.RenameGrid = Visibility.Collapsed;
                x.GridHeight = 32;
            });
        }

        /// <summary>
        /// Hover cursor for the login label. The window's Wait cursor takes precedence, so the hand
        /// is shown only while the window is not busy.
        /// </summary>
        private void LoginLabelContent_MouseEnter(object sender, MouseEventArgs e)
        {
            if (Cursor != System.Windows.Input.Cursors.Wait)
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Hand;
            }
        }

        private void LoginLabelContent_MouseLeave(object sender, MouseEventArgs e)
        {
            if (Cursor != System.Windows.Input.Cursors.Wait)
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        private void ConnectionButton_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Decides whether a group context menu opens and which items it shows. Setting e.Handled
        /// to true cancels the menu. The clicked group and GroupName are reset first so a stale
        /// group from an earlier click is never acted on. Only super or sub administrators get the
        /// menu for a named group; everyone else, and any click away from a group, gets no menu.
        /// </summary>
        private void GroupListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            HandleRequestToBringIntoView = true;
            ContextMenuClickedGroup = null;
            GroupName = string.Empty;

            try
            {
                // If OriginalSource is not a FrameworkElement, the "as" yields null and reading
                // DataContext throws. The inner catch then casts to FrameworkContentElement, for
                // example a Run inside a TextBlock. If that cast also fails, the outer catch
                // cancels the menu.
                try
                {
                    ContextMenuClickedGroup = (e.OriginalSource as FrameworkElement).DataContext as GroupListDataModel;
                }
                catch (Exception ex)
                {
                    ContextMenuClickedGroup = ((FrameworkContentElement)e.OriginalSource).DataContext as GroupListDataModel;
                }
                if (ContextMenuClickedGroup != null)
                {

                    GroupName = ContextMenuClickedGroup.group_name;
                    if (GroupName != null)
                    {
                        // Clears IsSelected on every group, then sets it on the clicked one, so
                        // the clicked group ends up the only selected one among them.
                        new List<GroupListDataModel>(Ent_ObsColGrpHostListData).ForEach(x =>
                        {
                            x.IsSelected = false;
                        });

                        ContextMenuClickedGroup.IsSelected = true;

                        if (App.IsSuperAdmin == true || App.IsSubAdmin == true)
                        {
                            // "Recently Accessed" and "Default" can be neither renamed nor deleted
                            // from this menu, so only Create is shown and the separator is hidden.
                            // Every other group name gets all three actions plus the separator.
                            if (GroupName == "Recently Accessed" || GroupName == "Default")
                            {
                                ContextMenuRenameGroup.Visibility = Visibility.Collapsed;
                                ContextMenuDeleteGroup.Visibility = Visibility.Collapsed;
                                ContextMenuCreateGroup.Visibility = Visibility.Visible;
                                ContextMenuSeparatorGroup.Visibility = Visibility.Collapsed;

                            }
                            else
                            {
                                ContextMenuSeparatorGroup.Visibility = Visibility.Visible;
                                ContextMenuRenameGroup.Visibility = Visibility.Visible;
                                ContextMenuDeleteGroup.Visibility = Visibility.Visible;
                                ContextMenuCreateGroup.Visibility = Visibility.Visible;
                            }
                        }
                        else
                        {
                            e.Handled = true;
                        }
                    }
                    else
                    {
                        // A group object whose group_name is null is passed to OpenContextmenu
                        // together with the event, instead of going through the visibility rules
                        // above.
                        OpenContextmenu(ContextMenuClickedGroup, e);
                    }
                }
                else
                {
                    // The click did not land on a group: the menu is cancelled and every group
                    // item is hidden, so a later opening starts from a known state.
                    e.Handled = true;
                    ContextMenuSeparatorGroup.Visibility = Visibility.Collapsed;
                    ContextMenuRenameGroup.Visibility = Visibility.Collapsed;
                    ContextMenuDeleteGroup.Visibility = Visibility.Collapsed;
                    ContextMenuCreateGroup.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// The create dialog opens only when AccountStatus is not "S" and FreeTrailDays is not "0".
        /// FreeTrailDays is read from the ini section named by the stored Username. For example, an
        /// empty AccountStatus with FreeTrailDays "0" skips the dialog and shows UpgradeBox
        /// instead. UpgradeBox is also skipped when bPopupOpned is already set.
        /// </summary>
        private void ContextMenuCreateGroup_Click(object sender, RoutedEventArgs e)
        {
            string strAccountStatus = string.Empty, FreeTrailDays = string.Empty;
            strAccountStatus = ini.Read("AccountStatus", "General Settings");
            FreeTrailDays = ini.Read("FreeTrailDays", ini.Read("Username", "DesktopIconClick"));
            if ((strAccountStatus != "S") || (strAccountStatus == ""))
            {
                if (FreeTrailDays != "0")
                {
                    // CreateGroup receives the current team names from lstGroupNameID, plus an
                    // empty string.
                    CreateGroup __CG = new CreateGroup(lstGroupNameID.ToList().Select(x => x.team_name).ToList(),"");
                    // When the main window is minimized it cannot serve as a centering anchor, so
                    // the dialog is centered on the screen; otherwise it is centered on this
                    // window. Either way the main window is dimmed to 0.3 opacity while the modal
                    // dialog is open.
                    if (this.WindowState == WindowState.Minimized)
                    {
                        __CG.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        __CG.Owner = this;
                        this.Opacity = 0.3f;
                    }
                    else
                    {
                        __CG.Owner = this;
                        __CG.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        this.Opacity = 0.3f;
                    }
                    __CG.ShowDialog();
                    this.Opacity = 1.0f;
                    // Setting Topmost to true and then back to false brings the main window to the
                    // front once, without leaving it always on top.
                    this.Topmost = true;
                    this.Topmost = false;
                    return;
                }
            }
            if (!bPopupOpned)
            {
                UpgradeBox popup = new UpgradeBox(this);
                popup.Owner = this;
                popup.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                this.Opacity = 0.3f;
                popup.ShowDialog();  // Protect against null reference

                popup.Opacity = 1.0f;
                this.Opacity = 1.0f;
            }
        }
        /// <summary>
        /// Deletes the group recorded in GroupName by GroupListView_ContextMenuOpening. Unlike
        /// group creation, only AccountStatus is checked here; trial days are not. The server call
        /// runs only if the confirmation dialog returns true. The catch restores full opacity so a
        /// failure does not leave the window dimmed.
        /// </summary>
        private void ContextMenuDeleteGroup_Click(object sender, RoutedEventArgs e)//Delete the group
        {
            try
            {
                string strAccountStatus = ini.Read("AccountStatus", "General Settings");
                if (strAccountStatus != "S")
                {
                    DeleteGroupConfirmation ynd = new DeleteGroupConfirmation(GroupName);
                    ynd.ShowInTaskbar = false;
                    ynd.Owner = this;
                    ynd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    this.Opacity = 0.3f;
                    if (ynd.ShowDialog().Value)
                    {
                        Deletegroup(GroupName);
                    }
                    else
                    {
                        JALVERASuiteLog.WriteLogFile("Group deleted cancel");
                    }
                    this.Opacity = 1.0f;
                }
                else
                {
                    // The cursor is forced to Arrow before the upgrade box opens, so a hover
                    // cursor left by the menu does not persist over the dialog.
                    Mouse.OverrideCursor = Cursors.Arrow;
                    if (!bPopupOpned)
                    {
                        UpgradeBox popup = new UpgradeBox(this);
                        popup.Owner = this;
                        popup.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        this.Opacity = 0.3f;
                        popup.ShowDialog();  // Protect against null reference

                        popup.Opacity = 1.0f;
                        this.Opacity = 1.0f;
                    }
                }

            }
            catch (Exception ex)
            {
                this.Opacity = 1.0f;
                JALVERASuiteLog.WriteLogFile("Exception while Deleting group [" + ex.ToString() + "]");
            }
        }
        /// <summary>
        /// Builds the form body from three ini values: the viewer token, the owner token stored
        /// under the owner's username in the AT section, and the group name. Each key and value is
        /// URL-encoded separately. For example, a group named "Sales Team" is sent as
        /// group_name=Sales+Team.
        /// </summary>
        private void Deletegroup(string Groupname)
        {
            string url = "https://www.portal.example/api/v1/computer/deleteGroup";
            string Owner, OwnerAT;
            Owner = ini.Read("Username", "DesktopIconClick");
            OwnerAT = ini.Read(Owner, "AT");
            string viewerAT = ini.Read("ViewerAT", "AT");
            string postData = HttpUtility.UrlEncode("token")
            + "=" + HttpUtility.UrlEncode(viewerAT)
            + "&" + HttpUtility.UrlEncode("proxy_topic")
            + "=" + HttpUtility.UrlEncode(OwnerAT)
            + "&" + HttpUtility.UrlEncode("group_name")
            + "=" + HttpUtility.UrlEncode(Groupname);
            DeletePostRequest(url, postData, Groupname);//Deleting the group
        }



        /// <summary>
        /// Sends the request synchronously on the calling thread with a 12000 ms timeout. Proxy
        /// credentials from Utilities are applied to the request's default proxy, and a local proxy
        /// replaces it when CheckIfThereIsLocalProxy reports one. The request body is written
        /// before the try block, so a failure to connect propagates to
        /// ContextMenuDeleteGroup_Click, which logs it.
        /// </summary>
        private void DeletePostRequest(string url, string postData, string Groupname)
        {
            int webReqTimeOut = 12000;
            string webPayLoad = string.Empty;
            ServerCommunicator communicator = new ServerCommunicator();
            HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(url);
            objRequest.Timeout = webReqTimeOut;
            objRequest.Method = "POST";
            IWebProxy RequestProxy = objRequest.Proxy;
            string userNameText = string.Empty;
            string passwordText = string.Empty;
            Utilities.GetProxyCredentials(ref userNameText, ref passwordText);
            JALVERASuiteLog.WriteLogFile("Proxy : Addgroup  : UserName = " + userNameText);
            RequestProxy.Credentials = new NetworkCredential(userNameText, passwordText);
            objRequest.Proxy = RequestProxy;
            //Local Proxy Setitng if it exits
            if (communicator.CheckIfThereIsLocalProxy(ref communicator.m_proxyName, ref communicator.m_proxyPort, ref communicator.m_proxyUsername, ref communicator.m_proxyPwd))
            {
                communicator.PopulateLocalProxy(ref objRequest, communicator.m_proxyName, communicator.m_proxyPort);
            }
            // URL-encoded form data contains only ASCII characters, so ASCII encoding keeps the
            // byte count equal to ContentLength.
            byte[] loginPostDataBuffer = System.Text.Encoding.ASCII.GetBytes(postData);
            objRequest.ContentType = "application/x-www-form-urlencoded";
            objRequest.ContentLength = loginPostDataBuffer.Length;
            Stream requestStream = objRequest.GetRequestStream();
            requestStream.Write(loginPostDataBuffer, 0, loginPostDataBuffer.Length);
            requestStream.Close();
            try
            {
                // GetResponse throws WebException for error status codes; those replies are read
                // in the WebException catch below.
                HttpWebResponse webResponse = (HttpWebResponse)objRequest.GetResponse();
                Stream ioStream = webResponse.GetResponseStream();
                StreamReader ioStreamReader = new StreamReader(ioStream, Encoding.Default);
                webPayLoad = ioStreamReader.ReadToEnd();
                ioStreamReader.Close();
                ioStream.Close();
                webResponse.Close();

                if (!string.IsNullOrEmpty(webPayLoad))
                {
                    try
                    {
                        JavaScriptSerializer jsonParser = new JavaScriptSerializer();
                        jsonParser.MaxJsonLength = int.MaxValue;
                        // The reply is first parsed loosely to check that a "status" key exists
                        // before it is deserialized into MainObject. A reply that is not a JSON
                        // object makes the dictionary cast throw, and the empty catch ignores it.
                        ICollection collObj = jsonParser.DeserializeObject(webPayLoad) as ICollection;
                        object _status;

                        if (((Dictionary<string, object>)collObj).TryGetValue("status", out _status))
                        {
                            MainObject obj = jsonParser.Deserialize<MainObject>(webPayLoad);
                            // Only status "OK" with code 200 counts as a successful delete; any
                            // other reply leaves the lists unchanged.
                            if (obj.status == "OK" && obj.code == 200)
                            {
                                GroupNameID GrScopborName = new GroupNameID();
                                GrScopborName.team_id = obj.message.group_info.team_id;
                                GrScopborName.team_name = obj.message.group_info.team_name;
                                GrScopborName.team_user = obj.message.group_info.team_user;
                                GrScopborName.team_computer = obj.message.group_info.team_computer;

                                var GroupSelected = this.lstGroupNameID.Where(x => x.team_name == Groupname).ToList();
                                // The group list is refreshed only when App.ProductName equals the
                                // value tested here. GroupNamesList is updated for any OK reply,
                                // whatever the product name.
                                if (App.ProductName == "CalvaBex")
                                {
                                    string searchText = string.Empty;
                                    // Dispatcher.Invoke reads the search box on the UI thread and
                                    // waits for the result, so this works whether
                                    // DeletePostRequest runs on the UI thread or on a worker.
                                    this.Dispatcher.Invoke((Action)(() =>
                                    {
                                        searchText = treeSearchBox.Text.ToLower();
                                    }));

                                    // With no search text, groups are fetched again and rebuilt by
                                    // getGroups2 using the filter for the saved "List" value. "0"
                                    // passes "", "1" passes "1", "2" passes "2" and "3" passes
                                    // "0". A "List" value outside 0 to 3 updates lstGroupNameID
                                    // but leaves Ent_ObsColGrpHostListData as it was.
                                    if (string.IsNullOrEmpty(searchText.ToLower()))
                                    {
                                        lstGroupNameID = FetchGroupsWithHostList(Username);
                                        
                                        if (ini.Read("List", "General Settings") == "0")
                                        {
                                            Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext,"");
                                            // DisplayUIThread gets the title that matches the
                                            // filter and runs on its own STA thread, so this
                                            // method does not wait for the display update.
                                            Thread backgroundProcessThread = new Thread(() => DisplayUIThread("Always-ON Remote Access"));
                                            backgroundProcessThread.SetApartmentState(ApartmentState.STA);
                                            backgroundProcessThread.Start();

                                        }

                                        else if (ini.Read("List", "General Settings") == "1")
                                        {
                                            Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "1");
                                            Thread backgroundProcessThread = new Thread(() => DisplayUIThread("Online Computers"));
                                            backgroundProcessThread.SetApartmentState(ApartmentState.STA);
                                            backgroundProcessThread.Start();
                                        }

                                        else if (ini.Read("List", "General Settings") == "2")
                                        {
                                            Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "2");
                                            Thread backgroundProcessThread = new Thread(() => DisplayUIThread("In Session Computers"));
                                            backgroundProcessThread.SetApartmentState(ApartmentState.STA);
                                            backgroundProcessThread.Start();
                                        }

                                        else if (ini.Read("List", "General Settings") == "3")
                                        {
                                            Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "0");
                                            Thread backgroundProcessThread = new Thread(() => DisplayUIThread("Offline Computers"));
                                            backgroundProcessThread.SetApartmentState(ApartmentState.STA);
                                            backgroundProcessThread.Start();
                                        }
                                    }
                                    else
                                    {
                                        // With search text present, the filtered view is rebuilt
                                        // by UpdateOptimizedSerachList instead of reloading the
                                        // full group list.
                                        UpdateOptimizedSerachList();
                                    }
                                }
                                // Removes the deleted name so later checks against GroupNamesList
                                // no longer see it.
                                GroupNamesList.Remove(Groupname);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }


            }
            catch (WebException ex)
            {
                try
                {
                    // ex.Response is null when no reply arrived, for example on a timeout. Calling
                    // GetResponseStream on it then throws, and the outer catch logs that.
                    using (var stream = ex.Response.GetResponseStream())
                    using (var reader = new StreamReader(stream))
                    {
                        string status = string.Empty;
                        string errorMsg = string.Empty;
                        try
                        {
                            string responseData = reader.ReadToEnd();
                            JavaScriptSerializer js = new JavaScriptSerializer();
                            ICollection collObj = js.DeserializeObject(responseData) as ICollection;
                            object _status;

                            // status and errorMsg remain empty when the body has no "status" key
                            // or cannot be parsed. errorMsg becomes the description of the first
                            // listed error, or null when the list is empty.
                            if (((Dictionary<string, object>)collObj).TryGetValue("status", out _status))
                            {
                                status = _status.ToString();
                                RootObject obj = js.Deserialize<RootObject>(responseData);
                                errorMsg = obj.errors.FirstOrDefault()?.description;
                            }
                        }
                        catch (Exception exc)
                        {
                            JALVERASuiteLog.WriteLogFile("Deletegroup : Exception at WebException(Suite) " + exc);
                        }
                        // FORBIDDEN and UNAUTHORIZED are only logged. BAD_REQUEST is also shown to
                        // the user. Any other status, including the empty one left by a parse
                        // failure, logs "Unknown".
                        switch (status)
                        {
                            case "FORBIDDEN":
                                JALVERASuiteLog.WriteLogFile("Deletegroup : HttpWebResponseHandler Suite : " + errorMsg);
                                webPayLoad = string.Empty;
                                break;
                            case "BAD_REQUEST":
                                JALVERASuiteLog.WriteLogFile("Deletegroup : HttpWebResponseHandler Suite : " + errorMsg);
                                webPayLoad = string.Empty;
                                // A missing group is reported as already deleted. For example,
                                // deleting "Sales" when the server answers "Group does not exist"
                                // shows "Group Sales has been deleted".
                                if (errorMsg == "Group does not exist")
                                {
                                    errorMsg = "Group " + Groupname + " has been deleted";
                                }
                                DisplayGeneralMessage(errorMsg, true);
                                break;
                            case "UNAUTHORIZED":
                                JALVERASuiteLog.WriteLogFile("Deletegroup : HttpWebResponseHandler Suite : " + errorMsg);
                                webPayLoad = string.Empty;
                                break;
                            default:
                                JALVERASuiteLog.WriteLogFile("Deletegroup : HttpWebResponseHandler Suite : Unknown");
                                break;
                        }
                    }
                }
                catch (Exception ex1)
                {
                    JALVERASuiteLog.WriteLogFile("Exception while Deletegroup group: " + ex1.Data.ToString());
                }
            }
        }
    }
}
