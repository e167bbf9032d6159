using System;
using System.Diagnostics;
using System.Windows;

namespace ObriTo
{
    /// <summary>
    /// Shown instead of a feature while the account is suspended or its free trial is over: it
    /// says why and offers the upgrade page (not when only the account's admin can reactivate
    /// it). While it is open the owner's bPopupOpned is set, so no second box opens.
    /// </summary>
    public partial class UpgradeBox : Window
    {
        private const string UpgradeUrl = "https://www.viewerservice.example/rpcnew/login?from=upg";

        private readonly CalvaBexSuit owner;

        public UpgradeBox(CalvaBexSuit owner)
        {
            InitializeComponent();
            this.owner = owner;

            IniFile ini = new IniFile("RPCSettings.ini");
            string userName = ini.Read("Username", "DesktopIconClick");
            string accountStatus = ini.Read("AccountStatus", "General Settings");
            string ecomflag = ini.Read("ecomflag", userName);
            if (accountStatus == "S")
            {
                if (ecomflag == "S")
                {
                    UpgradeText.Text = "Your account has been suspended. In order to reactivate your account contact your admin.";
                    UpgradeButton.Visibility = Visibility.Collapsed;
                    CancelButton.Content = "OK";
                }
                else if (ecomflag == "Y")
                {
                    UpgradeText.Text = "Your account has been suspended. In order to continue using the services, reactivate your account.";
                    UpgradeButton.Content = "Reactivate";
                }
                else
                {
                    UpgradeText.Text = "Your account has been suspended. In order to reactivate and continue using the services, upgrade now.";
                }
            }
            else
            {
                UpgradeText.Text = "Your free trial has expired. In order to continue using the services, upgrade now.";
            }

            if (owner != null)
            {
                owner.bPopupOpned = true;
            }
            Closed += (s, e) =>
            {
                if (this.owner != null)
                {
                    this.owner.bPopupOpned = false;
                }
            };
        }

        private void UpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(UpgradeUrl);
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Unable to open the upgrade page: " + ex.Message);
            }
            Close();
        }
    }
}
