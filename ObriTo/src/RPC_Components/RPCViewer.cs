/*
 * Signs a user in, turns the server's JSON host list into display rows, and starts the external
 * RPCCoreViewer program for a chosen host. A login call stores the credentials and the new-user
 * flag in the instance. The refresh methods then ask ServerCommunicator for the list and pass its
 * JSON either to PopulateAndDisplayHostList for a full rebuild, or to
 * PopulateAndDisplayNewHostList for a poll that also records per-host changes. Both parsers sort
 * hosts into online, in-session and offline rows, build a separate row for this computer when its
 * service is running, and finish by refilling the four public viewer lists. They share state with
 * the rest of the app through RPCSettings.ini, the saved host description file, the per-user .rpc
 * cache file and static App fields such as LastReadHostList and the cached status maps.
 * ConnectToHost and the refreshes read the stored credentials, so a login call has to come before
 * them.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Globalization;
using GalaSoft.MvvmLight.Messaging;
using ObriTo.Common;
using System.Threading;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Input;
using Clipboard = System.Windows.Clipboard;
using System.ServiceProcess;
using System.Security.Policy;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using Image = System.Windows.Controls.Image;


namespace ObriTo.RPC_Components
{
    /// <summary>
    /// An instance keeps the credentials from its last login call, so every refresh and viewer
    /// launch made through it acts for that account. The four public lists are replaced at the end
    /// of each populate call and hold the same row objects as the lists the caller passed in, not
    /// copies.
    /// </summary>
    public class RPCViewer
    {
        /// <summary>
        /// Complete list as shown to the viewer side. It is built in display order: the self online
        /// row, other online hosts, the self in-session row, other in-session hosts, then offline
        /// hosts. It is cleared and refilled by every populate call.
        /// </summary>
        public List<ObriTo.Models.GroupListDataModel> ComleteListViewer = new List<ObriTo.Models.GroupListDataModel>();
        /// <summary>
        /// Online rows from the last populate call: the self online row first when there is one,
        /// then the other online hosts sorted by name.
        /// </summary>
        public List<ObriTo.Models.GroupListDataModel> OnlineListViewer = new List<ObriTo.Models.GroupListDataModel>();
        /// <summary>
        /// In-session rows from the last populate call, with the self in-session row, if any, ahead
        /// of the sorted hosts.
        /// </summary>
        public List<ObriTo.Models.GroupListDataModel> InsessinListViewer = new List<ObriTo.Models.GroupListDataModel>();
        /// <summary>
        /// Offline rows from the last populate call, sorted by name. These are the same objects
        /// that appear at the tail of ComleteListViewer.
        /// </summary>
        public List<ObriTo.Models.GroupListDataModel> OfflineListViewer = new List<ObriTo.Models.GroupListDataModel>();
        /// <summary>
        /// Settings file shared by ConnectToHost and both populate methods. The sections read here
        /// include RegSettings, DesktopIconClick, General Settings, Advanced Settings, and one
        /// section per host named after the host, which holds ConnectAllowTime.
        /// </summary>
        IniFile ini = new IniFile("RPCSettings.ini");
        /// <summary>
        /// Empty until a login call stores it. ConnectToHost and the refresh methods send whatever
        /// is here, so calling them before a login sends a blank user name.
        /// </summary>
        string m_userName;
        /// <summary>
        /// Set only by LoginAndDisplayHostList. The SSO login leaves it as it was, which on a fresh
        /// instance is the empty string, and that then goes to the viewer and to the token request.
        /// </summary>
        string m_password;
        /// <summary>
        /// Starts true and changes only when a login call gets "success" back. ConnectToHost turns
        /// it into the fifth viewer argument: 1 for true, 0 for false.
        /// </summary>
        bool m_isNewUser;
        /// <summary>
        /// Null when the parameterless constructor is used. Every write to noInternet and
        /// NoHostForUser is guarded by a null test, so such an instance only fills lists and writes
        /// log lines.
        /// </summary>
        private ObriTo.CalvaBexSuit m_suiteHolderObject = null;

        /// <summary>
        /// Parameterless form. Besides blank credentials, it sets the process-wide protocol mask
        /// that the register request in RefreshHostList relies on.
        /// </summary>
        public RPCViewer()
        {
            // Enables TLS 1.0 to 1.2 process-wide for later HttpWebRequest calls. Only this
            // constructor does it; the suite constructor leaves the protocol setting as it is.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // Blank strings rather than null. QuoteArgument turns each of them into an empty
            // quoted argument, so the viewer still receives all seven positions in order.
            m_userName = "";
            m_password = "";
            m_isNewUser = true;
        }

        /// <summary>
        /// Keeps the suite object so the refresh methods can report no-network and no-hosts states
        /// through its noInternet and NoHostForUser fields.
        /// </summary>
        public RPCViewer(ObriTo.CalvaBexSuit suite)
        {
            m_userName = "";
            m_password = "";
            m_isNewUser = true;
            m_suiteHolderObject = suite;
        }

        /// <summary>
        /// Starts the viewer program for one host and records its process id under the host
        /// description. The viewer reads its arguments by position: user, password, host key,
        /// description, new-user flag, proxy flag, server address.
        /// </summary>
        public void ConnectToHost(string hostDesc, string hostKey, string p2pServerAddr, bool hasLocalProxy)
        {
            // Assigned only by Process.Start on the direct path. The impersonation fallback gets
            // back an int process id instead of a Process object.
            Process vwrProcess;
            string val = ini.Read("Username", "RegSettings");
            ini.Read("Host Description", val);

            // The order of these arguments is the viewer's contract. Inserting or reordering one
            // shifts every later field.
            string cmdArg = string.Copy(QuoteArgument(m_userName));
            cmdArg += " ";
            cmdArg += QuoteArgument(m_password);
            cmdArg += " ";
            cmdArg += QuoteArgument(hostKey);
            cmdArg += " ";
            cmdArg += QuoteArgument(hostDesc);
            cmdArg += " ";
            // The flag is 1 until a password login that returns "success" sets m_isNewUser from
            // the server.
            if (m_isNewUser)
            {
                cmdArg += "1";
            }
            else
            {
                cmdArg += "0";
            }
            cmdArg += " ";
            // Sixth argument: 1 when the caller reports a local proxy, otherwise 0. Both flags are
            // bare digits and are never quoted.
            if (hasLocalProxy) cmdArg += "1";
            else cmdArg += "0";
            cmdArg += " ";
            // The server address is the last of the seven arguments. QuoteArgument wraps it only
            // when it holds whitespace or a double quote.
            cmdArg += QuoteArgument(p2pServerAddr);
            try
            {
                // App.InstallPath is joined to the exe name with no separator added, so it has to
                // end with one. Process.Start returns once the viewer has started; this method
                // does not wait for it to exit.
                vwrProcess = Process.Start(new ProcessStartInfo(App.InstallPath + "RPCCoreViewer.exe", cmdArg));

                // Only the latest viewer per description is kept. Remove comes before Add because
                // Dictionary.Add throws on an existing key.
                if (ObriTo.CalvaBexSuit.ViewerProcessIdForHostsDictionary.ContainsKey(hostDesc))
                {
                    ObriTo.CalvaBexSuit.ViewerProcessIdForHostsDictionary.Remove(hostDesc);
                }
                ObriTo.CalvaBexSuit.ViewerProcessIdForHostsDictionary.Add(hostDesc, vwrProcess.Id);
            }
            catch (Exception exception)
            {
                // If the direct start throws, the same command line is retried through the
                // impersonation helper. That path gets the exe name in front, because it takes a
                // whole command line.
                try
                {
                    // The first exception, including its stack trace from ToString, goes to the
                    // log before the retry, so both failures can be told apart afterwards.
                    RPCSuiteLog.WriteLogFile("Exception while launching RPCViewer [" + exception.ToString() + "], so going with Impersonation method  ");
                    // LaunchAsCurrentUser gets the full command line and the exe name separately,
                    // and returns the new process id as an int, which is stored like the direct
                    // path's id.
                    int vwrProcessId = ObriTo.Common.ImpersonationUtils.LaunchAsCurrentUser("RPCCoreViewer.exe " + cmdArg, "RPCCoreViewer.exe");
                    if (ObriTo.CalvaBexSuit.ViewerProcessIdForHostsDictionary.ContainsKey(hostDesc))
                    {
                        ObriTo.CalvaBexSuit.ViewerProcessIdForHostsDictionary.Remove(hostDesc);
                    }
                    // The same replace-then-add as the direct path, so either route leaves at most
                    // one entry per description.
                    ObriTo.CalvaBexSuit.ViewerProcessIdForHostsDictionary.Add(hostDesc, vwrProcessId);
                    RPCSuiteLog.WriteLogFile("RPC:  Viewer Launched in user mode after Impersonation.");
                }
                catch (Exception exception1)
                {
                    // When the retry fails too, the failure ends here with a log line and the
                    // caller gets no exception. The dictionary is not changed by this attempt,
                    // because each Remove comes after its launch call and is skipped when that
                    // call throws.
                    RPCSuiteLog.WriteLogFile("Exception while launching RPCViewer with Impersonation method  [" + exception1.ToString() + "]");
                }
                
            }
        }

        /// <summary>
        /// Quotes one argument by the Windows command-line parsing rules, so the viewer sees it as
        /// a single argv entry. Backslashes count only when they come before a quote or the closing
        /// quote. Example: a\"b becomes "a\\\"b", and my dir\ becomes "my dir\\".
        /// </summary>
        private static string QuoteArgument(string arg)
        {
            // A null or empty argument goes out as "", so it still takes its own position. One
            // with no whitespace or quote is returned unchanged.
            if (string.IsNullOrEmpty(arg))
            {
                return "\"\"";
            }
            // Tab, newline and vertical tab count as separators, as well as space. An argument
            // with none of these and no quote passes through as it is, backslashes included:
            // C:\dir\ stays C:\dir\, because there is no closing quote for the trailing backslash
            // to escape.
            if (arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return arg;
            }
            // From here on the argument is wrapped in quotes. Example trace for a b\ : 'a' and the
            // space are copied, the backslash is held back, and at the end it is doubled before
            // the closing quote, which gives "a b\\".
            StringBuilder sb = new StringBuilder("\"");
            // Number of backslashes seen since the last other character. None of them is written
            // until the next character, or the end of the string, decides how many go out.
            int backslashes = 0;
            foreach (char c in arg)
            {
                // Backslashes are held back until the next character shows whether they come
                // before a quote.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Before a literal quote, each held backslash is doubled and one more escapes
                    // the quote. Example: two held backslashes become five.
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    // Before any other character, backslashes are literal and go out as they are.
                    sb.Append('\\', backslashes);
                }
                // Reset after the held run is flushed, so a run of backslashes never carries past
                // the character that ended it.
                backslashes = 0;
                // The character itself follows any escapes written for it. For a quote this
                // produces \" , which the Windows parser reads as one literal quote inside the
                // argument.
                sb.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote is not read as escaped.
            sb.Append('\\', backslashes * 2);
            // The closing quote ends the single argument that the opening quote began.
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Refreshes the host list for the signed-in account. It returns false only when the server
        /// rejects the credentials, and fills the ref lists through PopulateAndDisplayHostList.
        /// </summary>
        public bool RefreshHostList(String MACID, ref List<ObriTo.Models.GroupListDataModel> hostListTree1, ref List<ObriTo.Models.GroupListDataModel> hostListTree2, ref List<ObriTo.Models.GroupListDataModel> hostListTree3, ref List<ObriTo.Models.GroupListDataModel> CompleteList, ref bool EnabledHost, ref Dictionary<string, string> ChangeList, ref bool bSelfCompterOnline, ref bool bSelfComputerInsession)
        {

            // Stays true unless one of the two credential rejections below sets it to false. Every
            // other outcome returns true, including a reply that marks the suite as having no
            // internet.
            bool bStatus = true;
            // A new communicator for each call. Its GetHostList fills output, host_list and
            // isOldUser through ref parameters.
            ServerCommunicator obj = new ServerCommunicator();
            if (obj != null)
            {
                // The server's status text. It is tested below both by substring and by exact
                // match, depending on the account path.
                String output = "";
                String host_list = "";
                // Despite its name, this third ref value is the one PopulateAndDisplayHostList
                // parses as host JSON, because it is passed as that method's newHostList argument.
                // host_list goes to the parameter that method does not read.
                String isOldUser = "";
                // Starts empty. On the NewNewAccount path it goes to GetHostList still empty.
                string accessToken = "";
                // For accounts without the NewNewAccount flag, a token is needed first; it is
                // fetched from the register endpoint when the stored one is not valid.
                if (!App.NewNewAccount)
                {
                    // When CheckIfATValid returns true, accessToken holds what that call wrote
                    // into it and no register request is made. Only a false result leads to the
                    // POST below.
                    if (!obj.CheckIfATValid(ref accessToken))
                    {
                        string param;
                        // Each name and value is URL-encoded, so a space in the user name goes out
                        // as + and an & inside the password is sent as %26, which cannot split a
                        // field. The id field carries the MACID argument.
                        param = HttpUtility.UrlEncode("id") + "=" + HttpUtility.UrlEncode(MACID)
                                       + "&" + HttpUtility.UrlEncode("username") + "=" + HttpUtility.UrlEncode(m_userName)
                                         + "&" + HttpUtility.UrlEncode("password") + "=" + HttpUtility.UrlEncode(m_password);
                        // POSTs the form to the register endpoint to get a fresh viewer token when
                        // the stored one is not valid.
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://www1.viewer-service.example/cgi-bin/v1/register_user_client.cgi");
                        // Timeout is in milliseconds, so this is 12 seconds for the whole request.
                        request.Timeout = 12000;
                        request.Method = "POST";
                        // CheckProxy receives the request by ref before the body is written, so
                        // any proxy it sets applies to this call.
                        obj.CheckProxy(ref request);
                        // ASCII is enough here, because URL encoding leaves only ASCII characters
                        // in param.
                        byte[] formdata = Encoding.ASCII.GetBytes(param);
                        request.ContentType = "application/x-www-form-urlencoded";
                        // ContentLength has to equal the number of encoded bytes and be set before
                        // GetRequestStream is called.
                        request.ContentLength = formdata.Length;

                        // The user agent is AGENT with App.Version appended directly. No separator
                        // is added here.
                        request.UserAgent = ServerCommunicator.AGENT + App.Version;
                        // Writing and closing the request stream sends the body. GetResponse then
                        // waits for the reply, within the timeout set above.
                        Stream os = request.GetRequestStream();

                        os.Write(formdata, 0, formdata.Length);
                        os.Close();
                        // HttpWebRequest throws WebException on error statuses and on timeout.
                        // Nothing in this method catches it, so those failures reach the caller as
                        // an exception.
                        HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                        if (response == null || response.StatusCode != HttpStatusCode.OK)
                        {
                            // Only a status other than 200 that HttpWebRequest did not turn into
                            // an exception reaches this line.
                            accessToken = "NO INTERNET";
                        }

                        // The body is read even when the status check above set "NO INTERNET", so
                        // that value can be overwritten below.
                        string atString = new StreamReader(response.GetResponseStream()).ReadToEnd();
                        string oldUser = string.Empty;
                        // The test is case-sensitive, so a body with success: in lower case goes
                        // to the else branch and is handled as a failure.
                        if (atString.Contains("Success:"))
                        {
                            // IndexOf finds the first colon in the body. Example: for a body
                            // "Success: " followed by the token, the colon is at index 7, so the
                            // token starts at index 9, just past the colon and one space.
                            int index = atString.IndexOf(":");
                            if (index != -1)
                            {
                                // Expects "Success: " followed by at least 255 characters of
                                // token. Substring throws if the body is shorter.
                                accessToken = atString.Substring(index + 2, 255);
                                // A second IniFile over the same RPCSettings.ini holds the write.
                                // The token goes under key ViewerAT in section AT.
                                IniFile rpcSettings = new IniFile("RPCSettings.ini");
                                rpcSettings.Write("ViewerAT", accessToken, "AT");
                                // A second colon, if present, carries the old-user marker. It is
                                // stored under the user's name in the AT section.
                                int indexlast = atString.IndexOf(":", index + 1);
                                if (indexlast != -1)
                                {
                                    // The marker is the rest of the body from two characters past
                                    // that colon. A tail of ": 1" gives "1", and any trailing line
                                    // break is kept with it.
                                    oldUser = atString.Substring(indexlast + 2);
                                    // Stored under the user's own name in section AT. When the
                                    // DesktopIconClick username equals m_userName, this is the
                                    // entry the populate methods compare with requested_user.
                                    rpcSettings.Write(m_userName, oldUser, "AT");
                                }
                            }
                        }
                        else
                        {
                            // Only this message ends the refresh early with EnabledHost set. Other
                            // failures fall through to GetHostList with a failure marker as the
                            // token.
                            if (atString.Contains("Invalid combination of username and/or password"))
                            {
                                EnabledHost = true;
                                accessToken = "AUTHENTICATION FAILED";
                                bStatus = false;
                                return bStatus;
                            }
                            else accessToken = "AUTHENTICATION FAILED";
                        }
                    }

                    // Runs with the token CheckIfATValid accepted, the freshly fetched token, or a
                    // failure marker. From here on the outcome depends only on the text in output.
                    obj.GetHostList(accessToken, m_userName, m_password, ref output, ref host_list, ref isOldUser);

                    // Substring match, so the message can have other text around it. The caller's
                    // lists are left as they were passed, and the method returns true.
                    if (output.Contains("Error: No hosts found for user"))
                    {
                        if (m_suiteHolderObject != null)
                        {
                            m_suiteHolderObject.noInternet = false;
                            m_suiteHolderObject.NoHostForUser = true;
                        }
                    }
                    else if (output.Contains("Invalid combination of username and/or password"))
                    {
                        accessToken = "AUTHENTICATION FAILED";
                        bStatus = false;
                        return bStatus;
                    }
                    else if (output != "NO INTERNET" && output != "AUTHENTICATION FAILED" && (output != "Invalid Email address or Password") && (!output.Contains("Invalid Email address or Password")) && (!output.Contains("Invalid combination of username and/or password")))
                    {
                        // host_list goes to the first parameter, which the parser ignores.
                        // isOldUser fills its newHostList parameter and carries the JSON that is
                        // parsed.
                        PopulateAndDisplayHostList(host_list, ref hostListTree1, ref hostListTree2, ref hostListTree3, ref CompleteList, isOldUser, ref EnabledHost, ref ChangeList, ref bSelfCompterOnline, ref bSelfComputerInsession);
                        if (m_suiteHolderObject != null)
                        {
                            m_suiteHolderObject.noInternet = false;
                            m_suiteHolderObject.NoHostForUser = false;
                        }
                    }
                    else
                    {
                        // Only the log text depends on "Error". The suite is marked as having no
                        // internet for every reply in this branch, including AUTHENTICATION
                        // FAILED.
                        if (output.Contains("Error"))
                        {
                            RPCSuiteLog.WriteLogFile("SERVER OUTPUT: ERROR");
                        }
                        if (m_suiteHolderObject != null)
                        {
                            m_suiteHolderObject.noInternet = true;
                            m_suiteHolderObject.NoHostForUser = false;
                        }
                    }
                }
                else
                {
                    // The NewNewAccount path skips the token step and accepts only an exact
                    // "SUCCESS".
                    obj.GetHostList(accessToken, m_userName, m_password, ref output, ref host_list, ref isOldUser);
                    // The same no-hosts handling as on the token path: the flags are set and the
                    // lists are not touched.
                    if (output.Contains("Error: No hosts found for user"))
                    {
                        if (m_suiteHolderObject != null)
                        {
                            m_suiteHolderObject.noInternet = false;
                            m_suiteHolderObject.NoHostForUser = true;
                        }
                    }
                    else if(output == "SUCCESS")
                    {
                        PopulateAndDisplayHostList(host_list, ref hostListTree1, ref hostListTree2, ref hostListTree3, ref CompleteList, isOldUser, ref EnabledHost, ref ChangeList, ref bSelfCompterOnline, ref bSelfComputerInsession);
                        if (m_suiteHolderObject != null)
                        {
                            m_suiteHolderObject.noInternet = false;
                            m_suiteHolderObject.NoHostForUser = false;
                        }
                    }
                    else
                    {
                        if (output.Contains("Error"))
                        {
                            RPCSuiteLog.WriteLogFile("SERVER OUTPUT: ERROR");
                        }
                        else
                        {
                            // On this path, replies that do not contain "Error" are logged in
                            // full, so the actual text can be seen.
                            RPCSuiteLog.WriteLogFile("Refresh error: " + output);
                        }
                        if (m_suiteHolderObject != null)
                        {
                            m_suiteHolderObject.noInternet = true;
                            m_suiteHolderObject.NoHostForUser = false;
                        }
                    }
                    
                }
                
            }
            // Also reached after either no-hosts branch, which returns true while the caller's
            // lists stay as they were passed.
            return bStatus;
        }

        /// <summary>
        /// Polling refresh. Unlike RefreshHostList it calls the new-list endpoint and fills
        /// ChangeList with per-host transitions.
        /// </summary>
        public bool AutoRefreshHostList(string MACID, ref List<ObriTo.Models.GroupListDataModel> hostListTree1, ref List<ObriTo.Models.GroupListDataModel> hostListTree2, ref List<ObriTo.Models.GroupListDataModel> hostListTree3, ref List<ObriTo.Models.GroupListDataModel> CompleteList, ref bool EnabledHost, ref Dictionary<string, string> ChangeList, ref bool bSelfCompterOnline, ref bool bSelfComputerInsession)
        {
            // Never changed below, so this method returns true on every path. Its results show
            // only through the ref arguments, ChangeList and the suite flags.
            bool bStatus = true;
            ServerCommunicator obj = new ServerCommunicator();
            if (obj != null)
            {
                String output = "";
                String host_list = "";
                String isOldUser = "";
                // Sent empty: this polling path never fetches or checks a token.
                string accessToken = "";
                RPCSuiteLog.WriteLogFile("Entering get new host list  : AutoRefresgHostList");
                // Fills output, host_list and isOldUser the same way GetHostList does. The JSON
                // that is parsed again arrives in isOldUser.
                obj.GetNewHostList(accessToken, m_userName, m_password, ref output, ref host_list, ref isOldUser);
                // When the account now has no hosts, every host in the last cached list is
                // reported as Removed.
                if (output.Contains("Error: No hosts found for user"))
                {
                    if (m_suiteHolderObject != null)
                    {
                        m_suiteHolderObject.noInternet = false;
                        m_suiteHolderObject.NoHostForUser = true;
                    }
                    // A local serializer with the length limit raised to Int32.MaxValue, so a long
                    // cached list is not rejected for its size.
                    JavaScriptSerializer js1 = new JavaScriptSerializer();
                    js1.MaxJsonLength = Int32.MaxValue;
                    // Parses the last cached host list, not the reply. A JSON object comes back as
                    // a string-keyed dictionary, which is why the loop can treat each entry as a
                    // KeyValuePair.
                    ICollection data1 = js1.DeserializeObject(App.LastReadHostList) as ICollection;
                    object oHdlData1 = new object();
                    if (data1 != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in data1)
                        {
                            // The key is compared after ToLower, so Host_Details matches as well.
                            // The loop stops at the first match.
                            if (kvp.Key.ToLower() == "host_details")
                            {
                                oHdlData1 = kvp.Value as object;
                                break;
                            }
                        }
                    }

                    if (data1 != null)
                    {
                        // Each cached entry is cast to a dictionary, and only host_name is read.
                        // Example: cached hosts A and B give ChangeList entries A: Removed and B:
                        // Removed.
                        foreach (object item in oHdlData1 as object[])
                        {
                            object hostName;
                            ((Dictionary<string, object>)item).TryGetValue("host_name", out hostName);
                            // Dictionary.Add throws if the same host name is already in
                            // ChangeList.
                            ChangeList.Add(hostName.ToString().Trim(), "Removed");
                        }
                    }
                }
                else if (output == "Error: removed host")
                {
                    // Only EnabledHost changes. ChangeList and the lists stay as they were passed,
                    // and the suite flags are not written.
                    EnabledHost = false;
                }
                else if (output == "SUCCESS")
                {
                    // isOldUser carries the JSON for the incremental parser, which also fills
                    // ChangeList by comparing it with the cached list.
                    PopulateAndDisplayNewHostList(host_list, ref hostListTree1, ref hostListTree2, ref hostListTree3, ref CompleteList, isOldUser, ref EnabledHost, ref ChangeList, ref bSelfCompterOnline, ref bSelfComputerInsession);
                    if (m_suiteHolderObject != null)
                    {
                        m_suiteHolderObject.noInternet = false;
                        m_suiteHolderObject.NoHostForUser = false;
                    }
                }
                else
                {
                    // As on the NewNewAccount refresh path, any other reply marks the suite as
                    // offline, whatever its cause.
                    if (output.Contains("Error"))
                    {
                        RPCSuiteLog.WriteLogFile("SERVER OUTPUT: ERROR");
                    }
                    else
                    {
                        RPCSuiteLog.WriteLogFile("Refresh error: " + output);
                    }
                    if (m_suiteHolderObject != null)
                    {
                        m_suiteHolderObject.noInternet = true;
                        m_suiteHolderObject.NoHostForUser = false;
                    }
                }

            }
            return bStatus;
        }

        /// <summary>
        /// Maps the SSO fetch result text, compared case-insensitively, to a status code. 1 means
        /// proceed, and negative values select a UI response. An empty result counts as an
        /// authentication failure (-4). Unknown text is logged and treated as success.
        /// </summary>
        public int LoginAndDisplayHostListWithSSO(String MacID, string username, ref List<ObriTo.Models.GroupListDataModel> hostListTree1, ref List<ObriTo.Models.GroupListDataModel> hostListTree2, ref List<ObriTo.Models.GroupListDataModel> hostListTree3, ref bool isNewUser, ref string currentHostList, string Proxy_Uname, string Proxy_Upassword, bool b2FAEnable, bool bSSOLogin)
        {
            // Only the user name is stored. m_password keeps its earlier value, which is the empty
            // string on a fresh instance.
            m_userName = username;

            ServerCommunicator obj = new ServerCommunicator();
            String hostList = "";
            String securityKey = "";
            String output = "";
            // Fills output and isNewUser by ref. isNewUser goes back to the caller whatever output
            // says, but it is copied into m_isNewUser only on success.
            obj.FetchHostListWithSSO(MacID, m_userName, ref output, ref isNewUser, ref hostList, ref securityKey, Proxy_Uname, Proxy_Upassword, b2FAEnable, bSSOLogin);
            // Logs the raw reply text before it is mapped, so every code can be traced back to the
            // server's text.
            RPCSuiteLog.WriteLogFile("FetchHostListWithSSO Result [" + output + "]");

            // ToLower makes the match case-insensitive, so Success, SUCCESS and success all give
            // 1.
            switch (output.ToLower())
            {
                case "no internet":
                    return -1;
                case "success":
                    // The server's new-user answer is kept only on success. It later becomes the
                    // viewer's new-user argument.
                    m_isNewUser = isNewUser;
                    return 1;
                // Two separate texts, "old user" and "old", give the two different codes -5 and
                // -2.
                case "old user":
                    return -5;
                case "old":
                    return -2;
                case "no hosts found for user":
                    String.Format("No Hosts are configured, for the user: {0}", m_userName);
                    return -3;
                case "authentication failed":
                // Five rejection texts share -4 in this variant. The password variant maps only
                // "authentication failed" to -4.
                case "unauthorized":
                case "invalid username or password":
                case "invalid username":
                case "invalid token":
                    return -4;
                case "close_2fa_win":
                    return -7;
                case "display_trusted_device_info":
                    return -6;
                case "2fa_pref_enabled":
                    return -8;
                case "2fa status has been changed.":
                    return -9;
                case "cancelled user":
                // Both spellings, with and without the "error: " prefix, give -10.
                case "error: cancelled user":
                    return -10;
                case "timeout":
                    return -11;
                case "non_sso_user":
                    return -12;
                case "2fa disabled":
                    return -13;
                // Two spellings of the expired-trial text give -14. Neither has a case in the
                // password variant, where they fall to default and return 1.
                case "parent account free trail expired":
                case "parent account free triall expired":
                    return -14;
                case "":
                    return -4;
                default:
                    RPCSuiteLog.WriteLogFile("RPCViewer : FetchHostList returns not match to the case : " + output);
                    return 1;

            }
               
        }

        /// <summary>
        /// Password login variant. The codes match the SSO variant where both have a case, with -15
        /// only here. The password is stored for later refreshes and viewer launches.
        /// </summary>
        public int LoginAndDisplayHostList(String MacID, string username, string password, ref List<ObriTo.Models.GroupListDataModel> hostListTree1, ref List<ObriTo.Models.GroupListDataModel> hostListTree2, ref List<ObriTo.Models.GroupListDataModel> hostListTree3, ref bool isNewUser, ref string currentHostList,string Proxy_Uname, string Proxy_Upassword, bool b2FAEnable, bool bSSOLogin)
        {
            // Both credentials are stored before the request, so they stay in the instance even
            // when the login fails.
            m_userName = username;
            m_password = password;
            
            ServerCommunicator obj = new ServerCommunicator();
            String hostList = "";
            String securityKey = "";
            String output = "";
            RPCSuiteLog.WriteLogFile("Before FetchHostList");
            // Same ref pattern as the SSO call, with the password added as the third argument.
            obj.FetchHostList(MacID, m_userName, m_password, ref output, ref isNewUser, ref hostList, ref securityKey, Proxy_Uname, Proxy_Upassword, b2FAEnable, bSSOLogin);
            RPCSuiteLog.WriteLogFile("After FetchHostList");
            // Unlike the SSO variant there is no case for the empty string, so an empty reply
            // falls to default, is logged, and returns 1.
            switch (output.ToLower())
            {
                case "no internet":
                    return -1;
                case "success":
                    m_isNewUser = isNewUser;
                    return 1;
                case "old user":
                    return -5;
                case "old":
                    return -2;
                case "no hosts found for user":
                    String.Format("No Hosts are configured, for the user: {0}", m_userName);
                    return -3;
                // Only this text gives -4 here. unauthorized, invalid token and the other SSO
                // rejection texts reach default in this variant and return 1.
                case "authentication failed":
                    return -4;
                case "close_2fa_win":
                    return -7;
                case "display_trusted_device_info":
                    return -6;
                case "2fa_pref_enabled":
                    return -8;
                case "2fa status has been changed.":
                    return -9;
                // Three spellings give -10, including "canceled user", which the SSO variant does
                // not list.
                case "canceled user":
                case "cancelled user":
                case "error: cancelled user":
                    return -10;
                case "timeout":
                    // This variant has no -12 and no -14. Those texts fall to default here.
                    return -11;
                case "2fa disabled":
                    return -13;
                case "2fa_google_enabled":
                    return -15;
                default:
                    RPCSuiteLog.WriteLogFile("RPCViewer : FetchHostList returns not match to the case : " + output);
                    return 1;

            }
            
        }

        private void InitHostList(List<ObriTo.Models.GroupListDataModel> hostListTree1, List<ObriTo.Models.GroupListDataModel> hostListTree2, List<ObriTo.Models.GroupListDataModel> hostListTree3)
        {

        }


        /// <summary>
        /// Appends copies of srcTreeView's top-level nodes to destTreeView without clearing it
        /// first. Each copy keeps only the text and both image indexes.
        /// </summary>
        public void CopyTreeNodes(System.Windows.Forms.TreeView srcTreeView, System.Windows.Forms.TreeView destTreeView)
        {
            TreeNode clonedNode;
            foreach (TreeNode node in srcTreeView.Nodes)
            {
                clonedNode = new TreeNode(node.Text, node.ImageIndex, node.SelectedImageIndex);
                // CopyChildren adds one level of children under each copy. Nodes below that level
                // are not part of the copy.
                CopyChildren(clonedNode, node);
                destTreeView.Nodes.Add(clonedNode);
            }

        }

        /// <summary>
        /// Adds a copy, holding text and images only, of each direct child of original under
        /// parent.
        /// </summary>
        public void CopyChildren(TreeNode parent, TreeNode original)
        {
            TreeNode newNode;
            foreach (TreeNode node in original.Nodes)
            {
                newNode = new TreeNode(node.Text, node.ImageIndex, node.SelectedImageIndex);
                parent.Nodes.Add(newNode);
            }
        }


        /// <summary>
        /// Only Base64-decodes to UTF-8 text. A string that is not valid Base64 makes Convert throw
        /// a FormatException.
        /// </summary>
        public void DecryptPasswords(String encPwd, ref String decPwd)
        {
            // Example: "aGk=" decodes to the two bytes of "hi".
            byte[] encPwdInBytes = Convert.FromBase64String(encPwd);
            // Encoding.UTF8 replaces invalid byte sequences with the replacement character instead
            // of throwing, so only a bad Base64 string makes this method fail.
            decPwd = System.Text.Encoding.UTF8.GetString(encPwdInBytes);
        }


        /// <summary>
        /// Turns "yyyy-MM-dd HH:mm:ss" into a 14-digit sortable string. Blank or unparsable input
        /// gives fourteen zeros, which sort before any real time.
        /// </summary>
        internal string GetFormattedDateTime(string dateTimeString)
        {
            string dateTime = string.Empty;
            // Trim is called before the emptiness test, so the argument must not be null. Callers
            // pass string.Empty when a session-time key is absent.
            if (!string.IsNullOrEmpty(dateTimeString.Trim()))
            {
                try
                {
                    // Needs exactly this pattern, with a 24-hour clock and the invariant culture.
                    // A value with a T between date and time, or with a zone suffix, fails and
                    // gives zeros.
                    DateTime resultDate = DateTime.ParseExact(dateTimeString.Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    // Fields run from year down to second, so comparing two results as plain
                    // strings orders them in time.
                    dateTime = string.Format("{0:yyyyMMddHHmmss}", resultDate);                 
                }
                catch(Exception ex)
                {
                    dateTime = "00000000000000";
                }
            }
            else
            {
                dateTime = "00000000000000";
            }
            return dateTime;
        }

        /// <summary>
        /// Parses the same format into a DateTime. Blank or bad input yields default(DateTime), the
        /// minimum value.
        /// </summary>
        internal DateTime GetDateFormateForHRATime(string strRecentAccessTime)
        {
            DateTime dateTime = new DateTime();
            // Same null precondition as GetFormattedDateTime: the argument is trimmed before it is
            // tested.
            if (!string.IsNullOrEmpty(strRecentAccessTime.Trim()))
            {
                try
                {
                    // The result has Kind Unspecified: the text carries no zone, and no conversion
                    // is applied.
                    dateTime = DateTime.ParseExact(strRecentAccessTime.Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);                  
                }
                catch (Exception) { }
            }
            return dateTime;
        }

        /// <summary>
        /// Builds the online, in-session and offline lists from the JSON in newHostList. The
        /// finalHostList parameter is not read. Results are appended to the caller's lists, so they
        /// must arrive empty or rows repeat.
        /// </summary>
        public void PopulateAndDisplayHostList(String finalHostList, ref List<ObriTo.Models.GroupListDataModel> hostListTree1, ref List<ObriTo.Models.GroupListDataModel> hostListTree2, ref List<ObriTo.Models.GroupListDataModel> hostListTree3, ref List<ObriTo.Models.GroupListDataModel> CompleteList, string newHostList, ref bool EnableFound, ref Dictionary<string, string> ChangeList,  ref bool bSelfCompterOnline, ref bool bSelfComputerInsession)
        {
            // Resets the windows-login switch. Only a self row built below sets bAllowWindowsLogin
            // back to true, so after the call it tells whether such a row was built.
            App.AWLAllowed = String.Empty;
            App.bAllowWindowsLogin = false;
            
            // Clears the cached status maps that PopulateAndDisplayNewHostList reads on its next
            // run.
            App.OldHostListData.Clear();
            App.OldHostMachineTypeData.Clear();
            List<ObriTo.Models.GroupListDataModel> OnlineHostTree = new List<ObriTo.Models.GroupListDataModel>();
            List<ObriTo.Models.GroupListDataModel> InSessionHostTree = new List<ObriTo.Models.GroupListDataModel>();
            // Lists ending in "l" feed the per-status trees. The others carry the coloured state
            // label and feed only CompleteList.
            List<ObriTo.Models.GroupListDataModel> OnlineHostTreel = new List<ObriTo.Models.GroupListDataModel>();
            List<ObriTo.Models.GroupListDataModel> InSessionHostTreel = new List<ObriTo.Models.GroupListDataModel>();
            List<ObriTo.Models.GroupListDataModel> OfflineHostTreel = new List<ObriTo.Models.GroupListDataModel>();

            String currentHostMachineName = "";
            String selfHostName = "";
            // The self computer is the entry whose name matches "Host Description", checked only
            // when the registered and current usernames are equal.
            currentHostMachineName = ini.Read("Username", "RegSettings");
            selfHostName = ini.Read("Host Description", "RegSettings");

            // Compared with currentHostMachineName in every self test. When the two usernames
            // differ, no host is treated as this computer.
            String configHostName = ini.Read("Username", "DesktopIconClick");
            
            int OnlineCount = 0;
            int OfflineCount = 0;
            int InSessionCount = 0;
            // Filled from the saved host description file. A host name is the key for its saved
            // host key, and the name followed by OSUser or OSPass is the key for its saved OS
            // credentials.
            Dictionary<String, String> HostDescriptionFile = new Dictionary<string, string>();
            ObriTo.Common.CommonUtilityFunctions.ReadHostDescriptionsXML(out HostDescriptionFile);
            
            {
                // With no JSON, no rows are built. The merge at the end still runs, so the viewer
                // lists end up holding only what the caller's lists already held.
                if (!string.IsNullOrEmpty(newHostList))
                {
                    try
                    {
                        JavaScriptSerializer js = new JavaScriptSerializer();
                        js.MaxJsonLength = Int32.MaxValue;
                        // Text that is not valid JSON makes the serializer throw
                        // ArgumentException. The catch at the end of this try handles it by
                        // rewriting the per-user cache file.
                        ICollection data = js.DeserializeObject(newHostList) as ICollection;
                        // A placeholder until host_details is found. If it never is, noOfHosts
                        // stays 0 and the host loop is skipped.
                        object oHostList = new object();
                        int noOfHosts = 0;
                        String hostDesc = String.Empty;
                        if (data != null)
                        {
                            // Top-level keys are compared case-insensitively. Keys other than
                            // host_details and requested_user are ignored.
                            foreach (KeyValuePair<string, object> kvp in data)
                            {
                                if (kvp.Key.ToLower() == "host_details")
                                {
                                    oHostList = ((KeyValuePair<string, object>)(kvp)).Value;
                                    if (oHostList != null)
                                    {
                                        // A JSON array arrives as object[], so its Length is the
                                        // host count. A JSON null leaves oHostList null and the
                                        // count at 0.
                                        noOfHosts = ((object[])((KeyValuePair<string, object>)(kvp)).Value).Length;
                                    }
                                }                              
                                else if (kvp.Key.ToLower() == "requested_user")
                                {
                                    string requestedUser = ((KeyValuePair<string, object>)(kvp)).Value.ToString();
                                    IniFile ini = new IniFile("RPCSettings.ini");
                                    // Reads the AT-section value stored under the current
                                    // username, which is the old-user marker written during token
                                    // fetch.
                                    string loggedInUser = ini.Read(ini?.Read("Username", "DesktopIconClick"), "AT");
                                    // Other account kinds skip the comparison and accept a reply
                                    // for any user.
                                    if (App.IsUser || App.IsSuperAdmin)
                                    {
                                        // A reply for a different user returns at once, before the
                                        // merge at the end. The caller's lists and the viewer
                                        // lists are then left untouched.
                                        if (String.Compare(requestedUser.Trim(), loggedInUser.Trim()) != 0)
                                        {
                                            RPCSuiteLog.WriteLogFile("Logged in user and broker response user different");
                                            return;
                                        }                                       
                                    }               
                                }
                            }

                            // A missing or empty host_details yields no rows, but the merge below
                            // still runs and clears the viewer lists.
                            if ((oHostList != null) && noOfHosts > 0)
                            {
                                for (int i = 0; i < noOfHosts; i++)
                                {
                                    // Icon selector, reset to 0 for each host. Only host_os 2 and
                                    // host_os 6 change it below.
                                    int MachineType = 0;
                                    try
                                    {
                                        object itemHost = ((object[])oHostList)[i];
                                        // A host entry that is not a JSON object throws here. The
                                        // catch at the end of the loop body skips only that host.
                                        int count = ((Dictionary<string, object>)itemHost).Count;
                                        object hostName;
                                        string sHostName = string.Empty;
                                        ((Dictionary<string, object>)itemHost).TryGetValue("host_name", out hostName);
                                        // host_name, username, host_os_version, version,
                                        // machine_id, host_os, host_status and wol are read
                                        // without checking that they are present. If any of them
                                        // is missing, ToString on null throws and this host gets
                                        // no row.
                                        sHostName = hostName.ToString();
                                        object user_id;
                                        String userTopic = string.Empty;
                                        ((Dictionary<string, object>)itemHost).TryGetValue("username", out user_id);
                                        userTopic = user_id.ToString();
                                        object hostDescription;
                                        String hostDes = string.Empty;
                                        ((Dictionary<string, object>)itemHost).TryGetValue("host_os_version", out hostDescription);
                                        hostDes = hostDescription.ToString();
                                        object version;
                                        String strHostVersion = string.Empty;
                                        ((Dictionary<string, object>)itemHost).TryGetValue("version", out version);
                                        strHostVersion = version.ToString();
                                        // Example: "7.10.1" joins to 7101, which passes every
                                        // threshold, while "7.2" becomes 72, which passes none.
                                        int IntHostVersion = 0;
                                        try
                                        {
                                            // The version digits are joined into one number, as
                                            // 7.2.5 gives 725, for the CheckFor thresholds. If
                                            // parsing fails the value stays 0, and no
                                            // version-gated feature is enabled.
                                            IntHostVersion = Convert.ToInt32(strHostVersion.Replace(".", ""));
                                        }
                                        catch (Exception ex)
                                        {
                                            RPCSuiteLog.WriteLogFile("Couldnot convert version: " + ex.Message);
                                        }
                                        object machine_id;
                                        String mac_id = string.Empty;
                                        ((Dictionary<string, object>)itemHost).TryGetValue("machine_id", out machine_id);
                                        // machine_id becomes MachineID, the key the duplicate
                                        // checks below compare.
                                        mac_id = machine_id.ToString();
                                        object groupName;
                                        String groupInfo = string.Empty;
                                        try
                                        {
                                            if (((Dictionary<string, object>)itemHost).TryGetValue("group_info", out groupName))
                                            {
                                                // A group_info key that is present but empty maps to
                                                // "-1". An absent key leaves the group empty.
                                                if (String.IsNullOrEmpty(groupName?.ToString()))
                                                {
                                                    groupInfo = "-1";
                                                }
                                                else
                                                {
                                                    groupInfo = groupName.ToString();
                                                }
                                            }
                                        }
                                        catch (Exception ex) { }
                                        object hostOS;
                                        String strHostOS = string.Empty;
                                        // host_os gives machineOS, which defaults to 1.
                                        // MachineType picks the icon: 1 for host_os 2, 5 for
                                        // host_os 6, otherwise 0.
                                        int machineOS = 1;
                                        ((Dictionary<string, object>)itemHost).TryGetValue("host_os", out hostOS);
                                        strHostOS = hostOS.ToString();
                                        if (strHostOS.Trim().Equals("2"))
                                        {
                                            machineOS = 2;
                                            MachineType = 1;
                                        }
                                        else if (strHostOS.Trim().Equals("3"))
                                        {
                                            machineOS = 3;
                                        }
                                        else if (strHostOS.Trim().Equals("4"))
                                        {
                                            machineOS = 4;
                                        }
                                        else if (strHostOS.Trim().Equals("6"))
                                        {
                                            machineOS = 6;
                                            MachineType = 5;
                                        }

                                        object status;
                                        String hostStatus = string.Empty;
                                        ((Dictionary<string, object>)itemHost).TryGetValue("host_status", out status);
                                        // Kept untrimmed here. The status tests below trim it, so
                                        // " 1" still counts as online.
                                        hostStatus = status.ToString();


                                        object host_wol;
                                        String host_wol_status = string.Empty;
                                        ((Dictionary<string, object>)itemHost).TryGetValue("wol", out host_wol);
                                        // An empty or whitespace-only wol value leaves the WOL
                                        // controls hidden on an offline row.
                                        host_wol_status = host_wol.ToString();

                                        object host_block_msg;
                                        String host_block_message = string.Empty;
                                        // Optional keys from here on: when a key is absent, its
                                        // value stays the empty string.
                                        if (((Dictionary<string, object>)itemHost).TryGetValue("block", out host_block_msg))
                                        {
                                            host_block_message = host_block_msg.ToString();
                                        }

                                        object host_ipaddr;
                                        String host_ip_addr = string.Empty;
                                        if (((Dictionary<string, object>)itemHost).TryGetValue("host_ip", out host_ipaddr))
                                        {
                                            host_ip_addr = host_ipaddr.ToString();
                                        }

                                        object hostProxy;
                                        String host_proxy = string.Empty;
                                        if (((Dictionary<string, object>)itemHost).TryGetValue("proxy", out hostProxy))
                                        {
                                            host_proxy = hostProxy.ToString();
                                        }

                                        object lastSessionTime;
                                        String strLastSessionTime = string.Empty;
                                        // Both session times go to GetFormattedDateTime and
                                        // GetDateFormateForHRATime, which turn a blank value into
                                        // zeros or the minimum date.
                                        if (((Dictionary<string, object>)itemHost).TryGetValue("viewer_last_session_time", out lastSessionTime))
                                        {
                                            strLastSessionTime = lastSessionTime.ToString();
                                        }

                                        object lastSessionEndTime;
                                        String strLastSessionEndTime = string.Empty;
                                        if (((Dictionary<string, object>)itemHost).TryGetValue("viewer_session_close_time", out lastSessionEndTime))
                                        {
                                            strLastSessionEndTime = lastSessionEndTime.ToString();
                                        }

                                        object flag1;
                                        String pwordchngflag = string.Empty;
                                        // flag1 drives the key button and the saved-key cleanup
                                        // below. Only the exact text 1 counts as enabled.
                                        if (((Dictionary<string, object>)itemHost).TryGetValue("flag1", out flag1))
                                        {
                                            pwordchngflag = flag1.ToString();
                                        }

                                        object flag2;
                                        String hostPublicIP = string.Empty;
                                        // flag2 and flag4 are null-checked because a JSON null
                                        // would otherwise throw on ToString and drop the host.
                                        if (((Dictionary<string, object>)itemHost).TryGetValue("flag2", out flag2) && flag2 != null)
                                        {
                                            hostPublicIP = flag2?.ToString();
                                        }

                                        object flag3;
                                        String winLogFlag = string.Empty;
                                        // flag3 governs saved OS credentials. Any value other than
                                        // the exact text 1 clears them on connectable online rows.
                                        if (((Dictionary<string, object>)itemHost).TryGetValue("flag3", out flag3))
                                        {
                                            winLogFlag = flag3.ToString();
                                        }

                                        object flag4;
                                        String hostEthernetID = string.Empty;
                                        if (((Dictionary<string, object>)itemHost).TryGetValue("flag4", out flag4) && flag4 != null)
                                        {
                                            hostEthernetID = flag4?.ToString();
                                        }

                                        // Only the trimmed values 1, 2 and 0 produce rows. Any
                                        // other status, such as 3, adds nothing, and the host is
                                        // left out of every list.
                                        if (hostStatus.Trim().Equals("1"))
                                        {
                                            // A self row needs the service type set to 2 or 3 and
                                            // ServiceStarted set to 1. Otherwise this computer is
                                            // listed like any other host.
                                            if (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
                                            {
                                                // All three must hold: the service has started, the
                                                // two usernames match, and this host's name equals
                                                // the saved Host Description, with both sides
                                                // trimmed.
                                                if (ini.Read("ServiceStarted", "General Settings").Trim() == "1" && currentHostMachineName.Trim() == configHostName.Trim() && selfHostName.Trim() == sHostName.Trim())
                                                {
                                                    // This method only ever sets EnableFound to true, so
                                                    // a true from an earlier call stays unless the
                                                    // caller resets it.
                                                    EnableFound = true;
                                                 
                                                    ObriTo.Models.GroupListDataModel OnlineHost = new ObriTo.Models.GroupListDataModel();
                                                    // Status 1 picks the online icon for this
                                                    // MachineType.
                                                    OnlineHost.MachineIcon = GetMachineIcon(MachineType, 1);
                                                    OnlineHost.GridBgColour = "#FFFFFF";
                                                    OnlineHost.ConnectionStatus = "You’re on this computer!";
                                                    OnlineHost.ConnectionStatusColor = "#145f8e";
                                                  
                                                    OnlineHost.SelfComputerGridHeight = 32;                                                 
                                                    // Thickness order is left, top, right, bottom, so
                                                    // the name sits 64 units in from the left and 20
                                                    // units up.
                                                    OnlineHost.MachineNameMargin = new Thickness(64, -20, 0, 0);
                                                  
                                                    // Example: version 726 on machineOS 1 passes both
                                                    // the sound check and the rename check.
                                                    OnlineHost.SupportsIntegratedSound = CheckForSoundSupport(IntHostVersion, machineOS);
                                                    OnlineHost.HostVersion = strHostVersion;
                                                    OnlineHost.UserTopic = userTopic;
                                                    OnlineHost.AllowRename = CheckForRenameSupport(IntHostVersion , machineOS);

                                                    OnlineHost.ShowConnectionStatus = Visibility.Collapsed;
                                                    OnlineHost.SelfComputer = Visibility.Visible;
                                                    // Raised only in the self branches, after the reset
                                                    // at the start of the method.
                                                    App.bAllowWindowsLogin = true;
                                                    OnlineHost.MachineName = sHostName;
                                                    OnlineHost.HostOSDetail = hostDes;
                                                    OnlineHost.IsOnline = true;
                                                    OnlineHost.ArrowIcon = @"/Resources/ExpandCollapseIcon/computer-dropdown.png";
                                                    OnlineHost.ShowArrowIcon = Visibility.Collapsed;
                                                    OnlineHost.MachineStatus = 1;                                                   
                                                    OnlineHost.AllowPasswordChange = pwordchngflag;
                                                    OnlineHost.AllowWindowsLogin = winLogFlag;
                                                    OnlineHost.group_info = groupInfo;
                                                    OnlineHost.HostPublicIP = hostPublicIP;
                                                    OnlineHost.MachineEthernetID = hostEthernetID;

                                                    if (pwordchngflag == "1")
                                                    {
                                                        // For a User account with flag1 set to 1, the self
                                                        // key button keeps the model's default value.
                                                        if (!App.IsUser)
                                                        {
                                                            OnlineHost.ShowSelfKeyButton = Visibility.Visible;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        OnlineHost.ShowSelfKeyButton = Visibility.Collapsed;
                                                    }

                                                    OnlineHost.MachineID = mac_id;
                                                    OnlineHost.MachineOS = machineOS;
                                                    OnlineHost.HostIPAddress = host_ip_addr;
                                                    OnlineHost.BlockMessage = host_block_message;
                                                    OnlineHost.HostLastAccessStartTime = GetFormattedDateTime(strLastSessionTime);
                                                    OnlineHost.HostLastAccessEndTime = GetFormattedDateTime(strLastSessionEndTime);
                                                    OnlineHost.HostRecentAccessTime = GetDateFormateForHRATime(strLastSessionTime);
                                                    // The self row gets no connect button and no
                                                    // file-transfer button.
                                                    OnlineHost.ShowConnectButton = Visibility.Collapsed;
                                                    OnlineHost.ShowFTButton = Visibility.Collapsed;
                                                    OnlineHost.HostProxyAddress = host_proxy;

                                                    // Hidden keeps the button's layout space, while
                                                    // Collapsed removes it, so a type 5 row keeps that
                                                    // gap in its layout.
                                                    if (MachineType == 5)
                                                    {
                                                        OnlineHost.ShowFTButton = Visibility.Hidden;
                                                    }

                                                    {
                                                        // The self row goes straight into the caller's
                                                        // online list, so after the merge it comes before
                                                        // the sorted hosts.
                                                        if (!hostListTree1.Any(a => a.MachineID == OnlineHost.MachineID))
                                                        {
                                                            hostListTree1.Add(OnlineHost);
                                                        }
                                                    }

                                                    OnlineCount++;
                                                    // These two flags are written only in the self
                                                    // branches. With no self row, they keep the values
                                                    // the caller passed in.
                                                    bSelfCompterOnline = true;
                                                    bSelfComputerInsession = false;
                                                    // The self computer gets only the self row and skips
                                                    // the connectable rows below.
                                                    continue;
                                                }
                                            }
                                            {
                                                // Each connectable online host is built as two
                                                // separate objects, one for the online tree and one
                                                // labelled for the complete list. A change to one
                                                // row does not show on the other.
                                                ObriTo.Models.GroupListDataModel OnlineHost = new ObriTo.Models.GroupListDataModel();
                                                OnlineHost.MachineIcon = GetMachineIcon(MachineType, 1);
                                                OnlineHost.GridBgColour = "#FFFFFF";
                                                OnlineHost.MachineName = sHostName;
                                                OnlineHost.IsOnline = true;
                                                OnlineHost.SupportsIntegratedSound = CheckForSoundSupport(IntHostVersion, machineOS);
                                                OnlineHost.HostVersion = strHostVersion;
                                                OnlineHost.UserTopic = userTopic;
                                                OnlineHost.HostOSDetail = hostDes;
                                                OnlineHost.AllowRename = CheckForRenameSupport(IntHostVersion , machineOS);
                                                // Saved host keys and OS credentials are filled from
                                                // the host description file only when each option is
                                                // enabled. Lookups use the display name, so a
                                                // renamed host loses its saved values.
                                                if (ini.Read("RememberKey", "Advanced Settings") == "1")
                                                {
                                                    string hostKey = string.Empty;
                                                    if (HostDescriptionFile.Count > 0)
                                                    {
                                                        // On a miss, TryGetValue leaves hostKey null, which
                                                        // the IsNullOrEmpty test treats the same as a blank
                                                        // entry.
                                                        HostDescriptionFile.TryGetValue(sHostName, out hostKey);
                                                        if (!String.IsNullOrEmpty(hostKey))
                                                        {
                                                            OnlineHost.HostKey = hostKey;
                                                        }
                                                    }
                                                }
                                                if (ini.Read("SaveWinCred", "Advanced Settings") == "1")
                                                {
                                                    string hostOSUserName = string.Empty;
                                                    string hostOSPassword = string.Empty;
                                                    // Example: host PC1 looks up the keys PC1OSUser and
                                                    // PC1OSPass.
                                                    string AWLUser = sHostName + "OSUser";
                                                    string AWLPass = sHostName + "OSPass";


                                                    if (HostDescriptionFile.Count > 0)
                                                    {
                                                        HostDescriptionFile.TryGetValue(AWLUser, out hostOSUserName);
                                                        if (!String.IsNullOrEmpty(hostOSUserName))
                                                        {
                                                            OnlineHost.HostOSUser = hostOSUserName;
                                                        }
                                                        HostDescriptionFile.TryGetValue(AWLPass, out hostOSPassword);
                                                        if (!String.IsNullOrEmpty(hostOSPassword))
                                                        {
                                                            OnlineHost.HostOSPass = hostOSPassword;
                                                        }
                                                    }
                                                }
                                                OnlineHost.ArrowIcon = @"/Resources/ExpandCollapseIcon/computer-dropdown.png";
                                                OnlineHost.ShowArrowIcon = Visibility.Collapsed;
                                                OnlineHost.MachineStatus = 1;
                                                OnlineHost.AllowPasswordChange = pwordchngflag;
                                                OnlineHost.AllowWindowsLogin = winLogFlag;
                                                OnlineHost.group_info = groupInfo;
                                                OnlineHost.HostPublicIP = hostPublicIP;
                                                OnlineHost.MachineEthernetID = hostEthernetID;

                                                // When flag1 is not 1, the key button is hidden and,
                                                // for non-User accounts, the saved key for this host
                                                // is deleted on a background thread.
                                                if (pwordchngflag == "1")
                                                {
                                                    if (!App.IsUser)
                                                    {
                                                    }
                                                }
                                                else
                                                {
                                                    // The key button is collapsed for every account
                                                    // kind. Only the deletion depends on the account
                                                    // kind.
                                                    OnlineHost.ShowKeyButton = Visibility.Collapsed;
                                                    if (!App.IsUser)
                                                    {
                                                        // A new thread for each row, started and never
                                                        // joined, so this method does not wait for the
                                                        // deletion. The lambda reads MachineName when the
                                                        // thread runs; it was set above and is not changed
                                                        // later in this method.
                                                        new Thread(() =>
                                                        {
                                                            string hostId = "APC";

                                                            // The id names which saved entry DeleteHostDesc
                                                            // removes: APC for the saved key, AWL for the saved
                                                            // OS credentials.
                                                            CommonUtilityFunctions.DeleteHostDesc(OnlineHost.MachineName, hostId);
                                                        }).Start();
                                                    }
                                                }
                                                // When flag3 is not 1, saved OS credentials are
                                                // blanked on the row and deleted from storage.
                                                if (winLogFlag != "1")
                                                {
                                                    OnlineHost.HostOSUser = String.Empty;
                                                    OnlineHost.HostOSPass = String.Empty;                                                    
                                                    // This deletion runs for every account kind, unlike
                                                    // the key deletion above.
                                                    new Thread(() =>
                                                    {
                                                        string hostId = "AWL";
                                                        CommonUtilityFunctions.DeleteHostDesc(OnlineHost.MachineName, hostId);
                                                    }).Start();
                                                }
                                                OnlineHost.MachineOS = machineOS;
                                                OnlineHost.MachineID = mac_id;
                                                OnlineHost.HostIPAddress = host_ip_addr;                                             
                                                OnlineHost.HostProxyAddress = host_proxy;
                                                OnlineHost.HostLastAccessStartTime = GetFormattedDateTime(strLastSessionTime);
                                                OnlineHost.HostLastAccessEndTime = GetFormattedDateTime(strLastSessionEndTime);
                                                OnlineHost.HostRecentAccessTime = GetDateFormateForHRATime(strLastSessionTime);
                                                if (MachineType == 5)
                                                {
                                                    OnlineHost.ShowFTButton = Visibility.Hidden;
                                                }
                                                // Rows with the same MachineID are dropped after the
                                                // first, and so are rows that all lack a MachineID.
                                                if (!OnlineHostTreel.Any(a => a.MachineID == OnlineHost.MachineID))
                                                {
                                                    OnlineHostTreel.Add(OnlineHost);
                                                }
                                                // The labelled twin. Unlike the tree row it also
                                                // carries BlockMessage, StateColour and
                                                // DisplayState.
                                                ObriTo.Models.GroupListDataModel OnlineHost2 = new ObriTo.Models.GroupListDataModel();
                                                OnlineHost2.MachineIcon = GetMachineIcon(MachineType, 1);
                                                OnlineHost2.GridBgColour = "#FFFFFF";
                                                OnlineHost2.MachineName = sHostName;
                                                OnlineHost2.IsOnline = true;
                                                OnlineHost2.BlockMessage = host_block_message;
                                                OnlineHost2.SupportsIntegratedSound = CheckForSoundSupport(IntHostVersion, machineOS);
                                                OnlineHost2.HostVersion = strHostVersion;
                                                OnlineHost2.UserTopic = userTopic;
                                                OnlineHost2.HostOSDetail = hostDes;
                                                OnlineHost2.AllowRename = CheckForRenameSupport(IntHostVersion , machineOS);
                                                if (ini.Read("RememberKey", "Advanced Settings") == "1")
                                                {
                                                    string hostKey = string.Empty;
                                                    if (HostDescriptionFile.Count > 0)
                                                    {
                                                        HostDescriptionFile.TryGetValue(sHostName, out hostKey);
                                                        if (!String.IsNullOrEmpty(hostKey))
                                                        {
                                                            OnlineHost2.HostKey = hostKey;
                                                        }
                                                    }
                                                }
                                                if (ini.Read("SaveWinCred", "Advanced Settings") == "1")
                                                {
                                                    string hostOSUserName = string.Empty;
                                                    string hostOSPassword = string.Empty;
                                                    string AWLUser = sHostName + "OSUser";
                                                    string AWLPass = sHostName + "OSPass";


                                                    if (HostDescriptionFile.Count > 0)
                                                    {
                                                        HostDescriptionFile.TryGetValue(AWLUser, out hostOSUserName);
                                                        if (!String.IsNullOrEmpty(hostOSUserName))
                                                        {
                                                            OnlineHost2.HostOSUser = hostOSUserName;
                                                        }
                                                        HostDescriptionFile.TryGetValue(AWLPass, out hostOSPassword);
                                                        if (!String.IsNullOrEmpty(hostOSPassword))
                                                        {
                                                            OnlineHost2.HostOSPass = hostOSPassword;
                                                        }
                                                    }
                                                }
                                                OnlineHost2.ArrowIcon = @"/Resources/ExpandCollapseIcon/computer-dropdown.png";
                                                OnlineHost2.ShowArrowIcon = Visibility.Collapsed;
                                                OnlineHost2.MachineStatus = 1;
                                                OnlineHost2.AllowPasswordChange = pwordchngflag;
                                                OnlineHost2.AllowWindowsLogin = winLogFlag;
                                                OnlineHost2.group_info = groupInfo;
                                                OnlineHost2.HostPublicIP = hostPublicIP;
                                                OnlineHost2.MachineEthernetID = hostEthernetID;

                                                if (pwordchngflag == "1")
                                                {
                                                    if (!App.IsUser)
                                                    {
                                                    }
                                                }
                                                else
                                                {
                                                    OnlineHost2.ShowKeyButton = Visibility.Collapsed;
                                                    if (!App.IsUser)
                                                    {
                                                        // The twin starts its own deletion thread with the
                                                        // same host name and id as the tree row's thread.
                                                        new Thread(() =>
                                                        {
                                                            string hostId = "APC";

                                                            CommonUtilityFunctions.DeleteHostDesc(OnlineHost2.MachineName, hostId);
                                                        }).Start();
                                                    }
                                                }
                                                if (winLogFlag != "1")
                                                {
                                                    OnlineHost2.HostOSUser = String.Empty;
                                                    OnlineHost2.HostOSPass = String.Empty;                                                    
                                                    new Thread(() =>
                                                    {
                                                        string hostId = "AWL";
                                                        CommonUtilityFunctions.DeleteHostDesc(OnlineHost2.MachineName, hostId);
                                                    }).Start();
                                                }

                                                OnlineHost2.MachineOS = machineOS;
                                                OnlineHost2.MachineID = mac_id;
                                                OnlineHost2.HostIPAddress = host_ip_addr;
                                                
                                                // Green label colour for Online. The In Session
                                                // label below uses #3b90c8.
                                                OnlineHost2.StateColour = "#35ac19";
                                                OnlineHost2.DisplayState = "Online";
                                                OnlineHost2.HostProxyAddress = host_proxy;
                                                OnlineHost2.HostLastAccessStartTime = GetFormattedDateTime(strLastSessionTime);
                                                OnlineHost2.HostLastAccessEndTime = GetFormattedDateTime(strLastSessionEndTime);
                                                OnlineHost2.HostRecentAccessTime = GetDateFormateForHRATime(strLastSessionTime);
                                                if (MachineType == 5)
                                                {
                                                    OnlineHost2.ShowFTButton = Visibility.Hidden;
                                                }
                                                {
                                                    // Checked by MachineID against the other labelled
                                                    // online rows only.
                                                    if (!OnlineHostTree.Any(a => a.MachineID == OnlineHost2.MachineID))
                                                    {
                                                        OnlineHostTree.Add(OnlineHost2);
                                                    }
                                                }
                                            }
                                            OnlineCount++;
                                        }
                                       
                                        else if (hostStatus.Trim().Equals("2"))
                                        {

                                            if (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
                                            {
                                                if (ini.Read("ServiceStarted", "General Settings").Trim() == "1" && currentHostMachineName.Trim() == configHostName.Trim() && selfHostName.Trim() == sHostName.Trim())
                                                {
                                                    EnableFound = true;

                                                    ObriTo.Models.GroupListDataModel InsessionHost = new ObriTo.Models.GroupListDataModel();
                                                    // Status 2 picks the animated .gif in-session icon.
                                                    InsessionHost.MachineIcon = GetMachineIcon(MachineType, 2);
                                                    InsessionHost.GridBgColour = "#FFFFFF";
                                                    InsessionHost.ConnectionStatus = "You’re on this computer!";
                                                    InsessionHost.ConnectionStatusColor = "#145f8e";
                                                   
                                                    InsessionHost.SelfComputerGridHeight = 32;                                                  
                                                    InsessionHost.MachineNameMargin = new Thickness(64, -20, 0, 0);
                                                  
                                                    InsessionHost.ShowConnectionStatus = Visibility.Collapsed;
                                                    InsessionHost.SelfComputer = Visibility.Visible;
                                                    // An in-session self row also allows windows login.
                                                    App.bAllowWindowsLogin = true;
                                                    InsessionHost.SupportsIntegratedSound = CheckForSoundSupport(IntHostVersion, machineOS);
                                                    InsessionHost.HostVersion = strHostVersion;
                                                    InsessionHost.HostOSDetail = hostDes;
                                                    InsessionHost.UserTopic = userTopic;
                                                    InsessionHost.MachineName = sHostName;
                                                    InsessionHost.IsOnline = false;
                                                    InsessionHost.ShowArrowIcon = Visibility.Collapsed;
                                                    InsessionHost.MachineStatus = 2;
                                                    InsessionHost.MachineID = mac_id;
                                                    InsessionHost.MachineEthernetID = hostEthernetID;
                                                    InsessionHost.MachineOS = machineOS;
                                                    InsessionHost.HostLastAccessStartTime = GetFormattedDateTime(strLastSessionTime);
                                                    InsessionHost.HostLastAccessEndTime = GetFormattedDateTime(strLastSessionEndTime);
                                                    InsessionHost.HostRecentAccessTime = GetDateFormateForHRATime(strLastSessionTime);
                                                    InsessionHost.group_info = groupInfo;
                                                    InsessionHost.ShowConnectButton = Visibility.Collapsed;
                                                    InsessionHost.ShowFTButton = Visibility.Collapsed;
                                                    InsessionHost.HostProxyAddress = host_proxy;
                                                    InsessionHost.BlockMessage = host_block_message;
                                                    if (MachineType == 5)
                                                    {
                                                        InsessionHost.ShowFTButton = Visibility.Hidden;
                                                    }
                                                    {
                                                        if (!hostListTree2.Any(a => a.MachineID == InsessionHost.MachineID))
                                                        {
                                                            // The self in-session row goes straight into the
                                                            // caller's in-session list, so it comes before the
                                                            // sorted hosts.
                                                            hostListTree2.Add(InsessionHost);
                                                        }
                                                    }


                                                    InSessionCount++;
                                                  
                                                    bSelfCompterOnline = false;
                                                    bSelfComputerInsession = true;
                                                    // A host in session has its ConnectAllowTime entry
                                                    // cleared.
                                                    if (!string.IsNullOrEmpty(ini.Read("ConnectAllowTime", sHostName)))
                                                    {
                                                        ini.Write("ConnectAllowTime", string.Empty, sHostName);
                                                    }

                                                    // Skips the connectable rows. The ConnectAllowTime
                                                    // entry for this host has already been cleared
                                                    // above.
                                                    continue;
                                                }
                                            }
                                            {
                                                // In-session rows for other hosts: a tree copy and a
                                                // labelled twin, each offering End Session when the
                                                // version allows it.
                                                ObriTo.Models.GroupListDataModel InsessionHost = new ObriTo.Models.GroupListDataModel();
                                                InsessionHost.MachineIcon = GetMachineIcon(MachineType, 2);
                                                InsessionHost.GridBgColour = "#FFFFFF";
                                                InsessionHost.MachineName = sHostName;
                                                InsessionHost.IsOnline = false;
                                                {
                                                    InsessionHost.EndSessionIcon = @"/Resources/endsession.png";
                                                    InsessionHost.ArrowToolTip = "End Session";
                                                } 
                                                // Example: machineOS 2 with version 718 shows End
                                                // Session to a non-sub-user; version 717 does not.
                                                InsessionHost.ShowEndSession = CheckForEndSession(IntHostVersion, machineOS);
                                                InsessionHost.HostVersion = strHostVersion;
                                                InsessionHost.UserTopic = userTopic;
                                                InsessionHost.MachineStatus = 2;
                                                InsessionHost.HostOSDetail = hostDes;
                                                InsessionHost.SupportsIntegratedSound = CheckForSoundSupport(IntHostVersion, machineOS);
                                                InsessionHost.group_info = groupInfo;
                                                InsessionHost.MachineOS = machineOS;
                                                InsessionHost.MachineID = mac_id;
                                                InsessionHost.MachineEthernetID = hostEthernetID;
                                                InsessionHost.HostProxyAddress = host_proxy;
                                                InsessionHost.HostLastAccessStartTime = GetFormattedDateTime(strLastSessionTime);
                                                InsessionHost.HostLastAccessEndTime = GetFormattedDateTime(strLastSessionEndTime);
                                                InsessionHost.HostRecentAccessTime = GetDateFormateForHRATime(strLastSessionTime);
                                                if (MachineType == 5)
                                                {
                                                    InsessionHost.ShowFTButton = Visibility.Hidden;
                                                }

                                                if (!InSessionHostTreel.Any(a => a.MachineID == InsessionHost.MachineID))
                                                {
                                                    InSessionHostTreel.Add(InsessionHost);
                                                }

                                                // The labelled twin adds the In Session label and
                                                // its colour, and also collapses the connect and
                                                // file-transfer buttons.
                                                ObriTo.Models.GroupListDataModel InsessionHost2 = new ObriTo.Models.GroupListDataModel();
                                                InsessionHost2.MachineIcon = GetMachineIcon(MachineType, 2);
                                                InsessionHost2.GridBgColour = "#FFFFFF";
                                                InsessionHost2.MachineName = sHostName;
                                                InsessionHost2.IsOnline = false;
                                                {
                                                    InsessionHost2.EndSessionIcon = @"/Resources/endsession.png";
                                                    InsessionHost2.ArrowToolTip = "End Session";
                                                } 
                                                InsessionHost2.ShowEndSession = CheckForEndSession(IntHostVersion, machineOS);
                                                InsessionHost2.MachineStatus = 2;
                                                InsessionHost2.HostOSDetail = hostDes;
                                                InsessionHost2.SupportsIntegratedSound = CheckForSoundSupport(IntHostVersion, machineOS);
                                                InsessionHost2.HostVersion = strHostVersion;
                                                InsessionHost2.UserTopic = userTopic;
                                                InsessionHost2.MachineOS = machineOS;
                                                InsessionHost2.MachineID = mac_id;
                                                InsessionHost2.MachineEthernetID = hostEthernetID;
                                                InsessionHost2.StateColour = "#3b90c8";
                                                InsessionHost2.DisplayState = "In Session";
                                                InsessionHost2.HostProxyAddress = host_proxy;
                                                InsessionHost2.HostLastAccessStartTime = GetFormattedDateTime(strLastSessionTime);
                                                InsessionHost2.HostLastAccessEndTime = GetFormattedDateTime(strLastSessionEndTime);
                                                InsessionHost2.HostRecentAccessTime = GetDateFormateForHRATime(strLastSessionTime);
                                                InsessionHost2.group_info = groupInfo;
                                                InsessionHost2.ShowConnectButton = Visibility.Collapsed;
                                                InsessionHost2.ShowFTButton = Visibility.Collapsed;
                                                if (MachineType == 5)
                                                {
                                                    InsessionHost2.ShowFTButton = Visibility.Hidden;
                                                }
                                                InsessionHost2.BlockMessage = host_block_message;
                                                {
                                                    if (!InSessionHostTree.Any(a => a.MachineID == InsessionHost2.MachineID))
                                                    {
                                                        InSessionHostTree.Add(InsessionHost2);
                                                    }
                                                }
                                            }
                                        
                                            InSessionCount++;
                                            // The section is the host name, so each host keeps its
                                            // own ConnectAllowTime.
                                            if (!string.IsNullOrEmpty(ini.Read("ConnectAllowTime", sHostName)))
                                            {
                                                ini.Write("ConnectAllowTime", string.Empty, sHostName);
                                            }
                                        }
                                        else if (hostStatus.Trim().Equals("0"))
                                        {
                                            // An offline self computer still sets EnableFound but
                                            // gets an ordinary offline row.
                                            if ((currentHostMachineName.Trim() == configHostName.Trim()) && (selfHostName.Trim() == sHostName.Trim()))
                                            {
                                                EnableFound = true;
                                            }
                                            ObriTo.Models.GroupListDataModel OfflineHost = new ObriTo.Models.GroupListDataModel();
                                            // GetMachineIcon takes 3 for offline, while the server
                                            // reports that state as 0.
                                            OfflineHost.MachineIcon = GetMachineIcon(MachineType, 3);
                                            OfflineHost.GridBgColour = "#FFFFFF";
                                            OfflineHost.IsOnline = false;
                                            OfflineHost.MachineName = sHostName;
                                            OfflineHost.ShowArrowIcon = Visibility.Collapsed;
                                            OfflineHost.HostVersion = strHostVersion;
                                            OfflineHost.UserTopic = userTopic;
                                            OfflineHost.MachineStatus = 0;

                                            OfflineHost.MachineID = mac_id;
                                            OfflineHost.MachineEthernetID = hostEthernetID;
                                            OfflineHost.HostOSDetail = hostDes;
                                            OfflineHost.MachineOS = machineOS;
                                            // A grey host-description colour, which only offline
                                            // rows set.
                                            OfflineHost.HDColour = "#8a8a8a";
                                            OfflineHost.group_info = groupInfo;
                                            OfflineHost.BlockMessage = host_block_message;
                                            OfflineHost.HostProxyAddress = host_proxy;
                                            OfflineHost.HostLastAccessStartTime = GetFormattedDateTime(strLastSessionTime);
                                            OfflineHost.HostLastAccessEndTime = GetFormattedDateTime(strLastSessionEndTime);
                                            OfflineHost.HostRecentAccessTime = GetDateFormateForHRATime(strLastSessionTime);
                                            OfflineHost.ShowConnectButton = Visibility.Collapsed;
                                            OfflineHost.ShowFTButton = Visibility.Collapsed;
                                            // WOL controls show only when the server sends a
                                            // non-blank wol value.
                                            if (!String.IsNullOrEmpty(host_wol_status.Trim()))
                                            {
                                                OfflineHost.WOLEnabled = Visibility.Visible;
                                                OfflineHost.WOLString = host_wol_status;
                                            }
                                            if (MachineType == 5)
                                            {
                                                OfflineHost.ShowFTButton = Visibility.Hidden;
                                            }

                                            if (!OfflineHostTreel.Any(a => a.MachineID == OfflineHost.MachineID))
                                            {
                                                OfflineHostTreel.Add(OfflineHost);
                                            }
                                            OfflineCount++;
                                        }
                                    }
                                    catch (Exception ex) { }
                                }
                            }
                        }
                    }
                    catch (ArgumentException ex)
                    {
                        // Reached when the serializer rejects the reply as invalid JSON.
                        // EnableFound is set to true on this path as well.
                        EnableFound = true;
                        RPCSuiteLog.WriteLogFile("CLEARING HOST LIST FILE - INCORRECT STRING -1 [" + ex.ToString() + "]");
                        // The cache file is named after the DesktopIconClick username. Example:
                        // user ab gives YWI=.rpc under App.dataPath.
                        string userName = ini.Read("Username", "DesktopIconClick");
                        // The cache file name is the Base64 of the current username plus ".rpc".
                        string path = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(userName));


                        // An empty host list is stored as the literal "No Hosts", not as JSON.
                        if (App.LastReadHostList.Contains("host_details\":[]"))
                        {
                            // The test needs the exact text host_details":[] with no spaces. An
                            // empty list written as "host_details": [] takes the other branch and
                            // is written back as JSON.
                            if (File.Exists(App.dataPath + path + ".rpc"))
                            {
                                File.Delete(App.dataPath + path + ".rpc");
                            }
                            // Only the write is under the shared lock. The Exists and Delete pair
                            // runs before the lock is taken.
                            lock (CommonUtilityFunctions._lockObject)
                            {
                                using (StreamWriter stream = new StreamWriter(App.dataPath + path + ".rpc"))
                                {
                                    // WriteLine adds a line break after No Hosts.
                                    stream.WriteLine("No Hosts");
                                }
                            }
                        }
                        else
                        {
                            // A blank cached list leaves any existing file as it is.
                            if (!String.IsNullOrEmpty(App.LastReadHostList.Trim()))
                            {
                                if (File.Exists(App.dataPath + path + ".rpc"))
                                {
                                    File.Delete(App.dataPath + path + ".rpc");
                                }
                                lock (CommonUtilityFunctions._lockObject)
                                {
                                    using (StreamWriter stream = new StreamWriter(App.dataPath + path + ".rpc"))
                                    {
                                        // What gets rewritten is the last read list, not the reply
                                        // that failed to parse.
                                        stream.WriteLine(App.LastReadHostList);
                                    }
                                }
                            }
                        }
                    }
                }

            }

            // The order of these steps sets the display order. CompleteList gets the self online
            // row, sorted online, self in-session, sorted in-session, then sorted offline. The
            // tree lists gain their sorted hosts only after CompleteList has copied the self rows.
            hostListTree3.AddRange(OfflineHostTreel.OrderBy(x => x.MachineName).ToList());
            CompleteList.AddRange(hostListTree1);
            // OrderBy uses the default, culture-aware string comparer and keeps equal names in
            // arrival order. Example: PC10 sorts before PC2, and pc2 before PC3.
            CompleteList.AddRange(OnlineHostTree.OrderBy(x => x.MachineName).ToList());

            // At this point hostListTree2 holds only the caller's rows and any self in-session
            // row.
            CompleteList.AddRange(hostListTree2);
            CompleteList.AddRange(InSessionHostTree.OrderBy(x => x.MachineName).ToList());
            CompleteList.AddRange(hostListTree3);
            // After this step the online tree holds the self row first, then the other online
            // hosts by name.
            hostListTree1.AddRange(OnlineHostTreel.OrderBy(x => x.MachineName).ToList());
            hostListTree2.AddRange(InSessionHostTreel.OrderBy(x => x.MachineName).ToList());

            // The viewer lists are rebuilt from scratch on each call.
            ComleteListViewer.Clear();
            OnlineListViewer.Clear();
            InsessinListViewer.Clear();
            OfflineListViewer.Clear();
            // The viewer lists hold the same row objects as the caller's lists. AddRange copies
            // references, not rows.
            ComleteListViewer.AddRange(CompleteList);
            OnlineListViewer.AddRange(hostListTree1);
            InsessinListViewer.AddRange(hostListTree2);
            OfflineListViewer.AddRange(hostListTree3);
        }

        /// <summary>
        /// Incremental refresh. It compares newHostList with App.LastReadHostList and records
        /// Online, Offline or Removed per host name in ChangeList. Self-computer entries are taken
        /// back out of ChangeList.
        /// </summary>
        public void PopulateAndDisplayNewHostList(String finalHostList, ref List<ObriTo.Models.GroupListDataModel> hostListTree1, ref List<ObriTo.Models.GroupListDataModel> hostListTree2, ref List<ObriTo.Models.GroupListDataModel> hostListTree3, ref List<ObriTo.Models.GroupListDataModel> CompleteList, string newHostList, ref bool EnableFound, ref Dictionary<string, string> ChangeList,  ref bool bSelfCompterOnline, ref bool bSelfComputerInsession)
        {
            // Same reset as in the full parse, but the cached status maps in App are left as they
            // are, because this method reads them.
            App.AWLAllowed = String.Empty;
            App.bAllowWindowsLogin = false;
           
            List<ObriTo.Models.GroupListDataModel> OnlineHostTree = new List<ObriTo.Models.GroupListDataModel>();
            List<ObriTo.Models.GroupListDataModel> InSessionHostTree = new List<ObriTo.Models.GroupListDataModel>();
            List<ObriTo.Models.GroupListDataModel> OnlineHostTreel = new List<ObriTo.Models.GroupListDataModel>();
            List<ObriTo.Models.GroupListDataModel> InSessionHostTreel = new List<ObriTo.Models.GroupListDataModel>();
            List<ObriTo.Models.GroupListDataModel> OfflineHostTreel = new List<ObriTo.Models.GroupListDataModel>();

            String currentHostMachineName = "";
            String selfHostName = "";
            currentHostMachineName = ini.Read("Username", "RegSettings");
            selfHostName = ini.Read("Host Description", "RegSettings");

            String configHostName = ini.Read("Username", "DesktopIconClick");

            int OnlineCount = 0;
            int OfflineCount = 0;
            int InSessionCount = 0;
            // The same saved-key and credential lookup table as in the full parse.
            Dictionary<String, String> HostDescriptionFile = new Dictionary<string, string>();
            ObriTo.Common.CommonUtilityFunctions.ReadHostDescriptionsXML(out HostDescriptionFile);


            // For non-NewNewAccount users, rows are first built from cached status maps keyed by
            // host name. These rows have no MachineID, so the duplicate check compares names.
            if (!App.NewNewAccount)
            {
                // Statuses in the map: 1 builds online rows, 2 builds in-session rows, and any
                // other value builds nothing.
                if (App.OldHostListData.Count > 0)
                {
                    foreach (KeyValuePair<string, int> valuePair in App.OldHostListData)
                    {
                        if (valuePair.Value == 1)
                        {
                            int MachineType = 0;
                            // Example: a stored type of 2 becomes MachineType 1, the mac_ icons,
                            // and MachineOS 2. A stored 6 becomes 5 and MachineOS 6. A missing
                            // entry ends at 0 and MachineOS 1.
                            App.OldHostMachineTypeData.TryGetValue(valuePair.Key, out MachineType);
                            // Stored machine types are one above MachineType and are clamped at 0.
                            // MachineOS is rebuilt as MachineType + 1.
                            MachineType--;
                            if (MachineType < 0)
                            {
                                MachineType = 0;
                            }
                            if (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
                            {
                                if (ini.Read("ServiceStarted", "General Settings").Trim() == "1" && currentHostMachineName.Trim() == configHostName.Trim() && selfHostName.Trim() == valuePair.Key.Trim())
                                {
                                    EnableFound = true;


                                    // Self row from cached data. It has no version, so sound and
                                    // rename support keep the model's defaults.
                                    ObriTo.Models.GroupListDataModel OnlineHost = new ObriTo.Models.GroupListDataModel();
                                    OnlineHost.MachineIcon = GetMachineIcon(MachineType, 1);
                                    OnlineHost.GridBgColour = "#FFFFFF";
                                    OnlineHost.ConnectionStatus = "You’re on this computer!";
                                    OnlineHost.ConnectionStatusColor = "#145f8e";
                                   
                                    OnlineHost.SelfComputerGridHeight = 32;
                                   
                                    OnlineHost.MachineNameMargin = new Thickness(64, -20, 0, 0);
                                    OnlineHost.ShowConnectionStatus = Visibility.Collapsed;
                                    OnlineHost.SelfComputer = Visibility.Visible;
                                    App.bAllowWindowsLogin = true;
                                    // The map key, the host name, is the only identity these rows
                                    // carry.
                                    OnlineHost.MachineName = valuePair.Key;
                                    OnlineHost.IsOnline = true;
                                    OnlineHost.ArrowIcon = @"/Resources/ExpandCollapseIcon/computer-dropdown.png";
                                    OnlineHost.ShowArrowIcon = Visibility.Collapsed;
                                    OnlineHost.MachineStatus = 1;
                                    
                                    OnlineHost.ShowConnectButton = Visibility.Collapsed;
                                    OnlineHost.ShowFTButton = Visibility.Collapsed;
                                    OnlineHost.MachineOS = MachineType + 1;
                                    if (MachineType == 5)
                                    {
                                        OnlineHost.ShowFTButton = Visibility.Hidden;
                                    }
                                    if (!hostListTree1.Any(a => a.MachineName == OnlineHost.MachineName))
                                    {
                                        hostListTree1.Add(OnlineHost);
                                    }

                                    OnlineCount++;
                                    bSelfCompterOnline = true;
                                    bSelfComputerInsession = false;
                                    continue;
                                }
                            }
                            {
                                // Cached online rows also set a 32-unit grid height, a blank key
                                // error and the connect name margin. Rows built from JSON do not
                                // set these.
                                ObriTo.Models.GroupListDataModel OnlineHost = new ObriTo.Models.GroupListDataModel();
                                OnlineHost.MachineIcon = GetMachineIcon(MachineType, 1);
                                OnlineHost.GridBgColour = "#FFFFFF";
                                OnlineHost.MachineName = valuePair.Key;
                                OnlineHost.IsOnline = true;
                                OnlineHost.GridHeight = 32;
                                OnlineHost.ErrorHostKey = string.Empty;
                                OnlineHost.ConnectMachineNameMargiin = new System.Windows.Thickness(30, -30, 0, 10);
                                // The same saved-key and credential lookups as for JSON rows,
                                // keyed by the map's host name.
                                if (ini.Read("RememberKey", "Advanced Settings") == "1")
                                {
                                    string hostKey = string.Empty;
                                    if (HostDescriptionFile.Count > 0)
                                    {
                                        HostDescriptionFile.TryGetValue(valuePair.Key, out hostKey);
                                        if (!String.IsNullOrEmpty(hostKey))
                                        {
                                            OnlineHost.HostKey = hostKey;
                                        }
                                    }
                                }
                                if (ini.Read("SaveWinCred", "Advanced Settings") == "1")
                                {
                                    string hostOSUserName = string.Empty;
                                    string hostOSPassword = string.Empty;
                                    string AWLUser = valuePair.Key + "OSUser";
                                    string AWLPass = valuePair.Key + "OSPass";


                                    if (HostDescriptionFile.Count > 0)
                                    {
                                        HostDescriptionFile.TryGetValue(AWLUser, out hostOSUserName);
                                        if (!String.IsNullOrEmpty(hostOSUserName))
                                        {
                                            OnlineHost.HostOSUser = hostOSUserName;
                                        }
                                        HostDescriptionFile.TryGetValue(AWLPass, out hostOSPassword);
                                        if (!String.IsNullOrEmpty(hostOSPassword))
                                        {
                                            OnlineHost.HostOSPass = hostOSPassword;
                                        }
                                    }
                                }
                                OnlineHost.ArrowIcon = @"/Resources/ExpandCollapseIcon/computer-dropdown.png";
                                OnlineHost.ShowArrowIcon = Visibility.Collapsed;
                                OnlineHost.MachineStatus = 1;
                                OnlineHost.MachineOS = MachineType + 1;
                                if (MachineType == 5)
                                {
                                    OnlineHost.ShowFTButton = Visibility.Hidden;
                                }
                                if (!OnlineHostTreel.Any(a => a.MachineName == OnlineHost.MachineName))
                                {
                                    OnlineHostTreel.Add(OnlineHost);
                                }

                                // Labelled twin for CompleteList, built from the same cached
                                // entry.
                                ObriTo.Models.GroupListDataModel OnlineHost2 = new ObriTo.Models.GroupListDataModel();
                                OnlineHost2.MachineIcon = GetMachineIcon(MachineType, 1);
                                OnlineHost2.GridBgColour = "#FFFFFF";
                                OnlineHost2.MachineName = valuePair.Key;
                                OnlineHost2.IsOnline = true;
                                OnlineHost2.GridHeight = 32;
                                OnlineHost2.ErrorHostKey = string.Empty;
                                OnlineHost2.ConnectMachineNameMargiin = new System.Windows.Thickness(30, -30, 0, 10);
                                if (ini.Read("RememberKey", "Advanced Settings") == "1")
                                {
                                    string hostKey = string.Empty;
                                    if (HostDescriptionFile.Count > 0)
                                    {
                                        HostDescriptionFile.TryGetValue(valuePair.Key, out hostKey);
                                        if (!String.IsNullOrEmpty(hostKey))
                                        {
                                            OnlineHost2.HostKey = hostKey;
                                        }
                                    }
                                }
                                if (ini.Read("SaveWinCred", "Advanced Settings") == "1")
                                {
                                    string hostOSUserName = string.Empty;
                                    string hostOSPassword = string.Empty;
                                    string AWLUser = valuePair.Key + "OSUser";
                                    string AWLPass = valuePair.Key + "OSPass";


                                    if (HostDescriptionFile.Count > 0)
                                    {
                                        HostDescriptionFile.TryGetValue(AWLUser, out hostOSUserName);
                                        if (!String.IsNullOrEmpty(hostOSUserName))
                                        {
                                            OnlineHost2.HostOSUser = hostOSUserName;
                                        }
                                        HostDescriptionFile.TryGetValue(AWLPass, out hostOSPassword);
                                        if (!String.IsNullOrEmpty(hostOSPassword))
                                        {
                                            OnlineHost2.HostOSPass = hostOSPassword;
                                        }
                                    }
                                }
                                OnlineHost2.ArrowIcon = @"/Resources/ExpandCollapseIcon/computer-dropdown.png";
                                OnlineHost2.ShowArrowIcon = Visibility.Collapsed;
                                OnlineHost2.MachineStatus = 1;
                                OnlineHost2.MachineOS = MachineType + 1;
                                OnlineHost2.StateColour = "#35ac19";
                                OnlineHost2.DisplayState = "Online";
                                if (MachineType == 5)
                                {
                                    OnlineHost2.ShowFTButton = Visibility.Hidden;
                                }
                                if (!OnlineHostTree.Any(a => a.MachineName == OnlineHost2.MachineName))
                                {
                                    OnlineHostTree.Add(OnlineHost2);
                                }


                                OnlineCount++;
                            }

                        }
                        else if (valuePair.Value == 2)
                        {
                            // The same type decoding as in the online branch: decrement, then
                            // clamp at 0.
                            int MachineType = 0;
                            App.OldHostMachineTypeData.TryGetValue(valuePair.Key, out MachineType);
                            MachineType--;
                            if (MachineType < 0)
                            {
                                MachineType = 0;
                            }
                            if (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
                            {
                                if (ini.Read("ServiceStarted", "General Settings").Trim() == "1" && currentHostMachineName.Trim() == configHostName.Trim() && selfHostName.Trim() == valuePair.Key.Trim())
                                {
                                    EnableFound = true;

                                    ObriTo.Models.GroupListDataModel InsessionHost = new ObriTo.Models.GroupListDataModel();
                                    InsessionHost.MachineIcon = GetMachineIcon(MachineType, 2);
                                    InsessionHost.GridBgColour = "#FFFFFF";
                                    InsessionHost.ConnectionStatus = "You’re on this computer!";
                                    InsessionHost.ConnectionStatusColor = "#145f8e";
                                    
                                    InsessionHost.SelfComputerGridHeight = 32;
                                    
                                    InsessionHost.MachineNameMargin = new Thickness(64, -20, 0, 0);
                                   
                                    InsessionHost.ShowConnectionStatus = Visibility.Collapsed;
                                    InsessionHost.SelfComputer = Visibility.Visible;
                                    App.bAllowWindowsLogin = true;
                                    InsessionHost.MachineName = valuePair.Key;
                                    InsessionHost.IsOnline = false;
                                    InsessionHost.ShowArrowIcon = Visibility.Collapsed;
                                    InsessionHost.MachineStatus = 2;
                                    
                                    InsessionHost.ShowConnectButton = Visibility.Collapsed;
                                    InsessionHost.ShowFTButton = Visibility.Collapsed;
                                    InsessionHost.MachineOS = MachineType + 1;
                                    if (MachineType == 5)
                                    {
                                        InsessionHost.ShowFTButton = Visibility.Hidden;
                                    }
                                    if (!hostListTree2.Any(a => a.MachineName == InsessionHost.MachineName))
                                    {
                                        hostListTree2.Add(InsessionHost);
                                    }
                                    InSessionCount++;
                                    bSelfCompterOnline = false;
                                    bSelfComputerInsession = true;
                                    if (!string.IsNullOrEmpty(ini.Read("ConnectAllowTime", valuePair.Key)))
                                    {
                                        ini.Write("ConnectAllowTime", string.Empty, valuePair.Key);
                                    }
                                    continue;
                                }
                            }
                            {
                                // Without a version, cached in-session rows always show End
                                // Session and set an empty tooltip. JSON rows call
                                // CheckForEndSession instead.
                                ObriTo.Models.GroupListDataModel InsessionHost = new ObriTo.Models.GroupListDataModel();
                                InsessionHost.MachineIcon = GetMachineIcon(MachineType, 2);
                                InsessionHost.GridBgColour = "#FFFFFF";
                                InsessionHost.MachineName = valuePair.Key;
                                InsessionHost.IsOnline = false;
                                {
                                    InsessionHost.EndSessionIcon = @"/Resources/endsession.png";
                                    InsessionHost.ArrowToolTip = "";
                                } 
                                 InsessionHost.ShowEndSession = System.Windows.Visibility.Visible;
                                InsessionHost.ConnectionStatus = string.Empty;
                                InsessionHost.MachineStatus = 2;
                                InsessionHost.MachineOS = MachineType + 1;
                                if (MachineType == 5)
                                {
                                    InsessionHost.ShowFTButton = Visibility.Hidden;
                                }
                                if (!InSessionHostTreel.Any(a => a.MachineName == InsessionHost.MachineName))
                                {
                                    InSessionHostTreel.Add(InsessionHost);
                                }

                                ObriTo.Models.GroupListDataModel InsessionHost2 = new ObriTo.Models.GroupListDataModel();
                                InsessionHost2.MachineIcon = GetMachineIcon(MachineType, 2);
                                InsessionHost2.GridBgColour = "#FFFFFF";
                                InsessionHost2.MachineName = valuePair.Key;
                                InsessionHost2.IsOnline = false;
                                {
                                    InsessionHost2.EndSessionIcon = @"/Resources/endsession.png";
                                    InsessionHost2.ArrowToolTip = "";
                                } 
                                 InsessionHost2.ShowEndSession = System.Windows.Visibility.Visible;
                                InsessionHost2.ConnectionStatus = string.Empty;
                                InsessionHost2.MachineStatus = 2;
                                InsessionHost2.MachineOS = MachineType + 1;
                                InsessionHost2.StateColour = "#3b90c8";
                                InsessionHost2.DisplayState = "In Session";
                                InsessionHost2.ShowConnectButton = Visibility.Collapsed;
                                InsessionHost2.ShowFTButton = Visibility.Collapsed;
                                if (MachineType == 5)
                                {
                                    InsessionHost2.ShowFTButton = Visibility.Hidden;
                                }
                                if (!InSessionHostTree.Any(a => a.MachineName == InsessionHost2.MachineName))
                                {
                                    InSessionHostTree.Add(InsessionHost2);
                                }
                            }


                            InSessionCount++;

                            // The ConnectAllowTime reset also runs for cached in-session hosts.
                            if (!string.IsNullOrEmpty(ini.Read("ConnectAllowTime", valuePair.Key)))
                            {
                                ini.Write("ConnectAllowTime", string.Empty, valuePair.Key);
                            }

                        }
                    }
                }

                // The cached-map rows above and the JSON rows below go into the same lists.
                if (!string.IsNullOrEmpty(newHostList))
                {
                    try
                    {
                        JavaScriptSerializer js = new JavaScriptSerializer();
                        js.MaxJsonLength = Int32.MaxValue;
                        ICollection data = js.DeserializeObject(newHostList) as ICollection;
                        // The last cached list is the baseline for status-change detection. If it
                        // is empty or missing, data1 is null and no changes are recorded.
                        ICollection data1 = js.DeserializeObject(App.LastReadHostList) as ICollection;
                        object oHostList = new object();
                        int noOfHosts = 0;
                        String hostDesc = String.Empty;
                        if (data != null)
                        {
                            foreach (KeyValuePair<string, object> kvp in data)
                            {
                                if (kvp.Key.ToLower() == "host_details")
                                {
                                    oHostList = ((KeyValuePair<string, object>)(kvp)).Value;
                                    if (oHostList != null)
                                    {
                                        noOfHosts = ((object[])((KeyValuePair<string, object>)(kvp)).Value).Length;
                                    }
                                }
                              else if (kvp.Key.ToLower() == "requested_user")
                                {
                                    string requestedUser = ((KeyValuePair<string, object>)(kvp)).Value.ToString();
                                    IniFile ini = new IniFile("RPCSettings.ini");
                                    string loggedInUser = ini.Read(ini?.Read("Username", "DesktopIconClick"), "AT");
                                    if (App.IsUser || App.IsSuperAdmin)
                                    {
                                        // Returns before ChangeList is filled and before the
                                        // merge. Self rows from the cached maps were already added
                                        // to the caller's lists and stay there; other cached rows
                                        // are lost with the local lists.
                                        if (String.Compare(requestedUser.Trim(), loggedInUser.Trim()) != 0)
                                        {
                                            RPCSuiteLog.WriteLogFile("Logged in user and broker response user different");
                                            return;
                                        }                                       
                                    }
                                       
                                }
                            }
                            // A placeholder, replaced by the cached host_details value when one is
                            // present.
                            object oHdlData = new object();
                            if (data1 != null)
                            {
                                foreach (KeyValuePair<string, object> kvp in data1)
                                {
                                    if (kvp.Key.ToLower() == "host_details")
                                    {
                                        oHdlData = kvp.Value as object;
                                        break;
                                    }
                                }
                            }

                            if ((oHostList != null) && noOfHosts > 0)
                            {
                                for (int i = 0; i < noOfHosts; i++)
                                {
                                    int MachineType = 0;
                                    try
                                    {
                                        object itemHost = ((object[])oHostList)[i];
                                        int count = ((Dictionary<string, object>)itemHost).Count;
                                        object hostName;
                                        string sHostName = string.Empty;
                                        ((Dictionary<string, object>)itemHost).TryGetValue("host_name", out hostName);
                                        // The same required keys as in the full parse. A missing
                                        // one drops this host, and then no ChangeList entry is
                                        // made for it.
                                        sHostName = hostName.ToString();


                                        object version;
                                        String strHostVersion = string.Empty;
                                        ((Dictionary<string, object>)itemHost).TryGetValue("version", out version);
                                        strHostVersion = version.ToString();
                                        int IntHostVersion = 0;
                                        try
                                        {
                                            IntHostVersion = Convert.ToInt32(strHostVersion.Replace(".", ""));
                                        }
                                        catch (Exception ex)
                                        {
                                            RPCSuiteLog.WriteLogFile("Couldnot convert version: " + ex.Message);
                                        }
                                        object machine_id;
                                        String mac_id = string.Empty;
                                        ((Dictionary<string, object>)itemHost).TryGetValue("machine_id", out machine_id);
                                        mac_id = machine_id.ToString();
                                        object groupName;
                                        String groupInfo = string.Empty;
                                        try
                                        {
                                            if (((Dictionary<string, object>)itemHost).TryGetValue("group_info", out groupName))
                                            {
                                                if (String.IsNullOrEmpty(groupName?.ToString()))
                                                {
                                                    groupInfo = "-1";
                                                }
                                                else
                                                {
                                                    groupInfo = groupName.ToString();
                                                }
                                            }
                                        }
                                        catch (Exception ex) { }
                                        object hostOS;
                                        String strHostOS = string.Empty;
                                        int machineOS = 1;
                                        ((Dictionary<string, object>)itemHost).TryGetValue("host_os", out hostOS);
                                        strHostOS = hostOS.ToString();
                                        if (strHostOS.Trim().Equals("2"))
                                        {
                                            machineOS = 2;
                                            MachineType = 1;
                                        }
                                        else if (strHostOS.Trim().Equals("3"))
                                        {
                                            machineOS = 3;
                                        }
                                        else if (strHostOS.Trim().Equals("4"))
                                        {
                                            machineOS = 4;
                                        }
                                        else if (strHostOS.Trim().Equals("6"))
                                        {
                                            machineOS = 6;
                                            MachineType = 5;
                                        }

                                        object status;
                                        String hostStatus = string.Empty;
                                        ((Dictionary<string, object>)itemHost).TryGetValue("host_status", out status);
                                        // Not trimmed for the change test below, which compares
                                        // exact strings. The row tests further down trim it.
                                        hostStatus = status.ToString();
                                        object user_id;
                                        String userTopic = string.Empty;
                                        ((Dictionary<string, object>)itemHost).TryGetValue("username", out user_id);
                                        userTopic = user_id.ToString();
                                        object hostDescription;
                                        String hostDes = string.Empty;
                                        ((Dictionary<string, object>)itemHost).TryGetValue("host_os_version", out hostDescription);
                                        hostDes = hostDescription.ToString();

                                        object host_wol;
                                        String host_wol_status = string.Empty;
                                        ((Dictionary<string, object>)itemHost).TryGetValue("wol", out host_wol);
                                        host_wol_status = host_wol.ToString();

                                        object host_block_msg;
                                        String host_block_message = string.Empty;
                                        if (((Dictionary<string, object>)itemHost).TryGetValue("block", out host_block_msg))
                                        {
                                            host_block_message = host_block_msg.ToString();
                                        }

                                        object host_ipaddr;
                                        String host_ip_addr = string.Empty;
                                        if (((Dictionary<string, object>)itemHost).TryGetValue("host_ip", out host_ipaddr))
                                        {
                                            host_ip_addr = host_ipaddr.ToString();
                                        }

                                        object hostProxy;
                                        String host_proxy = string.Empty;
                                        if (((Dictionary<string, object>)itemHost).TryGetValue("proxy", out hostProxy))
                                        {
                                            host_proxy = hostProxy.ToString();
                                        }

                                        object lastSessionTime;
                                        String strLastSessionTime = string.Empty;
                                        if (((Dictionary<string, object>)itemHost).TryGetValue("viewer_last_session_time", out lastSessionTime))
                                        {
                                            strLastSessionTime = lastSessionTime.ToString();
                                        }

                                        object lastSessionEndTime;
                                        String strLastSessionEndTime = string.Empty;
                                        if (((Dictionary<string, object>)itemHost).TryGetValue("viewer_session_close_time", out lastSessionEndTime))
                                        {
                                            strLastSessionEndTime = lastSessionEndTime.ToString();
                                        }

                                        object flag1;
                                        String pwordchngflag = string.Empty;
                                        if (((Dictionary<string, object>)itemHost).TryGetValue("flag1", out flag1))
                                        {
                                            pwordchngflag = flag1.ToString();
                                        }

                                        object flag2;
                                        String hostPublicIP = string.Empty;
                                        if (((Dictionary<string, object>)itemHost).TryGetValue("flag2", out flag2) && flag2 != null)
                                        {
                                            hostPublicIP = flag2?.ToString();
                                        }

                                        object flag3;
                                        String winLogFlag = string.Empty;
                                        if (((Dictionary<string, object>)itemHost).TryGetValue("flag3", out flag3))
                                        {
                                            winLogFlag = flag3.ToString();
                                        }

                                        object flag4;
                                        String hostEthernetID = string.Empty;
                                        if (((Dictionary<string, object>)itemHost).TryGetValue("flag4", out flag4) && flag4 != null)
                                        {
                                            hostEthernetID = flag4?.ToString();
                                        }

                                        // With data1 null, no host gets a ChangeList entry from
                                        // this block.
                                        if (data1 != null)
                                        {
                                            bool isFound = false;
                                            // A linear scan of the cached hosts for each new host.
                                            // The first name match ends it.
                                            foreach (object item in oHdlData as object[])
                                            {
                                                object oHostName;
                                                object hostStatusOld;
                                                ((Dictionary<string, object>)item).TryGetValue("host_name", out oHostName);
                                                ((Dictionary<string, object>)item).TryGetValue("host_status", out hostStatusOld);
                                                // An exact comparison without trimming. The Removed
                                                // pass further down trims both names.
                                                if (sHostName == oHostName.ToString())
                                                {
                                                    isFound = true;
                                                    // Only 0-to-1 and 1-to-0 transitions are reported.
                                                    // Moves into or out of in-session (2) add nothing.
                                                    if (hostStatus == "1" && hostStatusOld.ToString() == "0")
                                                    {
                                                        // ChangeList.Add throws if the name is already
                                                        // present. Inside this per-host try, that also drops
                                                        // this host's row.
                                                        ChangeList.Add(sHostName, "Online");
                                                        break;
                                                    }
                                                    if (hostStatus == "0" && hostStatusOld.ToString() == "1")
                                                    {
                                                        ChangeList.Add(sHostName.ToString(), "Offline");
                                                        break;
                                                    }
                                                    break;
                                                }


                                            }
                                            // A host absent from the cached list is reported with
                                            // its current status as a new arrival.
                                            if (!isFound)
                                            {
                                                // Example: a new host that is in session, status 2,
                                                // is not reported.
                                                if (hostStatus == "1")
                                                {
                                                    ChangeList.Add(sHostName, "Online");
                                                }
                                                else if (hostStatus == "0")
                                                {
                                                    ChangeList.Add(sHostName, "Offline");
                                                }
                                            }

                                        }
                                        if (hostStatus.Trim().Equals("1"))
                                        {
                                            if (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
                                            {
                                                if (ini.Read("ServiceStarted", "General Settings").Trim() == "1" && currentHostMachineName.Trim() == configHostName.Trim() && selfHostName.Trim() == sHostName.Trim())
                                                {
                                                    EnableFound = true;

                                                    ObriTo.Models.GroupListDataModel OnlineHost = new ObriTo.Models.GroupListDataModel();
                                                    OnlineHost.MachineIcon = GetMachineIcon(MachineType, 1);
                                                    OnlineHost.GridBgColour = "#FFFFFF";
                                                    OnlineHost.ConnectionStatus = "You’re on this computer!";
                                                    OnlineHost.ConnectionStatusColor = "#145f8e";
                                                   
                                                    OnlineHost.SelfComputerGridHeight = 32;
                                                    
                                                    OnlineHost.MachineNameMargin = new Thickness(64, -20, 0, 0);
                                                   
                                                    OnlineHost.ShowConnectionStatus = Visibility.Collapsed;
                                                    OnlineHost.SelfComputer = Visibility.Visible;
                                                    App.bAllowWindowsLogin = true;
                                                    OnlineHost.MachineName = sHostName;
                                                    OnlineHost.SupportsIntegratedSound = CheckForSoundSupport(IntHostVersion, machineOS);
                                                    OnlineHost.HostVersion = strHostVersion;
                                                    OnlineHost.HostOSDetail = hostDes;
                                                    OnlineHost.UserTopic = userTopic;
                                                    OnlineHost.AllowRename = CheckForRenameSupport(IntHostVersion, machineOS);
                                                    OnlineHost.IsOnline = true;
                                                    OnlineHost.ArrowIcon = @"/Resources/ExpandCollapseIcon/computer-dropdown.png";
                                                    OnlineHost.ShowArrowIcon = Visibility.Collapsed;
                                                    OnlineHost.MachineStatus = 1;
                                                    OnlineHost.AllowPasswordChange = pwordchngflag;
                                                    OnlineHost.AllowWindowsLogin = winLogFlag;
                                                    OnlineHost.group_info = groupInfo;
                                                    OnlineHost.HostPublicIP = hostPublicIP;
                                                    OnlineHost.MachineEthernetID = hostEthernetID;

                                                    if (pwordchngflag == "1")
                                                    {
                                                        if (!App.IsUser)
                                                        {
                                                            OnlineHost.ShowSelfKeyButton = Visibility.Visible;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        OnlineHost.ShowSelfKeyButton = Visibility.Collapsed;
                                                    }


                                                    OnlineHost.MachineID = mac_id;
                                                    OnlineHost.MachineOS = machineOS;
                                                    OnlineHost.HostIPAddress = host_ip_addr;
                                                    OnlineHost.BlockMessage = host_block_message;
                                                    OnlineHost.HostLastAccessStartTime = GetFormattedDateTime(strLastSessionTime);
                                                    OnlineHost.HostLastAccessEndTime = GetFormattedDateTime(strLastSessionEndTime);
                                                    OnlineHost.HostRecentAccessTime = GetDateFormateForHRATime(strLastSessionTime);
                                                    OnlineHost.ShowConnectButton = Visibility.Collapsed;
                                                    OnlineHost.ShowFTButton = Visibility.Collapsed;
                                                    OnlineHost.HostProxyAddress = host_proxy;
                                                    if (MachineType == 5)
                                                    {
                                                        OnlineHost.ShowFTButton = Visibility.Hidden;
                                                    }
                                                    {
                                                        if (!hostListTree1.Any(a => a.MachineID == OnlineHost.MachineID))
                                                        {
                                                            hostListTree1.Add(OnlineHost);
                                                        }
                                                    }

                                                    OnlineCount++;
                                                   
                                                    // The self computer never appears in ChangeList
                                                    // while its service is running.
                                                    ChangeList.Remove(sHostName);
                                                    
                                                    bSelfCompterOnline = true;
                                                    bSelfComputerInsession = false;
                                                    continue;
                                                }
                                            }
                                            {
                                                // Connectable online rows follow the same rules as
                                                // in the full parse: key and credential lookups,
                                                // then flag1 and flag3 cleanup, then a labelled
                                                // twin.
                                                ObriTo.Models.GroupListDataModel OnlineHost = new ObriTo.Models.GroupListDataModel();
                                                OnlineHost.MachineIcon = GetMachineIcon(MachineType, 1);
                                                OnlineHost.GridBgColour = "#FFFFFF";
                                                OnlineHost.MachineName = sHostName;
                                                OnlineHost.IsOnline = true;
                                                if (ini.Read("RememberKey", "Advanced Settings") == "1")
                                                {
                                                    string hostKey = string.Empty;
                                                    if (HostDescriptionFile.Count > 0)
                                                    {
                                                        HostDescriptionFile.TryGetValue(sHostName, out hostKey);
                                                        if (!String.IsNullOrEmpty(hostKey))
                                                        {
                                                            OnlineHost.HostKey = hostKey;
                                                        }
                                                    }
                                                }
                                                if (ini.Read("SaveWinCred", "Advanced Settings") == "1")
                                                {
                                                    string hostOSUserName = string.Empty;
                                                    string hostOSPassword = string.Empty;
                                                    string AWLUser = sHostName + "OSUser";
                                                    string AWLPass = sHostName + "OSPass";


                                                    if (HostDescriptionFile.Count > 0)
                                                    {
                                                        HostDescriptionFile.TryGetValue(AWLUser, out hostOSUserName);
                                                        if (!String.IsNullOrEmpty(hostOSUserName))
                                                        {
                                                            OnlineHost.HostOSUser = hostOSUserName;
                                                        }
                                                        HostDescriptionFile.TryGetValue(AWLPass, out hostOSPassword);
                                                        if (!String.IsNullOrEmpty(hostOSPassword))
                                                        {
                                                            OnlineHost.HostOSPass = hostOSPassword;
                                                        }
                                                    }
                                                }
                                                OnlineHost.ArrowIcon = @"/Resources/ExpandCollapseIcon/computer-dropdown.png";
                                                OnlineHost.ShowArrowIcon = Visibility.Collapsed;
                                                OnlineHost.MachineStatus = 1;
                                                OnlineHost.AllowPasswordChange = pwordchngflag;
                                                OnlineHost.AllowWindowsLogin = winLogFlag;
                                                OnlineHost.group_info = groupInfo;
                                                OnlineHost.HostPublicIP = hostPublicIP;
                                                OnlineHost.MachineEthernetID = hostEthernetID;

                                                if (pwordchngflag == "1")
                                                {
                                                    if (!App.IsUser)
                                                    {
                                                    }
                                                }
                                                else
                                                {
                                                    OnlineHost.ShowKeyButton = Visibility.Collapsed;
                                                    if (!App.IsUser)
                                                    {
                                                        new Thread(() =>
                                                        {
                                                            string hostId = "APC";

                                                            CommonUtilityFunctions.DeleteHostDesc(OnlineHost.MachineName, hostId);
                                                        }).Start();
                                                    }
                                                }
                                                if (winLogFlag != "1")
                                                {
                                                    OnlineHost.HostOSUser = String.Empty;
                                                    OnlineHost.HostOSPass = String.Empty;
                                                    new Thread(() =>
                                                    {
                                                        string hostId = "AWL";
                                                        CommonUtilityFunctions.DeleteHostDesc(OnlineHost.MachineName, hostId);
                                                    }).Start();
                                                }
                                                OnlineHost.SupportsIntegratedSound = CheckForSoundSupport(IntHostVersion, machineOS);
                                                OnlineHost.HostVersion = strHostVersion;
                                                OnlineHost.UserTopic = userTopic;
                                                OnlineHost.HostOSDetail = hostDes;
                                                OnlineHost.AllowRename = CheckForRenameSupport(IntHostVersion, machineOS);
                                                OnlineHost.MachineOS = machineOS;
                                                OnlineHost.MachineID = mac_id;
                                                OnlineHost.HostIPAddress = host_ip_addr;
                                                OnlineHost.HostProxyAddress = host_proxy;
                                                OnlineHost.HostLastAccessStartTime = GetFormattedDateTime(strLastSessionTime);
                                                OnlineHost.HostLastAccessEndTime = GetFormattedDateTime(strLastSessionEndTime);
                                                OnlineHost.HostRecentAccessTime = GetDateFormateForHRATime(strLastSessionTime);
                                                if (MachineType == 5)
                                                {
                                                    OnlineHost.ShowFTButton = Visibility.Hidden;
                                                }

                                                {
                                                    if (!OnlineHostTreel.Any(a => a.MachineID == OnlineHost.MachineID))
                                                    {
                                                        OnlineHostTreel.Add(OnlineHost);
                                                    }
                                                }

                                                ObriTo.Models.GroupListDataModel OnlineHost2 = new ObriTo.Models.GroupListDataModel();
                                                OnlineHost2.MachineIcon = GetMachineIcon(MachineType, 1);
                                                OnlineHost2.GridBgColour = "#FFFFFF";
                                                OnlineHost2.MachineName = sHostName;
                                                OnlineHost2.IsOnline = true;
                                                if (ini.Read("RememberKey", "Advanced Settings") == "1")
                                                {
                                                    string hostKey = string.Empty;
                                                    if (HostDescriptionFile.Count > 0)
                                                    {
                                                        HostDescriptionFile.TryGetValue(sHostName, out hostKey);
                                                        if (!String.IsNullOrEmpty(hostKey))
                                                        {
                                                            OnlineHost2.HostKey = hostKey;
                                                        }
                                                    }
                                                }
                                                if (ini.Read("SaveWinCred", "Advanced Settings") == "1")
                                                {
                                                    string hostOSUserName = string.Empty;
                                                    string hostOSPassword = string.Empty;
                                                    string AWLUser = sHostName + "OSUser";
                                                    string AWLPass = sHostName + "OSPass";


                                                    if (HostDescriptionFile.Count > 0)
                                                    {
                                                        HostDescriptionFile.TryGetValue(AWLUser, out hostOSUserName);
                                                        if (!String.IsNullOrEmpty(hostOSUserName))
                                                        {
                                                            OnlineHost2.HostOSUser = hostOSUserName;
                                                        }
                                                        HostDescriptionFile.TryGetValue(AWLPass, out hostOSPassword);
                                                        if (!String.IsNullOrEmpty(hostOSPassword))
                                                        {
                                                            OnlineHost2.HostOSPass = hostOSPassword;
                                                        }
                                                    }
                                                }
                                                OnlineHost2.ArrowIcon = @"/Resources/ExpandCollapseIcon/computer-dropdown.png";
                                                OnlineHost2.ShowArrowIcon = Visibility.Collapsed;
                                                OnlineHost2.MachineStatus = 1;
                                                OnlineHost2.AllowPasswordChange = pwordchngflag;
                                                OnlineHost2.AllowWindowsLogin = winLogFlag;
                                                OnlineHost2.group_info = groupInfo;
                                                OnlineHost2.HostPublicIP = hostPublicIP;
                                                OnlineHost2.MachineEthernetID = hostEthernetID;

                                                if (pwordchngflag == "1")
                                                {
                                                    if (!App.IsUser)
                                                    {
                                                    }
                                                }
                                                else
                                                {
                                                    OnlineHost2.ShowKeyButton = Visibility.Collapsed;
                                                    if (!App.IsUser)
                                                    {
                                                        new Thread(() =>
                                                        {
                                                            string hostId = "APC";

                                                            CommonUtilityFunctions.DeleteHostDesc(OnlineHost2.MachineName, hostId);
                                                        }).Start();
                                                    }
                                                }
                                                if (winLogFlag != "1")
                                                {
                                                    OnlineHost2.HostOSUser = String.Empty;
                                                    OnlineHost2.HostOSPass = String.Empty;
                                                    
                                                    new Thread(() =>
                                                    {
                                                        string hostId = "AWL";
                                                        CommonUtilityFunctions.DeleteHostDesc(OnlineHost2.MachineName, hostId);
                                                    }).Start();
                                                }
                                                OnlineHost2.MachineOS = machineOS;
                                                OnlineHost2.MachineID = mac_id;
                                                OnlineHost2.HostOSDetail = hostDes;
                                                OnlineHost2.SupportsIntegratedSound = CheckForSoundSupport(IntHostVersion, machineOS);
                                                OnlineHost2.HostVersion = strHostVersion;
                                                OnlineHost2.UserTopic = userTopic;
                                                OnlineHost2.AllowRename = CheckForRenameSupport(IntHostVersion, machineOS);
                                                OnlineHost2.HostIPAddress = host_ip_addr;
                                                OnlineHost2.StateColour = "#35ac19";
                                                OnlineHost2.DisplayState = "Online";
                                                OnlineHost2.BlockMessage = host_block_message;
                                                OnlineHost2.HostProxyAddress = host_proxy;
                                                OnlineHost2.HostLastAccessStartTime = GetFormattedDateTime(strLastSessionTime);
                                                OnlineHost2.HostLastAccessEndTime = GetFormattedDateTime(strLastSessionEndTime);
                                                OnlineHost2.HostRecentAccessTime = GetDateFormateForHRATime(strLastSessionTime);
                                                if (MachineType == 5)
                                                {
                                                    OnlineHost2.ShowFTButton = Visibility.Hidden;
                                                }
                                                if (!OnlineHostTree.Any(a => a.MachineID == OnlineHost2.MachineID))
                                                {
                                                    OnlineHostTree.Add(OnlineHost2);
                                                }
                                            }

                                            OnlineCount++;
                                        }
                                        else if (hostStatus.Trim().Equals("2"))
                                        {
                                            // In-session handling, including the self branch, the
                                            // End Session checks and the ConnectAllowTime reset,
                                            // matches the full parse.
                                            if (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
                                            {
                                                if (ini.Read("ServiceStarted", "General Settings").Trim() == "1" && currentHostMachineName.Trim() == configHostName.Trim() && selfHostName.Trim() == sHostName.Trim())
                                                {
                                                    EnableFound = true;

                                                    ObriTo.Models.GroupListDataModel InsessionHost = new ObriTo.Models.GroupListDataModel();
                                                    InsessionHost.MachineIcon = GetMachineIcon(MachineType, 2);
                                                    InsessionHost.GridBgColour = "#FFFFFF";
                                                    InsessionHost.ConnectionStatus = "You’re on this computer!";
                                                    InsessionHost.ConnectionStatusColor = "#145f8e";
                                                    
                                                    InsessionHost.SelfComputerGridHeight = 32;
                                                    
                                                    InsessionHost.MachineNameMargin = new Thickness(64, -20, 0, 0);
                                                    
                                                    InsessionHost.ShowConnectionStatus = Visibility.Collapsed;
                                                    InsessionHost.SelfComputer = Visibility.Visible;
                                                    App.bAllowWindowsLogin = true;
                                                    InsessionHost.SupportsIntegratedSound = CheckForSoundSupport(IntHostVersion, machineOS);
                                                    InsessionHost.HostVersion = strHostVersion;
                                                    InsessionHost.HostOSDetail = hostDes;
                                                    InsessionHost.UserTopic = userTopic;
                                                    InsessionHost.MachineName = sHostName;
                                                    InsessionHost.IsOnline = false;
                                                    InsessionHost.ShowArrowIcon = Visibility.Collapsed;
                                                    InsessionHost.MachineStatus = 2;
                                                    InsessionHost.MachineID = mac_id;
                                                    InsessionHost.MachineEthernetID = hostEthernetID;
                                                    InsessionHost.MachineOS = machineOS;
                                                    InsessionHost.HostProxyAddress = host_proxy;
                                                    InsessionHost.HostLastAccessStartTime = GetFormattedDateTime(strLastSessionTime);
                                                    InsessionHost.HostLastAccessEndTime = GetFormattedDateTime(strLastSessionEndTime);
                                                    InsessionHost.HostRecentAccessTime = GetDateFormateForHRATime(strLastSessionTime);
                                                    InsessionHost.group_info = groupInfo;
                                                    InsessionHost.ShowConnectButton = Visibility.Collapsed;
                                                    InsessionHost.ShowFTButton = Visibility.Collapsed;
                                                    InsessionHost.BlockMessage = host_block_message;
                                                    if (MachineType == 5)
                                                    {
                                                        InsessionHost.ShowFTButton = Visibility.Hidden;
                                                    }
                                                    {
                                                        if (!hostListTree2.Any(a => a.MachineID == InsessionHost.MachineID))
                                                        {
                                                            hostListTree2.Add(InsessionHost);
                                                        }
                                                    }

                                                    InSessionCount++;
                                                    bSelfCompterOnline = false;
                                                    bSelfComputerInsession = true;
                                                    if (!string.IsNullOrEmpty(ini.Read("ConnectAllowTime", sHostName)))
                                                    {
                                                        ini.Write("ConnectAllowTime", string.Empty, sHostName);
                                                    }
                                                    continue;
                                                }
                                            }
                                            {
                                                ObriTo.Models.GroupListDataModel InsessionHost = new ObriTo.Models.GroupListDataModel();
                                                InsessionHost.MachineIcon = GetMachineIcon(MachineType, 2);
                                                InsessionHost.GridBgColour = "#FFFFFF";
                                                InsessionHost.MachineName = sHostName;
                                                InsessionHost.IsOnline = false;
                                                {
                                                    InsessionHost.EndSessionIcon = @"/Resources/endsession.png";
                                                    InsessionHost.ArrowToolTip = "End Session";
                                                } 
                                                 InsessionHost.ShowEndSession = CheckForEndSession(IntHostVersion, machineOS);
                                                InsessionHost.MachineStatus = 2;
                                                InsessionHost.SupportsIntegratedSound = CheckForSoundSupport(IntHostVersion, machineOS);
                                                InsessionHost.HostVersion = strHostVersion;
                                                InsessionHost.HostOSDetail = hostDes;
                                                InsessionHost.UserTopic = userTopic;
                                                InsessionHost.MachineOS = machineOS;
                                                InsessionHost.MachineID = mac_id;
                                                InsessionHost.MachineEthernetID = hostEthernetID;
                                                InsessionHost.HostLastAccessStartTime = GetFormattedDateTime(strLastSessionTime);
                                                InsessionHost.HostLastAccessEndTime = GetFormattedDateTime(strLastSessionEndTime);
                                                InsessionHost.HostRecentAccessTime = GetDateFormateForHRATime(strLastSessionTime);
                                                InsessionHost.group_info = groupInfo;
                                                if (MachineType == 5)
                                                {
                                                    InsessionHost.ShowFTButton = Visibility.Hidden;
                                                }
                                                if (!InSessionHostTreel.Any(a => a.MachineID == InsessionHost.MachineID))
                                                {
                                                    InSessionHostTreel.Add(InsessionHost);
                                                }

                                                ObriTo.Models.GroupListDataModel InsessionHost2 = new ObriTo.Models.GroupListDataModel();
                                                InsessionHost2.MachineIcon = GetMachineIcon(MachineType, 2);
                                                InsessionHost2.GridBgColour = "#FFFFFF";
                                                InsessionHost2.MachineName = sHostName;
                                                InsessionHost2.IsOnline = false;
                                                {
                                                    InsessionHost2.EndSessionIcon = @"/Resources/endsession.png";
                                                    InsessionHost2.ArrowToolTip = "End Session";
                                                } 
                                                 InsessionHost2.ShowEndSession = CheckForEndSession(IntHostVersion, machineOS);
                                                InsessionHost2.MachineStatus = 2;
                                                InsessionHost2.SupportsIntegratedSound = CheckForSoundSupport(IntHostVersion, machineOS);
                                                InsessionHost2.HostVersion = strHostVersion;
                                                InsessionHost2.HostOSDetail = hostDes;
                                                InsessionHost2.UserTopic = userTopic;
                                                InsessionHost2.MachineOS = machineOS;
                                                InsessionHost2.MachineID = mac_id;
                                                InsessionHost2.MachineEthernetID = hostEthernetID;
                                                InsessionHost2.StateColour = "#3b90c8";
                                                InsessionHost2.DisplayState = "In Session";
                                                InsessionHost2.HostProxyAddress = host_proxy;
                                                InsessionHost2.HostLastAccessStartTime = GetFormattedDateTime(strLastSessionTime);
                                                InsessionHost2.HostLastAccessEndTime = GetFormattedDateTime(strLastSessionEndTime);
                                                InsessionHost2.HostRecentAccessTime = GetDateFormateForHRATime(strLastSessionTime);
                                                InsessionHost2.group_info = groupInfo;
                                                InsessionHost2.ShowConnectButton = Visibility.Collapsed;
                                                InsessionHost2.ShowFTButton = Visibility.Collapsed;
                                                if (MachineType == 5)
                                                {
                                                    InsessionHost2.ShowFTButton = Visibility.Hidden;
                                                }
                                                InsessionHost2.BlockMessage = host_block_message;
                                                if (!InSessionHostTree.Any(a => a.MachineID == InsessionHost2.MachineID))
                                                {
                                                    InSessionHostTree.Add(InsessionHost2);
                                                }
                                            }

                                            InSessionCount++;
                                          
                                            // With the service stopped on this machine, the self
                                            // host's status change is also suppressed, and it is
                                            // listed like other hosts.
                                            if (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
                                            {
                                                if (ini.Read("ServiceStarted", "General Settings").Trim() == "0" && currentHostMachineName.Trim() == configHostName.Trim() && selfHostName.Trim() == sHostName.Trim())
                                                {
                                                    ChangeList.Remove(sHostName);
                                                }
                                            }
                                            
                                            if (!string.IsNullOrEmpty(ini.Read("ConnectAllowTime", sHostName)))
                                            {
                                                ini.Write("ConnectAllowTime", string.Empty, sHostName);
                                            }
                                        }
                                        else if (hostStatus.Trim().Equals("0"))
                                        {
                                            // Offline rows match the full parse. In addition, the
                                            // self host's change entry is removed when its service
                                            // is stopped.
                                            if ((currentHostMachineName.Trim() == configHostName.Trim()) && (selfHostName.Trim() == sHostName.Trim()))
                                            {
                                                EnableFound = true;
                                            }
                                            ObriTo.Models.GroupListDataModel OfflineHost = new ObriTo.Models.GroupListDataModel();
                                            OfflineHost.MachineIcon = GetMachineIcon(MachineType, 3);
                                            OfflineHost.HDColour = "#8a8a8a";
                                            OfflineHost.GridBgColour = "#FFFFFF";
                                            OfflineHost.IsOnline = false;
                                            OfflineHost.MachineName = sHostName;
                                            OfflineHost.ShowArrowIcon = Visibility.Collapsed;
                                            OfflineHost.HostVersion = strHostVersion;
                                            OfflineHost.UserTopic = userTopic;
                                            OfflineHost.MachineStatus = 0;

                                            OfflineHost.MachineID = mac_id;
                                            OfflineHost.MachineEthernetID = hostEthernetID;
                                            OfflineHost.HostOSDetail = hostDes;
                                            OfflineHost.MachineOS = machineOS;
                                            OfflineHost.group_info = groupInfo;
                                            OfflineHost.BlockMessage = host_block_message;
                                            OfflineHost.HostProxyAddress = host_proxy;
                                            OfflineHost.HostLastAccessStartTime = GetFormattedDateTime(strLastSessionTime);
                                            OfflineHost.HostLastAccessEndTime = GetFormattedDateTime(strLastSessionEndTime);
                                            OfflineHost.HostRecentAccessTime = GetDateFormateForHRATime(strLastSessionTime);
                                            OfflineHost.ShowConnectButton = Visibility.Collapsed;
                                            OfflineHost.ShowFTButton = Visibility.Collapsed;                                          
                                            if (!String.IsNullOrEmpty(host_wol_status.Trim()))
                                            {
                                                OfflineHost.WOLEnabled = Visibility.Visible;
                                                OfflineHost.WOLString = host_wol_status;
                                            }
                                            if (MachineType == 5)
                                            {
                                                OfflineHost.ShowFTButton = Visibility.Hidden;
                                            }

                                            if (!OfflineHostTreel.Any(a => a.MachineID == OfflineHost.MachineID))
                                            {
                                                OfflineHostTreel.Add(OfflineHost);
                                            }
                                            OfflineCount++;
                                            if (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
                                            {
                                                // ServiceStarted 0 here, not 1: only a stopped
                                                // service hides the self host's change.
                                                if (ini.Read("ServiceStarted", "General Settings").Trim() == "0" && currentHostMachineName.Trim() == configHostName.Trim() && selfHostName.Trim() == sHostName.Trim())
                                                {

                                                    ChangeList.Remove(sHostName);
                                                }
                                            }
                                        
                                        }
                                    }
                                    catch (Exception ex) { }
                                }
                                // Any cached host name missing from the new list is reported as
                                // Removed. Names are compared after trimming.
                                if (data1 != null)
                                {
                                    foreach (object itemOld in oHdlData as object[])
                                    {
                                        object oldHostName;
                                        ((Dictionary<string, object>)itemOld).TryGetValue("host_name", out oldHostName);
                                        bool isFound = false;
                                        // Every cached host is checked against every new host, so
                                        // the cost grows with the product of the two list sizes.
                                        foreach (object item in oHostList as object[])
                                        {

                                            object hostName;
                                            ((Dictionary<string, object>)item).TryGetValue("host_name", out hostName);
                                            if (hostName.ToString().Trim() == oldHostName.ToString().Trim())
                                            {
                                                isFound = true;
                                                break;
                                            }

                                        }
                                        if (!isFound)
                                        {
                                            // A duplicate name makes Add throw ArgumentException.
                                            // This is outside the per-host try, so the catch below
                                            // handles it and rewrites the cache file.
                                            ChangeList.Add(oldHostName.ToString().Trim(), "Removed");
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (ArgumentException ex)
                    {
                        EnableFound = true;
                        // The number in each log text tells which of the five parse paths failed;
                        // this is path 2.
                        RPCSuiteLog.WriteLogFile("CLEARING HOST LIST FILE - INCORRECT STRING -2 [" + ex.ToString() + "]");
                        string userName = ini.Read("Username", "DesktopIconClick");
                        string path = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(userName));

                        if (App.LastReadHostList.Contains("host_details\":[]"))
                        {
                            if (File.Exists(App.dataPath + path + ".rpc"))
                            {
                                File.Delete(App.dataPath + path + ".rpc");
                            }
                            lock (CommonUtilityFunctions._lockObject)
                            {
                                using (StreamWriter stream = new StreamWriter(App.dataPath + path + ".rpc"))
                                {
                                    stream.WriteLine("No Hosts");
                                }
                            }
                        }
                        else if (!String.IsNullOrEmpty(App.LastReadHostList.Trim()))
                        {
                            if (File.Exists(App.dataPath + path + ".rpc"))
                            {
                                File.Delete(App.dataPath + path + ".rpc");
                            }
                            lock (CommonUtilityFunctions._lockObject)
                            {
                                using (StreamWriter stream = new StreamWriter(App.dataPath + path + ".rpc"))
                                {
                                    stream.WriteLine(App.LastReadHostList);
                                }
                            }
                        }

                    }
                }
                else
                {
                    // Non-NewNewAccount with no reply JSON: every cached host is reported as
                    // Removed.
                    try
                    {
                        JavaScriptSerializer js = new JavaScriptSerializer();
                        js.MaxJsonLength = Int32.MaxValue;
                        ICollection data = js.DeserializeObject(App.LastReadHostList) as ICollection;
                        object oHostList = new object();
                        if (data != null)
                        {
                            foreach (KeyValuePair<string, object> kvp in data)
                            {
                                if (kvp.Key.ToLower() == "host_details")
                                {
                                    oHostList = ((KeyValuePair<string, object>)(kvp)).Value;
                                    break;
                                }
                            }
                        }
                        if (data != null)
                        {
                            foreach (object itemOld in oHostList as object[])
                            {
                                object oldHostName;
                                ((Dictionary<string, object>)itemOld).TryGetValue("host_name", out oldHostName);
                                // Names are trimmed, as in the other Removed passes. A duplicate
                                // cached name throws on Add and ends in the catch below.
                                ChangeList.Add(oldHostName.ToString().Trim(), "Removed");
                            }
                        }
                    }
                    catch (ArgumentException ex)
                    {
                        EnableFound = true;
                        // Path 3: the cached list could not be parsed while no reply JSON was
                        // given.
                        RPCSuiteLog.WriteLogFile("CLEARING HOST LIST FILE - INCORRECT STRING -3 [" + ex.ToString() + "]");
                        string userName = ini.Read("Username", "DesktopIconClick");
                        string path = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(userName));

                        if (App.LastReadHostList.Contains("host_details\":[]"))
                        {
                            if (File.Exists(App.dataPath + path + ".rpc"))
                            {
                                File.Delete(App.dataPath + path + ".rpc");
                            }
                            lock (CommonUtilityFunctions._lockObject)
                            {
                                using (StreamWriter stream = new StreamWriter(App.dataPath + path + ".rpc"))
                                {
                                    stream.WriteLine("No Hosts");
                                }
                            }
                        }
                        else if (!String.IsNullOrEmpty(App.LastReadHostList.Trim()))
                        {
                            if (File.Exists(App.dataPath + path + ".rpc"))
                            {
                                File.Delete(App.dataPath + path + ".rpc");
                            }
                            lock (CommonUtilityFunctions._lockObject)
                            {
                                using (StreamWriter stream = new StreamWriter(App.dataPath + path + ".rpc"))
                                {
                                    stream.WriteLine(App.LastReadHostList);
                                }
                            }
                        }
                    }
                }
            }
            else if(!String.IsNullOrEmpty(newHostList))
            {
                // NewNewAccount path: no rows from the cached maps, otherwise the same per-host
                // steps as the path above.
                try
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    js.MaxJsonLength = Int32.MaxValue;
                    ICollection data = js.DeserializeObject(newHostList) as ICollection;
                    // Baseline for change detection, parsed before the reply is examined.
                    ICollection data1 = js.DeserializeObject(App.LastReadHostList) as ICollection;
                    object oHostList = new object();
                    int noOfHosts = 0;
                    String hostDesc = String.Empty;
                    if (data != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in data)
                        {
                            if (kvp.Key.ToLower() == "host_details")
                            {
                                oHostList = ((KeyValuePair<string, object>)(kvp)).Value;
                                if (oHostList != null)
                                {
                                    noOfHosts = ((object[])((KeyValuePair<string, object>)(kvp)).Value).Length;
                                }
                            }
                            else if (kvp.Key.ToLower() == "requested_user")
                            {
                                string requestedUser = ((KeyValuePair<string, object>)(kvp)).Value.ToString();
                                IniFile ini = new IniFile("RPCSettings.ini");
                                string loggedInUser = ini.Read(ini?.Read("Username", "DesktopIconClick"), "AT");
                                if (App.IsUser || App.IsSuperAdmin)
                                {
                                    if (String.Compare(requestedUser.Trim(), loggedInUser.Trim()) != 0)
                                    {
                                        RPCSuiteLog.WriteLogFile("Logged in user and broker response user different");
                                        // No rows have reached the caller's lists yet on this
                                        // path, so returning here leaves them as they were passed.
                                        return;
                                    }
                                }                             
                            }
                        }
                        object oHdlData = new object();
                        if (data1 != null)
                        {
                            foreach (KeyValuePair<string, object> kvp in data1)
                            {
                                if (kvp.Key.ToLower() == "host_details")
                                {
                                    oHdlData = kvp.Value as object;
                                    break;
                                }
                            }
                        }

                        if ((oHostList != null) && noOfHosts > 0)
                        {
                            for (int i = 0; i < noOfHosts; i++)
                            {
                                int MachineType = 0;
                                try
                                {
                                    object itemHost = ((object[])oHostList)[i];
                                    int count = ((Dictionary<string, object>)itemHost).Count;
                                    object hostName;
                                    string sHostName = string.Empty;
                                    ((Dictionary<string, object>)itemHost).TryGetValue("host_name", out hostName);
                                    sHostName = hostName.ToString();

                                    object version;
                                    String strHostVersion = string.Empty;
                                    ((Dictionary<string, object>)itemHost).TryGetValue("version", out version);
                                    strHostVersion = version.ToString();
                                    int IntHostVersion = 0;
                                    try
                                    {
                                        IntHostVersion = Convert.ToInt32(strHostVersion.Replace(".", ""));
                                    }
                                    catch (Exception ex)
                                    {
                                        RPCSuiteLog.WriteLogFile("Couldnot convert version: " + ex.Message);
                                    }
                                    object machine_id;
                                    String mac_id = string.Empty;
                                    ((Dictionary<string, object>)itemHost).TryGetValue("machine_id", out machine_id);
                                    mac_id = machine_id.ToString();
                                    object groupName;
                                    String groupInfo = string.Empty;
                                    try
                                    {
                                        if (((Dictionary<string, object>)itemHost).TryGetValue("group_info", out groupName))
                                        {
                                            if (String.IsNullOrEmpty(groupName?.ToString()))
                                            {
                                                groupInfo = "-1";
                                            }
                                            else
                                            {
                                                groupInfo = groupName.ToString();
                                            }
                                        }
                                    }
                                    catch (Exception ex) { }
                                    object hostOS;
                                    String strHostOS = string.Empty;
                                    int machineOS = 1;
                                    ((Dictionary<string, object>)itemHost).TryGetValue("host_os", out hostOS);
                                    strHostOS = hostOS.ToString();
                                    if (strHostOS.Trim().Equals("2"))
                                    {
                                        machineOS = 2;
                                        MachineType = 1;
                                    }
                                    else if (strHostOS.Trim().Equals("3"))
                                    {
                                        machineOS = 3;
                                    }
                                    else if (strHostOS.Trim().Equals("4"))
                                    {
                                        machineOS = 4;
                                    }
                                    else if (strHostOS.Trim().Equals("6"))
                                    {
                                        machineOS = 6;
                                        MachineType = 5;
                                    }

                                    object status;
                                    String hostStatus = string.Empty;
                                    ((Dictionary<string, object>)itemHost).TryGetValue("host_status", out status);
                                    hostStatus = status.ToString();
                                    object user_id;
                                    String userTopic = string.Empty;
                                    ((Dictionary<string, object>)itemHost).TryGetValue("username", out user_id);
                                    userTopic = user_id.ToString();
                                    object hostDescription;
                                    String hostDes = string.Empty;
                                    ((Dictionary<string, object>)itemHost).TryGetValue("host_os_version", out hostDescription);
                                    hostDes = hostDescription.ToString();

                                    object host_wol;
                                    String host_wol_status = string.Empty;
                                    ((Dictionary<string, object>)itemHost).TryGetValue("wol", out host_wol);
                                    host_wol_status = host_wol.ToString();

                                    object host_block_msg;
                                    String host_block_message = string.Empty;
                                    if (((Dictionary<string, object>)itemHost).TryGetValue("block", out host_block_msg))
                                    {
                                        host_block_message = host_block_msg.ToString();
                                    }

                                    object host_ipaddr;
                                    String host_ip_addr = string.Empty;
                                    if (((Dictionary<string, object>)itemHost).TryGetValue("host_ip", out host_ipaddr))
                                    {
                                        host_ip_addr = host_ipaddr.ToString();
                                    }

                                    object hostProxy;
                                    String host_proxy = string.Empty;
                                    if (((Dictionary<string, object>)itemHost).TryGetValue("proxy", out hostProxy))
                                    {
                                        host_proxy = hostProxy.ToString();
                                    }

                                    object lastSessionTime;
                                    String strLastSessionTime = string.Empty;
                                    if (((Dictionary<string, object>)itemHost).TryGetValue("viewer_last_session_time", out lastSessionTime))
                                    {
                                        strLastSessionTime = lastSessionTime.ToString();
                                    }

                                    object lastSessionEndTime;
                                    String strLastSessionEndTime = string.Empty;
                                    if (((Dictionary<string, object>)itemHost).TryGetValue("viewer_session_close_time", out lastSessionEndTime))
                                    {
                                        strLastSessionEndTime = lastSessionEndTime.ToString();
                                    }

                                    object flag1;
                                    String pwordchngflag = string.Empty;
                                    if (((Dictionary<string, object>)itemHost).TryGetValue("flag1", out flag1))
                                    {
                                        pwordchngflag = flag1.ToString();
                                    }

                                    object flag2;
                                    String hostPublicIP = string.Empty;
                                    if (((Dictionary<string, object>)itemHost).TryGetValue("flag2", out flag2) && flag2 != null)
                                    {
                                        hostPublicIP = flag2?.ToString();
                                    }

                                    object flag3;
                                    String winLogFlag = string.Empty;
                                    if (((Dictionary<string, object>)itemHost).TryGetValue("flag3", out flag3))
                                    {
                                        winLogFlag = flag3.ToString();
                                    }

                                    object flag4;
                                    String hostEthernetID = string.Empty;
                                    if (((Dictionary<string, object>)itemHost).TryGetValue("flag4", out flag4) && flag4 != null)
                                    {
                                        hostEthernetID = flag4?.ToString();
                                    }
                                    if (data1 != null)
                                    {
                                        bool isFound = false;
                                        foreach (object item in oHdlData as object[])
                                        {
                                            object oHostName;
                                            object hostStatusOld;
                                            ((Dictionary<string, object>)item).TryGetValue("host_name", out oHostName);
                                            ((Dictionary<string, object>)item).TryGetValue("host_status", out hostStatusOld);
                                            // Same exact-name match as on the other path.
                                            if (sHostName == oHostName.ToString())
                                            {
                                                isFound = true;
                                                if (hostStatus == "1" && hostStatusOld.ToString() == "0")
                                                {
                                                    ChangeList.Add(sHostName, "Online");
                                                    break;
                                                }
                                                if (hostStatus == "0" && hostStatusOld.ToString() == "1")
                                                {
                                                    ChangeList.Add(sHostName.ToString(), "Offline");
                                                    break;
                                                }
                                                break;
                                            }
                                        }
                                        if (!isFound)
                                        {
                                            if (hostStatus == "1")
                                            {
                                                ChangeList.Add(sHostName, "Online");
                                            }
                                            else if (hostStatus == "0")
                                            {
                                                ChangeList.Add(sHostName, "Offline");
                                            }
                                        }
                                    }
                                    if (hostStatus.Trim().Equals("1"))
                                    {
                                        if (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
                                        {
                                            if (ini.Read("ServiceStarted", "General Settings").Trim() == "1" && currentHostMachineName.Trim() == configHostName.Trim() && selfHostName.Trim() == sHostName.Trim())
                                            {
                                                EnableFound = true;


                                                ObriTo.Models.GroupListDataModel OnlineHost = new ObriTo.Models.GroupListDataModel();
                                                OnlineHost.MachineIcon = GetMachineIcon(MachineType, 1);
                                                OnlineHost.GridBgColour = "#FFFFFF";
                                                OnlineHost.ConnectionStatus = "You’re on this computer!";
                                                OnlineHost.ConnectionStatusColor = "#145f8e";
                                                
                                                OnlineHost.SelfComputerGridHeight = 32;
                                               
                                                OnlineHost.MachineNameMargin = new Thickness(64, -20, 0, 0);
                                               
                                                OnlineHost.ShowConnectionStatus = Visibility.Collapsed;
                                                OnlineHost.SelfComputer = Visibility.Visible;
                                                App.bAllowWindowsLogin = true;
                                                OnlineHost.MachineName = sHostName;
                                                OnlineHost.SupportsIntegratedSound = CheckForSoundSupport(IntHostVersion, machineOS);
                                                OnlineHost.HostVersion = strHostVersion;
                                                OnlineHost.HostOSDetail = hostDes;
                                                OnlineHost.UserTopic = userTopic;
                                                OnlineHost.AllowRename = CheckForRenameSupport(IntHostVersion, machineOS);
                                                OnlineHost.IsOnline = true;
                                                OnlineHost.ArrowIcon = @"/Resources/ExpandCollapseIcon/computer-dropdown.png";
                                                OnlineHost.ShowArrowIcon = Visibility.Collapsed;
                                                OnlineHost.MachineStatus = 1;                                              
                                                OnlineHost.AllowPasswordChange = pwordchngflag;
                                                OnlineHost.AllowWindowsLogin = winLogFlag;
                                                OnlineHost.group_info = groupInfo;
                                                OnlineHost.HostPublicIP = hostPublicIP;
                                                OnlineHost.MachineEthernetID = hostEthernetID;

                                                if (pwordchngflag == "1")
                                                {
                                                    if (!App.IsUser)
                                                    {
                                                        OnlineHost.ShowSelfKeyButton = Visibility.Visible;
                                                    }
                                                }
                                                else
                                                {
                                                    OnlineHost.ShowSelfKeyButton = Visibility.Collapsed;
                                                }


                                                OnlineHost.MachineID = mac_id;
                                                OnlineHost.MachineOS = machineOS;
                                                OnlineHost.HostIPAddress = host_ip_addr;
                                                OnlineHost.HostProxyAddress = host_proxy;
                                                OnlineHost.HostLastAccessStartTime = GetFormattedDateTime(strLastSessionTime);
                                                OnlineHost.HostLastAccessEndTime = GetFormattedDateTime(strLastSessionEndTime);
                                                OnlineHost.HostRecentAccessTime = GetDateFormateForHRATime(strLastSessionTime);
                                                OnlineHost.ShowConnectButton = Visibility.Collapsed;
                                                OnlineHost.ShowFTButton = Visibility.Collapsed;
                                                OnlineHost.BlockMessage = host_block_message;
                                                if (MachineType == 5)
                                                {
                                                    OnlineHost.ShowFTButton = Visibility.Hidden;
                                                }
                                                if (!hostListTree1.Any(a => a.MachineID == OnlineHost.MachineID))
                                                {
                                                    hostListTree1.Add(OnlineHost);
                                                }
                                                OnlineCount++;
                                                ChangeList.Remove(sHostName.ToString());
                                                bSelfCompterOnline = true;
                                                bSelfComputerInsession = false;
                                                continue;
                                            }
                                        }
                                        {
                                            ObriTo.Models.GroupListDataModel OnlineHost = new ObriTo.Models.GroupListDataModel();
                                            OnlineHost.MachineIcon = GetMachineIcon(MachineType, 1);
                                            OnlineHost.GridBgColour = "#FFFFFF";
                                            OnlineHost.MachineName = sHostName;
                                            OnlineHost.IsOnline = true;
                                            if (ini.Read("RememberKey", "Advanced Settings") == "1")
                                            {
                                                string hostKey = string.Empty;
                                                if (HostDescriptionFile.Count > 0)
                                                {
                                                    HostDescriptionFile.TryGetValue(sHostName, out hostKey);
                                                    if (!String.IsNullOrEmpty(hostKey))
                                                    {
                                                        OnlineHost.HostKey = hostKey;
                                                    }
                                                }
                                            }
                                            if (ini.Read("SaveWinCred", "Advanced Settings") == "1")
                                            {
                                                string hostOSUserName = string.Empty;
                                                string hostOSPassword = string.Empty;
                                                string AWLUser = sHostName + "OSUser";
                                                string AWLPass = sHostName + "OSPass";


                                                if (HostDescriptionFile.Count > 0)
                                                {
                                                    HostDescriptionFile.TryGetValue(AWLUser, out hostOSUserName);
                                                    if (!String.IsNullOrEmpty(hostOSUserName))
                                                    {
                                                        OnlineHost.HostOSUser = hostOSUserName;
                                                    }
                                                    HostDescriptionFile.TryGetValue(AWLPass, out hostOSPassword);
                                                    if (!String.IsNullOrEmpty(hostOSPassword))
                                                    {
                                                        OnlineHost.HostOSPass = hostOSPassword;
                                                    }
                                                }
                                            }
                                            OnlineHost.ArrowIcon = @"/Resources/ExpandCollapseIcon/computer-dropdown.png";
                                            OnlineHost.ShowArrowIcon = Visibility.Collapsed;
                                            OnlineHost.MachineStatus = 1;
                                            OnlineHost.AllowPasswordChange = pwordchngflag;
                                            OnlineHost.AllowWindowsLogin = winLogFlag;
                                            OnlineHost.group_info = groupInfo;
                                            OnlineHost.HostPublicIP = hostPublicIP;
                                            OnlineHost.MachineEthernetID = hostEthernetID;

                                            if (pwordchngflag == "1")
                                            {
                                                if (!App.IsUser)
                                                {
                                                }
                                            }
                                            else
                                            {
                                                OnlineHost.ShowKeyButton = Visibility.Collapsed;
                                                if (!App.IsUser)
                                                {
                                                    new Thread(() =>
                                                    {
                                                        string hostId = "APC";

                                                        CommonUtilityFunctions.DeleteHostDesc(OnlineHost.MachineName, hostId);
                                                    }).Start();
                                                }
                                            }
                                            if (winLogFlag != "1")
                                            {
                                                OnlineHost.HostOSUser = String.Empty;
                                                OnlineHost.HostOSPass = String.Empty;                                               
                                                new Thread(() =>
                                                {
                                                    string hostId = "AWL";
                                                    CommonUtilityFunctions.DeleteHostDesc(OnlineHost.MachineName, hostId);
                                                }).Start();
                                            }
                                            OnlineHost.SupportsIntegratedSound = CheckForSoundSupport(IntHostVersion, machineOS);
                                            OnlineHost.HostVersion = strHostVersion;
                                            OnlineHost.UserTopic = userTopic;
                                            OnlineHost.HostOSDetail = hostDes;
                                            OnlineHost.AllowRename = CheckForRenameSupport(IntHostVersion, machineOS);
                                            OnlineHost.MachineOS = machineOS;
                                            OnlineHost.MachineID = mac_id;
                                            OnlineHost.HostIPAddress = host_ip_addr;
                                            OnlineHost.HostProxyAddress = host_proxy;
                                            OnlineHost.HostLastAccessStartTime = GetFormattedDateTime(strLastSessionTime);
                                            OnlineHost.HostLastAccessEndTime = GetFormattedDateTime(strLastSessionEndTime);
                                            OnlineHost.HostRecentAccessTime = GetDateFormateForHRATime(strLastSessionTime);
                                            if (MachineType == 5)
                                            {
                                                OnlineHost.ShowFTButton = Visibility.Hidden;
                                            }
                                            if (!OnlineHostTreel.Any(a => a.MachineID == OnlineHost.MachineID))
                                            {
                                                OnlineHostTreel.Add(OnlineHost);
                                            }
                                            ObriTo.Models.GroupListDataModel OnlineHost2 = new ObriTo.Models.GroupListDataModel();
                                            OnlineHost2.MachineIcon = GetMachineIcon(MachineType, 1);
                                            OnlineHost2.GridBgColour = "#FFFFFF";
                                            OnlineHost2.MachineName = sHostName;
                                            OnlineHost2.IsOnline = true;
                                            if (ini.Read("RememberKey", "Advanced Settings") == "1")
                                            {
                                                string hostKey = string.Empty;
                                                if (HostDescriptionFile.Count > 0)
                                                {
                                                    HostDescriptionFile.TryGetValue(sHostName, out hostKey);
                                                    if (!String.IsNullOrEmpty(hostKey))
                                                    {
                                                        OnlineHost2.HostKey = hostKey;
                                                    }
                                                }
                                            }
                                            if (ini.Read("SaveWinCred", "Advanced Settings") == "1")
                                            {
                                                string hostOSUserName = string.Empty;
                                                string hostOSPassword = string.Empty;
                                                string AWLUser = sHostName + "OSUser";
                                                string AWLPass = sHostName + "OSPass";


                                                if (HostDescriptionFile.Count > 0)
                                                {
                                                    HostDescriptionFile.TryGetValue(AWLUser, out hostOSUserName);
                                                    if (!String.IsNullOrEmpty(hostOSUserName))
                                                    {
                                                        OnlineHost2.HostOSUser = hostOSUserName;
                                                    }
                                                    HostDescriptionFile.TryGetValue(AWLPass, out hostOSPassword);
                                                    if (!String.IsNullOrEmpty(hostOSPassword))
                                                    {
                                                        OnlineHost2.HostOSPass = hostOSPassword;
                                                    }
                                                }
                                            }
                                            OnlineHost2.ArrowIcon = @"/Resources/ExpandCollapseIcon/computer-dropdown.png";
                                            OnlineHost2.ShowArrowIcon = Visibility.Collapsed;
                                            OnlineHost2.MachineStatus = 1;                                           
                                            OnlineHost2.AllowPasswordChange = pwordchngflag;
                                            OnlineHost2.AllowWindowsLogin = winLogFlag;
                                            OnlineHost2.group_info = groupInfo;
                                            OnlineHost2.HostPublicIP = hostPublicIP;
                                            OnlineHost2.MachineEthernetID = hostEthernetID;

                                            if (pwordchngflag == "1")
                                            {
                                                if (!App.IsUser)
                                                {
                                                }
                                            }
                                            else
                                            {
                                                OnlineHost2.ShowKeyButton = Visibility.Collapsed;
                                                if (!App.IsUser)
                                                {
                                                    new Thread(() =>
                                                    {
                                                        string hostId = "APC";

                                                        CommonUtilityFunctions.DeleteHostDesc(OnlineHost2.MachineName, hostId);
                                                    }).Start();
                                                }
                                            }
                                            if (winLogFlag != "1")
                                            {
                                                OnlineHost2.HostOSUser = String.Empty;
                                                OnlineHost2.HostOSPass = String.Empty;                                               
                                                new Thread(() =>
                                                {
                                                    string hostId = "AWL";
                                                    CommonUtilityFunctions.DeleteHostDesc(OnlineHost2.MachineName, hostId);
                                                }).Start();
                                            }
                                            OnlineHost2.MachineOS = machineOS;
                                            OnlineHost2.MachineID = mac_id;
                                            OnlineHost2.HostOSDetail = hostDes;
                                            OnlineHost2.SupportsIntegratedSound = CheckForSoundSupport(IntHostVersion, machineOS);
                                            OnlineHost2.HostVersion = strHostVersion;
                                            OnlineHost2.UserTopic = userTopic;
                                            OnlineHost2.AllowRename = CheckForRenameSupport(IntHostVersion, machineOS);
                                            OnlineHost2.HostIPAddress = host_ip_addr;
                                            OnlineHost2.StateColour = "#35ac19";
                                            OnlineHost2.DisplayState = "Online";
                                            OnlineHost2.HostProxyAddress = host_proxy;
                                            OnlineHost2.HostLastAccessStartTime = GetFormattedDateTime(strLastSessionTime);
                                            OnlineHost2.HostLastAccessEndTime = GetFormattedDateTime(strLastSessionEndTime);
                                            OnlineHost2.HostRecentAccessTime = GetDateFormateForHRATime(strLastSessionTime);
                                            OnlineHost2.BlockMessage = host_block_message;
                                            if (MachineType == 5)
                                            {
                                                OnlineHost2.ShowFTButton = Visibility.Hidden;
                                            }
                                            if (!OnlineHostTree.Any(a => a.MachineID == OnlineHost2.MachineID))
                                            {
                                                OnlineHostTree.Add(OnlineHost2);
                                            }
                                        }
                                        OnlineCount++;
                                    }
                                    else if (hostStatus.Trim().Equals("2"))
                                    {
                                        // In-session handling identical to the non-NewNewAccount
                                        // path.
                                        if (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
                                        {
                                            if (ini.Read("ServiceStarted", "General Settings").Trim() == "1" && currentHostMachineName.Trim() == configHostName.Trim() && selfHostName.Trim() == sHostName.Trim())
                                            {
                                                EnableFound = true;

                                                ObriTo.Models.GroupListDataModel InsessionHost = new ObriTo.Models.GroupListDataModel();
                                                InsessionHost.MachineIcon = GetMachineIcon(MachineType, 2);
                                                InsessionHost.GridBgColour = "#FFFFFF";
                                                InsessionHost.ConnectionStatus = "You’re on this computer!";
                                                InsessionHost.ConnectionStatusColor = "#145f8e";
                                                
                                                InsessionHost.SelfComputerGridHeight = 32;
                                                
                                                InsessionHost.MachineNameMargin = new Thickness(64, -20, 0, 0);
                                                
                                                InsessionHost.ShowConnectionStatus = Visibility.Collapsed;
                                                InsessionHost.SelfComputer = Visibility.Visible;
                                                App.bAllowWindowsLogin = true;
                                                InsessionHost.SupportsIntegratedSound = CheckForSoundSupport(IntHostVersion, machineOS);
                                                InsessionHost.HostVersion = strHostVersion;
                                                InsessionHost.HostOSDetail = hostDes;
                                                InsessionHost.UserTopic = userTopic;
                                                InsessionHost.MachineName = sHostName;
                                                InsessionHost.IsOnline = false;
                                                InsessionHost.ShowArrowIcon = Visibility.Collapsed;
                                                InsessionHost.MachineStatus = 2;
                                                InsessionHost.MachineID = mac_id;
                                                InsessionHost.MachineEthernetID = hostEthernetID;
                                                InsessionHost.MachineOS = machineOS;
                                                InsessionHost.HostLastAccessStartTime = GetFormattedDateTime(strLastSessionTime);
                                                InsessionHost.HostLastAccessEndTime = GetFormattedDateTime(strLastSessionEndTime);
                                                InsessionHost.HostRecentAccessTime = GetDateFormateForHRATime(strLastSessionTime);
                                                InsessionHost.ShowConnectButton = Visibility.Collapsed;
                                                InsessionHost.ShowFTButton = Visibility.Collapsed;
                                                InsessionHost.HostProxyAddress = host_proxy;
                                                InsessionHost.BlockMessage = host_block_message;
                                                InsessionHost.group_info = groupInfo;
                                                if (MachineType == 5)
                                                {
                                                    InsessionHost.ShowFTButton = Visibility.Hidden;
                                                }
                                                if (!hostListTree2.Any(a => a.MachineID == InsessionHost.MachineID))
                                                {
                                                    hostListTree2.Add(InsessionHost);
                                                }

                                                InSessionCount++;
                                                bSelfCompterOnline = false;
                                                bSelfComputerInsession = true;
                                                if (!string.IsNullOrEmpty(ini.Read("ConnectAllowTime", sHostName)))
                                                {
                                                    ini.Write("ConnectAllowTime", string.Empty, sHostName);
                                                }
                                              
                                                continue;
                                            }
                                        }
                                        {
                                            ObriTo.Models.GroupListDataModel InsessionHost = new ObriTo.Models.GroupListDataModel();
                                            InsessionHost.MachineIcon = GetMachineIcon(MachineType, 2);
                                            InsessionHost.GridBgColour = "#FFFFFF";
                                            InsessionHost.MachineName = sHostName;
                                            InsessionHost.IsOnline = false;
                                            {
                                                InsessionHost.EndSessionIcon = @"/Resources/endsession.png";
                                                InsessionHost.ArrowToolTip = "End Session";
                                            } 
                                            InsessionHost.ShowEndSession = CheckForEndSession(IntHostVersion, machineOS);
                                            InsessionHost.MachineStatus = 2;
                                            InsessionHost.SupportsIntegratedSound = CheckForSoundSupport(IntHostVersion, machineOS);
                                            InsessionHost.HostVersion = strHostVersion;
                                            InsessionHost.HostOSDetail = hostDes;
                                            InsessionHost.UserTopic = userTopic;
                                            InsessionHost.MachineOS = machineOS;
                                            InsessionHost.MachineID = mac_id;
                                            InsessionHost.MachineEthernetID = hostEthernetID;
                                            InsessionHost.group_info = groupInfo;
                                            InsessionHost.HostProxyAddress = host_proxy;
                                            InsessionHost.HostLastAccessStartTime = GetFormattedDateTime(strLastSessionTime);
                                            InsessionHost.HostLastAccessEndTime = GetFormattedDateTime(strLastSessionEndTime);
                                            InsessionHost.HostRecentAccessTime = GetDateFormateForHRATime(strLastSessionTime);
                                            if (MachineType == 5)
                                            {
                                                InsessionHost.ShowFTButton = Visibility.Hidden;
                                            }
                                            if (!InSessionHostTreel.Any(a => a.MachineID == InsessionHost.MachineID))
                                            {
                                                InSessionHostTreel.Add(InsessionHost);
                                            }

                                            ObriTo.Models.GroupListDataModel InsessionHost2 = new ObriTo.Models.GroupListDataModel();
                                            InsessionHost2.MachineIcon = GetMachineIcon(MachineType, 2);
                                            InsessionHost2.GridBgColour = "#FFFFFF";
                                            InsessionHost2.MachineName = sHostName;
                                            InsessionHost2.IsOnline = false;
                                            {
                                                InsessionHost2.EndSessionIcon = @"/Resources/endsession.png";
                                                InsessionHost2.ArrowToolTip = "End Session";
                                            } 
                                            InsessionHost2.ShowEndSession = CheckForEndSession(IntHostVersion, machineOS);
                                            InsessionHost2.MachineStatus = 2;
                                            InsessionHost2.SupportsIntegratedSound = CheckForSoundSupport(IntHostVersion, machineOS);
                                            InsessionHost2.HostVersion = strHostVersion;
                                            InsessionHost2.HostOSDetail = hostDes;
                                            InsessionHost2.UserTopic = userTopic;
                                            InsessionHost2.MachineOS = machineOS;
                                            InsessionHost2.MachineID = mac_id;
                                            InsessionHost2.MachineEthernetID = hostEthernetID;
                                            InsessionHost2.StateColour = "#3b90c8";
                                            InsessionHost2.DisplayState = "In Session";
                                            InsessionHost2.group_info = groupInfo;
                                            InsessionHost2.HostProxyAddress = host_proxy;
                                            InsessionHost2.HostLastAccessStartTime = GetFormattedDateTime(strLastSessionTime);
                                            InsessionHost2.HostLastAccessEndTime = GetFormattedDateTime(strLastSessionEndTime);
                                            InsessionHost2.HostRecentAccessTime = GetDateFormateForHRATime(strLastSessionTime);
                                            InsessionHost2.ShowConnectButton = Visibility.Collapsed;
                                            InsessionHost2.ShowFTButton = Visibility.Collapsed;
                                            if (MachineType == 5)
                                            {
                                                InsessionHost2.ShowFTButton = Visibility.Hidden;
                                            }
                                            InsessionHost2.BlockMessage = host_block_message;
                                            if (!InSessionHostTree.Any(a => a.MachineID == InsessionHost2.MachineID))
                                            {
                                                InSessionHostTree.Add(InsessionHost2);
                                            }
                                        }
                                        InSessionCount++;
                                      
                                        if (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
                                        {
                                            if (ini.Read("ServiceStarted", "General Settings").Trim() == "0" && currentHostMachineName.Trim() == configHostName.Trim() && selfHostName.Trim() == sHostName.Trim())
                                            {
                                                ChangeList.Remove(sHostName);
                                            }
                                        }
                                       
                                        if (!string.IsNullOrEmpty(ini.Read("ConnectAllowTime", sHostName)))
                                        {
                                            ini.Write("ConnectAllowTime", string.Empty, sHostName);
                                        }
                                    }
                                    else if (hostStatus.Trim().Equals("0"))
                                    {
                                        // Offline handling identical to the non-NewNewAccount
                                        // path.
                                        if ((currentHostMachineName.Trim() == configHostName.Trim()) && (selfHostName.Trim() == sHostName.Trim()))
                                        {
                                            EnableFound = true;
                                        }
                                        ObriTo.Models.GroupListDataModel OfflineHost = new ObriTo.Models.GroupListDataModel();
                                        OfflineHost.MachineIcon = GetMachineIcon(MachineType, 3);
                                        OfflineHost.HDColour = "#8a8a8a";
                                        OfflineHost.GridBgColour = "#FFFFFF";
                                        OfflineHost.IsOnline = false;
                                        OfflineHost.MachineName = sHostName;
                                        OfflineHost.ShowArrowIcon = Visibility.Collapsed;
                                        OfflineHost.HostVersion = strHostVersion;
                                        OfflineHost.UserTopic = userTopic;
                                        OfflineHost.MachineStatus = 0;

                                        OfflineHost.MachineID = mac_id;
                                        OfflineHost.MachineEthernetID = hostEthernetID;
                                        OfflineHost.HostOSDetail = hostDes;
                                        OfflineHost.MachineOS = machineOS;
                                        OfflineHost.group_info = groupInfo;
                                        OfflineHost.BlockMessage = host_block_message;
                                        OfflineHost.HostProxyAddress = host_proxy;
                                        OfflineHost.HostLastAccessStartTime = GetFormattedDateTime(strLastSessionTime);
                                        OfflineHost.HostLastAccessEndTime = GetFormattedDateTime(strLastSessionEndTime);
                                        OfflineHost.HostRecentAccessTime = GetDateFormateForHRATime(strLastSessionTime);
                                        OfflineHost.ShowConnectButton = Visibility.Collapsed;
                                        OfflineHost.ShowFTButton = Visibility.Collapsed;
                                        if (!String.IsNullOrEmpty(host_wol_status.Trim()))
                                        {
                                            OfflineHost.WOLEnabled = Visibility.Visible;
                                            OfflineHost.WOLString = host_wol_status;
                                        }
                                        if (MachineType == 5)
                                        {
                                            OfflineHost.ShowFTButton = Visibility.Hidden;
                                        }
                                        if (!OfflineHostTreel.Any(a => a.MachineID == OfflineHost.MachineID))
                                        {
                                            OfflineHostTreel.Add(OfflineHost);
                                        }
                                        OfflineCount++;
                                    }
                                }
                                catch (Exception ex) { }
                            }
                            // Removed pass, as on the other path.
                            if (data1 != null)
                            {
                                foreach (object itemOld in oHdlData as object[])
                                {
                                    object oldHostName;
                                    ((Dictionary<string, object>)itemOld).TryGetValue("host_name", out oldHostName);
                                    bool isFound = false;
                                    foreach (object item in oHostList as object[])
                                    {

                                        object hostName;
                                        ((Dictionary<string, object>)item).TryGetValue("host_name", out hostName);
                                        if (hostName.ToString().Trim() == oldHostName.ToString().Trim())
                                        {
                                            isFound = true;
                                            break;
                                        }

                                    }
                                    if (!isFound)
                                    {
                                        // Same duplicate behaviour as the other Removed pass: the
                                        // ArgumentException goes to the catch below, path 4.
                                        ChangeList.Add(oldHostName.ToString().Trim(), "Removed");
                                    }
                                }
                            }
                        }
                    }
                }
                catch (ArgumentException ex)
                {
                    EnableFound = true;
                    // Path 4: NewNewAccount reply or cache could not be parsed.
                    RPCSuiteLog.WriteLogFile("CLEARING HOST LIST FILE - INCORRECT STRING -4 [" + ex.ToString() + "]");
                    string userName = ini.Read("Username", "DesktopIconClick");
                    string path = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(userName));


                    // The same exact-text test as in the other paths.
                    if (App.LastReadHostList.Contains("host_details\":[]"))
                        {
                        if (File.Exists(App.dataPath + path + ".rpc"))
                        {
                            File.Delete(App.dataPath + path + ".rpc");
                        }
                        lock (CommonUtilityFunctions._lockObject)
                        {
                            using (StreamWriter stream = new StreamWriter(App.dataPath + path + ".rpc"))
                            {
                                stream.WriteLine("No Hosts");
                            }
                        }
                    }
                    else
                    {
                        if (!String.IsNullOrEmpty(App.LastReadHostList.Trim()))
                        {
                            if (File.Exists(App.dataPath + path + ".rpc"))
                            {
                                File.Delete(App.dataPath + path + ".rpc");
                            }
                            lock (CommonUtilityFunctions._lockObject)
                            {
                                using (StreamWriter stream = new StreamWriter(App.dataPath + path + ".rpc"))
                                {
                                    stream.WriteLine(App.LastReadHostList);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                try
                {
                    // NewNewAccount with no reply: every cached host is reported as Removed.
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    js.MaxJsonLength = Int32.MaxValue;
                    ICollection data = js.DeserializeObject(App.LastReadHostList) as ICollection;
                    object oHostList = new object();
                    if (data != null)
                    {
                        foreach (KeyValuePair<string, object> kvp in data)
                        {
                            if (kvp.Key.ToLower() == "host_details")
                            {
                                oHostList = ((KeyValuePair<string, object>)(kvp)).Value;
                                break;
                            }
                        }
                    }
                    if (data != null)
                    {
                        foreach (object itemOld in oHostList as object[])
                        {
                            object oldHostName;
                            ((Dictionary<string, object>)itemOld).TryGetValue("host_name", out oldHostName);
                            ChangeList.Add(oldHostName.ToString().Trim(), "Removed");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This catch takes any exception, not only ArgumentException.
                    EnableFound = true;
                    // Path 5, the last of the cache rewrite paths.
                    RPCSuiteLog.WriteLogFile("CLEARING HOST LIST FILE - INCORRECT STRING -5 [" + ex.ToString() + "]");
                    string userName = ini.Read("Username", "DesktopIconClick");
                    string path = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(userName));


                    if (App.LastReadHostList.Contains("host_details\":[]"))
                    {
                        if (File.Exists(App.dataPath + path + ".rpc"))
                        {
                            File.Delete(App.dataPath + path + ".rpc");
                        }
                        lock (CommonUtilityFunctions._lockObject)
                        {
                            using (StreamWriter stream = new StreamWriter(App.dataPath + path + ".rpc"))
                            {
                                stream.WriteLine("No Hosts");
                            }
                        }
                    }
                    else
                    {
                        if (!String.IsNullOrEmpty(App.LastReadHostList.Trim()))
                        {
                            if (File.Exists(App.dataPath + path + ".rpc"))
                            {
                                File.Delete(App.dataPath + path + ".rpc");
                            }
                            lock (CommonUtilityFunctions._lockObject)
                            {
                                using (StreamWriter stream = new StreamWriter(App.dataPath + path + ".rpc"))
                                {
                                    stream.WriteLine(App.LastReadHostList);
                                }
                            }
                        }
                        
                    }
                }
            }

            // The same merge order as in the full parse.
            hostListTree3.AddRange(OfflineHostTreel.OrderBy(x => x.MachineName).ToList());
            CompleteList.AddRange(hostListTree1);
            CompleteList.AddRange(OnlineHostTree.OrderBy(x => x.MachineName).ToList());
            
            CompleteList.AddRange(hostListTree2);
            CompleteList.AddRange(InSessionHostTree.OrderBy(x => x.MachineName).ToList());
            CompleteList.AddRange(hostListTree3);
            hostListTree1.AddRange(OnlineHostTreel.OrderBy(x => x.MachineName).ToList());
            hostListTree2.AddRange(InSessionHostTreel.OrderBy(x => x.MachineName).ToList());

            ComleteListViewer.Clear();
            OnlineListViewer.Clear();
            InsessinListViewer.Clear();
            OfflineListViewer.Clear();
            // The viewer lists skip entries already present by reference, since the same row
            // object can be reached more than once here.
            for (int k = 0; k < CompleteList.Count; k++)
            {
                if (!ComleteListViewer.Contains(CompleteList[k]))
                {
                    ComleteListViewer.Add(CompleteList[k]);
                }
            }
            for (int k = 0; k < hostListTree1.Count; k++)
            {
                if (!OnlineListViewer.Contains(hostListTree1[k]))
                {
                    OnlineListViewer.Add(hostListTree1[k]);
                }
            }
            for (int k = 0; k < hostListTree2.Count; k++)
            {
                if (!InsessinListViewer.Contains(hostListTree2[k]))
                {
                    InsessinListViewer.Add(hostListTree2[k]);
                }
            }
            for (int k = 0; k < hostListTree3.Count; k++)
            {
                if (!OfflineListViewer.Contains(hostListTree3[k]))
                {
                    OfflineListViewer.Add(hostListTree3[k]);
                }
            }
        }

        /// <summary>
        /// End Session is offered only to non-sub-users. The thresholds are above 715 for machineOS
        /// 1 and above 717 for machineOS 2, and machineOS 6 always gets it. Example: 7.1.6 gives
        /// 716, which shows it for machineOS 1.
        /// </summary>
        public Visibility CheckForEndSession(int version, int osType)
        {
            // Collapsed unless one of the cases below applies. Sub-users always get Collapsed.
            Visibility visibility = Visibility.Collapsed;
            {
                if (!App.IsSubUser)
                {
                    if (osType == 1)
                    {
                        if (version > 715)
                        {
                            visibility = Visibility.Visible;
                        }
                    }
                    else if (osType == 2)
                    {
                        // Example: 718 is the first value shown for machineOS 2; 716 and 717 are
                        // not shown.
                        if (version > 717)
                        {
                            visibility = Visibility.Visible;
                        }
                    }
                    else if (osType == 6)
                    {
                        visibility = Visibility.Visible;
                    }
                }
            }          
            return visibility;
        }

        /// <summary>
        /// Integrated sound needs a version above 724 for machineOS 1 or above 721 for machineOS 2.
        /// Other OS values never get it.
        /// </summary>
        public Boolean CheckForSoundSupport(int version, int osType)
        {
            // Example: 7.2.5 gives 725, which passes for machineOS 1; 7.2.4 gives 724, which does
            // not.
            Boolean visibility = false;
            if (osType == 1)
            {
                if (version > 724)
                {
                    visibility = true;
                }
            }
            else if (osType == 2)
            {
                // For machineOS 2, 722 is the lowest value that passes.
                if (version > 721)
                {
                    visibility = true;
                }
            }
            return visibility;
        }

        /// <summary>
        /// Rename needs a version above 725 for machineOS 1 or above 722 for machineOS 2. MachineOS
        /// 6 always allows it.
        /// </summary>
        public Boolean CheckForRenameSupport(int version, int osType)
        {
            // Example: 726 is the first passing value on machineOS 1, and 723 on machineOS 2.
            Boolean visibility = false;
            if (osType == 1)
            {
                if (version > 725)
                {
                    visibility = true;
                }

            }
            else if (osType == 2)
            {
                if (version > 722)
                {
                    visibility = true;
                }
            }
            else if (osType == 6 )
            {
                // machineOS 6 passes with any version, including 0 from a version that could not
                // be parsed.
                visibility = true;
            }
            return visibility;
        }


        /// <summary>
        /// Takes MachineType (1, 5 or other) and a status (1 online, 2 in session, 3 offline). An
        /// unknown status returns the Windows online icon.
        /// </summary>
        public string GetMachineIcon(int strMachineType, int strHostStatus)
        {
            string imageurl = @"/Resources/Windows_online_1.png";
            switch (strHostStatus)
            {
                case 1:
                    // MachineType 1 picks the mac_ files, 5 picks the linux- files, and anything
                    // else picks the Windows_ files.
                    if (strMachineType == 1)
                    {
                        imageurl = @"/Resources/mac_online_1.png";
                    }
                    else if (strMachineType == 5)
                    {
                        imageurl = @"/Resources/linux-online.png";
                    }
                    else
                    {
                        imageurl = @"/Resources/Windows_online_1.png";
                    }
                    break;
                // In-session images are .gif files; online and offline images are .png files.
                case 2:
                    if (strMachineType == 1)
                    {
                        imageurl = @"/Resources/mac_insession_1.gif";
                    }
                    else if (strMachineType == 5)
                    {
                        imageurl = @"/Resources/linux-insession.gif";
                    }
                    else
                    {
                        imageurl = @"/Resources/Windows_insession_1.gif";
                    }
                    break;
                case 3:
                    if (strMachineType == 1)
                    {
                        imageurl = @"/Resources/mac_offline_1.png";
                    }
                    else if (strMachineType == 5)
                    {
                        imageurl = @"/Resources/linux-offline.png";
                    }
                    else
                    {
                        imageurl = @"/Resources/Windows_offline_1.png";
                    }
                    break;
            }
            return imageurl;
        }
    }


}
