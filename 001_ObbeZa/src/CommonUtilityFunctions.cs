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
    }
}
