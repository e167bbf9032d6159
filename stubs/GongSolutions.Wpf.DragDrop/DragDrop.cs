// Small replacement for the outside library gong-wpf-dragdrop (GongSolutions.Wpf.DragDrop):
// the attached properties DragDrop.IsDragSource, DragDrop.IsDropTarget and DragDrop.DropHandler.
// A list marked as drag source starts a WPF drag with the row(s) under the mouse; an element
// marked as drop target hands WPF's drag events to its DropHandler (an IDropTarget).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]

namespace GongSolutions.Wpf.DragDrop
{
    public static class DragDrop
    {
        // Data format under which a drag started here carries its IDragInfo.
        private const string DragInfoFormat = "GongSolutions.Wpf.DragDrop.DragInfo";

        private static DragInfo m_DragInfo;
        private static Point m_DragStartPosition;
        private static object m_ClickSupressItem;

        public static readonly DependencyProperty IsDragSourceProperty =
            DependencyProperty.RegisterAttached("IsDragSource", typeof(bool), typeof(DragDrop),
                new UIPropertyMetadata(false, IsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty =
            DependencyProperty.RegisterAttached("IsDropTarget", typeof(bool), typeof(DragDrop),
                new UIPropertyMetadata(false, IsDropTargetChanged));

        public static readonly DependencyProperty DropHandlerProperty =
            DependencyProperty.RegisterAttached("DropHandler", typeof(IDropTarget), typeof(DragDrop));

        public static bool GetIsDragSource(UIElement target)
        {
            return (bool)target.GetValue(IsDragSourceProperty);
        }

        public static void SetIsDragSource(UIElement target, bool value)
        {
            target.SetValue(IsDragSourceProperty, value);
        }

        public static bool GetIsDropTarget(UIElement target)
        {
            return (bool)target.GetValue(IsDropTargetProperty);
        }

        public static void SetIsDropTarget(UIElement target, bool value)
        {
            target.SetValue(IsDropTargetProperty, value);
        }

        public static IDropTarget GetDropHandler(UIElement target)
        {
            return (IDropTarget)target.GetValue(DropHandlerProperty);
        }

        public static void SetDropHandler(UIElement target, IDropTarget value)
        {
            target.SetValue(DropHandlerProperty, value);
        }

        private static void IsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = d as UIElement;
            if (element == null)
            {
                return;
            }
            element.PreviewMouseLeftButtonDown -= DragSource_PreviewMouseLeftButtonDown;
            element.PreviewMouseLeftButtonUp -= DragSource_PreviewMouseLeftButtonUp;
            element.PreviewMouseMove -= DragSource_PreviewMouseMove;
            if ((bool)e.NewValue)
            {
                element.PreviewMouseLeftButtonDown += DragSource_PreviewMouseLeftButtonDown;
                element.PreviewMouseLeftButtonUp += DragSource_PreviewMouseLeftButtonUp;
                element.PreviewMouseMove += DragSource_PreviewMouseMove;
            }
        }

        private static void IsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = d as UIElement;
            if (element == null)
            {
                return;
            }
            element.PreviewDragEnter -= DropTarget_PreviewDragOver;
            element.PreviewDragOver -= DropTarget_PreviewDragOver;
            element.PreviewDrop -= DropTarget_PreviewDrop;
            element.AllowDrop = (bool)e.NewValue;
            if ((bool)e.NewValue)
            {
                element.PreviewDragEnter += DropTarget_PreviewDragOver;
                element.PreviewDragOver += DropTarget_PreviewDragOver;
                element.PreviewDrop += DropTarget_PreviewDrop;
            }
        }

        /// <summary>The row container of <paramref name="itemsControl"/> under the point, or null.</summary>
        private static DependencyObject ContainerAt(ItemsControl itemsControl, Point position)
        {
            HitTestResult hit = VisualTreeHelper.HitTest(itemsControl, position);
            if (hit == null || hit.VisualHit == null)
            {
                return null;
            }
            for (DependencyObject current = hit.VisualHit; current != null && current != itemsControl; current = VisualTreeHelper.GetParent(current))
            {
                if (current is ScrollBar)
                {
                    return null;
                }
                if (ItemsControl.ItemsControlFromItemContainer(current) == itemsControl)
                {
                    return current;
                }
            }
            return null;
        }

