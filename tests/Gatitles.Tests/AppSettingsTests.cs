/*
 * Checks AppSettings in isolation. It covers how the four region fractions become a pixel
 * rectangle on a given monitor and back, how presets fill those fractions, and how Sanitize
 * repairs values. It also covers hex color conversion and how Load and Save treat settings.json.
 * The file tests share one data folder, so each starts with TestDataDir.Fresh to remove a file an
 * earlier test saved. Expected pixels come from each fraction times the monitor size, rounded,
 * plus the monitor origin.
 */
using System;
using System.Drawing;
using System.IO;
using Gatitles.Models;
using Xunit;

namespace Gatitles.Tests
{
    internal static class TestDataDir
    {
        /// <summary>
        /// The tests' data folder (the build points XDG_CONFIG_HOME at one of their own), with no
        /// settings.json left in it by an earlier test.
        /// </summary>
        public static string Fresh()
        {
            // File.Delete does not throw when the file is absent, so this also works on a first
            // run; a Load right after it finds no file.
            File.Delete(AppSettings.GetSettingsFilePath());
            // Callers join this folder with "settings.json" and expect that to be the path Load
            // and Save use.
            return AppSettings.GetAppDataDir();
        }
    }

    public class AppSettingsTests
    {
        /// <summary>
        /// A 1920x1080 monitor at the origin, so a fraction times 1920 or 1080 gives the pixel
        /// value directly.
        /// </summary>
        private static readonly Rectangle Screen1080 = new Rectangle(0, 0, 1920, 1080);

        /// <summary>
        /// Builds default settings with only the four region fractions replaced; RegionPreset keeps
        /// its default, so these cases test the fraction math rather than a preset.
        /// </summary>
        private static AppSettings Region(float left, float top, float width, float height)
        {
            var s = new AppSettings();
            s.RegionLeftPct = left;
            s.RegionTopPct = top;
            s.RegionWidthPct = width;
            s.RegionHeightPct = height;
            return s;
        }

        /// <summary>
        /// Each row holds the fractions l,t,w,h, then the monitor sx,sy,sw,sh, then the expected
        /// rectangle; in the first row 1920 + 0.14*1920 = 2188.8 rounds to 2189, and 0.21*1080 =
        /// 226.8 rounds to 227.
        /// </summary>
        [Theory]
        // Defaults on a second monitor: fractions scaled, monitor origin added.
        [InlineData(0.14f, 0.74f, 0.72f, 0.21f, 1920, 0, 1920, 1080, 2189, 799, 1382, 227)]
        // Left and top clamp at 0.95; width and height then trimmed to the screen's edges.
        [InlineData(2f, 1.5f, 0.72f, 0.21f, 0, 0, 1920, 1080, 1824, 1026, 96, 54)]
        // Minimum sizes: 0.05 of 1280 is 64, raised to 80; 0.04 of 600 is 24, raised to 32.
        [InlineData(0.1f, 0.1f, 0f, 0f, 0, 0, 1280, 600, 128, 60, 80, 32)]
        // Trimming keeps a 64-pixel floor even past the right edge, and 32 at the bottom.
        [InlineData(0.95f, 0.95f, 0.5f, 0.5f, 0, 0, 1000, 500, 950, 475, 64, 32)]
        public void GetCaptureRectForScreen_ScalesClampsAndTrims(
            float l, float t, float w, float h, int sx, int sy, int sw, int sh, int ex, int ey, int ew, int eh)
        {
            // In the second row 0.72*1920 = 1382 is cut to 1920 - 1824 = 96; in the last row a
            // width of 500 trims to 50 and rises to 64, and a height of 250 trims to 25 and rises
            // to 32.
            var rect = Region(l, t, w, h).GetCaptureRectForScreen(new Rectangle(sx, sy, sw, sh));
            Assert.Equal(new Rectangle(ex, ey, ew, eh), rect);
        }

        [Fact]
        public void SetCaptureRectFromScreen_StoresCustomFractionsThatMapBack()
        {
            var s = new AppSettings();
            var monitor = new Rectangle(1920, 0, 1920, 1080);
            var rect = new Rectangle(2120, 800, 1400, 200);
            // The rectangle is taken relative to the monitor: 2120 - 1920 = 200 pixels in gives
            // left 200/1920, while width 1400/1920 and height 200/1080 are stored the same way.
            s.SetCaptureRectFromScreen(rect, monitor);

            Assert.Equal(CaptureRegionPreset.Custom, s.RegionPreset);
            Assert.Equal(200f / 1920, s.RegionLeftPct, 4);
            Assert.Equal(800f / 1080, s.RegionTopPct, 4);
            // Mapping back on the same monitor must give the exact pixels, so the stored fractions
            // plus rounding lose nothing here.
            Assert.Equal(rect, s.GetCaptureRectForScreen(monitor));
        }

