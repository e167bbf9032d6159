/*
 * Takes a personal key: the OK handler accepts only a non-empty entry, and the caller reads it
 * through Key.
 */
using System.Windows;

namespace ObbeZa
{
    /// <summary>Asks for the personal key of the remote computer; DialogResult true with Key on OK.</summary>
    public partial class PersonalKeyPrompt : Window
    {
        public PersonalKeyPrompt(string hostDesc, string message)
        {
            InitializeComponent();
            HostText.Text = "Enter the personal key of " + hostDesc;
            ErrorText.Text = message;
            // The error line takes no space when no message is passed.
            ErrorText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
            Loaded += (sender, e) => KeyBox.Focus();
        }

        /// <summary>The key entered.</summary>
        public string Key
        {
            get { return KeyBox.Password; }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // An empty key leaves the dialog open with the error shown.
            if (string.IsNullOrEmpty(KeyBox.Password))
            {
                ErrorText.Text = "Enter valid personal key";
                ErrorText.Visibility = Visibility.Visible;
                return;
            }
            // Setting DialogResult closes a window opened with ShowDialog, which then returns
            // true.
            DialogResult = true;
        }
    }
}
