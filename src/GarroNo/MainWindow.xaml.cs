/*
 * Code-behind of the main window; InitializeComponent loads its XAML layout.
 */
using System.Windows;

namespace GarroNo
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
