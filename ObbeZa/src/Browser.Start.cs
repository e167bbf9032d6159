using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using WebSocketClient;
using WebSocketClient_Con2;

namespace ObbeZa
{
    /// <summary>
    /// The window's state and its start: the view, the lists it binds, the timers, and the
    /// connection that the command line asks for.
    /// </summary>
    public partial class Browser : Window
    {
        public event PropertyChangedEventHandler PropertyChanged;

        #region Panes

        private FolderItem LeftCurrentContextItem;
        private FolderItem RightCurrentContextItem;
        private bool _isFolderInRename;
        private double previousleftColumnWidth;
        private double previousRightColumnWidth;
        private bool LeftEdit;
        private bool RightEdit;
        private bool ignoreEnter;
        private bool rightRemoteRename;
        private string RemotefolderNewName = string.Empty;
        private bool IsManualKeyBoardFocus;
        private bool IsRenameCallMultipletime;
        private string itemsCountMessage = string.Empty;

        /// <summary>The rows of the left pane (this computer); the left list shows them.</summary>
        public ObservableCollection<FolderItem> LeftFolderList { get; } = new ObservableCollection<FolderItem>();

        /// <summary>The rows of the right pane (the remote computer); the right list shows them.</summary>
        public ObservableCollection<FolderItem> RightFolderList { get; } = new ObservableCollection<FolderItem>();

        /// <summary>"N Folder(s), M File(s)" of the left pane, shown under it.</summary>
        public string ItemsCountMessage
        {
            get { return itemsCountMessage; }
            set
            {
                itemsCountMessage = value;
                OnPropertyChanged("ItemsCountMessage");
            }
        }

        private ObservableCollection<FolderItem> RFilesList = new ObservableCollection<FolderItem>();
        private ObservableCollection<FolderItem> RFoldersList = new ObservableCollection<FolderItem>();
        private List<FileAttributeStruct> remoteFileList = new List<FileAttributeStruct>();
        private readonly Dictionary<string, ImageSource> localIconCollection = new Dictionary<string, ImageSource>();

        #endregion

        #region Transfers

        internal bool HostToViewer;
        internal static bool ViewerToHost;
        private bool waitBeforeClose;
        internal FTProgress ftp;
        internal CFileTransfer ft;
        private Thread HostToViewerThread;
        internal bool bOverrideCancelled;
        private bool isRemAllChkdForOvrride;
        private bool isRemAllChkdForSkip;
        private bool remDlgResultForOvrride = true;
        private bool remDlgResultForskip = true;
        internal bool isRemAllChkdForOvrride_VTH;
        internal bool isRemAllChkdForSkip_VTH;
        internal bool remDlgResultForOvrride_VTH = true;
        internal bool remDlgResultForskip_VTH = true;
        private string previousmsg = string.Empty;
        private readonly object _lockObject_size = new object();
        private long CurrentBackedUpSize;
        internal long TotalBackupSetSize;
        internal long TotalBackupFileCount;
        private string prevbackupPath = string.Empty;
        private NativeProgressDialog pd;
        private bool bProgressDailog;

        /// <summary>Keeps the close timer of a finished drag-and-drop window alive until it fires.</summary>
        private Timer setStandbyTimer;

        #endregion

        #region Connections

        /// <summary>The accepted LAN connection (main stream).</summary>
        internal Socket handler;
        internal RPCWebSocketClient webSock;
        internal RPCWebSocketClient_Con2 webSock2;
        internal bool Connectionestablished;
        internal Thread SuiteReconnectionThread;

        /// <summary>The launching program's pipe, told when the connection breaks down.</summary>
        internal PipeClient ClientPipe = new PipeClient("CalvaBexFTPipe");
        private Socket sListener;
        private Socket LanSocket2;

        // Connections the host made to the main and the second LAN listener.
        private volatile int lanMainAccepts;
        private volatile int lanSecondAccepts;

        /// <summary>The second LAN connection (second stream).</summary>
        private Socket LANSecondSocket
        {
            get { return LanSocket2; }
        }

        private Thread SecondConnForLan;
        private volatile bool IsWSConnSuccess;
        private volatile bool WSFailed;

        /// <summary>The account that owns the access token when it is not the host's account; none is passed on the command line.</summary>
        private string OwnerTopicID = string.Empty;
        private string strUrl2 = string.Empty;
        private Timer timerws;
        private DispatcherTimer printTimer;
        private RPCWebSocketClient newWebSockBroker;
        private string hostos = string.Empty;
        private bool IsHostLogOffState;

        #endregion

        public Browser()
        {
            InitializeComponent();
            DataContext = this;
            printTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher);
            ((INotifyCollectionChanged)LeftFolderListing.Items).CollectionChanged += ListView_CollectionChanged;
            Closing += Browser_Closing;
            Loaded += Browser_Loaded;
        }

        /// <summary>
        /// Shows the window in the form its launch mode asks for, lists this computer's drives and
        /// starts the connection on a worker thread (the connection waits, and the window must
        /// stay responsive).
        /// </summary>
        private void Browser_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.PrintLaunch)
            {
                NormalFT.Visibility = Visibility.Collapsed;
                ConnectingGrid.Visibility = Visibility.Collapsed;
                Progress.Visibility = Visibility.Visible;
                Progress.Text = "Connecting for CalvaBex printing";
            }
            else if (App.dragAndDrop || App.CopyAndPaste || App.H2VdragAndDrop || App.H2VCopyAndPaste)
            {
                NormalFT.Visibility = Visibility.Collapsed;
                DnDStatusPanel.Visibility = Visibility.Visible;
                CenterDropStatus.Visibility = Visibility.Visible;
                DnDCenterProgress.Text = "Connecting to the remote computer...";
                Width = 520;
                Height = 220;
            }
            else
            {
                // The left pane opens the folder of the last window, else the drive list.
                string lastLocal = new IniFile("RPCSettings.ini").Read("FTLocalPath", "General Settings");
                EnumerateFolder(!string.IsNullOrEmpty(lastLocal) && System.IO.Directory.Exists(lastLocal) ? lastLocal : "Computer");
            }
            Thread connectThread = new Thread(StartWindowConnection);
            connectThread.IsBackground = true;
            connectThread.SetApartmentState(ApartmentState.STA);
            connectThread.Start();
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
