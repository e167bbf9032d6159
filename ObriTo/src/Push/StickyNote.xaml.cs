using System;
using System.Windows;
using System.Windows.Input;

namespace ObriTo
{
    /// <summary>
    /// The note that the person connected to this computer leaves on its screen. It can be
    /// written in while the session lasts (StartEditing) and stays on screen, read-only, once the
    /// session has ended (StopEditing). Closing it is reported through closeStickyNote, so the
    /// main window can forget the note.
    /// </summary>
    public partial class StickyNote : Window
    {
        public event EventHandler closeStickyNote;

        /// <summary>The viewer whose session opened the note.</summary>
        public string StickycomputerName { get; private set; }

        public StickyNote(string viewerName)
        {
            InitializeComponent();
            StickycomputerName = viewerName;
            Title = "Note from " + viewerName;
            HeaderText.Text = string.IsNullOrEmpty(viewerName) ? "Note" : "Note from " + viewerName;
            Loaded += (s, e) =>
            {
                Rect workArea = SystemParameters.WorkArea;
                Left = workArea.Right - Width - 20;
                Top = workArea.Top + 20;
                StartEditing();
            };
        }

        public void StartEditing()
        {
            NoteText.IsReadOnly = false;
            NoteText.Focus();
            NoteText.CaretIndex = NoteText.Text.Length;
        }

        public void StopEditing()
        {
            NoteText.IsReadOnly = true;
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            RequestClose();
        }

        /// <summary>Alt+F4 closes the note the same way as its close button.</summary>
        private void StickyNote_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.System && e.SystemKey == Key.F4)
            {
                e.Handled = true;
                RequestClose();
            }
        }

        /// <summary>
        /// The owner's handler closes the note and forgets it; with no handler the note closes
        /// itself.
        /// </summary>
        private void RequestClose()
        {
            if (closeStickyNote != null)
            {
                closeStickyNote(this, EventArgs.Empty);
            }
            else
            {
                Close();
            }
        }
    }
}
