/*
 * Handles mouse buttons arriving from a global hook and keeps the form's pressed-input bookkeeping
 * in step with the real device state. A button-down goes through GlobalMouseHook_ButtonDown into
 * HandleMouseButtonDownCore, which records the physical button state and then does one of three
 * things: finishes a pending trigger or key capture, toggles the HYPER/ULTRA layer flags, or
 * evaluates mappings and decides whether to suppress the button. A suppressed down is remembered
 * so that the matching up is suppressed too. The pressed-input helpers work under _inputStateLock:
 * one merges the XInput, WinMM and HID snapshots into pressedControllerCodes, and the other drops
 * stale keyboard, switch and XInput entries. Smaller helpers choose passthrough or blocking per
 * execution mode and apply the HYPER/ULTRA logical trigger selections, which are limited to
 * F13–F24.
 */
using NAudio.Wave;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.IO.Compression;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using System.Windows.Forms.Layout;
using BrivaNix.Controllers;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;
using Nefarius.ViGEm.Client.Targets.DualShock4;

#pragma warning disable CA1416


namespace BrivaNix
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        // This method merges the currently pressed Controller inputs reported by each backend
        // (XInput / WinMM / HID) and rebuilds pressedControllerCodes from that live snapshot.
        private bool SyncPressedControllerCodesWithLiveSnapshot() {
            HashSet<string> merged;
            // Stays false unless pressedControllerCodes gains or loses an entry; any exception
            // below resets it to false.
            bool changed = false;

            try {
                // Case-insensitive set, so the same binding text reported by two backends, even in
                // different case, is stored only once.
                merged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // XInput remains the primary path because it is the most stable Controller input for the app.
                try {
                    // XInput is read only when both the settings switch and the manager are
                    // enabled. Each backend has its own try/catch, so a backend that throws adds
                    // nothing while the others still merge.
                    if (mainSettings != null && mainSettings.EnableXInput &&
                        controllerManager != null && controllerManager.Enabled) {
                        var current = controllerManager.GetCurrentPressedBindingTextsSnapshot();
                        foreach (string raw in current) {
                            // Blank entries are dropped and the rest are trimmed, so " X " and "X"
                            // end up as one entry.
                            if (!string.IsNullOrWhiteSpace(raw)) merged.Add(raw.Trim());
                        }
                    }
                } catch { }

                try {
                    // WinMM and HID use the same pattern, gated only by their own Enabled flag
                    // rather than a settings switch.
                    if (winMMJoystickProvider != null && winMMJoystickProvider.Enabled) {
                        var current = winMMJoystickProvider.GetCurrentPressedBindingTextsSnapshot();
                        foreach (string raw in current) {
                            if (!string.IsNullOrWhiteSpace(raw)) merged.Add(raw.Trim());
                        }
                    }
                } catch { }

                try {
                    if (hidRawInputManager != null && hidRawInputManager.Enabled) {
                        var hidCurrent = hidRawInputManager.GetCurrentPressedBindingTextsSnapshot();
                        foreach (string raw in hidCurrent) {
                            if (!string.IsNullOrWhiteSpace(raw)) merged.Add(raw.Trim());
                        }
                    }
                } catch { }

                // Keep the Physical trigger itself consistent with the physical layer state (hyperPhysicalDown /
                // ultraPhysicalDown) rather than raw backend state.
                // Rebuilding pressedControllerCodes from backend snapshots
                // while the trigger is released could otherwise resurrect a trigger
                // that has already been cleared.
                try {
                    if (!hyperPhysicalDown) {
                        // Each layer is filtered on its own, so the HYPER trigger text is removed
                        // while hyperPhysicalDown is false even if ultraPhysicalDown is true.
                        merged.RemoveWhere(raw => InputTextMatchesLayerTrigger(raw, UiMode.Hyper));
                    }
                    if (!ultraPhysicalDown) {
                        merged.RemoveWhere(raw => InputTextMatchesLayerTrigger(raw, UiMode.Ultra));
                    }
                } catch { }

                // If shadowedWinMMJoyIds currently has targets, remove the WinMM bindings of those joysticks
                // but keep the physical trigger inputs themselves.
                HashSet<int> shadowed;
                // The shadow set is copied under the lock so the filter below can parse every
                // binding against a stable copy without holding _inputStateLock.
                lock (_inputStateLock) shadowed = new HashSet<int>(_shadowedWinMMJoyIds);
                if (shadowed.Count > 0) {
                    // Trigger presence is recorded before filtering because the WinMM filter can
                    // remove a trigger that is a button of a shadowed joystick; it is added back
                    // afterwards.
                    bool hyperTriggerKept = !string.IsNullOrWhiteSpace(hyperPhysicalTriggerController) &&
                                            merged.Contains(hyperPhysicalTriggerController);
                    bool ultraTriggerKept = !string.IsNullOrWhiteSpace(ultraPhysicalTriggerController) &&
                                            merged.Contains(ultraPhysicalTriggerController);
                    merged.RemoveWhere(raw => {
                        BrivaNix.Controllers.ControllerBinding b;
                        // Only entries that parse, have device WinMM and yield a joystick id in
                        // the shadow set are removed. For example, with joystick 1 shadowed, a
                        // WinMM binding resolving to id 1 is dropped while any XInput or HID
                        // binding stays.
                        if (!BrivaNix.Controllers.ControllerBinding.TryParse(raw, out b)) return false;
                        if (!string.Equals(b.Device, "WinMM", StringComparison.OrdinalIgnoreCase)) return false;
                        int joyId;
                        if (!TryGetWinMMJoyId(b.Code, out joyId)) return false;
                        return shadowed.Contains(joyId);
                    });
                    if (hyperTriggerKept) merged.Add(hyperPhysicalTriggerController);
                    if (ultraTriggerKept) merged.Add(ultraPhysicalTriggerController);
                }

                // Two passes under the lock: remove codes missing from merged, then add new ones,
                // so afterwards pressedControllerCodes holds exactly the merged set.
                lock (_inputStateLock) {
                // One tick value is stamped on every surviving code, so all of them share the same
                // last-seen time for this pass.
                int now = Environment.TickCount;
                // Removals are collected first because removing from the set while enumerating it
                // would throw.
                var toRemove = new List<string>();
                foreach (var existing in pressedControllerCodes) {
                    if (!merged.Contains(existing)) {
                        toRemove.Add(existing);
                    }
                }
                foreach (var raw in toRemove) {
                    if (pressedControllerCodes.Remove(raw)) changed = true;
                    // The ref-count and last-seen entries go with the code even when Remove
                    // returned false, so neither side dictionary keeps codes that have left the
                    // set.
                    _pressedControllerCanonicalRefCounts.Remove(raw);
                    _pressedControllerLastSeenTick.Remove(raw);
                }

                foreach (var raw in merged) {
                    if (pressedControllerCodes.Add(raw)) {
                        changed = true;
                        // A newly added code starts with a count of 1. An existing code keeps its
                        // count and only gets 1 if it had none, so every code in the set has a
                        // count entry after this pass.
                        _pressedControllerCanonicalRefCounts[raw] = 1;
                    } else if (!_pressedControllerCanonicalRefCounts.ContainsKey(raw)) {
                        _pressedControllerCanonicalRefCounts[raw] = 1;
                    }
                    _pressedControllerLastSeenTick[raw] = now;
                }
                }
            } catch {
                // A throw anywhere above reports no change, even if the set was already partly
                // rewritten before the throw.
                changed = false;
            }

            return changed;
        }

        private bool PruneStalePressedInputs()
        {
            // This method reconciles the "mirror" state
            // (pressedKeys / rawPressedKeys / pressedControllerCodes /
            // displaySystemInputSwitchCodes) with the current physical input state
            // and returns true when any of it changed.
            bool changed = false;
            // Collects switch codes whose active press ended, so their turbo and output hold can
            // be ended after the lock is released.
            var releasedControllerCodes = new List<string>();

            // Every mirror collection and its tick dictionaries are read and changed only inside
            // this lock.
            lock (_inputStateLock)
            {
                // Mouse buttons that the hook reports as physically held stay pressed
                // even when GetAsyncKeyState reports them as up.
                if (pressedKeys.Count > 0)
                {
                    // One tick snapshot is used for every age check in this block, so all keys are
                    // judged against the same moment.
                    int nowTick = Environment.TickCount;
                    var removeList = new List<Keys>();
                    foreach (Keys k in pressedKeys)
                    {
                        Keys normalizedKey = NormalizeRuntimeKeyboardKey(k);
                        if (IsMouseButtonKey(normalizedKey) && _physicallyHeldMouseButtons.Contains(normalizedKey))
                        {
                            // Refreshing the tick here means that once the hook reports the button
                            // released, its grace period counts from the last pass in which it was
                            // held.
                            _pressedKeyLastSeenTick[normalizedKey] = nowTick;
                            continue;
                        }
                        // Keys that normalize to None, or are ignored system keys, are removed at
                        // once with no grace period.
                        if (normalizedKey == Keys.None || IsRuntimeIgnoredSystemKey(normalizedKey))
                        {
                            removeList.Add(k);
                            continue;
                        }
                        // A key the OS still reports as down refreshes its tick and stays.
                        if (IsKeyCurrentlyDown(k))
                        {
                            _pressedKeyLastSeenTick[k] = nowTick;
                            continue;
                        }
                        int lastSeenTick;
                        if (_pressedKeyLastSeenTick.TryGetValue(k, out lastSeenTick))
                        {
                            // Subtracting ticks gives the correct age even across an
                            // Environment.TickCount wrap. Example: last seen at 1000 and now 1250
                            // gives age 250, so the key stays only if PressedKeyStaleTimeoutMs is
                            // above 250. A negative age falls through to removal.
                            int age = nowTick - lastSeenTick;
                            if (age >= 0 && age < PressedKeyStaleTimeoutMs)
                            {
                                continue;
                            }
                        }
                        // Reached when the key is up and either has no recorded tick or its grace
                        // period has run out.
                        removeList.Add(k);
                    }
                    if (removeList.Count > 0)
                    {
                        foreach (Keys k in removeList)
                        {
                            pressedKeys.Remove(k);
                            _pressedKeyLastSeenTick.Remove(k);
                            // All three per-key maps are cleared together so no timing entry
                            // outlives the pressed key.
                            _pressedKeyLastHookDownTick.Remove(k);
                        }
                        changed = true;
                    }
                }

                // rawPressedKeys has no grace period: any entry not reported down right now is
                // removed, and these removals do not set changed.
                if (rawPressedKeys.Count > 0)
                {
                    var removeRaw = new List<Keys>();
                    foreach (Keys rk in rawPressedKeys)
                    {
                        Keys normalized = NormalizeRuntimeKeyboardKey(rk);
                        if (normalized == Keys.None || !IsKeyCurrentlyDown(normalized)) removeRaw.Add(rk);
                    }
                    foreach (Keys rk in removeRaw) rawPressedKeys.Remove(rk);
                }
                if (displaySystemInputSwitchCodes.Count > 0 || pressedSystemInputSwitchCodes.Count > 0)
                {
                    int nowTick = Environment.TickCount;
                    // Display and active codes are merged case-insensitively so each code is
                    // checked once even when it sits in both sets.
                    var candidates = new HashSet<string>(displaySystemInputSwitchCodes, StringComparer.OrdinalIgnoreCase);
                    foreach (string active in pressedSystemInputSwitchCodes) candidates.Add(active);
                    foreach (string canonicalCode in candidates)
                    {
                        bool wasActiveReasonKey = pressedSystemInputSwitchCodes.Contains(canonicalCode);
                        bool hasRawSource = false;
                        HashSet<Keys> sourceKeys;
                        // Only active codes look at their raw source keys. A display-only code
                        // cannot be kept alive by a raw key and depends on its last-seen tick
                        // alone.
                        if (wasActiveReasonKey && _systemInputSwitchRawKeysByCanonical.TryGetValue(canonicalCode, out sourceKeys) && sourceKeys != null)
                        {
                            foreach (Keys rawSource in sourceKeys)
                            {
                                Keys normalized = NormalizeRuntimeKeyboardKey(rawSource);
                                // A source counts only if it is in rawPressedKeys and still down.
                                // Because rawPressedKeys was pruned just above, that pruning has
                                // to run first.
                                if (normalized != Keys.None && rawPressedKeys.Contains(normalized) && IsKeyCurrentlyDown(normalized))
                                {
                                    hasRawSource = true;
                                    break;
                                }
                            }
                        }
                        if (hasRawSource)
                        {
                            _systemInputSwitchLastSeenTick[canonicalCode] = nowTick;
                            continue;
                        }
                        // Active codes use the key stale timeout and display-only codes use the
                        // display timeout. A code with no recorded tick keeps staleByTick true and
                        // is removed at once.
                        int staleTimeoutMs = wasActiveReasonKey ? PressedKeyStaleTimeoutMs : SystemInputSwitchDisplayStaleTimeoutMs;
                        bool staleByTick = true;
                        int lastSeenSwitchTick;
                        if (_systemInputSwitchLastSeenTick.TryGetValue(canonicalCode, out lastSeenSwitchTick))
                        {
                            int ageSwitch = nowTick - lastSeenSwitchTick;
                            staleByTick = ageSwitch < 0 || ageSwitch >= staleTimeoutMs;
                        }
                        if (staleByTick)
                        {
                            if (displaySystemInputSwitchCodes.Remove(canonicalCode)) changed = true;
                            // Only codes that were active are queued for release; display-only
                            // codes are just dropped from display.
                            if (pressedSystemInputSwitchCodes.Remove(canonicalCode)) { changed = true; releasedControllerCodes.Add(canonicalCode); }
                            _systemInputSwitchLastSeenTick.Remove(canonicalCode);
                            _systemInputSwitchRawKeysByCanonical.Remove(canonicalCode);
                        }
                    }
                }

                if (pressedControllerCodes.Count > 0)
                {
                    // Only XInput codes are checked here. The live snapshot from ControllerManager is preferred,
                    // with a direct state query as the fallback.
                    HashSet<string> liveXInputRaws = null;
                    try
                    {
                        // The snapshot stays null when the manager is disabled or throws, and then
                        // each code falls back to IsXInputCodeCurrentlyDown.
                        if (controllerManager != null && controllerManager.Enabled)
                        {
                            liveXInputRaws = controllerManager.GetCurrentPressedBindingTextsSnapshot();
                        }
                    }
                    catch { liveXInputRaws = null; }
                    var removeList = new List<string>();
                    foreach (string raw in pressedControllerCodes)
                    {
                        BrivaNix.Controllers.ControllerBinding b;
                        // Codes that do not parse, and non-XInput codes, are not touched by this
                        // pass.
                        if (!BrivaNix.Controllers.ControllerBinding.TryParse(raw, out b)) continue;
                        if (!string.Equals(b.Device, "XInput", StringComparison.OrdinalIgnoreCase)) continue;
                        // The snapshot generated by ControllerManager is authoritative for XInput.
                        bool stillDown = liveXInputRaws != null
                            ? liveXInputRaws.Contains(raw)
                            : IsXInputCodeCurrentlyDown(b.Code);
                        if (!stillDown) removeList.Add(raw);
                    }
                    if (removeList.Count > 0)
                    {
                        foreach (string raw in removeList)
                        {
                            if (pressedControllerCodes.Remove(raw)) changed = true;
                            // Once the input is confirmed released, also clear its stale dictionary entries.
                            _pressedControllerCanonicalRefCounts.Remove(raw);
                            _pressedControllerLastSeenTick.Remove(raw);
                        }
                    }
                }
            }
            if (releasedControllerCodes.Count > 0)
            {
                // Turbo and hold are ended after the lock is released, each in its own try, so a
                // throw for one code does not stop the rest.
                foreach (string code in releasedControllerCodes)
                {
                    try { EndControllerTurbo(code); } catch { }
                    try { EndControllerOutputHold(code); } catch { }
                }
            }
            return changed;
        }

        private static bool IsKeyCurrentlyDown(Keys k)
        {
            // Normalizes first, so None and ignored system keys always report up without querying
            // the OS.
            k = NormalizeRuntimeKeyboardKey(k);
            if (k == Keys.None || IsRuntimeIgnoredSystemKey(k)) return false;
            // The 0xFFFF mask strips the modifier flag bits from Keys, leaving the virtual-key
            // code. The 0x8000 bit of GetAsyncKeyState is set while the key is down at the moment
            // of the call.
            if ((GetAsyncKeyState((int)k & 0xFFFF) & 0x8000) != 0) return true;

            // Each numpad digit and Decimal has a second virtual-key code that is also checked;
            // every other key gets 0 and skips the second query.
            int vk =
                k == Keys.NumPad4 ? 0x25 :
                k == Keys.NumPad8 ? 0x26 :
                k == Keys.NumPad6 ? 0x27 :
                k == Keys.NumPad2 ? 0x28 :
                k == Keys.NumPad7 ? 0x24 :
                k == Keys.NumPad9 ? 0x21 :
                k == Keys.NumPad1 ? 0x23 :
                k == Keys.NumPad3 ? 0x22 :
                k == Keys.NumPad0 ? 0x2D :
                k == Keys.Decimal ? 0x2E :
                k == Keys.NumPad5 ? 0x0C :
                0;
            if (vk != 0 && (GetAsyncKeyState(vk) & 0x8000) != 0) return true;

            return false;
        }

        private void GlobalMouseHook_ButtonDown(object sender, GlobalMouseEventArgs e)
        {
            // The IME reconversion tracking is reset on every mouse down while that feature is
            // enabled, before the settings bypass, so clicks inside settings windows reset it too.
            if (IsJapaneseImeConvertKeyReconversionRuntimeEnabled()) ResetJapaneseImeConvertKeyReconversionTracking();
            // With a settings window open, the click passes through and nothing is remembered, so
            // the matching up is not suppressed either.
            if (ShouldBypassGlobalMouseForSettingsUi()) {
                e.Handled = false;
                return;
            }

            bool suppress = HandleMouseButtonDownCore(e.ButtonKey, e.Modifiers, e.ScreenX, e.ScreenY);

            if (suppress)
            {
                // Only a suppressed down is remembered; ButtonUp consumes this entry to decide
                // whether to swallow the release as well.
                RememberSuppressedMouseDown(e.ButtonKey);
            }
            e.Handled = suppress;
        }

        private void GlobalMouseHook_ButtonUp(object sender, GlobalMouseEventArgs e)
        {
            // The suppression decision is taken before the core up handler runs, and the core
            // handler runs whether or not the up is suppressed.
            bool suppressUp = ConsumeSuppressedMouseUp(e.ButtonKey);
            HandleMouseButtonUpCore(e.ButtonKey);
            e.Handled = suppressUp;
        }

        private bool ShouldBypassGlobalMouseForSettingsUi()
        {
            // While a capture is active, the mouse is never bypassed.
            // Otherwise, while one of the settings windows is open, the global mouse processing is bypassed.
            if (activeKeyCapture != null || activeHyperPhysicalCapture != null || activeUltraPhysicalCapture != null)
                return false;

            try {
                // Windows are matched by exact runtime type name, and only visible ones count. An
                // exception while enumerating falls through to false.
                foreach (Form f in Application.OpenForms) {
                    if (f == null || !f.Visible) continue;
                    string n = f.GetType().Name;
                    if (string.Equals(n, "SettingsForm", StringComparison.Ordinal) ||
                        string.Equals(n, "TranslationSettingsForm", StringComparison.Ordinal) ||
                        string.Equals(n, "HidHideTargetMultiSelectDialog", StringComparison.Ordinal) ||
                        string.Equals(n, "VirtualLinkDiagDialog", StringComparison.Ordinal))
                        return true;
                }
            } catch { }
            return false;
        }

        private bool HandleMouseButtonDownCore(Keys buttonKey, Keys modifiers, int screenX, int screenY)
        {
            // Every early return here yields false, so the button is neither suppressed nor
            // processed any further.
            if (ShouldBypassGlobalMouseForSettingsUi())
                return false;

            if (IsUsLabelRuntimeSuppressed()) {
                TraceUsc("MouseDown", "input=" + TraceKeyText(buttonKey) + " mode=" + TraceExecMode() + " result=UsLabelDialogOpenBypass");
                return false;
            }
            if (isLoadingConfig) return false;
            if (isSwitchingMode) return false;

            bool isTestAreaActive = RefreshTestAreaActiveFromScreenPoint(screenX, screenY);
            // Physical state is recorded before any capture or layer branch, so presses consumed
            // by a capture still update it. The translation trigger is recomputed from that new
            // state.
            SetMouseButtonPhysicalState(buttonKey, true);
            modifiers = RemoveUscOutputOnlyModifiers(modifiers);
            UpdateTranslationPhysicalTriggerFromCurrentInputs();

            if (activeHyperPhysicalCapture != null)
            {
                // Left and right buttons never become a HYPER physical trigger: the click passes
                // through and the capture stays open.
                if (buttonKey == Keys.LButton || buttonKey == Keys.RButton) return false;
                string input = buttonKey.ToString();
                // On a conflict with an existing mapping, or with the ULTRA trigger text, a
                // warning is shown, the capture stays open and the button is not suppressed.
                if (IsInputUsedInAnyMappingDisallowedForPhysicalTrigger(input, UiMode.Hyper))
                {
                    MessageBox.Show(string.Format(Strings.HyperPhysicalConflictMessageFormat, input), Strings.HyperPhysicalConflictTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                if (EqualsInputText(input, ultraPhysicalTriggerText))
                {
                    MessageBox.Show(string.Format(Strings.HyperPhysicalConflictMessageFormat, input), Strings.HyperPhysicalConflictTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // The capture is cleared before the key is stored. suppressNextKeyTextClick is set
                // alongside so that the next click on the key text is suppressed.
                activeHyperPhysicalCapture = null;
                SetHyperPhysicalInputFromKey(buttonKey);
                suppressNextKeyTextClick = true;
                EndControllerCaptureIfActive();
                MarkDirty();
                return false;
            }

            if (activeUltraPhysicalCapture != null)
            {
                // Mirrors the HYPER capture above, checking against the HYPER trigger text
                // instead.
                if (buttonKey == Keys.LButton || buttonKey == Keys.RButton) return false;
                string input = buttonKey.ToString();
                if (IsInputUsedInAnyMappingDisallowedForPhysicalTrigger(input, UiMode.Ultra))
                {
                    MessageBox.Show(string.Format(Strings.HyperPhysicalConflictMessageFormat, input), Strings.HyperPhysicalConflictTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                if (EqualsInputText(input, hyperPhysicalTriggerText))
                {
                    MessageBox.Show(string.Format(Strings.HyperPhysicalConflictMessageFormat, input), Strings.HyperPhysicalConflictTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                activeUltraPhysicalCapture = null;
                SetUltraPhysicalInputFromKey(buttonKey);
                suppressNextKeyTextClick = true;
                EndControllerCaptureIfActive();
                MarkDirty();
                return false;
            }

            // These flags are false while a key capture is active, so pressing a trigger key
            // during capture records it as input instead of switching layers.
            bool isHyperTrigger = (activeKeyCapture == null && hyperTriggerKey.HasValue && buttonKey == hyperTriggerKey.Value);
            bool isHyperPhysicalTrigger = (activeKeyCapture == null && hyperPhysicalTriggerKey.HasValue && buttonKey == hyperPhysicalTriggerKey.Value);
            bool isUltraTrigger = (activeKeyCapture == null && ultraTriggerKey.HasValue && buttonKey == ultraTriggerKey.Value);
            bool isUltraPhysicalTrigger = (activeKeyCapture == null && ultraPhysicalTriggerKey.HasValue && buttonKey == ultraPhysicalTriggerKey.Value);

            // Logical triggers update state and fall through, so the press can still reach mapping
            // and suppression below. Physical triggers return true at once, which always
            // suppresses the button.
            if (isHyperTrigger)
            {
                hyperLogicalDown = true;
                UpdateHyperPressedState();
                ReconcileRuntimeMappingsAfterLayerStateChange();
            }
            if (isUltraTrigger)
            {
                ultraLogicalDown = true;
                UpdateUltraPressedState();
                ReconcileRuntimeMappingsAfterLayerStateChange();
            }
            if (isHyperPhysicalTrigger)
            {
                hyperPhysicalDown = true;
                UpdateHyperPressedState();
                UpdateLayerDecoratorsRuntime();
                ReconcileRuntimeMappingsAfterLayerStateChange();
                return true;
            }
            if (isUltraPhysicalTrigger)
            {
                ultraPhysicalDown = true;
                UpdateUltraPressedState();
                UpdateLayerDecoratorsRuntime();
                ReconcileRuntimeMappingsAfterLayerStateChange();
                return true;
            }

            if (activeKeyCapture != null)
            {
                if (IsTranslationPhysicalTriggerCaptureTarget(activeKeyCapture) && TryCaptureTranslationMappedShortcutForKey(buttonKey, modifiers))
                    return true;

                // Left or right click cancels the capture and restores the field, unless the
                // target is the translation physical trigger or its context gives capIsUs false
                // with a mode other than Normal; in those cases the click is captured like any
                // other button.
                if (buttonKey == Keys.LButton || buttonKey == Keys.RButton)
                {
                    bool keepCaptureOnClick = IsTranslationPhysicalTriggerCaptureTarget(activeKeyCapture);
                    UiMode capMode; bool capIsUs;
                    if (!keepCaptureOnClick && TryGetKeyCaptureContext(activeKeyCapture, out capMode, out capIsUs)) keepCaptureOnClick = !capIsUs && capMode != UiMode.Normal;
                    if (!keepCaptureOnClick) {
                        CancelActiveKeyCaptureAndRestore();
                        return false;
                    }
                }

                // Modifier flags are masked off so that only the button itself is stored or added
                // to the chord.
                Keys primaryKey = (Keys)((int)buttonKey & 0xFFFF);
                string key = primaryKey.ToString();
                RememberLastAnyInput(key);
                // A reserved layer trigger is rejected here and the click is suppressed by
                // returning true.
                if (!IsTranslationPhysicalTriggerCaptureTarget(activeKeyCapture) && RejectReservedLayerTriggerCaptureIfNeeded(key)) return true;

                if (activeKeyCaptureAllowChord || activeKeyCaptureAllowControllerChord)
                {
                    // A button that masks to None cannot join a chord.
                    if (primaryKey == Keys.None) return false;
                    keyCaptureKeysDown.Add(primaryKey);
                    keyCaptureKeysAll.Add(primaryKey);
                    string chordText = BuildCapturedMixedChordText();
                    if (!string.IsNullOrWhiteSpace(chordText))
                        activeKeyCapture.Text = FormatKeyCaptureDisplay(chordText);
                    // Do not finalize from the key-down path. The combination is stabilized at key up after the user presses the keyboard/Controller keys together and releases them all.
                    return true;
                }

                // A single-key capture stores the text, closes the capture and returns false, so
                // the click still reaches its window.
                var capMeta = activeKeyCapture.Tag as KeyCaptureMeta;
                if (capMeta != null) capMeta.StoredKeyText = key;
                activeKeyCapture.Text = FormatKeyCaptureDisplay(key);
                activeKeyCapture = null;
                suppressNextKeyTextClick = true;
                EndControllerCaptureIfActive();
                MarkDirty();
                OnRowEdited();
                return false;
            }

            // An armed translation trigger swallows the button.
            if (TryHandleTranslationTriggerKeyDown(buttonKey)) {
                TraceUsc("TranslationTrigger", "input=" + TraceKeyText(buttonKey) + " source=MouseDown result=Armed");
                return true;
            }

            RememberLastAnyInput(buttonKey.ToString());
            UpdatePressedLabelOnKeyDown(buttonKey);

            // In Normal execution mode, left and right clicks return here unsuppressed, after only
            // the last-input and pressed-label updates.
            if (GetExecutionMode() == UiMode.Normal && (buttonKey == Keys.LButton || buttonKey == Keys.RButton))
                return false;

            // Configs for the selected tab are saved before mappings are evaluated for this press.
            if (tabMain != null) SaveConfigsForTab(editingMode, tabMain.SelectedIndex);

            StopControllerMappingsNotMatchingCurrentPressed(null);

            bool isDebugMapped = UpdateDebugMappingForKey(buttonKey, modifiers, isTestAreaActive);
            // The unassigned HUD is refreshed only when no mapping hit and the current mode asks
            // for it.
            if (!isDebugMapped && ShouldShowUnassignedPressedHudForMode(GetExecutionMode())) UpdatePressedLabelFromInputs();

            // Presses inside the test area are evaluated for display but never suppressed.
            if (isTestAreaActive) return false;

            // This is global-hook processing, but while the pointer is over one of this process's windows,
            // do not suppress it. Keep the normal button behavior instead.
            if (IsPointOverThisProcess(screenX, screenY)) return false;

            // Any capture has already returned by this point, so these flags omit the capture
            // guard. A logical trigger button is always suppressed here.
            bool isHyperTriggerLocal = (hyperTriggerKey.HasValue && buttonKey == hyperTriggerKey.Value);
            bool isUltraTriggerLocal = (ultraTriggerKey.HasValue && buttonKey == ultraTriggerKey.Value);

            bool suppressMapped = isDebugMapped && mainSettings.KillMappedInputs;
            bool suppressUnassigned = !isDebugMapped && ShouldBlockUnassignedMouseButton(buttonKey, modifiers);
            // Example: a mapped button with KillMappedInputs on is suppressed. An unmapped middle
            // button in Hyper mode is suppressed when passthrough is off and another process is in
            // the foreground. An unmapped left click is never suppressed unless it is a trigger.
            bool suppress = suppressMapped || suppressUnassigned || isHyperTriggerLocal || isUltraTriggerLocal;
            TraceUsc("MouseDown", "input=" + TraceKeyText(buttonKey) + " modifiers=" + modifiers + " mode=" + TraceExecMode() + " mapped=" + isDebugMapped + " suppress=" + suppress + " suppressMapped=" + suppressMapped + " suppressUnassigned=" + suppressUnassigned + " hyper=" + (isHyperTriggerLocal || isHyperPhysicalTrigger) + " ultra=" + (isUltraTriggerLocal || isUltraPhysicalTrigger) + " testArea=" + isTestAreaActive);
            return suppress;
        }

        private void HandleMouseButtonUpCore(Keys buttonKey)
        {
            // Masking lets the comparisons with trigger keys and capture sets below use the plain
            // button key.
            buttonKey = (Keys)((int)buttonKey & 0xFFFF);

            // The release is recorded before the capture and bypass checks, so the button never
            // stays marked as held, even while a settings window is open.
            SetMouseButtonPhysicalState(buttonKey, false);
            UpdateTranslationPhysicalTriggerFromCurrentInputs();

            if (activeKeyCapture != null)
            {
                if (activeKeyCaptureAllowChord || activeKeyCaptureAllowControllerChord)
                {
                    keyCaptureKeysDown.Remove(buttonKey);
                    // A chord is finalized only when every keyboard and controller capture key has
                    // been released. This branch always returns, while a single-key capture falls
                    // through to the checks below.
                    if (keyCaptureKeysDown.Count == 0 && controllerCaptureDown.Count == 0)
                    {
                        // When the last composite key is released, save the entire pressed/session set through the same mixed path.
                        if (keyCaptureKeysAll.Count > 0 || controllerCaptureAllOrder.Count > 0)
                            TryFinalizeActiveMixedKeyCapture();
                    }
                    return;
                }
            }

            // Unlike the down path, the bypass is checked only after physical state and chord
            // capture have been handled.
            if (ShouldBypassGlobalMouseForSettingsUi()) return;
            if (IsUsLabelRuntimeSuppressed()) {
                TraceUsc("MouseUp", "input=" + TraceKeyText(buttonKey) + " mode=" + TraceExecMode() + " result=UsLabelDialogOpenBypass");
                return;
            }

            // No capture guard here, so a trigger pressed before a capture began is still
            // released.
            bool isHyperTrigger = (hyperTriggerKey.HasValue && buttonKey == hyperTriggerKey.Value);
            bool isHyperPhysicalTrigger = (hyperPhysicalTriggerKey.HasValue && buttonKey == hyperPhysicalTriggerKey.Value);
            bool isUltraTrigger = (ultraTriggerKey.HasValue && buttonKey == ultraTriggerKey.Value);
            bool isUltraPhysicalTrigger = (ultraPhysicalTriggerKey.HasValue && buttonKey == ultraPhysicalTriggerKey.Value);

            if (isHyperTrigger)
            {
                hyperLogicalDown = false;
                UpdateHyperPressedState();
                ReconcileRuntimeMappingsAfterLayerStateChange();
            }
            if (isUltraTrigger)
            {
                ultraLogicalDown = false;
                UpdateUltraPressedState();
                ReconcileRuntimeMappingsAfterLayerStateChange();
            }
            if (isHyperPhysicalTrigger)
            {
                hyperPhysicalDown = false;
                UpdateHyperPressedState();
                UpdateLayerDecoratorsRuntime();
                ReconcileRuntimeMappingsAfterLayerStateChange();
            }
            if (isUltraPhysicalTrigger)
            {
                ultraPhysicalDown = false;
                UpdateUltraPressedState();
                UpdateLayerDecoratorsRuntime();
                ReconcileRuntimeMappingsAfterLayerStateChange();
            }

            // A dispatched translation trigger ends processing for this release.
            if (TryHandleTranslationTriggerKeyUp(buttonKey)) {
                TraceUsc("TranslationTrigger", "input=" + TraceKeyText(buttonKey) + " source=MouseUp result=Dispatch");
                return;
            }

            UpdatePressedLabelOnKeyUp(buttonKey);
            // The hold for this button ends first, then controller mappings that no longer match
            // are stopped before the still-matching ones are reactivated.
            EndMappedOutputHold(buttonKey, MappedOutputEndReason.PhysicalMouseUp);
            StopControllerMappingsNotMatchingCurrentPressed(null);
            ReactivateControllerMappingsFromCurrentPressed();
            TraceUsc("MouseUp", "input=" + TraceKeyText(buttonKey) + " mode=" + TraceExecMode());
            Keys kbKey, kbMods;
            // If a keyboard key still needs re-evaluation, its mapping is shown, or failing that a
            // held controller mapping; the display is cleared only when neither hits.
            if (TryGetKeyboardRuntimeReevalTarget(out kbKey, out kbMods))
            {
                // Also refresh any Controller mapping hit that is still held with this pass.
                if (!UpdateDebugMappingForKey(kbKey, kbMods, null) && !RefreshControllerDebugMappingFromCurrentPressed()) {
                    ClearControllerDebugMappingDisplay();
                }
                return;
            }
            if (RefreshControllerDebugMappingFromCurrentPressed())
            {
                return;
            }
            ClearControllerDebugMappingDisplay();
        }

        private static bool IsPointOverThisProcess(int screenX, int screenY)
        {
            // Looks up the window under the point and compares its owning process id with this
            // process; no window, or a zero process id, counts as not over this process.
            IntPtr hwnd = WindowFromPoint(new POINT(screenX, screenY));
            if (hwnd == IntPtr.Zero) return false;

            uint pid;
            GetWindowThreadProcessId(hwnd, out pid);
            if (pid == 0) return false;

            return pid == (uint)Process.GetCurrentProcess().Id;
        }

        private static bool IsForegroundThisProcess()
        {
            // Same process comparison for the foreground window; no foreground window counts as
            // another process.
            IntPtr hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return false;

            uint pid;
            GetWindowThreadProcessId(hwnd, out pid);
            return pid == (uint)Process.GetCurrentProcess().Id;
        }

        private bool IsPassthroughEnabledForMode(UiMode mode)
        {
            try {
                // BlockUnassignedInputsInLayers disables passthrough for every layer mode but not
                // for Normal. With no settings, every mode reports false, so unassigned input is
                // blocked.
                bool layerBlock = mainSettings != null && mainSettings.BlockUnassignedInputsInLayers;
                switch (mode) {
                    case UiMode.Normal:
                        return mainSettings != null && mainSettings.PassthroughUnassignedInNormal;
                    case UiMode.Hyper:
                        return mainSettings != null && !layerBlock && mainSettings.PassthroughUnassignedInHyper;
                    case UiMode.Ultra:
                        return mainSettings != null && !layerBlock && mainSettings.PassthroughUnassignedInUltra;
                    case UiMode.Ultimate:
                        return mainSettings != null && !layerBlock && mainSettings.PassthroughUnassignedInUltimate;
                    default:
                        return false;
                }
            } catch {
                return false;
            }
        }

        private bool ShouldBlockUnassignedKeyInput(Keys keyCode, Keys modifiers)
        {
            // If one of this app's windows is in the foreground, do not disturb normal usage.
            if (IsForegroundThisProcess()) return false;

            // Outside this app's windows, unassigned input is blocked exactly when passthrough is
            // off for the current execution mode.
            UiMode mode = GetExecutionMode();
            return !IsPassthroughEnabledForMode(mode);
        }

        private bool ShouldBlockUnassignedMouseButton(Keys buttonKey, Keys modifiers)
        {
            // Do not suppress Mouse left/right clicks solely by the passthrough setting.
            if (buttonKey == Keys.LButton || buttonKey == Keys.RButton) return false;
            // Other buttons, such as middle or side buttons, follow the same rule as unassigned
            // keys.
            return ShouldBlockUnassignedKeyInput(buttonKey, modifiers);
        }

        private void ShowModifierPhysicalLayerTriggerWarning(Keys key, UiMode mode)
        {
            // When Control / Shift / Alt is used as a HYPER/ULTRA physical trigger, it can share the same OS modifier operation.
            // This is allowed, but display a warning because it can affect other shortcuts.
            if (!IsModifierPhysicalLayerTriggerKey(key)) return;
            if (!IsPhysicalLayerTriggerWarningRequired(mode)) return;

            // Only HYPER and ULTRA are expected here; any other mode value is labeled ULTRA.
            string modeText = mode == UiMode.Hyper ? "HYPER" : "ULTRA";
            string message = string.Format(Strings.ModifierLayerTriggerWarningMessageFormat, FormatPhysicalLayerTriggerKey(key), modeText);
            string title = Strings.ModifierLayerTriggerWarningTitle;

            try {
                // The dialog is queued with BeginInvoke so the caller returns before the box is
                // shown. It is skipped if the form has been disposed by then, and shown directly
                // if queuing throws.
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed) return;
                    MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
            } catch {
                MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private bool IsPhysicalLayerTriggerWarningRequired(UiMode mode)
        {
            // Missing settings, or any mode other than HYPER or ULTRA, always require the warning.
            if (mainSettings == null) return true;
            switch (mode) {
                case UiMode.Hyper: return !mainSettings.PassthroughUnassignedInHyper;
                case UiMode.Ultra: return !mainSettings.PassthroughUnassignedInUltra;
                default: return true;
            }
        }

        private void ComboHyperKey_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (isLoadingConfig || suppressTriggerKeyComboEvents) return;
            // Index 0 or below clears the key, so the first combo item acts as "none".
            if (comboHyperKey.SelectedIndex <= 0)
            {
                hyperTriggerKey = null;
            }
            else
            {
                Keys parsedKey;
                // Only F13 to F24 are accepted. Any other parsed item, or text that does not
                // parse, clears the HYPER logical trigger.
                if (Enum.TryParse<Keys>(comboHyperKey.SelectedItem?.ToString(), out parsedKey) && IsF13ToF24(parsedKey))
                {
                    hyperTriggerKey = parsedKey;
                }
                else
                {
                    hyperTriggerKey = null;
                }
            }
            // Uniqueness and translation reservation are validated before the HYPER physical UI,
            // HUD and summary are refreshed from the new key.
            ValidateTriggerKeyUniqueness(false, true);
            ValidateTranslationLogicalTriggerReservation(true);
            UpdateHyperPhysicalUiVisibility();
            UpdateHudHyperState();
            UpdateTriggerSummaryLabel();

            MarkDirty();
        }

        private void ComboUltraKey_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (isLoadingConfig || suppressTriggerKeyComboEvents) return;
            if (comboUltraKey.SelectedIndex <= 0)
            {
                ultraTriggerKey = null;
            }
            else
            {
                Keys parsedKey;
                // Same rule as HYPER: only F13 to F24 set the ULTRA logical trigger, and anything
                // else clears it.
                if (Enum.TryParse<Keys>(comboUltraKey.SelectedItem?.ToString(), out parsedKey) &&
                    IsF13ToF24(parsedKey))
                {
                    ultraTriggerKey = parsedKey;
                }
                else
                {
                    ultraTriggerKey = null;
                }
            }
            // The false arguments select the ULTRA side of the checks, and the top-mode visibility
            // is refreshed in place of the HYPER physical UI.
            ValidateTriggerKeyUniqueness(false, false);
            ValidateTranslationLogicalTriggerReservation(false);
            UpdateTopModeVisibility();
            UpdateTriggerSummaryLabel();

            MarkDirty();
        }
    }
}
