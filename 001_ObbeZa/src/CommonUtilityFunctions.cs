using System.Windows;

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
    }
}
