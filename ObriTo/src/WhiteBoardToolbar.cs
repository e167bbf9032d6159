using System.Windows;

namespace ObriTo
{
    /// <summary>
    /// Toolbar window of a viewer's whiteboard; CalvaBexSuit keeps one per viewer thread.
    /// </summary>
    public class WhiteBoardToolbar : Window
    {
    }
}
