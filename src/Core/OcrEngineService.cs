/*
 * Runs Windows OCR over a BGRA frame and returns one cleaned subtitle string along with
 * diagnostics in an OcrOutput. RecognizeAsync first makes sure an OcrEngine exists for the
 * resolved language. It can turn the pixels into a grayscale mask and can rescale them. It then
 * hands them to the WinRT engine and turns each recognized line into an OcrLineInfo whose bounds
 * are in original-image coordinates. FinishText lets SubtitleDetector.Select pick the text, which
 * CleanOcrText and, optionally, OcrWordCorrector then tidy. The engine, its language tag and two
 * pixel buffers are instance state reused across calls, and each filter or scale overwrites the
 * array the previous one returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using Gatitles.Models;

namespace Gatitles.Core
{
    /// <summary>
    /// Holds one lazily created engine. It is rebuilt only when the resolved language tag changes,
    /// so settings can switch languages between frames.
    /// </summary>
    public sealed class OcrEngineService
    {
        /// <summary>
        /// Null until EnsureEngine succeeds, and stays null when even the profile-language fallback
        /// fails, in which case RecognizeAsync returns empty text.
        /// </summary>
        private OcrEngine _engine;
        /// <summary>
        /// Tag of the loaded engine, compared case-insensitively with the resolved tag to decide
        /// whether to rebuild. It is empty when the fallback engine reports no recognizer language.
        /// </summary>
        private string _activeLangTag = "";
        /// <summary>
        /// Output array of ApplyFilter, reallocated only when width*height*4 changes size.
        /// </summary>
        private byte[] _workBuffer;
        /// <summary>
        /// Output array of ScaleBilinear, reallocated only when the destination size in bytes
        /// changes.
        /// </summary>
        private byte[] _scaledBuffer;

        /// <summary>
        /// Any exception while enumerating recognizers is swallowed, so the caller gets the entries
        /// gathered so far, possibly none, instead of an error.
        /// </summary>
        public static List<OcrLanguageOption> GetAvailableLanguages()
        {
            var list = new List<OcrLanguageOption>();
            try
            {
                foreach (var lang in OcrEngine.AvailableRecognizerLanguages)
                    list.Add(new OcrLanguageOption { Tag = lang.LanguageTag, DisplayName = lang.DisplayName });
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Tries the resolved tag first. If that tag is empty, engine creation returns null, or the
        /// Language constructor throws, it falls back to the user profile languages and records
        /// whatever recognizer language that engine reports.
        /// </summary>
        private void EnsureEngine(string requestedOcrTag, string sourceLanguage)
        {
            string pick = ResolveBestLanguageTag(requestedOcrTag, sourceLanguage);
            // When a fallback engine's tag differs from pick, this check fails on the next call
            // and creation from pick is attempted again.
            if (_engine != null && string.Equals(_activeLangTag, pick, StringComparison.OrdinalIgnoreCase)) return;

            try
            {
                if (!string.IsNullOrEmpty(pick))
                {
                    var lang = new Language(pick);
                    var eng = OcrEngine.TryCreateFromLanguage(lang);
                    if (eng != null)
                    {
                        _engine = eng;
                        _activeLangTag = pick;
                        return;
                    }
                }

                // Seçilen dil için motor oluşturulamazsa profil dillerine düş.
                _engine = OcrEngine.TryCreateFromUserProfileLanguages();
                _activeLangTag = _engine != null && _engine.RecognizerLanguage != null ? _engine.RecognizerLanguage.LanguageTag : "";
            }
            catch
            {
                _engine = OcrEngine.TryCreateFromUserProfileLanguages();
                _activeLangTag = _engine != null && _engine.RecognizerLanguage != null ? _engine.RecognizerLanguage.LanguageTag : "";
            }
        }

        /// <summary>
        /// Resolution order: first an exact, case-insensitive match of an explicit OCR tag other
        /// than "auto". Then the first installed tag that starts with the lowercased source
        /// language (source "de" matches "de-DE"). Then the first English tag, then the first
        /// Turkish tag, then the first installed tag. Returns "" only when no recognizer is
        /// installed.
        /// </summary>
        private static string ResolveBestLanguageTag(string requestedOcrTag, string sourceLanguage)
        {
            var available = GetAvailableLanguages();
            if (available.Count == 0) return "";

            if (!string.IsNullOrWhiteSpace(requestedOcrTag) && !string.Equals(requestedOcrTag, "auto", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var a in available)
                {
                    if (string.Equals(a.Tag, requestedOcrTag, StringComparison.OrdinalIgnoreCase))
                        return a.Tag;
                }
            }

            if (!string.IsNullOrWhiteSpace(sourceLanguage) && !string.Equals(sourceLanguage, "auto", StringComparison.OrdinalIgnoreCase))
            {
                string prefix = sourceLanguage.ToLowerInvariant();
                foreach (var a in available)
                {
                    if (a.Tag.ToLowerInvariant().StartsWith(prefix))
                        return a.Tag;
                }
            }

            foreach (var a in available) if (a.Tag.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return a.Tag;
            foreach (var a in available) if (a.Tag.StartsWith("tr", StringComparison.OrdinalIgnoreCase)) return a.Tag;
            return available[0].Tag;
        }

        /// <summary>
        /// Returns empty text with the previously active tag when the input is null, when the frame
        /// is smaller than 16x12, or when no engine could be created. hasTextCandidates only
        /// matters in Auto mode, where it allows a second, filtered pass.
        /// </summary>
        public async Task<OcrOutput> RecognizeAsync(byte[] bgraBytes, int width, int height, AppSettings settings, bool hasTextCandidates)
        {
            var sw = Stopwatch.StartNew();
            var output = new OcrOutput { Text = "", UsedLanguageTag = _activeLangTag };
            if (bgraBytes == null || width < 16 || height < 12) return output;

            EnsureEngine(settings.OcrLanguageTag, settings.SourceLanguage);
            if (_engine == null) return output;

            // Motorun yüklendiği gerçek dili yaz.
            output.UsedLanguageTag = _activeLangTag;

            float scale = settings.OcrScale;
            // Requested scales of 1.01 or below are raised to 1.5 for frames under 64 px high, so
            // a 40 px strip is OCR'd at 60 px; an explicit larger scale is kept as given.
            if (scale <= 1.01f && height < 64) scale = 1.5f;

            // Derived from the tag actually loaded, not the requested setting, so a fallback
            // engine changes how English correction is applied.
            bool englishSource = _activeLangTag.StartsWith("en", StringComparison.OrdinalIgnoreCase);
            string text = "";

            if (settings.OcrFilter == OcrFilterMode.RawFast)
            {
                // RawFast runs a single pass on unfiltered pixels.
                var lines = await RunWinRtOcrAsync(bgraBytes, width, height, scale).ConfigureAwait(false);
                text = FinishText(lines, bgraBytes, width, height, settings, englishSource, output);
            }
            else if (settings.OcrFilter == OcrFilterMode.Auto)
            {
                // In Auto mode the unfiltered pass runs first. The SoftWhiteYellow retry happens
                // only when that pass yields nothing and the caller reports text candidates, and
                // it uses at least 1.25x. FinishText still receives the original colour pixels.
                // When the retry finds lines, its diagnostics overwrite those of the first pass.
                var primaryLines = await RunWinRtOcrAsync(bgraBytes, width, height, scale).ConfigureAwait(false);
                text = FinishText(primaryLines, bgraBytes, width, height, settings, englishSource, output);

                if (string.IsNullOrEmpty(text) && hasTextCandidates)
                {
                    var altSrc = ApplyFilter(bgraBytes, width, height, OcrFilterMode.SoftWhiteYellow);
                    var altLines = await RunWinRtOcrAsync(altSrc, width, height, Math.Max(scale, 1.25f)).ConfigureAwait(false);
                    string altText = FinishText(altLines, bgraBytes, width, height, settings, englishSource, output);
                    if (!string.IsNullOrEmpty(altText))
                    {
                        text = altText;
                        output.UsedFallbackFilter = true;
                    }
                }
            }
            else
            {
                // Every other mode filters once with the chosen mode and runs a single pass.
                var ocrSrc = ApplyFilter(bgraBytes, width, height, settings.OcrFilter);
                var lines = await RunWinRtOcrAsync(ocrSrc, width, height, scale).ConfigureAwait(false);
                text = FinishText(lines, bgraBytes, width, height, settings, englishSource, output);
            }

            sw.Stop();
            output.Text = text;
            // Measured from entry, so it includes engine setup, filtering and scaling as well as
            // recognition.
            output.ElapsedMs = (int)sw.ElapsedMilliseconds;
            return output;
        }

        /// <summary>
        /// Passes the original colour pixels to SubtitleDetector.Select. It then reads each line's
        /// Accepted and RejectReason after Select has run, to fill LinesFound and RejectedSummary.
        /// </summary>
        private static string FinishText(List<OcrLineInfo> lines, byte[] originalBgra, int width, int height,
            AppSettings settings, bool englishOcr, OcrOutput output)
        {
            // Returns before touching output, so with no lines any diagnostics from an earlier
            // pass stay as they were.
            if (lines == null || lines.Count == 0) return "";

            string chosen = SubtitleDetector.Select(lines, originalBgra, width, height, settings, englishOcr);

            output.LinesFound = lines.Count;
            int accepted = 0;
            var rej = new StringBuilder();
            // Each rejected entry is the line text cut to 24 characters plus "…" and its reason in
            // parentheses. The length is checked before each append, so the summary can run past
            // 160 by one entry.
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Accepted) accepted++;
                else if (!string.IsNullOrEmpty(lines[i].RejectReason) && rej.Length < 160)
                {
                    if (rej.Length > 0) rej.Append(" | ");
                    string t = lines[i].Text ?? "";
                    if (t.Length > 24) t = t.Substring(0, 24) + "…";
                    rej.Append(t).Append(" (").Append(lines[i].RejectReason).Append(')');
                }
            }
            output.RejectedSummary = rej.ToString();

            // English correction runs only on non-empty cleaned text that
            // SubtitleDetector.LooksEnglish accepts.
            string text = CleanOcrText(chosen, settings.FilterHudNoise);
            if (settings.OcrAutoCorrect && text.Length > 0 && SubtitleDetector.LooksEnglish(settings, englishOcr, text))
                text = OcrWordCorrector.CorrectEnglishLine(text);

            return text;
        }

        /// <summary>
        /// Caps scale so that neither scaled side exceeds OcrEngine.MaxImageDimension, and resizes
        /// only when scale is outside [0.99, 1.05]. Word rectangles are mapped back to input
        /// coordinates.
        /// </summary>
        private async Task<List<OcrLineInfo>> RunWinRtOcrAsync(byte[] bgra, int width, int height, float scale)
        {
            var lines = new List<OcrLineInfo>();
            byte[] src = bgra;
            int ocrW = width, ocrH = height;

            uint maxDim = OcrEngine.MaxImageDimension;
            // For example, with a limit of 4000 and a 2000x100 frame, maxScale is min(2, 40) = 2.
            float maxScale = Math.Min(maxDim / (float)Math.Max(1, width), maxDim / (float)Math.Max(1, height));
            if (scale > maxScale) scale = maxScale;

            if (scale > 1.05f || scale < 0.99f)
            {
                int dstW = (int)Math.Floor(width * scale);
                int dstH = (int)Math.Floor(height * scale);
                // If the scaled size drops below 16x12 or exceeds the limit, the original pixels
                // are used. The exception is when the original itself is over the limit, which
                // yields no lines.
                if (dstW >= 16 && dstH >= 12 && dstW <= maxDim && dstH <= maxDim)
                {
                    src = ScaleBilinear(bgra, width, height, dstW, dstH);
                    ocrW = dstW;
                    ocrH = dstH;
                }
                else if (width > maxDim || height > maxDim)
                {
                    return lines;
                }
            }

            // Factors that convert OCR coordinates back to the input frame; a 2x upscale gives
            // 0.5.
            float scaleBackX = (float)width / ocrW;
            float scaleBackY = (float)height / ocrH;

            using (var writer = new DataWriter())
            {
                writer.WriteBytes(src);
                var ibuf = writer.DetachBuffer();
                // The buffer must hold exactly ocrW*ocrH*4 BGRA bytes. Filtered and scaled images
                // always set alpha to 255.
                using (var softwareBitmap = SoftwareBitmap.CreateCopyFromBuffer(ibuf, BitmapPixelFormat.Bgra8, ocrW, ocrH, BitmapAlphaMode.Premultiplied))
                {
                    var res = await AsTask(_engine.RecognizeAsync(softwareBitmap)).ConfigureAwait(false);
                    if (res == null || res.Lines == null || res.Lines.Count == 0) return lines;

                    foreach (var winRtLine in res.Lines)
                    {
                        // Null or whitespace-only lines are skipped and never reach
                        // SubtitleDetector.
                        string text = winRtLine?.Text?.Trim() ?? "";
                        if (text.Length == 0) continue;

                        // The line box is the union of its word rectangles, already converted to
                        // input coordinates.
                        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                        var wordHeights = new List<float>();
                        if (winRtLine.Words != null)
                        {
                            for (int w = 0; w < winRtLine.Words.Count; w++)
                            {
                                var r = winRtLine.Words[w].BoundingRect;
                                float wx = (float)r.X * scaleBackX, wy = (float)r.Y * scaleBackY;
                                float ww = (float)r.Width * scaleBackX, wh = (float)r.Height * scaleBackY;
                                if (wx < minX) minX = wx;
                                if (wy < minY) minY = wy;
                                if (wx + ww > maxX) maxX = wx + ww;
                                if (wy + wh > maxY) maxY = wy + wh;
                                wordHeights.Add(wh);
                            }
                        }

                        var info = new OcrLineInfo { Text = text, WordCount = wordHeights.Count };
                        if (wordHeights.Count > 0)
                        {
                            wordHeights.Sort();
                            // Takes the median word height, the upper one for even counts: heights
                            // 10, 12, 14 and 20 give index 2, which is 14.
                            info.WordHeight = wordHeights[wordHeights.Count / 2];
                            // Width and height are kept at least 1 so downstream ratios never see
                            // a zero-size box.
                            info.Bounds = new RectangleF(minX, minY, Math.Max(1f, maxX - minX), Math.Max(1f, maxY - minY));
                        }
                        else
                        {
                            // A line without word rectangles is treated as covering the whole
                            // frame.
                            info.WordHeight = height;
                            info.Bounds = new RectangleF(0f, 0f, width, height);
                        }
                        lines.Add(info);
                    }
                    return lines;
                }
            }
        }

        /// <summary>
        /// Produces a grey BGRA image in which bright pixels mark likely subtitle text. sat is the
        /// max minus min channel, and lum is a weighted luminance whose weights 77+150+29 sum to
        /// 256.
        /// </summary>
        private unsafe byte[] ApplyFilter(byte[] src, int width, int height, OcrFilterMode mode)
        {
            int count = width * height * 4;
            if (_workBuffer == null || _workBuffer.Length != count) _workBuffer = new byte[count];
            fixed (byte* srcPtr = src)
            fixed (byte* dstPtr = _workBuffer)
            {
                int pixels = width * height;
                for (int p = 0; p < pixels; p++)
                {
                    int idx = p * 4;
                    int b = srcPtr[idx + 0], g = srcPtr[idx + 1], r = srcPtr[idx + 2];
                    int mxV = r > g ? (r > b ? r : b) : (g > b ? g : b);
                    int mnV = r < g ? (r < b ? r : b) : (g < b ? g : b);
                    int sat = mxV - mnV;
                    int lum = (r * 77 + g * 150 + b * 29) >> 8;

                    byte v;
                    if (mode == OcrFilterMode.SoftWhiteYellow)
                    {
                        // White-ish pixels (low saturation, every channel at least 135) score
                        // (min-135)*3. Yellow-ish pixels (strong red and green, blue at least 42
                        // below red) score (lum-120)*3. The brighter score wins. For example, grey
                        // (200,200,200) gives w1 = 195 and w2 = 0 because blue exceeds 155.
                        int w1 = (sat <= 68 && mnV >= 135) ? (mnV - 135) * 3 : 0;
                        int w2 = (r >= 160 && g >= 135 && b <= 155 && r - b >= 42) ? (lum - 120) * 3 : 0;
                        int vv = w1 > w2 ? w1 : w2;
                        if (vv < 0) vv = 0;
                        if (vv > 255) vv = 255;
                        v = (byte)vv;
                    }
                    else if (mode == OcrFilterMode.WhiteOnly)
                    {
                        // Stricter white test: grey (210,210,210) gives (210-150)*3 = 180, while
                        // anything with min below 150 becomes black.
                        int vv = (sat <= 52 && mnV >= 150) ? (mnV - 150) * 3 : 0;
                        if (vv < 0) vv = 0;
                        if (vv > 255) vv = 255;
                        v = (byte)vv;
                    }
                    else
                    {
                        // Plain contrast stretch around luminance 110: lum 110 maps to 128, 174 or
                        // more saturates to 255, and 46 or less goes to 0.
                        int vv = (lum - 110) * 2 + 128;
                        if (vv < 0) vv = 0;
                        if (vv > 255) vv = 255;
                        v = (byte)vv;
                    }

                    dstPtr[idx + 0] = v;
                    dstPtr[idx + 1] = v;
                    dstPtr[idx + 2] = v;
                    dstPtr[idx + 3] = 255;
                }
            }
            return _workBuffer;
        }

        /// <summary>
        /// Uses corner-aligned sampling: the first and last destination pixels map to the first and
        /// last source pixels. Scaling 100 px to 150 px gives a step of 99/149 ≈ 0.664. The
        /// weighted sums are truncated by the byte cast, not rounded.
        /// </summary>
        private unsafe byte[] ScaleBilinear(byte[] src, int sw, int sh, int dw, int dh)
        {
            int count = dw * dh * 4;
            if (_scaledBuffer == null || _scaledBuffer.Length != count) _scaledBuffer = new byte[count];

            // Math.Max keeps a one-pixel-wide or one-pixel-high target from dividing by zero.
            float scaleX = (sw - 1) / (float)Math.Max(1, dw - 1);
            float scaleY = (sh - 1) / (float)Math.Max(1, dh - 1);

            fixed (byte* srcPtr = src)
            fixed (byte* dstPtr = _scaledBuffer)
            {
                for (int dy = 0; dy < dh; dy++)
                {
                    float sy = dy * scaleY;
                    int y0 = (int)sy;
                    // The neighbour index is clamped to the last row, and x1 is clamped the same
                    // way, so sampling never reads past the image edge.
                    int y1 = y0 + 1 < sh ? y0 + 1 : y0;
                    float fy = sy - y0;
                    float oy = 1f - fy;

                    int row0 = y0 * sw * 4;
                    int row1 = y1 * sw * 4;
                    int dstRow = dy * dw * 4;

                    for (int dx = 0; dx < dw; dx++)
                    {
                        float sx = dx * scaleX;
                        int x0 = (int)sx;
                        int x1 = x0 + 1 < sw ? x0 + 1 : x0;
                        float fx = sx - x0;
                        float ox = 1f - fx;

                        int i00 = row0 + x0 * 4, i10 = row0 + x1 * 4, i01 = row1 + x0 * 4, i11 = row1 + x1 * 4;
                        float w00 = oy * ox, w10 = oy * fx, w01 = fy * ox, w11 = fy * fx;
                        int di = dstRow + dx * 4;

                        dstPtr[di] = (byte)(srcPtr[i00] * w00 + srcPtr[i10] * w10 + srcPtr[i01] * w01 + srcPtr[i11] * w11);
                        dstPtr[di + 1] = (byte)(srcPtr[i00 + 1] * w00 + srcPtr[i10 + 1] * w10 + srcPtr[i01 + 1] * w01 + srcPtr[i11 + 1] * w11);
                        dstPtr[di + 2] = (byte)(srcPtr[i00 + 2] * w00 + srcPtr[i10 + 2] * w10 + srcPtr[i01 + 2] * w01 + srcPtr[i11 + 2] * w11);
                        dstPtr[di + 3] = 255;
                    }
                }
            }
            return _scaledBuffer;
        }

        private static readonly Regex MultiSpaceRegex = new Regex(@"\s{2,}", RegexOptions.Compiled);
        /// <summary>
        /// Matches a whole string that is a number with a unit, such as "60 fps" or "45°C", or one
        /// made only of digits, spaces and brackets or separators, such as "12:34" or "[3/10]".
        /// </summary>
        private static readonly Regex FpsHudRegex = new Regex(@"^(\d{1,4}\s*(fps|ms|hz|ping|mb|gb|%|°c)|[\d\s:/\.\-\+\[\]\(\)]+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// These patterns repair an apostrophe read as l or I. For example, "Donlt" becomes
        /// "Don't", "Theylre" becomes "They're", and the case-insensitive NtGlitch turns "canlt"
        /// into "can't".
        /// </summary>
        private static readonly Regex DontGlitch = new Regex(@"\bDon[lI]t\b", RegexOptions.Compiled);
        private static readonly Regex ReGlitch = new Regex(@"\b(We|You|They)[lI]re\b", RegexOptions.Compiled);
        private static readonly Regex VeGlitch = new Regex(@"\b(I|We|You|They)[lI]ve\b", RegexOptions.Compiled);
        private static readonly Regex LlGlitch = new Regex(@"\b(I|He|She|We|They)[lI]ll\b", RegexOptions.Compiled);
        private static readonly Regex NtGlitch = new Regex(@"\b(can|won|isn|aren|wasn|weren|didn|doesn|haven|hasn|couldn|wouldn|shouldn)[lI]t\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex PipeAsI = new Regex(@"(^|\s)\|(am|was|will|have|had|can|don|didn|need|think|know|want|mean|guess|hope|must|should|would|could|'m|'ve|'ll|'d|\s)", RegexOptions.Compiled);
        /// <summary>
        /// Two-letter texts that the HUD-noise filter keeps, compared case-insensitively.
        /// </summary>
        private static readonly HashSet<string> ValidShortWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "no", "go", "ok", "oh", "ah", "hi", "me", "we", "us", "he", "up", "in", "on", "do", "so", "be", "my"
        };
        private static readonly HashSet<string> TurkishCommonWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "bir", "ve", "bu", "da", "de", "için", "ile", "ama", "fakat", "gibi", "daha", "çok", "ben", "sen", "biz", "siz",
            "onlar", "değil", "var", "yok", "evet", "hayır", "tamam", "şimdi", "burada", "orada", "neden", "nasıl", "kim", "şey"
        };

        /// <summary>
        /// Flattens the text to one line, repairs apostrophe and pipe glitches, and strips junk
        /// from the edges. With filterHudNoise it also drops HUD-like or too-short results. Glitch
        /// fixes run before the trim, so a leading "|" can become "I" instead of being trimmed
        /// away.
        /// </summary>
        public static string CleanOcrText(string raw, bool filterHudNoise)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string s = raw.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            s = s.Trim();
            s = MultiSpaceRegex.Replace(s, " ");

            s = DontGlitch.Replace(s, "Don't");
            s = ReGlitch.Replace(s, "$1're");
            s = VeGlitch.Replace(s, "$1've");
            s = LlGlitch.Replace(s, "$1'll");
            s = NtGlitch.Replace(s, "$1't");
            s = PipeAsI.Replace(s, "$1I$2");

            s = s.Trim(new[] { ' ', '_', '~', '|', '^', '`', '·', '•' });
            if (s.Length == 0) return "";

            if (filterHudNoise)
            {
                // FPS/saat HUD ve belirsiz kısa OCR (ör. "OK") satırları temizlensin.
                if (FpsHudRegex.IsMatch(s)) return "";

                // Symbols are characters that are not letters, digits, whitespace or the listed
                // common punctuation.
                int letters = 0, symbols = 0;
                for (int i = 0; i < s.Length; i++)
                {
                    char ch = s[i];
                    if (char.IsLetter(ch)) letters++;
                    else if (!char.IsWhiteSpace(ch) && !char.IsDigit(ch) && ch != '.' && ch != ',' && ch != '!' && ch != '?' && ch != '\'' && ch != '"' && ch != ':' && ch != '-' && ch != '[' && ch != ']')
                        symbols++;
                }
                // Drops text with fewer than two letters. It also drops two-letter texts of at
                // most 3 characters that are not listed words, so "Hm." goes while "No!" stays.
                // Text like "ab##$" (3 symbols, 2 letters) goes under the last rule.
                if (letters < 2) return "";
                if (letters == 2 && !ValidShortWords.Contains(s.Trim(new[] { '.', '!', '?', ' ' })) && s.Length <= 3) return "";
                if (symbols > letters && letters < 6) return "";
            }
            return s;
        }

        /// <summary>
        /// ş, ğ, ı and İ count as strong Turkish markers, while ç, ö and ü only count as weak ones.
        /// Any other listed accented letter, or any letter above U+024F, rejects at once. After
        /// that, text is rejected if more than half its tokens are known English words.
        /// </summary>
        public static bool LooksAlreadyTurkish(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            int trMarkers = 0, frMarkers = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == 'ş' || c == 'Ş' || c == 'ğ' || c == 'Ğ' || c == 'ı' || c == 'İ')
                    trMarkers++;
                // ç/ö/ü/Ç/Ö/Ü tek başına Türkçe'ye kanıt değil.
                else if (c == 'ç' || c == 'Ç' || c == 'ö' || c == 'Ö' || c == 'ü' || c == 'Ü')
                    frMarkers++;
                else if ("äÄßéÉèÈêÊëËàÀáÁãÃåÅñÑõÕóÓòÒúÚùÙíÍìÌïÏœŒæÆøØÿąęłńśźżčřžůő".IndexOf(c) >= 0)
                    return false;
                else if (char.IsLetter(c) && c > 0x024F) return false;
            }
            var tokens = text.Split(new[] { ' ', ',', '.', '!', '?', ':', ';', '"', '\'' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) return false;
            int tr = 0, en = 0;
            for (int i = 0; i < tokens.Length; i++)
            {
                if (TurkishCommonWords.Contains(tokens[i])) tr++;
                else if (tokens[i].Length >= 2 && OcrWordCorrector.IsKnownEnglishWord(tokens[i])) en++;
            }
            if (en * 2 > tokens.Length) return false;
            // Accepts two strong markers, or one strong marker together with a weak marker or a
            // common Turkish word. Otherwise it needs two or more common words making at least 34%
            // of tokens: "bu bir test" gives 2*100/3 = 66.
            if (trMarkers >= 2) return true;
            if (trMarkers >= 1 && (frMarkers >= 1 || tr >= 1)) return true;
            return tr >= 2 && (tr * 100 / tokens.Length) >= 34;
        }

        /// <summary>
        /// Gives a 0–100 similarity from the Levenshtein distance of the normalized strings divided
        /// by the longer length. "hello" and "hallo" have distance 1 over length 5, giving 80. Two
        /// empty inputs score 100, and a single empty input scores 0.
        /// </summary>
        public static int ComputeSimilarityPct(string a, string b)
        {
            if (string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b)) return 100;
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return 0;

            var na = NormalizeForCompare(a);
            var nb = NormalizeForCompare(b);
            if (na == nb) return 100;
            if (na.Length == 0 || nb.Length == 0) return 0;

            // Uzunluk farkı yarıdan fazlaysa ölçüme değmez.
            int maxLen = Math.Max(na.Length, nb.Length);
            // For example, lengths 10 and 4 differ by 6, which exceeds 5, so the score is 0
            // without computing the distance.
            if (Math.Abs(na.Length - nb.Length) > maxLen / 2) return 0;

            // Levenshtein uzaklığı, iki satırlık DP ile.
            int n = na.Length, m = nb.Length;
            var prev = new int[m + 1];
            var curr = new int[m + 1];
            for (int j = 0; j <= m; j++) prev[j] = j;
            for (int i = 1; i <= n; i++)
            {
                curr[0] = i;
                char ca = na[i - 1];
                for (int j = 1; j <= m; j++)
                {
                    int cost = ca == nb[j - 1] ? 0 : 1;
                    int del = prev[j] + 1;
                    int ins = curr[j - 1] + 1;
                    int sub = prev[j - 1] + cost;
                    int best = del < ins ? del : ins;
                    if (sub < best) best = sub;
                    curr[j] = best;
                }
                // Swapping the rows leaves the last computed row in prev, which is why the
                // distance is read from prev[m].
                var tmp = prev;
                prev = curr;
                curr = tmp;
            }
            int distance = prev[m];
            int pct = (int)Math.Round((1d - (double)distance / maxLen) * 100d);
            return pct >= 0 ? pct : 0;
        }

        /// <summary>
        /// Lowercases the text, keeps only letters, digits and spaces, and collapses space runs, so
        /// "Hi, there!" becomes "hi there" and punctuation or case never affects the score.
        /// </summary>
        private static string NormalizeForCompare(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                var lc = char.ToLowerInvariant(c);
                if (char.IsLetterOrDigit(lc) || lc == ' ') sb.Append(lc);
            }
            return MultiSpaceRegex.Replace(sb.ToString().Trim(), " ");
        }

        /// <summary>
        /// Bridges a WinRT IAsyncOperation to a Task through its Completed handler. Cancellation
        /// maps to a cancelled task, and any other non-completed status faults the task with the
        /// operation's ErrorCode or a generic exception.
        /// </summary>
        private static Task<T> AsTask<T>(IAsyncOperation<T> op)
        {
            var tcs = new TaskCompletionSource<T>();
            op.Completed = (info, status) =>
            {
                if (status == AsyncStatus.Completed) tcs.TrySetResult(info.GetResults());
                else if (status == AsyncStatus.Canceled) tcs.TrySetCanceled();
                else tcs.TrySetException(info.ErrorCode ?? new Exception("WinRT OCR async failed"));
            };
            return tcs.Task;
        }
    }
}
