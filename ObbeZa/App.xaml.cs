using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;

namespace ObbeZa
{
    /// <summary>
    /// Start of the file-transfer window. ObriTo starts ObbeZa.exe with positional arguments,
    /// each Base64-encoded UTF-8 except the access token (position 11), which is passed as it
    /// is. They are decoded here into the static fields below before the Browser window opens.
    /// Unattended launch (14 arguments): host IP, LAN port ("0" when none), LAN enabled
    /// ("1"/"0"), connection type (3 agent TCP, 4 agent websocket), host account user, host
    /// machine ID, host description, personal key ("0" when none), host version, websocket
    /// broker, machine name, access token, host OS user, host OS password.
    /// Instant launch (12 arguments): the same up to the host version; position 9 is the access
    /// detail, 10 the viewer try option and 11 the access token.
    /// A switch (an argument starting with '-', which Base64 never does) chooses a special
    /// window and may be followed by Base64 paths: -dnd, -cnp (upload by drag-and-drop or copy
    /// and paste), -h2vdnd, -h2vcnp (download), -print (remote printing).
    /// </summary>
    public partial class App : Application
    {
        // Launch
        public static int NoOfArguements;
        public static bool suiteLaunch;
        public static bool SuiteReconnect;
        public static bool LanEnabled;
        public static bool TestingLogEnable;
        public static bool InstantLaunch;
        public static string strProductname = "CalvaBex";

        // Launch modes
        public static bool dragAndDrop;
        public static bool CopyAndPaste;
        public static bool H2VdragAndDrop;
        public static bool H2VCopyAndPaste;
        public static bool PrintLaunch;
        public static List<string> LaunchItems = new List<string>();

        // Connection
        public static string IP = string.Empty;
        public static int port;
        public static int connType;
        public static string proxy = string.Empty;
        public static string proxyTopic = string.Empty;
        public static string WebSocketBroker = string.Empty;
        public static string token = string.Empty;
        public static string MACID = string.Empty;
        public static string username = string.Empty;
        public static bool AuthFailed;

        // Remote computer
        public static string hostdesc = string.Empty;
        public static string hostMacID = string.Empty;
        public static string hostkey = string.Empty;
        public static string hostVersion = string.Empty;
        public static string hostOsType = string.Empty;
        public static string hostOSUser = string.Empty;
        public static string hostOSPass = string.Empty;
        public static bool ISHostMAC;
        public static int m_iFTHostVersion;

        // Transfer state
        public static bool CheckForInsufficientSpace = true;
        public static string CurrentPath = string.Empty;
        public static string previousFile1 = string.Empty;
        public static string previousFile2 = string.Empty;
        public static bool stopFT;
        public static bool abortFT;
        public static bool H2VStop;
        public static bool abortInsufficientSpace;
        public static bool error;
        public static bool V2HDestPerIssue;
        public static bool V2HPartialTransferFailure;
        public static bool V2HReadFailure;
        public static bool H2VPartialTransferFailure;

        private const int InstantArgumentCount = 12;
        private const int TokenPosition = 11;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            DecodeCommandLine(e.Args);
            Browser browser = new Browser();
            MainWindow = browser;
            browser.Show();
        }

        /// <summary>Fills the static fields from the command line and the shared settings file.</summary>
        internal static void DecodeCommandLine(string[] args)
        {
            List<string> positional = new List<string>();
            string mode = string.Empty;
            foreach (string arg in args)
            {
                if (arg.StartsWith("-", StringComparison.Ordinal))
                {
                    mode = arg.ToLowerInvariant();
                }
                else if (mode != string.Empty)
                {
                    LaunchItems.Add(Decode(arg));
                }
                else
                {
                    positional.Add(positional.Count == TokenPosition ? arg : Decode(arg));
                }
            }
            dragAndDrop = mode == "-dnd";
            CopyAndPaste = mode == "-cnp";
            H2VdragAndDrop = mode == "-h2vdnd";
            H2VCopyAndPaste = mode == "-h2vcnp";
            PrintLaunch = mode == "-print";

            NoOfArguements = positional.Count;
            InstantLaunch = NoOfArguements == InstantArgumentCount;
            IP = Arg(positional, 0);
            int.TryParse(Arg(positional, 1), out port);
            LanEnabled = Arg(positional, 2) == "1";
            int.TryParse(Arg(positional, 3), out connType);
            // ObriTo (the suite) launches with the agent connection types.
            suiteLaunch = connType == Constants.AGENT_CONN_TCP || connType == Constants.AGENT_CONN_WS;
            proxyTopic = Arg(positional, 4);
            hostMacID = Arg(positional, 5);
            hostdesc = Arg(positional, 6);
            hostkey = Arg(positional, 7);
            hostVersion = Arg(positional, 8);
            token = Arg(positional, TokenPosition);

            IniFile ini = new IniFile("RPCSettings.ini");
            if (InstantLaunch)
            {
                WebSocketBroker = ini.Read("WB", "Broker");
            }
            else
            {
                WebSocketBroker = Arg(positional, 9);
                hostOSUser = Arg(positional, 12);
                hostOSPass = Arg(positional, 13);
            }
            // An empty broker falls back to the default host, as ObriTo's readers of [Broker] WB do.
            if (string.IsNullOrEmpty(WebSocketBroker))
                WebSocketBroker = "broker1.relayhost.example";
            MACID = ini.Read("ID", "General Settings").Trim();
            username = ini.Read("Username", "DesktopIconClick").Trim();
            hostOsType = ini.Read("HostOS", hostdesc).Trim();
            ISHostMAC = hostOsType == "2";
            // Hosts after 7.3.1 tell drives (type 4) apart from folders in a listing.
            m_iFTHostVersion = HostVersionDigits() > 731 ? 1 : 0;
            TestingLogEnable = ini.Read("TestingLog", "Advanced Settings") == "1";
            RPCFTLog.WriteLogFile("ObbeZa started with " + NoOfArguements + " argument(s), conn: " + connType + ", mode: " + (mode == string.Empty ? "normal" : mode));
        }

        /// <summary>The host version with its dots removed, e.g. 732 for "7.3.2"; 0 when unreadable.</summary>
        internal static int HostVersionDigits()
        {
            int value;
            return int.TryParse((hostVersion ?? string.Empty).Replace(".", string.Empty).Trim(), out value) ? value : 0;
        }

        private static string Arg(List<string> positional, int index)
        {
            return index < positional.Count ? positional[index] : string.Empty;
        }

        /// <summary>Base64 UTF-8 to text; a value that is not Base64 is kept as it is.</summary>
        private static string Decode(string value)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(value));
            }
            catch (FormatException)
            {
                return value;
            }
        }
    }
}
