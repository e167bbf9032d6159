// Small replacement for the outside library Odyssey.Controls (OdysseyWPF): only the argument
// type of the BreadcrumbBar's item events, which the window's handlers take.
using System.Windows;

namespace Odyssey.Controls
{
    public class BreadcrumbItemEventArgs : RoutedEventArgs
    {
        public BreadcrumbItemEventArgs(object item, RoutedEvent routedEvent)
            : base(routedEvent)
        {
            Item = item;
        }

        /// <summary>The breadcrumb item the event is about.</summary>
        public object Item { get; private set; }
    }
}
