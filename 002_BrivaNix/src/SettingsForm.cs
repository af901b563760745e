/*
 * Builds the whole settings dialog in code and binds each control to a field of the MainSettings
 * object passed in, so edits act on the live settings object right away. Most handlers follow the
 * same order: open an audit scope, return early while _loading is set, copy the control value into
 * _settings, call the applySettings callback, then UpdateDirty. The HidHide, virtual-output-type
 * and HidHide-target handlers add extra checks, dialogs and deferred BeginInvoke work on top of
 * that pattern. Child windows opened from here are registered as exclusive children, and a message
 * filter is installed for the form's lifetime. Construction ends by loading values from settings
 * and only then capturing the baseline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BrivaNix.AppSettings;
using BrivaNix.Controllers;
using BrivaNix.Localization;

namespace BrivaNix;

internal sealed partial class SettingsForm : Form
{
    /// <summary>
    /// Child forms registered through TrackExclusiveSettingsChild; being a HashSet, registering the
    /// same form instance twice keeps one entry.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<Form> _exclusiveSettingsChildren = new System.Collections.Generic.HashSet<Form>();
    /// <summary>
    /// Maps each child form to a list of controls; the key is the Form reference itself, so a
    /// reopened window is a different key from the one it replaces.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Form, System.Collections.Generic.List<Control>> _exclusiveDisabledControls = new System.Collections.Generic.Dictionary<Form, System.Collections.Generic.List<Control>>();

    /// <summary>
    /// Text of the last controller input seen during tray shortcut capture; starts empty rather
    /// than null so string comparisons need no null check.
    /// </summary>
    private string _trayLastControllerInput = string.Empty;
    /// <summary>
    /// Uses OrdinalIgnoreCase, so input names that differ only in letter case count as one entry.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _trayChordDown = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    private readonly System.Collections.Generic.HashSet<string> _trayControllerDown = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Case-insensitive set of inputs for the chord; a HashSet keeps no order, which is why the
    /// list below exists alongside it.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _trayChordAllSet = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ordered list of chord inputs; unlike the set above it keeps the order in which entries were
    /// added.
    /// </summary>
    private readonly System.Collections.Generic.List<string> _trayChordAllOrder = new System.Collections.Generic.List<string>();
    /// <summary>
    /// DateTime.MinValue marks that no chord input has been recorded yet; any elapsed time measured
    /// from it is very large.
    /// </summary>
    private System.DateTime _trayChordLastInputUtc = System.DateTime.MinValue;

    /// <summary>
    /// Saved text of the shortcut box, kept so it can be put back later; starts empty.
    /// </summary>
    private string _trayShortcutPrevText = string.Empty;
    /// <summary>
    /// The default colours match the ones the shortcut text box is built with below (Gainsboro text
    /// on 45,45,45), so restoring them before any capture leaves the box unchanged.
    /// </summary>
    private Color _trayShortcutPrevForeColor = Color.Gainsboro;
    private Color _trayShortcutPrevBackColor = Color.FromArgb(45, 45, 45);

    /// <summary>
    /// Raw language code from the baseline; when it is empty, the language handler writes an empty
    /// LanguageCode back if the user re-picks the baseline language.
    /// </summary>
    private string _baseLanguageCodeRaw = "";
    /// <summary>
    /// Normalised form of the baseline language code, compared case-insensitively against the
    /// normalised code of the selected item.
    /// </summary>
    private string _baseLanguageCode = "";
    private string _baseTrayRestoreShortcut = "";

    /// <summary>
    /// Baseline defaults until CaptureBaseline overwrites them at the end of the constructor.
    /// </summary>
    private string _baseAudioPlaybackBackend = "directsound";
    private string _baseAudioOutputDeviceKey = "default";
    private int _baseAudioMasterVolumePercent = 100;

    /// <summary>
    /// Defaults to "DS4"; the handlers in this form treat every output type other than "X360" as
    /// DS4.
    /// </summary>
    private string _baseVirtualOutputType = "DS4";

    /// <summary>
    /// "AUTO" is the same key the reset button passes to HandleHidHideTargetAction, so the default
    /// baseline matches a reset target.
    /// </summary>
    private string _baseHidHideTargetDS4 = "AUTO";
    private string _baseHidHideTargetX360 = "AUTO";
    private string _baseHidHideTarget = "AUTO";

    /// <summary>
    /// Captured from a freshly built MainSettings, so until CaptureBaseline runs the theme baseline
    /// holds the defaults and not the user's values.
    /// </summary>
    private MainUiThemeWorkingSnapshot _baseMainUiTheme = MainUiThemeWorkingSnapshot.Capture(new MainSettings());

    /// <summary>
    /// Default translation settings created with the flag false, replaced when the baseline is
    /// captured.
    /// </summary>
    private TranslationSettings _baseTranslationSettings = TranslationSettings.CreateDefaults(false);

    /// <summary>
    /// Only settings, saveSettings and applySettings are required; every optional callback is
    /// either replaced by a stub or kept as null, and the handlers below rely on that.
    /// </summary>
    public SettingsForm(
        MainSettings settings,
        Action saveSettings,
        Action applySettings,
        Func<string>? getLastControllerInput = null,
        Func<string>? getLastPhysicalControllerInput = null,
        Func<string>? getLastXInputControllerInput = null,
        Func<string>? getLastPhysicalControllerDetectKey = null,
        Action<IWin32Window>? openHudSettingsDialog = null,
        Action<IWin32Window>? openUsDisplayNamesDialog = null,
        Func<IReadOnlyList<ControllerDeviceOption>>? getConnectedControllerOptions = null,
        Func<string>? getVirtualX360Status = null,
        Func<string, int?>? getVirtualSlotForDeviceKey = null,
        Func<System.Collections.Generic.IReadOnlyList<string>>? getPressedControllerSnapshot = null,
        Action? recreateVirtualFromEnabledSlots = null,
        Func<bool>? getChallengerHudLinkAvailable = null)
    {
        // The form edits this instance directly rather than a copy, so changes are visible to the
        // rest of the program as soon as a handler writes them.
        _settings = settings;
        _saveSettings = saveSettings;
        _applySettings = applySettings;
        // The fallback returns null, so callers get "no input" rather than a null delegate.
        _getLastControllerInput = getLastControllerInput ?? (() => null);
        // The three input getters fall back in a chain: if only getLastControllerInput is
        // supplied, physical, XInput and detect-key lookups all end up calling it.
        _getLastPhysicalControllerInput = getLastPhysicalControllerInput ?? _getLastControllerInput;
        _getLastXInputControllerInput = getLastXInputControllerInput ?? _getLastPhysicalControllerInput;
        // The detect-key getter falls back to the physical-input getter, which may itself already
        // be the generic getter from the line above.
        _getLastPhysicalControllerDetectKey = getLastPhysicalControllerDetectKey ?? _getLastPhysicalControllerInput;
        _openHudSettingsDialog = openHudSettingsDialog;
        _openUsDisplayNamesDialog = openUsDisplayNamesDialog;
        // An empty array instead of null lets callers enumerate the controller options without a
        // null check.
        _getConnectedControllerOptions = getConnectedControllerOptions ?? (() => Array.Empty<ControllerDeviceOption>());
        _getVirtualX360Status = getVirtualX360Status ?? (() => null);
        // The default returns null for any device key, meaning no virtual slot is reported.
        _getVirtualSlotForDeviceKey = getVirtualSlotForDeviceKey ?? (_ => null);
        // These three are stored as given and can stay null, unlike the callbacks above that
        // always receive a fallback.
        _getPressedControllerSnapshot = getPressedControllerSnapshot;
        _recreateVirtualFromEnabledSlots = recreateVirtualFromEnabledSlots;
        _getChallengerHudLinkAvailable = getChallengerHudLinkAvailable;

        // Delays are in milliseconds: the tip waits 450 ms before it appears and stays up to 20 s.
        // ShowAlways shows tips even while the form is not the active window.
        _toolTip = new ToolTip
        {
            AutoPopDelay = 20000,
            InitialDelay = 450,
            ReshowDelay = 200,
            ShowAlways = true
        };

        // Every control below is placed at absolute pixel coordinates that assume this font and
        // the 620x874 client size; changing either means moving the controls.
        Font = new Font("Segoe UI", 10f);
        BackColor = Color.Black;
        ForeColor = Color.Gainsboro;
        // A fixed dialog border with no maximise or minimise box keeps the hand-placed layout at
        // its designed size.
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(620, 874);

        TopMost = false;
        // The form has no taskbar button or icon of its own.
        ShowInTaskbar = false;
        ShowIcon = false;
        // HidHide installation is detected once, here; the HidHide handler re-queries ViGEm
        // availability on each toggle but reads this stored flag.
        _hidHideInstalled = HidHideDetector.IsInstalled();
        _viGEmAvailable = ViGEmDetector.IsAvailable();
        _viGEmLikelyUsable = ViGEmDetector.IsLikelyUsable();

        _lblLanguage = new Label { Location = new Point(16, 18), Size = new Size(120, 24), ForeColor = Color.Gainsboro };
        // DropDownList stops free typing, so SelectedItem is always one of the listed LanguageInfo
        // entries or null.
        _comboLanguage = new ComboBox
        {
            Location = new Point(140, 14),
            Size = new Size(300, 30),
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(35, 35, 35),
            ForeColor = Color.Gainsboro
        };

        // Records the selection as the list opens, before the user commits a new one.
        _comboLanguage.DropDown += (_, __) => { _langSelectionBeforeChange = _comboLanguage.SelectedItem as LanguageInfo; };

        // SelectionChangeCommitted fires only when the user commits a choice, not when code sets
        // SelectedItem, so loading values does not reach this handler.
        _comboLanguage.SelectionChangeCommitted += (_, __) =>
        {
            if (_loading) return;

            var selected = _comboLanguage.SelectedItem as LanguageInfo;
            // Returns when nothing is selected or the item is not a LanguageInfo.
            if (selected == null) return;

            var selectedNormalized = NormalizeLanguageCodeForComparison(selected.Code);

            // If the baseline had no explicit code (raw empty) and the normalised selection equals
            // the baseline's normalised code, the setting is written back as empty. Re-picking the
            // starting language therefore restores the original empty value instead of storing a
            // code.
            if (string.IsNullOrWhiteSpace(_baseLanguageCodeRaw) && string.Equals(selectedNormalized, _baseLanguageCode, StringComparison.OrdinalIgnoreCase))
                _settings.LanguageCode = "";
            else
                _settings.LanguageCode = selected.Code;

            // Updates the remembered selection to the one just applied, so the next dropdown
            // starts from it.
            _langSelectionBeforeChange = selected;

            // The language is switched before applySettings; the LanguageChanged handler
            // subscribed later in the constructor relabels this form when the event fires.
            LanguageManager.ChangeLanguage(selected.Code);
            _applySettings();
            UpdateDirty();
        };

        _btnImportLang = new Button
        {
            Location = new Point(450, 14),
            Size = new Size(130, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(45, 45, 45),
            ForeColor = Color.Gainsboro
        };
        // A flat button draws its border from FlatAppearance, so the colour is set there and not
        // on the button.
        _btnImportLang.FlatAppearance.BorderColor = Color.DimGray;
        _btnImportLang.Click += (_, __) =>
        {
            // The using declaration keeps the audit scope open until the handler returns, so the
            // call below runs inside it.
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "ImportLanguage.Click",
                src: nameof(_btnImportLang),
                detail: null,
                snapshot: AuditSnapshot);
            // Exceptions from ImportLanguage are logged by type name and message and then dropped,
            // so a failed import cannot escape the click handler. The logging call has its own try
            // so a logging failure is dropped too.
            try
            {
                ImportLanguage();
            }
            catch (Exception ex)
            {
                try { AuditLogger.Op("ImportLanguage EX: " + ex.GetType().Name + " " + ex.Message); } catch { }
            }
        };

        // UI Theme (main window only) designer entry.
        _btnUiTheme = new Button
        {
            Location = new Point(16, 822),
            Size = new Size(310, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(35, 42, 58),
            ForeColor = Color.Gainsboro,
            UseVisualStyleBackColor = false
        };
        // Border colour of the flat theme button.
        _btnUiTheme.FlatAppearance.BorderColor = Color.FromArgb(90, 110, 150);
        _btnUiTheme.Click += (_, __) =>
        {
            // No audit scope or _loading check here; the click goes straight to the theme
            // designer.
            OpenMainUiThemeDesignerFromSettings();
        };

        // IME convert-key reconversion checkbox (hidden by default).
        _chkJapaneseImeConvertKeyReconversion = new GlyphOnlyCheckBox
        {
            Location = new Point(334, 827),
            Size = new Size(158, 24),
            ForeColor = Color.Gainsboro,
            BackColor = Color.Transparent,
            ToggleByRowClick = true,
            Visible = false,
            TabStop = false
        };
        // The audit scope opens before the _loading check, so changes made while loading are still
        // recorded even though they are not applied.
        _chkJapaneseImeConvertKeyReconversion.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
            owner: "SettingsForm",
            ev: "JapaneseImeConvertKeyReconversion.CheckedChanged",
            src: nameof(_chkJapaneseImeConvertKeyReconversion),
            detail: $"checked={_chkJapaneseImeConvertKeyReconversion.Checked}",
            snapshot: AuditSnapshot);
            // While loading, the checkbox is being set from settings, and writing it back would be
            // redundant.
            if (_loading) return;
            _settings.EnableJapaneseImeConvertKeyReconversion = _chkJapaneseImeConvertKeyReconversion.Checked;
            _applySettings();
            UpdateDirty();
        };

        // The tray group holds two checkboxes and the restore-shortcut row, laid out from y=28 to
        // y=90 inside a 140-pixel-high box.
        _grpTray = new GroupBox
        {
            Location = new Point(16, 60),
            Size = new Size(584, 140),
            ForeColor = Color.Gainsboro
        };
        _chkMinimizeToTray = new GlyphOnlyCheckBox { Location = new Point(18, 28), Size = new Size(540, 24), ForeColor = Color.Gainsboro };
        _chkMinimizeToTray.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "MinimizeToTray.CheckedChanged",
                src: nameof(_chkMinimizeToTray),
                detail: $"checked={_chkMinimizeToTray.Checked}",
                snapshot: AuditSnapshot);

            // While loading, the change is logged and skipped; the handler runs again only on a
            // later user change.
            if (_loading)
            {
                try { AuditLogger.Op("MinimizeToTray: ignored (_loading)"); } catch { }
                return;
            }

            // The new value is written, applied at once through the callback, then compared with
            // the baseline.
            _settings.MinimizeToTray = _chkMinimizeToTray.Checked;
            _applySettings();
            UpdateDirty();
        };

        _chkStartInTray = new GlyphOnlyCheckBox { Location = new Point(18, 58), Size = new Size(540, 24), ForeColor = Color.Gainsboro };
        _chkStartInTray.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "StartInTray.CheckedChanged",
                src: nameof(_chkStartInTray),
                detail: $"checked={_chkStartInTray.Checked}",
                snapshot: AuditSnapshot);

            if (_loading)
            {
                try { AuditLogger.Op("StartInTray: ignored (_loading)"); } catch { }
                return;
            }

            _settings.StartInTray = _chkStartInTray.Checked;
            _applySettings();
            UpdateDirty();
        };

        // The label is 138 px wide and the text box starts at x=160, leaving a 22 px gap on the
        // same row.
        _lblTrayRestoreShortcut = new Label { Location = new Point(18, 92), Size = new Size(138, 24), ForeColor = Color.Gainsboro };
        // The box is read-only, so typing cannot change it; its text starts as the "unset" string
        // until values are loaded.
        _txtTrayRestoreShortcut = new TextBox
        {
            Location = new Point(160, 90),
            Size = new Size(396, 24),
            BackColor = Color.FromArgb(45, 45, 45),
            ForeColor = Color.Gainsboro,
            BorderStyle = BorderStyle.FixedSingle,
            ReadOnly = true,
            Text = Strings.SettingsTrayRestoreShortcutUnset
        };
        // The shortcut is taken through the mouse handler and not by typing into the box.
        _txtTrayRestoreShortcut.MouseDown += TrayRestoreShortcutBox_MouseDown;
        // Setting the tooltip is wrapped in a try so a failure here does not abort the
        // constructor.
        try { _toolTip.SetToolTip(_txtTrayRestoreShortcut, Strings.SettingsTrayRestoreShortcutHint); } catch { }

        _grpTray.Controls.Add(_chkMinimizeToTray);
        _grpTray.Controls.Add(_chkStartInTray);
        _grpTray.Controls.Add(_lblTrayRestoreShortcut);
        _grpTray.Controls.Add(_txtTrayRestoreShortcut);

        _grpStartup = new GroupBox
        {
            Location = new Point(16, 210),
            Size = new Size(584, 80),
            ForeColor = Color.Gainsboro
        };
        // Single checkbox for launching at startup.
        _chkRunAtStartup = new GlyphOnlyCheckBox { Location = new Point(18, 30), Size = new Size(540, 24), ForeColor = Color.Gainsboro };
        _chkRunAtStartup.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "RunAtStartup.CheckedChanged",
                src: nameof(_chkRunAtStartup),
                detail: $"checked={_chkRunAtStartup.Checked}",
                snapshot: AuditSnapshot);

            if (_loading)
            {
                try { AuditLogger.Op("RunAtStartup: ignored (_loading)"); } catch { }
                return;
            }

            // Unlike most handlers, this one does not call applySettings; it only records the
            // value and updates dirty state.
            _settings.RunAtStartup = _chkRunAtStartup.Checked;
            UpdateDirty();
        };
        _grpStartup.Controls.Add(_chkRunAtStartup);

        // The audio group shows only a summary label and a button that opens the full audio
        // dialog.
        _grpAudioOutput = new GroupBox
        {
            Location = new Point(16, 300),
            Size = new Size(584, 76),
            ForeColor = Color.Gainsboro
        };

        _lblAudioOutputSummary = new Label
        {
            Location = new Point(18, 28),
            Size = new Size(390, 24),
            ForeColor = Color.Gainsboro
        };

        _btnAudioOutputSettings = new Button
        {
            Location = new Point(450, 24),
            Size = new Size(126, 32),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(45, 45, 45),
            ForeColor = Color.Gainsboro
        };
        _btnAudioOutputSettings.FlatAppearance.BorderColor = Color.DimGray;
        // The audio dialog gets the same settings object; apply, summary refresh and dirty update
        // happen only when it returns OK.
        _btnAudioOutputSettings.Click += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "AudioOutput.Click",
                src: nameof(_btnAudioOutputSettings),
                detail: null,
                snapshot: AuditSnapshot);

            // using disposes the modal dialog once ShowDialog returns, whatever the result.
            using var form = new AudioOutputSettingsForm(_settings);
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                _applySettings();
                RefreshAudioOutputSummary();
                UpdateDirty();
            }
        };

        _grpAudioOutput.Controls.Add(_lblAudioOutputSummary);
        _grpAudioOutput.Controls.Add(_btnAudioOutputSettings);

        // Group holding HidHide, input-source, HUD-link and passthrough controls; its height of
        // 418 leaves room for rows placed down to y=390.
        _grpControllers = new GroupBox
        {
            Location = new Point(16, 386),
            Size = new Size(584, 418),
            ForeColor = Color.White
        };

        // AutoSize is off so the checkbox keeps a 340 px width, leaving room for the status label
        // at x=370.
        _chkEnableHidHide = new GlyphOnlyCheckBox { Location = new Point(18, 26), Size = new Size(340, 24), AutoSize = false, ForeColor = Color.Gainsboro };
        // The HidHide toggle goes through up to four gates: HidHide installed, ViGEm available,
        // ViGEm likely usable, then user confirmation. Each failure unticks the box, forces the
        // setting off and refreshes the UI. Turning the box off skips every gate and goes straight
        // to applying.
        _chkEnableHidHide.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "EnableHidHide.CheckedChanged",
                src: nameof(_chkEnableHidHide),
                detail: $"checked={_chkEnableHidHide.Checked}",
                snapshot: AuditSnapshot);
            if (_loading)
            {
                try { AuditLogger.Op("EnableHidHide: ignored (_loading)"); } catch { }
                return;
            }

            // When HidHide is missing, any user change is reverted to unchecked with no message
            // shown.
            if (!_hidHideInstalled)
            {
                try { AuditLogger.Op("EnableHidHide: HidHide not installed -> force OFF"); } catch { }
                // Setting Checked raises CheckedChanged again; with _loading set, that nested call
                // returns at the top. The finally clears the flag even if the assignment throws.
                _loading = true;
                try { _chkEnableHidHide.Checked = false; } finally { _loading = false; }
                _settings.EnableHidHide = false;
                UpdateHidHideUiState();
                UpdateDirty();
                return;
            }

            // ViGEm is queried again on each toggle, so a driver installed while this form is open
            // is picked up on the next click.
            _viGEmAvailable = ViGEmDetector.IsAvailable();
            _viGEmLikelyUsable = ViGEmDetector.IsLikelyUsable();

            // Records whether the detect dialog was already shown on the empty-list path, so the
            // later auto-target path does not show it a second time.
            bool openedControllerDetectForEmpty = false;
            // Set when controllers were registered, to open the target multi-select dialog at the
            // end.
            bool shouldOpenHidHideTargetDialogAfterDetect = false;

            // Turning on without ViGEm shows a warning and reverts; a box being unticked never
            // reaches this branch.
            if (_chkEnableHidHide.Checked && !_viGEmAvailable)
            {
                try { AuditLogger.Op("EnableHidHide: blocked (ViGEm not available)"); } catch { }
                MessageBox.Show(
                    this,
                    Strings.SettingsHidHideBlockedNoViGEmMessage,
                    Strings.SettingsHidHideBlockedNoViGEmTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                _loading = true;
                try { _chkEnableHidHide.Checked = false; } finally { _loading = false; }
                _settings.EnableHidHide = false;

                UpdateHidHideUiState();
                UpdateDirty();
                return;
            }

            // ViGEm is present but the client DLL check failed, which gets its own message and the
            // same revert.
            if (_chkEnableHidHide.Checked && _viGEmAvailable && !_viGEmLikelyUsable)
            {
                try { AuditLogger.Op("EnableHidHide: blocked (ViGEmClient.dll likely missing)"); } catch { }
                MessageBox.Show(
                    this,
                    Strings.SettingsHidHideBlockedNoViGEmClientDllMessage,
                    Strings.SettingsHidHideBlockedNoViGEmClientDllTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                _loading = true;
                try { _chkEnableHidHide.Checked = false; } finally { _loading = false; }
                _settings.EnableHidHide = false;

                UpdateHidHideUiState();
                UpdateDirty();
                return;
            }

            if (_chkEnableHidHide.Checked)
            {
                try { AuditLogger.Op("EnableHidHide: confirm dialog shown"); } catch { }
                // A YesNo warning; any answer other than Yes, including closing the box, counts as
                // a refusal.
                var confirm = MessageBox.Show(
                    this,
                    Strings.SettingsHidHideEnableConfirmMessage,
                    Strings.SettingsHidHideEnableConfirmTitle,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (confirm != DialogResult.Yes)
                {
                    try { AuditLogger.Op("EnableHidHide: user cancelled confirm -> force OFF"); } catch { }
                    _loading = true;
                    try { _chkEnableHidHide.Checked = false; } finally { _loading = false; }
                    _settings.EnableHidHide = false;
                    UpdateHidHideUiState();
                    UpdateDirty();
                    return;
                }

                // A null or empty known-controller list is first filled through the detect dialog;
                // if nothing is registered, HidHide is not turned on.
                if (_settings.KnownControllers == null || _settings.KnownControllers.Count == 0)
                {
                    try { AuditLogger.Op("EnableHidHide: KnownControllers empty -> open ControllerDetectDialog"); } catch { }
                    // Output type is taken from the combo's SelectedItem, then its Text, then the
                    // saved setting, and anything other than X360 becomes "DS4". Example: blank
                    // combo with a saved " x360 " trims to "x360", matches case-insensitively and
                    // is kept as "x360".
                    var detectTargetForEmpty = ((_comboVirtualOutputType.SelectedItem ?? _comboVirtualOutputType.Text ?? "").ToString() ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(detectTargetForEmpty)) detectTargetForEmpty = (_settings.VirtualOutputType ?? "DS4").Trim();
                    if (!detectTargetForEmpty.Equals("X360", StringComparison.OrdinalIgnoreCase)) detectTargetForEmpty = "DS4";

                    using var dialog = new ControllerDetectDialog(
                        _settings,
                        _getLastPhysicalControllerDetectKey,
                        _getConnectedControllerOptions,
                        detectTargetForEmpty,
                        true);
                    // Set before the dialog is shown; on cancel the handler returns below, so the
                    // flag only has an effect when controllers were registered.
                    openedControllerDetectForEmpty = true;
                    var dr = dialog.ShowDialog(this);
                    // A result other than OK, a null list or an empty list all count as
                    // cancellation and turn HidHide back off.
                    if (dr != DialogResult.OK || dialog.RegisteredControllers == null || dialog.RegisteredControllers.Count == 0)
                    {
                        try { AuditLogger.Op($"EnableHidHide: ControllerDetect cancelled/empty (dr={dr}) -> force OFF"); } catch { }
                        _loading = true;
                        try { _chkEnableHidHide.Checked = false; } finally { _loading = false; }
                        _settings.EnableHidHide = false;
                        UpdateHidHideUiState();
                        UpdateDirty();
                        return;
                    }

                    // Each registered entry is cloned (a null entry becomes a new
                    // KnownController), and only entries with a device instance path or a VID/PID
                    // are kept.
                    _settings.KnownControllers = dialog.RegisteredControllers
                        .Select(k => k?.Clone() ?? new KnownController())
                        .Where(k => !string.IsNullOrWhiteSpace(k.DeviceInstancePath) || !string.IsNullOrWhiteSpace(k.VidPid))
                        .ToList();

                    try { AuditLogger.Op($"EnableHidHide: ControllerDetect registered count={_settings.KnownControllers.Count}"); } catch { }

                    // The target for the detected output type is reset to AUTO; for DS4 the plain
                    // HidHideTargetDevice is set too. If the per-type setter throws, only the
                    // plain field is reset.
                    try
                    {
                        _settings.SetHidHideTargetDeviceForOutputType(detectTargetForEmpty, "AUTO");
                        if (detectTargetForEmpty.Equals("DS4", StringComparison.OrdinalIgnoreCase))
                            _settings.HidHideTargetDevice = "AUTO";
                    }
                    catch { _settings.HidHideTargetDevice = "AUTO"; }
                    shouldOpenHidHideTargetDialogAfterDetect = true;
                }
            }

            // Reached for both ticking and unticking; the setting mirrors the checkbox and is
            // applied right away.
            _settings.EnableHidHide = _chkEnableHidHide.Checked;
            UpdateHidHideUiState();
            _applySettings();
            try { AuditLogger.Op($"EnableHidHide: applied EnableHidHide={_settings.EnableHidHide}"); } catch { }

            // When HidHide was turned on with controllers already known and the current type's
            // target parses as AutoAll, the detect dialog is shown again so the list can be
            // refreshed.
            if (_chkEnableHidHide.Checked)
            {
                try
                {
                    var currentTargetForSelection = ((_comboVirtualOutputType.SelectedItem ?? _comboVirtualOutputType.Text ?? "").ToString() ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(currentTargetForSelection)) currentTargetForSelection = (_settings.VirtualOutputType ?? "DS4").Trim();
                    if (!currentTargetForSelection.Equals("X360", StringComparison.OrdinalIgnoreCase)) currentTargetForSelection = "DS4";
                    // The per-output-type target string is parsed into a selection mode; only its
                    // AutoAll flag is used here.
                    var selectedMode = ParseHidHideSelection(_settings.GetHidHideTargetDeviceForOutputType(currentTargetForSelection));
                    if (!openedControllerDetectForEmpty && selectedMode.AutoAll)
                    {
                        using var detectDialog = new ControllerDetectDialog(
                            _settings,
                            _getLastPhysicalControllerDetectKey,
                            _getConnectedControllerOptions,
                            currentTargetForSelection,
                            true);
                        var detectDr = detectDialog.ShowDialog(this);
                        // Unlike the empty-list path, an OK result with an empty list is accepted
                        // here and replaces the known controllers with nothing.
                        if (detectDr == DialogResult.OK && detectDialog.RegisteredControllers != null)
                        {
                            _settings.KnownControllers = detectDialog.RegisteredControllers
                                .Select(k => k?.Clone() ?? new KnownController())
                                .Where(k => !string.IsNullOrWhiteSpace(k.DeviceInstancePath) || !string.IsNullOrWhiteSpace(k.VidPid))
                                .ToList();

                            try
                            {
                                // The new controller list is auto-saved at once; save failures are
                                // dropped.
                                MainSettingsManager.SaveAutoSave(_settings);
                            }
                            catch { }

                            shouldOpenHidHideTargetDialogAfterDetect = true;
                        }
                    }
                }
                catch { }
            }

            // Runs after either detect path registered controllers, so the user can choose target
            // devices straight away.
            if (shouldOpenHidHideTargetDialogAfterDetect)
            {
                try { AuditLogger.Op("EnableHidHide: opening HidHide target dialog after detect"); } catch { }
                try { OpenHidHideTargetMultiSelectDialog(); } catch { }
            }
            // Dirty state is updated last, after any dialogs have changed the settings.
            UpdateDirty();
        };

        // Anchored top-right so it keeps its distance from the group's right edge.
        _lblHidHideStatus = new Label
        {
            Location = new Point(370, 26),
            AutoSize = true,
            ForeColor = Color.Gainsboro,
            TextAlign = ContentAlignment.MiddleLeft,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };

        _lnkHidHideInstall = new LinkLabel
        {
            Location = new Point(510, 26),
            AutoSize = true,
            LinkColor = Color.LightSkyBlue,
            ActiveLinkColor = Color.White,
            VisitedLinkColor = Color.LightSkyBlue,
            LinkBehavior = LinkBehavior.HoverUnderline
        };
        // Only one setup guide exists at a time: an open, undisposed instance is brought to the
        // front instead of creating another.
        _lnkHidHideInstall.LinkClicked += (_, __) =>
        {
            if (_setupGuideForm != null && !_setupGuideForm.IsDisposed)
            {
                try
                {
                    _setupGuideForm.BringToFront();
                    _setupGuideForm.Activate();
                }
                catch { }
                return;
            }

            // Shown modeless, so the settings form stays usable while the guide is open.
            var guideForm = new SetupGuideForm
            {
                StartPosition = FormStartPosition.CenterParent,
                ShowInTaskbar = false,
                ShowIcon = false
            };
            _setupGuideForm = guideForm;
            // Clearing the field on close lets the next click create a fresh guide.
            guideForm.FormClosed += (_, __) => { _setupGuideForm = null; };
            try
            {
                // Shown owned by this form first; if that throws, it is shown without an owner.
                try
                {
                    guideForm.Show(this);
                }
                catch
                {
                    guideForm.Show();
                }

                // Registration happens only after a successful Show.
                TrackExclusiveSettingsChild(guideForm);
            }
            catch
            {
                // If showing or registering fails, the new form is disposed and the field cleared
                // so the next click starts over.
                try { guideForm.Dispose(); } catch { }
                _setupGuideForm = null;
            }
        };

        _comboHidHideTarget = new ComboBox
        {
            Location = new Point(425, 24),
            Size = new Size(145, 30),
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(35, 35, 35),
            ForeColor = Color.Gainsboro
        };
        // Items are ControllerDeviceOption objects; the list shows DisplayName, and handlers read
        // Key from SelectedItem.
        _comboHidHideTarget.DisplayMember = nameof(ControllerDeviceOption.DisplayName);
        _comboHidHideTarget.ValueMember = nameof(ControllerDeviceOption.Key);
        // Opening the list clears the commit flag and records the open time, both used by
        // DropDownClosed to spot a list that closed on its own.
        _comboHidHideTarget.DropDown += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "HidHideTarget.DropDown",
                src: nameof(_comboHidHideTarget),
                detail: null,
                snapshot: AuditSnapshot);
            _hidHideTargetSelectionCommitted = false;
            _hidHideTargetUnexpectedCloseReopenPending = false;
            // TickCount64 is in milliseconds and does not wrap like the 32-bit TickCount.
            _hidHideTargetOpenedAtTick = Environment.TickCount64;

            try
            {
                // Summary and output-type guard are recomputed from the current type's saved
                // target each time the list opens; errors are dropped.
                var targetForList = GetSelectedOutputTypeSafe();
                var selectedMode = ParseHidHideSelection(_settings.GetHidHideTargetDeviceForOutputType(targetForList));
                UpdateHidHideTargetSummaryAndMissing(selectedMode);
                UpdateVirtualOutputTypeGuard(selectedMode);
            }
            catch
            {
            }
        };
        _comboHidHideTarget.DropDownClosed += (_, __) =>
        {
            try
            {
                using var audit = AuditContext.BeginUi(
                    owner: "SettingsForm",
                    ev: "HidHideTarget.DropDownClosed",
                    src: nameof(_comboHidHideTarget),
                    detail: null,
                    snapshot: AuditSnapshot);
                // A close counts as unexpected only if nothing was committed, no reopen is
                // pending, no target dialog is open, the form is visible and not disposed, and at
                // most 1200 ms have passed. Example: opened at 10000, closed at 10800 gives 800
                // and reopens; closed at 11500 gives 1500 and counts as normal.
                var unexpectedClose =
                    !_hidHideTargetSelectionCommitted &&
                    !_hidHideTargetUnexpectedCloseReopenPending &&
                    _hidHideTargetDialog == null &&
                    Visible &&
                    !IsDisposed &&
                    Environment.TickCount64 - _hidHideTargetOpenedAtTick <= 1200;

                if (unexpectedClose)
                {
                    // The pending flag stops a second close from queuing another reopen before the
                    // first one runs.
                    _hidHideTargetUnexpectedCloseReopenPending = true;
                    // BeginInvoke runs the reopen after the current close message is handled; the
                    // state is checked again because the form or combo may have changed by then.
                    // finally clears the pending flag whether or not the reopen ran.
                    BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            if (IsDisposed || !Visible) return;
                            if (_comboHidHideTarget == null || _comboHidHideTarget.IsDisposed) return;
                            if (_comboHidHideTarget.DroppedDown) return;
                            _comboHidHideTarget.Focus();
                            _comboHidHideTarget.DroppedDown = true;
                        }
                        catch { }
                        finally
                        {
                            _hidHideTargetUnexpectedCloseReopenPending = false;
                        }
                    }));
                    return;
                }

                // Refresh requests saved while the list was open are run now; the flags are
                // cleared before queueing so a later close does not repeat them.
                if (_hidHideTargetRefreshDeferred)
                {
                    var preserve = _hidHideTargetRefreshDeferredPreserveSelection;
                    _hidHideTargetRefreshDeferred = false;
                    _hidHideTargetRefreshDeferredPreserveSelection = false;
                    BeginInvoke(new Action(() =>
                    {
                        try { RefreshHidHideTargetModeList(preserve); }
                        catch { }
                    }));
                }

                // A deferred UI-state update is handled the same way: clear the flag, then queue
                // the update.
                if (_hidHideUiStateDeferred)
                {
                    _hidHideUiStateDeferred = false;
                    BeginInvoke(new Action(() =>
                    {
                        try { UpdateHidHideUiState(); }
                        catch { }
                    }));
                }
            }
            catch { }
        };
        _comboHidHideTarget.SelectionChangeCommitted += (_, __) =>
        {
            // The commit flag is set before the _loading check, so DropDownClosed treats the close
            // as intentional even when the selection is then ignored.
            _hidHideTargetSelectionCommitted = true;
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "HidHideTarget.SelectionChangeCommitted",
                src: nameof(_comboHidHideTarget),
                detail: "selected=" + (_comboHidHideTarget.SelectedItem as ControllerDeviceOption)?.Key,
                snapshot: AuditSnapshot);

            if (_loading)
            {
                try { AuditLogger.Op("HidHideTarget: ignored (_loading)"); } catch { }
                return;
            }

            var selected = _comboHidHideTarget.SelectedItem as ControllerDeviceOption;
            if (selected == null)
                return;

            try { AuditLogger.Op("HidHideTarget: committed key=" + selected.Key + " name=" + selected.DisplayName); } catch { }
            // The chosen key is passed to the shared action handler, the same one the reset and
            // manual buttons use.
            HandleHidHideTargetAction(selected.Key);
        };

        _btnHidHideTargetReset = new Button
        {
            Location = new Point(448, 30),
            Size = new Size(126, 34),
            Text = Strings.SettingsHidHideTargetResetButton,
            BackColor = Color.FromArgb(35, 35, 35),
            ForeColor = Color.Gainsboro,
            FlatStyle = FlatStyle.Flat,
            TabStop = true
        };
        // Border colour of the flat reset button.
        _btnHidHideTargetReset.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 80);
        _btnHidHideTargetReset.Click += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "HidHideTarget.ResetButtonClick",
                src: nameof(_btnHidHideTargetReset),
                detail: null,
                snapshot: AuditSnapshot);
            // Reset passes the fixed key "AUTO" to the same handler a list selection uses.
            HandleHidHideTargetAction("AUTO");
        };

        _btnHidHideTargetSettings = new Button
        {
            Location = new Point(448, 68),
            Size = new Size(126, 34),
            Text = Strings.SettingsHidHideTargetManual,
            BackColor = Color.FromArgb(35, 35, 35),
            ForeColor = Color.Gainsboro,
            FlatStyle = FlatStyle.Flat,
            TabStop = true
        };
        _btnHidHideTargetSettings.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 80);
        _btnHidHideTargetSettings.Click += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "HidHideTarget.SettingsButtonClick",
                src: nameof(_btnHidHideTargetSettings),
                detail: null,
                snapshot: AuditSnapshot);
            // The manual button passes "MANUAL" to the same handler.
            HandleHidHideTargetAction("MANUAL");
        };
        // Summary and reconnect labels start hidden; other code decides when they show.
        _lblHidHideTargetSummary = new Label
        {
            Location = new Point(448, 108),
            Size = new Size(126, 18),
            ForeColor = Color.Gainsboro,
            TextAlign = ContentAlignment.MiddleLeft,
            Visible = false
        };
        _lblHidHideReconnect = new Label
        {
            Location = new Point(448, 126),
            Size = new Size(126, 18),
            ForeColor = Color.Gainsboro,
            TextAlign = ContentAlignment.MiddleLeft,
            Visible = false
        };

        // The input-source and behaviour checkboxes below share one pattern: audit, skip while
        // loading, write, apply, mark dirty.
        _chkEnableXInput = new GlyphOnlyCheckBox { Location = new Point(18, 78), Size = new Size(540, 24), ForeColor = Color.Gainsboro };
        _chkEnableXInput.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "EnableXInput.CheckedChanged",
                src: nameof(_chkEnableXInput),
                detail: $"checked={_chkEnableXInput.Checked}",
                snapshot: AuditSnapshot);

            if (_loading)
            {
                try { AuditLogger.Op("EnableXInput: ignored (_loading)"); } catch { }
                return;
            }

            // The value is written to settings and applied at once.
            _settings.EnableXInput = _chkEnableXInput.Checked;
            _applySettings();
            UpdateDirty();
        };

        _chkEnableHid = new GlyphOnlyCheckBox { Location = new Point(18, 104), Size = new Size(540, 24), ForeColor = Color.Gainsboro };
        _chkEnableHid.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "EnableHid.CheckedChanged",
                src: nameof(_chkEnableHid),
                detail: $"checked={_chkEnableHid.Checked}",
                snapshot: AuditSnapshot);

            if (_loading)
            {
                try { AuditLogger.Op("EnableHid: ignored (_loading)"); } catch { }
                return;
            }

            _settings.EnableHid = _chkEnableHid.Checked;
            _applySettings();
            UpdateDirty();
        };

        _chkDisableAccessibilityShortcuts = new GlyphOnlyCheckBox { Location = new Point(18, 130), Size = new Size(540, 24), ForeColor = Color.Gainsboro };
        _chkDisableAccessibilityShortcuts.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "DisableAccessibilityShortcuts.CheckedChanged",
                src: nameof(_chkDisableAccessibilityShortcuts),
                detail: $"checked={_chkDisableAccessibilityShortcuts.Checked}",
                snapshot: AuditSnapshot);

            if (_loading)
            {
                try { AuditLogger.Op("DisableAccessibilityShortcuts: ignored (_loading)"); } catch { }
                return;
            }

            _settings.DisableAccessibilityShortcuts = _chkDisableAccessibilityShortcuts.Checked;
            _applySettings();
            UpdateDirty();
        };

        _chkKillMappedInputs = new GlyphOnlyCheckBox { Location = new Point(18, 156), Size = new Size(540, 24), ForeColor = Color.Gainsboro };
        _chkKillMappedInputs.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "KillMappedInputs.CheckedChanged",
                src: nameof(_chkKillMappedInputs),
                detail: $"checked={_chkKillMappedInputs.Checked}",
                snapshot: AuditSnapshot);

            if (_loading)
            {
                try { AuditLogger.Op("KillMappedInputs: ignored (_loading)"); } catch { }
                return;
            }

            _settings.KillMappedInputs = _chkKillMappedInputs.Checked;
            _applySettings();
            UpdateDirty();
        };

        // Glyph-only checkbox with an empty text and ToggleByRowClick off; the separate label
        // beside it handles clicks on the text.
        _chkShowAllPressedStatesOnHud = new GlyphOnlyCheckBox
        {
            Location = new Point(18, 234),
            Size = new Size(22, 24),
            AutoSize = false,
            ForeColor = Color.Gainsboro,
            ToggleByRowClick = false,
            BackColor = Color.Transparent,
            Text = string.Empty
        };
        _lblShowAllPressedStatesOnHud = new Label
        {
            Location = new Point(42, 234),
            Size = new Size(224, 24),
            AutoEllipsis = true,
            ForeColor = Color.Gainsboro,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft,
            Cursor = Cursors.Hand
        };
        // Clicking the label toggles the box only while it is enabled, so a disabled option cannot
        // be changed through its label.
        _lblShowAllPressedStatesOnHud.Click += (_, __) =>
        {
            if (_chkShowAllPressedStatesOnHud.Enabled)
                _chkShowAllPressedStatesOnHud.Checked = !_chkShowAllPressedStatesOnHud.Checked;
        };
        // Same pattern as the other checkboxes; a toggle made through the label also arrives here.
        _chkShowAllPressedStatesOnHud.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "ShowAllPressedStatesOnHud.CheckedChanged",
                src: nameof(_chkShowAllPressedStatesOnHud),
                detail: $"checked={_chkShowAllPressedStatesOnHud.Checked}",
                snapshot: AuditSnapshot);

            if (_loading)
            {
                try { AuditLogger.Op("ShowAllPressedStatesOnHud: ignored (_loading)"); } catch { }
                return;
            }

            _settings.ShowAllPressedStatesOnHud = _chkShowAllPressedStatesOnHud.Checked;
            _applySettings();
            UpdateDirty();
        };

        _chkHideTurboStateOnHud = new GlyphOnlyCheckBox
        {
            Location = new Point(302, 234),
            Size = new Size(22, 24),
            AutoSize = false,
            ForeColor = Color.Gainsboro,
            ToggleByRowClick = false,
            BackColor = Color.Transparent,
            Text = string.Empty
        };
        _lblHideTurboStateOnHud = new Label
        {
            Location = new Point(326, 234),
            Size = new Size(220, 24),
            AutoEllipsis = true,
            ForeColor = Color.Gainsboro,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft,
            Cursor = Cursors.Hand
        };
        // Label toggle with the same enabled check as the pressed-states label.
        _lblHideTurboStateOnHud.Click += (_, __) =>
        {
            if (_chkHideTurboStateOnHud.Enabled)
                _chkHideTurboStateOnHud.Checked = !_chkHideTurboStateOnHud.Checked;
        };
        _chkHideTurboStateOnHud.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "HideTurboStateOnHud.CheckedChanged",
                src: nameof(_chkHideTurboStateOnHud),
                detail: $"checked={_chkHideTurboStateOnHud.Checked}",
                snapshot: AuditSnapshot);

            if (_loading)
            {
                try { AuditLogger.Op("HideTurboStateOnHud: ignored (_loading)"); } catch { }
                return;
            }

            _settings.HideTurboStateOnHud = _chkHideTurboStateOnHud.Checked;
            _applySettings();
            UpdateDirty();
        };

        _chkBlockUnassignedInputs = new GlyphOnlyCheckBox { Location = new Point(18, 260), Size = new Size(540, 24), ForeColor = Color.Gainsboro };
        _chkBlockUnassignedInputs.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "BlockUnassignedInputs.CheckedChanged",
                src: nameof(_chkBlockUnassignedInputs),
                detail: $"checked={_chkBlockUnassignedInputs.Checked}",
                snapshot: AuditSnapshot);

            if (_loading)
            {
                try { AuditLogger.Op("BlockUnassignedInputs: ignored (_loading)"); } catch { }
                return;
            }

            // Blocking unassigned inputs also shows or hides the passthrough panel, updated before
            // applySettings runs.
            _settings.BlockUnassignedInputsInLayers = _chkBlockUnassignedInputs.Checked;
            UpdateAdvancedPassthroughVisibility();
            _applySettings();
            UpdateDirty();
        };

        // Panel of four per-mode passthrough checkboxes in a 2x2 grid (x 12/240, y 22/46) under a
        // header label.
        _panelAdvancedPassthrough = new Panel
        {
            Location = new Point(18, 286),
            Size = new Size(540, 70),
            BackColor = Color.Transparent
        };

        _lblAdvancedPassthrough = new Label
        {
            Location = new Point(0, 0),
            Size = new Size(540, 18),
            ForeColor = Color.Gainsboro
        };

        _chkPassthroughNormal = new GlyphOnlyCheckBox { Location = new Point(12, 22), Size = new Size(220, 22), ForeColor = Color.Gainsboro };
        _chkPassthroughNormal.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "PassthroughNormal.CheckedChanged",
                src: nameof(_chkPassthroughNormal),
                detail: $"checked={_chkPassthroughNormal.Checked}",
                snapshot: AuditSnapshot);

            if (_loading)
            {
                try { AuditLogger.Op("PassthroughNormal: ignored (_loading)"); } catch { }
                return;
            }

            // Each passthrough checkbox writes its own per-mode flag.
            _settings.PassthroughUnassignedInNormal = _chkPassthroughNormal.Checked;
            _applySettings();
            UpdateDirty();
        };

        _chkPassthroughHyper = new GlyphOnlyCheckBox { Location = new Point(240, 22), Size = new Size(220, 22), ForeColor = Color.Gainsboro };
        _chkPassthroughHyper.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "PassthroughHyper.CheckedChanged",
                src: nameof(_chkPassthroughHyper),
                detail: $"checked={_chkPassthroughHyper.Checked}",
                snapshot: AuditSnapshot);

            if (_loading)
            {
                try { AuditLogger.Op("PassthroughHyper: ignored (_loading)"); } catch { }
                return;
            }

            _settings.PassthroughUnassignedInHyper = _chkPassthroughHyper.Checked;
            _applySettings();
            UpdateDirty();
        };

        _chkPassthroughUltra = new GlyphOnlyCheckBox { Location = new Point(12, 46), Size = new Size(220, 22), ForeColor = Color.Gainsboro };
        _chkPassthroughUltra.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "PassthroughUltra.CheckedChanged",
                src: nameof(_chkPassthroughUltra),
                detail: $"checked={_chkPassthroughUltra.Checked}",
                snapshot: AuditSnapshot);

            if (_loading)
            {
                try { AuditLogger.Op("PassthroughUltra: ignored (_loading)"); } catch { }
                return;
            }

            _settings.PassthroughUnassignedInUltra = _chkPassthroughUltra.Checked;
            _applySettings();
            UpdateDirty();
        };

        _chkPassthroughUltimate = new GlyphOnlyCheckBox { Location = new Point(240, 46), Size = new Size(220, 22), ForeColor = Color.Gainsboro };
        _chkPassthroughUltimate.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "PassthroughUltimate.CheckedChanged",
                src: nameof(_chkPassthroughUltimate),
                detail: $"checked={_chkPassthroughUltimate.Checked}",
                snapshot: AuditSnapshot);

            if (_loading)
            {
                try { AuditLogger.Op("PassthroughUltimate: ignored (_loading)"); } catch { }
                return;
            }

            _settings.PassthroughUnassignedInUltimate = _chkPassthroughUltimate.Checked;
            _applySettings();
            UpdateDirty();
        };

        _panelAdvancedPassthrough.Controls.Add(_lblAdvancedPassthrough);
        _panelAdvancedPassthrough.Controls.Add(_chkPassthroughNormal);
        _panelAdvancedPassthrough.Controls.Add(_chkPassthroughHyper);
        _panelAdvancedPassthrough.Controls.Add(_chkPassthroughUltra);
        _panelAdvancedPassthrough.Controls.Add(_chkPassthroughUltimate);


        // Virtual output type row (stick inversion controls stay hidden).
        _panelStickInvert = new Panel
        {
            Location = new Point(18, 52),
            Size = new Size(392, 24),
            BackColor = Color.Transparent
        };

        // Header of the virtual output row; AutoEllipsis cuts long translated text to fit 220 px.
        _lblVirtualOutputHeader = new Label
        {
            AutoSize = false,
            Location = new Point(0, 0),
            Size = new Size(220, 20),
            ForeColor = Color.Gainsboro,
            BackColor = Color.Transparent,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft
        };

        _lblVirtualOutputType = new Label
        {
            Location = new Point(224, 0),
            Size = new Size(32, 20),
            ForeColor = Color.DimGray,
            TextAlign = ContentAlignment.MiddleLeft,
            Text = Strings.SettingsVirtualOutputTypeLabel
        };
        // The y of -2 lifts the combo slightly relative to the 20 px labels in the same row.
        _comboVirtualOutputType = new ComboBox
        {
            Location = new Point(264, -2),
            Size = new Size(72, 24),
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(35, 35, 35),
            ForeColor = Color.Gainsboro
        };
        // Only two items exist, and the handlers treat anything other than "X360" as "DS4".
        _comboVirtualOutputType.Items.Add("X360");
        _comboVirtualOutputType.Items.Add("DS4");
        // SelectedIndexChanged also fires when code sets SelectedItem, so the _loading guard is
        // what stops loads and reverts from being treated as user changes.
        _comboVirtualOutputType.SelectedIndexChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "VirtualOutputType.SelectedIndexChanged",
                src: nameof(_comboVirtualOutputType),
                detail: $"selected={_comboVirtualOutputType.SelectedItem}",
                snapshot: AuditSnapshot);

            if (_loading)
            {
                try { AuditLogger.Op("VirtualOutputType: ignored (_loading)"); } catch { }
                return;
            }

            // A missing selection becomes "DS4", and any non-X360 text is normalised to "DS4".
            var selectedItem = _comboVirtualOutputType.SelectedItem?.ToString() ?? "DS4";
            if (selectedItem == null) { selectedItem = "DS4"; }
            var selected = selectedItem.Trim();
            if (!selected.Equals("X360", StringComparison.OrdinalIgnoreCase)) selected = "DS4";

            // Warn on selection (do not block UI).
            if (selected.Equals("X360", StringComparison.OrdinalIgnoreCase) && !IsRunningAsAdministrator())
            {
                // Choosing X360 without administrator rights keeps the selection but queues a
                // warning; BeginInvoke shows it after this handler finishes, with a direct call if
                // queueing throws.
                try { AppLogger.Info("X360AdminWarning: non-admin selected X360 (selection kept)"); } catch { }
                try { AuditLogger.Op("VirtualOutputType: non-admin selected X360 (selection kept)"); } catch { }
                try { BeginInvoke(new Action(ShowX360AdminWarning)); } catch { try { ShowX360AdminWarning(); } catch { } }
            }

            // The saved type is normalised the same way as the selection so the comparison is X360
            // against DS4 only.
            var current = string.IsNullOrWhiteSpace(_settings.VirtualOutputType) ? "DS4" : _settings.VirtualOutputType.Trim();
            if (!current.Equals("X360", StringComparison.OrdinalIgnoreCase)) current = "DS4";

            if (!string.Equals(selected, current, StringComparison.OrdinalIgnoreCase))
            {
                // A change of type is allowed only when CanSwitchOutputTypeNow agrees; if the
                // selection equals the saved type, this check is skipped.
                bool allowSwitch = CanSwitchOutputTypeNow();

                if (!allowSwitch)
                {
                    // The combo is put back to the saved type under _loading, so the revert does
                    // not re-enter this handler; the admin warning queued above may still appear.
                    _loading = true;
                    try { _comboVirtualOutputType.SelectedItem = current; }
                    finally { _loading = false; }

                    try
                    {
                        MessageBox.Show(
                            this,
                            Strings.SettingsVirtualOutputSwitchBlockedMessage,
                            Strings.SettingsVirtualOutputSwitchBlockedTitle,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                    catch { }
                    return;
                }
            }

            // Keep working settings in sync so UI enable/disable updates immediately.
            _settings.VirtualOutputType = selected;
            // Reached when the selection equals the saved type too, so the value is re-applied
            // either way.
            _applySettings();
            try { AuditLogger.Op("VirtualOutputType: applied newType=" + selected); } catch { }
            // HidHide targets are stored per output type, so the target list is rebuilt for the
            // new type without keeping the old selection.
            RefreshHidHideTargetModeList(preserveSelection: false);
            UpdateDirty();
        };

        // Tiny hidden label that never appears; its Visible flag is also set false below.
        _lblStickInvertNote = new Label { Visible = false, AutoSize = false, Size = new Size(1, 1) }; // hidden placeholder
        _lblStickInvertL = new Label { Location = new Point(0, 20), Size = new Size(240, 20), ForeColor = Color.Gainsboro, TextAlign = ContentAlignment.BottomCenter };
        _lblStickInvertR = new Label { Location = new Point(240, 20), Size = new Size(240, 20), ForeColor = Color.Gainsboro, TextAlign = ContentAlignment.BottomCenter };
        _lblStickInvertNote.Visible = false;
        _lblStickInvertL.Visible = false;
        _lblStickInvertR.Visible = false;

        _chkInvertLVertical = new GlyphOnlyCheckBox { Location = new Point(0, 40), Size = new Size(240, 22), ForeColor = Color.Gainsboro };
        _chkInvertLVertical.Visible = false;
        // The stick-invert handlers still write their settings if Checked changes, although the
        // controls are hidden.
        _chkInvertLVertical.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "InvertLVertical.CheckedChanged",
                src: nameof(_chkInvertLVertical),
                detail: $"checked={_chkInvertLVertical.Checked}",
                snapshot: AuditSnapshot);

            if (_loading)
            {
                try { AuditLogger.Op("InvertLVertical: ignored (_loading)"); } catch { }
                return;
            }

            _settings.InvertLeftStickVertical = _chkInvertLVertical.Checked;
            _applySettings();
            UpdateDirty();
        };

        _chkInvertRVertical = new GlyphOnlyCheckBox { Location = new Point(240, 40), Size = new Size(240, 22), ForeColor = Color.Gainsboro };
        _chkInvertRVertical.Visible = false;
        _chkInvertRVertical.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "InvertRVertical.CheckedChanged",
                src: nameof(_chkInvertRVertical),
                detail: $"checked={_chkInvertRVertical.Checked}",
                snapshot: AuditSnapshot);

            if (_loading)
            {
                try { AuditLogger.Op("InvertRVertical: ignored (_loading)"); } catch { }
                return;
            }

            _settings.InvertRightStickVertical = _chkInvertRVertical.Checked;
            _applySettings();
            UpdateDirty();
        };

        _chkInvertLHorizontal = new GlyphOnlyCheckBox { Location = new Point(0, 62), Size = new Size(240, 22), ForeColor = Color.Gainsboro };
        _chkInvertLHorizontal.Visible = false;
        _chkInvertLHorizontal.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "InvertLHorizontal.CheckedChanged",
                src: nameof(_chkInvertLHorizontal),
                detail: $"checked={_chkInvertLHorizontal.Checked}",
                snapshot: AuditSnapshot);

            if (_loading)
            {
                try { AuditLogger.Op("InvertLHorizontal: ignored (_loading)"); } catch { }
                return;
            }

            _settings.InvertLeftStickHorizontal = _chkInvertLHorizontal.Checked;
            _applySettings();
            UpdateDirty();
        };

        _chkInvertRHorizontal = new GlyphOnlyCheckBox { Location = new Point(240, 62), Size = new Size(240, 22), ForeColor = Color.Gainsboro };
        _chkInvertRHorizontal.Visible = false;
        _chkInvertRHorizontal.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "InvertRHorizontal.CheckedChanged",
                src: nameof(_chkInvertRHorizontal),
                detail: $"checked={_chkInvertRHorizontal.Checked}",
                snapshot: AuditSnapshot);

            if (_loading)
            {
                try { AuditLogger.Op("InvertRHorizontal: ignored (_loading)"); } catch { }
                return;
            }

            _settings.InvertRightStickHorizontal = _chkInvertRHorizontal.Checked;
            _applySettings();
            UpdateDirty();
        };

        // Only the header, type label and type combo are added to this panel; the invert labels
        // and checkboxes built above are not placed in any container here.
        _panelStickInvert.Controls.Add(_lblVirtualOutputHeader);
        _panelStickInvert.Controls.Add(_lblVirtualOutputType);
        _panelStickInvert.Controls.Add(_comboVirtualOutputType);

        _btnPadLabels = new Button
        {
            Location = new Point(18, 356),
            Size = new Size(170, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(45, 45, 45),
            ForeColor = Color.Gainsboro
        };
        _btnPadLabels.FlatAppearance.BorderColor = Color.DimGray;
        // Opening pad labels first asks about unsaved changes, then keeps at most one instance
        // open at a time.
        _btnPadLabels.Click += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "PadLabels.Click",
                src: nameof(_btnPadLabels),
                detail: null,
                snapshot: AuditSnapshot);
            // If the user declines to go on with unsaved changes, nothing opens.
            if (!ConfirmProceedWithUnsavedChanges()) return;

            // An existing, undisposed window is activated instead of creating a second; if
            // activation throws, the click still ends.
            if (_padLabelSettingsForm != null && !_padLabelSettingsForm.IsDisposed)
            {
                try
                {
                    _padLabelSettingsForm.BringToFront();
                    _padLabelSettingsForm.Activate();
                    return;
                }
                catch { return; }
            }

            var form = new PadLabelSettingsForm(_settings, _getLastControllerInput)
            {
                StartPosition = FormStartPosition.CenterParent,
                ShowInTaskbar = false,
                ShowIcon = false
            };
            _padLabelSettingsForm = form;
            // When the pad label window closes, its field is cleared and settings are applied
            // again so its edits take effect.
            form.FormClosed += (_, __) => {
                _padLabelSettingsForm = null;
                try { AuditLogger.Op("PadLabelSettingsForm closed -> apply settings"); } catch { }
                _applySettings();
            };

            try
            {
                try
                {
                    // Shown owned by this form, or without an owner if that throws.
                    form.Show(this);
                }
                catch
                {
                    form.Show();
                }

                TrackExclusiveSettingsChild(form);
            }
            catch
            {
                // On failure the window is disposed and the field cleared so the next click
                // retries.
                try { form.Dispose(); } catch { }
                _padLabelSettingsForm = null;
            }
        };

        _btnHudSettings = new Button
        {
            Location = new Point(207, 356),
            Size = new Size(170, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(45, 45, 45),
            ForeColor = Color.Gainsboro,
            Visible = true
        };
        _btnHudSettings.FlatAppearance.BorderColor = Color.DimGray;
        _btnHudSettings.Click += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "HudSettings.Click",
                src: nameof(_btnHudSettings),
                detail: null,
                snapshot: AuditSnapshot);
            // After the unsaved-changes check, TryActivateExclusiveSettingsChild returning true
            // ends the click before the HUD callback runs.
            if (!ConfirmProceedWithUnsavedChanges()) return;
            if (TryActivateExclusiveSettingsChild(null)) return;

            // With no HUD callback, an information message is shown instead.
            if (_openHudSettingsDialog == null)
            {
                MessageBox.Show(
                    this,
                    Strings.HudSettingsNotAvailable,
                    Strings.SettingsTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Exceptions from the callback are dropped; the link UI state is refreshed after
                // it returns either way.
                _openHudSettingsDialog(this);
            }
            catch { }
            RefreshChallengerHudLinkUiState();
        };

        _btnUsDisplayName = new Button
        {
            Location = new Point(396, 356),
            Size = new Size(170, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(45, 45, 45),
            ForeColor = Color.Gainsboro
        };
        _btnUsDisplayName.FlatAppearance.BorderColor = Color.DimGray;
        _btnUsDisplayName.Click += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "UsDisplayNames.Click",
                src: nameof(_btnUsDisplayName),
                detail: null,
                snapshot: AuditSnapshot);
            if (!ConfirmProceedWithUnsavedChanges()) return;

            // With no display-names callback, the not-implemented message is shown.
            if (_openUsDisplayNamesDialog == null)
            {
                MessageBox.Show(
                    this,
                    Strings.NotImplemented,
                    Strings.SettingsTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            try
            {
                _openUsDisplayNamesDialog(this);
            }
            catch { }
        };

        _chkLinkModeButtonsToChallengerHud = new GlyphOnlyCheckBox
        {
            Location = new Point(18, 182),
            Size = new Size(22, 24),
            AutoSize = false,
            ForeColor = Color.Gainsboro,
            ToggleByRowClick = false,
            BackColor = Color.Transparent,
            Text = string.Empty
        };
        _lblLinkModeButtonsToChallengerHud = new Label
        {
            Location = new Point(42, 182),
            Size = new Size(520, 24),
            AutoEllipsis = true,
            ForeColor = Color.Gainsboro,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft,
            Cursor = Cursors.Hand
        };
        _lblLinkModeButtonsToChallengerHud.Click += (_, __) =>
        {
            if (_chkLinkModeButtonsToChallengerHud.Enabled)
                _chkLinkModeButtonsToChallengerHud.Checked = !_chkLinkModeButtonsToChallengerHud.Checked;
        };
        // Both HUD link checkboxes refresh the link UI state after applying, because they affect
        // each other's display.
        _chkLinkModeButtonsToChallengerHud.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "LinkModeButtonsToChallengerHud.CheckedChanged",
                src: nameof(_chkLinkModeButtonsToChallengerHud),
                detail: $"checked={_chkLinkModeButtonsToChallengerHud.Checked}",
                snapshot: AuditSnapshot);

            // While loading, the change is skipped without the log line the other checkboxes
            // write.
            if (_loading) return;

            _settings.LinkModeButtonsToChallengerHud = _chkLinkModeButtonsToChallengerHud.Checked;
            _applySettings();
            UpdateDirty();
            RefreshChallengerHudLinkUiState();
        };

        _chkLinkModeButtonTextToHudTextColors = new GlyphOnlyCheckBox
        {
            Location = new Point(18, 208),
            Size = new Size(22, 24),
            AutoSize = false,
            ForeColor = Color.Gainsboro,
            ToggleByRowClick = false,
            BackColor = Color.Transparent,
            Text = string.Empty
        };
        _lblLinkModeButtonTextToHudTextColors = new Label
        {
            Location = new Point(42, 208),
            Size = new Size(520, 24),
            AutoEllipsis = true,
            ForeColor = Color.Gainsboro,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft,
            Cursor = Cursors.Hand
        };
        _lblLinkModeButtonTextToHudTextColors.Click += (_, __) =>
        {
            if (_chkLinkModeButtonTextToHudTextColors.Enabled)
                _chkLinkModeButtonTextToHudTextColors.Checked = !_chkLinkModeButtonTextToHudTextColors.Checked;
        };
        _chkLinkModeButtonTextToHudTextColors.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "LinkModeButtonTextToHudTextColors.CheckedChanged",
                src: nameof(_chkLinkModeButtonTextToHudTextColors),
                detail: $"checked={_chkLinkModeButtonTextToHudTextColors.Checked}",
                snapshot: AuditSnapshot);

            if (_loading) return;

            _settings.LinkModeButtonTextToHudTextColors = _chkLinkModeButtonTextToHudTextColors.Checked;
            _applySettings();
            UpdateDirty();
            RefreshChallengerHudLinkUiState();
        };


        // Analog stick diagnostics and debug log folder button (both hidden).
        _chkAnalogDiagnostics = new GlyphOnlyCheckBox
        {
            Location = new Point(18, 394),
            Size = new Size(360, 24),
            AutoSize = false,
            ForeColor = Color.Gainsboro,
            ToggleByRowClick = true,
            Visible = false
        };
        // Analog diagnostics is hidden but still wired; a change also sets the DiagFlags value so
        // it takes effect without waiting for applySettings.
        _chkAnalogDiagnostics.CheckedChanged += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "AnalogDiagnostics.CheckedChanged",
                src: nameof(_chkAnalogDiagnostics),
                detail: $"checked={_chkAnalogDiagnostics.Checked}",
                snapshot: AuditSnapshot);

            if (_loading)
            {
                try { AuditLogger.Op("AnalogDiagnostics: ignored (_loading)"); } catch { }
                return;
            }

            _settings.EnableAnalogDiagnostics = _chkAnalogDiagnostics.Checked;

            // Setting the flag is wrapped so a failure does not stop the setting from being
            // applied.
            try { DiagFlags.AnalogDiagnostics = _chkAnalogDiagnostics.Checked; } catch { }

            _applySettings();
            UpdateDirty();
        };

        _btnOpenDebugLog = new Button
        {
            Location = new Point(396, 390),
            Size = new Size(170, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(45, 45, 45),
            ForeColor = Color.Gainsboro,
            Visible = false
        };
        _btnOpenDebugLog.FlatAppearance.BorderColor = Color.DimGray;
        _btnOpenDebugLog.Click += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "OpenDebugLog.Click",
                src: nameof(_btnOpenDebugLog),
                detail: null,
                snapshot: AuditSnapshot);
            try
            {
                // Opens the folder of the log file through the shell; if no directory can be taken
                // from the path, nothing happens.
                var dir = Path.GetDirectoryName(AppLogger.LogPath);
                if (string.IsNullOrWhiteSpace(dir)) return;

                Process.Start(new ProcessStartInfo
                {
                    FileName = dir,
                    UseShellExecute = true
                });
            }
            catch { }
        };

        // Adding in this order sets the z-order within the group: controls added earlier are drawn
        // above later ones where they overlap.
        _grpControllers.Controls.Add(_chkEnableHidHide);
        _grpControllers.Controls.Add(_lblHidHideStatus);
        _grpControllers.Controls.Add(_lnkHidHideInstall);
        _grpControllers.Controls.Add(_comboHidHideTarget);
        _grpControllers.Controls.Add(_btnHidHideTargetReset);
        _grpControllers.Controls.Add(_btnHidHideTargetSettings);
        _grpControllers.Controls.Add(_lblHidHideTargetSummary);
        _grpControllers.Controls.Add(_lblHidHideReconnect);
        _grpControllers.Controls.Add(_chkEnableXInput);
        _grpControllers.Controls.Add(_chkEnableHid);
        _grpControllers.Controls.Add(_chkDisableAccessibilityShortcuts);
        _grpControllers.Controls.Add(_chkKillMappedInputs);
        _grpControllers.Controls.Add(_chkShowAllPressedStatesOnHud);
        _grpControllers.Controls.Add(_lblShowAllPressedStatesOnHud);
        _grpControllers.Controls.Add(_chkHideTurboStateOnHud);
        _grpControllers.Controls.Add(_lblHideTurboStateOnHud);
        _grpControllers.Controls.Add(_chkBlockUnassignedInputs);
        _grpControllers.Controls.Add(_panelAdvancedPassthrough);
        _grpControllers.Controls.Add(_panelStickInvert);
        _grpControllers.Controls.Add(_btnPadLabels);
        _grpControllers.Controls.Add(_btnHudSettings);
        _grpControllers.Controls.Add(_btnUsDisplayName);
        _grpControllers.Controls.Add(_chkLinkModeButtonsToChallengerHud);
        _grpControllers.Controls.Add(_lblLinkModeButtonsToChallengerHud);
        _grpControllers.Controls.Add(_chkLinkModeButtonTextToHudTextColors);
        _grpControllers.Controls.Add(_lblLinkModeButtonTextToHudTextColors);
            _grpControllers.Controls.Add(_chkAnalogDiagnostics);
        _grpControllers.Controls.Add(_btnOpenDebugLog);

        // Visibility is set false again after adding, so both controls stay hidden.
        _chkAnalogDiagnostics.Visible = false;
        _btnOpenDebugLog.Visible = false;

        _btnSave = new Button
        {
            Location = new Point(500, 822),
            Size = new Size(100, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(45, 45, 45),
            ForeColor = Color.Gainsboro,
            Enabled = true
        };
        _btnSave.FlatAppearance.BorderColor = Color.DimGray;
        // Save goes through AcceptAndClose; there is no separate apply step on this button.
        _btnSave.Click += (_, __) =>
        {
            using var audit = AuditContext.BeginUi(
                owner: "SettingsForm",
                ev: "Ok.Click",
                src: nameof(_btnSave),
                detail: null,
                snapshot: AuditSnapshot);
            AcceptAndClose();
        };

        // The close button is created hidden and disabled.
        _btnClose = new Button
        {
            Location = new Point(392, 822),
            Size = new Size(100, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(45, 45, 45),
            ForeColor = Color.Gainsboro,
            Visible = false,
            Enabled = false
        };
        _btnClose.FlatAppearance.BorderColor = Color.DimGray;

        Controls.Add(_lblLanguage);
        Controls.Add(_comboLanguage);
        Controls.Add(_btnImportLang);
        Controls.Add(_btnUiTheme);
        Controls.Add(_chkJapaneseImeConvertKeyReconversion);
        Controls.Add(_grpTray);
        Controls.Add(_grpStartup);
        Controls.Add(_grpAudioOutput);
        Controls.Add(_grpControllers);
        Controls.Add(_btnSave);
        Controls.Add(_btnClose);
        // Translation controls are built after the main controls are added to the form.
        InitializeTranslationSettingsUi();

        // The filter gets a reference to this form; it is registered further down and removed when
        // the form closes.
        _exclusiveSettingsMessageFilter = new ExclusiveSettingsMessageFilter(this);

        // Overlay starts zero-sized, hidden and disabled; UpdateExclusiveSettingsOverlay is called
        // again on Shown and Resize.
        _exclusiveSettingsOverlay = new Panel
        {
            Location = new Point(0, 0),
            Size = new Size(0, 0),
            Anchor = AnchorStyles.None,
            BackColor = Color.Transparent,
            Visible = false,
            TabStop = false,
            Cursor = Cursors.Default,
            Enabled = false
        };

        // LanguageChanged is a static event, so the handler is removed on close to stop it from
        // holding on to a closed form.
        LanguageManager.LanguageChanged += LanguageManager_LanguageChanged;
        FormClosed += (_, __) => LanguageManager.LanguageChanged -= LanguageManager_LanguageChanged;
        FormClosing += SettingsForm_FormClosing;
        // Close cleanup ends any shortcut capture still running and removes the message filter,
        // each in its own try.
        FormClosed += (_, __) =>
        {
            try { EndTrayRestoreShortcutCapture(); } catch { }
            try { Application.RemoveMessageFilter(_exclusiveSettingsMessageFilter!); } catch { }
        };

        // The filter is active from construction onward, before the form is first shown.
        try { Application.AddMessageFilter(_exclusiveSettingsMessageFilter); } catch { }
        Shown += (_, __) => UpdateExclusiveSettingsOverlay();
        Resize += (_, __) => UpdateExclusiveSettingsOverlay();

        // The language list and labels are set up before values are loaded, so loaded selections
        // match items that already exist.
        RefreshLanguageList();
        ApplyLanguage();
        LoadValuesFromSettings();
            RefreshTranslationSettingsControls();
            RefreshAudioOutputSummary();
        // The baseline is taken only after every control is loaded, so the first UpdateDirty
        // compares against the state just loaded.
        CaptureBaseline();
        UpdateDirty();
    }
}
