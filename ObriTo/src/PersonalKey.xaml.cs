using System.Windows;

namespace ObriTo
{
    /// <summary>
    /// Asks for a new personal key for a computer, typed twice. Type 1 changes an existing key,
    /// any other type sets a first one. The key is read back from NewHostKey after ShowDialog
    /// returns true; it follows the same 2 to 15 character rule as the connect.
    /// </summary>
    public partial class PersonalKey : Window
    {
        public string NewHostKey { get; private set; } = string.Empty;

        public PersonalKey(int type, string hostDesc)
        {
            InitializeComponent();
            HeaderText.Text = (type == 1 ? "Change the personal key of " : "Set a personal key for ") + hostDesc;
            Loaded += (s, e) => KeyBox.Focus();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            string key = KeyBox.Password;
            if (key.Length < 2 || key.Length > 15)
            {
                ShowError("Enter a valid key");
                return;
            }
            if (key.Trim().Length != key.Length || key.Contains(" "))
            {
                ShowError("Key cannot contain spaces");
                return;
            }
            if (key != ConfirmBox.Password)
            {
                ShowError("Keys do not match");
                return;
            }
            NewHostKey = key;
            DialogResult = true;
        }

        private void ShowError(string text)
        {
            ErrorLabel.Text = text;
            ErrorLabel.Visibility = Visibility.Visible;
        }
    }
}
