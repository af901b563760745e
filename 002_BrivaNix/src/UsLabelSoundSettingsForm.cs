/*
 * Runs a fixed-size modal dialog that edits one UsLabelAssetSettings sound: the file path,
 * playback mode, rate, volume and the advanced fade and loop options. The constructor clones and
 * clamps the input into Result, then keeps that normalized copy as _baseline. While the dialog is
 * open, Result holds the path, and the option controls hold everything else.
 * BuildPreviewFromCurrent merges the two into a fresh clone for preview events, dirty checks, redo
 * snapshots and the final OK result. Revert and Redo swap whole states through ApplyState. Closing
 * while dirty asks for confirmation, and the FormClosing handler stops any test playback on every
 * close.
 */
using System;
using System.Globalization;
using System.IO;
using System.Drawing;
using System.Windows.Forms;

namespace BrivaNix
{
    internal sealed class UsLabelSoundSettingsForm : Form
    {
        /// <summary>
        /// Raised with a freshly merged clone after each edit and once when the form is shown.
        /// Exceptions thrown by handlers are swallowed in RaisePreviewChanged.
        /// </summary>
        public event Action<BrivaNix.AppSettings.UsLabelAssetSettings> PreviewChanged;
        /// <summary>
        /// After OK this is the merged state built from the controls. After a confirmed discard it
        /// is a clone of _baseline. While open, only its path and any fields without a control are
        /// kept current here.
        /// </summary>
        public BrivaNix.AppSettings.UsLabelAssetSettings Result { get; private set; }
        /// <summary>
        /// Taken after the constructor's clamping, so the numeric fields start equal to what the
        /// controls report in the dirty comparison.
        /// </summary>
        private readonly BrivaNix.AppSettings.UsLabelAssetSettings _baseline;
        /// <summary>
        /// Single-level redo state captured before Revert and Clear. RedoChanges never clears it,
        /// so Redo stays enabled once set.
        /// </summary>
        private BrivaNix.AppSettings.UsLabelAssetSettings _redoSnapshot;
        /// <summary>
        /// Set just before a button-driven Close so the FormClosing handler does not ask a second
        /// time.
        /// </summary>
        private bool _suppressClosePrompt;
        private readonly TextBox _txtPath;
        private readonly Button _btnChoose;
        private readonly Button _btnClear;
        private readonly Button _btnRevert;
        private readonly Button _btnRedo;
        private readonly Button _btnTest;
        private readonly Button _btnStop;
        private readonly Button _btnOk;
        private readonly Button _btnCancel;
        private readonly ComboBox _comboPlaybackMode;
        private readonly NumericUpDown _numRate;
        private readonly NumericUpDown _numVolume;
        private readonly Button _btnVolumeDown;
        private readonly Button _btnVolumeUp;
        private readonly CheckBox _chkAdvanced;
        private readonly CheckBox _chkFadeIn;
        private readonly Label _lblFadeIn;
        private readonly NumericUpDown _numFadeIn;
        private readonly CheckBox _chkFadeOut;
        private readonly Label _lblFadeOut;
        private readonly NumericUpDown _numFadeOut;
        private readonly CheckBox _chkLoop;
        private readonly Label _lblLoop;
        private readonly NumericUpDown _numLoopInterval;
        private readonly Label _lblLoopIntervalMs;

