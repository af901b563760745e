/*
 * Builds the text of the PRESSED label and the HUD's pressed-state row from the shared
 * input-tracking sets. UpdatePressedLabelFromInputs first prunes stale entries and syncs
 * controller codes. It then copies the key, controller, system-input and shadowed-joystick sets
 * under _inputStateLock and composes a "+"-joined combo from the copies. That combo is written to
 * the label on the UI thread and passed to UpdateHudPressedDisplayFromInputs. The HUD gives
 * decorator tokens from the active mode's button assignments first priority. Otherwise it keeps an
 * existing mapping row, or shows the raw combo when passthrough is on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using BrivaNix.AppSettings;
using BrivaNix.Controllers;

namespace BrivaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Returns the mapped text trimmed, with null treated as an empty string; the catch branch
        /// yields the same value.
        /// </summary>
        private string ResolveUsRuntimeHudText(string mappedText)
        {
            try
            {
                return (mappedText ?? string.Empty).Trim();
            }
            catch
            {
                return (mappedText ?? string.Empty).Trim();
            }
        }




        /// <summary>
        /// Recomputes the PRESSED text from a snapshot of the current input sets, updates
        /// labelPressed only when the text changed, and then refreshes the HUD row from the same
        /// snapshot.
        /// </summary>
        private void UpdatePressedLabelFromInputs()
        {
            // Drop pressed entries whose release was missed (focus loss, USB reset, reopen).
            try { PruneStalePressedInputs(); } catch { }

            // Align the pressed controller codes with the live controller snapshot.
            try { SyncPressedControllerCodesWithLiveSnapshot(); } catch { }

            // The snapshots are declared outside the lock so that sorting, filtering and
            // formatting run on private copies without holding _inputStateLock.
            Keys[] keysSnapshot;
            string[] controllerSnapshot;
            string[] systemInputSnapshot;
            int[] shadowSnapshot;

            // Everything read from the shared sets is copied inside this single lock, so the four
            // snapshots describe one consistent moment even if input threads modify the sets right
            // after.
            lock (_inputStateLock)
            {
                keysSnapshot = new Keys[pressedKeys.Count];
                pressedKeys.CopyTo(keysSnapshot);

                controllerSnapshot = new string[pressedControllerCodes.Count];
                pressedControllerCodes.CopyTo(controllerSnapshot);

                // Display-only and pressed system-input codes are merged case-insensitively, so a
                // code present in both sets with different casing appears once.
                HashSet<string> mergedSystemInputs = new HashSet<string>(displaySystemInputSwitchCodes, StringComparer.OrdinalIgnoreCase);
                foreach (string code in pressedSystemInputSwitchCodes)
                {
                    mergedSystemInputs.Add(code);
                }
                systemInputSnapshot = mergedSystemInputs.ToArray();

                // The shadowed WinMM joystick ids are copied so the controller loop below can drop
                // WinMM codes from those joysticks.
                shadowSnapshot = new int[_shadowedWinMMJoyIds.Count];
                _shadowedWinMMJoyIds.CopyTo(shadowSnapshot);
            }

            // Sort the snapshots because the HashSet order is not fixed, so normalize the order before display.
            try
            {
                // Sorting gives a stable display order; arrays with zero or one element are left
                // untouched.
                if (keysSnapshot.Length > 1)
                {
                    Array.Sort(keysSnapshot);
                }

                if (controllerSnapshot.Length > 1)
                {
                    Array.Sort(controllerSnapshot, StringComparer.OrdinalIgnoreCase);
                }

                if (systemInputSnapshot.Length > 1)
                {
                    Array.Sort(systemInputSnapshot, StringComparer.OrdinalIgnoreCase);
                }

                if (shadowSnapshot.Length > 1)
                {
                    Array.Sort(shadowSnapshot);
                }
            }
            catch { }

            string pressedCombo;

            // If everything is released, show just PRESSED:
            bool noInputsCurrentlyPressed = keysSnapshot.Length == 0 && controllerSnapshot.Length == 0 && systemInputSnapshot.Length == 0;

            // The shadow snapshot is not part of this test, so shadowed ids alone still count as
            // no input pressed.
            if (noInputsCurrentlyPressed)
            {
                pressedCombo = Strings.PressedPrefix + Strings.PressedNone;
            }
            else
            {
                // parts receives controller codes, while controllerParts receives keyboard key
                // names and system-input codes; both go to BuildPressedDisplayPartsWithPadAliases
                // along with modParts.
                var parts = new List<string>();

                // Collect the XInput D-pad directions present in the controller snapshot.
                HashSet<Keys> keysSet = new HashSet<Keys>(keysSnapshot);
                // Used only for the WinMM shadow membership test in the controller loop.
                HashSet<int> shadowSet = new HashSet<int>(shadowSnapshot);

                bool inputDpadUp = false;
                bool inputDpadRight = false;
                bool inputDpadDown = false;
                bool inputDpadLeft = false;
                bool anyDpadInSnapshot = false;
                // Marks each D-pad direction found among XInput codes in the snapshot, accepting
                // three spellings per direction (for example "DPadUp", "Up" or "UpKey").
                // anyDpadInSnapshot records that at least one came from the snapshot rather than
                // from live polling.
                foreach (string cx in controllerSnapshot)
                {
                    ControllerBinding cb;
                    if (ControllerBinding.TryParse(cx, out cb) && cb.Device.Equals("XInput", StringComparison.OrdinalIgnoreCase))
                    {
                        if (cb.Code.Equals("DPadUp", StringComparison.OrdinalIgnoreCase) || cb.Code.Equals("Up", StringComparison.OrdinalIgnoreCase) || cb.Code.Equals("UpKey", StringComparison.OrdinalIgnoreCase))    { inputDpadUp    = true; anyDpadInSnapshot = true; }
                        else if (cb.Code.Equals("DPadRight", StringComparison.OrdinalIgnoreCase) || cb.Code.Equals("Right", StringComparison.OrdinalIgnoreCase) || cb.Code.Equals("RightKey", StringComparison.OrdinalIgnoreCase)) { inputDpadRight = true; anyDpadInSnapshot = true; }
                        else if (cb.Code.Equals("DPadDown", StringComparison.OrdinalIgnoreCase) || cb.Code.Equals("Down", StringComparison.OrdinalIgnoreCase) || cb.Code.Equals("DownKey", StringComparison.OrdinalIgnoreCase))  { inputDpadDown  = true; anyDpadInSnapshot = true; }
                        else if (cb.Code.Equals("DPadLeft", StringComparison.OrdinalIgnoreCase) || cb.Code.Equals("Left", StringComparison.OrdinalIgnoreCase) || cb.Code.Equals("LeftKey", StringComparison.OrdinalIgnoreCase))  { inputDpadLeft  = true; anyDpadInSnapshot = true; }
                    }
                }

                // Live D-pad polling is consulted only when XInput is enabled and at least one
                // arrow key is held.
                if (mainSettings.EnableXInput)
                {
                    // While an arrow key is held, fall back to the XInput D-pad state for missing directions.
                    if (keysSet.Contains(Keys.Up) || keysSet.Contains(Keys.Right) || keysSet.Contains(Keys.Down) || keysSet.Contains(Keys.Left))
                    {
                        // Each direction already set from the snapshot is kept, and only missing
                        // directions are filled from the live XInput state.
                        if (!inputDpadUp    && IsXInputCodeCurrentlyDown("DPadUp"))    inputDpadUp    = true;
                        if (!inputDpadRight && IsXInputCodeCurrentlyDown("DPadRight")) inputDpadRight = true;
                        if (!inputDpadDown  && IsXInputCodeCurrentlyDown("DPadDown"))  inputDpadDown  = true;
                        if (!inputDpadLeft  && IsXInputCodeCurrentlyDown("DPadLeft"))  inputDpadLeft  = true;
                    }
                }

                // Group left/right keyboard modifiers into Ctrl/Shift/Alt/Win for the PRESSED display.
                bool hCtrl  = keysSet.Contains(Keys.ControlKey) || keysSet.Contains(Keys.LControlKey) || keysSet.Contains(Keys.RControlKey);
                bool hShift = keysSet.Contains(Keys.LShiftKey) || keysSet.Contains(Keys.RShiftKey)   || keysSet.Contains(Keys.ShiftKey);
                bool hAlt   = keysSet.Contains(Keys.LMenu)   || keysSet.Contains(Keys.RMenu)       || keysSet.Contains(Keys.Menu);
                bool hWin   = keysSet.Contains(Keys.LWin) || keysSet.Contains(Keys.RWin);

                // Each modifier entry pairs a keyboard-style key name with its short display name;
                // at most four entries, one per flag, in Ctrl, Shift, Alt, Win order.
                List<(string sortKeyboard, string display)> modParts =
                    new List<(string, string)>();

                if (hCtrl)  modParts.Add(("ControlKey", "Ctrl"));
                if (hShift) modParts.Add(("ShiftKey",   "Shift"));
                if (hAlt)   modParts.Add(("Menu",       "Alt"));
                if (hWin)   modParts.Add(("LWin",       "Win"));

                var controllerParts = new List<string>();
                // Filters the raw keys down to the ones shown as ordinary keyboard parts.
                foreach (var kv in keysSnapshot)
                {
                    // Keys that normalize to None or count as ignored system keys never appear in
                    // the label.
                    Keys key = NormalizeRuntimeKeyboardKey(kv);
                    if (key == Keys.None || IsRuntimeIgnoredSystemKey(key))
                    {
                        continue;
                    }

                    // Layer trigger keys, both the key-code and the physical variants, are hidden
                    // so that holding a layer key does not show up as a pressed key.
                    if (hyperTriggerKey.HasValue && key == hyperTriggerKey.Value) continue;
                    if (ultraTriggerKey.HasValue && key == ultraTriggerKey.Value) continue;
                    if (PhysicalLayerTriggerMatches(hyperPhysicalTriggerKey, key)) continue;
                    if (PhysicalLayerTriggerMatches(ultraPhysicalTriggerKey, key)) continue;

                    // Modifier keys are skipped here because they are already represented in
                    // modParts.
                    if (key == Keys.ControlKey) continue;
                    if (key == Keys.LControlKey) continue;
                    if (key == Keys.RControlKey) continue;

                    if (key == Keys.ShiftKey) continue;
                    if (key == Keys.LShiftKey) continue;
                    if (key == Keys.RShiftKey) continue;

                    if (key == Keys.Menu) continue;
                    if (key == Keys.LMenu) continue;
                    if (key == Keys.RMenu) continue;

                    if (key == Keys.LWin) continue;
                    if (key == Keys.RWin) continue;

                    // An arrow key is dropped when the same D-pad direction is active. With Up
                    // held and DPadUp reported, only the D-pad entry is shown.
                    if (key == Keys.Up && inputDpadUp) continue;
                    if (key == Keys.Right && inputDpadRight) continue;
                    if (key == Keys.Down && inputDpadDown) continue;
                    if (key == Keys.Left && inputDpadLeft) continue;

                    controllerParts.Add(key.ToString());
                }

                // Append the system-input-switch codes held in the snapshot.
                foreach (string sys in systemInputSnapshot)
                {
                    // System-input codes are normalized before display, and codes that normalize
                    // to blank are dropped.
                    string canonicalSystem = NormalizeRuntimeInputPart(sys);
                    if (!string.IsNullOrWhiteSpace(canonicalSystem))
                    {
                        controllerParts.Add(canonicalSystem);
                    }
                }

                // Synthetic D-pad codes are added only when the directions came from live polling
                // and none came from the snapshot. Snapshot D-pad codes are added by the loop
                // below, so this avoids listing a direction twice. Example: Up key held, no XInput
                // codes in the snapshot, pad reports DPadUp, giving "XInput:DPadUp" with the Up
                // key suppressed.
                if (mainSettings.EnableXInput && (inputDpadUp || inputDpadRight || inputDpadDown || inputDpadLeft) && !anyDpadInSnapshot)
                {
                    if (inputDpadUp)    parts.Add("XInput:DPadUp");
                    if (inputDpadRight) parts.Add("XInput:DPadRight");
                    if (inputDpadDown)  parts.Add("XInput:DPadDown");
                    if (inputDpadLeft)  parts.Add("XInput:DPadLeft");
                }

                // Adds controller codes, skipping physical layer triggers, shadowed WinMM
                // joysticks and POV directions already covered by the D-pad.
                foreach (var controllerCode in controllerSnapshot)
                {
                    // Comparison is case-insensitive, and a blank trigger setting matches nothing.
                    if (!string.IsNullOrWhiteSpace(hyperPhysicalTriggerController) && string.Equals(controllerCode, hyperPhysicalTriggerController, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.IsNullOrWhiteSpace(ultraPhysicalTriggerController) && string.Equals(controllerCode, ultraPhysicalTriggerController, StringComparison.OrdinalIgnoreCase)) continue;

                    ControllerBinding cb;
                    // Codes that fail to parse skip both filters and are still added to parts as
                    // raw text.
                    if (ControllerBinding.TryParse(controllerCode, out cb))
                    {
                        // Filled from the WinMM code by TryGetWinMMJoyId; the code is dropped only
                        // when parsing succeeds and the id is in shadowSet.
                        int winMMJoyId;

                        // Skip WinMM inputs from joysticks that are shadowed by a virtual XInput pad.
                        if (cb.Device.Equals("WinMM", StringComparison.OrdinalIgnoreCase) &&
                            TryGetWinMMJoyId(cb.Code, out winMMJoyId) &&
                            shadowSet.Contains(winMMJoyId))
                        {
                            continue;
                        }

                        // Skip non-XInput POV directions already shown as an XInput D-pad direction.
                        if (!cb.Device.Equals("XInput", StringComparison.OrdinalIgnoreCase))
                        {
                            // A '\0' result matches none of the direction tests below, so non-POV
                            // codes are always kept.
                            char dirOfPov = ExtractPovDir(cb); // 'U' / 'R' / 'D' / 'L' / '\0'
                            if ((dirOfPov == 'U' && inputDpadUp) ||
                                (dirOfPov == 'R' && inputDpadRight) ||
                                (dirOfPov == 'D' && inputDpadDown) ||
                                (dirOfPov == 'L' && inputDpadLeft))
                            {
                                continue;
                            }
                        }
                    }

                    parts.Add(controllerCode);
                }

                // The helper receives controller parts, modifier entries and keyboard/system parts
                // separately and returns the final ordered list to join with "+".
                List<string> finalParts = BuildPressedDisplayPartsWithPadAliases(parts, modParts, controllerParts);
                string body = finalParts.Count == 0 ? Strings.PressedNone : string.Join("+", finalParts);
                // This can happen when the only remaining part has the same text as
                // Strings.PressedNone, for example.
                if (finalParts.Count > 0 && string.Equals(body, Strings.PressedNone, StringComparison.Ordinal))
                {
                    // A non-empty input set must never render as the empty marker.
                    body = "[-]";
                }
                pressedCombo = Strings.PressedPrefix + body;
            }

            // The helper re-checks the live sets under the lock, because input may have arrived
            // since the snapshot was taken.
            if (noInputsCurrentlyPressed)
            {
                ClearRuntimeMappingDisplayWhenNoInputs();
            }

            // Unchanged text returns here, so neither the label nor the HUD is refreshed when the
            // combo is identical to the last one.
            if (string.Equals(pressedCombo, _lastPressedLabelText, StringComparison.Ordinal))
            {
                return;
            }

            // The cache is updated before the UI write so that repeated calls with the same combo
            // return early even while a BeginInvoke is pending.
            _lastPressedLabelText = pressedCombo;

            if (labelPressed != null && !labelPressed.IsDisposed)
            {
                // Off the UI thread the write is posted asynchronously. The lambda checks disposal
                // again because the label may be disposed before the posted call runs.
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new Action(() =>
                    {
                        if (labelPressed == null || labelPressed.IsDisposed) return;
                        if (!string.Equals(labelPressed.Text, pressedCombo, StringComparison.Ordinal))
                        {
                            labelPressed.Text = pressedCombo;
                        }
                    }));
                }
                else
                {
                    if (!string.Equals(labelPressed.Text, pressedCombo, StringComparison.Ordinal))
                    {
                        labelPressed.Text = pressedCombo;
                    }
                }
            }

            // The HUD receives the same unsorted-then-sorted snapshots and final combo, keeping
            // both displays consistent.
            UpdateHudPressedDisplayFromInputs(keysSnapshot, controllerSnapshot, pressedCombo);
        }

        /// <summary>
        /// Clears the Hyper/Ultra/Ultimate/Normal mapping labels, any pending runtime sound and the
        /// HUD row, but only when every tracked input set is empty at the moment of the check.
        /// </summary>
        private void ClearRuntimeMappingDisplayWhenNoInputs()
        {
            // When no input remains pressed, clear the runtime mapping rows together with the PRESSED row.
            try
            {
                lock (_inputStateLock)
                {
                    // displaySystemInputSwitchCodes is included here, so a display-only system
                    // input keeps the mapping rows visible.
                    if (pressedKeys.Count > 0 || pressedControllerCodes.Count > 0 || pressedSystemInputSwitchCodes.Count > 0 || displaySystemInputSwitchCodes.Count > 0)
                    {
                        return;
                    }
                }

                // Order is mapping labels first, then the pending sound, then the HUD; an
                // exception in any step silently skips the rest.
                ClearAllLayerMappingLabelsOnly();
                CancelUsRuntimePendingSound();
                ClearUsRuntimeHudByPhysicalState();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reports whether the mode's mapping label shows something other than its "none" text.
        /// Modes not listed fall to the Normal label, and a null label counts as no mapping.
        /// </summary>
        private bool HasRuntimeMappingDisplayForMode(UiMode mode)
        {
            try
            {
                switch (mode)
                {
                    case UiMode.Hyper:
                        return labelHyperMap != null && !string.Equals(labelHyperMap.Text, Strings.HyperMapNone, StringComparison.Ordinal);
                    case UiMode.Ultra:
                        return labelUltraMap != null && !string.Equals(labelUltraMap.Text, Strings.UltraMapNone, StringComparison.Ordinal);
                    case UiMode.Ultimate:
                        return labelUltimateMap != null && !string.Equals(labelUltimateMap.Text, Strings.UltimateMapNone, StringComparison.Ordinal);
                    default:
                        return labelNormalMap != null && !string.Equals(labelNormalMap.Text, Strings.NormalMapNone, StringComparison.Ordinal);
                }
            }
            catch
            {
            }

            // Reached only when reading a label throws.
            return false;
        }

        /// <summary>
        /// True only when the show-all-pressed-states setting is on and passthrough is enabled for
        /// the given mode; any exception yields false.
        /// </summary>
        private bool ShouldShowUnassignedPressedHudForMode(UiMode mode)
        {
            try
            {
                if (mainSettings == null || !mainSettings.ShowAllPressedStatesOnHud)
                {
                    return false;
                }

                // The unassigned pressed-state HUD is shown only while passthrough is on for the mode.
                return IsPassthroughEnabledForMode(mode);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides what the HUD's pressed row shows. The checks run in a fixed order: the HUD
        /// exists, the label dialog is closed, the setting is on and text is visible. Then
        /// decorator tokens win, then an existing mapping row is kept, and finally the raw combo is
        /// shown when passthrough allows it.
        /// </summary>
        private void UpdateHudPressedDisplayFromInputs(Keys[] keysSnapshot, string[] controllerSnapshot, string pressedLabelText)
        {
            try
            {
                if (hudForm == null || hudForm.IsDisposed)
                {
                    return;
                }

                if (IsUsLabelDialogOpen())
                {
                    // Ignore pressed-state rows while the label dialog is open.
                    return;
                }

                if (mainSettings == null || !mainSettings.ShowAllPressedStatesOnHud)
                {
                    return;
                }

                if (!hudForm.ShowText)
                {
                    // The HUD TEXT toggle controls visible text.
                    return;
                }

                // Decorator text wins even when a mapping row is displayed, because this check
                // runs before HasRuntimeMappingDisplayForMode.
                string decoratorPressedText;
                if (TryBuildDecoratorPressedHudText(keysSnapshot, controllerSnapshot, out decoratorPressedText) &&
                    !string.IsNullOrWhiteSpace(decoratorPressedText))
                {
                    // Active decorator labels take precedence on the HUD.
                    SetUsRuntimePressedHud(decoratorPressedText);
                    return;
                }

                // The mode is read again here and may differ from the one
                // TryBuildDecoratorPressedHudText read if it changes between calls.
                Form1.UiMode mode = GetExecutionMode();

                // Returning leaves the HUD as it is rather than clearing it.
                if (HasRuntimeMappingDisplayForMode(mode))
                {
                    // A mapping is already shown for this mode; do not replace it with
                    // the raw pressed state.
                    return;
                }

                if (!ShouldShowUnassignedPressedHudForMode(mode))
                {
                    try
                    {
                        AppLogger.Info("[HUD_DIAG] UpdateHudPressedDisplayFromInputs skipped(mode=" + mode + ", passthrough=off)");
                    }
                    catch
                    {
                    }

                    // Passing null clears the pressed row when passthrough is off for the mode.
                    SetUsRuntimePressedHud(null);
                    return;
                }

                // Without a mapping, show the PRESSED text without its prefix.
                string normalized = pressedLabelText ?? string.Empty;
                if (normalized.StartsWith(Strings.PressedPrefix, StringComparison.Ordinal))
                {
                    normalized = normalized.Substring(Strings.PressedPrefix.Length);
                }
                normalized = normalized.Trim();

                // The no-input marker, or nothing left after stripping, clears the row instead of
                // showing the marker on the HUD.
                if (normalized.Length == 0 || string.Equals(normalized, Strings.PressedNone, StringComparison.Ordinal))
                {
                    try
                    {
                        AppLogger.Info("[HUD_DIAG] UpdateHudPressedDisplayFromInputs cleared(empty)");
                    }
                    catch
                    {
                    }

                    SetUsRuntimePressedHud(null);
                    return;
                }

                try
                {
                    AppLogger.Info("[HUD_DIAG] UpdateHudPressedDisplayFromInputs fallback=" + normalized);
                }
                catch
                {
                }

                // The HUD shows the same combo as the label, minus the prefix.
                SetUsRuntimePressedHud(normalized);
                return;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Collects the display tokens of pure-decorator assignments reached by the pressed keys
        /// and controller codes in the given mode. It also records which sources produced them so
        /// TryBuildDecoratorPressedHudText can leave those out of the source list.
        /// </summary>
        private bool TryCollectActiveDecoratorTokens(Keys[] keysSnapshot, string[] controllerSnapshot, UiMode mode, out List<string> decoratorTokens, out HashSet<string> decoratorSources)
        {
            // Both outputs are assigned before the try, so callers get non-null collections on
            // every return path.
            decoratorTokens = new List<string>();
            decoratorSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (mainSettings == null)
                {
                    return false;
                }

                // seenLabels removes duplicate tokens, and visitedMappings ensures each button
                // assignment is processed at most once per source kind.
                HashSet<string> seenLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> visitedMappings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // The first pass only builds the modifier mask, so every key in the second pass is
                // looked up with the full set of held modifiers regardless of array order.
                Keys activeModifiers = Keys.None;
                foreach (Keys keyIn in keysSnapshot)
                {
                    // Masking with 0xFFFF strips the Keys modifier flag bits and leaves the key
                    // code, so Keys.A | Keys.Shift becomes Keys.A.
                    Keys key = (Keys)((int)keyIn & 0xFFFF);
                    switch (key)
                    {
                        case Keys.LControlKey:
                        case Keys.RControlKey:
                        case Keys.ControlKey:
                            activeModifiers |= Keys.Control;
                            continue;
                        case Keys.LShiftKey:
                        case Keys.RShiftKey:
                        case Keys.ShiftKey:
                            activeModifiers |= Keys.Shift;
                            continue;
                        case Keys.LMenu:
                        case Keys.RMenu:
                        case Keys.Menu:
                        case Keys.Alt:
                            activeModifiers |= Keys.Alt;
                            continue;
                        case Keys.LWin:
                        case Keys.RWin:
                            // Both Win keys are folded into the LWin value, since Keys has no
                            // separate Win modifier flag.
                            activeModifiers |= Keys.LWin;
                            continue;
                    }
                }

                // Modifier keys are looked up here too, so an assignment on a modifier key itself
                // can also produce a token.
                foreach (Keys keyIn in keysSnapshot)
                {
                    Keys physKey = (Keys)((int)keyIn & 0xFFFF);

                    int tabIdx, btnIdx;
                    // Lookups that find no button, return no config array or give an index outside
                    // it are skipped quietly.
                    if (!FindButtonIndexAcrossTabs(mode, physKey, activeModifiers, out tabIdx, out btnIdx))
                    {
                        continue;
                    }

                    Form1.ButtonConfig[] confArray = GetTabConfigArray(mode, tabIdx);
                    if (confArray == null || btnIdx < 0 || btnIdx >= confArray.Length)
                    {
                        continue;
                    }

                    Form1.ButtonConfig entry = confArray[btnIdx];
                    string token;
                    // Only entries whose Lower value is a pure decorator produce a token; any
                    // other assignment contributes nothing.
                    if (entry == null || !TryGetPureDecoratorDisplayToken(entry.Lower, out token))
                    {
                        continue;
                    }

                    // Skip an assignment already reached through another source.
                    string mappingKey = "K:" + mode + ":" + tabIdx + ":" + btnIdx;
                    if (!visitedMappings.Add(mappingKey))
                    {
                        continue;
                    }

                    if (seenLabels.Add(token))
                    {
                        decoratorTokens.Add(token);
                    }
                    // The source is recorded even when its token was a duplicate, so every key
                    // that reached a decorator is excluded from the source list later.
                    decoratorSources.Add(physKey.ToString());
                }

                // Same lookup as the keyboard pass, with parsed controller bindings; unparsable
                // codes are ignored.
                foreach (string controllerCode in controllerSnapshot)
                {
                    ControllerBinding cb;
                    if (!ControllerBinding.TryParse(controllerCode, out cb))
                    {
                        continue;
                    }

                    int tabIdx, btnIdx;
                    if (!FindButtonIndexAcrossTabsController(mode, cb, out tabIdx, out btnIdx))
                    {
                        continue;
                    }

                    Form1.ButtonConfig[] confArray = GetTabConfigArray(mode, tabIdx);
                    if (confArray == null || btnIdx < 0 || btnIdx >= confArray.Length)
                    {
                        continue;
                    }

                    Form1.ButtonConfig entry = confArray[btnIdx];
                    string token;
                    if (entry == null || !TryGetPureDecoratorDisplayToken(entry.Lower, out token))
                    {
                        continue;
                    }

                    // Skip an assignment already reached through another source.
                    string controllerMappingKey = "C:" + mode + ":" + tabIdx + ":" + btnIdx;
                    if (!visitedMappings.Add(controllerMappingKey))
                    {
                        continue;
                    }

                    if (seenLabels.Add(token))
                    {
                        decoratorTokens.Add(token);
                    }
                    // The raw controller code is stored, which matches the raw code that
                    // TryBuildDecoratorPressedHudText checks against.
                    decoratorSources.Add(controllerCode);
                }

                // True only when at least one token was found; sources without tokens cannot
                // occur, since both are added together.
                return decoratorTokens.Count > 0;
            }
            catch
            {
                // Partial results are discarded on an exception so callers never act on half-built
                // lists.
                decoratorTokens.Clear();
                decoratorSources.Clear();
                return false;
            }
        }

        /// <summary>
        /// Puts decorator tokens in front of the "+"-separated tokens of a mapping row and removes
        /// case-insensitive duplicates. Example: "A+B (Tx2)" with decorators X and a gives "X+a+B
        /// (Tx2)", because "A" duplicates "a".
        /// </summary>
        private static string MergeDecoratorTokensIntoMappedText(string mappedText, IEnumerable<string> decoratorTokens)
        {
            try
            {
                string rowText = (mappedText ?? string.Empty).Trim();
                // Blank rows and the "-" placeholder are returned as they are, so decorators are
                // never added to an empty mapping.
                if (string.IsNullOrWhiteSpace(rowText) || rowText == "-")
                {
                    return rowText;
                }

                string tail = string.Empty;
                // Everything from the first " (Tx" onward, matched case-insensitively, is kept as
                // a tail and reattached unchanged after the merge.
                int txStart = rowText.IndexOf(" (Tx", StringComparison.OrdinalIgnoreCase);
                if (txStart >= 0)
                {
                    tail = rowText.Substring(txStart);
                    rowText = rowText.Substring(0, txStart).Trim();
                }

                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                List<string> normalTokens = new List<string>();
                // Empty segments are removed, so "A++B" yields A and B.
                foreach (string tokenIn in rowText.Split(new char[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string token = tokenIn.Trim();
                    if (token.Length == 0)
                    {
                        continue;
                    }
                    if (seen.Add(token))
                    {
                        normalTokens.Add(token);
                    }
                }

                List<string> mergedTokens = new List<string>();
                HashSet<string> seenMerged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string d in decoratorTokens)
                {
                    string token = (d ?? string.Empty).Trim();
                    if (token.Length == 0)
                    {
                        continue;
                    }
                    if (seenMerged.Add(token))
                    {
                        mergedTokens.Add(token);
                    }
                }

                // Row tokens follow decorator tokens, and a row token that matches a decorator is
                // dropped, so decorators keep their position.
                foreach (string token in normalTokens)
                {
                    if (seenMerged.Add(token))
                    {
                        mergedTokens.Add(token);
                    }
                }

                string merged = string.Join("+", mergedTokens);
                if (!string.IsNullOrWhiteSpace(tail))
                {
                    merged += tail;
                }

                // If nothing survives, for example a row of "+ +" with no decorators, the original
                // untrimmed text is returned.
                return string.IsNullOrWhiteSpace(merged) ? (mappedText ?? string.Empty) : merged;
            }
            catch
            {
                return (mappedText ?? string.Empty).Trim();
            }
        }

        /// <summary>
        /// Builds HUD text from decorator tokens. With passthrough off only the tokens are shown;
        /// with it on, the pressed keys and controller codes that did not produce a token are
        /// appended.
        /// </summary>
        private bool TryBuildDecoratorPressedHudText(Keys[] keysSnapshot, string[] controllerSnapshot, out string text)
        {
            text = string.Empty;

            try
            {
                if (mainSettings == null)
                {
                    return false;
                }

                UiMode mode = GetExecutionMode();
                List<string> decoratorTokens;
                HashSet<string> decoratorSources;
                if (!TryCollectActiveDecoratorTokens(keysSnapshot, controllerSnapshot, mode, out decoratorTokens, out decoratorSources) ||
                    decoratorTokens.Count == 0)
                {
                    return false;
                }

                // Passthrough off: the decorators alone form the text, for example "X+Y".
                if (!IsPassthroughEnabledForMode(mode))
                {
                    text = string.Join("+", decoratorTokens);
                    return text.Length > 0;
                }

                // Passthrough on: other pressed sources are collected in snapshot order and
                // deduplicated by their display text.
                List<string> sourceParts = new List<string>();
                HashSet<string> seenSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (Keys keyRawIn in keysSnapshot)
                {
                    // Same 0xFFFF masking as the collector, so the key names match the strings
                    // stored in decoratorSources.
                    Keys key = (Keys)((int)keyRawIn & 0xFFFF);
                    if (hyperTriggerKey.HasValue && key == hyperTriggerKey.Value)
                    {
                        continue;
                    }
                    if (ultraTriggerKey.HasValue && key == ultraTriggerKey.Value)
                    {
                        continue;
                    }
                    if (PhysicalLayerTriggerMatches(hyperPhysicalTriggerKey, key) || PhysicalLayerTriggerMatches(ultraPhysicalTriggerKey, key))
                    {
                        continue;
                    }

                    // Keys that already produced a decorator token are left out so they are not
                    // shown twice.
                    if (decoratorSources.Contains(key.ToString()))
                    {
                        continue;
                    }

                    // Modifiers map to fixed uppercase names, and other keys go through
                    // FormatPressedKeyboardPart.
                    string mod = null;
                    switch (key)
                    {
                        case Keys.ControlKey:
                        case Keys.LControlKey:
                        case Keys.RControlKey:
                            mod = "CTRL";
                            break;
                        case Keys.ShiftKey:
                        case Keys.LShiftKey:
                        case Keys.RShiftKey:
                            mod = "SHIFT";
                            break;
                        case Keys.Menu:
                        case Keys.LMenu:
                        case Keys.RMenu:
                        case Keys.Alt:
                            mod = "ALT";
                            break;
                        case Keys.LWin:
                        case Keys.RWin:
                            mod = "WIN";
                            break;
                        default:
                            mod = FormatPressedKeyboardPart(key.ToString(), null);
                            break;
                    }

                    // Left and right variants map to the same name, so holding both Shift keys
                    // adds a single "SHIFT".
                    if (!string.IsNullOrWhiteSpace(mod) && seenSources.Add(mod))
                    {
                        sourceParts.Add(mod);
                    }
                }

                foreach (string controllerCode in controllerSnapshot)
                {
                    // Physical layer trigger buttons are hidden here, as in the PRESSED label.
                    if (!string.IsNullOrWhiteSpace(hyperPhysicalTriggerController) && string.Equals(controllerCode, hyperPhysicalTriggerController, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (!string.IsNullOrWhiteSpace(ultraPhysicalTriggerController) && string.Equals(controllerCode, ultraPhysicalTriggerController, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (decoratorSources.Contains(controllerCode))
                    {
                        continue;
                    }

                    // Controller codes are formatted with the user's pad button names in the
                    // pressed-list context.
                    string displayText = ControllerDisplayFormatter.Format(
                        controllerCode,
                        mainSettings.PadButtonNames,
                        ControllerDisplayFormatter.DisplayContext.PressedList);

                    if (!string.IsNullOrWhiteSpace(displayText) && seenSources.Add(displayText))
                    {
                        sourceParts.Add(displayText);
                    }
                }

                // Decorator tokens always come first. Tokens "X" plus sources "CTRL" and "A" give
                // "X+CTRL+A".
                List<string> finalParts = new List<string>();
                finalParts.AddRange(decoratorTokens);
                finalParts.AddRange(sourceParts);

                if (finalParts.Count == 0)
                {
                    return false;
                }

                text = string.Join("+", finalParts);
                return text.Length > 0;
            }
            catch
            {
                // Any exception leaves the output empty and returns false, so the caller falls
                // back to the mapping or pressed display.
                text = string.Empty;
                return false;
            }
        }
    }
}
