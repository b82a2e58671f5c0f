using System.Windows;

namespace Loura.Core.WPF.Views
{
    public class MainWindow : Window
    {
        public MainWindow()
        {
            Title = "PD-Luna";
        }
    }
}
