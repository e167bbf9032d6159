using System;
using System.ComponentModel;
using System.Windows;

namespace ObbeZa
{
    /// <summary>
    /// Progress window of a transfer in the normal window: the file of each stream, the share
    /// of the set already sent and the size and time left. Its members may be called from any
    /// thread. Closing it only hides it, so that the next transfer shows it again; it ends
    /// with the window that owns it.
    /// </summary>
    public partial class FTProgress : Window
    {
        private bool ownerClosed;

        public FTProgress(Browser owner)
        {
            InitializeComponent();
            if (owner != null)
            {
                owner.Closed += (sender, e) =>
                {
                    ownerClosed = true;
                    Close();
                };
            }
            if (owner != null && owner.IsLoaded)
            {
                Owner = owner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        /// <summary>
        /// Shows the progress: path is the file the stream con (0 or 1) is on ("Start" before the
        /// first file), rate the percentage of the whole set, text the size and time left.
        /// </summary>
        public void OnProgressBarStatusChanged(string path, long rate, string text, int con)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnProgressBarStatusChanged(path, rate, text, con)));
                return;
            }
            if (path != "Start")
            {
                if (con == 0)
                {
                    FirstFile.Text = path;
                }
                else
                {
                    SecondFile.Text = path;
                    SecondFile.Visibility = Visibility.Visible;
                }
            }
            else
            {
                FirstFile.Text = "Acquiring file details...";
                SecondFile.Text = string.Empty;
                SecondFile.Visibility = Visibility.Collapsed;
            }
            long percent = Math.Max(0, Math.Min(100, rate));
            TransferProgress.Value = percent;
            Percentage.Text = percent + "%";
            Status.Text = text;
        }

        public void FTP_Show()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(FTP_Show));
                return;
            }
            Show();
        }

        public void FTP_Close()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(FTP_Close));
                return;
            }
            Hide();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!ownerClosed)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnClosing(e);
        }
    }
}
