/*
 * Model search panel. Picking a model passes the selected item to the main page model's
 * SelectSearchingModelCommand.
 */
using System.Windows.Controls;
using MediaInstaller.ViewModel;

namespace MediaInstaller.View
{
    public partial class ModelSearchPanel : UserControl
    {
        public ModelSearchPanel()
        {
            InitializeComponent();
        }

        private void OnModelSelected(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection also raises SelectionChanged; this check skips it.
            if (Models.SelectedItem != null)
                ((MainPageViewModel)DataContext).SelectSearchingModelCommand.Execute(Models.SelectedItem);
        }
    }
}
