/*
 * Handles the main window's menu actions: showing the preferences panel or an upgrade dialog
 * depending on account state, opening online help, minimizing, closing, and turning the single
 * sign-on login controls back on. The settings click reads "AccountStatus" and the per-user
 * "FreeTrailDays" value from the ini field, then either calls ShowPreferenceWindow or opens a
 * modal UpgradeBox. ShowPreferenceWindow swaps which grids are visible and, for the CalvaBex
 * product, calls ShowFreeTrialGrid to choose between the trial, configure and suspension panels.
 * Closing may store a new encrypted key and signal a named global event before handing off to
 * MainScreen_Closing.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Linq.Expressions;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using File = System.IO.File;

namespace ObriTo
{
    /// <summary>
    /// Interaction logic for CalvaBexSuit.xaml
    /// </summary>
    public partial class CalvaBexSuit : Window, INotifyPropertyChanged
    {
        private void settingsToolStripMenuItem_Click(object sender, RoutedEventArgs e)
        {
            TobeRenamedList.Clear();
            string planType = string.Empty;
            planType = ini.Read("AccountStatus", "General Settings"); 
            string freeTrailDys = string.Empty;
            // The trial-days key sits in a section named after the user stored under "Username" in
            // "DesktopIconClick", so each user has a separate count.
            freeTrailDys = ini.Read("FreeTrailDays", ini.Read("Username", "DesktopIconClick"));
            // Any status other than "S" takes this branch, and an empty status does too; "S" goes
            // straight to the upgrade dialog whatever the trial days are.
            if (planType != "S" || String.IsNullOrEmpty(planType))
            {
                // Any value other than "0" opens preferences, including an empty one. For example,
                // "14" shows the preferences panel, while "0" shows the upgrade dialog.
                if (freeTrailDys != "0")
                {
                    ShowPreferenceWindow();
                    SettingsIcon.Source = new BitmapImage(new Uri("/Resources/setting-icon-hover.png", UriKind.Relative));

                }
                else if (freeTrailDys == "0")
                {
                    // The dialog opens only while bPopupOpned is false, so it cannot be stacked on
                    // top of another popup.
                    if (bPopupOpned == false)
                    {
                        UpgradeBox obj = new UpgradeBox(this);
                        obj.Owner = this;
                        // The main window is dimmed to 0.30 while the modal dialog is up.
                        // ShowDialog blocks until the dialog closes, and the opacity is then
                        // restored.
                        this.Opacity = 0.30;
                        obj.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        obj.ShowDialog();
                        obj.Opacity = 1;
                        this.Opacity = 1;
                    }
                }
            }
            else
            {
                // A suspended ("S") account gets the same upgrade dialog, with the same popup
                // guard.
                if (bPopupOpned == false)
                {
                    UpgradeBox obj = new UpgradeBox(this);
                    obj.Owner = this;
                    this.Opacity = 0.30;
                    obj.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    obj.ShowDialog();
                    obj.Opacity = 1;
                    this.Opacity = 1;
                }
            }
        }

        private void ShowPreferenceWindow()
        {
            // The panel is rebuilt only when it is not already showing. A repeat click only moves
            // focus to removeWPCheck.
            if (PreferenceGrid.Visibility != Visibility.Visible)
            {
                // Control values must be filled from the settings before the panel becomes
                // visible.
                Preferences_Loaded();//Assigning grid values based on settings flag

                PreferenceGrid.Visibility = Visibility.Visible;

                // The "Login" flag under "DesktopIconClick" chooses between the logged-in layout
                // and the login-screen layout.
                if (ini.Read("Login", "DesktopIconClick") == "true")
                {
                    BackFromPreference.ToolTip = "Back to Always-ON Remote Access";
                    LoggedInLabel.Visibility = Visibility.Visible;
                    LoginLabel.Visibility = Visibility.Collapsed;
                    SignUpNowGrid.Visibility = Visibility.Collapsed;

                    if (App.ProductName == "CalvaBex")
                    {
                        // Only users or super admins see the trial/configure panels; other roles
                        // just have the configure grid hidden.
                        if (App.IsUser == true || App.IsSuperAdmin == true)
                        {
                            ShowFreeTrialGrid();
                            // Service type "2" or "3" with ServiceStarted "1" counts as already
                            // configured. This replaces whatever ShowFreeTrialGrid chose with the
                            // trial grid that has no configure option.
                            if ((ini.Read("ServiceType", "General Settings").Trim() == "2" || ini.Read("ServiceType", "General Settings").Trim() == "3") && ini.Read("ServiceStarted", "General Settings").Trim() == "1")
                            {
                                ConfigureNowGrid.Visibility = Visibility.Collapsed;
                                ShowFreeTrialWithoutConfigureGrid();
                                RPCSuiteLog.WriteLogFile("ShowFreeTrialWithoutConfigureGrid6");
                            }
                        }
                        else
                        {
                            ConfigureNowGrid.Visibility = Visibility.Collapsed;
                        }
                    }
                    else
                    {
                        // Products other than CalvaBex skip the trial and suspension checks and
                        // always get the grid without the configure option.
                        ConfigureNowGrid.Visibility = Visibility.Collapsed;
                        ShowFreeTrialWithoutConfigureGrid();
                        RPCSuiteLog.WriteLogFile("ShowFreeTrialWithoutConfigureGrid7");
                    }
                }
                else
                {
                    BackFromPreference.ToolTip = "Back to Login Screen";
                    LoggedInLabel.Visibility = Visibility.Collapsed;
                    LoginLabel.Visibility = Visibility.Visible;
                    SignUpNowGrid.Visibility = Visibility.Visible;
                    ConfigureNowGrid.Visibility = Visibility.Collapsed;
                    // The trusted-computer prompt is closed when falling back to the login layout.
                    if (Trustedwindow_Grid.Visibility == Visibility.Visible)
                    {
                        CollapseTrustedPrompt();
                    }
                }
                // The list view's bottom margin of 34 leaves room for a visible sign-up or
                // configure grid. It is measured before ConfigureNowGrid is collapsed a few lines
                // below.
                if (SignUpNowGrid.Visibility == Visibility.Collapsed && ConfigureNowGrid.Visibility == Visibility.Collapsed)
                {
                    GroupHostListView.Margin = new Thickness(0, 0, 0, 0);
                }
                else
                {
                    GroupHostListView.Margin = new Thickness(0, 0, 0, 34);
                }
                // Every other main-screen panel is hidden so that only the preferences panel
                // shows.
                ConfigureNowGrid.Visibility = Visibility.Collapsed;
                ProvideInstantAccessGrid.Visibility = Visibility.Collapsed;
                LoginGrid.Visibility = Visibility.Collapsed;
                SSOLoginGrid.Visibility = Visibility.Collapsed;
                LoggedInGrid.Visibility = Visibility.Collapsed;
                AccessRemoteComputerGrid.Visibility = Visibility.Collapsed;
                ConfigureRemoteAccess.Visibility = Visibility.Collapsed;
                EnterPriseConfigureRemoteAccess.Visibility = Visibility.Collapsed;
                FeedbackGrid.Visibility = Visibility.Collapsed;
            }
            removeWPCheck.Focus();
        }
        /// <summary>
        /// Handling Plan Type
        /// </summary>
        private void ShowFreeTrialGrid()
        {
            string freeTrailDays = string.Empty;
            // The same per-user trial-days key as the settings click. An empty value falls through
            // to the branch that offers configuration.
            freeTrailDays = ini.Read("FreeTrailDays", ini.Read("Username", "DesktopIconClick"));
            string accountStatus = string.Empty;
            accountStatus= ini.Read("AccountStatus", "General Settings");
            if (!string.IsNullOrEmpty(freeTrailDays))
            {
                
                // Zero trial days means the trial is over, so the upgrade panel replaces both
                // trial panels.
                if (freeTrailDays == "0")
                {
                        UpgradeGrid.Visibility = Visibility.Visible;
                        FreeTrialWithoutConfigureGrid.Visibility = Visibility.Collapsed;
                        FreeTrialGrid.Visibility = Visibility.Collapsed;
                        // The shared ini field is reassigned to RPCSettings.ini here, so every
                        // later read through ini, in this method and elsewhere, uses this
                        // instance.
                        ini = new IniFile("RPCSettings.ini");
                    string planType = ini.Read("PlanType", "General Settings");
                    string accountStatus1 = ini.Read("AccountStatus", "General Settings");
                    string ecomflag = ini.Read("ecomflag", ini.Read("Username", "DesktopIconClick"));
                    // A paid user whose status is "s" in any letter case gets the reactivate
                    // message. The checks that follow may overwrite this text.
                    if (planType.ToLower() == "paid user" && accountStatus1.ToLower() == "s")
                    {
                        UpgradeMsg.Text = "Your account has been suspended. In order to continue using the services, reactivate your account.";
                        Upgrade.Content = "Reactivate";
                    }
                    // accountStatus comes from the start of the method and is compared with its
                    // exact case. An ecomflag of "Y" means reactivate; "FT", "S", "N" or empty
                    // lead to the nested choice below.
                    if (ecomflag == "Y" && accountStatus == "S")
                    {
                        UpgradeMsg.Text = "Your account has been suspended. In order to continue using the services, reactivate your account.";
                        Upgrade.Content = "Reactivate";
                    }
                    else if ((ecomflag == "FT" || ecomflag == "S" || String.IsNullOrEmpty(ecomflag) || ecomflag == "N") && accountStatus == "S")
                    {
                        // An ecomflag of "S" tells the user to contact an admin and hides the
                        // button; the other flags show an "Upgrade Now" button.
                        if (ecomflag == "S" && accountStatus == "S")
                        {
                            UpgradeMsg.Text = "Your account has been suspended. In order to reactivate your account contact your admin.";
                            Upgrade.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            UpgradeMsg.Text = "Your account has been suspended. In order to reactivate and continue using the services, upgrade now.";
                            Upgrade.Visibility = Visibility.Visible;
                            Upgrade.Content = "Upgrade Now";
                        }
                    }

                }
                else
                {
                    // A positive count such as "12" is shown as "12 Days" in both labels, and the
                    // trial grid that offers configuration is shown.
                    DaysText.Text = freeTrailDays + " Days";
                    DaysText1.Text = freeTrailDays + " Days";
                    FreeTrialGrid.Visibility = System.Windows.Visibility.Visible;
                    FreeTrialWithoutConfigureGrid.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            else
            {
                string userName = ini.Read("Username", "DesktopIconClick");
                string ecomflag = ini.Read("ecomflag", userName);
                // With no trial days stored and no suspension, users and super admins get the
                // configure grid. The log line is written for every role.
                if (accountStatus!="S")
                {
                    if (App.IsUser == true || App.IsSuperAdmin == true)
                    {
                        ConfigureNowGrid.Visibility = Visibility.Visible;
                        FreeTrialWithoutConfigureGrid.Visibility = Visibility.Collapsed;
                        FreeTrialGrid.Visibility = Visibility.Collapsed;
                        UpgradeGrid.Visibility = Visibility.Collapsed;
                    }
                    RPCSuiteLog.WriteLogFile("Showing configure Grid, since account not suspended ");
                }
            }
            // This runs after the trial branch, so a suspended status always ends with the upgrade
            // panel visible and the configure grid hidden. A separate RPCSettings.ini instance
            // supplies the ecomflag.
            if (accountStatus == "S")
            {
                UpgradeGrid.Visibility = Visibility.Visible;
                IniFile settingsIni = new IniFile("RPCSettings.ini");
                string planType = settingsIni.Read("PlanType", "General Settings");
                string accountStatus1 = settingsIni.Read("AccountStatus", "General Settings");
                string userName = settingsIni.Read("Username", "DesktopIconClick");
                string ecomflag = settingsIni.Read("ecomflag", userName);
                // The message mapping is the same as in the zero-days case: "Y" reactivates, "S"
                // refers the user to an admin, and "FT", "N" or an empty flag offer an upgrade.
                if (ecomflag == "Y" && accountStatus == "S")
                {
                    UpgradeMsg.Text = "Your account has been suspended. In order to continue using the services, reactivate your account.";
                    Upgrade.Content = "Reactivate";
                }
                else if (ecomflag == "FT" || ecomflag == "S" || String.IsNullOrEmpty(ecomflag) || ecomflag == "N")
                {
                    if (accountStatus == "S")
                    {
                        if (ecomflag == "S" && accountStatus == "S")
                        {
                            UpgradeMsg.Text = "Your account has been suspended. In order to reactivate your account contact your admin.";
                            Upgrade.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            UpgradeMsg.Text = "Your account has been suspended. In order to reactivate and continue using the services, upgrade now.";
                            Upgrade.Visibility = Visibility.Visible;
                            Upgrade.Content = "Upgrade Now";
                        }
                    }
                }
                ConfigureNowGrid.Visibility = Visibility.Collapsed;
            }
            else if (accountStatus == "Y" && String.IsNullOrEmpty(freeTrailDays))
            {
                // An active status "Y" with no trial days offers configuration to users and super
                // admins. Both trial panels are hidden for every role.
                if (App.IsUser == true || App.IsSuperAdmin == true)
                {
                    ConfigureNowGrid.Visibility = Visibility.Visible;
                }
                FreeTrialWithoutConfigureGrid.Visibility = Visibility.Collapsed;
                FreeTrialGrid.Visibility = Visibility.Collapsed;
                RPCSuiteLog.WriteLogFile("Showing Configure grid, since account status is Y");
            }
        }

        /// <summary>
        /// Opens the online help from system tray icon click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void aboutToolStripMenuItem_Click(object sender, RoutedEventArgs e)
        {
            TobeRenamedList.Clear();
            // Opens the help page through the shell's default handler for the address.
            Process.Start("https://www.vendor-help.example/help/windows/default.htm");
        }

        /// <summary>
        /// Minimises the window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void minimiseToolStripMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The window's Left and Top are captured before the state change, so the stored
            // coordinates are the ones from before minimizing.
            leftprev = Left;
            topprev = Top;
            WindowState = WindowState.Minimized;
        }
       
        /// <summary>
        /// Closing Application
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void xToolStripMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The key reset below happens only for a super admin who is not also flagged as a
            // plain user; every other role goes straight to closing.
            if (App.IsUser != true && App.IsSuperAdmin == true)
            {
                try
                {
                    string strRemenderme = ini.Read("RememberMe", "General Settings");
                    string strUserName = ini.Read("Username", "DesktopIconClick"); ;
                    string stk = ini.Read(strUserName, "AT");
                    // A RememberMe value of "0" triggers the reset of the stored access key.
                    if (strRemenderme == "0")
                    {
                        string snm = "0";
                        // Takes the first four characters of the value stored under the user's
                        // name in section "AT". A shorter value makes Substring throw; the empty
                        // catch then skips the writes and the event, and the window still closes.
                        string strDefaultkeyStatus = stk.Substring(0, 4);
                        snm = "1";
                        ini.Write("IsDefaultkey", snm, "RegSettings");
                        // The four characters are encrypted with AesHostKeyEncrypt before being
                        // written as "Access Password" in "RegSettings".
                        string strAccessKeyStatus = RPCRegitryAPIs.AesHostKeyEncrypt(strDefaultkeyStatus);
                        ini.Write("Access Password", strAccessKeyStatus, "RegSettings");
                        // A manual-reset event in the Global namespace can be opened from other
                        // sessions and processes by its name. Once set, it stays signaled until
                        // something resets it.
                        System.Threading.EventWaitHandle waitHandle = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, @"Global\RPCChangeSelfPKey");
                        waitHandle.Set();
                        RPCSuiteLog.WriteLogFile("Change Self Personal Key event set");
                    }
                }
                catch (Exception)
                {
                }
            }
            // Closing is invoked directly with null sender and arguments, whether or not the key
            // reset ran.
            MainScreen_Closing(null, null);
        }

        /// <summary>
        /// To show Single Sign On Login Button
        /// </summary>
        private void EnableSSOLoginButton()
        {
            try
            {
                // Each visibility or enabled change is followed by Refresh on the same control so
                // that it redraws right away. The SSO and non-SSO button panels are switched from
                // their disabled or connecting state back to their active state.
                SSOLoginButton.Visibility = Visibility.Visible;
                Refresh(this.SSOLoginButton);
                SSODisableLoginButton.Visibility = Visibility.Collapsed;
                Refresh(this.SSODisableLoginButton);
                NonSSOButtonPanel.Visibility = Visibility.Visible;
                Refresh(this.NonSSOButtonPanel);
                SSOConnectingPanel.Visibility = Visibility.Collapsed;
                Refresh(this.SSOConnectingPanel);
                NonSSODisableButtonPanel.Visibility = Visibility.Collapsed;
                Refresh(this.NonSSODisableButtonPanel);
                SSODropDown.IsEnabled = true;
                Refresh(this.SSODropDown);
                // The username box is made editable again and its background is reset to white.
                this.ssousername.Background = new SolidColorBrush(Colors.White);
                this.ssousername.IsEnabled = true;
                Refresh(ssousername);
                SSORemember_CheckBox.IsEnabled = true;
                Refresh(SSORemember_CheckBox);
                UsernameDropdown.IsEnabled = true;
                Refresh(UsernameDropdown);
                // Mouse.OverrideCursor applies to the whole application, so setting it to Arrow
                // ends any wait cursor set while connecting.
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so a failed refresh leaves the controls
                // partly updated.
                RPCSuiteLog.WriteLogFile("Exception @ EnableSSOLoginButton [ " + ex.ToString() + "]");
            }
        }
    }
}
