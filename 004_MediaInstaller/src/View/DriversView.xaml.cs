/*
 * Driver list view; its code-behind only loads the XAML.
 */
using System.Windows.Controls;

namespace MediaInstaller.View
{
    public partial class DriversView : UserControl
    {
        public DriversView()
        {
            InitializeComponent();
        }
    }
}
