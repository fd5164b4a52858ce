/*
 * Tutorial page; MainWindow gives it a new model each time.
 */
using System.Windows.Controls;

namespace MediaInstaller.View
{
    public partial class TutorialPage : UserControl
    {
        public TutorialPage()
        {
            InitializeComponent();
        }
    }
}
