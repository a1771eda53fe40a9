/*
 * Scores a machine translation of on-screen OCR text against its source from 0 to 100, and
 * re-cases all-caps text. Score starts at 100 and works through script counts, copied source
 * words, Turkish-specific word and letter checks, and a length ratio. Decisive failures return a
 * fixed low score at once; milder problems subtract points. SplitWords, IsLikelyName,
 * SharesNonLatinChars and HasTurkishSuffix feed those checks. The class is static, and its only
 * shared state is read-only lookup tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Gatitles.Core
{
    /// <summary>
    /// Sanity checks for OCR subtitle translations.
    ///
    /// OCR reads whatever text is on screen — credits, episode titles,
    /// random captions. Every answer is scored 0..100; scores under
    /// MinimumScore are considered unusable.
    /// </summary>
    public static class TranslationValidator
    {
        public const int AcceptScore = 70;
        public const int MinimumScore = 50;

        /// <summary>
        /// Letters used in Turkish; a word containing any of them counts as a Turkish signal in
        /// Score.
        /// </summary>
        private const string TurkishAlphabetExtras = "ğĞıİşŞ";
        /// <summary>
        /// Accented Latin letters; a Turkish output word containing one that is not also a source
        /// word counts as foreign-shaped.
        /// </summary>
        private const string ForeignLatinLetters = "äÄßéÉèÈêÊëËàÀáÁãÃåÅñÑõÕóÓòÒúÚùÙíÍìÌïÏœŒæÆøØÿąęłńśźżčřžůőĄĘŁŃŚŹŻČŘŽŮŐ";

        private static readonly HashSet<string> PlausibleSourceLanguages =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "en", "de", "fr", "es", "it", "pt", "ru", "uk", "pl", "ja", "ko",
                "zh", "zh-cn", "zh-tw", "zh-hans", "zh-hant", "tr", "nl", "cs", "hu",
                "sv", "da", "no", "nb", "fi", "ro", "ar", "th", "vi", "id", "el",
                "bg", "sk", "hr", "sr"
            };

        /// <summary>
        /// True for a blank tag, an exact case-insensitive match, or a matching primary subtag:
        /// "pt-BR" misses exactly, dash is 2, and "pt" is found. A tag starting with '-' gives dash
        /// 0 and fails.
        /// </summary>
        public static bool IsPlausibleSourceLanguage(string lang)
        {
            if (string.IsNullOrWhiteSpace(lang)) return true; // unknown → allow
            if (PlausibleSourceLanguages.Contains(lang)) return true;
            int dash = lang.IndexOf('-');
            return dash > 0 && PlausibleSourceLanguages.Contains(lang.Substring(0, dash));
        }

        /// <summary>
        /// Lower-case primary subtag of a language tag ("pt-BR" → "pt").
        /// </summary>
        public static string LanguagePrefix(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag)) return "";
            int dash = tag.IndexOf('-');
            // A tag without a dash is returned whole, lower-cased, and so is one starting with
            // '-'.
            return (dash > 0 ? tag.Substring(0, dash) : tag).ToLowerInvariant();
        }

        /// <summary>
        /// Score a translation 0..100. Reasons are for logging only.
        /// </summary>
        public static int Score(string source, string output, string targetLang, out string reason)
        {
            reason = "";
            if (string.IsNullOrWhiteSpace(output)) { reason = "boş çeviri"; return 0; }

            string tgt = LanguagePrefix(targetLang);
            // An empty target falls back to "tr", so the Turkish checks below still run.
            if (tgt.Length == 0) tgt = "tr";

            int score = 100;

            int letters = 0, latin = 0, cyrillic = 0, other = 0;
            foreach (char c in output)
            {
                if (!char.IsLetter(c)) continue;
                letters++;
                // Latin here is everything up to Latin Extended-B (ASCII letters included) plus
                // Latin Extended Additional. Cyrillic is 0x0400–0x052F, and any other letter
                // counts as other.
                if (c <= 0x024F || (c >= 0x1E00 && c <= 0x1EFF)) latin++;
                else if (c >= 0x0400 && c <= 0x052F) cyrillic++;
                else other++;
            }
            if (letters == 0) { reason = "harf yok"; return 0; }

            bool tgtCyr = tgt == "ru" || tgt == "uk" || tgt == "bg" || tgt == "sr";
            // Any target not in either list, including an unknown tag, is treated as Latin.
            bool tgtLatin = !tgtCyr && tgt != "ja" && tgt != "ko" && tgt != "zh" && tgt != "ar" && tgt != "th" && tgt != "el";
            // The alphabet check is skipped when the SOURCE itself contains the
            // output's non-Latin characters: song lyrics, transliterations and
            // story excerpts legitimately include names/verses in
            // another alphabet.
            bool sharesScript = SharesNonLatinChars(source, output);
            // For a Latin target, a single Cyrillic or other letter fails with 5, unless every
            // such letter also appears somewhere in the source.
            if (tgtLatin && other + cyrillic > 0 && !sharesScript) { reason = "yanlış alfabe"; return 5; }
            // A Cyrillic target needs at least half of its letters to be Cyrillic: 10 letters with
            // 4 Cyrillic gives 8 < 10, so it returns 10.
            if (tgtCyr && cyrillic * 2 < letters) { reason = "yanlış alfabe"; return 10; }

            string[] outWords = SplitWords(output);
            string[] src = SplitWords(source);
            if (outWords.Length == 0) { reason = "boş çeviri"; return 0; }

            // 1) Source words copied into the output — untranslated.
            var srcSet = new HashSet<string>(src, StringComparer.OrdinalIgnoreCase);
            int copied = 0, checkedWords = 0;
            for (int i = 0; i < outWords.Length; i++)
            {
                string w = outWords[i];
                // Words under three letters are skipped, so short words shared by many languages
                // do not count as copies.
                if (w.Length < 3) continue;
                checkedWords++;
                if (srcSet.Contains(w) && !IsLikelyName(w, source))
                {
                    copied++;
                }
            }
            if (checkedWords >= 2)
            {
                float copiedRatio = (float)copied / checkedWords;
                // With 5 checked words: 3 copied gives 0.6 and returns 15 if the source has at
                // least three words. 2 copied gives 0.4 and costs 30. 1 copied gives 0.2 and costs
                // 8 per copy.
                if (src.Length >= 3 && copiedRatio >= 0.6f) { reason = "çevrilmemiş"; return 15; }
                if (copiedRatio >= 0.34f) { score -= 30; reason = "kısmen çevrilmemiş"; }
                else if (copied > 0) score -= 8 * copied;
            }

            // 2) Foreign-language residue for Turkish output: non-Turkish
            //    letter shapes (ä, ř, ł, ñ…) that do not exist in the source,
            //    missing Turkish signals (letters, frequent words, suffixes)
            //    and whole words of another language.
            if (tgt == "tr")
            {
                int foreignShaped = 0;
                foreach (string w in outWords)
                {
                    // Comparison against source words ignores case, so an accented name carried
                    // over unchanged is not penalised.
                    if (ContainsAny(w, ForeignLatinLetters) && !srcSet.Contains(w)) foreignShaped++;
                }
                if (foreignShaped > 0)
                {
                    float ratio = (float)foreignShaped / outWords.Length;
                    // One foreign-shaped word out of 4 gives 0.25 and returns 20. One out of 8
                    // only costs 25.
                    if (ratio >= 0.25f) { reason = "başka dilde kelimeler"; return 20; }
                    score -= 25 * foreignShaped;
                    if (reason.Length == 0) reason = "yabancı harf";
                }

                if (outWords.Length >= 3)
                {
                    int turkishSignals = 0;
                    foreach (string w in outWords)
                    {
                        // A word is a signal if it has a Turkish letter, is a frequent Turkish
                        // word, or ends in a Turkish suffix.
                        if (ContainsAny(w, TurkishAlphabetExtras) || TurkishFrequentWords.Contains(w) || HasTurkishSuffix(w)) turkishSignals++;
                    }
                    // No signal among three or more words costs 45. Otherwise, 1 signal in 5 words
                    // gives 4 < 5 and costs 15.
                    if (turkishSignals == 0) { score -= 45; if (reason.Length == 0) reason = "Türkçe görünmüyor"; }
                    else if (turkishSignals * 4 < outWords.Length) score -= 15;
                }

                int otherLang = 0;
                for (int i = 0; i < outWords.Length; i++)
                {
                    if (OtherLanguageWords.Contains(outWords[i]) && !IsLikelyName(outWords[i], source)) otherLang++;
                }
                if (otherLang > 0)
                {
                    // Two such words out of 8 gives 8 >= 8 and returns 20. A single one costs 22.
                    if (otherLang >= 2 && otherLang * 4 >= outWords.Length) { reason = "başka dilde kelimeler"; return 20; }
                    score -= 22 * otherLang;
                    if (reason.Length == 0) reason = "yabancı kelime";
                }
            }

            // 3) Length sanity vs source.
            int srcLen = source == null ? 0 : source.Trim().Length;
            // The length check only runs for a trimmed source of 12 or more characters. A
            // 20-character source with a 5-character output gives 0.25, below 0.3, and costs 35.
            if (srcLen >= 12)
            {
                float lenRatio = (float)output.Trim().Length / srcLen;
                if (lenRatio < 0.3f || lenRatio > 3.2f) { score -= 35; if (reason.Length == 0) reason = "uzunluk tutarsız"; }
            }

            // Several stacked penalties can push the score below zero, so it is clamped. Only the
            // first penalty that sets a reason keeps it, apart from the partial-copy reason, which
            // is set unconditionally.
            if (score < 0) score = 0;
            return score;
        }

        // A capitalised word found in the source is probably a name that
        // belongs in the translation unchanged. Lower-case words that the
        // source already uses are real copies, not names.
        private static bool IsLikelyName(string word, string source)
        {
            // The ordinal search needs the exact casing, and it matches substrings, so "Ann" is
            // found inside "Anna".
            if (word.Length == 0 || source == null || !char.IsUpper(word[0])) return false;
            int at = source.IndexOf(word, StringComparison.Ordinal);
            // A mid-sentence capital is a name; a sentence-initial
            // capital of a common English word ("Too soon") is not.
            return at > 0 || (at == 0 && word.Length >= 4 && !OcrWordCorrector.IsKnownEnglishWord(word));
        }

        private static bool SharesNonLatinChars(string source, string output)
        {
            // Without a source, nothing is shared, so any non-Latin letter in the output fails a
            // Latin target.
            if (string.IsNullOrEmpty(source)) return false;
            for (int j = 0; j < output.Length; j++)
            {
                char c = output[j];
                if (!char.IsLetter(c) || c <= 0x024F) continue;
                if (c >= 0x1E00 && c <= 0x1EFF) continue; // Vietnamese is Latin-family
                // Every non-Latin output letter must appear in the source, and the first one
                // missing decides the result. Output without such letters returns true.
                if (source.IndexOf(c) < 0) return false;
            }
            return true;
        }

        private static bool ContainsAny(string s, string chars)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (chars.IndexOf(s[i]) >= 0) return true;
            }
            return false;
        }

        private static readonly string[] TurkishSuffixes =
            { "lar", "ler", "dır", "dir", "dur", "dür", "tır", "tir", "yor", "mak", "mek",
              "sın", "sin", "sun", "sün", "mız", "miz", "nız", "niz", "ım", "im", "um", "üm",
              "ın", "in", "da", "de", "ta", "te", "dan", "den", "tan", "ten", "acak", "ecek",
              "mış", "miş", "muş", "müş", "malı", "meli", "ken", "ki", "la", "le", "yla", "yle",
              "sı", "si", "ı", "i"
            };

        private static bool HasTurkishSuffix(string w)
        {
            if (w.Length < 4) return false;
            // Turkish culture lower-cases 'I' to dotless 'ı' and 'İ' to 'i', which matches the
            // suffix spellings.
            string lower = w.ToLower(new CultureInfo("tr-TR"));
            for (int s = 0; s < TurkishSuffixes.Length; s++)
            {
                string suffix = TurkishSuffixes[s];
                if (suffix.Length < 2) continue; // one-letter endings are too common
                // At least two letters must precede the suffix: "evler" (5 > 3 + 1) matches "ler",
                // while a word that is only "ler" does not.
                if (lower.Length > suffix.Length + 1 && lower.EndsWith(suffix, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        public static string[] SplitWords(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return new string[0];
            var list = new List<string>();
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // An apostrophe is kept only after a letter, so "Ali'nin" stays one token. Digits
                // and other punctuation end the current word.
                if (char.IsLetter(c) || (c == '\'' && sb.Length > 0))
                {
                    sb.Append(c);
                }
                else if (sb.Length > 0)
                {
                    // A trailing apostrophe, as in "runnin'", is dropped from the token.
                    list.Add(sb.ToString().TrimEnd('\''));
                    sb.Length = 0;
                }
            }
            if (sb.Length > 0) list.Add(sb.ToString().TrimEnd('\''));
            list.RemoveAll(delegate(string x) { return x.Length == 0; });
            return list.ToArray();
        }

        // Conservative list — words that are distinctive to their
        // language and essentially never appear in Turkish text.
        private static readonly HashSet<string> OtherLanguageWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "wir","ich","du","und","nicht","ist","das","die","der","ein","eine","zu","mit","jetzt","müssen","sie",
            "es","auf","für","sind","wie","was","mein","dein","haben","werden","kann","noch","auch","aber","oder",
            "hier","dich","mich","uns","le","la","les","est","je","tu","nous","vous","que","une","des","avec","pour",
            "dans","ce","elle","mais","très","suis","los","las","yo","por","para","con","pero","muy","está","aquí",
            "ahora","nosotros","vamos","che","sono","questo","não","você","isso","the","and","you","your","with",
            "that","this","what","are","have","will","just","they","from","here","there"
        };

        // Frequent Turkish words; their presence signals Turkish text.
        private static readonly HashSet<string> TurkishFrequentWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "bir","ve","bu","şu","o","da","de","için","ile","ama","fakat","gibi","daha","çok",
            "ben","sen","biz","siz","onlar","değil","var","yok","evet","hayır","tamam","şimdi",
            "burada","orada","neden","nasıl","kim","ne","şey","beni","seni","bana","sana","onu",
            "ona","bunu","şunu","her","hiç","hep","artık","sadece","belki","lütfen","teşekkürler",
            "merhaba","haydi","hadi","gel","git","bak","dur","olmaz","olur","bile","kadar","sonra","önce"
        };

        /// <summary>
        /// Re-case all-caps text. With at least eight letters of which
        /// 85% or more are uppercase, the text is lower-cased and the
        /// first letter of each sentence is capitalised.
        /// </summary>
        public static string NormalizeAllCaps(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            int letters = 0, upper = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (!char.IsLetter(text[i])) continue;
                letters++;
                if (char.IsUpper(text[i])) upper++;
            }
            // With 10 letters, 9 uppercase gives 900 >= 850 and the text is re-cased. 8 uppercase
            // gives 800 < 850 and the text is returned unchanged.
            if (letters < 8 || upper * 100 < letters * 85) return text;

            char[] chars = text.ToLowerInvariant().ToCharArray();
            bool sentenceStart = true;
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                if (char.IsLetter(c))
                {
                    if (sentenceStart)
                    {
                        chars[i] = char.ToUpperInvariant(c);
                        sentenceStart = false;
                    }
                }
                else if (c == '.' || c == '!' || c == '?' || c == '…')
                {
                    // Any '.', '!', '?' or '…' capitalises the next letter, including after an
                    // abbreviation's period.
                    sentenceStart = true;
                }
            }

            string result = new string(chars);
            // The standalone English pronoun "I" must be re-capitalised.
            string[] tokens = result.Split(' ');
            for (int i = 0; i < tokens.Length; i++)
            {
                string t = tokens[i];
                if (t == "i" || t.StartsWith("i'", StringComparison.Ordinal) || t == "i," || t == "i." || t == "i!" || t == "i?")
                {
                    tokens[i] = "I" + t.Substring(1);
                }
            }
            return string.Join(" ", tokens);
        }
    }
}
