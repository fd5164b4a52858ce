/*
 * Shows one driver's details. Its two buttons hand navigation back to the owning MainWindow: one
 * opens the screenshot page, the other returns to the main page.
 */
using System.Windows;
using System.Windows.Controls;

namespace MediaInstaller.View
{
    public partial class DriverDetailPage : UserControl
    {
        private readonly MainWindow _window;

        public DriverDetailPage(MainWindow window)
        {
            _window = window;
            InitializeComponent();
        }

        private void OnScreenshots(object sender, RoutedEventArgs e)
        {
            _window.ShowScreenshots();
        }

        private void OnBack(object sender, RoutedEventArgs e)
        {
            _window.ShowMainPage();
        }
    }
}
