using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GongSolutions.Wpf.DragDrop;

namespace ObbeZa
{
    /// <summary>
    /// Transfer part of the window: the download engine, the drag-and-drop between the panes,
    /// the start and end of an upload on the window, and the version checks of the transfer
    /// protocol.
    /// </summary>
    public partial class Browser
    {
        // Upper bound for a length-prefixed path or date received from the host: the longest
        // Windows path (32767 UTF-16 units) at up to 3 UTF-8 bytes each.
        private const int MaxH2VFieldLength = 32767 * 3;

        // Upper bound for one chunk of a download: three times the largest chunk the host sends
        // (150 KiB), which leaves room for compression and encryption overhead.
        private const int MaxH2VChunkLength = 3 * 153600;

        /// <summary>
        /// Cleared when an upload loses its connection; the upload waits until ResumeV2h sets it
        /// again on the new connection.
        /// </summary>
        internal bool startresumefunctionality = true;

        /// <summary>Set while the second stream carries half of a two-stream transfer.</summary>
        internal bool Flag_NeedWebSock2;

        private CArchiveList m_InputList;
        private bool m_bIsDragSingle;
        private int m_iLeftListIndex = -1;
        private int m_iRightListIndex = -1;
        private Thread ViewerTohostThread;
        private bool Isprogressbaropen;

        // Download set: remote path to size; remote paths whose local copy differs (ask before
        // overwriting) and whose local copy has the same size and date (ask before replacing).
        private Dictionary<string, long> H2VBackupList = new Dictionary<string, long>();
        private Dictionary<string, bool> ExistingItemDictionary = new Dictionary<string, bool>();
        private List<string> skipFileListH2V = new List<string>();
        private readonly Dictionary<string, string> m_h2vLocalPaths = new Dictionary<string, string>();

        private Stopwatch stopwatch = new Stopwatch();
        private readonly AESEncryptionTool m_h2vDecryptTool = new AESEncryptionTool();
        private readonly CompressionHelper m_h2vCompressTool = new CompressionHelper();
        private readonly object m_h2vFailureLock = new object();

        private DispatcherTimer m_backupTimer;

        /// <summary>
        /// Clears the "Select files / folders to transfer" hint. Each time it is enabled it fires
        /// once and stops.
        /// </summary>
        private DispatcherTimer backupTimer
        {
            get
            {
                if (m_backupTimer == null)
                {
                    m_backupTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher);
                    m_backupTimer.Tick += (sender, e) => m_backupTimer.Stop();
                }
                return m_backupTimer;
            }
        }

        /// <summary>The host's operating system as the transfer protocol counts it: 1 Windows, 2 macOS.</summary>
        internal static int RPC_FT_H_OSTYPE
        {
            get { return (App.ISHostMAC || App.hostOsType == "2") ? 2 : 1; }
        }

        /// <summary>
        /// Hosts from 7.4.0 on acknowledge every chunk, take the abort byte 45 on the main
        /// connection and create folders on macOS. 0 or more means the host has it.
        /// </summary>
        public static int VersionCheckForAckFix()
        {
            return CompareHostVersion("7.4.0");
        }

        /// <summary>
        /// Hosts from 7.5.0 on accept the second connection and carry two files at once. 0 or
        /// more means the host has it.
        /// </summary>
        public static int VersionCheckForDualEngine()
        {
            return CompareHostVersion("7.5.0");
        }

        /// <summary>The host version compared with the reference; an unreadable version counts as older.</summary>
        private static int CompareHostVersion(string reference)
        {
            Version current;
            if (string.IsNullOrEmpty(App.hostVersion) || !Version.TryParse(App.hostVersion.Trim(), out current))
            {
                return -1;
            }
            return current.CompareTo(new Version(reference));
        }

        #region Upload start and end on the window

        /// <summary>
        /// Sets the totals of an upload, shows the progress window when asked to and greys the
        /// panes; returns the progress window (null when none is shown).
        /// </summary>
        internal FTProgress BeginV2HTransfer(long totalSize, int fileCount, bool showProgress)
        {
            TotalBackupSetSize = totalSize;
            TotalBackupFileCount = fileCount;
            CurrentBackedUpSize = 0;
            App.previousFile1 = string.Empty;
            App.previousFile2 = string.Empty;
            if (showProgress)
            {
                EnsureProgressWindow();
                if (ftp != null)
                {
                    ftp.OnProgressBarStatusChanged("Start", 0, "0", 0);
                    ftp.FTP_Show();
                }
            }
            FTGridDisable();
            return ftp;
        }

