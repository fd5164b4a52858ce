/*
 * Holds the serial number for the input page. The SerialNumber setter only stores the value and
 * raises no change notification.
 */
using MediaInstaller.Model;
using MediaInstaller.ViewModel.SubPages;
using System.Windows;
using System.Windows.Threading;
using SU3;
using Serilog;
using System.Windows.Interop;

namespace MediaInstaller.ViewModel
{
    public class SerialNumberInputPageViewModel : ViewModelBase
    {
        private string _serialNumber;
        public string SerialNumber
        {
            get { return _serialNumber; }
            set { _serialNumber = value; }
        }

        public SerialNumberInputPageViewModel()
        {
        }
    }
}
