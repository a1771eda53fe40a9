/*
 * Runs the real MainForm on a live X display. Each test clears the settings folder, sometimes
 * saves settings first, then opens the form. It then drives the form with xdotool keys and mouse
 * moves and with button PerformClick calls. ScreenWindow.Pump loops wait for label or button text
 * to change. Pump runs the message loop on the test thread, so forms are created and polled there.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Gatitles.Models;
using Gatitles.Native;
using Gatitles.UI;
using Microsoft.Win32;
using Xunit;

namespace Gatitles.Tests
{
    /// <summary>
    /// The main window as Program creates it, driven through its controls and real X input
    /// (xdotool): hotkeys reach its WndProc as WM_HOTKEY, the region selector gets mouse events.
    /// </summary>
    public class MainFormTests : IClassFixture<TranslationServerFixture>
    {
        private static T Find<T>(Control form, string name) where T : Control
        {
            // Searches nested containers too; indexing [0] throws when no control has the name,
            // which fails the test at once.
            return (T)form.Controls.Find(name, true)[0];
        }

        private static bool PumpUntil(Func<bool> done)
        {
            // Ten seconds is the limit for any asynchronous change; a false result fails the
            // Assert.True that wraps it.
            return ScreenWindow.Pump(10000, done);
        }

        /// <summary>
        /// Without waiting, xdotool plays its input while a modal dialog runs the message loop.
        /// </summary>
        private static Process Xdo(string args, bool wait = true)
        {
            var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false });
            if (wait) p.WaitForExit();
            return p;
        }

        // The X server's view of a window: mapped with all its parents, not only marked visible.
        private static bool IsViewable(Form form)
        {
            // xwininfo reports on the window whose id is the form's Handle, and its output is
            // searched for the viewable map state.
            using (var info = Process.Start(new ProcessStartInfo("xwininfo", "-id " + form.Handle) { UseShellExecute = false, RedirectStandardOutput = true }))
                return info.StandardOutput.ReadToEnd().Contains("IsViewable");
        }

        private static MainForm Open(bool startMinimized)
        {
            // Passing true asks for a tray start, and the tests then expect the window to stay
            // hidden even though Visible is set.
            var form = new MainForm(startMinimized);
            // Application.Run shows its main form this way.
            form.Visible = true;
            // Half a second of message processing lets the form handle being shown before the test
            // sends input.
            ScreenWindow.Pump(500, () => false);
            return form;
        }

        [Fact]
        public void MinimizedStart_ShowsNoWindowYetTheHotkeyStartsAndStops()
        {
            TestDataDir.Fresh();
            using (var form = Open(true))
            {
                Assert.False(form.Visible);
                var toggle = Find<Button>(form, "toggleButton");
                var status = Find<Label>(form, "statusLabel");

                // F8 matches the default HotkeyToggleActive of 119; the first press must start
                // scanning and the second must stop it, as seen in the button and status texts.
                Xdo("key F8");
                Assert.True(PumpUntil(() => toggle.Text == "Durdur" && status.Text.Contains("Çalışıyor")));
                Xdo("key F8");
                Assert.True(PumpUntil(() => toggle.Text == "Başlat" && status.Text.Contains("Durduruldu")));
            }
        }

        [Fact]
        public void AutoActivateOnLaunch_ShowsTheLineAlreadyOnScreenInTheOverlay()
        {
            TestDataDir.Fresh();
            // The settings are saved before the form is created, so the launch picks up
            // auto-activation and the Spanish target.
            new AppSettings { AutoActivateOnLaunch = true, TargetLanguage = "es" }.Save();
            // A tray start, so the main window does not cover the capture region.
            using (new ScreenWindow(new Rectangle(360, 850, 1200, 90), "Where is the key to the castle?"))
            using (var form = Open(true))
            {
                // The window at 360,850 sized 1200x90 lies inside the default region, 269,799 to
                // 1651,1026 on 1920x1080, so its English line is read and the translation must
                // reach the status label.
                Assert.True(PumpUntil(() => Find<Label>(form, "statusLabel").Text.Contains("Son çeviri: Dónde es el clave al castillo?")));
                // The overlay must be mapped on the X server, not just marked visible.
                Assert.True(PumpUntil(() => Application.OpenForms.OfType<SubtitleOverlayForm>().Any(IsViewable)));
            }
        }

        [Fact]
        public void RegionButton_DragStoresACustomRegionRightClickKeepsIt()
        {
            string dir = TestDataDir.Fresh();
            using (var form = Open(false))
            {
                var region = Find<Button>(form, "regionButton");

                // The input is queued before the click because PerformClick blocks while the
                // selector runs; a lone right click closes it with no selection, so no file is
                // written.
                Xdo("sleep 1.5 mousemove 600 500 click 3", wait: false);
                region.PerformClick();
                Assert.False(File.Exists(Path.Combine(dir, "settings.json")));

                // The closing right click ends a selector the drag left open: a failure, not a hang.
                Xdo("sleep 1.5 mousemove 200 800 mousedown 1 sleep 0.2 mousemove 500 900 sleep 0.2 mousemove 900 950 sleep 0.2 mouseup 1 sleep 1 click 3", wait: false);
                // The drag from 200,800 to 900,950 gives 700x150, which is saved as Custom
                // fractions and read back from the file.
                region.PerformClick();
                var saved = AppSettings.Load();
                Assert.Equal(CaptureRegionPreset.Custom, saved.RegionPreset);
                Assert.Equal(new Rectangle(200, 800, 700, 150), saved.GetCaptureRectForScreen(new Rectangle(0, 0, 1920, 1080)));
                // The grid's working copy holds the new region too, so a later save keeps it.
                Assert.Equal(saved.RegionLeftPct, ((AppSettings)Find<PropertyGrid>(form, "settingsGrid").SelectedObject).RegionLeftPct);
            }
        }

        [Fact]
        public void Save_WritesTheFileAndActsAtOnceDefaultsRestore()
        {
            TestDataDir.Fresh();
            const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
            try
            {
                using (var form = Open(false))
                {
                    // The grid edits this working copy, and nothing reaches the file until Save is
                    // clicked.
                    var working = (AppSettings)Find<PropertyGrid>(form, "settingsGrid").SelectedObject;
                    var toggle = Find<Button>(form, "toggleButton");
                    working.HotkeyToggleActive = 122; // F11
                    working.Theme = AppThemeMode.FlatLight;
                    working.ScanIntervalMs = 500;
                    working.StartWithWindows = true;
                    Find<Button>(form, "saveButton").PerformClick();

                    var saved = AppSettings.Load();
                    Assert.Equal(122, saved.HotkeyToggleActive);
                    Assert.Equal(500, saved.ScanIntervalMs);
                    // Save applies the theme, the hotkey label and the Run entry immediately.
                    Assert.Equal(Theme.Light.WindowBg, form.BackColor);
                    Assert.Contains("F11 başlat/durdur", Find<Label>(form, "hotkeyLabel").Text);
                    using (var key = Registry.CurrentUser.OpenSubKey(runKey))
                        Assert.EndsWith("--minimized", (string)key.GetValue("gatitles"));

                    // After the change F8 must do nothing for a full second, while F11 now starts
                    // scanning.
                    Xdo("key F8");
                    ScreenWindow.Pump(1000, () => false);
                    Assert.Equal("Başlat", toggle.Text);
                    Xdo("key F11");
                    Assert.True(PumpUntil(() => toggle.Text == "Durdur"));

                    // Defaults resets only the working copy: the file keeps 500 until the next
                    // Save, which writes 110, restores the dark theme and removes the Run value.
                    Find<Button>(form, "defaultsButton").PerformClick();
                    Assert.Equal(500, AppSettings.Load().ScanIntervalMs);
                    Find<Button>(form, "saveButton").PerformClick();
                    Assert.Equal(110, AppSettings.Load().ScanIntervalMs);
                    Assert.Equal(Theme.Dark.WindowBg, form.BackColor);
                    using (var key = Registry.CurrentUser.OpenSubKey(runKey))
                        Assert.Null(key.GetValue("gatitles"));
                }
            }
            finally
            {
                // Theme state is static, so it is reset here even when an assert fails.
                Theme.SetTheme(AppThemeMode.FlatDark);
            }
        }

        [Fact]
        public void FocusedGameProcess_AppliesItsProfileAndNamesIt()
        {
            string dir = TestDataDir.Fresh();
            string image = Path.Combine(dir, "game.png");
            // ImageMagick creates a black 640x360 image, and display shows it as a focused window
            // belonging to another process.
            Process.Start("convert", "-size 640x360 xc:black \"" + image + "\"").WaitForExit();
            using (var game = Process.Start("display", "-geometry +100+100 \"" + image + "\""))
            {
                try
                {
                    Xdo("search --sync --name game.png windowfocus");
                    var settings = new AppSettings();
                    // The profile's process name is read from the window that really has focus, so
                    // it matches what the form will see.
                    settings.Profiles.Add(new GameProfile { Name = "Test Oyunu", ProcessName = Win32.GetForegroundProcessName(out _), RegionPreset = CaptureRegionPreset.TopCenter });
                    settings.Save();

                    using (var form = Open(true))
                    {
                        // Hidden in the tray, so the focus stays on the game; F8 starts.
                        Xdo("key F8");
                        Assert.True(PumpUntil(() => Find<Label>(form, "profileLabel").Text == "Profil uygulandı: Test Oyunu"));
                        Assert.True(PumpUntil(() => Find<Label>(form, "statusLabel").Text.Contains("Profil: Test Oyunu")));
                    }
                }
                finally
                {
                    // Killed in finally so a failed assert does not leave the window on the shared
                    // display.
                    game.Kill();
                }
            }
        }
    }
}
