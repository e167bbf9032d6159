using System.Windows;

namespace ObriTo
{
    public partial class CalvaBexSuit : Window
    {
        public CalvaBexSuit()
        {
            InitializeComponent();
        }
    }
}
