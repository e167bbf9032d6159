using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Xml.Linq;

namespace ObbeZa
{
    /// <summary>Message boxes of both programs. Types: 0 error, 1 information, 2 warning, 3 Yes/No question.</summary>
    public static class CommonUtilityFunctions
    {
        /// <summary>Shows the message; true when the user answers OK or Yes.</summary>
        public static bool ShowMsgBox(Window owner, string msg, int type, string title = "")
        {
            MessageBoxButton buttons = type == 3 ? MessageBoxButton.YesNo : MessageBoxButton.OK;
            MessageBoxImage image = type == 0 ? MessageBoxImage.Error
                : type == 2 ? MessageBoxImage.Warning
                : type == 3 ? MessageBoxImage.Question : MessageBoxImage.Information;
            if (string.IsNullOrEmpty(title))
            {
                title = "CalvaBex";
            }
            MessageBoxResult result = owner != null && owner.IsLoaded
                ? MessageBox.Show(owner, msg, title, buttons, image)
                : MessageBox.Show(msg, title, buttons, image);
            return result == MessageBoxResult.OK || result == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Asks a Yes/No question with a "Remember my answer" box; true when the user answers Yes.
        /// rememberForAll is set to whether the box was ticked; type chooses the icon.
        /// </summary>
        public static bool ShowMsgBoxWithRemAll(Window owner, string msg, ref bool rememberForAll, int type, string title = "")
        {
            RemAllMsgBox box = new RemAllMsgBox(msg, type, title);
            if (owner != null && owner.IsLoaded)
            {
                box.Owner = owner;
            }
            else
            {
                box.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            bool answer = box.ShowDialog() == true;
            rememberForAll = box.Remember;
            return answer;
        }
            /// <summary>Shows the message with the given buttons; true when the user answers OK or Yes.</summary>
        public static bool ShowMsgBox(Window owner, string msg, MessageDialogButton buttons, string title)
        {
            return ShowMsgBox(owner, msg, buttons == MessageDialogButton.YesNo ? 3 : 1, title);
        }

        /// <summary>
        /// A short notice with an OK button (types as for ShowMsgBox), shown on the owner's
        /// thread; it may be called from any thread.
        /// </summary>
        public static void ShowSmallMsgBox(Window owner, string msg, int type, string title = "")
        {
            if (owner != null && !owner.Dispatcher.CheckAccess())
            {
                owner.Dispatcher.Invoke(new Action(() => ShowMsgBox(owner, msg, type == 3 ? 1 : type, title)));
                return;
            }
            ShowMsgBox(owner, msg, type == 3 ? 1 : type, title);
        }

        private static readonly object hostDescLock = new object();

        public static string HostDescriptionsPath
        {
            get { return IniFile.DataFolder + "HostDescriptions.xml"; }
        }

        /// <summary>
        /// Records a computer with its personal key and Windows credentials in the store that
        /// both programs read (HostDescriptions.xml in the data folder, the secrets encrypted for
        /// the current Windows user). An empty value removes the saved one.
        /// </summary>
        public static void AddToHostDescriptionXML(string hostName, string hostKey, string osUser, string osPass)
        {
            if (string.IsNullOrEmpty(hostName))
            {
                return;
            }
            try
            {
                lock (hostDescLock)
                {
                    XElement root = File.Exists(HostDescriptionsPath) ? XElement.Load(HostDescriptionsPath) : new XElement("Hosts");
                    XElement host = root.Elements("Host").FirstOrDefault(x => (string)x.Attribute("name") == hostName);
                    if (host == null)
                    {
                        host = new XElement("Host", new XAttribute("name", hostName));
                        root.Add(host);
                    }
                    host.SetAttributeValue("key", string.IsNullOrEmpty(hostKey) ? null : Protect(hostKey));
                    host.SetAttributeValue("osuser", string.IsNullOrEmpty(osUser) ? null : Protect(osUser));
                    host.SetAttributeValue("ospass", string.IsNullOrEmpty(osPass) ? null : Protect(osPass));
                    root.Save(HostDescriptionsPath);
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("Exception in AddToHostDescriptionXML: " + ex.Message);
            }
        }

        public static string Protect(string value)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
        }
    }
}
