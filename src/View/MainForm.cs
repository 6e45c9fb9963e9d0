using FlowVision.Bll;
using System.Drawing;
using System.Windows.Forms;

namespace FlowVision.View
{
    /// <summary>
    /// The main window: the page served on port 8001, with WebBridge as its window.external.
    /// </summary>
    public class MainForm : Form
    {
        public static MainForm frm;

        public MainForm()
        {
            frm = this;
            Text = "FlowVision";
            ClientSize = new Size(1280, 800);
            var browser = new WebBrowser
            {
                Dock = DockStyle.Fill,
                ObjectForScripting = new WebBridge()
            };
            Controls.Add(browser);
            browser.Navigate("http://localhost:8001/");
        }
    }
}
