/*
 * Steps through one driver's screenshots. Index lives in the page model, and Update recomputes
 * both buttons and rebinds the image after each move.
 */
using System.Windows;
using System.Windows.Controls;
using MediaInstaller.ViewModel.SubPages;

namespace MediaInstaller.View
{
    /// <summary>One screenshot at a time; Previous and Next move the page model's Index.</summary>
    public partial class ScreenshotPage : UserControl
    {
        private readonly MainWindow _window;

        public ScreenshotPage(MainWindow window)
        {
            _window = window;
            InitializeComponent();
            Loaded += (s, e) => Update();
        }

        private ScreenshotPageViewModel Screens
        {
            get { return (ScreenshotPageViewModel)DataContext; }
        }

        private void Update()
        {
            // No DetailModel counts as zero screenshots, so both buttons turn off. With 3
            // screenshots, Index runs 0 to 2, and Next turns off at 2.
            int count = Screens.DetailModel == null ? 0 : Screens.DetailModel.Screenshots.Count;
            Previous.IsEnabled = Screens.Index > 0;
            Next.IsEnabled = Screens.Index < count - 1;
            // Clearing first makes the bindings read Index again, since the same model object is
            // set back.
            Screen.DataContext = null;
            Screen.DataContext = Screens;
        }

        private void OnPrevious(object sender, RoutedEventArgs e)
        {
            Screens.Index--;
            Update();
        }

        private void OnNext(object sender, RoutedEventArgs e)
        {
            Screens.Index++;
            Update();
        }

        private void OnBack(object sender, RoutedEventArgs e)
        {
            _window.ShowMainPage();
        }
    }
}
