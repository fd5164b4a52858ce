/*
 * View model for the main window. It adds no members of its own, so all of its binding support
 * comes from ViewModelBase.
 */
using MediaInstaller.ViewModel.SubViews;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32.TaskScheduler;
using MediaInstaller.Model;
using MediaInstaller.Timer;
using SU3;
using Serilog;

namespace MediaInstaller.ViewModel
{
    public class MainWindowViewModel : ViewModelBase
    {
        public MainWindowViewModel()
        {

        }
    }
}
