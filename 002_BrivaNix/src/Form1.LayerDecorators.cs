/*
 * Drives keyboard and virtual-pad output for controller inputs and keeps layer decorator modifiers
 * in step with it. A press enters StartControllerOutputHold or StartControllerTurbo, which resolve
 * the mapping to a pad chord or key chord, record it in per-input maps under _outputHoldLock, and
 * press keys or start timers; the End methods remove those entries, release keys in reverse and
 * dispose timers outside the lock. UpdateLayerDecoratorsRuntime computes the modifiers that held
 * layer triggers call for, and ApplyDecoratorVks holds them minus any VKs that active outputs
 * bypass by per-VK refcount. ReleaseAllMappedOutputHolds resets all of this shared state at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Drawing.Text;
using NAudio.Wave;
using Microsoft.Win32;
using Nefarius.ViGEm.Client.Targets.Xbox360;
using Nefarius.ViGEm.Client.Targets.DualShock4;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Sockets;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
namespace BrivaNix
{
public partial class Form1 : Form
{
        /// <summary>
        /// Returns true when output was started or is already running for this input, and false
        /// when the input id or setting is empty or the mapping resolves to nothing. Pad chords
        /// take priority over key chords. The keyboard turbo case is handed to
        /// StartControllerTurbo, which reports no failure back, so true is returned once the key
        /// chord resolves.
        /// </summary>
        private bool StartControllerOutputHold(string inputId, MappingSetting setting)
        {
            if (string.IsNullOrWhiteSpace(inputId)) return false;
            if (setting == null) return false;
            TraceUsc("OutputBegin", "source=Controller input=" + inputId + " " + TraceSettingSummary(setting));

            // Contract: output behavior follows the execution mode captured at control press time.
            // UI mode switching must not affect running holds/turbo.
            _activeControllerMappingModeByInput[inputId] = GetExecutionMode();

            // ✅ 컨트롤러 출력 = 패드(Hold·Turbo).
            if (TryResolveOutputPadChord(setting, out Form1.PadChord padChord))
            {
                // Pad output needs no keyboard modifiers, so all four flags are false and every
                // decorator currently desired by the layers is bypassed for this press.
                lock (_outputHoldLock)
                {
                    BeginDecoratorBypassForControllerInput_NoLock(inputId, false, false, false, false);
                }
                bool ok = setting.Turbo
                    ? StartPadTurboForController(inputId, padChord, setting.TurboSpeed)
                    : StartPadHoldForController(inputId, padChord);
                // When the pad hold or turbo could not start, the bypass just begun is undone and
                // decorators are re-applied, so a failed press does not leave layer modifiers
                // released.
                if (!ok)
                {
                    bool ordersChanged;
                    lock (_outputHoldLock) { ordersChanged = EndDecoratorBypassForControllerInput_NoLock(inputId); }
                    if (ordersChanged) UpdateLayerDecoratorsRuntime();
                }
                return ok;
            }

            // Only reached when the setting has no pad chord; the repeat count out value is
            // discarded because controller holds press the chord once.
            if (!TryResolveOutputChord(setting, out List<Keys> keys, out bool useShift, out bool useCtrl, out bool useAlt, out bool useWin, out _)) return false;

            // Turbo is timer-driven and stops on input release.
            if (setting.Turbo)
            {
                // Turbo hands over before any bypass is begun here; StartControllerTurbo records
                // the mode again and begins its own bypass.
                StartControllerTurbo(inputId, setting);
                return true;
            }

            lock (_outputHoldLock)
            {
                // A repeated press for an input that already owns a hold or a turbo timer returns
                // true without pressing anything again, so the down list stored at the first press
                // stays the one released later.
                if (_activeOutputHoldByControllerInput.ContainsKey(inputId)) return true;
                if (_activeTurboTimersByControllerInput.ContainsKey(inputId)) return true;

                // The bypass starts before the chord is pressed, so decorators the chord does not
                // require are released first, while required modifiers such as Ctrl in a Ctrl+C
                // mapping are left for the chord itself to press.
                BeginDecoratorBypassForControllerInput_NoLock(inputId, useShift, useCtrl, useAlt, useWin);

                // The stored list is the exact press order; EndControllerOutputHold walks it
                // backwards, so for Ctrl+Shift+A the release order is the reverse of the press
                // order.
                List<ushort> downVks = BuildDownOrderVks(keys, useShift, useCtrl, useAlt, useWin);
                foreach (ushort vk in downVks)
                    HoldVkDown_NoLock(vk);

                _activeOutputHoldByControllerInput[inputId] = downVks;
            }
            // ✅ Output Hold 메인키 유지 루프 시작
            EnsureOutputHoldMaintenanceRunning();
            // Runs after the lock is released, once the hold maps already reflect the new press.
            UpdateInputShortcutRuntimes();
            return true;
        }

        /// <summary>
        /// Ends whatever this input started: the keyboard turbo timer, keyboard hold, pad hold and
        /// pad turbo are each looked up and removed, and absent entries are ignored, so calling it
        /// for an idle input only clears its captured mode and refreshes runtimes.
        /// </summary>
        private void EndControllerOutputHold(string inputId)
        {
            if (string.IsNullOrWhiteSpace(inputId)) return;
            TraceUsc("OutputEnd", "source=Controller input=" + inputId);
            _activeControllerMappingModeByInput.Remove(inputId);

            // Timers are taken out of the maps under the lock and disposed only after it is
            // released; each Dispose is wrapped so that one failure cannot skip the rest of the
            // teardown.
            System.Threading.Timer dispose = null;
            System.Threading.Timer disposePad = null;
            lock (_outputHoldLock)
            {
                // ✅ Turbo stop (timer only, no modifier releases here)
                if (_activeTurboTimersByControllerInput.TryGetValue(inputId, out System.Threading.Timer t))
                {
                    dispose = t;
                    _activeTurboTimersByControllerInput.Remove(inputId);
                }
                _activeTurboByControllerInput.Remove(inputId);

                // A missing or null down list still has its key removed; only a real list triggers
                // key releases.
                if (!_activeOutputHoldByControllerInput.TryGetValue(inputId, out List<ushort> downVks) || downVks == null)
                {
                    _activeOutputHoldByControllerInput.Remove(inputId);
                }
                else
                {
                    _activeOutputHoldByControllerInput.Remove(inputId);

                    // Release in reverse order (main first, then modifiers)
                    for (int i = downVks.Count - 1; i >= 0; i--)
                        HoldVkUp_NoLock(downVks[i]);
                }

                // Release output pad hold/turbo if active
                if (_activePadTurboTimersByControllerInput.TryGetValue(inputId, out System.Threading.Timer tp))
                {
                    disposePad = tp;
                    _activePadTurboTimersByControllerInput.Remove(inputId);
                }
                _activePadTurboByControllerInput.Remove(inputId);
                _activePadHoldByControllerInput.Remove(inputId);
            }

            try { dispose?.Dispose(); } catch { }
            try { disposePad?.Dispose(); } catch { }
            // Resend the virtual pad states after the controller output pad hold ends.
            try { ForceResendVirtualStatesForPadMacroPulse(); } catch { }
            // The idle check has to run after this input's entries are gone, otherwise the
            // maintenance loop would still see this hold as active.
            StopOutputHoldMaintenanceIfIdle();
            UpdateInputShortcutRuntimes();
            bool decoratorOrdersChangedCtrl = false;
            // The bypass ends last, after keys and pad state are released, and the decorator
            // update runs outside the lock because ApplyDecoratorVks takes _outputHoldLock itself.
            lock (_outputHoldLock)
            {
                decoratorOrdersChangedCtrl = EndDecoratorBypassForControllerInput_NoLock(inputId);
            }
            if (decoratorOrdersChangedCtrl)
                UpdateLayerDecoratorsRuntime();
        }

        /// <summary>
        /// Keyboard turbo keeps modifiers held for the whole press and taps only the main keys,
        /// once immediately and then from a timer; modifier-only chords fall back to a plain hold,
        /// and pad chords go to StartPadTurboForController.
        /// </summary>
        private void StartControllerTurbo(string inputId, MappingSetting setting)
        {
            if (string.IsNullOrWhiteSpace(inputId)) return;
            if (setting == null) return;
            TraceUsc("TurboBegin", $"source=Controller input={inputId} speed={setting.TurboSpeed} {TraceSettingSummary(setting)}");

            // Contract: output behavior follows the execution mode captured at control press time.
            // UI mode switching must not affect running holds/turbo.
            _activeControllerMappingModeByInput[inputId] = GetExecutionMode();

            // ✅ 컨트롤러 출력 = 패드 터보.
            if (TryResolveOutputPadChord(setting, out Form1.PadChord padChord))
            {
                lock (_outputHoldLock)
                {
                    BeginDecoratorBypassForControllerInput_NoLock(inputId, false, false, false, false);
                }
                // A failed pad turbo start rolls back the bypass and re-applies decorators,
                // mirroring the hold path.
                if (!StartPadTurboForController(inputId, padChord, setting.TurboSpeed))
                {
                    bool ordersChanged;
                    lock (_outputHoldLock) { ordersChanged = EndDecoratorBypassForControllerInput_NoLock(inputId); }
                    if (ordersChanged) UpdateLayerDecoratorsRuntime();
                }
                return;
            }

            if (!TryResolveOutputChord(setting, out List<Keys> keys, out bool useShift, out bool useCtrl, out bool useAlt, out bool useWin, out _)) return;

            // A chord such as "Shift" or "Ctrl+Alt" resolves with an empty key list and only
            // modifier flags set.
            if (keys.Count == 0)
            {
                // Modifier-only turbo: do NOT auto-repeat modifier taps.
                // Equivalent to Hold + key-state refresh on input release.
                lock (_outputHoldLock)
                {
                    // An existing turbo or an existing hold for this input means the press is
                    // already active, so nothing is pressed twice.
                    if (_activeTurboTimersByControllerInput.ContainsKey(inputId)) return;
                    if (_activeOutputHoldByControllerInput.ContainsKey(inputId)) return;

                    BeginDecoratorBypassForControllerInput_NoLock(inputId, useShift, useCtrl, useAlt, useWin);
                    List<ushort> mods = BuildModifierVks(useShift, useCtrl, useAlt, useWin);
                    foreach (ushort vk in mods)
                        HoldVkDown_NoLock(vk);
                    // Stored in the hold map rather than in _activeTurboHeldModsByControllerInput,
                    // so these modifiers are released through the hold-map branch of
                    // EndControllerOutputHold.
                    _activeOutputHoldByControllerInput[inputId] = mods;
                }

                // ✅ Output Hold maintenance starts after releasing output lock
                EnsureOutputHoldMaintenanceRunning();
                UpdateInputShortcutRuntimes();
                return;
            }

            // IMPORTANT:
            // Controller turbo timer only handles MAIN KEY taps.
            // Modifiers stay HELD during turbo and are released only on turbo-stop.
            int intervalMs = TurboSpeedToIntervalMs(setting.TurboSpeed);

            lock (_outputHoldLock)
            {
                // Only an existing turbo timer blocks a new start here; the resolved entry written
                // below in this same lock is what later decides whether the new timer is kept.
                if (_activeTurboTimersByControllerInput.ContainsKey(inputId)) return;

                BeginDecoratorBypassForControllerInput_NoLock(inputId, useShift, useCtrl, useAlt, useWin);

                // Hold modifiers down once
                List<ushort> mods = BuildModifierVks(useShift, useCtrl, useAlt, useWin);
                foreach (ushort vk in mods)
                    HoldVkDown_NoLock(vk);
                // Held modifiers are kept per input so that EndControllerTurbo can release exactly
                // these, in reverse order.
                _activeTurboHeldModsByControllerInput[inputId] = mods;

                // TurboResolved gets its own copy of the key list, so the stored turbo does not
                // share the local list.
                _activeTurboByControllerInput[inputId] = new TurboResolved
                {
                    Keys = new List<Keys>(keys),
                    UseShift = useShift,
                    UseCtrl = useCtrl,
                    UseAlt = useAlt,
                    UseWin = useWin,
                    IntervalMs = intervalMs
                };
            }

            // ✅ Immediately emit 1 main-key tap without changing Shift/Ctrl/Alt/Win
            SendResolvedStrokeMainOnly(keys);

            // The timer is created outside the lock with inputId as its state, and its first tick
            // comes one interval after the immediate tap above, so taps are evenly spaced: at 50
            // ms the second tap lands about 50 ms after the first.
            System.Threading.Timer t = new System.Threading.Timer(
                TurboTimerTick_Controller,
                inputId,
                intervalMs,
                intervalMs
            );

            // If EndControllerTurbo ran between creating the timer and this point, the resolved
            // entry is already gone, so the new timer is disposed instead of being stored where
            // nothing would stop it.
            lock (_outputHoldLock)
            {
                if (_activeTurboByControllerInput.ContainsKey(inputId))
                    _activeTurboTimersByControllerInput[inputId] = t;
                else
                    t.Dispose();
            }
            // ✅ Output Hold maintenance starts after releasing output lock
            EnsureOutputHoldMaintenanceRunning();
            UpdateInputShortcutRuntimes();
        }

        /// <summary>
        /// Stops a keyboard or pad turbo for one input and releases the modifiers held for a key
        /// turbo; hold-map entries are left to EndControllerOutputHold.
        /// </summary>
        private void EndControllerTurbo(string inputId)
        {
            if (string.IsNullOrWhiteSpace(inputId)) return;
            TraceUsc("TurboEnd", $"source=Controller input={inputId}");
            _activeControllerMappingModeByInput.Remove(inputId);
            System.Threading.Timer dispose = null;
            System.Threading.Timer disposePad = null;          
            lock (_outputHoldLock)
            {
                if (_activeTurboTimersByControllerInput.TryGetValue(inputId, out System.Threading.Timer t))
                {
                    dispose = t;
                    _activeTurboTimersByControllerInput.Remove(inputId);
                }

                _activeTurboByControllerInput.Remove(inputId);

                // Held modifiers come off in the reverse of the order BuildModifierVks produced
                // them.
                if (_activeTurboHeldModsByControllerInput.TryGetValue(inputId, out List<ushort> mods) && mods != null)
                {
                    _activeTurboHeldModsByControllerInput.Remove(inputId);

                    // Release held modifiers in reverse order
                    for (int i = mods.Count - 1; i >= 0; i--)
                        HoldVkUp_NoLock(mods[i]);
                }
                // Stop output pad turbo if active
                if (_activePadTurboTimersByControllerInput.TryGetValue(inputId, out System.Threading.Timer tp))
                {
                    disposePad = tp;
                    _activePadTurboTimersByControllerInput.Remove(inputId);
                }
                _activePadTurboByControllerInput.Remove(inputId);
            }

            try { dispose?.Dispose(); } catch { }
            try { disposePad?.Dispose(); } catch { }
            // Same virtual pad state resend as Hold-end.
            try { ForceResendVirtualStatesForPadMacroPulse(); } catch { }           
            // Runs after this input's turbo entries are removed, so the idle check sees the
            // change.
            StopOutputHoldMaintenanceIfIdle();
            UpdateInputShortcutRuntimes();
            bool decoratorOrdersChangedCtrlTurbo = false;
            // As in EndControllerOutputHold, the bypass ends after output is released, and
            // decorators are recomputed outside the lock.
            lock (_outputHoldLock)
            {
                decoratorOrdersChangedCtrlTurbo = EndDecoratorBypassForControllerInput_NoLock(inputId);
            }
            if (decoratorOrdersChangedCtrlTurbo)
                UpdateLayerDecoratorsRuntime();
        }
        /// <summary>
        /// Drops every keyboard and controller hold, turbo, pad state, decorator and bypass entry
        /// at once. Timers are copied out under the lock and disposed after it. Keys are released
        /// straight from _heldVkRefCount regardless of their counts, which is why the ref counts
        /// are cleared instead of decremented.
        /// </summary>
        private void ReleaseAllMappedOutputHolds()
        {
            List<System.Threading.Timer> timers;
            List<System.Threading.Timer> ctrlTimers;
            List<System.Threading.Timer> padTimers;
            List<System.Threading.Timer> padTimersCtrl;
            lock (_outputHoldLock)
            {
                // Copies are needed because the maps are cleared right below, while the timers
                // still have to be disposed afterwards.
                timers = new List<System.Threading.Timer>(_activeTurboTimersByInput.Values);
                ctrlTimers = new List<System.Threading.Timer>(_activeTurboTimersByControllerInput.Values);
                padTimers = new List<System.Threading.Timer>(_activePadTurboTimersByInput.Values);
                padTimersCtrl = new List<System.Threading.Timer>(_activePadTurboTimersByControllerInput.Values);

                _activeTurboTimersByInput.Clear();
                _activeTurboByInput.Clear();
                _activeTurboHeldModsByInput.Clear();

                _activeTurboTimersByControllerInput.Clear();
                _activeTurboByControllerInput.Clear();
                _activeTurboHeldModsByControllerInput.Clear();

                _activeOutputHoldByInput.Clear();
                _activeTestAreaPreviewByInput.Clear();                
                _activeOutputHoldByControllerInput.Clear();
                // Pad: drop turbo timers and clear the pad maps
                _activePadTurboTimersByInput.Clear();
                _activePadTurboByInput.Clear();
                _activePadHoldByInput.Clear();
                _activePadTurboTimersByControllerInput.Clear();
                _activePadTurboByControllerInput.Clear();
                _activePadHoldByControllerInput.Clear();
                _controllerPadTriggerLatchByInput.Clear();
                _activeControllerMappingModeByInput.Clear();               
                // Active decorators, bypass entries, bypass ref counts and the last desired set
                // are cleared together so the refcount stays consistent; the decorator keys
                // themselves are released by the _heldVkRefCount loop below.
                _activeDecoratorVks.Clear();
                _decoratorBypassByControllerInput.Clear();
                _decoratorBypassVkRefCount.Clear();
                _lastDesiredDecoratorVks.Clear();

                // _inputStateLock is taken while _outputHoldLock is held, nesting the two locks in
                // that order.
                lock (_inputStateLock)
                {
                    _physicallyHeldMouseButtons.Clear();
                }

                // Release any latched output holds
                if (_heldVkRefCount.Count > 0)
                {
                    List<ushort> vks = new List<ushort>(_heldVkRefCount.Keys);
                    foreach (ushort vk in vks)
                        KeyOutput.SendKeyUpVk(vk);
                    _heldVkRefCount.Clear();
                }
            }

            // Disposal happens after the lock is released; each failure is swallowed so the
            // remaining timers are still disposed.
            foreach (System.Threading.Timer t in timers)
            {
                try { t.Dispose(); } catch { }
            }
            foreach (System.Threading.Timer t in ctrlTimers)
            {
                try { t.Dispose(); } catch { }
            }
            foreach (System.Threading.Timer t in padTimers)
            {
                try { t.Dispose(); } catch { }
            }
            foreach (System.Threading.Timer t in padTimersCtrl)
            {
                try { t.Dispose(); } catch { }
            }

            // 모든 Output Hold 릴리즈 후에만 유지 루프를 멈춘다
            StopOutputHoldMaintenanceIfIdle();
            UpdateInputShortcutRuntimes();
        }

        /// <summary>
        /// Resolves a single key from Special and Other modes, and from KeyInput when KeyText
        /// parses whole as one Keys name; modifiers come only from the checkboxes and the repeat
        /// count is always 1.
        /// </summary>
        private bool TryResolveOutput(MappingSetting setting, out Keys key, out bool useShift, out bool useCtrl, out bool useAlt, out bool useWin, out int repeatCount)
        {
            key = Keys.None;
            useShift = useCtrl = useAlt = useWin = false;
            repeatCount = 1;

            if (setting == null) return false;

            switch (setting.Mode)
            {
                case KeyMode.KeyInput:
                    // Case-sensitive parse of the whole KeyText, so "A" resolves while "a" or
                    // "Ctrl+A" fail.
                    if (!Enum.TryParse(setting.KeyText, out key)) return false;
                    break;

                case KeyMode.Special:
                    // SpecialIndex is 1-based and offset from 112, which is Keys.F1, so index 1
                    // gives F1, 5 gives F5 (116) and 12 gives F12 (123); zero or a negative index
                    // fails.
                    if (setting.SpecialIndex <= 0) return false;
                    key = (Keys)(112 + (setting.SpecialIndex - 1));
                    break;

                case KeyMode.Other:
                    // Only indexes 4 to 10 produce a key; 1 to 3 and any other value map to None
                    // and make the resolve fail.
                    key = setting.OtherIndex switch
                    {
                        1 => Keys.None,
                        2 => Keys.None,
                        3 => Keys.None,
                        4 => Keys.PageUp,
                        5 => Keys.PageDown,
                        6 => Keys.Home,
                        7 => Keys.End,
                        8 => Keys.Insert,
                        9 => Keys.Delete,
                        10 => Keys.PrintScreen,
                        _ => Keys.None
                    };
                    if (key == Keys.None) return false;
                    break;

                default:
                    return false;
            }

            if (key == Keys.None) return false;

            // Modifier 옵션은 저장값을 그대로 사용 (예: Shift만 체크하면 Shift만)
            if (setting.UseModifier)
            {
                useShift = setting.Shift;
                useCtrl = setting.Ctrl;
                useAlt = setting.Alt;
                useWin = setting.Win;
            }

            repeatCount = 1;
            return true;
        }

        // - Modifier text: "Alt+Divide", "Ctrl+Shift+A" (ALT may use the Alt checkbox too)
        private bool TryResolveOutputChord(MappingSetting setting, out List<Keys> keys, out bool useShift, out bool useCtrl, out bool useAlt, out bool useWin, out int repeatCount)
        {
            keys = new List<Keys>();
            useShift = useCtrl = useAlt = useWin = false;
            repeatCount = 1;
            if (setting == null) return false;

            switch (setting.Mode)
            {
                case KeyMode.KeyInput:
                    {
                        string raw = setting.KeyText?.Trim();
                        if (string.IsNullOrWhiteSpace(raw)) return false;

                        // Parse '+' separated tokens (e.g. "Alt+Divide" / "Ctrl+Shift+A")
                        string[] tokens = raw.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string t0 in tokens)
                        {
                            string t = t0.Trim();
                            if (t.Length == 0) continue;

                            string up = t.ToUpperInvariant();
                            if (up == "ALT" || up == "MENU") { useAlt = true; continue; }
                            if (up == "CTRL" || up == "CONTROL" || up == "CONTROLKEY") { useCtrl = true; continue; }
                            if (up == "SHIFT" || up == "SHIFTKEY") { useShift = true; continue; }
                            if (up == "WIN" || up == "WINDOWS" || up == "LWIN" || up == "RWIN") { useWin = true; continue; }

                            // Keys.None is rejected, and left- or right-specific names such as
                            // LShiftKey are not folded into flags here, so they end up in the main
                            // key list.
                            if (!Enum.TryParse(t, true, out Keys kk)) return false;
                            if (kk == Keys.None) return false;
                            if (kk == Keys.Shift || kk == Keys.ShiftKey) { useShift = true; continue; }
                            if (kk == Keys.Alt || kk == Keys.Menu) { useAlt = true; continue; }
                            if (kk == Keys.Control || kk == Keys.ControlKey) { useCtrl = true; continue; }
                            if (kk == Keys.LWin || kk == Keys.RWin) { useWin = true; continue; }
                            keys.Add(kk);
                        }
                            // A pure modifier text like "Shift" passes with an empty key list, so
                            // callers must handle keys.Count == 0.
                            if (keys.Count == 0 && !useShift && !useCtrl && !useAlt && !useWin) return false; // nothing resolved
                        break;
                    }

                // Other modes return straight from the single-key resolver, which already applied
                // the checkbox modifiers, so the merge below is skipped for them.
                default:
                    if (!TryResolveOutput(setting, out Keys single, out useShift, out useCtrl, out useAlt, out useWin, out repeatCount))
                        return false;

                    keys.Add(single);
                    return true;
            }

            // Merge with checkbox modifiers (checkbox can add modifiers even when typed modifiers exist)
            if (setting.UseModifier)
            {
                useShift |= setting.Shift;
                useCtrl |= setting.Ctrl;
                useAlt |= setting.Alt;
                useWin |= setting.Win;
            }

            repeatCount = 1;
            return true;
        }

        // ✅ Key output (chord/modifier aware)
        private void FireMappedAction(MappingSetting setting)
        {
            if (IsUiModalOpen) return;
            // The key-up quick setup big test area is a KeyUp-only test surface.
            // DOWN/Turbo still fire through this function, so skip the entire
            // output preparation to avoid side effects while the cursor is there.
            if (testAreaActive) return;
            if (!TryResolveOutputChord(setting, out List<Keys> keys, out bool useShift, out bool useCtrl, out bool useAlt, out bool useWin, out _))
                return;

            if (keys.Count == 0) return;

            // A single key uses the plain stroke call and more keys use the chord call; both send
            // once with the resolved modifiers.
            if (keys.Count <= 1)
            {
                KeyOutput.SendKeyStroke(keys[0], useShift, useCtrl, useAlt, useWin, 1);
                return;
            }

            KeyOutput.SendKeyStrokeChord(keys, useShift, useCtrl, useAlt, useWin, 1);
        }

        // ✅ Update decorator keys (like a physical "trigger layer")
        //
        // - Hyper/Ultra physical triggers are handled independently (both can be active at the same time in Ultimate).
        // - Decorator bypass: controller outputs release the layer decorators they do not need
        //   for their hold/turbo lifetime.
        private void UpdateLayerDecoratorsRuntime()
        {
            if (_decoratorUpdateInProgress)
                return;

            _decoratorUpdateInProgress = true;
            try
            {
                // Suppression applies the empty set without updating _lastDesiredDecoratorVks, so
                // bypasses begun meanwhile still work against the last real desired set.
                bool taActive = RefreshTestAreaActiveFromCursor();
                bool uiModal = IsUiModalOpen;

                // While a UI modal is open or the cursor is over the key-up quick setup big test area,
                // suppress all decorators; they are recomputed on the next update.
                if (uiModal || taActive)
                {
                    ApplyDecoratorVks(new HashSet<ushort>());
                    return;
                }

                UiMode curMode = GetExecutionMode();
                var desired = new HashSet<ushort>();

                // ✅ Whenever a physical trigger is down, add the trigger's own modifier
                // (only when passthrough is enabled for the current mode).
                bool decoratorsEnabled = IsPassthroughEnabledForMode(curMode);
                // Physical trigger modifiers are added only with passthrough enabled; in Ultimate
                // mode both triggers can contribute, while in Hyper or Ultra only that mode's own
                // trigger can.
                if (decoratorsEnabled)
                {
                    if (curMode == UiMode.Hyper && hyperPhysicalDown)
                        AddPhysicalTriggerModifierDecorator(hyperPhysicalTriggerKey, desired);
                    else if (curMode == UiMode.Ultra && ultraPhysicalDown)
                        AddPhysicalTriggerModifierDecorator(ultraPhysicalTriggerKey, desired);
                    else if (curMode == UiMode.Ultimate)
                    {
                        if (hyperPhysicalDown)
                            AddPhysicalTriggerModifierDecorator(hyperPhysicalTriggerKey, desired);
                        if (ultraPhysicalDown)
                            AddPhysicalTriggerModifierDecorator(ultraPhysicalTriggerKey, desired);
                    }
                }

                // ✅ Keep the "Trigger Input" modifier behavior (CTRL/SHIFT/ALT/WIN).
                if (curMode == UiMode.Hyper)
                {
                    // Trigger-mapping decorators do not depend on passthrough. The HashSet drops a
                    // VK added by both passes, such as LShiftKey from a physical Shift trigger and
                    // from a "SHIFT" lower mapping.
                    if (hyperPhysicalDown)
                        AddDecoratorFromTriggerMapping(curMode, hyperPhysicalTriggerText, desired);
                }
                else if (curMode == UiMode.Ultra)
                {
                    if (ultraPhysicalDown)
                        AddDecoratorFromTriggerMapping(curMode, ultraPhysicalTriggerText, desired);
                }
                else if (curMode == UiMode.Ultimate)
                {
                    if (hyperPhysicalDown)
                        AddDecoratorFromTriggerMapping(curMode, hyperPhysicalTriggerText, desired);
                    if (ultraPhysicalDown)
                        AddDecoratorFromTriggerMapping(curMode, ultraPhysicalTriggerText, desired);
                }

                // The pre-bypass desired set is saved as a copy;
                // BeginDecoratorBypassForControllerInput_NoLock reads it to decide which
                // decorators a new controller output must release.
                _lastDesiredDecoratorVks = new HashSet<ushort>(desired);
                ApplyDecoratorVks(desired);
            }
            finally
            {
                _decoratorUpdateInProgress = false;
            }
        }

        /// <summary>
        /// Diffs the desired set against the decorators currently held: VKs no longer wanted are
        /// released first, then newly wanted ones are pressed, so a VK present in both is neither
        /// released nor pressed again.
        /// </summary>
        private void ApplyDecoratorVks(HashSet<ushort> desired)
        {
            if (desired == null) desired = new HashSet<ushort>();

            // Decorator Bypass: VKs bypassed by an active controller output
            // (refcounted per VK) stay OFF until the last bypass ends.
            HashSet<ushort> effectiveDesired = desired;
            // The caller's set is copied before bypassed VKs are removed, so desired itself stays
            // unchanged. For example, desired {LShiftKey, LControlKey} with LShiftKey at refcount
            // 1 applies only LControlKey.
            if (_decoratorBypassVkRefCount.Count > 0)
            {
                effectiveDesired = new HashSet<ushort>(desired);
                foreach (var bv in _decoratorBypassVkRefCount)
                {
                    if (bv.Value > 0)
                        effectiveDesired.Remove(bv.Key);
                }
            }

            lock (_outputHoldLock)
            {
                // Release decorators no longer desired
                if (_activeDecoratorVks.Count > 0)
                {
                    // ToList takes a snapshot of the matches so that _activeDecoratorVks can be
                    // changed inside the loop.
                    foreach (ushort vk in _activeDecoratorVks.Where(vk => !effectiveDesired.Contains(vk)).ToList())
                    {
                        HoldVkUp_NoLock(vk);
                        _activeDecoratorVks.Remove(vk);
                    }
                }

                // Hold desired decorators
                foreach (ushort vk in effectiveDesired)
                {
                    if (!_activeDecoratorVks.Contains(vk))
                    {
                        HoldVkDown_NoLock(vk);
                        _activeDecoratorVks.Add(vk);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the mapping whose upper KeyText equals the held trigger's text and, if its lower
        /// side is modifier-only, adds those modifier VKs; any miss adds nothing.
        /// </summary>
        private void AddDecoratorFromTriggerMapping(UiMode mode, string triggerInputText, HashSet<ushort> desired)
        {
            if (desired == null) return;
            if (string.IsNullOrWhiteSpace(triggerInputText)) return;

            string raw = triggerInputText.Trim();
            if (raw.Length == 0) return;

            // The finder can return true with a null Lower, so the null check is needed as well.
            if (!TryFindLowerMappingByUpperKeyText(mode, raw, out MappingSetting lower) || lower == null)
                return;

            // Convert the lower mapping into VKs; add modifiers as decorators.
            if (!TryResolveDecoratorVks(lower, out List<ushort> vks) || vks == null || vks.Count == 0)
                return;

            foreach (ushort vk in vks) desired.Add(vk);
        }

        // ✅ Physical-state modifier decorator:
        // a physically held trigger key that is CTRL/SHIFT/ALT adds that modifier as a decorator.
        private static void AddPhysicalTriggerModifierDecorator(Keys? triggerKey, HashSet<ushort> desired)
        {
            if (desired == null || triggerKey == null) return;

            Keys normalized = NormalizePhysicalLayerTriggerKey(triggerKey.Value);
            if (normalized == Keys.ControlKey)
                desired.Add((ushort)Keys.LControlKey);
            else if (normalized == Keys.ShiftKey)
                desired.Add((ushort)Keys.LShiftKey);
            else if (normalized == Keys.Menu)
                desired.Add((ushort)Keys.Menu);
        }

        /// <summary>
        /// Scans enabled tabs in order and returns the first KeyInput upper mapping whose trimmed
        /// text equals the target, ignoring case; the whole text is compared, so "Shift" does not
        /// match "Shift+A".
        /// </summary>
        private bool TryFindLowerMappingByUpperKeyText(UiMode mode, string rawUpperKeyText, out MappingSetting lower)
        {
            lower = null;
            if (string.IsNullOrWhiteSpace(rawUpperKeyText)) return false;

            string target = rawUpperKeyText.Trim();
            int tabCount = GetTabCountForMode(mode);

            for (int t = 0; t < tabCount; t++)
            {
                if (!IsTabEnabledForMode(mode, t)) continue;

                ButtonConfig[] arr = GetTabConfigArray(mode, t);
                if (arr == null) continue;

                for (int i = 0; i < arr.Length; i++)
                {
                    ButtonConfig cfg = arr[i];
                    if (cfg == null) continue;

                    MappingSetting upper = cfg.Upper;
                    if (upper == null) continue;

                    // We only auto-derive from KeyInput triggers.
                    if (upper.Mode != KeyMode.KeyInput) continue;

                    string kt = (upper.KeyText ?? string.Empty).Trim();
                    if (kt.Length == 0) continue;

                    if (!string.Equals(kt, target, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Lower is returned even when it is null; the caller treats that as no match.
                    lower = cfg.Lower;
                    return true;
                }
            }

            return false;
        }

        // Decorator "intersection" convention:
        //   - CTRL/SHIFT/ALT/WIN are the ONLY things that count as decorators.
        //   - If the lower (system) mapping has ANY non-decorator part (key/key+mod/special/other),
        //     the decorator must be rejected  - otherwise we would auto-drive a stronger output that
        //     the user never actually mapped, creating "ghost" presses.
        //   - A lower mapping converts into decorators ONLY when:
        //       * Mode == KeyInput
        //       * KeyText consists solely of modifier tokens: CTRL / SHIFT / ALT / WIN (case-insensitive, '+'-separated)
        //         e.g. "SHIFT", "CTRL", "SHIFT+ALT", "CTRL+SHIFT+ALT+WIN"
        //       * Optional: UseModifier checkbox may add more modifiers (merged).
        // Returns true if decorator flags were produced (>=1 modifier), false otherwise.
        private static bool TryResolveDecoratorVks(MappingSetting setting, out List<ushort> vks)
        {
            vks = new List<ushort>();
            if (setting == null) return false;
            if (setting.Mode != KeyMode.KeyInput) return false;

            string raw = (setting.KeyText ?? string.Empty).Trim();
            if (raw.Length == 0) return false;

            bool useCtrl = false;
            bool useShift = false;
            bool useAlt = false;
            bool useWin = false;

            string[] tokens = raw.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string t0 in tokens)
            {
                string t = t0.Trim();
                if (t.Length == 0) continue;

                string up = t.ToUpperInvariant();

                // String tokens accepted (case-insensitive)
                if (up == "CTRL" || up == "CONTROL" || up == "CONTROLKEY") { useCtrl = true; continue; }
                if (up == "SHIFT" || up == "SHIFTKEY") { useShift = true; continue; }
                if (up == "ALT" || up == "MENU") { useAlt = true; continue; }
                if (up == "WIN" || up == "WINDOWS" || up == "LWIN" || up == "RWIN") { useWin = true; continue; }

                // Keys enum tokens: accept generalized + L/R-specific modifier keys.
                if (!Enum.TryParse(t, true, out Keys kk))
                    return false; // unknown token => not a valid modifier-only lower

                switch (kk)
                {
                    case Keys.ControlKey:
                    case Keys.LControlKey:
                    case Keys.RControlKey:
                        useCtrl = true; break;

                    case Keys.ShiftKey:
                    case Keys.LShiftKey:
                    case Keys.RShiftKey:
                        useShift = true; break;

                    case Keys.Menu:   // ALT generalized
                    case Keys.LMenu:
                    case Keys.RMenu:
                    case Keys.Alt:
                        useAlt = true; break;

                    case Keys.LWin:
                    case Keys.RWin:
                        useWin = true; break;

                    default:
                        // Any real (non-modifier) key => not a decorator-only lower
                        return false;
                }
            }

            // Merge with UseModifier checkbox (decorator wins on duplicates; never clears)
            if (setting.UseModifier)
            {
                if (setting.Shift) useShift = true;
                if (setting.Ctrl) useCtrl = true;
                if (setting.Alt) useAlt = true;
                if (setting.Win) useWin = true;
            }

            // Text made only of '+' has no tokens, so the result then depends solely on the
            // checkboxes.
            bool any = useShift || useCtrl || useAlt || useWin;
            if (!any) return false;

            // LEFT variant for CTRL/SHIFT/WIN, generalized ALT
            if (useCtrl) vks.Add((ushort)Keys.LControlKey);
            if (useShift) vks.Add((ushort)Keys.LShiftKey);
            if (useAlt) vks.Add((ushort)Keys.Menu);
            if (useWin) vks.Add((ushort)Keys.LWin);

            return true;
        }

        // ✅ Decorator bypass: while a controller output press is active, the layer
        // decorator modifiers the output does not require are released (refcounted per VK)
        // and stay off until the press ends.
        // Callers must hold _outputHoldLock.
        private void BeginDecoratorBypassForControllerInput_NoLock(
            string inputId, bool reqShift, bool reqCtrl, bool reqAlt, bool reqWin)
        {
            if (string.IsNullOrWhiteSpace(inputId)) return;
            if (_decoratorBypassByControllerInput.ContainsKey(inputId)) return; // double-press guard

            // Modifiers the output itself requires (same VKs the decorators use)
            var requiredVks = new HashSet<ushort>();
            if (reqCtrl) requiredVks.Add((ushort)Keys.LControlKey);
            if (reqShift) requiredVks.Add((ushort)Keys.LShiftKey);
            if (reqAlt) requiredVks.Add((ushort)Keys.Menu);
            if (reqWin) requiredVks.Add((ushort)Keys.LWin);

            var bypassVks = new List<ushort>();
            foreach (ushort v in _lastDesiredDecoratorVks)
            {
                if (!requiredVks.Contains(v))
                    bypassVks.Add(v);
            }

            // With nothing to bypass, no entry is stored, so the matching End call returns false
            // and triggers no decorator update.
            if (bypassVks.Count == 0) return;

            _decoratorBypassByControllerInput[inputId] = bypassVks;
            foreach (ushort v in bypassVks)
            {
                int rc;
                if (!_decoratorBypassVkRefCount.TryGetValue(v, out rc)) rc = 0;
                rc++;
                _decoratorBypassVkRefCount[v] = rc;

                // Only VKs this code actually holds are released, but the refcount is raised even
                // when the VK was not held, so a later ApplyDecoratorVks keeps it off.
                if (_activeDecoratorVks.Contains(v))
                {
                    HoldVkUp_NoLock(v);
                    _activeDecoratorVks.Remove(v);
                }
            }
        }

        // Callers must hold _outputHoldLock. Returns true when a bypass was ended; the
        // caller then runs UpdateLayerDecoratorsRuntime after releasing the lock.
        private bool EndDecoratorBypassForControllerInput_NoLock(string inputId)
        {
            if (string.IsNullOrWhiteSpace(inputId)) return false;
            if (!_decoratorBypassByControllerInput.TryGetValue(inputId, out List<ushort> vks) || vks == null)
                return false;
            _decoratorBypassByControllerInput.Remove(inputId);
            foreach (ushort v in vks)
            {
                int rc;
                if (_decoratorBypassVkRefCount.TryGetValue(v, out rc))
                {
                    rc--;
                    if (rc <= 0)
                    {
                        _decoratorBypassVkRefCount.Remove(v);
                    }
                    else
                    {
                        _decoratorBypassVkRefCount[v] = rc;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Masking with 0xFFFF keeps the key code and drops the modifier flag bits in the high word
        /// of Keys, so Keys.A with Shift and Keys.A alone give the same id, "KeyboardMouse:65".
        /// </summary>
        private static string BuildKeyboardMouseDecoratorBypassOwnerId(Keys inputKey)
        {
            return $"KeyboardMouse:{((int)inputKey & 0xFFFF)}";
        }
    }
}
