using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Windows;

namespace ObriTo
{
    /// <summary>
    /// Start of the main window, and the settings the other parts read as App.X.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>The product this build is; the code also knows "RPCViewer" and "JALVERAViewer".</summary>
        public static string ProductName = "CalvaBex";

        /// <summary>The data folder shared with ObbeZa (settings, host lists, StoredValues.xml), ending in a separator.</summary>
        public static string dataPath = IniFile.DataFolder;

        /// <summary>The folder of the installed programs (ObbeZa.exe, RPCCoreViewer.exe), ending in a separator.</summary>
        public static string InstallPath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>The viewer version sent to the servers: the installed product version without its name prefix.</summary>
        public static string Version = ReadVersion();

        public static string CurrentInstalledSetupVersion = string.Empty;
        public static VersionUpdate VU = null;

        // Start flags handed over by the installer on the command line.
        public static bool bFreshInstall = false;
        public static bool reInstall = false;

        // Login state.
        public static string SSO_User_Name = string.Empty;
        public static string m_LoginPassword = string.Empty;
        public static bool isFreshLogin = false;
        public static bool HasPasswordChanged = false;
        public static bool bSimulateLogin = false;
        public static bool NewNewAccount = true;

        // Role of the logged-in user and the plan.
        public static bool IsUser = false;
        public static bool IsSubUser = false;
        public static bool IsSubAdmin = false;
        public static bool IsSuperAdmin = false;
        public static string UserTypePlanDescription = string.Empty;
        public static int nAllowedHostCount = 0;

        // This computer's Windows version, set by CalvaBexSuit.IsWindows7andAbove/IsWindows10andAbove.
        public static bool IsWindows7orAbove = false;
        public static bool IsWindows10orAbove = false;

        // Host list state.
        public static string LastReadHostList = string.Empty;
        public static bool IsListEmpty = false;
        public static bool isRefreshActive = false;
        public static bool showErrorMessage = false;
        public static string AWLAllowed = string.Empty;
        public static bool bAllowWindowsLogin = false;
        public static Dictionary<string, int> OldHostListData = new Dictionary<string, int>();
        public static Dictionary<string, int> OldHostMachineTypeData = new Dictionary<string, int>();

        // Group tree state.
        public static bool IfGroupIsExpanded = false;
        public static bool IfExpandCollapseClick = false;
        public static int IsShowRecentlyAlways = 0;

        private static readonly Random random = new Random();

        protected override void OnStartup(StartupEventArgs e)
        {
            foreach (string arg in e.Args)
            {
                string flag = arg.Trim().TrimStart('/', '-');
                if (string.Equals(flag, "FreshInstall", StringComparison.OrdinalIgnoreCase))
                {
                    bFreshInstall = true;
                }
                else if (string.Equals(flag, "ReInstall", StringComparison.OrdinalIgnoreCase))
                {
                    reInstall = true;
                }
            }
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            // The main window's listeners wait on named events for ever; the process ends with them.
            Environment.Exit(e.ApplicationExitCode);
        }

        /// <summary>A random string of upper-case letters and digits (the machine ID when no MAC address is found).</summary>
        public static string RandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            lock (random)
            {
                return new string(Enumerable.Range(0, length).Select(i => chars[random.Next(chars.Length)]).ToArray());
            }
        }

        /// <summary>The account type the server gave the logged-in user (userpreferences account_type).</summary>
        public static string LAccountType()
        {
            IniFile ini = new IniFile("RPCSettings.ini");
            string user = ini.Read("Username", "DesktopIconClick").Trim();
            if (string.IsNullOrEmpty(user))
            {
                return string.Empty;
            }
            return ini.Read("Account_type", user).Trim();
        }

        /// <summary>The first IPv4 address of an active adapter of the given type, or "" when there is none.</summary>
        public static string GetLocalIPv4(NetworkInterfaceType type)
        {
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (item.NetworkInterfaceType == type && item.OperationalStatus == OperationalStatus.Up)
                {
                    foreach (UnicastIPAddressInformation ip in item.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            return ip.Address.ToString();
                        }
                    }
                }
            }
            return string.Empty;
        }

        private static string ReadVersion()
        {
            string version = new IniFile("RPCSettings.ini").Read("ProductVersion", "General Settings").Trim();
            int i = version.IndexOf(' ');
            if (i >= 0)
            {
                version = version.Substring(i + 1);
            }
            if (string.IsNullOrEmpty(version))
            {
                version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion ?? string.Empty;
            }
            return version;
        }
    }
}
