/*
 * Holds two fixed colour palettes, a shared current palette, a set of shared fonts and a routine
 * that draws a small 32-pixel icon. SetTheme only swaps which palette Current refers to, so code
 * that reads Theme.Current sees the change on its next read, while code that kept the old palette
 * reference does not. CreateAppIcon draws onto a bitmap, turns it into a native icon handle,
 * clones that into a managed Icon and then frees the handle. The icon's colours are literal values
 * and do not follow the chosen palette.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace Gatitles.UI
{
    /// <summary>
    /// A bag of public mutable fields; Dark and Light below are readonly references, but their
    /// fields can still be assigned, and any such change is seen by every holder of that instance.
    /// </summary>
    public class FlatPalette
    {
        public bool IsDark;

        public Color WindowBg;
        public Color SidebarBg;
        public Color SurfaceBg;
        public Color InputBg;
        public Color HoverBg;
        public Color ActiveNavBg;

        public Color Border;
        public Color SubtleBorder;

        public Color TextPrimary;
        public Color TextSecondary;

        public Color Accent;
        public Color AccentHover;
        public Color AccentText;

        public Color ActiveGreen;
        public Color ActiveGreenHover;
        public Color DangerRed;
        public Color DangerRedHover;

        public Color TrackBg;
        public Color KnobColor;
    }

    public static class Theme
    {
        /// <summary>
        /// Backgrounds sit low on the grey scale with near-white text; in both palettes each Hover
        /// colour is a few steps lighter than its base, for example Accent 72,102,132 against
        /// AccentHover 86,118,150.
        /// </summary>
        public static readonly FlatPalette Dark = new FlatPalette
        {
            IsDark = true,
            WindowBg = Color.FromArgb(24, 24, 24),
            SidebarBg = Color.FromArgb(20, 20, 20),
            SurfaceBg = Color.FromArgb(32, 32, 32),
            InputBg = Color.FromArgb(26, 26, 26),
            HoverBg = Color.FromArgb(44, 44, 44),
            ActiveNavBg = Color.FromArgb(46, 46, 46),

            Border = Color.FromArgb(56, 56, 56),
            SubtleBorder = Color.FromArgb(42, 42, 42),

            TextPrimary = Color.FromArgb(236, 236, 236),
            TextSecondary = Color.FromArgb(154, 154, 154),

            Accent = Color.FromArgb(72, 102, 132),
            AccentHover = Color.FromArgb(86, 118, 150),
            AccentText = Color.FromArgb(245, 245, 245),

            ActiveGreen = Color.FromArgb(56, 112, 82),
            ActiveGreenHover = Color.FromArgb(66, 128, 95),
            DangerRed = Color.FromArgb(148, 66, 66),
            DangerRedHover = Color.FromArgb(166, 78, 78),

            TrackBg = Color.FromArgb(52, 52, 52),
            KnobColor = Color.FromArgb(215, 215, 215)
        };

        /// <summary>
        /// Reverses the grey ordering: text is 28 grey on near-white surfaces, and HoverBg at 222
        /// is darker than SurfaceBg at 252, whereas in Dark HoverBg at 44 is lighter than SurfaceBg
        /// at 32.
        /// </summary>
        public static readonly FlatPalette Light = new FlatPalette
        {
            IsDark = false,
            WindowBg = Color.FromArgb(242, 242, 242),
            SidebarBg = Color.FromArgb(232, 232, 232),
            SurfaceBg = Color.FromArgb(252, 252, 252),
            InputBg = Color.FromArgb(255, 255, 255),
            HoverBg = Color.FromArgb(222, 222, 222),
            ActiveNavBg = Color.FromArgb(214, 214, 214),

            Border = Color.FromArgb(200, 200, 200),
            SubtleBorder = Color.FromArgb(218, 218, 218),

            TextPrimary = Color.FromArgb(28, 28, 28),
            TextSecondary = Color.FromArgb(100, 100, 100),

            Accent = Color.FromArgb(56, 88, 120),
            AccentHover = Color.FromArgb(70, 104, 138),
            AccentText = Color.FromArgb(255, 255, 255),

            ActiveGreen = Color.FromArgb(46, 104, 72),
            ActiveGreenHover = Color.FromArgb(56, 120, 84),
            DangerRed = Color.FromArgb(156, 62, 62),
            DangerRedHover = Color.FromArgb(176, 74, 74),

            TrackBg = Color.FromArgb(204, 204, 204),
            KnobColor = Color.FromArgb(64, 64, 64)
        };

        /// <summary>
        /// Starts as Dark until SetTheme runs; it is a plain static field, so other code can also
        /// assign it directly.
        /// </summary>
        public static FlatPalette Current = Dark;

        public static void SetTheme(Gatitles.Models.AppThemeMode mode)
        {
            // Any value other than FlatLight, including an int cast to the enum that is outside
            // its members, selects Dark.
            Current = (mode == Gatitles.Models.AppThemeMode.FlatLight) ? Light : Dark;
        }

        /// <summary>
        /// Created once when Theme is first used and never disposed here; they are sized in points,
        /// unlike the pixel-sized icon font below.
        /// </summary>
        public static Font FontRegular = new Font("Segoe UI", 9f, FontStyle.Regular);
        public static Font FontMedium = new Font("Segoe UI Semibold", 9f, FontStyle.Regular);
        public static Font FontBold = new Font("Segoe UI", 9f, FontStyle.Bold);
        public static Font FontSmall = new Font("Segoe UI", 8.2f, FontStyle.Regular);
        public static Font FontSection = new Font("Segoe UI Semibold", 10f, FontStyle.Regular);
        public static Font FontTitle = new Font("Segoe UI Semibold", 12f, FontStyle.Regular);
        public static Font FontMono = new Font("Consolas", 8.5f, FontStyle.Regular);

        /// <summary>
        /// Returns a new Icon on each call, which the caller then holds; isActive switches the fill
        /// and border between green and dark grey.
        /// </summary>
        public static Icon CreateAppIcon(bool isActive)
        {
            using (var bmp = new Bitmap(32, 32))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    // Clearing to transparent keeps the pixels outside the drawn square
                    // see-through in the final icon.
                    g.Clear(Color.Transparent);

                    var fill = isActive ? Color.FromArgb(56, 112, 82) : Color.FromArgb(34, 34, 34);
                    var border = isActive ? Color.FromArgb(90, 150, 116) : Color.FromArgb(95, 95, 95);

                    using (var brush = new SolidBrush(fill))
                    using (var pen = new Pen(border, 2f))
                    {
                        // The 2-pixel pen is centred on the rectangle's edge, so the border
                        // spreads about one pixel beyond the fill on each side.
                        g.FillRectangle(brush, 2, 2, 28, 28);
                        g.DrawRectangle(pen, 2, 2, 28, 28);
                    }

                    // GraphicsUnit.Pixel fixes the letter at 13 bitmap pixels, independent of the
                    // display's DPI.
                    using (var f = new Font("Segoe UI", 13, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (var tb = new SolidBrush(Color.FromArgb(242, 242, 242)))
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    {
                        // The layout box runs from y 3 to y 22, ending just above the bar at y 23,
                        // so the centred letter stays clear of it.
                        g.DrawString("G", f, tb, new RectangleF(2, 3, 28, 19), sf);
                    }

                    using (var db = new SolidBrush(Color.FromArgb(220, 220, 220)))
                    {
                        // The 18-pixel bar starts at x 7, which centres it in the 32-pixel width
                        // because (32 - 18) / 2 = 7.
                        g.FillRectangle(db, 7, 23, 18, 3);
                    }

                    // GetHicon creates a native icon handle that the Bitmap does not own, so it
                    // has to be released separately.
                    IntPtr iconHandle = bmp.GetHicon();
                    try
                    {
                        // Icon.FromHandle does not own the handle, so the clone is taken to keep
                        // its own copy that stays valid after the handle is destroyed.
                        return (Icon)Icon.FromHandle(iconHandle).Clone();
                    }
                    finally
                    {
                        // Calling DestroyIcon in finally releases the handle whether or not the
                        // clone succeeds.
                        Gatitles.Native.Win32.DestroyIcon(iconHandle);
                    }
                }
            }
        }
    }
}