        private static void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            m_DragInfo = null;
            m_ClickSupressItem = null;
            ItemsControl itemsControl = sender as ItemsControl;
            // Only an ItemsControl starts a drag in this stub, while the library also lets a plain
            // UIElement marked as drag source start one.
            if (e.ClickCount != 1 || itemsControl == null)
            {
                return;
            }
            DependencyObject container = ContainerAt(itemsControl, e.GetPosition(itemsControl));
            if (container == null)
            {
                return;
            }
            object item = itemsControl.ItemContainerGenerator.ItemFromContainer(container);
            List<object> items = new List<object>();
            ListBox listBox = sender as ListBox;
            if (listBox != null && listBox.SelectedItems.Contains(item))
            {
                foreach (object selected in listBox.SelectedItems)
                {
                    items.Add(selected);
                }
                // Pressing on a row of a multiple selection would reduce the selection to that
                // row before the drag starts; the press is held back until the button is released.
                if (listBox.SelectedItems.Count > 1 && Keyboard.Modifiers == ModifierKeys.None)
                {
                    m_ClickSupressItem = item;
                    e.Handled = true;
                }
            }
            else
            {
                items.Add(item);
            }
            m_DragInfo = new DragInfo((UIElement)sender, items);
            m_DragStartPosition = e.GetPosition((IInputElement)sender);
        }

        private static void DragSource_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // No drag followed a held-back press: the click now selects that row alone.
            ListBox listBox = sender as ListBox;
            if (m_ClickSupressItem != null && listBox != null)
            {
                listBox.SelectedItems.Clear();
                listBox.SelectedItem = m_ClickSupressItem;
            }
            m_ClickSupressItem = null;
            m_DragInfo = null;
        }

        private static void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            DragInfo dragInfo = m_DragInfo;
            if (dragInfo == null || e.LeftButton != MouseButtonState.Pressed || dragInfo.VisualSource != sender)
            {
                return;
            }
            Point position = e.GetPosition((IInputElement)sender);
            if (Math.Abs(position.X - m_DragStartPosition.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(position.Y - m_DragStartPosition.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }
            m_DragInfo = null;
            m_ClickSupressItem = null;
            DataObject data = new DataObject(DragInfoFormat, dragInfo);
            System.Windows.DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Copy | DragDropEffects.Move);
        }

        private static DropInfo CreateDropInfo(object sender, DragEventArgs e)
        {
            IDragInfo dragInfo = e.Data.GetDataPresent(DragInfoFormat) ? e.Data.GetData(DragInfoFormat) as IDragInfo : null;
            object data = e.Data;
            if (dragInfo != null)
            {
                List<object> items = (List<object>)dragInfo.SourceItems;
                data = items.Count == 1 ? items[0] : (object)items;
            }
            return new DropInfo(data, dragInfo, (UIElement)sender);
        }

        private static void DropTarget_PreviewDragOver(object sender, DragEventArgs e)
        {
            IDropTarget handler = GetDropHandler((UIElement)sender);
            DragDropEffects effects = DragDropEffects.None;
            // Without a DropHandler this stub refuses every drag with None, while the library
            // falls back to its default drop handler.
            if (handler != null)
            {
                DropInfo dropInfo = CreateDropInfo(sender, e);
                handler.DragOver(dropInfo);
                effects = dropInfo.Effects;
            }
            e.Effects = effects;
            e.Handled = true;
        }

        private static void DropTarget_PreviewDrop(object sender, DragEventArgs e)
        {
            IDropTarget handler = GetDropHandler((UIElement)sender);
            DragDropEffects effects = DragDropEffects.None;
            if (handler != null)
            {
                DropInfo dropInfo = CreateDropInfo(sender, e);
                handler.DragOver(dropInfo);
                if (dropInfo.Effects != DragDropEffects.None)
                {
                    handler.Drop(dropInfo);
                }
                effects = dropInfo.Effects;
            }
            e.Effects = effects;
            e.Handled = true;
        }

        private class DragInfo : IDragInfo
        {
            public DragInfo(UIElement visualSource, List<object> sourceItems)
            {
                VisualSource = visualSource;
                SourceItems = sourceItems;
            }

            public UIElement VisualSource { get; private set; }
            public IEnumerable SourceItems { get; private set; }
        }

        /// <summary>
        /// The DropInfo in this stub holds only the data, the drag, the target and the effects,
        /// while the library's DropInfo also gives the target item, the target collection and the
        /// insert position.
        /// </summary>
        private class DropInfo : IDropInfo
        {
            public DropInfo(object data, IDragInfo dragInfo, UIElement visualTarget)
            {
                Data = data;
                DragInfo = dragInfo;
                VisualTarget = visualTarget;
                Effects = DragDropEffects.None;
            }

            public object Data { get; private set; }
            public IDragInfo DragInfo { get; private set; }
            public UIElement VisualTarget { get; private set; }
            public DragDropEffects Effects { get; set; }
        }
    }
}
