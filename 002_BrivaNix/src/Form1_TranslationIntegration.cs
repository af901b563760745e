/*
 * Connects the form's input handling to the translation runtime. It creates and configures the
 * runtime on first use. It tracks three trigger flags: the logical key, the injected logical key
 * and the physical chord. A translation fires when those go from any-down to all-up. A release
 * marks a dispatch pending, and a further release while pending is queued and replayed once the
 * current one ends, so only one clipboard capture runs at a time. The capture injects left Ctrl
 * then C with the injected-input marker, polls the clipboard for a change and hands the text to
 * the runtime.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrivaNix.AppSettings;
using BrivaNix.Controllers;
using BrivaNix.Translation;

namespace BrivaNix;

public partial class Form1
{
    /// <summary>
    /// Builds a one-line trace of a mapping: mode, display text clipped to 120 characters (blank
    /// becomes "-"), turbo flag and turbo speed. Any exception yields "&lt;trace-failed&gt;", so
    /// tracing never throws into the caller.
    /// </summary>
    private string TraceSettingSummary(MappingSetting setting)
    {
        try
        {
            if (setting == null) return "<null>";
            string text = BuildMappingDisplayText(setting);
            if (string.IsNullOrWhiteSpace(text)) text = "-";

            return $"mode={setting.Mode} text={TraceClip(text, 120)} turbo={setting.Turbo} speed={setting.TurboSpeed}";
        }
        catch
        {
            return "<trace-failed>";
        }
    }

    /// <summary>
    /// Returns the current execution mode's name, or "Unknown" if reading it throws.
    /// </summary>
    private string TraceExecMode()
    {
        try
        {
            return GetExecutionMode().ToString();
        }
        catch
        {
            return "Unknown";
        }
    }

    /// <summary>
    /// Writes a trace line under the "Controller" category with the phase, binding and details; any
    /// failure is swallowed.
    /// </summary>
    private void TraceControllerFlow(string phase, ControllerBinding binding, string details)
    {
        try
        {
            TraceUsc("Controller", $"{phase} input={binding} {details}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Creates the runtime on the first call and returns that same instance afterwards. Once
    /// DisposeTranslationIntegration clears the field, the next call builds a fresh controller.
    /// </summary>
    internal TranslationRuntimeController GetTranslationRuntime()
    {
        return _translationRuntime ??= new TranslationRuntimeController(mainSettings, NotifyMainSettingsWorkingStateChanged);
    }

    private void InitializeTranslationIntegration()
    {
        try
        {
            // The section is created if absent and normalized before the runtime reads it, so
            // ApplySettings never sees a null translation section.
            mainSettings.Translation ??= new TranslationSettings();
            mainSettings.Translation.Normalize();
            TranslationRuntimeController runtime = GetTranslationRuntime();
            // The first apply rebuilds the language catalog but does not load a model; loading is
            // left to the background prime below, which only runs when translation is enabled.
            runtime.ApplySettings(rebuildLanguageCatalog: true, allowModelLoad: false);

            if (mainSettings.Translation.Enabled)
            {
                // The task is discarded on purpose; the wrapper catches and logs its own failures,
                // so nothing escapes unobserved.
                _ = PrimeTranslationRuntimeSafeAsync(runtime);
            }
        }
        catch (Exception ex)
        {
            // Logging is itself guarded, so a logger failure cannot escape form initialization.
            try { AppLogger.Error($"[Translation] initialization failed: {ex}"); } catch { }
        }
    }

    /// <summary>
    /// Awaits the runtime's prime and resumes on the captured context; on failure only the
    /// exception message is logged, as a warning.
    /// </summary>
    private static async Task PrimeTranslationRuntimeSafeAsync(TranslationRuntimeController runtime)
    {
        try
        {
            await runtime.PrimeEnabledRuntimeAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            try { AppLogger.Warn("[Translation] background prime failed: " + ex.Message); } catch { }
        }
    }

    private void DisposeTranslationIntegration()
    {
        try
        {
            // Dispose errors are ignored so that the trigger reset below always runs.
            _translationRuntime?.Dispose();
        }
        catch
        {
        }

        // With the field cleared, a later GetTranslationRuntime builds a new controller. Any open
        // physical-trigger capture is cancelled and all six trigger and dispatch flags are reset,
        // so no stale press or queued dispatch survives.
        _translationRuntime = null;
        CancelTranslationPhysicalTriggerCapture();
        _translationLogicalTriggerDown = false;
        _translationInjectedLogicalTriggerDown = false;
        _translationPhysicalTriggerDown = false;
        _translationTriggerArmed = false;
        _translationTriggerDispatchPending = false;
        _translationTriggerDispatchQueued = false;
    }

    /// <summary>
    /// Shows the settings dialog modally over owner. Each working-state change reported by the
    /// dialog reapplies settings without rebuilding the catalog, then runs the optional extra
    /// callback. An error while opening is shown in a message box instead of being thrown.
    /// </summary>
    internal void OpenTranslationSettings(IWin32Window owner, Action workingStateChanged = null)
    {
        try
        {
            using TranslationSettingsForm form = new TranslationSettingsForm(
                this,
                mainSettings,
                GetTranslationRuntime(),
                () =>
                {
                    MarkTranslationWorkingStateChanged(rebuildLanguageCatalog: false);
                    workingStateChanged?.Invoke();
                });

            form.ShowDialog(owner);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                owner,
                string.Format(Strings.TranslationSettingsOpenFailedFormat, ex.Message),
                Strings.TranslationSettingsTitle,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Normalizes the settings and reapplies them without loading a model. It then resyncs trigger
    /// state to the possibly new shortcut and notifies the main settings; any failure is silently
    /// ignored.
    /// </summary>
    internal void MarkTranslationWorkingStateChanged(bool rebuildLanguageCatalog)
    {
        try
        {
            mainSettings.Translation ??= new TranslationSettings();
            mainSettings.Translation.Normalize();
            GetTranslationRuntime().ApplySettings(rebuildLanguageCatalog, allowModelLoad: false);
            UpdateTranslationShortcutRuntime();
            NotifyMainSettingsWorkingStateChanged();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Lists F13 through F24 in order, skipping whichever is currently the hyper or ultra trigger
    /// key. For example, with hyper on F13 and no ultra key, the result has 11 entries, F14..F24.
    /// </summary>
    internal string[] GetAvailableTranslationLogicalKeys()
    {
        List<string> values = new List<string>(12);
        for (int i = 13; i <= 24; i++)
        {
            // Every name F13..F24 exists in Keys, so this guard only matters if parsing
            // unexpectedly fails.
            if (!Enum.TryParse($"F{i}", out Keys key))
            {
                continue;
            }

            if (hyperTriggerKey.HasValue && hyperTriggerKey.Value == key)
            {
                continue;
            }

            if (ultraTriggerKey.HasValue && ultraTriggerKey.Value == key)
            {
                continue;
            }

            values.Add(key.ToString());
        }

        return values.ToArray();
    }

    /// <summary>
    /// True only when raw parses to one of F13..F24 and that key is not taken by the hyper or ultra
    /// trigger.
    /// </summary>
    internal bool IsTranslationLogicalKeyAvailable(string raw)
    {
        if (!TryParseTranslationLogicalKey(raw, out Keys key))
        {
            return false;
        }

        if (hyperTriggerKey.HasValue && hyperTriggerKey.Value == key)
        {
            return false;
        }

        if (ultraTriggerKey.HasValue && ultraTriggerKey.Value == key)
        {
            return false;
        }

        return true;
    }

    private static bool TryParseTranslationLogicalKey(string raw, out Keys key)
    {
        key = Keys.None;
        // Null is treated as empty, whitespace is trimmed and case is ignored, so " f15 " parses
        // to Keys.F15.
        if (!Enum.TryParse((raw ?? string.Empty).Trim(), ignoreCase: true, out Keys parsed))
        {
            return false;
        }

        // Masking with 0xFFFF drops modifier flags, so "F15, Shift" still yields F15. Any key
        // outside F13..F24 is rejected.
        int normalized = (int)parsed & 0xFFFF;
        if (normalized < (int)Keys.F13 || normalized > (int)Keys.F24)
        {
            return false;
        }

        key = (Keys)(normalized);
        return true;
    }

    /// <summary>
    /// Applies the same checks as IsTranslationLogicalKeyAvailable to the saved shortcut and
    /// returns the parsed key. A shortcut that collides with a trigger key is reported as not
    /// configured.
    /// </summary>
    private bool TryGetConfiguredTranslationLogicalKey(out Keys key)
    {
        key = Keys.None;
        TranslationSettings? settings = mainSettings?.Translation;
        if (settings == null || !TryParseTranslationLogicalKey(settings.Shortcut, out Keys candidate))
        {
            return false;
        }

        if (hyperTriggerKey.HasValue && hyperTriggerKey.Value == candidate)
        {
            return false;
        }

        if (ultraTriggerKey.HasValue && ultraTriggerKey.Value == candidate)
        {
            return false;
        }

        key = candidate;
        return true;
    }

    /// <summary>
    /// Runs after the hyper or ultra trigger key changes. If the changed key now equals the
    /// translation shortcut, that trigger is cleared, its combo reset to index 0 and the user
    /// warned; then the form is marked dirty and the summary refreshed. The translation shortcut
    /// itself is left unchanged.
    /// </summary>
    private void ValidateTranslationLogicalTriggerReservation(bool changedIsHyper)
    {
        if (!TryParseTranslationLogicalKey(mainSettings?.Translation?.Shortcut, out Keys translationKey))
        {
            return;
        }

        // Only the trigger that just changed is compared; the other trigger is not checked here.
        Keys? changedTriggerKey = changedIsHyper ? hyperTriggerKey : ultraTriggerKey;
        if (!changedTriggerKey.HasValue || changedTriggerKey.Value != translationKey)
        {
            return;
        }

        if (changedIsHyper)
        {
            hyperTriggerKey = null;
            if (comboHyperKey != null)
            {
                // The suppress flag is true only while the index is reset, and finally clears it
                // even if the assignment throws.
                suppressTriggerKeyComboEvents = true;
                try { comboHyperKey.SelectedIndex = 0; } finally { suppressTriggerKeyComboEvents = false; }
            }
        }
        else
        {
            ultraTriggerKey = null;
            if (comboUltraKey != null)
            {
                suppressTriggerKeyComboEvents = true;
                try { comboUltraKey.SelectedIndex = 0; } finally { suppressTriggerKeyComboEvents = false; }
            }
        }

        MessageBox.Show(
            this,
            string.Format(Strings.TranslationTriggerConflictMessageFormat, translationKey),
            Strings.TriggerKeyConflictTitle,
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);

        MarkDirty();
        UpdateTriggerSummaryLabel();
    }

    /// <summary>
    /// Blank input shows the unset label; otherwise the trimmed chord goes through the shared
    /// key-capture formatter.
    /// </summary>
    internal string FormatTranslationPhysicalTrigger(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Strings.HyperPhysicalUnsetShort;
        }

        return FormatKeyCaptureDisplay(raw.Trim());
    }

    /// <summary>
    /// Starts capturing a physical trigger into captureBox. Any earlier capture is cancelled first
    /// and the box's original Tag saved for restoring. Physical and armed flags are cleared, and a
    /// KeyCaptureMeta seeded with the stored trigger goes into Tag before the shared capture
    /// starts. committed receives the normalized chord; ended runs on both commit and cancel.
    /// </summary>
    internal void BeginTranslationPhysicalTriggerCapture(TextBox captureBox, Action<string> committed, Action? ended = null)
    {
        CancelTranslationPhysicalTriggerCapture();

        _translationPhysicalCaptureTextBox = captureBox;
        _translationPhysicalCaptureCommitted = committed;
        _translationPhysicalCaptureEnded = ended;
        _translationPhysicalCaptureOriginalTag = captureBox.Tag;
        _translationPhysicalTriggerDown = false;
        _translationTriggerArmed = false;
        captureBox.Tag = new KeyCaptureMeta(true, true, true, false) { StoredKeyText = mainSettings?.Translation?.PhysicalTrigger ?? string.Empty };
        captureBox.ForeColor = Color.Gold;
        StartKeyTextCapture(captureBox);
        // A focus failure is ignored; the capture is already started.
        try { captureBox.Focus(); } catch { }
    }

    /// <summary>
    /// If the shared capture is still active on this box, the shared cancel-and-restore routine
    /// handles it and this method returns. Otherwise the callbacks are cleared and the box restored
    /// before ended runs last.
    /// </summary>
    internal void CancelTranslationPhysicalTriggerCapture()
    {
        TextBox? captureBox = _translationPhysicalCaptureTextBox;
        if (captureBox != null && ReferenceEquals(activeKeyCapture, captureBox))
        {
            CancelActiveKeyCaptureAndRestore();
            return;
        }

        // ended is read before the fields are cleared so it can still be invoked after the reset.
        Action? ended = _translationPhysicalCaptureEnded;
        _translationPhysicalCaptureTextBox = null;
        _translationPhysicalCaptureCommitted = null;
        _translationPhysicalCaptureEnded = null;

        // A disposed box is left alone; otherwise it gets back its original Tag, the normal color
        // and the saved trigger text.
        if (captureBox != null && !captureBox.IsDisposed)
        {
            captureBox.Tag = _translationPhysicalCaptureOriginalTag;
            captureBox.ForeColor = Color.Gainsboro;
            captureBox.Text = FormatTranslationPhysicalTrigger(mainSettings?.Translation?.PhysicalTrigger);
        }

        _translationPhysicalCaptureOriginalTag = null;
        ended?.Invoke();
    }

    /// <summary>
    /// Identity check: only the exact box registered by BeginTranslationPhysicalTriggerCapture
    /// counts as the target.
    /// </summary>
    private bool IsTranslationPhysicalTriggerCaptureTarget(TextBox? textBox)
    {
        return textBox != null && ReferenceEquals(_translationPhysicalCaptureTextBox, textBox);
    }

    /// <summary>
    /// Ends the capture for captureBox and delivers the chord. State is cleared and the box
    /// restored before any callback runs, so a callback that starts a new capture finds no leftover
    /// fields. Input that normalizes to nothing restores the saved text and only calls ended,
    /// skipping committed.
    /// </summary>
    private void CompleteTranslationPhysicalTriggerCapture(TextBox captureBox, string rawInput)
    {
        if (!IsTranslationPhysicalTriggerCaptureTarget(captureBox))
        {
            return;
        }

        Action<string>? committed = _translationPhysicalCaptureCommitted;
        Action? ended = _translationPhysicalCaptureEnded;
        _translationPhysicalCaptureTextBox = null;
        _translationPhysicalCaptureCommitted = null;
        _translationPhysicalCaptureEnded = null;
        captureBox.Tag = _translationPhysicalCaptureOriginalTag;
        _translationPhysicalCaptureOriginalTag = null;
        captureBox.ForeColor = Color.Gainsboro;

        string normalized = NormalizeTranslationPhysicalTriggerChord(rawInput);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            captureBox.Text = FormatTranslationPhysicalTrigger(mainSettings?.Translation?.PhysicalTrigger);
            ended?.Invoke();
            return;
        }

        committed?.Invoke(normalized);
        ended?.Invoke();
    }

    /// <summary>
    /// Splits a chord, normalizes each part and rejoins them with "+". Null input, or input with no
    /// usable part, gives an empty string.
    /// </summary>
    private static string NormalizeTranslationPhysicalTriggerChord(string raw)
    {
        string[] parts = NormalizeRuntimeInputParts(SplitChordParts(raw ?? string.Empty));
        return parts.Length == 0 ? string.Empty : string.Join("+", parts);
    }

    /// <summary>
    /// Turns a mapping's output into a chord string; null and turbo mappings are refused. Modifiers
    /// come first in the fixed order CTRL, SHIFT, ALT, WIN, then each output key's normalized name
    /// in the order returned. For example, Ctrl+Shift plus one key gives CTRL, SHIFT and that key's
    /// name as parts.
    /// </summary>
    private bool TryBuildTranslationMappedShortcut(MappingSetting setting, out string shortcut)
    {
        shortcut = string.Empty;
        if (setting == null || setting.Turbo)
        {
            return false;
        }

        if (!TryResolveOutputChord(
            setting,
            out List<Keys> keys,
            out bool shiftUsed,
            out bool ctrlUsed,
            out bool altUsed,
            out bool winUsed,
            out _))
        {
            return false;
        }

        List<string> parts = new List<string>();
        if (ctrlUsed) parts.Add("CTRL");
        if (shiftUsed) parts.Add("SHIFT");
        if (altUsed) parts.Add("ALT");
        if (winUsed) parts.Add("WIN");

        foreach (Keys key in keys)
        {
            string normalized = NormalizeRuntimeInputKey(key);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                parts.Add(normalized);
            }
        }

        // The joined string is normalized again so the result has the same form as a captured
        // chord; an empty result counts as failure.
        shortcut = NormalizeTranslationPhysicalTriggerChord(string.Join("+", parts));
        return !string.IsNullOrWhiteSpace(shortcut);
    }

    /// <summary>
    /// When a physical-trigger capture is active and the mapping yields a shortcut, it completes
    /// the capture with that shortcut instead of the raw input. Otherwise it returns false and
    /// changes nothing.
    /// </summary>
    private bool TryCommitTranslationMappedShortcutCapture(MappingSetting outputSetting, string source)
    {
        TextBox? captureBox = activeKeyCapture;
        string shortcut;
        if (!IsTranslationPhysicalTriggerCaptureTarget(captureBox) ||
            !TryBuildTranslationMappedShortcut(outputSetting, out shortcut))
        {
            return false;
        }

        // Every shared key and controller capture field is reset, and any controller capture
        // ended, so the shared capture is left inactive before this one completes.
        activeKeyCapture = null;
        activeKeyCaptureAllowController = false;
        activeKeyCaptureAllowChord = false;
        activeKeyCaptureAllowControllerChord = false;
        keyCaptureKeysDown.Clear();
        keyCaptureKeysAll.Clear();
        controllerCaptureDown.Clear();
        controllerCaptureAllSet.Clear();
        controllerCaptureAllOrder.Clear();
        EndControllerCaptureIfActive();

        // captureBox is non-null here because the target check above passed.
        CompleteTranslationPhysicalTriggerCapture(captureBox!, shortcut);
        TraceUsc("TranslationTriggerCapture", $"source={source} output={shortcut} result=InternalMappedShortcut");
        return true;
    }

    /// <summary>
    /// Handles a key pressed during physical-trigger capture by finding the mapping in the current
    /// mode that uses it. The best mixed mapping is tried first, then a button lookup across tabs
    /// that includes modifiers. The lower mapping's output becomes the captured trigger.
    /// </summary>
    private bool TryCaptureTranslationMappedShortcutForKey(Keys keyCode, Keys modifiers)
    {
        if (!IsTranslationPhysicalTriggerCaptureTarget(activeKeyCapture))
        {
            return false;
        }

        UiMode mode = GetExecutionMode();
        if (!TryFindBestMixedMappingForPhysicalKey(mode, keyCode, out int tabIdx, out int slot, out _, out _) &&
            !FindButtonIndexAcrossTabs(mode, keyCode, modifiers, out tabIdx, out slot))
        {
            return false;
        }

        // tabIdx and slot are checked against the tab array; an out-of-range index or empty slot
        // returns false.
        ButtonConfig[]? arr = GetTabConfigArray(mode, tabIdx);
        if (arr == null || slot < 0 || slot >= arr.Length || arr[slot] == null)
        {
            return false;
        }

        return TryCommitTranslationMappedShortcutCapture(arr[slot].Lower, "mapping-key:" + NormalizeRuntimeInputKey(keyCode));
    }

    /// <summary>
    /// Controller counterpart of the key lookup, using the best controller mapping in the current
    /// mode.
    /// </summary>
    private bool TryCaptureTranslationMappedShortcutForController(ControllerBinding binding)
    {
        if (!IsTranslationPhysicalTriggerCaptureTarget(activeKeyCapture))
        {
            return false;
        }

        UiMode mode = GetExecutionMode();
        if (!TryFindBestControllerMapping(mode, binding, allowSingle: true, out int tabIdx, out int slot, out _, out _))
        {
            return false;
        }

        ButtonConfig[]? arr = GetTabConfigArray(mode, tabIdx);
        if (arr == null || slot < 0 || slot >= arr.Length || arr[slot] == null)
        {
            return false;
        }

        return TryCommitTranslationMappedShortcutCapture(arr[slot].Lower, $"mapping-controller:{binding}");
    }

    /// <summary>
    /// System-input counterpart of the key lookup, matched by canonical id.
    /// </summary>
    private bool TryCaptureTranslationMappedShortcutForSystemInput(string canonicalId)
    {
        if (!IsTranslationPhysicalTriggerCaptureTarget(activeKeyCapture))
        {
            return false;
        }

        UiMode mode = GetExecutionMode();
        if (!TryFindBestSystemInputSwitchMapping(mode, canonicalId, allowSingle: true, out int tabIdx, out int slot, out _, out _))
        {
            return false;
        }

        ButtonConfig[]? arr = GetTabConfigArray(mode, tabIdx);
        if (arr == null || slot < 0 || slot >= arr.Length || arr[slot] == null)
        {
            return false;
        }

        return TryCommitTranslationMappedShortcutCapture(arr[slot].Lower, "mapping-system:" + canonicalId);
    }

    /// <summary>
    /// Returns the parts of the chord currently being injected, compared case-insensitively.
    /// </summary>
    private HashSet<string> BuildTranslationInjectedPressedPartSet()
    {
        string injectedChord = BuildNormalizedInjectedOutputChord();
        string[] parts = NormalizeRuntimeInputParts(SplitChordParts(injectedChord));
        return new HashSet<string>(parts, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when every wanted part is pressed physically, or every wanted part is pressed by
    /// injection. The two sets are not mixed, so a chord held half physically and half by injection
    /// does not match. An empty chord never matches.
    /// </summary>
    private static bool TranslationTriggerPartsMatch(string[] wantParts, HashSet<string> physicalPressedSet, HashSet<string> injectedPressedSet)
    {
        if (wantParts.Length == 0) return false;
        return wantParts.All(physicalPressedSet.Contains) || wantParts.All(injectedPressedSet.Contains);
    }

    /// <summary>
    /// Collects normalized names of held keyboard keys, held mouse buttons, controller codes and
    /// system-input switch codes. Blank names are skipped, and all four collections are read under
    /// _inputStateLock.
    /// </summary>
    private HashSet<string> BuildTranslationPhysicalPressedPartSet()
    {
        HashSet<string> pressed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        lock (_inputStateLock)
        {
            foreach (Keys key in rawPressedKeys)
            {
                string normalized = NormalizeRuntimeInputKey(key);
                if (string.IsNullOrWhiteSpace(normalized)) continue;
                pressed.Add(normalized);
            }

            foreach (Keys key in _physicallyHeldMouseButtons)
            {
                string normalized = NormalizeRuntimeInputKey(key);
                if (string.IsNullOrWhiteSpace(normalized)) continue;
                pressed.Add(normalized);
            }

            foreach (string raw in pressedControllerCodes)
            {
                string normalized = NormalizeRuntimeInputPart(raw);
                if (string.IsNullOrWhiteSpace(normalized)) continue;
                pressed.Add(normalized);
            }

            foreach (string raw in pressedSystemInputSwitchCodes)
            {
                string normalized = NormalizeRuntimeInputPart(raw);
                if (string.IsNullOrWhiteSpace(normalized)) continue;
                pressed.Add(normalized);
            }
        }

        return pressed;
    }

    /// <summary>
    /// Re-evaluates the physical chord trigger from live input. A press needs every part held,
    /// either all physically or all by injection. A release needs no part held in either set.
    /// Nothing happens during trigger capture, and the trigger is forced up when translation is
    /// disabled.
    /// </summary>
    private void UpdateTranslationPhysicalTriggerFromCurrentInputs()
    {
        if (_translationPhysicalCaptureTextBox != null)
        {
            return;
        }

        TranslationSettings? settings = mainSettings?.Translation;
        if (settings == null || !settings.Enabled)
        {
            if (_translationPhysicalTriggerDown)
            {
                SetTranslationPhysicalTriggerState(false, "disabled");
            }
            return;
        }

        string[] wantParts = NormalizeRuntimeInputParts(SplitChordParts(settings.PhysicalTrigger));
        HashSet<string> physicalPressedSet = BuildTranslationPhysicalPressedPartSet();
        HashSet<string> injectedPressedSet = BuildTranslationInjectedPressedPartSet();
        bool wantDown = TranslationTriggerPartsMatch(wantParts, physicalPressedSet, injectedPressedSet);
        // rising is the normalized chord, used as the log source for both press and release.
        string rising = wantParts.Length == 0 ? string.Empty : string.Join("+", wantParts);

        if (!_translationPhysicalTriggerDown)
        {
            if (wantDown)
            {
                SetTranslationPhysicalTriggerState(true, rising);
            }
            return;
        }

        // Example: with a CTRL+Q trigger held, lifting Q while keeping CTRL leaves Any true for
        // CTRL, so the trigger stays down until CTRL is released too.
        bool physicalStillPressed = wantParts.Any(physicalPressedSet.Contains);
        bool injectedStillPressed = wantParts.Any(injectedPressedSet.Contains);
        if (!physicalStillPressed && !injectedStillPressed)
        {
            SetTranslationPhysicalTriggerState(false, rising);
        }
    }

    /// <summary>
    /// Handles key-down of the configured F13..F24 logical key. Modifiers are masked off before
    /// comparing, and a match sets the logical flag and consumes the key by returning true.
    /// </summary>
    private bool TryHandleTranslationTriggerKeyDown(Keys keyCode)
    {
        TranslationSettings? settings = mainSettings?.Translation;
        if (settings == null || !settings.Enabled)
        {
            return false;
        }

        Keys configuredKey;
        if (!TryGetConfiguredTranslationLogicalKey(out configuredKey))
        {
            return false;
        }

        if (((int)keyCode & 0xFFFF) != (int)configuredKey)
        {
            return false;
        }

        SetTranslationLogicalTriggerState(true, configuredKey.ToString());
        return true;
    }

    /// <summary>
    /// When translation is disabled, every trigger flag and the queued dispatch are cleared and
    /// false is returned; the pending flag is not touched here.
    /// </summary>
    private bool TryHandleTranslationTriggerKeyUp(Keys keyCode)
    {
        TranslationSettings? settings = mainSettings?.Translation;
        if (settings == null || !settings.Enabled)
        {
            _translationLogicalTriggerDown = false;
            _translationInjectedLogicalTriggerDown = false;
            _translationPhysicalTriggerDown = false;
            _translationTriggerArmed = false;
            _translationTriggerDispatchQueued = false;
            return false;
        }

        Keys configuredKey;
        if (!TryGetConfiguredTranslationLogicalKey(out configuredKey) || ((int)keyCode & 0xFFFF) != (int)configuredKey)
        {
            return false;
        }

        SetTranslationLogicalTriggerState(false, configuredKey.ToString());
        return true;
    }

    /// <summary>
    /// Each setter reads the combined state before changing its own flag. This lets
    /// UpdateTranslationTriggerTransition detect the edge across all three sources, not just this
    /// one.
    /// </summary>
    private void SetTranslationLogicalTriggerState(bool down, string source)
    {
        bool wasDown = IsAnyTranslationTriggerDown();
        _translationLogicalTriggerDown = down;
        UpdateTranslationTriggerTransition(wasDown, source);
    }

    private void SetTranslationInjectedLogicalTriggerState(bool down, string source)
    {
        bool wasDown = IsAnyTranslationTriggerDown();
        _translationInjectedLogicalTriggerDown = down;
        UpdateTranslationTriggerTransition(wasDown, source);
    }

    private void SetTranslationPhysicalTriggerState(bool down, string source)
    {
        bool wasDown = IsAnyTranslationTriggerDown();
        _translationPhysicalTriggerDown = down;
        UpdateTranslationTriggerTransition(wasDown, source);
    }

    private bool IsAnyTranslationTriggerDown()
    {
        return _translationLogicalTriggerDown || _translationInjectedLogicalTriggerDown || _translationPhysicalTriggerDown;
    }

    /// <summary>
    /// Arms when the first source goes down, and dispatches only when the last one goes up while
    /// armed. Example: logical key down arms, then chord down, then logical key up changes nothing.
    /// Chord up then finds all sources up while armed and dispatches once, with the chord as
    /// source.
    /// </summary>
    private void UpdateTranslationTriggerTransition(bool wasDown, string source)
    {
        bool isDown = IsAnyTranslationTriggerDown();
        if (!wasDown && isDown)
        {
            _translationTriggerArmed = true;
            try { AppLogger.Info("[Translation] trigger down: " + source); } catch { }
            return;
        }

        if (wasDown && !isDown && _translationTriggerArmed)
        {
            _translationTriggerArmed = false;
            DispatchTranslationSelection(source);
        }
    }

    /// <summary>
    /// At most one selection capture runs at a time. While one is pending, a new release only sets
    /// the queued flag, so several releases collapse into one follow-up. If translation is
    /// disabled, nothing starts.
    /// </summary>
    private void DispatchTranslationSelection(string source)
    {
        if (_translationTriggerDispatchPending)
        {
            _translationTriggerDispatchQueued = true;
            return;
        }

        TranslationSettings? settings = mainSettings?.Translation;
        if (settings == null || !settings.Enabled)
        {
            return;
        }

        _translationTriggerDispatchPending = true;
        try
        {
            // The work is posted to the UI thread with BeginInvoke. The async lambda is
            // fire-and-forget, so all of its errors are handled inside it.
            BeginInvoke((Action)(async () =>
            {
                // ownsCaptureGuard records whether the pending flag still needs releasing. The
                // success path releases it itself, and the finally releases it on any exception
                // thrown earlier, so each path releases it once.
                bool ownsCaptureGuard = true;
                try
                {
                    try { AppLogger.Info("[Translation] trigger released: " + source); } catch { }
                    TranslationRuntimeController runtime = GetTranslationRuntime();
                    // The runtime's capture scope stays open until translation returns, spanning
                    // both the copy and the translate call.
                    using (runtime.BeginSelectionClipboardCapture())
                    {
                        string selectedText = await ReadSelectedTextFromForegroundAsync().ConfigureAwait(true);
                        try { AppLogger.Info($"[Translation] selected text captured: length={selectedText.Length}"); } catch { }

                        if (string.IsNullOrWhiteSpace(selectedText))
                        {
                            try { AppLogger.Info("[Translation] selection unavailable after one ordered Ctrl+C copy"); } catch { }
                        }
                        else
                        {
                            // The pending display is shown only when text was copied; the
                            // translate call runs even with empty text.
                            runtime.ShowShortcutPending();
                        }

                        await runtime.TranslateSelectionAsync(selectedText).ConfigureAwait(true);
                    }

                    ownsCaptureGuard = false;
                    ReleaseTranslationCaptureGuardAndDispatchQueued();
                    try { AppLogger.Info("[Translation] dispatch complete"); } catch { }
                }
                catch (Exception ex)
                {
                    try { AppLogger.Error($"[Translation] trigger dispatch failed: {ex}"); } catch { }
                    // The failure is logged and shown through the runtime, and a failure of that
                    // display is logged as well.
                    try { GetTranslationRuntime().ShowShortcutFailure(ex.Message); } catch (Exception displayEx) { try { AppLogger.Error($"[Translation] shortcut failure display failed: {displayEx}"); } catch { } }
                }
                finally
                {
                    if (ownsCaptureGuard)
                    {
                        ReleaseTranslationCaptureGuardAndDispatchQueued();
                    }
                }
            }));
        }
        catch
        {
            // If BeginInvoke throws, for example before the window handle exists, the lambda never
            // runs. Both flags are reset here so a stuck pending flag cannot block every later
            // dispatch.
            _translationTriggerDispatchPending = false;
            _translationTriggerDispatchQueued = false;
        }
    }

    /// <summary>
    /// Clears the pending flag before replaying so the queued call passes the pending check; the
    /// replay uses "queued-latest" as its source.
    /// </summary>
    private void ReleaseTranslationCaptureGuardAndDispatchQueued()
    {
        _translationTriggerDispatchPending = false;
        if (!_translationTriggerDispatchQueued)
        {
            return;
        }

        _translationTriggerDispatchQueued = false;
        DispatchTranslationSelection("queued-latest");
    }

    /// <summary>
    /// Resyncs trigger state with current settings. When disabled, all flags are cleared. When
    /// enabled, the injected flag follows whether the configured logical key is held as injected
    /// output, and then the physical chord is rechecked. Either change can dispatch through the
    /// usual transition.
    /// </summary>
    private void UpdateTranslationShortcutRuntime()
    {
        TranslationSettings? settings = mainSettings?.Translation;
        if (settings == null || !settings.Enabled)
        {
            _translationLogicalTriggerDown = false;
            _translationInjectedLogicalTriggerDown = false;
            _translationPhysicalTriggerDown = false;
            _translationTriggerArmed = false;
            _translationTriggerDispatchQueued = false;
            return;
        }

        Keys configuredKey;
        bool configuredLogical = TryGetConfiguredTranslationLogicalKey(out configuredKey);
        bool configuredInjectedDown = configuredLogical && IsInjectedOutputKeyHeld(configuredKey);
        SetTranslationInjectedLogicalTriggerState(configuredInjectedDown, configuredInjectedDown ? $"internal:{configuredKey}" : "internal-release");
        UpdateTranslationPhysicalTriggerFromCurrentInputs();
    }

    /// <summary>
    /// Copies the foreground selection. A baseline clipboard snapshot and sequence number are
    /// taken, Ctrl+C is injected, then the clipboard is polled at each offset in
    /// TranslationClipboardPollDelaysMs. Text is accepted once the sequence number moved, or the
    /// text differs from a readable baseline (or that baseline was empty). Returns empty if no poll
    /// succeeds.
    /// </summary>
    private static async Task<string> ReadSelectedTextFromForegroundAsync()
    {
        string baselineText;
        bool baselineHasText;
        bool baselineReliable = TryReadTranslationClipboardTextSnapshot(out baselineText, out baselineHasText);
        uint sequenceBeforeCopy = GetTranslationClipboardSequenceNumber();

        await SendMarkedCopyShortcutCtrlThenCAsync().ConfigureAwait(true);

        Stopwatch pollClock = Stopwatch.StartNew();
        foreach (int delayMs in TranslationClipboardPollDelaysMs)
        {
            // Offsets are measured from one stopwatch, so a slow read does not push later polls
            // back; a poll that is already overdue runs at once.
            int wait = delayMs - (int)pollClock.ElapsedMilliseconds;
            if (wait > 0)
            {
                await Task.Delay(wait).ConfigureAwait(true);
            }

            string currentText;
            bool currentHasText;
            bool currentReadable = TryReadTranslationClipboardTextSnapshot(out currentText, out currentHasText);
            uint sequenceNow = GetTranslationClipboardSequenceNumber();
            bool sequenceAdvanced = sequenceNow != sequenceBeforeCopy;
            // A content change only counts against a reliable baseline; copying identical text
            // again is caught by the sequence check instead.
            bool contentAdvanced = currentReadable && currentHasText && baselineReliable &&
                (!baselineHasText || !string.Equals(currentText, baselineText, StringComparison.Ordinal));

            if (currentReadable && currentHasText && (sequenceAdvanced || contentAdvanced))
            {
                return currentText;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns true when the clipboard could be read, with hasText telling whether it held
    /// non-empty text. Unicode text is preferred over plain text, and a clipboard without text is
    /// still a successful read. Any exception, such as ExternalException when the clipboard is
    /// busy, returns false.
    /// </summary>
    private static bool TryReadTranslationClipboardTextSnapshot(out string text, out bool hasText)
    {
        text = string.Empty;
        hasText = false;
        try
        {
            if (Clipboard.ContainsText(TextDataFormat.UnicodeText))
            {
                text = Clipboard.GetText(TextDataFormat.UnicodeText);
                hasText = !string.IsNullOrEmpty(text);
                return true;
            }

            if (Clipboard.ContainsText(TextDataFormat.Text))
            {
                text = Clipboard.GetText(TextDataFormat.Text);
                hasText = !string.IsNullOrEmpty(text);
                return true;
            }

            return true;
        }
        catch (ExternalException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Injects left Ctrl down, C down, C up and Ctrl up, with short delays between steps. Each down
    /// flag is set only after its send succeeded. The finally sends a best-effort key-up for any
    /// key still marked down, so a failed step does not leave Ctrl or C held.
    /// </summary>
    private static async Task SendMarkedCopyShortcutCtrlThenCAsync()
    {
        int inputSize = GetValidatedTranslationInputSize();
        bool ctrlDown = false;
        bool cDown = false;
        try
        {
            SendSingleMarkedTranslationKey(VK_LCONTROL, keyUp: false, inputSize, "LeftCtrlDown");
            ctrlDown = true;
            await Task.Delay(20).ConfigureAwait(true);

            SendSingleMarkedTranslationKey(VK_C, keyUp: false, inputSize, "CDown");
            cDown = true;
            await Task.Delay(20).ConfigureAwait(true);

            SendSingleMarkedTranslationKey(VK_C, keyUp: true, inputSize, "CUp");
            cDown = false;
            await Task.Delay(10).ConfigureAwait(true);

            SendSingleMarkedTranslationKey(VK_LCONTROL, keyUp: true, inputSize, "LeftCtrlUp");
            ctrlDown = false;
        }
        finally
        {
            if (cDown)
            {
                TryReleaseSingleMarkedTranslationKey(VK_C, inputSize);
            }

            if (ctrlDown)
            {
                TryReleaseSingleMarkedTranslationKey(VK_LCONTROL, inputSize);
            }
        }
    }

    /// <summary>
    /// Sends one keyboard input. If SendInput did not accept exactly one event, it throws with the
    /// phase, the count and the last Win32 error.
    /// </summary>
    private static void SendSingleMarkedTranslationKey(ushort virtualKey, bool keyUp, int inputSize, string phase)
    {
        TranslationInput[] input = new[]
        {
            CreateTranslationKeyboardInput(virtualKey, keyUp)
        };

        uint sent = TranslationSendInput(1, input, inputSize);
        if (sent != 1u)
        {
            throw new InvalidOperationException(
                $"SendInput Ctrl+C failed. phase={phase} sent={sent}/1 win32={Marshal.GetLastWin32Error()} inputSize={inputSize}");
        }
    }

    /// <summary>
    /// Best-effort key-up used for cleanup; the result is ignored and exceptions are swallowed so
    /// cleanup does not replace the original error.
    /// </summary>
    private static void TryReleaseSingleMarkedTranslationKey(ushort virtualKey, int inputSize)
    {
        try
        {
            TranslationInput[] input = new[]
            {
                CreateTranslationKeyboardInput(virtualKey, keyUp: true)
            };
            TranslationSendInput(1, input, inputSize);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds a scan-code keyboard event: wVk stays 0 and the scan code comes from MapVirtualKey
    /// with map type 0 (virtual key to scan code). dwExtraInfo carries
    /// UscInjectedInputMarker.ExtraInfo to tag the event as injected.
    /// </summary>
    private static TranslationInput CreateTranslationKeyboardInput(ushort virtualKey, bool keyUp)
    {
        return new TranslationInput
        {
            type = TranslationInputKeyboard,
            U = new TranslationInputUnion
            {
                ki = new TranslationKeybdInput
                {
                    wVk = 0,
                    wScan = (ushort)MapVirtualKey(virtualKey, 0),
                    dwFlags = TranslationKeyeventfScancode | (keyUp ? TranslationKeyeventfKeyup : 0),
                    time = 0,
                    dwExtraInfo = UscInjectedInputMarker.ExtraInfo
                }
            }
        };
    }

    /// <summary>
    /// Reads the selection of one specific window, first through UI Automation, then through the
    /// standard-control path. The foreground window is rechecked before and after each read, and
    /// any change returns empty, so text from another window is never returned.
    /// </summary>
    private static string ReadSelectedTextFromForegroundInternal(IntPtr foreground)
    {
        if (foreground == IntPtr.Zero || GetForegroundWindow() != foreground)
        {
            return string.Empty;
        }

        if (TryReadSelectedTextWithUiAutomation(out string automationText) && GetForegroundWindow() == foreground)
        {
            return automationText;
        }

        if (GetForegroundWindow() != foreground)
        {
            return string.Empty;
        }

        if (!TryReadSelectedTextFromStandardControl(foreground, out string controlText) || GetForegroundWindow() != foreground)
        {
            return string.Empty;
        }

        return controlText;
    }
}
