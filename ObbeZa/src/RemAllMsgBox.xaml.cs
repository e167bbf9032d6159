using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace ObbeZa
{
    /// <summary>
    /// A Yes/No question with a "Remember my answer" box, shown by
    /// CommonUtilityFunctions.ShowMsgBoxWithRemAll. Types: 0 error, 1 information, 2 warning,
    /// 3 question (the icon).
    /// </summary>
    public partial class RemAllMsgBox : Window
    {
        private bool m_bAnswered;

        public RemAllMsgBox(string msg, int type, string title)
        {
            InitializeComponent();
            MsgText.Text = msg;
            Title = string.IsNullOrEmpty(title) ? "CalvaBex" : title;
            Icon systemIcon = type == 0 ? SystemIcons.Error
                : type == 2 ? SystemIcons.Warning
                : type == 3 ? SystemIcons.Question : SystemIcons.Information;
            MsgIcon.Source = Imaging.CreateBitmapSourceFromHIcon(systemIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }

        /// <summary>True when the box was ticked and the question answered with Yes or No.</summary>
        public bool Remember
        {
            get { return m_bAnswered && RememberCheck.IsChecked == true; }
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            m_bAnswered = true;
            DialogResult = true;
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            m_bAnswered = true;
            DialogResult = false;
        }
    }
}
