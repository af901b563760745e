/*
 * Captures a tray-restore shortcut from key and mouse tokens, tracks whether the working settings
 * differ from the last committed ones, and handles cancel, accept and language import for the
 * settings window. CaptureBaseline copies committed values from disk into the _base* fields.
 * IsDirty compares _settings against those fields, and UpdateDirty turns the result into an
 * autosave or a cleared autosave, then notifies the main form. DiscardChanges writes the _base*
 * fields back into _settings, applies them and refreshes the controls. Shortcut capture builds a
 * chord while tokens are held and stores it once every tracked token has been released.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Text.Json;
using BrivaNix.AppSettings;
using Microsoft.Win32;
using BrivaNix.Localization;

namespace BrivaNix
{
    internal sealed partial class SettingsForm : Form
    {
        // ----------------------------
        // Tray restore shortcut capture (keyboard + mouse)
        // ----------------------------
        private void AddTrayShortcutChordToken(string raw)
        {
            // A null token becomes empty and is trimmed, so null, empty and whitespace-only tokens
            // are all ignored.
            var t = (raw ?? string.Empty).Trim();
            if (t.Length == 0) return;

            // Left and right mouse buttons are never recorded, so they cannot join the chord or
            // keep it open.
            if (t.Equals("LButton", StringComparison.OrdinalIgnoreCase) ||
                t.Equals("RButton", StringComparison.OrdinalIgnoreCase))
                return;

            // Every press stamps the time of the latest capture input, even when the token is
            // already down.
            _trayChordLastInputUtc = DateTime.UtcNow;

            // _trayChordDown holds what is held right now. _trayChordAllSet and _trayChordAllOrder
            // collect every token pressed during this capture, in order of first press.
            // HashSet.Add returns false for repeats, so pressing Ctrl, Alt, releasing Alt and
            // pressing Alt again still gives Ctrl, Alt.
            _trayChordDown.Add(t);
            if (_trayChordAllSet.Add(t))
                _trayChordAllOrder.Add(t);

            // The preview shows the accumulated chord, not only the keys held at this moment.
            UpdateTrayRestoreShortcutPreview();
        }

        private void RemoveTrayShortcutChordToken(string raw)
        {
            // Same null and whitespace handling as on press. Mouse buttons are not filtered here,
            // but removing a token that was never added leaves the down-set unchanged.
            var t = (raw ?? string.Empty).Trim();
            if (t.Length == 0) return;

            // Releases also count as input for the last-input timestamp.
            _trayChordLastInputUtc = DateTime.UtcNow;

            // The token leaves only the held set. _trayChordAllOrder keeps it, so released keys
            // stay part of the chord being built.
            _trayChordDown.Remove(t);
            // The preview is refreshed before any finalize, so the full chord is shown right up to
            // the moment it is stored.
            UpdateTrayRestoreShortcutPreview();

            // Save the final combo when all keys/buttons are released.
            if (_trayChordDown.Count == 0 && _trayChordAllOrder.Count > 0)
                FinalizeTrayRestoreShortcutChord();
        }

        /// <summary>
        /// The preview is shown only while capture is active and at least one token was recorded.
        /// Any exception from the text box is swallowed.
        /// </summary>
        private void UpdateTrayRestoreShortcutPreview()
        {
            try
            {
                if (!_trayShortcutCapturing) return;
                if (_trayChordAllOrder.Count == 0) return;

                // Tokens are joined in press order. For example, pressing Control, then Alt, then
                // K shows "Control+Alt+K".
                _txtTrayRestoreShortcut.Text = string.Join("+", _trayChordAllOrder);
            }
            catch { }
        }

        /// <summary>
        /// Builds the stored form of a chord. It trims each part, drops empty parts and mouse
        /// buttons, removes case-insensitive duplicates while keeping the first spelling, then
        /// sorts. For example, ["Shift", "ctrl", "Shift", "LButton"] becomes ["Shift", "ctrl"],
        /// which sorts to "ctrl+Shift".
        /// </summary>
        private static string NormalizeShortcutChordForStorage(System.Collections.Generic.IEnumerable<string> parts)
        {
            // Remove mouse buttons (Windows modifier chords cannot fire on LBUTTON/RBUTTON) and dedupe.
            var list = parts
                .Select(x => (x ?? string.Empty).Trim())
                .Where(x => x.Length > 0)
                .Where(x =>
                    !x.Equals("LButton", StringComparison.OrdinalIgnoreCase) &&
                    !x.Equals("RButton", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Sorting makes the stored string independent of press order. IsDirty compares
            // TrayRestoreShortcut ordinally, so the same chord pressed in another order would
            // otherwise count as a change.
            list.Sort(StringComparer.OrdinalIgnoreCase);

            // An empty result means nothing storable was pressed. Callers treat that as "keep the
            // old value", not as "clear".
            return list.Count == 0 ? string.Empty : string.Join("+", list);
        }

        /// <summary>
        /// Turns the accumulated chord into a stored value. On every path, including an exception,
        /// capture ends: directly here, or inside SetTrayRestoreShortcutValue.
        /// </summary>
        private void FinalizeTrayRestoreShortcutChord()
        {
            try
            {
                // The whole press history is used, not the held set, which is empty by the time
                // this runs from a release.
                var normalized = NormalizeShortcutChordForStorage(_trayChordAllOrder);

                // A mouse-only chord normalizes to empty. In that case capture ends and the
                // previous assignment stays.
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    // Invalid combo (e.g. mouse-only). Do NOT clear an existing assignment.
                    EndTrayRestoreShortcutCapture();
                    return;
                }

                // Stores the value, ends capture and runs the dirty and autosave update.
                SetTrayRestoreShortcutValue(normalized);
            }
            catch
            {
                // The fallback end-capture has its own catch, so a second failure cannot escape
                // the method.
                try { EndTrayRestoreShortcutCapture(); } catch { }
            }
        }

        /// <summary>
        /// Writes a shortcut (or clears it when blank) into _settings, shows it or the localized
        /// "unset" text in the box, and then recomputes the dirty state. Exceptions are swallowed.
        /// </summary>
        private void SetTrayRestoreShortcutValue(string raw)
        {
            try
            {
                // Capture is ended before the value and text are written.
                EndTrayRestoreShortcutCapture();

                // Blank input is stored as an empty string, never as null, and real values are
                // trimmed.
                _settings.TrayRestoreShortcut = string.IsNullOrWhiteSpace(raw) ? string.Empty : raw.Trim();

                // The text color is set explicitly on each assignment, whether or not a shortcut
                // is stored.
                _txtTrayRestoreShortcut.ForeColor = Color.Gainsboro;
                _txtTrayRestoreShortcut.Text =
                    string.IsNullOrWhiteSpace(_settings.TrayRestoreShortcut)
                        ? Strings.SettingsTrayRestoreShortcutUnset
                        : _settings.TrayRestoreShortcut;

                // UpdateDirty autosaves or clears the autosave and pushes the change to the main
                // form.
                UpdateDirty();
            }
            catch { }
        }

        /// <summary>
        /// Reads the flag from _settings, so call it after BlockUnassignedInputsInLayers changes.
        /// </summary>
        private void UpdateAdvancedPassthroughVisibility()
        {
            // Only shown while unassigned inputs are not blocked.
            bool visible = !_settings.BlockUnassignedInputsInLayers;
            // The panel is visible exactly when unassigned inputs are not blocked.
            _panelAdvancedPassthrough.Visible = visible;
        }

        // Normalizes a language "code" for comparison (trimmed; empty when unset).
        private static string NormalizeLanguageCodeForComparison(string code)
        {
            // Null, empty and whitespace all map to "". Otherwise the code is only trimmed, and
            // case is kept. For example, " ja " becomes "ja".
            if (string.IsNullOrWhiteSpace(code))
                return string.Empty;

            return code.Trim();
        }

        /// <summary>
        /// Decides which language counts as current. A non-blank LanguageCode in _settings wins,
        /// then the combobox selection, then LanguageManager.CurrentCode. If anything throws, it
        /// falls back to the settings code, which may be "". IsDirty compares the result to the
        /// baseline case-insensitively.
        /// </summary>
        private string GetEffectiveCurrentLanguageCodeForComparison()
        {
            // User preference wins (stored in user settings).
            try
            {
                if (!string.IsNullOrWhiteSpace(_settings.LanguageCode))
                    return NormalizeLanguageCodeForComparison(_settings.LanguageCode);

                // Fall back to the selected combobox item (if present).
                if (_comboLanguage.SelectedItem is LanguageInfo li && !string.IsNullOrWhiteSpace(li.Code))
                    return NormalizeLanguageCodeForComparison(li.Code);

                // Last resort: language manager current code.
                return NormalizeLanguageCodeForComparison(LanguageManager.CurrentCode);
            }
            catch
            {
                // In the failure path an unset preference yields "" rather than the running
                // language.
                return NormalizeLanguageCodeForComparison(_settings.LanguageCode);
            }
        }


        /// <summary>
        /// Fills every _base* field from the committed settings, or from the working settings if
        /// loading fails. Both branches must stay field-for-field in step with each other, with
        /// IsDirty and with DiscardChanges. A setting added to only some of them would not be
        /// compared, or not reverted.
        /// </summary>
        private void CaptureBaseline()
        {
            // Important:
            //  - The comparison baseline is the *committed/last-saved* state.
            //  - We read from disk instead of trusting this form instance, because the main UI may update committed settings
            //    while this settings form stays open. In that case, re-sync must compare against committed (not UI-working) values.
            try
            {
                // If loading the committed settings throws, the catch branch runs and takes the
                // baseline from _settings instead.
                var committed = MainSettingsManager.Load();

                // The raw code is kept so that DiscardChanges can restore an "unset" (empty)
                // preference exactly.
                _baseLanguageCodeRaw = committed.LanguageCode ?? "";
                // When no language is committed, the baseline is the language currently running.
                // This matches IsDirty's fallback, so an unset preference is not reported as a
                // change.
                _baseLanguageCode = string.IsNullOrWhiteSpace(_baseLanguageCodeRaw)
                    ? NormalizeLanguageCodeForComparison(LanguageManager.CurrentCode)
                    : NormalizeLanguageCodeForComparison(_baseLanguageCodeRaw);

                _baseMinimizeToTray = committed.MinimizeToTray;
                _baseStartInTray = committed.StartInTray;
                _baseTrayRestoreShortcut = committed.TrayRestoreShortcut ?? "";
                _baseRunAtStartup = committed.RunAtStartup;

                // Audio output route.
                _baseAudioPlaybackBackend = UscAudioOutputHelper.NormalizeBackend(committed.AudioPlaybackBackend);
                // Audio values are normalized here, and IsDirty normalizes the working values the
                // same way. Two spellings of the same backend, device or volume therefore compare
                // equal.
                _baseAudioOutputDeviceKey = UscAudioOutputHelper.NormalizeOutputDeviceKey(committed.AudioOutputDeviceKey);
                _baseAudioMasterVolumePercent = UscAudioOutputHelper.NormalizeMasterVolumePercent(committed.AudioMasterVolumePercent);

                _baseEnableXInput = committed.EnableXInput;
                _baseEnableHid = committed.EnableHid;
                _baseEnableVirtualX360Output = committed.EnableVirtualX360Output;
                // A blank committed output type defaults to "DS4" in the baseline.
                _baseVirtualOutputType = string.IsNullOrWhiteSpace(committed.VirtualOutputType) ? "DS4" : committed.VirtualOutputType;
                _baseEnableHidHide = committed.EnableHidHide;

                // Targets are kept per output type. The single _baseHidHideTarget copies the DS4
                // value and is used only as DiscardChanges' fallback.
                _baseHidHideTargetDS4 = committed.GetHidHideTargetDeviceForOutputType("DS4");
                _baseHidHideTargetX360 = committed.GetHidHideTargetDeviceForOutputType("X360");
                _baseHidHideTarget = _baseHidHideTargetDS4;

                _baseDisableAccessibilityShortcuts = committed.DisableAccessibilityShortcuts;

                _baseInvertLVertical = committed.InvertLeftStickVertical;
                _baseInvertLHorizontal = committed.InvertLeftStickHorizontal;
                _baseInvertRVertical = committed.InvertRightStickVertical;
                _baseInvertRHorizontal = committed.InvertRightStickHorizontal;

                _baseKillMappedInputs = committed.KillMappedInputs;
                _baseEnableJapaneseImeConvertKeyReconversion = committed.EnableJapaneseImeConvertKeyReconversion;
_baseShowAllPressedStatesOnHud = committed.ShowAllPressedStatesOnHud;
                _baseHideTurboStateOnHud = committed.HideTurboStateOnHud;

                _baseBlockUnassignedInputs = committed.BlockUnassignedInputsInLayers;
                _basePassthroughNormal = committed.PassthroughUnassignedInNormal;
                _basePassthroughHyper = committed.PassthroughUnassignedInHyper;
                _basePassthroughUltra = committed.PassthroughUnassignedInUltra;
                _basePassthroughUltimate = committed.PassthroughUnassignedInUltimate;


                _baseLinkModeButtonsToChallengerHud = committed.LinkModeButtonsToChallengerHud;
                _baseLinkModeButtonTextToHudTextColors = committed.LinkModeButtonTextToHudTextColors;

                _baseEnableAnalogDiagnostics = committed.EnableAnalogDiagnostics;

                // UI theme working snapshot (round-trip comparable; see MainUiThemeWorkingSnapshot).
                _baseMainUiTheme = MainUiThemeWorkingSnapshot.Capture(committed);

                // Translation settings are baselined from the same source as everything else.
                CaptureTranslationBaseline(committed);
            }
            catch
            {
                // If the committed settings file cannot be read, fall back to the current working settings.
                _baseLanguageCodeRaw = _settings.LanguageCode ?? "";
                // Without a readable committed file, the working values themselves become the
                // baseline, so only later edits count against them.
                _baseLanguageCode = string.IsNullOrWhiteSpace(_baseLanguageCodeRaw)
                    ? GetEffectiveCurrentLanguageCodeForComparison()
                    : NormalizeLanguageCodeForComparison(_baseLanguageCodeRaw);

                _baseMinimizeToTray = _settings.MinimizeToTray;
                _baseStartInTray = _settings.StartInTray;
                _baseTrayRestoreShortcut = _settings.TrayRestoreShortcut ?? "";
                _baseRunAtStartup = _settings.RunAtStartup;

                _baseAudioPlaybackBackend = UscAudioOutputHelper.NormalizeBackend(_settings.AudioPlaybackBackend);
                _baseAudioOutputDeviceKey = UscAudioOutputHelper.NormalizeOutputDeviceKey(_settings.AudioOutputDeviceKey);
                _baseAudioMasterVolumePercent = UscAudioOutputHelper.NormalizeMasterVolumePercent(_settings.AudioMasterVolumePercent);

                _baseEnableXInput = _settings.EnableXInput;
                _baseEnableHid = _settings.EnableHid;
                _baseEnableVirtualX360Output = _settings.EnableVirtualX360Output;
                _baseVirtualOutputType = string.IsNullOrWhiteSpace(_settings.VirtualOutputType) ? "DS4" : _settings.VirtualOutputType;
                _baseEnableHidHide = _settings.EnableHidHide;

                _baseHidHideTargetDS4 = _settings.GetHidHideTargetDeviceForOutputType("DS4");
                _baseHidHideTargetX360 = _settings.GetHidHideTargetDeviceForOutputType("X360");
                _baseHidHideTarget = _baseHidHideTargetDS4;

                _baseDisableAccessibilityShortcuts = _settings.DisableAccessibilityShortcuts;

                _baseInvertLVertical = _settings.InvertLeftStickVertical;
                _baseInvertLHorizontal = _settings.InvertLeftStickHorizontal;
                _baseInvertRVertical = _settings.InvertRightStickVertical;
                _baseInvertRHorizontal = _settings.InvertRightStickHorizontal;

                _baseKillMappedInputs = _settings.KillMappedInputs;
                _baseEnableJapaneseImeConvertKeyReconversion = _settings.EnableJapaneseImeConvertKeyReconversion;
_baseShowAllPressedStatesOnHud = _settings.ShowAllPressedStatesOnHud;
                _baseHideTurboStateOnHud = _settings.HideTurboStateOnHud;

                _baseBlockUnassignedInputs = _settings.BlockUnassignedInputsInLayers;
                _basePassthroughNormal = _settings.PassthroughUnassignedInNormal;
                _basePassthroughHyper = _settings.PassthroughUnassignedInHyper;
                _basePassthroughUltra = _settings.PassthroughUnassignedInUltra;
                _basePassthroughUltimate = _settings.PassthroughUnassignedInUltimate;


                _baseLinkModeButtonsToChallengerHud = _settings.LinkModeButtonsToChallengerHud;
                _baseLinkModeButtonTextToHudTextColors = _settings.LinkModeButtonTextToHudTextColors;

                _baseEnableAnalogDiagnostics = _settings.EnableAnalogDiagnostics;


                // UI theme working snapshot (round-trip comparable; see MainUiThemeWorkingSnapshot).
                _baseMainUiTheme = MainUiThemeWorkingSnapshot.Capture(_settings);

                CaptureTranslationBaseline(_settings);
            }
        }

        private bool IsDirty()
        {
            // Checks run in order and return on the first difference. The order only affects how
            // much work is done, not the result. Language is compared on its effective code,
            // case-insensitively.
            if (!string.Equals(GetEffectiveCurrentLanguageCodeForComparison(), _baseLanguageCode, StringComparison.OrdinalIgnoreCase)) return true;
            if (_settings.MinimizeToTray != _baseMinimizeToTray) return true;
            if (_settings.StartInTray != _baseStartInTray) return true;
            // The shortcut is compared case-sensitively, with null treated as empty on both sides.
            if (!string.Equals(_settings.TrayRestoreShortcut ?? "", _baseTrayRestoreShortcut ?? "", StringComparison.Ordinal)) return true;
            if (_settings.RunAtStartup != _baseRunAtStartup) return true;
            // The working values are normalized here because the baseline was stored already
            // normalized.
            if (!string.Equals(UscAudioOutputHelper.NormalizeBackend(_settings.AudioPlaybackBackend), _baseAudioPlaybackBackend, StringComparison.Ordinal)) return true;
            if (!string.Equals(UscAudioOutputHelper.NormalizeOutputDeviceKey(_settings.AudioOutputDeviceKey), _baseAudioOutputDeviceKey, StringComparison.Ordinal)) return true;
            if (UscAudioOutputHelper.NormalizeMasterVolumePercent(_settings.AudioMasterVolumePercent) != _baseAudioMasterVolumePercent) return true;
            if (_settings.EnableXInput != _baseEnableXInput) return true;
            if (_settings.EnableHid != _baseEnableHid) return true;
            if (_settings.EnableVirtualX360Output != _baseEnableVirtualX360Output) return true;
            // A null output type counts as "DS4", and the case of the type name is ignored.
            if (!string.Equals(_settings.VirtualOutputType ?? "DS4", _baseVirtualOutputType ?? "DS4", StringComparison.OrdinalIgnoreCase)) return true;
            if (_settings.EnableHidHide != _baseEnableHidHide) return true;
            // A null per-type target counts as "AUTO" on both sides, so unset and "AUTO" compare
            // equal.
            if (!string.Equals(_settings.GetHidHideTargetDeviceForOutputType("DS4") ?? "AUTO", _baseHidHideTargetDS4 ?? "AUTO", StringComparison.Ordinal)) return true;
            if (!string.Equals(_settings.GetHidHideTargetDeviceForOutputType("X360") ?? "AUTO", _baseHidHideTargetX360 ?? "AUTO", StringComparison.Ordinal)) return true;
            if (_settings.DisableAccessibilityShortcuts != _baseDisableAccessibilityShortcuts) return true;

            if (_settings.InvertLeftStickVertical != _baseInvertLVertical) return true;
            if (_settings.InvertLeftStickHorizontal != _baseInvertLHorizontal) return true;
            if (_settings.InvertRightStickVertical != _baseInvertRVertical) return true;
            if (_settings.InvertRightStickHorizontal != _baseInvertRHorizontal) return true;

            if (_settings.KillMappedInputs != _baseKillMappedInputs) return true;
            if (_settings.EnableJapaneseImeConvertKeyReconversion != _baseEnableJapaneseImeConvertKeyReconversion) return true;
            if (_settings.ShowAllPressedStatesOnHud != _baseShowAllPressedStatesOnHud) return true;
            if (_settings.HideTurboStateOnHud != _baseHideTurboStateOnHud) return true;

            if (_settings.BlockUnassignedInputsInLayers != _baseBlockUnassignedInputs) return true;
            if (_settings.PassthroughUnassignedInNormal != _basePassthroughNormal) return true;
            if (_settings.PassthroughUnassignedInHyper != _basePassthroughHyper) return true;
            if (_settings.PassthroughUnassignedInUltra != _basePassthroughUltra) return true;
            if (_settings.PassthroughUnassignedInUltimate != _basePassthroughUltimate) return true;

            if (_settings.LinkModeButtonsToChallengerHud != _baseLinkModeButtonsToChallengerHud) return true;

            if (_settings.LinkModeButtonTextToHudTextColors != _baseLinkModeButtonTextToHudTextColors) return true;

            if (_settings.EnableAnalogDiagnostics != _baseEnableAnalogDiagnostics) return true;

            // The theme snapshot decides theme equality itself, covering all theme values in one
            // call.
            if (!_baseMainUiTheme.Matches(_settings)) return true;

            // Translation settings have their own dirty check, paired with
            // CaptureTranslationBaseline.
            if (IsTranslationSettingsDirty()) return true;

            return false;
        }

        /// <summary>
        /// Recomputes the dirty state and acts on it. The Save button is enabled whatever the
        /// result. The working settings are autosaved while they differ from the baseline, and the
        /// autosave is cleared once they match. Finally the main form is told that the working
        /// state changed.
        /// </summary>
        private void UpdateDirty()
        {
            bool isDirty = IsDirty();
            _btnSave.Enabled = true;

            UpdateDirtyTitle();

            if (isDirty)
                MainSettingsManager.SaveAutoSave(_settings);
            else
                MainSettingsManager.ClearAutoSave();

            // Real-time updates: push to the main form as values change (no extra Save click needed).
            try
            {
                // The owner is preferred. If it is not a Form1, the first open Form1 is used. With
                // none found, the notify step is skipped.
                Form1? main = Owner as Form1
                              ?? Application.OpenForms.OfType<Form1>().FirstOrDefault();

                main?.NotifyMainSettingsWorkingStateChanged();
            }
            catch { }
        }

        /// <summary>
        /// Called by the main form after it commits settings to disk. Resets the cancel baseline so the
        /// settings window does not compare against stale pre-save values.
        /// </summary>
        public void SyncCommittedBaselineAfterMainSave()
        {
            try
            {
                // The baseline is re-read from disk first, and only then is the dirty state
                // recomputed. Working values that now equal the newly committed ones therefore
                // clear the autosave instead of re-saving it.
                CaptureBaseline();
                UpdateDirty();
                // A logging failure is ignored and cannot undo the sync.
                try { AuditLogger.Op("SettingsForm: synced committed baseline after main Save"); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Always returns true, so callers never stop for an unsaved-changes prompt.
        /// </summary>
        private bool ConfirmProceedWithUnsavedChanges()
        {
            // The settings form is a preview/cancel dialog only; never prompt about unsaved changes.
            return true;
        }


        /// <summary>
        /// A user-initiated close that did not go through AcceptAndClose reverts like Cancel.
        /// Closes for other reasons skip the revert. The close itself is never cancelled.
        /// </summary>
        private void SettingsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The settings form is a preview/cancel dialog only — same as Cancel. Never block close with
            // "Discard changes?" (slider vs JSON drift vs styles would otherwise trap the user).
            if (!_acceptedClose && e.CloseReason == CloseReason.UserClosing) DiscardChanges();
        }
        /// <summary>
        /// Applies the working settings and recomputes the dirty state, optionally with the system
        /// asterisk sound. It always returns true. Unlike AcceptAndClose, an exception from
        /// _applySettings is not caught here.
        /// </summary>
        private bool SaveChanges(bool showMessageOnSuccess)
        {
            _applySettings.Invoke();
            UpdateDirty();
            if (showMessageOnSuccess)
            {
                System.Media.SystemSounds.Asterisk.Play();
            }
            return true;
        }

        /// <summary>
        /// Applies the pending values, recomputes the dirty state and closes the window. Apply
        /// failures are ignored, so the window still closes.
        /// </summary>
        private void AcceptAndClose()
        {
            // Apply pending UI→memory in this window, then close.
            try
            {
                _applySettings.Invoke();
            }
            catch
            {
            }

            UpdateDirty();
            // This flag must be set before Close so that SettingsForm_FormClosing skips
            // DiscardChanges for this close.
            _acceptedClose = true;
            Close();
        }


        /// <summary>
        /// Reverts the working settings to the baseline captured by CaptureBaseline, switches the
        /// running language back and applies the result. It then refreshes the controls with
        /// _loading set, clears autosaves, reloads virtual slots from disk and recreates virtual
        /// output. Each _base* field written here needs a matching capture and dirty check.
        /// </summary>
        private void DiscardChanges()
        {
            // Cancel/close the settings form -> keep previous (saved) state and make sure
            // the main window uses it.
            _settings.LanguageCode = _baseLanguageCodeRaw;
            // The raw language code was restored just above, so an unset preference stays unset.
            _settings.MinimizeToTray = _baseMinimizeToTray;
            _settings.StartInTray = _baseStartInTray;
            _settings.TrayRestoreShortcut = _baseTrayRestoreShortcut ?? "";
            _settings.RunAtStartup = _baseRunAtStartup;

            // The audio values go back in their normalized form, as they were captured.
            _settings.AudioPlaybackBackend = _baseAudioPlaybackBackend;
            _settings.AudioOutputDeviceKey = _baseAudioOutputDeviceKey;
            _settings.AudioMasterVolumePercent = _baseAudioMasterVolumePercent;

            _settings.EnableXInput = _baseEnableXInput;
            _settings.EnableHid = _baseEnableHid;
            _settings.EnableVirtualX360Output = _baseEnableVirtualX360Output;
            // A blank baseline type is written back as "DS4".
            _settings.VirtualOutputType = string.IsNullOrWhiteSpace(_baseVirtualOutputType) ? "DS4" : _baseVirtualOutputType;
            _settings.EnableHidHide = _baseEnableHidHide;
            // Per-type targets are restored first. The single HidHideTargetDevice is then set to
            // the DS4 value, matching how CaptureBaseline chose _baseHidHideTarget.
            try
            {
                _settings.SetHidHideTargetDeviceForOutputType("DS4", _baseHidHideTargetDS4);
                _settings.SetHidHideTargetDeviceForOutputType("X360", _baseHidHideTargetX360);
                _settings.HidHideTargetDevice = _baseHidHideTargetDS4;
            }
            catch
            {
                // If setting per-type targets throws, at least the single target gets its baseline
                // value.
                _settings.HidHideTargetDevice = _baseHidHideTarget;
            }
            _settings.DisableAccessibilityShortcuts = _baseDisableAccessibilityShortcuts;

            _settings.InvertLeftStickVertical = _baseInvertLVertical;
            _settings.InvertLeftStickHorizontal = _baseInvertLHorizontal;
            _settings.InvertRightStickVertical = _baseInvertRVertical;
            _settings.InvertRightStickHorizontal = _baseInvertRHorizontal;

            _settings.KillMappedInputs = _baseKillMappedInputs;
            _settings.EnableJapaneseImeConvertKeyReconversion = _baseEnableJapaneseImeConvertKeyReconversion;
            _settings.ShowAllPressedStatesOnHud = _baseShowAllPressedStatesOnHud;
            _settings.HideTurboStateOnHud = _baseHideTurboStateOnHud;

            _settings.BlockUnassignedInputsInLayers = _baseBlockUnassignedInputs;
            _settings.PassthroughUnassignedInNormal = _basePassthroughNormal;
            _settings.PassthroughUnassignedInHyper = _basePassthroughHyper;
            _settings.PassthroughUnassignedInUltra = _basePassthroughUltra;
            _settings.PassthroughUnassignedInUltimate = _basePassthroughUltimate;

            _settings.LinkModeButtonsToChallengerHud = _baseLinkModeButtonsToChallengerHud;

            _settings.LinkModeButtonTextToHudTextColors = _baseLinkModeButtonTextToHudTextColors;

            _settings.EnableAnalogDiagnostics = _baseEnableAnalogDiagnostics;


            // Theme and translation settings are restored by their own snapshot and baseline
            // helpers.
            _baseMainUiTheme.Restore(_settings);

            RestoreTranslationBaseline();

            // revert runtime language instantly (in case user switched and then canceled)
            try { LanguageManager.ChangeLanguage(_baseLanguageCode); } catch { }

            // reflect into UI memory + push to main by committing the saved state back
            _applySettings.Invoke();

            // also update visible controls to match reverted state
            _loading = true;
            try
            {
                // The item is matched by exact, case-sensitive Code. When the restored code is
                // empty or not listed, the selection is left as it is.
                if (_comboLanguage.Items.OfType<LanguageInfo>().FirstOrDefault(x => x.Code == _settings.LanguageCode) is LanguageInfo li)
                    _comboLanguage.SelectedItem = li;

                _chkMinimizeToTray.Checked = _settings.MinimizeToTray;
                _chkStartInTray.Checked = _settings.StartInTray;
                _txtTrayRestoreShortcut.Text = string.IsNullOrWhiteSpace(_settings.TrayRestoreShortcut) ? Strings.SettingsTrayRestoreShortcutUnset : _settings.TrayRestoreShortcut;
                _chkRunAtStartup.Checked = _settings.RunAtStartup;
                // The audio summary is rebuilt from the reverted _settings, not from baseline
                // fields.
                RefreshAudioOutputSummary();
                _chkEnableXInput.Checked = _settings.EnableXInput;
                _chkEnableHid.Checked = _settings.EnableHid;

                // Backend type (DS4 / Xbox 360)
                var bt = string.IsNullOrWhiteSpace(_settings.VirtualOutputType) ? "DS4" : _settings.VirtualOutputType.Trim();
                // Any type other than DS4 (case-insensitive) is shown as "X360".
                _comboVirtualOutputType.SelectedItem = bt.Equals("DS4", StringComparison.OrdinalIgnoreCase) ? "DS4" : "X360";

                // Without HidHide installed, the checkbox is disabled and unchecked.
                // _settings.EnableHidHide itself is not changed here.
                _chkEnableHidHide.Enabled = _hidHideInstalled;
                _chkEnableHidHide.Checked = _hidHideInstalled && _settings.EnableHidHide;
                // Blank per-type targets are filled with "AUTO" in _settings before the target
                // list is rebuilt. Errors here are ignored.
                try
                {
                    var ds4 = _settings.GetHidHideTargetDeviceForOutputType("DS4");
                    var x360 = _settings.GetHidHideTargetDeviceForOutputType("X360");
                    if (string.IsNullOrWhiteSpace(ds4)) _settings.SetHidHideTargetDeviceForOutputType("DS4", "AUTO");
                    if (string.IsNullOrWhiteSpace(x360)) _settings.SetHidHideTargetDeviceForOutputType("X360", "AUTO");
                }
                catch { }
                // The single target is filled from the DS4 target, or "AUTO", when it is blank.
                if (string.IsNullOrWhiteSpace(_settings.HidHideTargetDevice))
                    _settings.HidHideTargetDevice = _settings.GetHidHideTargetDeviceForOutputType("DS4") ?? "AUTO";

                // The target list and HidHide control states are rebuilt after the targets are
                // normalized above.
                RefreshHidHideTargetModeList(false);
                UpdateHidHideUiState();

                _chkDisableAccessibilityShortcuts.Checked = _settings.DisableAccessibilityShortcuts;
                _chkAnalogDiagnostics.Checked = _settings.EnableAnalogDiagnostics;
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

                // Visibility and HUD-link state are recomputed from the checkboxes' restored
                // values.
                UpdateAdvancedPassthroughVisibility();
                RefreshChallengerHudLinkUiState();
            }
            finally
            {
                // The finally resets _loading even if a control update throws.
                _loading = false;
            }

            // These refreshes run after _loading is cleared.
            UpdateUiThemeButtonText();
            UpdateJapaneseImeConvertKeyReconversionUi();

            RefreshTranslationSettingsControls();

            // UpdateDirty may autosave if something still differs. The ClearAutoSave right after
            // it removes that autosave, so a cancel always ends with no autosave.
            UpdateDirty();
            MainSettingsManager.ClearAutoSave();

            // Normal cancel discards everything the user changed inside this settings window.
            // Keep virtual controller editor state aligned with the last committed JSON state too.
            try
            {
                // The working virtual slots are replaced by those on disk and their autosave is
                // cleared. Failures are ignored.
                MainSettingsManager.SetVirtualSlotsWorking(MainSettingsManager.LoadVirtualSlots());
                MainSettingsManager.ClearVirtualSlotsAutoSave();
            }
            catch { }

            // New working baseline (including virtual slots) becomes the committed state immediately

            try { _applySettings(); } catch { }

            // The recreate callback may be null, and any exception from it is ignored.
            try { _recreateVirtualFromEnabledSlots?.Invoke(); } catch { }
        }

        // ----------------------------
        // Language import (validates format + refreshes list)
        // ----------------------------
        private void ImportLanguage()
        {
            // Single-file picker for JSON language files, with an all-files option.
            using var ofd = new OpenFileDialog
            {
                Filter = "JSON (*.json)|*.json|All files (*.*)|*.*",
                Title = Strings.SettingsImportLanguage,
                Multiselect = false
            };

            // Cancelling the dialog leaves everything unchanged.
            if (ofd.ShowDialog(this) != DialogResult.OK)
                return;

            try
            {
                // A file that cannot be read or parsed throws, and the catch shows the exception
                // message.
                var raw = File.ReadAllText(ofd.FileName);
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;

                // A quick format check comes before handing the file over. _meta must be an object
                // with format equal to "hsc-lang-v1". If _meta is not an object, or format is not
                // a string, the JsonElement calls throw and the catch shows the message.
                if (!root.TryGetProperty("_meta", out var meta) ||
                    !meta.TryGetProperty("format", out var fmt) ||
                    fmt.GetString() != "hsc-lang-v1")
                {
                    MessageBox.Show(this, Strings.InvalidLanguageFile, Strings.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // A missing, null or blank _meta.code is rejected. The code is needed to select
                // the language after import.
                string code = meta.TryGetProperty("code", out var c) ? (c.GetString() ?? "") : "";
                if (string.IsNullOrWhiteSpace(code))
                {
                    MessageBox.Show(this, Strings.InvalidLanguageFile, Strings.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Let LanguageManager validate + persist the language file
                if (!LanguageManager.ImportLanguageFile(ofd.FileName, out string? errMsg))
                {
                    // A failed import shows the manager's message when it gives one, otherwise the
                    // generic invalid-file text.
                    MessageBox.Show(this, errMsg ?? Strings.InvalidLanguageFile, Strings.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                else if (!string.IsNullOrWhiteSpace(errMsg))
                {
                    // Imported, but with a warning
                    MessageBox.Show(this, errMsg, Strings.SettingsTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // Refresh list & select imported language
                RefreshLanguageList();

                // The imported language is found case-insensitively in the refreshed list. If it
                // is absent, nothing is selected and the settings stay unchanged.
                if (_comboLanguage.Items.OfType<LanguageInfo>()
                    .FirstOrDefault(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase)) is LanguageInfo li)
                {
                    // The selection is made under _loading, and then the settings are changed
                    // explicitly below.
                    _loading = true;
                    try { _comboLanguage.SelectedItem = li; }
                    finally { _loading = false; }

                    // The new code is stored, made active at runtime, applied and marked for the
                    // dirty and autosave update, in that order.
                    _settings.LanguageCode = code;
                    LanguageManager.ChangeLanguage(code);
                    _applySettings.Invoke();
                    UpdateDirty();
                }
            }
            catch (Exception ex)
            {
                // Any exception from reading, parsing or importing is shown to the user, and
                // nothing is selected.
                MessageBox.Show(this, ex.Message, Strings.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The short status says whether HidHide is installed. It is shown only while the HidHide
        /// checkbox is unchecked.
        /// </summary>
        private void UpdateHidHideStatusText()
        {
            string st = _hidHideInstalled ? Strings.SettingsStatusHidHideOkShort
                                          : Strings.SettingsStatusHidHideMissingShort;

            _lblHidHideStatus.Text = st;
            // LayoutHidHideLine may hide the label again when it does not fit.
            _lblHidHideStatus.Visible = !_chkEnableHidHide.Checked;
        }

        /// <summary>
        /// Sets the tooltips for the HidHide controls. Errors are swallowed.
        /// </summary>
        private void ApplyHidHideTooltips()
        {
            try
            {
                _toolTip.SetToolTip(_chkEnableHidHide, Strings.SettingsHidHideTooltip);

                // The status label shows the ViGEm DLL warning only when ViGEm is reported
                // available but not likely usable.
                var statusTip = _viGEmAvailable && !_viGEmLikelyUsable
                    ? Strings.SettingsViGEmDllMissingTooltip
                    : Strings.SettingsHidHideTooltip;

                _toolTip.SetToolTip(_lblHidHideStatus, statusTip);
                _toolTip.SetToolTip(_lnkHidHideInstall, Strings.SettingsInputKillGuideTooltip);
                _toolTip.SetToolTip(_comboHidHideTarget, Strings.SettingsHidHideTargetTooltip);
                _toolTip.SetToolTip(_btnHidHideTargetReset, Strings.SettingsHidHideTargetResetButtonTooltip);
                _toolTip.SetToolTip(_btnHidHideTargetSettings, Strings.SettingsHidHideTargetTooltip);
                _toolTip.SetToolTip(_lblHidHideTargetSummary, Strings.SettingsHidHideTargetSummaryTooltip);
            }
            catch { }
        }

        /// <summary>
        /// Places the setup link flush right and, if there is room, the status label left of it.
        /// For example, with width 400 the right edge is 386. A link width of 100 puts the link at
        /// 286. With the checkbox's right side at 150, the status must start at 158 or later. A
        /// status width of 80 wants x=198, and 198+80=278 fits. A status width of 130 is pushed to
        /// 158, and 288 passes 278, so the label is hidden.
        /// </summary>
        private void LayoutHidHideLine()
        {
            try
            {
                int marginX = 14;
                int gap = 8;

                _lnkHidHideInstall.AutoSize = true;
                _lblHidHideStatus.AutoSize = true;

                int rightEdge = _grpControllers.ClientSize.Width - marginX;

                // Keep the setup link hard-right so it lines up perfectly with the Help button above it.
                int linkX = rightEdge - _lnkHidHideInstall.PreferredWidth;
                // The link never starts left of x=18, even in a very narrow group box.
                _lnkHidHideInstall.Location = new Point(Math.Max(18, linkX), _chkEnableHidHide.Top);

                // Status text sits next to the checkbox, but never blocks the right-side link.
                if (_lblHidHideStatus.Visible)
                {
                    int minStatusX = _chkEnableHidHide.Right + gap;
                    int wantStatusX = _lnkHidHideInstall.Left - gap - _lblHidHideStatus.PreferredWidth;
                    // The status follows the link but is never placed over the checkbox.
                    int statusX = Math.Max(minStatusX, wantStatusX);

                    if (statusX + _lblHidHideStatus.PreferredWidth > _lnkHidHideInstall.Left - gap)
                    {
                        // Too tight: status is optional, setup guide is important.
                        _lblHidHideStatus.Visible = false;
                    }
                    else
                    {
                        // The status is offset 2 pixels down from the checkbox top.
                        _lblHidHideStatus.Location = new Point(statusX, _chkEnableHidHide.Top + 2);
                    }
                }
            }
            catch { }
        }
    }
}
