using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ObriTo.RPC_Components;

namespace ObriTo
{
    /// <summary>
    /// The main window's shared state, and its start: settings and background workers, then the
    /// login the stored settings ask for (password, single sign-on) or the login form.
    /// </summary>
    public partial class CalvaBexSuit : Window
    {
        // Colours of the host status text (RpcHostStatusColor and the rows' colour strings).
        public static string Blue = "#145f8e";
        public string Red = "#FF0000";
        public string Green = "#35ac19";
        public string RTC = "#145f8e";

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The settings file shared with ObbeZa.</summary>
        public IniFile ini = new IniFile("RPCSettings.ini");

        /// <summary>The tray icon; created by LaunchNotifyIconForTray.</summary>
        public NotifyIcon notifyIcon;

        public RPCViewer m_rpcViewer;

        /// <summary>This computer's machine ID (MAC address, or a random ID when there is none).</summary>
        public string MACID = string.Empty;

        /// <summary>The logged-in user (e-mail).</summary>
        public string Username = string.Empty;
        public string m_viewerUsername = string.Empty;
        public string m_viewerPassword = string.Empty;
        public bool bSSOLogin = false;
        public bool ViewerLoggedIn = false;

        // Host lists filled by RPCViewer (passed by ref, so they are fields).
        public List<GroupListDataModel> OnlineList = new List<GroupListDataModel>();
        public List<GroupListDataModel> InsessionList = new List<GroupListDataModel>();
        public List<GroupListDataModel> OfflineList = new List<GroupListDataModel>();
        public List<GroupListDataModel> CompleteHostList = new List<GroupListDataModel>();
        public bool m_isNewAccount = false;
        public string m_currentHostList = string.Empty;
        public bool bSelfCompterOnline = false;
        public bool bSelfComputerInsession = false;

        // Set by RPCViewer when the server cannot be reached / the account has no computers.
        public bool noInternet = false;
        public bool NoHostForUser = false;

        // The group tree shown in GroupHostListView.
        public List<GroupListDataModel> Ent_ObsColGrpHostListData = new List<GroupListDataModel>();
        public List<GroupNameID> lstGroupNameID = new List<GroupNameID>();
        public List<string> GroupNamesList = new List<string>();

        // Autocomplete lists kept in StoredValues.xml.
        public List<string> StoredUsernameCompleteList = new List<string>();
        public List<string> StoredSessionIDCompleteList = new List<string>();

        // Background workers (listeners of the named events of this computer's host service,
        // refresh loops, login helpers). Each is aborted before it is started again.
        public Thread AccessTokenCheckThread;
        public Thread AccountStatusChangeEventThread;
        public Thread AddGroupEventThread;
        public Thread AutoRefreshThread;
        public Thread BHSThread;
        public Thread ChangePersonalKeyEventThread;
        public Thread DeleteGroupEventThread;
        public Thread EndSessionReceiveEventthread;
        public Thread LogoutEventThread;
        public Thread PrinterInstallThread;
        public Thread RemoveEmailEventthread;
        public Thread RemoveHostReceiveEventthread;
        public Thread RenameEmailEventthread;
        public Thread RenameGroupEventThread;
        public Thread RenameReceiveEventthread;
        public Thread SendMessageToHostEventthread;
        public Thread SuitePingThread;
        public Thread SuiteWebsocketForRefreshThread;
        public Thread ViewerAutoRefreshThread;
        public Thread ViewerIncAutoRefreshThread;
        public Thread m_accountStatus;
        public Thread m_credentialMonitorThread;
        public Thread m_hideTrayThread;
        public Thread m_serviceStart;
        public Thread m_serviceStop;
        public Thread m_showTrayThread;
        public Thread m_websocketRefreshThread;

        /// <summary>Ticks every 10 s while the trusted-device prompt waits.</summary>
        public DispatcherTimer timerTrusted;

        /// <summary>The two-step verification notice.</summary>
        public MultipleMonitorMsg MonitorMsg;

        /// <summary>The download-finished notice that TimeoutForWindow closes.</summary>
        public Window DownloadCompleted;

        /// <summary>True once Always-ON access is set up on this computer.</summary>
        public bool m_isUAccessSetup = false;

        /// <summary>True while the connection status of the rows is being updated.</summary>
        public bool updatingConnectionStatus = false;

        /// <summary>True while an upgrade box is open, so no second one is stacked.</summary>
        public bool bPopupOpned = false;

        /// <summary>Names of the computers whose rename box is open.</summary>
        public List<string> TobeRenamedList = new List<string>();

        // Window position before it was minimised.
        public double leftprev;
        public double topprev;

        private string m_setupUAccessContent = Properties.Resources.ID17;
        /// <summary>The text of the set-up-Always-ON-access button (bound by the view).</summary>
        public string SetupUAccessContent
        {
            get { return m_setupUAccessContent; }
            set { m_setupUAccessContent = value; OnPropertyChanged("SetupUAccessContent"); }
        }

        private string m_noListContent = string.Empty;
        /// <summary>The text shown instead of an empty computer list (bound by the view).</summary>
        public string NoListContent
        {
            get { return m_noListContent; }
            set { m_noListContent = value; OnPropertyChanged("NoListContent"); }
        }

        public CalvaBexSuit()
        {
            InitializeComponent();
            DataContext = this;
            // Settings, machine ID, public IP and the background listeners.
            InitilizeVariables();
            // Suggestions for the partner ID and login e-mail boxes; the viewers' status reports.
            LoadStoredValues();
            StartViewerPipeListener();
            // This computer's Always-ON status line, as the settings of its host service show it.
            UpdateStatusMessage();
            StartRefreshJobs();
            // Once shown: the tray icon and the login the stored settings ask for, or the login form.
            Loaded += (sender, e) => Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(StartStoredLogin));
        }
    }
}
