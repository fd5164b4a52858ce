/*
 * Exposes one DriverItemModel for the detail page and notifies bindings whenever Model is
 * replaced.
 */
using MediaInstaller.Model;
using Serilog;
using System.Windows;

namespace MediaInstaller.ViewModel.SubPages
{
    public class DriverDetailPageViewModel : ViewModelBase
    {
        private DriverItemModel _model;

        public DriverItemModel Model
        {
            get { return _model; }
            set 
            {
                _model = value;
                RaisePropertyChanged(() => Model);
            }
        }
    }
}
