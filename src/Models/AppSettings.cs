/*
 * Holds the application's saved configuration as one mutable object, along with the small record
 * types it carries: glossary pairs, per-process profiles and a history record. A new AppSettings
 * takes its defaults from ResetToDefaults. Load reads settings.json from the directory that
 * GetAppDataDir picks once per process, lets the serializer overwrite the properties found in the
 * file, then runs Sanitize to repair nulls and clamp ranges. Save and Clone run the same Sanitize
 * before serializing, so the saved file and any copy stay within its ranges. The capture region is
 * stored as fractions of a screen; GetCaptureRectForScreen turns it into pixels and
 * SetCaptureRectFromScreen turns pixels back into fractions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Gatitles.Models
{
    /// <summary>
    /// A glossary pair of source and target text. The parameterless constructor lets the JSON
    /// serializer build entries, and because it sets Enabled to true, an entry read from JSON
    /// without an Enabled value stays enabled.
    /// </summary>
    public class GlossaryEntry
    {
        public string Source { get; set; }
        public string Target { get; set; }
        public bool Enabled { get; set; }

        public GlossaryEntry()
        {
            Source = "";
            Target = "";
            Enabled = true;
        }

        /// <summary>
        /// Stores the arguments as given; unlike the parameterless form, it does not replace a null
        /// source or target with an empty string.
        /// </summary>
        public GlossaryEntry(string source, string target, bool enabled)
        {
            Source = source;
            Target = target;
            Enabled = enabled;
        }
    }

    /// <summary>
    /// Per-game overrides for region, OCR and overlay placement, tied to a ProcessName string; its
    /// default region repeats the BottomCenter fractions that AppSettings.ApplyRegionPreset uses.
    /// </summary>
    public class GameProfile
    {
        public string Name { get; set; }
        public string ProcessName { get; set; }
        public CaptureRegionPreset RegionPreset { get; set; }
        public float RegionLeftPct { get; set; }
        public float RegionTopPct { get; set; }
        public float RegionWidthPct { get; set; }
        public float RegionHeightPct { get; set; }
        public OcrFilterMode OcrFilter { get; set; }
        public float OcrScale { get; set; }
        public int OverlayBottomMargin { get; set; }
        public int OverlayOffsetX { get; set; }
        public string SourceLanguage { get; set; }

        public GameProfile()
        {
            Name = "Yeni Profil";
            ProcessName = "";
            RegionPreset = CaptureRegionPreset.BottomCenter;
            RegionLeftPct = 0.14f;
            RegionTopPct = 0.74f;
            RegionWidthPct = 0.72f;
            RegionHeightPct = 0.21f;
            OcrFilter = OcrFilterMode.Auto;
            OcrScale = 1f;
            OverlayBottomMargin = 48;
            OverlayOffsetX = 0;
            SourceLanguage = "auto";
        }
    }

    /// <summary>
    /// Plain record with no constructor, so its strings start as null and LatencyMs as 0 until set;
    /// Timestamp is kept as text rather than as a DateTime.
    /// </summary>
    public class HistoryEntry
    {
        public string Timestamp { get; set; }
        public string Original { get; set; }
        public string Translated { get; set; }
        public int LatencyMs { get; set; }
        public string ProcessName { get; set; }
    }

    public class AppSettings
    {
        /// <summary>
        /// Process-wide cache of the directory GetAppDataDir picked; once set, later calls skip the
        /// write probe and return the same path, even if that directory later stops being writable.
        /// </summary>
        private static string _cachedDataDir = null;

        public AppThemeMode Theme { get; set; }
        public bool StartWithWindows { get; set; }
        public bool StartMinimizedToTray { get; set; }
        public bool MinimizeToTrayOnClose { get; set; }
        public bool AutoActivateOnLaunch { get; set; }
        public bool AutoProfileSwitch { get; set; }

        public string SourceLanguage { get; set; }
        public string TargetLanguage { get; set; }
        public string OcrLanguageTag { get; set; }
        public int MonitorIndex { get; set; }

        public CaptureRegionPreset RegionPreset { get; set; }
        public float RegionLeftPct { get; set; }
        public float RegionTopPct { get; set; }
        public float RegionWidthPct { get; set; }
        public float RegionHeightPct { get; set; }

        public bool ExcludeOverlayFromCapture { get; set; }

        public int ScanIntervalMs { get; set; }
        public int StabilityDelayMs { get; set; }
        public int PixelChangeThresholdPct { get; set; }
        public int TextSimilarityThresholdPct { get; set; }
        public bool AutoHideWhenOriginalDisappears { get; set; }
        public int DisappearGraceMs { get; set; }
        public int MaxDisplayDurationSec { get; set; }
        public bool EnableIdleMemoryTrim { get; set; }

        public OcrFilterMode OcrFilter { get; set; }
        public float OcrScale { get; set; }
        public bool SkipIfAlreadyTurkish { get; set; }
        public bool PreserveSpeakerName { get; set; }
        public bool FilterHudNoise { get; set; }
        public bool SubtitleOnlyDetection { get; set; }
        public int ConfirmReadCount { get; set; }
        public bool OcrAutoCorrect { get; set; }
        public bool NormalizeAllCaps { get; set; }
        public bool StrictTranslationCheck { get; set; }

        public string FontFamily { get; set; }
        public int FontSize { get; set; }
        public bool FontBold { get; set; }
        public bool FontItalic { get; set; }
        public string TextColorHex { get; set; }
        public bool HighlightSpeakerColor { get; set; }
        public string SpeakerColorHex { get; set; }

        public bool OutlineEnabled { get; set; }
        public int OutlineThickness { get; set; }
        public string OutlineColorHex { get; set; }

        public bool ShadowEnabled { get; set; }
        public int ShadowOffset { get; set; }
        public int ShadowOpacityPct { get; set; }

        public bool BackgroundEnabled { get; set; }
        public BackgroundBoxMode BackgroundMode { get; set; }
        public string BackgroundColorHex { get; set; }
        public int BackgroundOpacityPct { get; set; }
        public int BackgroundPaddingX { get; set; }
        public int BackgroundPaddingY { get; set; }
        public int BackgroundCornerRadius { get; set; }

        public SubtitleAlignMode Alignment { get; set; }
        public int BottomMarginPx { get; set; }
        public int OffsetXPx { get; set; }
        public int MaxWidthPct { get; set; }
        public int MaxLines { get; set; }
        public int LineSpacingPx { get; set; }

        public bool ShowOriginalText { get; set; }
        public int OriginalFontSizeDelta { get; set; }
        public string OriginalColorHex { get; set; }

        public SubtitleAnimationType AnimationType { get; set; }
        public int FadeInMs { get; set; }
        public int FadeOutMs { get; set; }
        public int SlideDistancePx { get; set; }
        public TextSwapMode SwapMode { get; set; }
        public int AnimationFps { get; set; }

        public TranslationProviderType Provider { get; set; }
        public bool EnableFallbackProvider { get; set; }
        public int RequestTimeoutMs { get; set; }
        public bool EnableCache { get; set; }
        public bool PersistCacheToDisk { get; set; }

        public string DeepLApiKey { get; set; }
        public bool DeepLUseFreeEndpoint { get; set; }

        public string LlmEndpointUrl { get; set; }
        public string LlmApiKey { get; set; }
        public string LlmModel { get; set; }
        public int LlmContextLines { get; set; }

        public bool HotkeysEnabled { get; set; }
        public int HotkeyToggleActive { get; set; }
        public int HotkeySelectRegion { get; set; }
        public int HotkeyToggleVisibility { get; set; }
        public int HotkeyToggleDragOverlay { get; set; }
        public int HotkeyInstantScan { get; set; }

        /// <summary>
        /// Both lists start empty in ResetToDefaults, and Sanitize replaces them if deserialization
        /// leaves them null, so after Load or Clone neither is null.
        /// </summary>
        public List<GlossaryEntry> Glossary { get; set; }
        public List<GameProfile> Profiles { get; set; }

        /// <summary>
        /// Routes construction through ResetToDefaults, so the instances the serializer builds in
        /// Load and Clone start from defaults, and only properties present in the JSON overwrite
        /// them; a file lacking some properties still yields default values for those.
        /// </summary>
        public AppSettings()
        {
            ResetToDefaults();
        }

        /// <summary>
        /// Sets each setting to its default and assigns new empty Glossary and Profiles lists, so
        /// calling it on a live object drops all glossary entries and profiles; lists held through
        /// earlier references are left untouched.
        /// </summary>
        public void ResetToDefaults()
        {
            // UI
            Theme = AppThemeMode.FlatDark;
            StartWithWindows = false;
            StartMinimizedToTray = false;
            MinimizeToTrayOnClose = true;
            AutoActivateOnLaunch = false;
            AutoProfileSwitch = true;

            // Diller / OCR
            SourceLanguage = "auto";
            TargetLanguage = "tr";
            OcrLanguageTag = "auto";
            MonitorIndex = -1;

            // Capture
            RegionPreset = CaptureRegionPreset.BottomCenter;
            RegionLeftPct = 0.14f;
            RegionTopPct = 0.74f;
            RegionWidthPct = 0.72f;
            RegionHeightPct = 0.21f;
            ExcludeOverlayFromCapture = true;

            ScanIntervalMs = 110;
            StabilityDelayMs = 80;
            PixelChangeThresholdPct = 2;
            TextSimilarityThresholdPct = 88;
            AutoHideWhenOriginalDisappears = true;
            DisappearGraceMs = 450;
            MaxDisplayDurationSec = 9;
            EnableIdleMemoryTrim = true;

            // OCR filtresi
            OcrFilter = OcrFilterMode.Auto;
            OcrScale = 1f;
            SkipIfAlreadyTurkish = true;
            PreserveSpeakerName = true;
            FilterHudNoise = true;
            SubtitleOnlyDetection = true;
            ConfirmReadCount = 2;
            OcrAutoCorrect = true;
            NormalizeAllCaps = true;
            StrictTranslationCheck = true;

            // Yazı
            FontFamily = "Segoe UI";
            FontSize = 25;
            FontBold = true;
            FontItalic = false;
            TextColorHex = "#F5F5F5";
            HighlightSpeakerColor = true;
            SpeakerColorHex = "#E6D296";

            // Outline
            OutlineEnabled = true;
            OutlineThickness = 3;
            OutlineColorHex = "#000000";

            // Shadow
            ShadowEnabled = true;
            ShadowOffset = 2;
            ShadowOpacityPct = 70;

            // Background
            BackgroundEnabled = true;
            BackgroundMode = BackgroundBoxMode.FitText;
            BackgroundColorHex = "#101010";
            BackgroundOpacityPct = 82;
            BackgroundPaddingX = 18;
            BackgroundPaddingY = 10;
            BackgroundCornerRadius = 4;

            // Hizalama
            Alignment = SubtitleAlignMode.Center;
            BottomMarginPx = 44;
            OffsetXPx = 0;
            MaxWidthPct = 74;
            MaxLines = 3;
            LineSpacingPx = 4;

            // Orijinal
            ShowOriginalText = false;
            OriginalFontSizeDelta = -8;
            OriginalColorHex = "#B8B8B8";

            // Animasyon
            AnimationType = SubtitleAnimationType.Fade;
            FadeInMs = 130;
            FadeOutMs = 170;
            SlideDistancePx = 14;
            SwapMode = TextSwapMode.Instant;
            AnimationFps = 60;

            // Çeviri
            Provider = TranslationProviderType.GoogleFree;
            EnableFallbackProvider = true;
            RequestTimeoutMs = 4500;
            EnableCache = true;
            PersistCacheToDisk = true;

            DeepLApiKey = "";
            DeepLUseFreeEndpoint = true;

            LlmEndpointUrl = "https://api.openai.com/v1/chat/completions";
            LlmApiKey = "";
            LlmModel = "gpt-4o-mini";
            LlmContextLines = 3;

            // Hotkey'ler (VK kodları: F8=119, F9=120, F7=118, F6=117)
            HotkeysEnabled = true;
            HotkeyToggleActive = 119;       // F8
            HotkeySelectRegion = 120;       // F9
            HotkeyToggleVisibility = 118;   // F7
            HotkeyToggleDragOverlay = 117;  // F6
            HotkeyInstantScan = 121;        // F10

            Glossary = new List<GlossaryEntry>();
            Profiles = new List<GameProfile>();
        }

        /// <summary>
        /// Only BottomCenter, BottomWide and TopCenter change the four fractions; for Custom or any
        /// other value only RegionPreset is stored and the previous fractions stay.
        /// </summary>
        public void ApplyRegionPreset(CaptureRegionPreset preset)
        {
            RegionPreset = preset;
            switch (preset)
            {
                case CaptureRegionPreset.BottomCenter:
                    RegionLeftPct = 0.14f;
                    RegionTopPct = 0.74f;
                    RegionWidthPct = 0.72f;
                    RegionHeightPct = 0.21f;
                    break;
                case CaptureRegionPreset.BottomWide:
                    RegionLeftPct = 0.06f;
                    RegionTopPct = 0.70f;
                    RegionWidthPct = 0.88f;
                    RegionHeightPct = 0.26f;
                    break;
                case CaptureRegionPreset.TopCenter:
                    RegionLeftPct = 0.16f;
                    RegionTopPct = 0.04f;
                    RegionWidthPct = 0.68f;
                    RegionHeightPct = 0.18f;
                    break;
            }
        }

        /// <summary>
        /// Converts the stored fractions into a pixel rectangle on the given screen. Left and top
        /// are clamped to at most 0.95 of the screen, and width and height have minimums of 80 and
        /// 32 pixels before clipping to the right and bottom edges. Example on a 1920x1080 screen
        /// at the origin with the defaults: left = round(268.8) = 269, top = round(799.2) = 799,
        /// width = round(1382.4) = 1382, height = round(226.8) = 227; 269+1382 and 799+227 both
        /// fit, so nothing is clipped.
        /// </summary>
        public Rectangle GetCaptureRectForScreen(Rectangle screenBounds)
        {
            // Math.Round without a mode rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
            int left = screenBounds.Left + (int)Math.Round(screenBounds.Width * ClampFloat(RegionLeftPct, 0f, 0.95f));
            int top = screenBounds.Top + (int)Math.Round(screenBounds.Height * ClampFloat(RegionTopPct, 0f, 0.95f));
            int width = Math.Max(80, (int)Math.Round(screenBounds.Width * ClampFloat(RegionWidthPct, 0.05f, 1f)));
            int height = Math.Max(32, (int)Math.Round(screenBounds.Height * ClampFloat(RegionHeightPct, 0.04f, 1f)));

            // Example of clipping: LeftPct 0.5 and WidthPct 0.72 on a 1920-wide screen give left
            // 960 and width 1382, which ends at 2342, so width becomes max(64, 960) = 960.
            if (left + width > screenBounds.Right)
            {
                width = Math.Max(64, screenBounds.Right - left);
            }

            // Same clipping for the bottom edge, with a floor of 32 pixels.
            if (top + height > screenBounds.Bottom)
            {
                height = Math.Max(32, screenBounds.Bottom - top);
            }

            return new Rectangle(left, top, width, height);
        }

        /// <summary>
        /// Stores a pixel rectangle as fractions of the screen, measured from the screen's own
        /// origin so screens that do not start at 0 work too, and marks the preset as Custom. A
        /// screen with zero or negative size returns early, changing nothing and avoiding division
        /// by zero. Example: rect (269, 799, 1382, 227) on 1920x1080 at the origin gives about
        /// 0.140, 0.740, 0.720 and 0.210, matching the forward conversion.
        /// </summary>
        public void SetCaptureRectFromScreen(Rectangle rect, Rectangle screenBounds)
        {
            if (screenBounds.Width <= 0 || screenBounds.Height <= 0)
            {
                return;
            }

            RegionPreset = CaptureRegionPreset.Custom;
            // The cast to float before dividing matters, because integer division would give 0 for
            // any offset smaller than the screen size.
            RegionLeftPct = ClampFloat((float)(rect.Left - screenBounds.Left) / screenBounds.Width, 0f, 0.95f);
            RegionTopPct = ClampFloat((float)(rect.Top - screenBounds.Top) / screenBounds.Height, 0f, 0.95f);
            RegionWidthPct = ClampFloat((float)rect.Width / screenBounds.Width, 0.05f, 1f);
            RegionHeightPct = ClampFloat((float)rect.Height / screenBounds.Height, 0.04f, 1f);
        }

        /// <summary>
        /// Returns min for values below it, max for values above it, and the value itself
        /// otherwise; a NaN passes through unchanged because both comparisons are false.
        /// </summary>
        public static float ClampFloat(float v, float min, float max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        /// <summary>
        /// Trims whitespace and adds a leading '#' when missing, so "F5F5F5" is parsed as
        /// "#F5F5F5". Null, empty or whitespace input, and any string that makes
        /// ColorTranslator.FromHtml throw, return the fallback.
        /// </summary>
        public static Color ParseHexColor(string hex, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            try
            {
                string h = hex.Trim();
                if (!h.StartsWith("#")) h = "#" + h;
                return ColorTranslator.FromHtml(h);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Writes only red, green and blue as two uppercase hex digits each, so alpha is dropped
        /// and a translucent color parses back as opaque.
        /// </summary>
        public static string ToHexColor(Color c)
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
        }

        /// <summary>
        /// Tries each candidate in order: it creates the directory if missing, then writes and
        /// deletes a probe file, and caches and returns the first candidate where all of that
        /// succeeds. Any exception, such as access denied, moves on to the next candidate. If none
        /// succeeds, the temp directory itself is cached and returned without a probe.
        /// </summary>
        public static string GetAppDataDir()
        {
            if (!string.IsNullOrEmpty(_cachedDataDir))
            {
                return _cachedDataDir;
            }

            // Aday dizinler - ilk yazılabilir olanı seç.
            string[] candidates = new string[] {
                // 1) %APPDATA%\gatitles (standart)
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "gatitles"),
                // 2) Yanyana bir "data" klasörü
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"),
                // 3) Son çare: Temp
                Path.Combine(Path.GetTempPath(), "gatitles")
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                try
                {
                    if (!Directory.Exists(candidates[i]))
                    {
                        Directory.CreateDirectory(candidates[i]);
                    }
                    // Creating the directory alone does not show that files can be written in it,
                    // so a real write and delete serves as the test.
                    string testFile = Path.Combine(candidates[i], ".write_test");
                    File.WriteAllText(testFile, "ok");
                    File.Delete(testFile);

                    _cachedDataDir = candidates[i];
                    return _cachedDataDir;
                }
                catch
                {
                    // Bu dizin yazılamıyor, bir sonraki adaya geç
                }
            }

            // Hiçbiri başarılı olmadıysa Temp'i döndür
            _cachedDataDir = Path.GetTempPath();
            return _cachedDataDir;
        }

        /// <summary>
        /// Goes through GetAppDataDir, so the first call in a process may create directories and
        /// write a probe file.
        /// </summary>
        public static string GetSettingsFilePath()
        {
            return Path.Combine(AppSettings.GetAppDataDir(), "settings.json");
        }

        /// <summary>
        /// Returns defaults, without writing anything, when the file is missing, when reading or
        /// parsing throws, or when deserialization yields null. Otherwise the parsed object is
        /// sanitized, so out-of-range values in the file are clamped rather than rejected.
        /// </summary>
        public static AppSettings Load()
        {
            string fp = GetSettingsFilePath();
            if (!File.Exists(fp))
            {
                return new AppSettings();
            }

            try
            {
                string json = File.ReadAllText(fp, Encoding.UTF8);
                JavaScriptSerializer ser = new JavaScriptSerializer();
                // The limit is 4*1024*1024 = 4,194,304 characters; a longer file makes Deserialize
                // throw, and the catch below returns defaults.
                ser.MaxJsonLength = 4 * 1024 * 1024;
                AppSettings data = ser.Deserialize<AppSettings>(json);
                if (data == null)
                {
                    return new AppSettings();
                }
                data.Sanitize();
                return data;
            }
            catch
            {
                return new AppSettings();
            }
        }

        /// <summary>
        /// Sanitizes this object in place before writing, so the live settings are clamped too, not
        /// only the file. Any failure, such as an unwritable directory, is swallowed, and the
        /// caller gets no sign that nothing was saved.
        /// </summary>
        public void Save()
        {
            try
            {
                Sanitize();
                JavaScriptSerializer ser = new JavaScriptSerializer();
                ser.MaxJsonLength = 4 * 1024 * 1024;
                string json = ser.Serialize(this);
                File.WriteAllText(GetSettingsFilePath(), json, Encoding.UTF8);
            }
            catch
            {
                // Sessiz geç
            }
        }

        /// <summary>
        /// Deep copy made by serializing to JSON and back, so Glossary and Profiles get new lists
        /// with new entry objects, and edits to the copy leave the original alone. Unlike Load and
        /// Save there is no try/catch, so a serializer error reaches the caller.
        /// </summary>
        public AppSettings Clone()
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.MaxJsonLength = 4 * 1024 * 1024;
            AppSettings clone = ser.Deserialize<AppSettings>(ser.Serialize(this));
            clone.Sanitize();
            return clone;
        }

        /// <summary>
        /// Repairs the object in place: null lists become empty lists, blank language and font
        /// strings get the same values as in ResetToDefaults, and selected numbers are clamped to
        /// fixed ranges. Settings not named here, such as paddings, shadow values or hex colors,
        /// are left as they are.
        /// </summary>
        public void Sanitize()
        {
            if (Glossary == null)
            {
                Glossary = new List<GlossaryEntry>();
            }
            if (Profiles == null)
            {
                Profiles = new List<GameProfile>();
            }

            if (string.IsNullOrWhiteSpace(SourceLanguage))
            {
                SourceLanguage = "auto";
            }
            if (string.IsNullOrWhiteSpace(TargetLanguage))
            {
                TargetLanguage = "tr";
            }
            if (string.IsNullOrWhiteSpace(OcrLanguageTag))
            {
                OcrLanguageTag = "auto";
            }
            if (string.IsNullOrWhiteSpace(FontFamily))
            {
                FontFamily = "Segoe UI";
            }

            // Out-of-range values move to the nearer bound rather than resetting, so a
            // ScanIntervalMs of 10 becomes 40 and 5000 becomes 2000.
            if (ScanIntervalMs < 40) ScanIntervalMs = 40;
            if (ScanIntervalMs > 2000) ScanIntervalMs = 2000;

            if (StabilityDelayMs < 0) StabilityDelayMs = 0;
            if (StabilityDelayMs > 1000) StabilityDelayMs = 1000;

            if (PixelChangeThresholdPct < 1) PixelChangeThresholdPct = 1;
            if (PixelChangeThresholdPct > 30) PixelChangeThresholdPct = 30;

            if (TextSimilarityThresholdPct < 60) TextSimilarityThresholdPct = 60;
            if (TextSimilarityThresholdPct > 99) TextSimilarityThresholdPct = 99;

            if (FontSize < 12) FontSize = 12;
            if (FontSize > 72) FontSize = 72;

            if (OutlineThickness < 0) OutlineThickness = 0;
            if (OutlineThickness > 10) OutlineThickness = 10;

            if (BackgroundOpacityPct < 0) BackgroundOpacityPct = 0;
            if (BackgroundOpacityPct > 100) BackgroundOpacityPct = 100;

            if (MaxWidthPct < 25) MaxWidthPct = 25;
            if (MaxWidthPct > 98) MaxWidthPct = 98;

            if (MaxLines < 1) MaxLines = 1;
            if (MaxLines > 6) MaxLines = 6;

            if (FadeInMs < 0) FadeInMs = 0;
            if (FadeInMs > 1000) FadeInMs = 1000;
            if (FadeOutMs < 0) FadeOutMs = 0;
            if (FadeOutMs > 1000) FadeOutMs = 1000;

            // Only 30 and 60 are kept; any other value, such as 45 or 0, becomes 60 rather than
            // the nearer of the two.
            if (AnimationFps != 30 && AnimationFps != 60)
            {
                AnimationFps = 60;
            }

            if (RequestTimeoutMs < 1000) RequestTimeoutMs = 1000;
            if (RequestTimeoutMs > 15000) RequestTimeoutMs = 15000;

            // Unlike the clamps around it, an out-of-range OcrScale resets to 1 instead of moving
            // to the nearer bound: 3.0 becomes 1, not 2.5, and 0.5 becomes 1.
            if (OcrScale < 1f || OcrScale > 2.5f) OcrScale = 1f;

            if (LlmContextLines < 0) LlmContextLines = 0;
            if (LlmContextLines > 8) LlmContextLines = 8;

            // Keeps ConfirmReadCount between 1 and 3, so 0 becomes 1 and 5 becomes 3.
            if (ConfirmReadCount < 1) ConfirmReadCount = 1;
            if (ConfirmReadCount > 3) ConfirmReadCount = 3;
        }
    }
}