        /// <summary>
        /// A null input falls back to the defaults. The input object itself is never modified
        /// because all edits go to a clone.
        /// </summary>
        public UsLabelSoundSettingsForm(BrivaNix.AppSettings.UsLabelAssetSettings current)
        {
            Result = current?.Clone() ?? BrivaNix.AppSettings.UsLabelAssetSettings.CreateDefault();
            if (Result.SoundRelPath == null) Result.SoundRelPath = string.Empty;
            // The enabled flag is derived from the path, not taken from the input, so a blank path
            // always means disabled.
            Result.SoundEnabled = !string.IsNullOrWhiteSpace(Result.SoundRelPath);

            if (Result.SoundOptions == null)
                Result.SoundOptions = BrivaNix.AppSettings.HudLuxuryChallengerModeSoundSettings.CreateDefault();

            // SoundOptions is forced to mirror the asset's path and enabled flag, with Override
            // on, as BuildPreviewFromCurrent does later.
            Result.SoundOptions.Override = true;
            Result.SoundOptions.RelPath = Result.SoundRelPath ?? string.Empty;
            Result.SoundOptions.Enabled = Result.SoundEnabled;
            Result.SoundOptions.PlaybackMode = string.IsNullOrWhiteSpace(Result.SoundOptions.PlaybackMode) ? "finish" : Result.SoundOptions.PlaybackMode;
            // Zero or negative rates become 100, and other values are clamped to 50..300. For
            // example, 0 gives 100, 20 gives 50 and 500 gives 300.
            Result.SoundOptions.PlaybackRatePercent = Result.SoundOptions.PlaybackRatePercent <= 0 ? 100 : Math.Max(50, Math.Min(300, Result.SoundOptions.PlaybackRatePercent));
            // Volume follows the same rule in 1..400: -5 gives 100, 0 gives 100 and 450 gives 400.
            Result.SoundOptions.VolumePercent = Result.SoundOptions.VolumePercent <= 0 ? 100 : Math.Max(1, Math.Min(400, Result.SoundOptions.VolumePercent));
            Result.SoundOptions.FadeInMs = Math.Max(0, Math.Min(5000, Result.SoundOptions.FadeInMs));
            Result.SoundOptions.FadeOutMs = Math.Max(0, Math.Min(5000, Result.SoundOptions.FadeOutMs));
            Result.SoundOptions.LoopIntervalMs = NormalizeLoopInterval(Result.SoundOptions.LoopIntervalMs);
            _baseline = Result.Clone();

            Text = Strings.HsDisplayNamesSoundSettingsTitle;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ShowIcon = false;
            BackColor = Color.Black;
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10f);
            ClientSize = new Size(860, 260);
            // Equal minimum and maximum sizes lock the window at one size on top of the fixed
            // dialog border.
            MinimumSize = new Size(876, 299);
            MaximumSize = new Size(876, 299);
            FormClosing += UsLabelSoundSettingsForm_FormClosing;

            var lblFile = new Label { Text = Strings.LuxurySoundFileLabel, Location = new Point(16, 18), Size = new Size(80, 24) };
            // Read-only, so the path changes only through Choose, Clear, Revert or Redo. A blank
            // path shows the "none" placeholder text.
            _txtPath = new TextBox { Location = new Point(100, 16), Size = new Size(560, 28), ReadOnly = true, BackColor = Color.FromArgb(35, 35, 35), ForeColor = Color.Gainsboro, Text = !string.IsNullOrWhiteSpace(Result.SoundRelPath) ? (Result.SoundRelPath ?? string.Empty) : Strings.HudSettingsLuxuryImageNone };
            _btnChoose = MakeButton(Strings.LuxurySoundSelectButtonEllipsis, 670, 14, 110, (_, __) => ChooseSound());

            var lblMode = new Label { Text = Strings.LuxurySoundPlaybackModeLabel, Location = new Point(120, 58), Size = new Size(76, 24) };
            _comboPlaybackMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(202, 56), Size = new Size(120, 28), BackColor = Color.FromArgb(35, 35, 35), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            _comboPlaybackMode.Items.AddRange(new object[] {
                new ModeOption("finish", Strings.LuxurySoundPlaybackModeFinish),
                new ModeOption("restart", Strings.LuxurySoundPlaybackModeRestart),
                new ModeOption("overlap", Strings.LuxurySoundPlaybackModeOverlap)
            });
            // The selection is made before the handler below is attached, so the initial value
            // raises no preview. The numeric editors follow the same order, since MakeNud sets
            // Value before ValueChanged is subscribed.
            SelectPlaybackMode(Result.SoundOptions.PlaybackMode);
            _comboPlaybackMode.SelectedIndexChanged += (_, __) => RaisePreviewChanged();

            var lblRate = new Label { Text = Strings.LuxurySoundPitchLabel, Location = new Point(338, 58), Size = new Size(82, 24) };
            _numRate = MakeNud(422, 56, 62, 50, 300, Result.SoundOptions.PlaybackRatePercent <= 0 ? 100 : Result.SoundOptions.PlaybackRatePercent);
            _numRate.ValueChanged += (_, __) => RaisePreviewChanged();
            // Enter commits typed text and refreshes the button states. Leaving the editor only
            // commits.
            AttachDirectNumericCommit(_numRate, RefreshUiState);

            var lblVolume = new Label { Text = Strings.LuxurySoundVolumeLabel, Location = new Point(506, 58), Size = new Size(72, 24) };
            _numVolume = MakeNud(584, 56, 62, 1, 400, Result.SoundOptions.VolumePercent <= 0 ? 100 : Result.SoundOptions.VolumePercent);
            _numVolume.ValueChanged += (_, __) => RaisePreviewChanged();
            AttachDirectNumericCommit(_numVolume, RefreshUiState);

            _btnVolumeDown = MakeButton("-25", 650, 54, 66, (_, __) => AdjustVolume(-25));
            _btnVolumeUp = MakeButton("+25", 722, 54, 66, (_, __) => AdjustVolume(25));

