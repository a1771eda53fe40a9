/*
 * Drives the real overlay form under a live message loop and checks its layout helpers. ShowUpdate
 * shows or hides the form from a SubtitleUpdateEvent, and Pump lets timers and painting run
 * between assertions. Drag mode is exercised with real pointer input from xdotool. WrapLines and
 * PlaceLines take fixed sizes, so every expected number can be traced by hand.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Gatitles.Core;
using Gatitles.Models;
using Gatitles.UI;
using Xunit;

namespace Gatitles.Tests
{
    public class OverlayTests
    {
        /// <summary>
        /// Expected positions below are measured against these 1920 by 1080 bounds.
        /// </summary>
        private static readonly Rectangle Monitor = new Rectangle(0, 0, 1920, 1080);

        /// <summary>
        /// Only the speaker and translated body vary per test; the original text, monitor and
        /// capture region stay fixed.
        /// </summary>
        private static SubtitleUpdateEvent Line(string speaker, string body) => new SubtitleUpdateEvent
        {
            Speaker = speaker, TranslatedBody = body, OriginalText = "Hello world", Visible = true,
            MonitorBounds = Monitor, CaptureRegion = new Rectangle(269, 799, 1382, 227)
        };

        /// <summary>
        /// Checks until before each pass and waits the full time when until is null. It does not
        /// report whether until was met; callers assert afterwards.
        /// </summary>
        private static void Pump(int ms, Func<bool> until = null)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms && (until == null || !until())) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        }

        /// <summary>
        /// Compares exact ARGB values over every pixel, so blended edge pixels never match. The
        /// test passes only if some pixel has precisely the configured colour.
        /// </summary>
        private static bool HasColor(Bitmap bmp, Color c)
        {
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                    if (bmp.GetPixel(x, y).ToArgb() == c.ToArgb()) return true;
            return false;
        }

        /// <summary>
        /// With animation off the form is shown at once. Its centre must lie within 2 px of 960 and
        /// its bottom between 1046 and 1054. Both the text colour and the speaker colour must
        /// appear in the drawn bitmap.
        /// </summary>
        [Fact]
        public void UpdateEventShowsTextAtBottomCentre()
        {
            var s = new AppSettings { AnimationType = SubtitleAnimationType.None };
            using (var overlay = new SubtitleOverlayForm(s))
            {
                overlay.ShowUpdate(Line("ANA", "Hola mundo"));
                Pump(100);

                Assert.True(overlay.Visible);
                Rectangle b = overlay.Bounds;
                Assert.InRange(b.Left + b.Width / 2, 958, 962);
                // The box (padding 10) ends 44 px above the bottom; outline and shadow add a few.
                Assert.InRange(b.Bottom, 1080 - 44 + 10, 1080 - 44 + 10 + 8);
                using (var bmp = new Bitmap(b.Width, b.Height))
                {
                    overlay.DrawToBitmap(bmp, new Rectangle(0, 0, b.Width, b.Height));
                    Assert.True(HasColor(bmp, AppSettings.ParseHexColor(s.TextColorHex, Color.Empty)));
                    Assert.True(HasColor(bmp, AppSettings.ParseHexColor(s.SpeakerColorHex, Color.Empty)));
                }
            }
        }

        /// <summary>
        /// Fade-in 0 makes the show immediate. With a 150 ms fade-out, the form is still visible
        /// right after the hide event and hides only once the fade has run under the message loop.
        /// </summary>
        [Fact]
        public void HideEventFadesOutThenHides()
        {
            var s = new AppSettings { AnimationType = SubtitleAnimationType.Fade, FadeInMs = 0, FadeOutMs = 150 };
            using (var overlay = new SubtitleOverlayForm(s))
            {
                overlay.ShowUpdate(Line("", "Hola mundo"));
                Assert.True(overlay.Visible);

                overlay.ShowUpdate(new SubtitleUpdateEvent { Visible = false });
                Assert.True(overlay.Visible);
                Pump(1500, () => !overlay.Visible);
                Assert.False(overlay.Visible);
            }
        }

        /// <summary>
        /// The drag moves the pointer 30 px right and 100 px up. The bottom margin goes from 44 to
        /// 144 and the offset from 0 to 30. PositionChanged reports them as (bottom, offsetX), and
        /// the same margin lands in the settings.
        /// </summary>
        [Fact]
        public void DragModeStoresNewMargins()
        {
            var s = new AppSettings { AnimationType = SubtitleAnimationType.None };
            int[] raised = null;
            using (var overlay = new SubtitleOverlayForm(s))
            {
                overlay.PositionChanged += (bottom, offsetX) => raised = new[] { bottom, offsetX };
                overlay.ShowUpdate(Line("", "Hola mundo"));
                overlay.ToggleDragMode();
                Pump(200);

                Point from = new Point(overlay.Left + overlay.Width / 2, overlay.Top + overlay.Height / 2);
                // xdotool moves the real pointer in steps with pauses, so the form sees
                // intermediate moves while this thread keeps pumping.
                var drag = Process.Start(new ProcessStartInfo("xdotool",
                    $"mousemove {from.X} {from.Y} mousedown 1 sleep 0.2 mousemove {from.X + 20} {from.Y - 60} sleep 0.2 mousemove {from.X + 30} {from.Y - 100} sleep 0.2 mouseup 1")
                    { UseShellExecute = false });
                // Pumps until the drag process exits, then briefly more, so the last mouse events
                // are handled before drag mode is switched off.
                Pump(5000, () => drag.HasExited);
                Pump(200);
                overlay.ToggleDragMode();

                Assert.Equal(new[] { 144, 30 }, raised);
                Assert.Equal(144, s.BottomMarginPx);
                Assert.InRange(overlay.Bottom, 1080 - 144, 1080 - 144 + 18);
            }
        }

        // ---------- Yerleşim kuralları ----------

        private static float TenPerChar(string s) => s.Length * 10f;

        /// <summary>
        /// Ten pixels per character and a width of 100 allow ten characters. "aaa bbb ccc" would be
        /// eleven, so it breaks after "bbb", and "eeeeeeee f" fits exactly.
        /// </summary>
        [Fact]
        public void WrapKeepsEachLineWithinWidth()
        {
            var lines = SubtitleOverlayForm.WrapLines("aaa bbb ccc dddd eeeeeeee f", TenPerChar, 100, 6);
            Assert.Equal(new[] { "aaa bbb", "ccc dddd", "eeeeeeee f" }, lines);
        }

        /// <summary>
        /// The cut line gets "…", which counts as one character. "ccc dddd…" is nine characters and
        /// fits. "ccccc dddd…" would be eleven, so letters are dropped until "ccccc ddd…" fits.
        /// </summary>
        [Fact]
        public void WrapCutsPastMaxLinesWithEllipsis()
        {
            var lines = SubtitleOverlayForm.WrapLines("aaa bbb ccc dddd eeeeeeee f", TenPerChar, 100, 2);
            Assert.Equal(new[] { "aaa bbb", "ccc dddd…" }, lines);

            lines = SubtitleOverlayForm.WrapLines("aaa bbb ccccc dddd eeeeeeee f", TenPerChar, 100, 2);
            Assert.Equal("ccccc ddd…", lines[1]);
        }

        /// <summary>
        /// Lines stack upward from the bottom margin at 460. The 20 px line starts at 440, and 4 px
        /// spacing puts the 30 px line at 406. Centre places the 200 px line at 420 and the 100 px
        /// line at 470, and Right ends both lines at 770.
        /// </summary>
        [Theory]
        [InlineData(SubtitleAlignMode.Center, 420, 470)]
        [InlineData(SubtitleAlignMode.Left, 270, 270)]
        [InlineData(SubtitleAlignMode.Right, 570, 670)]
        public void LinesAlignInColumnAboveBottomMargin(SubtitleAlignMode align, int x0, int x1)
        {
            // Column: half of 1000 px, centred 20 px right of the monitor's centre (270..770).
            var s = new AppSettings { Alignment = align, MaxWidthPct = 50, OffsetXPx = 20, BottomMarginPx = 40, LineSpacingPx = 4 };
            Rectangle box;
            var rects = SubtitleOverlayForm.PlaceLines(new[] { new Size(200, 30), new Size(100, 20) }, s, new Rectangle(0, 0, 1000, 500), Rectangle.Empty, out box);

            Assert.Equal(new Rectangle(x0, 406, 200, 30), rects[0]);
            Assert.Equal(new Rectangle(x1, 440, 100, 20), rects[1]);
        }

        /// <summary>
        /// FitText pads the widest line, 200 px, by 18 px each side, giving 236 wide at x 382
        /// around centre 500. It pads the 54 px stack by 10 px above and below, giving y 396 and
        /// height 74. FixedWidth pads the 500 px column instead. CoverCaptureRegion returns the
        /// capture region unchanged.
        /// </summary>
        [Theory]
        [InlineData(BackgroundBoxMode.FitText, 382, 396, 236, 74)]
        [InlineData(BackgroundBoxMode.FixedWidth, 232, 396, 536, 74)]
        [InlineData(BackgroundBoxMode.CoverCaptureRegion, 100, 300, 800, 150)]
        public void BackgroundBoxFollowsMode(BackgroundBoxMode mode, int x, int y, int w, int h)
        {
            var s = new AppSettings { BackgroundMode = mode, MaxWidthPct = 50, BottomMarginPx = 40, LineSpacingPx = 4, BackgroundPaddingX = 18, BackgroundPaddingY = 10 };
            Rectangle box;
            SubtitleOverlayForm.PlaceLines(new[] { new Size(200, 30), new Size(100, 20) }, s, new Rectangle(0, 0, 1000, 500), new Rectangle(100, 300, 800, 150), out box);

            Assert.Equal(new Rectangle(x, y, w, h), box);
        }
    }
}
