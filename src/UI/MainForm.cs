using System.Windows.Forms;

namespace Gatitles.UI
{
    public sealed class MainForm : Form
    {
        public MainForm(bool startMinimized) { }
    }
}
