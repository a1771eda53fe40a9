/*
 * The program's main window: it loads the settings, creates the translator, the pipeline, the
 * hotkeys, the tray icon and the subtitle overlay, and joins them. The settings are edited in a
 * PropertyGrid over a working copy and act only when saved. Pipeline events arrive on the worker
 * thread and are handed to the UI thread with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using Gatitles.Core;
using Gatitles.Models;

namespace Gatitles.UI
{
    /// <summary>
    /// Creates the translator, pipeline, overlay, hotkeys and tray icon itself and disposes them in
    /// Dispose. _settings is the applied copy, and _working is the object the grid edits.
    /// </summary>
    public sealed class MainForm : Form
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Replaced by a fresh clone on Save. Region selection and overlay dragging write into it
        /// directly and save at once.
        /// </summary>
        private AppSettings _settings;
        // PropertyGrid'in düzenlediği kopya; yalnızca Kaydet ile _settings'e geçer.
        private AppSettings _working;
        private readonly TranslatorService _translator;
        private readonly SubtitlePipeline _pipeline;
        private readonly HotkeyManager _hotkeys = new HotkeyManager();
        private readonly SubtitleOverlayForm _overlay;
        private readonly NotifyIcon _trayIcon;
        private readonly ToolStripMenuItem _trayToggleItem;

        private readonly Button _toggleButton;
        private readonly Button _regionButton;
        private readonly Button _testButton;
        private readonly Button _saveButton;
        private readonly Button _defaultsButton;
        private readonly PropertyGrid _grid;
        private readonly ComboBox _ocrLanguageBox;
        private readonly Label _hotkeyLabel;
        private readonly Label _statusLabel;
        private readonly Label _profileLabel;
        private readonly TextBox _testOutput;
        private readonly ListView _history;

        /// <summary>
        /// _startHidden carries the start-in-tray decision from the constructor to the first
        /// OnShown. _exiting lets the tray Exit item bypass close-to-tray.
        /// </summary>
        private bool _startHidden;
        private bool _exiting;

        public MainForm(bool startMinimized)
        {
            _settings = AppSettings.Load();
            _working = _settings.Clone();
            // The theme must be active before the controls below are built, because MakeButton,
            // StyleButton and ApplyTheme read Theme.Current and its fonts.
            Theme.SetTheme(_settings.Theme);

            _translator = new TranslatorService();
            // The pipeline receives _settings itself; later changes reach it through
            // UpdateSettings.
            _pipeline = new SubtitlePipeline(_settings, _translator);
            // Katman kendi kopyasını taşır: profil yerleşimi ve sürükleme, kaydedilen ayarlara
            // yalnızca PositionChanged ile geçer.
            _overlay = new SubtitleOverlayForm(_settings.Clone());

            Text = "gatitles";
            Font = Theme.FontRegular;
            ClientSize = new Size(1040, 700);
            MinimumSize = new Size(760, 520);
            StartPosition = FormStartPosition.CenterScreen;

            // ---------- Üst çubuk: başlık ve ana düğmeler ----------
            var title = new Label { Text = "gatitles", Font = Theme.FontTitle, AutoSize = true, Margin = new Padding(4, 10, 16, 0) };
            _toggleButton = MakeButton("Başlat", FlatButtonKind.Success, "toggleButton");
            _regionButton = MakeButton("Bölge Seç", FlatButtonKind.Accent, "regionButton");
            _testButton = MakeButton("Bölgeyi Test Et", FlatButtonKind.Default, "testButton");
            _toggleButton.Click += (s, e) => ToggleActive();
            _regionButton.Click += (s, e) => SelectRegion();
            _testButton.Click += async (s, e) => await RunTestAsync();
            var topBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8, 6, 8, 0) };
            topBar.Controls.AddRange(new Control[] { title, _toggleButton, _regionButton, _testButton });

            // ---------- Sol: ayarlar ----------
            _grid = new PropertyGrid
            {
                Name = "settingsGrid",
                Dock = DockStyle.Fill,
                SelectedObject = _working,
                ToolbarVisible = false,
                PropertySort = PropertySort.Alphabetical
            };
            // Choosing a region preset rewrites the capture fields on the working copy at once,
            // and Refresh shows the new values. Other edits wait for Save.
            _grid.PropertyValueChanged += (s, e) =>
            {
                if (e.ChangedItem.PropertyDescriptor != null && e.ChangedItem.PropertyDescriptor.Name == "RegionPreset")
                {
                    _working.ApplyRegionPreset(_working.RegionPreset);
                    _grid.Refresh();
                }
            };

            _ocrLanguageBox = new ComboBox { Name = "ocrLanguageBox", DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
            _ocrLanguageBox.Items.Add("auto");
            foreach (var lang in OcrEngineService.GetAvailableLanguages()) _ocrLanguageBox.Items.Add(lang);
            // SelectionChangeCommitted fires only for user choices, not when SelectOcrLanguage
            // sets SelectedIndex, so restoring the selection writes nothing back. Item 0 is the
            // string "auto", which fails the cast and maps to "auto".
            _ocrLanguageBox.SelectionChangeCommitted += (s, e) =>
            {
                var opt = _ocrLanguageBox.SelectedItem as OcrLanguageOption;
                _working.OcrLanguageTag = opt != null ? opt.Tag : "auto";
                _grid.Refresh();
            };
            SelectOcrLanguage();
            var ocrRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32 };
            ocrRow.Controls.Add(new Label { Text = "OCR dili:", AutoSize = true, Margin = new Padding(3, 7, 6, 0) });
            ocrRow.Controls.Add(_ocrLanguageBox);

            _hotkeyLabel = new Label { Name = "hotkeyLabel", Dock = DockStyle.Top, Height = 36, Font = Theme.FontSmall };

            _saveButton = MakeButton("Kaydet", FlatButtonKind.Accent, "saveButton");
            _defaultsButton = MakeButton("Varsayılanlar", FlatButtonKind.Default, "defaultsButton");
            _saveButton.Click += (s, e) => SaveSettings();
            _defaultsButton.Click += (s, e) =>
            {
                _working.ResetToDefaults();
                _grid.Refresh();
                SelectOcrLanguage();
            };
            var settingsButtons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40 };
            settingsButtons.Controls.AddRange(new Control[] { _saveButton, _defaultsButton });

            var settingsPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            // Dock sırası: önce eklenen en alta yerleşir, Fill en son eklenir.
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 108 };
            bottom.Controls.Add(settingsButtons);
            bottom.Controls.Add(_hotkeyLabel);
            bottom.Controls.Add(ocrRow);
            settingsPanel.Controls.Add(_grid);
            settingsPanel.Controls.Add(bottom);
            settingsPanel.Controls.Add(SectionLabel("Ayarlar"));

            // ---------- Sağ: durum, test sonucu ve geçmiş ----------
            _statusLabel = new Label { Name = "statusLabel", Dock = DockStyle.Top, Height = 124, Font = Theme.FontMono };
            _profileLabel = new Label { Name = "profileLabel", Dock = DockStyle.Top, Height = 22 };
            _testOutput = new TextBox
            {
                Name = "testOutput",
                Dock = DockStyle.Top,
                Height = 110,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle
            };
            _history = new ListView
            {
                Name = "historyList",
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                BorderStyle = BorderStyle.FixedSingle
            };
            _history.Columns.Add("Saat", 70);
            _history.Columns.Add("Orijinal", 200);
            _history.Columns.Add("Çeviri", 200);
            _history.Columns.Add("Gecikme", 70);
            _history.Columns.Add("İşlem", 100);

            // Top-docked controls added later sit higher. From the top, the order is Durum,
            // status, profile, Test, test output and Geçmiş, and the history list fills the rest.
            var infoPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            infoPanel.Controls.Add(_history);
            infoPanel.Controls.Add(SectionLabel("Geçmiş"));
            infoPanel.Controls.Add(_testOutput);
            infoPanel.Controls.Add(SectionLabel("Test"));
            infoPanel.Controls.Add(_profileLabel);
            infoPanel.Controls.Add(_statusLabel);
            infoPanel.Controls.Add(SectionLabel("Durum"));

            var columns = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
            columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
            columns.Controls.Add(settingsPanel, 0, 0);
            columns.Controls.Add(infoPanel, 1, 0);

            // topBar is added after columns, so it docks first and takes the top strip while
            // columns fills the remainder.
            Controls.Add(columns);
            Controls.Add(topBar);

            // ---------- Sistem tepsisi ----------
            _trayToggleItem = new ToolStripMenuItem("Başlat", null, (s, e) => ToggleActive());
            var trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Göster", null, (s, e) => ShowFromTray());
            trayMenu.Items.Add(_trayToggleItem);
            trayMenu.Items.Add("Çıkış", null, (s, e) => ExitApplication());
            // The icon image is assigned by UpdateRunState below.
            _trayIcon = new NotifyIcon { Text = "gatitles", ContextMenuStrip = trayMenu, Visible = true };
            _trayIcon.DoubleClick += (s, e) => ShowFromTray();

            // ---------- Boru hattı ve katman olayları (işçi iş parçacığından gelir) ----------
            _pipeline.SubtitleUpdated += ev => OnUiThread(() => _overlay.ShowUpdate(ev));
            _pipeline.TelemetryUpdated += t => OnUiThread(() => ShowTelemetry(t));
            _pipeline.HistoryAdded += h => OnUiThread(() => AddHistory(h));
            // Besides the label, the overlay receives the profile, so its placement changes
            // without touching the saved settings.
            _pipeline.ProfileAutoApplied += p => OnUiThread(() =>
            {
                _profileLabel.Text = "Profil uygulandı: " + p.Name;
                _overlay.ApplyProfile(p);
            });
            // Writing both copies keeps a later Save of _working from restoring the old margin and
            // offset. The change is then persisted and pushed to the pipeline at once.
            _overlay.PositionChanged += (bottomMargin, offsetX) =>
            {
                _settings.BottomMarginPx = _working.BottomMarginPx = bottomMargin;
                _settings.OffsetXPx = _working.OffsetXPx = offsetX;
                _settings.Save();
                _pipeline.UpdateSettings(_settings);
                _grid.Refresh();
            };
            _hotkeys.HotkeyPressed += OnHotkey;

            ApplyTheme();
            UpdateRunState();

            // Tanıtıcı şimdi oluşur ki kısayollar pencere gösterilmeden kaydedilsin ve olaylar UI
            // iş parçacığına aktarılabilsin.
            CreateHandle();
            // EmitTelemetry and a possible auto-start come after CreateHandle, because OnUiThread
            // drops events while no handle exists.
            _pipeline.EmitTelemetry();
            if (_settings.AutoActivateOnLaunch) ToggleActive();

            // Tepside başlarken pencere saydam gösterilip hemen gizlenir. Mono zamanlayıcıları ancak
            // ana pencere yüklendikten (ilk gösterimden) sonra çalıştırır.
            _startHidden = startMinimized || _settings.StartMinimizedToTray;
            // Opacity 0 keeps the first show invisible until OnShown hides the window and restores
            // full opacity.
            if (_startHidden) Opacity = 0;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_startHidden)
            {
                // Cleared first, so later Show calls from the tray do not hide the window again.
                _startHidden = false;
                // Gizleme kuyruğa bırakılır: eşleme isteğini henüz işlemeyen bir pencere yöneticisi,
                // önceden gizlenen pencereyi sonradan yine gösterir.
                BeginInvoke(new Action(() => { Hide(); Opacity = 1; }));
            }
        }

        /// <summary>
        /// Runs for the handle created in the constructor and again whenever the handle is
        /// recreated, binding the hotkeys to the current handle.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            RegisterHotkeys();
        }

        protected override void WndProc(ref Message m)
        {
            // Hotkey messages the manager consumes never reach the base procedure.
            if (_hotkeys.ProcessMessage(ref m)) return;
            base.WndProc(ref m);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Kapatma düğmesi tepsiye gizler; gerçek çıkış tepsi menüsündendir.
            if (!_exiting && e.CloseReason == CloseReason.UserClosing && _settings.MinimizeToTrayOnClose)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The pipeline saves the translation cache while it stops.
                _pipeline.Dispose();
                _hotkeys.Dispose();
                // Hiding the icon before disposal keeps a stale icon from lingering in the
                // notification area.
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _overlay.Dispose();
            }
            base.Dispose(disposing);
        }

        // ---------- Eylemler ----------

        private void OnHotkey(HotkeyAction action)
        {
            switch (action)
            {
                case HotkeyAction.ToggleActive: ToggleActive(); break;
                case HotkeyAction.SelectRegion: SelectRegion(); break;
                case HotkeyAction.ToggleVisibility: _overlay.ToggleVisibility(); break;
                case HotkeyAction.ToggleDragOverlay: _overlay.ToggleDragMode(); break;
                case HotkeyAction.InstantScan: _pipeline.TriggerInstantScan(); break;
            }
        }

        private void ToggleActive()
        {
            // UpdateRunState then reads IsRunning, so the button, the tray item and the icon all
            // show the actual state.
            if (_pipeline.IsRunning) _pipeline.Stop();
            else _pipeline.Start();
            UpdateRunState();
        }

        /// <summary>
        /// The selector returns screen coordinates, which both copies convert relative to the
        /// chosen monitor, keeping the grid in step with the applied settings. Cancelling changes
        /// nothing.
        /// </summary>
        private void SelectRegion()
        {
            Rectangle mon = ScreenCapturer.GetMonitorBounds(_settings.MonitorIndex);
            using (var selector = new RegionSelectorForm(mon, _settings.GetCaptureRectForScreen(mon)))
            {
                if (selector.ShowDialog() != DialogResult.OK) return;
                _settings.SetCaptureRectFromScreen(selector.SelectedScreenRect, mon);
                _working.SetCaptureRectFromScreen(selector.SelectedScreenRect, mon);
            }
            _settings.Save();
            _pipeline.UpdateSettings(_settings);
            _grid.Refresh();
        }

        private async System.Threading.Tasks.Task RunTestAsync()
        {
            _testButton.Enabled = false;
            _testOutput.Text = "Test ediliyor...";
            try
            {
                // Tests the unsaved grid values, passed as a clone so the test cannot alter the
                // grid's object.
                var result = await _pipeline.TestRegionOnceAsync(_working.Clone());
                OcrOutput ocr = result.Item1;
                TranslationResult tr = result.Item2;
                var lines = new List<string>();
                lines.Add("OCR dili: " + ocr.UsedLanguageTag + "   Satır: " + ocr.LinesFound +
                          "   Yedek filtre: " + (ocr.UsedFallbackFilter ? "evet" : "hayır"));
                if (!string.IsNullOrEmpty(ocr.RejectedSummary)) lines.Add("Elenen: " + ocr.RejectedSummary);
                // A null translation means OCR read no text; the OCR diagnostics above are still
                // shown.
                if (tr == null)
                {
                    lines.Add("Bölgede metin okunamadı.");
                }
                else
                {
                    lines.Add("OCR metni: " + ocr.Text);
                    if (tr.Success) lines.Add("Çeviri: " + tr.FullTranslatedText);
                    else lines.Add("Çeviri hatası: " + tr.ErrorMessage);
                    lines.Add("Sağlayıcı: " + tr.ProviderUsed + "   Kalite: " + tr.QualityScore);
                }
                _testOutput.Text = string.Join("\r\n", lines);
            }
            catch (Exception ex)
            {
                _testOutput.Text = "Hata: " + ex.Message;
            }
            // Reached after both success and failure, since the catch above takes every exception.
            _testButton.Enabled = true;
        }

        /// <summary>
        /// The working copy is saved and cloned first, then each consumer is refreshed from the new
        /// _settings. Hotkeys are re-registered so changed keys take effect, and the theme is
        /// switched before ApplyTheme repaints. The overlay gets its own clone, as in the
        /// constructor.
        /// </summary>
        private void SaveSettings()
        {
            _working.Save();
            _settings = _working.Clone();
            _pipeline.UpdateSettings(_settings);
            RegisterHotkeys();
            Theme.SetTheme(_settings.Theme);
            ApplyTheme();
            _overlay.ApplySettings(_settings.Clone());
            _grid.Refresh();

            // Windows ile başlat: HKCU Run anahtarına --minimized ile exe yolu yazılır ya da silinir.
            try
            {
                // Registry errors are ignored, so the settings save still stands when the Run key
                // cannot be written.
                using (var key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
                {
                    // The path is quoted because it may contain spaces. DeleteValue with false
                    // does not throw when the value is absent.
                    if (_settings.StartWithWindows) key.SetValue("gatitles", "\"" + Application.ExecutablePath + "\" --minimized");
                    else key.DeleteValue("gatitles", false);
                }
            }
            catch { }
        }

        private void ShowFromTray()
        {
            Show();
            // Restores from minimized as well as hidden, then brings the window to the front.
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void ExitApplication()
        {
            // _exiting lets OnFormClosing pass this close through even with close-to-tray on.
            _exiting = true;
            Close();
        }

        // ---------- Görünüm ----------

        private void RegisterHotkeys()
        {
            // RegisteredCount in the label shows how many combinations actually registered.
            _hotkeys.RegisterAll(Handle, _settings);
            _hotkeyLabel.Text =
                "Kısayollar: " + HotkeyManager.FormatKey(_settings.HotkeyToggleActive) + " başlat/durdur · " +
                HotkeyManager.FormatKey(_settings.HotkeySelectRegion) + " bölge · " +
                HotkeyManager.FormatKey(_settings.HotkeyToggleVisibility) + " göster/gizle · " +
                HotkeyManager.FormatKey(_settings.HotkeyToggleDragOverlay) + " sürükle · " +
                HotkeyManager.FormatKey(_settings.HotkeyInstantScan) + " anlık tarama  (" +
                _hotkeys.RegisteredCount + " kayıtlı)";
        }

        private void UpdateRunState()
        {
            bool running = _pipeline.IsRunning;
            _toggleButton.Text = running ? "Durdur" : "Başlat";
            StyleButton(_toggleButton, running ? FlatButtonKind.Danger : FlatButtonKind.Success);
            _trayToggleItem.Text = _toggleButton.Text;
            // The old icon is disposed only after the new one is assigned to both the tray and the
            // window, so neither ever points at a disposed icon.
            Icon old = _trayIcon.Icon;
            _trayIcon.Icon = Theme.CreateAppIcon(running);
            Icon = _trayIcon.Icon;
            if (old != null) old.Dispose();
        }

        private void ShowTelemetry(PipelineTelemetry t)
        {
            _statusLabel.Text =
                "Durum: " + (t.IsRunning ? "Çalışıyor" : "Durduruldu") + "\r\n" +
                "OCR: " + t.OcrMs + " ms   Çeviri: " + t.TranslateMs + " ms   Toplam: " + t.TotalLatencyMs + " ms\r\n" +
                "Önbellek: " + t.CacheCount + " kayıt   Bellek: " + t.WorkingSetMb + " MB\r\n" +
                "İşlem: " + t.ActiveProcess + "   Profil: " + t.ActiveProfileName + "\r\n" +
                "Son metin: " + t.LastOriginal + "\r\n" +
                "Son çeviri: " + t.LastTranslated + "\r\n" +
                "Sağlayıcı: " + t.ProviderStatus;
        }

        private void AddHistory(HistoryEntry h)
        {
            var item = new ListViewItem(new[] { h.Timestamp, h.Original, h.Translated, h.LatencyMs + " ms", h.ProcessName });
            // The newest entry goes to the top; nothing trims the list here.
            _history.Items.Insert(0, item);
        }

        private void SelectOcrLanguage()
        {
            // Index 0, "auto", is the fallback when no listed language matches the tag; the match
            // ignores case.
            _ocrLanguageBox.SelectedIndex = 0;
            for (int i = 1; i < _ocrLanguageBox.Items.Count; i++)
            {
                if (string.Equals(((OcrLanguageOption)_ocrLanguageBox.Items[i]).Tag, _working.OcrLanguageTag, StringComparison.OrdinalIgnoreCase))
                    _ocrLanguageBox.SelectedIndex = i;
            }
        }

        private void OnUiThread(Action action)
        {
            // Kapanış sırasında gelen olaylar bırakılır.
            if (IsDisposed || !IsHandleCreated) return;
            // BeginInvoke needs a live handle, which the check above ensures.
            BeginInvoke(action);
        }

        private void ApplyTheme()
        {
            BackColor = Theme.Current.WindowBg;
            ForeColor = Theme.Current.TextPrimary;
            ApplyTheme(this);
            _grid.ViewBackColor = Theme.Current.InputBg;
            _grid.ViewForeColor = Theme.Current.TextPrimary;
            _grid.HelpBackColor = Theme.Current.SurfaceBg;
            _grid.HelpForeColor = Theme.Current.TextSecondary;
            _grid.LineColor = Theme.Current.SubtleBorder;
            _grid.CategoryForeColor = Theme.Current.TextSecondary;
            _hotkeyLabel.ForeColor = Theme.Current.TextSecondary;
        }

        /// <summary>
        /// Buttons are restyled from the FlatButtonKind that StyleButton stores in their Tag, so
        /// every button must be made through MakeButton or the cast fails.
        /// </summary>
        private static void ApplyTheme(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is Button)
                {
                    StyleButton((Button)c, (FlatButtonKind)c.Tag);
                    continue;
                }
                // Input-like controls get the input background. Every other control gets the
                // window background and is recursed into.
                bool input = c is TextBox || c is ListView || c is ComboBox;
                c.BackColor = input ? Theme.Current.InputBg : Theme.Current.WindowBg;
                c.ForeColor = Theme.Current.TextPrimary;
                // PropertyGrid'in iç denetimleri kendi View/Help renkleriyle boyanır.
                if (!(c is PropertyGrid)) ApplyTheme(c);
            }
        }

        private static Button MakeButton(string text, FlatButtonKind kind, string name)
        {
            var b = new Button { Text = text, Name = name, AutoSize = true, Height = 30, Padding = new Padding(10, 0, 10, 0), Font = Theme.FontMedium };
            StyleButton(b, kind);
            return b;
        }

        private static void StyleButton(Button b, FlatButtonKind kind)
        {
            var p = Theme.Current;
            // The kind is kept in Tag so that ApplyTheme can restyle the button after a theme
            // switch.
            b.Tag = kind;
            b.FlatStyle = FlatStyle.Flat;
            // Only Default buttons get a border; the colored kinds rely on their fill.
            b.FlatAppearance.BorderSize = kind == FlatButtonKind.Default ? 1 : 0;
            b.FlatAppearance.BorderColor = p.Border;
            b.ForeColor = kind == FlatButtonKind.Default ? p.TextPrimary : p.AccentText;
            switch (kind)
            {
                case FlatButtonKind.Accent: b.BackColor = p.Accent; b.FlatAppearance.MouseOverBackColor = p.AccentHover; break;
                case FlatButtonKind.Success: b.BackColor = p.ActiveGreen; b.FlatAppearance.MouseOverBackColor = p.ActiveGreenHover; break;
                case FlatButtonKind.Danger: b.BackColor = p.DangerRed; b.FlatAppearance.MouseOverBackColor = p.DangerRedHover; break;
                default: b.BackColor = p.SurfaceBg; b.FlatAppearance.MouseOverBackColor = p.HoverBg; break;
            }
        }

        private static Label SectionLabel(string text)
        {
            return new Label { Text = text, Font = Theme.FontSection, Dock = DockStyle.Top, Height = 26 };
        }
    }
}
