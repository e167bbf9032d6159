using System.Windows;

namespace ObriTo
{
    /// <summary>
    /// Start of the main window, and the settings the other parts read as App.X.
    /// </summary>
    public partial class App : Application
    {
    }
}
