/*
 * Checks the platform pieces against a real X display. ScreenCapturer reads a region drawn by
 * ScreenWindow, and OcrEngineService reads that frame back. HotkeyManager receives a key press
 * sent by xdotool through a window's message handler. The English spelling lookup is also checked.
 * Each test creates its window, pumps messages so it paints, and disposes it at the end.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Gatitles.Core;
using Gatitles.Models;
using Xunit;

namespace Gatitles.Tests
{
    // The Windows layer as the program joins it, on the test's X screen: screen capture, OCR of a
    // captured frame, a global hotkey reaching the window, the spelling service.
    public class PlatformTests
    {
        private const string Sentence = "Where is the key to the castle?";
        /// <summary>
        /// A 1200 by 90 band near the bottom of the screen, where the window draws its sentence and
        /// where capture reads.
        /// </summary>
        private static readonly Rectangle SubtitleArea = new Rectangle(360, 800, 1200, 90);

        /// <summary>
        /// The first capture counts as changed. An identical second capture reports no change and a
        /// diff of 0, while forceReturn reports changed anyway. After new text is drawn, a capture
        /// reports a change between 2 and 100 percent. Frames hold four bytes per pixel.
        /// </summary>
        [Fact]
        public void CaptureSeesScreenChanges()
        {
            using (var window = new ScreenWindow(SubtitleArea, Sentence))
            using (var capturer = new ScreenCapturer())
            {
                var first = capturer.CaptureRegion(SubtitleArea, 2, forceReturn: false);
                Assert.True(first.Changed);
                Assert.True(first.HasTextCandidates);
                Assert.Equal(SubtitleArea.Width * SubtitleArea.Height * 4, first.BgraBytes.Length);

                var same = capturer.CaptureRegion(SubtitleArea, 2, forceReturn: false);
                Assert.False(same.Changed);
                Assert.Equal(0f, same.DiffPct);
                Assert.True(capturer.CaptureRegion(SubtitleArea, 2, forceReturn: true).Changed);

                window.Controls[0].Text = "It is under the old stone.";
                CaptureFrameResult next = null;
                Assert.True(ScreenWindow.Pump(3000, () => (next = capturer.CaptureRegion(SubtitleArea, 2, forceReturn: false)).Changed));
                Assert.InRange(next.DiffPct, 2f, 100f);
            }
        }

        [Fact]
        public void CapturedSubtitleIsRecognized()
        {
            using (new ScreenWindow(SubtitleArea, Sentence))
            using (var capturer = new ScreenCapturer())
            {
                var frame = capturer.CaptureRegion(SubtitleArea, 1, forceReturn: true);
                // The captured BGRA frame must read back as the exact sentence, with a language
                // tag starting with "en".
                var ocr = new OcrEngineService().RecognizeAsync(frame.BgraBytes, frame.Width, frame.Height,
                    new AppSettings(), frame.HasTextCandidates).GetAwaiter().GetResult();
                Assert.Equal(Sentence, ocr.Text);
                Assert.StartsWith("en", ocr.UsedLanguageTag);
            }
        }

        private sealed class HotkeyWindow : ScreenWindow
        {
            public readonly HotkeyManager Hotkeys = new HotkeyManager();

            public HotkeyWindow() : base(new Rectangle(0, 0, 200, 60)) { }

            /// <summary>
            /// The manager sees each message first; the form's default handling runs only for
            /// messages it does not consume.
            /// </summary>
            protected override void WndProc(ref Message m)
            {
                if (!Hotkeys.ProcessMessage(ref m)) base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Default settings register five hotkeys, and F8 maps to ToggleActive. After Dispose
        /// releases them, a second F8 adds nothing to the list.
        /// </summary>
        [Fact]
        public void HotkeyPressReachesTheWindow()
        {
            using (var window = new HotkeyWindow())
            {
                var pressed = new System.Collections.Generic.List<HotkeyAction>();
                window.Hotkeys.HotkeyPressed += pressed.Add;
                window.Hotkeys.RegisterAll(window.Handle, new AppSettings());
                Assert.Equal(5, window.Hotkeys.RegisteredCount);

                Process.Start("xdotool", "key F8").WaitForExit();
                Assert.True(ScreenWindow.Pump(3000, () => pressed.Count > 0));
                Assert.Equal(HotkeyAction.ToggleActive, Assert.Single(pressed));

                // Released hotkeys no longer reach the window.
                window.Hotkeys.Dispose();
                Process.Start("xdotool", "key F8").WaitForExit();
                ScreenWindow.Pump(500, () => false);
                Assert.Single(pressed);
            }
        }

        /// <summary>
        /// Both an unknown word and a dictionary word must get an answer from the lookup.
        /// </summary>
        [Fact]
        public void SpellingServiceAnswersWithoutEndingTheProcess()
        {
            Assert.False(OcrWordCorrector.IsKnownEnglishWord("zorblax"));
            Assert.True(OcrWordCorrector.IsKnownEnglishWord("castle"));
        }
    }
}
