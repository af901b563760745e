/*
 * Turns keyboard, mouse and controller inputs into held or turbo-repeated outputs, which are
 * either synthetic keystrokes or virtual gamepad codes, and lays the active pad outputs over each
 * outgoing XInput report. Start methods record state in dictionaries guarded by _outputHoldLock
 * and create System.Threading timers. Keystroke timer ticks resend strokes, while pad timer ticks
 * stamp LastPulseTick and force a virtual-state resend, followed by a delayed second resend for
 * the off edge. ApplyPadOutputOverlay reads that shared state each time a report is built. Held
 * virtual keys are reference-counted, and EndMappedOutputHold undoes every kind of output for one
 * keyboard or mouse input.
 */
using BrivaNix.AppSettings;
using BrivaNix.Controllers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.DualShock4;
using Application = System.Windows.Forms.Application;
using Timer = System.Threading.Timer;

namespace BrivaNix;
public partial class Form1 : Form
{
        /// <summary>
        /// Edits the report in place. It copies shared state under the lock and does the rest of
        /// the work without holding it. The passes run in a fixed order: clear turbo source parts,
        /// set preserved trigger parts, set hold codes, then set in-window pulse codes. Later
        /// passes only set codes, so a code that is both cleared as a turbo part and held ends up
        /// pressed.
        /// </summary>
        internal void ApplyPadOutputOverlay(ref XInputNative.XInputState st)
        {
            // Captured once, so every pulse window check and every latch age check in this call
            // compares against the same tick.
            int now = Environment.TickCount;

            // Kill mode applies only when the setting is on and the virtual output type is "X360"
            // (case ignored). Any exception while reading the settings leaves it off.
            bool killMappedInputs = false;
            try
            {
                killMappedInputs =
                    mainSettings != null &&
                    mainSettings.KillMappedInputs &&
                    string.Equals(mainSettings.VirtualOutputType, "X360", StringComparison.OrdinalIgnoreCase);
            }
            catch { killMappedInputs = false; }

            List<string> holdCodes = new List<string>();
            // Each entry captures LastPulseTick as it stood at snapshot time, so a timer tick that
            // lands during the rest of this call does not change this frame's on/off decision.
            List<(List<string> Codes, int LastPulseTick, int PulseMs)> pulse = new List<(List<string>, int, int)>();
            // Controller-origin turbos also keep their input key and stored non-turbo parts, which
            // are used below to find trigger parts and to latch them.
            List<(string Key, List<string> Parts, int LastPulseTick, int PulseMs, string[] NonTurboParts)> turboPulseChords =
                new List<(string Key, List<string> Parts, int LastPulseTick, int PulseMs, string[] NonTurboParts)>();
            // Same idea for controller-origin holds: the key and the stored parts of the source
            // chord that are not the hold itself.
            List<(string Key, List<string> Codes, string[] NonTriggerHoldParts)> controllerHoldOverrideChords =
                new List<(string Key, List<string> Codes, string[] NonTriggerHoldParts)>();
            HashSet<string> turboTriggerCodes;
            HashSet<string> macroTriggerCodes;
            HashSet<string> carriedTriggerCodes;
            List<(string Key, List<string> TriggerCodes, string[] NonTriggerParts)> turboChordsToLatch;
            lock (_outputHoldLock)
            {
                // Keyboard and mouse holds contribute only their output codes; no trigger handling
                // applies to them.
                foreach (var kv in _activePadHoldByInput)
                {
                    if (kv.Value?.Codes != null)
                        holdCodes.AddRange(kv.Value.Codes);
                }

                foreach (var kv in _activePadHoldByControllerInput)
                {
                    if (kv.Value?.Codes != null)
                    {
                        holdCodes.AddRange(kv.Value.Codes);

                        string[] nonHoldParts = null;
                        // An empty stored array is treated the same as a missing one and becomes
                        // null.
                        if (_activeControllerChordHoldParts.TryGetValue(kv.Key, out string[] storedHoldParts) &&
                            storedHoldParts != null && storedHoldParts.Length != 0)
                        {
                            nonHoldParts = storedHoldParts;
                        }

                        controllerHoldOverrideChords.Add((kv.Key, kv.Value.Codes, nonHoldParts));
                    }
                }

                foreach (var kv in _activePadTurboByInput)
                {
                    var t = kv.Value;
                    // Turbos whose chord has no codes are skipped completely, so they neither
                    // pulse nor contribute trigger parts.
                    if (t?.Chord?.Codes != null && t.Chord.Codes.Count != 0)
                        pulse.Add((t.Chord.Codes, t.LastPulseTick, t.PulseMs));
                }

                foreach (var kv in _activePadTurboByControllerInput)
                {
                    var t = kv.Value;
                    if (t?.Chord?.Codes != null && t.Chord.Codes.Count != 0)
                    {
                        pulse.Add((t.Chord.Codes, t.LastPulseTick, t.PulseMs));

                        string[] nonTurboParts = null;
                        if (_activeControllerChordTurboParts.TryGetValue(kv.Key, out string[] storedParts) &&
                            storedParts != null && storedParts.Length != 0)
                        {
                            nonTurboParts = storedParts;
                        }

                        turboPulseChords.Add((kv.Key, t.Chord.Codes, t.LastPulseTick, t.PulseMs, nonTurboParts));
                    }
                }
            }

            // All three sets ignore case, so differently cased spellings of one code collapse to a
            // single entry.
            turboTriggerCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            macroTriggerCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            carriedTriggerCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            turboChordsToLatch = new List<(string, List<string>, string[])>();

            // For each active controller hold, the trigger parts of its source chord are marked to
            // stay pressed. If latch info can be collected, the chord is also queued so its
            // triggers outlive the physical release.
            foreach (var c in controllerHoldOverrideChords)
            {
                AddControllerChordTriggerCodes(macroTriggerCodes, c.NonTriggerHoldParts, TryMapControllerChordTriggerPart);

                if (TryCollectControllerChordTriggerLatchInfo(
                        c.NonTriggerHoldParts,
                        out List<string> latchTriggerCodes,
                        out string[] latchNonTriggerParts))
                {
                    turboChordsToLatch.Add((c.Key, latchTriggerCodes, latchNonTriggerParts));
                }
            }

            foreach (var p in turboPulseChords)
            {
                foreach (string rawOutput in p.Parts)
                {
                    // Turbo output parts are normalized, and blank results are dropped. These
                    // codes are cleared from the source report further down.
                    string id = NormalizeXInputCode(rawOutput);
                    if (!string.IsNullOrWhiteSpace(id))
                        turboTriggerCodes.Add(id);
                }

                AddControllerChordTriggerCodes(macroTriggerCodes, p.NonTurboParts, TryMapControllerChordTriggerPart);

                if (TryCollectControllerChordTriggerLatchInfo(
                        p.NonTurboParts,
                        out List<string> latchTriggerCodes,
                        out string[] latchNonTriggerParts))
                {
                    turboChordsToLatch.Add((p.Key, latchTriggerCodes, latchNonTriggerParts));
                }
            }

            // Writing the latch on every call while the chord is still active keeps refreshing
            // LastRefreshTick to now. Expiry therefore only starts counting once the chord stops
            // being active. TriggerCodes is copied into a new list.
            if (turboChordsToLatch.Count > 0)
            {
                lock (_outputHoldLock)
                {
                    for (int li = 0; li < turboChordsToLatch.Count; li++)
                    {
                        string controllerKey = turboChordsToLatch[li].Key;
                        _controllerPadTriggerLatchByInput[controllerKey] = new ControllerPadTriggerLatch
                        {
                            NonTriggerParts = turboChordsToLatch[li].NonTriggerParts,
                            TriggerCodes = new List<string>(turboChordsToLatch[li].TriggerCodes),
                            LastRefreshTick = now
                        };
                    }
                }
            }

            List<string> expiredTriggerLatchInputIds = null;
            List<ControllerPadTriggerLatch> latchedChordsToApply = null;

            lock (_outputHoldLock)
            {
                if (_controllerPadTriggerLatchByInput.Count > 0)
                {
                    // The snapshot is taken before expired entries are removed, so a latch that
                    // expires on this call is still offered to
                    // ShouldCarryControllerPadTriggerLatch_NoLock once more.
                    latchedChordsToApply = new List<ControllerPadTriggerLatch>(_controllerPadTriggerLatchByInput.Values);
                    expiredTriggerLatchInputIds = new List<string>();

                    foreach (var kv in _controllerPadTriggerLatchByInput)
                    {
                        // Example: with a latch length of 100 ms and a refresh at tick 1000, a
                        // call at 1050 gives age 50, which is kept. A call at 1100 gives age 100,
                        // which is removed. A negative age, for example after TickCount wraps,
                        // also counts as expired.
                        int age = now - kv.Value.LastRefreshTick;
                        if (age < 0 || age >= ControllerPadMacroTriggerLatchMs)
                            expiredTriggerLatchInputIds.Add(kv.Key);
                    }

                    for (int ri = 0; ri < expiredTriggerLatchInputIds.Count; ri++)
                        _controllerPadTriggerLatchByInput.Remove(expiredTriggerLatchInputIds[ri]);
                }
            }

            if (latchedChordsToApply != null)
            {
                foreach (var latch in latchedChordsToApply)
                {
                    // Latches that fail this check add nothing to this frame, but they stay stored
                    // until they age out.
                    if (!ShouldCarryControllerPadTriggerLatch_NoLock(latch, now))
                        continue;

                    for (int ti = 0; ti < latch.TriggerCodes.Count; ti++)
                    {
                        string id = NormalizeXInputCode(latch.TriggerCodes[ti]);
                        // Codes that normalize to empty are skipped.
                        if (id.Length == 0)
                            continue;

                        // Carried codes go into the preserve set too, so the trigger stays pressed
                        // on the virtual pad after the physical trigger has been released.
                        carriedTriggerCodes.Add(id);
                        macroTriggerCodes.Add(id);
                    }
                }
            }

            if (killMappedInputs)
            {
                var activeMappedInputCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Splits each active controller input id on '+' and maps every token to a pad code
                // on its own. For example, an id "X+Y" yields the tokens "X" and "Y". Tokens that
                // are blank, cannot be mapped, or normalize to empty are dropped, and LT and RT
                // are skipped on purpose.
                void CollectMappedInputParts(IEnumerable<string> ids)
                {
                    foreach (string id in ids)
                    {
                        if (string.IsNullOrWhiteSpace(id))
                            continue;

                        string[] parts = id.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string part in parts)
                        {
                            string raw = (part ?? string.Empty).Trim();
                            if (raw.Length == 0)
                                continue;

                            if (!TryMapOutputBindingTokenToPadCode(raw, out string code))
                                continue;

                            string normalizedCode = NormalizeXInputCode(code);
                            if (normalizedCode.Length == 0)
                                continue;

                            // Kill Mapped Inputs removes only mapped buttons/sticks/Guide.
                            // Leave physical analog triggers out of this pass: games read
                            // triggers directly on many controller setups and may ignore
                            // button-only input substitution.
                            if (normalizedCode.Equals("LT", StringComparison.OrdinalIgnoreCase) ||
                                normalizedCode.Equals("RT", StringComparison.OrdinalIgnoreCase))
                                continue;

                            activeMappedInputCodes.Add(normalizedCode);
                        }
                    }
                }

                lock (_outputHoldLock)
                {
                    // KillMappedInputs is a suppression mode, not a hardware zero-report mode.
                    // Remove only currently used mapped input parts from the incoming report.
                    // This keeps unrelated held buttons/sticks alive.
                    CollectMappedInputParts(_activePadHoldByControllerInput.Keys);
                    // These are the keys of the controller mappings, meaning source inputs, not
                    // outputs. Only inputs that are currently driving a hold or turbo get cleared.
                    CollectMappedInputParts(_activePadTurboByControllerInput.Keys);
                }

                // Runs outside the lock and only clears bits in the local report.
                foreach (string id in activeMappedInputCodes)
                    ApplyXInputSetCode(ref st, id, false);

                try
                {
                    // The diagnostic counter is shared with the trigger-hold log below and is
                    // bumped atomically. This log stops after 64 increments, and the trigger-hold
                    // log stops after 32, counting increments made by either log.
                    if (activeMappedInputCodes.Count > 0 &&
                        Interlocked.Increment(ref _padOverlayTriggerHoldDiagCount) <= 64)
                    {
                        AppLogger.Info(
                            $"[PadOverlayKillMappedInput] codes={string.Join(',', activeMappedInputCodes)} " +
                            $"btn=0x{st.Gamepad.wButtons:X4} LT={st.Gamepad.bLeftTrigger} RT={st.Gamepad.bRightTrigger}");
                    }
                }
                catch { }
            }

