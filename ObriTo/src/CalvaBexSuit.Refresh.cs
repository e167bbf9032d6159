using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ObriTo.Common;

namespace ObriTo
{
    /// <summary>
    /// Refresh of the computer list: the group rows built from the host lists (getGroups2), the
    /// search helpers, the .rpc cache update, the periodic refresh and the update check at start.
    /// </summary>
    public partial class CalvaBexSuit
    {
        /// <summary>Name of the built-in group that lists the computers used last.</summary>
        private const string RecentlyAccessedGroupName = "Recently Accessed";

        /// <summary>How often the list is fetched again while nothing else refreshes it.</summary>
        private static readonly TimeSpan PeriodicRefreshInterval = TimeSpan.FromMinutes(5);

        /// <summary>Every group with all its computers (no status filter, no search); the source of group-name search.</summary>
        public List<GroupListDataModel> OriginalObsColGrpHostListData = new List<GroupListDataModel>();

        /// <summary>The group rows a search starts from.</summary>
        public List<GroupListDataModel> FinalCollection = new List<GroupListDataModel>();

        /// <summary>Set while a refresh runs; the named-event refreshes skip their turn meanwhile.</summary>
        public bool preventDoubleRefresh = false;

        /// <summary>Set while the list must not be redrawn by the named-event refreshes.</summary>
        public bool IgnoreAutoRefresh = false;

        /// <summary>Set while a host row is opened for connecting (key box shown); refreshes wait.</summary>
        public bool OnlineGridExpanded = false;

        /// <summary>True until the "Recently Accessed" group has been opened once.</summary>
        private bool isExpandFirstTime = true;

        public bool HandleRequestToBringIntoView = false;

        // Working copies of the host lists used by the search.
        private List<GroupListDataModel> tempCompleteList = new List<GroupListDataModel>();
        private List<GroupListDataModel> tempOnlineList = new List<GroupListDataModel>();
        private List<GroupListDataModel> tempInsessionList = new List<GroupListDataModel>();
        private List<GroupListDataModel> tempOfflineList = new List<GroupListDataModel>();
        private bool isSearch = false;
        private string ExpandGroupName = string.Empty;

        // Stamps of the last two clicks (CalcualteTime).
        private bool Istimevalid = false;
        private DateTime _time1 = DateTime.Now;
        private DateTime _time2 = DateTime.Now;

        /// <summary>The sticky note of the session on this computer, while one is open.</summary>
        public StickyNote stickyNote;

        /// <summary>The toast of the session on this computer, while one is open.</summary>
        public ToastPopUp_New BallonPopUp;

        /// <summary>Hides the "Unable to connect" / "No Internet" line 7 seconds after it shows.</summary>
        public DispatcherTimer timerViewerClose;

        private DispatcherTimer periodicRefreshTimer;

        /// <summary>
        /// Started from the constructor: the periodic list refresh and, on a worker thread, the
        /// check for a newer version.
        /// </summary>
        private void StartRefreshJobs()
        {
            periodicRefreshTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher);
            periodicRefreshTimer.Interval = PeriodicRefreshInterval;
            periodicRefreshTimer.Tick += PeriodicRefreshTimer_Tick;
            periodicRefreshTimer.Start();

            Thread updateCheckThread = new Thread(CheckForUpdateVersion);
            updateCheckThread.IsBackground = true;
            updateCheckThread.Start();
        }

        /// <summary>
        /// Refreshes the list from the server once a login has shown it, unless a refresh is
        /// already running or the user is busy with a row (key prompt open, connection being set
        /// up).
        /// </summary>
        private void PeriodicRefreshTimer_Tick(object sender, EventArgs e)
        {
            if (m_rpcViewer == null || !ViewerLoggedIn || preventDoubleRefresh || IgnoreAutoRefresh || OnlineGridExpanded || updatingConnectionStatus)
            {
                return;
            }
            ManualRefresh();
        }

