/*
 * Builds a form-encoded POST for one e-mail alert about a computer and interprets the server's
 * JSON reply. Each of the six public methods passes a fixed alert type to SendAlert. SendAlert
 * reads the viewer token, the owner name and that owner's proxy topic from the shared settings
 * file. It adds a new name only for renames and posts through ServerCommunicator with the proxy
 * credentials. Success is judged by the reply's status and code fields. Web errors become "status:
 * description" text in webPayLoad, and any other failure is logged and returns false.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace ObriTo.Common
{
    /// <summary>
    /// Asks the account server to send the account's e-mail alert about a computer: added,
    /// removed, renamed, Always-ON access disabled, restarted, uninstalled. Each call returns true
    /// when the server accepted the alert ({"status":"OK","code":200}); webPayLoad then holds the
    /// reply, otherwise the error description (or nothing when no reply came).
    /// </summary>
    public class EmailAlerts
    {
        private const string EmailAlertURL = "https://www.portal.example/api/v1/computer/emailAlert";

        /// <summary>
        /// The token and owner are looked up through this object on each SendAlert call, not kept
        /// in fields.
        /// </summary>
        private readonly IniFile ini = new IniFile("RPCSettings.ini");

        public bool AddComputer(string computerName, ref string webPayLoad)
        {
            return SendAlert("ADD", computerName, string.Empty, ref webPayLoad);
        }

        public bool RemoveComputer(string computerName, ref string webPayLoad)
        {
            return SendAlert("REMOVE", computerName, string.Empty, ref webPayLoad);
        }

        public bool RenameComputer(string computerName, string newComputerName, ref string webPayLoad)
        {
            return SendAlert("RENAME", computerName, newComputerName, ref webPayLoad);
        }

        public bool DisableComputer(string computerName, ref string webPayLoad)
        {
            return SendAlert("DISABLE", computerName, string.Empty, ref webPayLoad);
        }

        public bool RestartComputer(string computerName, ref string webPayLoad)
        {
            return SendAlert("RESTART", computerName, string.Empty, ref webPayLoad);
        }

        public bool UnistallComputer(string computerName, ref string webPayLoad)
        {
            return SendAlert("UNINSTALL", computerName, string.Empty, ref webPayLoad);
        }

        /// <summary>
        /// POSTs the alert with the viewer token and the owner's proxy topic. Without a token
        /// (nobody has logged in on this computer) nothing is sent.
        /// </summary>
        private bool SendAlert(string alertType, string computerName, string newComputerName, ref string webPayLoad)
        {
            // This is cleared first, so a failure before any reply leaves the caller an empty
            // string instead of whatever the ref argument held.
            webPayLoad = string.Empty;
            // The key is ViewerAT in the AT section. An empty value stops the alert here, before
            // any request is built.
            string viewerAT = ini.Read("ViewerAT", "AT");
            if (string.IsNullOrEmpty(viewerAT))
            {
                RPCSuiteLog.WriteLogFile("EmailAlerts : no access token, " + alertType + " alert not sent");
                return false;
            }
            // The owner's user name is also used as a key in the AT section, and the value stored
            // under it is sent as proxy_topic.
            string owner = ini.Read("Username", "DesktopIconClick");
            // Each name and value is URL-encoded separately, then joined with = and &. For
            // example, the computer name "Office PC" goes out as Office+PC.
            string postData = HttpUtility.UrlEncode("token") + "=" + HttpUtility.UrlEncode(viewerAT)
                + "&" + HttpUtility.UrlEncode("proxy_topic") + "=" + HttpUtility.UrlEncode(ini.Read(owner, "AT"))
                + "&" + HttpUtility.UrlEncode("alert_type") + "=" + HttpUtility.UrlEncode(alertType)
                + "&" + HttpUtility.UrlEncode("computer_name") + "=" + HttpUtility.UrlEncode(computerName);
            // Only the rename alert passes a new name. The other five alerts leave this field out
            // of the body instead of sending it empty.
            if (!string.IsNullOrEmpty(newComputerName))
            {
                postData += "&" + HttpUtility.UrlEncode("new_computer_name") + "=" + HttpUtility.UrlEncode(newComputerName);
            }

            ServerCommunicator communicator = new ServerCommunicator();
            try
            {
                string userNameText = string.Empty;
                string passwordText = string.Empty;
                // The proxy credentials are filled into the two locals by ref and passed to
                // PostForm along with the body.
                Utilities.GetProxyCredentials(ref userNameText, ref passwordText);
                webPayLoad = communicator.PostForm(EmailAlertURL, postData, userNameText, passwordText);
                // If the reply parses but is not status OK with code 200, the result is false and
                // webPayLoad keeps the raw reply. If the reply is not valid JSON, the general
                // catch below handles it, and webPayLoad still holds that reply.
                MainObject reply = new JavaScriptSerializer().Deserialize<MainObject>(webPayLoad);
                return reply != null && reply.status == "OK" && reply.code == 200;
            }
            catch (WebException ex)
            {
                // Error replies are {"status":..,"code":..,"errors":[{"description":..}]}.
                try
                {
                    // A WebException with no response, such as a timeout or connection failure,
                    // leaves webPayLoad empty and is only logged.
                    if (ex.Response != null)
                    {
                        using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                        {
                            string responseData = reader.ReadToEnd();
                            // Only the first listed error is kept. For example, status "ERROR"
                            // with description "Invalid token" becomes "ERROR: Invalid token".
                            CalvaBexSuit.RootObject error = new JavaScriptSerializer().Deserialize<CalvaBexSuit.RootObject>(responseData);
                            if (error != null && error.errors != null && error.errors.Count > 0)
                            {
                                webPayLoad = error.status + ": " + error.errors[0].description;
                            }
                            else
                            {
                                webPayLoad = responseData;
                            }
                        }
                    }
                    else
                    {
                        RPCSuiteLog.WriteLogFile("EmailAlerts : " + alertType + " alert, no reply: " + ex.Message);
                    }
                }
                catch (Exception exc)
                {
                    // If the error body cannot be read or parsed, webPayLoad stays empty, because
                    // PostForm never assigned it.
                    RPCSuiteLog.WriteLogFile("EmailAlerts : " + alertType + " alert, unreadable error reply: " + exc.Message);
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("EmailAlerts : " + alertType + " alert failed: " + ex.Message);
            }
            return false;
        }
    }
}
