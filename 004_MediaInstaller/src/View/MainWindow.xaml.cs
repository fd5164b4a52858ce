/*
 * Shows one UserControl at a time in PageHost, switching in answer to the page model's events and
 * its state machine's events. Every handler goes through OnUi, so the page change runs on the
 * window's dispatcher whatever thread raised the event. One MainPage instance is kept and shown
 * again, so its tab selection stays; the other pages are built anew on each event. The splash page
 * stays up until the handshake ends. Success shows the main page; failure reports the engine lost
 * and starts the service download.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MediaInstaller.ViewModel;
using MediaInstaller.ViewModel.SubPages;

namespace MediaInstaller.View
{
    /// <summary>
    /// Shows one page at a time and moves between them on the main page's and its state
    /// machine's events.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainPageViewModel _page;
        /// <summary>
        /// Kept for the window's lifetime. Each Show(_mainPage) puts this same control back into
        /// the tree, which raises Loaded again and so asks for the driver list again.
        /// </summary>
        private readonly MainPage _mainPage = new MainPage();

        public MainWindow(MainPageViewModel page)
        {
            InitializeComponent();
            _page = page;
            DataContext = page;
            Show(new SplashPage { DataContext = new SplashViewModel() });

            // App also handles this event; here prepared false skips the main page and goes
            // straight to the engine-lost message.
            page.CompletePrepareEvent += prepared => OnUi(() =>
            {
                if (prepared) Show(_mainPage);
                else OnEngineLost();
            });
            // Index picks the tab; for example, 2 selects the third panel on both the page model
            // and the Panels control.
            page.ChangePanelEvent += index => OnUi(() =>
            {
                page.SelectedIndex = index;
                _mainPage.Panels.SelectedIndex = index;
                // A first-run page stays until its own reply moves on.
                if (!(PageHost.Content is EulaPage || PageHost.Content is TutorialPage || PageHost.Content is SerialNumberPage))
                    Show(_mainPage);
            });
            page.ShowServiceDownloadEvent += () => OnUi(OnEngineLost);

            // The EULA text is read when its page is first shown, once the language is loaded.
            page.StateMachine.EulaEvent += () => OnUi(() => Show(new EulaPage { DataContext = page.EulaVM ?? (page.EulaVM = new EULAPageViewModel()) }));
            page.StateMachine.TutorialEvent += () => OnUi(() => Show(new TutorialPage { DataContext = new TutorialPageViewModel() }));
            page.StateMachine.SerialNumberEvent += () => OnUi(() => Show(new SerialNumberPage { DataContext = new SerialNumberInputPageViewModel() }));
            page.StateMachine.StandByEvent += () => OnUi(() => Show(_mainPage));
            // Only the restart prompt gets OK and Cancel. OK runs OnRebootEvent, and Cancel does
            // nothing.
            page.StateMachine.RebootEvent += () => OnUi(() => ShowMessage("A restart is needed to finish the installation.", page.OnRebootEvent));
            page.StateMachine.NotSupportEvent += () => OnUi(() => ShowMessage("This computer is not supported.", null));
            page.StateMachine.NetworkErrorEvent += () => OnUi(() => ShowMessage("The installer could not read the medium.", null));

            // A change of DriversVM.DetailModel opens the driver detail page; see
            // OnDriversChanged.
            page.DriversVM.PropertyChanged += OnDriversChanged;
            // The driver list is asked for each time the main page comes up.
            _mainPage.Loaded += (s, e) => page.RefreshDriverListCommand.Execute(null);
        }

        /// <summary>
        /// Reached from a failed handshake or from ShowServiceDownloadEvent. The box is modal, so
        /// the service download command runs only after the user closes it.
        /// </summary>
        private void OnEngineLost()
        {
            MessageBox.Show(this, "The update engine does not answer.", Title);
            _page.LaunchServiceDownloadCommand.Execute(null);
        }

        private void OnDriversChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a non-null DetailModel navigates, so clearing the selection leaves the current
            // page as it is.
            if (e.PropertyName == nameof(_page.DriversVM.DetailModel) && _page.DriversVM.DetailModel != null)
            {
                OnUi(() => Show(new DriverDetailPage(this) { DataContext = new DriverDetailPageViewModel { Model = _page.DriversVM.DetailModel } }));
            }
        }

        internal void ShowScreenshots()
        {
            // DetailModel is read at click time, so the page shows whichever driver DriversVM
            // holds now, starting at the first screenshot.
            var screenshots = new ScreenshotPageViewModel { DetailModel = _page.DriversVM.DetailModel, Index = 0 };
            Show(new ScreenshotPage(this) { DataContext = screenshots });
        }

        internal void ShowMainPage()
        {
            Show(_mainPage);
        }

        private void Show(UserControl page)
        {
            PageHost.Content = page;
        }

        private void ShowMessage(string text, Action confirmed)
        {
            // With no confirm action the box has only OK, and confirmed is invoked only when OK is
            // chosen.
            if (MessageBox.Show(this, text, Title, confirmed == null ? MessageBoxButton.OK : MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                confirmed?.Invoke();
        }

        private void OnUi(Action action)
        {
            // BeginInvoke queues the action without waiting, so the raising thread does not block
            // and page changes run in queue order.
            Dispatcher.BeginInvoke(action);
        }
    }
}
