/*
 * Holds the bindable state of one row of the computer list, which is either a group whose
 * computers sit in Children or a single computer. Each property is a private field plus a public
 * property whose setter stores the value and then calls OnPropertyChanged with that property's
 * name, so any bound view re-reads it. Strings start as string.Empty, except group_name, which
 * starts null. Visibility values start Collapsed, and Children starts as an empty collection.
 * GroupCompare reads Groupinfonumber and group_name to treat two rows as the same group.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace ObriTo.Models
{
    /// <summary>
    /// One row of the computer list: a group (with its computers in Children) or a computer.
    /// The view binds these properties, and rows change while shown, so every change is announced.
    /// </summary>
    public class GroupListDataModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised after every property assignment, with the name passed by OnPropertyChanged. While
        /// nobody has subscribed the event is null and nothing is raised.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Starts as string.Empty rather than null, so a binding or a string call made before any
        /// assignment gets empty text. Every string field below does the same, except _group_name.
        /// </summary>
        private string _allowPasswordChange = string.Empty;
        public string AllowPasswordChange
        {
            get { return _allowPasswordChange; }
            // The setter stores first and raises second, so a handler that reads the property sees
            // the new value. It raises even when the value is unchanged, since the old value is
            // never compared; every setter in the class works the same way.
            set { _allowPasswordChange = value; OnPropertyChanged(nameof(AllowPasswordChange)); }
        }

        /// <summary>
        /// A bool field starts false until something sets it; the other bool fields below do the
        /// same.
        /// </summary>
        private bool _allowRename;
        public bool AllowRename
        {
            get { return _allowRename; }
            set { _allowRename = value; OnPropertyChanged(nameof(AllowRename)); }
        }

        private string _allowWindowsLogin = string.Empty;
        public string AllowWindowsLogin
        {
            get { return _allowWindowsLogin; }
            set { _allowWindowsLogin = value; OnPropertyChanged(nameof(AllowWindowsLogin)); }
        }

        /// <summary>
        /// ArrowIcon and ArrowToolTip are separate fields, and the visibility of the arrow is held
        /// on its own in ShowArrowIcon, so setting the icon text does not show it.
        /// </summary>
        private string _arrowIcon = string.Empty;
        public string ArrowIcon
        {
            get { return _arrowIcon; }
            set { _arrowIcon = value; OnPropertyChanged(nameof(ArrowIcon)); }
        }

        private string _arrowToolTip = string.Empty;
        public string ArrowToolTip
        {
            get { return _arrowToolTip; }
            set { _arrowToolTip = value; OnPropertyChanged(nameof(ArrowToolTip)); }
        }

        /// <summary>
        /// Only stores text; nothing here makes it visible or ties it to another property.
        /// </summary>
        private string _blockMessage = string.Empty;
        public string BlockMessage
        {
            get { return _blockMessage; }
            set { _blockMessage = value; OnPropertyChanged(nameof(BlockMessage)); }
        }

        /// <summary>
        /// Created empty with the row, so computers can be added to a new group row at once without
        /// a null check. Add and Remove on the ObservableCollection raise the collection's own
        /// change events, which reach the view without this setter running.
        /// </summary>
        private ObservableCollection<GroupListDataModel> _children = new ObservableCollection<GroupListDataModel>();
        public ObservableCollection<GroupListDataModel> Children
        {
            get { return _children; }
            // Replacing the whole collection raises PropertyChanged for Children, so the view
            // rebinds to the new collection and stops following the old one. A null value is
            // stored as given.
            set { _children = value; OnPropertyChanged(nameof(Children)); }
        }

        /// <summary>
        /// Separate from ConnectButtonEnable; setting one does not change the other.
        /// </summary>
        private bool _closeViewerButtonEnable;
        public bool CloseViewerButtonEnable
        {
            get { return _closeViewerButtonEnable; }
            set { _closeViewerButtonEnable = value; OnPropertyChanged(nameof(CloseViewerButtonEnable)); }
        }

        private bool _connectButtonEnable;
        public bool ConnectButtonEnable
        {
            get { return _connectButtonEnable; }
            set { _connectButtonEnable = value; OnPropertyChanged(nameof(ConnectButtonEnable)); }
        }

        /// <summary>
        /// Thickness is a struct, so this is zero on all four sides until set. Bindings must use
        /// the name as written, since nameof passes exactly that spelling.
        /// </summary>
        private Thickness _connectMachineNameMargiin;
        public Thickness ConnectMachineNameMargiin
        {
            get { return _connectMachineNameMargiin; }
            set { _connectMachineNameMargiin = value; OnPropertyChanged(nameof(ConnectMachineNameMargiin)); }
        }

        /// <summary>
        /// The status text and its colour are stored apart, and the colour is a plain string that
        /// the class never checks, so any text is kept as given.
        /// </summary>
        private string _connectionStatus = string.Empty;
        public string ConnectionStatus
        {
            get { return _connectionStatus; }
            set { _connectionStatus = value; OnPropertyChanged(nameof(ConnectionStatus)); }
        }

        private string _connectionStatusColor = string.Empty;
        public string ConnectionStatusColor
        {
            get { return _connectionStatusColor; }
            set { _connectionStatusColor = value; OnPropertyChanged(nameof(ConnectionStatusColor)); }
        }

        /// <summary>
        /// Visibility fields start Collapsed, so an element bound to one takes no layout space
        /// until a caller sets Visible.
        /// </summary>
        private Visibility _contextMenuArrowButton = Visibility.Collapsed;
        public Visibility ContextMenuArrowButton
        {
            get { return _contextMenuArrowButton; }
            set { _contextMenuArrowButton = value; OnPropertyChanged(nameof(ContextMenuArrowButton)); }
        }

        /// <summary>
        /// Kept apart from group_name; assigning one does not update the other.
        /// </summary>
        private string _currentGroupName = string.Empty;
        public string CurrentGroupName
        {
            get { return _currentGroupName; }
            set { _currentGroupName = value; OnPropertyChanged(nameof(CurrentGroupName)); }
        }

        /// <summary>
        /// DisplayState, ShowState and StateColour are three independent fields, so the text,
        /// whether it shows, and its colour must each be set.
        /// </summary>
        private string _displayState = string.Empty;
        public string DisplayState
        {
            get { return _displayState; }
            set { _displayState = value; OnPropertyChanged(nameof(DisplayState)); }
        }

        private Visibility _editButtonVisibility = Visibility.Collapsed;
        public Visibility EditButtonVisibility
        {
            get { return _editButtonVisibility; }
            set { _editButtonVisibility = value; OnPropertyChanged(nameof(EditButtonVisibility)); }
        }

        private string _endSessionIcon = string.Empty;
        public string EndSessionIcon
        {
            get { return _endSessionIcon; }
            set { _endSessionIcon = value; OnPropertyChanged(nameof(EndSessionIcon)); }
        }

        /// <summary>
        /// Setting this text does not make it visible; ShowErrorHostKey controls that separately.
        /// </summary>
        private string _errorHostKey = string.Empty;
        public string ErrorHostKey
        {
            get { return _errorHostKey; }
            set { _errorHostKey = value; OnPropertyChanged(nameof(ErrorHostKey)); }
        }

        private string _gridBgColour = string.Empty;
        public string GridBgColour
        {
            get { return _gridBgColour; }
            set { _gridBgColour = value; OnPropertyChanged(nameof(GridBgColour)); }
        }

        /// <summary>
        /// A double field reads 0 until set, so anything bound to it gets a size of 0 at first.
        /// </summary>
        private double _gridHeight;
        public double GridHeight
        {
            get { return _gridHeight; }
            set { _gridHeight = value; OnPropertyChanged(nameof(GridHeight)); }
        }

        private double _groupFontSize;
        public double GroupFontSize
        {
            get { return _groupFontSize; }
            set { _groupFontSize = value; OnPropertyChanged(nameof(GroupFontSize)); }
        }

        /// <summary>
        /// Part of the group identity. GroupCompare counts two rows as one group when this number
        /// is equal and group_name matches ignoring case. It starts at 0.
        /// </summary>
        private long _groupinfonumber;
        public long Groupinfonumber
        {
            get { return _groupinfonumber; }
            // Changing this number on a row already held in a hash set or dictionary built with
            // GroupCompare changes its hash code, so later lookups can miss the row.
            set { _groupinfonumber = value; OnPropertyChanged(nameof(Groupinfonumber)); }
        }

        private string _hDColour = string.Empty;
        public string HDColour
        {
            get { return _hDColour; }
            set { _hDColour = value; OnPropertyChanged(nameof(HDColour)); }
        }

        private string _hostIPAddress = string.Empty;
        public string HostIPAddress
        {
            get { return _hostIPAddress; }
            set { _hostIPAddress = value; OnPropertyChanged(nameof(HostIPAddress)); }
        }

        private string _hostKey = string.Empty;
        public string HostKey
        {
            get { return _hostKey; }
            set { _hostKey = value; OnPropertyChanged(nameof(HostKey)); }
        }

        /// <summary>
        /// The last-access start and end times are stored as text, while HostRecentAccessTime is a
        /// DateTime, so the three are not converted into one another here.
        /// </summary>
        private string _hostLastAccessEndTime = string.Empty;
        public string HostLastAccessEndTime
        {
            get { return _hostLastAccessEndTime; }
            set { _hostLastAccessEndTime = value; OnPropertyChanged(nameof(HostLastAccessEndTime)); }
        }

        private string _hostLastAccessStartTime = string.Empty;
        public string HostLastAccessStartTime
        {
            get { return _hostLastAccessStartTime; }
            set { _hostLastAccessStartTime = value; OnPropertyChanged(nameof(HostLastAccessStartTime)); }
        }

        /// <summary>
        /// A string that callers set; it is not counted from Children, so adding or removing a
        /// child leaves it unchanged.
        /// </summary>
        private string _hostListCount = string.Empty;
        public string HostListCount
        {
            get { return _hostListCount; }
            set { _hostListCount = value; OnPropertyChanged(nameof(HostListCount)); }
        }

        private string _hostOSDetail = string.Empty;
        public string HostOSDetail
        {
            get { return _hostOSDetail; }
            set { _hostOSDetail = value; OnPropertyChanged(nameof(HostOSDetail)); }
        }

        /// <summary>
        /// Stored as a plain string property, and every assignment is announced to all
        /// PropertyChanged handlers with its name.
        /// </summary>
        private string _hostOSPass = string.Empty;
        public string HostOSPass
        {
            get { return _hostOSPass; }
            set { _hostOSPass = value; OnPropertyChanged(nameof(HostOSPass)); }
        }

        private string _hostOSUser = string.Empty;
        public string HostOSUser
        {
            get { return _hostOSUser; }
            set { _hostOSUser = value; OnPropertyChanged(nameof(HostOSUser)); }
        }

        private string _hostProxyAddress = string.Empty;
        public string HostProxyAddress
        {
            get { return _hostProxyAddress; }
            set { _hostProxyAddress = value; OnPropertyChanged(nameof(HostProxyAddress)); }
        }

        private string _hostPublicIP = string.Empty;
        public string HostPublicIP
        {
            get { return _hostPublicIP; }
            set { _hostPublicIP = value; OnPropertyChanged(nameof(HostPublicIP)); }
        }

        /// <summary>
        /// DateTime is a struct, so this starts at DateTime.MinValue, not null and not the current
        /// time, until it is set.
        /// </summary>
        private DateTime _hostRecentAccessTime;
        public DateTime HostRecentAccessTime
        {
            get { return _hostRecentAccessTime; }
            set { _hostRecentAccessTime = value; OnPropertyChanged(nameof(HostRecentAccessTime)); }
        }

        private string _hostVersion = string.Empty;
        public string HostVersion
        {
            get { return _hostVersion; }
            set { _hostVersion = value; OnPropertyChanged(nameof(HostVersion)); }
        }

        private bool _isExpanded;
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); }
        }

        private bool _isGroup;
        public bool IsGroup
        {
            get { return _isGroup; }
            set { _isGroup = value; OnPropertyChanged(nameof(IsGroup)); }
        }

        /// <summary>
        /// IsItemSelected and IsSelected are two separate flags; setting one never changes the
        /// other.
        /// </summary>
        private bool _isItemSelected;
        public bool IsItemSelected
        {
            get { return _isItemSelected; }
            set { _isItemSelected = value; OnPropertyChanged(nameof(IsItemSelected)); }
        }

        /// <summary>
        /// Kept apart from MachineStatus; a change of status does not update this flag, and the
        /// reverse is also true.
        /// </summary>
        private bool _isOnline;
        public bool IsOnline
        {
            get { return _isOnline; }
            set { _isOnline = value; OnPropertyChanged(nameof(IsOnline)); }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        private string _machineEthernetID = string.Empty;
        public string MachineEthernetID
        {
            get { return _machineEthernetID; }
            set { _machineEthernetID = value; OnPropertyChanged(nameof(MachineEthernetID)); }
        }

        private string _machineID = string.Empty;
        public string MachineID
        {
            get { return _machineID; }
            set { _machineID = value; OnPropertyChanged(nameof(MachineID)); }
        }

        private string _machineIcon = string.Empty;
        public string MachineIcon
        {
            get { return _machineIcon; }
            set { _machineIcon = value; OnPropertyChanged(nameof(MachineIcon)); }
        }

        /// <summary>
        /// Setting MachineName does not update MachineName20 or MachineID; each is assigned on its
        /// own.
        /// </summary>
        private string _machineName = string.Empty;
        public string MachineName
        {
            get { return _machineName; }
            set { _machineName = value; OnPropertyChanged(nameof(MachineName)); }
        }

        private string _machineName20 = string.Empty;
        public string MachineName20
        {
            get { return _machineName20; }
            set { _machineName20 = value; OnPropertyChanged(nameof(MachineName20)); }
        }

        private Thickness _machineNameMargin;
        public Thickness MachineNameMargin
        {
            get { return _machineNameMargin; }
            set { _machineNameMargin = value; OnPropertyChanged(nameof(MachineNameMargin)); }
        }

        /// <summary>
        /// An int that starts at 0; the class gives its values no meaning of its own.
        /// </summary>
        private int _machineOS;
        public int MachineOS
        {
            get { return _machineOS; }
            set { _machineOS = value; OnPropertyChanged(nameof(MachineOS)); }
        }

        /// <summary>
        /// Holds the HostNameType values 0 offline, 1 online and 2 in session. It starts at 0, so a
        /// new row reads as offline until a status is assigned. Because it is an int and not the
        /// enum, comparing it with HostNameType needs a cast, and any other int is stored as given.
        /// </summary>
        private int _machineStatus;
        public int MachineStatus
        {
            get { return _machineStatus; }
            set { _machineStatus = value; OnPropertyChanged(nameof(MachineStatus)); }
        }

        /// <summary>
        /// The rename error text and the rename area's visibility in RenameGrid are stored
        /// separately, so setting an error does not open or close that area.
        /// </summary>
        private string _renameError = string.Empty;
        public string RenameError
        {
            get { return _renameError; }
            set { _renameError = value; OnPropertyChanged(nameof(RenameError)); }
        }

        private Visibility _renameGrid = Visibility.Collapsed;
        public Visibility RenameGrid
        {
            get { return _renameGrid; }
            set { _renameGrid = value; OnPropertyChanged(nameof(RenameGrid)); }
        }

        private Visibility _selfComputer = Visibility.Collapsed;
        public Visibility SelfComputer
        {
            get { return _selfComputer; }
            set { _selfComputer = value; OnPropertyChanged(nameof(SelfComputer)); }
        }

        /// <summary>
        /// A double starting at 0, set apart from GridHeight, so the two heights can differ.
        /// </summary>
        private double _selfComputerGridHeight;
        public double SelfComputerGridHeight
        {
            get { return _selfComputerGridHeight; }
            set { _selfComputerGridHeight = value; OnPropertyChanged(nameof(SelfComputerGridHeight)); }
        }

        private Visibility _showAnimation = Visibility.Collapsed;
        public Visibility ShowAnimation
        {
            get { return _showAnimation; }
            set { _showAnimation = value; OnPropertyChanged(nameof(ShowAnimation)); }
        }

        private Visibility _showArrowIcon = Visibility.Collapsed;
        public Visibility ShowArrowIcon
        {
            get { return _showArrowIcon; }
            set { _showArrowIcon = value; OnPropertyChanged(nameof(ShowArrowIcon)); }
        }

        private Visibility _showConnectButton = Visibility.Collapsed;
        public Visibility ShowConnectButton
        {
            get { return _showConnectButton; }
            set { _showConnectButton = value; OnPropertyChanged(nameof(ShowConnectButton)); }
        }

        private Visibility _showConnectionStatus = Visibility.Collapsed;
        public Visibility ShowConnectionStatus
        {
            get { return _showConnectionStatus; }
            set { _showConnectionStatus = value; OnPropertyChanged(nameof(ShowConnectionStatus)); }
        }

        /// <summary>
        /// ShowEndSession and EndSessionIcon are independent; the icon string can be set while this
        /// stays Collapsed.
        /// </summary>
        private Visibility _showEndSession = Visibility.Collapsed;
        public Visibility ShowEndSession
        {
            get { return _showEndSession; }
            set { _showEndSession = value; OnPropertyChanged(nameof(ShowEndSession)); }
        }

        private Visibility _showErrorHostKey = Visibility.Collapsed;
        public Visibility ShowErrorHostKey
        {
            get { return _showErrorHostKey; }
            set { _showErrorHostKey = value; OnPropertyChanged(nameof(ShowErrorHostKey)); }
        }

        private Visibility _showFTButton = Visibility.Collapsed;
        public Visibility ShowFTButton
        {
            get { return _showFTButton; }
            set { _showFTButton = value; OnPropertyChanged(nameof(ShowFTButton)); }
        }

        private Visibility _showKeyButton = Visibility.Collapsed;
        public Visibility ShowKeyButton
        {
            get { return _showKeyButton; }
            set { _showKeyButton = value; OnPropertyChanged(nameof(ShowKeyButton)); }
        }

        private Visibility _showSelfKeyButton = Visibility.Collapsed;
        public Visibility ShowSelfKeyButton
        {
            get { return _showSelfKeyButton; }
            set { _showSelfKeyButton = value; OnPropertyChanged(nameof(ShowSelfKeyButton)); }
        }

        private Visibility _showState = Visibility.Collapsed;
        public Visibility ShowState
        {
            get { return _showState; }
            set { _showState = value; OnPropertyChanged(nameof(ShowState)); }
        }

        private Visibility _showTextBox = Visibility.Collapsed;
        public Visibility ShowTextBox
        {
            get { return _showTextBox; }
            set { _showTextBox = value; OnPropertyChanged(nameof(ShowTextBox)); }
        }

        private string _stateColour = string.Empty;
        public string StateColour
        {
            get { return _stateColour; }
            set { _stateColour = value; OnPropertyChanged(nameof(StateColour)); }
        }

        /// <summary>
        /// Starts false, so a row reports no support until a caller sets it.
        /// </summary>
        private bool _supportsIntegratedSound;
        public bool SupportsIntegratedSound
        {
            get { return _supportsIntegratedSound; }
            set { _supportsIntegratedSound = value; OnPropertyChanged(nameof(SupportsIntegratedSound)); }
        }

        private string _userTopic = string.Empty;
        public string UserTopic
        {
            get { return _userTopic; }
            set { _userTopic = value; OnPropertyChanged(nameof(UserTopic)); }
        }

        /// <summary>
        /// WOLEnabled is a Visibility, not a bool, and WOLString holds text of its own; neither is
        /// derived from the other.
        /// </summary>
        private Visibility _wOLEnabled = Visibility.Collapsed;
        public Visibility WOLEnabled
        {
            get { return _wOLEnabled; }
            set { _wOLEnabled = value; OnPropertyChanged(nameof(WOLEnabled)); }
        }

        private string _wOLString = string.Empty;
        public string WOLString
        {
            get { return _wOLString; }
            set { _wOLString = value; OnPropertyChanged(nameof(WOLString)); }
        }

        /// <summary>
        /// A string starting empty, separate from the numeric Groupinfonumber; neither is computed
        /// from the other here.
        /// </summary>
        private string _group_info = string.Empty;
        public string group_info
        {
            get { return _group_info; }
            set { _group_info = value; OnPropertyChanged(nameof(group_info)); }
        }

        /// <summary>
        /// The only string field left null by default. GroupCompare treats a null name as empty, so
        /// for example two rows with Groupinfonumber 5, one with a null name and one with "", count
        /// as the same group.
        /// </summary>
        private string _group_name;
        public string group_name
        {
            get { return _group_name; }
            set { _group_name = value; OnPropertyChanged(nameof(group_name)); }
        }

        /// <summary>
        /// Protected so that a derived row type can raise the event for its own properties. The
        /// setters pass nameof(...), which keeps the string in step with the property name, and
        /// bindings look properties up by that string.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            // The ?. reads the delegate once and skips the call when nobody has subscribed.
            // Handlers run on the thread that made the assignment.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
