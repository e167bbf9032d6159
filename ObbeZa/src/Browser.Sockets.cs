/*
 * Sets up and tears down the channels the Browser window uses to talk to its peer: a TCP listener
 * on a LAN address, a connected UDP socket, and one or two outbound WebSocket connections through
 * a relay proxy, one of them for printing. Each channel that connects is handed to the
 * SocketCommunication singleton as its main object or its second object, and the window's
 * connection flag and status text are updated. The WebSocket setup methods block the calling
 * thread, polling every 150 ms until the client reports connected or the shared WSFailed flag
 * becomes true. Failures on the LAN listener or in ReceiveFromClient close the active channel,
 * mark the window disconnected, may start a suite reconnection thread and may send a break-down
 * message over ClientPipe. initializeClientSocketForWebSocket must run before
 * StartParallel_SecTCPConnection, because it fills the strUrl2 field that the second connection
 * dials.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using GongSolutions.Wpf.DragDrop;
using WebSocketClient;
using MethodInvoker = System.Windows.Forms.MethodInvoker;

namespace ObbeZa
{
    public partial class Browser : Window, INotifyPropertyChanged, IDropTarget
    {
        #region Network Socket Communication

        /// <summary>
        /// Opens the main LAN listener on App.IP and App.port and returns without waiting for a
        /// peer; the accepted connection is handed to AcceptCallback through BeginAccept. Nothing
        /// at all happens when App.IP is empty or App.port is 0. The dual-engine second listener is
        /// started afterwards whenever VersionCheckForDualEngine returns zero or more, even if
        /// Listen or BeginAccept failed.
        /// </summary>
        public void initializeSocketForLan()
        {
            // Marks this session as not a suite launch before any of the failure handlers below
            // read App.suiteLaunch.
            App.suiteLaunch = false;
            if (App.IP != string.Empty && App.port != 0)
            {
                // IPAddress.Parse throws FormatException for a malformed App.IP, and that
                // exception is not caught in this method, so it reaches the caller.
                IPEndPoint ipLocalIPEndPoint = new IPEndPoint(IPAddress.Parse(App.IP), App.port);
                SocketPermission permission;

                permission = new SocketPermission(NetworkAccess.Accept, TransportType.All, "", SocketPermission.AllPorts);
                // The listener is IPv4-only (InterNetwork) and is stored in the sListener field,
                // which initializeClientSocketForUdp also assigns, so whichever of the two runs
                // last owns that field.
                sListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);

                if (sListener != null)
                {
                    // Bind sits outside the try below, so a port that is already in use reaches
                    // the caller as a SocketException and the dual-engine listener further down is
                    // not started.
                    sListener.Bind(ipLocalIPEndPoint);

                    try
                    {
                        RPCFTLog.WriteLogFile("Listening for LAN Connection");
                        // Backlog of 10 pending connections; only one BeginAccept is posted here,
                        // so any accept after the first depends on what AcceptCallback does.
                        sListener.Listen(10);


                        AsyncCallback asyncCallBack = new AsyncCallback(AcceptCallback);
                        // The listener itself is passed as the state object, so AcceptCallback can
                        // recover it from the IAsyncResult and call EndAccept on the same socket.
                        sListener.BeginAccept(asyncCallBack, sListener);
                        RPCFTLog.WriteLogFile("LAN Connection Established");
                    }
                    catch (SocketException ex)
                    {
                        RPCFTLog.WriteLogFile("Socket Exception in initializeSocketForLan.... " + ex.ToString());
                        // Failure path: the window is marked disconnected and the status text
                        // shows the failure before any reconnection is attempted.
                        Connectionestablished = false;
                        UpdateConnectionStatus("Connection failed");
                        // Reconnection runs only for a suite launch while App.SuiteReconnect is
                        // false; the methods that finish a WebSocket connect clear that flag,
                        // which allows this branch to run again on the next failure.
                        if (App.suiteLaunch && !App.SuiteReconnect)
                        {
                            // At most one StartSuiteReconnection thread is kept from this path: a
                            // new one is created when none exists or the previous one has
                            // finished, otherwise the live one is left running and only a log line
                            // is written.
                            if (SuiteReconnectionThread == null)
                            {
                                RPCFTLog.WriteLogFile("Suite Reconnection...");
                                SuiteReconnectionThread = new Thread(StartSuiteReconnection);
                                if (SuiteReconnectionThread != null)
                                {
                                    SuiteReconnectionThread.Start();
                                }
                            }
                            else
                            {
                                if (!SuiteReconnectionThread.IsAlive)
                                {
                                    RPCFTLog.WriteLogFile("Suite reconnection...");
                                    SuiteReconnectionThread = new Thread(StartSuiteReconnection);
                                    if (SuiteReconnectionThread != null)
                                    {
                                        SuiteReconnectionThread.Start();
                                    }
                                }
                                else
                                {
                                    RPCFTLog.WriteLogFile("Suite reconnection - Active");
                                }
                            }
                        }
                        // The break-down message goes to ClientPipe only when none of the
                        // drag-and-drop, copy-and-paste, H2V copy-and-paste or suite flags on App
                        // is set.
                        if (!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste && !App.suiteLaunch)
                        {
                            ClientPipe.WriteMessage("105|network break down");
                            RPCFTLog.WriteLogFile("network break down....." + ex.ToString());

                        }
                    }
                    catch (ObjectDisposedException ex)
                    {
                        // Same handling as the SocketException branch; this exception is thrown
                        // when sListener has already been closed by the time Listen or BeginAccept
                        // runs.
                        RPCFTLog.WriteLogFile("Socket Exception in initializeSocketForLan.... " + ex.ToString());
                        Connectionestablished = false;
                        UpdateConnectionStatus("Connection failed");
                        if (App.suiteLaunch && !App.SuiteReconnect)
                        {
                            if (SuiteReconnectionThread == null)
                            {
                                RPCFTLog.WriteLogFile("Suite Reconnection...");
                                SuiteReconnectionThread = new Thread(StartSuiteReconnection);
                                if (SuiteReconnectionThread != null)
                                {
                                    SuiteReconnectionThread.Start();
                                }
                            }
                            else
                            {
                                if (!SuiteReconnectionThread.IsAlive)
                                {
                                    RPCFTLog.WriteLogFile("Suite reconnection...");
                                    SuiteReconnectionThread = new Thread(StartSuiteReconnection);
                                    if (SuiteReconnectionThread != null)
                                    {
                                        SuiteReconnectionThread.Start();
                                    }
                                }
                                else
                                {
                                    RPCFTLog.WriteLogFile("Suite reconnection - Active");
                                }
                            }
                        }
                        if (!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste && !App.suiteLaunch)
                        {
                            ClientPipe.WriteMessage("105|network break down");
                            RPCFTLog.WriteLogFile("network break down....." + ex.ToString());

                        }
                    }
                    catch (Exception e)
                    {
                        // Any other exception is only logged: the connection flag, the status text
                        // and the pipe are left untouched.
                        RPCFTLog.WriteLogFile("Exception in initializeSocketForLan.... " + e.ToString());
                    }
                }
                // Runs after the try whatever its outcome, and starts the second LAN listener on a
                // background thread, so that thread does not keep the process alive once the
                // foreground threads end.
                if (VersionCheckForDualEngine() >= 0)
                {
                    Thread SecondConnThread = new Thread(StartParallel_SecLANConnection);
                    SecondConnThread.IsBackground = true;
                    SecondConnThread.Start();
                }
            }
        }

        /// <summary>
        /// Blocking read loop for the main channel that runs while the handler field is non-null.
        /// Each pass asks the SocketCommunication singleton for one byte; the switch takes no
        /// action for any value, so the loop runs until handler is null or the read throws. On
        /// SocketException or ObjectDisposedException it closes the channel that matches
        /// App.connType, marks the window disconnected and may start suite reconnection.
        /// </summary>
        private void ReceiveFromClient()
        {
            try
            {
                // handler is re-read on every pass, so setting it to null from elsewhere ends the
                // loop once the current Receive returns.
                while (handler != null)
                {
                    Byte[] rByte = new byte[1];
                    // A fresh one-byte buffer is made on each pass, so a read that fills nothing
                    // leaves rByte[0] at 0, which matches no case.
                    int RecLen = SocketCommunication.GetInstance.Receive(ref rByte, 1, 0, 0);
                    int data = rByte[0];
                    switch (data)
                    {
                        case 1:
                            break;
                        case 2:
                            break;
                        case 3:
                            break;
                        case 4:
                            break;
                        case 5:
                            break;
                    }
                }

            }
            catch (SocketException ex)
            {
                // Same pipe rule as in initializeSocketForLan: the break-down message is sent only
                // outside drag-and-drop, copy-and-paste and suite sessions.
                if (!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste && !App.suiteLaunch)
                {
                    ClientPipe.WriteMessage("105|network break down");
                    RPCFTLog.WriteLogFile("network break down....." + ex.ToString());
                }
                // Which channel is closed depends on App.connType: the TCP types, client or agent,
                // shut down and close the raw handler socket, the WebSocket types close webSock,
                // and any other value closes nothing.
                if (App.connType == Constants.CLIENT_CONN_TCP || App.connType == Constants.AGENT_CONN_TCP)
                {
                    if (handler != null)
                    {
                        // Shutdown with Both stops sends and receives before Close releases the
                        // socket, so the peer sees an orderly end of the stream.
                        handler.Shutdown(SocketShutdown.Both);
                        handler.Close();
                    }
                }
                else if (App.connType == Constants.CLIENT_CONN_WS || App.connType == Constants.AGENT_CONN_WS)
                {
                    if (webSock != null)
                    {
                        webSock.CloseConnection();
                    }
                }

                RPCFTLog.WriteLogFile("Socket Exception in RecieveFromClient.... " + ex.ToString());
                // The disconnected state is set only after the matching channel has been closed.
                Connectionestablished = false;
                UpdateConnectionStatus("Connection failed");
                // Same reconnection rule as in initializeSocketForLan: one StartSuiteReconnection
                // thread at a time, only for a suite launch while App.SuiteReconnect is false.
                if (App.suiteLaunch && !App.SuiteReconnect)
                {
                    if (SuiteReconnectionThread == null)
                    {
                        RPCFTLog.WriteLogFile("Suite Reconnection...");
                        SuiteReconnectionThread = new Thread(StartSuiteReconnection);
                        if (SuiteReconnectionThread != null)
                        {
                            SuiteReconnectionThread.Start();
                        }
                    }
                    else
                    {
                        if (!SuiteReconnectionThread.IsAlive)
                        {
                            RPCFTLog.WriteLogFile("Suite reconnection...");
                            SuiteReconnectionThread = new Thread(StartSuiteReconnection);
                            if (SuiteReconnectionThread != null)
                            {
                                SuiteReconnectionThread.Start();
                            }
                        }
                        else
                        {
                            RPCFTLog.WriteLogFile("Suite reconnection - Active");
                        }
                    }
                }
            }
            catch (ObjectDisposedException ex)
            {
                if (!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste && !App.suiteLaunch)
                {
                    ClientPipe.WriteMessage("105|network break down");
                    RPCFTLog.WriteLogFile("network break down....." + ex.ToString());
                }
                if (App.connType == Constants.CLIENT_CONN_TCP || App.connType == Constants.AGENT_CONN_TCP)
                {
                    if (handler != null)
                    {
                        // In this branch the shutdown and close go through ShutdownAndCloseHandler
                        // instead of the inline calls used for SocketException.
                        ShutdownAndCloseHandler();
                    }
                }
                else if (App.connType == Constants.CLIENT_CONN_WS || App.connType == Constants.AGENT_CONN_WS)
                {
                    if (webSock != null)
                    {
                        webSock.CloseConnection();
                    }
                }
                RPCFTLog.WriteLogFile("Socket Exception in RecieveFromClient.... " + ex.ToString());
                Connectionestablished = false;
                UpdateConnectionStatus("Connection failed");
                if (App.suiteLaunch && !App.SuiteReconnect)
                {
                    if (SuiteReconnectionThread == null)
                    {
                        RPCFTLog.WriteLogFile("Suite Reconnection...");
                        SuiteReconnectionThread = new Thread(StartSuiteReconnection);
                        if (SuiteReconnectionThread != null)
                        {
                            SuiteReconnectionThread.Start();
                        }
                    }
                    else
                    {
                        if (!SuiteReconnectionThread.IsAlive)
                        {
                            RPCFTLog.WriteLogFile("Suite reconnection...");
                            SuiteReconnectionThread = new Thread(StartSuiteReconnection);
                            if (SuiteReconnectionThread != null)
                            {
                                SuiteReconnectionThread.Start();
                            }
                        }
                        else
                        {
                            RPCFTLog.WriteLogFile("Suite reconnection - Active");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Other exceptions end the loop with only a log entry; no channel is closed and
                // the connection flag and status are unchanged.
                RPCFTLog.WriteLogFile("Exception in RecieveFromClient.... " + e.ToString());
            }

        }


        /// <summary>
        /// Creates a UDP socket aimed at App.IP and App.port and stores it in sListener. Connect on
        /// a datagram socket only fixes the default remote endpoint for later Send and Receive
        /// calls; no packet is exchanged, so a successful Connect does not show that the peer is
        /// reachable. The address family comes from the parsed endpoint, so an IPv6 App.IP works
        /// here, unlike the IPv4-only LAN listener.
        /// </summary>
        public void initializeClientSocketForUdp()
        {
            SocketPermission permission;     // Represents the permission to access a network.
            permission = new SocketPermission(NetworkAccess.Connect, TransportType.Udp, "", SocketPermission.AllPorts);
            IPEndPoint ipLocalIPEndPoint = new IPEndPoint(IPAddress.Parse(App.IP), App.port);
            sListener = new Socket(ipLocalIPEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            if (sListener != null)
            {
                sListener.Connect(ipLocalIPEndPoint);
            }
        }

        /// <summary>
        /// Replaces every occurrence of App.token in text with four asterisks before the text is
        /// logged. Returns text unchanged when either text or the token is null or empty; the
        /// empty-token check also keeps string.Replace from throwing, since it rejects an empty
        /// search string. Example: with token abc, the text token=abc&amp;x=1 becomes
        /// token=****&amp;x=1.
        /// </summary>
        private static string MaskTokenForLog(string text)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(App.token))
            {
                return text;
            }
            return text.Replace(App.token, "****");
        }

        /// <summary>
        /// Connects the print channel: builds a relay URL whose machine_id ends in _print, reuses
        /// or replaces webSock, then blocks the calling thread, polling every 150 ms, until webSock
        /// reports connected or WSFailed becomes true. On success the client becomes the
        /// SocketCommunication main object and the window is marked connected; on failure
        /// App.SuiteReconnect is cleared and the window is marked disconnected. An empty App.proxy
        /// returns at once with WSFailed set.
        /// </summary>
        public void InitializeRPCPrintClientSocketForWebSocket(bool Suitelaunch = false)
        {

            // Both shared flags are reset first; nothing in this method sets WSFailed again before
            // the wait, so only another thread setting it to true can end the wait below without a
            // connect.
            IsWSConnSuccess = false;
            WSFailed = false;
            // App.suiteLaunch is cleared only for a non-suite call; a suite caller keeps whatever
            // value is already there.
            if (!Suitelaunch)
            {
                App.suiteLaunch = false;
            }

            string strUrl = string.Empty;
            RPCFTLog.WriteLogFile("proxy: " + App.proxy);
            RPCFTLog.WriteLogFile("pt: " + App.proxyTopic);
            RPCFTLog.WriteLogFile("hostdesc: " + App.hostdesc);
            // The token itself is not written here: the log shows four asterisks when a token is
            // set and nothing when it is empty.
            RPCFTLog.WriteLogFile("token: " + (string.IsNullOrEmpty(App.token) ? string.Empty : "****"));

            // Without a relay host no URL can be built, so the method reports failure through
            // WSFailed and returns before it touches webSock or the timer.
            if (App.proxy == string.Empty)
            {
                WSFailed = true;
                return;
            }

            RPCFTLog.WriteLogFile("App.proxyTopic [" + App.proxyTopic + "] App.hostdesc [" + App.hostdesc + "]");
            // The Helpdesk variant adds helpdesk=yes to the query. In each variant, token_owner is
            // added only when proxyTopic differs from hostdesc and OwnerTopicID is set and differs
            // from proxyTopic; the first two branches build the same string. hostdesc is
            // percent-encoded with Uri.EscapeDataString, so a space becomes %20, while proxyTopic,
            // OwnerTopicID and the token are inserted as they are.
            if (App.strProductname == "Helpdesk")
            {
                if (string.Compare(App.proxyTopic, App.hostdesc) == 0)
                {
                    strUrl = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}" + "_print&ping=yes&helpdesk=yes&auth=true&token={2}", App.proxyTopic, Uri.EscapeDataString(App.hostdesc), App.token);
                }
                else if (string.Compare(OwnerTopicID, App.proxyTopic) == 0 || string.IsNullOrEmpty(OwnerTopicID))
                {
                    strUrl = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}" + "_print&ping=yes&helpdesk=yes&auth=true&token={2}", App.proxyTopic, Uri.EscapeDataString(App.hostdesc), App.token);
                }
                else
                {
                    // Example: with proxyTopic A, hostdesc B and OwnerTopicID C this branch runs
                    // and sends username=A, token_owner=C and machine_id=B_print; with
                    // OwnerTopicID empty or equal to A the branch above runs and token_owner is
                    // left out.
                    strUrl = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&token_owner={1}&action=connect_to_host_machine&machine_id={2}" + "_print&ping=yes&helpdesk=yes&auth=true&token={3}", App.proxyTopic, OwnerTopicID, Uri.EscapeDataString(App.hostdesc), App.token);
                }
            }
            else
            {
                if (string.Compare(App.proxyTopic, App.hostdesc) == 0)
                {
                    strUrl = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}" + "_print&ping=yes&auth=true&token={2}", App.proxyTopic, Uri.EscapeDataString(App.hostdesc), App.token);
                }
                else if (string.Compare(OwnerTopicID, App.proxyTopic) == 0 || string.IsNullOrEmpty(OwnerTopicID))
                {
                    strUrl = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}" + "_print&ping=yes&auth=true&token={2}", App.proxyTopic, Uri.EscapeDataString(App.hostdesc), App.token);
                }
                else
                {
                    strUrl = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&token_owner={1}&action=connect_to_host_machine&machine_id={2}" + "_print&ping=yes&auth=true&token={3}", App.proxyTopic, OwnerTopicID, Uri.EscapeDataString(App.hostdesc), App.token);
                }
            }
            if (App.TestingLogEnable)
            {
                // The full URL is logged only when testing logs are enabled, and then with the
                // token masked.
                RPCFTLog.WriteLogFile(MaskTokenForLog(strUrl));
            }

            IniFile ini = new IniFile("RPCSettings.ini");
            string proxyip = string.Empty;
            string proxyport = string.Empty;
            string proxyusername = string.Empty;
            string proxypassword = string.Empty;
            string proxy = string.Empty;
            string proxytype = ini.Read("proxytype", "Proxy Settings");
            if ((proxytype == "1") || (proxytype == "2"))
            {
                proxyip = ini.Read("proxyip", "Proxy Settings");
                proxyport = ini.Read("proxyport", "Proxy Settings");
            proxyusername = ini.Read("username", "Proxy Settings");
            proxypassword = ini.Read("password", "Proxy Settings");
            if ((proxyip != null) && (proxyip != string.Empty))
            {
                proxy = "http://" + proxyip + ":" + proxyport;
            }
            }

            // The client is replaced when it is missing or disconnected; a client that is still
            // connected is kept, and then the URL and proxy values built above are not used.
            if (webSock == null)
            {
                webSock = new RPCWebSocketClient(
                    strUrl,
                    proxy,
                    proxyusername,
                    proxypassword,
                    false
                );
                RPCFTLog.WriteLogFile("new websocket for print.");
            }
            else if (!webSock.isConnected)
            {
                webSock = new RPCWebSocketClient(
                strUrl,
                proxy,
                proxyusername,
                proxypassword,
                false
                );
                RPCFTLog.WriteLogFile("print websocket reconnection.");
            }
            else
            {
                RPCFTLog.WriteLogFile("print old websocket connection.");

            }

            RPCFTLog.WriteLogFile("Waiting for print websocket connection.");
            if(printTimer != null)
            {
                RPCFTLog.WriteLogFile("printTimer Initialised");
                // Arms printTimer with a 30000 ms interval and PrintTimer_Tick as its handler
                // before the wait starts.
                printTimer.Interval = TimeSpan.FromMilliseconds(30000);
                printTimer.IsEnabled = true;
                printTimer.Tick += PrintTimer_Tick;
            }
            printTimer.Start();
            // With 150 ms per pass, 30 s would be 200 passes, but the loop itself has no limit and
            // ends only on a connect or when WSFailed becomes true.
            while (!webSock.isConnected)
            {
                if (WSFailed)
                {
                    break;
                }
                Thread.Sleep(150);
            }
            if (!WSFailed)
            {
                if (printTimer != null)
                {
                    printTimer.Stop();
                }
                IsWSConnSuccess = true;
                RPCFTLog.WriteLogFile("Print Websocket connection established.");
                // Hands webSock to the SocketCommunication singleton as its main socket object
                // before the window is marked connected.
                SocketCommunication.GetInstance.SetSocketObject(webSock);
                Connectionestablished = true;
                UpdateConnectionStatus("");
                // The disconnect handler is attached only after the connect succeeds, so a failed
                // attempt attaches nothing.
                webSock.onDisconnected += new EventHandler(webSock_onDisconnected);
            }
            else
            {
                RPCFTLog.WriteLogFile("SuiteReconnect: false - WS Failed for Print");
                // Clearing App.SuiteReconnect on failure lets the reconnection guards in this
                // class start a new StartSuiteReconnection thread on the next failure.
                App.SuiteReconnect = false;
                Connectionestablished = false;
            }
        }

        /// <summary>
        /// Connects the main relay channel and prepares the URL for the second channel. It builds
        /// strUrl with a machine_id ending in _ft, and stores strUrl2, ending in _ft2, in a field
        /// for StartParallel_SecTCPConnection. It then reuses or replaces webSock, arms a one-shot
        /// 20 s timer and blocks, polling every 150 ms, until the client is connected or WSFailed
        /// is true. On success it restores the UI through the Dispatcher, sets App.connType,
        /// restarts the second-connection receive thread and marks the window connected.
        /// </summary>
        public void initializeClientSocketForWebSocket(bool Suitelaunch = false)
        {

            // INIT WS
            IsWSConnSuccess = false;
            WSFailed = false;

            if (!Suitelaunch)
            {
                App.suiteLaunch = false;
            }

            string strUrl = string.Empty;
            RPCFTLog.WriteLogFile("proxy: " + App.proxy);
            RPCFTLog.WriteLogFile("pt: " + App.proxyTopic);

            // With no relay host, App.connType is still set to the WebSocket type for agent or
            // client before the failure is reported, so later readers of connType see the
            // WebSocket mode.
            if (App.proxy == string.Empty)
            {
                if (Suitelaunch)
                {
                    App.connType = Constants.AGENT_CONN_WS; //agent connects via websockets
                }
                else
                {
                    App.connType = Constants.CLIENT_CONN_WS; //client connects via websockets
                }
                WSFailed = true;
                return;
            }


            // Suite and non-suite launches build the same URLs; they differ only in the log
            // labels, 1 to 3 versus 4 to 6, and in which strUrl2 values get logged. In each,
            // helpdesk=yes is added for the Helpdesk product name and token_owner follows the same
            // rule as the print URL.
            if (Suitelaunch)
            {
                RPCFTLog.WriteLogFile("App.proxyTopic [" + App.proxyTopic + "] App.hostdesc [" + App.hostdesc + "]");
                if (App.strProductname == "Helpdesk")
                {
                    if (string.Compare(App.proxyTopic, App.hostdesc) == 0)
                    {
                        strUrl = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}" + "_ft&auth=true&helpdesk=yes&token={2}", App.proxyTopic, Uri.EscapeDataString(App.hostdesc), App.token);
                        RPCFTLog.WriteLogFile("[1 Wss URL]" + MaskTokenForLog(strUrl));
                        // strUrl2 is a field, not a local, so it outlives this call and is the
                        // address StartParallel_SecTCPConnection dials.
                        strUrl2 = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}" + "_ft2&auth=true&helpdesk=yes&token={2}", App.proxyTopic, Uri.EscapeDataString(App.hostdesc), App.token);
                    }
                    else if (string.Compare(OwnerTopicID, App.proxyTopic) == 0 || string.IsNullOrEmpty(OwnerTopicID))
                    {
                        strUrl = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}" + "_ft&auth=true&helpdesk=yes&token={2}", App.proxyTopic, Uri.EscapeDataString(App.hostdesc), App.token);
                        RPCFTLog.WriteLogFile("[2 Wss URL]" + MaskTokenForLog(strUrl));
                        strUrl2 = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}" + "_ft2&auth=true&helpdesk=yes&token={2}", App.proxyTopic, Uri.EscapeDataString(App.hostdesc), App.token);
                    }
                    else
                    {
                        strUrl = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&token_owner={1}&action=connect_to_host_machine&machine_id={2}" + "_ft&auth=true&helpdesk=yes&token={3}", App.proxyTopic, OwnerTopicID, Uri.EscapeDataString(App.hostdesc), App.token);
                        RPCFTLog.WriteLogFile("[3 Wss URL]" + MaskTokenForLog(strUrl));
                        strUrl2 = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&token_owner={1}&action=connect_to_host_machine&machine_id={2}" + "_ft2&auth=true&helpdesk=yes&token={3}", App.proxyTopic, OwnerTopicID, Uri.EscapeDataString(App.hostdesc), App.token);
                    }
                }
                else
                {
                    if (string.Compare(App.proxyTopic, App.hostdesc) == 0)
                    {
                        strUrl = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}" + "_ft&auth=true&token={2}", App.proxyTopic, Uri.EscapeDataString(App.hostdesc), App.token);
                        RPCFTLog.WriteLogFile("[1 Wss URL]" + MaskTokenForLog(strUrl));
                        strUrl2 = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}" + "_ft2&auth=true&token={2}", App.proxyTopic, Uri.EscapeDataString(App.hostdesc), App.token);
                        RPCFTLog.WriteLogFile("[2 Wss URL_2]" + MaskTokenForLog(strUrl2));

                    }
                    else if (string.Compare(OwnerTopicID, App.proxyTopic) == 0 || string.IsNullOrEmpty(OwnerTopicID))
                    {
                        strUrl = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}" + "_ft&auth=true&token={2}", App.proxyTopic, Uri.EscapeDataString(App.hostdesc), App.token);
                        RPCFTLog.WriteLogFile("[2 Wss URL]" + MaskTokenForLog(strUrl));
                        strUrl2 = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}" + "_ft2&auth=true&token={2}", App.proxyTopic, Uri.EscapeDataString(App.hostdesc), App.token);
                        RPCFTLog.WriteLogFile("[2 Wss URL_2]" + MaskTokenForLog(strUrl2));

                    }
                    else
                    {
                        strUrl = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&token_owner={1}&action=connect_to_host_machine&machine_id={2}" + "_ft&auth=true&token={3}", App.proxyTopic, OwnerTopicID, Uri.EscapeDataString(App.hostdesc), App.token);
                        RPCFTLog.WriteLogFile("[3 Wss URL]" + MaskTokenForLog(strUrl));
                        strUrl2 = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&token_owner={1}&action=connect_to_host_machine&machine_id={2}" + "_ft2&auth=true&token={3}", App.proxyTopic, OwnerTopicID, Uri.EscapeDataString(App.hostdesc), App.token);
                        RPCFTLog.WriteLogFile("[3 Wss URL_2]" + MaskTokenForLog(strUrl2));
                    }
                }
            }
            else
            {
                RPCFTLog.WriteLogFile("App.proxyTopic [" + App.proxyTopic + "] App.hostdesc [" + App.hostdesc + "]");
                if (App.strProductname == "Helpdesk")
                {
                    if (string.Compare(App.proxyTopic, App.hostdesc) == 0)
                    {
                        strUrl = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}" + "_ft&auth=true&helpdesk=yes&token={2}", App.proxyTopic, Uri.EscapeDataString(App.hostdesc), App.token);
                        RPCFTLog.WriteLogFile("[4 Wss URL]" + MaskTokenForLog(strUrl));
                        strUrl2 = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}" + "_ft2&auth=true&helpdesk=yes&token={2}", App.proxyTopic, Uri.EscapeDataString(App.hostdesc), App.token);
                        RPCFTLog.WriteLogFile("[4 Wss URL_2]" + MaskTokenForLog(strUrl2));
                    }
                    else if (string.Compare(OwnerTopicID, App.proxyTopic) == 0 || string.IsNullOrEmpty(OwnerTopicID))
                    {
                        strUrl = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}" + "_ft&auth=true&helpdesk=yes&token={2}", App.proxyTopic, Uri.EscapeDataString(App.hostdesc), App.token);
                        RPCFTLog.WriteLogFile("[5 Wss URL]" + MaskTokenForLog(strUrl));
                        strUrl2 = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}" + "_ft2&auth=true&helpdesk=yes&token={2}", App.proxyTopic, Uri.EscapeDataString(App.hostdesc), App.token);
                        RPCFTLog.WriteLogFile("[5 Wss URL_2]" + MaskTokenForLog(strUrl2));
                    }
                    else
                    {
                        strUrl = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&token_owner={1}&action=connect_to_host_machine&machine_id={2}" + "_ft&auth=true&helpdesk=yes&token={3}", App.proxyTopic, OwnerTopicID, Uri.EscapeDataString(App.hostdesc), App.token);
                        RPCFTLog.WriteLogFile("[6 Wss URL]" + MaskTokenForLog(strUrl));
                        strUrl2 = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&token_owner={1}&action=connect_to_host_machine&machine_id={2}" + "_ft2&auth=true&helpdesk=yes&token={3}", App.proxyTopic, OwnerTopicID, Uri.EscapeDataString(App.hostdesc), App.token);
                        RPCFTLog.WriteLogFile("[6 Wss URL2]" + MaskTokenForLog(strUrl2));
                    }
                }
                else
                {
                    if (string.Compare(App.proxyTopic, App.hostdesc) == 0)
                    {
                        strUrl = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}" + "_ft&auth=true&token={2}", App.proxyTopic, Uri.EscapeDataString(App.hostdesc), App.token);
                        RPCFTLog.WriteLogFile("[4 Wss URL]" + MaskTokenForLog(strUrl));
                        strUrl2 = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}" + "_ft2&auth=true&token={2}", App.proxyTopic, Uri.EscapeDataString(App.hostdesc), App.token);
                        RPCFTLog.WriteLogFile("[4 Wss URL_2]" + MaskTokenForLog(strUrl2));
                    }
                    else if (string.Compare(OwnerTopicID, App.proxyTopic) == 0 || string.IsNullOrEmpty(OwnerTopicID))
                    {
                        strUrl = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}" + "_ft&auth=true&token={2}", App.proxyTopic, Uri.EscapeDataString(App.hostdesc), App.token);
                        RPCFTLog.WriteLogFile("[5 Wss URL]" + MaskTokenForLog(strUrl));
                        strUrl2 = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&action=connect_to_host_machine&machine_id={1}" + "_ft2&auth=true&token={2}", App.proxyTopic, Uri.EscapeDataString(App.hostdesc), App.token);
                        RPCFTLog.WriteLogFile("[5 Wss URL_2]" + MaskTokenForLog(strUrl2));
                    }
                    else
                    {
                        strUrl = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&token_owner={1}&action=connect_to_host_machine&machine_id={2}" + "_ft&auth=true&token={3}", App.proxyTopic, OwnerTopicID, Uri.EscapeDataString(App.hostdesc), App.token);
                        RPCFTLog.WriteLogFile("[6 Wss URL]" + MaskTokenForLog(strUrl));
                        strUrl2 = string.Format("wss://" + App.proxy + "/proxy/connect?username={0}&token_owner={1}&action=connect_to_host_machine&machine_id={2}" + "_ft2&auth=true&token={3}", App.proxyTopic, OwnerTopicID, Uri.EscapeDataString(App.hostdesc), App.token);
                        RPCFTLog.WriteLogFile("[6 Wss URL_2]" + MaskTokenForLog(strUrl2));
                    }
                }
            }


            RPCFTLog.WriteLogFile("wss url :[" + MaskTokenForLog(strUrl) + "]");
            if (App.TestingLogEnable)
            {
                RPCFTLog.WriteLogFile(MaskTokenForLog(strUrl));
            }

            // Same proxy rules as for the print channel: only proxytype 1 or 2 reads the section,
            // and an empty proxyip leaves proxy empty.
            IniFile ini = new IniFile("RPCSettings.ini");
            string proxyip = string.Empty;
            string proxyport = string.Empty;
            string proxyusername = string.Empty;
            string proxypassword = string.Empty;
            string proxy = string.Empty;
            string proxytype = ini.Read("proxytype", "Proxy Settings");
            if ((proxytype == "1") || (proxytype == "2"))
            {
                proxyip = ini.Read("proxyip", "Proxy Settings");
                proxyport = ini.Read("proxyport", "Proxy Settings");
                proxyusername = ini.Read("username", "Proxy Settings");
                proxypassword = ini.Read("password", "Proxy Settings");
                if ((proxyip != null) && (proxyip != string.Empty))
                {
                    proxy = "http://" + proxyip + ":" + proxyport;
                }
            }

            if (webSock == null)
            {
                webSock = new RPCWebSocketClient(
                    strUrl,
                    proxy,
                    proxyusername,
                    proxypassword,
                    false
                );

                RPCFTLog.WriteLogFile("new websocket.");
            }
            else if (!webSock.isConnected)
            {
                webSock = new RPCWebSocketClient(
                strUrl,
                proxy,
                proxyusername,
                proxypassword,
                false
                );
                RPCFTLog.WriteLogFile("websocket reconnection.");
            }
            else
            {
                RPCFTLog.WriteLogFile("old websocket connection.");
            }


            // One-shot timer: TimeOutForWS runs once after 20000 ms and does not repeat, since the
            // period is Infinite. It is stored in the timerws field, so it stays reachable for the
            // whole wait.
            timerws = new System.Threading.Timer(TimeOutForWS, null, 20000, System.Threading.Timeout.Infinite);
            // Blocks the calling thread; at 150 ms per pass, about 133 passes fit into the 20 s
            // timer window.
            while (!webSock.isConnected)
            {
                if (WSFailed)
                {
                    break;
                }
                Thread.Sleep(150);
            }
            if (!WSFailed)
            {
                IsWSConnSuccess = true;
                // WPF elements belong to the dispatcher thread, so the grid changes go through
                // Dispatcher.Invoke, which runs them there and waits until they are done.
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(delegate { FTGrid.IsEnabled = true; FTGrid.Opacity = 1; }));
                RPCFTLog.WriteLogFile("Websocket connection established.");
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(delegate { ConnectingGrid.Visibility = Visibility.Collapsed; NormalFT.Opacity = 1; FTGrid.Opacity = 1; }));
                SocketCommunication.GetInstance.SetSocketObject(webSock);
                if (Suitelaunch)
                {
                    App.connType = Constants.AGENT_CONN_WS; //agent connects via websockets
                }
                else
                {
                    App.connType = Constants.CLIENT_CONN_WS; //client connects via websockets
                }
                // A receive thread from an earlier connection that is still running is aborted
                // before a new ReceiveForSecondConn thread starts, so each successful connect here
                // leaves one such thread started by this method.
                if (SecondConnForLan != null)
                {
                    if (SecondConnForLan.IsAlive)
                    {
                        SecondConnForLan.Abort();
                    }
                }

                SecondConnForLan = new Thread(ReceiveForSecondConn);
                if (SecondConnForLan != null)
                {
                    SecondConnForLan.Start();
                    RPCFTLog.WriteLogFile("Launched Second Connection Thread");
                }
                RPCFTLog.WriteLogFile("SuiteReconnect: false");
                // Clearing App.SuiteReconnect marks the reconnect as finished, which lets the
                // reconnection guards act again on the next failure.
                App.SuiteReconnect = false;
                Connectionestablished = true;
                UpdateConnectionStatus("");
                webSock.onDisconnected += new EventHandler(webSock_onDisconnected);
            }
            else
            {
                RPCFTLog.WriteLogFile("SuiteReconnect: false - WS Failed");
                App.SuiteReconnect = false;
                Connectionestablished = false;
            }
        }

        /// <summary>
        /// Opens the second relay connection, webSock2, to strUrl2, which
        /// initializeClientSocketForWebSocket must already have set. It reads the same proxy
        /// settings, reuses or replaces webSock2, and blocks polling every 150 ms with a 20 s
        /// one-shot timer running. On success webSock2 is registered as the SocketCommunication
        /// second object and its disconnect event goes to the same handler as the main channel. Any
        /// exception is logged and rethrown.
        /// </summary>
        public void StartParallel_SecTCPConnection()
        {
            try
            {
                IniFile ini = new IniFile("RPCSettings.ini");
                string proxytype = ini.Read("proxytype", "Proxy Settings");
                string proxy = string.Empty;
                string proxyusername = string.Empty;
                string proxypassword = string.Empty;
                if ((proxytype == "1") || (proxytype == "2"))
                {
                    string proxyip = ini.Read("proxyip", "Proxy Settings");
                    string proxyport = ini.Read("proxyport", "Proxy Settings");
                    proxyusername = ini.Read("username", "Proxy Settings");
                    proxypassword = ini.Read("password", "Proxy Settings");
                    if (!string.IsNullOrEmpty(proxyip))
                    {
                        proxy = "http://" + proxyip + ":" + proxyport;
                    }
                }

                // Same reuse rule as for webSock: a new client only when none exists or the
                // current one is not connected, otherwise strUrl2 and the proxy values are not
                // used.
                if (webSock2 == null)
                {
                    webSock2 = new WebSocketClient_Con2.RPCWebSocketClient_Con2(
                        strUrl2,
                        proxy,
                        proxyusername,
                        proxypassword,
                        false
                    );

                    RPCFTLog.WriteLogFile("new websocket 2.");
                }
                else if (!webSock2.isConnected_Con2)
                {
                    webSock2 = new WebSocketClient_Con2.RPCWebSocketClient_Con2(
                    strUrl2,
                    proxy,
                    proxyusername,
                    proxypassword,
                    false
                    );
                    RPCFTLog.WriteLogFile("websocket 2 reconnection.");
                }
                else
                {
                    RPCFTLog.WriteLogFile("old websocket 2 connection.");
                }


                RPCFTLog.WriteLogFile("Waiting for websocket connection.");
                // This timer is a local, kept alive until the wait below ends. Its one callback,
                // after 20000 ms, goes to TimeOutForWS_Con2.
                System.Threading.Timer timerws2 = new System.Threading.Timer(TimeOutForWS_Con2, null, 20000, System.Threading.Timeout.Infinite);
                // The loop reads the shared WSFailed field, which this method does not reset, so
                // the value left by the main connection's attempt carries over, and a true value
                // set for either channel ends this wait.
                while (!webSock2.isConnected_Con2)
                {
                    if (WSFailed)
                    {
                        break;
                    }
                    Thread.Sleep(150);
                }
                GC.KeepAlive(timerws2);
                if (!WSFailed)
                {
                    IsWSConnSuccess = true;
                    RPCFTLog.WriteLogFile("Websocket 2 connection established.");

                    // Registers webSock2 as the second stream (con 1), as the LAN twin does.
                    SocketCommunication.GetInstance.SetSocketSecondObject(webSock2);
                    Connectionestablished = true;
                    UpdateConnectionStatus("");
                    // The second channel reports disconnects to webSock_onDisconnected, the same
                    // handler the main channel uses.
                    webSock2.onDisconnected_Con2 += new EventHandler(webSock_onDisconnected);
                }
                else
                {
                    RPCFTLog.WriteLogFile("SuiteReconnect: false - WS Failed in Websocket 2");
                    App.SuiteReconnect = false;
                    Connectionestablished = false;
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception while starting the second connection : " + ex.Message);
                // Rethrown after logging, so the caller or the thread running this method sees the
                // failure.
                throw ex;
            }
        }

        /// <summary>
        /// Runs the second LAN listener on the same App.IP at port App.port + 22, for example 5022
        /// when App.port is 5000. It returns only when binding fails; otherwise it loops forever on
        /// blocking Accept calls. Each accepted socket is stored in LanSocket2, registered as the
        /// SocketCommunication second object and counted in lanSecondAccepts.
        /// </summary>
        public void StartParallel_SecLANConnection()
        {
            RPCFTLog.WriteLogFile("Start Lan Second main Connection");

            Socket sListener2 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
            // Fixed offset with no range check: an App.port above 65513 gives a port over 65535,
            // and the IPEndPoint constructor then throws ArgumentOutOfRangeException, which is
            // outside the try.
            int LanPort2 = App.port + 22;
            if (sListener2 != null)
            {
                IPEndPoint ipLocalIPEndPoint = new IPEndPoint(IPAddress.Parse(App.IP), LanPort2);
                try
                {
                    // Only Bind is guarded: a port already in use ends this method with a log line
                    // and leaves the main connection alone.
                    sListener2.Bind(ipLocalIPEndPoint);
                }
                catch (SocketException ex)
                {
                    RPCFTLog.WriteLogFile("Second LAN listener could not bind port " + LanPort2 + ": " + ex.Message);
                    return;
                }

                // Backlog of 10: peers that connect while the loop is busy wait in this queue
                // until the next Accept.
                sListener2.Listen(10);

                /* Accepting the connection from the client, again each time the host reconnects */
                while (true)
                {
                    // Accept blocks this background thread until a peer connects; the new socket
                    // then takes the place of the previous value of LanSocket2.
                    LanSocket2 = sListener2.Accept();
                    RPCFTLog.WriteLogFile("Start Lan Second Connection main Status" + LanSocket2.Connected.ToString());
                    SocketCommunication.GetInstance.SetSocketSecondObject(LanSocket2);
                    // lanSecondAccepts counts every connection accepted during the life of this
                    // listener.
                    lanSecondAccepts++;
                }

            }

        }

        #endregion
    }
}
