using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace ObriTo
{
    /// <summary>The calls the main window makes to the account web APIs.</summary>
    public class ServerCommunicator
    {
        public const string AGENT = "CalvaBex/";

        private readonly IniFile ini = new IniFile("RPCSettings.ini");

        // Proxy of this computer's network settings (Proxy Settings section), used by every request.
        public string m_proxyName = string.Empty;
        public int m_proxyPort = 0;
        public string m_proxyUsername = string.Empty;
        public string m_proxyPwd = string.Empty;

        public ServerCommunicator()
        {
        }

        public ServerCommunicator(CalvaBexSuit suite)
        {
        }

        /// <summary>
        /// Reads this computer's proxy from the "Proxy Settings" section. Proxy types "1" and "2"
        /// with an address set count as a proxy; the address, port, user name and password are then
        /// handed back and true is returned.
        /// </summary>
        public bool CheckIfThereIsLocalProxy(ref string proxyName, ref int proxyPort, ref string proxyUsername, ref string proxyPwd)
        {
            string proxyType = ini.Read("proxytype", "Proxy Settings");
            if (proxyType != "1" && proxyType != "2")
            {
                return false;
            }
            string proxyIP = ini.Read("proxyip", "Proxy Settings").Trim();
            if (string.IsNullOrEmpty(proxyIP))
            {
                return false;
            }
            int port = 0;
            if (!int.TryParse(ini.Read("proxyport", "Proxy Settings").Trim(), out port) || port <= 0 || port > 65535)
            {
                RPCSuiteLog.WriteLogFile("CheckIfThereIsLocalProxy : invalid proxy port for " + proxyIP);
                return false;
            }
            proxyName = proxyIP;
            proxyPort = port;
            proxyUsername = ini.Read("username", "Proxy Settings");
            proxyPwd = ini.Read("password", "Proxy Settings");
            return true;
        }

        /// <summary>
        /// Sends the request through the given proxy, with the proxy credentials found by
        /// CheckIfThereIsLocalProxy when there are any.
        /// </summary>
        public void PopulateLocalProxy(ref HttpWebRequest request, string proxyName, int proxyPort)
        {
            WebProxy proxy = new WebProxy(proxyName, proxyPort);
            if (!string.IsNullOrEmpty(m_proxyUsername))
            {
                proxy.Credentials = new NetworkCredential(m_proxyUsername, m_proxyPwd);
            }
            request.Proxy = proxy;
        }

        /// <summary>
        /// Asks for the address of the P2P broker this computer should use. The reply is plain text,
        /// "Success: <address>"; "NO INTERNET" is handed back when the server cannot be reached or
        /// does not answer with 200.
        /// </summary>
        public void GetP2PServerAddress(ref string response)
        {
            try
            {
                string postData = System.Web.HttpUtility.UrlEncode("id") + "=" + System.Web.HttpUtility.UrlEncode(ini.Read("ID", "General Settings").Trim())
                    + "&" + System.Web.HttpUtility.UrlEncode("version") + "=" + System.Web.HttpUtility.UrlEncode(App.Version);
                response = PostForm("https://www1.access-vendor.example/cgi-bin/rpc/v1/get_p2p_server.cgi", postData, string.Empty, string.Empty);
                if (!response.Contains("Success: "))
                {
                    RPCSuiteLog.WriteLogFile("GetP2PServerAddress : unexpected reply [" + response + "]");
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception in GetP2PServerAddress: " + ex.Message);
                response = "NO INTERNET";
            }
        }

        /// <summary>
        /// Creates a group in the account. On success the new group as the server stored it is
        /// returned; otherwise null, with the server's error description (or a connection error
        /// text) in errorMessage.
        /// </summary>
        public GroupNameID AddGroup(string groupName, ref string errorMessage)
        {
            string owner = ini.Read("Username", "DesktopIconClick");
            string postData = System.Web.HttpUtility.UrlEncode("token") + "=" + System.Web.HttpUtility.UrlEncode(ini.Read("ViewerAT", "AT"))
                + "&" + System.Web.HttpUtility.UrlEncode("proxy_topic") + "=" + System.Web.HttpUtility.UrlEncode(ini.Read(owner, "AT"))
                + "&" + System.Web.HttpUtility.UrlEncode("group_name") + "=" + System.Web.HttpUtility.UrlEncode(groupName);
            try
            {
                string proxyUser = string.Empty;
                string proxyPassword = string.Empty;
                ObriTo.Common.Utilities.GetProxyCredentials(ref proxyUser, ref proxyPassword);
                string reply = PostForm("https://www.portal.example/api/v1/computer/addGroup", postData, proxyUser, proxyPassword);
                JavaScriptSerializer jsonParser = new JavaScriptSerializer();
                jsonParser.MaxJsonLength = int.MaxValue;
                MainObject obj = jsonParser.Deserialize<MainObject>(reply);
                if (obj != null && obj.status == "OK" && obj.code == 200)
                {
                    GroupNameID group = new GroupNameID();
                    group.team_name = groupName;
                    if (obj.message != null && obj.message.group_info != null)
                    {
                        group.team_id = obj.message.group_info.team_id;
                        if (!string.IsNullOrEmpty(obj.message.group_info.team_name))
                        {
                            group.team_name = obj.message.group_info.team_name;
                        }
                        group.team_user = obj.message.group_info.team_user;
                        group.team_computer = obj.message.group_info.team_computer;
                    }
                    RPCSuiteLog.WriteLogFile("AddGroup : group created [" + group.team_name + "]");
                    return group;
                }
                RPCSuiteLog.WriteLogFile("AddGroup : not created, reply [" + reply + "]");
                errorMessage = "The group could not be created. Try again.";
            }
            catch (WebException ex)
            {
                // Error replies are {"status":"BAD_REQUEST","code":400,"errors":[{"description":".."}]}.
                errorMessage = "Unable to connect to CalvaBex server. Try again.";
                try
                {
                    if (ex.Response != null)
                    {
                        using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                        {
                            string responseData = reader.ReadToEnd();
                            CalvaBexSuit.RootObject error = new JavaScriptSerializer().Deserialize<CalvaBexSuit.RootObject>(responseData);
                            RPCSuiteLog.WriteLogFile("AddGroup : " + (error != null ? error.status : string.Empty) + " [" + responseData + "]");
                            if (error != null && error.errors != null && error.errors.Count > 0 && !string.IsNullOrEmpty(error.errors[0].description))
                            {
                                errorMessage = error.errors[0].description;
                            }
                        }
                    }
                    else
                    {
                        RPCSuiteLog.WriteLogFile("AddGroup : no reply, " + ex.Message);
                    }
                }
                catch (Exception exc)
                {
                    RPCSuiteLog.WriteLogFile("AddGroup : unreadable error reply, " + exc.Message);
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception in AddGroup: " + ex.Message);
                errorMessage = "Unable to connect to CalvaBex server. Try again.";
            }
            return null;
        }

        /// <summary>
        /// Records an error of this computer in the account's server-side error log (code "2":
        /// no valid access token could be made, "7": the broker connection failed). Failures are
        /// only logged here.
        /// </summary>
        public void UpdateErrorCodeIntoDB(string errorCode, string errorMessage)
        {
            try
            {
                string userName = ini.Read("Username", "DesktopIconClick");
                string postData = Field("token", ini.Read("ViewerAT", "AT")) + "&" + Field("proxy_topic", ini.Read(userName, "AT"))
                    + "&" + Field("machine_id", ini.Read("ID", "General Settings").Trim()) + "&" + Field("error_code", errorCode)
                    + "&" + Field("error_msg", errorMessage) + "&" + Field("version", App.Version);
                string reply = PostForm("https://accounts.service.example/rpcnew/api/updateErrorCode", postData, string.Empty, string.Empty);
                // The reply is {"status":"OK",...} when the error was recorded.
                Dictionary<string, object> data = new JavaScriptSerializer().DeserializeObject(reply) as Dictionary<string, object>;
                if (JsonText(data, "status") != "OK")
                {
                    RPCSuiteLog.WriteLogFile("UpdateErrorCodeIntoDB [" + errorCode + "] not recorded: " + reply);
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception in UpdateErrorCodeIntoDB [" + errorCode + "]: " + ex.Message);
            }
        }
    

        /// <summary>
        /// Sends the request through this computer's proxy (Proxy Settings), when one is set.
        /// </summary>
        public void CheckProxy(ref HttpWebRequest request)
        {
            if (CheckIfThereIsLocalProxy(ref m_proxyName, ref m_proxyPort, ref m_proxyUsername, ref m_proxyPwd))
            {
                PopulateLocalProxy(ref request, m_proxyName, m_proxyPort);
            }
        }

        /// <summary>
        /// Posts a form to a web API and returns the reply body. An HTTP error status throws a
        /// WebException whose Response carries the JSON error body ({status, errors[0].description}).
        /// </summary>
        internal string PostForm(string url, string postData, string proxyUser, string proxyPwd)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 12000;
            request.Method = "POST";
            CheckProxy(ref request);
            if (request.Proxy != null && !string.IsNullOrEmpty(proxyUser))
            {
                request.Proxy.Credentials = new NetworkCredential(proxyUser, proxyPwd);
            }
            byte[] formData = Encoding.ASCII.GetBytes(postData);
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = formData.Length;
            request.UserAgent = AGENT + App.Version;
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(formData, 0, formData.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private static string Field(string name, string value)
        {
            return System.Web.HttpUtility.UrlEncode(name) + "=" + System.Web.HttpUtility.UrlEncode(value ?? string.Empty);
        }

        /// <summary>The value of a key of a JSON object, as text ("" when absent).</summary>
        private static string JsonText(Dictionary<string, object> data, string key)
        {
            object value = null;
            if (data != null && data.TryGetValue(key, out value) && value != null)
            {
                return value is string ? (string)value : new JavaScriptSerializer().Serialize(value);
            }
            return string.Empty;
        }

        /// <summary>
        /// True when the viewer's stored access token ([AT] ViewerAT) is still accepted by the
        /// server; the token is then handed back.
        /// </summary>
        public bool CheckIfATValid(ref string accessToken)
        {
            string storedToken = ini.Read("ViewerAT", "AT");
            if (string.IsNullOrEmpty(storedToken))
            {
                return false;
            }
            try
            {
                string userName = ini.Read("Username", "DesktopIconClick");
                string reply = PostForm("https://accounts.service.example/rpcnew/api/validateToken",
                    Field("token", storedToken) + "&" + Field("proxy_topic", ini.Read(userName, "AT")), string.Empty, string.Empty);
                Dictionary<string, object> data = new JavaScriptSerializer().DeserializeObject(reply) as Dictionary<string, object>;
                if (JsonText(data, "status") == "OK")
                {
                    accessToken = storedToken;
                    return true;
                }
                RPCSuiteLog.WriteLogFile("CheckIfATValid : token not accepted [" + reply + "]");
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception in CheckIfATValid: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Fetches the account's computer list. output is "SUCCESS", "Error: No hosts found for
        /// user", "Error: removed host", "Error: <server description>" or "NO INTERNET";
        /// hostList and hostListJson receive the reply ({"host_details":[...]}) on success.
        /// </summary>
        public void GetHostList(string accessToken, string userName, string password, ref string output, ref string hostList, ref string hostListJson)
        {
            RequestHostList("https://accounts.service.example/rpcnew/api/hostList", accessToken, userName, ref output, ref hostList, ref hostListJson);
        }

        /// <summary>
        /// The periodic refresh's variant of GetHostList: the same reply, from the endpoint that
        /// also reports the computers removed since the last call.
        /// </summary>
        public void GetNewHostList(string accessToken, string userName, string password, ref string output, ref string hostList, ref string hostListJson)
        {
            RequestHostList("https://accounts.service.example/rpcnew/api/newHostList", accessToken, userName, ref output, ref hostList, ref hostListJson);
        }

        private void RequestHostList(string url, string accessToken, string userName, ref string output, ref string hostList, ref string hostListJson)
        {
            if (string.IsNullOrEmpty(accessToken) || accessToken == "AUTHENTICATION FAILED" || accessToken == "NO INTERNET")
            {
                accessToken = ini.Read("ViewerAT", "AT");
            }
            try
            {
                string postData = Field("token", accessToken) + "&" + Field("proxy_topic", ini.Read(userName, "AT"))
                    + "&" + Field("username", userName) + "&" + Field("id", ini.Read("ID", "General Settings").Trim());
                string reply = PostForm(url, postData, string.Empty, string.Empty);
                Dictionary<string, object> data = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.DeserializeObject(reply) as Dictionary<string, object>;
                if (data == null)
                {
                    output = "Error: " + reply;
                    return;
                }
                if (data.ContainsKey("host_details"))
                {
                    object[] hosts = data["host_details"] as object[];
                    if (hosts == null || hosts.Length == 0)
                    {
                        output = "Error: No hosts found for user";
                        return;
                    }
                    output = "SUCCESS";
                    hostList = reply;
                    hostListJson = reply;
                    // The list is kept as the user's cache file, which the window shows when the
                    // server cannot be reached at the next start.
                    string cacheFile = App.dataPath + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName)) + ".rpc";
                    lock (ObriTo.Common.CommonUtilityFunctions._lockObject)
                    {
                        File.WriteAllText(cacheFile, reply);
                    }
                    return;
                }
                output = "Error: " + ErrorDescription(data);
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                {
                    RPCSuiteLog.WriteLogFile("RequestHostList : no connection, " + ex.Message);
                    output = "NO INTERNET";
                    return;
                }
                try
                {
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        Dictionary<string, object> data = new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
                        output = "Error: " + ErrorDescription(data);
                    }
                }
                catch (Exception exc)
                {
                    RPCSuiteLog.WriteLogFile("RequestHostList : unreadable error reply, " + exc.Message);
                    output = "NO INTERNET";
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception in RequestHostList: " + ex.Message);
                output = "NO INTERNET";
            }
        }

        /// <summary>errors[0].description of an error reply, else its message, else its status.</summary>
        private static string ErrorDescription(Dictionary<string, object> data)
        {
            object errors = null;
            if (data != null && data.TryGetValue("errors", out errors) && errors is object[] && ((object[])errors).Length > 0)
            {
                string description = JsonText(((object[])errors)[0] as Dictionary<string, object>, "description");
                if (!string.IsNullOrEmpty(description))
                {
                    return description;
                }
            }
            string message = JsonText(data, "message");
            return string.IsNullOrEmpty(message) ? JsonText(data, "status") : message;
        }

        /// <summary>
        /// Signs the user in with e-mail and password (or, with no password, with the stored
        /// access token of a remembered login). output is "success" or the server's answer
        /// ("old user", "canceled user", "2fa disabled", ...), or "NO INTERNET". An HTTP error
        /// status is thrown as WebException for the caller to read its JSON body.
        /// </summary>
        public void FetchHostList(string MacID, string userName, string password, ref string output, ref bool isNewUser, ref string hostList, ref string securityKey, string proxyUser, string proxyPwd, bool b2FAEnable, bool bSSOLogin)
        {
            string postData = Field("id", MacID) + "&" + Field("username", userName) + "&" + Field("version", App.Version)
                + "&" + Field("two_fa", b2FAEnable ? "1" : "0");
            if (!string.IsNullOrEmpty(password))
            {
                postData += "&" + Field("password", password);
            }
            else
            {
                postData += "&" + Field("token", ini.Read("ViewerAT", "AT")) + "&" + Field("proxy_topic", ini.Read(userName, "AT"));
            }
            SignIn("https://accounts.service.example/rpcnew/api/login", postData, userName, proxyUser, proxyPwd, ref output, ref isNewUser, ref hostList, ref securityKey);
        }

        /// <summary>
        /// Signs the user in through the account's single sign-on. From the SSO button
        /// (b2FAEnable) the identity provider's page opens in the browser and the server is asked
        /// every two seconds, for up to two minutes, whether the sign-in is complete ("timeout"
        /// after that); at start the stored SSO session is resumed. output as in FetchHostList.
        /// </summary>
        public void FetchHostListWithSSO(string MacID, string userName, ref string output, ref bool isNewUser, ref string hostList, ref string securityKey, string proxyUser, string proxyPwd, bool b2FAEnable, bool bSSOLogin)
        {
            string postData = Field("id", MacID) + "&" + Field("username", userName) + "&" + Field("version", App.Version);
            if (!b2FAEnable)
            {
                postData += "&" + Field("token", ini.Read("ViewerAT", "AT")) + "&" + Field("proxy_topic", ini.Read(userName, "AT"));
                SignIn("https://accounts.service.example/rpcnew/api/ssoLogin", postData, userName, proxyUser, proxyPwd, ref output, ref isNewUser, ref hostList, ref securityKey);
                return;
            }

            string requestId = string.Empty;
            try
            {
                string reply = PostForm("https://accounts.service.example/rpcnew/api/ssoStart", postData, proxyUser, proxyPwd);
                Dictionary<string, object> data = new JavaScriptSerializer().DeserializeObject(reply) as Dictionary<string, object>;
                Dictionary<string, object> message = data != null && data.ContainsKey("message") ? data["message"] as Dictionary<string, object> : null;
                if (JsonText(data, "status") != "OK" || message == null)
                {
                    output = ErrorDescription(data);
                    return;
                }
                requestId = JsonText(message, "request_id");
                System.Diagnostics.Process.Start(JsonText(message, "sso_url"));
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                {
                    output = "NO INTERNET";
                    return;
                }
                throw;
            }

            DateTime giveUp = DateTime.Now.AddMinutes(2);
            while (DateTime.Now < giveUp)
            {
                System.Threading.Thread.Sleep(2000);
                SignIn("https://accounts.service.example/rpcnew/api/ssoStatus", Field("request_id", requestId) + "&" + postData, userName, proxyUser, proxyPwd, ref output, ref isNewUser, ref hostList, ref securityKey);
                if (output.ToLower() != "pending")
                {
                    return;
                }
            }
            output = "timeout";
        }

        /// <summary>
        /// Posts a sign-in and reads its reply: {"status":"OK","message":{"access_token",
        /// "proxy_topic","is_new_user","security_key","host_list"}} stores the tokens in [AT] and
        /// gives "success"; any other reply gives the server's answer text.
        /// </summary>
        private void SignIn(string url, string postData, string userName, string proxyUser, string proxyPwd, ref string output, ref bool isNewUser, ref string hostList, ref string securityKey)
        {
            try
            {
                string reply = PostForm(url, postData, proxyUser, proxyPwd);
                Dictionary<string, object> data = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.DeserializeObject(reply) as Dictionary<string, object>;
                Dictionary<string, object> message = data != null && data.ContainsKey("message") ? data["message"] as Dictionary<string, object> : null;
                if (JsonText(data, "status") == "OK" && message != null)
                {
                    ini.Write("ViewerAT", JsonText(message, "access_token"), "AT");
                    ini.Write(userName, JsonText(message, "proxy_topic"), "AT");
                    isNewUser = JsonText(message, "is_new_user").ToLower() == "true";
                    securityKey = JsonText(message, "security_key");
                    hostList = JsonText(message, "host_list");
                    output = "success";
                }
                else
                {
                    output = ErrorDescription(data);
                }
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                {
                    RPCSuiteLog.WriteLogFile("SignIn : no connection, " + ex.Message);
                    output = "NO INTERNET";
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Sends this computer's Always-ON host details (its token and description) to the
        /// account again, e.g. after a reinstall. result is 1 when the server accepted them, 0
        /// when it refused, -1 when it could not be reached.
        /// </summary>
        public void UpdateHostInfoScript(bool bReinstall, string hostAT, string hostDescription, ref int result)
        {
            try
            {
                string postData = Field("token", hostAT) + "&" + Field("host_name", hostDescription)
                    + "&" + Field("id", ini.Read("ID", "General Settings").Trim()) + "&" + Field("version", App.Version)
                    + "&" + Field("reinstall", bReinstall ? "1" : "0");
                string reply = PostForm("https://web1.viewerservice.example/rpcnew/api/updateHostInfo", postData, string.Empty, string.Empty);
                Dictionary<string, object> data = new JavaScriptSerializer().DeserializeObject(reply) as Dictionary<string, object>;
                result = JsonText(data, "status") == "OK" ? 1 : 0;
                if (result == 0)
                {
                    RPCSuiteLog.WriteLogFile("UpdateHostInfoScript : not accepted [" + reply + "]");
                }
            }
            catch (WebException ex)
            {
                RPCSuiteLog.WriteLogFile("UpdateHostInfoScript : " + ex.Message);
                result = ex.Response == null ? -1 : 0;
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception in UpdateHostInfoScript: " + ex.Message);
                result = -1;
            }
        }

        /// <summary>
        /// Asks for a new viewer access token with the account login (the register call the host
        /// list refresh also makes). The reply is "Success: &lt;token&gt;[:&lt;topic&gt;]"; the token is
        /// saved as [AT] ViewerAT and returned. On failure "" is returned and error holds the
        /// server's text or "NO INTERNET".
        /// </summary>
        public string GetAccessTokenForViewer(string macId, string userName, string password, ref string error)
        {
            error = string.Empty;
            try
            {
                string reply = PostForm("https://www1.viewer-service.example/cgi-bin/v1/register_user_client.cgi",
                    Field("id", macId) + "&" + Field("username", userName) + "&" + Field("password", password), string.Empty, string.Empty);
                int index = reply.IndexOf("Success:");
                if (index == -1)
                {
                    error = reply.Trim();
                    RPCSuiteLog.WriteLogFile("GetAccessTokenForViewer : not accepted [" + error + "]");
                    return string.Empty;
                }
                string rest = reply.Substring(index + "Success:".Length).Trim();
                string token = rest;
                int topicIndex = rest.IndexOf(':');
                if (topicIndex != -1)
                {
                    token = rest.Substring(0, topicIndex).Trim();
                    string topic = rest.Substring(topicIndex + 1).Trim();
                    if (!string.IsNullOrEmpty(topic))
                    {
                        ini.Write(userName, topic, "AT");
                    }
                }
                ini.Write("ViewerAT", token, "AT");
                return token;
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception in GetAccessTokenForViewer: " + ex.Message);
                error = "NO INTERNET";
                return string.Empty;
            }
        }

        /// <summary>
        /// Removes a computer from the account (the context menu's Remove). Returns true when
        /// the server confirms with "Success"; response holds the reply, or the error text.
        /// </summary>
        public bool DeleteHostInfo(string macId, string userName, string password, string hostName, ref string response)
        {
            try
            {
                string postData = Field("id", macId) + "&" + Field("username", userName) + "&" + Field("password", password)
                    + "&" + Field("token", ini.Read("ViewerAT", "AT")) + "&" + Field("host_name", hostName);
                response = PostForm("https://www1.viewer-service.example/cgi-bin/v1/delete_host_info.cgi", postData, string.Empty, string.Empty);
                return response.Contains("Success");
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception in DeleteHostInfo: " + ex.Message);
                response = "Error: " + ex.Message;
                return false;
            }
        }
    }
}
