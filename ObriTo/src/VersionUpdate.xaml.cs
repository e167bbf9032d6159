using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using ObriTo.Common;

namespace ObriTo
{
    /// <summary>
    /// Tells the user that a newer version is out (CalvaBexSuit.CheckForUpdateVersion opens it).
    /// Download Now opens the download in the browser. Remind Me Later stores the next day in
    /// [General Settings] UpdateRemindDate, which CommonUtilityFunctions.ReadDateFromIni reads
    /// before the window is shown again.
    /// </summary>
    public partial class VersionUpdate : Window
    {
        public const string DownloadUrl = "https://www.access-vendor.example/downloads/RemoteAccessViewer.exe";

        /// <param name="allowRemindLater">True when the check ran by itself, so the user may put it off.</param>
        public VersionUpdate(bool allowRemindLater)
        {
            InitializeComponent();
            RemindLaterButton.Visibility = allowRemindLater ? Visibility.Visible : Visibility.Collapsed;
            string installed = App.CurrentInstalledSetupVersion;
            VersionText.Text = string.IsNullOrEmpty(installed) ? string.Empty : "Installed: " + installed;
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(DownloadUrl);
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception opening the update download: " + ex.Message);
            }
            Close();
        }

        private void RemindLaterButton_Click(object sender, RoutedEventArgs e)
        {
            IniFile ini = new IniFile("RPCSettings.ini");
            ini.Write(CommonUtilityFunctions.UpdateRemindDateKey,
                DateTime.Now.AddDays(1).ToString(CommonUtilityFunctions.UpdateRemindDateFormat, CultureInfo.InvariantCulture),
                "General Settings");
            Close();
        }
    }
}
