using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace ObbeZa
{
    /// <summary>
    /// The connection to the remote computer: the start from the command line, the LAN accept,
    /// the websocket time-outs, the suite reconnection, the personal-key prompt, the retry wait,
    /// the end of the window, and the print step of remote printing.
    /// </summary>
    public partial class Browser
    {
        /// <summary>Tries of a retry loop (ExecuteWithDelay) before it gives up.</summary>
        private const int MaxConnectionRetries = 100;

        /// <summary>Wait between two tries of a retry loop, and between two reconnection tries.</summary>
        private const int RetryDelay = 5000;

        /// <summary>Tries of the suite reconnection.</summary>
        private const int MaxReconnectionTries = 10;

        /// <summary>Wait of a resumed two-stream LAN upload for the host's new second connection.</summary>
        private const int SecondConnectionWait = 20000;

        /// <summary>The failed-reconnection message was shown for this loss; a reconnection clears it.</summary>
        private bool reconnectionFailureShown;

        /// <summary>Thread entry of the window's start: the connection the command line asks for.</summary>
        private void StartWindowConnection()
        {
            try
            {
                if (App.NoOfArguements < 4)
                {
                    RPCFTLog.WriteLogFile("Not enough arguments to connect: " + App.NoOfArguements);
                    UpdateConnectionStatus("Connection failed");
                    Dispatcher.Invoke(new Action(() =>
                    {
                        ConnectingGrid.Visibility = Visibility.Collapsed;
                        CommonUtilityFunctions.ShowMsgBox(this, "Unable to start file transfer. Start it again from CalvaBex.", 0, "CalvaBex");
                    }));
                    return;
                }
                initializeSocket();
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception while connecting: " + ex);
                UpdateConnectionStatus("Connection failed");
            }
        }

        /// <summary>
        /// Opens the connection the command line asks for: the print websocket for a print
        /// launch; the LAN listener when LAN is enabled and a port is given (the host connects to
        /// it, see AcceptCallback); otherwise the relay websocket, whose relay the broker names
        /// (from the second best relay on when the first does not answer).
        /// </summary>
        private void StartConnection()
        {
            RPCFTLog.WriteLogFile("StartConnection: conn " + App.connType + ", LAN " + App.LanEnabled + ", port " + App.port);
            if (App.PrintLaunch)
            {
                App.proxy = StoredBestProxy(1);
                InitializeRPCPrintFlow();
                return;
            }

            if (App.LanEnabled && App.port != 0 && (App.connType == Constants.CLIENT_CONN_TCP || App.connType == Constants.AGENT_CONN_TCP))
            {
                try
                {
                    initializeSocketForLan();
                    return;
                }
                catch (SocketException ex)
                {
                    RPCFTLog.WriteLogFile("LAN listener failed, connecting through the relay: " + ex.Message);
                }
            }

            if (!ConnectThroughRelay(App.suiteLaunch))
            {
                RPCFTLog.WriteLogFile("Relay connection failed");
                UpdateConnectionStatus("Connection failed");
                if (App.suiteLaunch)
                {
                    StartReconnectionThread();
                }
                else
                {
                    ClientPipe.WriteMessage("105|network break down");
                    Dispatcher.Invoke(new Action(() =>
                    {
                        ConnectingGrid.Visibility = Visibility.Collapsed;
                        CommonUtilityFunctions.ShowMsgBox(IsLaunchMode() ? null : this, "Unable to connect to the remote computer. Try again.", 0, "CalvaBex");
                    }));
                    if (IsLaunchMode())
                    {
                        Environment.Exit(1);
                    }
                }
                return;
            }
            OnConnected();
        }

        /// <summary>
        /// Asks the broker for the relay of the remote computer and opens the websocket to it,
        /// trying each stored best relay in turn. True when the websocket stands.
        /// </summary>
        private bool ConnectThroughRelay(bool suite)
        {
            IniFile ini = new IniFile("RPCSettings.ini");
            int proxyCount;
            if (!int.TryParse(ini.Read("HostBestProxyCount", App.hostdesc), out proxyCount) || proxyCount < 1)
            {
                proxyCount = 1;
            }
            for (int n = 1; n <= proxyCount; n++)
            {
                if (App.NoOfArguements >= 8)
                {
                    if (!WebsockBroker(n))
                    {
                        RPCFTLog.WriteLogFile("Broker gave no relay for try " + n);
                        continue;
                    }
                }
                else
                {
                    App.proxy = StoredBestProxy(n);
                }
                initializeClientSocketForWebSocket(suite);
                if (IsWSConnSuccess)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The n-th best relay stored for the remote computer, without its port.</summary>
        private static string StoredBestProxy(int n)
        {
            IniFile ini = new IniFile("RPCSettings.ini");
            string proxy = ini.Read("HostBestProxy" + n, App.hostdesc);
            if (string.IsNullOrEmpty(proxy))
            {
                proxy = ini.Read("HostBestProxy", App.hostdesc);
            }
            int portStart = proxy.LastIndexOf(':');
            return portStart > 0 ? proxy.Substring(0, portStart) : proxy;
        }

        /// <summary>
        /// The host has connected to the LAN listener: its socket becomes the main connection and
        /// the window goes on as after a websocket connection. The listener then waits for the
        /// host's next connection, over which a broken upload resumes.
        /// </summary>
        private void AcceptCallback(IAsyncResult ar)
        {
            try
            {
                Socket listener = (Socket)ar.AsyncState;
                handler = listener.EndAccept(ar);
                lanMainAccepts++;
                listener.BeginAccept(AcceptCallback, listener);
                RPCFTLog.WriteLogFile("LAN connection accepted from " + handler.RemoteEndPoint);
                SocketCommunication.GetInstance.SetSocketObject(handler);
                if (App.connType != Constants.CLIENT_CONN_TCP && App.connType != Constants.AGENT_CONN_TCP)
                {
                    App.connType = Constants.CLIENT_CONN_TCP;
                }
                Connectionestablished = true;
                UpdateConnectionStatus("");
                Dispatcher.Invoke(new Action(() =>
                {
                    // While an upload resumes, the panes stay as the transfer set them.
                    if (!ViewerToHost)
                    {
                        FTGrid.IsEnabled = true;
                        FTGrid.Opacity = 1;
                    }
                    ConnectingGrid.Visibility = Visibility.Collapsed;
                    NormalFT.Opacity = 1;
                }));
                OnConnected();
            }
            catch (ObjectDisposedException)
            {
                // Browser_Closing closed the listener while it waited for the next connection.
                RPCFTLog.WriteLogFile("LAN listener closed");
            }
            catch (SocketException ex)
            {
                RPCFTLog.WriteLogFile("LAN accept failed: " + ex.Message);
                Connectionestablished = false;
                UpdateConnectionStatus("Connection failed");
                ClientPipe.WriteMessage("105|network break down");
            }
        }

        /// <summary>
        /// The connection stands: authenticate, then start what the launch mode asks for (the
        /// transfer of a drag-and-drop or copy-and-paste window) or list the remote computer.
        /// </summary>
        private void OnConnected()
        {
            if (!Authentication())
            {
                return;
            }
            if (ViewerToHost)
            {
                // A broken upload resumes over this connection and lists the pane when it ends.
                // Both streams of a two-stream upload resume on new connections: the host's
                // second one is waited for (one accepted for each main connection).
                for (int waited = 0; Flag_NeedWebSock2 && lanSecondAccepts < lanMainAccepts && waited < SecondConnectionWait; waited += 150)
                {
                    Thread.Sleep(150);
                }
                startresumefunctionality = true;
                return;
            }
            startresumefunctionality = true;
            if (IsLaunchMode())
            {
                if (App.CopyAndPaste || App.H2VCopyAndPaste)
                {
                    StartCopyProgressDialog();
                }
                StartLaunchModeTransfer(App.LaunchItems);
                return;
            }
            // After a reconnection the folder on show is listed again; at the start, the one
            // saved when the last window closed.
            IniFile ini = new IniFile("RPCSettings.ini");
            string lastRemote = string.IsNullOrEmpty(RPCConstants.RightSourcePath) ? ini.Read("FTRemotePath", App.hostdesc) : RPCConstants.RightSourcePath;
            PopulateRemoteFolders(string.IsNullOrEmpty(lastRemote) ? "Computer" : lastRemote);
        }

        private static bool IsLaunchMode()
        {
            return App.dragAndDrop || App.CopyAndPaste || App.H2VdragAndDrop || App.H2VCopyAndPaste;
        }

        /// <summary>The main websocket did not connect within 20 s.</summary>
        private void TimeOutForWS(object state)
        {
            if (!IsWSConnSuccess && (webSock == null || !webSock.isConnected))
            {
                RPCFTLog.WriteLogFile("Websocket connection timed out");
                WSFailed = true;
            }
        }

        /// <summary>The second websocket did not connect within 20 s.</summary>
        private void TimeOutForWS_Con2(object state)
        {
            if (webSock2 == null || !webSock2.isConnected_Con2)
            {
                RPCFTLog.WriteLogFile("Websocket 2 connection timed out");
                WSFailed = true;
            }
        }

        /// <summary>
        /// Watches the main connection for the second stream: once the main connection is gone,
        /// the second stream is closed too, so that no half of a two-stream transfer goes on
        /// without its partner.
        /// </summary>
        private void ReceiveForSecondConn()
        {
            try
            {
                while (SocketCommunication.GetInstance.CheckIfConnected())
                {
                    Thread.Sleep(500);
                }
                RPCFTLog.WriteLogFile("Main connection ended; closing the second stream");
                if (webSock2 != null)
                {
                    webSock2.CloseConnection();
                }
                if (LanSocket2 != null)
                {
                    LanSocket2.Close();
                    LanSocket2 = null;
                }
            }
            catch (ThreadAbortException)
            {
                RPCFTLog.WriteLogFile("Second connection watch replaced");
            }
        }

        /// <summary>
        /// Shuts down and closes the LAN connection after a failure. A retry can come here after
        /// the socket was already closed: its Shutdown then throws ObjectDisposedException, and
        /// only Close runs again.
        /// </summary>
        private void ShutdownAndCloseHandler()
        {
            try
            {
                handler.Shutdown(SocketShutdown.Both);
            }
            catch (ObjectDisposedException)
            {
            }
            handler.Close();
        }

        /// <summary>Starts the suite reconnection unless one is running.</summary>
        private void StartReconnectionThread()
        {
            if (SuiteReconnectionThread == null || !SuiteReconnectionThread.IsAlive)
            {
                SuiteReconnectionThread = new Thread(StartSuiteReconnection);
                SuiteReconnectionThread.IsBackground = true;
                SuiteReconnectionThread.Start();
            }
        }

        /// <summary>
        /// Reconnects a suite launch through the broker and the relay (the broker is told it is a
        /// reconnection), authenticates again, and then resumes the upload that was cut, or lists
        /// the remote folder again.
        /// </summary>
        internal void StartSuiteReconnection()
        {
            RPCFTLog.WriteLogFile("Suite reconnection started");
            for (int attempt = 1; attempt <= MaxReconnectionTries; attempt++)
            {
                App.SuiteReconnect = true;
                Dispatcher.BeginInvoke(new Action(() => { ReconnectionMessage.Text = "Connection failed. Reconnecting..."; }));
                if (ConnectThroughRelay(true))
                {
                    RPCFTLog.WriteLogFile("Suite reconnection succeeded on try " + attempt);
                    reconnectionFailureShown = false;
                    if (!Authentication())
                    {
                        return;
                    }
                    if (ViewerToHost && ft != null)
                    {
                        if (Flag_NeedWebSock2)
                        {
                            // A two-stream upload opens its second stream again, as its start does.
                            SocketCommunication.GetInstance.Send(new byte[] { 0xE7 }, 1);
                            StartParallel_SecTCPConnection();
                        }
                        Thread resume = new Thread(StartFTV2HForResume);
                        resume.SetApartmentState(ApartmentState.STA);
                        resume.Start();
                    }
                    else if (!HostToViewer && !IsLaunchMode())
                    {
                        PopulateRemoteFolders(string.IsNullOrEmpty(RPCConstants.RightSourcePath) ? "Computer" : RPCConstants.RightSourcePath);
                    }
                    return;
                }
                Thread.Sleep(RetryDelay);
            }
            App.SuiteReconnect = false;
            RPCFTLog.WriteLogFile("Suite reconnection failed after " + MaxReconnectionTries + " tries");
            UpdateConnectionStatus("Connection failed");
            // The listing's retries start the reconnection again; the message comes once a loss.
            bool showFailure = !reconnectionFailureShown;
            reconnectionFailureShown = true;
            Dispatcher.Invoke(new Action(() =>
            {
                ReconnectionMessage.Text = "Connection failed";
                ConnectingGrid.Visibility = Visibility.Collapsed;
                if (showFailure)
                {
                    CommonUtilityFunctions.ShowMsgBox(IsLaunchMode() ? null : this, "Unable to connect to the remote computer. Try again.", 0, "CalvaBex");
                }
            }));
        }

        /// <summary>
        /// One wait of a retry loop while the connection is down: it waits up to 5 s for the
        /// connection to come back (the window keeps working when called on its thread). retry
        /// stays true while the connection is still down and becomes false once it is back (the
        /// reconnection has listed the panes again). True when the tries are used up.
        /// </summary>
        private bool ExecuteWithDelay(ref bool retry, ref int retryCount)
        {
            retryCount++;
            if (retryCount > MaxConnectionRetries)
            {
                retry = false;
                UpdateProgress("Connection failed. Try again.");
                return true;
            }
            UpdateProgress("Connection failed. Retrying..");
            DateTime end = DateTime.Now.AddMilliseconds(RetryDelay);
            if (Dispatcher.CheckAccess())
            {
                DispatcherFrame frame = new DispatcherFrame();
                DispatcherTimer poll = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Background, (sender, e) =>
                {
                    if (DateTime.Now >= end || SocketCommunication.GetInstance.CheckIfConnected())
                    {
                        frame.Continue = false;
                    }
                }, Dispatcher);
                Dispatcher.PushFrame(frame);
                poll.Stop();
            }
            else
            {
                while (DateTime.Now < end && !SocketCommunication.GetInstance.CheckIfConnected())
                {
                    Thread.Sleep(200);
                }
            }
            retry = !SocketCommunication.GetInstance.CheckIfConnected();
            if (!retry)
            {
                UpdateProgress("");
            }
            return false;
        }

        /// <summary>
        /// Asks for the personal key of the remote computer. shouldReturn is set when the user
        /// cancels; the key entered is returned otherwise.
        /// </summary>
        private string EnterHostKey(string val, string message, ref bool shouldReturn)
        {
            string key = string.Empty;
            bool cancelled = true;
            Dispatcher.Invoke(new Action(() =>
            {
                PersonalKeyPrompt prompt = new PersonalKeyPrompt(val, message);
                if (IsLoaded && IsVisible)
                {
                    prompt.Owner = this;
                }
                else
                {
                    prompt.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                if (prompt.ShowDialog() == true)
                {
                    key = prompt.Key;
                    cancelled = false;
                }
            }));
            shouldReturn = cancelled;
            return key;
        }

        /// <summary>Saves (or, with "", forgets) the personal key of the remote computer.</summary>
        private void AddToHostDescriptionXML(string hostDesc, string key)
        {
            CommonUtilityFunctions.AddToHostDescriptionXML(hostDesc, key, string.Empty, string.Empty);
        }

        /// <summary>The plan of the logged-in account as ObriTo stored it, e.g. "enterprise".</summary>
        private string GetUserPlanTye()
        {
            IniFile ini = new IniFile("RPCSettings.ini");
            return ini.Read("plan_desc", App.username).Trim().ToLowerInvariant();
        }

        /// <summary>A drag-and-drop or copy-and-paste window lost its connection: tell, then end.</summary>
        private void OnClose()
        {
            UpdateErrorMessage("Connection to the remote computer was lost");
            Thread closeThread = new Thread(CloseAfterDragAndDrop);
            closeThread.IsBackground = true;
            closeThread.Start();
        }

        /// <summary>Remembers the folders of both panes for the next window.</summary>
        private void SaveDirectory()
        {
            try
            {
                IniFile ini = new IniFile("RPCSettings.ini");
                if (!string.IsNullOrEmpty(RPCConstants.LeftSourcePath))
                {
                    ini.Write("FTLocalPath", RPCConstants.LeftSourcePath, "General Settings");
                }
                if (!string.IsNullOrEmpty(RPCConstants.RightSourcePath) && !string.IsNullOrEmpty(App.hostdesc))
                {
                    ini.Write("FTRemotePath", RPCConstants.RightSourcePath, App.hostdesc);
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Unable to save the folders: " + ex.Message);
            }
        }

        /// <summary>Ends a finished drag-and-drop window once its message has been shown.</summary>
        private void TimerCloseAfterDragAndDrop(object state)
        {
            try
            {
                Environment.Exit(1);
                Application.Current.Shutdown();
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Closing the window: refused while a remote folder is being created; otherwise the
        /// folders are remembered and the connections closed.
        /// </summary>
        private void Browser_Closing(object sender, CancelEventArgs e)
        {
            if (waitBeforeClose)
            {
                e.Cancel = true;
                UpdateProgress("Please wait until the folder is created");
                return;
            }
            SaveDirectory();
            try
            {
                webSock?.CloseConnection();
                webSock2?.CloseConnection();
                newWebSockBroker?.CloseConnection();
                if (handler != null && handler.Connected)
                {
                    handler.Shutdown(SocketShutdown.Both);
                    handler.Close();
                }
                sListener?.Close();
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception while closing the connections: " + ex.Message);
            }
        }

        #region Copy-and-paste progress dialog

        /// <summary>
        /// A copy-and-paste window shows the shell's progress dialog (ShowFileCopyRate), which
        /// reads the progress from RPCSettings.ini; a second thread writes it there every second
        /// while the transfer runs.
        /// </summary>
        private void StartCopyProgressDialog()
        {
            IniFile ini = new IniFile("RPCSettings.ini");
            ini.Write("ProgressFilePath", string.Empty, "General Settings");
            ini.Write("CurrentFileTransferRate", "0", "General Settings");
            ini.Write("FTProgress", string.Empty, "General Settings");

            Thread writer = new Thread(WriteCopyProgress);
            writer.IsBackground = true;
            writer.Start();

            Thread dialog = new Thread(() => ShowFileCopyRate(string.Empty));
            dialog.IsBackground = true;
            dialog.SetApartmentState(ApartmentState.STA);
            dialog.Start();
        }

        private void WriteCopyProgress()
        {
            IniFile ini = new IniFile("RPCSettings.ini");
            Thread.Sleep(1000);
            while (true)
            {
                long total = TotalBackupSetSize;
                long done = CurrentBackedUpSize;
                bool running = ViewerToHost || HostToViewer;
                long percent = total > 0 ? Math.Min(100, done * 100 / total) : 0;
                if (!running)
                {
                    percent = 100;
                }
                ini.Write("ProgressFilePath", App.CurrentPath ?? string.Empty, "General Settings");
                ini.Write("CurrentFileTransferRate", percent.ToString(), "General Settings");
                ini.Write("FTProgress", ConvertSize(done, total), "General Settings");
                if (!running)
                {
                    return;
                }
                Thread.Sleep(1000);
            }
        }

        #endregion

        #region Remote printing

        /// <summary>Folder the documents to print are written to.</summary>
        private static readonly string PrintFolder = Path.Combine(Path.GetTempPath(), "CalvaBexPrint");

        /// <summary>
        /// Receives the body of the document the host prints here and prints it with the program
        /// Windows associates with its type (the shell's "print" verb). The body follows the
        /// header on the main stream as chunks of int32 original length, int32 compressed length
        /// (0: not compressed), on LAN an int32 encrypted length, and the payload, ended by an
        /// int32 0.
        /// </summary>
        private void StartPrintEngine(string extension, string fileName)
        {
            Directory.CreateDirectory(PrintFolder);
            string printPath = Path.Combine(PrintFolder, Path.GetFileName(fileName));
            bool encrypted = App.connType == Constants.CLIENT_CONN_TCP || App.connType == Constants.AGENT_CONN_TCP;
            AESEncryptionTool aes = new AESEncryptionTool();
            CompressionHelper compression = new CompressionHelper();
            using (FileStream fs = new FileStream(printPath, FileMode.Create, FileAccess.Write))
            {
                while (true)
                {
                    int originalLength = ReceivePrintInt32();
                    if (originalLength <= 0)
                    {
                        break;
                    }
                    int compressedLength = ReceivePrintInt32();
                    int payloadLength = compressedLength > 0 ? compressedLength : originalLength;
                    if (encrypted)
                    {
                        payloadLength = ReceivePrintInt32();
                    }
                    if (payloadLength <= 0)
                    {
                        throw new InvalidDataException("Print chunk length out of range: " + payloadLength);
                    }
                    byte[] data = new byte[payloadLength];
                    SocketCommunication.GetInstance.Receive(ref data, payloadLength, 0, 0);
                    if (encrypted)
                    {
                        data = aes.DecryptData(data);
                    }
                    if (compressedLength > 0)
                    {
                        data = compression.uncompressFileAndWriteToFile(data);
                    }
                    fs.Write(data, 0, data.Length);
                }
            }
            RPCFTLog.WriteLogFile("Printing " + printPath + " (" + extension + ")");
            Dispatcher.Invoke(new Action(() => { Progress.Text = "Printing " + Path.GetFileName(fileName); }));
            try
            {
                ProcessStartInfo print = new ProcessStartInfo(printPath);
                print.Verb = "print";
                print.UseShellExecute = true;
                print.CreateNoWindow = true;
                print.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(print);
                Dispatcher.Invoke(new Action(() => { Progress.Text = "Document sent to the printer"; }));
            }
            catch (Win32Exception ex)
            {
                RPCFTLog.WriteLogFile("No program prints ." + extension + " files: " + ex.Message);
                Dispatcher.Invoke(new Action(() => { MessageBox.Show("Unable to print document, Try again."); }));
            }
        }

        private static int ReceivePrintInt32()
        {
            byte[] buffer = new byte[4];
            SocketCommunication.GetInstance.Receive(ref buffer, 4, 0, 0);
            return BitConverter.ToInt32(buffer, 0);
        }

        #endregion
    }
}
