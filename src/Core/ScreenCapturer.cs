using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Gatitles.Native;

namespace Gatitles.Core
{
    /// <summary>
    /// Plain result holder with public fields and no logic of its own.
    /// </summary>
    public sealed class CaptureFrameResult
    {
        public byte[] BgraBytes;
        public int Width, Height;
        public bool Changed;
        public float DiffPct;
        public float BrightPixelRatio;
        public bool HasTextCandidates;
    }

    // Ekran yakalayıcı. GDI DIB section ve yeniden kullanılan bir BGRA buffer ile çalışır;
    // buffer'lar yalnızca boyut değiştiğinde yeniden ayrılır.
    public sealed class ScreenCapturer : IDisposable
    {
        private IntPtr _memDc = IntPtr.Zero;
        private IntPtr _dibBitmap = IntPtr.Zero;
        private IntPtr _oldBitmap = IntPtr.Zero;
        private IntPtr _dibBits = IntPtr.Zero;
        /// <summary>
        /// EnsureBuffer compares against these to decide on reuse. ReleaseGdi zeroes them, so the
        /// next call always reallocates.
        /// </summary>
        private int _allocWidth, _allocHeight;
        // Reusable, fixed-size BGRA buffer; grabbed once per allocation.
        private byte[] _bgraBuffer;
        // Grid change-detection state (reused across frames).
        private const int SampleStep = 3;
        /// <summary>
        /// One byte per SampleStep×SampleStep cell. Both grids are sized together in EnsureBuffer.
        /// </summary>
        private byte[] _prevGrid, _currGrid;
        private int _gridLen;
        /// <summary>
        /// When false, the next frame has no previous grid to compare against.
        /// </summary>
        private bool _hasPrevGrid;

        /// <summary>
        /// Resets the frame-change detector's memory of the previous frame.
        /// </summary>
        public void ResetChangeState() { _hasPrevGrid = false; }

        // İstenen indeksteki monitörün sınırlarını döner.
        public static Rectangle GetMonitorBounds(int monitorIndex)
        {
            var screens = Screen.AllScreens;
            // With no screens reported, this falls back to a 1920×1080 rectangle at the origin.
            if (screens == null || screens.Length == 0) return new Rectangle(0, 0, 1920, 1080);
            if (monitorIndex >= 0 && monitorIndex < screens.Length) return screens[monitorIndex].Bounds;
            // Indeks geçersiz: ön plandaki pencerenin monitörüne düş, yoksa PrimaryScreen.
            try
            {
                IntPtr fg = Win32.GetForegroundWindow();
                if (fg != IntPtr.Zero)
                {
                    var fs = Screen.FromHandle(fg);
                    if (fs != null) return fs.Bounds;
                }
            }
            catch { }
            // Covers PrimaryScreen being null while AllScreens is not empty.
            if (Screen.PrimaryScreen == null) return screens[0].Bounds;
            return Screen.PrimaryScreen.Bounds;
        }

        /// <summary>
        /// Copies the screen rectangle into the reused BGRA buffer and compares it with the previous
        /// frame on the SampleStep grid. The returned BgraBytes is that shared buffer, overwritten
        /// by the next call.
        /// </summary>
        public unsafe CaptureFrameResult CaptureRegion(Rectangle rect, int changeThresholdPct, bool forceReturn)
        {
            var result = new CaptureFrameResult { Width = rect.Width, Height = rect.Height };
            if (!EnsureBuffer(rect.Width, rect.Height)) return result;

            IntPtr hScreen = Win32.GetDC(IntPtr.Zero);
            if (hScreen == IntPtr.Zero) return result;
            bool copied;
            try
            {
                copied = Win32.BitBlt(_memDc, 0, 0, rect.Width, rect.Height, hScreen, rect.X, rect.Y,
                    Win32.SRCCOPY | Win32.CAPTUREBLT);
            }
            finally { Win32.ReleaseDC(IntPtr.Zero, hScreen); }
            if (!copied) return result;
            Marshal.Copy(_dibBits, _bgraBuffer, 0, _bgraBuffer.Length);

            // Her hücreden bir piksel: parlaklığı ızgaraya yazılır, önceki kareyle karşılaştırılır.
            // Altyazı renginde (beyaz ya da sarı) olanlar, SoftWhiteYellow filtresinin ölçütüyle sayılır.
            int width = rect.Width, height = rect.Height;
            int changed = 0, bright = 0, cell = 0;
            fixed (byte* px = _bgraBuffer)
            {
                for (int y = 0; y < height; y += SampleStep)
                {
                    for (int x = 0; x < width; x += SampleStep)
                    {
                        int idx = (y * width + x) * 4;
                        int b = px[idx], g = px[idx + 1], r = px[idx + 2];
                        int mxV = Math.Max(r, Math.Max(g, b)), mnV = Math.Min(r, Math.Min(g, b));
                        int lum = (r * 77 + g * 150 + b * 29) >> 8;
                        if ((mxV - mnV <= 68 && mnV > 135) || (r >= 160 && g >= 135 && b <= 155 && r - b >= 42 && lum > 120)) bright++;

                        byte v = (byte)lum;
                        _currGrid[cell] = v;
                        // Small differences are compression or cursor noise, not a new frame.
                        if (_hasPrevGrid && Math.Abs(v - _prevGrid[cell]) > 24) changed++;
                        cell++;
                    }
                }
            }

            result.BgraBytes = _bgraBuffer;
            result.DiffPct = _hasPrevGrid ? changed * 100f / _gridLen : 100f;
            result.Changed = !_hasPrevGrid || forceReturn || result.DiffPct >= changeThresholdPct;
            result.BrightPixelRatio = bright / (float)_gridLen;
            // A handful of sampled cells is enough for a short word such as "Yes".
            result.HasTextCandidates = bright >= 6;

            var tmp = _prevGrid; _prevGrid = _currGrid; _currGrid = tmp;
            _hasPrevGrid = true;
            return result;
        }

