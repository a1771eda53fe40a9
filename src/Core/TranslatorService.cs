/*
 * Translates one captured subtitle line. An optional leading speaker label is split off and
 * re-attached after translation, all-caps text can be re-cased, enabled glossary terms are
 * substituted, and the result is looked up in an in-memory cache keyed by provider, languages and
 * substituted text before any HTTP request is made. On a miss, AskAsync calls CallAsync for the
 * configured provider under a per-request timeout, scores the reply and may ask one Google
 * fallback provider. Successful results go into the cache and into an eight-entry history that
 * feeds the LLM context turns. One lock guards the cache, its dirty flag and that history, and the
 * cache is loaded from and saved to a JSON file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Gatitles.Models;

namespace Gatitles.Core
{
    /// <summary>
    /// Turns one OCR line into a translation: speaker split, re-casing, glossary, cache, the
    /// chosen provider, the quality check and one fallback provider.
    /// </summary>
    public sealed class TranslatorService
    {
        // Replaces scheme and host of the four fixed endpoints (e.g. "http://127.0.0.1:8765").
        private const string HostOverrideVariable = "GATITLES_TRANSLATION_HOST";

        // "GUARD: ", "Geralt: ", "Old Man: " — up to three words, the first capitalised.
        private static readonly Regex SpeakerRegex = new Regex(@"^\p{Lu}[\p{L}'’.\-]*(?: [\p{L}'’.\-]+){0,2}:\s+");

        /// <summary>
        /// The client itself never times out. Each request's deadline comes from the linked token
        /// source in AskAsync, so RequestTimeoutMs is the only limit on a request.
        /// </summary>
        private readonly HttpClient _http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        /// <summary>
        /// Guards _cache, _cacheDirty and _recent. TranslateAsync continues on pool threads after
        /// ConfigureAwait(false), so several translations and SaveDiskCache can touch these at
        /// once.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Maps "provider|source|target|glossary-applied text" to the translated body. The
        /// constructor may replace this whole dictionary with the file's contents; at runtime only
        /// successful results are added.
        /// </summary>
        private readonly Dictionary<string, string> _cache = new Dictionary<string, string>();
        // Latest translated lines (original, translation) for the LLM's context turns.
        private readonly List<KeyValuePair<string, string>> _recent = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Set whenever a translation is stored and cleared only after a successful write.
        /// SaveDiskCache therefore skips unchanged caches and retries after a failed write.
        /// </summary>
        private bool _cacheDirty;

        /// <summary>
        /// Loads the cache once. A missing file leaves the empty dictionary, a null deserialization
        /// result is ignored, and any read or parse error is swallowed so a damaged file cannot
        /// stop construction.
        /// </summary>
        public TranslatorService()
        {
            try
            {
                string fp = CacheFilePath();
                if (File.Exists(fp))
                {
                    var saved = CacheSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(fp, Encoding.UTF8));
                    if (saved != null) _cache = saved;
                }
            }
            catch
            {
                // Bozuk önbellek dosyası: boş önbellekle başla
            }
        }

        /// <summary>
        /// Read under the lock because translations may be adding entries at the same moment.
        /// </summary>
        public int CacheCount
        {
            get { lock (_lock) { return _cache.Count; } }
        }

        /// <summary>
        /// Writes the whole cache only when persist is true and something changed since the last
        /// good write. Writing inside the lock keeps translations from modifying the dictionary
        /// mid-serialization.
        /// </summary>
        public void SaveDiskCache(bool persist)
        {
            if (!persist) return;
            lock (_lock)
            {
                if (!_cacheDirty) return;
                try
                {
                    File.WriteAllText(CacheFilePath(), CacheSerializer().Serialize(_cache), Encoding.UTF8);
                    _cacheDirty = false;
                }
                catch
                {
                    // Sessiz geç; bir sonraki kayıtta yeniden denenir
                }
            }
        }

        private static JavaScriptSerializer CacheSerializer()
        {
            // Raising MaxJsonLength avoids the serializer's default length limit, which would make
            // a large cache fail to load or save.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        private static string CacheFilePath()
        {
            return Path.Combine(AppSettings.GetAppDataDir(), "translation_cache.json");
        }

        /// <summary>
        /// Provider failures come back as an unsuccessful result rather than an exception, because
        /// AskAsync catches them. OriginalText keeps the raw input, while body is trimmed, stripped
        /// of the speaker and possibly re-cased.
        /// </summary>
        public async Task<TranslationResult> TranslateAsync(string text, AppSettings settings, CancellationToken ct, string ocrLanguageTag)
        {
            var sw = Stopwatch.StartNew();
            string body = (text ?? "").Trim();
            string speaker = "";
            if (settings.PreserveSpeakerName)
            {
                // For "GUARD: Halt!" the match is "GUARD: ", so body becomes "Halt!". The label is
                // never sent to a provider and is prepended unchanged to the translation at the
                // end.
                Match m = SpeakerRegex.Match(body);
                if (m.Success)
                {
                    speaker = m.Value;
                    body = body.Substring(m.Length);
                }
            }
            // Re-casing runs after the split, so the speaker label keeps its original capitals.
            if (settings.NormalizeAllCaps) body = TranslationValidator.NormalizeAllCaps(body);

            string src = settings.SourceLanguage;
            string tgt = settings.TargetLanguage;
            TranslationResult r;
            string reason;

            // When the target is Turkish and the body already looks Turkish, no request is made.
            // The body itself is returned with score 100, and this result is not cached.
            if (settings.SkipIfAlreadyTurkish && TranslationValidator.LanguagePrefix(tgt) == "tr" && OcrEngineService.LooksAlreadyTurkish(body))
            {
                r = new TranslationResult { TranslatedBody = body, ProviderUsed = "Zaten Türkçe", Success = true, QualityScore = 100 };
            }
            else
            {
                string sent = ApplyGlossary(body, settings.Glossary);
                // Keying on the glossary-applied text means that editing a glossary entry yields
                // new keys instead of stale hits. For example, GoogleFree, auto, tr and "Hello"
                // give "GoogleFree|auto|tr|Hello".
                string key = settings.Provider + "|" + src + "|" + tgt + "|" + sent;
                string cached = null;
                if (settings.EnableCache)
                {
                    // Only the lookup holds the lock. The request below runs unlocked, so two
                    // identical lines in flight can both miss and both store the same key.
                    lock (_lock) { _cache.TryGetValue(key, out cached); }
                }

                if (cached != null)
                {
                    // A hit is rescored against the current body and target instead of reusing a
                    // stored score, and it counts as successful whatever that score is.
                    r = new TranslationResult
                    {
                        TranslatedBody = cached,
                        ProviderUsed = settings.Provider + " (önbellek)",
                        FromCache = true,
                        Success = true,
                        QualityScore = TranslationValidator.Score(body, cached, tgt, out reason)
                    };
                }
                else
                {
                    r = await AskAsync(settings.Provider, sent, body, settings, ct, ocrLanguageTag).ConfigureAwait(false);
                    // Yedek servis: hata, ret ya da zayıf puan durumunda bir kez sorulur
                    if (settings.EnableFallbackProvider && !ct.IsCancellationRequested &&
                        (!r.Success || r.QualityScore < TranslationValidator.AcceptScore))
                    {
                        // The fallback is GoogleAlt when the main provider is GoogleFree, and
                        // GoogleFree for every other provider, GoogleAlt included.
                        var fallback = settings.Provider == TranslationProviderType.GoogleFree
                            ? TranslationProviderType.GoogleAlt
                            : TranslationProviderType.GoogleFree;
                        TranslationResult second = await AskAsync(fallback, sent, body, settings, ct, ocrLanguageTag).ConfigureAwait(false);
                        // The second answer wins if it succeeded and the first did not, or if both
                        // succeeded and it scored strictly higher; a tie keeps the first. Example:
                        // first rejected at 30, second succeeds at 20, so the second is used.
                        if (second.Success && (!r.Success || second.QualityScore > r.QualityScore)) r = second;
                    }
                    // The entry is stored under the main provider's key even when the fallback
                    // answered, so a later hit reports the main provider with the cache marker.
                    if (r.Success && settings.EnableCache)
                    {
                        lock (_lock)
                        {
                            _cache[key] = r.TranslatedBody;
                            _cacheDirty = true;
                        }
                    }
                }
            }

            // These are filled on every path, including failures and the already-Turkish shortcut.
            r.OriginalText = text;
            r.SpeakerPrefix = speaker;
            if (r.Success)
            {
                r.FullTranslatedText = speaker + r.TranslatedBody;
                lock (_lock)
                {
                    // History stores the pre-glossary body, not the text sent. It keeps at most
                    // eight pairs by dropping the oldest, and CallAsync reads it for LLM context.
                    _recent.Add(new KeyValuePair<string, string>(body, r.TranslatedBody));
                    if (_recent.Count > 8) _recent.RemoveAt(0);
                }
            }
            // The elapsed time covers the cache lookup, both provider attempts and scoring.
            r.ElapsedMs = (int)sw.ElapsedMilliseconds;
            return r;
        }

        /// <summary>
        /// Each enabled entry replaces case-insensitive whole-word matches of its trimmed source,
        /// in list order, so a later entry sees earlier replacements. The lookarounds keep "Ash"
        /// from matching inside "Ashen". Dollar signs in the target are doubled so Regex.Replace
        /// inserts them literally rather than as group references.
        /// </summary>
        private static string ApplyGlossary(string text, List<GlossaryEntry> glossary)
        {
            if (glossary == null) return text;
            foreach (GlossaryEntry g in glossary)
            {
                if (g == null || !g.Enabled || string.IsNullOrWhiteSpace(g.Source)) continue;
                text = Regex.Replace(text, @"(?<!\w)" + Regex.Escape(g.Source.Trim()) + @"(?!\w)",
                    (g.Target ?? "").Replace("$", "$$"), RegexOptions.IgnoreCase);
            }
            return text;
        }

        /// <summary>
        /// One provider request, scored and (with StrictTranslationCheck) accepted or rejected.
        /// </summary>
        private async Task<TranslationResult> AskAsync(TranslationProviderType provider, string sent, string body,
            AppSettings settings, CancellationToken ct, string ocrLanguageTag)
        {
            // ProviderUsed is set first so that even early errors report which provider was tried.
            var r = new TranslationResult { ProviderUsed = provider.ToString() };
            // DeepL without a key fails at once, with no request sent.
            if (provider == TranslationProviderType.DeepLApi && string.IsNullOrWhiteSpace(settings.DeepLApiKey))
            {
                r.ErrorMessage = "DeepL API anahtarı girilmemiş";
                return r;
            }

            ProviderOutput output;
            // The linked source cancels when the caller's token does or when RequestTimeoutMs
            // elapses, and it is disposed when the call returns.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(settings.RequestTimeoutMs);
                try
                {
                    output = await CallAsync(provider, sent, settings, ocrLanguageTag, timeout.Token).ConfigureAwait(false);
                    // An empty or whitespace reply is turned into an exception, so it is reported
                    // as an error instead of being scored.
                    if (string.IsNullOrWhiteSpace(output.Text)) throw new InvalidDataException("boş yanıt");
                }
                catch (OperationCanceledException)
                {
                    // Caller cancellation and the timeout both arrive as
                    // OperationCanceledException. Checking the caller's token tells them apart, so
                    // a timeout is named only when the caller did not cancel.
                    r.ErrorMessage = ct.IsCancellationRequested
                        ? "Çeviri iptal edildi"
                        : provider + ": zaman aşımı (" + settings.RequestTimeoutMs + " ms)";
                    return r;
                }
                catch (Exception ex)
                {
                    // The inner exception is preferred because HttpClient wraps the underlying
                    // network error in HttpRequestException.
                    r.ErrorMessage = provider + " hatası: " + (ex.InnerException ?? ex).Message;
                    return r;
                }
            }

            string reason;
            r.TranslatedBody = output.Text.Trim();
            r.QualityScore = TranslationValidator.Score(body, r.TranslatedBody, settings.TargetLanguage, out reason);
            // With StrictTranslationCheck, a reply is rejected first for an implausible detected
            // source language, then for a score below MinimumScore; without it, every non-empty
            // reply succeeds. A rejected result still carries its text and score for the fallback
            // comparison.
            if (settings.StrictTranslationCheck && !TranslationValidator.IsPlausibleSourceLanguage(output.DetectedLanguage))
            {
                r.RejectedByQualityCheck = true;
                r.ErrorMessage = "Kalite kontrolü: beklenmeyen kaynak dil (" + output.DetectedLanguage + ")";
            }
            else if (settings.StrictTranslationCheck && r.QualityScore < TranslationValidator.MinimumScore)
            {
                r.RejectedByQualityCheck = true;
                r.ErrorMessage = "Kalite kontrolü: " + reason + " (puan " + r.QualityScore + ")";
            }
            else
            {
                r.Success = true;
            }
            return r;
        }

        private async Task<ProviderOutput> CallAsync(TranslationProviderType provider, string text, AppSettings s,
            string ocrLanguageTag, CancellationToken ct)
        {
            // These are local copies, so MyMemory's replacement of auto affects only this call.
            string src = s.SourceLanguage;
            string tgt = s.TargetLanguage;
            switch (provider)
            {
                case TranslationProviderType.GoogleAlt:
                {
                    // Any reply shape other than the two expected ones throws a cast or index
                    // exception here, which AskAsync reports as a provider error.
                    IList answer = (IList)await GetJsonAsync("https://clients5.google.com/translate_a/t?client=dict-chrome-ex&sl=" +
                        Uri.EscapeDataString(src) + "&tl=" + Uri.EscapeDataString(tgt) + "&q=" + Uri.EscapeDataString(text), ct).ConfigureAwait(false);
                    // sl=auto: [["çeviri","algılanan"]], aksi halde ["çeviri"]
                    IList pair = answer[0] as IList;
                    return pair != null
                        ? new ProviderOutput { Text = pair[0] as string, DetectedLanguage = pair.Count > 1 ? pair[1] as string : null }
                        : new ProviderOutput { Text = answer[0] as string };
                }
                case TranslationProviderType.MyMemoryFree:
                {
                    // MyMemory "auto" almaz: OCR dilinin ön eki, yoksa İngilizce
                    if (string.Equals(src, "auto", StringComparison.OrdinalIgnoreCase))
                    {
                        src = TranslationValidator.LanguagePrefix(ocrLanguageTag);
                        if (src.Length == 0 || src == "auto") src = "en";
                    }
                    var answer = (IDictionary<string, object>)await GetJsonAsync("https://api.mymemory.translated.net/get?q=" +
                        Uri.EscapeDataString(text) + "&langpair=" + Uri.EscapeDataString(src + "|" + tgt), ct).ConfigureAwait(false);
                    // The HTTP status was already checked in SendJsonAsync. The body carries its
                    // own responseStatus, and anything but 200 is raised as an error.
                    // DetectedLanguage stays null for this provider.
                    if (Convert.ToInt32(answer["responseStatus"]) != 200) throw new InvalidDataException("durum " + answer["responseStatus"]);
                    return new ProviderOutput { Text = ((IDictionary<string, object>)answer["responseData"])["translatedText"] as string };
                }
                case TranslationProviderType.DeepLApi:
                {
                    // DeepL takes upper-case language codes. source_lang is left out for auto so
                    // that DeepL detects the source, and detected_source_language is read with
                    // TryGetValue in case it is absent.
                    var form = new Dictionary<string, string> { { "text", text }, { "target_lang", tgt.ToUpperInvariant() } };
                    if (!string.Equals(src, "auto", StringComparison.OrdinalIgnoreCase)) form["source_lang"] = src.ToUpperInvariant();
                    // Only this URL and the GET providers' URLs pass through Endpoint, so the host
                    // override never applies to the LLM endpoint.
                    var req = new HttpRequestMessage(HttpMethod.Post, Endpoint(s.DeepLUseFreeEndpoint
                        ? "https://api-free.deepl.com/v2/translate"
                        : "https://api.deepl.com/v2/translate"));
                    req.Content = new FormUrlEncodedContent(form);
                    // The key is trimmed so pasted whitespace does not end up in the header.
                    req.Headers.TryAddWithoutValidation("Authorization", "DeepL-Auth-Key " + s.DeepLApiKey.Trim());
                    var answer = (IDictionary<string, object>)await SendJsonAsync(req, ct).ConfigureAwait(false);
                    var first = (IDictionary<string, object>)((IList)answer["translations"])[0];
                    object detected;
                    first.TryGetValue("detected_source_language", out detected);
                    return new ProviderOutput { Text = first["text"] as string, DetectedLanguage = detected as string };
                }
                case TranslationProviderType.OpenAiCompatible:
                {
                    // The prompt is a system message, then up to LlmContextLines earlier pairs as
                    // user/assistant turns, then the new line. With eight stored pairs and
                    // LlmContextLines 3, indexes 5 to 7 are sent; with 0 or a negative value, none
                    // are sent.
                    var messages = new List<object> { Message("system",
                        "Translate this game subtitle into " + tgt + ". Answer with the translation only.") };
                    lock (_lock)
                    {
                        for (int i = Math.Max(0, _recent.Count - s.LlmContextLines); i < _recent.Count; i++)
                        {
                            messages.Add(Message("user", _recent[i].Key));
                            messages.Add(Message("assistant", _recent[i].Value));
                        }
                    }
                    messages.Add(Message("user", text));
                    string payload = new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                        { "model", s.LlmModel }, { "messages", messages }, { "temperature", 0 } });
                    var req = new HttpRequestMessage(HttpMethod.Post, s.LlmEndpointUrl);
                    req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                    // No Authorization header is sent when the key is blank.
                    if (!string.IsNullOrWhiteSpace(s.LlmApiKey)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + s.LlmApiKey.Trim());
                    var answer = (IDictionary<string, object>)await SendJsonAsync(req, ct).ConfigureAwait(false);
                    // Only the first choice is used. A reply without choices throws here and
                    // becomes a provider error.
                    var choice = (IDictionary<string, object>)((IList)answer["choices"])[0];
                    return new ProviderOutput { Text = ((IDictionary<string, object>)choice["message"])["content"] as string };
                }
                default: // GoogleFree
                {
                    // [[["parça","kaynak",…],…],null,"algılanan"]
                    IList answer = (IList)await GetJsonAsync("https://translate.googleapis.com/translate_a/single?client=gtx&sl=" +
                        Uri.EscapeDataString(src) + "&tl=" + Uri.EscapeDataString(tgt) + "&dt=t&q=" + Uri.EscapeDataString(text), ct).ConfigureAwait(false);
                    // The translation arrives as several segments. The first string of each
                    // segment is appended in order, and entries that are not lists are skipped.
                    var sb = new StringBuilder();
                    foreach (object part in (IList)answer[0])
                    {
                        IList segment = part as IList;
                        if (segment != null && segment.Count > 0) sb.Append(segment[0] as string);
                    }
                    return new ProviderOutput { Text = sb.ToString(), DetectedLanguage = answer.Count > 2 ? answer[2] as string : null };
                }
            }
        }

        private static Dictionary<string, string> Message(string role, string content)
        {
            return new Dictionary<string, string> { { "role", role }, { "content", content } };
        }

        /// <summary>
        /// If the variable holds a scheme and host, the URL's path and query are appended to it,
        /// for example "/v2/translate". A trailing slash on the host is removed first, so the
        /// path's leading slash is not doubled.
        /// </summary>
        private static string Endpoint(string url)
        {
            string host = Environment.GetEnvironmentVariable(HostOverrideVariable);
            return string.IsNullOrWhiteSpace(host) ? url : host.TrimEnd('/') + new Uri(url).PathAndQuery;
        }

        private Task<object> GetJsonAsync(string url, CancellationToken ct)
        {
            return SendJsonAsync(new HttpRequestMessage(HttpMethod.Get, Endpoint(url)), ct);
        }

        /// <summary>
        /// Disposes both the request and the response, and throws on any non-success status with
        /// its numeric code. The body is parsed into untyped dictionaries and object arrays, which
        /// CallAsync casts to IDictionary and IList.
        /// </summary>
        private async Task<object> SendJsonAsync(HttpRequestMessage req, CancellationToken ct)
        {
            using (req)
            using (HttpResponseMessage resp = await _http.SendAsync(req, ct).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode) throw new HttpRequestException("HTTP " + (int)resp.StatusCode);
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                return new JavaScriptSerializer().DeserializeObject(json);
            }
        }
    }
}
