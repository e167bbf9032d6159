// Small replacement for the outside library gong-wpf-dragdrop (GongSolutions.Wpf.DragDrop):
// what a drop target learns about the drag that is over it.
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    public interface IDropInfo
    {
        /// <summary>The dragged item, or the list of dragged items when several are dragged.</summary>
        object Data { get; }

        /// <summary>The drag as it was started, or null when it comes from outside this library.</summary>
        IDragInfo DragInfo { get; }

        /// <summary>The element marked as drop target.</summary>
        UIElement VisualTarget { get; }

        /// <summary>The effect the handler allows; None refuses the drop.</summary>
        DragDropEffects Effects { get; set; }
    }
}