            _chkAdvanced = MakeCheck(Strings.LuxurySoundOptionUseAdvanced, 16, 104, Result.SoundOptions.EnableAdvancedOptions);
            // Order matters here: dependent editors are enabled or disabled first, then the
            // buttons are refreshed, then the preview is raised.
            _chkAdvanced.CheckedChanged += (_, __) => { RefreshAdvancedState(); RefreshUiState(); RaisePreviewChanged(); };

            _chkFadeIn = MakeGlyphCheck(230, 104, Result.SoundOptions.FadeInEnabled);
            _chkFadeIn.CheckedChanged += (_, __) => { RefreshAdvancedState(); RefreshUiState(); RaisePreviewChanged(); };
            _lblFadeIn = MakeGrayLabel(Strings.LuxurySoundOptionFadeIn, 252, 104, 62);
            _numFadeIn = MakeNud(320, 102, 70, 0, 5000, Result.SoundOptions.FadeInMs);
            _numFadeIn.ValueChanged += (_, __) => RaisePreviewChanged();
            AttachDirectNumericCommit(_numFadeIn, RefreshUiState);

            _chkFadeOut = MakeGlyphCheck(408, 104, Result.SoundOptions.FadeOutEnabled);
            _chkFadeOut.CheckedChanged += (_, __) => { RefreshAdvancedState(); RefreshUiState(); RaisePreviewChanged(); };
            _lblFadeOut = MakeGrayLabel(Strings.LuxurySoundOptionFadeOut, 430, 104, 72);
            _numFadeOut = MakeNud(506, 102, 70, 0, 5000, Result.SoundOptions.FadeOutMs);
            _numFadeOut.ValueChanged += (_, __) => RaisePreviewChanged();
            AttachDirectNumericCommit(_numFadeOut, RefreshUiState);

            _chkLoop = MakeGlyphCheck(594, 104, Result.SoundOptions.LoopEnabled);
            _chkLoop.CheckedChanged += (_, __) => { EnsureLoopIntervalFloor(); RefreshAdvancedState(); RefreshUiState(); RaisePreviewChanged(); };
            _lblLoop = MakeGrayLabel(Strings.LuxurySoundOptionLoop, 616, 104, 44);
            // Range 100..600000 ms in 100 ms steps, matching NormalizeLoopInterval.
            _numLoopInterval = MakeNud(664, 102, 88, 100, 600000, NormalizeLoopInterval(Result.SoundOptions.LoopIntervalMs));
            _numLoopInterval.Increment = 100m;
            _numLoopInterval.ThousandsSeparator = false;
            _numLoopInterval.ValueChanged += (_, __) => RaisePreviewChanged();
            AttachDirectNumericCommit(_numLoopInterval, RefreshUiState);
            _lblLoopIntervalMs = MakeGrayLabel("ms", 748, 104, 64);

            _btnClear = MakeButton(Strings.HsDisplayNamesClear, 16, 154, 86, (_, __) => ClearSound());
            _btnRevert = MakeButton(Strings.HsDisplayNamesRevert, 108, 154, 110, (_, __) => RevertChanges());
            _btnRedo = MakeButton(Strings.MainRedoButtonText, 224, 154, 110, (_, __) => RedoChanges());
            _btnTest = MakeButton(Strings.LuxurySoundTestPlayButton, 340, 154, 110, (_, __) => TestSound());
            _btnStop = MakeButton(Strings.HsDisplayNamesStop, 456, 154, 110, (_, __) => StopTestSound());
            _btnOk = MakeButton(Strings.HsDisplayNamesOk, 662, 204, 86, (_, __) => CommitAndClose());
            // The cancel button goes through TryCloseFromButton, which may prompt and may keep the
            // dialog open.
            _btnCancel = MakeButton(Strings.SettingsClose, 754, 204, 86, (_, __) => TryCloseFromButton());

            Controls.AddRange(new Control[] {
                lblFile, _txtPath, _btnChoose,
                lblMode, _comboPlaybackMode,
                lblRate, _numRate,
                lblVolume, _numVolume, _btnVolumeDown, _btnVolumeUp,
                _chkAdvanced,
                _chkFadeIn, _lblFadeIn, _numFadeIn,
                _chkFadeOut, _lblFadeOut, _numFadeOut,
                _chkLoop, _lblLoop, _numLoopInterval, _lblLoopIntervalMs,
                _btnClear, _btnRevert, _btnRedo, _btnTest, _btnStop, _btnOk, _btnCancel
            });

