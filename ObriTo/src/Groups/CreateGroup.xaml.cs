using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObriTo
{
    /// <summary>
    /// Asks for the name of a new group and creates it in the account. A name already used by
    /// one of the account's groups (or by the built-in "Default" and "Recently Accessed") is
    /// refused. Once the server has created the group, the owner's group tree is drawn again and
    /// the window closes with DialogResult true.
    /// </summary>
    public partial class CreateGroup : Window
    {
        private readonly List<string> existingGroupNames;

        // True while the request is out; the window then stays open until the reply is in.
        private bool creating = false;

        public CreateGroup(List<string> existingGroupNames, string groupName)
        {
            InitializeComponent();
            this.existingGroupNames = existingGroupNames ?? new List<string>();
            GroupNameBox.Text = groupName ?? string.Empty;
            Loaded += (s, e) => GroupNameBox.Focus();
            Closing += (s, e) => e.Cancel = creating;
        }

        private void GroupNameBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ErrorText.Visibility = Visibility.Collapsed;
        }

        private void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            string groupName = GroupNameBox.Text.Trim();
            if (string.IsNullOrEmpty(groupName))
            {
                ShowError("Enter a group name.");
                return;
            }
            if (groupName.Equals("Default", StringComparison.OrdinalIgnoreCase) ||
                groupName.Equals("Recently Accessed", StringComparison.OrdinalIgnoreCase) ||
                existingGroupNames.Any(x => string.Equals(x, groupName, StringComparison.OrdinalIgnoreCase)))
            {
                ShowError("A group named \"" + groupName + "\" already exists.");
                return;
            }

            // The request runs off the UI thread (it may take up to the 12-second timeout).
            creating = true;
            CreateButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            GroupNameBox.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            Thread createThread = new Thread(() =>
            {
                string errorMessage = string.Empty;
                GroupNameID createdGroup = new ServerCommunicator().AddGroup(groupName, ref errorMessage);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Mouse.OverrideCursor = null;
                    creating = false;
                    if (createdGroup != null)
                    {
                        CalvaBexSuit suite = Owner as CalvaBexSuit;
                        if (suite != null)
                        {
                            suite.GroupCreated(createdGroup);
                        }
                        DialogResult = true;
                    }
                    else
                    {
                        CreateButton.IsEnabled = true;
                        CancelButton.IsEnabled = true;
                        GroupNameBox.IsEnabled = true;
                        ShowError(errorMessage);
                    }
                }));
            });
            createThread.SetApartmentState(ApartmentState.STA);
            createThread.Start();
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
