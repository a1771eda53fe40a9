/*
 * Enforces a single running copy per session through a named mutex, applies process-wide display
 * settings, reads a minimized-start flag from the arguments and runs the main form's message loop
 * until it closes, releasing the mutex afterwards.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Gatitles.Native;
using Gatitles.UI;

namespace Gatitles
{
    internal static class Program
    {
        private static Mutex _singleInstanceMutex;

        [STAThread]
        private static void Main(string[] args)
        {
            bool isNewInstance;
            // Because the mutex is owned from creation, a second launch receives isNewInstance
            // false, shows a notice and exits without touching the running copy.
            _singleInstanceMutex = new Mutex(true, "Local\\gatitles_single_instance_v1", out isNewInstance);
            if (!isNewInstance)
            {
                MessageBox.Show(
                    "gatitles zaten arka planda çalışıyor. Sistem tepsisini (sağ alt) kontrol edin.",
                    "gatitles",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            try
            {
                Win32.EnablePerMonitorDpi();
                Application.EnableVisualStyles();
                // Both rendering calls must come before any window is created.
                Application.SetCompatibleTextRenderingDefault(false);

                bool startMinimized = false;
                if (args != null)
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (string.Equals(args[i], "--minimized", StringComparison.OrdinalIgnoreCase))
                        {
                            startMinimized = true;
                        }
                    }
                }

                Application.Run(new MainForm(startMinimized));
            }
            finally
            {
                // ReleaseMutex is guarded so that Dispose still runs even if the release throws.
                try { _singleInstanceMutex.ReleaseMutex(); } catch { }
                _singleInstanceMutex.Dispose();
            }
        }
    }
}
