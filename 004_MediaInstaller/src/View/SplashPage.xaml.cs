/*
 * Splash page shown until the start-up handshake ends.
 */
using System.Windows.Controls;

namespace MediaInstaller.View
{
    public partial class SplashPage : UserControl
    {
        public SplashPage()
        {
            InitializeComponent();
        }
    }
}
