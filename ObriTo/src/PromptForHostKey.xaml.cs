using System.Windows;

namespace ObriTo
{
    /// <summary>
    /// Asks for what a connect to a listed computer needs. Mode "1" asks for the computer's key,
    /// mode "0" for a login on the remote computer, mode "2" for both. The values are read back
    /// from NewHostKey, NewWinUser and NewWinPass after ShowDialog returns true.
    /// </summary>
    public partial class PromptForHostKey : Window
    {
        public string NewHostKey { get; private set; } = string.Empty;

        public string NewWinUser { get; private set; } = string.Empty;

        public string NewWinPass { get; private set; } = string.Empty;

        private readonly string mode;

        public PromptForHostKey(string hostDesc, string error, string mode, string hostOS)
        {
            InitializeComponent();
            this.mode = mode;
            HeaderText.Text = "Connect to " + hostDesc;
            if (!string.IsNullOrEmpty(error))
            {
                ErrorLabel.Text = error;
                ErrorLabel.Visibility = Visibility.Visible;
            }
            KeyPanel.Visibility = (mode == "0") ? Visibility.Collapsed : Visibility.Visible;
            LoginPanel.Visibility = (mode == "1") ? Visibility.Collapsed : Visibility.Visible;
            // Host OS codes as the host list sets them: 2 Mac, 6 Linux, anything else Windows.
            if (hostOS == "2")
            {
                LoginHeader.Text = "Mac login";
            }
            else if (hostOS == "6")
            {
                LoginHeader.Text = "Linux login";
            }
            Loaded += (s, e) =>
            {
                if (KeyPanel.Visibility == Visibility.Visible)
                {
                    KeyBox.Focus();
                }
                else
                {
                    WinUserBox.Focus();
                }
            };
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            if (mode != "0")
            {
                // The caller turns an empty key into the default key and checks its length.
                NewHostKey = KeyBox.Password;
            }
            if (mode != "1")
            {
                if (string.IsNullOrEmpty(WinUserBox.Text.Trim()) || string.IsNullOrEmpty(WinPassBox.Password))
                {
                    ErrorLabel.Text = "Enter the username and password";
                    ErrorLabel.Visibility = Visibility.Visible;
                    return;
                }
                NewWinUser = WinUserBox.Text.Trim();
                NewWinPass = WinPassBox.Password;
            }
            DialogResult = true;
        }
    }
}
