/*
 * Checks TranslatorService and TranslationValidator against the local server from the class
 * fixture. Spanish pins one provider with fallback and cache off, so each test turns on only what
 * it checks, and Translate always passes "en-US" as the source. The tests also cover the full
 * capture-to-overlay pipeline on a real window, speaker prefixes, the memory and disk cache, and
 * fallback after failure. The validator's scores that reject bad answers are checked too.
 */
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Gatitles.Core;
using Gatitles.Models;
using Xunit;

namespace Gatitles.Tests
{
    public class TranslatorTests : IClassFixture<TranslationServerFixture>
    {
        private const string Castle = "Where is the key to the castle?";
        /// <summary>
        /// The Spanish the local server returns for Castle.
        /// </summary>
        private const string CastleEs = "Dónde es el clave al castillo?";   // apertium eng-spa
        private readonly TranslationServerFixture _server;

        public TranslatorTests(TranslationServerFixture server) { _server = server; }

        /// <summary>
        /// DeepL needs a non-blank key, and the OpenAI-compatible provider is pointed at the
        /// fixture's host.
        /// </summary>
        private AppSettings Spanish(TranslationProviderType provider)
        {
            var s = new AppSettings
            {
                TargetLanguage = "es",
                Provider = provider,
                EnableFallbackProvider = false,
                EnableCache = false,
                DeepLApiKey = "test-key",
                LlmEndpointUrl = _server.Host + "/v1/chat/completions"
            };
            return s;
        }

        private static Task<TranslationResult> Translate(TranslatorService svc, string text, AppSettings s)
        {
            return svc.TranslateAsync(text, s, CancellationToken.None, "en-US");
        }

        /// <summary>
        /// Every provider must succeed with the same Spanish and report its enum name as
        /// ProviderUsed.
        /// </summary>
        [Theory]
        [InlineData(TranslationProviderType.GoogleFree)]
        [InlineData(TranslationProviderType.GoogleAlt)]
        [InlineData(TranslationProviderType.MyMemoryFree)]
        [InlineData(TranslationProviderType.DeepLApi)]
        [InlineData(TranslationProviderType.OpenAiCompatible)]
        public async Task ProviderTranslatesThroughTheStandIn(TranslationProviderType provider)
        {
            var r = await Translate(new TranslatorService(), Castle, Spanish(provider));
            Assert.True(r.Success, r.ErrorMessage);
            Assert.Equal(CastleEs, r.FullTranslatedText);
            Assert.Equal(provider.ToString(), r.ProviderUsed);
        }

