/*
 * Pins the text rules of the OCR job as table-driven cases, each calling one static method with
 * fixed input. OcrEngineService cleans raw OCR text, compares strings and guesses Turkish.
 * SubtitleDetector picks and joins the subtitle lines from positioned OCR lines. OcrWordCorrector
 * repairs confusable glyphs and scores how English a line is. The expected strings serve as the
 * behaviour a change must keep.
 */
using System.Collections.Generic;
using System.Drawing;
using Gatitles.Core;
using Gatitles.Models;
using Xunit;

namespace Gatitles.Tests
{
    // The text rules the OCR job rests on: cleaning, similarity, language guesses, choosing the
    // subtitle among OCR lines, and repairing confusable glyphs.
    public class OcrRulesTests
    {
        [Theory]
        [InlineData("  Where\tis\n the   key?  ", true, "Where is the key?")]
        [InlineData("Donlt go. Youlre late, Ilve seen it. Shelll know. We canIt stay.", true, "Don't go. You're late, I've seen it. She'll know. We can't stay.")]
        [InlineData("| think |'m lost", true, "I think I'm lost")]
        [InlineData("~_Run!|", true, "Run!")]
        [InlineData("60 fps", true, "")]
        [InlineData("12:45", true, "")]
        [InlineData("60 fps", false, "60 fps")]
        [InlineData("a 7", true, "")]
        [InlineData("xq", true, "")]
        [InlineData("ok", true, "ok")]
        [InlineData("#@%ab", true, "")]
        [InlineData("", true, "")]
        public void CleanOcrText(string raw, bool filterHud, string expected)
        {
            Assert.Equal(expected, OcrEngineService.CleanOcrText(raw, filterHud));
        }

        /// <summary>
        /// Case and punctuation are ignored, so "Don't!" equals "dont". One changed letter in five
        /// gives 80, and one in sixteen gives 93.75, rounded to 94. Two empty strings count as
        /// identical, while one empty side scores 0. Ten letters against four also scores 0.
        /// </summary>
        [Theory]
        [InlineData("", "", 100)]
        [InlineData("key", "", 0)]
        [InlineData("Don't!", "dont", 100)]
        [InlineData("hello", "hallo", 80)]
        [InlineData("abcdefghij", "abcd", 0)]
        [InlineData("Where is the key", "Where is the kay", 94)]
        public void ComputeSimilarityPct(string a, string b, int expected)
        {
            Assert.Equal(expected, OcrEngineService.ComputeSimilarityPct(a, b));
        }

        /// <summary>
        /// Turkish words count, with or without letters like ı and ş. A lone ç in a French word,
        /// French accents, Cyrillic, empty text and an English sentence holding one Turkish name do
        /// not.
        /// </summary>
        [Theory]
        [InlineData("Kapıyı aç", true)]
        [InlineData("Şimdi gidelim", true)]
        [InlineData("bu bir ev", true)]
        [InlineData("Garçon", false)]
        [InlineData("Où est la clé?", false)]
        [InlineData("Где ключ?", false)]
        [InlineData("Where is the key, Şükrü?", false)]
        [InlineData("", false)]
        public void LooksAlreadyTurkish(string text, bool expected)
        {
            Assert.Equal(expected, OcrEngineService.LooksAlreadyTurkish(text));
        }

        /// <summary>
        /// The word height equals the box height and the word count is the space-separated token
        /// count, so each test controls layout only through the rectangle.
        /// </summary>
        private static OcrLineInfo Line(string text, float x, float y, float width, float height)
        {
            return new OcrLineInfo { Text = text, Bounds = new RectangleF(x, y, width, height), WordHeight = height, WordCount = text.Split(' ').Length };
        }

        /// <summary>
        /// The lines go to Select in a new list for an 800 by 200 frame with default settings.
        /// Select marks the OcrLineInfo objects passed in, so callers can read Accepted and
        /// RejectReason afterwards.
        /// </summary>
        private static string Select(params OcrLineInfo[] lines)
        {
            // No pixels: contrast counts as full, so the text rules decide.
            return SubtitleDetector.Select(new List<OcrLineInfo>(lines), null, 800, 200, new AppSettings(), true);
        }

