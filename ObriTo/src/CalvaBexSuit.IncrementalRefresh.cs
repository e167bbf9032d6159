/*
 * Rebuilds the host view from the current user's incremental change file. The JSON in that file is
 * read under the shared data-file lock. Each record in its host_details array becomes one or two
 * display models, filed by host status and by whether the host is this computer. Those models are
 * then merged by MachineID into the viewer's complete list and into the window's OnlineList,
 * InsessionList and OfflineList collections. Parsed records also go to ModifyData on a background
 * thread, which updates the user's .rpc file. The method then rebuilds CompleteHostList, calls
 * UpdateFinalUI with the current search text, and, when notifications are on, shows a toast for
 * each host reported online or offline.
 */
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using ObriTo.Common;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Odbc;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media.Animation;
using WebSocketSharp;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using Label = System.Windows.Controls.Label;
using ListView = System.Windows.Controls.ListView;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Timers.Timer;

namespace ObriTo
{
    public partial class CalvaBexSuit : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Rebuilds the host lists from the &lt;user&gt;.rpc_inc change file, then merges each host
        /// into the complete, online, in-session and offline collections by MachineID. It runs on
        /// the UI thread, because it touches window controls directly.
        /// </summary>
        public void DoRefreshForIncremental()
        {
            // The outer try covers reading, parsing and merging. An exception after some merges
            // have run leaves those merges in place, because no step below is rolled back.
            try
            {
                // These globals are reset before parsing, so a reply that omits this machine or
                // the AWL flag leaves them cleared rather than stale. isRefreshActive marks the
                // refresh for other code and is cleared only at the very end.
                App.AWLAllowed = string.Empty;
                App.isRefreshActive = true;
                // Only the two self-computer branches set this back to true. A reply that lacks
                // this computer, or reports it offline, leaves it false for the rest of the
                // session until the next refresh.
                App.bAllowWindowsLogin = false;
                // Set to true here and not changed again anywhere in this method.
                HandleRequestToBringIntoView = true;
                // Declared outside the host loop and overwritten for each host. It feeds the
                // self-computer comparison, the key and credential lookups, and the
                // ConnectAllowTime entries. After the loop it still holds the last host name read.
                var hostName = string.Empty;
                // Displayed copies (OnlineHost2) of online hosts other than this computer. They
                // are merged first.
                var HostNamesOnlineList = new List<GroupListDataModel>();
                // Displayed copies (InsessionHost2) of in-session hosts other than this computer.
                var HostNamesInSessionList = new List<GroupListDataModel>();
                // This computer when the reply reports it online. It is merged after the offline
                // list and inserted at the front.
                var HostNamesSelfList = new List<GroupListDataModel>();
                // This computer when the reply reports it in session. It is merged last and
                // appended, not inserted at the front.
                var HostNamesSelfInSessionList = new List<GroupListDataModel>();
                var HostNamesInSessionListToast = new List<GroupListDataModel>();
                // Offline hosts, one model each. Every one of them produces an "is Offline." toast
                // message.
                var HostNamesOfflineList = new List<GroupListDataModel>();
                Dictionary<string, string> hostkeyDict;
                // Read once per refresh, before the change file is opened, so every host below
                // takes its saved key and Windows credentials from the same snapshot of
                // descriptions.
                CommonUtilityFunctions.ReadHostDescriptionsXML(out hostkeyDict);
                // Only used to build the data file names. The same INI key is read again below
                // into strUserNameCurr for the self-computer test.
                var myUserName = ini.Read("Username", "DesktopIconClick");
                // File names are keyed by the Base64 of the UTF-8 user name, so a user name with
                // characters that are illegal in paths still maps to a valid file name. Base64
                // output can contain '/' and '+'.
                String Base64Name = Convert.ToBase64String(Encoding.UTF8.GetBytes(myUserName));
                // Holds the raw JSON text of the change file once it has been read under the lock.
                var appDataIncFile = string.Empty;
                // The path is plain concatenation, so App.dataPath must already end with a
                // directory separator. For the user name "ab", the UTF-8 bytes encode to "YWI=",
                // giving dataPath + "YWI=.rpc_inc".
                string filename = App.dataPath + Base64Name + ".rpc_inc";
                // The full host file for the same user. It is not read here, only passed to
                // ModifyData on the background thread after parsing.
                string strRPCFilePath = App.dataPath + Base64Name + ".rpc";
                // The read shares CommonUtilityFunctions._lockObject with other users of the data
                // files, so it does not overlap another write to the .rpc_inc file under that
                // lock. A missing file throws and ends the refresh silently through the outer
                // catch.
                lock (CommonUtilityFunctions._lockObject)
                {
                    // The lock is held only for the read. Deserializing and building the models
                    // happen after it is released.
                    appDataIncFile = File.ReadAllText(filename);
                }
                // strLoginUser and strLoginHost come from the RegSettings section. With the
                // service settings they decide which host record is this computer.
                string strLoginUser = "";
                string strLoginHost = "";
                strLoginUser = ini.Read("Username", "RegSettings");
                strLoginHost = ini.Read("Host Description", "RegSettings");
                // Same INI key as myUserName. It is compared with strLoginUser, so the
                // self-computer branch only runs when the registered user and the current user
                // agree.
                var strUserNameCurr = ini.Read("Username", "DesktopIconClick");

                // JavaScriptSerializer.DeserializeObject turns JSON objects into
                // Dictionary<string, object> and arrays into object[]. Every cast in the parsing
                // below depends on that mapping.
                JavaScriptSerializer jsNew = new JavaScriptSerializer();
                // The default JavaScriptSerializer limit would reject large host lists, so the
                // limit is raised to the maximum.
                jsNew.MaxJsonLength = Int32.MaxValue;
                // The top level must be a JSON object. Its entries enumerate as
                // KeyValuePair<string, object>, which the cast below relies on. A top-level array
                // or null makes the loop throw into the outer catch.
                ICollection hostDetailJSonCollection = jsNew.DeserializeObject(appDataIncFile) as ICollection;
                // Starts as a non-null placeholder. If the reply has no host_details key, the null
                // test below still passes, but hostCount stays 0 and parsing is skipped.
                object hostDetails = new object();

                // Number of entries in the host_details array, or 0 when that key is missing or
                // the array is empty.
                int hostCount = 0;

                // Only host_details and requested_user are acted on. Any other top-level key is
                // read and ignored.
                foreach (var item in hostDetailJSonCollection)
                {
                    // An unboxing cast. It works because the deserialized dictionary enumerates as
                    // KeyValuePair<string, object>.
                    var JSONObject = (System.Collections.Generic.KeyValuePair<string, object>)item;
                    // Key matching is case-insensitive. If a key appears more than once, the last
                    // occurrence wins.
                    if (JSONObject.Key.ToLower() == "host_details")
                    {
                        // Kept as object and cast to object[] again for each host inside the loop.
                        hostDetails = JSONObject.Value;
                        // host_details must deserialize to an object[] (a JSON array). Any other
                        // shape throws here and aborts the whole refresh.
                        hostCount = ((Object[])JSONObject.Value).Length;
                    }
                    else if (JSONObject.Key.ToLower() == "requested_user")
                    {
                        // A JSON null here makes ToString throw. The refresh then ends through the
                        // outer catch, before any list is touched.
                        string reqUser = JSONObject.Value.ToString();
                        // A new IniFile is opened every time a requested_user key is seen. It is
                        // read only to find the current user and that user's AT value.
                        var ApDatainifile = new IniFile("RPCSettings.ini");
                        var strCurrUser = ApDatainifile?.Read("Username", "DesktopIconClick");
                        var ADApiKey = ApDatainifile?.Read(strCurrUser, "AT");
                        // Only user and super-admin sessions check the reply owner. Other roles
                        // accept any requested_user. The comparison is ordinal and ignores
                        // surrounding whitespace only.
                        if (App.IsUser || App.IsSuperAdmin)
                        {
                            // ADApiKey is the value stored under the current user in the AT
                            // section. If that entry cannot be read, Trim throws and the refresh
                            // ends through the outer catch, with no list update.
                            if (string.Compare(reqUser.Trim(), ADApiKey.Trim()) != 0)
                            {
                                // Logged before the early return, so the log is the only trace of
                                // a rejected reply. No list, flag or file is updated for it.
                                RPCSuiteLog.WriteLogFile("Logged in user and broker response user different");
                                // Returning here skips the final line, so App.isRefreshActive
                                // stays true after a reply for another user is rejected.
                                return;
                            }
                        }
                    }
                }

                // When hostCount is 0, parsing is skipped but the merge and the UI rebuild below
                // still run with empty lists. That redraws the current lists without any change.
                if (hostDetails != null && hostCount > 0)
                {
                    // Collects the HostDetail of every host whose try block finishes. It is handed
                    // to a background thread once all hosts are parsed and not touched again here.
                    List<HostDetail> parsedHostDetails = new List<HostDetail>();
                    // Walks the array by index. Each pass recasts hostDetails to object[] and
                    // reads one entry.
                    for (var i = 0; i < hostCount; i++)
                    {
                        // Reset to 0 for each host. That way a host_os value outside "2", "3", "4"
                        // and "6" gets icon index 0, not the previous host's index.
                        int machineOSIcon = 0;
                        // Each host gets its own HostDetail, so every host parsed reaches the
                        // .rpc file with its own values.
                        HostDetail Hostdetails = new HostDetail();
                        // Each required key below is read with TryGetValue and then ToString. A
                        // missing key leaves the out value null, ToString throws, and the host is
                        // dropped from every list and from the .rpc update.
                        try
                        {
                            // Every host is a Dictionary<string, object>. Any failure for one host
                            // (a missing required key, a wrong type) is caught per host, so the
                            // other hosts still load.
                            object HostObj = ((Object[])hostDetails)[i];

                            object hostname;
                            string hstname = string.Empty;
                            ((Dictionary<string, object>)HostObj).TryGetValue("host_name", out hostname);
                            // Assigned before the later required keys are read. If one of those
                            // keys is missing, hostName still holds this host's name, but the host
                            // itself is dropped.
                            hostName = hstname = hostname.ToString();
                            Hostdetails.host_name = hostname.ToString();

                            object username;
                            string user = string.Empty;
                            ((Dictionary<string, object>)HostObj).TryGetValue("username", out username);
                            // The username value becomes UserTopic on every model built for this
                            // host.
                            user = username.ToString();
                            Hostdetails.username = username.ToString();

                            object hostosver;
                            string hostosVer = string.Empty;
                            ((Dictionary<string, object>)HostObj).TryGetValue("host_os_version", out hostosver);
                            // host_os_version is required. It is shown as HostOSDetail and is
                            // separate from host_os, which drives machineOS and the icon.
                            hostosVer = hostosver.ToString();
                            Hostdetails.host_os_version = hostosver.ToString();

                            object ver;
                            string version = string.Empty;
                            ((Dictionary<string, object>)HostObj).TryGetValue("version", out ver);
                            // The version string is kept as it is for HostVersion and for the AWL
                            // check. Only versionNumber is flattened.
                            version = ver.ToString();
                            Hostdetails.version = ver.ToString();
                            // Stays 0 when conversion fails. The sound, rename and end-session
                            // checks are then asked about version 0.
                            int versionNumber = 0;
                            try
                            {
                                // Strips the dots and reads the result as one number, e.g.
                                // "7.6.34" becomes 7634. A non-numeric version leaves
                                // versionNumber at 0, which is what the sound, rename and
                                // end-session checks then receive.
                                versionNumber = Convert.ToInt32(version.Replace(".", ""));
                            }
                            catch (Exception ex)
                            {
                                // The host is kept after this failure. Only the numeric version is
                                // lost, and parsing goes on to machine_id.
                                RPCSuiteLog.WriteLogFile("Couldnot convert version: " + ex.Message);
                            }

                            object machineid;
                            string machine = string.Empty;
                            ((Dictionary<string, object>)HostObj).TryGetValue("machine_id", out machineid);
                            // machine_id is the identity every later step uses: deduplication
                            // inside this reply and replacement in the viewer and status lists.
                            // Two hosts with the same ID collapse into the first one parsed.
                            machine = machineid.ToString();
                            Hostdetails.machine_id = machineid.ToString();

                            object groupInfo;
                            // Stays empty unless group_info is present. The value placed on the
                            // models is groupText, not the raw group_info value.
                            string groupText = string.Empty;

                            try
                            {
                                // A missing group_info leaves groupText empty. A present but empty
                                // or null value becomes "-1". Those two cases stay distinct
                                // downstream.
                                if (((Dictionary<string, object>)HostObj).TryGetValue("group_info", out groupInfo))
                                {
                                    if (string.IsNullOrEmpty(groupInfo?.ToString()))
                                    {
                                        groupText = "-1";
                                    }
                                    else
                                    {
                                        groupText = groupInfo.ToString();
                                    }
                                    // A null group_info throws here. The empty catch keeps the
                                    // host and leaves group_info unset on this host's Hostdetails.
                                    Hostdetails.group_info = groupInfo.ToString();
                                }
                            }
                            catch (Exception)
                            {
                            }

                            object hostos;
                            string hostO = string.Empty;
                            // host_os maps to machineOS and an icon index: "2"→(2,1), "3"→(3,2),
                            // "4"→(4,3), "6"→(6,5). Any other value, including "1", gives (1,0).
                            // Icon index 5 is the one that later hides the file-transfer button.
                            int machineOS = 1;
                            ((Dictionary<string, object>)HostObj).TryGetValue("host_os", out hostos);
                            // Required like the other keys. Its raw value is also stored on
                            // Hostdetails and read untrimmed by the AWL check below.
                            hostO = hostos.ToString();
                            Hostdetails.host_os = hostos.ToString();
                            // Compared after Trim here, but the AWL check compares
                            // Hostdetails.host_os untrimmed. So " 2" gets machineOS 2 here but is
                            // not treated as host_os "2" there.
                            if (hostO.Trim().Equals("2"))
                            {
                                machineOS = 2;
                                machineOSIcon = 1;
                            }
                            else if (hostO.Trim().Equals("3"))
                            {
                                machineOS = 3;
                                machineOSIcon = 2;
                            }
                            else if (hostO.Trim().Equals("4"))
                            {
                                machineOS = 4;
                                machineOSIcon = 3;
                            }
                            else if (hostO.Trim().Equals("6"))
                            {
                                machineOS = 6;
                                machineOSIcon = 5;
                            }

                            object hoststatus;
                            string hostS = string.Empty;

                            ((Dictionary<string, object>)HostObj).TryGetValue("host_status", out hoststatus);
                            // Used trimmed to choose the branch below. Hostdetails keeps the
                            // untrimmed text, which the AWL check compares with "0".
                            hostS = hoststatus.ToString();
                            Hostdetails.host_status = hoststatus.ToString();

                            object wol;
                            string wo = string.Empty;
                            ((Dictionary<string, object>)HostObj).TryGetValue("wol", out wol);
                            // wol is required for every host, not only offline ones. An online
                            // host without it is dropped, although its value is only used in the
                            // offline branch.
                            wo = wol.ToString();
                            Hostdetails.wol = wol.ToString();

                            object block;
                            string blockVal = string.Empty;
                            // For the optional keys (block, host_ip, proxy, flag1, flag3), the
                            // local string stays empty when the key is absent, and the matching
                            // Hostdetails field is set to null.
                            if (((Dictionary<string, object>)HostObj).TryGetValue("block", out block))
                            {
                                // A present but null block value throws here, because ToString is
                                // called without a null check, and the host is dropped.
                                blockVal = block.ToString();
                            }
                            // Assigned outside the if. When the key is absent, block is null, so
                            // the field gets null instead of an empty string.
                            Hostdetails.block = block?.ToString();


                            object ipaddr;
                            string ip = string.Empty;
                            if (((Dictionary<string, object>)HostObj).TryGetValue("host_ip", out ipaddr))
                            {
                                // Becomes HostIPAddress on the online models. The in-session and
                                // offline models do not receive it.
                                ip = ipaddr.ToString();
                            }
                            Hostdetails.host_ip = ipaddr?.ToString();


                            object proxy;
                            string proxyaddr = string.Empty;
                            // Becomes HostProxyAddress on every model. It stays an empty string
                            // when absent.
                            if (((Dictionary<string, object>)HostObj).TryGetValue("proxy", out proxy))
                            {
                                proxyaddr = proxy.ToString();
                            }
                            Hostdetails.proxy = proxy?.ToString();

                            object flag1;
                            string flag1value = string.Empty;
                            // flag1 becomes AllowPasswordChange on the online models. Its value
                            // "1" is what keeps the key buttons visible.
                            if (((Dictionary<string, object>)HostObj).TryGetValue("flag1", out flag1))
                            {
                                flag1value = flag1.ToString();
                            }
                            Hostdetails.flag1 = flag1?.ToString();

                            // flag2 becomes HostPublicIP on the online models.
                            object flag2;
                            string flag2value = string.Empty;
                            // flag2 and flag4 also tolerate a present-but-null value.
                            if (((Dictionary<string, object>)HostObj).TryGetValue("flag2", out flag2))
                            {
                                if (flag2 != null)
                                    flag2value = flag2?.ToString();
                            }
                            Hostdetails.flag2 = flag2?.ToString();

                            object flag3;
                            string AWL = string.Empty;
                            // flag3 is the AWL value. It is placed on each online model as
                            // AllowWindowsLogin and, for this computer, saved to the INI.
                            if (((Dictionary<string, object>)HostObj).TryGetValue("flag3", out flag3))
                            {
                                AWL = flag3.ToString();
                            }
                            Hostdetails.flag3 = flag3?.ToString();

                            // Allow-windows-login (AWL) is taken from flag3 only for enterprise
                            // plans, for host_os 1 or 2, and for a host that is not offline.
                            if (App.UserTypePlanDescription == "enterprise")
                            {
                                // Compares the untrimmed raw host_os. Hosts with icon values 3, 4
                                // and 6 never update AWL.
                                if (Hostdetails.host_os == "1" || Hostdetails.host_os == "2")
                                {
                                    // Any status other than "0", including an unrecognized one,
                                    // lets the AWL check run.
                                    if (Hostdetails.host_status != "0")
                                    {
                                        bool supportAWL = false;
                                        // The version must have at least three numeric parts.
                                        // "7.6" throws an IndexOutOfRangeException and a
                                        // non-numeric part throws a FormatException; both drop
                                        // this host.
                                        int[] minVersion = Hostdetails.version.Split('.').Select(n => Convert.ToInt32(n)).ToArray();
                                        // Minimum versions are 7.6.34 for host_os "1" and 7.6.26
                                        // for host_os "2"; any later 7.x minor (7.7.0, 7.10.1)
                                        // qualifies whatever its build number. Major versions
                                        // other than 7 are never treated as supporting AWL, so
                                        // 8.0.0 does not qualify.
                                        if ((minVersion[0] == 7) && (minVersion[1] > 6))
                                        {
                                            // Any 7.x with a minor version above 6 qualifies
                                            // without looking at the third part, although that
                                            // part must still parse above.
                                            supportAWL = true;
                                        }
                                        else if ((minVersion[0] == 7) && (minVersion[1] == 6))
                                        {
                                            // Both tests run in turn. Only one can match, because
                                            // host_os is either "1" or "2" at this point.
                                            if (Hostdetails.host_os == "1" && minVersion[2] >= 34)
                                            {
                                                supportAWL = true;
                                            }
                                            if (Hostdetails.host_os == "2" && minVersion[2] >= 26)
                                            {
                                                supportAWL = true;
                                            }
                                        }

                                        // Even a qualifying host changes nothing when flag3 is
                                        // absent or empty, so App.AWLAllowed keeps the value left
                                        // by an earlier host or by the reset at the start.
                                        if (supportAWL && !string.IsNullOrEmpty(AWL))
                                        {
                                            // The last qualifying host in the reply sets
                                            // App.AWLAllowed. Only existing enterprise children
                                            // whose AllowWindowsLogin is "0" or "1" are
                                            // overwritten. Other non-empty values are left as they
                                            // are.
                                            App.AWLAllowed = AWL;
                                            // This touches the children of every group in
                                            // Ent_ObsColGrpHostListData, not only entries for this
                                            // host. Every child holding "0" or "1" takes this
                                            // host's AWL value.
                                            Ent_ObsColGrpHostListData.ToList().ForEach(x =>
                                            {
                                                x.Children.ToList().Where(y => !String.IsNullOrEmpty(y.AllowWindowsLogin))?.ToList().ForEach(z =>
                                                {
                                                    if (z.AllowWindowsLogin == "0" || z.AllowWindowsLogin == "1")
                                                    {
                                                        z.AllowWindowsLogin = AWL;
                                                    }
                                                });
                                            });
                                        }
                                    }
                                }
                            }

                            object flag4;
                            string flag4value = string.Empty;
                            // flag4 becomes MachineEthernetID on every model. It is also stored on
                            // Hostdetails as its raw value, or null.
                            if (((Dictionary<string, object>)HostObj).TryGetValue("flag4", out flag4))
                            {
                                if (flag4 != null)
                                {
                                    flag4value = flag4?.ToString();
                                }
                            }
                            Hostdetails.flag4 = flag4?.ToString();

                            object viewer_session_close_time_flag;
                            string viewer_session_close_time = string.Empty;

                            object viewer_last_session_time_flag;
                            string viewer_last_session_time = string.Empty;

                            // If viewer_session_close_time is present but null, ToString throws,
                            // and the empty catch also skips reading viewer_last_session_time.
                            try
                            {
                                // Session times are optional and stay empty when absent. The
                                // formatting helpers below then receive an empty string.
                                if (((Dictionary<string, object>)HostObj).TryGetValue("viewer_session_close_time", out viewer_session_close_time_flag))
                                {
                                    // Both time strings are later passed to GetFormattedDateTime,
                                    // and the last-session string also to
                                    // GetDateFormateForHRATime.
                                    viewer_session_close_time = viewer_session_close_time_flag.ToString();
                                    Hostdetails.viewer_session_close_time = viewer_session_close_time_flag.ToString();

                                }
                                if (((Dictionary<string, object>)HostObj).TryGetValue("viewer_last_session_time", out viewer_last_session_time_flag))
                                {
                                    viewer_last_session_time = viewer_last_session_time_flag.ToString();
                                    Hostdetails.viewer_last_session_time = viewer_last_session_time_flag.ToString();

                                }
                            }
                            catch (Exception ex)
                            {
                            }

                            // host_status is "1" for online, "2" for in session and "0" for
                            // offline. Any other status adds the host to no list.
                            if (hostS.Trim().Equals("1"))
                            {
                                // A host counts as this computer only when the local service type
                                // is 2 or 3, the service has started, the INI login user matches
                                // the current user, and the registered host description equals the
                                // host name (exact and case-sensitive after Trim).
                                if (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
                                {
                                    // Worked example: strLoginHost "PC-1 " and hostName "PC-1"
                                    // match after Trim, but "pc-1" and "PC-1" do not.
                                    if (ini.Read("ServiceStarted", "General Settings").Trim() == "1" && strLoginUser.Trim() == strUserNameCurr.Trim() && strLoginHost.Trim() == hostName.Trim())
                                    {
                                        // Unlike the models for other hosts, this one gets no
                                        // saved host key, no Windows credentials and no
                                        // connectedhost error check.
                                        GroupListDataModel OnlineHost = new GroupListDataModel();
                                        // GetMachineIcon picks the image from the icon index and
                                        // the online status. The in-session and offline branches
                                        // pass their own statuses.
                                        OnlineHost.MachineIcon = GetMachineIcon(machineOSIcon, HostNameType.HostOnline);
                                        OnlineHost.GridBgColour = "#FFFFFF";
                                        OnlineHost.ConnectionStatus = "You’re on this computer!";
                                        OnlineHost.ConnectionStatusColor = CalvaBexSuit.Blue;
                                        OnlineHost.SelfComputerGridHeight = 32;
                                        OnlineHost.MachineNameMargin = new Thickness(64, -20, 0, 0);
                                        // Both capability checks receive the flattened
                                        // versionNumber and machineOS. For example, "7.6.34" on
                                        // host_os "2" is asked about as (7634, 2).
                                        OnlineHost.SupportsIntegratedSound = m_rpcViewer.CheckForSoundSupport(versionNumber, machineOS);
                                        OnlineHost.HostVersion = version;
                                        OnlineHost.UserTopic = user;
                                        OnlineHost.AllowRename = m_rpcViewer.CheckForRenameSupport(versionNumber, machineOS);
                                        // The connection-status text is set but collapsed. It
                                        // still serves as the marker that the sorting step uses to
                                        // find this computer.
                                        OnlineHost.ShowConnectionStatus = Visibility.Collapsed;
                                        OnlineHost.SelfComputer = Visibility.Visible;
                                        // Set whenever this computer appears online or in session.
                                        // It was cleared at the start of the refresh.
                                        App.bAllowWindowsLogin = true;
                                        OnlineHost.MachineName = hostName;
                                        OnlineHost.HostOSDetail = hostosVer;
                                        OnlineHost.IsOnline = true;
                                        // This arrow icon path is the marker the free-user state
                                        // passes filter on, so this computer's entry is included
                                        // in them.
                                        OnlineHost.ArrowIcon = "/Resources/ExpandCollapseIcon/computer-dropdown.png";
                                        OnlineHost.ShowArrowIcon = Visibility.Collapsed;
                                        OnlineHost.MachineStatus = (int)HostNameType.HostOnline;
                                        OnlineHost.MachineID = machine;
                                        OnlineHost.MachineOS = machineOS;
                                        OnlineHost.HostIPAddress = ip;
                                        OnlineHost.BlockMessage = blockVal;
                                        OnlineHost.AllowPasswordChange = flag1value;
                                        OnlineHost.AllowWindowsLogin = AWL;
                                        // groupText distinguishes a missing group_info (empty)
                                        // from an empty or null one ("-1").
                                        OnlineHost.group_info = groupText;
                                        OnlineHost.HostPublicIP = flag2value;
                                        OnlineHost.MachineEthernetID = flag4value;
                                        // Start and end times come from the last-session and
                                        // close-time fields respectively.
                                        OnlineHost.HostLastAccessStartTime = GetFormattedDateTime(viewer_last_session_time);
                                        OnlineHost.HostLastAccessEndTime = GetFormattedDateTime(viewer_session_close_time);
                                        OnlineHost.HostRecentAccessTime = GetDateFormateForHRATime(viewer_last_session_time);
                                        // The self key button needs flag1 "1" and a session that
                                        // is not a free plain user. It is then hidden again for
                                        // team, consumer/soho, consumer and soho plans.
                                        if (flag1value == "1")
                                        {
                                            if (!App.IsUser || !IsFreeUser())
                                            {
                                                OnlineHost.ShowSelfKeyButton = Visibility.Visible;

                                                string myUserName1 = ini.Read("Username", "DesktopIconClick");
                                                // The plan is read from the INI section named after
                                                // the current user. This is separate from
                                                // App.UserTypePlanDescription, which the AWL check
                                                // uses.
                                                string planDesc = ini.Read("plan_desc", myUserName1);
                                                if (planDesc.ToLower() == "team" || planDesc.ToLower() == "consumer/soho" || planDesc.ToLower() == "consumer" || planDesc.ToLower() == "soho")
                                                {
                                                    OnlineHost.ShowSelfKeyButton = Visibility.Collapsed;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            OnlineHost.ShowSelfKeyButton = Visibility.Collapsed;
                                        }

                                        // Saves this computer's AWL state under the current user
                                        // in the AWL section. Any value other than "1" is stored
                                        // as "0".
                                        if (AWL == "1")
                                        {
                                            string myUserName2 = ini.Read("Username", "DesktopIconClick");
                                            ini.Write(myUserName2, "1", "AWL");
                                        }
                                        else
                                        {
                                            string myUserName2 = ini.Read("Username", "DesktopIconClick");
                                            ini.Write(myUserName2, "0", "AWL");
                                        }
                                        // Connect and file transfer are hidden for this computer.
                                        // The line below only changes file transfer from Collapsed
                                        // to Hidden.
                                        OnlineHost.ShowConnectButton = Visibility.Collapsed;
                                        OnlineHost.ShowFTButton = Visibility.Collapsed;
                                        OnlineHost.HostProxyAddress = proxyaddr;
                                        // In WPF, Hidden still reserves layout space while
                                        // Collapsed does not. So for icon index 5 the
                                        // file-transfer slot keeps its width while staying
                                        // invisible.
                                        if (machineOSIcon == 5)
                                        {
                                            OnlineHost.ShowFTButton = Visibility.Hidden;
                                        }
                                        // Self and list entries are deduplicated by MachineID, so
                                        // a host that repeats in the reply keeps its first entry.
                                        if (!HostNamesSelfList.Any(a => a.MachineID == OnlineHost.MachineID))
                                        {
                                            // The self model goes only to HostNamesSelfList. It is
                                            // never added to tempOnlineList or
                                            // HostNamesOnlineList.
                                            HostNamesSelfList.Add(OnlineHost);
                                        }
                                        // Only the tray and sticky-note updates are guarded here.
                                        // An exception is logged with its full text and the host
                                        // is still kept.
                                        try
                                        {
                                            RPCSuiteLog.WriteLogFile("Self Computer - DorefreshForIncremental");
                                            // The tray icon reflects the local service state, not
                                            // host_status. Because this branch already requires
                                            // ServiceStarted "1" and type 2 or 3, it always shows
                                            // online here.
                                            if (notifyIcon != null)
                                            {
                                                if (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
                                                {
                                                    if (ini.Read("ServiceStarted", "General Settings").Trim() == "1")
                                                    {
                                                        notifyIcon.UpdateNotifyIcon((int)HostNameType.HostOnline);
                                                    }
                                                    else
                                                    {
                                                        notifyIcon.UpdateNotifyIcon((int)HostNameType.HostOffline);
                                                    }
                                                }
                                                else
                                                {
                                                    notifyIcon.UpdateNotifyIcon((int)HostNameType.HostOffline);
                                                }
                                            }
                                            else
                                            {
                                                RPCSuiteLog.WriteLogFile("Self Computer (notifyIcon != null) - DorefreshForIncremental");
                                            }
                                            if (stickyNote != null)
                                            {
                                                // Editing in the sticky note is stopped each time
                                                // this computer appears online in a refresh.
                                                stickyNote.StopEditing();
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // The method name in the log text differs in case from
                                            // the method itself, which matters when searching
                                            // logs.
                                            RPCSuiteLog.WriteLogFile("Exception in - DorefreshForIncremental [" + ex.ToString() + "]");
                                        }
                                    }
                                    else
                                    {
                                        // Two separate models are built per online host.
                                        // OnlineHost goes to tempOnlineList and OnlineHost2 goes
                                        // into the merged lists below. They differ in block
                                        // message, state fields and the error check, so changes
                                        // must be applied to both.
                                        GroupListDataModel OnlineHost = new GroupListDataModel();
                                        // The tempOnlineList copy. It gets no BlockMessage and no
                                        // state fields, and it uses the broader connectedhost
                                        // error test below.
                                        OnlineHost.MachineIcon = GetMachineIcon(machineOSIcon, HostNameType.HostOnline);
                                        OnlineHost.GridBgColour = "#FFFFFF";
                                        OnlineHost.MachineName = hostName;
                                        OnlineHost.IsOnline = true;

                                        OnlineHost.SupportsIntegratedSound = m_rpcViewer.CheckForSoundSupport(versionNumber, machineOS);
                                        OnlineHost.HostVersion = version;
                                        OnlineHost.UserTopic = user;
                                        OnlineHost.HostOSDetail = hostosVer;
                                        // AllowRename, like sound support, depends only on
                                        // versionNumber and machineOS.
                                        OnlineHost.AllowRename = m_rpcViewer.CheckForRenameSupport(versionNumber, machineOS);
                                        // A saved host key is filled only when RememberKey is on.
                                        // Keys in hostkeyDict are the host name for the key, and
                                        // the host name plus OSUser or OSPass for stored Windows
                                        // credentials.
                                        if (ini.Read("RememberKey", "Advanced Settings") == "1")
                                        {
                                            // TryGetValue sets this to null on a miss, and the
                                            // IsNullOrEmpty test treats null and empty the same.
                                            string hostKeyValue = string.Empty;
                                            // The Count test skips lookups when no descriptions
                                            // were loaded. A miss leaves HostKey at the model's
                                            // default.
                                            if (hostkeyDict.Count > 0)
                                            {
                                                hostkeyDict.TryGetValue(hostName, out hostKeyValue);
                                                if (!String.IsNullOrEmpty(hostKeyValue))
                                                {
                                                    OnlineHost.HostKey = hostKeyValue;
                                                }
                                            }
                                        }
                                        // Credentials are filled only when SaveWinCred is "1". The
                                        // AWL test below may clear them again.
                                        if (ini.Read("SaveWinCred", "Advanced Settings") == "1")
                                        {
                                            string hostUserName;
                                            String hostPassword;
                                            // Worked example: host "PC-1" looks up "PC-1OSUser"
                                            // and "PC-1OSPass". The name is concatenated without a
                                            // separator.
                                            String usernamevalue = hostName + "OSUser";
                                            String passwordvalue = hostName + "OSPass";
                                            if (hostkeyDict.Count > 0)
                                            {
                                                hostkeyDict.TryGetValue(usernamevalue, out hostUserName);
                                                if (!String.IsNullOrEmpty(hostUserName))
                                                {
                                                    OnlineHost.HostOSUser = hostUserName;

                                                }
                                                hostkeyDict.TryGetValue(passwordvalue, out hostPassword);
                                                if (!String.IsNullOrEmpty(hostPassword))
                                                {
                                                    OnlineHost.HostOSPass = hostPassword;

                                                }
                                            }
                                        }
                                        OnlineHost.ArrowIcon = "/Resources/ExpandCollapseIcon/computer-dropdown.png";
                                        OnlineHost.ShowArrowIcon = Visibility.Collapsed;
                                        OnlineHost.MachineStatus = (int)HostNameType.HostOnline;
                                        OnlineHost.MachineOS = machineOS;
                                        OnlineHost.MachineID = machine;
                                        OnlineHost.HostIPAddress = ip;
                                        OnlineHost.AllowPasswordChange = flag1value;
                                        OnlineHost.GridHeight = 32;
                                        OnlineHost.ErrorHostKey = string.Empty;
                                        OnlineHost.ConnectMachineNameMargiin = new Thickness(30, -30, 0, 10);
                                        OnlineHost.AllowWindowsLogin = AWL;
                                        OnlineHost.group_info = groupText;
                                        OnlineHost.HostPublicIP = flag2value;
                                        OnlineHost.MachineEthernetID = flag4value;
                                        OnlineHost.HostLastAccessStartTime = GetFormattedDateTime(viewer_last_session_time);
                                        OnlineHost.HostLastAccessEndTime = GetFormattedDateTime(viewer_session_close_time);
                                        OnlineHost.HostRecentAccessTime = GetDateFormateForHRATime(viewer_last_session_time);
                                        // When password change (flag1) is not "1", the key button
                                        // is hidden. For non-user sessions the stored APC entry
                                        // for this host is deleted on a background thread, so the
                                        // deletion may finish after the refresh.
                                        if (flag1value != "1")
                                        {
                                            OnlineHost.ShowKeyButton = Visibility.Collapsed;
                                            if (!App.IsUser)
                                            {
                                                // One thread per host, started and not joined. The
                                                // refresh goes on without waiting for the deletion.
                                                new Thread(() =>
                                                {
                                                    var typeString = "APC";
                                                    // The lambda reads OnlineHost.MachineName when the
                                                    // thread runs. The name was set before the thread
                                                    // started and is not changed later in this method.
                                                    CommonUtilityFunctions.DeleteHostDesc(OnlineHost.MachineName, typeString);
                                                }).Start();
                                            }
                                        }
                                        // With AWL not "1", any Windows credentials filled above
                                        // are cleared, and the stored AWL entry is deleted in the
                                        // background. This has to follow the SaveWinCred block, or
                                        // the credentials would be filled back in.
                                        if (AWL != "1")
                                        {
                                            // Cleared even when SaveWinCred just filled them, so
                                            // no stored Windows credentials stay on a host whose
                                            // AWL is not "1".
                                            OnlineHost.HostOSUser = string.Empty;
                                            OnlineHost.HostOSPass = string.Empty;
                                            new Thread(() =>
                                            {
                                                var typeString = "AWL";
                                                CommonUtilityFunctions.DeleteHostDesc(OnlineHost.MachineName, typeString);
                                            }).Start();
                                        }

                                        // Set after the error check so the proxy is present on
                                        // both the normal and the error layout.
                                        OnlineHost.HostProxyAddress = proxyaddr;
                                        // For tempOnlineList, the error shows on every host
                                        // whenever any connectedhost value is recorded.
                                        // OnlineHost2 shows it only for the host whose lowercased,
                                        // trimmed name matches that value.
                                        if (!string.IsNullOrEmpty(ini.Read("connectedhost", "AWL")) && App.showErrorMessage)
                                        {
                                            // The error layout raises GridHeight from 32 to 48 and
                                            // moves the name margin from -30 to -38 to make room
                                            // for the message.
                                            OnlineHost.ErrorHostKey = "Invalid username or password";
                                            OnlineHost.ShowErrorHostKey = Visibility.Visible;
                                            OnlineHost.GridHeight = 48;
                                            OnlineHost.ConnectMachineNameMargiin = new Thickness(30, -38, 0, 10);
                                        }
                                        if (machineOSIcon == 5)
                                        {
                                            OnlineHost.ShowFTButton = Visibility.Hidden;
                                        }

                                        // tempOnlineList is a field and is not cleared in this
                                        // method. A host already in it from an earlier refresh
                                        // keeps its old model, and this one is not added.
                                        if (!tempOnlineList.Any(a => a.MachineID == OnlineHost.MachineID))
                                        {
                                            tempOnlineList.Add(OnlineHost);
                                        }

                                        GroupListDataModel OnlineHost2 = new GroupListDataModel();
                                        // The displayed copy, which is the one merged into the
                                        // lists. It carries BlockMessage and the state fields that
                                        // the tempOnlineList copy lacks.
                                        OnlineHost2.MachineIcon = GetMachineIcon(machineOSIcon, HostNameType.HostOnline);
                                        OnlineHost2.GridBgColour = "#FFFFFF";
                                        OnlineHost2.MachineName = hostName;
                                        OnlineHost2.IsOnline = true;

                                        OnlineHost2.BlockMessage = blockVal;
                                        OnlineHost2.SupportsIntegratedSound = m_rpcViewer.CheckForSoundSupport(versionNumber, machineOS);
                                        OnlineHost2.HostVersion = version;
                                        OnlineHost2.UserTopic = user;
                                        OnlineHost2.HostOSDetail = hostosVer;
                                        OnlineHost2.AllowPasswordChange = flag1value;
                                        OnlineHost2.AllowWindowsLogin = AWL;
                                        OnlineHost2.group_info = groupText;
                                        OnlineHost2.HostPublicIP = flag2value;
                                        OnlineHost2.MachineEthernetID = flag4value;
                                        OnlineHost2.HostLastAccessStartTime = GetFormattedDateTime(viewer_last_session_time);
                                        OnlineHost2.HostLastAccessEndTime = GetFormattedDateTime(viewer_session_close_time);
                                        OnlineHost2.HostRecentAccessTime = GetDateFormateForHRATime(viewer_last_session_time);
                                        // This repeats the APC deletion started for OnlineHost. A
                                        // non-user session therefore starts two background
                                        // deletions for the same host name, and the AWL deletion
                                        // below repeats in the same way.
                                        if (flag1value != "1")
                                        {
                                            OnlineHost2.ShowKeyButton = Visibility.Collapsed;
                                            if (!App.IsUser)
                                            {
                                                new Thread(() =>
                                                {
                                                    var typeString = "APC";
                                                    CommonUtilityFunctions.DeleteHostDesc(OnlineHost2.MachineName, typeString);
                                                }).Start();
                                            }
                                        }
                                        // Unlike the first copy, this one sets AllowRename after
                                        // the key-button test. The resulting values are the same.
                                        OnlineHost2.AllowRename = m_rpcViewer.CheckForRenameSupport(versionNumber, machineOS);
                                        if (ini.Read("RememberKey", "Advanced Settings") == "1")
                                        {
                                            string hostKeyValue = string.Empty;
                                            if (hostkeyDict.Count > 0)
                                            {
                                                hostkeyDict.TryGetValue(hostName, out hostKeyValue);
                                                if (!String.IsNullOrEmpty(hostKeyValue))
                                                {
                                                    OnlineHost2.HostKey = hostKeyValue;
                                                }
                                            }
                                        }
                                        if (ini.Read("SaveWinCred", "Advanced Settings") == "1")
                                        {
                                            string hostUserName = string.Empty;
                                            String hostPassword = string.Empty;
                                            String usernamevalue = hostName + "OSUser";
                                            String passwordvalue = hostName + "OSPass";
                                            if (hostkeyDict.Count > 0)
                                            {
                                                hostkeyDict.TryGetValue(usernamevalue, out hostUserName);
                                                if (!String.IsNullOrEmpty(hostUserName))
                                                {
                                                    OnlineHost2.HostOSUser = hostUserName;
                                                }
                                                hostkeyDict.TryGetValue(passwordvalue, out hostPassword);
                                                if (!String.IsNullOrEmpty(hostPassword))
                                                {
                                                    OnlineHost2.HostOSPass = hostPassword;
                                                }
                                            }
                                        }
                                        if (AWL != "1")
                                        {
                                            OnlineHost2.HostOSUser = string.Empty;
                                            OnlineHost2.HostOSPass = string.Empty;
                                            new Thread(() =>
                                            {
                                                var typeString = "AWL";
                                                CommonUtilityFunctions.DeleteHostDesc(OnlineHost2.MachineName, typeString);
                                            }).Start();
                                        }

                                        OnlineHost2.ArrowIcon = "/Resources/ExpandCollapseIcon/computer-dropdown.png";
                                        OnlineHost2.ShowArrowIcon = Visibility.Collapsed;
                                        OnlineHost2.MachineStatus = (int)HostNameType.HostOnline;
                                        OnlineHost2.MachineOS = machineOS;
                                        OnlineHost2.MachineID = machine;
                                        OnlineHost2.HostIPAddress = ip;
                                        // The state label is collapsed and empty for online hosts.
                                        // For free plain users, the later pass sets DisplayState
                                        // to "Online".
                                        OnlineHost2.ShowState = Visibility.Collapsed;
                                        OnlineHost2.StateColour = "#35ac19";
                                        OnlineHost2.DisplayState = string.Empty;
                                        OnlineHost2.HostProxyAddress = proxyaddr;
                                        OnlineHost2.GridHeight = 32;
                                        OnlineHost2.ErrorHostKey = string.Empty;
                                        OnlineHost2.ConnectMachineNameMargiin = new Thickness(30, -30, 0, 10);
                                        // Read separately for each online host. An empty stored
                                        // value can never equal a non-empty lowercase host name.
                                        string err = ini.Read("connectedhost", "AWL");
                                        // The stored connectedhost value must already be lowercase
                                        // and trimmed for this match to hit.
                                        if (App.showErrorMessage && err == OnlineHost2.MachineName.ToLower().Trim())
                                        {
                                            OnlineHost2.ErrorHostKey = "Invalid username or password";
                                            OnlineHost2.ShowErrorHostKey = Visibility.Visible;
                                            OnlineHost2.GridHeight = 48;
                                            OnlineHost2.ConnectMachineNameMargiin = new Thickness(30, -38, 0, 10);
                                        }
                                        if (machineOSIcon == 5)
                                        {
                                            OnlineHost2.ShowFTButton = Visibility.Hidden;
                                        }

                                        // Deduplication here keeps the first model for a repeated
                                        // MachineID, so a later duplicate in the same reply is
                                        // ignored.
                                        if (!HostNamesOnlineList.Any(a => a.MachineID == OnlineHost2.MachineID))
                                        {
                                            HostNamesOnlineList.Add(OnlineHost2);
                                        }
                                    }
                                }
                                else
                                {
                                    // Reached when the service type is neither 2 nor 3. No host
                                    // can be this computer in that case, so every online host gets
                                    // the ordinary pair of models.
                                    GroupListDataModel OnlineHost = new GroupListDataModel();
                                    OnlineHost.MachineIcon = GetMachineIcon(machineOSIcon, HostNameType.HostOnline);
                                    OnlineHost.GridBgColour = "#FFFFFF";
                                    OnlineHost.MachineName = hostName;
                                    OnlineHost.IsOnline = true;

                                    OnlineHost.SupportsIntegratedSound = m_rpcViewer.CheckForSoundSupport(versionNumber, machineOS);
                                    OnlineHost.HostVersion = version;
                                    OnlineHost.UserTopic = user;
                                    OnlineHost.HostOSDetail = hostosVer;
                                    OnlineHost.AllowRename = m_rpcViewer.CheckForRenameSupport(versionNumber, machineOS);
                                    // Same saved-key lookup as in the inner branch. Hosts with the
                                    // same name share one saved key, because hostkeyDict is keyed
                                    // by name, not MachineID.
                                    if (ini.Read("RememberKey", "Advanced Settings") == "1")
                                    {
                                        string hostKeyValue = string.Empty;
                                        if (hostkeyDict.Count > 0)
                                        {
                                            hostkeyDict.TryGetValue(hostName, out hostKeyValue);
                                            if (!String.IsNullOrEmpty(hostKeyValue))
                                            {
                                                OnlineHost.HostKey = hostKeyValue;
                                            }
                                        }
                                    }
                                    if (ini.Read("SaveWinCred", "Advanced Settings") == "1")
                                    {
                                        string hostUserName;
                                        String hostPassword;
                                        String usernamevalue = hostName + "OSUser";
                                        String passwordvalue = hostName + "OSPass";
                                        if (hostkeyDict.Count > 0)
                                        {
                                            hostkeyDict.TryGetValue(usernamevalue, out hostUserName);
                                            if (!String.IsNullOrEmpty(hostUserName))
                                            {
                                                OnlineHost.HostOSUser = hostUserName;

                                            }
                                            hostkeyDict.TryGetValue(passwordvalue, out hostPassword);
                                            if (!String.IsNullOrEmpty(hostPassword))
                                            {
                                                OnlineHost.HostOSPass = hostPassword;

                                            }
                                        }
                                    }
                                    OnlineHost.ArrowIcon = "/Resources/ExpandCollapseIcon/computer-dropdown.png";
                                    OnlineHost.ShowArrowIcon = Visibility.Collapsed;
                                    OnlineHost.MachineStatus = (int)HostNameType.HostOnline;
                                    OnlineHost.MachineOS = machineOS;
                                    OnlineHost.MachineID = machine;
                                    OnlineHost.HostIPAddress = ip;
                                    OnlineHost.AllowPasswordChange = flag1value;
                                    OnlineHost.GridHeight = 32;
                                    OnlineHost.ErrorHostKey = string.Empty;
                                    OnlineHost.ConnectMachineNameMargiin = new Thickness(30, -30, 0, 10);
                                    OnlineHost.AllowWindowsLogin = AWL;
                                    OnlineHost.group_info = groupText;
                                    OnlineHost.HostPublicIP = flag2value;
                                    OnlineHost.MachineEthernetID = flag4value;
                                    OnlineHost.HostLastAccessStartTime = GetFormattedDateTime(viewer_last_session_time);
                                    OnlineHost.HostLastAccessEndTime = GetFormattedDateTime(viewer_session_close_time);
                                    OnlineHost.HostRecentAccessTime = GetDateFormateForHRATime(viewer_last_session_time);
                                    if (flag1value != "1")
                                    {
                                        OnlineHost.ShowKeyButton = Visibility.Collapsed;
                                        if (!App.IsUser)
                                        {
                                            new Thread(() =>
                                            {
                                                var typeString = "APC";
                                                CommonUtilityFunctions.DeleteHostDesc(OnlineHost.MachineName, typeString);
                                            }).Start();
                                        }
                                    }
                                    if (AWL != "1")
                                    {
                                        OnlineHost.HostOSUser = string.Empty;
                                        OnlineHost.HostOSPass = string.Empty;

                                        new Thread(() =>
                                        {
                                            var typeString = "AWL";
                                            CommonUtilityFunctions.DeleteHostDesc(OnlineHost.MachineName, typeString);
                                        }).Start();
                                    }

                                    OnlineHost.HostProxyAddress = proxyaddr;
                                    // The broad error test again: any recorded connectedhost marks
                                    // every host in tempOnlineList while App.showErrorMessage is
                                    // set.
                                    if (!string.IsNullOrEmpty(ini.Read("connectedhost", "AWL")) && App.showErrorMessage)
                                    {
                                        OnlineHost.ErrorHostKey = "Invalid username or password";
                                        OnlineHost.ShowErrorHostKey = Visibility.Visible;
                                        OnlineHost.GridHeight = 48;
                                        OnlineHost.ConnectMachineNameMargiin = new Thickness(30, -38, 0, 10);
                                    }
                                    if (machineOSIcon == 5)
                                    {
                                        OnlineHost.ShowFTButton = Visibility.Hidden;
                                    }

                                    // Added only when tempOnlineList has no entry with this
                                    // MachineID, so it never replaces an older entry.
                                    if (!tempOnlineList.Any(a => a.MachineID == OnlineHost.MachineID))
                                    {
                                        tempOnlineList.Add(OnlineHost);
                                    }

                                    // Displayed copy for the outer else branch. It matches the
                                    // inner branch's OnlineHost2 field for field.
                                    GroupListDataModel OnlineHost2 = new GroupListDataModel();
                                    OnlineHost2.MachineIcon = GetMachineIcon(machineOSIcon, HostNameType.HostOnline);
                                    OnlineHost2.GridBgColour = "#FFFFFF";
                                    OnlineHost2.MachineName = hostName;
                                    OnlineHost2.IsOnline = true;

                                    OnlineHost2.BlockMessage = blockVal;
                                    OnlineHost2.SupportsIntegratedSound = m_rpcViewer.CheckForSoundSupport(versionNumber, machineOS);
                                    OnlineHost2.HostVersion = version;
                                    OnlineHost2.UserTopic = user;
                                    OnlineHost2.HostOSDetail = hostosVer;
                                    OnlineHost2.AllowPasswordChange = flag1value;
                                    OnlineHost2.AllowWindowsLogin = AWL;
                                    OnlineHost2.group_info = groupText;
                                    OnlineHost2.HostPublicIP = flag2value;
                                    OnlineHost2.MachineEthernetID = flag4value;
                                    OnlineHost2.HostLastAccessStartTime = GetFormattedDateTime(viewer_last_session_time);
                                    OnlineHost2.HostLastAccessEndTime = GetFormattedDateTime(viewer_session_close_time);
                                    OnlineHost2.HostRecentAccessTime = GetDateFormateForHRATime(viewer_last_session_time);
                                    if (flag1value != "1")
                                    {
                                        OnlineHost2.ShowKeyButton = Visibility.Collapsed;
                                        if (!App.IsUser)
                                        {
                                            new Thread(() =>
                                            {
                                                var typeString = "APC";
                                                CommonUtilityFunctions.DeleteHostDesc(OnlineHost2.MachineName, typeString);
                                            }).Start();
                                        }
                                    }
                                    OnlineHost2.AllowRename = m_rpcViewer.CheckForRenameSupport(versionNumber, machineOS);
                                    if (ini.Read("RememberKey", "Advanced Settings") == "1")
                                    {
                                        string hostKeyValue = string.Empty;
                                        if (hostkeyDict.Count > 0)
                                        {
                                            hostkeyDict.TryGetValue(hostName, out hostKeyValue);
                                            if (!String.IsNullOrEmpty(hostKeyValue))
                                            {
                                                OnlineHost2.HostKey = hostKeyValue;
                                            }
                                        }
                                    }
                                    if (ini.Read("SaveWinCred", "Advanced Settings") == "1")
                                    {
                                        string hostUserName = string.Empty;
                                        String hostPassword = string.Empty;
                                        String usernamevalue = hostName + "OSUser";
                                        String passwordvalue = hostName + "OSPass";
                                        if (hostkeyDict.Count > 0)
                                        {
                                            hostkeyDict.TryGetValue(usernamevalue, out hostUserName);
                                            if (!String.IsNullOrEmpty(hostUserName))
                                            {
                                                OnlineHost2.HostOSUser = hostUserName;
                                            }
                                            hostkeyDict.TryGetValue(passwordvalue, out hostPassword);
                                            if (!String.IsNullOrEmpty(hostPassword))
                                            {
                                                OnlineHost2.HostOSPass = hostPassword;
                                            }
                                        }
                                    }
                                    // The credential clearing again follows the SaveWinCred block,
                                    // so a host whose AWL is not "1" ends up with empty Windows
                                    // credentials.
                                    if (AWL != "1")
                                    {
                                        OnlineHost2.HostOSUser = string.Empty;
                                        OnlineHost2.HostOSPass = string.Empty;

                                        new Thread(() =>
                                        {
                                            var typeString = "AWL";
                                            CommonUtilityFunctions.DeleteHostDesc(OnlineHost2.MachineName, typeString);
                                        }).Start();
                                    }

                                    OnlineHost2.ArrowIcon = "/Resources/ExpandCollapseIcon/computer-dropdown.png";
                                    OnlineHost2.ShowArrowIcon = Visibility.Collapsed;
                                    OnlineHost2.MachineStatus = (int)HostNameType.HostOnline;
                                    OnlineHost2.MachineOS = machineOS;
                                    OnlineHost2.MachineID = machine;
                                    OnlineHost2.HostIPAddress = ip;
                                    OnlineHost2.ShowState = Visibility.Collapsed;
                                    OnlineHost2.StateColour = "#35ac19";
                                    OnlineHost2.DisplayState = string.Empty;
                                    OnlineHost2.HostProxyAddress = proxyaddr;
                                    OnlineHost2.GridHeight = 32;
                                    OnlineHost2.ErrorHostKey = string.Empty;
                                    OnlineHost2.ConnectMachineNameMargiin = new Thickness(30, -30, 0, 10);
                                    // Same exact-match test as err above. The stored value must
                                    // already be lowercase and trimmed to match.
                                    var err1 = ini.Read("connectedhost", "AWL");
                                    if (App.showErrorMessage && err1 == OnlineHost2.MachineName.ToLower().Trim())
                                    {
                                        OnlineHost2.ErrorHostKey = "Invalid username or password";
                                        OnlineHost2.ShowErrorHostKey = Visibility.Visible;
                                        OnlineHost2.GridHeight = 48;
                                        OnlineHost2.ConnectMachineNameMargiin = new Thickness(30, -38, 0, 10);
                                    }
                                    if (machineOSIcon == 5)
                                    {
                                        OnlineHost2.ShowFTButton = Visibility.Hidden;
                                    }

                                    // This is the list merged into the window collections. The
                                    // tempOnlineList copy above is not merged in this method.
                                    if (!HostNamesOnlineList.Any(a => a.MachineID == OnlineHost2.MachineID))
                                    {
                                        HostNamesOnlineList.Add(OnlineHost2);
                                    }
                                }
                            }
                            else if (hostS.Trim().Equals("2"))
                            {
                                // The same self-computer test as for online hosts, now for
                                // host_status "2".
                                if (ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3")
                                {
                                    if (ini.Read("ServiceStarted", "General Settings").Trim() == "1" && strLoginUser.Trim() == strUserNameCurr.Trim() && strLoginHost.Trim() == hostName.Trim())
                                    {
                                        // This computer in session: no End Session button, no key
                                        // or credential fields, and no ArrowIcon. The free-user
                                        // state passes therefore skip this entry.
                                        GroupListDataModel InsessionHost = new GroupListDataModel();
                                        InsessionHost.MachineIcon = GetMachineIcon(machineOSIcon, HostNameType.HostInSession);
                                        InsessionHost.GridBgColour = "#FFFFFF";
                                        InsessionHost.ConnectionStatus = "You’re on this computer!";
                                        InsessionHost.ConnectionStatusColor = CalvaBexSuit.Blue;
                                        InsessionHost.SelfComputerGridHeight = 32;
                                        InsessionHost.MachineNameMargin = new Thickness(64, -20, 0, 0);
                                        InsessionHost.ShowConnectionStatus = Visibility.Collapsed;
                                        InsessionHost.SelfComputer = Visibility.Visible;
                                        // Set for the in-session self entry too, so AWL login
                                        // stays allowed while this computer is in a session.
                                        App.bAllowWindowsLogin = true;
                                        InsessionHost.SupportsIntegratedSound = m_rpcViewer.CheckForSoundSupport(versionNumber, machineOS);
                                        InsessionHost.HostVersion = version;
                                        InsessionHost.HostOSDetail = hostosVer;
                                        InsessionHost.UserTopic = user;
                                        InsessionHost.MachineName = hostName;
                                        // In-session hosts are marked IsOnline false, the same as
                                        // offline hosts. MachineStatus is what tells them apart.
                                        InsessionHost.IsOnline = false;
                                        InsessionHost.ShowArrowIcon = Visibility.Collapsed;
                                        InsessionHost.MachineStatus = (int)HostNameType.HostInSession;
                                        InsessionHost.MachineID = machine;
                                        InsessionHost.MachineOS = machineOS;
                                        InsessionHost.BlockMessage = blockVal;
                                        InsessionHost.HostProxyAddress = proxyaddr;
                                        InsessionHost.MachineEthernetID = flag4value;
                                        InsessionHost.group_info = groupText;
                                        InsessionHost.HostLastAccessStartTime = GetFormattedDateTime(viewer_last_session_time);
                                        InsessionHost.HostLastAccessEndTime = GetFormattedDateTime(viewer_session_close_time);
                                        InsessionHost.HostRecentAccessTime = GetDateFormateForHRATime(viewer_last_session_time);
                                        InsessionHost.ShowConnectButton = Visibility.Collapsed;
                                        InsessionHost.ShowFTButton = Visibility.Collapsed;
                                        if (machineOSIcon == 5)
                                        {
                                            InsessionHost.ShowFTButton = Visibility.Hidden;
                                        }

                                        if (!HostNamesSelfInSessionList.Any(a => a.MachineID == InsessionHost.MachineID))
                                        {
                                            // Merged last of all, after HostNamesSelfList, and
                                            // appended rather than inserted at the front.
                                            HostNamesSelfInSessionList.Add(InsessionHost);
                                        }
                                        // A host in session clears any ConnectAllowTime saved
                                        // under its name, so a stale allowance is not reused.
                                        if (!String.IsNullOrEmpty(ini.Read("ConnectAllowTime", hostName)))
                                        {
                                            ini.Write("ConnectAllowTime", string.Empty, hostName);
                                        }
                                    }
                                    else
                                    {
                                        // The toast copy of an in-session host. It is built and
                                        // collected, but only InsessionHost2 reaches the displayed
                                        // lists.
                                        GroupListDataModel InsessionHost = new GroupListDataModel();
                                        // ConnectAllowTime is cleared before the model is built.
                                        // The write happens even if this host later throws and is
                                        // dropped.
                                        if (!String.IsNullOrEmpty(ini.Read("ConnectAllowTime", hostName)))
                                        {
                                            ini.Write("ConnectAllowTime", string.Empty, hostName);
                                        }
                                        InsessionHost.MachineIcon = GetMachineIcon(machineOSIcon, HostNameType.HostInSession);
                                        InsessionHost.GridBgColour = "#FFFFFF";
                                        InsessionHost.MachineName = hostName;
                                        InsessionHost.IsOnline = false;
                                        InsessionHost.EndSessionIcon = "/Resources/endsession.png";
                                        InsessionHost.ArrowToolTip = "End Session";
                                        // Whether End Session is offered depends on versionNumber.
                                        // A version that failed to convert is checked as 0.
                                        InsessionHost.ShowEndSession = m_rpcViewer.CheckForEndSession(versionNumber, machineOS);
                                        InsessionHost.HostVersion = version;
                                        InsessionHost.UserTopic = user;
                                        InsessionHost.MachineStatus = (int)HostNameType.HostInSession;
                                        InsessionHost.HostOSDetail = hostosVer;
                                        InsessionHost.SupportsIntegratedSound = m_rpcViewer.CheckForSoundSupport(versionNumber, machineOS);
                                        InsessionHost.MachineOS = machineOS;
                                        InsessionHost.MachineID = machine;
                                        InsessionHost.MachineEthernetID = flag4value;
                                        InsessionHost.HostProxyAddress = proxyaddr;
                                        InsessionHost.group_info = groupText;
                                        InsessionHost.HostLastAccessStartTime = GetFormattedDateTime(viewer_last_session_time);
                                        InsessionHost.HostLastAccessEndTime = GetFormattedDateTime(viewer_session_close_time);
                                        InsessionHost.HostRecentAccessTime = GetDateFormateForHRATime(viewer_last_session_time);
                                        // The toast-list copy is collected separately from the
                                        // displayed copy. HostNamesInSessionListToast is not read
                                        // again in this method.
                                        if (!HostNamesInSessionListToast.Any(a => a.MachineID == InsessionHost.MachineID))
                                        {
                                            HostNamesInSessionListToast.Add(InsessionHost);
                                        }

                                        // The displayed copy. DisplayState "In Session" and the
                                        // blue StateColour are set here, and ShowState stays
                                        // collapsed.
                                        GroupListDataModel InsessionHost2 = new GroupListDataModel();
                                        InsessionHost2.MachineIcon = GetMachineIcon(machineOSIcon, HostNameType.HostInSession);
                                        InsessionHost2.GridBgColour = "#FFFFFF";
                                        InsessionHost2.MachineName = hostName;
                                        InsessionHost2.IsOnline = false;
                                        InsessionHost2.EndSessionIcon = "/Resources/endsession.png";
                                        InsessionHost2.ArrowToolTip = "End Session";
                                        // The same end-session check as the toast copy, so both
                                        // copies agree on ShowEndSession.
                                        InsessionHost2.ShowEndSession = m_rpcViewer.CheckForEndSession(versionNumber, machineOS);
                                        InsessionHost2.MachineStatus = (int)HostNameType.HostInSession;
                                        InsessionHost2.HostOSDetail = hostosVer;
                                        InsessionHost2.SupportsIntegratedSound = m_rpcViewer.CheckForSoundSupport(versionNumber, machineOS);
                                        InsessionHost2.HostVersion = version;
                                        InsessionHost2.UserTopic = user;
                                        InsessionHost2.MachineOS = machineOS;
                                        InsessionHost2.MachineID = machine;
                                        InsessionHost2.MachineEthernetID = flag4value;
                                        InsessionHost2.ShowState = Visibility.Collapsed;
                                        InsessionHost2.StateColour = "#3b90c8";
                                        InsessionHost2.DisplayState = "In Session";
                                        InsessionHost2.HostProxyAddress = proxyaddr;
                                        InsessionHost2.group_info = groupText;
                                        InsessionHost2.HostLastAccessStartTime = GetFormattedDateTime(viewer_last_session_time);
                                        InsessionHost2.HostLastAccessEndTime = GetFormattedDateTime(viewer_session_close_time);
                                        InsessionHost2.HostRecentAccessTime = GetDateFormateForHRATime(viewer_last_session_time);
                                        // Connect and file transfer are hidden for in-session
                                        // hosts, as for this computer.
                                        InsessionHost2.ShowConnectButton = Visibility.Collapsed;
                                        InsessionHost2.ShowFTButton = Visibility.Collapsed;
                                        InsessionHost2.BlockMessage = blockVal;
                                        if (machineOSIcon == 5)
                                        {
                                            InsessionHost2.ShowFTButton = Visibility.Hidden;
                                        }

                                        // A repeated MachineID keeps its first in-session model.
                                        if (!HostNamesInSessionList.Any(a => a.MachineID == InsessionHost2.MachineID))
                                        {
                                            HostNamesInSessionList.Add(InsessionHost2);
                                        }
                                    }
                                }
                                else
                                {
                                    // Outer else for in-session hosts when the service type is
                                    // neither 2 nor 3. It matches the inner else branch.
                                    GroupListDataModel InsessionHost = new GroupListDataModel();
                                    if (!String.IsNullOrEmpty(ini.Read("ConnectAllowTime", hostName)))
                                    {
                                        ini.Write("ConnectAllowTime", string.Empty, hostName);
                                    }
                                    InsessionHost.MachineIcon = GetMachineIcon(machineOSIcon, HostNameType.HostInSession);
                                    InsessionHost.GridBgColour = "#FFFFFF";
                                    InsessionHost.MachineName = hostName;
                                    InsessionHost.IsOnline = false;
                                    InsessionHost.EndSessionIcon = "/Resources/endsession.png";
                                    InsessionHost.ArrowToolTip = "End Session";
                                    InsessionHost.ShowEndSession = m_rpcViewer.CheckForEndSession(versionNumber, machineOS);
                                    InsessionHost.HostVersion = version;
                                    InsessionHost.UserTopic = user;
                                    InsessionHost.MachineStatus = (int)HostNameType.HostInSession;
                                    InsessionHost.HostOSDetail = hostosVer;
                                    InsessionHost.SupportsIntegratedSound = m_rpcViewer.CheckForSoundSupport(versionNumber, machineOS);
                                    InsessionHost.MachineOS = machineOS;
                                    InsessionHost.MachineID = machine;
                                    InsessionHost.MachineEthernetID = flag4value;
                                    InsessionHost.HostProxyAddress = proxyaddr;
                                    InsessionHost.group_info = groupText;
                                    InsessionHost.HostLastAccessStartTime = GetFormattedDateTime(viewer_last_session_time);
                                    InsessionHost.HostLastAccessEndTime = GetFormattedDateTime(viewer_session_close_time);
                                    InsessionHost.HostRecentAccessTime = GetDateFormateForHRATime(viewer_last_session_time);
                                    if (!HostNamesInSessionListToast.Any(a => a.MachineID == InsessionHost.MachineID))
                                    {
                                        HostNamesInSessionListToast.Add(InsessionHost);
                                    }

                                    GroupListDataModel InsessionHost2 = new GroupListDataModel();
                                    InsessionHost2.MachineIcon = GetMachineIcon(machineOSIcon, HostNameType.HostInSession);
                                    InsessionHost2.GridBgColour = "#FFFFFF";
                                    InsessionHost2.MachineName = hostName;
                                    InsessionHost2.IsOnline = false;
                                    InsessionHost2.EndSessionIcon = "/Resources/endsession.png";
                                    InsessionHost2.ArrowToolTip = "End Session";
                                    InsessionHost2.ShowEndSession = m_rpcViewer.CheckForEndSession(versionNumber, machineOS);
                                    InsessionHost2.MachineStatus = (int)HostNameType.HostInSession;
                                    InsessionHost2.HostOSDetail = hostosVer;
                                    InsessionHost2.SupportsIntegratedSound = m_rpcViewer.CheckForSoundSupport(versionNumber, machineOS);
                                    InsessionHost2.HostVersion = version;
                                    InsessionHost2.UserTopic = user;
                                    InsessionHost2.MachineOS = machineOS;
                                    InsessionHost2.MachineID = machine;
                                    InsessionHost2.MachineEthernetID = flag4value;
                                    InsessionHost2.ShowState = Visibility.Collapsed;
                                    InsessionHost2.StateColour = "#3b90c8";
                                    InsessionHost2.DisplayState = "In Session";
                                    InsessionHost2.HostProxyAddress = proxyaddr;
                                    InsessionHost2.group_info = groupText;
                                    InsessionHost2.HostLastAccessStartTime = GetFormattedDateTime(viewer_last_session_time);
                                    InsessionHost2.HostLastAccessEndTime = GetFormattedDateTime(viewer_session_close_time);
                                    InsessionHost2.HostRecentAccessTime = GetDateFormateForHRATime(viewer_last_session_time);
                                    InsessionHost2.ShowConnectButton = Visibility.Collapsed;
                                    InsessionHost2.ShowFTButton = Visibility.Collapsed;
                                    InsessionHost2.BlockMessage = blockVal;
                                    if (machineOSIcon == 5)
                                    {
                                        InsessionHost2.ShowFTButton = Visibility.Hidden;
                                    }

                                    // Merged into InsessionList and ComleteListViewer by
                                    // MachineID, replacing any older entry for the host.
                                    if (!HostNamesInSessionList.Any(a => a.MachineID == InsessionHost2.MachineID))
                                    {
                                        HostNamesInSessionList.Add(InsessionHost2);
                                    }
                                }
                            }
                            else if (hostS.Trim().Equals("0"))
                            {
                                // Offline models carry no sound, rename, key or credential fields.
                                // HDColour greys out the host description.
                                GroupListDataModel OfflineHost = new GroupListDataModel();
                                OfflineHost.MachineIcon = GetMachineIcon(machineOSIcon, HostNameType.HostOffline);
                                OfflineHost.GridBgColour = "#FFFFFF";
                                OfflineHost.IsOnline = false;
                                OfflineHost.MachineName = hostName;
                                OfflineHost.ShowArrowIcon = Visibility.Collapsed;
                                OfflineHost.HostVersion = version;
                                OfflineHost.UserTopic = user;
                                OfflineHost.MachineStatus = (int)HostNameType.HostOffline;
                                OfflineHost.HostOSDetail = hostosVer;
                                OfflineHost.MachineID = machine;
                                OfflineHost.MachineEthernetID = flag4value;
                                OfflineHost.MachineOS = machineOS;
                                // Grey is set only on offline models. Online and in-session models
                                // leave HDColour at its default.
                                OfflineHost.HDColour = "#8a8a8a";
                                OfflineHost.HostProxyAddress = proxyaddr;
                                OfflineHost.BlockMessage = blockVal;
                                OfflineHost.ShowConnectButton = Visibility.Collapsed;
                                OfflineHost.ShowFTButton = Visibility.Collapsed;
                                OfflineHost.group_info = groupText;
                                OfflineHost.HostLastAccessStartTime = GetFormattedDateTime(viewer_last_session_time);
                                OfflineHost.HostLastAccessEndTime = GetFormattedDateTime(viewer_session_close_time);
                                OfflineHost.HostRecentAccessTime = GetDateFormateForHRATime(viewer_last_session_time);
                                // Wake-on-LAN is offered only when wol is non-blank. The raw
                                // string is kept as it is.
                                if (!String.IsNullOrEmpty(wo.Trim()))
                                {
                                    OfflineHost.WOLEnabled = Visibility.Visible;
                                    // The raw wol string is stored untrimmed, even though the test
                                    // above trims it.
                                    OfflineHost.WOLString = wo;
                                }
                                if (machineOSIcon == 5)
                                {
                                    OfflineHost.ShowFTButton = Visibility.Hidden;
                                }

                                if (!HostNamesOfflineList.Any(a => a.MachineID == OfflineHost.MachineID))
                                {
                                    // A repeated MachineID keeps the first offline model. Every
                                    // kept model later raises one "is Offline." message.
                                    HostNamesOfflineList.Add(OfflineHost);
                                }
                            }
                            // Reached after any status branch, including an unrecognized status
                            // that adds the host to no list. Such a host still reaches the .rpc
                            // update.
                            parsedHostDetails.Add(Hostdetails);
                        }
                        catch (Exception ex)
                        {
                        }
                    }

                    // Every host that parsed without error is written to the .rpc file, in
                    // the order of the reply.
                    if (parsedHostDetails.Count > 0)
                    {
                        try
                        {
                            // The .rpc file update runs on its own STA thread so the refresh does
                            // not wait on file I/O.
                            Thread updateRPCDetailsthread = new Thread(() => parsedHostDetails.ForEach(detail => ModifyData(detail, strRPCFilePath)));
                            // SetApartmentState must be called before Start. Calling it after
                            // Start throws.
                            updateRPCDetailsthread.SetApartmentState(ApartmentState.STA);
                            updateRPCDetailsthread.Start();
                        }
                        catch (Exception ex)
                        {
                            // Logs only failures to create or start the thread. Exceptions inside
                            // ModifyData happen on that thread and are not caught here.
                            RPCSuiteLog.WriteLogFile("Exception @ UpdateRPCDetailsthread [" + ex.ToString() + "]");
                        }
                    }

                }

                bool onlinelistUpdated = false;
                bool offlinelistUpdated = false;
                // One toast line per host that came online or went offline, naming that host.
                List<string> toastMessages = new List<string>();
                // Merge order matters: online, then in session, then offline, then self entries.
                // Each entry replaces the item with the same MachineID in ComleteListViewer and
                // its own status list, and is removed from the other status lists, so a host ends
                // up in exactly one list.
                foreach (var DOnlinelist in HostNamesOnlineList)
                {
                    // FirstOrDefault finds the old entry and IndexOf locates it, so the list is
                    // scanned twice. For [A, B, C] with B updated, B is removed at index 1 and
                    // appended, giving [A, C, B].
                    int index1 = m_rpcViewer.ComleteListViewer.IndexOf(m_rpcViewer.ComleteListViewer.Where(p => p.MachineID == DOnlinelist.MachineID).FirstOrDefault());
                    // IndexOf(null) returns -1 when no match exists, so the range check only lets
                    // through a real match. Only the first match is removed.
                    if (index1 > -1 && index1 < m_rpcViewer.ComleteListViewer.Count)
                    {
                        m_rpcViewer.ComleteListViewer.RemoveAt(index1);
                    }
                    // Added whether or not an old entry was found, so hosts new to the viewer
                    // appear at the end.
                    m_rpcViewer.ComleteListViewer.Add(DOnlinelist);

                    // The same replace-and-append on OnlineList. An updated host moves to the end
                    // until the name sort below.
                    int index2 = OnlineList.IndexOf(OnlineList.Where(p => p.MachineID == DOnlinelist.MachineID).FirstOrDefault());
                    if (index2 > -1 && index2 < OnlineList.Count)
                    {
                        OnlineList.RemoveAt(index2);
                    }
                    OnlineList.Add(DOnlinelist);

                    // The host is removed from InsessionList and OfflineList so that it appears in
                    // only one status list.
                    int index3 = InsessionList.IndexOf(InsessionList.Where(p => p.MachineID == DOnlinelist.MachineID).FirstOrDefault());
                    if (index3 > -1 && index3 < InsessionList.Count)
                    {
                        InsessionList.RemoveAt(index3);
                    }
                    int index4 = OfflineList.IndexOf(OfflineList.Where(p => p.MachineID == DOnlinelist.MachineID).FirstOrDefault());
                    if (index4 > -1 && index4 < OfflineList.Count)
                    {
                        OfflineList.RemoveAt(index4);
                    }

                    onlinelistUpdated = true;
                    // Every host in this reply's online list produces a message, even one that was
                    // already online before this refresh.
                    toastMessages.Add(ShortHostNameForToast(DOnlinelist.MachineName) + " is Online.");
                }



                // In-session merges do not set a flag, so a host that enters a session raises no
                // toast.
                foreach (var DInsessionlist in HostNamesInSessionList)
                {
                    // The same replace-and-append as the online merge, now into InsessionList.
                    int index1 = m_rpcViewer.ComleteListViewer.IndexOf(m_rpcViewer.ComleteListViewer.Where(p => p.MachineID == DInsessionlist.MachineID).FirstOrDefault());
                    if (index1 > -1 && index1 < m_rpcViewer.ComleteListViewer.Count)
                    {
                        m_rpcViewer.ComleteListViewer.RemoveAt(index1);
                    }
                    m_rpcViewer.ComleteListViewer.Add(DInsessionlist);

                    int index2 = InsessionList.IndexOf(InsessionList.Where(p => p.MachineID == DInsessionlist.MachineID).FirstOrDefault());
                    if (index2 > -1 && index2 < InsessionList.Count)
                    {
                        InsessionList.RemoveAt(index2);
                    }
                    InsessionList.Add(DInsessionlist);

                    int index3 = OnlineList.IndexOf(OnlineList.Where(p => p.MachineID == DInsessionlist.MachineID).FirstOrDefault());
                    if (index3 > -1 && index3 < OnlineList.Count)
                    {
                        OnlineList.RemoveAt(index3);
                    }
                    int index4 = OfflineList.IndexOf(OfflineList.Where(p => p.MachineID == DInsessionlist.MachineID).FirstOrDefault());
                    if (index4 > -1 && index4 < OfflineList.Count)
                    {
                        OfflineList.RemoveAt(index4);
                    }

                }


                // Offline merges run after the online and in-session merges, so a host reported
                // twice in one reply ends in the list merged last.
                foreach (var Tofflinelist in HostNamesOfflineList)
                {
                    int index1 = m_rpcViewer.ComleteListViewer.IndexOf(m_rpcViewer.ComleteListViewer.Where(p => p.MachineID == Tofflinelist.MachineID).FirstOrDefault());
                    if (index1 > -1 && index1 < m_rpcViewer.ComleteListViewer.Count)
                    {
                        m_rpcViewer.ComleteListViewer.RemoveAt(index1);
                    }
                    // Appended to the end of ComleteListViewer, like the other non-self entries.
                    m_rpcViewer.ComleteListViewer.Add(Tofflinelist);

                    int index2 = OfflineList.IndexOf(OfflineList.Where(p => p.MachineID == Tofflinelist.MachineID).FirstOrDefault());
                    if (index2 > -1 && index2 < OfflineList.Count)
                    {
                        OfflineList.RemoveAt(index2);
                    }
                    OfflineList.Add(Tofflinelist);

                    int index3 = InsessionList.IndexOf(InsessionList.Where(p => p.MachineID == Tofflinelist.MachineID).FirstOrDefault());
                    if (index3 > -1 && index3 < InsessionList.Count)
                    {
                        InsessionList.RemoveAt(index3);
                    }
                    int index4 = OnlineList.IndexOf(OnlineList.Where(p => p.MachineID == Tofflinelist.MachineID).FirstOrDefault());
                    if (index4 > -1 && index4 < OnlineList.Count)
                    {
                        OnlineList.RemoveAt(index4);
                    }
                    offlinelistUpdated = true;
                    // One message per offline host in the reply, whether or not it was offline
                    // before.
                    toastMessages.Add(ShortHostNameForToast(Tofflinelist.MachineName) + " is Offline.");
                }

                // Merged after the offline list. If this computer was listed elsewhere, that entry
                // is removed first.
                foreach (var SOnlinelist in HostNamesSelfList)
                {
                    int index1 = m_rpcViewer.ComleteListViewer.IndexOf(m_rpcViewer.ComleteListViewer.Where(p => p.MachineID == SOnlinelist.MachineID).FirstOrDefault());
                    if (index1 > -1 && index1 < m_rpcViewer.ComleteListViewer.Count)
                    {
                        m_rpcViewer.ComleteListViewer.RemoveAt(index1);
                    }


                    // The self computer is inserted at index 0 so it leads both lists. Self
                    // in-session entries are appended instead.
                    m_rpcViewer.ComleteListViewer.Insert(0, SOnlinelist);

                    int index2 = OnlineList.IndexOf(OnlineList.Where(p => p.MachineID == SOnlinelist.MachineID).FirstOrDefault());
                    if (index2 > -1 && index2 < OnlineList.Count)
                    {
                        OnlineList.RemoveAt(index2);
                    }


                    // OnlineList is re-sorted by name when CompleteHostList is built. This front
                    // position matters for OnlineList itself and for ComleteListViewer.
                    OnlineList.Insert(0, SOnlinelist);

                    int index3 = InsessionList.IndexOf(InsessionList.Where(p => p.MachineID == SOnlinelist.MachineID).FirstOrDefault());
                    if (index3 > -1 && index3 < InsessionList.Count)
                    {
                        InsessionList.RemoveAt(index3);
                    }
                    int index4 = OfflineList.IndexOf(OfflineList.Where(p => p.MachineID == SOnlinelist.MachineID).FirstOrDefault());
                    if (index4 > -1 && index4 < OfflineList.Count)
                    {
                        OfflineList.RemoveAt(index4);
                    }
                    onlinelistUpdated = true;
                    // This computer raises an "is Online." message like any other online host.
                    toastMessages.Add(ShortHostNameForToast(SOnlinelist.MachineName) + " is Online.");

                }

                // Self in-session entries raise no toast and set no flag, the same as other
                // in-session hosts.
                foreach (var SInsessionlist in HostNamesSelfInSessionList)
                {
                    int index1 = m_rpcViewer.ComleteListViewer.IndexOf(m_rpcViewer.ComleteListViewer.Where(p => p.MachineID == SInsessionlist.MachineID).FirstOrDefault());
                    if (index1 > -1 && index1 < m_rpcViewer.ComleteListViewer.Count)
                    {
                        m_rpcViewer.ComleteListViewer.RemoveAt(index1);
                    }
                    // Appended, so this computer in session is not moved to the front of
                    // ComleteListViewer.
                    m_rpcViewer.ComleteListViewer.Add(SInsessionlist);

                    int index2 = InsessionList.IndexOf(InsessionList.Where(p => p.MachineID == SInsessionlist.MachineID).FirstOrDefault());
                    if (index2 > -1 && index2 < InsessionList.Count)
                    {
                        InsessionList.RemoveAt(index2);
                    }
                    // Only the list for this computer's current status keeps it. The lines below
                    // remove it from the online and offline lists.
                    InsessionList.Add(SInsessionlist);

                    int index3 = OnlineList.IndexOf(OnlineList.Where(p => p.MachineID == SInsessionlist.MachineID).FirstOrDefault());
                    if (index3 > -1 && index3 < OnlineList.Count)
                    {
                        OnlineList.RemoveAt(index3);
                    }
                    int index4 = OfflineList.IndexOf(OfflineList.Where(p => p.MachineID == SInsessionlist.MachineID).FirstOrDefault());
                    if (index4 > -1 && index4 < OfflineList.Count)
                    {
                        OfflineList.RemoveAt(index4);
                    }
                }

                // ItemsSource is detached before CompleteHostList is rebuilt, so the view does not
                // react to each Clear and AddRange. UpdateFinalUI is expected to rebind it.
                HostListView.ItemsSource = null;

                try
                {
                    // CompleteHostList is rebuilt from the three window lists, not from
                    // ComleteListViewer.
                    CompleteHostList.Clear();
                    // Online hosts are sorted by name, then this computer is moved to the top.
                    // In-session and offline hosts keep their merge order.
                    List<GroupListDataModel> itemSortedList = OnlineList.OrderBy(x => x.MachineName).ToList();
                    try
                    {
                        // This computer is found by its status text, so the text must match the
                        // string set above exactly, including the typographic apostrophe.
                        GroupListDataModel OwN = itemSortedList.FirstOrDefault(kvp => kvp.ConnectionStatus == "You’re on this computer!");
                        if (OwN != null)
                        {
                            // Worked example: the sorted list [Alpha, Self, Zeta] becomes [Self,
                            // Alpha, Zeta].
                            itemSortedList.Remove(OwN);
                            itemSortedList.Insert(0, OwN);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure here still leaves itemSortedList sorted by name, and it is
                        // added below.
                        RPCSuiteLog.WriteLogFile("Exception in Onlinelist sorting [" + ex.ToString() + "]");
                    }
                    // Order in CompleteHostList: sorted online hosts with this computer first,
                    // then in-session hosts, then offline hosts.
                    CompleteHostList.AddRange(itemSortedList);
                    CompleteHostList.AddRange(InsessionList);
                    CompleteHostList.AddRange(OfflineList);

                    // Free plain users get state labels on every entry that has the dropdown arrow
                    // icon. That icon is set on online and self-online entries, not on in-session
                    // ones, so the in-session passes only affect entries that carry that icon.
                    if (App.IsUser && IsFreeUser())
                    {
                        // Sets the "Online" label on online entries that carry the dropdown arrow.
                        CompleteHostList?.Where(x => x.ArrowIcon == "/Resources/ExpandCollapseIcon/computer-dropdown.png")?.ToList().ForEach(x =>
                        {
                            if (x.MachineStatus == (int)HostNameType.HostOnline)
                            {
                                x.DisplayState = "Online";
                            }
                        });

                        // Sets the "In Session" label on in-session entries that carry the
                        // dropdown arrow.
                        CompleteHostList?.Where(x => x.ArrowIcon == "/Resources/ExpandCollapseIcon/computer-dropdown.png")?.ToList().ForEach(x =>
                        {
                            if (x.MachineStatus == (int)HostNameType.HostInSession)
                            {
                                x.DisplayState = "In Session";
                            }
                        });

                        // Colours in-session entries that carry the dropdown arrow with
                        // CalvaBexSuit.Blue.
                        CompleteHostList?.Where(x => x.ArrowIcon == "/Resources/ExpandCollapseIcon/computer-dropdown.png")?.ToList().ForEach(x =>
                        {
                            if (x.MachineStatus == (int)HostNameType.HostInSession)
                            {
                                x.StateColour = CalvaBexSuit.Blue;
                            }
                        });

                        // Collapses the state label on this computer's entry. It is matched by the
                        // same status text used in the sort.
                        CompleteHostList?.Where(x => x.ArrowIcon == "/Resources/ExpandCollapseIcon/computer-dropdown.png")?.ToList().ForEach(x =>
                        {
                            if (x.ConnectionStatus == "You’re on this computer!")
                            {
                                x.ShowState = Visibility.Collapsed;
                            }
                        });
                    }

                    // The placeholders for an empty list are hidden unconditionally, even when
                    // every list is empty after this refresh.
                    EmptyList.Visibility = Visibility.Hidden;
                    // Both no-host setup panels are hidden along with EmptyList.
                    SetupUAccessForNoHost.Visibility = Visibility.Hidden;
                    SetupUAccessForNoHostGroup.Visibility = Visibility.Hidden;

                    // The current search text is reapplied so the filter survives the rebuild.
                    var searchTextForRefresh = treeSearchBox.Text.ToLower();
                    UpdateFinalUI(searchTextForRefresh);

                    // Toasts appear only when the Notify setting is exactly "1". The messages are
                    // built either way.
                    if (ini.Read("Notify", "General Settings") == "1")
                    {
                        // Each message gets its own thread. Since C# 5, each foreach pass captures
                        // its own msg.
                        foreach (string msg in toastMessages)
                        {
                            // The toast needs a worker thread because it stays up for 7 seconds.
                            // Creating, showing and closing it are marshalled to the dispatcher
                            // because the WPF window has thread affinity.
                            new Thread(() =>
                            {
                                // Shared by the two dispatcher calls, so the second call closes
                                // the window the first one opened.
                                ToastPopUp_New popUp = null;

                                // Invoke blocks the worker until the UI thread runs the delegate.
                                // Because this refresh runs on the UI thread, the toasts open only
                                // after this method returns.
                                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(delegate
                                {
                                    popUp = new ToastPopUp_New("", msg, NotificationType.Information, true, false);
                                    popUp.Show();
                                }));
                                // Sleeps on the worker thread, not the UI thread, so the list
                                // stays responsive while the toast is visible.
                                System.Threading.Thread.Sleep(7000);
                                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Forms.MethodInvoker(delegate
                                {
                                    // Closes the popup about 7 seconds after it was shown, then
                                    // drops the reference.
                                    popUp.Close();
                                    popUp = null;
                                }));
                            }).Start();
                        }

                        // This short pause runs on the calling thread whenever notifications are
                        // enabled, even when no toast was started.
                        Thread.Sleep(10);
                    }
                }
                catch (Exception ex)
                {
                }
            }
            catch (Exception ex)
            {
            }
            // Reached after either catch swallows an exception, but not after the early return for
            // a mismatched user.
            App.isRefreshActive = false;
        }
    }
}
