using System.Windows;

namespace ObbeZa
{
    /// <summary>
    /// Start of the file-transfer window. ObriTo starts ObbeZa.exe with Base64-encoded
    /// positional arguments; they are decoded here before the Browser window opens.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            new Browser().Show();
        }
    }
}