        [Fact]
        public void SelectRejectsHudAndKeepsTheSubtitleBlock()
        {
            var hud = Line("60 FPS", 5, 5, 60, 12);
            var prompt = Line("Press E to open", 20, 40, 150, 20);
            var text = Select(hud, prompt,
                Line("Where is the key to the castle?", 200, 120, 400, 20),
                Line("It is under the old stone.", 220, 144, 360, 20));
            Assert.Equal("Where is the key to the castle? It is under the old stone.", text);
            Assert.Equal("HUD", hud.RejectReason);
            Assert.False(hud.Accepted);
            // Accepted, but too far above the block to belong to it.
            Assert.True(prompt.Accepted);
        }

        /// <summary>
        /// A trailing hyphen glued to a letter joins the halves with no space, as in "hay-" plus
        /// "stack". A dash after a space is kept as punctuation, and the lines are then joined with
        /// a space.
        /// </summary>
        [Fact]
        public void SelectJoinsHyphenatedLines()
        {
            Assert.Equal("We must find the haystack before night",
                Select(Line("We must find the hay-", 200, 120, 400, 20), Line("stack before night", 220, 144, 300, 20)));
            Assert.Equal("Wait - no, go back", Select(Line("Wait -", 300, 120, 80, 20), Line("no, go back", 280, 144, 160, 20)));
        }

        [Theory]
        [InlineData("‘Hi’ ,there #@ab - ■ 42 Hel•lo | %%", "'Hi' there - 42 Hello |")]
        [InlineData("|am here...", "|am here...")]
        [InlineData("  ", "")]
        public void CleanLine(string raw, string expected)
        {
            Assert.Equal(expected, SubtitleDetector.CleanLine(raw));
        }

        /// <summary>
        /// A lone l becomes I. Digits among letters turn into look-alike letters: 0 to o, and 1 to
        /// l, or to L in an all-caps word. "rn" becomes "m". Real words, unknown words and words
        /// with symbols stay unchanged.
        /// </summary>
        [Theory]
        [InlineData("l", "I")]
        [InlineData("l'm", "I'm")]
        [InlineData("0pen", "open")]
        [InlineData("he11o", "hello")]
        [InlineData("rnoney", "money")]
        [InlineData("HE1LO", "HELLO")]
        [InlineData("till", "till")]
        [InlineData("zorblax", "zorblax")]
        [InlineData("he#llo", "he#llo")]
        public void CorrectWord(string word, string expected)
        {
            Assert.Equal(expected, OcrWordCorrector.CorrectWord(word));
        }

        /// <summary>
        /// The same "Iet" is fixed before "me" but kept at the end of the line, and "Tirn" is left
        /// as it is. Correction therefore depends on context, not on the token alone. Clean lines
        /// pass through unchanged.
        /// </summary>
        [Theory]
        [InlineData("Iet me see Iet.", "let me see Iet.")]
        [InlineData("Stop. Iet me in, l said.", "Stop. let me in, I said.")]
        [InlineData("We met Tirn at the 0ld gate!", "We met Tirn at the old gate!")]
        [InlineData("Where is the key?", "Where is the key?")]
        public void CorrectEnglishLine(string line, string expected)
        {
            Assert.Equal(expected, OcrWordCorrector.CorrectEnglishLine(line));
        }

        /// <summary>
        /// A clean English line scores 1, a line mixing unknown tokens 0.8, and Turkish and empty
        /// input 0. Results are compared to three decimals.
        /// </summary>
        [Theory]
        [InlineData("Where is the key?", 1f)]
        [InlineData("Where is zorblax's 42 castles? thıs", 0.8f)]
        [InlineData("Nerede bu anahtar", 0f)]
        [InlineData("", 0f)]
        public void EnglishRatio(string line, float expected)
        {
            Assert.Equal(expected, OcrWordCorrector.EnglishRatio(line), 3);
        }
    }
}