            // Clear only source parts that are mapped to something else this
            // exact frame. Do not clear sticky macro triggers: many games sample
            // LT directly, and the physical pressed state may clear before the
            // game has seen the chord's LT+... frame. The latched triggers are
            // delayed from that physical release so each macro step can read its
            // own source state on the virtual controller.
            foreach (string id in turboTriggerCodes)
                ApplyXInputSetCode(ref st, id, false);

            // Runs after the turbo clear pass, so a code that is in both sets ends up pressed.
            foreach (string id in macroTriggerCodes)
                ApplyXInputSetCode(ref st, id, true);

            try
            {
                if (macroTriggerCodes.Count > 0 &&
                    Interlocked.Increment(ref _padOverlayTriggerHoldDiagCount) <= 32)
                {
                    // "-" marks a frame where parts are preserved but none come from a latch.
                    string allLatched = carriedTriggerCodes.Count > 0
                        ? string.Join(",", carriedTriggerCodes)
                        : "-";
                    AppLogger.Info(
                        $"[PadOverlayTriggerHold] preserve={string.Join(",", macroTriggerCodes)} " +
                        $"carried={allLatched} " +
                        $"btn=0x{st.Gamepad.wButtons:X4} LT={st.Gamepad.bLeftTrigger} RT={st.Gamepad.bRightTrigger}");
                }
            }
            catch { }

