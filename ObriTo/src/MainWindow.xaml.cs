/*
 * Filters the window's group and host tree as the user types in treeSearchBox, following the
 * "List" value under "General Settings" ("0" all, "1" online, "2" in session, "3" offline;
 * anything else in SearchOpt falls back to all). With text present, treeSearchBox_TextChanged
 * joins groups whose names match in OriginalObsColGrpHostListData with the groups SearchOpt builds
 * from matching hosts, and binds the result to GroupHostListView. With empty text it rebuilds
 * Ent_ObsColGrpHostListData through getGroups2 and redraws on a new STA thread.
 * UpdateOptimizedSerachList is a separate pass that matches hosts in CompleteHostList and hands
 * them to DisplayFinalSearchList. Ent_ObsColGrpHostListData, GroupNamesList and Searchtext are
 * shared window state written here.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ObriTo
{
    public partial class CalvaBexSuit : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Builds one group node for each key in the dictionary that the selected Get*GroupsInfo
        /// call returns for the lowercased pattern, and adds group names to GroupNamesList without
        /// duplicates. The "Default" key gets a fixed node only when it has hosts. Any other key is
        /// kept only if lstGroupNameID has a matching team_id.
        /// </summary>
        private List<GroupListDataModel> SearchOpt(string SearchPattern)
        {
            List<GroupListDataModel> ObsColGrpHostListData = new List<GroupListDataModel>();
            Dictionary<string, List<GroupListDataModel>> GroupNameAndItsHosts = new Dictionary<string, List<GroupListDataModel>>();

            // The setting is read once here, so a value other than "0" to "3", or a missing one,
            // takes the default case and is logged.
            string strList = ini.Read("List", "General Settings");
            switch (strList)
            {
                case "3":
                    GroupNameAndItsHosts = GetOfflineGroupsInfo(SearchPattern.ToLower());
                    break;
                case "1":
                    GroupNameAndItsHosts = GetOnlineGroupsInfo(SearchPattern.ToLower());
                    break;
                case "2":
                    GroupNameAndItsHosts = GetInsessionGroupsInfo(SearchPattern.ToLower());
                    break;
                case "0":
                    GroupNameAndItsHosts = GetAllGroupsInfo(SearchPattern.ToLower());
                    break;
                default:
                    GroupNameAndItsHosts = GetAllGroupsInfo(SearchPattern.ToLower());
                    RPCSuiteLog.WriteLogFile("GetAllGroupsInfo - search default");
                    break;
			}
            RPCSuiteLog.WriteLogFile("GetAllGroupsInfo - search");
            foreach (KeyValuePair<string, List<GroupListDataModel>> groupEntry in GroupNameAndItsHosts)
            {
                // The "Default" group has no entry in lstGroupNameID, so its node is built by hand
                // with Groupinfonumber -1 and the edit button hidden.
                if (groupEntry.Key == "Default")
                {
                    // The name is recorded even when the group is empty and gets no node below.
                    if (!GroupNamesList.Contains("Default"))
                    {
                        GroupNamesList.Add("Default");
                    }
                    if (groupEntry.Value.Count != 0)
                    {
                        GroupListDataModel groupdata = new GroupListDataModel
                        {
                            group_name = "Default",
                            GroupFontSize = 14,
                            EditButtonVisibility = Visibility.Collapsed,
                            IsGroup = true,
                            Groupinfonumber = -1
                        };

                        groupdata.Children = new ObservableCollection<GroupListDataModel>(groupEntry.Value);
                        // A host counts as this computer when its ConnectionStatus contains that
                        // phrase. For example, 3 children with one such host give " (3, your
                        // computer is in this group)".
                        if (groupdata.Children.Where(x => x.ConnectionStatus.Contains("You’re on this computer")).ToList().Count > 0)
                        {
                            if (groupdata.Children.Count > 0)
                            {
                                groupdata.HostListCount = " (" + groupdata.Children.Count.ToString() + ", your computer is in this group)";
                            }
                        }
                        else
                        {
                            if (groupdata.Children.Count > 0)
                            {
                                groupdata.HostListCount = " (" + groupdata.Children.Count.ToString() + ")";
                            }
                        }
                        ObsColGrpHostListData.Add(groupdata);
                    }
                }
                else
                {
                    // Keys are matched to team_id ignoring case; a key with no match yields no
                    // node, and its hosts are left out of the result.
                    GroupNameID chk = lstGroupNameID.Where(x => x.team_id.ToLower() == groupEntry.Key.ToLower()).FirstOrDefault();
                    if (chk != null)
                    {
                        GroupListDataModel groupdata = new GroupListDataModel();
                        groupdata.group_name = chk.team_name;

                            // The key is parsed as an integer, so a key that is not numeric makes
                            // Convert.ToInt32 throw a FormatException.
                            groupdata.Groupinfonumber = Convert.ToInt32(groupEntry.Key.ToLower());
                        
                        if(!GroupNamesList.Contains(groupdata.group_name))
                        {
                            GroupNamesList.Add(groupdata.group_name);
                        }
                        groupdata.IsGroup = true;
                        // Unlike "Default", a named group is added even with no children;
                        // HostListCount is then left unset.
                        groupdata.Children = new ObservableCollection<GroupListDataModel>(groupEntry.Value);
                        if (groupdata.Children.Where(x => x.ConnectionStatus.Contains("You’re on this computer")).ToList().Count > 0)
                        {
                            if (groupdata.Children.Count > 0)
                            {
                                groupdata.HostListCount = " (" + groupdata.Children.Count.ToString() + ", your computer is in this group)";
                            }
                        }
                        else
                        {
                            if (groupdata.Children.Count > 0)
                            {
                                // For example, 5 children, none of them this computer, give "
                                // (5)".
                                groupdata.HostListCount = " (" + groupdata.Children.Count.ToString() + ")";
                            }
                        }
                        ObsColGrpHostListData.Add(groupdata);
                    }
                }
            }
            return ObsColGrpHostListData;
        }

        /// <summary>
        /// Runs on every text change. It first resets the right-hand panels to the logged-in view,
        /// then either shows search results or restores the normal list for the current "List"
        /// setting. IsSearchActive ends up false on both paths.
        /// </summary>
        private void treeSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A null sender only marks the event handled; the method still goes on.
            if (sender == null)
            {
                e.Handled = true;


            }
            bool flag = false;
            // Clears the expanded-group marker and the box's Tag, so no earlier group state
            // carries into the new result.
            ExpandGroupName = string.Empty;

            treeSearchBox.Tag = string.Empty;

            ProvideInstantAccessGrid.Visibility = Visibility.Collapsed;
            AccessRemoteComputerGrid.Visibility = Visibility.Collapsed;

            ConfigureRemoteAccess.Visibility = Visibility.Collapsed;
            EnterPriseConfigureRemoteAccess.Visibility = Visibility.Collapsed;

            PreferenceGrid.Visibility = Visibility.Collapsed;
            FeedbackGrid.Visibility = Visibility.Collapsed;

            LoggedInGrid.Visibility = Visibility.Visible;

            // Text that is only whitespace counts as empty and takes the restore path.
            if (!string.IsNullOrEmpty(treeSearchBox.Text.Trim()))
            {
                flag = true;
                SearchCloseImage.Visibility = Visibility.Visible;
                Search.Visibility = Visibility.Collapsed;

                // Searchtext is trimmed and lowercased. The group-name filter below and SearchOpt
                // both compare against this form.
                Searchtext = treeSearchBox.Text.Trim().ToLower();
                //search start
                flag = false;

                // Matches group names only, skipping "Recently Accessed" and groups with a null
                // name, so those groups never appear through a name match.
                ObservableCollection<GroupListDataModel> obs = new ObservableCollection<GroupListDataModel>(OriginalObsColGrpHostListData.Where(
                    GLdataModelColl => GLdataModelColl.group_name != "Recently Accessed" && GLdataModelColl.group_name != null &&
                    GLdataModelColl.group_name.ToLower().Contains(Searchtext)));
                if (flag)
                {
                    return;
                }
                // Both sets use GroupCompare for equality. The union yields FirstLst's items
                // first, then the items from SecondLst that GroupCompare does not judge equal to
                // one already yielded.
                HashSet<GroupListDataModel> FirstLst = new HashSet<GroupListDataModel>(obs, new GroupCompare());
                HashSet<GroupListDataModel> SecondLst = new HashSet<GroupListDataModel>(SearchOpt(Searchtext), new GroupCompare());

                IEnumerable<GroupListDataModel> mergedFinalList = FirstLst.Union(SecondLst, new GroupCompare());
                //"SecondLst" contains the group data matched for the entered search text..

                if (!flag)
                {
                    Ent_ObsColGrpHostListData = new List<GroupListDataModel>(mergedFinalList);
                    // With no matches, the flat list area is shown with the empty-list placeholder
                    // and "No Results" in place of the group view.
                    if (Ent_ObsColGrpHostListData.Count == 0)
                    {
                        EmptyList.Visibility = Visibility.Visible;
                        HostListView.Visibility = Visibility.Collapsed;
                        GroupHostListView.Visibility = Visibility.Collapsed;

                        ListGrid.Visibility = Visibility.Visible;
                        GroupGrid.Visibility = Visibility.Collapsed;

                        NoListContent = "No Results";
                    }
                    else
                    {
                        // Moves the first "Default" group to the front. For example, [A, Default,
                        // B] becomes [Default, A, B].
                        var kk = Enumerable.ToList(Enumerable.Where(Ent_ObsColGrpHostListData, x => x.group_name == "Default"));
                        if (kk.Count > 0)
                        {
                            if (Ent_ObsColGrpHostListData.Contains(kk[0]))
                            {
                                Ent_ObsColGrpHostListData.Remove(kk[0]);
                            }
                            Ent_ObsColGrpHostListData.Insert(0, kk[0]);
                        }
                        EmptyList.Visibility = Visibility.Collapsed;
                        HostListView.Visibility = Visibility.Collapsed;
                        GroupHostListView.Visibility = Visibility.Visible;

                        ListGrid.Visibility = Visibility.Collapsed;
                        GroupGrid.Visibility = Visibility.Visible;
                        GroupHostListView.ItemsSource = Ent_ObsColGrpHostListData;
                    }
                    // Every result group is opened, and the toggle icon and tooltip are set to
                    // "collapse" so they agree with that state.
                    Enumerable.ToList(Ent_ObsColGrpHostListData).ForEach(x => { x.IsExpanded = true; });
                    ExpandCollapseIcon.Source = new BitmapImage(new Uri("/Resources/collapse-icon.png", UriKind.Relative));
                    ExpandCollapseIcon.ToolTip = "Collapse all groups";
                }
                else
                {
                    return;
                }
                // Refresh makes the view redraw items whose IsExpanded changed, even though the
                // ItemsSource reference may be unchanged.
                GroupHostListView.Items.Refresh();

            }
            else
            {
                IsSearchActive = false;
                // The free users' flat list is bound again for the current view; the search showed
                // them the group view as well, so it is redrawn below for every user.
                if (App.IsUser && IsFreeUser())
                {
                    // The setting picks which prebuilt host list the free user's flat view binds
                    // to; any other value leaves the current ItemsSource in place.
                    if (ini.Read("List", "General Settings") == "0")
                    {
                        HostListView.ItemsSource = CompleteHostList;
                    }
                    else if (ini.Read("List", "General Settings") == "1")
                    {
                        HostListView.ItemsSource = OnlineList;
                    }
                    else if (ini.Read("List", "General Settings") == "2")
                    {
                        HostListView.ItemsSource = InsessionList;
                    }
                    else if (ini.Read("List", "General Settings") == "3")
                    {
                        HostListView.ItemsSource = OfflineList;
                    }
                }
                // Resets the app-wide expand flags only when the view named "Always-ON Remote
                // Access" is selected.
                if (SelectedListName.Text == "Always-ON Remote Access")
                {
                    App.IfGroupIsExpanded = false;
                    App.IfExpandCollapseClick = false;
                }

                SearchCloseImage.Visibility = Visibility.Collapsed;
                Search.Visibility = Visibility.Visible;
                Searchtext = string.Empty;

                if (ini.Read("List", "General Settings") == "0")
                {
                    // Rebuilds the group list with an empty search, then draws it through
                    // DisplayUIThread on a new thread. The thread is set to STA because WPF
                    // objects need a single-threaded apartment. The rebuild runs on the calling
                    // thread before the new thread starts, so the new thread sees the list already
                    // assigned.
                    Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext,"");
                    Thread thread = new Thread(() =>
                    { DisplayUIThread("Always-ON Remote Access"); }
                       );
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                }
                else if (ini.Read("List", "General Settings") == "1")
                {
                    Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, "1");
                    Thread thread = new Thread(() =>
                    { DisplayUIThread("Online Computers"); }
                       );
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                }
                else if (ini.Read("List", "General Settings") == "2")
                {
                    Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext,"2");
                    Thread thread = new Thread(() =>
                    { DisplayUIThread("In Session Computers"); }
                       );
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                }
                else if (ini.Read("List", "General Settings") == "3")
                {
                    // For list value "3" the filter argument passed here is "0".
                    Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext,"0");
                    Thread thread = new Thread(() =>
                    { DisplayUIThread("Offline Computers"); }
                       );
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                }
                // Only the filtered views have every group opened again; the all-computers view
                // keeps its current expand state.
                if (ini.Read("List", "General Settings") != "0")
                {
                    Enumerable.ToList(Ent_ObsColGrpHostListData).ForEach(x => { x.IsExpanded = true; });
                    ExpandCollapseIcon.Source = new BitmapImage(new Uri("/Resources/collapse-icon.png", UriKind.Relative));
                    ExpandCollapseIcon.ToolTip = "Collapse all groups";
                }
                // Runs last, after the group list has been reassigned above.
                ExpandRecentlyAccessdGroup();
            }
            IsSearchActive = false;

        }
        /// <summary>
        /// Searches hosts and groups by the box's text as typed. Unlike the handler above, it does
        /// not trim the text; only case is ignored. Results go to DisplayFinalSearchList, or the
        /// empty-result view is shown.
        /// </summary>
        private void UpdateOptimizedSerachList()
        {

            var searchText = treeSearchBox.Text;

            FinalCollection = OriginalObsColGrpHostListData;
            // Group names are matched against the whole OriginalObsColGrpHostListData, skipping
            // groups with a null name; "Recently Accessed" is not excluded here.
            var SerachGrpInfo = Enumerable.ToList(Enumerable.Where(Enumerable.ToList(FinalCollection),
                x => x.group_name != null && x.group_name.ToLower().Contains(searchText.ToLower())));

            List<GroupListDataModel> SearchHostInfo = new List<GroupListDataModel>();
            List<GroupListDataModel> CollectionStatus = new List<GroupListDataModel>();
            // A host matches if its MachineName, MachineName20 or DisplayState contains the text,
            // ignoring case. A null value in any of these would throw.
            CollectionStatus = Enumerable.ToList(Enumerable.Where(CompleteHostList, a => a.MachineName.ToLower().Contains(searchText.ToLower())
            || a.MachineName20.ToLower().Contains(searchText.ToLower()) || a.DisplayState.ToLower().Contains(searchText.ToLower())));

            // Narrows the matched hosts by MachineStatus: list "1" keeps status 1, "2" keeps 2,
            // "3" keeps 0; "0" and any other value keep them all.
            switch (ini.Read("List", "General Settings"))
            {
                case "0":
                default:
                    SearchHostInfo.AddRange(CollectionStatus);
                    break;
                case "1":
                    SearchHostInfo = Enumerable.ToList(Enumerable.Where(CollectionStatus, x => x.MachineStatus == 1));
                    break;
                case "2":
                    SearchHostInfo = Enumerable.ToList(Enumerable.Where(CollectionStatus, x => x.MachineStatus == 2));
                    break;
                case "3":
                    SearchHostInfo = Enumerable.ToList(Enumerable.Where(CollectionStatus, x => x.MachineStatus == 0));
                    break;
            }

            // One match of either kind is enough to show results; the matched groups go along with
            // the hosts, and the second argument is false.
            if (SearchHostInfo.Count > 0 || SerachGrpInfo.Count > 0)
            {
                DisplayFinalSearchList(SearchHostInfo, false, searchText,SerachGrpInfo);
            }
            else
            {
                // The no-result state hides both list views and the setup, preference, feedback
                // and configure panels, and shows the empty flat list with "No Results".
                HostListView.Visibility = Visibility.Collapsed;
                GroupHostListView.Visibility = Visibility.Collapsed;
                EmptyList.Visibility = Visibility.Visible;
                LoggedInGrid.Visibility = Visibility.Visible;


                ProvideInstantAccessGrid.Visibility = Visibility.Collapsed;
                AccessRemoteComputerGrid.Visibility = Visibility.Collapsed;


                GroupGrid.Visibility = Visibility.Collapsed;
                SetupUAccessForNoHostGroup.Visibility = Visibility.Collapsed;
                ListGrid.Visibility = Visibility.Visible;
                SetupUAccessForNoHost.Visibility = Visibility.Collapsed;

                PreferenceGrid.Visibility = Visibility.Collapsed;
                FeedbackGrid.Visibility = Visibility.Collapsed;

                ConfigureRemoteAccess.Visibility = Visibility.Collapsed;
                EnterPriseConfigureRemoteAccess.Visibility = Visibility.Collapsed;

                NoListContent = "No Results";

                // ShowConfigureNowGrid runs after the panels above have been set.
                ShowConfigureNowGrid();
            }

        }
    }
}
