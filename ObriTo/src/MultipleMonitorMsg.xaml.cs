using System.Windows;

namespace ObriTo
{
    /// <summary>
    /// Modal notice shown when the server answers a login with "2fa_pref_enabled": two-step
    /// verification has been switched on for this account, and the sign-in has to be done again.
    /// The title names the feature.
    /// </summary>
    public partial class MultipleMonitorMsg : Window
    {
        public MultipleMonitorMsg(string title)
        {
            InitializeComponent();
            Title = title;
            MessageText.Text = title + " has been turned on for your account. Log in again to complete it.";
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