        /// <summary>
        /// Creates the progress window on the window's thread, so that the transfer threads'
        /// calls reach it; StartH2VBackup then finds it made.
        /// </summary>
        private void EnsureProgressWindow()
        {
            try
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    if (ftp == null)
                    {
                        ftp = new FTProgress(this);
                    }
                }));
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile(" exception while intializing ftp " + ex.ToString());
            }
        }

        /// <summary>
        /// Gives the window back after an upload, also when the upload thread was aborted: the
        /// progress window closes, panes and buttons work again and the remote folder is listed
        /// anew. Queued, not awaited, so an abort from the window cannot wait on itself.
        /// </summary>
        internal void EndV2HTransfer()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    if (ftp != null)
                    {
                        ftp.FTP_Close();
                    }
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("Exception while closing the progress window: " + ex.Message);
                }
                FTGrid.IsEnabled = true;
                FTGrid.Opacity = 1;
                LeftTopPanel.IsHitTestVisible = true;
                RightTopPanel.IsHitTestVisible = true;
                LocalRefresh.IsHitTestVisible = true;
                RemoteRefresh.IsHitTestVisible = true;
                RightFolderListing.IsHitTestVisible = true;
                LeftFolderListing.IsHitTestVisible = true;
                UpdateButtonVisibilityv();
                UpdateButtonVisibilityForV2H();
                if (!App.abortFT)
                {
                    UpdateRemoteList();
                }
            }));
        }

        /// <summary>
        /// The Stop button: after a confirmation the running upload or download stops. The
        /// transfer threads see the flag: an upload ends the file with -5, a download answers the
        /// next chunk with the stop acknowledgement. Hosts are also sent the abort byte 45 on the
        /// LAN second socket or as websocket text, as the progress dialog's cancel does.
        /// </summary>
        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            if (!HostToViewer && !ViewerToHost)
            {
                return;
            }
            Window window = null;
            if (!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste && !App.H2VdragAndDrop)
            {
                window = this;
            }
            if (!CommonUtilityFunctions.ShowMsgBox(window, "File transfer is in progress. Do you want to abort File Transfer?", 3, "CalvaBex"))
            {
                return;
            }
            RPCFTLog.WriteLogFile("FileTransfer stopped by user");
            if (HostToViewer)
            {
                App.H2VStop = true;
            }
            else
            {
                App.stopFT = true;
            }
            try
            {
                if (App.connType == Constants.CLIENT_CONN_TCP || App.connType == Constants.AGENT_CONN_TCP)
                {
                    if (LANSecondSocket != null && LANSecondSocket.Connected)
                    {
                        LANSecondSocket.Send(new byte[] { 45 }, 1, SocketFlags.None);
                    }
                }
                else if (webSock != null && webSock.isConnected)
                {
                    webSock.SendData("45");
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception while sending the stop to the host: " + ex.Message);
            }
            Stop.Visibility = Visibility.Collapsed;
        }

        /// <summary>Greys the panes while a transfer runs.</summary>
        public void FTGridDisable()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                FTGrid.IsEnabled = false;
                FTGrid.Opacity = 0.3;
            }));
        }

        #endregion

        #region Drag and drop between the panes

        /// <summary>Rows dragged from one pane may be dropped on the other while no transfer runs.</summary>
        public void DragOver(IDropInfo dropInfo)
        {
            dropInfo.Effects = PaneTransferDirection(dropInfo) != 0 ? DragDropEffects.Copy : DragDropEffects.None;
        }

        /// <summary>
        /// A drop on the other pane runs the upload (left to right) or the download (right to
        /// left) of the dragged rows, as the arrow buttons would. A single dragged row is
        /// remembered by its index, so the button handler takes that row alone.
        /// </summary>
        public void Drop(IDropInfo dropInfo)
        {
            int direction = PaneTransferDirection(dropInfo);
            if (direction == 0)
            {
                return;
            }
            List<FolderItem> items = DraggedFolderItems(dropInfo);
            ListBox source = direction == 1 ? (ListBox)LeftFolderListing : RightFolderListing;
            RPCFTLog.WriteLogFile("Drop of " + items.Count + " item(s), " + (direction == 1 ? "upload" : "download"));
            if (items.Count == 1)
            {
                m_bIsDragSingle = true;
                source.SelectedItem = items[0];
                if (direction == 1)
                {
                    m_iLeftListIndex = source.Items.IndexOf(items[0]);
                }
                else
                {
                    m_iRightListIndex = source.Items.IndexOf(items[0]);
                }
            }
            else
            {
                m_bIsDragSingle = false;
                source.SelectedItems.Clear();
                foreach (FolderItem item in items)
                {
                    source.SelectedItems.Add(item);
                }
            }

            if (direction == 1)
            {
                viewerToHost_Click(source, new RoutedEventArgs());
            }
            else
            {
                hostToViewer_Click(source, new RoutedEventArgs());
            }
        }

        /// <summary>1 for an upload (left pane to right pane), 2 for a download, 0 for no transfer.</summary>
        private int PaneTransferDirection(IDropInfo dropInfo)
        {
            if (dropInfo.DragInfo == null || HostToViewer || ViewerToHost || DraggedFolderItems(dropInfo).Count == 0)
            {
                return 0;
            }
            if (dropInfo.DragInfo.VisualSource == LeftFolderListing && dropInfo.VisualTarget == RightFolderListing)
            {
                return 1;
            }
            if (dropInfo.DragInfo.VisualSource == RightFolderListing && dropInfo.VisualTarget == LeftFolderListing)
            {
                return 2;
            }
            return 0;
        }

        private static List<FolderItem> DraggedFolderItems(IDropInfo dropInfo)
        {
            List<FolderItem> items = new List<FolderItem>();
            FolderItem single = dropInfo.Data as FolderItem;
            if (single != null)
            {
                items.Add(single);
            }
            else if (dropInfo.Data is IEnumerable)
            {
                foreach (object item in (IEnumerable)dropInfo.Data)
                {
                    if (item is FolderItem)
                    {
                        items.Add((FolderItem)item);
                    }
                }
            }
            return items;
        }

        #endregion

        #region Drag-and-drop and copy-and-paste windows

        /// <summary>
        /// Starts the transfer of a drag-and-drop or copy-and-paste window once the connection
        /// stands: an upload (App.dragAndDrop, App.CopyAndPaste) of local paths, or a download
        /// (App.H2VdragAndDrop, App.H2VCopyAndPaste) of remote paths, whose folders end with "".
        /// A copy-and-paste upload without items takes the files copied to this computer's
        /// clipboard.
        /// </summary>
        internal void StartLaunchModeTransfer(IEnumerable<string> items)
        {
            bool upload = App.dragAndDrop || App.CopyAndPaste;
            if (!upload && !App.H2VdragAndDrop && !App.H2VCopyAndPaste)
            {
                return;
            }
            List<string> paths = new List<string>();
            if (items != null)
            {
                paths.AddRange(items);
            }
            if (paths.Count == 0 && App.CopyAndPaste)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    if (Clipboard.ContainsFileDropList())
                    {
                        foreach (string copied in Clipboard.GetFileDropList())
                        {
                            paths.Add(copied);
                        }
                    }
                }));
            }

            m_InputList = new CArchiveList();
            foreach (string path in paths)
            {
                bool isFolder = upload ? Directory.Exists(path) : IsH2VFolder(path);
                m_InputList.add(isFolder && upload ? path.TrimEnd('\\') + "\\" : path);
            }
            RPCFTLog.WriteLogFile("Launch mode transfer of " + m_InputList.Count + " item(s), " + (upload ? "upload" : "download"));
            if (m_InputList.Count == 0)
            {
                UpdateDnDnCnPErrorMessage("Select files / folders to transfer");
                new Thread(CloseAfterDragAndDrop).Start();
                return;
            }

            App.abortInsufficientSpace = false;
            App.abortFT = false;
            App.stopFT = false;
            App.H2VStop = false;
            App.error = false;
            App.V2HDestPerIssue = false;
            App.V2HPartialTransferFailure = false;
            App.V2HReadFailure = false;
            App.H2VPartialTransferFailure = false;
            if (upload)
            {
                ViewerToHost = true;
                ViewerTohostThread = new Thread(App.dragAndDrop ? new ThreadStart(StartFTV2HForDragAndDrop) : new ThreadStart(StartFTV2HForCopyAndPaste));
                ViewerTohostThread.SetApartmentState(ApartmentState.STA);
                ViewerTohostThread.Start();
            }
            else
            {
                // A drag-and-drop download window shows no local pane; without a folder of its
                // own the files go to the Desktop, as a copy-and-paste download's do.
                if (!App.H2VCopyAndPaste && !Directory.Exists(RPCConstants.LeftSourcePath))
                {
                    RPCConstants.LeftSourcePath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                }
                HostToViewer = true;
                HostToViewerThread = new Thread(new ParameterizedThreadStart(H2VRestoreThread));
                HostToViewerThread.SetApartmentState(ApartmentState.STA);
                HostToViewerThread.Start();
            }
        }

        /// <summary>
        /// Ends a drag-and-drop or copy-and-paste window whose upload failed, after the message
        /// has been readable for a moment.
        /// </summary>
        public void CloseAfterDragAndDrop()
        {
            RPCFTLog.WriteLogFile("Drag and drop / copy and paste upload ended without success, closing");
            Thread.Sleep(3000);
            ExitLaunchMode();
        }

        /// <summary>
        /// Ends a copy-and-paste or drag-and-drop download window once its transfer is over; a
        /// stopped or failed transfer is shown for a moment first.
        /// </summary>
        public void CloseCopyAndPaste()
        {
            if (App.stopFT || App.abortFT || App.H2VStop)
            {
                UpdateDnDnCnPErrorMessage(App.abortFT ? "Unable to copy file.Try again." : "File transfer stopped");
                Thread.Sleep(3000);
            }
            RPCFTLog.WriteLogFile("Copy and paste / drag and drop download ended, closing");
            ExitLaunchMode();
        }

        /// <summary>Closes the connections and ends the process, as the drag-and-drop close timer does.</summary>
        private void ExitLaunchMode()
        {
            try
            {
                if (webSock != null)
                {
                    webSock.CloseConnection();
                }
                if (webSock2 != null)
                {
                    webSock2.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception while closing the connections: " + ex.Message);
            }
            Environment.Exit(1);
        }

        #endregion

        #region Download (host to viewer)

        /// <summary>
        /// Asks the host for the files and folders below the chosen remote items and fills the
        /// download set: H2VBackupList (remote path to size), the local path of each item, the
        /// total size, and the items whose local copy exists (ExistingItemDictionary when it
        /// differs, skipFileListH2V when size and date are the same). False when the list could
        /// not be had or the transfer was stopped.
        ///
        /// Request on the main stream: RPC_FT_CMD_DOWNLOAD_REQ, then each remote path as int32
        /// length and UTF-8 (folders end with "\"), then int32 0 (or -5 when stopped). Replies:
        /// int32 types until RPC_FT_CMD_UPLOAD_ACK_END; RPC_FT_CMD_UPLOAD_ACK leads entries of
        /// path (int32 length, UTF-8), int64 size and date (int32 length, "MM/dd/yyyy HH:mm:ss"),
        /// ended by a length of 0 (-5: the host stopped); RPC_FT_CMD_H2V_ACK_SKIPITEM tells of an
        /// item the host cannot read.
        /// </summary>
        internal bool InitiateBackupFromHost(CArchiveList list)
        {
            ExistingItemDictionary.Clear();
            skipFileListH2V.Clear();
            m_h2vLocalPaths.Clear();
            TotalBackupSetSize = 0;
            TotalBackupFileCount = 0;
            CurrentBackedUpSize = 0;
            if (list == null || list.Count == 0)
            {
                return false;
            }
            if ((App.connType == Constants.CLIENT_CONN_TCP || App.connType == Constants.AGENT_CONN_TCP) && !m_h2vDecryptTool.KeyAvailable())
            {
                ShowTransferMessage("Unable to transfer file: the encryption key of the direct connection is missing in the settings.", (int)BrowserConstants.MSGTYPE.RPCMSG_FT_ERROR);
                return false;
            }

            EnsureProgressWindow();
            string destinationDir = H2VDestinationDir();
            try
            {
                SocketCommunication.GetInstance.Send(new byte[] { (byte)BrowserConstants.ft_commands.RPC_FT_CMD_DOWNLOAD_REQ }, 1, 0);
                foreach (string item in list)
                {
                    if (App.H2VStop || App.stopFT)
                    {
                        break;
                    }
                    byte[] pathBytes = Encoding.UTF8.GetBytes(item);
                    SocketCommunication.GetInstance.Send(BitConverter.GetBytes(pathBytes.Length), sizeof(int), 0);
                    SocketCommunication.GetInstance.Send(pathBytes, pathBytes.Length, 0);
                }
                // The terminator is sent also after a stop, so the host leaves its read loop.
                bool stopped = App.H2VStop || App.stopFT;
                SocketCommunication.GetInstance.Send(BitConverter.GetBytes(stopped ? -5 : 0), sizeof(int), 0);
                if (stopped)
                {
                    return false;
                }

                // The first reply comes once the host has walked the chosen folders, which has no
                // time limit; later ones follow at once.
                int type;
                int replyTimeout = -1;
                do
                {
                    type = ReceiveH2VInt32(0, replyTimeout);
                    replyTimeout = 0;
                    switch (type)
                    {
                        case BrowserConstants.RPC_FT_CMD_UPLOAD_ACK:
                            while (true)
                            {
                                int len = ReceiveH2VInt32(0);
                                if (len == -5)
                                {
                                    App.H2VStop = true;
                                    return false;
                                }
                                if (len <= 0)
                                {
                                    break;
                                }
                                string remotePath = ReceiveH2VString(len, 0);
                                long size = ReceiveH2VInt64(0);
                                string date = ReceiveH2VString(ReceiveH2VInt32(0), 0);
                                AddH2VItem(list, destinationDir, remotePath, size, date);
                            }
                            break;
                        case BrowserConstants.RPC_FT_CMD_H2V_ACK_SKIPITEM:
                            RPCFTLog.WriteLogFile("Host cannot read an item of the download list");
                            App.H2VPartialTransferFailure = true;
                            break;
                        case BrowserConstants.RPC_FT_CMD_UPLOAD_ACK_END:
                            RPCFTLog.WriteLogFile("Download list complete: " + H2VBackupList.Count + " item(s), " + TotalBackupSetSize + " bytes");
                            break;
                        default:
                            RPCFTLog.WriteLogFile("Download list: reply type ignored " + type);
                            break;
                    }
                } while (type != BrowserConstants.RPC_FT_CMD_UPLOAD_ACK_END);
                return true;
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                HandleH2VConnectionFailure(ex);
                return false;
            }
            catch (InvalidDataException ex)
            {
                RPCFTLog.WriteLogFile("Download list: " + ex.Message);
                App.H2VPartialTransferFailure = true;
                return false;
            }
        }

        /// <summary>
        /// Adds one entry of the host's list: its local path is the destination folder plus the
        /// entry's path below the folder that holds the chosen item.
        /// </summary>
        private void AddH2VItem(CArchiveList list, string destinationDir, string remotePath, long size, string date)
        {
            bool isFolder = IsH2VFolder(remotePath);
            string winPath = WindowsPath(remotePath).TrimEnd('\\');
            string relative = null;
            foreach (string item in list)
            {
                string winItem = WindowsPath(item).TrimEnd('\\');
                if (winPath.Equals(winItem, StringComparison.OrdinalIgnoreCase) ||
                    winPath.StartsWith(winItem + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    relative = winPath.Substring(winItem.LastIndexOf('\\') + 1);
                    break;
                }
            }
            if (relative == null)
            {
                relative = winPath.Substring(winPath.LastIndexOf('\\') + 1);
            }
            relative = relative.TrimStart('\\');
            string localPath;
            try
            {
                if (relative.Length == 0)
                {
                    throw new ArgumentException("no name");
                }
                localPath = Path.Combine(destinationDir, relative);
            }
            catch (ArgumentException ex)
            {
                RPCFTLog.WriteLogFile("Download item without a valid local name: " + remotePath + " : " + ex.Message);
                App.H2VPartialTransferFailure = true;
                return;
            }

            m_h2vLocalPaths[remotePath] = isFolder ? localPath + "\\" : localPath;
            H2VBackupList[remotePath] = isFolder ? 0 : size;
            if (isFolder)
            {
                return;
            }
            TotalBackupSetSize += size;
            TotalBackupFileCount++;
            if (File.Exists(localPath))
            {
                try
                {
                    FileInfo fileinfo = new FileInfo(localPath);
                    string localDate = fileinfo.LastWriteTime.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                    if (fileinfo.Length == size && localDate == date.Trim())
                    {
                        if (!skipFileListH2V.Contains(remotePath))
                        {
                            skipFileListH2V.Add(remotePath);
                        }
                    }
                    else
                    {
                        ExistingItemDictionary[remotePath] = true;
                    }
                }
                catch (Exception ex)
                {
                    ExistingItemDictionary[remotePath] = true;
                    RPCFTLog.WriteLogFile("exception comparing files: " + ex.ToString());
                }
            }
            else if (Directory.Exists(localPath))
            {
                ExistingItemDictionary[remotePath] = true;
            }
        }

        /// <summary>
        /// Downloads one item of the set on stream con (0 main, 1 second). A folder is only
        /// created here. A file is written to "&lt;name&gt;.part" and replaces the local file,
        /// with the host's date, only when it arrived whole.
        ///
        /// Request: RPC_FT_CMD_DOWNLOAD_FILE, remote path (int32 length, UTF-8). Reply: the
        /// header as an upload sends it (path, int64 size, date; a path length of 0 means the
        /// host cannot read the file, -5 that it stopped), then chunks framed as an upload's:
        /// int32 original length, int32 compressed length (0: not compressed), on a direct TCP
        /// connection int32 encrypted length, then the bytes; an original length of 0 ends the
        /// file, -5 means stopped. Hosts that pass VersionCheckForAckFix get one byte after each
        /// chunk: RPC_FT_CMD_H2V_ACK_DATA, or RPC_FT_CMD_V2H_ACK_DATASEND_STOP to stop.
        /// </summary>
        public void Download_File(string remotePath, string drive, bool ignoreAvailableSizeCheck, int con)
        {
            string localPath;
            if (!m_h2vLocalPaths.TryGetValue(remotePath, out localPath))
            {
                RPCFTLog.WriteLogFile("Download item not in the list: " + remotePath);
                App.H2VPartialTransferFailure = true;
                return;
            }
            if (App.stopFT || App.abortFT || App.H2VStop)
            {
                return;
            }
            if (IsH2VFolder(remotePath))
            {
                try
                {
                    Directory.CreateDirectory(localPath);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    RPCFTLog.WriteLogFile("Unable to create folder " + localPath + " : " + ex.Message);
                    App.H2VPartialTransferFailure = true;
                }
                return;
            }

            long expectedSize;
            H2VBackupList.TryGetValue(remotePath, out expectedSize);
            if (!ignoreAvailableSizeCheck && !HasFreeSpaceFor(drive, expectedSize))
            {
                return;
            }

            string partPath = localPath + ".part";
            FileStream fs;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                fs = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                RPCFTLog.WriteLogFile("Unable to write " + localPath + " : " + ex.Message);
                App.H2VPartialTransferFailure = true;
                return;
            }

            bool complete = false;
            string hostDate = string.Empty;
            try
            {
                using (fs)
                {
                    complete = ReceiveH2VFile(remotePath, fs, con, ref hostDate);
                }
                if (complete)
                {
                    if (File.Exists(localPath))
                    {
                        File.Delete(localPath);
                    }
                    File.Move(partPath, localPath);
                    DateTime lastWrite;
                    if (DateTime.TryParseExact(hostDate.Trim(), "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out lastWrite))
                    {
                        File.SetLastWriteTime(localPath, lastWrite);
                    }
                    RPCFTLog.WriteLogFile("Download finished: " + localPath);
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                HandleH2VConnectionFailure(ex);
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is CryptographicException)
            {
                // The stream can no longer be read in step with the host, so the set ends here.
                RPCFTLog.WriteLogFile("Download of " + remotePath + " failed: " + ex.Message);
                App.H2VPartialTransferFailure = true;
                App.abortFT = true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                RPCFTLog.WriteLogFile("Unable to replace " + localPath + " : " + ex.Message);
                App.H2VPartialTransferFailure = true;
            }
            finally
            {
                if (!complete || File.Exists(partPath))
                {
                    try
                    {
                        File.Delete(partPath);
                    }
                    catch (Exception ex)
                    {
                        RPCFTLog.WriteLogFile("Unable to delete " + partPath + " : " + ex.Message);
                    }
                }
            }
        }

        /// <summary>The request and reply of one file; true when it arrived whole and was written.</summary>
        private bool ReceiveH2VFile(string remotePath, FileStream fs, int con, ref string hostDate)
        {
            byte[] pathBytes = Encoding.UTF8.GetBytes(remotePath);
            SocketCommunication.GetInstance.Send(new byte[] { (byte)BrowserConstants.ft_commands.RPC_FT_CMD_DOWNLOAD_FILE }, 1, con);
            SocketCommunication.GetInstance.Send(BitConverter.GetBytes(pathBytes.Length), sizeof(int), con);
            SocketCommunication.GetInstance.Send(pathBytes, pathBytes.Length, con);

            int nameLength = ReceiveH2VInt32(con);
            if (nameLength == -5)
            {
                RPCFTLog.WriteLogFile("Download stopped by host");
                App.H2VStop = true;
                return false;
            }
            if (nameLength <= 0)
            {
                RPCFTLog.WriteLogFile("Host cannot read " + remotePath);
                App.H2VPartialTransferFailure = true;
                return false;
            }
            ReceiveH2VString(nameLength, con);
            long size = ReceiveH2VInt64(con);
            hostDate = ReceiveH2VString(ReceiveH2VInt32(con), con);
            RPCFTLog.WriteLogFile("Downloading " + remotePath + " (" + size + " bytes) with con : " + con);

            bool ackChunks = VersionCheckForAckFix() >= 0;
            bool encrypted = App.connType == Constants.CLIENT_CONN_TCP || App.connType == Constants.AGENT_CONN_TCP;
            bool writeFailed = false;
            while (true)
            {
                int originalLength = ReceiveH2VInt32(con);
                if (originalLength == 0)
                {
                    break;
                }
                if (originalLength == -5)
                {
                    RPCFTLog.WriteLogFile("Download of " + remotePath + " stopped");
                    return false;
                }
                if (originalLength < 0 || originalLength > MaxH2VChunkLength)
                {
                    throw new InvalidDataException("Chunk length received from host is out of range: " + originalLength);
                }
                int compressedLength = ReceiveH2VInt32(con);
                int payloadLength = compressedLength > 0 ? compressedLength : originalLength;
                if (encrypted)
                {
                    payloadLength = ReceiveH2VInt32(con);
                }
                if (compressedLength < 0 || payloadLength <= 0 || payloadLength > MaxH2VChunkLength)
                {
                    throw new InvalidDataException("Chunk received from host is out of range: " + compressedLength + "/" + payloadLength);
                }
                byte[] data = new byte[payloadLength];
                SocketCommunication.GetInstance.Receive(ref data, payloadLength, 0, con);
                if (encrypted)
                {
                    data = m_h2vDecryptTool.DecryptData(data);
                }
                if (compressedLength > 0)
                {
                    data = m_h2vCompressTool.uncompressFileAndWriteToFile(data);
                }
                if (data.Length != originalLength)
                {
                    throw new InvalidDataException("Chunk of " + data.Length + " bytes where " + originalLength + " were announced");
                }

                // A local write error leaves the file incomplete; the chunks are still read so
                // the stream stays in step with the host.
                if (!writeFailed)
                {
                    try
                    {
                        fs.Write(data, 0, data.Length);
                    }
                    catch (IOException ex)
                    {
                        writeFailed = true;
                        RPCFTLog.WriteLogFile("Unable to write " + fs.Name + " : " + ex.Message);
                    }
                }
                UpdateComment(remotePath, data.Length, size, stopwatch.Elapsed, con, null);

                if (ackChunks)
                {
                    bool stop = App.H2VStop || App.stopFT || App.abortFT;
                    byte ack = (byte)(stop ? BrowserConstants.RPC_FT_CMD_V2H_ACK_DATASEND_STOP : BrowserConstants.RPC_FT_CMD_H2V_ACK_DATA);
                    SocketCommunication.GetInstance.Send(new byte[] { ack }, 1, con);
                }
            }
            if (writeFailed)
            {
                App.H2VPartialTransferFailure = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Whether the destination drive can hold a file of this size. When it cannot, the set
        /// ends with a low-space message (shown once).
        /// </summary>
        private bool HasFreeSpaceFor(string drive, long size)
        {
            try
            {
                if (new DriveInfo(drive).AvailableFreeSpace >= size)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A destination without a drive letter (a network share) is not checked.
                RPCFTLog.WriteLogFile("Free space of " + drive + " unknown: " + ex.Message);
                return true;
            }
            lock (m_h2vFailureLock)
            {
                if (!App.abortInsufficientSpace)
                {
                    App.abortInsufficientSpace = true;
                    App.abortFT = true;
                    App.H2VPartialTransferFailure = true;
                    RPCFTLog.WriteLogFile("Low disk space in this computer for the download");
                    ShowTransferMessage("Low disk space in this computer. Free up space and try again.", (int)BrowserConstants.MSGTYPE.RPCMSG_FT_WARN);
                }
            }
            return false;
        }

        /// <summary>The download's destination folder, chosen as StartH2VBackup chooses it.</summary>
        private string H2VDestinationDir()
        {
            string destinationDir = RPCConstants.LeftSourcePath;
            if (App.H2VCopyAndPaste)
            {
                IniFile iniFile = new IniFile("RPCSettings.ini");
                destinationDir = iniFile.Read("H2VCopiedDestinationPath", "General Settings");
                if (string.IsNullOrEmpty(destinationDir) || destinationDir == "<not a directory>")
                {
                    destinationDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                }
            }
            return destinationDir;
        }

        private static bool IsH2VFolder(string remotePath)
        {
            return remotePath.EndsWith("\\") || remotePath.EndsWith("/");
        }

        /// <summary>
        /// A lost connection during a download: the set ends, the launching program is told and a
        /// suite launch reconnects, as the other transfer steps do.
        /// </summary>
        private void HandleH2VConnectionFailure(Exception ex)
        {
            lock (m_h2vFailureLock)
            {
                App.H2VPartialTransferFailure = true;
                bool firstFailure = !App.abortFT;
                App.abortFT = true;
                RPCFTLog.WriteLogFile("network break down while downloading....." + ex.ToString());
                if (!firstFailure)
                {
                    return;
                }
                if (!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste && !App.suiteLaunch && ClientPipe != null)
                {
                    ClientPipe.WriteMessage("105|network break down");
                }
                Connectionestablished = false;
                UpdateConnectionStatus("Connection failed");
                bool isSocketConnected = SocketCommunication.GetInstance.CheckIfConnected();
                if (App.suiteLaunch && !App.SuiteReconnect && !isSocketConnected &&
                    (SuiteReconnectionThread == null || !SuiteReconnectionThread.IsAlive))
                {
                    RPCFTLog.WriteLogFile("Suite Reconnection...");
                    SuiteReconnectionThread = new Thread(StartSuiteReconnection);
                    SuiteReconnectionThread.Start();
                }
            }
        }

        /// <summary>A message box from a transfer thread; owned by the window except in the drag-and-drop and copy-and-paste modes.</summary>
        private void ShowTransferMessage(string message, int type)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                Window window = null;
                if (!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste && !App.H2VdragAndDrop)
                {
                    window = this;
                }
                CommonUtilityFunctions.ShowMsgBox(window, message, type, "CalvaBex");
            }));
        }

        private static int ReceiveH2VInt32(int con, int timeout = 0)
        {
            byte[] buffer = new byte[sizeof(int)];
            SocketCommunication.GetInstance.Receive(ref buffer, sizeof(int), timeout, con);
            return BitConverter.ToInt32(buffer, 0);
        }

        private static long ReceiveH2VInt64(int con)
        {
            byte[] buffer = new byte[sizeof(long)];
            SocketCommunication.GetInstance.Receive(ref buffer, sizeof(long), 0, con);
            return BitConverter.ToInt64(buffer, 0);
        }

        /// <summary>A UTF-8 text of the given length; a length out of range means the stream is out of step.</summary>
        private static string ReceiveH2VString(int length, int con)
        {
            if (length < 0 || length > MaxH2VFieldLength)
            {
                throw new InvalidDataException("Text length received from host is out of range: " + length);
            }
            if (length == 0)
            {
                return string.Empty;
            }
            byte[] buffer = new byte[length];
            SocketCommunication.GetInstance.Receive(ref buffer, length, 0, con);
            return Encoding.UTF8.GetString(buffer, 0, length);
        }

        #endregion
    }
}