            // The constructor refreshes the UI but raises no preview. Subscribers attached after
            // construction get their first PreviewChanged here, when the form is first shown.
            Shown += (_, __) => { RefreshUiState(); RefreshAdvancedState(); UpdateDirtyState(); RaisePreviewChanged(); };
            RefreshUiState();
            RefreshAdvancedState();
            UpdateDirtyState();
        }

        /// <summary>
        /// Clamps the initial value into min..max first, because setting NumericUpDown.Value
        /// outside that range throws. For example, a fade value of 9000 starts at 5000.
        /// </summary>
        private NumericUpDown MakeNud(int x, int y, int w, int min, int max, int value)
        {
            var nud = new NumericUpDown { Location = new Point(x, y), Size = new Size(w, 28), Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)), BackColor = Color.FromArgb(35, 35, 35), ForeColor = Color.White };
            nud.BorderStyle = BorderStyle.FixedSingle;
            return nud;
        }

        /// <summary>
        /// A caption-less checkbox. The gray label created next to it acts as its visible caption.
        /// </summary>
        private CheckBox MakeGlyphCheck(int x, int y, bool value)
        {
            var chk = new CheckBox
            {
                Text = string.Empty,
                Location = new Point(x, y),
                Size = new Size(20, 24),
                Checked = value,
                ForeColor = Color.Gainsboro,
                BackColor = Color.Transparent,
                FlatStyle = FlatStyle.Standard
            };
            return chk;
        }

        private Label MakeGrayLabel(string text, int x, int y, int w)
        {
            return new Label
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, 24),
                ForeColor = Color.Gainsboro,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        /// <summary>
        /// Disabling only greys the checkbox and its label. Its Checked state is kept, so turning
        /// advanced mode back on restores earlier choices.
        /// </summary>
        private void ApplyOptionVisualState(Label label, CheckBox box, bool enabled)
        {
            label.ForeColor = enabled ? Color.Gainsboro : Color.DimGray;
            box.Enabled = enabled;
            box.ForeColor = enabled ? Color.Gainsboro : Color.DimGray;
            box.BackColor = Color.Transparent;
        }

        /// <summary>
        /// Disabled editors get a lighter background and dimmer text so their state is visible on
        /// the dark theme.
        /// </summary>
        private void ApplyNumericVisualState(NumericUpDown nud, bool enabled)
        {
            nud.Enabled = enabled;
            nud.BackColor = enabled ? Color.FromArgb(35, 35, 35) : Color.FromArgb(55, 55, 55);
            nud.ForeColor = enabled ? Color.White : Color.Gainsboro;
        }

        private CheckBox MakeCheck(string text, int x, int y, bool value)
        {
            var chk = new CheckBox { Text = text, Location = new Point(x, y), Size = new Size(170, 24), Checked = value, ForeColor = Color.Gainsboro, BackColor = Color.Black };
            return chk;
        }

        /// <summary>
        /// Typed text in a NumericUpDown is not always pushed into Value at once. Enter forces a
        /// commit and then runs the callback, and leaving the control commits as well. Exceptions
        /// from the callback are ignored.
        /// </summary>
        private void AttachDirectNumericCommit(NumericUpDown nud, Action onCommitted)
        {
            nud.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                CommitNumericEditor(nud);
                // Suppressing the key keeps Enter from being processed further by the control or
                // the form.
                e.SuppressKeyPress = true;
                e.Handled = true;
                try { onCommitted(); } catch { }
            };
            nud.Leave += (_, __) => CommitNumericEditor(nud);
        }

        /// <summary>
        /// Parses the editor's raw text, clamps it and writes it back into Value. Blank text resets
        /// to Minimum, so fade goes to 0 and loop to 100. Text that parses in neither the current
        /// nor the invariant culture keeps the old Value. For example, "9000" typed into the fade
        /// editor becomes 5000. A changed Value fires ValueChanged and so raises a preview.
        /// </summary>
        private static void CommitNumericEditor(NumericUpDown nud)
        {
            try
            {
                var raw = (nud.Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(raw)) { nud.Value = nud.Minimum; return; }
                decimal parsed;
                if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed) &&
                    !decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed))
                    parsed = nud.Value;
                if (parsed < nud.Minimum) parsed = nud.Minimum;
                if (parsed > nud.Maximum) parsed = nud.Maximum;
                nud.Value = parsed;
            }
            catch { }
        }

        /// <summary>
        /// Joins the user-editable fields into one pipe-separated string for ordinal comparison.
        /// Fields not listed, such as Override or ReverbPercent, never make the dialog dirty.
        /// </summary>
        private static string BuildAssetSignature(BrivaNix.AppSettings.UsLabelAssetSettings asset)
        {
            var opt = asset.SoundOptions ?? BrivaNix.AppSettings.HudLuxuryChallengerModeSoundSettings.CreateDefault();
            return string.Join("|", new object[]
            {
                asset.SoundRelPath ?? string.Empty,
                asset.SoundEnabled ? "1" : "0",
                opt.PlaybackMode ?? "finish",
                opt.PlaybackRatePercent,
                opt.VolumePercent,
                opt.EnableAdvancedOptions ? "1" : "0",
                opt.FadeInEnabled ? "1" : "0",
                opt.FadeInMs,
                opt.FadeOutEnabled ? "1" : "0",
                opt.FadeOutMs,
                opt.LoopEnabled ? "1" : "0",
                opt.LoopIntervalMs
            });
        }

        /// <summary>
        /// Compares the merged current state with the baseline. If building either signature
        /// throws, the dialog counts as clean and closing proceeds without a prompt.
        /// </summary>
        private bool IsDirty()
        {
            try
            {
                return !string.Equals(BuildAssetSignature(BuildPreviewFromCurrent()), BuildAssetSignature(_baseline), StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A dirty dialog gets a trailing asterisk in the title and an enabled Revert button. Redo
        /// is enabled, with a brighter background, whenever a snapshot exists.
        /// </summary>
        private void UpdateDirtyState()
        {
            var dirty = IsDirty();
            Text = dirty ? Strings.HsDisplayNamesSoundSettingsTitle + " *" : Strings.HsDisplayNamesSoundSettingsTitle;
            _btnRevert.Enabled = dirty;
            _btnRedo.Enabled = _redoSnapshot != null;
            _btnRedo.BackColor = _btnRedo.Enabled ? Color.FromArgb(90, 90, 90) : Color.FromArgb(45, 45, 45);
        }

        /// <summary>
        /// Built from the controls rather than Result, so option edits not yet committed to Result
        /// are kept. A failure leaves no snapshot.
        /// </summary>
        private void CaptureRedoSnapshot()
        {
            try { _redoSnapshot = BuildPreviewFromCurrent().Clone(); }
            catch { _redoSnapshot = null; }
        }

        /// <summary>
        /// Stores a clone so later edits never change _baseline or _redoSnapshot. Result is
        /// replaced before the controls are set, because each control assignment can fire its
        /// change handler, which reads Result. Those handlers may already raise previews along the
        /// way, and raisePreview adds one final event for the complete state.
        /// </summary>
        private void ApplyState(BrivaNix.AppSettings.UsLabelAssetSettings state, bool raisePreview)
        {
            Result = state?.Clone() ?? BrivaNix.AppSettings.UsLabelAssetSettings.CreateDefault();
            if (Result.SoundOptions == null)
                Result.SoundOptions = BrivaNix.AppSettings.HudLuxuryChallengerModeSoundSettings.CreateDefault();

            _txtPath.Text = !string.IsNullOrWhiteSpace(Result.SoundRelPath) ? (Result.SoundRelPath ?? string.Empty) : Strings.HudSettingsLuxuryImageNone;
            SelectPlaybackMode(Result.SoundOptions.PlaybackMode);
            // Values are clamped again because a restored state may hold out-of-range numbers, and
            // the Value setter would throw.
            _numRate.Value = Math.Max(50, Math.Min(300, Result.SoundOptions.PlaybackRatePercent <= 0 ? 100 : Result.SoundOptions.PlaybackRatePercent));
            _numVolume.Value = Math.Max(1, Math.Min(400, Result.SoundOptions.VolumePercent <= 0 ? 100 : Result.SoundOptions.VolumePercent));
            _chkAdvanced.Checked = Result.SoundOptions.EnableAdvancedOptions;
            _chkFadeIn.Checked = Result.SoundOptions.FadeInEnabled;
            _numFadeIn.Value = Math.Max(0, Math.Min(5000, Result.SoundOptions.FadeInMs));
            _chkFadeOut.Checked = Result.SoundOptions.FadeOutEnabled;
            _numFadeOut.Value = Math.Max(0, Math.Min(5000, Result.SoundOptions.FadeOutMs));
            _chkLoop.Checked = Result.SoundOptions.LoopEnabled;
            _numLoopInterval.Value = NormalizeLoopInterval(Result.SoundOptions.LoopIntervalMs);
            RefreshAdvancedState();
            RefreshUiState();
            UpdateDirtyState();
            if (raisePreview)
                RaisePreviewChanged();
        }

        /// <summary>
        /// Saves the current state first so Redo can return to it after reverting.
        /// </summary>
        private void RevertChanges()
        {
            CaptureRedoSnapshot();
            ApplyState(_baseline, true);
        }

        private void RedoChanges()
        {
            if (_redoSnapshot == null) return;
            ApplyState(_redoSnapshot, true);
        }

        /// <summary>
        /// Matches keys ignoring case. A blank or unknown key selects the first item, "finish". For
        /// example, "RESTART" selects index 1 and "fast" selects index 0.
        /// </summary>
        private void SelectPlaybackMode(string key)
        {
            key = string.IsNullOrWhiteSpace(key) ? "finish" : key;
            for (int i = 0; i < _comboPlaybackMode.Items.Count; i++)
            {
                var item = _comboPlaybackMode.Items[i] as ModeOption;
                if (item != null && string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    _comboPlaybackMode.SelectedIndex = i;
                    return;
                }
            }
            _comboPlaybackMode.SelectedIndex = 0;
        }

        /// <summary>
        /// Clamps to the editor's range before assigning. For example, 390 + 25 gives 400 and 10 -
        /// 25 gives 1. Assigning Value fires ValueChanged, so the preview updates.
        /// </summary>
        private void AdjustVolume(int delta)
        {
            try
            {
                int next = (int)_numVolume.Value + delta;
                if (next < (int)_numVolume.Minimum) next = (int)_numVolume.Minimum;
                if (next > (int)_numVolume.Maximum) next = (int)_numVolume.Maximum;
                _numVolume.Value = next;
            }
            catch { }
        }

        /// <summary>
        /// For example, 0 gives 100, 700000 gives 600000 and 2500 stays 2500.
        /// </summary>
        private static int NormalizeLoopInterval(int value)
        {
            if (value < 100) return 100;
            if (value > 600000) return 600000;
            return value;
        }

        private void EnsureLoopIntervalFloor()
        {
            try
            {
                // The check runs only while looping is switched on.
                if (_chkLoop.Checked && _numLoopInterval.Value < 100m)
                    _numLoopInterval.Value = 100m;
            }
            catch { }
        }

        /// <summary>
        /// Two-level gating: the option checkboxes depend on the advanced switch, and each numeric
        /// editor needs both the advanced switch and its own checkbox. The "ms" label follows the
        /// loop editor.
        /// </summary>
        private void RefreshAdvancedState()
        {
            bool advanced = _chkAdvanced.Checked;
            ApplyOptionVisualState(_lblFadeIn, _chkFadeIn, advanced);
            ApplyOptionVisualState(_lblFadeOut, _chkFadeOut, advanced);
            ApplyOptionVisualState(_lblLoop, _chkLoop, advanced);

            ApplyNumericVisualState(_numFadeIn, advanced && _chkFadeIn.Checked);
            ApplyNumericVisualState(_numFadeOut, advanced && _chkFadeOut.Checked);
            ApplyNumericVisualState(_numLoopInterval, advanced && _chkLoop.Checked);
            _lblLoopIntervalMs.ForeColor = advanced && _chkLoop.Checked ? Color.Gainsboro : Color.DimGray;
        }

        /// <summary>
        /// Test needs the resolved file to exist on disk, while Clear and Stop only need a
        /// non-blank path. Any error during resolution counts as a missing file.
        /// </summary>
        private void RefreshUiState()
        {
            bool hasPath = !string.IsNullOrWhiteSpace(Result.SoundRelPath);
            bool hasFile = false;
            try
            {
                if (hasPath)
                {
                    var abs = UsLabelAssetFileHelper.ResolveExistingAbsoluteFromProfileRelative(Result.SoundRelPath);
                    hasFile = !string.IsNullOrWhiteSpace(abs) && File.Exists(abs);
                }
            }
            catch { hasFile = false; }

            _btnClear.Enabled = hasPath;
            _btnTest.Enabled = hasFile;
            _btnStop.Enabled = hasPath;
        }

        /// <summary>
        /// Every button gets the same dark flat style and a fixed height of 34.
        /// </summary>
        private Button MakeButton(string text, int x, int y, int w, EventHandler onClick)
        {
            var btn = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, 34), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(45, 45, 45), ForeColor = Color.White };
            btn.FlatAppearance.BorderColor = Color.DimGray;
            btn.Click += onClick;
            return btn;
        }

        /// <summary>
        /// Clones Result, so Result itself is untouched, then overwrites every option a control
        /// shows. Fields without a control, such as ReverbPercent, come from Result unchanged. The
        /// enabled flags are recomputed from the path, and the loop interval is normalized.
        /// </summary>
        private BrivaNix.AppSettings.UsLabelAssetSettings BuildPreviewFromCurrent()
        {
            var result = Result.Clone();
            result.SoundEnabled = !string.IsNullOrWhiteSpace(result.SoundRelPath);
            if (result.SoundOptions == null)
                result.SoundOptions = BrivaNix.AppSettings.HudLuxuryChallengerModeSoundSettings.CreateDefault();
            result.SoundOptions.Override = true;
            result.SoundOptions.Enabled = result.SoundEnabled;
            result.SoundOptions.RelPath = result.SoundRelPath ?? string.Empty;
            // Falls back to "finish" when nothing is selected.
            result.SoundOptions.PlaybackMode = (_comboPlaybackMode.SelectedItem as ModeOption)?.Key ?? "finish";
            result.SoundOptions.PlaybackRatePercent = (int)_numRate.Value;
            result.SoundOptions.VolumePercent = (int)_numVolume.Value;
            result.SoundOptions.EnableAdvancedOptions = _chkAdvanced.Checked;
            result.SoundOptions.FadeInEnabled = _chkFadeIn.Checked;
            result.SoundOptions.FadeInMs = (int)_numFadeIn.Value;
            result.SoundOptions.FadeOutEnabled = _chkFadeOut.Checked;
            result.SoundOptions.FadeOutMs = (int)_numFadeOut.Value;
            result.SoundOptions.LoopEnabled = _chkLoop.Checked;
            result.SoundOptions.LoopIntervalMs = NormalizeLoopInterval((int)_numLoopInterval.Value);
            return result;
        }

        /// <summary>
        /// Fades and looping take effect only when both the advanced switch and their own switch
        /// are on. For example, advanced off with fade-in on at 800 ms gives FadeInMs 0. The result
        /// is passed through ApplyGlobalOutputSettings, and that call's return value is returned.
        /// </summary>
        private HudAudioPlaybackOptions BuildPreviewOptions(BrivaNix.AppSettings.UsLabelAssetSettings asset)
        {
            var opt = asset.SoundOptions ?? BrivaNix.AppSettings.HudLuxuryChallengerModeSoundSettings.CreateDefault();
            var result = new HudAudioPlaybackOptions
            {
                VolumePercent = opt.VolumePercent <= 0 ? 100 : Math.Max(1, Math.Min(400, opt.VolumePercent))
            };
            bool adv = opt.EnableAdvancedOptions;
            result.FadeInMs = adv && opt.FadeInEnabled ? Math.Max(0, Math.Min(5000, opt.FadeInMs)) : 0;
            result.FadeOutMs = adv && opt.FadeOutEnabled ? Math.Max(0, Math.Min(5000, opt.FadeOutMs)) : 0;
            result.LoopEnabled = adv && opt.LoopEnabled;
            result.LoopIntervalMs = result.LoopEnabled ? NormalizeLoopInterval(opt.LoopIntervalMs) : 0;
            return UscAudioOutputHelper.ApplyGlobalOutputSettings(result, null);
        }
        /// <summary>
        /// The dirty state is updated first, so the title and buttons track the edit even if a
        /// subscriber throws.
        /// </summary>
        private void RaisePreviewChanged()
        {
            UpdateDirtyState();
            try { PreviewChanged?.Invoke(BuildPreviewFromCurrent()); } catch { }
        }

        private void ChooseSound()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = Strings.HsDisplayNamesSoundSettingsTitle;
                dlg.Filter = Strings.LuxuryAudioFileDialogFilter;
                // Opens in the active profile folder when it exists, otherwise in the settings
                // root.
                dlg.InitialDirectory = Directory.Exists(BrivaNix.AppSettings.ProfileContext.ActiveProfileDir)
                    ? BrivaNix.AppSettings.ProfileContext.ActiveProfileDir
                    : BrivaNix.AppSettings.AppPaths.SettingsRoot;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    // Stores only the relative path returned by the import helper. If the import
                    // throws, a warning is shown and the previous path stays in place.
                    var relPath = UsLabelAssetFileHelper.ImportAudioToProfileWav(dlg.FileName);
                    Result.SoundRelPath = relPath;
                    _txtPath.Text = string.IsNullOrWhiteSpace(relPath) ? Strings.HudSettingsLuxuryImageNone : relPath;
                    RefreshUiState();
                    RaisePreviewChanged();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, Strings.ProfileImportErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Captures a redo snapshot first so Redo can bring the cleared path back. With an empty
        /// path the merged state reports the sound as disabled.
        /// </summary>
        private void ClearSound()
        {
            CaptureRedoSnapshot();
            Result.SoundRelPath = string.Empty;
            _txtPath.Text = Strings.HudSettingsLuxuryImageNone;
            RefreshUiState();
            RaisePreviewChanged();
        }

        /// <summary>
        /// Commits typed editor text first so the test plays what is on screen. Any running preview
        /// is stopped before the new one starts. A missing file does nothing, and every error is
        /// swallowed.
        /// </summary>
        private void TestSound()
        {
            try
            {
                CommitNumericEditor(_numRate);
                CommitNumericEditor(_numVolume);
                CommitNumericEditor(_numFadeIn);
                CommitNumericEditor(_numFadeOut);
                CommitNumericEditor(_numLoopInterval);
                var abs = UsLabelAssetFileHelper.ResolveExistingAbsoluteFromProfileRelative(Result.SoundRelPath);
                if (!string.IsNullOrWhiteSpace(abs) && File.Exists(abs))
                {
                    try { HyperHudForm.StopAdjustedWavPreviewAll(); } catch { }
                    var previewAsset = BuildPreviewFromCurrent();
                    var opt = previewAsset.SoundOptions ?? BrivaNix.AppSettings.HudLuxuryChallengerModeSoundSettings.CreateDefault();
                    // ReverbPercent has no control in this dialog and is passed through from the
                    // stored options.
                    HyperHudForm.PlayAdjustedWavPreview(abs, opt.PlaybackRatePercent, opt.VolumePercent, opt.ReverbPercent, opt.PlaybackMode, BuildPreviewOptions(previewAsset));
                }
            }
            catch { }
        }

        private void StopTestSound()
        {
            try { HyperHudForm.StopAdjustedWavPreviewAll(); } catch { }
        }

        /// <summary>
        /// Commits editors, stops preview and stores the merged state as Result. The close-prompt
        /// flag is set before Close so FormClosing returns without asking.
        /// </summary>
        private void CommitAndClose()
        {
            CommitNumericEditor(_numRate);
            CommitNumericEditor(_numVolume);
            CommitNumericEditor(_numFadeIn);
            CommitNumericEditor(_numFadeOut);
            CommitNumericEditor(_numLoopInterval);
            try { HyperHudForm.StopAdjustedWavPreviewAll(); } catch { }
            var previewAsset = BuildPreviewFromCurrent();
            previewAsset.SoundEnabled = !string.IsNullOrWhiteSpace(previewAsset.SoundRelPath);
            Result = previewAsset;
            _suppressClosePrompt = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Typed text is committed before the dirty check so pending edits count. On the warning,
        /// Yes discards by restoring the baseline and closes with Cancel, and any other answer
        /// keeps the dialog open.
        /// </summary>
        private void TryCloseFromButton()
        {
            CommitNumericEditor(_numRate);
            CommitNumericEditor(_numVolume);
            CommitNumericEditor(_numFadeIn);
            CommitNumericEditor(_numFadeOut);
            CommitNumericEditor(_numLoopInterval);
            try { HyperHudForm.StopAdjustedWavPreviewAll(); } catch { }
            if (!_suppressClosePrompt && IsDirty())
            {
                var resultDialog = ShowUnsavedWarning(Strings.HsDisplayNamesSoundUnsavedWarning, Strings.HsDisplayNamesSoundSettingsTitle);
                if (resultDialog != DialogResult.Yes) return;
                Result = _baseline.Clone();
            }
            _suppressClosePrompt = true;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Brings the form forward and makes it top-most while the message box is shown, so the box
        /// is not hidden behind other windows. The old TopMost value is restored in finally. If any
        /// step throws, an ownerless message box is shown instead.
        /// </summary>
        private DialogResult ShowUnsavedWarning(string message, string title)
        {
            try
            {
                BringToFront();
                Activate();
                var oldTopMost = TopMost;
                TopMost = true;
                try
                {
                    return MessageBox.Show(this, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                }
                finally
                {
                    TopMost = oldTopMost;
                }
            }
            catch { return MessageBox.Show(message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Handles closes that do not come from the buttons, such as the title-bar button. Preview
        /// stops even if the close is then cancelled. Here editors are not committed before the
        /// dirty check, and any answer other than Yes cancels the close.
        /// </summary>
        private void UsLabelSoundSettingsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try { HyperHudForm.StopAdjustedWavPreviewAll(); } catch { }
            if (_suppressClosePrompt) return;
            if (!IsDirty()) return;
            var resultDialog = ShowUnsavedWarning(Strings.HsDisplayNamesSoundUnsavedWarning, Strings.HsDisplayNamesSoundSettingsTitle);
            if (resultDialog != DialogResult.Yes) { e.Cancel = true; return; }
            Result = _baseline.Clone();
        }

        /// <summary>
        /// Combo item pairing a stored mode key with its display text. The ComboBox shows ToString,
        /// while BuildPreviewFromCurrent reads Key.
        /// </summary>
        private sealed class ModeOption
        {
            public string Key { get; }
            public string TextValue { get; }
            public ModeOption(string key, string text) { Key = key; TextValue = text; }
            public override string ToString() => TextValue;
        }
    }
}
