/*
 * Handles broker and connection work for the file-transfer browser window: it tears down and
 * reports a lost host connection, obtains the proxy to use from a broker, and runs the remote
 * print exchange. WebsockBroker opens a websocket to the broker, sends a connect request, and
 * takes the proxy either from settings or from the broker's reply, then starts LogoffFlow to check
 * whether the remote host has no logged-in user. BrokerCommunication does the same job over a
 * plain TCP socket with a fixed 512-byte request. InitializeRPCPrintFlow repeats brokering and
 * connecting until the print command exchange succeeds or ten retries have failed. These methods
 * share newWebSockBroker, webSock and the static App state, so calls that replace newWebSockBroker
 * drop any client that was open.
 */
using System;
using System.IO;
using System.Windows;
using System.Threading;
using System.Net.Sockets;
using System.Text;
using System.Windows.Threading;
using System.Net;
using System.Web.Script.Serialization;
using System.Collections;
using System.Collections.Generic;
namespace ObbeZa
{
    public partial class Browser
    {
        /// <summary>
        /// Runs when the host side drops the websocket. It closes both sockets, may end the
        /// process, then closes or saves state and starts suite reconnection when needed.
        /// </summary>
        void webSock_onDisconnected(object sender, EventArgs e)
        {
            // Unsubscribing first keeps a further disconnect event on this client from running the
            // handler again.
            webSock.onDisconnected -= new EventHandler(webSock_onDisconnected);
            if (webSock != null)
                webSock.CloseConnection();

            if (webSock2 != null)
                webSock2.CloseConnection();

            RPCFTLog.WriteLogFile("WebSock Disconnected on host end.");
                
            // Outside TCP mode and when authentication has not failed, the user sees the failure
            // and the process ends. Invoke waits for the delegate, which shuts the application
            // down and kills the process, so later steps only run when this branch is not taken.
            if(App.connType != (int)ConnectionType.TCP && !App.AuthFailed)
                 this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(()=>
                 {
                         Window window = null;
                            // In drag-and-drop and copy-and-paste modes the message box gets no
                            // owner window; otherwise it is parented to this window.
                            if (!(App.dragAndDrop || App.CopyAndPaste || App.H2VCopyAndPaste))
                            {
                                window = this;
                            }
                            CommonUtilityFunctions.ShowMsgBox(window, "Connection Failed", 0, "CalvaBex");
                             Application.Current.Shutdown();
                            System.Diagnostics.Process.GetCurrentProcess().Kill();
                    }));

            // Transfer-only modes close the viewer; the normal browser keeps its current directory
            // through SaveDirectory instead.
            if (App.H2VdragAndDrop || App.dragAndDrop || App.H2VCopyAndPaste || App.CopyAndPaste)
            {
                RPCFTLog.WriteLogFile("WebSock Disconnected on host end. Closing FTViewer for copy/paste drag/drop");
                OnClose();
            }
            else
                SaveDirectory();

            if (!App.AuthFailed)
            {
                // The network-break message goes to the client pipe only in the plain browser
                // mode; H2V drag-and-drop is not in this list, so it still sends it.
                if (!App.dragAndDrop && !App.CopyAndPaste && !App.H2VCopyAndPaste && !App.suiteLaunch)
                {
                    ClientPipe.WriteMessage("105|network break down");
                    RPCFTLog.WriteLogFile("network break down.....");                
                }
                Connectionestablished = false;
                UpdateConnectionStatus("Connection failed");
                // Reconnection is attempted only for a suite launch that is not already
                // reconnecting and whose shared socket is really down.
                bool IsSockConnected = SocketCommunication.GetInstance.CheckIfConnected();
                if(App.suiteLaunch && !App.SuiteReconnect && !IsSockConnected)
                {
                    // At most one reconnection thread runs at a time: a new one starts when none
                    // exists or the previous one has finished, and a live one is only logged.
                    if (SuiteReconnectionThread == null)
                        {
                        RPCFTLog.WriteLogFile("Suite Reconnection...");
                        SuiteReconnectionThread = new Thread(new ThreadStart(StartSuiteReconnection));
                            if (SuiteReconnectionThread != null)
                                    SuiteReconnectionThread.Start();
                        }
                        else
                        {
                            if(!SuiteReconnectionThread.IsAlive)
                            {
                            RPCFTLog.WriteLogFile("Suite reconnection...");
                            SuiteReconnectionThread = new Thread(new ThreadStart(StartSuiteReconnection));
                                if (SuiteReconnectionThread != null)
                                        SuiteReconnectionThread.Start(); 
                            }
                            else
                            {
                                RPCFTLog.WriteLogFile("Suite reconnection - Active");
                            }
                        }
                 }
             }

        }
        