        [Fact]
        public void SetCaptureRectFromScreen_ClampsToTheSameRanges()
        {
            var s = new AppSettings();
            // Left -50/1920 is below 0, top 1070/1080 is about 0.99, width 10/1920 is about 0.005
            // and height 5000/1080 is about 4.6; each lands on the bound asserted below.
            s.SetCaptureRectFromScreen(new Rectangle(-50, 1070, 10, 5000), Screen1080);

            Assert.Equal(0f, s.RegionLeftPct);
            Assert.Equal(0.95f, s.RegionTopPct);
            Assert.Equal(0.05f, s.RegionWidthPct);
            Assert.Equal(1f, s.RegionHeightPct);
        }

        [Fact]
        public void SetCaptureRectFromScreen_EmptyScreenChangesNothing()
        {
            var s = new AppSettings();
            // A zero-width screen leaves no fraction to form, so the default preset and fractions
            // must survive.
            s.SetCaptureRectFromScreen(new Rectangle(10, 10, 300, 100), new Rectangle(0, 0, 0, 1080));

            Assert.Equal(CaptureRegionPreset.BottomCenter, s.RegionPreset);
            Assert.Equal(0.14f, s.RegionLeftPct);
        }

        [Fact]
        public void ApplyRegionPreset_SetsFractionsButCustomKeepsThem()
        {
            var s = new AppSettings();
            // A named preset overwrites all four fractions with its own values.
            s.ApplyRegionPreset(CaptureRegionPreset.TopCenter);
            Assert.Equal(new[] { 0.16f, 0.04f, 0.68f, 0.18f }, new[] { s.RegionLeftPct, s.RegionTopPct, s.RegionWidthPct, s.RegionHeightPct });

            s.ApplyRegionPreset(CaptureRegionPreset.BottomWide);
            Assert.Equal(new[] { 0.06f, 0.70f, 0.88f, 0.26f }, new[] { s.RegionLeftPct, s.RegionTopPct, s.RegionWidthPct, s.RegionHeightPct });

            // A hand edit before choosing Custom shows that Custom sets nothing: the edited left
            // stays, and top keeps the 0.70 that BottomWide set.
            s.RegionLeftPct = 0.3f;
            s.ApplyRegionPreset(CaptureRegionPreset.Custom);
            Assert.Equal(CaptureRegionPreset.Custom, s.RegionPreset);
            Assert.Equal(0.3f, s.RegionLeftPct);
            Assert.Equal(0.70f, s.RegionTopPct);
        }

        [Fact]
        public void Sanitize_FillsBlanksAndClampsListedFieldsOnly()
        {
            // Every blank string, null list and out-of-range number here has a repair asserted
            // below, except ShadowOpacityPct and HotkeyToggleActive, which must come through
            // unchanged.
            var s = new AppSettings
            {
                Glossary = null,
                Profiles = null,
                SourceLanguage = " ",
                TargetLanguage = "",
                OcrLanguageTag = null,
                FontFamily = "",
                ScanIntervalMs = 5,
                RequestTimeoutMs = 60000,
                AnimationFps = 45,
                OcrScale = 3f,
                ConfirmReadCount = 0,
                ShadowOpacityPct = 500,
                HotkeyToggleActive = -7
            };
            s.Sanitize();

            Assert.Empty(s.Glossary);
            Assert.Empty(s.Profiles);
            Assert.Equal(new[] { "auto", "tr", "auto", "Segoe UI" }, new[] { s.SourceLanguage, s.TargetLanguage, s.OcrLanguageTag, s.FontFamily });
            // 5 is raised to the 40 minimum and 60000 is lowered to 15000; the frame rate 45
            // becomes 60 while 30 is kept further down, so this is not a plain range clamp.
            Assert.Equal(40, s.ScanIntervalMs);
            Assert.Equal(15000, s.RequestTimeoutMs);
            Assert.Equal(60, s.AnimationFps);
            // An out-of-range scale is reset to 1, not clamped to 2.5.
            Assert.Equal(1f, s.OcrScale);
            Assert.Equal(1, s.ConfirmReadCount);
            Assert.Equal(500, s.ShadowOpacityPct);
            Assert.Equal(-7, s.HotkeyToggleActive);

            // A second pass with valid values shows that Sanitize leaves them alone, including 2.5
            // for OcrScale.
            s.AnimationFps = 30;
            s.OcrScale = 2.5f;
            s.Sanitize();
            Assert.Equal(30, s.AnimationFps);
            Assert.Equal(2.5f, s.OcrScale);
        }

