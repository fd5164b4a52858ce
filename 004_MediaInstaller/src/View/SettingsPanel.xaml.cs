/*
 * Settings panel; its code-behind only loads the XAML.
 */
using System.Windows.Controls;

namespace MediaInstaller.View
{
    public partial class SettingsPanel : UserControl
    {
        public SettingsPanel()
        {
            InitializeComponent();
        }
    }
}
