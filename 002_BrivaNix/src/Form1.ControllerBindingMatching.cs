/*
 * Matches live controller and keyboard input against the configured tab mappings and keeps chord
 * state current when buttons are released. The two TryFindBest methods scan the first twelve rows
 * of each enabled tab and keep KeyInput mappings whose '+'-separated parts include the current
 * input. The other parts of such a chord must appear in a held or recently seen set, and the
 * longest chord wins. A second group turns WinMM and HID codes into XInput names, so a pressed
 * WinMM joystick that reports the same button as an XInput code can be marked shadowed and its
 * entries purged under _inputStateLock. Capture begin/end helpers reapply the main settings, and a
 * pair of methods saves and restores the HUD cache fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BrivaNix.Controllers;
using NAudio.Wave;
using WMButtonState = System.Windows.Forms.ButtonState;

namespace BrivaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Detecta se um setting de mapping é um modifier puro (Mode=0, KeyText=ShiftKey/ControlKey/Menu/LWin/RWin).
        /// Retorna o nome canonical ("SHIFT", "CTRL", "ALT", "WIN") via out, ou false.
        /// </summary>
        private static bool TryGetPureModifierName(Form1.MappingSetting setting, out string name)
        {
            // The out value is set to empty first, so callers see an empty name on every false
            // return.
            name = string.Empty;
            // Only KeyInput settings count; a setting in another mode is never a pure modifier,
            // even when its KeyText names a modifier key.
            if (setting.Mode != Form1.KeyMode.KeyInput)
            {
                return false;
            }

            // Null KeyText becomes empty, and the text is trimmed, so " ShiftKey " still matches.
            string key = (setting.KeyText ?? string.Empty).Trim();
            if (key.Length == 0)
            {
                return false;
            }

            // Left, right and generic variants all collapse to one canonical name, ignoring case,
            // so "lshiftkey" and "RShiftKey" both give "SHIFT".
            if (key.Equals("ShiftKey", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("LShiftKey", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("RShiftKey", StringComparison.OrdinalIgnoreCase))
            {
                name = "SHIFT";
                return true;
            }

            if (key.Equals("ControlKey", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("LControlKey", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("RControlKey", StringComparison.OrdinalIgnoreCase))
            {
                name = "CTRL";
                return true;
            }

            // Alt is accepted both under its Keys name "Menu" (and its L/R forms) and as the
            // literal "Alt".
            if (key.Equals("Menu", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("LMenu", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("RMenu", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("Alt", StringComparison.OrdinalIgnoreCase))
            {
                name = "ALT";
                return true;
            }

            if (key.Equals("LWin", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("RWin", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("Win", StringComparison.OrdinalIgnoreCase))
            {
                name = "WIN";
                return true;
            }

            // The whole trimmed text must equal one name, so combined text such as "ShiftKey+A" is
            // not a pure modifier.
            return false;
        }

        /// <summary>
        /// Turns the capture flag on and reapplies the main settings at once. A second call while
        /// the flag is set does nothing, and an exception from ApplyMainSettings is swallowed with
        /// the flag left on.
        /// </summary>
        private void BeginControllerCaptureIfNeeded()
        {
            if (tempControllerCaptureActive)
            {
                return;
            }

            // The flag is set before ApplyMainSettings runs, so that call already sees capture as
            // active.
            tempControllerCaptureActive = true;

            try
            {
                ApplyMainSettings();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns the capture flag off and reapplies settings later through BeginInvoke.
        /// _pendingControllerCaptureApplySettings makes several ends, arriving before the queued
        /// call runs, share one apply.
        /// </summary>
        private void EndControllerCaptureIfActive()
        {
            if (!tempControllerCaptureActive)
            {
                return;
            }

            // The flag is cleared before anything is queued, so the deferred ApplyMainSettings
            // sees capture as inactive.
            tempControllerCaptureActive = false;

            // An apply is already queued and will read the cleared flag, so no second one is
            // queued.
            if (_pendingControllerCaptureApplySettings)
            {
                return;
            }

            _pendingControllerCaptureApplySettings = true;

            try
            {
                BeginInvoke(new Action(() =>
                {
                    // The pending flag is reset before applying, so a later end can queue again
                    // even if this apply throws.
                    _pendingControllerCaptureApplySettings = false;

                    try
                    {
                        ApplyMainSettings();
                    }
                    catch
                    {
                    }
                }));
            }
            catch
            {
                // When queuing fails, the pending flag is cleared and settings are applied
                // directly on the calling thread instead.
                _pendingControllerCaptureApplySettings = false;

                try
                {
                    ApplyMainSettings();
                }
                catch
                {
                }
            }
        }


        /// <summary>
        /// Splits chord text on '+', trims each piece and drops empty pieces: "LB + A ++" gives
        /// ["LB","A"], while null, whitespace or a lone "+" gives an empty array.
        /// </summary>
        private static string[] SplitChordParts(string chordText)
        {
            if (string.IsNullOrWhiteSpace(chordText))
            {
                return Array.Empty<string>();
            }

            var parts = chordText
                .Split('+')
                .Select(x => (x ?? string.Empty).Trim())
                .Where(x => x.Length > 0)
                .ToList();

            return parts.ToArray();
        }

        /// <summary>
        /// Bindings are equal when both Device and Code match, ignoring case, so Device "xinput"
        /// with Code "a" equals "XInput"/"A".
        /// </summary>
        private static bool ControllerBindingEquals(BrivaNix.Controllers.ControllerBinding a, BrivaNix.Controllers.ControllerBinding b)
        {
            return string.Equals(a.Device, b.Device, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.Code, b.Code, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Finds the longest KeyInput chord, across enabled tabs, that contains currentDown and
        /// whose parts are all present in the matching reference set. On failure the indexes stay
        /// -1, matchedInputId is empty rather than null, and chordParts is null.
        /// </summary>
        private bool TryFindBestControllerMapping(
            UiMode mode,
            BrivaNix.Controllers.ControllerBinding currentDown,
            bool allowSingle,
            out int tabIndex,
            out int rowIndex,
            out string? matchedInputId,
            out string[]? chordParts)
        {
            tabIndex = -1;
            rowIndex = -1;
            matchedInputId = string.Empty;
            chordParts = null;

            // The pressed binding is normalized the same way as the mapping parts, so both sides
            // compare in one form; if normalization leaves nothing, no mapping can match.
            var currentDownText = NormalizeRuntimeInputPart(currentDown.ToString());
            if (currentDownText.Length == 0)
            {
                return false;
            }

            // Two reference sets are built, one including layer triggers and one without; each
            // candidate chord is later checked against exactly one of them.
            var heldParts = BuildRuntimeInputPartSet(includeLayerTriggers: true);
            var recentParts = BuildRuntimeInputPartSet(includeLayerTriggers: false);

            // A bestLength of 0 means nothing has been found yet. Because later candidates must be
            // strictly longer, ties keep the earliest tab and row.
            int bestLength = 0;
            var tabCount = GetTabCountForMode(mode);

            for (int i = 0; i < tabCount; i++)
            {
                if (!IsTabEnabledForMode(mode, i))
                {
                    continue;
                }

                var cfg = GetTabConfigArray(mode, i);
                if (cfg == null)
                {
                    continue;
                }

                // Each tab config is read at rows 0 to 11, so it must hold at least twelve
                // entries.
                for (int r = 0; r < 12; r++)
                {
                    var btn = cfg[r];
                    if (btn == null)
                    {
                        continue;
                    }

                    // Only the Upper setting of a row is matched here; Lower plays no part in the
                    // search.
                    var upper = btn.Upper;
                    if (upper == null)
                    {
                        continue;
                    }

                    if (upper.Mode != KeyMode.KeyInput)
                    {
                        continue;
                    }

                    var keyText = (upper.KeyText ?? "").Trim();
                    // "-" is treated as an unassigned row, the same as empty text.
                    if (keyText.Length == 0 || keyText == "-")
                    {
                        continue;
                    }

                    var rawParts = SplitChordParts(keyText);
                    if (rawParts.Length == 0)
                    {
                        continue;
                    }

                    var normalizedParts = NormalizeRuntimeInputParts(rawParts);
                    if (normalizedParts.Length == 0)
                    {
                        continue;
                    }

                    // The pressed input must itself be one of the chord's parts, so only chords it
                    // takes part in become candidates.
                    if (!normalizedParts.Contains(currentDownText, StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // With allowSingle false, only chords of two or more parts can match.
                    var isSingle = normalizedParts.Length == 1;
                    if (!allowSingle && isSingle)
                    {
                        continue;
                    }

                    // Chords that contain a layer trigger are checked against the held set built
                    // with layer triggers; all others are checked against the set built without
                    // them.
                    var referenceSet = RuntimeInputPartsContainLayerTrigger(normalizedParts) ? heldParts : recentParts;
                    if (!RuntimeInputPartSetContainsAll(referenceSet, normalizedParts))
                    {
                        continue;
                    }

                    // Example: "A" at tab 0 row 2 matches first with length 1, then "LB+A" at tab
                    // 1 row 5 replaces it with length 2, and a later "RB+A" at the same length
                    // does not replace it.
                    if (normalizedParts.Length > bestLength)
                    {
                        bestLength = normalizedParts.Length;
                        tabIndex = i;
                        rowIndex = r;
                        // The id is built from the normalized parts, so ["LB","A"] becomes "LB+A".
                        matchedInputId = string.Join("+", normalizedParts);
                        // A single-part match still returns true but gives null chordParts; only
                        // chords of two or more parts report their parts.
                        chordParts = normalizedParts.Length >= 2 ? normalizedParts : null;
                    }
                }
            }

            // The method succeeds only when at least one candidate passed every filter above.
            return bestLength > 0;
        }

        /// <summary>
        /// Encontra o mapping mais longo (Mode=Normal) que torne este físico um *contribuinte*
        /// de um chord combo de 2+ partes.
        ///
        /// NÃO retorna fallback 1-part. Mapping com chord de 2+ partes incluindo este physical.
        /// </summary>
        private bool TryFindBestMixedMappingForPhysicalKey(
            UiMode mode,
            Keys currentKey,
            out int tabIndex,
            out int rowIndex,
            out string? matchedInputId,
            out string[]? chordParts)
        {
            tabIndex = -1;
            rowIndex = -1;
            matchedInputId = string.Empty;
            chordParts = null;

            // The keyboard key is normalized into the same part text as controller inputs, so it
            // is checked against the same chord parts and reference sets.
            var currentKeyText = NormalizeRuntimeInputKey(currentKey);
            if (currentKeyText.Length == 0)
            {
                return false;
            }

            var heldParts = BuildRuntimeInputPartSet(includeLayerTriggers: true);
            var recentParts = BuildRuntimeInputPartSet(includeLayerTriggers: false);

            int bestLength = 0;
            var tabCount = GetTabCountForMode(mode);

            for (int i = 0; i < tabCount; i++)
            {
                if (!IsTabEnabledForMode(mode, i))
                {
                    continue;
                }

                var cfg = GetTabConfigArray(mode, i);
                if (cfg == null)
                {
                    continue;
                }

                for (int r = 0; r < 12; r++)
                {
                    var btn = cfg[r];
                    if (btn == null || btn.Upper == null)
                    {
                        continue;
                    }

                    var upper = btn.Upper;
                    if (upper.Mode != KeyMode.KeyInput)
                    {
                        continue;
                    }

                    var keyText = (upper.KeyText ?? "").Trim();
                    if (keyText.Length == 0 || keyText == "-")
                    {
                        continue;
                    }

                    var rawParts = SplitChordParts(keyText);
                    // Single-part text is rejected before normalization. Normalizing can also drop
                    // parts, so the two-part minimum is checked again afterwards.
                    if (rawParts.Length < 2)
                    {
                        continue;
                    }

                    var normalizedParts = NormalizeRuntimeInputParts(rawParts);
                    if (normalizedParts.Length < 2)
                    {
                        continue;
                    }

                    // The key must be one of the chord's parts, so it only ever contributes to a
                    // chord and never matches on its own.
                    if (!normalizedParts.Contains(currentKeyText, StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Mesmo sendo contributor, ainda exige que o resto do chord esteja visível
                    // (held ou recentemente vista), pra evitar falsos positivos mesmo nesse path.
                    var referenceSet = RuntimeInputPartsContainLayerTrigger(normalizedParts) ? heldParts : recentParts;
                    if (!RuntimeInputPartSetContainsAll(referenceSet, normalizedParts))
                    {
                        continue;
                    }

                    // The longest chord wins and ties keep the earliest tab and row, the same rule
                    // as in the controller search.
                    if (normalizedParts.Length > bestLength)
                    {
                        bestLength = normalizedParts.Length;
                        tabIndex = i;
                        rowIndex = r;
                        matchedInputId = string.Join("+", normalizedParts);
                        // Unlike the controller search, every success here returns non-null
                        // chordParts with at least two entries.
                        chordParts = normalizedParts;
                    }
                }
            }

            return bestLength > 0;
        }

        private void UpdateControllerChordRuntimeAfterButtonUp()
        {
            HashSet<string> pressedSnapshot;
            lock (_inputStateLock)
            {
                pressedSnapshot = new HashSet<string>(pressedControllerCodes, StringComparer.OrdinalIgnoreCase);
            }

            // 1) Turbo combo:
            // Solta quando qualquer parte do combo soltar.
            if (_activeControllerChordTurboParts.Count > 0)
            {
                // Keys to drop are collected first, because removing entries from a dictionary
                // while enumerating it throws.
                var remove = new List<string>();

                foreach (var kv in _activeControllerChordTurboParts)
                {
                    var parts = kv.Value;

                    // An entry survives only while every part is still held or was seen within the
                    // 120 window given to AreControllerChordPartsHeldOrRecentlySeen; one missing
                    // part ends the whole entry.
                    if (!AreControllerChordPartsHeldOrRecentlySeen(parts, 120))
                    {
                        remove.Add(kv.Key);
                    }
                }

                foreach (var key in remove)
                {
                    // The turbo is ended before its tracking entry is removed, so
                    // EndControllerTurbo still receives the same key.
                    EndControllerTurbo(key);
                    _activeControllerChordTurboParts.Remove(key);
                }
            }

            // 2) Hold combo:
            // Solta quando qualquer parte do hold combo soltar.
            if (_activeControllerChordHoldParts.Count > 0)
            {
                var remove = new List<string>();

                foreach (var kv in _activeControllerChordHoldParts)
                {
                    var parts = kv.Value;
                    if (!AreControllerChordPartsHeldOrRecentlySeen(parts, 120))
                    {
                        remove.Add(kv.Key);
                    }
                }

                foreach (var key in remove)
                {
                    // The held output is released before its entry is dropped from the tracking
                    // dictionary, in the same order as the turbo case.
                    EndControllerOutputHold(key);
                    _activeControllerChordHoldParts.Remove(key);
                }
            }

            // 3) Press once combo:
            // Reseta quando qualquer parte do combo solta.
            if (_firedControllerChordParts.Count > 0)
            {
                var remove = new List<string>();

                foreach (var kv in _firedControllerChordParts)
                {
                    var parts = kv.Value;
                    if (!AreControllerChordPartsHeldOrRecentlySeen(parts, 120))
                    {
                        remove.Add(kv.Key);
                    }
                }

                foreach (var key in remove)
                {
                    // Press-once entries have no running output to stop, so they are only removed
                    // from the fired dictionary.
                    _firedControllerChordParts.Remove(key);
                }
            }
        }

        /// <summary>
        /// Returns true only when each part is held or recently seen, so "down" here includes a
        /// part that was released very recently; null or empty input gives false.
        /// </summary>
        private bool AreAllPartsDown(string[] parts)
        {
            if (parts == null || parts.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < parts.Length; i++)
            {
                if (!IsRuntimeInputPartHeldOrRecentlySeen(parts[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Looks up the first enabled tab and row whose Upper setting matches the binding, then
        /// reports whether that row's Lower setting is a pure decorator. A miss or any exception
        /// gives false.
        /// </summary>
        private bool IsConfiguredPureDecoratorControllerInput(UiMode mode, BrivaNix.Controllers.ControllerBinding binding)
        {
            try
            {
                if (!FindButtonIndexAcrossTabsController(mode, binding, out int tabIndex, out int rowIndex))
                {
                    return false;
                }

                var cfg = GetTabConfigArray(mode, tabIndex);
                // The indexes are checked again against the array before it is read.
                if (cfg == null || rowIndex < 0 || rowIndex >= cfg.Length)
                {
                    return false;
                }

                var btn = cfg[rowIndex];
                return btn != null && TryGetPureDecoratorDisplayToken(btn.Lower, out _);
            }
            catch
            {
                return false;
            }
        }

        private bool ShouldSuppressPureDecoratorControllerRepress(
            UiMode mode,
            BrivaNix.Controllers.ControllerBinding binding,
            string effectiveBindingText)
        {
            return false;
        }

        /// <summary>
        /// Walks the enabled tabs in order and rows 0 to 11 within each, and returns the first row
        /// whose Upper setting matches the binding; otherwise both indexes stay -1.
        /// </summary>
        private bool FindButtonIndexAcrossTabsController(UiMode mode, BrivaNix.Controllers.ControllerBinding binding, out int tabIndex, out int rowIndex)
        {
            tabIndex = -1;
            rowIndex = -1;

            int tabCount = GetTabCountForMode(mode);
            for (int ti = 0; ti < tabCount; ti++)
            {
                if (!IsTabEnabledForMode(mode, ti))
                {
                    continue;
                }

                var cfg = GetTabConfigArray(mode, ti);
                for (int i = 0; i < 12; i++)
                {
                    if (cfg[i] != null && IsControllerMatch(cfg[i].Upper, binding))
                    {
                        tabIndex = ti;
                        rowIndex = i;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Maps the bool to a mode: true searches Hyper tabs and false searches Normal tabs.
        /// </summary>
        private bool FindButtonIndexAcrossTabsController(bool forHyper, BrivaNix.Controllers.ControllerBinding binding, out int tabIndex, out int rowIndex)
        {
            return FindButtonIndexAcrossTabsController(forHyper ? UiMode.Hyper : UiMode.Normal, binding, out tabIndex, out rowIndex);
        }

        /// <summary>
        /// The KeyText is normalized for matching and then parsed as a controller binding.
        /// Non-KeyInput settings and text that does not parse never match.
        /// </summary>
        private bool IsControllerMatch(MappingSetting setting, BrivaNix.Controllers.ControllerBinding binding)
        {
            if (setting == null)
            {
                return false;
            }

            if (setting.Mode != KeyMode.KeyInput)
            {
                return false;
            }

            if (!BrivaNix.Controllers.ControllerBinding.TryParse(NormalizeControllerBindingTextForMatch(setting.KeyText), out var parsed))
            {
                return false;
            }

            return ControllerBindingEquals(parsed, binding);
        }

        /// <summary>
        /// When an XInput code arrives, looks through the pressed WinMM codes for one whose button
        /// maps to that code under either numbering. The first hit marks its joystick id as
        /// shadowed, and the method stops there.
        /// </summary>
        private void TryShadowWinMMByXInput(string xInputCode)
        {
            if (string.IsNullOrWhiteSpace(xInputCode))
            {
                return;
            }

            List<string> pressedRawSnapshot;
            lock (_inputStateLock)
            {
                // The copy is taken under the lock and the loop runs on the copy, so
                // MarkWinMMJoyIdShadowed can change the live set while the loop is still using it.
                pressedRawSnapshot = new List<string>(pressedControllerCodes);
            }

            foreach (var key in pressedRawSnapshot)
            {
                if (!key.StartsWith("WinMM:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!BrivaNix.Controllers.ControllerBinding.TryParse(key, out var winmmBinding))
                {
                    continue;
                }

                // Only WinMM bindings that ShouldPreferXInputForRawBinding accepts can be
                // shadowed.
                if (!ShouldPreferXInputForRawBinding(winmmBinding))
                {
                    continue;
                }

                // The prefix is stripped, so "WinMM:J2:B1" becomes "J2:B1" for the id and
                // candidate helpers.
                string winmmCode = key.Substring("WinMM:".Length);

                if (!TryGetWinMMJoyId(winmmCode, out var joyId))
                {
                    continue;
                }

                if (!TryGetWinMMXInputCandidates(winmmCode, out var legacyCode, out var unifiedCode))
                {
                    continue;
                }

                // Either candidate counts as a match: for "J2:B1" the legacy name is A and the
                // unified name is X, so XInput "A" or "X" both shadow joystick 2.
                bool match =
                    legacyCode.Equals(xInputCode, StringComparison.OrdinalIgnoreCase) ||
                    unifiedCode.Equals(xInputCode, StringComparison.OrdinalIgnoreCase);

                if (!match)
                {
                    continue;
                }

                if (IsFullControllerTraceEnabled)
                {
                    TraceControllerFlow($"TryShadowWinMMByXInput xinput={xInputCode} raw={key} joyId={joyId}");
                }
                MarkWinMMJoyIdShadowed(joyId);
                // Only the first matching joystick is shadowed per call.
                return;
            }
        }

        /// <summary>
        /// Marca o joyId como shadowed e remove imediatamente do pressedControllerCodes
        /// qualquer <c>WinMM:J{joyId}:*</c> que esteja lá. Respeita o lock.
        /// </summary>
        private void MarkWinMMJoyIdShadowed(int joyId)
        {
            // Ids of 0 or less are ignored, the same range TryGetWinMMJoyId accepts.
            if (joyId <= 0) return;

            // Adding the id and purging its codes happen under one hold of the lock; the nested
            // lock inside PurgePressedWinMMJoyId re-enters it, since Monitor-based locks are
            // reentrant on the same thread.
            lock (_inputStateLock)
            {
                _shadowedWinMMJoyIds.Add(joyId);
                PurgePressedWinMMJoyId(joyId);
            }
        }

        /// <summary>
        /// Remove do set de pressed todos os <c>WinMM:J{joyId}:*</c>. Respeita o lock.
        /// </summary>
        private void PurgePressedWinMMJoyId(int joyId)
        {
            if (joyId <= 0) return;

            lock (_inputStateLock)
            {
                var toRemove = new List<string>();
                // The predicate records each removed string, so the ref-count and last-seen
                // dictionaries can be cleaned for exactly the same keys afterwards.
                pressedControllerCodes.RemoveWhere(raw =>
                {
                    if (!raw.StartsWith("WinMM:", StringComparison.OrdinalIgnoreCase)) return false;
                    // Example: "WinMM:J2:B1" becomes "J2:B1", which parses to id 2 and is removed
                    // when joyId is 2.
                    bool hit = TryGetWinMMJoyId(raw.Substring("WinMM:".Length), out int id) && id == joyId;
                    if (hit)
                    {
                        toRemove.Add(raw);
                    }
                    return hit;
                });

                foreach (var raw in toRemove)
                {
                    // Removing a key that is not in these dictionaries does nothing, so codes
                    // without tracked counts are fine.
                    _pressedControllerCanonicalRefCounts.Remove(raw);
                    _pressedControllerLastSeenTick.Remove(raw);
                }
            }
        }

        /// <summary>
        /// Extrai o número do dispositivo do WinMM nativo (só aceita valores maiores que 0).
        /// Ex.: "J1:B1" -> 1 | "J2:AXIS:1" -> 2
        /// </summary>
        private static bool TryGetWinMMJoyId(string winmmCode, out int joyId)
        {
            // Example: "J12:AXIS:1" has its colon at index 3, so characters 1 to 2 ("12") give 12.
            // "J:B1" fails the colon check, "Jx:B1" fails to parse, and "J0:B1" parses but fails
            // the > 0 rule.
            joyId = 0;
            if (string.IsNullOrWhiteSpace(winmmCode)) return false;
            if (!winmmCode.StartsWith("J", StringComparison.OrdinalIgnoreCase)) return false;

            int colon = winmmCode.IndexOf(':');
            if (colon <= 1) return false;

            if (!int.TryParse(winmmCode.Substring(1, colon - 1), out joyId)) return false;
            return joyId > 0;
        }

        /// <summary>
        /// Mapeia um canônico nativo do WinMM no formato "B{n}" / "POV:{dir}"
        /// para código XInput legado, quando suportado.
        ///
        /// Ex.:
        /// J0:B1   -> A
        /// J0:POV:U -> DPadUp
        /// </summary>
        private static bool TryMapWinMMToXInput(string winmmCode, out string xInputCode)
        {
            // Reads the text after the first colon: "J1:B3" gives "B3", which maps to X, and
            // "J1:POV:UP" gives "POV:UP", which maps to DPadUp. Text with no colon, or nothing
            // after it, fails.
            xInputCode = string.Empty;
            if (string.IsNullOrWhiteSpace(winmmCode)) return false;

            int colonIndex = winmmCode.IndexOf(':');
            if (colonIndex < 0 || colonIndex + 1 >= winmmCode.Length)
            {
                return false;
            }

            string codePart = winmmCode.Substring(colonIndex + 1).Trim();

            if (codePart.StartsWith("POV:", StringComparison.OrdinalIgnoreCase))
            {
                // Full direction words become single letters first; any other direction value maps
                // to empty and returns false.
                string pov = codePart.Substring("POV:".Length).Trim().ToUpperInvariant();
                if (pov == "UP") pov = "U";
                if (pov == "RIGHT") pov = "R";
                if (pov == "DOWN") pov = "D";
                if (pov == "LEFT") pov = "L";

                xInputCode = pov switch
                {
                    "U" => "DPadUp",
                    "R" => "DPadRight",
                    "D" => "DPadDown",
                    "L" => "DPadLeft",
                    _ => string.Empty
                };

                return !string.IsNullOrEmpty(xInputCode);
            }

            // Only "B" followed by a number from 1 to 10 maps to a name; other numbers,
            // non-numeric text and other prefixes return false.
            if (codePart.StartsWith("B", StringComparison.OrdinalIgnoreCase))
            {
                if (!int.TryParse(codePart.Substring(1).Trim(), out int btn))
                {
                    return false;
                }

                xInputCode = btn switch
                {
                    1 => "A",
                    2 => "B",
                    3 => "X",
                    4 => "Y",
                    5 => "LB",
                    6 => "RB",
                    7 => "Back",
                    8 => "Start",
                    9 => "LS",
                    10 => "RS",
                    _ => string.Empty
                };

                return !string.IsNullOrEmpty(xInputCode);
            }

            return false;
        }


        /// <summary>
        /// Converte o canonical nativo do WinMM para candidatos XInput.
        ///
        /// Exemplos:
        /// J0:B1    -> A | X
        /// J0:B3    -> X | B
        /// J0:POV:U -> DPadUp | DPadUp
        /// </summary>
        private static bool TryGetWinMMXInputCandidates(string winmmCode, out string legacy, out string unified)
        {
            // Works on the whole code text rather than only the part after the first colon, and
            // fills both a legacy and a unified button name.
            legacy = string.Empty;
            unified = string.Empty;

            if (string.IsNullOrWhiteSpace(winmmCode))
            {
                return false;
            }

            // For POV codes the direction comes from the final character only, so "J1:POV:U" gives
            // DPadUp in both outputs.
            if (winmmCode.Contains(":POV", StringComparison.OrdinalIgnoreCase))
            {
                // The assignment sets both outputs to the same name, and comparing it with ""
                // makes the method return true.
                if (winmmCode.EndsWith("U", StringComparison.OrdinalIgnoreCase)) return (unified = legacy = "DPadUp") != "";
                if (winmmCode.EndsWith("D", StringComparison.OrdinalIgnoreCase)) return (unified = legacy = "DPadDown") != "";
                if (winmmCode.EndsWith("L", StringComparison.OrdinalIgnoreCase)) return (unified = legacy = "DPadLeft") != "";
                if (winmmCode.EndsWith("R", StringComparison.OrdinalIgnoreCase)) return (unified = legacy = "DPadRight") != "";
                return false;
            }

            // Trigger suffixes are checked before any button number, and L2/R2 give the same names
            // as LT/RT.
            if (winmmCode.EndsWith(":LT", StringComparison.OrdinalIgnoreCase)) return (unified = legacy = "LT") != "";
            if (winmmCode.EndsWith(":RT", StringComparison.OrdinalIgnoreCase)) return (unified = legacy = "RT") != "";
            if (winmmCode.EndsWith(":L2", StringComparison.OrdinalIgnoreCase)) return (unified = legacy = "LT") != "";
            if (winmmCode.EndsWith(":R2", StringComparison.OrdinalIgnoreCase)) return (unified = legacy = "RT") != "";

            // The number after the first ":B" is used: "J1:B12" gives 12, while text after ":B"
            // that is not a whole number fails.
            int btnMarker = winmmCode.IndexOf(":B", StringComparison.OrdinalIgnoreCase);
            if (btnMarker < 0)
            {
                return false;
            }

            if (!int.TryParse(winmmCode.Substring(btnMarker + 2), out int btn))
            {
                return false;
            }

            // Legacy numbering. Example: B7 gives Back here but LT in the unified table, so the
            // two candidates can differ.
            legacy = btn switch
            {
                1 => "A",
                2 => "B",
                3 => "X",
                4 => "Y",
                5 => "LB",
                6 => "RB",
                7 => "Back",
                8 => "Start",
                9 => "LS",
                10 => "RS",
                11 => "LT",
                12 => "RT",
                13 => "Guide",
                _ => string.Empty
            };

            // Unified numbering: B1 gives X here while the legacy table gives A; only Y, LB, RB
            // and Guide agree between the tables.
            unified = btn switch
            {
                1 => "X",
                2 => "A",
                3 => "B",
                4 => "Y",
                5 => "LB",
                6 => "RB",
                7 => "LT",
                8 => "RT",
                9 => "Back",
                10 => "Start",
                11 => "LS",
                12 => "RS",
                13 => "Guide",
                _ => string.Empty
            };

            // Both tables cover buttons 1 to 13, so any other number leaves both empty and returns
            // false.
            return !string.IsNullOrEmpty(legacy) || !string.IsNullOrEmpty(unified);
        }

        /// <summary>
        /// Removes pressed codes whose text starts with device + ":". A device of "WinMM:J1"
        /// removes "WinMM:J1:B1" but keeps "WinMM:J10:B1", because of the trailing colon.
        /// </summary>
        private void PurgePressedControllerDevice(string device)
        {
            if (string.IsNullOrWhiteSpace(device))
            {
                return;
            }

            lock (_inputStateLock)
            {
                pressedControllerCodes.RemoveWhere(raw =>
                    raw.StartsWith(device + ":", StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Mapeia um código HID nativo para um código XInput legado, quando suportado.
        ///
        /// Exemplos:
        /// HID:...:U09:1 -> A
        /// HID:...:POV:U -> DPadUp
        /// </summary>
        private static bool TryMapHidToXInput(string hidCode, out string xInputCode)
        {
            // Finds ":POV:" or ":U09:" anywhere in the code and reads everything after the marker.
            // Example: "HID:dev:U09:3" gives X. Trailing text after the number makes parsing fail.
            xInputCode = string.Empty;
            if (string.IsNullOrWhiteSpace(hidCode))
            {
                return false;
            }

            int povRef = hidCode.IndexOf(":POV:", StringComparison.OrdinalIgnoreCase);
            if (povRef >= 0)
            {
                // Direction words are shortened to U/R/D/L; any other value maps to empty and
                // returns false.
                string pov = hidCode.Substring(povRef + ":POV:".Length).Trim().ToUpperInvariant();
                if (pov == "UP") pov = "U";
                if (pov == "RIGHT") pov = "R";
                if (pov == "DOWN") pov = "D";
                if (pov == "LEFT") pov = "L";

                xInputCode = pov switch
                {
                    "U" => "DPadUp",
                    "R" => "DPadRight",
                    "D" => "DPadDown",
                    "L" => "DPadLeft",
                    _ => string.Empty
                };

                return !string.IsNullOrEmpty(xInputCode);
            }

            int usageRef = hidCode.IndexOf(":U09:", StringComparison.OrdinalIgnoreCase);
            if (usageRef >= 0)
            {
                if (!int.TryParse(hidCode.Substring(usageRef + ":U09:".Length).Trim(), out int btn))
                {
                    return false;
                }

                // Only usage numbers 1 to 10 have names; any other number returns false.
                xInputCode = btn switch
                {
                    1 => "A",
                    2 => "B",
                    3 => "X",
                    4 => "Y",
                    5 => "LB",
                    6 => "RB",
                    7 => "Back",
                    8 => "Start",
                    9 => "LS",
                    10 => "RS",
                    _ => string.Empty
                };

                return !string.IsNullOrEmpty(xInputCode);
            }

            return false;
        }



        /// <summary>
        /// Checks the controller manager's own snapshot of pressed binding texts, not this form's
        /// pressed set. It returns true when some entry parses to Device XInput with the same Code,
        /// ignoring case.
        /// </summary>
        private bool IsXInputCodeCurrentlyDown(string xInputCode)
        {
            if (string.IsNullOrWhiteSpace(xInputCode))
            {
                return false;
            }

            string normalized = xInputCode.Trim();
            bool result = false;

            try
            {
                // A null controllerManager gives a null snapshot here, which is handled the same
                // way as an empty one.
                var pressed = controllerManager?.GetCurrentPressedBindingTextsSnapshot();
                if (pressed == null || pressed.Count == 0)
                {
                    if (IsFullControllerTraceEnabled)
                    {
                        TraceControllerFlow($"IsXInputCodeCurrentlyDown code={normalized} result=false snapshot=<empty>");
                    }
                    return false;
                }

                foreach (var raw in pressed)
                {
                    if (!BrivaNix.Controllers.ControllerBinding.TryParse(raw, out var binding))
                    {
                        continue;
                    }

                    if (!binding.Device.Equals("XInput", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Leading and trailing spaces were trimmed from the requested code, so " A "
                    // matches a pressed XInput "A".
                    if (binding.Code.Equals(normalized, StringComparison.OrdinalIgnoreCase))
                    {
                        result = true;
                        break;
                    }
                }
            }
            catch
            {
            }

            // An exception during the scan is swallowed and the value found so far is kept.
            if (IsFullControllerTraceEnabled)
            {
                TraceControllerFlow($"IsXInputCodeCurrentlyDown code={normalized} result={result}");
            }
            return result;
        }

        /// <summary>
        /// Só faz shadow para inputs sem ambiguidade.
        ///
        /// Manter:
        /// - DPadUp/DPadDown/DPadLeft/DPadRight
        /// - LT/RT
        ///
        /// Não shadow em:
        /// - Start/Back
        /// - qualquer botão de face/bumper
        /// </summary>
        private static bool IsUnambiguousWinMMShadowCode(string xInputCode)
        {
            // These six codes are the ones TryGetWinMMXInputCandidates fills with the same legacy
            // and unified name. Face, bumper and menu buttons can differ between the two
            // numberings.
            if (string.IsNullOrWhiteSpace(xInputCode))
            {
                return false;
            }

            return xInputCode.Equals("DPadUp", StringComparison.OrdinalIgnoreCase)
                || xInputCode.Equals("DPadDown", StringComparison.OrdinalIgnoreCase)
                || xInputCode.Equals("DPadLeft", StringComparison.OrdinalIgnoreCase)
                || xInputCode.Equals("DPadRight", StringComparison.OrdinalIgnoreCase)
                || xInputCode.Equals("LT", StringComparison.OrdinalIgnoreCase)
                || xInputCode.Equals("RT", StringComparison.OrdinalIgnoreCase);
        }



        /// <summary>
        /// Returns true when the trimmed key contains, ignoring case, any listed marker: the 045E
        /// token in three spellings, "XINPUT", "XBOX" or "&amp;IG_"; null or blank gives false.
        /// </summary>
        private static bool IsXboxLikeStableControllerKey(string? stableKey)
        {
            if (string.IsNullOrWhiteSpace(stableKey))
            {
                return false;
            }

            string normalized = stableKey.Trim();

            if (normalized.IndexOf(":045E", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (normalized.IndexOf("VID045E", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (normalized.IndexOf("VID_045E", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (normalized.IndexOf("XINPUT", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (normalized.IndexOf("XBOX", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (normalized.IndexOf("&IG_", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            return false;
        }

        private static bool IsXboxLikeHidShadowSource(string? hidCode)
        {
            if (string.IsNullOrWhiteSpace(hidCode))
            {
                return false;
            }

            string normalized = hidCode.Trim();

            // The two spellings of this vendor/product pair are checked first, so such a code
            // returns false even though it would otherwise match the VID checks below.
            if (normalized.IndexOf("VID045E_PID028E", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (normalized.IndexOf("VID_045E&PID_028E", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (normalized.IndexOf("VID045E", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (normalized.IndexOf("VID_045E", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (normalized.IndexOf("XINPUT", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (normalized.IndexOf("XBOX", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (normalized.IndexOf("&IG_", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            return false;
        }

        /// <summary>
        /// Gathers the 21 HUD cache fields into a HudCacheSnapshot, passed by position. The
        /// argument order must stay in step with the constructor, and RestoreHudCacheSnapshot must
        /// be updated together with it.
        /// </summary>
        private HudCacheSnapshot CaptureHudCacheSnapshot()
        {
            return new HudCacheSnapshot(
                hudCacheValid,
                hudCachedBounds,
                hudCachedIdleBackColor,
                hudCachedActiveBackColor,
                hudCachedIdleTextColor,
                hudCachedActiveTextColor,
                hudCachedIdleOpacity,
                hudCachedActiveOpacity,
                hudCachedAlwaysShowLastAction,
                hudCachedAbbreviateModifiers,
                hudCachedUltraBackColor,
                hudCachedUltimateBackColor,
                hudCachedUltimateLuxuryEnabled,
                hudCachedLuxOutline,
                hudCachedLuxGlow,
                hudCachedLuxDoubleBorder,
                hudCachedLuxStrength,
                hudCachedLuxChallenger,
                hudCachedLuxuryImageEnabled,
                hudCachedLuxuryImagePath,
                hudCachedLuxuryUltimateBgOpacity);
        }

        private void RestoreHudCacheSnapshot(HudCacheSnapshot snapshot)
        {
            // Valid is written back along with the values, so restoring also restores whether the
            // cache counts as valid.
            hudCacheValid = snapshot.Valid;
            hudCachedBounds = snapshot.Bounds;
            hudCachedIdleBackColor = snapshot.IdleBackColor;
            hudCachedActiveBackColor = snapshot.ActiveBackColor;
            hudCachedIdleTextColor = snapshot.IdleTextColor;
            hudCachedActiveTextColor = snapshot.ActiveTextColor;
            hudCachedIdleOpacity = snapshot.IdleOpacity;
            hudCachedActiveOpacity = snapshot.ActiveOpacity;
            hudCachedAlwaysShowLastAction = snapshot.AlwaysShowLastAction;
            hudCachedAbbreviateModifiers = snapshot.AbbreviateModifiers;
            hudCachedUltraBackColor = snapshot.UltraBackColor;
            hudCachedUltimateBackColor = snapshot.UltimateBackColor;
            hudCachedUltimateLuxuryEnabled = snapshot.UltimateLuxuryEnabled;
            hudCachedLuxOutline = snapshot.LuxOutline;
            hudCachedLuxGlow = snapshot.LuxGlow;
            hudCachedLuxDoubleBorder = snapshot.LuxDoubleBorder;
            hudCachedLuxStrength = snapshot.LuxStrength;
            hudCachedLuxChallenger = snapshot.LuxChallenger;
            hudCachedLuxuryImageEnabled = snapshot.LuxuryImageEnabled;
            hudCachedLuxuryImagePath = snapshot.LuxuryImagePath;
            hudCachedLuxuryUltimateBgOpacity = snapshot.LuxuryUltimateBgOpacity;
        }
    }
}
