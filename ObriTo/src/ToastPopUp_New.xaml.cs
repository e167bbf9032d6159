using System;
using System.Collections.Generic;
using System.Windows;

namespace ObriTo
{
    /// <summary>
    /// Small window at the bottom right of the screen. A status toast (statusOnly true) shows a
    /// line such as "PC1 is Online." and is closed by its caller. A session toast (statusOnly
    /// false) names the viewer connected to this computer and offers Chat (not for Linux
    /// viewers) and End Session, which it reports through StartChatEvent and
    /// CloseConnectionEvent.
    /// </summary>
    public partial class ToastPopUp_New : Window
    {
        // Toasts on screen, oldest first; each new one sits above the ones before it.
        private static readonly List<ToastPopUp_New> openToasts = new List<ToastPopUp_New>();

        public event EventHandler CloseConnectionEvent;
        public event EventHandler StartChatEvent;

        public ToastPopUp_New(string title, string message, NotificationType type, bool statusOnly, bool isLinux)
        {
            InitializeComponent();
            Title = title;
            TitleText.Text = title;
            TitleText.Visibility = string.IsNullOrEmpty(title) ? Visibility.Collapsed : Visibility.Visible;
            MessageText.Text = statusOnly ? message : message + " is connected to this computer.";
            SessionButtons.Visibility = statusOnly ? Visibility.Collapsed : Visibility.Visible;
            ChatButton.Visibility = isLinux ? Visibility.Collapsed : Visibility.Visible;
            Loaded += (s, e) =>
            {
                if (!openToasts.Contains(this))
                {
                    openToasts.Add(this);
                }
                AdjustWindow();
            };
            Closed += (s, e) => openToasts.Remove(this);
            SizeChanged += (s, e) => AdjustWindow();
        }

        /// <summary>
        /// Places the window at the bottom right corner of the work area, above the taskbar and
        /// above the toasts opened before it.
        /// </summary>
        public void AdjustWindow()
        {
            Rect workArea = SystemParameters.WorkArea;
            double bottom = workArea.Bottom - 10;
            foreach (ToastPopUp_New earlier in openToasts)
            {
                if (earlier == this)
                {
                    break;
                }
                if (earlier.IsVisible)
                {
                    bottom -= ToastHeight(earlier) + 6;
                }
            }
            Left = workArea.Right - Width - 10;
            Top = bottom - ToastHeight(this);
        }

        private static double ToastHeight(Window toast)
        {
            double height = toast.ActualHeight > 0 ? toast.ActualHeight : toast.Height;
            return double.IsNaN(height) ? 0 : height;
        }

        private void ChatButton_Click(object sender, RoutedEventArgs e)
        {
            StartChatEvent?.Invoke(this, EventArgs.Empty);
        }

        private void EndSessionButton_Click(object sender, RoutedEventArgs e)
        {
            CloseConnectionEvent?.Invoke(this, EventArgs.Empty);
        }
    }
}
