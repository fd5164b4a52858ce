/*
 * Main page holding the tabbed panels. Its cancel button closes the dialog by clearing
 * DialogEnabled on the MainPageViewModel in its DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using MediaInstaller.ViewModel;

namespace MediaInstaller.View
{
    public partial class MainPage : UserControl
    {
        public MainPage()
        {
            InitializeComponent();
        }

        private void OnDialogCancel(object sender, RoutedEventArgs e)
        {
            ((MainPageViewModel)DataContext).DialogEnabled = false;
        }
    }
}
