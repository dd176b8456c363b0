using System.ComponentModel;
using System.Windows.Forms;

namespace InspireScanCode
{
    public partial class Form1 : Form
    {
        private NotifyIcon notifyIcon;

        private ToolStripMenuItem exitMenuItem;

        private IContainer components;

        private ContextMenuStrip contextMenuStrip;
    }
}
