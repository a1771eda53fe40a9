/*
 * Runs a background loop that repeatedly captures a screen region, reads its text with OCR,
 * decides whether the text is new and steady enough, translates it, and raises events that show or
 * hide a subtitle. Start creates a worker thread running WorkerLoop. Each pass takes a settings
 * snapshot, may apply a per-process profile, captures through ScreenCapturer, and hands changed
 * frames to ProcessFrameAsync, which moves through OCR, similarity checks, a confirm-read count
 * and TranslatorService. Fields such as _lastDisplayedOriginal, _pendingText and the timestamps
 * are shared by the loop, the auto-hide check and the public trigger methods. Stop cancels the
 * loop and any running translation, hides the subtitle and saves the cache.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using Gatitles.Models;
using Gatitles.Native;

namespace Gatitles.Core
{
    /// <summary>
    /// Sealed and disposable because it owns a capturer and cancellation sources that Dispose
    /// releases.
    /// </summary>
    public sealed class SubtitlePipeline : IDisposable
    {
        /// <summary>
        /// Long-lived capturer whose change tracking is reset on Start, UpdateSettings, profile
        /// switches and instant scans, so comparisons never span a region or settings change.
        /// </summary>
        private readonly ScreenCapturer _capturer = new ScreenCapturer();
        private readonly OcrEngineService _ocr = new OcrEngineService();
        private readonly TranslatorService _translator;
        /// <summary>
        /// Guards only _settings; readers take clones through SnapshotSettings, and
        /// CheckForegroundGameProfile edits the live object while holding it.
        /// </summary>
        private readonly object _settingsLock = new object();
        /// <summary>
        /// Cancelled first in Dispose, so a one-off scan started by TriggerInstantScan while
        /// stopped can end.
        /// </summary>
        private readonly CancellationTokenSource _disposeCts = new CancellationTokenSource();

        private AppSettings _settings;
        private Thread _workerThread;
        /// <summary>
        /// Per-run token source created by Start; cancelling it ends WorkerLoop and wakes its
        /// waits.
        /// </summary>
        private CancellationTokenSource _loopCts;
        /// <summary>
        /// Linked to the loop token and replaced for every new translation, so a slower earlier
        /// translation is cancelled and its result dropped.
        /// </summary>
        private CancellationTokenSource _inFlightTranslateCts;
        /// <summary>
        /// Volatile because caller threads write these flags and the worker reads them;
        /// _forceOneShot is consumed and cleared once per pass.
        /// </summary>
        private volatile bool _isRunning;
        private volatile bool _forceOneShot;

        /// <summary>
        /// OCR text of the subtitle currently shown; empty means nothing is visible, which also
        /// turns off the similarity and auto-hide checks.
        /// </summary>
        private string _lastDisplayedOriginal = "";
        /// <summary>
        /// Text that failed the translator's quality check; similar reads are skipped until a
        /// successful translation clears it.
        /// </summary>
        private string _lastRejectedOriginal = "";
        /// <summary>
        /// Refreshed whenever a similar read confirms the shown text, so MaxDisplayDurationSec
        /// counts from the last confirmation.
        /// </summary>
        private DateTime _lastSubtitleShownAt = DateTime.MinValue;
        /// <summary>
        /// DateTime.MinValue means the region is not currently read as empty.
        /// </summary>
        private DateTime _emptySince = DateTime.MinValue;

        // Confirm-read (okuma öncesi teyit) — kararsız OCR'lerde cümle bölünmesini önler
        private string _pendingText;
        /// <summary>
        /// Number of consecutive reads similar to _pendingText.
        /// </summary>
        private int _pendingHits;

        // Yeni çeviri öncesi yeniden tarama gerektirildi (sahne oturdu teyidi)
        private volatile bool _needConfirmScan;

        /// <summary>
        /// MinValue makes the first profile check, trim and cache save fire on the first pass.
        /// </summary>
        private DateTime _lastProfileCheck = DateTime.MinValue;
        private DateTime _lastMemoryTrim = DateTime.MinValue;
        private DateTime _lastCacheSave = DateTime.MinValue;

        /// <summary>
        /// Last foreground executable name; also stamped into history entries and telemetry.
        /// </summary>
        private string _lastForegroundExe = "";
        private string _appliedProfileName = "";

        /// <summary>
        /// Latest timings and texts, kept only for EmitTelemetry.
        /// </summary>
        private int _lastOcrMs;
        private int _lastTranslateMs;
        private int _lastTotalMs;
        private string _lastOriginal = "";
        private string _lastTranslated = "";
        private string _lastProviderStatus = "Hazır";

        /// <summary>
        /// Raised from whichever thread runs the step, usually the worker or a thread-pool thread,
        /// so UI handlers must marshal themselves.
        /// </summary>
        public event Action<SubtitleUpdateEvent> SubtitleUpdated;
        public event Action<PipelineTelemetry> TelemetryUpdated;
        public event Action<HistoryEntry> HistoryAdded;
        public event Action<GameProfile> ProfileAutoApplied;

        public bool IsRunning => _isRunning;
        public TranslatorService Translator => _translator;

        /// <summary>
        /// Clones the settings so later edits by the caller have no effect until UpdateSettings is
        /// called.
        /// </summary>
        public SubtitlePipeline(AppSettings initialSettings, TranslatorService translator)
        {
            _settings = initialSettings.Clone();
            _translator = translator;
        }

        /// <summary>
        /// Swaps in a clone of the whole settings object and resets capture tracking, because
        /// region or threshold may have changed.
        /// </summary>
        public void UpdateSettings(AppSettings updated)
        {
            lock (_settingsLock)
            {
                _settings = updated.Clone();
            }
            _capturer.ResetChangeState();
        }

        /// <summary>
        /// Returns a clone so a loop pass reads consistent values without holding the lock.
        /// </summary>
        private AppSettings SnapshotSettings()
        {
            lock (_settingsLock)
            {
                return _settings.Clone();
            }
        }

        /// <summary>
        /// Does nothing when already running; otherwise clears shown, rejected and pending state so
        /// the first frame is judged fresh.
        /// </summary>
        public void Start()
        {
            if (_isRunning) return;
            _isRunning = true;
            _lastDisplayedOriginal = "";
            _lastRejectedOriginal = "";
            _pendingText = null;
            _pendingHits = 0;
            _needConfirmScan = false;
            _emptySince = DateTime.MinValue;
            _capturer.ResetChangeState();

            _loopCts = new CancellationTokenSource();
            // A background thread does not keep the process alive, and below-normal priority keeps
            // the loop from competing with the foreground application.
            _workerThread = new Thread(() => WorkerLoop(_loopCts.Token))
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = "GatitlesPipelineWorker"
            };
            // Apartment state has to be set before Start.
            _workerThread.SetApartmentState(ApartmentState.MTA);
            _workerThread.Start();
            EmitTelemetry();
        }

        /// <summary>
        /// Cancelling the loop token wakes WaitCancelable at once; the worker then has up to two
        /// seconds to finish before the subtitle is hidden and the cache saved.
        /// </summary>
        public void Stop()
        {
            if (!_isRunning) return;
            _isRunning = false;
            try { _loopCts?.Cancel(); } catch { }
            // Lets an awaited TranslateAsync return early instead of holding up the worker during
            // the join.
            try { _inFlightTranslateCts?.Cancel(); } catch { }
            if (_workerThread != null && _workerThread.IsAlive)
            {
                try { _workerThread.Join(2000); } catch { }
            }
            // Once the worker has ended nothing waits on the loop token, so its source is released.
            if (!_workerThread.IsAlive) _loopCts.Dispose();
            _lastDisplayedOriginal = "";
            EmitSubtitleHide();
            var snap = SnapshotSettings();
            _translator.SaveDiskCache(snap.PersistCacheToDisk);
            EmitTelemetry();
        }

        /// <summary>
        /// While running, this only sets state for the next pass: clearing the displayed and
        /// rejected texts makes the same text eligible again, and _forceOneShot forces a capture
        /// and skips the similarity, rejection and confirm-read checks.
        /// </summary>
        public void TriggerInstantScan()
        {
            if (_isRunning)
            {
                _capturer.ResetChangeState();
                _lastDisplayedOriginal = "";
                _lastRejectedOriginal = "";
                _forceOneShot = true;
            }
            else
            {
                // When stopped, a single forced capture and translate runs on the thread pool, and
                // its exceptions are discarded.
                _ = Task.Run(async () =>
                {
                    try { await RunSingleCaptureAndTranslateAsync(SnapshotSettings(), _disposeCts.Token).ConfigureAwait(false); }
                    catch { }
                });
            }
        }

        /// <summary>
        /// Uses its own capturer and OCR engine, so the running loop's change tracking is
        /// untouched. It raises no events, cannot be cancelled, and returns a null translation when
        /// OCR finds only whitespace.
        /// </summary>
        public async Task<Tuple<OcrOutput, TranslationResult>> TestRegionOnceAsync(AppSettings settings)
        {
            return await Task.Run(async () =>
            {
                using (var cap = new ScreenCapturer())
                {
                    var ocr = new OcrEngineService();
                    var monBounds = ScreenCapturer.GetMonitorBounds(settings.MonitorIndex);
                    var captureRect = settings.GetCaptureRectForScreen(monBounds);
                    var frame = cap.CaptureRegion(captureRect, changeThresholdPct: 1, forceReturn: true);
                    var ocrOut = await ocr.RecognizeAsync(
                        frame.BgraBytes, frame.Width, frame.Height, settings, frame.HasTextCandidates
                    ).ConfigureAwait(false);

                    TranslationResult tr = null;
                    if (!string.IsNullOrWhiteSpace(ocrOut.Text))
                    {
                        tr = await _translator.TranslateAsync(
                            ocrOut.Text, settings, CancellationToken.None, ocrOut.UsedLanguageTag
                        ).ConfigureAwait(false);
                    }
                    return Tuple.Create(ocrOut, tr);
                }
            }).ConfigureAwait(false);
        }

        // ---------- Ana döngü: yakala → OCR → karşılaştır → anlık çevir → overlay ----------

        private void WorkerLoop(CancellationToken ct)
        {
            // Checks both the token and the flag, so either Stop or a cancelled token ends the
            // loop.
            while (!ct.IsCancellationRequested && _isRunning)
            {
                var loopWatch = Stopwatch.StartNew();
                var settings = SnapshotSettings();
                try
                {
                    CheckForegroundGameProfile(settings);
                    // Taken again because CheckForegroundGameProfile may just have written a
                    // profile into _settings.
                    settings = SnapshotSettings();

                    Rectangle monBounds = ScreenCapturer.GetMonitorBounds(settings.MonitorIndex);
                    Rectangle captureRect = settings.GetCaptureRectForScreen(monBounds);

                    // Read-and-clear of the one-shot flags; a confirm scan requested by the
                    // previous pass forces this capture even if the pixels did not change.
                    bool forced = _forceOneShot;
                    _forceOneShot = false;
                    bool confirm = _needConfirmScan;
                    _needConfirmScan = false;

                    CaptureFrameResult frame = _capturer.CaptureRegion(
                        captureRect, settings.PixelChangeThresholdPct, forceReturn: forced || confirm);

                    // Unchanged frames skip OCR entirely but still run the auto-hide check, so a
                    // frozen screen can still time out a subtitle.
                    if (frame.Changed && frame.BgraBytes != null)
                    {
                        // İstikrar gecikmesi: ekran sahneyi oturttuktan sonra tekrar yakala
                        if (!forced && !confirm && settings.StabilityDelayMs > 0)
                        {
                            // Waits for the scene to settle, then recaptures with forced return;
                            // true from WaitCancelable means cancellation, so the loop exits.
                            if (WaitCancelable(settings.StabilityDelayMs, ct)) break;
                            frame = _capturer.CaptureRegion(captureRect, settings.PixelChangeThresholdPct, forceReturn: true);
                        }

                        if (ct.IsCancellationRequested) break;

                        // OCR runs when the capturer sees text candidates, or when a subtitle is
                        // shown so its disappearance can be detected, or on forced or confirm
                        // scans.
                        if (frame.HasTextCandidates || !string.IsNullOrEmpty(_lastDisplayedOriginal) || forced || confirm)
                        {
                            // Blocks the worker until the whole frame is processed, so frames are
                            // handled strictly one at a time.
                            ProcessFrameAsync(frame, settings, monBounds, captureRect, forced, ct)
                                .GetAwaiter().GetResult();
                        }
                    }
                    else
                    {
                        CheckAutoHideTimers(settings);
                    }

                    // Periyodik: önbelleği diske kaydet
                    var now = DateTime.UtcNow;
                    // Saves the translation cache about every 45 seconds, passing the persist
                    // setting through.
                    if ((now - _lastCacheSave).TotalSeconds >= 45)
                    {
                        _lastCacheSave = now;
                        _translator.SaveDiskCache(settings.PersistCacheToDisk);
                    }

                    // Periyodik: bellek temizleme
                    if (settings.EnableIdleMemoryTrim && (now - _lastMemoryTrim).TotalSeconds >= 60)
                    {
                        _lastMemoryTrim = now;
                        Win32.TrimMemory();
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    _lastProviderStatus = "Hata: " + ex.Message;
                }

                loopWatch.Stop();
                // Keeps a steady pace: with ScanIntervalMs 300 and a 120 ms pass it waits 180 ms;
                // a 290 ms pass gives 10, raised to the 25 ms floor.
                int remaining = settings.ScanIntervalMs - (int)loopWatch.ElapsedMilliseconds;
                if (remaining < 25) remaining = 25;
                if (WaitCancelable(remaining, ct)) break;
            }
        }

        /// <summary>
        /// One-off path for a stopped pipeline: a 1 percent threshold with forced return always
        /// yields a frame, and it is processed as forced.
        /// </summary>
        private async Task RunSingleCaptureAndTranslateAsync(AppSettings settings, CancellationToken ct)
        {
            Rectangle monBounds = ScreenCapturer.GetMonitorBounds(settings.MonitorIndex);
            Rectangle captureRect = settings.GetCaptureRectForScreen(monBounds);
            var frame = _capturer.CaptureRegion(captureRect, changeThresholdPct: 1, forceReturn: true);
            if (frame.BgraBytes != null)
            {
                await ProcessFrameAsync(frame, settings, monBounds, captureRect, true, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Goes through OCR, then the empty, same-text, rejected-text and confirm-read checks, then
        /// translation and events. Each early return leaves the shown subtitle and telemetry
        /// unchanged.
        /// </summary>
        private async Task ProcessFrameAsync(
            CaptureFrameResult frame,
            AppSettings settings,
            Rectangle monBounds,
            Rectangle captureRect,
            bool forced,
            CancellationToken ct)
        {
            var sw = Stopwatch.StartNew();
            OcrOutput ocr = await _ocr.RecognizeAsync(
                frame.BgraBytes,
                frame.Width,
                frame.Height,
                settings,
                frame.HasTextCandidates
            ).ConfigureAwait(false);

            _lastOcrMs = ocr.ElapsedMs;
            string text = ocr.Text ?? "";

            // ----- Boş metin: sayaç başlat, gerekirse gizle -----
            if (string.IsNullOrWhiteSpace(text))
            {
                _pendingText = null;
                _pendingHits = 0;
                if (!string.IsNullOrEmpty(_lastDisplayedOriginal))
                {
                    if (_emptySince == DateTime.MinValue)
                        _emptySince = DateTime.UtcNow;
                    CheckAutoHideTimers(settings);
                }
                return;
            }

            _emptySince = DateTime.MinValue;

            // ----- Aynı altyazı zaten ekranda -> sadece süreyi uzat, ÇEVİRME -----
            if (!forced && !string.IsNullOrEmpty(_lastDisplayedOriginal))
            {
                int sim = OcrEngineService.ComputeSimilarityPct(text, _lastDisplayedOriginal);
                if (sim >= settings.TextSimilarityThresholdPct)
                {
                    _lastSubtitleShownAt = DateTime.UtcNow;
                    _pendingText = null;
                    _pendingHits = 0;
                    return;
                }
            }

            // ----- Daha önce reddedilen metin: atla -----
            if (!forced && !string.IsNullOrEmpty(_lastRejectedOriginal) &&
                OcrEngineService.ComputeSimilarityPct(text, _lastRejectedOriginal) >= settings.TextSimilarityThresholdPct)
            {
                return;
            }

            // ----- Confirm-read: aynı metin N kez okunmadan çevirme -----
            if (!forced && settings.ConfirmReadCount > 1)
            {
                if (_pendingText != null && OcrEngineService.ComputeSimilarityPct(text, _pendingText) >= 92)
                {
                    _pendingHits++;
                }
                else
                {
                    _pendingHits = 1;
                }
                _pendingText = text;

                if (_pendingHits < settings.ConfirmReadCount)
                {
                    // Henüz teyit yok — sonraki taramada değişim olmasa da yeniden oku
                    _needConfirmScan = true;
                    return;
                }
            }
            // Cleared on every path that reaches translation, forced scans included.
            _pendingText = null;
            _pendingHits = 0;

            // ----- Çeviriyi başlat: devam eden çeviri varsa iptal et -----
            if (_inFlightTranslateCts != null)
            {
                try
                {
                    _inFlightTranslateCts.Cancel();
                    _inFlightTranslateCts.Dispose();
                }
                catch { }
            }
            // Linking to the loop token means Stop also cancels this translation.
            _inFlightTranslateCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            CancellationToken translateToken = _inFlightTranslateCts.Token;

            TranslationResult tr = await _translator.TranslateAsync(
                text, settings, translateToken, ocr.UsedLanguageTag).ConfigureAwait(false);

            sw.Stop();
            // A cancelled translation, whether superseded or stopped, is dropped without touching
            // state or raising events; the stopwatch covers OCR and translation together.
            if (translateToken.IsCancellationRequested) return;

            _lastTranslateMs = tr.ElapsedMs;
            _lastTotalMs = (int)sw.ElapsedMilliseconds;

            // Success also needs a non-blank body; a successful but empty translation takes the
            // failure branch.
            if (tr.Success && !string.IsNullOrWhiteSpace(tr.TranslatedBody))
            {
                _lastDisplayedOriginal = text;
                _lastRejectedOriginal = "";
                _lastSubtitleShownAt = DateTime.UtcNow;
                _lastOriginal = text;
                _lastTranslated = tr.FullTranslatedText;
                _lastProviderStatus = tr.ProviderUsed;

                // Copying the delegate to a local guards against a handler unsubscribing between
                // the null check and the call.
                var handler = SubtitleUpdated;
                if (handler != null)
                {
                    handler(new SubtitleUpdateEvent
                    {
                        Speaker = tr.SpeakerPrefix,
                        TranslatedBody = tr.TranslatedBody,
                        OriginalText = text,
                        Visible = true,
                        MonitorBounds = monBounds,
                        CaptureRegion = captureRect
                    });
                }

                var hist = HistoryAdded;
                if (hist != null)
                {
                    hist(new HistoryEntry
                    {
                        Timestamp = DateTime.Now.ToString("HH:mm:ss"),
                        Original = text,
                        Translated = tr.FullTranslatedText,
                        LatencyMs = _lastTotalMs,
                        ProcessName = _lastForegroundExe
                    });
                }
            }
            else
            {
                _lastProviderStatus = string.IsNullOrEmpty(tr.ErrorMessage) ? "Çeviri başarısız" : tr.ErrorMessage;
                // Remembers the rejected text so it is skipped on later reads, and hides any
                // earlier subtitle that would otherwise stay on screen.
                if (tr.RejectedByQualityCheck)
                {
                    _lastRejectedOriginal = text;
                    // Önceki çeviri ekranda kalmış olabilir — temizle
                    if (!string.IsNullOrEmpty(_lastDisplayedOriginal))
                    {
                        _lastDisplayedOriginal = "";
                        EmitSubtitleHide();
                    }
                }
            }

            // Reached for both success and failure, but not by the early returns above.
            EmitTelemetry();
        }

        /// <summary>
        /// Hides the subtitle under either of two rules. With a DisappearGraceMs of 800 and text
        /// gone for 1 second, it hides; with a MaxDisplayDurationSec of 8 and the last confirmation
        /// 9 seconds ago, it hides. Nothing happens when no subtitle is shown.
        /// </summary>
        private void CheckAutoHideTimers(AppSettings settings)
        {
            if (string.IsNullOrEmpty(_lastDisplayedOriginal)) return;

            var now = DateTime.UtcNow;
            bool doHide = false;

            if (settings.AutoHideWhenOriginalDisappears && _emptySince != DateTime.MinValue)
            {
                var elapsed = now - _emptySince;
                if (elapsed.TotalMilliseconds >= settings.DisappearGraceMs)
                    doHide = true;
            }

            if (!doHide && settings.MaxDisplayDurationSec > 0 && _lastSubtitleShownAt != DateTime.MinValue)
            {
                if ((now - _lastSubtitleShownAt).TotalSeconds >= settings.MaxDisplayDurationSec)
                    doHide = true;
            }

            if (doHide)
            {
                _lastDisplayedOriginal = "";
                _emptySince = DateTime.MinValue;
                EmitSubtitleHide();
            }
        }

        // ---------- Ön plan oyun profili otomatik uygulama ----------

        private void CheckForegroundGameProfile(AppSettings settings)
        {
            var now = DateTime.UtcNow;
            if ((now - _lastProfileCheck).TotalMilliseconds < 1500) return;
            _lastProfileCheck = now;

            string exe = Win32.GetForegroundProcessName(out _);
            if (string.IsNullOrEmpty(exe)) return;
            if (string.Equals(exe, "gatitles.exe", StringComparison.OrdinalIgnoreCase)) return;

            bool isNew = !string.Equals(exe, _lastForegroundExe, StringComparison.OrdinalIgnoreCase);
            _lastForegroundExe = exe;

            if (!isNew) return;
            if (!settings.AutoProfileSwitch) return;
            if (settings.Profiles == null) return;

            for (int i = 0; i < settings.Profiles.Count; i++)
            {
                var profile = settings.Profiles[i];
                if (profile == null || string.IsNullOrWhiteSpace(profile.ProcessName)) continue;

                if (string.Equals(profile.ProcessName.Trim(), exe, StringComparison.OrdinalIgnoreCase))
                {
                    lock (_settingsLock)
                    {
                        _settings.RegionPreset = profile.RegionPreset;
                        _settings.RegionLeftPct = profile.RegionLeftPct;
                        _settings.RegionTopPct = profile.RegionTopPct;
                        _settings.RegionWidthPct = profile.RegionWidthPct;
                        _settings.RegionHeightPct = profile.RegionHeightPct;
                        _settings.OcrFilter = profile.OcrFilter;
                        _settings.OcrScale = profile.OcrScale;
                        _settings.BottomMarginPx = profile.OverlayBottomMargin;
                        _settings.OffsetXPx = profile.OverlayOffsetX;
                        if (!string.IsNullOrWhiteSpace(profile.SourceLanguage))
                            _settings.SourceLanguage = profile.SourceLanguage;
                    }
                    _appliedProfileName = profile.Name;
                    _capturer.ResetChangeState();

                    ProfileAutoApplied?.Invoke(profile);
                    EmitTelemetry();
                    return;
                }
            }

            _appliedProfileName = "";
            EmitTelemetry();
        }

        /// <summary>
        /// A hide event carries only Visible set to false, with no text or bounds.
        /// </summary>
        private void EmitSubtitleHide()
        {
            SubtitleUpdated?.Invoke(new SubtitleUpdateEvent { Visible = false });
        }

        /// <summary>
        /// Public so callers can request a refresh. Working set is whole megabytes by integer
        /// division, so 157,286,400 bytes gives 150.
        /// </summary>
        public void EmitTelemetry()
        {
            var handler = TelemetryUpdated;
            if (handler == null) return;

            long wsMb = 0;
            try { wsMb = Process.GetCurrentProcess().WorkingSet64 / (1024 * 1024); }
            catch { }

            handler(new PipelineTelemetry
            {
                IsRunning = _isRunning,
                OcrMs = _lastOcrMs,
                TranslateMs = _lastTranslateMs,
                TotalLatencyMs = _lastTotalMs,
                CacheCount = _translator.CacheCount,
                WorkingSetMb = wsMb,
                ActiveProcess = _lastForegroundExe,
                ActiveProfileName = _appliedProfileName,
                LastOriginal = _lastOriginal,
                LastTranslated = _lastTranslated,
                ProviderStatus = _lastProviderStatus
            });
        }

        /// <summary>
        /// WaitOne returns true only when the token is cancelled before the timeout, so callers
        /// treat true as stop.
        /// </summary>
        private static bool WaitCancelable(int ms, CancellationToken ct)
        {
            return ct.WaitHandle.WaitOne(ms);
        }

        /// <summary>
        /// Cancels the dispose token before Stop so a one-off scan sees cancellation, then releases
        /// the capturer.
        /// </summary>
        public void Dispose()
        {
            try { _disposeCts.Cancel(); } catch { }
            Stop();
            _capturer.Dispose();
            try { _disposeCts.Dispose(); } catch { }
        }
    }
}
