// Small replacement for the outside library gong-wpf-dragdrop (GongSolutions.Wpf.DragDrop):
// the handler interface that an element marked with DragDrop.IsDropTarget hands its drags to.
namespace GongSolutions.Wpf.DragDrop
{
    public interface IDropTarget
    {
        /// <summary>Called while a drag moves over the target; sets <see cref="IDropInfo.Effects"/>.</summary>
        void DragOver(IDropInfo dropInfo);

        /// <summary>Called when the dragged data is dropped on the target.</summary>
        void Drop(IDropInfo dropInfo);
    }
}
