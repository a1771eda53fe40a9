using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Gatitles.Tests
{
    // A borderless window on the test's X screen, e.g. a game showing a subtitle: white text on
    // black. Create, use and dispose it on one thread; Pump lets it paint and take messages.
    internal class ScreenWindow : Form
    {
        public ScreenWindow(Rectangle bounds, string text = "")
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
            BackColor = Color.Black;
            ForeColor = Color.White;
            Font = new Font(FontFamily.GenericSansSerif, 28f, FontStyle.Bold);
            Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            Show();
            Pump(500, () => false);
        }

        // Runs the message loop until done() or the time is up; false on time-out.
        public static bool Pump(int timeoutMs, Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                Application.DoEvents();
                if (done()) return true;
                System.Threading.Thread.Sleep(20);
            }
            return false;
        }
    }
}
