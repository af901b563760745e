/*
 * Localizes the settings dialog, fills its controls from the settings object, and records a
 * tray-restore shortcut from keyboard, extra mouse buttons or controller input. ApplyLanguage
 * re-labels the controls whenever the language changes, and LoadValuesFromSettings copies stored
 * values into controls while _loading is set. A left click on the shortcut box starts a capture:
 * global keyboard and mouse hooks are subscribed and a 30 ms timer polls the controller, all
 * feeding the Add/RemoveTrayShortcutChordToken pair. The _trayShortcutCapturing flag gates every
 * hook and timer handler, and EndTrayRestoreShortcutCapture clears it, stops the timer, restores
 * the box's look and disposes the hooks.
 */
using BrivaNix.Localization;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace BrivaNix
{
    internal sealed partial class SettingsForm : Form
    {
        /// <summary>
        /// Re-applies every localized text so an open dialog follows a language switch without
        /// being reopened.
        /// </summary>
        private void LanguageManager_LanguageChanged(object sender, EventArgs e)
        {
            ApplyLanguage();
        }


        private void ApplyLanguage()
        {
            UpdateDirtyTitle();
            _lblLanguage.Text = Strings.SettingsLanguageLabel;
            _btnImportLang.Text = Strings.SettingsImportLanguage;

			UpdateUiThemeButtonText();
			// Tooltip calls sit in empty catches so a failing tooltip does not stop the rest of
			// the relabeling.
			try { _toolTip.SetToolTip(_btnUiTheme, Strings.MainUiThemeSettingsTooltip); } catch { }

            UpdateJapaneseImeConvertKeyReconversionUi();

            _grpTray.Text = Strings.SettingsTrayGroup;
            _chkMinimizeToTray.Text = Strings.SettingsMinimizeToTray;
            _chkStartInTray.Text = Strings.SettingsStartInTray;
            _lblTrayRestoreShortcut.Text = Strings.SettingsTrayRestoreShortcutLabel;
            // During a capture the box holds the capture's text, which
            // EndTrayRestoreShortcutCapture compares against the waiting string, so it is not
            // overwritten here.
            if (!_trayShortcutCapturing)
            {
                // A blank or whitespace setting shows the localized "unset" word;
                // BeginTrayRestoreShortcutCapture later matches this exact string to decide
                // whether to show the waiting hint.
                _txtTrayRestoreShortcut.Text = string.IsNullOrWhiteSpace(_settings.TrayRestoreShortcut)
                    ? Strings.SettingsTrayRestoreShortcutUnset
                    : _settings.TrayRestoreShortcut;
            }
            try { _toolTip.SetToolTip(_txtTrayRestoreShortcut, _trayShortcutCapturing ? Strings.SettingsTrayRestoreShortcutWaiting : Strings.SettingsTrayRestoreShortcutHint); } catch { }

            _grpStartup.Text = Strings.SettingsStartupGroup;
            _chkRunAtStartup.Text = Strings.SettingsRunAtStartup;
            _grpAudioOutput.Text = Strings.AudioOutputSettingsGroup;
            _btnAudioOutputSettings.Text = Strings.AudioOutputOpenSettingsButton;
            // The summary is rebuilt because its format string and backend/device names are
            // localized.
            RefreshAudioOutputSummary();

            _grpControllers.Text = Strings.SettingsControllersGroup;
            _chkEnableHidHide.Text = Strings.SettingsEnableHidHide;

            _lnkHidHideInstall.Text = Strings.SettingsInputKillGuideButtonText;
            UpdateHidHideStatusText();
            LayoutHidHideLine();
            ApplyHidHideTooltips();
            RefreshHidHideTargetModeList(false);
            UpdateHidHideTargetSummaryAndMissing();

            _chkEnableXInput.Text = Strings.SettingsEnableXInput;
            _chkEnableHid.Text = Strings.SettingsEnableHid;
            _chkDisableAccessibilityShortcuts.Text = Strings.SettingsDisableAccessibilityShortcuts;
            _chkKillMappedInputs.Text = Strings.SettingsKillMappedInputs;
            _chkShowAllPressedStatesOnHud.Text = string.Empty; // check col is blank; text is in label
            _lblShowAllPressedStatesOnHud.Text = Strings.SettingsShowAllPressedStatesOnHud;
            _chkHideTurboStateOnHud.Text = string.Empty; // check col is blank; text is in label
            _lblHideTurboStateOnHud.Text = Strings.SettingsHideTurboStateOnHud;
            _chkBlockUnassignedInputs.Text = Strings.SettingsBlockUnassignedInputs;
            _lblAdvancedPassthrough.Text = Strings.SettingsAdvancedPassthroughHeader;
            _chkPassthroughNormal.Text = Strings.SettingsAdvancedPassthroughNormal;
            _chkPassthroughHyper.Text = Strings.SettingsAdvancedPassthroughHyper;
            _chkPassthroughUltra.Text = Strings.SettingsAdvancedPassthroughUltra;
            _chkPassthroughUltimate.Text = Strings.SettingsAdvancedPassthroughUltimate;
            _lblStickInvertL.Text = Strings.SettingsStickInvertLeftHeader;
            _lblStickInvertR.Text = Strings.SettingsStickInvertRightHeader;

            UpdateStickInvertNoteText();

            _lblVirtualOutputHeader.Text = Strings.SettingsEnableVirtualX360Output;
            _lblVirtualOutputType.Text = Strings.SettingsVirtualOutputTypeLabel;
            LayoutVirtualOutputRow();
            _chkAnalogDiagnostics.Text = Strings.SettingsEnableAnalogDiagnostics;
            _btnOpenDebugLog.Text = Strings.SettingsOpenDebugLogButton;
            try { _toolTip.SetToolTip(_chkAnalogDiagnostics, Strings.SettingsEnableAnalogDiagnosticsTooltip); } catch { }
            // The tooltip shows the log's folder; if GetDirectoryName returns null, the full log
            // path is shown instead.
            try { _toolTip.SetToolTip(_btnOpenDebugLog, Path.GetDirectoryName(AppLogger.LogPath) ?? AppLogger.LogPath); } catch { }
            _chkInvertLVertical.Text = Strings.SettingsStickInvertVertical;
            _chkInvertRVertical.Text = Strings.SettingsStickInvertVertical;
            _chkInvertLHorizontal.Text = Strings.SettingsStickInvertHorizontal;
            _chkInvertRHorizontal.Text = Strings.SettingsStickInvertHorizontal;
            _btnPadLabels.Text = Strings.SettingsPadLabels;
            _btnHudSettings.Text = Strings.SettingsHudSettings;

			// HS display name
			_btnUsDisplayName.Text = Strings.SettingsHsDisplayNameChangeButton;
            _lblLinkModeButtonsToChallengerHud.Text = Strings.SettingsLinkChallengerHudLayers;
            _lblLinkModeButtonTextToHudTextColors.Text = Strings.SettingsLinkChallengerHudTextColors;
            try
            {
                // The "unavailable" tip is set on all four link controls first, and
                // RefreshChallengerHudLinkUiState below clears it on the ones that are usable, so
                // these two steps must stay in this order.
                string tip = Strings.SettingsLinkChallengerHudUnavailable;
                _toolTip.SetToolTip(_chkLinkModeButtonsToChallengerHud, tip);
                _toolTip.SetToolTip(_lblLinkModeButtonsToChallengerHud, tip);
                _toolTip.SetToolTip(_chkLinkModeButtonTextToHudTextColors, tip);
                _toolTip.SetToolTip(_lblLinkModeButtonTextToHudTextColors, tip);
            }
            catch { }
            RefreshChallengerHudLinkUiState();
            // The save button is labelled with the generic OK string.
            _btnSave.Text = Strings.Ok;
            _btnClose.Text = Strings.SettingsClose;

			// Translation tool localization (main Settings)
			ApplyTranslationMainSettingsLocalization();

        }

        private void UpdateJapaneseImeConvertKeyReconversionUi()
        {
            // The checkbox is shown only for a current language code starting with "ja", e.g. "ja"
            // or "ja-JP"; a blank code or an exception while reading it keeps it hidden.
            bool isJapanese = false;
            try
            {
                isJapanese = !string.IsNullOrWhiteSpace(LanguageManager.CurrentCode)
                    && LanguageManager.CurrentCode.StartsWith("ja", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
            }

            // Text and tooltip are set even while hidden, so they are already correct when the
            // language switches to Japanese.
            _chkJapaneseImeConvertKeyReconversion.Text = Strings.SettingsJapaneseImeConvertKeyReconversion;
            _chkJapaneseImeConvertKeyReconversion.Visible = isJapanese;
            _chkJapaneseImeConvertKeyReconversion.Enabled = isJapanese;
            _chkJapaneseImeConvertKeyReconversion.TabStop = isJapanese;
            try { _toolTip.SetToolTip(_chkJapaneseImeConvertKeyReconversion, Strings.SettingsJapaneseImeConvertKeyReconversionTooltip); } catch { }
        }

		private void OpenMainUiThemeDesignerFromSettings()
		{
			try
			{
				// The two callbacks differ only in that the second also calls UpdateDirty; both
				// re-apply settings through _applySettings and refresh the theme button text.
				using (MainUiThemeDesignerForm designer = new MainUiThemeDesignerForm(_settings, delegate
					{
						_applySettings();
						UpdateUiThemeButtonText();
					}, delegate
					{
						_applySettings();
						UpdateDirty();
						UpdateUiThemeButtonText();
					}))
				{
					designer.ShowDialog(this);
					// Refreshed again after the modal dialog closes, covering changes the
					// callbacks did not report; any exception from the designer is shown in an
					// error box.
					UpdateUiThemeButtonText();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, Strings.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void UpdateUiThemeButtonText()
		{
			try
			{
				string label;
				// The label is the classic name unless IsWeb2 holds; for web presets the
				// normalized name picks a label and any unrecognized name falls to the DarkCyber
				// label.
				if (!AppSettings.MainUiThemeOptions.IsWeb2(_settings.MainUiTheme)) label = Strings.MainUiThemeClassic;
				else
				{
					switch (AppSettings.MainUiThemeOptions.NormalizePreset(_settings.MainUiWeb2Preset))
					{
						case "PurpleNeon": label = Strings.MainUiThemePresetPurpleNeon; break;
						case "GreenTerminal": label = Strings.MainUiThemePresetGreenTerminal; break;
						case "GoldBlack": label = Strings.MainUiThemePresetGoldBlack; break;
						case "CrimsonCarbon": label = Strings.MainUiThemePresetCrimsonCarbon; break;
						case "SimpleDark": label = Strings.MainUiThemePresetSimpleDark; break;
						case "Custom": label = Strings.MainUiThemePresetCustom; break;
						default: label = Strings.MainUiThemePresetDarkCyber; break;
					}
				}

				// E.g. a GoldBlack preset yields the button text, two spaces, then the GoldBlack
				// label in square brackets; on any exception the brackets are dropped.
				_btnUiTheme.Text = Strings.MainUiThemeSettingsButton + "  [" + label + "]";
			}
			catch
			{
				_btnUiTheme.Text = Strings.MainUiThemeSettingsButton;
			}
		}

        private void RefreshChallengerHudLinkUiState()
        {
            bool available = false;
            try
            {
                // A missing delegate or one that throws counts as unavailable.
                available = _getChallengerHudLinkAvailable?.Invoke() ?? false;
            }
            catch
            {
                available = false;
            }

            try
            {
                // The text-colour link is usable only when the feature is available and the first
                // link box is checked; e.g. available but unchecked leaves the second box
                // disabled, dimmed and carrying the unavailable tip.
                bool textEnabled = available && _chkLinkModeButtonsToChallengerHud.Checked;
                _chkLinkModeButtonsToChallengerHud.Enabled = available;
                _chkLinkModeButtonTextToHudTextColors.Enabled = textEnabled;
                // Labels stay enabled and are greyed through ForeColor instead, with a hand cursor
                // only when their checkbox is usable.
                _lblLinkModeButtonsToChallengerHud.Enabled = true;
                _lblLinkModeButtonTextToHudTextColors.Enabled = true;
                _lblLinkModeButtonsToChallengerHud.ForeColor = available ? Color.Gainsboro : Color.DimGray;
                _lblLinkModeButtonTextToHudTextColors.ForeColor =
                    textEnabled ? Color.Gainsboro : Color.DimGray;
                _lblLinkModeButtonsToChallengerHud.Cursor = available ? Cursors.Hand : Cursors.Default;
                _lblLinkModeButtonTextToHudTextColors.Cursor =
                    textEnabled ? Cursors.Hand : Cursors.Default;
                _chkLinkModeButtonsToChallengerHud.ForeColor = available ? Color.Gainsboro : Color.DimGray;
                _chkLinkModeButtonTextToHudTextColors.ForeColor =
                    textEnabled ? Color.Gainsboro : Color.DimGray;
                // An empty string clears the tooltip on controls that are usable.
                var tip = available ? string.Empty : Strings.SettingsLinkChallengerHudUnavailable;
                var textTip = textEnabled ? string.Empty : Strings.SettingsLinkChallengerHudUnavailable;
                _toolTip.SetToolTip(_chkLinkModeButtonsToChallengerHud, tip);
                _toolTip.SetToolTip(_lblLinkModeButtonsToChallengerHud, tip);
                _toolTip.SetToolTip(_chkLinkModeButtonTextToHudTextColors, textTip);
                _toolTip.SetToolTip(_lblLinkModeButtonTextToHudTextColors, textTip);
            }
            catch
            {
            }
        }

        private void RefreshAudioOutputSummary()
        {
            try
            {
                // Only a backend normalizing to "directsound" shows the DirectSound name; every
                // other value shows the WaveOut name.
                string backendText = UscAudioOutputHelper.NormalizeBackend(_settings.AudioPlaybackBackend) == "directsound"
                    ? Strings.AudioOutputPlaybackBackendDirectSound
                    : Strings.AudioOutputPlaybackBackendWaveOut;
                // The stored device key is normalized and matched case-insensitively against
                // devices listed for the backend; no match shows the localized default-device
                // text.
                string deviceText = UscAudioOutputHelper.EnumerateOutputDevices(_settings.AudioPlaybackBackend)
                    .FirstOrDefault(x => string.Equals(x.Key, UscAudioOutputHelper.NormalizeOutputDeviceKey(_settings.AudioOutputDeviceKey), StringComparison.OrdinalIgnoreCase))?.DisplayName
                    ?? Strings.AudioOutputDeviceDefault;
                int volumePercent = UscAudioOutputHelper.NormalizeMasterVolumePercent(_settings.AudioMasterVolumePercent);
                _lblAudioOutputSummary.Text = string.Format(Strings.AudioOutputSummaryFormat, backendText, deviceText, volumePercent);
            }
            catch
            {
                // If any step throws, the summary falls back to DirectSound, the default device
                // and 100 percent.
                _lblAudioOutputSummary.Text = string.Format(Strings.AudioOutputSummaryFormat, Strings.AudioOutputPlaybackBackendDirectSound, Strings.AudioOutputDeviceDefault, 100);
            }
        }

        private void UpdateDirtyTitle()
        {
            // A trailing " *" marks unsaved changes.
            Text = IsDirty() ? Strings.SettingsTitle + " *" : Strings.SettingsTitle;
        }


private void RefreshLanguageList()
{
    // Cleared first so repeated calls do not add duplicate entries.
    _comboLanguage.Items.Clear();
    foreach (var li in Localization.LanguageManager.GetAvailableLanguages())
        _comboLanguage.Items.Add(li);
}

private void LoadValuesFromSettings()
{
    // Stays true while controls are filled, so code reading _loading can tell these changes come
    // from loading; the finally block resets it even when a step throws.
    _loading = true;
    try
    {
        // Language
        var cur = string.IsNullOrWhiteSpace(_settings.LanguageCode) ? Localization.LanguageManager.CurrentCode : _settings.LanguageCode;
        var match = _comboLanguage.Items.OfType<Localization.LanguageInfo>()
            .FirstOrDefault(x => string.Equals(x.Code, cur, StringComparison.OrdinalIgnoreCase));
        if (match != null) _comboLanguage.SelectedItem = match;
        else if (_comboLanguage.Items.Count > 0) _comboLanguage.SelectedIndex = 0;

        _chkMinimizeToTray.Checked = _settings.MinimizeToTray;
        _chkStartInTray.Checked = _settings.StartInTray;
        _txtTrayRestoreShortcut.Text = string.IsNullOrWhiteSpace(_settings.TrayRestoreShortcut) ? Strings.SettingsTrayRestoreShortcutUnset : _settings.TrayRestoreShortcut;
        _chkRunAtStartup.Checked = _settings.RunAtStartup;
        RefreshAudioOutputSummary();

        _chkEnableXInput.Checked = _settings.EnableXInput;
        _chkEnableHid.Checked = _settings.EnableHid;
        _chkDisableAccessibilityShortcuts.Checked = _settings.DisableAccessibilityShortcuts;

        {
            // Blank means DS4; any other trimmed value that is not DS4 (case-insensitive) selects
            // X360, e.g. " ds4" gives DS4 and "foo" gives X360.
            var outType = string.IsNullOrWhiteSpace(_settings.VirtualOutputType) ? "DS4" : _settings.VirtualOutputType.Trim();
            if (outType.Equals("DS4", StringComparison.OrdinalIgnoreCase)) _comboVirtualOutputType.SelectedItem = "DS4";
            else _comboVirtualOutputType.SelectedItem = "X360";
        }

        // Installation is detected again on every load, so the checkbox follows the current system
        // state.
        _hidHideInstalled = Controllers.HidHideDetector.IsInstalled();

        // If HidHide is not available, ensure it stays disabled and falls back to AUTO targets.
        if (!_hidHideInstalled)
        {
            // This changes the settings object itself, not just the controls.
            _settings.EnableHidHide = false;
            try
            {
                _settings.SetHidHideTargetDeviceForOutputType("DS4", "AUTO");
                _settings.SetHidHideTargetDeviceForOutputType("X360", "AUTO");
                _settings.HidHideTargetDevice = "AUTO";
            }
            catch { _settings.HidHideTargetDevice = "AUTO"; }
        }

        _chkEnableHidHide.Enabled = _hidHideInstalled;
        // Checked only when HidHide is installed and the setting is on.
        _chkEnableHidHide.Checked = _hidHideInstalled && _settings.EnableHidHide;			// Per-output-type target mode
			// Blank per-output-type targets are filled with AUTO; a failure here is ignored.
			try
			{
				string ds4 = _settings.GetHidHideTargetDeviceForOutputType("DS4");
				string x360 = _settings.GetHidHideTargetDeviceForOutputType("X360");

				if (string.IsNullOrWhiteSpace(ds4)) _settings.SetHidHideTargetDeviceForOutputType("DS4", "AUTO");
				if (string.IsNullOrWhiteSpace(x360)) _settings.SetHidHideTargetDeviceForOutputType("X360", "AUTO");
			}
			catch { }

			// Backward-compatible display value
			if (string.IsNullOrWhiteSpace(_settings.HidHideTargetDevice))
			{
				// A null DS4 target also falls back to AUTO.
				_settings.HidHideTargetDevice = _settings.GetHidHideTargetDeviceForOutputType("DS4") ?? "AUTO";
			}

		RefreshHidHideTargetModeList(false);
        UpdateHidHideUiState();

        _chkInvertLVertical.Checked = _settings.InvertLeftStickVertical;
        _chkInvertLHorizontal.Checked = _settings.InvertLeftStickHorizontal;
        _chkInvertRVertical.Checked = _settings.InvertRightStickVertical;
        _chkInvertRHorizontal.Checked = _settings.InvertRightStickHorizontal;

        _chkKillMappedInputs.Checked = _settings.KillMappedInputs;
        _chkJapaneseImeConvertKeyReconversion.Checked = _settings.EnableJapaneseImeConvertKeyReconversion;
        _chkShowAllPressedStatesOnHud.Checked = _settings.ShowAllPressedStatesOnHud;
        _chkHideTurboStateOnHud.Checked = _settings.HideTurboStateOnHud;
        _chkBlockUnassignedInputs.Checked = _settings.BlockUnassignedInputsInLayers;

        _chkPassthroughNormal.Checked = _settings.PassthroughUnassignedInNormal;
        _chkPassthroughHyper.Checked = _settings.PassthroughUnassignedInHyper;
        _chkPassthroughUltra.Checked = _settings.PassthroughUnassignedInUltra;
        _chkPassthroughUltimate.Checked = _settings.PassthroughUnassignedInUltimate;
        _chkLinkModeButtonsToChallengerHud.Checked = _settings.LinkModeButtonsToChallengerHud;
        _chkLinkModeButtonTextToHudTextColors.Checked = _settings.LinkModeButtonTextToHudTextColors;

        UpdateAdvancedPassthroughVisibility();
        RefreshChallengerHudLinkUiState();

        _chkAnalogDiagnostics.Checked = _settings.EnableAnalogDiagnostics;
    }
    finally
    {
        _loading = false;
    }
}


/// <summary>
/// A right click clears the shortcut, a left click starts capture, and other buttons do nothing.
/// </summary>
private void TrayRestoreShortcutBox_MouseDown(object sender, MouseEventArgs e)
{
    try
    {
        if (e.Button == MouseButtons.Right)
        {
            // Capture ends before the text is set, so the text restore inside
            // EndTrayRestoreShortcutCapture cannot replace the unset word written below.
            EndTrayRestoreShortcutCapture();
            _settings.TrayRestoreShortcut = string.Empty;
            _txtTrayRestoreShortcut.Text = Strings.SettingsTrayRestoreShortcutUnset;
            _txtTrayRestoreShortcut.ForeColor = Color.Gainsboro;
            UpdateDirty();
            return;
        }

        if (e.Button != MouseButtons.Left)
            return;

        BeginTrayRestoreShortcutCapture();
    }
    catch { }
}

private void BeginTrayRestoreShortcutCapture()
{
    // A second call during a capture returns, so recorded tokens are not wiped mid-capture.
    if (_trayShortcutCapturing)
        return;

    _trayShortcutCapturing = true;
    // Every chord set is emptied and the last-input time starts now, so each capture begins with
    // no tokens and a fresh release timer.
    _trayLastControllerInput = string.Empty;
    _trayChordDown.Clear();
    _trayControllerDown.Clear();
    _trayChordAllSet.Clear();
    _trayChordAllOrder.Clear();
    _trayChordLastInputUtc = DateTime.UtcNow;

    // Remember current UI state so we can restore it if the user aborts without selecting any input.
    _trayShortcutPrevText = _txtTrayRestoreShortcut.Text ?? string.Empty;
    // Colours are saved so EndTrayRestoreShortcutCapture can put them back.
    _trayShortcutPrevForeColor = _txtTrayRestoreShortcut.ForeColor;
    _trayShortcutPrevBackColor = _txtTrayRestoreShortcut.BackColor;

    // Visual hint when capture is active (do not modify the actual text/value).
    try
    {
        // The waiting hint replaces only a blank or unset text; an existing shortcut stays visible
        // during capture.
        if (string.IsNullOrWhiteSpace(_txtTrayRestoreShortcut.Text) || string.Equals(_txtTrayRestoreShortcut.Text, Strings.SettingsTrayRestoreShortcutUnset, StringComparison.Ordinal))
        {
            _txtTrayRestoreShortcut.Text = Strings.SettingsTrayRestoreShortcutWaiting;
        }
    }
    catch { }
    _txtTrayRestoreShortcut.ForeColor = Color.AliceBlue;
    _txtTrayRestoreShortcut.BackColor = Color.FromArgb(55, 55, 55);
    try { _toolTip?.SetToolTip(_txtTrayRestoreShortcut, Strings.SettingsTrayRestoreShortcutWaiting); } catch { }
    // Pops the hint just below the box for 1800 ms.
    try { _toolTip?.Show(Strings.SettingsTrayRestoreShortcutWaiting, _txtTrayRestoreShortcut, 0, _txtTrayRestoreShortcut.Height, 1800); } catch { }

    // Keyboard: append keys as they are pressed (do NOT swallow the events; allow messages through).
    try
    {
        if (_trayShortcutKeyHook == null)
        {
            // An existing hook is reused; EndTrayRestoreShortcutCapture disposes and nulls it, so
            // the next capture creates a new one.
            _trayShortcutKeyHook = new GlobalKeyboardHook();
        }
        // Removing before adding keeps exactly one subscription even if the handler was already
        // attached.
        _trayShortcutKeyHook.KeyDown -= TrayShortcutKeyHook_KeyDown;
        _trayShortcutKeyHook.KeyDown += TrayShortcutKeyHook_KeyDown;
        _trayShortcutKeyHook.KeyUp -= TrayShortcutKeyHook_KeyUp;
        _trayShortcutKeyHook.KeyUp += TrayShortcutKeyHook_KeyUp;
    }
    catch { }

    // Mouse: capture any additional buttons (XButton1/2, etc.) while ignoring left/right.
    try
    {
        if (_trayShortcutMouseHook == null)
        {
            _trayShortcutMouseHook = new GlobalMouseHook();
        }
        _trayShortcutMouseHook.ButtonDown -= TrayShortcutMouseHook_ButtonDown;
        _trayShortcutMouseHook.ButtonDown += TrayShortcutMouseHook_ButtonDown;
        _trayShortcutMouseHook.ButtonUp -= TrayShortcutMouseHook_ButtonUp;
        _trayShortcutMouseHook.ButtonUp += TrayShortcutMouseHook_ButtonUp;
    }
    catch { }

    // Controller: poll the pressed physical inputs.
    try
    {
        if (_trayShortcutPollTimer == null)
        {
            _trayShortcutPollTimer = new System.Windows.Forms.Timer();
            // A 30 ms interval polls the controller about 33 times a second; the timer is created
            // once and reused, since ending a capture only stops it.
            _trayShortcutPollTimer.Interval = 30;
        }
        _trayShortcutPollTimer.Tick -= TrayShortcutPollTimer_Tick;
        _trayShortcutPollTimer.Tick += TrayShortcutPollTimer_Tick;
        _trayShortcutPollTimer.Start();
    }
    catch { }
}

private void EndTrayRestoreShortcutCapture()
{
    // Cleared first so hook or timer callbacks arriving during teardown return at once.
    _trayShortcutCapturing = false;
    try
    {
        _trayShortcutPollTimer?.Stop();
    }
    catch { }

    // Restore UI if capture ended without any recorded input.
    try
    {
        _txtTrayRestoreShortcut.ForeColor = _trayShortcutPrevForeColor;
        _txtTrayRestoreShortcut.BackColor = _trayShortcutPrevBackColor;
        // If the box still shows the waiting string, nothing replaced it during capture and the
        // earlier text comes back; any other text is left as is.
        if (string.Equals(_txtTrayRestoreShortcut.Text, Strings.SettingsTrayRestoreShortcutWaiting, StringComparison.Ordinal))
            _txtTrayRestoreShortcut.Text = _trayShortcutPrevText;
        try { _toolTip?.SetToolTip(_txtTrayRestoreShortcut, Strings.SettingsTrayRestoreShortcutHint); } catch { }
    }
    catch { }

    try
    {
        if (_trayShortcutKeyHook != null)
        {
            _trayShortcutKeyHook.KeyDown -= TrayShortcutKeyHook_KeyDown;
            _trayShortcutKeyHook.KeyUp -= TrayShortcutKeyHook_KeyUp;
            // Handlers are detached before disposal, and the field is nulled whether or not
            // disposal throws.
            _trayShortcutKeyHook.Dispose();
        }
    }
    catch { }
    _trayShortcutKeyHook = null;

    try
    {
        if (_trayShortcutMouseHook != null)
        {
            _trayShortcutMouseHook.ButtonDown -= TrayShortcutMouseHook_ButtonDown;
            _trayShortcutMouseHook.ButtonUp -= TrayShortcutMouseHook_ButtonUp;
            _trayShortcutMouseHook.Dispose();
        }
    }
    catch { }
    _trayShortcutMouseHook = null;
}

private void TrayShortcutKeyHook_KeyDown(object sender, GlobalKeyEventArgs e)
{
    // Do NOT swallow: other controls (menus/scrollbars/etc.) must receive the events.
    if (!_trayShortcutCapturing)
        return;

    // Masking with 0xFFFF keeps the key code and drops modifier flags, e.g. Control plus A becomes
    // A; the token is the enum name, such as "A" or "LControlKey".
    var key = (Keys)((int)e.KeyCode & 0xFFFF);
    if (key == Keys.None)
        return;

    AddTrayShortcutChordToken(key.ToString());
}

private void TrayShortcutKeyHook_KeyUp(object sender, GlobalKeyEventArgs e)
{
    if (!_trayShortcutCapturing)
        return;

    var key = (Keys)((int)e.KeyCode & 0xFFFF);
    if (key == Keys.None)
        return;
    // Releasing a key removes its token from the held set.
    RemoveTrayShortcutChordToken(key.ToString());
}

private void TrayShortcutMouseHook_ButtonDown(object sender, GlobalMouseEventArgs e)
{
    // Do NOT swallow: clicks/drag interactions must behave normally.
    if (!_trayShortcutCapturing)
        return;

    // Ignore Left/Right; only extra mouse buttons are recorded.
    if (e.ButtonKey == Keys.LButton || e.ButtonKey == Keys.RButton)
        return;

    AddTrayShortcutChordToken(e.ButtonKey.ToString());
}

private void TrayShortcutMouseHook_ButtonUp(object sender, GlobalMouseEventArgs e)
{
    if (!_trayShortcutCapturing)
        return;

    if (e.ButtonKey == Keys.LButton || e.ButtonKey == Keys.RButton)
        return;

    RemoveTrayShortcutChordToken(e.ButtonKey.ToString());
}

/// <summary>
/// In snapshot mode each tick compares the pressed set with the held set: e.g. ["A","B"] then ["B"]
/// adds A and B, then removes A.
/// </summary>
private void TrayShortcutPollTimer_Tick(object sender, EventArgs e)
{
    if (!_trayShortcutCapturing)
        return;

    try
    {
        if (_getPressedControllerSnapshot != null)
        {
            // Snapshot-driven chord building.
            var now = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            IReadOnlyList<string> snap = null;
            // A throwing snapshot is treated like an empty one, which releases every held
            // controller token.
            try { snap = _getPressedControllerSnapshot(); } catch { snap = null; }
            if (snap != null)
            {
                foreach (var sRaw in snap)
                {
                    var s = (sRaw ?? string.Empty).Trim();
                    // Blank names and the left/right mouse buttons are skipped; names compare
                    // case-insensitively.
                    if (string.IsNullOrWhiteSpace(s) || s.Equals("LButton", StringComparison.OrdinalIgnoreCase) || s.Equals("RButton", StringComparison.OrdinalIgnoreCase))
                        continue;
                    now.Add(s);
                }
            }

            foreach (var tok in now)
            {
                // Only names newly pressed since the previous tick become tokens.
                if (_trayControllerDown.Add(tok))
                {
                    AddTrayShortcutChordToken(tok);
                }
            }

            // Release (while still capturing): remove tokens not present anymore.
            if (_trayControllerDown.Count > 0)
            {
                // The list is built first because _trayControllerDown is changed inside the loop.
                var released = _trayControllerDown.Where(t => !now.Contains(t)).ToList();
                foreach (var rk in released)
                {
                    _trayControllerDown.Remove(rk);
                    RemoveTrayShortcutChordToken(rk);
                }
            }

            // Snapshot mode returns here, so the time-based finalize step below runs only in the
            // fallback mode.
            return;
        }

        // Fallback: transition-driven.
        string raw = _getLastPhysicalControllerInput?.Invoke();
        var label = (raw ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(label))
        {
            if (!label.Equals(_trayLastControllerInput, StringComparison.OrdinalIgnoreCase))
            {
                _trayLastControllerInput = label;
                if (!label.Equals("LButton", StringComparison.OrdinalIgnoreCase) && !label.Equals("RButton", StringComparison.OrdinalIgnoreCase))
                {
                    AddTrayShortcutChordToken(label);
                    // The fallback never reports a release, so the token is not kept as held.
                    _trayChordDown.Remove(label);
                }
            }
        }

        // Time-based release detection:
        if (_trayChordAllOrder.Count > 0)
        {
            // The chord is finalized once at least one token is recorded, nothing is held, and
            // more than 350 ms have passed since _trayChordLastInputUtc.
            if ((DateTime.UtcNow - _trayChordLastInputUtc).TotalMilliseconds > 350 && _trayChordDown.Count == 0)
                FinalizeTrayRestoreShortcutChord();
        }
    }
    catch { }
}    }
}
