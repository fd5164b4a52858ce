/*
 * EULA page; MainWindow supplies its shared EULA model as DataContext.
 */
using System.Windows.Controls;

namespace MediaInstaller.View
{
    public partial class EulaPage : UserControl
    {
        public EulaPage()
        {
            InitializeComponent();
        }
    }
}
