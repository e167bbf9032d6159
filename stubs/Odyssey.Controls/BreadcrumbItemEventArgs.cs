// Small replacement for the outside library Odyssey.Controls (OdysseyWPF): only the argument
// type of the BreadcrumbBar's item events, which the window's handlers take.
using System.Windows;

namespace Odyssey.Controls
{
    public class BreadcrumbItemEventArgs : RoutedEventArgs
    {
    }
}
