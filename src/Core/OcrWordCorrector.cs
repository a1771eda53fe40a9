/*
 * Repairs OCR glyph confusions in English subtitle lines and scores how English a line looks.
 * CorrectEnglishLine splits a line on spaces, strips edge punctuation and decides which words to
 * pass to CorrectWord. CorrectWord returns a word unchanged if it is already known, and otherwise
 * takes the first candidate from GenerateVariants that IsKnownEnglishWord accepts.
 * IsKnownEnglishWord tries the built-in CommonEnglish list first, then the EnglishWords set with
 * suffix stripping, then a lazily created spell checker whose answers are cached under the Sync
 * lock. EnglishRatio uses only the two word lists, never the spell checker or its cache.
 */
using System;
using System.Collections.Generic;

namespace Gatitles.Core
{
    public static class OcrWordCorrector
    {
        /// <summary>
        /// Created at most once, on the first lookup that misses both word lists; stays null if
        /// neither locale can be created, and then only the word lists decide.
        /// </summary>
        private static WinSpellChecker _english;
        /// <summary>
        /// Set before the creation attempt, so a failed creation is never retried. Read and written
        /// only under Sync.
        /// </summary>
        private static bool _englishInitTried;

        /// <summary>
        /// Answers in three tiers, cheapest first. The two word-list checks run outside the lock
        /// because they only read sets that are never modified after they are built.
        /// </summary>
        public static bool IsKnownEnglishWord(string word)
        {
            if (string.IsNullOrEmpty(word)) return false;
            var lower = word.ToLowerInvariant();
            // Both lists hold lower-case entries, so they are checked with the lowered form. The
            // cache and the spell checker below also get the original casing.
            if (CommonEnglish.Contains(lower) || InWordList(lower)) return true;
            lock (Sync)
            {
                bool known;
                // The cache is keyed ordinally by the word as given, so "Help" and "help" are
                // cached separately.
                if (KnownCache.TryGetValue(word, out known)) return known;
                if (!_englishInitTried)
                {
                    _englishInitTried = true;
                    _english = WinSpellChecker.TryCreate("en-US") ?? WinSpellChecker.TryCreate("en-GB");
                }
                known = false;
                // A capitalised word such as "Paris" may be accepted as written. Failing that, its
                // lower-case form is tried, but only when it differs, to avoid a second identical
                // query.
                if (_english != null)
                    known = _english.IsCorrect(word) ||
                            (!string.Equals(word, lower, StringComparison.Ordinal) && _english.IsCorrect(lower));
                // The cache is emptied all at once rather than trimmed, which keeps its size
                // bounded near 20000 entries at the cost of losing every cached answer.
                if (KnownCache.Count > 20000) KnownCache.Clear();
                KnownCache[word] = known;
                return known;
            }
        }

        /// <summary>
        /// Accepts inflected forms by stripping a suffix and looking up the stem in
        /// EnglishWords.Set. Each rule is tried in turn, and any hit returns true.
        /// </summary>
        private static bool InWordList(string lower)
        {
            var set = EnglishWords.Set;
            if (set.Contains(lower) || CommonEnglish.Contains(lower)) return true;
            int n = lower.Length;
            // Words under four letters are accepted only by exact match, so short tokens are never
            // reduced to one- or two-letter stems.
            if (n < 4) return false;
            if (lower.EndsWith("s") && set.Contains(lower.Substring(0, n - 1))) return true;
            if (lower.EndsWith("es") && set.Contains(lower.Substring(0, n - 2))) return true;
            // Handles y-to-ies plurals, for example "cities" becomes "city". The earlier "es" rule
            // would only have tried "cit".
            if (lower.EndsWith("ies") && set.Contains(lower.Substring(0, n - 3) + "y")) return true;
            // Tries both the stem without "ed" and the stem without "d", so "jumped" finds "jump"
            // and "hoped" finds "hope".
            if (lower.EndsWith("ed") && (set.Contains(lower.Substring(0, n - 2)) || set.Contains(lower.Substring(0, n - 1)))) return true;
            if (lower.EndsWith("ied") && set.Contains(lower.Substring(0, n - 3) + "y")) return true;
            // The length of at least five leaves a stem of two or more letters. "making" is found
            // through "mak" + "e", and "running" through the doubled-consonant rule below ("runn"
            // to "run").
            if (n >= 5 && lower.EndsWith("ing"))
            {
                var stem = lower.Substring(0, n - 3);
                if (set.Contains(stem) || set.Contains(stem + "e")) return true;
                if (stem.Length >= 3 && stem[stem.Length - 1] == stem[stem.Length - 2] &&
                    set.Contains(stem.Substring(0, stem.Length - 1))) return true;
            }
            if (lower.EndsWith("ly") && set.Contains(lower.Substring(0, n - 2))) return true;
            // Like the "ed" rule, "larger" finds "large" by dropping only the "r".
            if (lower.EndsWith("er") && (set.Contains(lower.Substring(0, n - 2)) || set.Contains(lower.Substring(0, n - 1)))) return true;
            if (lower.EndsWith("est") && set.Contains(lower.Substring(0, n - 3))) return true;
            return false;
        }

