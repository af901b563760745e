/*
 * Tracks which inputs are held right now (keyboard keys, controller codes, system input switch
 * codes and physically held mouse buttons) as normalized string parts, and matches them against
 * configured shortcut chords. The pressed-state collections are shared across these methods and
 * are read and cleared under _inputStateLock. UpdateInputShortcutRuntimes is the single entry
 * point for the runtime handlers: layer triggers, tray restore, camera mode and touchpad toggles.
 * Each handler fires once per press and keeps an "active" flag or set that is cleared when its
 * chord stops matching. Key-capture finalization, full state reset and a timer that prunes stale
 * inputs and then re-runs those handlers round out the flow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using BrivaNix.Controllers;

namespace BrivaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Compares an already normalized part against up to six configured layer triggers: the
        /// hyper and ultra trigger keys, their physical trigger text, and their physical trigger
        /// controller. Each configured value is normalized with the same helper family as the
        /// caller's part, so equal inputs compare equal, and the comparison ignores case. Unset
        /// sources are skipped, and a null or whitespace part returns false.
        /// </summary>
        private bool IsRuntimeLayerTriggerPart(string normalizedPart)
        {
            if (string.IsNullOrWhiteSpace(normalizedPart)) return false;

            if (hyperTriggerKey.HasValue &&
                string.Equals(normalizedPart,
                              NormalizeRuntimeInputKey(hyperTriggerKey.Value),
                              StringComparison.OrdinalIgnoreCase))
                return true;

            if (ultraTriggerKey.HasValue &&
                string.Equals(normalizedPart,
                              NormalizeRuntimeInputKey(ultraTriggerKey.Value),
                              StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.IsNullOrWhiteSpace(hyperPhysicalTriggerText) &&
                string.Equals(normalizedPart,
                              NormalizeRuntimeInputPart(hyperPhysicalTriggerText),
                              StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.IsNullOrWhiteSpace(ultraPhysicalTriggerText) &&
                string.Equals(normalizedPart,
                              NormalizeRuntimeInputPart(ultraPhysicalTriggerText),
                              StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.IsNullOrWhiteSpace(hyperPhysicalTriggerController) &&
                string.Equals(normalizedPart,
                              NormalizeRuntimeInputPart(hyperPhysicalTriggerController),
                              StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.IsNullOrWhiteSpace(ultraPhysicalTriggerController) &&
                string.Equals(normalizedPart,
                              NormalizeRuntimeInputPart(ultraPhysicalTriggerController),
                              StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        /// <summary>
        /// Gathers pressed keys, controller codes, system input switch codes and physically held
        /// mouse buttons into one case-insensitive set. A part present in more than one source,
        /// such as a mouse button in both pressedKeys and _physicallyHeldMouseButtons, appears only
        /// once. Passing false for includeLayerTriggers drops every part that is a configured layer
        /// trigger, so the remaining chord can be compared without the held layer key.
        /// </summary>
        private HashSet<string> BuildRuntimeInputPartSet(bool includeLayerTriggers)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The lock is held across all four loops so the set is one consistent snapshot;
            // IsRuntimeLayerTriggerPart also runs while the lock is held.
            lock (_inputStateLock)
            {
                foreach (var key in pressedKeys)
                {
                    string part = NormalizeRuntimeInputKey(key);
                    if (string.IsNullOrWhiteSpace(part)) continue;

                    if (!includeLayerTriggers && IsRuntimeLayerTriggerPart(part))
                        continue;

                    set.Add(part);
                }

                foreach (var ctrl in pressedControllerCodes)
                {
                    string part = NormalizeRuntimeInputPart(ctrl);
                    if (string.IsNullOrWhiteSpace(part)) continue;

                    if (!includeLayerTriggers && IsRuntimeLayerTriggerPart(part))
                        continue;

                    set.Add(part);
                }

                foreach (var switchCode in pressedSystemInputSwitchCodes)
                {
                    string part = NormalizeRuntimeInputPart(switchCode);
                    if (string.IsNullOrWhiteSpace(part)) continue;

                    if (!includeLayerTriggers && IsRuntimeLayerTriggerPart(part))
                        continue;

                    set.Add(part);
                }

                foreach (var key in _physicallyHeldMouseButtons)
                {
                    string part = NormalizeRuntimeInputKey(key);
                    if (string.IsNullOrWhiteSpace(part)) continue;

                    if (!includeLayerTriggers && IsRuntimeLayerTriggerPart(part))
                        continue;

                    set.Add(part);
                }
            }

            return set;
        }

        /// <summary>
        /// Normalizes each raw part, drops empty results and removes case-insensitive duplicates
        /// while keeping first-seen order. Two raw parts that normalize to strings differing only
        /// in case yield one entry, at the position of the first. A null input gives an empty array
        /// rather than null.
        /// </summary>
        private static string[] NormalizeRuntimeInputParts(IEnumerable<string> parts)
        {
            if (parts == null)
                return Array.Empty<string>();

            var list = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var raw in parts)
            {
                string normalized = NormalizeRuntimeInputPart(raw);
                if (string.IsNullOrWhiteSpace(normalized))
                    continue;

                if (!seen.Add(normalized))
                    continue;

                list.Add(normalized);
            }

            return list.ToArray();
        }

        /// <summary>
        /// Exact-match test: the sizes must be equal and every part must be in the set. This relies
        /// on the parts being deduplicated as NormalizeRuntimeInputParts produces them. Example:
        /// set {CTRL, A} with parts [A, CTRL] is true, while [A] fails on the count. An empty set
        /// against an empty array is true, because the counts match and the loop never runs. A
        /// blank token returns false.
        /// </summary>
        private bool RuntimeInputPartSetEquals(HashSet<string> pressedSet, string[] normalizedParts)
        {
            if (pressedSet == null || normalizedParts == null)
                return false;

            if (pressedSet.Count != normalizedParts.Length)
                return false;

            for (int i = 0; i < normalizedParts.Length; i++)
            {
                string token = normalizedParts[i];
                if (string.IsNullOrWhiteSpace(token))
                    return false;

                if (!pressedSet.Contains(token))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Subset test: every part must be pressed, and extra pressed inputs are allowed. Example:
        /// pressed {CTRL, SHIFT, A} contains [CTRL, A], so the result is true. An empty parts array
        /// returns false, so an empty chord never counts as held.
        /// </summary>
        private static bool RuntimeInputPartSetContainsAll(HashSet<string> pressedSet, string[] normalizedParts)
        {
            if (pressedSet == null || normalizedParts == null || normalizedParts.Length == 0)
                return false;

            for (int i = 0; i < normalizedParts.Length; i++)
            {
                string token = normalizedParts[i];
                if (string.IsNullOrWhiteSpace(token) || !pressedSet.Contains(token))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// True as soon as any part is a configured layer trigger; a null or empty array is false.
        /// </summary>
        private bool RuntimeInputPartsContainLayerTrigger(string[] normalizedParts)
        {
            if (normalizedParts == null || normalizedParts.Length == 0)
                return false;

            for (int i = 0; i < normalizedParts.Length; i++)
            {
                if (IsRuntimeLayerTriggerPart(normalizedParts[i]))
                    return true;
            }

            return false;
        }


        /// <summary>
        /// Decides whether one input counts as held, checking its kind in this order. A controller
        /// binding looks in pressedControllerCodes, and a canonical system input switch id looks in
        /// pressedSystemInputSwitchCodes. The names CTRL, SHIFT, ALT and WIN query live key state.
        /// Any other name is parsed as a Keys member. Mouse buttons use physical-held tracking, and
        /// ordinary keys use live state and then a recent-sighting fallback.
        /// </summary>
        private bool IsRuntimeInputPartHeldOrRecentlySeen(string rawPart)
        {
            string part = NormalizeRuntimeInputPart(rawPart);
            if (string.IsNullOrWhiteSpace(part)) return false;

            if (ControllerBinding.TryParse(part, out _))
            {
                lock (_inputStateLock)
                    return pressedControllerCodes.Contains(part);
            }

            if (SystemInputSwitchRouter.IsCanonicalId(part))
            {
                lock (_inputStateLock)
                    return pressedSystemInputSwitchCodes.Contains(part);
            }


            // The generic modifier names stand for either side, so the generic virtual key or its
            // left or right key being down is enough. WIN has no generic key, so only the left and
            // right keys are checked.
            if (part == "CTRL")
            {
                return IsKeyCurrentlyDown(Keys.ControlKey)
                    || IsKeyCurrentlyDown(Keys.LControlKey)
                    || IsKeyCurrentlyDown(Keys.RControlKey);
            }

            if (part == "SHIFT")
            {
                return IsKeyCurrentlyDown(Keys.ShiftKey)
                    || IsKeyCurrentlyDown(Keys.LShiftKey)
                    || IsKeyCurrentlyDown(Keys.RShiftKey);
            }

            if (part == "ALT")
            {
                return IsKeyCurrentlyDown(Keys.Menu)
                    || IsKeyCurrentlyDown(Keys.LMenu)
                    || IsKeyCurrentlyDown(Keys.RMenu);
            }

            if (part == "WIN")
            {
                return IsKeyCurrentlyDown(Keys.LWin)
                    || IsKeyCurrentlyDown(Keys.RWin);
            }

            // The parse ignores case, and a name that is not a Keys member counts as not held.
            if (!Enum.TryParse<Keys>(part, true, out Keys parsed))
                return false;

            // Masking with Keys.KeyCode strips modifier flag bits, so only the base key code is
            // tested below.
            parsed &= Keys.KeyCode;

            if (IsMouseButtonKey(parsed))
                return IsMouseButtonPhysicallyHeld(parsed);

            if (IsKeyCurrentlyDown(parsed))
                return true;

            // Fallback for when the live query reports the key up. A key still in pressedKeys
            // counts as held while its last-seen tick is younger than PressedKeyStaleTimeoutMs.
            lock (_inputStateLock)
            {
                if (pressedKeys.Contains(parsed) &&
                    _pressedKeyLastSeenTick.TryGetValue(parsed, out int lastSeenTick))
                {
                    // The int subtraction stays correct across a TickCount wrap, because C#
                    // arithmetic is unchecked by default. Example: last seen at 1000 and now 1250
                    // gives an age of 250, which counts as held only if the timeout is above 250.
                    // A negative age is rejected.
                    int age = Environment.TickCount - lastSeenTick;
                    if (age >= 0 && age < PressedKeyStaleTimeoutMs)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the captured chord text. The keyboard chord text is split on '+', and the
        /// controller bindings are then appended in capture order after
        /// NormalizeControllerBindingsPreferXInput. Everything is normalized and deduplicated, then
        /// joined with '+', so keyboard parts always come before controller parts. When nothing
        /// survives, the result is an empty string.
        /// </summary>
        private string BuildCapturedMixedChordText()
        {
            var parts = new List<string>();

            if (keyCaptureKeysAll.Count > 0)
            {
                string keyboardPart = BuildCapturedKeyChordText(keyCaptureKeysAll);
                if (!string.IsNullOrWhiteSpace(keyboardPart))
                {
                    parts.AddRange(keyboardPart.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries));
                }
            }

            if (controllerCaptureAllOrder.Count > 0)
            {
                parts.AddRange(NormalizeControllerBindingsPreferXInput(controllerCaptureAllOrder));
            }

            string[] normalized = NormalizeRuntimeInputParts(parts);
            if (normalized.Length == 0)
                return string.Empty;

            return string.Join("+", normalized);
        }

        /// <summary>
        /// Splits the chord on '+', trims each token and returns true at the first token that
        /// parses as a ControllerBinding; null or whitespace input returns false.
        /// </summary>
        private static bool ChordContainsControllerBinding(string rawChord)
        {
            if (string.IsNullOrWhiteSpace(rawChord))
                return false;

            foreach (string raw in rawChord.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string token = raw.Trim();
                if (ControllerBinding.TryParse(token, out _))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the capture was consumed, whether finalized, rejected as a reserved
        /// trigger, or cancelled for missing virtual output. It returns false while the capture
        /// must go on: no active box, any key or controller input still down, nothing recorded yet,
        /// or empty chord text. Because finalizing waits until every input is released, the whole
        /// chord pressed during the capture is recorded.
        /// </summary>
        private bool TryFinalizeActiveMixedKeyCapture()
        {
            if (activeKeyCapture == null)
                return false;

            if (keyCaptureKeysDown.Count != 0 || controllerCaptureDown.Count != 0)
                return false;

            if (keyCaptureKeysAll.Count == 0 && controllerCaptureAllOrder.Count == 0)
                return false;

            string captured = BuildCapturedMixedChordText();
            if (string.IsNullOrWhiteSpace(captured))
                return false;

            TextBox captureBox = activeKeyCapture;
            bool isTranslationPhysicalTriggerCapture =
                IsTranslationPhysicalTriggerCaptureTarget(captureBox);

            // Reserved layer triggers are refused for ordinary capture boxes, but translation
            // physical trigger boxes are exempt. On refusal the method returns true before writing
            // to the box or clearing capture state here.
            if (!isTranslationPhysicalTriggerCapture &&
                RejectReservedLayerTriggerCaptureIfNeeded(captured))
                return true;

            // An output-side box holding a controller binding needs EnableVirtualX360Output.
            // Without it the user is warned and the capture is cancelled, leaving StoredKeyText
            // unchanged.
            if (captureBox.Tag is KeyCaptureMeta captureMeta)
            {
                if (captureMeta.IsOutputSide
                    && ChordContainsControllerBinding(captured)
                    && (mainSettings == null || !mainSettings.EnableVirtualX360Output))
                {
                    MessageBox.Show(
                        this,
                        Strings.ControllerOutputRequiresVirtualOutputMessage,
                        Strings.ControllerOutputRequiresVirtualOutputTitle,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    CancelActiveKeyCaptureAndRestore();
                    return true;
                }

                // StoredKeyText keeps the canonical '+'-joined chord, while the visible Text gets
                // the display formatting.
                captureMeta.StoredKeyText = captured;
            }

            captureBox.Text = FormatKeyCaptureDisplay(captured);

            // All capture state is cleared before the completion or dirty-marking calls below, so
            // those run with no capture active.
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

            // Translation trigger captures go to their own completion path and skip MarkDirty and
            // OnRowEdited.
            if (isTranslationPhysicalTriggerCapture)
            {
                CompleteTranslationPhysicalTriggerCapture(captureBox, captured);
            }
            else
            {
                MarkDirty();
                OnRowEdited();
            }

            return true;
        }

        /// <summary>
        /// Each handler runs in its own try/catch, so an exception in one does not stop the rest.
        /// Layer trigger state is refreshed first.
        /// </summary>
        private void UpdateInputShortcutRuntimes()
        {
            try { UpdateInternalLayerTriggerRuntime(); } catch { }

            try { UpdateTranslationShortcutRuntime(); } catch { }

            try { UpdateTrayRestoreShortcutRuntime(); } catch { }
            try { UpdateCameraModeShortcutRuntime(); } catch { }

            try { UpdateTouchpadShortcutRuntime(); } catch { }
        }

        /// <summary>
        /// The flag makes any nested call during the update return at once, and the finally block
        /// always resets it. Hyper or ultra counts as internally down only when its trigger key is
        /// in F13–F24 and is held as injected output. Stored state and the dependent refreshes
        /// change only when one of the two values differs from what is stored.
        /// </summary>
        private void UpdateInternalLayerTriggerRuntime()
        {
            if (_updatingInternalLayerTriggerRuntime)
                return;

            _updatingInternalLayerTriggerRuntime = true;
            try
            {
#pragma warning disable CA1416
                bool hyperInternalNow =
                    hyperTriggerKey.HasValue &&
                    IsF13ToF24(hyperTriggerKey) &&
                    IsInjectedOutputKeyHeld(hyperTriggerKey.Value);

                bool ultraInternalNow =
                    ultraTriggerKey.HasValue &&
                    IsF13ToF24(ultraTriggerKey) &&
                    IsInjectedOutputKeyHeld(ultraTriggerKey.Value);
#pragma warning restore CA1416

                // When nothing changed, the pressed-state, decorator and label refreshes are
                // skipped, so calling this every tick is cheap.
                if (hyperInternalNow == hyperInternalLogicalDown &&
                    ultraInternalNow == ultraInternalLogicalDown)
                {
                    return;
                }

                hyperInternalLogicalDown = hyperInternalNow;
                ultraInternalLogicalDown = ultraInternalNow;

                UpdateHyperPressedState();
                UpdateUltraPressedState();
                UpdateLayerDecoratorsRuntime();

                UpdatePressedLabelFromInputs();
            }
            finally
            {
                _updatingInternalLayerTriggerRuntime = false;
            }
        }

        /// <summary>
        /// Edge-triggered restore from the tray. _trayRestoreShortcutActive stays true while the
        /// chord matches, and a restore is queued only on the first matching pass while the window
        /// is not visible. Any exception resets the flag so the next press can fire.
        /// </summary>
        private void UpdateTrayRestoreShortcutRuntime()
        {
            try
            {
                var settings = mainSettings;
                if (settings == null)
                {
                    _trayRestoreShortcutActive = false;
                    return;
                }

                string physical;
                // The NoLock chord builder is called inside _inputStateLock here, while the
                // injected chord is built outside it.
                lock (_inputStateLock)
                    physical = BuildNormalizedPressedChord_NoLock();

                string injected = BuildNormalizedInjectedOutputChord();

                string chord = NormalizeChordText(settings.TrayRestoreShortcut);
                // A missing shortcut or no input at all clears the flag, so releasing and pressing
                // again fires anew.
                if (string.IsNullOrWhiteSpace(chord) ||
                    (string.IsNullOrWhiteSpace(physical) && string.IsNullOrWhiteSpace(injected)))
                {
                    _trayRestoreShortcutActive = false;
                    return;
                }

                bool matches = ShortcutChordMatches(chord, physical, injected);
                if (!matches)
                {
                    _trayRestoreShortcutActive = false;
                    return;
                }

                // The flag is set before the visibility check. Trace: the chord is held while the
                // window is visible, so the flag becomes true and the method returns. The window
                // is then hidden while the chord is still held, and no restore happens until the
                // chord is released and pressed again.
                if (_trayRestoreShortcutActive)
                    return;

                _trayRestoreShortcutActive = true;

                bool visible = false;
                try
                {
                    // Visible here means shown, not minimized and present in the taskbar; if
                    // reading these throws, the window counts as not visible.
                    visible = this.Visible && this.WindowState != FormWindowState.Minimized && this.ShowInTaskbar;
                }
                catch
                {
                    visible = false;
                }

                if (visible)
                    return;

                try
                {
                    // The restore is queued onto the UI thread, and IsDisposed is checked inside
                    // because the form may be gone by the time it runs. Failures to queue or to
                    // show are ignored.
                    this.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            if (this.IsDisposed)
                                return;

                            trayManager?.ShowFromTray();
                        }
                        catch { }
                    }));
                }
                catch { }
            }
            catch
            {
                _trayRestoreShortcutActive = false;
            }
        }

        /// <summary>
        /// Thin wrapper so the runtime handlers share one chord normalization.
        /// </summary>
        private static string NormalizeChordText(string chordText)
        {
            return NormalizeShortcutChordText(chordText);
        }


        /// <summary>
        /// Toggles camera mode per controller device. Map keys are normalized to stable device
        /// keys, and the first key for each stable key in sorted order is handled. An entry stored
        /// under the stable key itself overrides the raw key's settings. _cameraShortcutActiveKeys
        /// holds stable keys whose chord is held, so one press toggles once. The set is emptied
        /// when the map is empty or nothing is pressed.
        /// </summary>
        private void UpdateCameraModeShortcutRuntime()
        {
            // Keys starting with XInput: pass through unchanged. A VID…PID pair anywhere becomes
            // VIDxxxx_PIDyyyy in upper case; for example VID_12ab&PID_34cd becomes
            // VID12AB_PID34CD. A WinMM: key that does not contain that pair is read from its first
            // eight hex digits into the same form. Anything else is returned trimmed.
            string NormalizeCamKey(string k)
            {
                k = (k ?? string.Empty).Trim();
                if (k.Length == 0)
                    return string.Empty;

                if (k.StartsWith("XInput:", StringComparison.OrdinalIgnoreCase))
                    return k;

                var m = System.Text.RegularExpressions.Regex.Match(
                    k,
                    @"VID[_\-]?(?<vid>[0-9A-Fa-f]{4}).*PID[_\-]?(?<pid>[0-9A-Fa-f]{4})",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (m.Success)
                    return "VID" + m.Groups["vid"].Value.ToUpperInvariant() + "_PID" + m.Groups["pid"].Value.ToUpperInvariant();

                if (k.StartsWith("WinMM:", StringComparison.OrdinalIgnoreCase))
                {
                    m = System.Text.RegularExpressions.Regex.Match(
                    k,
                        @"^WinMM:(?<vid>[0-9A-Fa-f]{4})(?<pid>[0-9A-Fa-f]{4})",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (m.Success)
                        return "VID" + m.Groups["vid"].Value.ToUpperInvariant() + "_PID" + m.Groups["pid"].Value.ToUpperInvariant();
                }

                return k;
            }

            try
            {
                var settings = mainSettings;
                if (settings == null)
                    return;

                var map = settings.GetControllerDeviceSettingsForCurrentOutput();
                if (map == null || map.Count == 0)
                {
                    _cameraShortcutActiveKeys.Clear();
                    return;
                }

                string physical;
                lock (_inputStateLock)
                    physical = BuildNormalizedPressedChord_NoLock();

                string injected = BuildNormalizedInjectedOutputChord();

                if (string.IsNullOrWhiteSpace(physical) && string.IsNullOrWhiteSpace(injected))
                {
                    _cameraShortcutActiveKeys.Clear();
                    return;
                }

                var matchedNow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Booleans map to 0 or 1, so GLOBAL sorts last and the other keys sort
                // alphabetically ignoring case. This order decides which raw key claims a shared
                // stable key and the order of toggles and toasts.
                var orderedKeys = map.Keys
                    .OrderBy(k => string.Equals(k, "GLOBAL", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                    .ThenBy(k => k, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var processedStable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (string key in orderedKeys)
                {
                    if (!map.TryGetValue(key, out var per))
                        continue;

                    if (per == null)
                        continue;

                    string cameraStable = NormalizeCamKey(key);
                    if (string.IsNullOrWhiteSpace(cameraStable))
                        cameraStable = key;

                    // Each stable key is handled once per pass, so two raw keys for the same
                    // device cannot toggle it twice.
                    if (!processedStable.Add(cameraStable))
                        continue;

                    var perEffective = per;
                    try
                    {
                        // When the map also has an entry under the stable key, its shortcut,
                        // default and toast setting are used instead of the raw key's.
                        if (!string.Equals(cameraStable, key, StringComparison.OrdinalIgnoreCase)
                            && map.TryGetValue(cameraStable, out var cameraPer) && cameraPer != null)
                            perEffective = cameraPer;
                    }
                    catch { perEffective = per; }

                    if (per == null)
                        continue;

                    string chord = NormalizeChordText(perEffective.CameraModeShortcut);
                    if (string.IsNullOrWhiteSpace(chord))
                        continue;

                    bool matches = ShortcutChordMatches(chord, physical, injected);
                    if (!matches)
                        continue;

                    // The match is recorded before the active check, so a held chord keeps its
                    // entry through the cleanup at the end.
                    matchedNow.Add(cameraStable);

                    if (_cameraShortcutActiveKeys.Contains(cameraStable))
                        continue;

                    try
                    {
                        // Toggles the state, then reads it back with the same default to pick the
                        // toast text; a failed read shows the "off" text. The toast lasts 900 ms.
                        CameraModeRuntime.Toggle(cameraStable, perEffective.CameraModeDefaultOn);

                        bool one = false;
                        try { one = BrivaNix.Controllers.CameraModeRuntime.Get(cameraStable, perEffective.CameraModeDefaultOn); } catch { one = false; }

                        if (perEffective.CameraModeShowToast)
                        {
                            string toast = one ? Strings.CameraModeToggledOn : Strings.CameraModeToggledOff;
                            try { ShowHudToast(toast, 900); } catch { }
                        }
                    }
                    catch { }

                    // The key is marked active even if the toggle threw, so a failing toggle is
                    // not retried every pass while the chord is held.
                    _cameraShortcutActiveKeys.Add(cameraStable);
                }

                // Stable keys whose chord no longer matches are dropped, so the next press toggles
                // again.
                if (_cameraShortcutActiveKeys.Count > 0)
                {
                    _cameraShortcutActiveKeys.RemoveWhere(k => !matchedNow.Contains(k));
                }
            }
            catch { }
        }


        /// <summary>
        /// Applies touchpad shortcuts per device with the same key normalization, ordering and
        /// stable-key override as camera mode. Each device has six actions, each tracked in
        /// _touchpadShortcutActiveKeys as "stableKey|action". When any action applies, the entry is
        /// written back under its key and an auto-save is scheduled.
        /// </summary>
        private void UpdateTouchpadShortcutRuntime()
        {
            // Same normalization as NormalizeCamKey, so both handlers derive identical stable
            // keys.
            string NormalizeTouchpadKey(string k)
            {
                k = (k ?? string.Empty).Trim();
                if (k.Length == 0)
                    return string.Empty;

                // XInput stable key: XInput:Pn
                if (k.StartsWith("XInput:", StringComparison.OrdinalIgnoreCase))
                    return k;

                // Standard VID/PID stable key: VIDXXXX_PIDXXXX
                var m = System.Text.RegularExpressions.Regex.Match(
                    k,
                    @"VID[_\-]?(?<vid>[0-9A-Fa-f]{4}).*PID[_\-]?(?<pid>[0-9A-Fa-f]{4})",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (m.Success)
                    return "VID" + m.Groups["vid"].Value.ToUpperInvariant() + "_PID" + m.Groups["pid"].Value.ToUpperInvariant();

                // WinMM name: WinMM:VVVVPPPP...
                if (k.StartsWith("WinMM:", StringComparison.OrdinalIgnoreCase))
                {
                    m = System.Text.RegularExpressions.Regex.Match(
                        k,
                        @"^WinMM:(?<vid>[0-9A-Fa-f]{4})(?<pid>[0-9A-Fa-f]{4})",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (m.Success)
                        return "VID" + m.Groups["vid"].Value.ToUpperInvariant() + "_PID" + m.Groups["pid"].Value.ToUpperInvariant();
                }

                return k;
            }

            try
            {
                var settings = mainSettings;
                if (settings == null)
                    return;

                var map = settings.GetControllerDeviceSettingsForCurrentOutput();
                if (map == null || map.Count == 0)
                {
                    _touchpadShortcutActiveKeys.Clear();
                    return;
                }

                string physical;
                lock (_inputStateLock)
                    physical = BuildNormalizedPressedChord_NoLock();

                string injected = BuildNormalizedInjectedOutputChord();

                if (string.IsNullOrWhiteSpace(physical) && string.IsNullOrWhiteSpace(injected))
                {
                    _touchpadShortcutActiveKeys.Clear();
                    return;
                }

                var matchedNow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var orderedKeys = map.Keys
                    .OrderBy(k => string.Equals(k, "GLOBAL", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                    .ThenBy(k => k, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var processedStable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (string key in orderedKeys)
                {
                    if (!map.TryGetValue(key, out var per) || per == null)
                        continue;

                    string stableKey = NormalizeTouchpadKey(key);
                    if (string.IsNullOrWhiteSpace(stableKey))
                        stableKey = key;

                    if (!processedStable.Add(stableKey))
                        continue;

                    // Prefer the stable-key entry when the map holds one.
                    var target = per;
                    // targetKey follows target, so the write-back at the end goes to the entry
                    // that was actually changed.
                    string targetKey = key;
                    try
                    {
                        if (!string.Equals(stableKey, key, StringComparison.OrdinalIgnoreCase)
                            && map.TryGetValue(stableKey, out var stablePer)
                            && stablePer != null)
                        {
                            target = stablePer;
                            targetKey = stableKey;
                        }
                    }
                    catch { }

                    // Shared by all six TryToggle calls for this device, so several applied
                    // actions lead to one write-back and one save.
                    bool changed = false;

                    void TryToggle(string actionName, string token, Action setter, Func<string> makeText)
                    {
                        string chord = NormalizeChordText(token);
                        if (string.IsNullOrWhiteSpace(chord))
                            return;

                        bool matches = ShortcutChordMatches(chord, physical, injected);
                        if (!matches)
                            return;

                        // The stable key and action are recorded as matched before the setter
                        // runs, so they count for this pass even if a later step throws.
                        string activeKey = stableKey + "|" + actionName;
                        matchedNow.Add(activeKey);

                        // A held chord applies the setter once. It applies again only after the
                        // chord stops matching and is pressed again.
                        if (!_touchpadShortcutActiveKeys.Add(activeKey))
                            return;

                        setter();
                        changed = true;

                        // The toast uses the entry's CameraModeShowToast flag. makeText runs after
                        // the setter, so it reflects the new state: DisableTouchpadMouse going
                        // from false to true shows the "on" text.
                        bool show = target.CameraModeShowToast;
                        string text = makeText();
                        if (show && !string.IsNullOrWhiteSpace(text))
                        {
                            try { ShowHudToast(text, 900); } catch { }
                        }
                    }

                    // Disable Mouse
                    TryToggle(
                        "TouchpadDisableMouse",
                        target.DisableTouchpadMouseShortcut,
                        () =>
                        {
                            // Flips the flag, so each separate press alternates between disabled
                            // and enabled.
                            target.DisableTouchpadMouse = !target.DisableTouchpadMouse;
                        },
                        () => target.DisableTouchpadMouse ? Strings.TouchpadMouseDisableToastOn : Strings.TouchpadMouseDisableToastOff);

                    // Lock Y (vertical)
                    TryToggle(
                        "TouchpadLockVertical",
                        target.TouchpadLockVerticalShortcut,
                        () => { target.TouchpadLockVerticalEnabled = !target.TouchpadLockVerticalEnabled; },
                        () => target.TouchpadLockVerticalEnabled ? Strings.TouchpadVerticalLockToastOn : Strings.TouchpadVerticalLockToastOff);

                    // Lock X (horizontal)
                    TryToggle(
                        "TouchpadLockHorizontal",
                        target.TouchpadLockHorizontalShortcut,
                        () => { target.TouchpadLockHorizontalEnabled = !target.TouchpadLockHorizontalEnabled; },
                        () => target.TouchpadLockHorizontalEnabled ? Strings.TouchpadHorizontalLockToastOn : Strings.TouchpadHorizontalLockToastOff);

                    // Speed presets
                    TryToggle(
                        "TouchpadSpeed1",
                        target.TouchpadSpeed1Shortcut,
                        () => { target.TouchpadSpeedSelectedSlot = 1; },
                        () => Strings.TouchpadSpeedToast1);

                    // Speed slots are set to a fixed value rather than toggled. Pressing the same
                    // slot again after release sets the same value and still counts as a change.
                    TryToggle(
                        "TouchpadSpeed2",
                        target.TouchpadSpeed2Shortcut,
                        () => { target.TouchpadSpeedSelectedSlot = 2; },
                        () => Strings.TouchpadSpeedToast2);

                    TryToggle(
                        "TouchpadSpeed3",
                        target.TouchpadSpeed3Shortcut,
                        () => { target.TouchpadSpeedSelectedSlot = 3; },
                        () => Strings.TouchpadSpeedToast3);

                    // Persist the change to the target entry.
                    if (changed)
                    {
                        // Write-back and save failures are ignored.
                        try { map[targetKey] = target; } catch { }
                        try { ScheduleAutoSave(); } catch { }
                    }
                }

                // Clear dedupe entries for chords no longer matched this tick.
                if (_touchpadShortcutActiveKeys.Count > 0)
                {
                    _touchpadShortcutActiveKeys.RemoveWhere(k => !matchedNow.Contains(k));
                }
            }
            catch { }
        }

        /// <summary>
        /// NaN or infinity falls back to 1.0. The value is formatted with at most two decimals,
        /// without trailing zeros, and always with a '.' separator. Examples: 1.5 gives "1.5", 2.0
        /// gives "2" and 0.333 gives "0.33".
        /// </summary>
        private static string FormatTouchpadSpeedValue(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                value = 1.0;

            return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns false for every device and action.
        /// </summary>
        private bool ShouldSuppressTouchpadShortcutHudText(string deviceKey, string actionName)
        {
            return false;
        }

        /// <summary>
        /// Releases mapped output holds first, ignoring failures. It then clears every
        /// pressed-input, timing, suppression and shortcut-active collection under one lock, so any
        /// chord held before this fires again when it is next detected. Labels and HUD are
        /// refreshed last, and the runtimes run against the now empty pressed state.
        /// </summary>
        private void ResetPressedInputState()
        {
            try
            {
                ReleaseAllMappedOutputHolds();
            }
            catch
            {
            }

            lock (_inputStateLock)
            {
                rawPressedKeys.Clear();
                pressedKeys.Clear();
                pressedSystemInputSwitchCodes.Clear();
                displaySystemInputSwitchCodes.Clear();
                _systemInputSwitchLastSeenTick.Clear();
                _systemInputSwitchRawKeysByCanonical.Clear();
                _recentSystemInputSwitchLocalBypassUntilTick.Clear();
                _recentSystemInputSwitchLocalSuppressUntilTick.Clear();
                _pressedKeyLastSeenTick.Clear();
                _pressedKeyLastHookDownTick.Clear();
                _physicallyHeldMouseButtons.Clear();
                _suppressedMouseDownAwaitingUp.Clear();
                _keyDownSuppressedAwaitingUp.Clear();
                _pressedControllerLastSeenTick.Clear();
                _pressedControllerCanonicalRefCounts.Clear();
                pressedControllerCodes.Clear();
                _cameraShortcutActiveKeys.Clear();
                _touchpadShortcutActiveKeys.Clear();
                _shadowedWinMMJoyIds.Clear();
            }

            ClearAllLayerMappingLabelsOnly();
            CancelUsRuntimePendingSound();
            ClearUsRuntimeHudByPhysicalState();
            UpdatePressedLabelFromInputs();
            UpdateInputShortcutRuntimes();
        }

        /// <summary>
        /// Copies the codes under the lock so the caller gets a stable array; when none are pressed
        /// it returns the shared empty array.
        /// </summary>
        private IReadOnlyList<string> GetPressedControllerSnapshotForDialog()
        {
            lock (_inputStateLock)
            {
                return pressedControllerCodes.Count == 0
                    ? Array.Empty<string>()
                    : pressedControllerCodes.ToArray();
            }
        }

        /// <summary>
        /// On mouse activity, drops every key the live query reports as up, except mouse buttons
        /// still physically held. Removals happen after the loop to avoid changing the set while
        /// iterating. The label is refreshed outside the lock, and only if something was removed.
        /// </summary>
        private void PrunePressedKeysImmediatelyOnMouseAction()
        {
            bool changed = false;

            lock (_inputStateLock)
            {
                if (pressedKeys.Count == 0)
                    return;

                var toRemove = new List<Keys>();

                foreach (var key in pressedKeys)
                {
                    if (IsMouseButtonKey(key) && _physicallyHeldMouseButtons.Contains(key))
                        continue;

                    if (!IsKeyCurrentlyDown(key))
                        toRemove.Add(key);
                }

                if (toRemove.Count > 0)
                {
                    foreach (var key in toRemove)
                    {
                        pressedKeys.Remove(key);
                        _pressedKeyLastSeenTick.Remove(key);
                    }

                    changed = true;
                }
            }

            if (changed)
                UpdatePressedLabelFromInputs();
        }

        /// <summary>
        /// The flag is set before wiring starts, so a failure partway through is not retried.
        /// </summary>
        private void WirePressedMouseCleanupHandlersOnce()
        {
            if (pressedMouseCleanupWired)
                return;

            pressedMouseCleanupWired = true;

            try
            {
                WirePressedMouseCleanupRecursive(this);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing while a timer exists; the interval is
        /// SystemInputSwitchDisplayStaleTimeoutMs. Each tick returns early when disposed or when
        /// nothing is tracked. Otherwise it prunes stale inputs and syncs controller codes with the
        /// live snapshot. If either changed, mappings that no longer match are stopped before the
        /// current ones are reactivated, and then labels and shortcut runtimes refresh.
        /// </summary>
        private void StartPressedStateMaintenance()
        {
            if (pressedStateMaintenanceTimer != null)
                return;

            pressedStateMaintenanceTimer = new System.Windows.Forms.Timer
            {
                Interval = SystemInputSwitchDisplayStaleTimeoutMs
            };

            pressedStateMaintenanceTimer.Tick += (_, __) =>
            {
                if (IsDisposed)
                    return;

                bool hasAny;
                lock (_inputStateLock)
                {
                    hasAny = pressedKeys.Count > 0 ||
                             pressedControllerCodes.Count > 0 ||
                             pressedSystemInputSwitchCodes.Count > 0 ||
                             displaySystemInputSwitchCodes.Count > 0;
                }

                if (!hasAny)
                    return;

                bool changed = PruneStalePressedInputs();
                // The non-short-circuiting |= makes the controller sync run even when pruning
                // already reported a change.
                changed |= SyncPressedControllerCodesWithLiveSnapshot();

                if (changed)
                {
                    StopControllerMappingsNotMatchingCurrentPressed();
                    ReactivateControllerMappingsFromCurrentPressed();
                    UpdatePressedLabelFromInputs();
                    UpdateInputShortcutRuntimes();
                }
            };

            pressedStateMaintenanceTimer.Start();

            // pressedStateMaintenanceWired is never reset by Stop, so a later restart creates a
            // new timer without rewiring the mouse handlers.
            if (!pressedStateMaintenanceWired)
            {
                pressedStateMaintenanceWired = true;
                WirePressedMouseCleanupHandlersOnce();
            }
        }

        /// <summary>
        /// Stop and Dispose failures are ignored, and the field is nulled so a later Start can
        /// create a fresh timer.
        /// </summary>
        private void StopPressedStateMaintenance()
        {
            if (pressedStateMaintenanceTimer == null)
                return;

            try
            {
                pressedStateMaintenanceTimer.Stop();
            }
            catch
            {
            }

            try
            {
                pressedStateMaintenanceTimer.Dispose();
            }
            catch
            {
            }

            pressedStateMaintenanceTimer = null;
        }
    }
}
