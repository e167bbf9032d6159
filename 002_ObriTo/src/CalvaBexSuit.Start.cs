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

        public CalvaBexSuit()
        {
            InitializeComponent();
            DataContext = this;
            // This computer's Always-ON status line, as the settings of its host service show it.
            UpdateStatusMessage();
            StartRefreshJobs();
        }
    }
}
