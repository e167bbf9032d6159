/*
 * Decides whether the two no-host setup access icons on this window are shown, using saved ini
 * settings, the loaded group list, and the running product and role. It also declares static state
 * shared by the window. UpdateSetupAccessIconsVisibility checks account status and trial days
 * before it looks at groups and product. HideSetupAccessIcons resets both icons to collapsed. The
 * static dictionaries, queue, flags and lock objects belong to the class, not to any instance. Two
 * small nested classes hold a status, a code and a list of error descriptions.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.MemoryMappedFiles;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using WebSocketSharp;

namespace ObriTo
{
    public partial class CalvaBexSuit : Window, INotifyPropertyChanged, IComponentConnector, IStyleConnector
    {
        public static bool CanMoveComputers { get; set; } = false;

        /// <summary>
        /// Not every path sets the icons. A status of "S", a trial-days value of "0", or a CalvaBex
        /// non-user/non-super-admin all return without touching them, so they keep whatever
        /// visibility they already had. Call HideSetupAccessIcons first if a known state is needed.
        /// </summary>
        private void UpdateSetupAccessIconsVisibility()
        {
            string text = string.Empty;
            text = ini.Read("AccountStatus", "General Settings");
            string text2 = string.Empty;
            // The section name is itself read from the ini, so FreeTrailDays is looked up under
            // whatever value DesktopIconClick's Username key holds.
            text2 = ini.Read("FreeTrailDays", ini.Read("Username", "DesktopIconClick"));
            // An empty status already passes the inequality test, so the empty check adds no case.
            // Only an exact "S" skips the body.
            if (text != "S" || string.IsNullOrEmpty(text))
            {
                if (text2 != "0")
                {
                    // Both tests must hold: no groups loaded and the List setting exactly "0". Any
                    // other combination reaches the else branch and collapses both icons.
                    if (GroupNamesList.Count == 0 && ini.Read("List", "General Settings") == "0")
                    {
                        if ("CalvaBex" == App.ProductName)
                        {
                            // For CalvaBex, only users and super admins see the icons; other roles
                            // fall through unchanged.
                            if (App.IsUser || App.IsSuperAdmin)
                            {
                                SetupUAccessForNoHost.Visibility = Visibility.Visible;
                                SetupUAccessForNoHostGroup.Visibility = Visibility.Visible;
                                return;
                            }
                        }
                        else
                        {
                            // Outside CalvaBex the icons are collapsed even when there are no
                            // groups, so they can only become visible for a CalvaBex user or super
                            // admin.
                            SetupUAccessForNoHost.Visibility = Visibility.Collapsed;
                            SetupUAccessForNoHostGroup.Visibility = Visibility.Collapsed;
                            return;
                        }
                    }
                    else
                    {
                        SetupUAccessForNoHost.Visibility = Visibility.Collapsed;
                        SetupUAccessForNoHostGroup.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        private void HideSetupAccessIcons()
        {
            SetupUAccessForNoHost.Visibility = Visibility.Collapsed;
            SetupUAccessForNoHostGroup.Visibility = Visibility.Collapsed;
        }

        public static Dictionary<string, int> ViewerProcessIdForHostsDictionary = new Dictionary<string, int>();

        private static Queue<string> ChangeListQueue = new Queue<string>();

        public static Dictionary<string, string> OnlineHoststryingConnection = new Dictionary<string, string>();

        public static int FAST_CONNECTION_NOACK_VAL = 30;

        public static Dictionary<string, WhiteBoardToolbar> ViewerWhiteboardToolbarThreadDict = new Dictionary<string, WhiteBoardToolbar>();

        public static bool balloonVisFlagHelp1 = false;

        public static bool balloonVisFlagHelp2 = false;

        public static Dictionary<string, int> instantSessionIds = new Dictionary<string, int>();

        public static string Searchtext = string.Empty;

        public static string Pipe_HostDesc = "";

        public static string Pipe_Message = "Connecting...";

        public static string Pipe_Color = "#f65a5a";

        public static bool bInternet = true;

        /// <summary>
        /// These are three independent locks. Code holding one does not block code holding another,
        /// so each shared collection must always be guarded by the same object.
        /// </summary>
        public static readonly object _ConnectlockObject = new object();

        public static readonly object _grouplockObject = new object();

        public static readonly object _diclockObject = new object();

        public class Error
        {
            public string description { get; set; }
        }

        /// <summary>
        /// A plain property bag with a status string, a numeric code and an error list. The Error
        /// class carries only a description.
        /// </summary>
        public class RootObject
        {
            public string status { get; set; }

            public int code { get; set; }

            /// <summary>
            /// This count is stored on its own and is not computed from errors, so the two values
            /// agree only if whoever fills the object keeps them in step.
            /// </summary>
            public int errorsCount { get; set; }

            public List<Error> errors { get; set; }
        }
    }
}
