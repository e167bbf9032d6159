using System.Windows;

namespace ObbeZa
{
    public partial class Browser : Window
    {
        public Browser()
        {
            InitializeComponent();
        }
    }
}