        [Fact]
        public void HexColors_ParseWithOrWithoutHashAndFallBack()
        {
            Color fallback = Color.Red;
            // Colors are compared by ARGB value; a leading hash and surrounding spaces are both
            // accepted.
            Assert.Equal(Color.FromArgb(245, 245, 245).ToArgb(), AppSettings.ParseHexColor("F5F5F5", fallback).ToArgb());
            Assert.Equal(Color.FromArgb(230, 210, 150).ToArgb(), AppSettings.ParseHexColor(" #E6D296 ", fallback).ToArgb());
            // Blank text and non-hex text both return the given fallback.
            Assert.Equal(fallback, AppSettings.ParseHexColor("  ", fallback));
            Assert.Equal(fallback, AppSettings.ParseHexColor("#nothex", fallback));
            // Alpha is dropped.
            Assert.Equal("#10A0FF", AppSettings.ToHexColor(Color.FromArgb(128, 16, 160, 255)));
        }

        [Fact]
        public void Load_BrokenOrMissingFileGivesDefaultsAndLeavesTheFile()
        {
            string dir = TestDataDir.Fresh();
            // With no file present Load returns defaults, and 110 is the default scan interval.
            Assert.Equal(110, AppSettings.Load().ScanIntervalMs);

            string file = Path.Combine(dir, "settings.json");
            // A file cut short in the middle of the profile list.
            string broken = "{\"ScanIntervalMs\": 500, \"Profiles\": [";
            // Truncated JSON must not make Load throw.
            File.WriteAllText(file, broken);
            var loaded = AppSettings.Load();

            Assert.Equal(110, loaded.ScanIntervalMs);
            // Load neither rewrote nor deleted the broken file, so its text is unchanged.
            Assert.Equal(broken, File.ReadAllText(file));
        }

        [Fact]
        public void Load_KeepsDefaultsForMissingKeysAndSanitizes()
        {
            string dir = TestDataDir.Fresh();
            // Only three keys are present: 5 must be sanitized to 40, a null Profiles becomes an
            // empty list, and the absent HotkeyToggleActive keeps its default of 119.
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"ScanIntervalMs\":5,\"Profiles\":null,\"TargetLanguage\":\"es\"}");
            var loaded = AppSettings.Load();

            Assert.Equal(40, loaded.ScanIntervalMs);
            Assert.Empty(loaded.Profiles);
            Assert.Equal("es", loaded.TargetLanguage);
            Assert.Equal(119, loaded.HotkeyToggleActive);
        }

        [Fact]
        public void SaveLoad_RoundTripsValuesAndListsAfterSanitizing()
        {
            TestDataDir.Fresh();
            // Non-default values of several kinds: enums, strings, a Custom region fraction, a
            // color, an int, and a FontSize above its 72 maximum.
            var s = new AppSettings
            {
                Theme = AppThemeMode.FlatLight,
                TargetLanguage = "es",
                RegionPreset = CaptureRegionPreset.Custom,
                RegionLeftPct = 0.25f,
                OcrFilter = OcrFilterMode.WhiteOnly,
                TextColorHex = "#FFEE00",
                HotkeyToggleActive = 122,
                FontSize = 99
            };
            s.Profiles.Add(new GameProfile { Name = "Oyun", ProcessName = "display.exe", OcrScale = 1.5f });
            // The third argument is read back as Enabled below, and the non-ASCII target checks
            // that such characters survive the file.
            s.Glossary.Add(new GlossaryEntry("Sword", "Kılıç", false));
            s.Save();

            // Save sanitizes the instance itself.
            Assert.Equal(72, s.FontSize);
            var loaded = AppSettings.Load();

            Assert.Equal(AppThemeMode.FlatLight, loaded.Theme);
            Assert.Equal("es", loaded.TargetLanguage);
            Assert.Equal(CaptureRegionPreset.Custom, loaded.RegionPreset);
            Assert.Equal(0.25f, loaded.RegionLeftPct);
            Assert.Equal(OcrFilterMode.WhiteOnly, loaded.OcrFilter);
            Assert.Equal("#FFEE00", loaded.TextColorHex);
            Assert.Equal(122, loaded.HotkeyToggleActive);
            Assert.Equal(72, loaded.FontSize);
            // Exactly one profile and one glossary entry come back, with their inner values
            // intact.
            Assert.Equal("display.exe", Assert.Single(loaded.Profiles).ProcessName);
            Assert.Equal(1.5f, loaded.Profiles[0].OcrScale);
            var entry = Assert.Single(loaded.Glossary);
            Assert.Equal("Kılıç", entry.Target);
            Assert.False(entry.Enabled);
        }
    }
}
