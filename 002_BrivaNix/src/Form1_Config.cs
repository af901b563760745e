/*
 * Manages the physical triggers for the Hyper and Ultra layers, checks captured input against
 * existing mappings and layer triggers, tracks unsaved state, and keeps a JSON undo/redo history
 * for the main page. Each layer stores its physical trigger in three fields: text, key and
 * controller string. Every setter rewrites all three and then repaints a text box, which is
 * visible only in that layer's UI mode and only when the layer's trigger key is F13–F24. Edits go
 * through MarkDirty, which schedules an autosave and a debounced history snapshot unless snapshots
 * are suspended. Snapshots serialize the whole root config after SaveConfigs has flushed the UI.
 * Undo and redo replay a snapshot through ApplyLoadedRootConfig while _mainEditHistoryApplying
 * blocks new snapshots from being recorded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using NAudio.CoreAudioApi;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Drawing.Drawing2D;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;
using Nefarius.ViGEm.Client.Targets.DualShock4;

namespace BrivaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Sends the toast only when the HUD window exists and is not disposed. Any exception from
        /// the HUD is swallowed, so a failing overlay does not reach the caller.
        /// </summary>
        internal void ShowHudToast(string text, int durationMs = 900)
        {
            try
            {
                if (hudForm == null || hudForm.IsDisposed)
                    return;

                hudForm.ShowToastText(text, durationMs);
            }
            catch
            {
            }
        }


    /// <summary>
    /// Parses stored trigger text in a fixed order: controller binding, then canonical system-input
    /// id, then a Keys enum name. All three fields are cleared first, so text that is blank or
    /// matches none of these leaves the Hyper trigger unset. Unlike the Ultra version, this method
    /// does not repaint the UI itself.
    /// </summary>
    private void ApplyHyperPhysicalInputFromText(string text)
    {
        hyperPhysicalTriggerText = null;
        hyperPhysicalTriggerKey = null;
        hyperPhysicalTriggerController = null;

        if (string.IsNullOrWhiteSpace(text))
            return;

        Controllers.ControllerBinding ctrlBinding;
        if (Controllers.ControllerBinding.TryParse(text, out ctrlBinding))
        {
            // A controller binding is stored in the binding's own ToString form, in both the text
            // field and the controller field, so later comparisons use that canonical spelling.
            hyperPhysicalTriggerText = ctrlBinding.ToString();
            hyperPhysicalTriggerController = hyperPhysicalTriggerText;
            return;
        }

        if (SystemInputSwitchRouter.IsCanonicalId(text))
        {
            // A system-input id fills only the text field. The key and controller fields stay
            // null, and that is how display and matching tell this case apart.
            hyperPhysicalTriggerText = NormalizeRuntimeInputPart(text);
            return;
        }

        Keys vk;
        // Enum.TryParse also accepts numeric strings and comma-separated flag names, so text that
        // is not a key name can still yield a Keys value here.
        if (Enum.TryParse<Keys>(text, out vk))
        {
            // The key is normalized before it is stored, and the text is rebuilt from the
            // normalized value so that both fields always agree.
            hyperPhysicalTriggerKey = NormalizePhysicalLayerTriggerKey(vk);
            hyperPhysicalTriggerText = hyperPhysicalTriggerKey.Value.ToString();
        }
    }

    /// <summary>
    /// The label is always hidden, and the box appears only in Hyper mode when hyperTriggerKey is
    /// F13–F24. Whenever the box is hidden, any pending physical capture is dropped. When the box
    /// is shown, it displays one of three states: waiting for capture, unset, or the formatted
    /// trigger.
    /// </summary>
    private void UpdateHyperPhysicalUiVisibility()
    {
        if (labelHyperPhysical == null || txtHyperPhysical == null)
            return;

        if (currentUiMode != UiMode.Hyper)
        {
            labelHyperPhysical.Visible = false;
            txtHyperPhysical.Visible = false;

            if (activeHyperPhysicalCapture != null)
            {
                activeHyperPhysicalCapture = null;
            }

            return;
        }

        bool show = false;
        // If the combo box has not been created yet, show stays false and the box is treated as
        // hidden.
        if (comboHyperKey != null)
        {
            show = IsF13ToF24(hyperTriggerKey);
        }

        labelHyperPhysical.Visible = false;
        txtHyperPhysical.Visible = show;

        if (!show)
        {
            if (activeHyperPhysicalCapture != null)
            {
                activeHyperPhysicalCapture = null;
            }
            return;
        }

        // A capture in progress takes priority over the stored trigger, so the box shows the
        // waiting text even when a trigger is already set.
        if (activeHyperPhysicalCapture != null)
        {
            txtHyperPhysical.Text = Strings.HyperPhysicalWaitingShort;
            txtHyperPhysical.ForeColor = System.Drawing.Color.AliceBlue;
            return;
        }

        if (string.IsNullOrEmpty(hyperPhysicalTriggerText))
        {
            txtHyperPhysical.Text = Strings.HyperPhysicalUnsetShort;
            txtHyperPhysical.ForeColor = System.Drawing.Color.Gainsboro;
        }
        else
        {
            // A keyboard trigger is formatted from its Keys value. Controller and system-input
            // triggers have no key, so their stored text is formatted instead.
            string raw = hyperPhysicalTriggerKey.HasValue
                ? FormatPhysicalLayerTriggerKey(hyperPhysicalTriggerKey)
                : hyperPhysicalTriggerText;
            txtHyperPhysical.Text = FormatKeyCaptureDisplay(raw);
            txtHyperPhysical.ForeColor = System.Drawing.Color.White;
        }
    }

    /// <summary>
    /// Each setter clears the other two representations, so only one kind of trigger is active at a
    /// time. It then repaints, so the box reflects the change immediately.
    /// </summary>
    private void SetHyperPhysicalInputFromKey(Keys key)
    {
        hyperPhysicalTriggerKey = NormalizePhysicalLayerTriggerKey(key);
        hyperPhysicalTriggerController = null;
        hyperPhysicalTriggerText = hyperPhysicalTriggerKey.Value.ToString();
        UpdateHyperPhysicalUiVisibility();
    }


    /// <summary>
    /// For a system-input id only the normalized text is kept. Both the key and the controller
    /// field are null afterwards.
    /// </summary>
    private void SetHyperPhysicalInputFromText(string inputText)
    {
        hyperPhysicalTriggerKey = null;
        hyperPhysicalTriggerController = null;
        hyperPhysicalTriggerText = NormalizeRuntimeInputPart(inputText);
        UpdateHyperPhysicalUiVisibility();
    }
    /// <summary>
    /// The binding's string form goes into both the controller field and the text field. The text
    /// field feeds the display, and the controller field is one of the values
    /// InputTextMatchesLayerTrigger compares against.
    /// </summary>
    private void SetHyperPhysicalInputFromController(Controllers.ControllerBinding binding)
    {
        hyperPhysicalTriggerKey = null;
        hyperPhysicalTriggerController = binding.ToString();
        hyperPhysicalTriggerText = hyperPhysicalTriggerController;
        UpdateHyperPhysicalUiVisibility();
    }

    /// <summary>
    /// Clearing all three fields makes the box show the unset text, provided it is visible.
    /// </summary>
    private void ClearHyperPhysicalInput()
    {
        hyperPhysicalTriggerKey = null;
        hyperPhysicalTriggerController = null;
        hyperPhysicalTriggerText = null;
        UpdateHyperPhysicalUiVisibility();
    }

    /// <summary>
    /// Same parsing order as the Hyper version, but the Ultra box is repainted on every exit path,
    /// including blank text and text that does not parse.
    /// </summary>
    private void ApplyUltraPhysicalInputFromText(string text)
    {
        ultraPhysicalTriggerText = null;
        ultraPhysicalTriggerKey = null;
        ultraPhysicalTriggerController = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            UpdateUltraPhysicalUiVisibility();
            return;
        }

        Controllers.ControllerBinding ctrlBinding;
        if (Controllers.ControllerBinding.TryParse(text, out ctrlBinding))
        {
            ultraPhysicalTriggerText = ctrlBinding.ToString();
            ultraPhysicalTriggerController = ultraPhysicalTriggerText;
            UpdateUltraPhysicalUiVisibility();
            return;
        }

        if (SystemInputSwitchRouter.IsCanonicalId(text))
        {
            ultraPhysicalTriggerText = NormalizeRuntimeInputPart(text);
            UpdateUltraPhysicalUiVisibility();
            return;
        }

        Keys vk;
        if (Enum.TryParse<Keys>(text, out vk))
        {
            ultraPhysicalTriggerKey = NormalizePhysicalLayerTriggerKey(vk);
            ultraPhysicalTriggerText = ultraPhysicalTriggerKey.Value.ToString();
        }

        UpdateUltraPhysicalUiVisibility();
    }

    /// <summary>
    /// Mirrors the Hyper visibility rules. The box shows only in Ultra mode with an F13–F24
    /// ultraTriggerKey, the label is always hidden, and a pending capture is dropped whenever the
    /// box is hidden.
    /// </summary>
    private void UpdateUltraPhysicalUiVisibility()
    {
        if (labelUltraPhysical == null || txtUltraPhysical == null)
            return;

        if (currentUiMode != UiMode.Ultra)
        {
            labelUltraPhysical.Visible = false;
            txtUltraPhysical.Visible = false;
            if (activeUltraPhysicalCapture != null)
                activeUltraPhysicalCapture = null;
            return;
        }

        bool show = false;
        if (comboUltraKey != null)
            show = IsF13ToF24(ultraTriggerKey);

        labelUltraPhysical.Visible = false;
        txtUltraPhysical.Visible = show;

        if (!show)
        {
            if (activeUltraPhysicalCapture != null)
                activeUltraPhysicalCapture = null;
            return;
        }

        if (activeUltraPhysicalCapture != null)
        {
            txtUltraPhysical.Text = Strings.UltraPhysicalWaitingShort;
            txtUltraPhysical.ForeColor = System.Drawing.Color.AliceBlue;
            return;
        }

        if (string.IsNullOrEmpty(ultraPhysicalTriggerText))
        {
            txtUltraPhysical.Text = Strings.UltraPhysicalUnsetShort;
            txtUltraPhysical.ForeColor = System.Drawing.Color.Gainsboro;
        }
        else
        {
            // A keyboard trigger is formatted from the key. Other trigger kinds show their stored
            // text.
            string raw = ultraPhysicalTriggerKey.HasValue
                ? FormatPhysicalLayerTriggerKey(ultraPhysicalTriggerKey)
                : ultraPhysicalTriggerText;
            txtUltraPhysical.Text = FormatKeyCaptureDisplay(raw);
            txtUltraPhysical.ForeColor = System.Drawing.Color.White;
        }
    }

    /// <summary>
    /// Stores the normalized key and rebuilds the text from it. The controller field is cleared, so
    /// the trigger counts as keyboard-only.
    /// </summary>
    private void SetUltraPhysicalInputFromKey(Keys key)
    {
        ultraPhysicalTriggerKey = NormalizePhysicalLayerTriggerKey(key);
        ultraPhysicalTriggerController = null;
        ultraPhysicalTriggerText = ultraPhysicalTriggerKey.Value.ToString();
        UpdateUltraPhysicalUiVisibility();
    }

    private void SetUltraPhysicalInputFromText(string inputText)
    {
        ultraPhysicalTriggerKey = null;
        ultraPhysicalTriggerController = null;
        ultraPhysicalTriggerText = NormalizeRuntimeInputPart(inputText);
        UpdateUltraPhysicalUiVisibility();
    }

    private void SetUltraPhysicalInputFromController(Controllers.ControllerBinding binding)
    {
        ultraPhysicalTriggerKey = null;
        ultraPhysicalTriggerController = binding.ToString();
        ultraPhysicalTriggerText = ultraPhysicalTriggerController;
        UpdateUltraPhysicalUiVisibility();
    }

    /// <summary>
    /// Resets the Ultra trigger to unset, then repaints so the box shows the unset text.
    /// </summary>
    private void ClearUltraPhysicalInput()
    {
        ultraPhysicalTriggerKey = null;
        ultraPhysicalTriggerController = null;
        ultraPhysicalTriggerText = null;
        UpdateUltraPhysicalUiVisibility();
    }


        /// <summary>
        /// SaveConfigs runs first so that edits still sitting in the visible tab's controls are
        /// counted. The scan then covers every enabled tab of all four modes and compares trimmed
        /// text case-insensitively. For example, " f13 " matches a stored "F13".
        /// </summary>
        private bool IsInputUsedInAnyMapping(string inputText)
        {
            if (string.IsNullOrWhiteSpace(inputText))
                return false;

            SaveConfigs(editingMode);

            // Ultimate is included, so an input used only on an Ultimate tab still counts as used.
            UiMode[] modes = new[] { UiMode.Normal, UiMode.Hyper, UiMode.Ultra, UiMode.Ultimate };

            foreach (var mode in modes)
            {
                int tabCount = GetTabCountForMode(mode);
                for (int t = 0; t < tabCount; t++)
                {
                    // Disabled tabs are skipped, so an input mapped only there is reported as
                    // free.
                    if (!IsTabEnabledForMode(mode, t))
                        continue;

                    var tabConfig = GetTabConfigArray(mode, t);
                    if (tabConfig == null)
                        continue;

                    for (int i = 0; i < tabConfig.Length; i++)
                    {
                        var cfg = tabConfig[i];
                        if (cfg == null)
                            continue;

                        var upper = cfg.Upper;
                        // Only upper (input) sides whose own mode is KeyInput are compared; lower
                        // (output) sides are never checked here.
                        if (upper != null && upper.Mode == KeyMode.KeyInput)
                        {
                            // A null KeyText is treated as empty. After the blank check at the
                            // top, the input itself is never empty, so an empty stored key cannot
                            // match.
                            string key = (upper.KeyText ?? string.Empty).Trim();
                            if (string.Equals(key, inputText.Trim(), StringComparison.OrdinalIgnoreCase))
                                {
                                    return true;
                                }
                    }
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Works like IsInputUsedInAnyMapping but allows one exception for a physical trigger. A
        /// matching row in the trigger's own mode or in Ultimate is ignored when its lower side
        /// resolves through TryResolveDecoratorVks. Any match in another mode counts as a conflict.
        /// </summary>
        private bool IsInputUsedInAnyMappingDisallowedForPhysicalTrigger(string inputText, UiMode triggerMode)
        {
            if (string.IsNullOrWhiteSpace(inputText))
                return false;

            SaveConfigs(editingMode);

            string trimmed = inputText.Trim();
            if (trimmed.Length == 0)
                return false;

            UiMode[] modes = new[] { UiMode.Normal, UiMode.Hyper, UiMode.Ultra, UiMode.Ultimate };

            foreach (var mode in modes)
            {
                int tabCount = GetTabCountForMode(mode);
                for (int t = 0; t < tabCount; t++)
                {
                    if (!IsTabEnabledForMode(mode, t))
                        continue;

                    var tabConfig = GetTabConfigArray(mode, t);
                    if (tabConfig == null)
                        continue;

                    for (int i = 0; i < tabConfig.Length; i++)
                    {
                        var cfg = tabConfig[i];
                        if (cfg == null)
                            continue;

                        var upper = cfg.Upper;
                        if (upper != null && upper.Mode == KeyMode.KeyInput)
                        {
                            string key = (upper.KeyText ?? string.Empty).Trim();
                            if (string.Equals(key, trimmed, StringComparison.OrdinalIgnoreCase))
                            {
                                // Example: for an Ultra trigger, a matching row on an Ultra or
                                // Ultimate tab is allowed only when its output resolves to
                                // decorator keys. A matching row on a Normal or Hyper tab is
                                // rejected at once.
                                if (mode == triggerMode || mode == UiMode.Ultimate)
                                {
                                    try
                                    {
                                        List<ushort> _lowerVks;
                                            if (TryResolveDecoratorVks(cfg.Lower, out _lowerVks))
                                        {
                                            // This continue advances the row loop, so the scan
                                            // moves on to the next row rather than reporting this
                                            // one.
                                            continue;
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    // Reached when the lower side does not resolve, or when
                                    // resolving it throws. Both cases are treated as a conflict.
                                    return true;
                                }
                                else
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false whenever either side is blank, so two unset triggers never count as equal.
        /// For example, null and "" do not match, while "F13" and " f13" do.
        /// </summary>
        private static bool EqualsInputText(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
                return false;
            return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The mode is always reported as editingMode. isOutputSide is first read from the box's
        /// KeyCaptureMeta tag and is then overridden if the box is found as a row's upper or lower
        /// txtKey on any built tab. Only a null box returns false; a box that is not found still
        /// returns true with the tag-derived side.
        /// </summary>
        private bool TryGetKeyCaptureContext(TextBox tb, out UiMode mode, out bool isOutputSide)
        {
            mode = editingMode;
            isOutputSide = false;

            if (tb == null) return false;

            try
            {
                if (tb.Tag is KeyCaptureMeta m)
                {
                    isOutputSide = m.IsOutputSide;
                }
            }
            catch { }

            try
            {
                if (tabMain != null)
                {
                    foreach (TabPage page in tabMain.TabPages)
                    {
                        // Tab pages whose UI has not been built have no ButtonRow[] tag, so their
                        // rows are never searched.
                        var pageTag = (page?.Tag) as ButtonRow[];
                        if (pageTag == null) continue;

                        foreach (var row in pageTag)
                        {
                            if (row == null) continue;

                            if (row.Upper != null && row.Upper.txtKey == tb)
                            {
                                mode = editingMode;
                                isOutputSide = false;
                                return true;
                            }

                            if (row.Lower != null && row.Lower.txtKey == tb)
                            {
                                mode = editingMode;
                                isOutputSide = true;
                                return true;
                            }
                        }
                    }
                }
            }
            catch { }

            return true;
        }

        /// <summary>
        /// A chord containing '+' matches when any single part matches. For example, "Ctrl+F13"
        /// matches when F13 is the Hyper trigger. A single input is compared against the layer's
        /// configured trigger key, its physical key, its physical text and its controller string.
        /// Any mode other than Hyper or Ultra returns false.
        /// </summary>
        private bool InputTextMatchesLayerTrigger(string inputText, UiMode triggerMode)
        {
            if (string.IsNullOrWhiteSpace(inputText))
                return false;

            if (inputText.IndexOf('+') >= 0)
            {
                var parts = SplitChordParts(inputText);
                foreach (var part in parts)
                {
                    if (InputTextMatchesLayerTrigger(part, triggerMode))
                        return true;
                }
                return false;
            }

            if (triggerMode == UiMode.Hyper)
            {
                if (hyperTriggerKey.HasValue && EqualsInputText(inputText, hyperTriggerKey.Value.ToString()))
                    return true;
                if (hyperPhysicalTriggerKey.HasValue && EqualsInputText(inputText, hyperPhysicalTriggerKey.Value.ToString()))
                    return true;
                if (EqualsInputText(inputText, hyperPhysicalTriggerText))
                    return true;
                if (EqualsInputText(inputText, hyperPhysicalTriggerController))
                    return true;
            }
            else if (triggerMode == UiMode.Ultra)
            {
                if (ultraTriggerKey.HasValue && EqualsInputText(inputText, ultraTriggerKey.Value.ToString()))
                    return true;
                if (ultraPhysicalTriggerKey.HasValue && EqualsInputText(inputText, ultraPhysicalTriggerKey.Value.ToString()))
                    return true;
                if (EqualsInputText(inputText, ultraPhysicalTriggerText))
                    return true;
                if (EqualsInputText(inputText, ultraPhysicalTriggerController))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Decides whether an input captured into a box collides with another layer's trigger. In
        /// Normal mode both triggers are reserved, and Hyper is reported first when both match. In
        /// Hyper mode only the Ultra trigger is reserved, and in Ultra mode only the Hyper trigger.
        /// In Ultimate nothing is reserved, and a layer's own trigger is never reserved on its own
        /// tabs.
        /// </summary>
        private bool IsInputReservedByUpperLayerTriggerForCapture(string inputText, TextBox captureBox, out UiMode reservedTriggerMode)
        {
            reservedTriggerMode = UiMode.Normal;

            if (string.IsNullOrWhiteSpace(inputText))
                return false;

            // TryGetKeyCaptureContext fails only for a null box. In that case the capture is
            // treated as an input-side capture in the current editing mode.
            if (!TryGetKeyCaptureContext(captureBox, out var captureMode, out bool isOutputSide))
            {
                captureMode = editingMode;
            }

            // Output boxes may freely contain trigger keys, because only input sides can shadow a
            // layer trigger.
            if (isOutputSide)
                return false;

            bool tryHyper = InputTextMatchesLayerTrigger(inputText, UiMode.Hyper);
            bool tryUltra = InputTextMatchesLayerTrigger(inputText, UiMode.Ultra);

            if (captureMode == UiMode.Normal)
            {
                if (tryHyper)
                {
                    reservedTriggerMode = UiMode.Hyper;
                    return true;
                }
                if (tryUltra)
                {
                    reservedTriggerMode = UiMode.Ultra;
                    return true;
                }
            }
            else if (captureMode == UiMode.Hyper)
            {
                if (tryUltra)
                {
                    reservedTriggerMode = UiMode.Ultra;
                    return true;
                }
            }
            else if (captureMode == UiMode.Ultra)
            {
                if (tryHyper)
                {
                    reservedTriggerMode = UiMode.Hyper;
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Returns false when no capture is active or the input is not reserved. Otherwise it
        /// beeps, cancels the capture through CancelActiveKeyCaptureAndRestore, and returns true so
        /// the caller stops handling the input. A failure to play the beep is ignored so that
        /// cancellation still happens.
        /// </summary>
        private bool RejectReservedLayerTriggerCaptureIfNeeded(string inputText)
        {
            if (activeKeyCapture == null)
                return false;

            bool reserved = IsInputReservedByUpperLayerTriggerForCapture(inputText, activeKeyCapture, out UiMode modeTrigger);
            if (!reserved)
                return false;

            try { System.Media.SystemSounds.Beep.Play(); } catch { }

            CancelActiveKeyCaptureAndRestore();

            return true;
        }

        private void UpdateHyperPressedState()
        {
            // The layer counts as pressed while any of its three sources holds it: logical,
            // internal logical or physical. Releasing one source leaves the layer pressed while
            // another is still down.
            bool isUpper = (hyperLogicalDown || hyperInternalLogicalDown || hyperPhysicalDown);
            hyperPressed = isUpper;
            UpdateHyperStateLabel();
            UpdateHudTriggerState();
        }

        private void UpdateUltraPressedState()
        {
            // Ultra uses the same three-source rule. It refreshes the same shared state label and
            // HUD as Hyper, so both indicators stay in step.
            bool isUpper = (ultraLogicalDown || ultraInternalLogicalDown || ultraPhysicalDown);
            ultraPressed = isUpper;
            UpdateHyperStateLabel();
            UpdateHudTriggerState();
        }

        /// <summary>
        /// Both layers held at once select Ultimate. Otherwise the single held layer is chosen, and
        /// with neither held the result is Normal.
        /// </summary>
        private UiMode GetExecutionMode()
        {
            if (hyperPressed && ultraPressed)
                return UiMode.Ultimate;
            if (hyperPressed)
                return UiMode.Hyper;
            if (ultraPressed)
                return UiMode.Ultra;
            return UiMode.Normal;
        }

        /// <summary>
        /// Ignored while a config is loading or the mode is switching, so programmatic UI fills do
        /// not mark the page dirty. While history is suspended, the snapshot is deferred through a
        /// pending flag for EndMainEditHistorySuspend to commit. The Save button is refreshed last.
        /// </summary>
        internal void MarkDirty()
        {
            if (isLoadingConfig) return;
            if (isSwitchingMode) return;

            isDirty = true;
            ScheduleAutoSave();
            if (_suspendMainEditHistoryDepth <= 0)
                ScheduleMainEditHistorySnapshot();
            else
                _pendingMainEditHistorySnapshot = true;
            try { RefreshMainSaveButtonState(); } catch { }
        }

        /// <summary>
        /// Suspends main page undo/redo snapshot recording while a batch edit is in progress.
        /// This should be paired with EndMainEditHistorySuspend in a finally block.
        /// </summary>
        internal void BeginMainEditHistorySuspend()
        {
            // This is a nesting counter. On overflow the checked add throws, and the depth is
            // pinned at int.MaxValue instead of wrapping to a negative value.
            try { _suspendMainEditHistoryDepth = checked(_suspendMainEditHistoryDepth + 1); }
            catch { _suspendMainEditHistoryDepth = int.MaxValue; }
        }

        /// <summary>
        /// Only the outermost End does any work. For example, after Begin, Begin and one edit, the
        /// first End(true) returns with depth 1. The second End(true) reaches depth 0, finds the
        /// pending flag set, and commits one snapshot.
        /// </summary>
        internal void EndMainEditHistorySuspend(bool commitSnapshotIfChanged)
        {
            if (_suspendMainEditHistoryDepth > 0)
                _suspendMainEditHistoryDepth--;

            if (_suspendMainEditHistoryDepth > 0)
                return;

            bool hadPending = _pendingMainEditHistorySnapshot;
            // The pending flag is cleared at the outermost level even when commitSnapshotIfChanged
            // is false. In that case the deferred snapshot is discarded and only the Save button
            // is refreshed.
            _pendingMainEditHistorySnapshot = false;

            if (!commitSnapshotIfChanged || !hadPending)
            {
                try { RefreshMainSaveButtonState(); } catch { }
                return;
            }

            try { CommitPendingMainEditHistorySnapshot(); } catch { }
        }
        internal void NotifyMainSettingsWorkingStateChanged()
        {
            // The settings window works on a working copy; the main page
            // must immediately show the red unsaved-changes state.
            try
            {
                // Unlike MarkDirty, this path skips the loading and switching guards and schedules
                // no undo snapshot. Only the dirty flag, autosave and button colour change.
                isDirty = true;
                ScheduleAutoSave();
                RefreshMainSaveButtonState();
                try { AuditLogger.Op("MainSaveButton: refreshed from SettingsForm working-state change"); } catch { }
            }
            catch
            {
            }
        }


        /// <summary>
        /// The flag blocks reentrant calls, for example if HasActualUnsavedChanges itself triggers
        /// a refresh. If the check throws, the dirty flag decides the colour. The finally block
        /// resets the flag even when the method returns early because there is no Save button.
        /// </summary>
        private void RefreshMainSaveButtonState()
        {
            if (_refreshingMainSaveButtonState)
                return;

            _refreshingMainSaveButtonState = true;
            try
            {
                bool unsaved;
                try { unsaved = HasActualUnsavedChanges(); }
                catch { unsaved = isDirty; }

                if (btnSave == null)
                    return;

                if (unsaved)
                {
                    btnSave.BackColor = Color.Firebrick;
                    btnSave.ForeColor = Color.White;
                    btnSave.FlatAppearance.BorderColor = Color.IndianRed;
                }
                else
                {
                    btnSave.BackColor = Color.LimeGreen;
                    btnSave.ForeColor = Color.Black;
                    btnSave.FlatAppearance.BorderColor = Color.LimeGreen;
                }
            }
            finally
            {
                _refreshingMainSaveButtonState = false;
            }
        }

/// <summary>
/// Every text change marks the page dirty. While a key capture is active, saving the row is left
/// until the capture ends, so intermediate capture text is not flushed into the config.
/// </summary>
private void MappingKeyText_TextChanged(object sender, EventArgs e)
        {
            MarkDirty();
            if (activeKeyCapture != null)
                return;
            OnRowEdited();
        }

        /// <summary>
        /// Does nothing before the UI is initialized, while loading, or while switching modes.
        /// Otherwise it flushes only the selected tab, then rebuilds the system-input switch cache
        /// so that runtime routing sees the edited mapping, and finally repaints the tab borders.
        /// </summary>
        internal void OnRowEdited()
        {
            if (!uiInitialized) return;
            if (isLoadingConfig) return;
            if (isSwitchingMode) return;

            if (tabMain != null)
                SaveConfigsForTab(editingMode, tabMain.SelectedIndex);

            try
            {
                InvalidateSystemInputSwitchRuntimeCache();
                EnsureSystemInputSwitchRuntimeCache();
            }
            catch { }

            UpdateCurrentTabBorderColors();
        }

// ---------- Main page Undo/Redo history ----------
        private void InitializeMainEditHistory()
        {
            try
            {
                // The timer is created only once. Each tick stops it before pushing, so a burst of
                // edits produces a single snapshot. Afterwards the history is reset so the current
                // state is its only entry.
                if (_mainEditHistoryTimer == null)
                {
                    _mainEditHistoryTimer = new System.Windows.Forms.Timer();
                    _mainEditHistoryTimer.Interval = 280;
                    _mainEditHistoryTimer.Tick += (_, __) =>
                    {
                        try
                        {
                            _mainEditHistoryTimer?.Stop();
                            PushMainEditHistorySnapshot();
                        }
                        catch { }
                    };
                }

                ResetMainEditHistoryFromCurrent();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Restarting the timer debounces edits. For example, edits at 0, 100 and 200 ms give one
        /// snapshot at about 480 ms. Nothing is scheduled while undo or redo is applying, while
        /// loading, or before history is initialized.
        /// </summary>
        private void ScheduleMainEditHistorySnapshot()
        {
            try
            {
                if (!_mainEditHistoryInitialized || _mainEditHistoryApplying)
                    return;
                if (!uiInitialized || isLoadingConfig)
                    return;
                if (_mainEditHistoryTimer == null)
                    return;

                _mainEditHistoryTimer.Stop();
                _mainEditHistoryTimer.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pushes any pending debounced edit immediately. This makes sure the latest edit is
        /// already an entry before undo or redo moves the index.
        /// </summary>
        private void CommitPendingMainEditHistorySnapshot()
        {
            try
            {
                if (_mainEditHistoryTimer == null)
                    return;
                _mainEditHistoryTimer.Stop();
                PushMainEditHistorySnapshot();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears the history and stores the current state as entry 0, which disables both buttons.
        /// The index is set to -1 before capturing, so if capturing throws, the list stays empty
        /// with index -1.
        /// </summary>
        private void ResetMainEditHistoryFromCurrent()
        {
            try
            {
                if (_mainEditHistoryTimer == null)
                {
                    _mainEditHistoryTimer = new System.Windows.Forms.Timer();
                    _mainEditHistoryTimer.Interval = 280;
                    _mainEditHistoryTimer.Tick += (_, __) =>
                    {
                        try
                        {
                            _mainEditHistoryTimer?.Stop();
                            PushMainEditHistorySnapshot();
                        }
                        catch { }
                    };
                }
                else
                {
                    _mainEditHistoryTimer.Stop();
                }

                _mainEditHistoryJson.Clear();
                _mainEditHistoryIndex = -1;

                string snapshot = CaptureCurrentMainEditSnapshotJson();
                _mainEditHistoryJson.Add(snapshot);
                _mainEditHistoryIndex = 0;
                _mainEditHistoryInitialized = true;
                UpdateMainEditHistoryButtons();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A snapshot identical to the current entry, compared by ordinal string equality, is not
        /// stored twice. Otherwise any redo branch after the index is cut off before the new entry
        /// is appended. For example, with entries [A,B,C] and the index at 0 after two undos,
        /// pushing D leaves [A,D] with the index at 1.
        /// </summary>
        private void PushMainEditHistorySnapshot()
        {
            try
            {
                if (!_mainEditHistoryInitialized || _mainEditHistoryApplying)
                    return;

                string snapshot = CaptureCurrentMainEditSnapshotJson();
                if (_mainEditHistoryIndex >= 0 &&
                    _mainEditHistoryIndex < _mainEditHistoryJson.Count &&
                    string.Equals(_mainEditHistoryJson[_mainEditHistoryIndex], snapshot, StringComparison.Ordinal))
                {
                    UpdateMainEditHistoryButtons();
                    return;
                }

                if (_mainEditHistoryIndex >= 0 && _mainEditHistoryIndex < _mainEditHistoryJson.Count - 1)
                {
                    _mainEditHistoryJson.RemoveRange(_mainEditHistoryIndex + 1, _mainEditHistoryJson.Count - (_mainEditHistoryIndex + 1));
                }

                _mainEditHistoryJson.Add(snapshot);
                _mainEditHistoryIndex = _mainEditHistoryJson.Count - 1;
                UpdateMainEditHistoryButtons();
            }
            catch
            {
            }
        }

        private string CaptureCurrentMainEditSnapshotJson()
        {
            try
            {
                // The UI is flushed into the config arrays only when it is safe to do so. During
                // loading or switching, the arrays are serialized as they stand.
                if (uiInitialized && !isLoadingConfig && !isSwitchingMode)
                    SaveConfigs(editingMode);
            }
            catch
            {
            }

            // The whole root config is serialized, and these strings are what
            // PushMainEditHistorySnapshot compares to detect a real change.
            return JsonSerializer.Serialize(BuildRootConfig(), ProfileJsonOptions);
        }

        private void UndoMainEditHistory()
        {
            try
            {
                if (!_mainEditHistoryInitialized)
                    return;
                // A pending edit is committed first, so undo returns to the state before that edit
                // rather than skipping it.
                CommitPendingMainEditHistorySnapshot();
                if (_mainEditHistoryIndex <= 0)
                    return;

                // While this flag is set, the config reload cannot schedule or push snapshots of
                // its own. The flag is cleared in finally, so an exception cannot leave it set.
                _mainEditHistoryApplying = true;
                try
                {
                    ApplyMainEditHistoryJson(_mainEditHistoryJson[_mainEditHistoryIndex - 1]);
                    // The index moves only after the apply call returns.
                    _mainEditHistoryIndex--;
                }
                finally
                {
                    _mainEditHistoryApplying = false;
                    try { HasActualUnsavedChanges(); } catch { }
                    UpdateMainEditHistoryButtons();
                }
            }
            catch
            {
            }
        }

        private void RedoMainEditHistory()
        {
            try
            {
                if (!_mainEditHistoryInitialized)
                    return;
                CommitPendingMainEditHistorySnapshot();
                // Redo needs a later entry. It stops when the index is at the last entry, or at -1
                // when the history is empty.
                if (_mainEditHistoryIndex < 0 || _mainEditHistoryIndex >= _mainEditHistoryJson.Count - 1)
                    return;

                _mainEditHistoryApplying = true;
                try
                {
                    ApplyMainEditHistoryJson(_mainEditHistoryJson[_mainEditHistoryIndex + 1]);
                    _mainEditHistoryIndex++;
                }
                finally
                {
                    _mainEditHistoryApplying = false;
                    try { HasActualUnsavedChanges(); } catch { }
                    UpdateMainEditHistoryButtons();
                }
            }
            catch
            {
            }
        }

        private void ApplyMainEditHistoryJson(string json)
        {
            try
            {
                var root = JsonSerializer.Deserialize<RootConfig>(json, ProfileJsonOptions);
                // The deserialized config replaces the whole current configuration. A parse or
                // apply exception is swallowed here, so the caller still advances its index.
                ApplyLoadedRootConfig(root, false);
            }
            catch
            {
            }
        }

        private void UpdateMainEditHistoryButtons()
        {
            try
            {
                // Undo needs an earlier entry, and redo needs a later one. Before initialization
                // both buttons are disabled.
                bool canUndo = _mainEditHistoryInitialized && _mainEditHistoryIndex > 0;
                bool canRedo = _mainEditHistoryInitialized && _mainEditHistoryIndex >= 0 && _mainEditHistoryIndex < (_mainEditHistoryJson.Count - 1);
                if (btnMainUndo != null)
                    btnMainUndo.Enabled = canUndo;
                if (btnMainRedo != null)
                    btnMainRedo.Enabled = canRedo;
            }
            catch
            {
            }
        }
        private void CaptureBaselineFromCurrent()
        {
            // The baseline copies 12 rows for the top and side tabs of each of the four modes,
            // using CloneButtonConfig so that later edits to the live arrays do not alter the
            // baseline.
            for (int i = 0; i < 12; i++)
            {
                baselineNormalTop[i] = CloneButtonConfig(normalTopConfig[i]);
                baselineHyperTop[i] = CloneButtonConfig(hyperTopConfig[i]);
                baselineUltraTop[i] = CloneButtonConfig(ultraTopConfig[i]);
                baselineUltimateTop[i] = CloneButtonConfig(ultimateTopConfig[i]);

                baselineNormalSide[i] = CloneButtonConfig(normalSideConfig[i]);
                baselineHyperSide[i] = CloneButtonConfig(hyperSideConfig[i]);
                baselineUltraSide[i] = CloneButtonConfig(ultraSideConfig[i]);
                baselineUltimateSide[i] = CloneButtonConfig(ultimateSideConfig[i]);
            }

            baselineNormalExtraTabs.Clear();
            baselineHyperExtraTabs.Clear();
            baselineUltraExtraTabs.Clear();
            baselineUltimateExtraTabs.Clear();

            // Each extra tab is assumed to hold at least 12 entries, since indices 0 to 11 are
            // read directly.
            void CloneExtraTabs(List<ButtonConfig[]> src, List<ButtonConfig[]> dst)
            {
                foreach (var arr in src)
                {
                    var copy = new ButtonConfig[12];
                    for (int i = 0; i < 12; i++)
                    {
                        copy[i] = CloneButtonConfig(arr[i]);
                    }
                    dst.Add(copy);
                }
            }

            CloneExtraTabs(normalExtraTabs, baselineNormalExtraTabs);
            CloneExtraTabs(hyperExtraTabs, baselineHyperExtraTabs);
            CloneExtraTabs(ultraExtraTabs, baselineUltraExtraTabs);
            CloneExtraTabs(ultimateExtraTabs, baselineUltimateExtraTabs);

            // Borders are repainted after the baseline changes.
            UpdateCurrentTabBorderColors();
        }

        private ButtonConfig CloneButtonConfig(ButtonConfig src)
        {
            // A null source yields an empty ButtonConfig, so every baseline slot ends up non-null.
            if (src == null)
                return new ButtonConfig();

            return new ButtonConfig
            {
                Upper = CloneMapping(src.Upper),
                Lower = CloneMapping(src.Lower)
            };
        }

        /// <summary>
        /// Returns null when there is no tab control, when the index is out of range, or when the
        /// page's rows have not been built yet.
        /// </summary>
        private ButtonRow[] GetRowsForTabIndex(int tabIndex)
        {
            if (tabMain == null)
                return null;
            if (tabIndex < 0 || tabIndex >= tabMain.TabPages.Count)
                return null;

            return tabMain.TabPages[tabIndex].Tag as ButtonRow[];
        }


        /// <summary>
        /// Pages are built lazily, and a page counts as built once its Tag holds a ButtonRow[].
        /// Unbuilt pages get 12 rows through BuildViewTab. This makes them visible to
        /// TryGetKeyCaptureContext and GetRowsForTabIndex, which only read built tags.
        /// </summary>
        private void EnsureAllTabPagesUiBuilt()
        {
            if (tabMain == null) return;
            foreach (TabPage tp in tabMain.TabPages)
            {
                if (tp.Tag is ButtonRow[]) continue;
                var rows = new ButtonRow[12];
                BuildViewTab(tp, rows);
                tp.Tag = rows;
            }
        }

        private void BeginStartupTabWarmup()
        {
            // Deliberately no-op.
        }

        /// <summary>
        /// Handles are created parent first, then each child depth-first in Controls order. An
        /// exception is caught inside the call where it occurs, so a failure stops only that
        /// control's subtree and its siblings continue.
        /// </summary>
        private void PrecreateControlHandlesRecursive(Control root)
        {
            try
            {
                if (root == null || root.IsDisposed)
                    return;

                // Force Handle creation in forward Controls order.
                _ = root.Handle;

                foreach (Control child in root.Controls)
                    PrecreateControlHandlesRecursive(child);
            }
            catch
            {
            }
        }
    }
}
