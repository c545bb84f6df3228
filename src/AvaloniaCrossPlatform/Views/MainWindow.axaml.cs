/*
 * Code-behind for the main window, which only loads its markup.
 */
using Avalonia.Controls;

namespace AvaloniaCrossPlatform.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
