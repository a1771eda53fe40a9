/*
 * Picks the subtitle text out of one frame's OCR lines. Select cleans each line with CleanLine,
 * decides with LooksEnglish whether it is English, and may pass it to the word corrector; with
 * subtitle-only detection off, it simply joins every line. Otherwise each line must pass a letter
 * count, the OCR engine's HUD cleaner, a ComputePlausibility score built from TokenScore per word,
 * and a MeasureContrast check on the captured BGRA frame. The highest-scoring line is then grown
 * up and down through BelongsToBlock, and the block is joined by JoinLines. Select writes its
 * verdicts onto the OcrLineInfo objects passed to it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using Gatitles.Models;

namespace Gatitles.Core
{
    /// <summary>
    /// Select reads Text, Bounds and WordHeight, and writes CleanText, IsEnglish, Plausibility,
    /// Contrast, Accepted, Score and RejectReason onto the same instance, so the caller can inspect
    /// each verdict afterwards.
    /// </summary>
    public sealed class OcrLineInfo
    {
        // Satır metni (henüz temizlenmemiş).
        public string Text;
        // Ham OCR satırı kutusu (ekran uzayı).
        public RectangleF Bounds;
        // Satırdaki kelime kutularının yüksekliği (px); blok gruplamasında kullanılır.
        public float WordHeight;
        // Satırdaki kelime sayısı.
        public int WordCount;
        // Temizlenmiş metin.
        public string CleanText;
        // Satırın İngilizce kabul edilip edilmediği.
        public bool IsEnglish;
        // Satırın anlamlı metin olma puanı (0–1).
        public float Plausibility;
        // Satır kutusundaki parlaklık kontrastı (0–252).
        public float Contrast;
        // Satır altyazı adayı olarak kabul edildi mi.
        public bool Accepted;
        // Puan = √(harf sayısı) · Plausibility² · kontrast · yatay merkezlilik.
        public float Score;
        // Reddedilme gerekçesi (SubtitleOnlyDetection açıkken).
        public string RejectReason;
    }

    // OCR satırlarından altyazı bloğunu seçer; HUD ve arayüz metinlerini eler.
    public static class SubtitleDetector
    {
        // HUD/UI metinlerinde sık görülen, altyazıda beklenmeyen karakterler.
        private const string JunkChars = "•■□▪●◆★☆©®™¤§¶~^`_|<>{}\\/=+*#@$%&°·∙▲▼►◄←→↑↓";

        /// <summary>
        /// Returns the chosen block as one string, or "" when there are no lines or no line is
        /// accepted; bgra is expected to hold width·height BGRA pixels, otherwise MeasureContrast
        /// reports 255 and contrast stops filtering.
        /// </summary>
        public static string Select(List<OcrLineInfo> lines, byte[] bgra, int width, int height,
            AppSettings settings, bool englishOcr)
        {
            if (lines == null || lines.Count == 0) return "";
            // 1) Her satırı temizle, dilini belirle ve gerekirse düzelt.
            for (int i = 0; i < lines.Count; i++)
            {
                var li = lines[i];
                string clean = CleanLine(li.Text);
                // An empty cleaned line is never marked English, so the corrector below is skipped
                // for it.
                li.IsEnglish = clean.Length > 0 && LooksEnglish(settings, englishOcr, clean);
                if (settings.OcrAutoCorrect && li.IsEnglish)
                     clean = OcrWordCorrector.CorrectEnglishLine(clean);
                li.CleanText = clean;
            }

            // With subtitle-only detection off, every non-empty cleaned line is joined in input
            // order; Accepted and Score are not touched.
            if (!settings.SubtitleOnlyDetection) return JoinLines(lines, null);

            // 2) Satır bazlı değerlendirme
            for (int i = 0; i < lines.Count; i++)
            {
                var li = lines[i];
                // Reset first because every rejection below leaves through continue, so without
                // this a line could keep Accepted or Score from an earlier call on the same
                // object.
                li.Accepted = false;
                li.Score = 0f;
                int letters = CountLetters(li.CleanText);
                if (letters < 2) { li.RejectReason = "harf yok"; continue; }
                // An empty result from the OCR engine's cleaner, called with its second argument
                // true, is treated as HUD text.
                var hudCheck = OcrEngineService.CleanOcrText(li.CleanText, true);
                if (hudCheck.Length == 0) { li.RejectReason = "HUD"; continue; }
                li.Plausibility = ComputePlausibility(li.CleanText, li.IsEnglish);
                // This is a mean of word scores: two words scoring 1 and 0.1 average exactly 0.55
                // and still pass.
                if (li.Plausibility < 0.55f) { li.RejectReason = "anlamsız"; continue; }

                li.Contrast = MeasureContrast(bgra, width, height, li.Bounds);
                // Contrast comes in steps of 4, so 28 is the lowest passing value, a spread of
                // seven histogram bins.
                if (li.Contrast < 28f) { li.RejectReason = "düşük kontrast"; continue; }

                float cX = li.Bounds.Left + li.Bounds.Width / 2f;
                // Toplam skor: harf sayısı · anlamlılık² · kontrast · yatay merkezlilik.
                float centering = 1f - Math.Min(1f, Math.Abs(cX - width / 2f) / Math.Max(1f, width / 2f));
                // Contrast adds a factor from 0.35 to about 1.34 and centering at most 25%: 16
                // letters, plausibility 0.9, contrast 200 and centering 0.5 give 4 · 0.81 · 1.134
                // · 1.125 ≈ 4.13.
                li.Score = (float)Math.Sqrt(letters) * li.Plausibility *
                           li.Plausibility * (0.35f + li.Contrast / 255f) * (1f + 0.25f * centering);
                li.Accepted = true;
            }

            int best = -1;
            for (int i = 0; i < lines.Count; i++)
                if (lines[i].Accepted && (best < 0 || lines[i].Score > lines[best].Score)) best = i;
            // No accepted line means no subtitle, even when the lines held text.
            if (best < 0) return "";

            // 3) Kabul edilen satırları Top'a göre sırala ve seçilen satırın
            //    çevresindeki bloğu topla.
            var sorted = new List<OcrLineInfo>();
            for (int i = 0; i < lines.Count; i++) if (lines[i].Accepted) sorted.Add(lines[i]);
            // List.Sort is unstable, so lines with equal Top can come out in either order.
            sorted.Sort((a, b) => a.Bounds.Top.CompareTo(b.Bounds.Top));

            var chosen = lines[best];
            // chosen is accepted, so it is always in sorted and idx is never -1.
            int idx = sorted.IndexOf(chosen);
            // The 4 px floor keeps the ratio and gap tests meaningful when WordHeight is zero or
            // tiny.
            float refH = Math.Max(4f, chosen.WordHeight);
            // OcrLineInfo does not override Equals, so the set matches by reference.
            var keep = new HashSet<OcrLineInfo> { chosen };
            // The horizontal extent widens as lines join, so later candidates are tested against
            // the whole block so far.
            float minX = chosen.Bounds.Left, maxX = chosen.Bounds.Right;

            OcrLineInfo prev = chosen;
            // Walks upward, comparing each candidate with the last line added rather than with
            // chosen, so a block can chain line by line; the first failure cuts off every line
            // beyond it.
            for (int i = idx - 1; i >= 0; i--)
            {
                var cand = sorted[i];
                // Bloğa ait olmayan ilk satırda dur.
                if (!BelongsToBlock(cand, prev, refH, minX, maxX)) break;
                keep.Add(cand); prev = cand;
                minX = Math.Min(minX, cand.Bounds.Left); maxX = Math.Max(maxX, cand.Bounds.Right);
            }
            prev = chosen;
            // The downward walk starts again from chosen but keeps the extent already widened by
            // the upward walk.
            for (int i = idx + 1; i < sorted.Count; i++)
            {
                var cand = sorted[i];
                if (!BelongsToBlock(cand, prev, refH, minX, maxX)) break;
                keep.Add(cand); prev = cand;
                minX = Math.Min(minX, cand.Bounds.Left); maxX = Math.Max(maxX, cand.Bounds.Right);
            }

            // sorted supplies top-to-bottom order, and keep limits the output to the block.
            return JoinLines(sorted, keep);
        }

        // Kaynak dil ayarına, OCR diline ya da İngilizce kelime oranına göre karar verir.
        public static bool LooksEnglish(AppSettings settings, bool englishOcr, string text)
        {
            // A blank setting counts as "auto"; the comparison ignores case, so "EN" also counts
            // as English.
            string src = string.IsNullOrWhiteSpace(settings.SourceLanguage) ? "auto" : settings.SourceLanguage.Trim().ToLowerInvariant();
            if (src == "en") return true;
            // Any other explicit language, such as "de", is never English, even with English OCR.
            if (src != "auto") return false;
            if (englishOcr) return true;
            // Roughly one recognised English word in three is enough.
            return OcrWordCorrector.EnglishRatio(text) >= 0.34f;
        }

        private static bool BelongsToBlock(OcrLineInfo cand, OcrLineInfo neighbour, float refH, float minX, float maxX)
        {
            float h = Math.Max(1f, cand.WordHeight);
            // With refH 20, a WordHeight of 14 gives 0.7 and passes, and 13 gives 0.65 and fails.
            float ratio = h / refH;
            // Kelime yüksekliği seçilen satırınkine yakın olmalı.
            if (ratio < 0.68f || ratio > 1.48f) return false;
            // Measured from whichever line is higher; overlapping lines give a negative gap and
            // pass.
            float gap = cand.Bounds.Top >= neighbour.Bounds.Top
                        ? cand.Bounds.Top - neighbour.Bounds.Bottom
                        : neighbour.Bounds.Top - cand.Bounds.Bottom;
            // With refH 20, the vertical gap may be at most 27 px.
            if (gap > refH * 1.35f) return false;
            // Yatay olarak bloğun yakınında olmalı.
            float horzPad = refH * 2f;
            // With refH 20, a line must come within 40 px of the block's current left–right
            // extent.
            if (cand.Bounds.Right < minX - horzPad || cand.Bounds.Left > maxX + horzPad) return false;
            return true;
        }

        /// <summary>
        /// A null keep joins every line; otherwise only members of keep are joined, in the order of
        /// ordered.
        /// </summary>
        private static string JoinLines(List<OcrLineInfo> ordered, HashSet<OcrLineInfo> keep)
        {
            var sb = new StringBuilder(128);
            for (int i = 0; i < ordered.Count; i++)
            {
                var li = ordered[i];
                if (keep != null && !keep.Contains(li)) continue;
                string t = li.CleanText;
                if (string.IsNullOrEmpty(t)) continue;
                if (sb.Length > 0)
                {
                    // Satır sonu tirelemesini birleştir: "hay-" + "pira" -> "haypira".
                    char last = sb[sb.Length - 1];
                    // Merges only when a letter precedes the hyphen and the next line starts
                    // lowercase: "Wait -" + "no" keeps the space because a space precedes the
                    // hyphen, and "well-" + "Known" is not merged either; sb.Length-- drops the
                    // hyphen.
                    if (last == '-' && sb.Length >= 2 && char.IsLetter(sb[sb.Length - 2])
                        && char.IsLower(t[0]))
                    { sb.Length--; sb.Append(t); continue; }
                    sb.Append(' ');
                }
                sb.Append(t);
            }
            return sb.ToString().Trim();
        }

        public static string CleanLine(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // Curly quotes become ASCII quotes, and line breaks and tabs become spaces, so
            // splitting on spaces alone sees every word.
            string s = raw.Replace('‘', '\'').Replace('’', '\'').Replace('“', '"').Replace('”', '"');
            s = s.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            string[] toks = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < toks.Length; i++)
            {
                string t = toks[i];
                // Tek başına dik çizgi olduğu gibi korunur.
                if (t == "|") { Append(sb, t); continue; }
                int junk = 0;
                var cleaned = new StringBuilder(t.Length);
                for (int c = 0; c < t.Length; c++)
                {
                    char ch = t[c];
                    bool isJunk = JunkChars.IndexOf(ch) >= 0
                                  && !(ch == '|' && (c == 0 || c == t.Length - 1) && t.Length <= 4);
                    if (isJunk) { junk++; }
                    else cleaned.Append(ch);
                }
                // Leading colons, semicolons, commas and dots are removed after junk removal.
                string tok = cleaned.ToString().TrimStart(':', ';', ',', '.');
                int letters = CountLetters(tok);
                bool hasDigit = false;
                for (int c = 0; c < tok.Length; c++) if (char.IsDigit(tok[c])) { hasDigit = true; break; }
                // A token with two or more junk characters and fewer than 4 letters is dropped
                // whole: "#@ok" disappears, while "#@hello" becomes "hello".
                if (junk >= 2 && letters < 4) continue;
                if (letters == 0 && !hasDigit)
                {
                    // Harf ve rakam yoksa yalnızca bilinen noktalama belirteçleri korunur.
                    tok = cleaned.ToString();
                    if (tok == "-" || tok == "--" || tok == "..." || tok == "…" ||
                        tok == "?" || tok == "!" || tok == "?!" || tok == "!?" || tok == "—" || tok == "–")
                        Append(sb, tok);
                    continue;
                }
                if (tok.Length == 0) continue;
                Append(sb, tok);
            }
            return sb.ToString().Trim();
        }

        private static void Append(StringBuilder sb, string t)
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(t);
        }

        /// <summary>
        /// char.IsLetter also counts non-Latin letters; null or empty gives 0.
        /// </summary>
        public static int CountLetters(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            int n = 0;
            for (int i = 0; i < s.Length; i++) if (char.IsLetter(s[i])) n++;
            return n;
        }

        // Kelime puanlarının ortalaması; sayı benzeri kelimeler sabit 0.6 alır.
        public static float ComputePlausibility(string text, bool englishOcr)
        {
            string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return 0f;
            float sum = 0f; int counted = 0;
            for (int i = 0; i < words.Length; i++)
            {
                // Surrounding punctuation is trimmed, so tokens made only of punctuation are not
                // counted.
                string w = words[i].Trim('.', ',', '!', '?', ';', ':', '"', '\'', '(', ')', '[', ']', '-', '…', '*');
                if (w.Length == 0) continue;
                counted++;
                // If "Hello" is a known word, "Hello 42" under English OCR scores (1 + 0.6) / 2 =
                // 0.8.
                if (IsNumberLike(w)) sum += 0.6f; else sum += TokenScore(w, englishOcr);
            }
            // Text made only of punctuation scores 0 and is rejected as meaningless.
            if (counted == 0) return 0f;
            return sum / counted;
        }

        /// <summary>
        /// Accepts digits with . , % / and :, such as "12:30", "50%" or "3/4".
        /// </summary>
        private static bool IsNumberLike(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (!char.IsDigit(c) && c != '.' && c != ',' && c != '%' && c != '/' && c != ':') return false;
            }
            return true;
        }

        /// <summary>
        /// The checks run in a fixed order and the first match decides the score.
        /// </summary>
        private static float TokenScore(string w, bool englishOcr)
        {
            int letters = 0, upper = 0, lower = 0, digits = 0, punct = 0, scriptLetters = 0;
            int maxRun = 1, run = 1, vowels = 0, longestCons = 0, consRun = 0, humps = 0;
            for (int i = 0; i < w.Length; i++)
            {
                char c = w[i];
                if (char.IsLetter(c))
                {
                    letters++;
                    // Letters above U+024F lie past the Latin Extended-B block; if at least half
                    // the letters are such, the Latin heuristics below are skipped.
                    if (c > 0x24F) scriptLetters++;
                    if (char.IsUpper(c)) upper++; else if (char.IsLower(c)) lower++;
                    if (IsVowel(c)) { vowels++; consRun = 0; }
                    else { consRun++; if (consRun > longestCons) longestCons = consRun; }
                    if (i > 0 && char.IsUpper(c) && char.IsLower(w[i - 1])) humps++;
                }
                else if (char.IsDigit(c)) digits++;
                else if (c != '\'' && c != '-') punct++;
                // Counts runs of the same character ignoring case, so "aaaa" reaches 4 and scores
                // 0.1.
                if (i > 0 && char.ToLowerInvariant(c) == char.ToLowerInvariant(w[i - 1])) { run++; if (run > maxRun) maxRun = run; }
                else run = 1;
            }
            if (letters == 0) return 0f;
            if (scriptLetters * 2 >= letters) return punct != 0 || digits != 0 ? 0.5f : 1f;
            if (punct > 0) return 0.1f;
            if (digits > 0) return 0.15f;
            if (maxRun >= 4) return 0.1f;
            // Counts lowercase-to-uppercase steps: "aBcDe" has two and scores 0.15 unless the word
            // is all capitals.
            if (humps >= 2 && upper != letters) return 0.15f;
            // Words of one or two letters are looked up in ValidShortWords, ignoring case.
            if (letters <= 2) return ValidShortWords.Contains(w) ? 1f : 0.3f;
            if (vowels == 0)
            {
                // Ünlüsüz kelimeler yalnızca bilinen ünlem ve kısaltmalarsa kabul edilir.
                string lw = w.ToLowerInvariant();
                return (lw == "hmm" || lw == "shh" || lw == "pfft" || lw == "psst" || lw == "brr" || lw == "grr" ||
                        lw == "mrs" || lw == "mr" || lw == "dr" || lw == "st") ? 1f : 0.1f;
            }
            // A run of six or more non-vowel letters is unlikely in real words.
            if (longestCons >= 6) return 0.2f;
            // Unknown words keep 0.7 under English OCR; any other language gets 0.9.
            if (englishOcr)
                return OcrWordCorrector.IsKnownEnglishWord(w) ? 1f : 0.7f;
            return 0.9f;
        }

        private static bool IsVowel(char c)
        {
            // Lowercased first, so accented capitals match; 'y' and dotless 'ı' count as vowels,
            // so "try" passes the vowel check.
            char l = char.ToLowerInvariant(c);
            switch (l)
            {
                case 'a': case 'e': case 'i': case 'o': case 'u': case 'y':
                case 'à': case 'á': case 'â': case 'ä':
                case 'è': case 'é': case 'ê':
                case 'ì': case 'í': case 'î':
                case 'ò': case 'ó': case 'ô': case 'ö':
                case 'ù': case 'ú': case 'û': case 'ü':
                case 'ą': case 'ę': case 'ı': return true;
                default: return false;
            }
        }

        /// <summary>
        /// Mixes short English words with short words from other languages.
        /// </summary>
        private static readonly HashSet<string> ValidShortWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "a","i","o","no","go","ok","oh","ah","hi","me","we","us","he","up","in","on","do","so",
            "be","my","to","is","it","of","or","an","as","at","by","if","am","eh","uh","ya","yo","hm","mm",
            "ow","ve","da","de","bu","şu","ne","su","ya","ja","si","el","la","le","un","et","il","du","en",
            "es","y","e","und","der","mr","dr","st"
        };

        public static unsafe float MeasureContrast(byte[] bgra, int width, int height, RectangleF r)
        {
            // Without a usable image, contrast reports the high value 255 so it never rejects a
            // line.
            if (bgra == null || width <= 0 || height <= 0) return 255f;
            // The box is padded by 2 px on each side and clamped to the frame.
            int x0 = Math.Max(0, (int)Math.Floor(r.Left) - 2), y0 = Math.Max(0, (int)Math.Floor(r.Top) - 2);
            int x1 = Math.Min(width - 1, (int)Math.Ceiling(r.Right) + 2), y1 = Math.Min(height - 1, (int)Math.Ceiling(r.Bottom) + 2);
            if (x1 <= x0 || y1 <= y0) return 0f;
            // A buffer shorter than width·height·4 would be read past its end, so 255 is returned
            // instead.
            if ((long)width * height * 4L > bgra.Length) return 255f;
            var hist = new int[64];
            int total = 0;
            // Wide or tall boxes are sampled more sparsely: every 3rd column past 400 px and every
            // 2nd row past 60 px.
            int stepX = (x1 - x0) > 400 ? 3 : 2;
            int stepY = (y1 - y0) > 60 ? 2 : 1;
            fixed (byte* basePtr = bgra)
            {
                for (int y = y0; y <= y1; y += stepY)
                {
                    byte* row = basePtr + (long)y * width * 4;
                    for (int x = x0; x <= x1; x += stepX)
                    {
                        byte* p = row + x * 4;
                        int l = (p[2] * 77 + p[1] * 150 + p[0] * 29) >> 8;
                        // Luma 0–255 falls into 64 bins of 4 levels each.
                        hist[l >> 2]++;
                        total++;
                    }
                }
            }
            if (total < 8) return 0f;
            // The 10th and 96th percentile bins ignore stray dark and bright pixels.
            int c10 = (int)(total * 0.10f), c96 = (int)(total * 0.96f), acc = 0;
            int lo = 0, hi = 63;
            bool loSet = false;
            for (int i = 0; i < 64; i++)
            {
                acc += hist[i];
                if (!loSet && acc >= c10) { lo = i; loSet = true; }
                if (acc >= c96) { hi = i; break; }
            }
            // White text on a dark box with lo bin 5 and hi bin 60 gives 220; the range is 0–252.
            return (hi - lo) * 4f;
        }
    }
}
