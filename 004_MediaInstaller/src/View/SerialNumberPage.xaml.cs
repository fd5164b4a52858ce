/*
 * Serial number entry page; its code-behind only loads the XAML.
 */
using System.Windows.Controls;

namespace MediaInstaller.View
{
    public partial class SerialNumberPage : UserControl
    {
        public SerialNumberPage()
        {
            InitializeComponent();
        }
    }
}
