// Small replacement for the outside library Odyssey.Controls (OdysseyWPF): only the argument
// type of the BreadcrumbBar's PathConversion event, which the window's handler takes.
using System.Windows;

namespace Odyssey.Controls
{
    public class PathConversionEventArgs : RoutedEventArgs
    {
    }
}