        private bool EnsureBuffer(int width, int height)
        {
            if (width <= 0 || height <= 0) return false;
            // A same-size request reuses the DC, DIB and buffers without any GDI calls.
            if (_memDc != IntPtr.Zero && _dibBitmap != IntPtr.Zero && _allocWidth == width && _allocHeight == height) return true;
            ReleaseGdi();
            // The screen DC only serves as a template for the memory DC. The finally block
            // releases it on every path.
            IntPtr hScreen = Win32.GetDC(IntPtr.Zero);
            if (hScreen == IntPtr.Zero) return false;
            try
            {
                _memDc = Win32.CreateCompatibleDC(hScreen);
                if (_memDc == IntPtr.Zero) return false;
                var bmi = new Win32.BITMAPINFO();
                bmi.bmiHeader.biSize = (uint)Marshal.SizeOf(typeof(Win32.BITMAPINFOHEADER));
                bmi.bmiHeader.biWidth = width;
                // Negatif biHeight: DIB üst-aşağı (top-down) yerleşimli olur.
                bmi.bmiHeader.biHeight = -height;
                bmi.bmiHeader.biPlanes = 1;
                // 32 bits per pixel gives 4 bytes per pixel with no row padding, so the row stride
                // is exactly width*4.
                bmi.bmiHeader.biBitCount = 32;
                bmi.bmiHeader.biCompression = 0u; // BI_RGB
                _dibBitmap = Win32.CreateDIBSection(_memDc, ref bmi, 0u, out IntPtr bits, IntPtr.Zero, 0);
                // A half-built state is torn down, so a later call starts from scratch.
                if (_dibBitmap == IntPtr.Zero || bits == IntPtr.Zero) { ReleaseGdi(); return false; }
                // The old bitmap is kept so it can be selected back before the DIB is deleted.
                _oldBitmap = Win32.SelectObject(_memDc, _dibBitmap);
                _dibBits = bits;
                _allocWidth = width;
                _allocHeight = height;
                int byteLen = width * height * 4;
                // The managed buffer is reallocated only when the byte count changes. For example,
                // 1920×1080 needs 8,294,400 bytes.
                if (_bgraBuffer == null || _bgraBuffer.Length != byteLen) _bgraBuffer = new byte[byteLen];
                // Initialize the grid change-detection buffers for the new size.
                // This is ceiling division, so partial edge cells still get a slot. For example,
                // 1920×1080 gives 640×360 = 230,400 cells.
                int gw = (width + SampleStep - 1) / SampleStep, gh = (height + SampleStep - 1) / SampleStep;
                _gridLen = gw * gh;
                // The grids are cleared on resize, so a grid of the old size is never compared
                // with a new one.
                _prevGrid = new byte[_gridLen]; _currGrid = new byte[_gridLen]; _hasPrevGrid = false;
                return true;
            }
            finally { Win32.ReleaseDC(IntPtr.Zero, hScreen); }
        }

        private void ReleaseGdi()
        {
            // The old bitmap must be selected back before the DIB can be deleted, so this step
            // comes first.
            if (_memDc != IntPtr.Zero && _oldBitmap != IntPtr.Zero) { Win32.SelectObject(_memDc, _oldBitmap); _oldBitmap = IntPtr.Zero; }
            if (_dibBitmap != IntPtr.Zero) { Win32.DeleteObject(_dibBitmap); _dibBitmap = IntPtr.Zero; }
            if (_memDc != IntPtr.Zero) { Win32.DeleteDC(_memDc); _memDc = IntPtr.Zero; }
            // The pixel pointer belongs to the DIB memory that was just freed.
            _dibBits = IntPtr.Zero;
            _allocWidth = 0; _allocHeight = 0;
        }

        /// <summary>
        /// ReleaseGdi zeroes every handle, so repeated Dispose calls do nothing.
        /// </summary>
        public void Dispose() { ReleaseGdi(); }
    }
}
