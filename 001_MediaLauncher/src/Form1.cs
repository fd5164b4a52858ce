/*
 * Empty main window whose constructor only runs the designer-generated setup.
 */
using System.Windows.Forms;

namespace MediaLauncher
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }
    }
}
