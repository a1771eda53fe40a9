/*
 * The program's Windows API calls in one place: hotkeys, the screen DC and DIB section used by
 * ScreenCapturer, the foreground window and its process, display affinity, icon handles, DPI
 * awareness and the working-set trim.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Gatitles.Native
{
    /// <summary>
    /// Apart from EnablePerMonitorDpi, TrimMemory and GetForegroundProcessName, every member is a
    /// bare declaration. Those three wrap their calls so that failures are swallowed instead of
    /// thrown.
    /// </summary>
    internal static class Win32
    {
        /// <summary>
        /// Modifier flags are ORed together for RegisterHotKey. MOD_NOREPEAT stops a held key from
        /// sending repeated WM_HOTKEY messages.
        /// </summary>
        public const uint MOD_ALT = 0x0001;
        public const uint MOD_CONTROL = 0x0002;
        public const uint MOD_SHIFT = 0x0004;
        public const uint MOD_NOREPEAT = 0x4000;
        public const int WM_HOTKEY = 0x0312;

        /// <summary>
        /// BitBlt raster operation that copies source pixels unchanged; CAPTUREBLT is ORed into it.
        /// </summary>
        public const uint SRCCOPY = 0x00CC0020;
        // Katmanlı (layered) pencereler de kopyaya girer.
        public const uint CAPTUREBLT = 0x40000000;
        // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2
        private static readonly IntPtr PerMonitorAwareV2 = new IntPtr(-4);

        /// <summary>
        /// Marshalled by layout, so field order and sizes must match the native header exactly. The
        /// caller must set biSize, and the sign of biHeight chooses bottom-up or top-down rows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFOHEADER
        {
            public uint biSize;
            public int biWidth;
            public int biHeight;
            public ushort biPlanes;
            public ushort biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFO
        {
            public BITMAPINFOHEADER bmiHeader;
            /// <summary>
            /// Only one color-table entry is declared.
            /// </summary>
            public uint bmiColors;
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Private: callers use EnablePerMonitorDpi, which falls back to SetProcessDPIAware.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO pbmi, uint usage, out IntPtr bits, IntPtr hSection, uint offset);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr ho);

        [DllImport("gdi32.dll")]
        public static extern bool BitBlt(IntPtr hdc, int x, int y, int cx, int cy, IntPtr hdcSrc, int x1, int y1, uint rop);

        [DllImport("kernel32.dll")]
        private static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr minimumWorkingSetSize, IntPtr maximumWorkingSetSize);

        // Windows 10 1703 öncesinde bağlam API'si yoktur; o zaman sistem DPI farkındalığına düşülür.
        public static void EnablePerMonitorDpi()
        {
            try
            {
                // A false return, such as when awareness was already set, also falls through to
                // the older call.
                if (SetProcessDpiAwarenessContext(PerMonitorAwareV2)) return;
            }
            catch (EntryPointNotFoundException) { }
            try { SetProcessDPIAware(); } catch { }
        }

        // Çalışma kümesini küçültür; -1 geçerli işlemin sözde tanıtıcısıdır.
        public static void TrimMemory()
        {
            // Passing -1 for both sizes asks Windows to drop as many pages as possible from the
            // working set; they are faulted back in on demand.
            try { SetProcessWorkingSetSize(new IntPtr(-1), new IntPtr(-1), new IntPtr(-1)); } catch { }
        }

        /// <summary>
        /// Ön plandaki pencerenin işlem adı, ".exe" ile ("game.exe"); yoksa "".
        /// </summary>
        public static string GetForegroundProcessName(out uint processId)
        {
            // Reset first so the early returns report no process. A failure after
            // GetWindowThreadProcessId keeps the id it already found.
            processId = 0;
            try
            {
                IntPtr hwnd = GetForegroundWindow();
                if (hwnd == IntPtr.Zero) return "";
                GetWindowThreadProcessId(hwnd, out processId);
                if (processId == 0) return "";
                using (var p = Process.GetProcessById((int)processId))
                {
                    // Linux'ta Mono başka bir işlemi bağlantının hedef dosyasıyla adlandırır
                    // (display için "display-im6.q16"); başlatıldığı ad komut satırının ilk sözcüğüdür.
                    string cmdline = "/proc/" + processId + "/cmdline";
                    // The cmdline file is read only for other processes and only where it exists.
                    // Its first NUL-separated field is the launch path, and its file name gets
                    // ".exe" appended.
                    if (processId != (uint)Process.GetCurrentProcess().Id && File.Exists(cmdline))
                    {
                        string argv0 = File.ReadAllText(cmdline).Split('\0')[0];
                        if (argv0.Length > 0) return Path.GetFileName(argv0) + ".exe";
                    }
                    return p.ProcessName + ".exe";
                }
            }
            catch
            {
                return "";
            }
        }
    }
}