        /// <summary>
        /// Returns the share of letter-only tokens that the word lists recognise, from 0 to 1.
        /// Tokens with digits or other symbols are neither counted nor penalised.
        /// </summary>
        public static float EnglishRatio(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return 0f;
            var tokens = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int words = 0, known = 0;
            for (int i = 0; i < tokens.Length; i++)
            {
                // The trim set here has no curly quotes, unlike IsEdgePunct, so a token wrapped in
                // curly quotes fails the letter check below and is skipped.
                var t = tokens[i].Trim('.', ',', '!', '?', ';', ':', '"', '(', ')', '[', ']', '-', '*', '…');
                int ap = t.IndexOf('\'');
                // Cuts a contraction at its apostrophe, so "don't" is scored as "don". An
                // apostrophe at index 0 is left in place, and that token is then dropped by the
                // letter check.
                if (ap > 0) t = t.Substring(0, ap);
                if (t.Length == 0) continue;
                bool alpha = true;
                for (int k = 0; k < t.Length; k++) if (!char.IsLetter(t[k])) { alpha = false; break; }
                if (!alpha) continue;
                words++;
                // Maps dotless ı to i so that OCR output in Turkish-style glyphs can still match
                // the English lists.
                var lower = t.ToLowerInvariant().Replace('ı', 'i');
                if (InWordList(lower)) known++;
            }
            // Example: "Hello, world 42!" gives tokens "hello" and "world" while "42" is skipped.
            // If both are known the result is 2/2 = 1. A line with no letter-only tokens returns
            // 0, not NaN.
            return words == 0 ? 0f : (float)known / words;
        }

        /// <summary>
        /// Repairs confusable glyphs in the words of an English caption line.
        /// A token is only snapped to a dictionary word when the token itself is
        /// not already a known English word. Capitalised words in the middle of a
        /// sentence are left alone unless they hold confusable digits or are all caps.
        /// </summary>
        public static string CorrectEnglishLine(string line)
        {
            // A null line comes back as an empty string, while an all-whitespace line is returned
            // unchanged.
            if (string.IsNullOrWhiteSpace(line)) return line ?? "";
            // Splitting on single spaces keeps empty entries, so runs of spaces are rebuilt
            // exactly by the Join below.
            var tokens = line.Split(' ');
            bool any = false;
            for (int i = 0; i < tokens.Length; i++)
            {
                var tok = tokens[i];
                if (tok.Length == 0) continue;
                int s = 0, e = tok.Length;
                while (s < e && IsEdgePunct(tok[s])) s++;
                while (e > s && IsEdgePunct(tok[e - 1])) e--;
                if (e <= s) continue;
                var core = tok.Substring(s, e - s);
                // Sentence openers, single characters, lower-case words, words with
                // confusable digits and all-caps words go through CorrectWord; other
                // capitalised words (names) are skipped.
                bool first = (i == 0) || EndsSentence(tokens[i - 1]);
                // The first-word check reads the previous token after it may already have been
                // corrected. Edge punctuation is never changed, so its sentence-ending test is
                // unaffected.
                bool shouldCorrect = first || core.Length <= 1 ||
                                     !char.IsUpper(core[0]) ||
                                     HasConfusableNonLetter(core) ||
                                     IsAllCaps(core);
                if (!shouldCorrect) continue;
                var corrected = CorrectWord(core);
                if (string.Equals(corrected, core, StringComparison.Ordinal)) continue;
                // Only the inner core is replaced; the leading and trailing punctuation cut off
                // earlier is put back around it.
                tokens[i] = tok.Substring(0, s) + corrected + tok.Substring(e);
                any = true;
            }
            // When nothing changed, the original string instance is returned rather than a rebuilt
            // copy.
            return any ? string.Join(" ", tokens) : line;
        }

