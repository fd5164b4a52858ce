/*
 * Shared base for the view models. It adds nothing to MVVMBase, whose hierarchy supplies
 * RaisePropertyChanged.
 */
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Foundation.MVVM;
using Serilog;

namespace MediaInstaller.ViewModel
{
    public class ViewModelBase : MVVMBase
    {
        public ViewModelBase()
        {
        }
    }
}
