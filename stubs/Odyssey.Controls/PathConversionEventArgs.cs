// Small replacement for the outside library Odyssey.Controls (OdysseyWPF): only the argument
// type of the BreadcrumbBar's PathConversion event, which the window's handler takes.
using System.Windows;

namespace Odyssey.Controls
{
    public class PathConversionEventArgs : RoutedEventArgs
    {
        public enum ConversionMode
        {
            DisplayToEdit,
            EditToDisplay
        }

        public PathConversionEventArgs(ConversionMode mode, string displayPath, string editPath, object root, RoutedEvent routedEvent)
            : base(routedEvent)
        {
            Mode = mode;
            DisplayPath = displayPath;
            EditPath = editPath;
            Root = root;
        }

        public ConversionMode Mode { get; private set; }

        public string DisplayPath { get; set; }

        public string EditPath { get; set; }

        public object Root { get; private set; }
    }
}
