using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Xml.Linq;

namespace ObriTo.Common
{
    /// <summary>Helpers shared by the parts of the main window.</summary>
    public static class CommonUtilityFunctions
    {
        /// <summary>Guards the host list files in the data folder.</summary>
        public static readonly object _lockObject = new object();

        /// <summary>The program's message box (shared with ObbeZa). Returns true when the user answers Yes/OK.</summary>
        public static bool ShowMsgBox(Window owner, string msg, int type, string title = "")
        {
            return ObbeZa.CommonUtilityFunctions.ShowMsgBox(owner, msg, type, title);
        }

        /// <summary>
        /// The message box with a note line under the message. Note "1" is the note of switching
        /// this computer from Always-ON to One-Time Remote Access; any other value is shown as
        /// given. Returns true when the user answers Yes/OK.
        /// </summary>
        public static bool ShowMsgBoxWithNote(Window owner, string msg, string note, int type, string title = "")
        {
            string noteText = note == "1"
                ? "Always-ON Remote Access can be set up again on this computer at any time."
                : note;
            if (!string.IsNullOrEmpty(noteText))
            {
                msg = msg + System.Environment.NewLine + System.Environment.NewLine + "Note: " + noteText;
            }
            return ShowMsgBox(owner, msg, type, title);
        }

        /// <summary>Settings key and format of the "remind me later" date of the update window.</summary>
        public const string UpdateRemindDateKey = "UpdateRemindDate";
        public const string UpdateRemindDateFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Asks the version service for the latest setup version (a GET whose reply is the dotted
        /// version, as plain text or as a JSON object with a "version" field). Returns "" when the
        /// server cannot be reached or the reply holds no version.
        /// </summary>
        public static string GetRPCVersion(string url)
        {
            string version = string.Empty;
            try
            {
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                request.Method = "GET";
                request.Timeout = 12000;
                using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse())
                using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    string reply = reader.ReadToEnd().Trim();
                    if (reply.StartsWith("{"))
                    {
                        System.Web.Script.Serialization.JavaScriptSerializer js = new System.Web.Script.Serialization.JavaScriptSerializer();
                        System.Collections.Generic.Dictionary<string, object> data = js.DeserializeObject(reply) as System.Collections.Generic.Dictionary<string, object>;
                        object value;
                        if (data != null && data.TryGetValue("version", out value) && value != null)
                        {
                            version = value.ToString().Trim();
                        }
                    }
                    else
                    {
                        version = reply.Trim('"', ' ', '\r', '\n');
                    }
                }
            }
            catch (System.Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ GetRPCVersion [" + ex.Message + "]");
            }
            return version;
        }

        /// <summary>
        /// Reads the "remind me later" date of the update window. Returns true when a date is
        /// stored and has passed (the window may show again); false with the date when it has not
        /// passed yet; false with an empty date when none is stored or it cannot be read.
        /// </summary>
        public static bool ReadDateFromIni(out string date)
        {
            date = string.Empty;
            try
            {
                IniFile ini = new IniFile("RPCSettings.ini");
                date = ini.Read(UpdateRemindDateKey, "General Settings").Trim();
                System.DateTime remindAt;
                if (System.DateTime.TryParseExact(date, UpdateRemindDateFormat, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out remindAt))
                {
                    return System.DateTime.Now >= remindAt;
                }
                date = string.Empty;
            }
            catch (System.Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception @ ReadDateFromIni [" + ex.Message + "]");
                date = string.Empty;
            }
            return false;
        }

        private static readonly object hostDescLock = new object();

        private static string HostDescriptionsPath
        {
            get { return ObbeZa.CommonUtilityFunctions.HostDescriptionsPath; }
        }

        /// <summary>
        /// Reads the saved host keys and Windows credentials of the listed computers: key
        /// "&lt;host&gt;" is the host key, "&lt;host&gt;OSUser" / "&lt;host&gt;OSPass" the Windows login.
        /// The secrets are stored encrypted for the current Windows user.
        /// </summary>
        public static void ReadHostDescriptionsXML(out Dictionary<string, string> hostDescriptions)
        {
            hostDescriptions = new Dictionary<string, string>();
            try
            {
                lock (hostDescLock)
                {
                    if (!File.Exists(HostDescriptionsPath))
                    {
                        return;
                    }
                    foreach (XElement host in XElement.Load(HostDescriptionsPath).Elements("Host"))
                    {
                        string name = (string)host.Attribute("name");
                        if (string.IsNullOrEmpty(name))
                        {
                            continue;
                        }
                        hostDescriptions[name] = Unprotect((string)host.Attribute("key"));
                        hostDescriptions[name + "OSUser"] = Unprotect((string)host.Attribute("osuser"));
                        hostDescriptions[name + "OSPass"] = Unprotect((string)host.Attribute("ospass"));
                    }
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception in ReadHostDescriptionsXML: " + ex.Message);
            }
        }

        /// <summary>
        /// Records a computer with its host key and Windows credentials. An empty value removes
        /// the saved one: AddToHostDescriptionXML(host, "", "", "") wipes what was saved for the
        /// computer (a rejected key must not be loaded again on the retry).
        /// </summary>
        public static void AddToHostDescriptionXML(string hostName, string hostKey, string osUser, string osPass)
        {
            ObbeZa.CommonUtilityFunctions.AddToHostDescriptionXML(hostName, hostKey, osUser, osPass);
        }

        /// <summary>
        /// Forgets a computer's saved host key (type "APC") or its Windows credentials (type "AWL").
        /// </summary>
        public static void DeleteHostDesc(string hostName, string type)
        {
            try
            {
                lock (hostDescLock)
                {
                    if (string.IsNullOrEmpty(hostName) || !File.Exists(HostDescriptionsPath))
                    {
                        return;
                    }
                    XElement root = XElement.Load(HostDescriptionsPath);
                    XElement host = root.Elements("Host").FirstOrDefault(x => (string)x.Attribute("name") == hostName);
                    if (host == null)
                    {
                        return;
                    }
                    if (type == "APC")
                    {
                        host.SetAttributeValue("key", null);
                    }
                    else if (type == "AWL")
                    {
                        host.SetAttributeValue("osuser", null);
                        host.SetAttributeValue("ospass", null);
                    }
                    root.Save(HostDescriptionsPath);
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception in DeleteHostDesc: " + ex.Message);
            }
        }

        private static string Unprotect(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
