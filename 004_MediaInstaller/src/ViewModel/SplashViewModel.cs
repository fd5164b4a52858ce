/*
 * Splash screen view model. Its only state is a WindowMaximized flag, which notifies bindings on
 * every assignment, even when the value stays the same.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SU3;
using Serilog;

namespace MediaInstaller.ViewModel
{
    public class SplashViewModel : ViewModelBase
    {

        private bool _isWindowMaximized;

        public bool WindowMaximized
        {
            get { return _isWindowMaximized; }
            set
            {
                _isWindowMaximized = value;
                this.RaisePropertyChanged(() => WindowMaximized);
            }
        }

        public SplashViewModel()
        {
        }
    }
}
