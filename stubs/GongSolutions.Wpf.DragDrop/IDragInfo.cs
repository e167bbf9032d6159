// Small replacement for the outside library gong-wpf-dragdrop (GongSolutions.Wpf.DragDrop):
// the drag started from an element marked with DragDrop.IsDragSource.
using System.Collections;
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    public interface IDragInfo
    {
        /// <summary>The element the drag started from.</summary>
        UIElement VisualSource { get; }

        /// <summary>The dragged items: the selection when the item under the mouse is selected, else that item.</summary>
        IEnumerable SourceItems { get; }
    }
}
