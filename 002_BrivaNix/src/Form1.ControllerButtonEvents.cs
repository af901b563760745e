/*
 * Turns controller button presses and releases into the form's shared pressed-input state,
 * layer-trigger flags and running mappings, and also serves the key-capture and layer-trigger
 * capture editors. Raw bindings from XInput, HID and WinMM sources are resolved to an effective
 * binding, and duplicates that shadow an XInput pad are filtered out. The survivors are
 * reference-counted into pressedControllerCodes under _inputStateLock. ButtonDown and ButtonUp
 * then refresh the UI and either start mappings through HandleControllerInput or tear down turbo
 * and hold outputs keyed by input id. The matching helpers compare those ids against the pressed
 * set, with or without the Hyper and Ultra trigger bindings.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using BrivaNix.Controllers;
using BrivaNix.Localization;

namespace BrivaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// For a non-XInput binding, looks for a currently pressed XInput binding with the same
        /// semantic pad code and returns that instead, so capture stores the XInput form when both
        /// report the same button. Empty input, unparsable text, bindings already on XInput, and
        /// bindings with no semantic code all come back trimmed but otherwise unchanged.
        /// </summary>
        private string ResolvePreferredControllerCaptureBinding(string rawBinding) {
            var trimmed = (rawBinding ?? string.Empty).Trim();
            if (trimmed.Length == 0) {
                return trimmed;
            }

            // Text that does not parse, or that is already an XInput binding, has nothing to swap
            // for.
            if (
                !ControllerBinding.TryParse(trimmed, out var rawControllerBinding) ||
                rawControllerBinding.Device.Equals("XInput", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed;
            }

            // The semantic pad code is what links the two devices: a pressed XInput binding only
            // qualifies when its code matches this one, compared case-insensitively.
            if (!TryGetControllerSemanticPadCode(trimmed, out var semanticCode) ||
                semanticCode.Length == 0)
            {
                return trimmed;
            }

            try {
                // The first pressed XInput entry that parses and shares the semantic code wins.
                // Any exception while reading the snapshot is swallowed, and the method falls back
                // to the trimmed input.
                var pressedSnapshot = controllerManager?.GetCurrentPressedBindingTextsSnapshot();
                if (pressedSnapshot != null) {
                    foreach (var pressedControllerBinding in pressedSnapshot) {
                        var pressedTrimmed = (pressedControllerBinding ?? string.Empty).Trim();
                        if (pressedTrimmed.Length == 0 ||
                            !ControllerBinding.TryParse(pressedTrimmed, out var pressedBinding) ||
                            !pressedBinding.Device.Equals("XInput", StringComparison.OrdinalIgnoreCase) ||
                            !TryGetControllerSemanticPadCode(pressedTrimmed, out var pressedSemanticCode) ||
                            !pressedSemanticCode.Equals(semanticCode, StringComparison.OrdinalIgnoreCase)) {
                            continue;
                        }

                        return pressedTrimmed;
                    }
                }
            } catch {
            }

            return trimmed;
        }

        /// <summary>
        /// Produces the text used when comparing bindings: trimmed input, replaced by the canonical
        /// binding's text only when the text parses and TryResolveCanonicalControllerBinding
        /// succeeds; otherwise the trimmed text is returned.
        /// </summary>
        private string NormalizeControllerBindingTextForMatch(string rawBinding) {
            var trimmed = (rawBinding ?? string.Empty).Trim();
            if (trimmed.Length == 0) {
                return trimmed;
            }

            if (!ControllerBinding.TryParse(trimmed, out var rb)) {
                return trimmed;
            }

            if (TryResolveCanonicalControllerBinding(rb, out var canonicalBinding)) {
                return canonicalBinding.ToString();
            }

            return trimmed;
        }

        /// <summary>
        /// Succeeds only for XInput bindings, and then the canonical form is the binding itself.
        /// For any other device it returns false with canonical still set to the input, which
        /// callers such as GetEffectiveControllerBinding treat as "keep the raw binding".
        /// </summary>
        private bool TryResolveCanonicalControllerBinding(
            ControllerBinding binding,
            out ControllerBinding canonical) {
            canonical = binding;

            try {
                if (binding.Device.Equals("XInput", StringComparison.OrdinalIgnoreCase)) {
                    canonical = binding;
                    return true;
                }
            } catch {
            }

            return false;
        }

        /// <summary>
        /// Decides whether a raw HID or WinMM report belongs to an Xbox-like pad that XInput
        /// already covers, so the raw report should give way. It is always false while XInput is
        /// disabled in mainSettings, when mainSettings is null, for other devices, and when any
        /// exception is raised.
        /// </summary>
        private bool ShouldPreferXInputForRawBinding(ControllerBinding binding) {
            try {
                if (mainSettings == null || !mainSettings.EnableXInput) {
                    return false;
                }

                // HID bindings are judged purely from their code by IsXboxLikeHidShadowSource.
                if (binding.Device.Equals("HID", StringComparison.OrdinalIgnoreCase)) {
                    return IsXboxLikeHidShadowSource(binding.Code);
                }

                // WinMM joy ids here are 1-based while the provider is queried 0-based, so joy id
                // 1 reads device index 0. A non-positive id, or no provider, skips the check. A
                // failed key lookup becomes an empty key, which IsXboxLikeStableControllerKey then
                // judges.
                if (binding.Device.Equals("WinMM", StringComparison.OrdinalIgnoreCase) &&
                    TryGetWinMMJoyId(binding.Code, out var joyId) &&
                    joyId > 0 &&
                    winMMJoystickProvider != null) {
                    var stableKey = string.Empty;
                    try {
                        stableKey = winMMJoystickProvider.GetStableDeviceKey((uint)(joyId - 1)) ?? string.Empty;
                    } catch {
                        stableKey = string.Empty;
                    }

                    var preferXInput = IsXboxLikeStableControllerKey(stableKey);
                    if (IsFullControllerTraceEnabled) {
                        TraceControllerFlow(
                            $"ShouldPreferXInputForRawBinding raw={binding} stableKey={stableKey} result={preferXInput}");
                    }
                    return preferXInput;
                }
            } catch {
            }

            return false;
        }

        /// <summary>
        /// Text wrapper around ShouldPreferXInputForRawBinding: text that does not parse, or any
        /// exception, yields false.
        /// </summary>
        private bool ShouldHideRawBindingWhenMatchingXInput(string rawBinding) {
            try {
                if (!ControllerBinding.TryParse(rawBinding, out var binding)) {
                    return false;
                }

                return ShouldPreferXInputForRawBinding(binding);
            } catch {
            }

            return false;
        }

        /// <summary>
        /// On release (isDown false) the canonical text cached at press time is reused, so a button
        /// releases under the same binding it was pressed under. On press the binding is always
        /// resolved again and the cache is overwritten. A raw binding that does not resolve is
        /// cached as mapping to itself. The lock is taken separately for the read and the write, so
        /// the resolve call runs outside it.
        /// </summary>
        private ControllerBinding GetEffectiveControllerBinding(ControllerBinding rawBinding, bool isDown) {
            var rawText = rawBinding.ToString();

            lock (_inputStateLock) {
                if (!isDown &&
                    _controllerCanonicalBindingByRaw.TryGetValue(rawText, out var cachedCanonicalText) &&
                    ControllerBinding.TryParse(cachedCanonicalText, out var cachedCanonical)) {
                    return cachedCanonical;
                }
            }

            if (TryResolveCanonicalControllerBinding(rawBinding, out var canonicalBinding)) {
                var canonicalText = canonicalBinding.ToString();
                lock (_inputStateLock) {
                    _controllerCanonicalBindingByRaw[rawText] = canonicalText;
                }
                return canonicalBinding;
            }

            lock (_inputStateLock) {
                _controllerCanonicalBindingByRaw[rawText] = rawText;
            }
            return rawBinding;
        }

        /// <summary>
        /// Reference-counts a canonical binding that several raw sources may report. Only the first
        /// holder adds it to pressedControllerCodes and returns true; for example, a second press
        /// of the same canonical raises the count to 2, only refreshes its last-seen tick, and
        /// returns false. Callers hold _inputStateLock. Blank text is ignored and returns false.
        /// </summary>
        private bool AddPressedControllerCanonical(string bindingText) {
            if (string.IsNullOrWhiteSpace(bindingText)) {
                return false;
            }

            if (_pressedControllerCanonicalRefCounts.TryGetValue(bindingText, out var count)) {
                _pressedControllerCanonicalRefCounts[bindingText] = count + 1;
                _pressedControllerLastSeenTick[bindingText] = Environment.TickCount;
                return false;
            }

            _pressedControllerCanonicalRefCounts[bindingText] = 1;
            pressedControllerCodes.Add(bindingText);
            _pressedControllerLastSeenTick[bindingText] = Environment.TickCount;
            return true;
        }

        /// <summary>
        /// Mirror of AddPressedControllerCanonical: while more than one holder remains, the count
        /// is decremented and false is returned, leaving the binding pressed. On the last release,
        /// or when no count exists, the binding leaves pressedControllerCodes and the tick map, and
        /// the method returns true. Blank text returns true without changing anything.
        /// </summary>
        private bool RemovePressedControllerCanonical(string bindingText) {
            if (string.IsNullOrWhiteSpace(bindingText)) {
                return true;
            }

            if (_pressedControllerCanonicalRefCounts.TryGetValue(bindingText, out var count)) {
                if (count > 1) {
                    _pressedControllerCanonicalRefCounts[bindingText] = count - 1;
                    return false;
                }

                _pressedControllerCanonicalRefCounts.Remove(bindingText);
            }

            pressedControllerCodes.Remove(bindingText);
            _pressedControllerLastSeenTick.Remove(bindingText);
            return true;
        }

        /// <summary>
        /// Drops the raw-to-canonical cache entry once a release has used it; blank text is
        /// ignored.
        /// </summary>
        private void ForgetControllerRawBinding(string rawBindingText) {
            if (string.IsNullOrWhiteSpace(rawBindingText)) {
                return;
            }

            lock (_inputStateLock) {
                _controllerCanonicalBindingByRaw.Remove(rawBindingText);
            }
        }

        internal string GetLastControllerBindingText() {
            return _lastControllerBindingText;
        }

        internal string GetLastPhysicalControllerBindingText() {
            return _lastPhysicalControllerBindingText;
        }

        /// <summary>
        /// Returns the last physical binding joined to its timestamp, such as text "|" ticks, so a
        /// consumer can tell two presses of the same button apart. It returns null when nothing was
        /// recorded. A stamp that is zero or unset is replaced by the current UTC ticks.
        /// Interlocked.Read gives an untorn 64-bit read even on 32-bit processes.
        /// </summary>
        internal string GetLastPhysicalControllerBindingTextForLearning() {
            var text = _lastPhysicalControllerBindingText;
            if (string.IsNullOrWhiteSpace(text)) {
                return null;
            }

            var ticks = Interlocked.Read(ref _lastPhysicalControllerBindingStampUtc);
            if (ticks <= 0) {
                ticks = DateTime.UtcNow.Ticks;
            }

            return text + "|" + ticks.ToString();
        }

        /// <summary>
        /// Same "text|ticks" scheme as the physical variant, but fed only by XInput presses
        /// recorded in ControllerManager_ButtonDown.
        /// </summary>
        internal string GetLastXInputControllerBindingTextForLearning() {
            var text = _lastXInputControllerBindingText;
            if (string.IsNullOrWhiteSpace(text)) {
                return null;
            }

            var ticks = Interlocked.Read(ref _lastXInputControllerBindingStampUtc);
            if (ticks <= 0) {
                ticks = DateTime.UtcNow.Ticks;
            }

            return text + "|" + ticks.ToString();
        }

        /// <summary>
        /// Picks a device key for press-to-detect, in order of preference. First comes the HID
        /// raw-input manager's last device when it was seen within 2 seconds. Next comes the
        /// diagnostic device key, also within 2 seconds. Otherwise it falls back to the last
        /// physical binding text, which is also what any exception leads to.
        /// </summary>
        internal string GetLastPhysicalControllerDetectKey() {
            try {
                try {
                    if (hidRawInputManager != null &&
                        hidRawInputManager.TryGetLastSeenDeviceKey(out var hidKeyRaw, out var hidWhenUtc) &&
                        hidWhenUtc != DateTime.MinValue &&
                        (DateTime.UtcNow - hidWhenUtc).TotalSeconds <= 2.0 &&
                        !string.IsNullOrWhiteSpace(hidKeyRaw)) {
                        return hidKeyRaw;
                    }
                } catch {
                }

                var deviceKey = _diagLastPhysicalDeviceKey;
                if (!string.IsNullOrWhiteSpace(deviceKey)) {
                    var when = GetDiagLastPhysicalInputUtc();
                    if (when != DateTime.MinValue &&
                        (DateTime.UtcNow - when).TotalSeconds <= 2.0) {
                        // Keys that already carry a known source prefix are returned unchanged; a
                        // bare device path starting with \\?\ is tagged "HID:"; anything else is
                        // returned as is.
                        if (deviceKey.StartsWith("CID:", StringComparison.OrdinalIgnoreCase) ||
                            deviceKey.StartsWith("WinMM:", StringComparison.OrdinalIgnoreCase) ||
                            deviceKey.StartsWith("XInput:", StringComparison.OrdinalIgnoreCase) ||
                            deviceKey.StartsWith("HID:", StringComparison.OrdinalIgnoreCase)) {
                            return deviceKey;
                        }

                        if (deviceKey.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase)) {
                            return "HID:" + deviceKey;
                        }

                        return deviceKey;
                    }
                }
            } catch {
            }

            return _lastPhysicalControllerBindingText;
        }

        /// <summary>
        /// Press pipeline. It records the binding as the last input, then serves whichever capture
        /// editor is active (key capture, Hyper trigger, Ultra trigger), and stops there if one is.
        /// Otherwise, under _inputStateLock, it decides whether the report is a shadow of an XInput
        /// pad and reference-counts the effective binding into the pressed set. Finally it updates
        /// the layer-trigger state or the UI, and for a real change runs controller mappings.
        /// </summary>
        private void ControllerManager_ButtonDown(ControllerBinding binding) {
            var rawText = binding.ToString();
            var effectiveBinding = GetEffectiveControllerBinding(binding, true);
            var bindingText = effectiveBinding.ToString();
            if (IsFullControllerTraceEnabled) {
                TraceControllerFlow("ButtonDown raw=" + rawText + " effective=" + bindingText);
            }
            // The effective text is recorded for every device, but only XInput, HID and WinMM
            // presses update the physical and learning fields below.
            _lastControllerBindingText = bindingText;
            RememberLastAnyInput(bindingText);
            if (binding.Device.Equals("XInput", StringComparison.OrdinalIgnoreCase) ||
                binding.Device.Equals("HID", StringComparison.OrdinalIgnoreCase) ||
                binding.Device.Equals("WinMM", StringComparison.OrdinalIgnoreCase)) {
                _lastPhysicalControllerBindingText = bindingText;
                try {
                    Interlocked.Exchange(ref _lastPhysicalControllerBindingStampUtc, DateTime.UtcNow.Ticks);
                } catch {
                }
            }
            // A joystick's button names its own device for press-to-detect; an XInput pad's is
            // named where its state is read (ControllerManager_RawStateUpdated).
            if (binding.Device.Equals("WinMM", StringComparison.OrdinalIgnoreCase) &&
                TryGetWinMMJoyId(binding.Code, out var pressedJoyId) && winMMJoystickProvider != null) {
                // Joy id is converted to the provider's 0-based index, as in
                // ShouldPreferXInputForRawBinding.
                _diagLastPhysicalDeviceKey = winMMJoystickProvider.GetStableDeviceKey((uint)(pressedJoyId - 1));
                Interlocked.Exchange(ref _diagLastPhysicalInputTicksUtc, DateTime.UtcNow.Ticks);
            }
            if (binding.Device.Equals("XInput", StringComparison.OrdinalIgnoreCase)) {
                _lastXInputControllerBindingText = bindingText;
                try {
                    Interlocked.Exchange(ref _lastXInputControllerBindingStampUtc, DateTime.UtcNow.Ticks);
                } catch {
                }
            }

            // Key capture consumes the press entirely: no pressed-set or mapping work happens
            // while a capture box accepts controller input.
            if (activeKeyCapture != null && activeKeyCaptureAllowController) {
                // A capture target for a translation physical trigger may take a mapped shortcut
                // instead; if that succeeds the press is fully handled.
                if (IsTranslationPhysicalTriggerCaptureTarget(activeKeyCapture) &&
                    TryCaptureTranslationMappedShortcutForController(effectiveBinding)) {
                    return;
                }

                // Captured text prefers the XInput form of the same button, so a binding captured
                // from a raw device matches what XInput later reports.
                var controllerCaptureBindingText = ResolvePreferredControllerCaptureBinding(bindingText);
                RememberLastAnyInput(controllerCaptureBindingText);

                if (!IsTranslationPhysicalTriggerCaptureTarget(activeKeyCapture) &&
                    RejectReservedLayerTriggerCaptureIfNeeded(controllerCaptureBindingText)) {
                    return;
                }

                // In chord mode the press joins the held set, and joins the ordered list only on
                // its first appearance, so the display order follows first press. Capture is
                // finalized on release in ControllerManager_ButtonUp, not here.
                if (activeKeyCaptureAllowControllerChord) {
                    controllerCaptureDown.Add(controllerCaptureBindingText);
                    if (controllerCaptureAllSet.Add(controllerCaptureBindingText)) {
                        controllerCaptureAllOrder.Add(controllerCaptureBindingText);
                    }

                    var mixedChordForController = BuildCapturedMixedChordText();
                    activeKeyCapture.Text = FormatKeyCaptureDisplay(mixedChordForController);
                    return;
                }

                // Single-binding capture finishes on the first press: it stores the text, clears
                // every capture flag, ends controller capture and marks the settings dirty.
                if (activeKeyCapture.Tag is KeyCaptureMeta controllerMeta) {
                    controllerMeta.StoredKeyText = controllerCaptureBindingText;
                }
                activeKeyCapture.Text = FormatKeyCaptureDisplay(controllerCaptureBindingText);
                activeKeyCapture = null;
                activeKeyCaptureAllowController = false;
                activeKeyCaptureAllowControllerChord = false;
                EndControllerCaptureIfActive();
                MarkDirty();
                OnRowEdited();
                return;
            }

            // Hyper trigger capture rejects a binding already used by a mapping that forbids it as
            // a physical trigger, or one equal to the Ultra trigger. On rejection a warning is
            // shown and capture stays open for another press.
            if (activeHyperPhysicalCapture != null && activeHyperPhysicalCaptureAllowController) {
                var conflictBindingText = ResolvePreferredControllerCaptureBinding(bindingText);
                if (IsInputUsedInAnyMappingDisallowedForPhysicalTrigger(conflictBindingText, UiMode.Hyper)) {
                    MessageBox.Show(
                        string.Format(Strings.HyperPhysicalConflictMessageFormat, conflictBindingText),
                        Strings.HyperPhysicalConflictTitle,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                if (EqualsInputText(conflictBindingText, ultraPhysicalTriggerText)) {
                    MessageBox.Show(
                        string.Format(Strings.HyperPhysicalConflictMessageFormat, conflictBindingText),
                        Strings.HyperPhysicalConflictTitle,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                activeHyperPhysicalCapture = null;
                SetHyperPhysicalInputFromController(effectiveBinding);
                EndControllerCaptureIfActive();
                MarkDirty();
                return;
            }

            // Ultra trigger capture applies the same two rejections, checking against the Hyper
            // trigger instead.
            if (activeUltraPhysicalCapture != null && activeUltraPhysicalCaptureAllowController) {
                var ultraConflictBindingText = ResolvePreferredControllerCaptureBinding(bindingText);
                if (IsInputUsedInAnyMappingDisallowedForPhysicalTrigger(ultraConflictBindingText, UiMode.Ultra)) {
                    MessageBox.Show(
                        string.Format(Strings.HyperPhysicalConflictMessageFormat, ultraConflictBindingText),
                        Strings.HyperPhysicalConflictTitle,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                if (EqualsInputText(ultraConflictBindingText, hyperPhysicalTriggerText)) {
                    MessageBox.Show(
                        string.Format(Strings.HyperPhysicalConflictMessageFormat, ultraConflictBindingText),
                        Strings.HyperPhysicalConflictTitle,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                activeUltraPhysicalCapture = null;
                SetUltraPhysicalInputFromController(effectiveBinding);
                EndControllerCaptureIfActive();
                MarkDirty();
                return;
            }

            // The layer triggers are compared against the effective binding text,
            // case-insensitively; an empty trigger setting never matches.
            var isHyperTrigger = !string.IsNullOrWhiteSpace(hyperPhysicalTriggerController) &&
                                 string.Equals(bindingText, hyperPhysicalTriggerController, StringComparison.OrdinalIgnoreCase);
            var isUltraTrigger = !string.IsNullOrWhiteSpace(ultraPhysicalTriggerController) &&
                                 string.Equals(bindingText, ultraPhysicalTriggerController, StringComparison.OrdinalIgnoreCase);

            var shouldIgnoreBinding = false;
            var pressedSetChanged = false;
            lock (_inputStateLock) {
                // XInput shadows the matching WinMM joystick first, so a WinMM report arriving
                // afterwards is dropped by the _shadowedWinMMJoyIds check below.
                if (binding.Device.Equals("XInput", StringComparison.OrdinalIgnoreCase)) {
                    // XInput button down — proactively shadow any matching WinMM entry
                    // so the WinMM polling thread cannot insert a race entry.
                    TryShadowWinMMByXInput(binding.Code);
                }

                // A raw report that XInput should own is always ignored; a WinMM source also gets
                // its joy id shadowed, so later reports from it are dropped.
                if (ShouldPreferXInputForRawBinding(binding)) {
                    if (binding.Device.Equals("WinMM", StringComparison.OrdinalIgnoreCase) &&
                        TryGetWinMMJoyId(binding.Code, out var rawPreferredJoyId)) {
                        MarkWinMMJoyIdShadowed(rawPreferredJoyId);
                    }

                    shouldIgnoreBinding = true;
                    if (IsFullControllerTraceEnabled) {
                        TraceControllerFlow($"ButtonDown ignore raw={binding} reason=prefer_xinput_raw_shadow");
                    }
                } else {
                    // Even when not preferred, a WinMM report from a joy id shadowed earlier is
                    // dropped.
                    if (binding.Device.Equals("WinMM", StringComparison.OrdinalIgnoreCase) &&
                        TryGetWinMMJoyId(binding.Code, out var winMMJoyId) &&
                        _shadowedWinMMJoyIds.Contains(winMMJoyId)) {
                        shouldIgnoreBinding = true;
                    }
                }

                // With XInput disabled in settings, a WinMM or HID report is still dropped when
                // the XInput code it maps to is currently down. WinMM is checked against both the
                // native and canonical candidate indices.
                if (!shouldIgnoreBinding && !mainSettings.EnableXInput) {
                    if (binding.Device.Equals("WinMM", StringComparison.OrdinalIgnoreCase) &&
                        TryGetWinMMJoyId(binding.Code, out var nonXIJoyId) &&
                        TryGetWinMMXInputCandidates(binding.Code, out var eNativeIndex, out var eCanonicalIndex)) {
                        if (IsXInputCodeCurrentlyDown(eNativeIndex) || IsXInputCodeCurrentlyDown(eCanonicalIndex)) {
                            // The joy id is shadowed so later reports from this WinMM device are
                            // dropped by the _shadowedWinMMJoyIds check without recomputing candidates.
                            MarkWinMMJoyIdShadowed(nonXIJoyId);
                            shouldIgnoreBinding = true;
                        }
                    }

                    if (binding.Device.Equals("HID", StringComparison.OrdinalIgnoreCase) &&
                        IsXboxLikeHidShadowSource(binding.Code) &&
                        TryMapHidToXInput(binding.Code, out var heXIndexCode) &&
                        IsXInputCodeCurrentlyDown(heXIndexCode)) {
                        shouldIgnoreBinding = true;
                    }
                }

                // 安全 fallback：如果 XInput 确实已经在 pressedControllerCodes 里（说明 XInput 先到），
                // 则无条件忽略 WinMM，无需任何时间取巧。
                if (!shouldIgnoreBinding &&
                    ShouldPreferXInputForRawBinding(binding) &&
                    binding.Device.Equals("WinMM", StringComparison.OrdinalIgnoreCase) &&
                    TryGetWinMMJoyId(binding.Code, out var winmmJoyId) &&
                    TryGetWinMMXInputCandidates(binding.Code, out var nativeXIndex, out var canonicalXIndex)) {
                    if (pressedControllerCodes.Contains("XInput:" + nativeXIndex) ||
                        pressedControllerCodes.Contains("XInput:" + canonicalXIndex)) {
                        MarkWinMMJoyIdShadowed(winmmJoyId);
                        shouldIgnoreBinding = true;
                        if (IsFullControllerTraceEnabled) {
                            TraceControllerFlow($"ButtonDown ignore raw={binding} reason=pressed_xinput_duplicate");
                        }
                    }
                }

                // Only reports that survive the shadow filters enter the reference-counted pressed
                // set.
                if (!shouldIgnoreBinding) {
                    pressedSetChanged = AddPressedControllerCanonical(bindingText);
                }

                // A layer trigger must count as held even when its raw report is dropped as a
                // duplicate. Without this the layer would never engage from a shadowed source.
                // This only runs when the binding was ignored, so the AddPressedControllerCanonical
                // call above has not already counted it.
                if ((isHyperTrigger || isUltraTrigger) && shouldIgnoreBinding) {
                    pressedSetChanged = AddPressedControllerCanonical(bindingText) || pressedSetChanged;
                }
            }
            // The translation trigger is re-evaluated after the lock is released, on every press
            // including ignored ones.
            UpdateTranslationPhysicalTriggerFromCurrentInputs();

            // An ignored report ends here unless it is a layer trigger, which still has to raise
            // its flag below.
            if (shouldIgnoreBinding && !isHyperTrigger && !isUltraTrigger) {
                return;
            }

            // No change to the pressed set means another source already holds this canonical
            // binding, so only the UI is refreshed and no mapping is started again.
            if (!pressedSetChanged && !isHyperTrigger && !isUltraTrigger) {
                UpdatePressedLabelFromInputs();
                UpdateCameraModeShortcutRuntime();
                UpdateLayerDecoratorsRuntime();
                return;
            }

            // A trigger press raises hyperPhysicalDown only on the transition, but mappings are
            // reconciled on every trigger press. No mapping is run for the trigger itself.
            if (isHyperTrigger) {
                if (!hyperPhysicalDown) {
                    hyperPhysicalDown = true;
                    UpdateHyperPressedState();
                }
                UpdatePressedLabelFromInputs();
                UpdateCameraModeShortcutRuntime();
                UpdateLayerDecoratorsRuntime();
                ReconcileRuntimeMappingsAfterLayerStateChange();
                return;
            }

            // Ultra follows the same rule as Hyper; a binding equal to both triggers is handled
            // only as Hyper, because that branch returns first.
            if (isUltraTrigger) {
                if (!ultraPhysicalDown) {
                    ultraPhysicalDown = true;
                    UpdateUltraPressedState();
                }
                UpdatePressedLabelFromInputs();
                UpdateCameraModeShortcutRuntime();
                UpdateLayerDecoratorsRuntime();
                ReconcileRuntimeMappingsAfterLayerStateChange();
                return;
            }

            UpdatePressedLabelFromInputs();
            UpdateCameraModeShortcutRuntime();
            UpdateLayerDecoratorsRuntime();

            // Exact-set controller mapping goes through the unified exact-set path.
            // Execution and suppression both use the filtered business input.
            StopControllerMappingsNotMatchingCurrentPressed();
            // Stopping comes before HandleControllerInput, so mappings whose inputs no longer
            // match the new pressed set end before the new press is matched.
            HandleControllerInput(effectiveBinding, allowSingle: true);
            if (!RefreshControllerDebugMappingFromCurrentPressed()) {
                ClearControllerDebugMappingDisplay();
            }
        }

        /// <summary>
        /// Release pipeline. During chord capture it only updates the capture sets. Otherwise it
        /// removes the binding from the pressed set, keeping shadowed duplicates in step with how
        /// the press was counted. It drops the layer flags and reconciles when a trigger is
        /// released, then ends turbo and hold for the binding and re-matches mappings against what
        /// is still held.
        /// </summary>
        private void ControllerManager_ButtonUp(ControllerBinding binding) {
            var rawText = binding.ToString();
            var effectiveBinding = GetEffectiveControllerBinding(binding, false);
            var bindingText = effectiveBinding.ToString();

            if (IsFullControllerTraceEnabled) {
                TraceControllerFlow("ButtonUp raw=" + rawText + " effective=" + bindingText);
            }

            // Single-binding capture already ended on press, so only chord capture needs release
            // handling.
            if (activeKeyCapture != null && activeKeyCaptureAllowController && activeKeyCaptureAllowControllerChord) {
                var controllerCaptureBindingText = ResolvePreferredControllerCaptureBinding(bindingText);
                var shouldRemove = true;
                // An XInput code that is still down, for example because another source reports
                // the same button, stays in the chord.
                if (effectiveBinding.Device.Equals("XInput", StringComparison.OrdinalIgnoreCase) &&
                    IsXInputCodeCurrentlyDown(effectiveBinding.Code)) {
                    shouldRemove = false;
                }

                if (shouldRemove) {
                    controllerCaptureDown.Remove(controllerCaptureBindingText);
                }

                // 全部松开且无残留按下 → 收尾
                if (controllerCaptureDown.Count == 0 && keyCaptureKeysDown.Count == 0) {
                    if (controllerCaptureAllOrder.Count > 0 || keyCaptureKeysAll.Count > 0) {
                        TryFinalizeActiveMixedKeyCapture();
                    }
                }
                return;
            }

            var isHyperTrigger = !string.IsNullOrWhiteSpace(hyperPhysicalTriggerController) &&
                                 string.Equals(bindingText, hyperPhysicalTriggerController, StringComparison.OrdinalIgnoreCase);
            var isUltraTrigger = !string.IsNullOrWhiteSpace(ultraPhysicalTriggerController) &&
                                 string.Equals(bindingText, ultraPhysicalTriggerController, StringComparison.OrdinalIgnoreCase);

            var pressedSetChanged = false;
            var remainingCoreBindings = false;
            lock (_inputStateLock) {
                // The press of a preferred raw report was ignored, so there is normally no count
                // to remove. WinMM entries for that joy id are purged instead. A layer trigger,
                // which ButtonDown counted even when ignored, is removed explicitly. The pressed
                // set is always treated as changed.
                if (ShouldPreferXInputForRawBinding(binding)) {
                    if (binding.Device.Equals("WinMM", StringComparison.OrdinalIgnoreCase) &&
                        TryGetWinMMJoyId(binding.Code, out var preferredJoyId)) {
                        PurgePressedWinMMJoyId(preferredJoyId);
                    }

                    if (isHyperTrigger || isUltraTrigger) {
                        RemovePressedControllerCanonical(bindingText);
                    }

                    pressedSetChanged = true;
                    if (IsFullControllerTraceEnabled) {
                        TraceControllerFlow($"ButtonUp ignore raw={binding} reason=prefer_xinput_raw_shadow");
                    }
                } else {
                    // A shadowed WinMM joy purges its entries in the same way; every other release
                    // takes the normal reference-counted removal.
                    if (binding.Device.Equals("WinMM", StringComparison.OrdinalIgnoreCase) &&
                        TryGetWinMMJoyId(binding.Code, out var winMMJoyId) &&
                        _shadowedWinMMJoyIds.Contains(winMMJoyId)) {
                        PurgePressedWinMMJoyId(winMMJoyId);
                        pressedSetChanged = true;
                    } else {
                        pressedSetChanged = RemovePressedControllerCanonical(bindingText);
                    }
                }

                // 计算是否还有非 trigger 的输入留存（用于开关触发后的清理）
                foreach (var p in pressedControllerCodes) {
                    if ((string.IsNullOrWhiteSpace(hyperPhysicalTriggerController) ||
                         !string.Equals(p, hyperPhysicalTriggerController, StringComparison.OrdinalIgnoreCase)) &&
                        (string.IsNullOrWhiteSpace(ultraPhysicalTriggerController) ||
                         !string.Equals(p, ultraPhysicalTriggerController, StringComparison.OrdinalIgnoreCase))) {
                        remainingCoreBindings = true;
                        break;
                    }
                }
            }
            UpdateTranslationPhysicalTriggerFromCurrentInputs();

            // Drops the raw-to-canonical cache entry that this release has just used.
            ForgetControllerRawBinding(rawText);

            // When another holder still keeps the canonical binding pressed, only the UI is
            // refreshed; no output is stopped.
            if (!pressedSetChanged) {
                UpdatePressedLabelFromInputs();
                UpdateCameraModeShortcutRuntime();
                UpdateLayerDecoratorsRuntime();
                return;
            }

            try {
                lock (_inputStateLock) {
                    _recentPureDecoratorControllerUpTick.Remove(bindingText);
                }
            } catch {
                // ignore suppression cleanup failures
            }

            ClearPressedHudIfMatchesReleasedController(effectiveBinding);

            // Layer flags are lowered only if they were raised, so a repeated release does not
            // rerun the pressed-state update.
            if (isHyperTrigger && hyperPhysicalDown) {
                hyperPhysicalDown = false;
                UpdateHyperPressedState();
            }

            if (isUltraTrigger && ultraPhysicalDown) {
                ultraPhysicalDown = false;
                UpdateUltraPressedState();
            }

            if (isHyperTrigger || isUltraTrigger) {
                ReconcileRuntimeMappingsAfterLayerStateChange();
            }

            // Turbo and hold keyed by this exact binding end first;
            // ReactivateControllerMappingsFromCurrentPressed then re-matches mappings against the
            // bindings still held.
            EndControllerTurbo(bindingText);
            EndControllerOutputHold(bindingText);
            UpdateControllerChordRuntimeAfterButtonUp();

            ReactivateControllerMappingsFromCurrentPressed();
            UpdatePressedLabelFromInputs();
            UpdateCameraModeShortcutRuntime();
            UpdateLayerDecoratorsRuntime();

            // The debug mapping display is cleared when only layer triggers, or nothing, remain
            // held, or when refreshing it from the current pressed set fails.
            if (!remainingCoreBindings || !RefreshControllerDebugMappingFromCurrentPressed()) {
                ClearControllerDebugMappingDisplay();
            }
        }

        /// <summary>
        /// Returns a case-insensitive copy taken under the lock, so callers can iterate or change
        /// it without racing the input threads.
        /// </summary>
        private HashSet<string> GetFullPressedControllerSetForMatching() {
            lock (_inputStateLock) {
                return new HashSet<string>(pressedControllerCodes, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The same copy without the Hyper and Ultra trigger bindings, so a mapping that does not
        /// name a trigger still matches while a layer is held.
        /// </summary>
        private HashSet<string> GetFilteredPressedControllerSetForMatching() {
            var set = GetFullPressedControllerSetForMatching();

            if (!string.IsNullOrWhiteSpace(hyperPhysicalTriggerController)) {
                set.Remove(hyperPhysicalTriggerController);
            }
            if (!string.IsNullOrWhiteSpace(ultraPhysicalTriggerController)) {
                set.Remove(ultraPhysicalTriggerController);
            }

            return set;
        }

        /// <summary>
        /// True when any non-blank part equals a configured Hyper or Ultra trigger binding,
        /// case-insensitively; null or empty input gives false.
        /// </summary>
        private bool ConfiguredControllerPartsContainLayerTrigger(string[] parts) {
            if (parts == null || parts.Length == 0) {
                return false;
            }

            for (var i = 0; i < parts.Length; i++) {
                var part = (parts[i] ?? string.Empty).Trim();
                if (part.Length == 0) {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(hyperPhysicalTriggerController) &&
                    string.Equals(part, hyperPhysicalTriggerController, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }

                if (!string.IsNullOrWhiteSpace(ultraPhysicalTriggerController) &&
                    string.Equals(part, ultraPhysicalTriggerController, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Subset match: every normalized part of the input id must be in the pressed set, and
        /// extra held buttons do not break it. Ids that name a layer trigger are checked against
        /// the full set; all others use the filtered set.
        /// </summary>
        private bool ControllerInputIdMatchesPressedSet(
            string inputId,
            HashSet<string> fullPressedSet,
            HashSet<string> filteredPressedSet) {
            if (string.IsNullOrWhiteSpace(inputId)) {
                return false;
            }

            var parts = NormalizeRuntimeInputParts(SplitChordParts(inputId));

            if (parts.Length == 0) {
                return false;
            }

            var targetSet = RuntimeInputPartsContainLayerTrigger(parts)
                ? fullPressedSet
                : filteredPressedSet;

            for (var i = 0; i < parts.Length; i++) {
                if (!targetSet.Contains(parts[i])) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Exact match: the set size must equal the part count and every trimmed part must be
        /// present; a blank part fails the comparison.
        /// </summary>
        private static bool ControllerBindingSetEquals(HashSet<string> pressedSet, string[] parts) {
            if (pressedSet.Count != parts.Length) {
                return false;
            }

            for (var i = 0; i < parts.Length; i++) {
                var part = (parts[i] ?? string.Empty).Trim();
                if (part.Length == 0) {
                    return false;
                }

                if (!pressedSet.Contains(part)) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True when the hold output running for this input currently has the Hyper or Ultra
        /// trigger key down. Only triggers in the F13-F24 range count, and the masked low 16 bits
        /// give the key code without modifier flags. The local function reads downOrder, which
        /// TryGetValue assigns before it is called. The only caller here runs it inside
        /// _outputHoldLock.
        /// </summary>
        private bool ControllerMappingOwnsInternalLayerTrigger_NoLock(string inputId) {
            if (string.IsNullOrWhiteSpace(inputId)) {
                return false;
            }

            List<ushort> downOrder;

            bool HoldsConfiguredTrigger(Keys? trigger) {
                if (!trigger.HasValue || !IsF13ToF24(trigger)) {
                    return false;
                }

                var code = (ushort)((int)trigger.Value & 0xFFFF);
                return downOrder.Contains(code);
            }

            if (!_activeOutputHoldByControllerInput.TryGetValue(inputId, out downOrder) ||
                downOrder == null ||
                downOrder.Count == 0) {
                return false;
            }

            return HoldsConfiguredTrigger(hyperTriggerKey) ||
                   HoldsConfiguredTrigger(ultraTriggerKey);
        }

        /// <summary>
        /// Finds every active turbo, hold, pad turbo and pad hold whose input id no longer fits the
        /// current state, then tears it down. An id is stopped when it is blank, when the pressed
        /// parts no longer cover it, or when it started in another execution mode. A mapping that
        /// is holding a layer trigger key is kept across a mode change. exceptInputId is skipped.
        /// </summary>
        private void StopControllerMappingsNotMatchingCurrentPressed(string exceptInputId = null) {
            var fullPressedSet = BuildRuntimeInputPartSet(includeLayerTriggers: true);
            var filteredPressedSet = BuildRuntimeInputPartSet(includeLayerTriggers: false);
            var currentMode = GetExecutionMode();

            var shouldStop = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            bool ShouldStopActiveInput(string id) {
                if (string.IsNullOrWhiteSpace(id)) {
                    return true;
                }

                if (_activeControllerMappingModeByInput.TryGetValue(id, out var ownerMode) &&
                    ownerMode != currentMode &&
                    !ControllerMappingOwnsInternalLayerTrigger_NoLock(id)) {
                    return true;
                }

                return !ControllerInputIdMatchesPressedSet(
                    id,
                    fullPressedSet,
                    filteredPressedSet);
            }
            // Ids are only collected under _outputHoldLock. The teardown calls run after the lock
            // is released, and an id found in several maps is stopped once because shouldStop is a
            // set.
            lock (_outputHoldLock) {
                foreach (var id in _activeTurboByControllerInput.Keys) {
                    if (!string.IsNullOrWhiteSpace(exceptInputId) &&
                        string.Equals(id, exceptInputId, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }

                    if (ShouldStopActiveInput(id)) {
                        shouldStop.Add(id);
                    }
                }

                foreach (var id in _activeOutputHoldByControllerInput.Keys) {
                    if (!string.IsNullOrWhiteSpace(exceptInputId) &&
                        string.Equals(id, exceptInputId, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }

                    if (ShouldStopActiveInput(id)) {
                        shouldStop.Add(id);
                    }
                }

                foreach (var id in _activePadTurboByControllerInput.Keys) {
                    if (!string.IsNullOrWhiteSpace(exceptInputId) &&
                        string.Equals(id, exceptInputId, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }

                    if (ShouldStopActiveInput(id)) {
                        shouldStop.Add(id);
                    }
                }

                foreach (var id in _activePadHoldByControllerInput.Keys) {
                    if (!string.IsNullOrWhiteSpace(exceptInputId) &&
                        string.Equals(id, exceptInputId, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }

                    if (ShouldStopActiveInput(id)) {
                        shouldStop.Add(id);
                    }
                }
            }

            foreach (var id in shouldStop) {
                TraceUsc(
                    "ControllerExactStop",
                    "input=" + id + " reason=PressedSetChanged");

                EndControllerTurbo(id);
                EndControllerOutputHold(id);
                _activeControllerChordTurboParts.Remove(id);
                _activeControllerChordHoldParts.Remove(id);
                _firedControllerChordParts.Remove(id);
                _activeControllerMappingModeByInput.Remove(id);
            }
        }

        /// <summary>
        /// When a chord of at least two parts matches, stops any active mapping whose parts are a
        /// strict subset of it. For example, a running two-part mapping whose parts both belong to
        /// a newly matched three-part chord is stopped, so only the larger chord drives output.
        /// </summary>
        private void StopRuntimeMappingsShadowedByMatchedInput(string matchedInputId) {
            var newParts = NormalizeRuntimeInputParts(SplitChordParts(matchedInputId));
            if (newParts.Length < 2) {
                return;
            }

            var newSet = new HashSet<string>(newParts, StringComparer.OrdinalIgnoreCase);
            var toStop = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void consider(string id) {
                if (string.IsNullOrWhiteSpace(id)) {
                    return;
                }

                if (string.Equals(id, matchedInputId, StringComparison.OrdinalIgnoreCase)) {
                    return;
                }

                var oldParts = NormalizeRuntimeInputParts(SplitChordParts(id));
                // Ids with as many parts as the new chord or more are never stopped, even when
                // they share parts; only strictly smaller ones qualify.
                if (oldParts.Length == 0 || oldParts.Length >= newParts.Length) {
                    return;
                }

                for (var i = 0; i < oldParts.Length; i++) {
                    if (!newSet.Contains(oldParts[i])) {
                        return;
                    }
                }

                toStop.Add(id);
            }

            // As in StopControllerMappingsNotMatchingCurrentPressed, candidates are gathered under
            // _outputHoldLock and torn down afterwards, outside it.
            lock (_outputHoldLock) {
                foreach (var id in _activeTurboByControllerInput.Keys) consider(id);
                foreach (var id in _activeOutputHoldByControllerInput.Keys) consider(id);
                foreach (var id in _activePadTurboByControllerInput.Keys) consider(id);
                foreach (var id in _activePadHoldByControllerInput.Keys) consider(id);
            }

            foreach (var id in toStop) {
                TraceUsc(
                    "ControllerSubsetStop",
                    "old=" + id + " new=" + matchedInputId);
                EndControllerTurbo(id);
                EndControllerOutputHold(id);
                _activeControllerChordTurboParts.Remove(id);
                _activeControllerChordHoldParts.Remove(id);
                _firedControllerChordParts.Remove(id);
                _activeControllerMappingModeByInput.Remove(id);
            }
        }
    }
}
