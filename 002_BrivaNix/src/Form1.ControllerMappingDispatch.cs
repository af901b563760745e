/*
 * Routes pressed inputs to configured mappings for the current execution mode. It starts hold or
 * turbo output and rewrites the debug mapping labels and HUD text for that mode. Raw parts from
 * BuildRuntimeInputPartSet are tried in a fixed order: first as a ControllerBinding, then as a
 * canonical system input switch id, then as a Keys value. A matched tab and row are resolved
 * through GetTabConfigArray, and the TryStart methods record chord and mode state in the shared
 * _activeControllerMappingModeByInput, _firedControllerChordParts, _activeControllerChordHoldParts
 * and _activeControllerChordTurboParts dictionaries. Each display method first resets all four
 * layer labels, then writes only the label for its mode. Snapshots of pressedControllerCodes are
 * always copied under _inputStateLock before they are iterated.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BrivaNix.Controllers;

namespace BrivaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Resets every layer label to its "none" text, then clears the HUD pressed display from
        /// physical state. ReconcileRuntimeMappingsAfterLayerStateChange calls this when no pressed
        /// input could be shown.
        /// </summary>
        private void ClearControllerDebugMappingDisplay()
        {
            ClearAllLayerMappingLabelsOnly();

            // 初期化中/未取得時/モード中だけ離した時は HUD の押下表示を残さない。
            // Result は別物なのでここでは触らない。
            ClearUsRuntimeHudByPhysicalState();
        }

        /// <summary>
        /// The Normal and Hyper labels are written without a null check, while the Ultra and
        /// Ultimate labels are checked because either may be null. The result text is not touched
        /// here.
        /// </summary>
        private void ClearAllLayerMappingLabelsOnly()
        {
            labelNormalMap.Text = Strings.NormalMapNone;
            labelHyperMap.Text = Strings.HyperMapNone;
            if (labelUltraMap != null) labelUltraMap.Text = Strings.UltraMapNone;
            if (labelUltimateMap != null) labelUltimateMap.Text = Strings.UltimateMapNone;
        }

        /// <summary>
        /// Converts one raw input part into a Keys value, for example "ctrl" to Keys.ControlKey or
        /// "F5" to Keys.F5. A part that is blank after normalization returns false and leaves key
        /// as Keys.None.
        /// </summary>
        private static bool TryRuntimeInputPartToKey(string rawPart, out Keys key)
        {
            key = Keys.None;
            string normalized = NormalizeRuntimeInputPart(rawPart);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            // These aliases are checked before the enum parse. "CTRL" and "WIN" are not Keys
            // member names, and "SHIFT" and "ALT" would otherwise parse to the Keys.Shift and
            // Keys.Alt modifier flags rather than to key codes. "WIN" always maps to the left
            // Windows key.
            if (normalized.Equals("CTRL", StringComparison.OrdinalIgnoreCase)) { key = Keys.ControlKey; return true; }
            if (normalized.Equals("SHIFT", StringComparison.OrdinalIgnoreCase)) { key = Keys.ShiftKey; return true; }
            if (normalized.Equals("ALT", StringComparison.OrdinalIgnoreCase)) { key = Keys.Menu; return true; }
            if (normalized.Equals("WIN", StringComparison.OrdinalIgnoreCase)) { key = Keys.LWin; return true; }

            // The parse is case-insensitive and, like any Enum.TryParse, also accepts numeric
            // text. On failure key is left as Keys.None.
            return Enum.TryParse(normalized, true, out key);
        }

        /// <summary>
        /// Clears the pressed HUD only if its current text equals the released binding formatted
        /// for the PressedList context, compared case-insensitively. Releasing one button therefore
        /// leaves text alone that another input has since written. Every exception is swallowed.
        /// </summary>
        private void ClearPressedHudIfMatchesReleasedController(ControllerBinding binding)
        {
            try
            {
                if (hudForm == null || hudForm.IsDisposed) return;
                if (mainSettings == null) return;

                string released = ControllerDisplayFormatter.Format(
                    binding.ToString(),
                    mainSettings.PadButtonNames,
                    ControllerDisplayFormatter.DisplayContext.PressedList);
                // A binding that formats to blank text never clears the HUD.
                if (string.IsNullOrWhiteSpace(released)) return;

                string currentPressed = GetUsRuntimePressedHudText();
                if (!string.Equals(currentPressed, released, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                // Logging is wrapped in its own try so that a logging failure cannot reach the
                // outer catch and skip the clear below.
                try { AppLogger.Info($"[HUD_DIAG] ClearPressedHudIfMatchesReleasedController binding={binding} display={released}"); } catch { }
                SetUsRuntimePressedHud(null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Restarts output for every currently pressed part and returns true if at least one
        /// mapping started. Unlike the refresh path, it does not stop at the first match. It passes
        /// updateDisplay false, so labels are left to
        /// RefreshControllerDebugMappingFromCurrentPressed.
        /// </summary>
        private bool ReactivateControllerMappingsFromCurrentPressed()

        {
            // Nothing is restarted while a mode switch is in progress or a modal UI is open.
            if (isSwitchingMode || IsUiModalOpen)
            {
                return false;
            }

            // Layer trigger inputs are excluded, so a layer trigger button is not itself
            // dispatched as a mapping.
            HashSet<string> parts = BuildRuntimeInputPartSet(includeLayerTriggers: false);
            if (parts.Count == 0)
            {
                return false;
            }

            UiMode execMode = GetExecutionMode();
            bool started = false;

            // Each part is classified once, in this order: controller binding, then system switch
            // id, then key. A part that parses as a binding never reaches the other branches, even
            // when no mapping matches it.
            foreach (var raw in parts)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;

                if (ControllerBinding.TryParse(raw, out var binding))
                {
                    int tabIndex, rowIndex;
                    string matchedInputId;
                    string[] chordParts;
                    // Lookup and start must both succeed. The lookup supplies the tab, row,
                    // matched input id and chord parts, and the start rejects rows that are out of
                    // range or empty.
                    if (TryFindBestControllerMapping(execMode, binding, allowSingle: true, out tabIndex, out rowIndex, out matchedInputId, out chordParts)
                        && TryStartMatchedRuntimeControllerMapping(execMode, binding, tabIndex, rowIndex, matchedInputId, chordParts, updateDisplay: false, startOutput: true))
                    {
                        started = true;
                    }

                    continue;
                }

                if (SystemInputSwitchRouter.IsCanonicalId(raw))
                {
                    int tabIndex, rowIndex;
                    string matchedInputId;
                    string[] chordParts;
                    // A system switch id has no physical key, so Keys.None is passed as the key.
                    if (TryFindBestSystemInputSwitchMapping(execMode, raw, allowSingle: true, out tabIndex, out rowIndex, out matchedInputId, out chordParts)
                        && TryStartMatchedRuntimeKeyMapping(execMode, Keys.None, tabIndex, rowIndex, matchedInputId, chordParts, updateDisplay: false, startOutput: true))
                    {
                        started = true;
                    }
                    continue;
                }

                // Keyboard parts use the mixed mapping lookup for a physical key rather than the
                // single-input controller lookup.
                if (TryRuntimeInputPartToKey(raw, out Keys key)
                    && TryFindBestMixedMappingForPhysicalKey(execMode, key, out int tabIndexKey, out int rowIndexKey, out string matchedInputIdKey, out string[] chordPartsKey)
                    && TryStartMatchedRuntimeKeyMapping(execMode, key, tabIndexKey, rowIndexKey, matchedInputIdKey, chordPartsKey, updateDisplay: false, startOutput: true))
                {
                    started = true;
                }
            }

            return started;
        }

        /// <summary>
        /// Display-only counterpart of the reactivation pass. It uses the same classification but
        /// passes updateDisplay true and startOutput false, so no output starts. It returns at the
        /// first part that is displayed, taken in the set's enumeration order, which HashSet does
        /// not define.
        /// </summary>
        private bool RefreshControllerDebugMappingFromCurrentPressed()
        {
            // Only an open modal UI blocks this refresh; a mode switch in progress does not.
            if (IsUiModalOpen)
            {
                return false;
            }

            HashSet<string> pressedControllers = BuildRuntimeInputPartSet(includeLayerTriggers: false);
            UiMode execMode = GetExecutionMode();

            // When the set is empty, or no part matched, control falls through to the pure
            // decorator fallback below.
            if (pressedControllers.Count > 0)
            {
                foreach (var raw in pressedControllers)
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;

                    if (ControllerBinding.TryParse(raw, out var binding))
                    {
                        int tabIndex, rowIndex;
                        string matchedInputId;
                        string[] chordParts;
                        if (TryFindBestControllerMapping(execMode, binding, allowSingle: true, out tabIndex, out rowIndex, out matchedInputId, out chordParts)
                            && TryStartMatchedRuntimeControllerMapping(execMode, binding, tabIndex, rowIndex, matchedInputId, chordParts, updateDisplay: true, startOutput: false))
                        {
                            return true;
                        }
                        continue;
                    }

                    if (SystemInputSwitchRouter.IsCanonicalId(raw))
                    {
                        int tabIndex, rowIndex;
                        string matchedInputId;
                        string[] chordParts;
                        if (TryFindBestSystemInputSwitchMapping(execMode, raw, allowSingle: true, out tabIndex, out rowIndex, out matchedInputId, out chordParts)
                            && TryStartMatchedRuntimeKeyMapping(execMode, Keys.None, tabIndex, rowIndex, matchedInputId, chordParts, updateDisplay: true, startOutput: false))
                        {
                            return true;
                        }
                        continue;
                    }

                    if (TryRuntimeInputPartToKey(raw, out Keys key)
                        && TryFindBestMixedMappingForPhysicalKey(execMode, key, out int tabIndexKey, out int rowIndexKey, out string matchedInputIdKey, out string[] chordPartsKey)
                        && TryStartMatchedRuntimeKeyMapping(execMode, key, tabIndexKey, rowIndexKey, matchedInputIdKey, chordPartsKey, updateDisplay: true, startOutput: false))
                    {
                        return true;
                    }
                }
            }

            // comboJoy 側に残っていない場合でも、純デコレータだけ残っているなら
            // main 側の最終押下キーから「-」表示を復元する。
            return TryRefreshPureDecoratorDebugMappingFromRawPressed(execMode);
        }

        /// <summary>
        /// Starts a matched controller mapping, updates its display, or both. It returns false only
        /// when the tab array is null, the row is out of range, or the row or its Lower setting is
        /// null. While testAreaActive is set, no output starts, but the display may still update
        /// and the method still returns true.
        /// </summary>
        private bool TryStartMatchedRuntimeControllerMapping(UiMode execMode, ControllerBinding binding, int tabIndex, int rowIndex, string matchedInputId, string[] chordParts, bool updateDisplay, bool startOutput = true)
        {
            ButtonConfig[] runtimeConfig = GetTabConfigArray(execMode, tabIndex);
            if (runtimeConfig == null || rowIndex < 0 || rowIndex >= runtimeConfig.Length)
            {
                return false;
            }

            ButtonConfig cfg = runtimeConfig[rowIndex];
            if (cfg == null || cfg.Lower == null)
            {
                return false;
            }

            bool executesOutput = startOutput && !testAreaActive;
            if (executesOutput)
            {
                // For a chord of two or more parts, mappings shadowed by the matched input are
                // stopped before the new chord is recorded and started.
                if (chordParts != null && chordParts.Length >= 2)
                {
                    StopRuntimeMappingsShadowedByMatchedInput(matchedInputId);
                }
                // Keyed by the matched input id, so a later start of the same id overwrites the
                // recorded mode.
                _activeControllerMappingModeByInput[matchedInputId] = execMode;
                // Turbo mappings record their chord parts only in the turbo dictionary. Non-turbo
                // chords are recorded in both the fired and hold dictionaries before the hold
                // starts. Single inputs record no parts.
                if (cfg.Lower.Turbo)
                {
                    StartControllerTurbo(matchedInputId, cfg.Lower);
                    if (chordParts != null && chordParts.Length >= 2)
                    {
                        _activeControllerChordTurboParts[matchedInputId] = chordParts;
                    }
                }
                else
                {
                    if (chordParts != null && chordParts.Length >= 2)
                    {
                        _firedControllerChordParts[matchedInputId] = chordParts;
                        _activeControllerChordHoldParts[matchedInputId] = chordParts;
                    }
                    StartControllerOutputHold(matchedInputId, cfg.Lower);
                }
            }

            if (updateDisplay)
            {
                // A "+" in the matched id marks a combined input, which is shown through the
                // resolved-input display whatever the mode. Single ids go to the Normal, Hyper or
                // other-mode display.
                if (matchedInputId.Contains("+"))
                {
                    UpdateDebugMappingForControllerResolvedInput(matchedInputId, execMode, tabIndex, rowIndex, cfg.Lower);
                }
                else if (execMode == UiMode.Normal)
                {
                    UpdateDebugMappingForController(binding, forHyper: false, tabIndex, rowIndex, cfg.Lower);
                }
                else if (execMode == UiMode.Hyper)
                {
                    UpdateDebugMappingForController(binding, forHyper: true, tabIndex, rowIndex, cfg.Lower);
                }
                else
                {
                    UpdateDebugMappingForControllerOtherModes(binding, execMode, tabIndex, rowIndex, cfg.Lower);
                }
            }

            return true;
        }

        /// <summary>
        /// Key-side twin of the controller start. Output handling is identical, but the display
        /// always goes through the resolved-input method and passes the keys the match consumed.
        /// </summary>
        private bool TryStartMatchedRuntimeKeyMapping(UiMode execMode, Keys key, int tabIndex, int rowIndex, string matchedInputId, string[] chordParts, bool updateDisplay, bool startOutput = true)
        {
            ButtonConfig[] runtimeConfig = GetTabConfigArray(execMode, tabIndex);
            if (runtimeConfig == null || rowIndex < 0 || rowIndex >= runtimeConfig.Length)
            {
                return false;
            }

            ButtonConfig cfg = runtimeConfig[rowIndex];
            if (cfg == null || cfg.Lower == null)
            {
                return false;
            }

            bool executesOutput = startOutput && !testAreaActive;
            if (executesOutput)
            {
                if (chordParts != null && chordParts.Length >= 2)
                {
                    StopRuntimeMappingsShadowedByMatchedInput(matchedInputId);
                }
                _activeControllerMappingModeByInput[matchedInputId] = execMode;
                if (cfg.Lower.Turbo)
                {
                    StartControllerTurbo(matchedInputId, cfg.Lower);
                    if (chordParts != null && chordParts.Length >= 2)
                    {
                        _activeControllerChordTurboParts[matchedInputId] = chordParts;
                    }
                }
                else
                {
                    if (chordParts != null && chordParts.Length >= 2)
                    {
                        _firedControllerChordParts[matchedInputId] = chordParts;
                        _activeControllerChordHoldParts[matchedInputId] = chordParts;
                    }
                    StartControllerOutputHold(matchedInputId, cfg.Lower);
                }
            }

            if (updateDisplay)
            {
                // Each chord part is parsed as a Keys value, with unparseable parts becoming
                // Keys.None, and the physical key is appended. Example: parts ["LShiftKey","Q"]
                // with key Q give [LShiftKey, Q, Q]. On the system switch path key is Keys.None,
                // so None is appended.
                UpdateDebugMappingForControllerResolvedInput(matchedInputId, execMode, tabIndex, rowIndex, cfg.Lower,
                    (chordParts ?? new string[0]).Select(p => Enum.TryParse(p, true, out Keys k) ? k : Keys.None).Append(key));
            }

            return true;
        }

        /// <summary>
        /// Order matters here. Pressed state is pruned and synced first, each in its own swallowed
        /// try so one failure does not skip the rest. Mappings no longer matching are stopped
        /// before reactivation. The display is refreshed or, when nothing can be shown, cleared.
        /// The pressed label and shortcut runtimes are updated last.
        /// </summary>
        private void ReconcileRuntimeMappingsAfterLayerStateChange()
        {
            try { PruneStalePressedInputs(); } catch { }
            try { SyncPressedControllerCodesWithLiveSnapshot(); } catch { }

            // A null argument is passed here; what it filters is decided inside
            // StopControllerMappingsNotMatchingCurrentPressed.
            StopControllerMappingsNotMatchingCurrentPressed(null);
            ReactivateControllerMappingsFromCurrentPressed();

            if (!RefreshControllerDebugMappingFromCurrentPressed())
            {
                ClearControllerDebugMappingDisplay();
            }

            UpdatePressedLabelFromInputs();
            UpdateInputShortcutRuntimes();
        }

        /// <summary>
        /// Handles one controller binding event. Unlike TryStartMatchedRuntimeControllerMapping, it
        /// neither stops shadowed mappings nor records the mode per input, and it updates the
        /// display even while the test area is active.
        /// </summary>
        private void HandleControllerInput(ControllerBinding binding, bool allowSingle = true)
        {
            // 排他切替中のゴーストを遮断（既存キー系 HandleHyperSwitch と整合）
            if (isSwitchingMode)
            {
                return;
            }

            UiMode execMode = GetExecutionMode();
            if (!TryFindBestControllerMapping(execMode, binding, allowSingle, out int tabIndex, out int rowIndex, out string matchedInputId, out string[] chordParts))
            {
                return;
            }

            // Only a null tab array is rejected here; rowIndex is used as returned by
            // TryFindBestControllerMapping.
            ButtonConfig[] runtimeConfig = GetTabConfigArray(execMode, tabIndex);
            if (runtimeConfig == null)
            {
                return;
            }

            ButtonConfig cfg = runtimeConfig[rowIndex];

            if (!testAreaActive)
            {
                if (cfg.Lower != null && cfg.Lower.Turbo)
                {
                    StartControllerTurbo(matchedInputId, cfg.Lower);
                    if (chordParts != null && chordParts.Length >= 2)
                        _activeControllerChordTurboParts[matchedInputId] = chordParts;
                }
                else if (chordParts != null && chordParts.Length >= 2)
                {
                    // A non-turbo chord fires only if no chord is recorded for this id, or the
                    // recorded parts are not all still down. Example: "A+B" fires and is stored; a
                    // repeat event while A and B stay held finds both down and is skipped; after
                    // either is released, the next press fires again.
                    if (!_firedControllerChordParts.TryGetValue(matchedInputId, out string[] existingChordParts)
                        || !AreAllPartsDown(existingChordParts))
                    {
                        _firedControllerChordParts[matchedInputId] = chordParts;
                        _activeControllerChordHoldParts[matchedInputId] = chordParts;
                        StartControllerOutputHold(matchedInputId, cfg.Lower);
                    }
                }
                else
                {
                    StartControllerOutputHold(matchedInputId, cfg.Lower);
                }
            }

            if (matchedInputId.Contains("+"))
            {
                UpdateDebugMappingForControllerResolvedInput(matchedInputId, execMode, tabIndex, rowIndex, cfg.Lower);
            }
            else if (execMode == UiMode.Normal)
            {
                UpdateDebugMappingForController(binding, false, tabIndex, rowIndex, cfg.Lower);
            }
            else if (execMode == UiMode.Hyper)
            {
                UpdateDebugMappingForController(binding, true, tabIndex, rowIndex, cfg.Lower);
            }
            else
            {
                UpdateDebugMappingForControllerOtherModes(binding, execMode, tabIndex, rowIndex, cfg.Lower);
            }
        }


        /// <summary>
        /// Shows a combined or key-resolved input. The output text is built with the US display
        /// name, and the input is formatted in the DebugMapping context. All labels are reset, then
        /// only the label for execMode is set. The HUD text and the label asset keyed by tab and
        /// row are applied for every mode.
        /// </summary>
        private void UpdateDebugMappingForControllerResolvedInput(string rawInputId, UiMode execMode, int tabIndex, int rowIndex, MappingSetting output, IEnumerable<Keys>? consumedKeys = null)
        {
            string outText = BuildMappingDisplayText(output);
            HudSettingsForm.HudPreviewMode usPreviewMode = GetUsPreviewMode(execMode);
            string usKey = BuildUsDisplayKey(usPreviewMode, tabIndex, rowIndex);
            outText = ApplyUsDisplayName(execMode, tabIndex, rowIndex, outText); // US表示名

            string inText = ControllerDisplayFormatter.Format(rawInputId, mainSettings.PadButtonNames, ControllerDisplayFormatter.DisplayContext.DebugMapping);

            labelNormalMap.Text = Strings.NormalMapNone;
            labelHyperMap.Text = Strings.HyperMapNone;
            if (labelUltraMap != null) labelUltraMap.Text = Strings.UltraMapNone;
            if (labelUltimateMap != null) labelUltimateMap.Text = Strings.UltimateMapNone;

            // The split id parts and the consumed keys are passed on so the HUD text can be
            // resolved against what was actually pressed.
            string[] parts = SplitRuntimeInputIds(rawInputId).ToArray();
            string usHudText = ResolveUsRuntimeHudTextForMode(execMode, outText, parts, consumedKeys, output);
            // Modes other than the four known ones fall back to the Normal format. No label is
            // written for them, but the HUD still receives the text.
            string debugText = execMode switch
            {
                UiMode.Normal => string.Format(Strings.NormalMapFormat, inText, usHudText),
                UiMode.Hyper => string.Format(Strings.HyperMapFormat, inText, usHudText),
                UiMode.Ultra => string.Format(Strings.UltraMapFormat, inText, usHudText),
                UiMode.Ultimate => string.Format(Strings.UltimateMapFormat, inText, usHudText),
                _ => string.Format(Strings.NormalMapFormat, inText, usHudText)
            };

            if (execMode == UiMode.Normal)
            {
                labelNormalMap.Text = debugText;
            }
            else if (execMode == UiMode.Hyper)
            {
                labelHyperMap.Text = debugText;
            }
            else if (execMode == UiMode.Ultra && labelUltraMap != null)
            {
                labelUltraMap.Text = debugText;
            }
            else if (execMode == UiMode.Ultimate && labelUltimateMap != null)
            {
                labelUltimateMap.Text = debugText;
            }

            TrySetUsRuntimeHudText(usHudText);
            TryApplyUsRuntimeLabelAsset(usKey, playSound: true);
        }


        /// <summary>
        /// Display for modes other than Normal and Hyper. Only the Ultra and Ultimate labels can be
        /// written; any other mode just ends with every label cleared.
        /// </summary>
        private void UpdateDebugMappingForControllerOtherModes(ControllerBinding binding, UiMode execMode, int tabIndex, int rowIndex, MappingSetting output)
        {
            string outText = BuildMappingDisplayText(output);
            HudSettingsForm.HudPreviewMode usPreviewMode = GetUsPreviewMode(execMode);
            string usKey = BuildUsDisplayKey(usPreviewMode, tabIndex, rowIndex);
            outText = ApplyUsDisplayName(execMode, tabIndex, rowIndex, outText); // US表示名

            // The binding's string form is the only input part here, both for the label text and,
            // below, for resolving the HUD text.
            string inText = ControllerDisplayFormatter.Format(binding.ToString(), mainSettings.PadButtonNames, ControllerDisplayFormatter.DisplayContext.DebugMapping);

            labelNormalMap.Text = Strings.NormalMapNone;
            labelHyperMap.Text = Strings.HyperMapNone;
            if (labelUltraMap != null) labelUltraMap.Text = Strings.UltraMapNone;
            if (labelUltimateMap != null) labelUltimateMap.Text = Strings.UltimateMapNone;

            // 通常/ハイパー対称にするため、法則名/固有名/そのまま出力ラベルは消さず表示名表示を維持する。
            string usHudText = ResolveUsRuntimeHudTextForMode(execMode, outText, new[] { binding.ToString() }, null, output);
            string debugText = execMode switch
            {
                UiMode.Ultra => string.Format(Strings.UltraMapFormat, inText, usHudText),
                UiMode.Ultimate => string.Format(Strings.UltimateMapFormat, inText, usHudText),
                _ => string.Format(Strings.NormalMapFormat, inText, usHudText)
            };

            if (execMode == UiMode.Ultra && labelUltraMap != null)
            {
                labelUltraMap.Text = debugText;
            }
            else if (execMode == UiMode.Ultimate && labelUltimateMap != null)
            {
                labelUltimateMap.Text = debugText;
            }

            // Unlike the resolved-input path, the HUD text and label asset are applied only while
            // the HUD form exists and is not disposed.
            if (hudForm != null && !hudForm.IsDisposed)
            {
                TrySetUsRuntimeHudText(usHudText);
                TryApplyUsRuntimeLabelAsset(usKey, playSound: true);
            }
        }

        /// <summary>
        /// comboJoy 側で追加ボタン表示を消されても、
        /// pressedControllerCodes に純デコレータが残っていれば [DU] 等を復元する。
        /// </summary>
        private bool TryRefreshPureDecoratorDebugMappingFromRawPressed(UiMode execMode)
        {
            // The pressed codes are copied under the lock so the loop below runs on a snapshot
            // without holding the lock.
            string[] pressed;
            try
            {
                lock (_inputStateLock)
                {
                    pressed = new string[pressedControllerCodes.Count];
                    pressedControllerCodes.CopyTo(pressed);
                }

                if (pressed.Length == 0) return false;

                // The first parsed binding that resolves to a valid row whose Lower setting yields
                // a pure decorator token is displayed, and the method returns true. Any exception
                // returns false.
                foreach (string raw in pressed)
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    if (!ControllerBinding.TryParse(raw, out ControllerBinding binding)) continue;

                    if (!FindButtonIndexAcrossTabsController(execMode, binding, out int tabIndex, out int rowIndex))
                    {
                        continue;
                    }

                    ButtonConfig[] runtimeConfig = GetTabConfigArray(execMode, tabIndex);
                    if (runtimeConfig == null || rowIndex < 0 || rowIndex >= runtimeConfig.Length)
                    {
                        continue;
                    }

                    ButtonConfig cfg = runtimeConfig[rowIndex];
                    if (cfg == null) continue;

                    // Rows whose output is not a pure decorator are skipped, so ordinary mappings
                    // are never restored through this fallback.
                    if (!TryGetPureDecoratorDisplayToken(cfg.Lower, out _)) continue;

                    if (execMode == UiMode.Normal)
                    {
                        UpdateDebugMappingForController(binding, false, tabIndex, rowIndex, cfg.Lower);
                    }
                    else if (execMode == UiMode.Hyper)
                    {
                        UpdateDebugMappingForController(binding, true, tabIndex, rowIndex, cfg.Lower);
                    }
                    else
                    {
                        UpdateDebugMappingForControllerOtherModes(binding, execMode, tabIndex, rowIndex, cfg.Lower);
                    }

                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Display for Normal or Hyper. If more than one pressed code remains after dropping blanks
        /// and the Hyper and Ultra physical trigger codes, the whole set is shown as a combo.
        /// Otherwise only this binding is shown. The combo path returns early, so the
        /// single-binding path runs only without a combo.
        /// </summary>
        private void UpdateDebugMappingForController(ControllerBinding binding, bool forHyper, int tabIndex, int rowIndex, MappingSetting output)
        {
            string outText = BuildMappingDisplayText(output);
            outText = ApplyUsDisplayName(forHyper, tabIndex, rowIndex, outText); // US表示名

            string inText = ControllerDisplayFormatter.Format(binding.ToString(), mainSettings.PadButtonNames, ControllerDisplayFormatter.DisplayContext.DebugMapping);

            ClearAllLayerMappingLabelsOnly();

            if (forHyper)
            {
                string[] possibleCombos;
                lock (_inputStateLock)
                {
                    possibleCombos = new string[pressedControllerCodes.Count];
                    pressedControllerCodes.CopyTo(possibleCombos);
                }

                if (possibleCombos.Length > 0)
                {
                    List<string> filtered = new List<string>(possibleCombos.Length);
                    foreach (var code in possibleCombos)
                    {
                        if (string.IsNullOrWhiteSpace(code)) continue;
                        // Trigger codes are removed so that holding a layer trigger plus one
                        // button is shown as a single input, not a combo.
                        if (!string.IsNullOrWhiteSpace(hyperPhysicalTriggerController) && string.Equals(code, hyperPhysicalTriggerController, StringComparison.OrdinalIgnoreCase)) continue;
                        if (!string.IsNullOrWhiteSpace(ultraPhysicalTriggerController) && string.Equals(code, ultraPhysicalTriggerController, StringComparison.OrdinalIgnoreCase)) continue;
                        filtered.Add(code);
                    }
                    possibleCombos = filtered.ToArray();
                }
                if (possibleCombos.Length > 1)
                {
                    // Sorting case-insensitively gives the same text for the same set whatever the
                    // press order; for example {"b","A"} becomes ["A","b"].
                    Array.Sort(possibleCombos, StringComparer.OrdinalIgnoreCase);
                    string joyInputText = BuildControllerComboInputText(possibleCombos);
                    string joyOutputText = BuildHyperControllerComboOutputText(possibleCombos);
                    string joyUsHudText = ResolveUsRuntimeHudTextForMode(UiMode.Hyper, joyOutputText, possibleCombos, null, null);

                    labelNormalMap.Text = Strings.NormalMapNone;
                    labelHyperMap.Text = string.Format(Strings.HyperMapFormat, joyInputText, joyUsHudText);
                    TrySetUsRuntimeHudText(joyUsHudText);

                    try
                    {
                        List<(int tabIndex, int rowIndex)> joyPressed = new List<(int tabIndex, int rowIndex)>();
                        foreach (var code in possibleCombos)
                        {
                            // Only codes that parse and resolve to a Hyper row are collected for
                            // the combo key lookup.
                            if (ControllerBinding.TryParse(code, out var b) && FindButtonIndexAcrossTabsController(true, b, out int ti, out int ri))
                                joyPressed.Add((ti, ri));
                        }
                        if (TryFindHsComboKeyFromPressed(UiMode.Hyper, joyPressed, out string joyKey))
                        {
                            TryApplyUsRuntimeLabelAsset(joyKey, playSound: true);
                        }
                        else
                        {
                            // When no combo key matches, the label asset is cleared without a
                            // sound.
                            TryApplyUsRuntimeLabelAsset(null, playSound: false);
                        }
                    }
                    catch
                    {
                    }
                    return;
                }

                string usHudText = ResolveUsRuntimeHudTextForMode(UiMode.Hyper, outText, new[] { binding.ToString() }, null, output);
                labelNormalMap.Text = Strings.NormalMapNone;
                labelHyperMap.Text = string.Format(Strings.HyperMapFormat, inText, usHudText);
                TrySetUsRuntimeHudText(usHudText);
                TryApplyUsRuntimeLabelAsset(BuildUsDisplayKey(GetUsPreviewMode(UiMode.Hyper), tabIndex, rowIndex), playSound: true);
            }
            else
            {
                // In the Normal branch the whole combo attempt is inside a try. If it throws,
                // control falls through to the single-binding display below instead of returning.
                try
                {
                    string[] possibleCombos;
                    lock (_inputStateLock)
                    {
                        possibleCombos = new string[pressedControllerCodes.Count];
                        pressedControllerCodes.CopyTo(possibleCombos);
                    }

                    if (possibleCombos.Length > 0)
                    {
                        List<string> filtered = new List<string>(possibleCombos.Length);
                        foreach (var code in possibleCombos)
                        {
                            if (string.IsNullOrWhiteSpace(code)) continue;
                            if (!string.IsNullOrWhiteSpace(hyperPhysicalTriggerController) && string.Equals(code, hyperPhysicalTriggerController, StringComparison.OrdinalIgnoreCase)) continue;
                            if (!string.IsNullOrWhiteSpace(ultraPhysicalTriggerController) && string.Equals(code, ultraPhysicalTriggerController, StringComparison.OrdinalIgnoreCase)) continue;
                            filtered.Add(code);
                        }
                        possibleCombos = filtered.ToArray();
                    }
                    if (possibleCombos.Length > 1)
                    {
                        Array.Sort(possibleCombos, StringComparer.OrdinalIgnoreCase);

                        string joyInputText  = BuildControllerComboInputText(possibleCombos);
                        string joyOutputText = BuildNormalControllerComboOutputText(possibleCombos);
                        string joyUsHudText = ResolveUsRuntimeHudTextForMode(UiMode.Normal, joyOutputText, possibleCombos, null, null);

                        labelNormalMap.Text = string.Format(Strings.NormalMapFormat, joyInputText, joyUsHudText);
                        labelHyperMap.Text = Strings.HyperMapNone;
                        TrySetUsRuntimeHudText(joyUsHudText);

                        try
                        {
                            List<(int tabIndex, int rowIndex)> joyPressed = new List<(int tabIndex, int rowIndex)>();
                            foreach (var code in possibleCombos)
                            {
                                // The false argument resolves rows in the Normal tables, matching
                                // the Normal combo output text.
                                if (ControllerBinding.TryParse(code, out var b) && FindButtonIndexAcrossTabsController(false, b, out int ti, out int ri))
                                    joyPressed.Add((ti, ri));
                            }
                            if (TryFindHsComboKeyFromPressed(UiMode.Normal, joyPressed, out string joyKey))
                            {
                                TryApplyUsRuntimeLabelAsset(joyKey, playSound: true);
                            }
                            else
                            {
                                TryApplyUsRuntimeLabelAsset(null, playSound: false);
                            }
                        }
                        catch
                        {
                        }
                        return;
                    }
                }
                catch
                {
                }

                string normalUsHudText = ResolveUsRuntimeHudTextForMode(UiMode.Normal, outText, new[] { binding.ToString() }, null, output);
                labelNormalMap.Text = string.Format(Strings.NormalMapFormat, inText, normalUsHudText);
                labelHyperMap.Text = Strings.HyperMapNone;

                TrySetUsRuntimeHudText(normalUsHudText);
                TryApplyUsRuntimeLabelAsset(BuildUsDisplayKey(GetUsPreviewMode(UiMode.Normal), tabIndex, rowIndex), playSound: true);
            }
        }

        /// <summary>
        /// Builds the combo input text. Codes that parse with device "HID" are skipped, while
        /// unparseable codes are still formatted and kept. Labels are deduplicated
        /// case-insensitively in first-seen order and joined with "+"; for example the labels "A",
        /// "a", "B" give "A+B".
        /// </summary>
        private string BuildControllerComboInputText(string[] controllerSnapshot)
        {
            List<string> labels = new List<string>();
            foreach (var code in controllerSnapshot)
            {
                if (ControllerBinding.TryParse(code, out var b) && b.Device.Equals("HID", StringComparison.OrdinalIgnoreCase)) continue;
                labels.Add(ControllerDisplayFormatter.Format(code, mainSettings.PadButtonNames, ControllerDisplayFormatter.DisplayContext.DebugMapping));
            }
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> unique = new List<string>();
            foreach (var label in labels)
            {
                if (seen.Add(label)) unique.Add(label);
            }
            return string.Join("+", unique);
        }

        /// <summary>
        /// Returns a combo display name if one exists for the snapshot. Otherwise it joins the
        /// deduplicated per-button output texts, with US display names applied and blank or "-"
        /// outputs dropped. If nothing remains it returns "-".
        /// </summary>
        private string BuildNormalControllerComboOutputText(string[] controllerSnapshot)
        {
            try
            {
                if (TryGetHsComboDisplayNameFromControllerSnapshot(false, controllerSnapshot, out string comboLabel2)
                    && !string.IsNullOrWhiteSpace(comboLabel2))
                {
                    return comboLabel2;
                }
            }
            catch
            {
            }

            List<string> labels = new List<string>();
            foreach (var code in controllerSnapshot)
            {
                if (!ControllerBinding.TryParse(code, out var b)
                    || !FindButtonIndexAcrossTabsController(false, b, out int tabIndex, out int rowIndex))
                    continue;

                // The row returned by the lookup is indexed directly into the Normal tab array.
                var setting = GetTabConfigArray(false, tabIndex)[rowIndex];
                if (setting == null || setting.Lower == null) continue;

                string outText = BuildMappingDisplayText(setting.Lower);
                outText = ApplyUsDisplayName(false, tabIndex, rowIndex, outText);
                if (string.IsNullOrWhiteSpace(outText) || outText == "-") continue;

                labels.Add(outText);
            }
            if (labels.Count == 0) return "-";

            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> unique = new List<string>();
            foreach (var label in labels)
            {
                if (seen.Add(label)) unique.Add(label);
            }
            return string.Join("+", unique);
        }

        /// <summary>
        /// Hyper version of the combo output. Per button it prefers a non-blank US display name
        /// over the bracketed group text, and it returns "-" when no label remains.
        /// </summary>
        private string BuildHyperControllerComboOutputText(string[] controllerSnapshot)
        {
            try
            {
                if (TryGetHsComboDisplayNameFromControllerSnapshot(true, controllerSnapshot, out string comboLabel2)
                    && !string.IsNullOrWhiteSpace(comboLabel2))
                {
                    return comboLabel2;
                }
            }
            catch
            {
            }

            List<string> labels = new List<string>();
            foreach (var code in controllerSnapshot)
            {
                if (!ControllerBinding.TryParse(code, out var b)
                    || !FindButtonIndexAcrossTabsController(true, b, out int tabIndex, out int rowIndex))
                    continue;

                var setting = GetTabConfigArray(true, tabIndex)[rowIndex];
                if (setting == null || setting.Lower == null) continue;

                string outText;
                if (TryGetUsDisplayName(true, tabIndex, rowIndex, out string usText) && !string.IsNullOrWhiteSpace(usText))
                {
                    outText = usText;
                }
                else
                {
                    outText = BuildOutputGroupText(setting.Lower);
                }

                if (!string.IsNullOrWhiteSpace(outText)) labels.Add(outText);
            }
            if (labels.Count == 0) return "-";

            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> unique = new List<string>();
            foreach (var label in labels)
            {
                if (seen.Add(label)) unique.Add(label);
            }
            return string.Join("+", unique);
        }
        /// <summary>
        /// Wraps an output in brackets. A pure modifier becomes "[name]". Other outputs are built
        /// by BuildMappingDisplayText with modifier words uppercased, so "Ctrl+C" becomes
        /// "[CTRL+C]". A null setting, blank text or "-" returns an empty string.
        /// </summary>
        private string BuildOutputGroupText(MappingSetting setting)
        {
            if (setting == null) return string.Empty;
            if (TryGetPureModifierName(setting, out string modName))
            {
                return "[" + modName + "]";
            }
            string outText = BuildMappingDisplayText(setting);
            if (string.IsNullOrWhiteSpace(outText) || outText == "-") return string.Empty;
            // Replace is ordinal and case-sensitive, so only these exact spellings are uppercased.
            outText = outText
                .Replace("Ctrl", "CTRL")
                .Replace("Shift", "SHIFT")
                .Replace("Alt", "ALT")
                .Replace("Win", "WIN");
            return "[" + outText + "]";
        }

        /// <summary>
        /// Looks up a combo display name for a snapshot. It requires at least two codes, and at
        /// least two that parse and resolve to a row in the Normal or Hyper tables, chosen by
        /// forHyper. Any exception leaves the label empty and returns false.
        /// </summary>
        private bool TryGetHsComboDisplayNameFromControllerSnapshot(bool forHyper, string[] controllerSnapshot, out string label)
        {
            label = "";
            try
            {
                if (controllerSnapshot == null || controllerSnapshot.Length < 2) return false;

                List<(int tabIndex, int rowIndex)> pressed = new List<(int tabIndex, int rowIndex)>();
                foreach (var code in controllerSnapshot)
                {
                    if (!ControllerBinding.TryParse(code, out var b)) continue;
                    if (!FindButtonIndexAcrossTabsController(forHyper, b, out int tabIndex, out int rowIndex)) continue;
                    pressed.Add((tabIndex, rowIndex));
                }
                // Codes that fail to parse or resolve are dropped first, so three pressed codes
                // with one unmapped still qualify as a combo of two.
                if (pressed.Count < 2) return false;

                return TryGetUsComboDisplayNameFromPressed(forHyper, pressed, out label);
            }
            catch
            {
                label = "";
                return false;
            }
        }

    }
}