        private static bool EndsSentence(string prevToken)
        {
            // An empty previous token, as left by two adjacent spaces, counts as a sentence end,
            // so the next word is treated as a sentence opener.
            if (string.IsNullOrEmpty(prevToken)) return true;
            // Closing quotes and brackets are peeled first, so "end." followed by a quote still
            // ends a sentence. A token made only of them gives false.
            var t = prevToken.TrimEnd('"', '\'', ')', ']', '”');
            if (t.Length == 0) return false;
            char c = t[t.Length - 1];
            return c == '.' || c == '!' || c == '?' || c == ':' || c == '…';
        }

        private static bool HasConfusableNonLetter(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '0' || c == '1' || c == '5' || c == '|') return true;
            }
            return false;
        }

        /// <summary>
        /// Counts upper-case letters and tolerates lower-case l, i and ı as misread capitals, but
        /// no more than half as many as the capitals. Any other lower-case letter fails at once.
        /// Example: "HELlO" has 4 capitals and 1 confusable, and 1*2 &lt;= 4 holds, so the result
        /// is true.
        /// </summary>
        internal static bool IsAllCaps(string s)
        {
            int letters = 0, confusable = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (!char.IsLetter(c)) continue;
                if (char.IsUpper(c)) letters++;
                else if (c == 'l' || c == 'i' || c == 'ı') confusable++;
                else return false;
            }
            // At least two capitals are required, so a single capital such as "I" or "Il" is never
            // treated as all caps.
            return letters >= 2 && confusable * 2 <= letters;
        }

        private static bool IsEdgePunct(char c)
        {
            return c == '.' || c == ',' || c == '!' || c == '?' || c == ';' || c == ':' ||
                   c == '"' || c == '(' || c == ')' || c == '[' || c == ']' || c == '“' ||
                   c == '”' || c == '…' || c == '-' || c == '*';
        }

        /// <summary>
        /// Returns the corrected word, or the original when no safe substitute exists.
        /// A token qualifies only when its letters plus confusable glyphs are a real
        /// English word after substitution and the original token is NOT already
        /// known English.
        /// </summary>
        public static string CorrectWord(string word)
        {
            // The 24-character limit also caps the number of variants GenerateVariants must build.
            if (string.IsNullOrEmpty(word) || word.Length > 24) return word;
            // A lone l-like glyph is read as the pronoun I.
            if (word == "l" || word == "1" || word == "|") return "I";

            // Contraction with an l-glyph standing for "I" ("l'm" -> "I'm").
            int ap = word.IndexOf('\'');
            if (ap < 0) ap = word.IndexOf('’');
            if (ap == 1 && (word[0] == 'l' || word[0] == '1' || word[0] == '|'))
            {
                var suffix = word.Substring(2).ToLowerInvariant();
                if (suffix == "m" || suffix == "ll" || suffix == "ve" || suffix == "d")
                    return "I" + word.Substring(1);
            }

            bool sawAlpha = false;
            // Any character other than letters, apostrophes and the confusable glyphs 0, 1, 5 and
            // | means the token is not a misread word, and it is returned unchanged.
            foreach (var c in word)
            {
                if (char.IsLetter(c)) { sawAlpha = true; continue; }
                if (c == '\'' || c == '’') continue;
                if (c != '0' && c != '1' && c != '5' && c != '|') return word;
            }
            // A token made only of digits and bars, such as "10", is kept as is, so plain numbers
            // are never turned into words.
            if (!sawAlpha) return word;

            // Keep a word-internal apostrophe out of the wordlist generation:
            // the suffix is carried over unchanged.
            string suffixPart = "";
            var core = word;
            // With ap == 0 the apostrophe stays inside the core. That core then fails
            // IsPlainAlpha, so only variants can be accepted.
            if (ap > 0)
            {
                core = word.Substring(0, ap);
                suffixPart = word.Substring(ap);
            }
            if (core.Length < 2) return word;
            // This guard stops a real word such as "lit" from being rewritten to "lil". Tokens
            // that still contain digits skip the guard because they cannot be real words.
            if (IsPlainAlpha(core) && IsKnownEnglishWord(core)) return word;

            // GenerateVariants is lazy, so later passes run only when every earlier candidate was
            // rejected. The order of passes and of Alternatives therefore decides which reading
            // wins. Example: for "he1p", pass 1 yields "help", which is returned.
            foreach (var variant in GenerateVariants(core))
            {
                if (!IsPlainAlpha(variant)) continue;
                if (!IsKnownEnglishWord(variant)) continue;
                // The apostrophe suffix is appended unchanged, so "he1p's" becomes "help's".
                return variant + suffixPart;
            }
            return word;
        }

        private static bool IsPlainAlpha(string s)
        {
            foreach (var c in s)
                if (!char.IsLetter(c)) return false;
            // An empty string is not plain alpha, although the loop alone would accept it.
            return s.Length > 0;
        }

        /// <summary>Single most likely real character behind a confusable glyph.</summary>
        private static char PrimaryAlternative(char c)
        {
            // Returns '\0' for any character it does not map, including j and t. GenerateVariants
            // uses that value to keep those positions out of its combination pass.
            switch (c)
            {
                case 'i': return 'l';
                case 'l': return 'i';
                case 'I': return 'l';
                case '1': return 'l';
                case '|': return 'l';
                case '0': return 'o';
                case '5': return 's';
                case 'ı': return 'i';
                case 'İ': return 'I';
                default: return '\0';
            }
        }

        private static string NormalizeCase(string variant, string original)
        {
            // Once the original counts as all caps, every candidate is upper-cased, so "HELlO"
            // yields "HELLO". Candidates of mixed case stay as built.
            if (IsAllCaps(original)) return variant.ToUpperInvariant();
            return variant;
        }

        /// <summary>
        /// Guards KnownCache, _english and _englishInitTried.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, bool> KnownCache = new Dictionary<string, bool>(StringComparer.Ordinal);

        /// <summary>
        /// Entries are lower case and compared ordinally. Lookups must pass already lowered words.
        /// </summary>
        private static readonly HashSet<string> CommonEnglish = new HashSet<string>(StringComparer.Ordinal)
        {
            "a", "about", "above", "after", "again", "against", "ago", "ahead",
            "air", "alive", "all", "allow", "almost", "alone", "along", "already", "also",
            "although", "always", "am", "among", "an", "and", "angel", "anger", "angry",
            "animal", "another", "answer", "any", "anyone", "anything", "anyway", "are",
            "area", "arm", "army", "around", "arrow", "as", "ask", "at", "attack", "away",
            "back", "bad", "bag", "ball", "bank", "base", "battle", "be", "bear", "beat",
            "beautiful", "because", "become", "bed", "been", "before", "begin", "behind",
            "being", "believe", "bell", "belong", "below", "best", "better", "between",
            "big", "bill", "bird", "bit", "black", "blade", "blame", "blind", "blood",
            "blow", "blue", "body", "bold", "bolt", "bone", "book", "both", "bottle", "box",
            "boy", "brain", "brave", "bread", "break", "bring", "brother", "build",
            "building", "bullet", "burn", "but", "buy", "by", "call", "called", "calm",
            "came", "camp", "can", "capital", "captain", "car", "care", "careful",
            "carefully", "carry", "case", "castle", "catch", "cause", "cell", "center",
            "certain", "chance", "change", "check", "child", "children", "choose", "city",
            "claim", "class", "clean", "clear", "clearly", "climb", "close", "cold",
            "collect", "come", "coming", "control", "cool", "cost", "could", "council",
            "country", "course", "cover", "crawl", "cross", "crowd", "cry", "cut", "dark",
            "daughter", "day", "dead", "deal", "death", "deep", "delay", "deliver",
            "detail", "devil", "did", "die", "different", "dinner", "do", "does", "dog",
            "doing", "done", "door", "down", "drill", "drink", "drive", "drop", "during",
            "each", "early", "earth", "easily", "easy", "eat", "either", "else", "empty",
            "end", "enemy", "enough", "even", "evening", "ever", "every", "everyone",
            "everything", "evil", "exactly", "explain", "eye", "eyes", "face", "fail",
            "failed", "fall", "fallen", "false", "family", "far", "fast", "father", "fear",
            "feel", "feeling", "feels", "fell", "fellow", "felt", "few", "field", "fight",
            "file", "fill", "filled", "film", "final", "finally", "find", "fine", "fire",
            "first", "fish", "five", "flag", "flame", "flat", "flesh", "flight", "floor",
            "flow", "fly", "follow", "following", "food", "fool", "foolish", "for",
            "force", "forest", "forget", "forgive", "form", "found", "four", "free",
            "friend", "from", "front", "full", "fully", "fun", "funny", "further",
            "future", "gain", "game", "gate", "gave", "get", "girl", "give", "glad",
            "glass", "go", "goal", "god", "going", "gold", "golden", "gone", "good",
            "got", "great", "green", "ground", "group", "grow", "guard", "guess", "guild",
            "guilt", "guilty", "gun", "guy", "had", "half", "hall", "hand", "happen",
            "happy", "hard", "has", "hate", "have", "he", "head", "hear", "heard",
            "heart", "heat", "heavy", "held", "hell", "hello", "help", "her", "here",
            "hero", "hey", "hi", "hide", "high", "hill", "him", "himself", "his", "hit",
            "hold", "hole", "home", "honest", "hope", "horse", "hostile", "hour", "house",
            "how", "however", "human", "hunt", "hurry", "hurt", "i", "idea", "if", "ill",
            "important", "in", "inside", "instead", "into", "is", "island", "it", "its",
            "itself", "job", "join", "journey", "joy", "jump", "just", "justice", "keep",
            "kept", "key", "kill", "killed", "killer", "kind", "king", "knew", "knock",
            "know", "known", "lab", "labor", "lack", "lady", "laid", "lake", "land",
            "language", "large", "last", "late", "later", "laugh", "law", "lay", "lead",
            "leader", "learn", "least", "leave", "led", "left", "leg", "legal", "legend",
            "less", "lesson", "let", "letter", "level", "liar", "lie", "life", "lift",
            "light", "like", "likely", "limit", "line", "lion", "lip", "list", "listen",
            "little", "live", "lived", "lives", "living", "load", "local", "lock",
            "locked", "long", "look", "looking", "looks", "loose", "lord", "lose", "loss",
            "lost", "lot", "loud", "love", "loved", "lovely", "low", "loyal", "luck",
            "lucky", "lunch", "made", "make", "man", "many", "map", "mark", "master",
            "matter", "may", "maybe", "me", "mean", "meet", "men", "mind", "mine",
            "minute", "miss", "mission", "mistake", "moment", "money", "more", "morning",
            "most", "mother", "move", "much", "must", "my", "myself", "name", "near",
            "need", "never", "new", "next", "nice", "night", "no", "nobody", "none", "not",
            "nothing", "now", "number", "of", "off", "oh", "ok", "okay", "old", "on",
            "once", "one", "only", "open", "or", "order", "other", "our", "out", "outside",
            "over", "own", "pain", "part", "past", "path", "pay", "people", "perhaps",
            "person", "place", "plan", "play", "player", "please", "plenty", "point",
            "police", "pool", "poor", "popping", "power", "problem", "pull", "pull", "push",
            "put", "question", "quick", "quickly", "quiet", "quite", "rather", "reach",
            "read", "ready", "real", "really", "reason", "red", "remember", "remind", "rest",
            "right", "road", "room", "run", "safe", "said", "same", "save", "saw", "say", "school",
            "search", "second", "see", "seem", "seen", "self", "sell", "send", "sense",
            "set", "shall", "she", "ship", "shoot", "should", "show", "side", "silence",
            "silver", "simple", "since", "single", "sir", "sister", "sit", "skill",
            "sleep", "slow", "slowly", "small", "smell", "smile", "so", "some", "someone",
            "something", "sometimes", "soon", "sorry", "soul", "sound", "speak", "special",
            "spell", "spill", "spoil", "stand", "start", "stay", "steal", "steel",
            "still", "stone", "stop", "story", "strange", "street", "strong", "such",
            "sure", "surely", "survive", "sword", "table", "take", "talk", "tell", "than",
            "thank", "thanks", "that", "the", "their", "them", "then", "there", "these", "they", "thing",
            "things", "think", "this", "those", "though", "thought", "three", "through",
            "till", "time", "to", "today", "together", "told", "too", "took", "toll",
            "tool", "top", "total", "toward", "town", "trail", "travel", "tree", "trial",
            "trouble", "true", "trust", "truth", "try", "turn", "two", "under",
            "understand", "until", "up", "upon", "us", "use", "useful", "usual", "valley",
            "very", "village", "villain", "visit", "voice", "wait", "walk", "wall", "want",
            "war", "was", "watch", "water", "way", "we", "weapon", "well", "went", "were",
            "what", "when", "where", "which", "while", "white", "who", "whole", "why",
            "wild", "will", "willing", "win", "wish", "with", "without", "woman", "won",
            "wonder", "word", "work", "world", "would", "wrong", "yeah", "year", "yell",
            "yellow", "yes", "yet", "you", "young", "your", "yourself"
        };

        /// <summary>
        /// Yields candidate spellings in three passes, dropping any string already produced. The
        /// seen set holds candidates before case normalisation, so a later duplicate is caught even
        /// if normalisation would change it.
        /// </summary>
        private static IEnumerable<string> GenerateVariants(string w)
        {
            var idx = new List<int>();
            for (int i = 0; i < w.Length; i++)
            {
                switch (w[i])
                {
                    // j and t take part only in pass 1. PrimaryAlternative gives them no mapping,
                    // so pass 2 skips them.
                    case 'i': case 'l': case 'I': case '1': case '|':
                    case '0': case '5': case 'j': case 't': case 'ı': case 'İ':
                        idx.Add(i);
                        break;
                }
            }
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Pass 1: fix one confusable at a time (most probable readings first).
            for (int k = 0; k < idx.Count; k++)
            {
                var i = idx[k];
                // first is true only at index 0 of the word core, whatever the word's place in the
                // sentence.
                foreach (var a in Alternatives(w[i], first: i == 0))
                {
                    string cand = w.Substring(0, i) + a + w.Substring(i + 1);
                    if (!seen.Add(cand)) continue;
                    yield return NormalizeCase(cand, w);
                }
            }
            // Pass 2: every combination of confusables resolved to their single
            // most likely reading. Small sets only.
            var primary = new List<int>();
            for (int k = 0; k < idx.Count; k++)
                if (PrimaryAlternative(w[idx[k]]) != '\0') primary.Add(idx[k]);
            // The range of two to four positions bounds pass 2 at 15 candidates, and skips it when
            // pass 1 already covered the only position.
            if (primary.Count >= 2 && primary.Count <= 4)
            {
                // Each set bit b replaces position primary[b] by its primary alternative. Example:
                // with three positions, masks 1 to 7 give 7 candidates. The single-bit masks
                // repeat pass-1 strings and are dropped by seen.
                int combos = 1 << primary.Count;
                for (int mask = 1; mask < combos; mask++)
                {
                    var ch = w.ToCharArray();
                    for (int b = 0; b < primary.Count; b++)
                        if ((mask & (1 << b)) != 0)
                            ch[primary[b]] = PrimaryAlternative(ch[primary[b]]);
                    var cand = new string(ch);
                    if (!seen.Add(cand)) continue;
                    yield return NormalizeCase(cand, w);
                }
            }
            // Pass 3: multi-character OCR subtitle confusions.
            var multi = new[] {
                new[] { "rn", "m" }, new[] { "m", "rn" }, new[] { "vv", "w" }, new[] { "cl", "d" },
                new[] { "ii", "ll" }, new[] { "li", "h" }, new[] { "IVI", "M" }, new[] { "nn", "m" },
                new[] { "ri", "n" }
            };
            // Each occurrence is replaced separately, always in the original word, never combined
            // with other replacements. Example: "tirne" yields "time" through "rn" to "m".
            foreach (var pair in multi)
            {
                var pos = w.IndexOf(pair[0], StringComparison.Ordinal);
                while (pos >= 0)
                {
                    var cand = w.Substring(0, pos) + pair[1] + w.Substring(pos + pair[0].Length);
                    if (seen.Add(cand)) yield return NormalizeCase(cand, w);
                    // Searching again from pos + 1 also finds overlapping matches, so "nnn" yields
                    // both "mn" and "nm".
                    pos = w.IndexOf(pair[0], pos + 1, StringComparison.Ordinal);
                }
            }
        }

        /// <summary>
        /// Order matters, because CorrectWord takes the first known candidate. The most common
        /// reading of each glyph comes first.
        /// </summary>
        private static IEnumerable<char> Alternatives(char c, bool first)
        {
            switch (c)
            {
                case 'i': yield return 'l'; yield return 't'; break;
                case 'l': yield return 'i'; yield return 'I'; yield return 't'; break;
                case 'I': yield return 'l'; if (!first) yield return 'i'; break;
                case '1': yield return 'l'; yield return 'i'; yield return 'I'; break;
                case '0': yield return 'o'; yield return 'O'; break;
                case '5': yield return 's'; yield return 'S'; break;
                // j and t are listed after the classic l/I/1 confusions and each has a single
                // reading.
                case 'j': yield return 'i'; break;
                case 't': yield return 'l'; break;
                case '|': yield return 'l'; yield return 'I'; break;
                // Dotless ı reads as i or l; İ reads as I.
                case 'ı': yield return 'i'; yield return 'l'; break;
                case 'İ': yield return 'I'; break;
            }
        }
    }
}