            // Holds are set after both trigger passes, so a held code is never left cleared by
            // them.
            foreach (var code in holdCodes)
                ApplyXInputSetCode(ref st, code, true);

            foreach (var p in pulse)
            {
                // A pulse sets its codes only while IsWithinTickWindow accepts now against the
                // captured LastPulseTick and PulseMs. Outside that window the codes are left as
                // the source report had them, which produces the off phase of the turbo.
                if (IsWithinTickWindow(now, p.LastPulseTick, p.PulseMs))
                {
                    foreach (var code in p.Codes)
                        ApplyXInputSetCode(ref st, code, true);
                }
            }
        }

        /// <summary>
        /// No keys means nothing is sent. One key is sent as a single stroke, and several keys are
        /// sent as a chord, with the modifier flags passed through.
        /// </summary>
        private void SendResolvedStroke(List<Keys> keys, bool useShift, bool useCtrl, bool useAlt, bool useWin)
        {
            if (keys == null || keys.Count == 0) return;
            if (keys.Count <= 1)
            {
                KeyOutput.SendKeyStroke(keys[0], useShift, useCtrl, useAlt, useWin);
                return;
            }
            KeyOutput.SendKeyStrokeChord(keys, useShift, useCtrl, useAlt, useWin);
        }

        /// <summary>
        /// Always sends without modifier flags. Turbo holds its modifiers separately through
        /// HoldVkDown_NoLock, so adding them again to each stroke would press them twice.
        /// </summary>
        private void SendResolvedStrokeMainOnly(List<Keys> keys)
        {
            if (keys == null || keys.Count == 0) return;
            if (keys.Count <= 1)
            {
                KeyOutput.SendKeyStroke(keys[0], false, false, false, false);
                return;
            }
            KeyOutput.SendKeyStrokeChord(keys, false, false, false, false);
        }

        /// <summary>
        /// Timer callback for a keyboard or mouse turbo; the state is the boxed input key. It
        /// returns without sending if the entry has already been removed, which can happen when a
        /// tick races EndMappedOutputHold. The modal and test-area checks skip a tick but leave the
        /// timer running.
        /// </summary>
        private void TurboTimerTick_Keys(object state)
        {
            if (state == null) return;
            Keys inputKey;
            try { inputKey = (Keys)state; } catch { return; }

            TurboResolved t;
            lock (_outputHoldLock)
            {
                if (!_activeTurboByInput.TryGetValue(inputKey, out t) || t == null)
                    return;
            }

            if (IsUiModalOpen) return;
            if (testAreaActive) return;

            SendResolvedStrokeMainOnly(t.Keys);
        }

        /// <summary>
        /// Same as the keyboard tick, but keyed by the controller input id string. Blank ids are
        /// ignored.
        /// </summary>
        private void TurboTimerTick_Controller(object state)
        {
            string inputId = state as string;
            if (string.IsNullOrWhiteSpace(inputId)) return;

            TurboResolved t;
            lock (_outputHoldLock)
            {
                if (!_activeTurboByControllerInput.TryGetValue(inputId, out t) || t == null)
                    return;
            }

            if (IsUiModalOpen) return;
            if (testAreaActive) return;

            SendResolvedStrokeMainOnly(t.Keys);
        }

        /// <summary>
        /// Queues a thread-pool item that sleeps and then forces a resend, so the report is rebuilt
        /// after the pulse window has closed and the off edge is sent. Delays below 1 are raised to
        /// 1. Exceptions, both when queuing and inside the work item, are swallowed.
        /// </summary>
        private void SchedulePadTurboOffResend(int delayMs)
        {
            if (delayMs < 1) delayMs = 1;
            try
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        Thread.Sleep(delayMs);
                        ForceResendVirtualStatesForPadMacroPulse();
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Starts one pad turbo pulse. It stamps LastPulseTick, which ApplyPadOutputOverlay uses to
        /// decide whether the codes are on, then pushes the on state and schedules the off resend.
        /// Example: PulseMs 30 stamped at tick 5000 leads to an off resend about 31 ms later, when
        /// the window has passed.
        /// </summary>
        private void PadTurboTimerTick_Keys(object state)
        {
            if (state == null) return;
            Keys inputKey;
            try { inputKey = (Keys)state; } catch { return; }

            if (IsUiModalOpen) return;
            if (testAreaActive) return;

            int offResendDelay = 0;

            lock (_outputHoldLock)
            {
                if (_activePadTurboByInput.TryGetValue(inputKey, out PadTurbo t) && t != null)
                {
                    // Written under the lock because the overlay reads it under the same lock.
                    t.LastPulseTick = Environment.TickCount;
                    offResendDelay = t.PulseMs;
                }
            }

            // Immediately push the ON state, then push the OFF state after the
            // configured pulse width. This keeps turbo aligned with LT/RT/triggers
            // and avoids one normal desktop/input update holding an older overlay.
            try { ForceResendVirtualStatesForPadMacroPulse(); } catch { }
            // If the entry is gone, the delay stays 0 and no off resend is scheduled, but the on
            // resend above still fires.
            if (offResendDelay > 0)
                SchedulePadTurboOffResend(offResendDelay + 1);
        }

        /// <summary>
        /// Controller counterpart of PadTurboTimerTick_Keys: same stamping, on resend and delayed
        /// off resend, keyed by input id.
        /// </summary>
        private void PadTurboTimerTick_Controller(object state)
        {
            string inputId = state as string;
            if (string.IsNullOrWhiteSpace(inputId)) return;

            if (IsUiModalOpen) return;
            if (testAreaActive) return;

            int offResendDelay = 0;

            lock (_outputHoldLock)
            {
                if (_activePadTurboByControllerInput.TryGetValue(inputId, out PadTurbo t) && t != null)
                {
                    t.LastPulseTick = Environment.TickCount;
                    offResendDelay = t.PulseMs;
                }
            }

            try { ForceResendVirtualStatesForPadMacroPulse(); } catch { }
            if (offResendDelay > 0)
                SchedulePadTurboOffResend(offResendDelay + 1);
        }


        /// <summary>
        /// A repeated start is treated as success without changing anything, and an existing pad
        /// turbo timer for the same input also blocks the hold. After the hold is stored, a resend
        /// puts the codes on the virtual pad at once instead of waiting for the next update.
        /// </summary>
        private bool StartPadHoldForKeyboard(Keys inputKey, PadChord chord)
        {
            lock (_outputHoldLock)
            {
                if (_activePadHoldByInput.ContainsKey(inputKey) || _activePadTurboTimersByInput.ContainsKey(inputKey))
                    return true;
                _activePadHoldByInput[inputKey] = chord;
            }
            EnsureOutputHoldMaintenanceRunning();
            try { ForceResendVirtualStatesForPadMacroPulse(); } catch { }
            return true;
        }

        /// <summary>
        /// Returns false only for a blank id. Otherwise it behaves the same as the keyboard
        /// version.
        /// </summary>
        private bool StartPadHoldForController(string inputId, PadChord chord)
        {
            if (string.IsNullOrWhiteSpace(inputId)) return false;
            lock (_outputHoldLock)
            {
                if (_activePadHoldByControllerInput.ContainsKey(inputId) || _activePadTurboTimersByControllerInput.ContainsKey(inputId))
                    return true;
                _activePadHoldByControllerInput[inputId] = chord;
            }
            EnsureOutputHoldMaintenanceRunning();
            try { ForceResendVirtualStatesForPadMacroPulse(); } catch { }
            return true;
        }

        /// <summary>
        /// The PadTurbo entry is stored before the timer exists, and LastPulseTick is set to now,
        /// so the first pulse is on straight away. The timer is created outside the lock. The
        /// second lock stores it only if the entry still exists; if an end ran in between, the new
        /// timer is disposed.
        /// </summary>
        private bool StartPadTurboForKeyboard(Keys inputKey, PadChord chord, int speed)
        {
            int intervalMs = TurboSpeedToIntervalMs(speed);
            int pulseMs = ComputePadTurboPulseMs(intervalMs);
            Timer t = null;
            lock (_outputHoldLock)
            {
                if (_activePadTurboTimersByInput.ContainsKey(inputKey))
                    return true;
                _activePadTurboByInput[inputKey] = new PadTurbo { Chord = chord, IntervalMs = intervalMs, PulseMs = pulseMs, LastPulseTick = Environment.TickCount };
            }

            // The first tick comes after intervalMs and then repeats every intervalMs. The
            // immediate pulse comes from the LastPulseTick stamp above.
            t = new Timer(PadTurboTimerTick_Keys, inputKey, intervalMs, intervalMs);
            lock (_outputHoldLock)
            {
                if (_activePadTurboByInput.ContainsKey(inputKey)) _activePadTurboTimersByInput[inputKey] = t;
                else t.Dispose();
            }

            EnsureOutputHoldMaintenanceRunning();
            try { ForceResendVirtualStatesForPadMacroPulse(); } catch { }
            // Do not wait for the maintenance loop to notice pulse expiry. A tiny
            // turbo off-pass keeps LT/RT and other triggers aligned with the timer.
            SchedulePadTurboOffResend(pulseMs + 1);
            return true;
        }

        /// <summary>
        /// Controller counterpart of StartPadTurboForKeyboard, keyed by input id and with the same
        /// ordering. Blank ids return false.
        /// </summary>
        private bool StartPadTurboForController(string inputId, PadChord chord, int speed)
        {
            if (string.IsNullOrWhiteSpace(inputId)) return false;
            int intervalMs = TurboSpeedToIntervalMs(speed);
            int pulseMs = ComputePadTurboPulseMs(intervalMs);
            Timer t = null;
            lock (_outputHoldLock)
            {
                if (_activePadTurboTimersByControllerInput.ContainsKey(inputId))
                    return true;
                _activePadTurboByControllerInput[inputId] = new PadTurbo { Chord = chord, IntervalMs = intervalMs, PulseMs = pulseMs, LastPulseTick = Environment.TickCount };
            }

            t = new Timer(PadTurboTimerTick_Controller, inputId, intervalMs, intervalMs);
            lock (_outputHoldLock)
            {
                if (_activePadTurboByControllerInput.ContainsKey(inputId)) _activePadTurboTimersByControllerInput[inputId] = t;
                else t.Dispose();
            }

            EnsureOutputHoldMaintenanceRunning();
            try { ForceResendVirtualStatesForPadMacroPulse(); } catch { }
            SchedulePadTurboOffResend(pulseMs + 1);
            return true;
        }

        /// <summary>
        /// The caller must hold _outputHoldLock. Only the first holder sends a key-down. For
        /// example, two mappings holding Shift take the count to 1 and then 2, and only one
        /// key-down is sent.
        /// </summary>
        private void HoldVkDown_NoLock(ushort vk)
        {
            int c;
            if (!_heldVkRefCount.TryGetValue(vk, out c)) c = 0;
            c++;
            _heldVkRefCount[vk] = c;
            if (c == 1)
            {
                KeyOutput.SendKeyDownVk(vk);
            }
        }

        /// <summary>
        /// Releasing from 2 to 1 sends nothing. Going from 1 to 0 removes the entry and sends the
        /// key-up. An up with no entry is ignored.
        /// </summary>
        private void HoldVkUp_NoLock(ushort vk)
        {
            int c;
            if (!_heldVkRefCount.TryGetValue(vk, out c) || c <= 0) return;
            c--;
            if (c <= 0)
            {
                _heldVkRefCount.Remove(vk);
                KeyOutput.SendKeyUpVk(vk);
            }
            else
            {
                _heldVkRefCount[vk] = c;
            }
        }

        /// <summary>
        /// Modifiers come first in the order Ctrl, Shift, Alt, Win, followed by the main keys in
        /// their given order, with Keys.None skipped. Release loops walk this list backwards, so
        /// main keys go up before their modifiers.
        /// </summary>
        private static List<ushort> BuildDownOrderVks(List<Keys> mainKeys, bool useShift, bool useCtrl, bool useAlt, bool useWin)
        {
            List<ushort> ordered = new List<ushort>(8);
            if (useCtrl) ordered.Add((ushort)Keys.LControlKey);
            if (useShift) ordered.Add((ushort)Keys.LShiftKey);
            if (useAlt) ordered.Add((ushort)Keys.Menu);
            if (useWin) ordered.Add((ushort)Keys.LWin);
            if (mainKeys != null)
            {
                foreach (var k in mainKeys)
                {
                    if (k == Keys.None) continue;
                    ordered.Add((ushort)k);
                }
            }
            return ordered;
        }

        /// <summary>
        /// Same modifier order without main keys. It is used for turbo, where the modifiers stay
        /// down while the main keys are tapped.
        /// </summary>
        private static List<ushort> BuildModifierVks(bool useShift, bool useCtrl, bool useAlt, bool useWin)
        {
            List<ushort> ordered = new List<ushort>(4);
            if (useCtrl) ordered.Add((ushort)Keys.LControlKey);
            if (useShift) ordered.Add((ushort)Keys.LShiftKey);
            if (useAlt) ordered.Add((ushort)Keys.Menu);
            if (useWin) ordered.Add((ushort)Keys.LWin);
            return ordered;
        }

        /// <summary>
        /// Modifier bits are stripped with Keys.KeyCode. The preview only records that the input is
        /// set and sends no output. The trace is written only the first time; repeats still return
        /// true.
        /// </summary>
        private bool StartMappedOutputPreviewHold(Keys inputKey)
        {
            inputKey = inputKey & Keys.KeyCode;
            if (inputKey == Keys.None)
                return false;

            bool added;
            lock (_outputHoldLock)
            {
                added = _activeTestAreaPreviewByInput.Add(inputKey);
            }

            if (added)
            {
                TraceUsc("OutputPreviewBegin",
                    "source=KeyboardMouse input=" + TraceKeyText(inputKey) +
                    " testArea=true syntheticOutput=false");
            }

            EnsureOutputHoldMaintenanceRunning();
            return true;
        }

        /// <summary>
        /// The pad chord path is tried first; otherwise the keystroke chord path is used. The
        /// keystroke path has three cases. Turbo with no main keys holds only the modifiers. Turbo
        /// with keys holds the modifiers, sends one stroke now and repeats it on a timer. A plain
        /// hold presses every key in down order. A repeated start returns true without changing
        /// anything.
        /// </summary>
        private bool StartMappedOutputHold(Keys inputKey, MappingSetting setting)
        {
            if (setting == null) return false;
            inputKey = inputKey & Keys.KeyCode;
            if (inputKey == Keys.None)
                return false;

            TraceUsc(
                "OutputBegin",
                "source=KeyboardMouse input=" + TraceKeyText(inputKey) +
                " physicalMouseHeld=" + (IsMouseButtonKey(inputKey) && IsMouseButtonPhysicallyHeld(inputKey)) +
                " " + TraceSettingSummary(setting));

            if (TryResolveOutputPadChord(setting, out PadChord padChord))
            {
                bool startedPadOutput;

                // A pad output carries no keyboard modifiers, so the bypass is started with every
                // flag false.
                BeginDecoratorBypassForKeyboardMouseInput(
                    inputKey,
                    false,
                    false,
                    false,
                    false);

                if (setting.Turbo)
                    startedPadOutput = StartPadTurboForKeyboard(inputKey, padChord, setting.TurboSpeed);
                else
                    startedPadOutput = StartPadHoldForKeyboard(inputKey, padChord);

                // On failure, the bypass begun above is ended and the decorators are refreshed.
                if (!startedPadOutput && EndDecoratorBypassForKeyboardMouseInput(inputKey))
                    UpdateLayerDecoratorsRuntime();

                return startedPadOutput;
            }

            // When nothing resolves, the method returns before any bypass is begun, so there is
            // nothing to undo.
            if (!TryResolveOutputChord(setting, out List<Keys> keys, out bool useShift, out bool useCtrl, out bool useAlt, out bool useWin, out int speed))
                return false;

            BeginDecoratorBypassForKeyboardMouseInput(
                inputKey,
                useShift,
                useCtrl,
                useAlt,
                useWin);

            if (setting.Turbo)
            {
                // A turbo with only modifiers is stored like a plain hold, so EndMappedOutputHold
                // releases them through _activeOutputHoldByInput.
                if (keys.Count == 0)
                {
                    lock (_outputHoldLock)
                    {
                        if (_activeOutputHoldByInput.ContainsKey(inputKey) || _activeTurboTimersByInput.ContainsKey(inputKey))
                            return true;
                        List<ushort> mods = BuildModifierVks(useShift, useCtrl, useAlt, useWin);
                        for (int i = 0; i < mods.Count; i++) HoldVkDown_NoLock(mods[i]);
                        _activeOutputHoldByInput[inputKey] = mods;
                    }
                    EnsureOutputHoldMaintenanceRunning();
                    UpdateInputShortcutRuntimes();
                    return true;
                }

                int intervalMs = TurboSpeedToIntervalMs(setting.TurboSpeed);
                Timer t = null;
                lock (_outputHoldLock)
                {
                    if (_activeTurboTimersByInput.ContainsKey(inputKey) || _activeOutputHoldByInput.ContainsKey(inputKey))
                        return true;
                    List<ushort> mods = BuildModifierVks(useShift, useCtrl, useAlt, useWin);
                    for (int i = 0; i < mods.Count; i++) HoldVkDown_NoLock(mods[i]);
                    // The turbo's modifiers are tracked separately from the hold list, and
                    // EndMappedOutputHold releases them from this map in reverse order.
                    _activeTurboHeldModsByInput[inputKey] = mods;
                    _activeTurboByInput[inputKey] = new TurboResolved { Keys = new List<Keys>(keys), UseShift = useShift, UseCtrl = useCtrl, UseAlt = useAlt, UseWin = useWin, IntervalMs = intervalMs };
                    // The empty list marks the input as busy, so a later plain hold or turbo start
                    // returns early, while release has nothing extra to do.
                    _activeOutputHoldByInput[inputKey] = new List<ushort>();
                }

                // The first stroke goes out immediately; the timer's first tick only comes after
                // intervalMs.
                SendResolvedStrokeMainOnly(keys);

                t = new Timer(TurboTimerTick_Keys, inputKey, intervalMs, intervalMs);
                lock (_outputHoldLock)
                {
                    // Same guard as for the pad turbo: if an end removed the entry in between, the
                    // timer is disposed instead of stored.
                    if (_activeTurboByInput.ContainsKey(inputKey)) _activeTurboTimersByInput[inputKey] = t;
                    else t.Dispose();
                }

                EnsureOutputHoldMaintenanceRunning();
                UpdateInputShortcutRuntimes();
                return true;
            }
            else
            {
                lock (_outputHoldLock)
                {
                    if (_activeOutputHoldByInput.ContainsKey(inputKey) || _activeTurboTimersByInput.ContainsKey(inputKey))
                        return true;
                    List<ushort> ordered = BuildDownOrderVks(keys, useShift, useCtrl, useAlt, useWin);
                    for (int i = 0; i < ordered.Count; i++) HoldVkDown_NoLock(ordered[i]);
                    _activeOutputHoldByInput[inputKey] = ordered;
                }
                EnsureOutputHoldMaintenanceRunning();
                UpdateInputShortcutRuntimes();
                return true;
            }
        }

        /// <summary>
        /// For a mouse button that is still physically held, the end is put off while any output
        /// for that input is active. Otherwise preview, keystroke turbo, held keys, pad turbo and
        /// pad hold are all removed under one lock. Timers are disposed afterwards, a resend clears
        /// pad codes, and maintenance and decorators are updated.
        /// </summary>
        private void EndMappedOutputHold(Keys inputKey, MappedOutputEndReason reason = MappedOutputEndReason.Unspecified)
        {
            inputKey = inputKey & Keys.KeyCode;
            if (inputKey == Keys.None)
                return;

            if (IsMouseButtonKey(inputKey) && IsMouseButtonPhysicallyHeld(inputKey))
            {
                bool holdStillActive;
                lock (_outputHoldLock)
                {
                    holdStillActive =
                        _activeOutputHoldByInput.ContainsKey(inputKey) ||
                        _activeTestAreaPreviewByInput.Contains(inputKey) ||
                        _activeTurboByInput.ContainsKey(inputKey) ||
                        _activePadHoldByInput.ContainsKey(inputKey) ||
                        _activePadTurboByInput.ContainsKey(inputKey);
                }

                if (holdStillActive)
                {
                    TraceUsc(
                        "OutputEndDeferred",
                        "source=KeyboardMouse input=" + TraceKeyText(inputKey) +
                        " reason=" + reason +
                        " physicalMouseHeld=true");
                    return;
                }
            }

            bool removedTestAreaPreview;
            lock (_outputHoldLock)
            {
                removedTestAreaPreview = _activeTestAreaPreviewByInput.Remove(inputKey);
            }

            if (removedTestAreaPreview)
            {
                TraceUsc(
                    "OutputPreviewEnd",
                    "source=KeyboardMouse input=" + TraceKeyText(inputKey) +
                    " reason=" + reason);
            }

            TraceUsc(
                "OutputEnd",
                "source=KeyboardMouse input=" + TraceKeyText(inputKey) +
                " reason=" + reason);

            Timer timerToDispose = null;
            Timer padTimerToDispose = null;

            lock (_outputHoldLock)
            {
                if (_activeTurboTimersByInput.TryGetValue(inputKey, out Timer t))
                {
                    timerToDispose = t;
                    _activeTurboTimersByInput.Remove(inputKey);
                }
                _activeTurboByInput.Remove(inputKey);

                if (_activeTurboHeldModsByInput.TryGetValue(inputKey, out List<ushort> heldMods) && heldMods != null)
                {
                    _activeTurboHeldModsByInput.Remove(inputKey);
                    // Released in reverse order of pressing. Through the reference counts, a key
                    // stays down if another mapping still holds it.
                    for (int i = heldMods.Count - 1; i >= 0; i--) HoldVkUp_NoLock(heldMods[i]);
                }

                // The entry is removed in both branches; keys are released only when a non-null
                // list was stored.
                if (!_activeOutputHoldByInput.TryGetValue(inputKey, out List<ushort> ordered) || ordered == null)
                {
                    _activeOutputHoldByInput.Remove(inputKey);
                }
                else
                {
                    _activeOutputHoldByInput.Remove(inputKey);
                    for (int i = ordered.Count - 1; i >= 0; i--) HoldVkUp_NoLock(ordered[i]);
                }

                if (_activePadTurboTimersByInput.TryGetValue(inputKey, out Timer pt))
                {
                    padTimerToDispose = pt;
                    _activePadTurboTimersByInput.Remove(inputKey);
                }
                _activePadTurboByInput.Remove(inputKey);
                _activePadHoldByInput.Remove(inputKey);
            }

            // Disposed outside the lock. A tick that is already running can still execute, but it
            // finds no entry and returns.
            try { timerToDispose?.Dispose(); } catch { }
            try { padTimerToDispose?.Dispose(); } catch { }

            // Pushes a fresh report so removed pad codes leave the virtual pad now instead of on
            // the next normal update.
            try { ForceResendVirtualStatesForPadMacroPulse(); } catch { }

            StopOutputHoldMaintenanceIfIdle();
            UpdateInputShortcutRuntimes();

            if (EndDecoratorBypassForKeyboardMouseInput(inputKey))
                UpdateLayerDecoratorsRuntime();
        }
}