        /// <summary>The refresh icon above the list: fetch the list again now.</summary>
        private void RefreshIcon_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DoRefresh();
        }

        // The view menu: which computers the list shows. The choice is kept in
        // [General Settings] List ("0" all, "1" online, "2" in session, "3" offline).
        private void AllComputerList_Click(object sender, RoutedEventArgs e)
        {
            ShowComputerList("0", "", "Always-ON Remote Access");
        }

        private void OnlineComputerList_Click(object sender, RoutedEventArgs e)
        {
            ShowComputerList("1", "1", "Online Computers");
        }

        private void InsessionComputerList_Click(object sender, RoutedEventArgs e)
        {
            ShowComputerList("2", "2", "In Session Computers");
        }

        private void OfflineComputerList_Click(object sender, RoutedEventArgs e)
        {
            ShowComputerList("3", "0", "Offline Computers");
        }

        /// <summary>
        /// Stores the chosen view and redraws the list for it: the groups with the computers in
        /// that state (all groups open in the filtered views), or, while a search is typed, the
        /// search results within that state. An empty view shows its "No computers" text.
        /// </summary>
        private void ShowComputerList(string listSetting, string statusFilter, string title)
        {
            try
            {
                BackFromPreference_Click(null, null);
                ini.Write("List", listSetting, "General Settings");
                if (!string.IsNullOrEmpty(treeSearchBox.Text.Trim()))
                {
                    SelectedListName.Text = title;
                    UpdateOptimizedSerachList();
                    return;
                }
                Ent_ObsColGrpHostListData = getGroups2(lstGroupNameID, Searchtext, statusFilter);
                if (listSetting != "0")
                {
                    Ent_ObsColGrpHostListData.ForEach(x => x.IsExpanded = true);
                }
                DisplayUIThread(title);
                if (listSetting == "0")
                {
                    ExpandRecentlyAccessdGroup();
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ ShowComputerList [" + ex.ToString() + "]");
            }
        }

        /// <summary>Hides the connection error line and stops its timer.</summary>
        private void Timer_TickViewerClose(object sender, EventArgs e)
        {
            if (timerViewerClose != null)
            {
                timerViewerClose.Stop();
                timerViewerClose.Tick -= Timer_TickViewerClose;
            }
            ViewerUnableToConnect.Visibility = Visibility.Collapsed;
            ViewerUnableToConnect.Text = string.Empty;
        }

        /// <summary>
        /// Group rows for the view: every group of <paramref name="groups"/> with its computers in
        /// Children, taken from the list the status filter names ("" all, "1" online, "2" in session,
        /// "0" offline) and, with a search text, only the computers whose name contains it. Computers
        /// with no group or an unknown one go to "Default". The all view without search also shows
        /// empty groups and, first, "Recently Accessed". Open groups stay open.
        /// </summary>
        public List<GroupListDataModel> getGroups2(List<GroupNameID> groups, string searchText, string statusFilter)
        {
            List<GroupListDataModel> hosts;
            switch (statusFilter)
            {
                case "1":
                    hosts = OnlineList;
                    break;
                case "2":
                    hosts = InsessionList;
                    break;
                case "0":
                    hosts = OfflineList;
                    break;
                default:
                    hosts = CompleteHostList;
                    break;
            }
            bool fullView = string.IsNullOrEmpty(statusFilter) && string.IsNullOrEmpty(searchText);

            HashSet<string> openGroups = new HashSet<string>((Ent_ObsColGrpHostListData ?? new List<GroupListDataModel>())
                .Where(x => x.IsExpanded && x.group_name != null).Select(x => x.group_name));

            List<GroupListDataModel> rows = BuildGroupRows(groups, hosts, searchText, fullView);
            if (fullView)
            {
                GroupListDataModel recent = BuildRecentlyAccessedGroup(hosts);
                if (recent != null)
                {
                    rows.Insert(0, recent);
                }
            }
            foreach (GroupListDataModel row in rows)
            {
                row.IsExpanded = App.IfGroupIsExpanded || openGroups.Contains(row.group_name);
            }

            OriginalObsColGrpHostListData = BuildGroupRows(groups, CompleteHostList, string.Empty, true);
            return rows;
        }

        /// <summary>Every group with all its computers, as the search starts from it.</summary>
        private List<GroupListDataModel> GetCompleteObs()
        {
            OriginalObsColGrpHostListData = BuildGroupRows(lstGroupNameID, CompleteHostList, string.Empty, true);
            return OriginalObsColGrpHostListData;
        }

        /// <summary>
        /// One group row per named group (in the order of <paramref name="groups"/>) and "Default"
        /// last, each holding the matching computers. Empty named groups are kept only when
        /// <paramref name="keepEmptyGroups"/> is set; an empty "Default" never shows.
        /// </summary>
        private List<GroupListDataModel> BuildGroupRows(List<GroupNameID> groups, List<GroupListDataModel> hosts, string searchText, bool keepEmptyGroups)
        {
            List<GroupNameID> knownGroups = groups ?? new List<GroupNameID>();
            string pattern = (searchText ?? string.Empty).Trim().ToLower();
            List<GroupListDataModel> matching = (hosts ?? new List<GroupListDataModel>())
                .Where(x => x != null && (pattern.Length == 0 || (x.MachineName ?? string.Empty).ToLower().Contains(pattern)))
                .ToList();

            List<GroupListDataModel> rows = new List<GroupListDataModel>();
            HashSet<GroupListDataModel> placed = new HashSet<GroupListDataModel>();
            foreach (GroupNameID group in knownGroups)
            {
                if (group == null || string.IsNullOrEmpty(group.team_id))
                {
                    continue;
                }
                List<GroupListDataModel> children = matching
                    .Where(x => string.Equals((x.group_info ?? string.Empty).Trim(), group.team_id.Trim(), StringComparison.OrdinalIgnoreCase))
                    .ToList();
                children.ForEach(x => placed.Add(x));
                if (children.Count == 0 && !keepEmptyGroups)
                {
                    continue;
                }
                long groupNumber = 0;
                long.TryParse(group.team_id.Trim(), out groupNumber);
                GroupListDataModel row = NewGroupRow(group.team_name, groupNumber, children);
                rows.Add(row);
            }

            List<GroupListDataModel> defaultChildren = matching.Where(x => !placed.Contains(x)).ToList();
            if (defaultChildren.Count > 0)
            {
                GroupListDataModel row = NewGroupRow("Default", -1, defaultChildren);
                row.EditButtonVisibility = Visibility.Collapsed;
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>A group row with its computers and the count label the view shows after the name.</summary>
        private static GroupListDataModel NewGroupRow(string name, long groupNumber, List<GroupListDataModel> children)
        {
            GroupListDataModel row = new GroupListDataModel();
            row.group_name = name;
            row.IsGroup = true;
            row.GroupFontSize = 14;
            row.Groupinfonumber = groupNumber;
            children.ForEach(x => x.CurrentGroupName = name);
            row.Children = new ObservableCollection<GroupListDataModel>(children);
            if (children.Count > 0)
            {
                bool selfInGroup = children.Any(x => (x.ConnectionStatus ?? string.Empty).Contains("You’re on this computer"));
                row.HostListCount = selfInGroup
                    ? " (" + children.Count + ", your computer is in this group)"
                    : " (" + children.Count + ")";
            }
            return row;
        }

        /// <summary>
        /// "Recently Accessed": copies of the computers with a last-session time, newest first, as
        /// many as the plan shows (GetGroupDisplayCount). Null when none was used yet.
        /// </summary>
        private GroupListDataModel BuildRecentlyAccessedGroup(List<GroupListDataModel> hosts)
        {
            List<GroupListDataModel> recent = (hosts ?? new List<GroupListDataModel>())
                .Where(x => x != null && x.HostRecentAccessTime > DateTime.MinValue)
                .OrderByDescending(x => x.HostRecentAccessTime)
                .Take(GetGroupDisplayCount())
                .Select(CopyHostRow)
                .ToList();
            if (recent.Count == 0)
            {
                return null;
            }
            GroupListDataModel row = NewGroupRow(RecentlyAccessedGroupName, -2, recent);
            row.EditButtonVisibility = Visibility.Collapsed;
            return row;
        }

        /// <summary>A separate row object with the same values, for a computer shown in a second group.</summary>
        private static GroupListDataModel CopyHostRow(GroupListDataModel source)
        {
            GroupListDataModel copy = new GroupListDataModel();
            foreach (PropertyInfo property in typeof(GroupListDataModel).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                {
                    property.SetValue(copy, property.GetValue(source));
                }
            }
            return copy;
        }

        /// <summary>Opens "Recently Accessed" the first time the groups show, unless the user has used expand/collapse all.</summary>
        private void ExpandRecentlyAccessdGroup()
        {
            if (App.IsShowRecentlyAlways == 1)
            {
                isExpandFirstTime = false;
                return;
            }
            GroupListDataModel recent = (Ent_ObsColGrpHostListData ?? new List<GroupListDataModel>())
                .FirstOrDefault(x => x.group_name == RecentlyAccessedGroupName);
            if (recent != null)
            {
                recent.IsExpanded = true;
                isExpandFirstTime = false;
            }
        }

        // The search by status view: matching computers (name contains the lower-case pattern),
        // keyed "Default" for computers with no group, else by their group id.
        private Dictionary<string, List<GroupListDataModel>> GetAllGroupsInfo(string pattern)
        {
            return GroupHostsByGroup(CompleteHostList, pattern);
        }

        private Dictionary<string, List<GroupListDataModel>> GetOnlineGroupsInfo(string pattern)
        {
            return GroupHostsByGroup(OnlineList, pattern);
        }

        private Dictionary<string, List<GroupListDataModel>> GetInsessionGroupsInfo(string pattern)
        {
            return GroupHostsByGroup(InsessionList, pattern);
        }

        private Dictionary<string, List<GroupListDataModel>> GetOfflineGroupsInfo(string pattern)
        {
            return GroupHostsByGroup(OfflineList, pattern);
        }

        private static Dictionary<string, List<GroupListDataModel>> GroupHostsByGroup(List<GroupListDataModel> hosts, string pattern)
        {
            Dictionary<string, List<GroupListDataModel>> result = new Dictionary<string, List<GroupListDataModel>>();
            foreach (GroupListDataModel host in hosts ?? new List<GroupListDataModel>())
            {
                if (host == null || !(host.MachineName ?? string.Empty).ToLower().Contains(pattern ?? string.Empty))
                {
                    continue;
                }
                string groupId = (host.group_info ?? string.Empty).Trim();
                string key = (groupId.Length == 0 || groupId == "-1") ? "Default" : groupId;
                List<GroupListDataModel> list;
                if (!result.TryGetValue(key, out list))
                {
                    list = new List<GroupListDataModel>();
                    result.Add(key, list);
                }
                list.Add(host);
            }
            return result;
        }

        /// <summary>
        /// Shows the result of a search over the cached lists: for a free user the matching
        /// computers as a flat list; otherwise their groups, together with the groups whose name
        /// matched, "Default" first. Unless keepExpandState is set every result group is opened.
        /// </summary>
        private void DisplayFinalSearchList(List<GroupListDataModel> hosts, bool keepExpandState, string searchText, List<GroupListDataModel> groups)
        {
            if (App.IsUser && IsFreeUser())
            {
                ShowUIView("1", hosts);
                return;
            }

            List<GroupListDataModel> rows = BuildGroupRows(lstGroupNameID, hosts, string.Empty, false);
            GroupCompare sameGroup = new GroupCompare();
            foreach (GroupListDataModel group in groups ?? new List<GroupListDataModel>())
            {
                if (group.group_name != RecentlyAccessedGroupName && !rows.Contains(group, sameGroup))
                {
                    rows.Add(group);
                }
            }
            GroupListDataModel defaultGroup = rows.FirstOrDefault(x => x.group_name == "Default");
            if (defaultGroup != null)
            {
                rows.Remove(defaultGroup);
                rows.Insert(0, defaultGroup);
            }
            if (!keepExpandState)
            {
                rows.ForEach(x => x.IsExpanded = true);
            }

            Ent_ObsColGrpHostListData = rows;
            EmptyList.Visibility = Visibility.Collapsed;
            HostListView.Visibility = Visibility.Collapsed;
            ListGrid.Visibility = Visibility.Collapsed;
            GroupGrid.Visibility = Visibility.Visible;
            GroupHostListView.Visibility = Visibility.Visible;
            GroupHostListView.ItemsSource = Ent_ObsColGrpHostListData;
            GroupHostListView.Items.Refresh();
        }

        /// <summary>The account's plan ("free", "team", "enterprise", ...), lower case.</summary>
        private string GetUserPlanTye()
        {
            string plan = ini.Read("plan_desc", ini.Read("Username", "DesktopIconClick"));
            if (string.IsNullOrEmpty(plan))
            {
                plan = App.UserTypePlanDescription ?? string.Empty;
            }
            return plan.Trim().ToLower();
        }

        /// <summary>
        /// Writes one host of an incremental update into the cached full list (the .rpc file):
        /// the entry with the same machine_id (else host_name) gets the new values, or the host is
        /// added. A file that holds a status word instead of a list is left alone.
        /// </summary>
        private void ModifyData(HostDetail detail, string rpcFilePath)
        {
            try
            {
                lock (CommonUtilityFunctions._lockObject)
                {
                    if (detail == null || !File.Exists(rpcFilePath))
                    {
                        return;
                    }
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    js.MaxJsonLength = Int32.MaxValue;
                    Dictionary<string, object> root = js.DeserializeObject(File.ReadAllText(rpcFilePath)) as Dictionary<string, object>;
                    if (root == null)
                    {
                        return;
                    }
                    string listKey = root.Keys.FirstOrDefault(k => k.ToLower() == "host_details") ?? "host_details";
                    object listValue;
                    root.TryGetValue(listKey, out listValue);
                    List<object> hostEntries = (listValue as object[])?.ToList() ?? new List<object>();

                    Dictionary<string, object> entry = hostEntries.OfType<Dictionary<string, object>>().FirstOrDefault(h =>
                        !string.IsNullOrEmpty(detail.machine_id)
                            ? string.Equals(EntryValue(h, "machine_id"), detail.machine_id, StringComparison.OrdinalIgnoreCase)
                            : string.Equals(EntryValue(h, "host_name"), detail.host_name, StringComparison.Ordinal));
                    if (entry == null)
                    {
                        entry = new Dictionary<string, object>();
                        hostEntries.Add(entry);
                    }
                    foreach (PropertyInfo property in typeof(HostDetail).GetProperties())
                    {
                        string value = property.GetValue(detail) as string;
                        if (value != null)
                        {
                            entry[property.Name] = value;
                        }
                    }
                    root[listKey] = hostEntries.ToArray();
                    File.WriteAllText(rpcFilePath, js.Serialize(root));
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ ModifyData [" + ex.Message + "]");
            }
        }

        private static string EntryValue(Dictionary<string, object> entry, string key)
        {
            object value;
            return entry.TryGetValue(key, out value) && value != null ? value.ToString() : string.Empty;
        }

        // Session times of the host list, as RPCViewer reads them.
        private string GetFormattedDateTime(string dateTimeString)
        {
            return m_rpcViewer.GetFormattedDateTime(dateTimeString ?? string.Empty);
        }

        private DateTime GetDateFormateForHRATime(string recentAccessTime)
        {
            return m_rpcViewer.GetDateFormateForHRATime(recentAccessTime ?? string.Empty);
        }

        /// <summary>The icon of a computer of the given type in the given state.</summary>
        public string GetMachineIcon(int machineType, HostNameType state)
        {
            switch (state)
            {
                case HostNameType.HostOnline:
                    return GetMachineIcon(machineType, 1);
                case HostNameType.HostInSession:
                    return GetMachineIcon(machineType, 2);
                default:
                    return GetMachineIcon(machineType, 3);
            }
        }

        /// <summary>A host name as a toast shows it: over 10 characters, the first 9 and "...".</summary>
        private static string ShortHostNameForToast(string hostName)
        {
            string name = hostName ?? string.Empty;
            return name.Length > 10 ? name.Substring(0, 9) + "..." : name;
        }

        /// <summary>
        /// Compares two dotted versions part by part as numbers ("7.5.1" is newer than "7.4.10");
        /// a missing part counts as 0. Returns 1 when the first is newer, -1 when older, else 0.
        /// </summary>
        private static int CompareDottedVersions(string first, string second)
        {
            long[] a = first.Split('.').Select(p => Convert.ToInt64(p.Trim())).ToArray();
            long[] b = second.Split('.').Select(p => Convert.ToInt64(p.Trim())).ToArray();
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                long x = i < a.Length ? a[i] : 0;
                long y = i < b.Length ? b[i] : 0;
                if (x != y)
                {
                    return x > y ? 1 : -1;
                }
            }
            return 0;
        }
    }
}
