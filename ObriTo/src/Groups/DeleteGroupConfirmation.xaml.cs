using System.Windows;

namespace ObriTo
{
    /// <summary>
    /// Asks before a group is deleted. ShowDialog returns true for Yes and false for No or when
    /// the window is closed.
    /// </summary>
    public partial class DeleteGroupConfirmation : Window
    {
        public DeleteGroupConfirmation(string groupName)
        {
            InitializeComponent();
            ConfirmationText.Text = "Are you sure you want to delete the group \"" + groupName + "\"?";
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