        /// <summary>
        /// Connects to the websocket broker and asks it to connect to App.hostdesc, returning true
        /// once a proxy is known and stored in App.proxy. It returns false when fewer than 8
        /// arguments were given, when the broker's first message is empty, when the send fails, or
        /// when any exception is logged.
        /// </summary>
        private bool WebsockBroker(int bestproxynumber)
        {
            bool bIsWebsockSuccess = false;
            RPCFTLog.WriteLogFile("WebsockBroker()");
            try
            {
                if (App.NoOfArguements >= 8)
                {
                    string URL = string.Empty;
                    IniFile ini = new IniFile("RPCSettings.ini");
                    string ProxyIP = string.Empty;
                    string ProxyPort = string.Empty;
                    string ProxyUserName = string.Empty;
                    string ProxyPassword = string.Empty;
                    string proxychain = string.Empty;
                    string distance = string.Empty;
                    string HostInfo = string.Empty;
                    // The numbered key is read first, so bestproxynumber 2 reads "HostBestProxy2";
                    // an empty value falls back to the plain "HostBestProxy" key.
                    string newvproxy = ini.Read("HostBestProxy" + bestproxynumber, App.hostdesc);
                    hostos = ini.Read("HostOS", App.hostdesc);
                    if (string.IsNullOrEmpty(newvproxy))
                    {
                        newvproxy = ini.Read("HostBestProxy", App.hostdesc);
                    }
                    // Only the text before the last colon is kept, so "vp1:8080" becomes "vp1". A
                    // value with no colon, or whose only colon is at index 0, stays as it is.
                    int portstart = (newvproxy).LastIndexOf(":");
                    if (portstart > 0)
                    {
                        newvproxy = (newvproxy).Substring(0, portstart);
                    }
                    RPCFTLog.WriteLogFile("RPC : Best vproxy [" + newvproxy + "], Host Name" + App.hostdesc);
                    string ProxyType = ini.Read("proxytype", "Proxy Settings");
                    string userFN = ini.Read("FirstName", "General Settings");
                    string strUserPlanType = GetUserPlanTye();
                    // Proxy credentials are used only for proxy types "1" and "2"; with an empty
                    // proxy IP the chain stays empty even if the other values were read.
                    if (ProxyType == "1" || ProxyType == "2")
                    {
                        ProxyIP = ini.Read("proxyip", "Proxy Settings");
                        ProxyPort = ini.Read("proxyport", "Proxy Settings");
                        ProxyUserName = ini.Read("username", "Proxy Settings");
                        ProxyPassword = ini.Read("password", "Proxy Settings");
                        if (!string.IsNullOrEmpty(ProxyIP))
                            proxychain = "http://" + ProxyIP + ":" + ProxyPort;
                    }
                    string defaultb2buseremail = (App.username);//B2B
                    RPCFTLog.WriteLogFile("App.proxyTopic [" + App.proxyTopic + "] App.hostdesc [" + App.hostdesc + "]");
                    // The URL has three forms: no token_owner when the topic equals the host
                    // description or the owner topic is empty or matches, otherwise
                    // token_owner=OwnerTopicID. This product-name branch also adds helpdesk=yes.
                    if (App.strProductname == "Helpdesk")
                    {
                        if (string.Compare(App.proxyTopic, App.hostdesc) == 0)
                            URL = "wss://" + App.WebSocketBroker + "/proxy/remotehosts?username=" + defaultb2buseremail + "&machine_id=" + App.MACID + "&action=connect&helpdesk=yes&token=" + App.token;
                        else if (string.Compare(OwnerTopicID, App.proxyTopic) == 0 || (string.IsNullOrEmpty(OwnerTopicID)))
                            URL = "wss://" + App.WebSocketBroker + "/proxy/remotehosts?username=" + defaultb2buseremail + "&machine_id=" + App.MACID + "&action=connect&helpdesk=yes&token=" + App.token;
                        else
                            URL = "wss://" + App.WebSocketBroker + "/proxy/remotehosts?username=" + defaultb2buseremail + "&token_owner=" + OwnerTopicID + "&machine_id=" + App.MACID + "&action=connect&helpdesk=yes&token=" + App.token;
                    }
                    else
                    {
                        if (string.Compare(App.proxyTopic, App.hostdesc) == 0)
                            URL = "wss://" + App.WebSocketBroker + "/proxy/remotehosts?username=" + defaultb2buseremail + "&machine_id=" + App.MACID + "&action=connect&token=" + App.token;
                        else if (string.Compare(OwnerTopicID, App.proxyTopic) == 0 || (string.IsNullOrEmpty(OwnerTopicID)))
                            URL = "wss://" + App.WebSocketBroker + "/proxy/remotehosts?username=" + defaultb2buseremail + "&machine_id=" + App.MACID + "&action=connect&token=" + App.token;
                        else
                            URL = "wss://" + App.WebSocketBroker + "/proxy/remotehosts?username=" + defaultb2buseremail + "&token_owner=" + OwnerTopicID + "&machine_id=" + App.MACID + "&action=connect&token=" + App.token;

                    }
                    // Any earlier broker client is closed and dropped before the new one is
                    // created, so only one broker connection is held in newWebSockBroker.
                    if (newWebSockBroker != null)
                    {
                        if (newWebSockBroker.isConnected)
                        {
                            newWebSockBroker.CloseConnection();
                        }
                        newWebSockBroker = null;
                    }
                    newWebSockBroker = new WebSocketClient.RPCWebSocketClient(URL, proxychain, ProxyUserName, ProxyPassword, true);
                    newWebSockBroker.isConnected = true;
                    // The connect request is sent only after the broker has sent a non-empty first
                    // message; an empty one leaves the method returning false.
                    if (!String.IsNullOrEmpty(newWebSockBroker.ReceiveDataForBroker()))
                    {
                        // conntype is "2" for a normal connect and "3" when App.SuiteReconnect is
                        // set.
                        string strconntype = "2";
                        if (App.SuiteReconnect)
                        {
                            strconntype = "3";
                        }
                        string dataToSend = "";
                        // vproxy is included only when settings gave one. firstname carries the
                        // user's name only for the "enterprise" plan, is sent empty for other
                        // plans when vproxy is present, and is left out for them when vproxy is
                        // absent.
                        if (!String.IsNullOrEmpty(newvproxy))
                        {
                            if( strUserPlanType== "enterprise")
                                dataToSend = "{\"message_type\":\"MESSAGE_TO\",\"to_machine_id\":\"" + App.hostMacID + "\",\"to_username\":\"" + App.proxyTopic + "\",message_details:{\"type\":\"connect\",\"hostdesc\":\"" + App.hostdesc + "\",\"conntype\":\"" + strconntype + "\",\"vproxy\":\"" + newvproxy + "\",\"firstname\":\"" + userFN + "\",\"hostOsname\":\"" + App.hostOSUser + "\",\"hostOspass\":\"" + App.hostOSPass + "\"}}";
                            else
                                dataToSend = "{\"message_type\":\"MESSAGE_TO\",\"to_machine_id\":\"" + App.hostMacID + "\",\"to_username\":\"" + App.proxyTopic + "\",message_details:{\"type\":\"connect\",\"hostdesc\":\"" + App.hostdesc + "\",\"conntype\":\"" + strconntype + "\",\"vproxy\":\"" + newvproxy + "\",\"firstname\":\"\",\"hostOsname\":\"" + App.hostOSUser + "\",\"hostOspass\":\"" + App.hostOSPass + "\"}}";
                        }
                        else
                        {
                            if (strUserPlanType == "enterprise")
                                dataToSend = "{\"message_type\":\"MESSAGE_TO\",\"to_machine_id\":\"" + App.hostMacID + "\",\"to_username\":\"" + App.proxyTopic + "\",message_details:{\"type\":\"connect\",\"hostdesc\":\"" + App.hostdesc + "\",\"conntype\":\"" + strconntype + "\",\"firstname\":\"" + userFN + "\",\"hostOsname\":\"" + App.hostOSUser + "\",\"hostOspass\":\"" + App.hostOSPass + "\"}}";
                            else
                                dataToSend = "{\"message_type\":\"MESSAGE_TO\",\"to_machine_id\":\"" + App.hostMacID + "\",\"to_username\":\"" + App.proxyTopic + "\",message_details:{\"type\":\"connect\",\"hostdesc\":\"" + App.hostdesc + "\",\"conntype\":\"" + strconntype + "\",\"hostOsname\":\"" + App.hostOSUser + "\",\"hostOspass\":\"" + App.hostOSPass + "\"}}";
                        }
                        bool requestSuccess = newWebSockBroker.SendData(dataToSend);
                        if (!requestSuccess)
                        {
                            return false;
                        }
                            // The logoff check thread reads from the same broker client, so it is
                            // started only after this method has finished reading from it.
                            Thread t1 = new Thread(new ThreadStart(LogoffFlow));
                        // A proxy from settings is used directly without waiting for a broker
                        // reply.
                        if (!String.IsNullOrEmpty(newvproxy))
                        {
                            t1.Start();
                            App.proxy = newvproxy;
                            RPCFTLog.WriteLogFile("Connected proxy : [" + newvproxy + "]");
                            return true;
                        }
                        // With no configured proxy, the method blocks until the broker sends a
                        // matching bestproxy message or the connection ends.
                        bIsWebsockSuccess = GentrateBestProxyUsingWebSocketCall();
                        t1.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Unable to connect to new broker: " + ex.ToString());
            }
            return bIsWebsockSuccess;
        }
        /// <summary>
        /// Runs on its own thread after a broker connect. When the host version qualifies, it reads
        /// the broker's next reply and, if the host is logged off, tells the user and ends the
        /// process.
        /// </summary>
        private void LogoffFlow()
        {
            try
            {
                RPCFTLog.WriteLogFile("Jordan 2");
                string responce = null;
                // If the check is skipped, IsHostLogOffState keeps whatever value it already had.
                // An exception from VersionCheckForlogOut, such as a malformed host version, is
                // caught below and logged.
                if (newWebSockBroker.isConnected && VersionCheckForlogOut() >= 0)
                {
                    responce = newWebSockBroker.ReceiveDataForBroker();
                    RPCFTLog.WriteLogFile("Broker Reaponce for log out state : [" + responce + "]");
                    IsHostLogOffState = HostlogoffState(responce);
                }
                if (IsHostLogOffState)
                {
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(() =>
                    {
                        Window window = null;
                        // The message box has no owner in drag-and-drop and copy-and-paste modes,
                        // as in the disconnect handler.
                        if (!(App.dragAndDrop || App.CopyAndPaste || App.H2VCopyAndPaste))
                        {
                            window = this;
                        }
                        CommonUtilityFunctions.ShowMsgBox(window, "Ensure that a user is logged in on the remote computer to initiate file transfer.", 1, "CalvaBex");
                        Application.Current.Shutdown();
                        System.Diagnostics.Process.GetCurrentProcess().Kill();
                    }));
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Log off " + ex.ToString());
            }
        }
        /// <summary>
        /// Returns a non-negative value when the logoff check applies: always 1 for Mac hosts or
        /// host OS type "2", otherwise the comparison of App.hostVersion with the reference
        /// version.
        /// </summary>
        public static int VersionCheckForlogOut()
        {
            Version refVersion = new Version("7.6.37");
            // The host version is parsed before the OS check, so a null or malformed
            // App.hostVersion throws even for Mac hosts.
            Version currentVersion = new Version(App.hostVersion);
            if (App.ISHostMAC || App.hostOsType == "2")
            {
                return 1;
            }
            // Version.CompareTo gives a positive value for a newer host, so "7.6.40" yields 1,
            // "7.6.37" yields 0 and "7.5.9" yields -1.
            return currentVersion.CompareTo(refVersion);
        }
        /// <summary>
        /// Returns true when the first broker message that parses has a "type" field equal to
        /// "Error". It reads further messages only while earlier ones are empty or fail to parse,
        /// and returns false if the connection ends first.
        /// </summary>
        bool HostlogoffState(string brokerResponce)
        {
            bool istheStateLogOff = false;
            try
            {
                // The first pass looks at the reply already read; every further pass reads the
                // broker's next message, so an empty or unreadable reply does not spin.
                string responseFromSocket = brokerResponce;
                while (newWebSockBroker.isConnected)
                {
                    if (!String.IsNullOrEmpty(responseFromSocket))
                    {
                        try
                        {
                            JavaScriptSerializer js = new JavaScriptSerializer();
                            // The deserializer yields a dictionary for a JSON object, read here as
                            // key/value pairs. A null result or a non-object reply throws inside
                            // the inner try, so the next message is read instead.
                            ICollection responsearg = js.DeserializeObject(responseFromSocket) as ICollection;
                            foreach (var kvp in responsearg)
                            {
                                KeyValuePair<string, object> kvp1 = (KeyValuePair<string, object>)kvp;
                                // The key match ignores case, but the value must be exactly
                                // "Error".
                                if (kvp1.Key.ToLower() == "type")
                                {
                                    if (kvp1.Value.ToString() == "Error")
                                    {
                                        istheStateLogOff = true;
                                        RPCFTLog.WriteLogFile("Remote computer on logoff state");
                                    }
                                    break;
                                }
                            }
                            // The loop stops after the first message that parses, even if it has
                            // no type field.
                            break;
                        }
                        catch (Exception e12)
                        {
                            RPCFTLog.WriteLogFile("writing HostList from viewer broker call: " + e12.Message);
                        }
                    }
                    responseFromSocket = newWebSockBroker.ReceiveDataForBroker();
                }
            }
            catch (Exception e0)
            {
                RPCFTLog.WriteLogFile("No Data recived from " + e0.Message);
            }
            return istheStateLogOff;
        }

        /// <summary>
        /// Reads broker messages until one of type bestproxy names this host, then stores its proxy
        /// in App.proxy and returns true. It returns false only when isConnected becomes false or a
        /// receive throws.
        /// </summary>
        private bool GentrateBestProxyUsingWebSocketCall()
        {
            bool bIsWebsockSuccess = false;
            try
            {

                // There is no timeout: the loop ends only through a matching bestproxy message,
                // the connection flag turning false, or an exception outside the inner parse
                // handler.
                while (newWebSockBroker.isConnected)
                {
                    string responseFromSocket = newWebSockBroker.ReceiveDataForBroker();
                    if (!String.IsNullOrEmpty(responseFromSocket))
                    {
                        try
                        {
                            JavaScriptSerializer js = new JavaScriptSerializer();
                            ICollection responsearg = js.DeserializeObject(responseFromSocket) as ICollection;
                            string strType = string.Empty;
                            foreach (var kvp in responsearg)
                            {
                                KeyValuePair<string, object> kvp1 = (KeyValuePair<string, object>)kvp;
                                if (kvp1.Key.ToLower() == "type")
                                {
                                    strType = kvp1.Value.ToString();
                                    break;
                                }
                            }
                            // Types are matched without regard to case; host_details and connect
                            // are read and ignored, and any other type is logged.
                            if (!string.IsNullOrEmpty(strType))
                            {
                                switch (strType.ToLower())
                                {
                                    case "host_details":
                                        break;
                                    case "bestproxy":
                                        string strHostDesc = string.Empty;
                                        string strBestProxy = string.Empty;
                                        foreach (var kvp in responsearg)
                                        {
                                            KeyValuePair<string, object> kvp1 = (KeyValuePair<string, object>)kvp;
                                            if (kvp1.Key.ToLower() == "hostdesc")
                                            {
                                                strHostDesc = kvp1.Value.ToString();
                                            }
                                            else if (kvp1.Key.ToLower() == "bestproxy")
                                            {
                                                strBestProxy = kvp1.Value.ToString();
                                            }
                                        }
                                        RPCFTLog.WriteLogFile("HD: " + strHostDesc + " BP: " + strBestProxy);
                                        // A bestproxy message counts only when both fields are
                                        // non-empty and the host description matches App.hostdesc
                                        // exactly, so replies for other hosts are skipped and
                                        // reading continues.
                                        if (!string.IsNullOrEmpty(strHostDesc) && !string.IsNullOrEmpty(strBestProxy) && strHostDesc == App.hostdesc)
                                        {
                                            RPCFTLog.WriteLogFile("Assigned BP: " + strBestProxy);
                                            // The proxy is trimmed, so " vp1 " is stored as "vp1".
                                            App.proxy = strBestProxy.Trim();
                                            bIsWebsockSuccess = true;
                                            return bIsWebsockSuccess;
                                        }
                                        break;
                                    case "connect":
                                        break;
                                    default:
                                        RPCFTLog.WriteLogFile("Unknown type " + strType + " received from broker");
                                        break;
                                }
                            }
                            else
                                RPCFTLog.WriteLogFile("Empty/Non-Standard output from viewer broker call");
                        }
                        catch (Exception e12)
                        {
                            // A reply that is not a JSON object, or a field with a null value, is
                            // logged here and the loop reads the next message.
                            RPCFTLog.WriteLogFile("writing HostList from viewer broker call: " + e12.Message);
                        }
                    }
                }
            }
            catch (Exception e0)
            {
                RPCFTLog.WriteLogFile("No Data recived from " + e0.Message);
            }
            return bIsWebsockSuccess;
        }
        /// <summary>
        /// Opens a broker websocket for remote printing and sends one connect request with conntype
        /// "4". It returns true once the request is sent and does not wait for any proxy reply.
        /// </summary>
        private bool WebsockBrokerForRemotePrinting()
        {
            bool bIsWebsockSuccess = false;
            try
            {
                string URL = string.Empty;
                IniFile ini = new IniFile("RPCSettings.ini");
                // Unlike WebsockBroker, the username in the URL is looked up in the "AT" section
                // under App.username, and there is no argument-count check.
                string defaultb2buseremail = ini.Read(App.username, "AT");
                string ProxyIP = string.Empty;
                string ProxyPort = string.Empty;
                string ProxyUserName = string.Empty;
                string ProxyPassword = string.Empty;
                string proxychain = string.Empty;
                string ProxyType = ini.Read("proxytype", "Proxy Settings");
                if (ProxyType == "1" || ProxyType == "2")
                {
                    ProxyIP = ini.Read("proxyip", "Proxy Settings");
                    ProxyPort = ini.Read("proxyport", "Proxy Settings");
                    ProxyUserName = ini.Read("username", "Proxy Settings");
                    ProxyPassword = ini.Read("password", "Proxy Settings");
                    if (!string.IsNullOrEmpty(ProxyIP))
                        proxychain = "http://" + ProxyIP + ":" + ProxyPort;
                }
                RPCFTLog.WriteLogFile("App.proxyTopic [" + App.proxyTopic + "] App.hostdesc [" + App.hostdesc + "]");
                // The same three URL forms as WebsockBroker, each with ping=yes added, and
                // helpdesk=yes in this branch.
                if (App.strProductname == "Helpdesk")
                {
                    if (string.Compare(App.proxyTopic, App.hostdesc) == 0)
                        URL = "wss://" + App.WebSocketBroker + "/proxy/remotehosts?username=" + defaultb2buseremail + "&machine_id=" + App.MACID + "&action=connect&token=" + App.token + "&ping=yes&helpdesk=yes";
                    else if (string.Compare(OwnerTopicID, App.proxyTopic) == 0 || (string.IsNullOrEmpty(OwnerTopicID)))
                        URL = "wss://" + App.WebSocketBroker + "/proxy/remotehosts?username=" + defaultb2buseremail + "&machine_id=" + App.MACID + "&action=connect&token=" + App.token + "&ping=yes&helpdesk=yes";
                    else
                        URL = "wss://" + App.WebSocketBroker + "/proxy/remotehosts?username=" + defaultb2buseremail + "&token_owner=" + OwnerTopicID + "&machine_id=" + App.MACID + "&action=connect&token=" + App.token + "&ping=yes&helpdesk=yes";
                }
                else
                {
                    if (string.Compare(App.proxyTopic, App.hostdesc) == 0)
                        URL = "wss://" + App.WebSocketBroker + "/proxy/remotehosts?username=" + defaultb2buseremail + "&machine_id=" + App.MACID + "&action=connect&token=" + App.token + "&ping=yes";
                    else if (string.Compare(OwnerTopicID, App.proxyTopic) == 0 || (string.IsNullOrEmpty(OwnerTopicID)))
                        URL = "wss://" + App.WebSocketBroker + "/proxy/remotehosts?username=" + defaultb2buseremail + "&machine_id=" + App.MACID + "&action=connect&token=" + App.token + "&ping=yes";
                    else
                        URL = "wss://" + App.WebSocketBroker + "/proxy/remotehosts?username=" + defaultb2buseremail + "&token_owner=" + OwnerTopicID + "&machine_id=" + App.MACID + "&action=connect&token=" + App.token + "&ping=yes";

                }
                // Any earlier broker client is closed and replaced, which also affects
                // WebsockBroker and the logoff check that share newWebSockBroker.
                if (newWebSockBroker != null)
                {
                    if (newWebSockBroker.isConnected)
                    {
                        newWebSockBroker.CloseConnection();
                    }
                    newWebSockBroker = null;
                }
                newWebSockBroker = new WebSocketClient.RPCWebSocketClient(URL, proxychain, ProxyUserName, ProxyPassword, true);
                newWebSockBroker.isConnected = true;
                // As in WebsockBroker, the request waits for a non-empty first message; an empty
                // one returns false and counts as a failed try in InitializeRPCPrintFlow.
                if (!String.IsNullOrEmpty(newWebSockBroker.ReceiveDataForBroker()))
                {
                    string strconntype = "4";
                    string dataToSend = "{\"message_type\":\"MESSAGE_TO\",\"to_machine_id\":\"" + App.hostMacID + "\",\"to_username\":\"" + App.proxyTopic + "\",message_details:{\"type\":\"connect\",\"hostdesc\":\"" + App.hostdesc + "\",\"conntype\":\"" + strconntype + "\"}}";
                    bool requestSuccess = newWebSockBroker.SendData(dataToSend);
                    if (!requestSuccess)
                    {
                        return false;
                    }
                    // No vproxy, firstname or OS credentials are sent in this request.
                    bIsWebsockSuccess = true;
                }
                
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Unable to connect to new broker: " + ex.ToString());
            }
            return bIsWebsockSuccess;
        }
        /// <summary>
        /// Gets the proxy from the TCP broker with a fixed-size request and a length-prefixed
        /// reply, storing it in App.proxy. It returns false for fewer than 8 arguments, a status
        /// byte other than '1', a non-positive length, or any exception.
        /// </summary>
        private bool BrokerCommunication()
        {
           bool bIsBrokerSuccess = false;
            try
            {
                if (App.NoOfArguements >= 8)
                {
                    IPEndPoint brokerEndPoint = new IPEndPoint(IPAddress.Parse("203.0.113.10"), 4568);
                    new System.Net.SocketPermission(NetworkAccess.Accept, TransportType.All, "", System.Net.SocketPermission.AllPorts);
                    Socket socketBroker = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                    if (socketBroker != null)
                    {
                        socketBroker.Connect(brokerEndPoint);
                        StringBuilder reqStr = new StringBuilder();
                        // The request is "PUB#", then username and host description with no
                        // separator, then "#2@#*", or "#3@#*" on suite reconnect. For username "u"
                        // and host "h" that gives "PUB#uh#2@#*", 11 bytes.
                        reqStr.Append("PUB#");
                        reqStr.Append(App.username);
                        reqStr.Append(App.hostdesc);
                        if (App.SuiteReconnect)
                        {
                            reqStr.Append("#3@#*");
                        }
                        else
                            reqStr.Append("#2@#*");
                        string requestStr = reqStr.ToString();

                        socketBroker.SendTimeout = 3000;
                        // The request is always 512 bytes: the UTF-8 text first, then zero bytes,
                        // so the 11-byte example is followed by 501 zeros.
                        Byte[] request = new Byte[512];
                        Byte[] host = System.Text.Encoding.UTF8.GetBytes(requestStr);
                        for (int i = 0; i < host.Length; i++)
                        {
                            request[i] = host[i];
                        }
                        if (host.Length < 512)
                        {
                            for (int i = host.Length; i < 512; i++)
                            {
                                request[i] = 0;
                            }
                        }
                        socketBroker.Send(request, 512, SocketFlags.None);

                        Byte[] msg = new Byte[1];
                        socketBroker.Receive(msg, 1, SocketFlags.None);
                        // The first reply byte is a status; only the character '1' leads to
                        // reading a proxy.
                        if (msg[0] == '1')
                        {
                            Byte[] arrLen = new Byte[4];
                            socketBroker.Receive(arrLen, 4, SocketFlags.None);
                            // The length is four bytes read in the machine's byte order by
                            // BitConverter, followed by that many bytes of UTF-8 proxy text.
                            int len = BitConverter.ToInt32(arrLen, 0);

                            if (len > 0)
                            {
                                Byte[] proxyArr = new Byte[len];
                                socketBroker.Receive(proxyArr, len, SocketFlags.None);
                                App.proxy = System.Text.Encoding.UTF8.GetString(proxyArr);
                                bIsBrokerSuccess = true;
                            }
                            else
                            {
                                bIsBrokerSuccess = false;
                            }
                        }
                        else
                        {
                            bIsBrokerSuccess = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                bIsBrokerSuccess = false;
                RPCFTLog.WriteLogFile("Unable to connect to broker.");
                if (App.TestingLogEnable)
                {
                    RPCFTLog.WriteLogFile("exception : " + ex.ToString());
                }
            }
            return bIsBrokerSuccess;
        }
            /// <summary>
            /// Runs the remote print exchange over the websocket connection, retrying on failure,
            /// and closes the window about two seconds after it finishes. The first pass skips the
            /// broker; every later pass brokers again through WebsockBrokerForRemotePrinting.
            /// </summary>
            public void InitializeRPCPrintFlow()
        {
            int i = 0;
            while (true)
            {
                try
                {
                    // Starting at true makes the first pass (i == 0) go straight to the websocket
                    // without brokering.
                    bool bIsBrokerSuccess = true;
                    if (i > 0)
                    {
                        bIsBrokerSuccess = WebsockBrokerForRemotePrinting();
                    }
                    if ( !bIsBrokerSuccess)
                    {
                        i++;
                        // A failed broker call adds to the same counter as socket errors: with i
                        // reaching 11 the flow stops, so one first attempt is followed by at most
                        // ten retries, each after a 100 ms pause.
                        if (i < 11)
                        {
                            Thread.Sleep(100);
                            this.Dispatcher.Invoke(DispatcherPriority.DataBind, new System.Windows.Forms.MethodInvoker(() => { Progress.Text = "Retrying CalvaBex printing"; }));
                            continue;
                        }
                        else
                        {
                            RPCFTLog.WriteLogFile("Aborted Retry as connection didn't succeed for continuous 10 tries.");
                            this.Dispatcher.Invoke(DispatcherPriority.DataBind, new System.Windows.Forms.MethodInvoker(() => { MessageBox.Show("Aborted Remote printing,please try again!"); }));
                            break;
                        }
                    }

                    // IsWSConnSuccess is read right after this call, so it must reflect the
                    // connection just attempted.
                    InitializeRPCPrintClientSocketForWebSocket(false);
                    if (!IsWSConnSuccess)
                    {
                        // A print websocket that did not connect goes to the retry below.
                        throw new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.NotConnected);
                    }

                    this.Dispatcher.Invoke(DispatcherPriority.DataBind, new System.Windows.Forms.MethodInvoker(() => {Progress.Text = "Processing Remote Print";}));

                    // The log line names byte 54 as the print command. The host then answers with,
                    // in order: a 4-byte name length, the name, an 8-byte file length, a 4-byte
                    // length and its string.
                    byte[] arrCmd = new byte[1];
                    arrCmd[0] = 54;
                    SocketCommunication.GetInstance.Send(arrCmd, 1, 0);
                    RPCFTLog.WriteLogFile("Sent RPC_HFT_CMD_PRINT from FT Viewer to FT Host");

                    byte[] filenameLenArr = new byte[4];
                    SocketCommunication.GetInstance.Receive(ref filenameLenArr, 4, 0, 0);
                    int filenameLen = BitConverter.ToInt32(filenameLenArr, 0);
                    RPCFTLog.WriteLogFile("FileNameArrLen " + filenameLen);

                    byte[] filenameArr = new byte[filenameLen];
                    SocketCommunication.GetInstance.Receive(ref filenameArr, filenameLen, 0, 0);
                    string fileName = Encoding.UTF8.GetString(filenameArr, 0, filenameLen);
                    RPCFTLog.WriteLogFile("FileName " + fileName);
                    // The extension is the text after the last dot, so "a/b.report.pdf" gives
                    // "pdf". A name with no dot gives index -1 plus 1, which is the whole name.
                    string extPrint = fileName.Substring(fileName.LastIndexOf('.') + 1);
                    // Both slash kinds count as separators, so "docs/report.pdf" gives
                    // "report.pdf". The index comes from the replaced string, which has the same
                    // length as fileName up to that point, so it is valid on fileName.
                    string file_Name = fileName.Substring(fileName.Replace('/', '\\').TrimEnd('\\').LastIndexOf('\\') + 1);

                    // The file length and the string after it are read so the stream stays in
                    // step; here they are only logged.
                    byte[] fileLenArr = new byte[8];
                    SocketCommunication.GetInstance.Receive(ref fileLenArr, 8, 0, 0);
                    long fileLen = BitConverter.ToInt64(fileLenArr, 0);
                    RPCFTLog.WriteLogFile("fileLen " + fileLen);

                    byte[] lmdFileArrLen = new byte[4];
                    SocketCommunication.GetInstance.Receive(ref lmdFileArrLen, 4, 0, 0);
                    int lmdFileLen = BitConverter.ToInt32(lmdFileArrLen, 0);
                    RPCFTLog.WriteLogFile("lmdFileArrLen " + lmdFileLen);

                    byte[] lmdFileArr = new byte[lmdFileLen];
                    SocketCommunication.GetInstance.Receive(ref lmdFileArr, lmdFileLen, 0, 0);
                    string lmdFile = Encoding.UTF8.GetString(lmdFileArr, 0, lmdFileLen);
                    RPCFTLog.WriteLogFile("lmdFile " + lmdFile);
                    RPCFTLog.WriteLogFile("Recived File from remote printer driver [" + file_Name + "]Extension of file[" + extPrint + "]");
                    // An empty file name skips printing but still sends the closing command below.
                    if (!string.IsNullOrEmpty(file_Name))
                    {
                        StartPrintEngine(extPrint, file_Name);
                    }
                    else
                    {
                        RPCFTLog.WriteLogFile("Recived File from remote printer driver is empty - print failed closing FT window");
                        MessageBox.Show("Unable to print document, Try again.");
                    }
                    
                    // The log line names byte 55 as the close message. The pause that follows
                    // gives it time to be sent before the websocket is closed.
                    byte[] arrCmd2 = new byte[1];
                    arrCmd2[0] = 55;
                    SocketCommunication.GetInstance.Send(arrCmd2, 1, 0); 
                    RPCFTLog.WriteLogFile("Sent message to close ");
                    Thread.Sleep(1000);
                    if (webSock != null && webSock.isConnected)
                        webSock.CloseConnection();
                }
                catch (System.Net.Sockets.SocketException se)
                {
                    // A socket error, including the one raised above for a failed connection,
                    // closes the websocket and counts as one try.
                    i++;
                    if (webSock != null && webSock.isConnected)
                        webSock.CloseConnection();
                    RPCFTLog.WriteLogFile("Socket exception during printing: " + se.ToString());
                    // Up to 10 tries, each through the broker again (i > 0 above).
                    if (i < 11)
                    {
                        RPCFTLog.WriteLogFile("Retrying");
                        this.Dispatcher.Invoke(DispatcherPriority.DataBind, new System.Windows.Forms.MethodInvoker(() => { Progress.Text = "Retrying CalvaBex printing"; }));
                        continue;
                    }

                    RPCFTLog.WriteLogFile("Aborted Retry as connection didn't succeed for continuous 10 tries.");
                    this.Dispatcher.Invoke(DispatcherPriority.DataBind, new System.Windows.Forms.MethodInvoker(() => { Progress.Text = "Remote Printing Failed. Try again."; }));
                    break;
                }
                catch (Exception e)
                {
                    // Any other exception is logged and not retried; control reaches the break
                    // below and the window closes.
                    RPCFTLog.WriteLogFile("exception during printing: " + e.ToString());
                }
                // A pass that completes, or ends in a non-socket exception, leaves the loop; only
                // continue statements start another pass.
                break;
            }
            // The window is closed on the UI thread after a 2-second pause, whether printing
            // worked or not.
            Thread.Sleep(2000);
            this.Dispatcher.Invoke(DispatcherPriority.DataBind, new System.Windows.Forms.MethodInvoker(() => {this.Close();}));
        }

       

        /// <summary>
        /// Reads a whole file into one byte array. The extension of the file is not checked.
        /// </summary>
        public byte[] ReadPDF(string filePath)
        {
            byte[] b;
            // The stream is opened before the try, so a failed open throws to the caller with
            // nothing left to close.
            FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            try
            {
                int fileLength = (int) fs.Length;
                b = new byte[fileLength];
                int readLen;
                int nextNo = 0;
                // Read may return fewer bytes than asked, so reading continues at nextNo until
                // Read returns 0. An empty file gives a zero-length array.
                while ((readLen = fs.Read(b,nextNo , fileLength - nextNo)) > 0)
                {
                    nextNo += readLen;
                }
            }
            finally
            {
                // The stream is closed even when a read throws.
                fs.Close();
            }
           return b;
        }
    }
}