        /// <summary>
        /// The window runs on its own STA thread with its own message loop while this thread blocks
        /// on the pipeline. The shown event makes sure it is on screen before capture starts.
        /// </summary>
        [Fact]
        public void PipelineShowsTheSpanishForAnEnglishLineOnScreen()
        {
            // The "game": white text on black inside the default capture region (bottom centre).
            var shown = new ManualResetEventSlim();
            Form game = null;
            var ui = new Thread(() =>
            {
                game = new Form
                {
                    FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
                    Bounds = new Rectangle(360, 850, 1200, 90), BackColor = Color.Black, TopMost = true
                };
                game.Controls.Add(new Label
                {
                    Dock = DockStyle.Fill, Text = Castle, ForeColor = Color.White,
                    Font = new Font("DejaVu Sans", 30, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter
                });
                game.Shown += (o, e) => shown.Set();
                Application.Run(game);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(shown.Wait(10000));

            var s = Spanish(TranslationProviderType.GoogleFree);
            SubtitleUpdateEvent update = null;
            HistoryEntry history = null;
            var done = new ManualResetEventSlim();
            // Only visible updates are kept. HistoryAdded ends the wait, which has a 30 s ceiling,
            // and disposing the pipeline stops it before the window closes.
            using (var pipeline = new SubtitlePipeline(s, new TranslatorService()))
            {
                pipeline.SubtitleUpdated += e => { if (e.Visible) update = e; };
                pipeline.HistoryAdded += h => { history = h; done.Set(); };
                pipeline.Start();
                done.Wait(30000);
            }
            // The form belongs to the UI thread, so Close is sent there with Invoke. Closing ends
            // Application.Run, which lets Join return.
            game.Invoke(new MethodInvoker(game.Close));
            ui.Join();

            Assert.NotNull(update);
            Assert.Equal(CastleEs, update.TranslatedBody);
            Assert.Equal(CastleEs, history.Translated);
        }

        /// <summary>
        /// A leading name with a colon, two-word names included, is split off as the prefix unless
        /// PreserveSpeakerName is off. "At 12:" is not taken as a name. FullTranslatedText always
        /// equals the prefix plus the body.
        /// </summary>
        [Theory]
        [InlineData("GUARD: We must leave now.", true, "GUARD: ")]
        [InlineData("Old Man: We must leave now.", true, "Old Man: ")]
        [InlineData("GUARD: We must leave now.", false, "")]
        [InlineData("At 12: we must leave now.", true, "")]
        public void SpeakerPrefixIsSplitOffWhenPreserved(string text, bool preserve, string prefix)
        {
            var s = Spanish(TranslationProviderType.GoogleFree);
            s.PreserveSpeakerName = preserve;
            var r = Translate(new TranslatorService(), text, s).Result;
            Assert.Equal(prefix, r.SpeakerPrefix);
            Assert.Equal(prefix + r.TranslatedBody, r.FullTranslatedText);
            if (prefix.Length > 0) Assert.Equal("Tenemos que dejar ahora.", r.TranslatedBody);
        }

        /// <summary>
        /// The saved cache file is deleted first, so an earlier run cannot answer. The second
        /// identical call is served from memory. After SaveDiskCache(false) a fresh service has no
        /// entries; after SaveDiskCache(true) a new service loads the same count and answers from
        /// it.
        /// </summary>
        [Fact]
        public async Task CacheAnswersAgainFromMemoryAndFromTheSavedFile()
        {
            File.Delete(Path.Combine(AppSettings.GetAppDataDir(), "translation_cache.json"));
            var s = Spanish(TranslationProviderType.GoogleFree);
            s.EnableCache = true;
            var svc = new TranslatorService();

            var first = await Translate(svc, "GUARD: We must leave now.", s);
            var again = await Translate(svc, "GUARD: We must leave now.", s);
            Assert.False(first.FromCache);
            Assert.True(again.FromCache);
            Assert.Equal("GUARD: Tenemos que dejar ahora.", again.FullTranslatedText);

            svc.SaveDiskCache(false);
            Assert.Equal(0, new TranslatorService().CacheCount);
            svc.SaveDiskCache(true);
            var reloaded = new TranslatorService();
            Assert.Equal(svc.CacheCount, reloaded.CacheCount);
            Assert.True((await Translate(reloaded, "GUARD: We must leave now.", s)).FromCache);
        }

        /// <summary>
        /// Nothing listens on a fresh free port, so the OpenAI-compatible call fails with an error
        /// starting with the provider name. With fallback on, GoogleFree answers instead.
        /// </summary>
        [Fact]
        public async Task FallbackAnswersWhenTheProviderFails()
        {
            var s = Spanish(TranslationProviderType.OpenAiCompatible);
            s.LlmEndpointUrl = "http://127.0.0.1:" + TranslationServerFixture.FreePort() + "/v1/chat/completions";

            var failed = await Translate(new TranslatorService(), Castle, s);
            Assert.False(failed.Success);
            Assert.StartsWith("OpenAiCompatible", failed.ErrorMessage);

            s.EnableFallbackProvider = true;
            var rescued = await Translate(new TranslatorService(), Castle, s);
            Assert.True(rescued.Success, rescued.ErrorMessage);
            Assert.Equal("GoogleFree", rescued.ProviderUsed);
            Assert.Equal(CastleEs, rescued.TranslatedBody);
        }

        /// <summary>
        /// A key of only whitespace counts as missing; the error message must contain "anahtar".
        /// </summary>
        [Fact]
        public async Task DeepLWithoutKeyFailsWithoutARequest()
        {
            var s = Spanish(TranslationProviderType.DeepLApi);
            s.DeepLApiKey = " ";
            var r = await Translate(new TranslatorService(), Castle, s);
            Assert.False(r.Success);
            Assert.Contains("anahtar", r.ErrorMessage);
        }

        /// <summary>
        /// Nonsense words come back untranslated, so the result fails the quality check with score
        /// 15 and an error containing "çevrilmemiş".
        /// </summary>
        [Fact]
        public async Task UntranslatedAnswerIsRejectedByTheQualityCheck()
        {
            var r = await Translate(new TranslatorService(), "Zorblax quintar vesh morgul", Spanish(TranslationProviderType.GoogleFree));
            Assert.False(r.Success);
            Assert.True(r.RejectedByQualityCheck);
            Assert.Contains("çevrilmemiş", r.ErrorMessage);
            Assert.Equal(15, r.QualityScore);
        }

        /// <summary>
        /// Each row pairs a score with its reason text. Output in the wrong script for the target
        /// scores 5, and output equal to the source 15. A "tr" target without Turkish output scores
        /// 55, and good Turkish 100 with an empty reason.
        /// </summary>
        [Theory]
        [InlineData("Where is the key?", "Где ключ?", "es", 5, "yanlış alfabe")]
        [InlineData("the guard has the key", "the guard has the key", "es", 15, "çevrilmemiş")]
        [InlineData("We must leave the city", "Debemos salir ciudad pronto", "tr", 55, "Türkçe görünmüyor")]
        [InlineData("We must leave the city", "Şehri hemen terk etmeliyiz", "tr", 100, "")]
        public void ScoreRules(string source, string output, string target, int score, string reason)
        {
            string why;
            Assert.Equal(score, TranslationValidator.Score(source, output, target, out why));
            Assert.Equal(reason, why);
        }

        /// <summary>
        /// Blank is accepted, and so is a tag with a region. "la" and a tag starting with a hyphen
        /// are not.
        /// </summary>
        [Theory]
        [InlineData("en", true)]
        [InlineData("pt-BR", true)]
        [InlineData("", true)]
        [InlineData("la", false)]
        [InlineData("-en", false)]
        public void PlausibleSourceLanguages(string lang, bool plausible)
        {
            Assert.Equal(plausible, TranslationValidator.IsPlausibleSourceLanguage(lang));
        }

        /// <summary>
        /// A fully upper-case line is recased sentence by sentence. The short "OK, GO NOW" and a
        /// mixed-case line stay unchanged.
        /// </summary>
        [Theory]
        [InlineData("WHERE IS THE KEY? I LOST IT.", "Where is the key? I lost it.")]
        [InlineData("OK, GO NOW", "OK, GO NOW")]
        [InlineData("GUARD: Where Is The Key", "GUARD: Where Is The Key")]
        public void NormalizeAllCapsRecasesShoutedLines(string text, string expected)
        {
            Assert.Equal(expected, TranslationValidator.NormalizeAllCaps(text));
        }
    }
}
