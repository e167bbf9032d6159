// Small replacement for the outside library Borgstrup.EditableTextBlock (a CodeProject
// control): a text that shows as a TextBlock, and as a TextBox while it is in edit mode.
// Text, IsEditable and IsInEditMode are dependency properties, so a cell template can bind
// them. Enter and Escape leave edit mode; Escape restores the old text. Key presses reach the
// control's KeyDown handlers (the TextBox's KeyDown bubbles up to it) after the control has
// taken the edited text, so a handler reading Text on Enter sees the new name.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Borgstrup.EditableTextBlock
{
    public class EditableTextBlock : ContentControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(EditableTextBlock),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));

        public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register(
            "IsEditable", typeof(bool), typeof(EditableTextBlock), new PropertyMetadata(true));

        public static readonly DependencyProperty IsInEditModeProperty = DependencyProperty.Register(
            "IsInEditMode", typeof(bool), typeof(EditableTextBlock), new PropertyMetadata(false, OnIsInEditModeChanged));

        private readonly TextBlock textBlock = new TextBlock();
        private readonly TextBox textBox = new TextBox();
        private string textBeforeEdit;

        public EditableTextBlock()
        {
            Focusable = false;
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            textBox.AddHandler(KeyDownEvent, new KeyEventHandler(TextBox_KeyDown), true);
            textBox.LostKeyboardFocus += (sender, e) => IsInEditMode = false;
            Content = textBlock;
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>False keeps the control in its TextBlock form.</summary>
        public bool IsEditable
        {
            get { return (bool)GetValue(IsEditableProperty); }
            set { SetValue(IsEditableProperty, value); }
        }

        public bool IsInEditMode
        {
            get { return (bool)GetValue(IsInEditModeProperty); }
            set { SetValue(IsInEditModeProperty, value); }
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            EditableTextBlock control = (EditableTextBlock)d;
            control.textBlock.Text = (string)e.NewValue;
            if (!control.IsInEditMode)
            {
                control.textBox.Text = (string)e.NewValue;
            }
        }

        private static void OnIsInEditModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            EditableTextBlock control = (EditableTextBlock)d;
            if ((bool)e.NewValue)
            {
                if (!control.IsEditable)
                {
                    control.IsInEditMode = false;
                    return;
                }
                control.textBeforeEdit = control.Text;
                control.textBox.Text = control.Text;
                control.Content = control.textBox;
                control.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    control.textBox.Focus();
                    control.textBox.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                control.Content = control.textBlock;
            }
        }

        // The text is taken at once; the switch back to the TextBlock waits until the key event
        // has reached the handlers above the TextBox.
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SetCurrentValue(TextProperty, textBox.Text);
                Dispatcher.BeginInvoke(new System.Action(() => IsInEditMode = false));
            }
            else if (e.Key == Key.Escape)
            {
                SetCurrentValue(TextProperty, textBeforeEdit);
                Dispatcher.BeginInvoke(new System.Action(() => IsInEditMode = false));
            }
        }
    }
}
