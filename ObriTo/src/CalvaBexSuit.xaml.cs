/*
 * Keeps a websocket to the broker open for the signed-in viewer and acts on the JSON messages the
 * broker pushes. StartNewWesockAutoRefresh is a blocking loop with two levels. The outer loop
 * refreshes the access token, builds the connect URL from ini settings and opens an
 * RPCWebSocketClient, through a proxy if one is configured. The inner loop reads messages until
 * the Login or ServiceType settings say to stop. Each message is matched on its "type" field: host
 * lists go to per-user files and are announced through named system events, settings go into the
 * ini, and other work goes to new threads or to UpdateGroupDetails and CallUpdateAccountStatus,
 * which update controls through the Dispatcher. The ini object, webSockForHostList, UserTypeThread
 * and lstGroupNameID are fields shared with the rest of the window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using WebSocketClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;

using System.Threading;
using GalaSoft.MvvmLight.Command;

using System.Windows.Threading;


using ObriTo.Common;

using static System.Windows.Controls.ListView;
using static System.Windows.Controls.TabItem;
using System.Xml.Linq;
using Application = System.Windows.Application;

namespace ObriTo
{
    /// <summary>
    /// Interaction logic for CalvaBexSuit.xaml
    /// </summary>
    public partial class CalvaBexSuit : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Blocks for as long as the connection keeps delivering messages. It returns on a
        /// certificate failure and on the cancel_info and pwd_info messages. It also ends when the
        /// token check asks for the login page, when a second invalid-token reply starts a logout,
        /// or when the Login and ServiceType checks fail after a closed or failed connection. Every
        /// reconnect jumps back to Reinitialize, which re-reads all settings and rebuilds the URL.
        /// </summary>
        public void StartNewWesockAutoRefresh()
        {
            string websockBroker = string.Empty;

            // nRetryCount counts consecutive "error" replies from the broker, and nRetry counts
            // failed connects and token errors. Both back off the same way: 500 ms for the first 20 attempts, then
            // 120 s per attempt.
            int nRetryCount = 0;
            int nRetry = 0;
            // Isunathouticator records that one invalid-token reply has already caused a
            // reconnect. Any message that reaches the parsing step clears it, so a logout needs
            // two invalid-token replies with no normal message between them.
            bool Isunathouticator = false;

        // A goto Reinitialize from inside the inner loop lands here and re-enters the outer while
        // at the token refresh. nRetry and nRetryCount are method locals, so they keep their
        // values across these jumps.
        Reinitialize:

            while (true)
            {
                // The user name and apikey are read again on every pass, so a reconnect uses the
                // user who is signed in at that moment. apikey goes into the URL as the username
                // parameter.
                string userName = ini.Read("Username", "DesktopIconClick");
                string apikey = ini.Read(userName, "AT");
                //! check the validity of the access token and update if required
                string accessToken = ini.Read("ViewerAT", "AT");

                try
                {
                    // ValidateAndGetLatestViewerToken may replace accessToken through ref. The two
                    // marker values tested below are handled, and any other value is used as the
                    // token.
                    ValidateAndGetLatestViewerToken(ref accessToken);

                    if (accessToken == "ShowLoginPage")
                    {
                        // LogoutForInvalidToken runs on this thread. The break then leaves the
                        // outer loop and, since nothing follows it, ends the method.
                        LogoutForInvalidToken();
                        break;
                    }
                    else if (accessToken.ToLower().Contains("error:"))
                    {
                        RPCSuiteLog.WriteLogFile("Error generating a valid access token: " + accessToken);
                        ServerCommunicator myCommu = new ServerCommunicator();
                        // Token failures are recorded with error code "2"; the broker-side
                        // failures further down use "7".
                        myCommu.UpdateErrorCodeIntoDB("2", "Error generating a valid access token");
                        // A token error backs off like a failed connect: 500 ms for the first 20
                        // attempts, then 120 s per attempt.
                        nRetry++;
                        // nRetry is shared with failed connects. For example, 15 token errors
                        // followed by 6 failed connects bring it to 21, and from then on each
                        // retry waits 120 s.
                        Thread.Sleep(nRetry < 21 ? 500 : 120000);
                        continue;
                    }
                }
                catch (Exception)
                {
                    // If the validation throws, the stored token is used unchanged and the connect
                    // attempt goes ahead.
                    accessToken = ini.Read("ViewerAT", "AT");
                }

                string broker = ini.Read("WB", "Broker");
                // An empty WB Broker setting falls back to the built-in default host.
                if (string.IsNullOrEmpty(broker))
                    broker = "broker1.relayhost.example";

                // The machine ID from General Settings is trimmed and given an _S suffix. The
                // broker, apikey and token are put in exactly as read.
                websockBroker = string.Format("wss://{0}/proxy/remotehosts?username={1}&action=connect&token={2}&machine_id={3}_S", broker, apikey, accessToken, ini.Read("ID", "General Settings").Trim());
                // Connect is initiated with token, so no need to have session_id, host_id keys here.

                bool certificateValidation = new CertificationValidation().ValidateCert(websockBroker);
                // A failed certificate check shows CertificateErrorMessage and returns from the
                // method, so this call makes no further reconnect attempts. A passing check hides
                // the message again.
                if (!certificateValidation)
                {
                    RPCSuiteLog.WriteLogFile("Certification Validation failed - In StartNewwebsockAutoRefresh");
                    // Application.Current and its Dispatcher are null-conditional here, so the
                    // visibility change is skipped when either is null.
                    Application.Current?.Dispatcher?.Invoke(new Action(() =>
                    {
                        CertificateErrorMessage.Visibility = Visibility.Visible;
                    }));
                    return;
                }
                else
                {
                    Application.Current?.Dispatcher?.Invoke(new Action(() =>
                    {
                        CertificateErrorMessage.Visibility = Visibility.Collapsed;
                    }));
                }

                RPCSuiteLog.WriteLogFile("Creating WebsockBroker Auto Refresh [" + broker + "]");

                // Any previous client is closed and set to null before a new one is made, so this
                // loop keeps at most one client in the field.
                if (webSockForHostList != null)
                {
                    if (webSockForHostList.isConnected)
                    {
                        webSockForHostList.CloseConnection();
                    }
                    webSockForHostList = null;
                }

                string proxyIP = string.Empty, Port = string.Empty, un = string.Empty, pwd = string.Empty, broweserAddress = string.Empty;

                string proxyType = ini.Read("proxytype", "Proxy Settings");

                // Proxy settings are read only for proxy types "1" and "2". For any other type all
                // four values stay empty strings.
                if (proxyType == "1" || proxyType == "2")
                {
                    proxyIP = ini.Read("proxyip", "Proxy Settings");
                    Port = ini.Read("proxyport", "Proxy Settings");
                    un = ini.Read("username", "Proxy Settings");
                    pwd = ini.Read("password", "Proxy Settings");
                    // The proxy user name and password are passed even when proxyip is empty; only
                    // the address stays blank in that case.
                    if (!string.IsNullOrEmpty(proxyIP))
                    {
                        broweserAddress = @"http://" + proxyIP
                     + ":" + Port;
                    }
                }

                // isConnected is checked right after construction, so the state the constructor
                // leaves decides between the retry path and the read loop.
                webSockForHostList = new RPCWebSocketClient(websockBroker, broweserAddress, un, pwd);
                if (!webSockForHostList.isConnected)
                {
                    // nRetry counts failed connects together with token errors. It is reset to 0
                    // only after a successful connect, below.
                    nRetry++;
                    if (nRetry < 21)
                    {
                        RPCSuiteLog.WriteLogFile("^^^^WebsockBroker Creation failed");
                        Thread.Sleep(500);
                    }
                    else
                    {
                        Thread.Sleep(120000);
                    }
                    continue;
                }
                else
                {
                    RPCSuiteLog.WriteLogFile("WebsockBroker Created Auto Refresh");
                    nRetry = 0;
                }
                // PrevResponseString starts empty for each new connection, so an empty first reply
                // is skipped the same way as a repeat.
                string PrevResponseString = string.Empty;

                // The Login and ServiceType settings are checked only between reads. A change in
                // them takes effect after the next message arrives, and the loop then falls
                // through to the final break.
                while (ini.Read("Login", "DesktopIconClick") == "true" &&
                     (ini.Read("ServiceType", "General Settings").Trim() != "2"
                      && ini.Read("ServiceType", "General Settings").Trim() != "3"))
                {
                    string s = webSockForHostList.RecieveDataAsString();
                    // A reply identical to the one before it is dropped without logging or
                    // parsing. A broker that sends the same message twice in a row is therefore
                    // acted on only once.
                    if (PrevResponseString == s)
                        continue;

                    PrevResponseString = s;
                    RPCSuiteLog.WriteLogFile(s);


                    // A null reply becomes an empty string and goes straight to the parsing step,
                    // skipping the status checks. If parsing fails, the catch at the end of the
                    // loop logs it.
                    if (s == null)
                        s = string.Empty;
                    else
                    {
                        // The literal status strings are tested in order: closed connection, ping
                        // failure, invalid token, then any error. An invalid-token reply is caught
                        // by its own branch first, so it never adds to nRetryCount.
                        if (s == "ConnectionClosed")
                        {
                            RPCSuiteLog.WriteLogFile(s);
                            // For a closed connection, the client is dropped and the whole setup
                            // restarts after 10 s. If the user is logged out or ServiceType is "2"
                            // or "3", the inner loop is left and the method ends.
                            if (ini.Read("Login", "DesktopIconClick") == "true" &&
                                ini.Read("ServiceType", "General Settings").Trim() != "2"
                                && ini.Read("ServiceType", "General Settings").Trim() != "3")
                            {
                                webSockForHostList = null;
                                Thread.Sleep(10000);
                                goto Reinitialize;
                            }
                            else
                                break;
                        }
                        else if (s == "Ping Failed...")
                        {
                            // Ping failures are recorded with error code "7", the same code used
                            // for invalid-token and broker-error replies.
                            ServerCommunicator SCObj = new ServerCommunicator();
                            SCObj.UpdateErrorCodeIntoDB("7", "Ping Failed...");

                            RPCSuiteLog.WriteLogFile(s);
                            webSockForHostList.CloseConnection();
                            webSockForHostList = null;
                            if (ini.Read("Login", "DesktopIconClick") == "true")
                            {
                                // A logged-in user reconnects after 10 s unless this computer is
                                // configured (ServiceType "2" or "3") with its service started.
                                if ((ini.Read("ServiceType", "General Settings").Trim() != "2" &&
                                    ini.Read("ServiceType", "General Settings").Trim() != "3") ||
                                    ini.Read("ServiceStarted", "General Settings").Trim() == "0")
                                {
                                    Thread.Sleep(10000);
                                    goto Reinitialize;
                                }
                            }
                            // Reached when Login is not "true", or when ServiceType is "2" or "3"
                            // and ServiceStarted is anything other than "0". The break then ends
                            // the listener.
                            RPCSuiteLog.WriteLogFile("User Websocket Creation failed, bcoz of not logged in to application.");
                            break;
                        }
                        else if (s.Contains("\"desc\":\"invalid token\"") || s.Contains("\"desc\":\"invalid value passed for token\""))
                        {
                            ServerCommunicator SCObj = new ServerCommunicator();
                            SCObj.UpdateErrorCodeIntoDB("7", "invalid token");


                            RPCSuiteLog.WriteLogFile(s);
                            webSockForHostList.CloseConnection();
                            webSockForHostList = null;
                            if (ini.Read("Login", "DesktopIconClick") == "true" &&
                                ini.Read("ServiceType", "General Settings").Trim() != "2" &&
                                    ini.Read("ServiceType", "General Settings").Trim() != "3")
                            {
                                // The 10 s pause comes before the flag check, so the logout path
                                // below also waits 10 s first.
                                Thread.Sleep(10000);

                                if (!Isunathouticator)
                                {
                                    // The first invalid-token reply sets the flag and reconnects,
                                    // which runs the token refresh again before the next connect.
                                    Isunathouticator = true;
                                    goto Reinitialize;
                                }
                                else
                                {
                                    RPCSuiteLog.WriteLogFile("Stopped Update of list due to continuous invalid token error. Logging out.");
                                    // The logout runs on its own STA thread, since WPF objects
                                    // need one, and the break then ends this listener.
                                    Thread invalidTokenThread = new Thread(LogoutForInvalidToken);
                                    invalidTokenThread.SetApartmentState(ApartmentState.STA);
                                    invalidTokenThread.Start();
                                    break;
                                }
                            }
                        }
                        else if (s.ToLower().Contains("\"error\""))
                        {
                            // Any other reply whose lowered text contains the quoted word error
                            // counts as a broker error.
                            ServerCommunicator SCObj = new ServerCommunicator();
                            SCObj.UpdateErrorCodeIntoDB("7", "received error from broker");
                            RPCSuiteLog.WriteLogFile("Received error in broker: wait" + s);

                            webSockForHostList.CloseConnection();
                            webSockForHostList = null;
                            if (ini.Read("Login", "DesktopIconClick") == "true" &&
                                ini.Read("ServiceType", "General Settings").Trim() != "2" &&
                                ini.Read("ServiceType", "General Settings").Trim() != "3")
                            {
                                // nRetryCount counts these replies in a row. Replies 1 to 20
                                // reconnect after 500 ms; the 21st and later wait 120 s, until
                                // some message reaches the parsing step and resets the count.
                                nRetryCount++;
                                if (nRetryCount < 21)
                                {
                                    Thread.Sleep(500);
                                    goto Reinitialize;
                                }
                                else
                                {
                                    Thread.Sleep(120000);
                                    goto Reinitialize;
                                }
                            }
                        }
                    }

                    // Reaching this point means the reply was not handled by a reconnect or an
                    // exit above. Both the broker-error count and the invalid-token flag therefore
                    // start over.
                    nRetryCount = 0;
                    Isunathouticator = false;
                    try
                    {
                        // MaxJsonLength is raised to int.MaxValue because a whole host list
                        // arrives as one message, and the serializer's default limit could reject
                        // a large one.
                        JavaScriptSerializer ser = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                        // For a JSON object, DeserializeObject returns a dictionary, which the
                        // foreach reads as key/value pairs. A bare value or a non-empty array
                        // fails in that foreach and lands in the catch.
                        ICollection j = ser.DeserializeObject(s) as ICollection;
                        object hostDetails;
                        // These locals collect the fields of one message. The switch later reads
                        // obj, woldata, file_transfer, ssoflag and isadmin, while the other fields
                        // are written to the ini as soon as they are met.
                        string obj = string.Empty, woldata = string.Empty, hide_tray = string.Empty, windowslogin = string.Empty, file_transfer = string.Empty, blank_host_screen = string.Empty, block_remote_input = string.Empty, reboot = string.Empty, ssoflag = string.Empty, isadmin = string.Empty, op = string.Empty, AccountType= string.Empty;

                        userName = ini.Read("Username", "DesktopIconClick");

                        // Keys are compared in lower case, so any casing matches. Fields written
                        // to the current user's ini section are saved before the message type is
                        // known, even if the type is later unknown or missing.
                        foreach (KeyValuePair<string, object> kvp in j)
                        {
                            if (kvp.Key.ToLower() == "type")
                                obj = kvp.Value.ToString();
                            else if (kvp.Key.ToLower() == "host_details")
                                hostDetails = kvp.Value;
                            else if (kvp.Key.ToLower() == "woldata")
                                woldata = kvp.Value.ToString();
                            else if (kvp.Key.ToLower() == "hide_tray")
                            {
                                userName = ini.Read("Username", "DesktopIconClick");
                                hide_tray = kvp.Value.ToString();
                                ini.Write("hide_tray", hide_tray, userName);

                                // Only "1" hides the tray; any other value signals the show event
                                // and clears the checkbox. The events are named in the Global
                                // namespace, so other processes that open the same names can wait
                                // on them.
                                if (hide_tray == "1")
                                {
                                    EventWaitHandle hideTrayEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\RPCHideTray");
                                    hideTrayEvent.Set();
                                    // The checkbox is set through a synchronous Dispatcher.Invoke,
                                    // so the listener waits until the UI thread has applied it.
                                    this.Dispatcher.Invoke((Action)(() =>
                                    {
                                        ShowHidechkBox.IsChecked = true;
                                    }));
                                }
                                else
                                {
                                    EventWaitHandle showTrayEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\RPCShowTray");
                                    showTrayEvent.Set();
                                    this.Dispatcher.Invoke((Action)(() =>
                                    {
                                        ShowHidechkBox.IsChecked = false;
                                    }));
                                }

                            }
                            else if (kvp.Key.ToLower() == "sys_auth")
                            {
                                // sys_auth is stored through a separately opened RPCSettings.ini,
                                // in the AWL section under the user name as key. Only "1" enables
                                // it; every other value writes "0".
                                IniFile LocalIni = new IniFile("RPCSettings.ini");
                                if (kvp.Value.ToString() == "1")
                                {
                                    String LocalUserName = LocalIni.Read("Username", "DesktopIconClick");
                                    LocalIni.Write(LocalUserName, "1", "AWL");
                                    RPCSuiteLog.WriteLogFile("Enable windows login received without system configured");
                                }
                                else
                                {
                                    String LocalUserName = LocalIni.Read("Username", "DesktopIconClick");
                                    LocalIni.Write(LocalUserName, "0", "AWL");
                                    RPCSuiteLog.WriteLogFile("Disbale windows login received without system configured");
                                }
                            }
                            else if (kvp.Key.ToLower() == "file_transfer")
                                file_transfer = kvp.Value.ToString();
                            else if (kvp.Key.ToLower() == "blank_host_screen")
                            {
                                blank_host_screen = kvp.Value.ToString();
                                ini.Write("BHS", blank_host_screen, userName);
                            }
                            else if (kvp.Key.ToLower() == "block_remote_input")
                            {
                                block_remote_input = kvp.Value.ToString();
                                ini.Write("BRI", block_remote_input, userName);
                            }
                            else if (kvp.Key.ToLower() == "remote_reboot")
                            {
                                reboot = kvp.Value.ToString();
                                ini.Write("RemoteReboot", reboot, userName);
                            }
                            else if (kvp.Key.ToLower() == "sso_flag")
                                ssoflag = kvp.Value.ToString();
                            else if (kvp.Key.ToLower() == "is_admin")
                                isadmin = kvp.Value.ToString();
                            else if (kvp.Key.ToLower() == "op")
                            {
                                op = kvp.Value.ToString();
                                ini.Write("Account_Option", op, userName);
                            }
                            else if (kvp.Key.ToLower() == "account_type")
                            {
                                AccountType = kvp.Value.ToString();
                                ini.Write("Account_type", AccountType, userName);
                            }
                        }

                        // A message with no "type" key is only logged here, after its settings
                        // fields have already been saved.
                        if (!string.IsNullOrEmpty(obj))
                        {
                            // obj is lowercased before matching, so only the lowercase labels
                            // match; the uppercase ones stand beside their lowercase twins.
                            switch (obj.ToLower())
                            {
                                // connect and bestproxy replies need no action.
                                case "connect":
                                case "bestproxy":
                                    break;

                                case "incremental_host_details":
                                    try
                                    {
                                        // The file name is the Base64 of the UTF-8 user name; for
                                        // example, user "ab" gives YWI=.rpc_inc under
                                        // App.dataPath. A message whose incremental list is empty
                                        // leaves any earlier file in place.
                                        string userNameBase64IncRef = ini.Read("Username", "DesktopIconClick");
                                        String encodedUsernameInc = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(userNameBase64IncRef));
                                        String incremental_filepath = App.dataPath + encodedUsernameInc + ".rpc_inc";
                                        if (!s.Contains("incremental_host_details\":[]") && !string.IsNullOrEmpty(s.Trim()))
                                        {
                                            // The old file is deleted before the lock is taken and
                                            // the new one is written inside it. Writers in this
                                            // process that take CommonUtilityFunctions._lockObject
                                            // therefore do not write at the same time.
                                            if (File.Exists(incremental_filepath))
                                            {
                                                File.Delete(incremental_filepath);
                                            }
                                            lock (CommonUtilityFunctions._lockObject)
                                            {
                                                using (StreamWriter wfile = new StreamWriter(incremental_filepath))
                                                {
                                                    wfile.WriteLine(s);
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception IncRef)
                                    {
                                        RPCSuiteLog.WriteLogFile("Exception in incremental_host_details [" + IncRef.ToString() + "]");
                                    }

                                    // The event is set even when the list was empty or the write
                                    // failed. Because it is a ManualReset event, it stays
                                    // signalled until something resets it.
                                    EventWaitHandle IncEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\RPCIncRefreshSuite");
                                    IncEvent.Set();
                                    RPCSuiteLog.WriteLogFile("Auto-IncRefresh set");

                                    break;

                                case "host_details":
                                    // Unlike the incremental case, an empty host_details list
                                    // still replaces the .rpc file, which then holds the line No
                                    // Hosts instead of the old list.
                                    string userNameBase64 = ini.Read("Username", "DesktopIconClick");
                                    String encodedUsername = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(userNameBase64));
                                    if (!s.Contains("host_details\":[]") && !string.IsNullOrEmpty(s.Trim()))
                                    {
                                        if (File.Exists(App.dataPath + encodedUsername + ".rpc"))
                                        {
                                            File.Delete(App.dataPath + encodedUsername + ".rpc");
                                        }
                                        lock (CommonUtilityFunctions._lockObject)
                                        {
                                            using (StreamWriter wfile = new StreamWriter(App.dataPath + encodedUsername + ".rpc"))
                                            {
                                                wfile.WriteLine(s);
                                            }
                                        }

                                    }
                                    else
                                    {
                                        if (File.Exists(App.dataPath + encodedUsername + ".rpc"))
                                        {
                                            File.Delete(App.dataPath + encodedUsername + ".rpc");
                                        }
                                        lock (CommonUtilityFunctions._lockObject)
                                        {
                                            using (StreamWriter wfile = new StreamWriter(App.dataPath + encodedUsername + ".rpc"))
                                            {
                                                wfile.WriteLine("No Hosts");
                                            }
                                        }
                                    }
                                    // This write is not wrapped in its own try, so a file error
                                    // skips setting Global\\RPCRefreshSuite and is logged by the
                                    // outer catch.
                                    EventWaitHandle e = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\RPCRefreshSuite");
                                    e.Set();
                                    RPCSuiteLog.WriteLogFile("Auto-Refresh set");

                                    break;

                                case "cancel_info":
                                    // cancel_info and pwd_info hand off to a new thread and then
                                    // return, which ends this listener. The client stays in
                                    // webSockForHostList.
                                    Thread itcEjectionThread = new Thread(HandleAccountCancelMsg);
                                    itcEjectionThread.Start();
                                    return;

                                case "upgrade_info":
                                case "group_update":
                                    RPCSuiteLog.WriteLogFile("upgrade_info/ group_update - Recived");
                                    try
                                    {
                                        // CallUpdateAccountStatus runs synchronously on this
                                        // thread and its exceptions are only logged, so the
                                        // upgrade steps below run even if it fails.
                                        CallUpdateAccountStatus();
                                    }
                                    catch (Exception NUCallCount)
                                    {
                                        RPCSuiteLog.WriteLogFile("Exception @ upgrade_info [" + NUCallCount.ToString() + "]");
                                    }
                                    userName = ini.Read("Username", "DesktopIconClick");
                                    // FreeTrailDays is cleared for the current user before
                                    // UpdateOnAccountUpgrade starts on its own STA thread.
                                    ini.Write("FreeTrailDays", string.Empty, userName);
                                    Thread itcUpgrade = new Thread(UpdateOnAccountUpgrade);
                                    itcUpgrade.SetApartmentState(ApartmentState.STA);
                                    itcUpgrade.Start();
                                    RPCSuiteLog.WriteLogFile("Receive upgrade_info from broker");
                                    // Global\\RestartWebSocketEvent is set while this connection
                                    // stays open, and the read loop goes on to the next message.
                                    EventWaitHandle restartWebsocketEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\RestartWebSocketEvent");
                                    restartWebsocketEvent.Set();
                                    break;

                                case "pwd_info":
                                    RPCSuiteLog.WriteLogFile("pwd_info - Recived");
                                    Thread itcPasswordThread = new Thread(HandlePasswordChangeMsg);
                                    itcPasswordThread.Start();
                                    return;

                                case "UPDATE_ACCOUNT_STATUS":
                                case "update_account_status":
                                    RPCSuiteLog.WriteLogFile("UPDATE_ACCOUNT_STATUS - Recived");
                                    try
                                    {
                                        CallUpdateAccountStatus();
                                    }
                                    catch (Exception uscall)
                                    {
                                        RPCSuiteLog.WriteLogFile("Exception @ CallUpdateAccountStatus [" + uscall.ToString() + "]");
                                    }
                                    break;

                                case "UPDATE_USER_SETTINGS":
                                case "update_user_settings":
                                    RPCSuiteLog.WriteLogFile("UPDATE_USER_SETTINGS - Recived");

                                    userName = ini.Read("Username", "DesktopIconClick");
                                    
                                    // The stored sso_flag is compared with the received one
                                    // without regard to case. If the message had no sso_flag
                                    // field, ssoflag is empty, and any non-empty stored value
                                    // counts as a change.
                                    if (!ini.Read("sso_flag", userName).ToLower().Equals(ssoflag.ToLower()))
                                    {
                                        RPCSuiteLog.WriteLogFile("UPDATE_USER_SETTINGS - Recived");
                                        // On a change, sso_flag and is_admin are saved in lower
                                        // case before SSOAccountChangedToNonSSOMsg starts;
                                        // GetUserType is not started in this branch.
                                        ini.Write("sso_flag", ssoflag.ToLower(), userName);
                                        ini.Write("is_admin", isadmin.ToString().ToLower(), userName);
                                        Thread ssoThread = new Thread(SSOAccountChangedToNonSSOMsg);

                                        ssoThread.Start();
                                        break;
                                    }
                                    else
                                    {
                                        RPCSuiteLog.WriteLogFile("User roll changed - calling getusertype");
                                        // UserTypeThread holds a single GetUserType thread. One
                                        // that is still running is aborted before its replacement
                                        // starts, so a burst of settings messages leaves only the
                                        // newest lookup running.
                                        if (UserTypeThread != null && UserTypeThread.IsAlive)
                                        {
                                            UserTypeThread.Abort();

                                        }
                                        UserTypeThread = new Thread(GetUserType);
                                        if (UserTypeThread != null)
                                        {
                                            UserTypeThread.SetApartmentState(ApartmentState.STA);
                                            UserTypeThread.Start();
                                        }
                                    }
                                    
                                    break;

                                case "UPDATE_USER_COMPUTER_SETTINGS":
                                case "update_user_computer_settings":
                                    RPCSuiteLog.WriteLogFile("UPDATE_USER_COMPUTER_SETTINGS - Recived");

                                    userName = ini.Read("Username", "DesktopIconClick");

                                    // FTAllowed is written only for "1" or "0". Any other value,
                                    // or a missing file_transfer field, leaves the stored setting
                                    // unchanged.
                                    if (file_transfer == "1")
                                    {
                                        ini.Write("FTAllowed", file_transfer, userName);
                                        break;
                                    }
                                    else if (file_transfer == "0")
                                    {
                                        ini.Write("FTAllowed", file_transfer, userName);
                                        break;
                                    }
                                    break;

                                case "hostconnect":
                                    RPCSuiteLog.WriteLogFile("HostConnect - Recived");
                                    // bConnectClick is cleared on this thread before
                                    // HandleHostConnectedMsg starts, so the flag is already false
                                    // when the handler runs.
                                    bConnectClick = false;
                                    Thread itcHost = new Thread(HandleHostConnectedMsg);
                                    itcHost.Start();
                                    break;

                                case "woldetails":
                                    RPCSuiteLog.WriteLogFile("woldetails - Recived");
                                    // woldata is split on '|' and the search starts at index 2,
                                    // skipping the first two parts. For example, "a|b|PC1|PC2"
                                    // with Host Description PC2 matches at index 3.
                                    string[] SavedWolParametrs = woldata.Split('|');
                                    for (int i = 2; i < SavedWolParametrs.Length; i++)
                                    {
                                        if (SavedWolParametrs[i] == ini.Read("Host Description", "RegSettings"))
                                        {
                                            // m_wolData is assigned before RunWolDriver's thread
                                            // starts. The break leaves only the for loop after the
                                            // first match, so each message starts at most one
                                            // thread.
                                            m_wolData = woldata;
                                            new Thread(RunWolDriver).Start();
                                            break;
                                        }
                                    }

                                    break;
                                case "update_group_details":
                                    {
                                        // The whole raw message is passed on, because
                                        // UpdateGroupDetails deserializes it again into its own
                                        // type.
                                        string temp = s;
                                        RPCSuiteLog.WriteLogFile("Got update_group_details  [" + temp.ToString() + "]");
                                        UpdateGroupDetails(temp);
                                        break;
                                    }


                                default:
                                    // Unknown types are logged with the full message and otherwise
                                    // ignored.
                                    RPCSuiteLog.WriteLogFile("Unknown type " + obj + " received from broker");
                                    RPCSuiteLog.WriteLogFile(s);
                                    if (obj == "HostConnect")
                                        bConnectClick = false;
                                    break;
                            }

                        }
                        else
                        {
                            RPCSuiteLog.WriteLogFile("Empty output from viewer broker call");
                        }

                    }
                    catch (Exception ex)
                    {
                        // Parse and handler errors are logged by their message text only, and the
                        // loop goes on to the next reply.
                        RPCSuiteLog.WriteLogFile("writing HostList from viewer broker call [StartNewWesock]: " + ex.Message);
                    }
                }

                // Reached when the inner loop's Login/ServiceType condition fails or one of its
                // breaks runs. This break ends the outer loop and the method.
                break;
            }
        }
        /// <summary>
        /// Applies one group change from the broker to lstGroupNameID. op is compared
        /// case-sensitively with ADD, RENAME and DELETE; any other op changes nothing but still
        /// reaches RefreshItemSource. Null or empty input does nothing, and any exception,
        /// including a failed deserialize, is logged.
        /// </summary>
        private void UpdateGroupDetails(String ReceivedJson)
        {
            if (!string.IsNullOrEmpty(ReceivedJson))
            {
                try
                {
                    var serializer = new JavaScriptSerializer();
                    var rootObject = serializer.Deserialize<GroupObject>(ReceivedJson);
                    // A new GroupNameID is built from the message, so an existing list entry is
                    // replaced rather than edited in place.
                    GroupNameID GnameId = new GroupNameID();
                    GnameId.team_id = rootObject.team_id;
                    GnameId.team_name = rootObject.team_name;
                    GnameId.team_user = rootObject.team_user;
                    GnameId.team_computer = rootObject.team_computer;
                    RPCSuiteLog.WriteLogFile("Recieved Operation [" + rootObject.op + "]");
                    //Fix Group Sync

                    if (rootObject.op == "ADD" || rootObject.op == "RENAME")
                    {
                        try
                        {
                            // An existing entry with the same team_id, compared
                            // case-insensitively, is removed first only when team_oldname is set.
                            // An ADD without it appends without looking for an entry that already
                            // holds that team_id. Errors in this removal are swallowed, so the add
                            // below still runs.
                            GnameId.team_oldComputer = rootObject.team_oldname;
                            if (!string.IsNullOrEmpty(GnameId.team_oldComputer))
                            {
                                var _group = lstGroupNameID?.FirstOrDefault(x => x != null &&
                                x.team_id?.ToLower() == GnameId?.team_id.ToLower());
                                if (_group != null)
                                {
                                    // lstGroupNameID is changed only inside Dispatcher.Invoke
                                    // blocks here, while the lookups run on the calling thread.
                                    Application.Current?.Dispatcher.Invoke(() =>
                                    {
                                        lstGroupNameID?.Remove(_group);
                                    });
                                }
                            }
                        }
                        catch(Exception)
                        {

                        }
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            // For RENAME, the expand lists and the existing group name are updated
                            // from the new GroupNameID before it is added to the list.
                            if(rootObject?.op =="RENAME")
                            {
                                UpdateExpandGroupLists(GnameId);
                                UpdateExistingGroupName(GnameId);
                            }

                            

                            lstGroupNameID.Add(GnameId);
                            lstGroupNameID = lstGroupNameID;

                        });
                    }
                    else if (rootObject.op == "DELETE")
                    {
                        // DELETE finds the entry by team_id and uses its stored team_name, not a
                        // name from the message, to clear it from the four expand lists.
                        var _group = lstGroupNameID?.FirstOrDefault(x => x != null &&
                            x.team_id?.ToLower() == GnameId?.team_id.ToLower());
                       
                        if (_group != null)
                        {
                            Application.Current?.Dispatcher.Invoke(() =>
                            {
                                RemoveFromExpandList(AllComputerExpandGroupList, _group.team_name);
                                RemoveFromExpandList(OnLineExpandGroupList, _group.team_name);
                                RemoveFromExpandList(OffLineExpandGroupList, _group.team_name);
                                RemoveFromExpandList(InSessionExpandGroupList, _group.team_name);
                                lstGroupNameID?.Remove(_group);
                                lstGroupNameID = lstGroupNameID;
                            });
                        }
                    }

                    // RefreshItemSource runs on the calling thread, outside the Dispatcher, after
                    // every parsed message, including ones with an unknown op.
                    RefreshItemSource();
                }

                catch (Exception ex)
                {
                    RPCSuiteLog.WriteLogFile("Exception @ UpdateGroupDetails [" + ex.ToString() + "]");
                }
            }



        }



        /// <summary>
        /// Picks which banner grid to show from the AccountStatus and ecomflag ini values. Unless
        /// it returns early for a suspended account, it then sets the one-time grid layout for the
        /// product at Exit. Banner changes are queued with BeginInvoke and may apply after the
        /// method returns, while the layout at Exit uses Invoke and waits for it.
        /// </summary>
        private void CallUpdateAccountStatus()
        {
            // GetUserType runs synchronously before the ini values below are read.
            GetUserType();
            RPCSuiteLog.WriteLogFile("Accountstatus changed, calling Getusertype");

            string strCountStatus = string.Empty;
            strCountStatus = ini.Read("AccountStatus", "General Settings");
            string userName = ini.Read("Username", "DesktopIconClick");
            string strEcomflag = ini.Read("ecomflag", userName);


            // For example, ecomflag Y with AccountStatus S takes this branch, and the banner ends
            // up with the reactivate wording and a Reactivate button.
            if (strEcomflag == "Y" && strCountStatus == "S")
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(() =>
                {
                    UpgradeGrid.Visibility = Visibility.Visible;
                    // Plan type and status are read again inside the UI callback from a separately
                    // opened RPCSettings.ini and compared in lower case.
                    IniFile LocalIni = new IniFile("RPCSettings.ini");
                    string CancelPlanType = LocalIni.Read("PlanType", "General Settings");
                    string CancelAccountStatus = LocalIni.Read("AccountStatus", "General Settings");
                    if (CancelPlanType.ToLower() == "paid user" && CancelAccountStatus.ToLower() == "s")
                    {
                        UpgradeMsg.Text = "Your account has been suspended. In order to continue using the services, reactivate your account.";
                        Upgrade.Content = "Reactivate";
                    }


                    if (strEcomflag == "Y" && strCountStatus == "S")
                    {

                        UpgradeMsg.Text = "Your account has been suspended. In order to continue using the services, reactivate your account.";
                        Upgrade.Content = "Reactivate";
                    }
                    else if (strEcomflag == "FT" || strEcomflag == "S" || string.IsNullOrEmpty(strEcomflag) ||
                        strEcomflag == "N")
                    {

                        if (strCountStatus == "S")
                        {

                            if (strEcomflag == "S" && strCountStatus == "S")
                            {

                                UpgradeMsg.Text = "Your account has been suspended. In order to reactivate your account contact your admin.";
                                Upgrade.Visibility = Visibility.Collapsed;
                            }
                            else
                            {

                                UpgradeMsg.Text = "Your account has been suspended. In order to reactivate and continue using the services, upgrade now.";
                                Upgrade.Visibility = Visibility.Visible;
                                Upgrade.Content = "Upgrade Now";
                            }
                        }

                    }
                    // Every other banner is hidden, so the upgrade banner is the only one left
                    // visible.
                    FreeTrialWithoutConfigureGrid.Visibility = Visibility.Collapsed;
                    FreeTrialGrid.Visibility = Visibility.Collapsed;
                    ConfigureNowGrid.Visibility = Visibility.Collapsed;
                    RPCSuiteLog.WriteLogFile("Account cancelled/suspended, so showing upgrade banner");
                }));
                // This return skips the Exit block, so a suspended account leaves the one-time
                // grids as they were.
                return;
            }
            else if (strEcomflag == "FT" || strEcomflag == "S" || string.IsNullOrEmpty(strEcomflag) || strEcomflag == "N")
            {
                // ecomflag FT, S, N or empty shows a banner only when AccountStatus is S; other
                // statuses fall through to the service checks below.
                if (strCountStatus == "S")
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(() =>
                    {

                        UpgradeGrid.Visibility = Visibility.Visible;
                        IniFile LocalIni = new IniFile("RPCSettings.ini");
                        string CancelPlanType = LocalIni.Read("PlanType", "General Settings");
                        string CancelAccountStatus = LocalIni.Read("AccountStatus", "General Settings");
                        // The status here comes from the freshly read RPCSettings.ini and is
                        // compared case-sensitively. ecomflag S with status S hides the Upgrade
                        // button and directs the user to an admin; any other combination offers
                        // Upgrade Now.
                        if (strEcomflag == "S" && CancelAccountStatus == "S")
                        {
                            UpgradeMsg.Text = "Your account has been suspended. In order to reactivate your account contact your admin.";
                            Upgrade.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            UpgradeMsg.Text = "Your account has been suspended. In order to reactivate and continue using the services, upgrade now.";
                            Upgrade.Visibility = Visibility.Visible;
                            Upgrade.Content = "Upgrade Now";
                        }
                        FreeTrialWithoutConfigureGrid.Visibility = Visibility.Collapsed;
                        FreeTrialGrid.Visibility = Visibility.Collapsed;
                        ConfigureNowGrid.Visibility = Visibility.Collapsed;
                        RPCSuiteLog.WriteLogFile("Free Account cancelled/suspended, so showing upgrade banner");
                    }));
                    return;
                }
            }
            
            // ServiceType "2" or "3" with ServiceStarted "1" hides every banner and jumps straight
            // to Exit.
            if(ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
            {
                if (ini.Read("ServiceStarted", "General Settings").Trim() == "1")
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(() =>
                    {

                        ConfigureNowGrid.Visibility = Visibility.Collapsed;
                        FreeTrialWithoutConfigureGrid.Visibility = Visibility.Collapsed;
                        FreeTrialGrid.Visibility = Visibility.Collapsed;
                        UpgradeGrid.Visibility = Visibility.Collapsed;
                    }));
                    RPCSuiteLog.WriteLogFile("Account reactivated, so upgrade banner removed");
                    goto Exit;
                }
            }

            // Otherwise, CalvaBex shows the configure banner only when App.IsUser or
            // App.IsSuperAdmin is set; every other case hides all banners.
            if (App.ProductName == "CalvaBex")
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(() =>
                {
                    if (App.IsUser || App.IsSuperAdmin)
                    {
                        ConfigureNowGrid.Visibility = Visibility.Visible;
                        FreeTrialWithoutConfigureGrid.Visibility = Visibility.Collapsed;
                        FreeTrialGrid.Visibility = Visibility.Collapsed;
                        UpgradeGrid.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        ConfigureNowGrid.Visibility = Visibility.Collapsed;
                        FreeTrialWithoutConfigureGrid.Visibility = Visibility.Collapsed;
                        FreeTrialGrid.Visibility = Visibility.Collapsed;
                        UpgradeGrid.Visibility = Visibility.Collapsed;
                    }
                }));
                RPCSuiteLog.WriteLogFile("Account reactivated and system not configured, so showing configbanner");
            }
            else
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new MethodInvoker(() =>
                {
                    ConfigureNowGrid.Visibility = Visibility.Collapsed;
                    FreeTrialWithoutConfigureGrid.Visibility = Visibility.Collapsed;
                    FreeTrialGrid.Visibility = Visibility.Collapsed;
                    UpgradeGrid.Visibility = Visibility.Collapsed;
                }));
                RPCSuiteLog.WriteLogFile("Account reactivated and removed all banners");
            }
        // Exit lays out the grids by product. CalvaBex shows both one-time grids and gives
        // AlwaysOnRPCGrid one column, RPCViewer hides OneTimeRPCGrid and widens AlwaysOnRPCGrid to
        // two columns, and any other product name leaves the layout unchanged.
        Exit:
            if (App.ProductName == "CalvaBex")
            {
                Dispatcher.Invoke((Action)(() =>
                {
                    OneTimeRPCGrid.Visibility = Visibility.Visible;
                    ConnectOneTimeRPCGrid.Visibility = Visibility.Visible;
                    AlwaysOnRPCGrid.SetValue(Grid.ColumnSpanProperty, 1);
                }));
            }
            else if (App.ProductName == "RPCViewer")
            {
                Dispatcher.Invoke((Action)(() =>
                {
                    OneTimeRPCGrid.Visibility = Visibility.Collapsed;
                    ConnectOneTimeRPCGrid.Visibility = Visibility.Visible;
                    AlwaysOnRPCGrid.SetValue(Grid.ColumnSpanProperty, 2);
                }));
            }
        }
    }
}
