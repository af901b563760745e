/*
 * Maps chords and raw key events onto canonical "SYS:" system input switch ids and keeps the
 * runtime state for those switches. TryBuildSystemInputSwitchMatchParts collapses a chord's parts
 * into one canonical token. EnsureSystemInputSwitchRuntimeCache runs that projection over the
 * hyper/ultra trigger texts and the rows of every enabled tab, rebuilding a lock-guarded cache
 * only when its dirty flag is set. Modifier and relevance checks decide whether bare Alt/Ctrl
 * events are suppressed, and purge helpers drop keys a switch produced from capture and
 * pressed-key tracking. The pressed-state methods link each canonical id to the raw keys that fed
 * it, so a later raw release can clear every switch it belonged to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;

namespace BrivaNix {
    public partial class Form1 {
        /// <summary>
        /// Rewrites a chord's parts so every token that stands for the switch becomes one canonical
        /// token, keeping other parts in their first-seen order. It returns false, leaving
        /// matchParts empty, when the canonical id is invalid, the parts are empty, or no part maps
        /// to the switch. For example, if IsAltRuntimePart accepts "Alt" and the kana predicate
        /// accepts "Kana", then ["Alt","Kana","A"] for SYS:ALT_KANA becomes ["SYS:ALT_KANA","A"].
        /// </summary>
        private static bool TryBuildSystemInputSwitchMatchParts(string[] normalizedParts, string canonicalId, out string[] matchParts)
        {
            // Assigned before any early return so the out value is always defined, and callers
            // that ignore the result see an empty array.
            matchParts = Array.Empty<string>();
            canonicalId = NormalizeRuntimeInputPart(canonicalId);
            if (!SystemInputSwitchRouter.IsCanonicalId(canonicalId)) return false;
            // A null array is treated as empty, and an empty normalized result fails at once.
            normalizedParts = NormalizeRuntimeInputParts(normalizedParts ?? Array.Empty<string>());
            if (normalizedParts.Length == 0) return false;

            // Alt+KANA / Ctrl+KANA are chord-only canonical switches.
            // They intentionally do *not* use GetSystemInputSwitchRuntimeAliases:
            //   * ModeChange is part of the SYS:ALT_KANA chord and must count as KANA.
            //   * Other tokens are kept as they are.
            if (string.Equals(canonicalId, "SYS:ALT_KANA", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(canonicalId, "SYS:CTRL_KANA", StringComparison.OrdinalIgnoreCase))
            {
                // Both chord ids share one branch; this flag picks which modifier predicate is
                // dropped and which one must be present.
                bool wantAlt = string.Equals(canonicalId, "SYS:ALT_KANA", StringComparison.OrdinalIgnoreCase);

                // Quick predicate: either the canonical token itself, or the modifier
                // together with a kana / mode-change key.
                bool hasModifier = normalizedParts.Any(p => wantAlt ? IsAltRuntimePart(p) : IsCtrlRuntimePart(p));
                bool hasCanonical = normalizedParts.Any(p => string.Equals(p, canonicalId, StringComparison.OrdinalIgnoreCase));
                bool hasKanaLike = normalizedParts.Any(IsKanaOrModeChangeRuntimePartForAltCtrlKana);
                // Passes if the canonical token is written directly, or if both the modifier and a
                // kana-like key occur; a lone Alt or a lone Kana does not match.
                if (!hasCanonical && !(hasModifier && hasKanaLike)) return false;

                var projected = new List<string>();
                // Case-insensitive set, so repeated tokens differing only in case keep just their
                // first occurrence.
                var projSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string raw in normalizedParts)
                {
                    // Each part is normalized again, and any that normalizes to empty is dropped
                    // instead of becoming an empty slot.
                    string part = NormalizeRuntimeInputPart(raw);
                    if (part.Length == 0) continue;

                    // The modifier belonging to the chord is represented by the canonical token.
                    if (wantAlt && IsAltRuntimePart(part)) continue;
                    // Unlike the alias branch, the chord's own modifier is dropped entirely,
                    // because the canonical token already stands for it.
                    if (!wantAlt && IsCtrlRuntimePart(part)) continue;

                    // Raw kana / ModeChange tokens are collapsed into one canonical slot
                    // so the chord has a single mode key.
                    if (string.Equals(part, canonicalId, StringComparison.OrdinalIgnoreCase) ||
                        IsKanaOrModeChangeRuntimePartForAltCtrlKana(part))
                    {
                        // Only the first canonical or kana-like part inserts the canonical id, at
                        // that part's position; later ones are absorbed by the seen set.
                        if (projSeen.Add(canonicalId)) projected.Add(canonicalId);
                        continue;
                    }
                    if (projSeen.Add(part)) projected.Add(part);
                }

                // Fails when no part was collapsed into the canonical slot.
                if (!projected.Contains(canonicalId, StringComparer.OrdinalIgnoreCase)) return false;
                matchParts = projected.ToArray();
                return true;
            }

            // Other switches use the alias set: a part found there is replaced by the canonical
            // id, while modifiers and all other parts pass through unchanged.
            var aliases = GetSystemInputSwitchRuntimeAliases(canonicalId);
            var match = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string raw in normalizedParts)
            {
                string part = NormalizeRuntimeInputPart(raw);
                if (part.Length == 0) continue;
                if (aliases.Contains(part))
                {
                    part = canonicalId;
                }

                // Deduplication means several different aliases in one chord still yield a single
                // canonical entry.
                if (seen.Add(part)) match.Add(part);
            }

            // Fails when no part matched the switch or its aliases, so matchParts stays empty.
            if (!match.Contains(canonicalId, StringComparer.OrdinalIgnoreCase)) return false;
            matchParts = match.ToArray();
            return true;
        }

        /// <summary>
        /// Fallback wrapper: when the parts cannot be projected onto the switch, the normalized
        /// input comes back instead of an empty array, so callers always get usable parts.
        /// </summary>
        private static string[] ReplaceSystemInputSwitchAliasesForMatch(string[] parts, string canonicalId)
        {
            var normalized = NormalizeRuntimeInputParts(parts ?? Array.Empty<string>());
            if (!TryBuildSystemInputSwitchMatchParts(normalized, canonicalId, out var match)) return normalized;
            return match;
        }

        /// <summary>
        /// Rebuilds the registered-id set and the candidate buckets, keyed by mode and canonical
        /// id, from the current trigger texts and tab configurations. The work is done under
        /// _systemInputSwitchRuntimeCacheLock, so readers that take the same lock see either the
        /// previous cache or a finished rebuild.
        /// </summary>
        private void EnsureSystemInputSwitchRuntimeCache()
        {
            // Registers only ids that still pass the canonical check after normalization.
            void addRegistered(string canonicalId)
            {
                canonicalId = NormalizeRuntimeInputPart(canonicalId);
                if (SystemInputSwitchRouter.IsCanonicalId(canonicalId)) _systemInputSwitchRuntimeRegisteredIds.Add(canonicalId);
            }

            // Every candidate also registers its id, so the registered set covers both layer
            // triggers and mapped rows.
            void addCandidate(SystemInputSwitchRuntimeCandidate candidate)
            {
                if (candidate == null) return;
                string canonicalId = NormalizeRuntimeInputPart(candidate.CanonicalId);
                if (!SystemInputSwitchRouter.IsCanonicalId(canonicalId)) return;
                addRegistered(canonicalId);
                // Candidates for the same mode and switch share a bucket; a missing or null bucket
                // is replaced by a new list.
                string key = SystemInputSwitchRuntimeCacheKey(candidate.Mode, canonicalId);
                if (!_systemInputSwitchRuntimeCandidatesByModeAndCanonical.TryGetValue(key, out var bucket) || bucket == null)
                {
                    bucket = new List<SystemInputSwitchRuntimeCandidate>();
                    _systemInputSwitchRuntimeCandidatesByModeAndCanonical[key] = bucket;
                }
                bucket.Add(candidate);
            }

            lock (_systemInputSwitchRuntimeCacheLock)
            {
                // A clean cache returns at once. The flag is cleared only at the end, so an
                // exception during the rebuild leaves it dirty and the next call rebuilds again.
                if (!_systemInputSwitchRuntimeCacheDirty) return;
                _systemInputSwitchRuntimeRegisteredIds.Clear();
                _systemInputSwitchRuntimeCandidatesByModeAndCanonical.Clear();

                foreach (string canonicalId in KnownSystemInputSwitchCanonicalIds())
                {
                    // A layer trigger text that projects onto a switch registers the id but
                    // creates no candidate, since it belongs to no tab row.
                    if (!string.IsNullOrWhiteSpace(hyperPhysicalTriggerText) && TryBuildSystemInputSwitchMatchParts(SplitChordParts(hyperPhysicalTriggerText), canonicalId, out _)) addRegistered(canonicalId);
                    if (!string.IsNullOrWhiteSpace(ultraPhysicalTriggerText) && TryBuildSystemInputSwitchMatchParts(SplitChordParts(ultraPhysicalTriggerText), canonicalId, out _)) addRegistered(canonicalId);
                }

                // All four modes are scanned regardless of the current execution mode.
                foreach (UiMode mode in new[] { UiMode.Normal, UiMode.Hyper, UiMode.Ultra, UiMode.Ultimate })
                {
                    int tabCount = GetTabCountForMode(mode);
                    for (int tabIndex = 0; tabIndex < tabCount; tabIndex++)
                    {
                        if (!IsTabEnabledForMode(mode, tabIndex)) continue;
                        var currentConfig = GetTabConfigArray(mode, tabIndex);
                        if (currentConfig == null) continue;
                        // Only the first 12 rows of a tab are cached; shorter arrays are scanned
                        // to their length.
                        int limit = Math.Min(12, currentConfig.Length);
                        for (int rowIndex = 0; rowIndex < limit; rowIndex++)
                        {
                            var setting = currentConfig[rowIndex]?.Upper;
                            // Only the upper setting of a row counts, and only when it is in
                            // KeyInput mode.
                            if (setting == null || setting.Mode != KeyMode.KeyInput) continue;
                            var keyParts = SplitChordParts(setting.KeyText ?? string.Empty);
                            if (keyParts.Length == 0) continue;
                            var normalized = NormalizeRuntimeInputParts(keyParts);
                            if (normalized.Length == 0) continue;
                            // One row can produce candidates for several switches if its parts
                            // project onto more than one canonical id.
                            foreach (string canonicalId in KnownSystemInputSwitchCanonicalIds())
                            {
                                if (!TryBuildSystemInputSwitchMatchParts(normalized, canonicalId, out var match)) continue;
                                // MatchedInputId joins the projected parts with "+", e.g.
                                // ["SYS:ALT_KANA","A"] gives "SYS:ALT_KANA+A".
                                addCandidate(new SystemInputSwitchRuntimeCandidate
                                {
                                    Mode = mode,
                                    CanonicalId = NormalizeRuntimeInputPart(canonicalId),
                                    TabIndex = tabIndex,
                                    RowIndex = rowIndex,
                                    MatchedInputId = string.Join("+", match),
                                    MatchParts = match
                                });
                            }
                        }
                    }
                }

                _systemInputSwitchRuntimeCacheDirty = false;
            }
        }

        /// <summary>
        /// Normalizes and validates first, so invalid ids never trigger a rebuild. It then brings
        /// the cache up to date and reads the set under the same lock the rebuild uses.
        /// </summary>
        private bool IsSystemInputSwitchRegisteredForRuntime(string canonicalId)
        {
            canonicalId = NormalizeRuntimeInputPart(canonicalId);
            if (!SystemInputSwitchRouter.IsCanonicalId(canonicalId)) return false;
            EnsureSystemInputSwitchRuntimeCache();
            lock (_systemInputSwitchRuntimeCacheLock)
            {
                return _systemInputSwitchRuntimeRegisteredIds.Contains(canonicalId);
            }
        }

        /// <summary>
        /// A capture counts as active when any of the three capture targets is set.
        /// </summary>
        private bool IsSystemInputSwitchCaptureActive()
        {
            return activeKeyCapture != null || activeHyperPhysicalCapture != null || activeUltraPhysicalCapture != null;
        }

        /// <summary>
        /// Tests the normalized key against the Ctrl, Shift, Alt and Windows key codes, including
        /// the Keys.Alt modifier value.
        /// </summary>
        private static bool IsBareModifierKey(Keys key)
        {
            key = NormalizeRuntimeKeyboardKey(key);
            return key == Keys.ControlKey ||
                   key == Keys.LControlKey ||
                   key == Keys.RControlKey ||
                   key == Keys.ShiftKey ||
                   key == Keys.LShiftKey ||
                   key == Keys.RShiftKey ||
                   key == Keys.Alt ||
                   key == Keys.Menu ||
                   key == Keys.LMenu ||
                   key == Keys.RMenu ||
                   key == Keys.LWin ||
                   key == Keys.RWin;
        }

        private static bool IsAltModifierKey(Keys key)
        {
            key = NormalizeRuntimeKeyboardKey(key);
            return key == Keys.Alt ||
                   key == Keys.Menu ||
                   key == Keys.LMenu ||
                   key == Keys.RMenu;
        }

        private static bool IsCtrlModifierKey(Keys key)
        {
            key = NormalizeRuntimeKeyboardKey(key);
            return key == Keys.ControlKey ||
                   key == Keys.LControlKey ||
                   key == Keys.RControlKey;
        }

        private static bool IsShiftModifierKey(Keys key)
        {
            key = NormalizeRuntimeKeyboardKey(key);
            return key == Keys.ShiftKey ||
                   key == Keys.LShiftKey ||
                   key == Keys.RShiftKey;
        }

        /// <summary>
        /// Compares the whole text as a single part, with no chord splitting: it matches when it
        /// equals the canonical id case-insensitively or appears in the switch's alias set. Null or
        /// whitespace text never matches.
        /// </summary>
        private bool SystemSwitchTextMatchesCanonical(string rawText, string canonicalId)
        {
            canonicalId = NormalizeRuntimeInputPart(canonicalId);
            if (!SystemInputSwitchRouter.IsCanonicalId(canonicalId)) return false;
            string text = NormalizeRuntimeInputPart(rawText);
            if (string.IsNullOrWhiteSpace(text)) return false;
            if (string.Equals(text, canonicalId, StringComparison.OrdinalIgnoreCase)) return true;
            var aliases = GetSystemInputSwitchRuntimeAliases(canonicalId);
            return aliases.Contains(text);
        }

        /// <summary>
        /// Scans every row of each enabled tab for the mode, with no 12-row cap, splits each
        /// KeyInput upper setting into parts and returns true on the first part that names the
        /// switch. Any exception during the scan is swallowed and reported as false.
        /// </summary>
        private bool HasSystemInputSwitchMappingForMode(UiMode mode, string canonicalId)
        {
            canonicalId = NormalizeRuntimeInputPart(canonicalId);
            if (!SystemInputSwitchRouter.IsCanonicalId(canonicalId)) return false;

            try
            {
                int tabCount = GetTabCountForMode(mode);
                for (int tabIndex = 0; tabIndex < tabCount; tabIndex++)
                {
                    if (!IsTabEnabledForMode(mode, tabIndex)) continue;
                    var currentConfig = GetTabConfigArray(mode, tabIndex);
                    if (currentConfig == null) continue;

                    for (int rowIndex = 0; rowIndex < currentConfig.Length; rowIndex++)
                    {
                        var setting = currentConfig[rowIndex]?.Upper;
                        if (setting == null || setting.Mode != KeyMode.KeyInput) continue;
                        foreach (string part in SplitChordParts(setting.KeyText ?? string.Empty))
                        {
                            if (SystemSwitchTextMatchesCanonical(part, canonicalId)) return true;
                        }
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Computed on every call rather than read from the cache: a switch is relevant if either
        /// layer trigger names it or a row in the current execution mode maps it.
        /// </summary>
        private bool IsSystemInputSwitchRelevantForRuntime(string canonicalId)
        {
            canonicalId = NormalizeRuntimeInputPart(canonicalId);
            if (!SystemInputSwitchRouter.IsCanonicalId(canonicalId)) return false;
            if (SystemSwitchTextMatchesCanonical(hyperPhysicalTriggerText, canonicalId)) return true;
            if (SystemSwitchTextMatchesCanonical(ultraPhysicalTriggerText, canonicalId)) return true;
            return HasSystemInputSwitchMappingForMode(GetExecutionMode(), canonicalId);
        }

        /// <summary>
        /// Checks run in order: non-modifiers are never suppressed; any modifier is suppressed
        /// during a capture; Alt depends on SYS:ALT_KANA being relevant and Ctrl on SYS:CTRL_KANA.
        /// </summary>
        private bool ShouldSuppressBareModifierForSystemInputSwitch(Keys keyCode)
        {
            if (!IsBareModifierKey(keyCode)) return false;

            // While a key capture is active, bare modifiers are always suppressed.
            if (IsSystemInputSwitchCaptureActive()) return true;

            // When an Alt+KANA / Ctrl+KANA switch is in use, suppress the bare Alt/Ctrl
            // events so the canonical switch carries the chord.
            if (IsAltModifierKey(keyCode)) return IsSystemInputSwitchRelevantForRuntime("SYS:ALT_KANA");
            // Shift and Windows keys reach here only as non-Ctrl keys, so outside a capture they
            // are never suppressed.
            return IsCtrlModifierKey(keyCode) && IsSystemInputSwitchRelevantForRuntime("SYS:CTRL_KANA");
        }

        private void TrackModifierForActiveChordCapture(Keys keyCode)
        {
            keyCode = NormalizeRuntimeKeyboardKey(keyCode);
            // Bare modifiers can be suppressed before they reach the regular key handlers
            // (see ShouldSuppressBareModifierForSystemInputSwitch), so while a chord capture
            // is active they are recorded here from the hook path.
            if (activeKeyCapture == null || keyCode == Keys.None) return;
            // Single-key captures ignore modifiers here; only captures that allow keyboard or
            // controller chords record them.
            if (!activeKeyCaptureAllowChord && !activeKeyCaptureAllowControllerChord) return;

            // The key goes into both the held set and the all-keys set, so the chord text keeps it
            // even after it is released.
            keyCaptureKeysDown.Add(keyCode);
            keyCaptureKeysAll.Add(keyCode);
            string captured = BuildCapturedMixedChordText();
            if (string.IsNullOrWhiteSpace(captured)) return;
            // A failure updating the capture control is ignored, so the key stays recorded.
            try { activeKeyCapture.Text = FormatKeyCaptureDisplay(captured); } catch { }
        }

        /// <summary>
        /// Removes from the capture key sets the keys that a recognized switch produced, so the
        /// captured chord shows the canonical switch rather than its raw side-effect keys. The raw
        /// event is optional; without it only the fixed per-switch key groups are removed.
        /// </summary>
        private void PurgeSystemInputSwitchCaptureHelpers(string canonicalId, SystemInputSwitchRawEvent raw = null)
        {
            void remove(Keys key)
            {
                key = NormalizeRuntimeKeyboardKey(key);
                if (key == Keys.None) return;
                keyCaptureKeysDown.Remove(key);
                keyCaptureKeysAll.Remove(key);
            }

            canonicalId = NormalizeRuntimeInputPart(canonicalId);
            if (!SystemInputSwitchRouter.IsCanonicalId(canonicalId)) return;

            if (raw != null)
            {
                remove(raw.KeyCode);
                foreach (Keys key in raw.RawPressedKeys ?? Array.Empty<Keys>()) remove(key);
            }

            // The chord switches also drop every variant of their modifier, matching the
            // projection that folds the modifier into the canonical token.
            if (string.Equals(canonicalId, "SYS:ALT_KANA", StringComparison.OrdinalIgnoreCase))
            {
                remove(Keys.Menu);
                remove(Keys.LMenu);
                remove(Keys.RMenu);
            }
            else if (string.Equals(canonicalId, "SYS:CTRL_KANA", StringComparison.OrdinalIgnoreCase))
            {
                remove(Keys.ControlKey);
                remove(Keys.LControlKey);
                remove(Keys.RControlKey);
            }

            // Both Japanese switches clear Caps Lock, Oem3, the digit keys D0 through D9 and the
            // virtual key codes 242 through 246.
            if (string.Equals(canonicalId, "SYS:JP_CAPS_EISU", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(canonicalId, "SYS:JP_HANKAKU_ZENKAKU", StringComparison.OrdinalIgnoreCase))
            {
                remove(Keys.Capital);
                remove(Keys.Oem3);
                for (int n = (int)Keys.D0; n <= (int)Keys.D9; n++) remove((Keys)n);
                for (int n = 242; n <= 246; n++) remove((Keys)n);
            }

            // These IME switches clear OemBackslash and the same 242 to 246 range.
            if (string.Equals(canonicalId, "SYS:IME_MODECHANGE", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(canonicalId, "SYS:CN_IME_TOGGLE", StringComparison.OrdinalIgnoreCase))
            {
                remove(Keys.OemBackslash);
                for (int n = 242; n <= 246; n++) remove((Keys)n);
            }
        }

        /// <summary>
        /// Does not take _systemInputSwitchRuntimeCacheLock. Returns whether the pressed set
        /// actually changed: adding an id already present, or removing one that is absent, returns
        /// false.
        /// </summary>
        private bool SetSystemInputSwitchEffective_NoLock(string canonicalId, bool effective)
        {
            canonicalId = NormalizeRuntimeInputPart(canonicalId);
            if (!SystemInputSwitchRouter.IsCanonicalId(canonicalId)) return false;
            if (effective) return pressedSystemInputSwitchCodes.Add(canonicalId);
            return pressedSystemInputSwitchCodes.Remove(canonicalId);
        }

        /// <summary>
        /// The hyper trigger is tested before the ultra trigger, so if both texts name the same
        /// switch only the hyper layer goes down. The pressed state, the decorators and the mapping
        /// reconciliation are updated in that order, and true tells the caller the switch was
        /// consumed as a layer trigger.
        /// </summary>
        private bool TryHandleSystemInputSwitchLayerTriggerDown(string canonicalId)
        {
            canonicalId = NormalizeRuntimeInputPart(canonicalId);
            if (!SystemInputSwitchRouter.IsCanonicalId(canonicalId)) return false;

            if (SystemSwitchTextMatchesCanonical(hyperPhysicalTriggerText, canonicalId))
            {
                hyperPhysicalDown = true;
                UpdateHyperPressedState();
                UpdateLayerDecoratorsRuntime();
                ReconcileRuntimeMappingsAfterLayerStateChange();
                return true;
            }

            if (SystemSwitchTextMatchesCanonical(ultraPhysicalTriggerText, canonicalId))
            {
                ultraPhysicalDown = true;
                UpdateUltraPressedState();
                UpdateLayerDecoratorsRuntime();
                ReconcileRuntimeMappingsAfterLayerStateChange();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Mirror of the down handler with the same hyper-first precedence, so a switch that
        /// pressed the hyper layer also releases it.
        /// </summary>
        private bool TryHandleSystemInputSwitchLayerTriggerUp(string canonicalId)
        {
            canonicalId = NormalizeRuntimeInputPart(canonicalId);
            if (!SystemInputSwitchRouter.IsCanonicalId(canonicalId)) return false;

            if (SystemSwitchTextMatchesCanonical(hyperPhysicalTriggerText, canonicalId))
            {
                hyperPhysicalDown = false;
                UpdateHyperPressedState();
                UpdateLayerDecoratorsRuntime();
                ReconcileRuntimeMappingsAfterLayerStateChange();
                return true;
            }

            if (SystemSwitchTextMatchesCanonical(ultraPhysicalTriggerText, canonicalId))
            {
                ultraPhysicalDown = false;
                UpdateUltraPressedState();
                UpdateLayerDecoratorsRuntime();
                ReconcileRuntimeMappingsAfterLayerStateChange();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Invalid and duplicate ids are filtered out first; an empty result returns before any
        /// controller reconciliation runs.
        /// </summary>
        private void ReleaseSystemInputSwitchOutputs(IEnumerable<string> canonicalIds)
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in canonicalIds ?? Array.Empty<string>())
            {
                string id = NormalizeRuntimeInputPart(raw);
                if (SystemInputSwitchRouter.IsCanonicalId(id)) ids.Add(id);
            }
            if (ids.Count == 0) return;

            foreach (string id in ids)
            {
                // Each step has its own try, so a failure ending turbo does not skip ending the
                // hold or releasing a layer trigger.
                try { EndControllerTurbo(id); } catch { }
                try { EndControllerOutputHold(id); } catch { }
                try { TryHandleSystemInputSwitchLayerTriggerUp(id); } catch { }
            }

            // Reconciliation runs once after all ids are released rather than once per id.
            StopControllerMappingsNotMatchingCurrentPressed(null);
            ReactivateControllerMappingsFromCurrentPressed();
            ClearRuntimeMappingDisplayWhenNoInputs();
        }

        /// <summary>
        /// A known route is returned unchanged and non-switch routes give null. An unknown route
        /// outside a capture is only logged. During a capture the user may name it in a dialog; an
        /// accepted name is registered with the router under that signature and returned as a new
        /// known route.
        /// </summary>
        private SystemInputSwitchRoute? TryResolveProbeSystemInputSwitchRoute(SystemInputSwitchRoute route)
        {
            if (route == null || !route.IsSystemInputSwitch) return null;
            if (route.IsKnown) return route;

            if (!IsSystemInputSwitchCaptureActive())
            {
                try { AppLogger.Info("[SYS_SWITCH_PROBE] normal-log-only signature=" + route.RawSignature + " suggested=" + route.CanonicalId); } catch { }
                return null;
            }

            try
            {
                // The using declaration disposes the dialog on every exit path, including the
                // early returns.
                using var dialog = new BrivaNix.UI.Dialogs.SystemInputSwitchRegistrationDialog(route.CanonicalId, route.RawSignature);
                if (dialog.ShowDialog(this) != DialogResult.OK) return null;

                string canonicalId = NormalizeRuntimeInputPart(dialog.CanonicalId);
                // A name that fails the canonical check shows a warning and nothing is registered.
                if (!SystemInputSwitchRouter.IsCanonicalId(canonicalId))
                {
                    MessageBox.Show(this, "The name must start with SYS: .", "Invalid system input switch name", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }

                // Register and return as a normal known switch for the current key-capture operation.
                _systemInputSwitchRouter.RegisterSignature(route.RawSignature, canonicalId, canonicalId);
                try { AppLogger.Info($"[SYS_SWITCH_REGISTER] signature={route.RawSignature} canonical={canonicalId} path={SystemInputSwitchRouter.MapPath}"); } catch { }
                return new SystemInputSwitchRoute
                {
                    IsSystemInputSwitch = true,
                    IsKnown = true,
                    IsProbeCandidate = false,
                    CanonicalId = canonicalId,
                    DisplayName = canonicalId,
                    Reason = "UserRegisteredFromCapture",
                    RawSignature = route.RawSignature
                };
            }
            catch (Exception ex)
            {
                // Any failure while showing the dialog or registering is logged and treated as not
                // resolved.
                try { AppLogger.Info("[SYS_SWITCH_REGISTER_ERROR] " + ex.GetType().Name + ":" + ex.Message); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Clears keys a routed switch left behind from pressed-key tracking, capture sets and raw
        /// associations. It reads raw.KeyCode without a null check, so callers must pass the raw
        /// event, and it returns true only when pressedKeys itself lost a key.
        /// </summary>
        private bool PurgeRoutedSystemSwitchGhostKeys_NoLock(SystemInputSwitchRoute route, SystemInputSwitchRawEvent raw)
        {
            if (route == null || string.IsNullOrWhiteSpace(route.CanonicalId)) return false;
            bool changed = false;

            void forgetRawAssociation(Keys key)
            {
                key = NormalizeRuntimeKeyboardKey(key);
                if (key == Keys.None) return;
                // The key is dropped from every switch's raw set, so its later release no longer
                // clears any switch through the raw-key lookup.
                foreach (var set in _systemInputSwitchRawKeysByCanonical.Values)
                {
                    try { set?.Remove(key); } catch { }
                }
            }

            void remove(Keys key)
            {
                key = NormalizeRuntimeKeyboardKey(key);
                if (key == Keys.None) return;
                if (pressedKeys.Remove(key)) changed = true;
                rawPressedKeys.Remove(key);
                _pressedKeyLastSeenTick.Remove(key);
                _pressedKeyLastHookDownTick.Remove(key);
                keyCaptureKeysDown.Remove(key);
                keyCaptureKeysAll.Remove(key);

                // Keep only the swallowed intermediate key temporarily after a
                // routed system switch. The following real Alt/Ctrl/IME release must
                // remain available if precise up-attribution cannot resolve it, but
                // the stale pressedKeys entry must not be permanent.
                _recentSystemInputSwitchLocalBypassUntilTick[key] = Environment.TickCount + SystemInputSwitchLocalBypassMs;
                // Without this, a swallowed key would stay linked to its switch and release it on
                // an unrelated key-up.
                forgetRawAssociation(key);
            }

            string canonical = NormalizeRuntimeInputPart(route.CanonicalId);
            remove(raw.KeyCode);

            if (string.Equals(canonical, "SYS:JP_CAPS_EISU", StringComparison.OrdinalIgnoreCase))
            {
                remove(Keys.Capital);
                remove(Keys.Oem3);
                for (int n = (int)Keys.D0; n <= (int)Keys.D9; n++) remove((Keys)n);
                for (int n = 242; n <= 246; n++) remove((Keys)n);
            }
            else if (string.Equals(canonical, "SYS:JP_HANKAKU_ZENKAKU", StringComparison.OrdinalIgnoreCase))
            {
                remove(Keys.Oem3);
                if (RawEventContainsOem3DigitGhostPair(raw))
                {
                    for (int n = (int)Keys.D0; n <= (int)Keys.D9; n++) remove((Keys)n);
                }
            }
            else if (string.Equals(canonical, "SYS:ALT_KANA", StringComparison.OrdinalIgnoreCase))
            {
                remove(Keys.Menu);
                remove(Keys.LMenu);
                remove(Keys.RMenu);
            }
            else if (string.Equals(canonical, "SYS:CTRL_KANA", StringComparison.OrdinalIgnoreCase))
            {
                remove(Keys.ControlKey);
                remove(Keys.LControlKey);
                remove(Keys.RControlKey);
            }

            // The backslash and code 246 ghosts are cleared only when
            // ShouldPurgeImeBackslashGhostForRoute agrees for this route and event.
            if (ShouldPurgeImeBackslashGhostForRoute(route, raw))
            {
                remove(Keys.OemBackslash);
                remove((Keys)246);
            }

            return changed;
        }

        /// <summary>
        /// The id always goes into the display set but enters the pressed set only when effective.
        /// Its last-seen tick is refreshed, and the event's key code and every raw pressed key are
        /// linked to it, so a later release of any of them can clear it. raw is read without a null
        /// check.
        /// </summary>
        private void AddSystemInputSwitchPressedState_NoLock(string canonicalId, SystemInputSwitchRawEvent raw, bool effective)
        {
            canonicalId = NormalizeRuntimeInputPart(canonicalId);
            if (!SystemInputSwitchRouter.IsCanonicalId(canonicalId)) return;
            displaySystemInputSwitchCodes.Add(canonicalId);
            if (effective) pressedSystemInputSwitchCodes.Add(canonicalId);
            _systemInputSwitchLastSeenTick[canonicalId] = Environment.TickCount;

            // The raw key set is created on first use and replaced if null.
            if (!_systemInputSwitchRawKeysByCanonical.TryGetValue(canonicalId, out var rawKeys) || rawKeys == null)
            {
                rawKeys = new HashSet<Keys>();
                _systemInputSwitchRawKeysByCanonical[canonicalId] = rawKeys;
            }

            void add(Keys key)
            {
                key = NormalizeRuntimeKeyboardKey(key);
                if (key != Keys.None) rawKeys.Add(key);
            }
            add(raw.KeyCode);
            foreach (Keys key in raw.RawPressedKeys ?? Array.Empty<Keys>()) add(key);
        }

        /// <summary>
        /// Convenience overload that drops whether the switch was effective.
        /// </summary>
        private bool RemoveSystemInputSwitchPressedState_NoLock(string canonicalId, Keys rawKey)
        {
            return RemoveSystemInputSwitchPressedState_NoLock(canonicalId, rawKey, out _);
        }

        /// <summary>
        /// wasEffective is true only when the id was in the pressed set. The id's last-seen tick
        /// and its whole raw key association are removed whatever rawKey is, and the result is true
        /// if either the display or the pressed set changed.
        /// </summary>
        private bool RemoveSystemInputSwitchPressedState_NoLock(string canonicalId, Keys rawKey, out bool wasEffective)
        {
            wasEffective = false;
            canonicalId = NormalizeRuntimeInputPart(canonicalId);
            if (!SystemInputSwitchRouter.IsCanonicalId(canonicalId)) return false;
            bool changed = false;
            rawKey = NormalizeRuntimeKeyboardKey(rawKey);
            if (_systemInputSwitchRawKeysByCanonical.TryGetValue(canonicalId, out var rawKeys) && rawKeys != null && rawKey != Keys.None)
            {
                rawKeys.Remove(rawKey);
            }
            if (displaySystemInputSwitchCodes.Remove(canonicalId)) changed = true;
            if (pressedSystemInputSwitchCodes.Remove(canonicalId)) { changed = true; wasEffective = true; }
            _systemInputSwitchLastSeenTick.Remove(canonicalId);
            _systemInputSwitchRawKeysByCanonical.Remove(canonicalId);
            return changed;
        }

        private bool RemoveSystemInputSwitchPressedStateForRawKey_NoLock(Keys rawKey)
        {
            return RemoveSystemInputSwitchPressedStateForRawKey_NoLock(rawKey, out _);
        }

        /// <summary>
        /// Any id reported as effective by the core makes wasEffective true.
        /// </summary>
        private bool RemoveSystemInputSwitchPressedStateForRawKey_NoLock(Keys rawKey, out bool wasEffective)
        {
            var list = new List<string>();
            bool changed = RemoveSystemInputSwitchPressedStateForRawKeyCore_NoLock(rawKey, list);
            wasEffective = list.Count > 0;
            return changed;
        }

        /// <summary>
        /// Also hands back the ids that were effective, so callers can release their outputs.
        /// </summary>
        private bool RemoveSystemInputSwitchPressedStateForRawKey_NoLock(Keys rawKey, out bool wasEffective, out string[] effectiveCanonicalIds)
        {
            var list = new List<string>();
            bool changed = RemoveSystemInputSwitchPressedStateForRawKeyCore_NoLock(rawKey, list);
            wasEffective = list.Count > 0;
            effectiveCanonicalIds = list.ToArray();
            return changed;
        }

        /// <summary>
        /// Clears every switch linked to the raw key. Ids are collected into a separate list first
        /// because removing dictionary entries while enumerating it throws. For example, if Menu is
        /// linked to two switches and only one is in the pressed set, both are cleared but only
        /// that one is reported as effective.
        /// </summary>
        private bool RemoveSystemInputSwitchPressedStateForRawKeyCore_NoLock(Keys rawKey, List<string> effectiveCanonicalIds)
        {
            // The caller's list is cleared first, so it never carries ids from an earlier call,
            // even when the key is None.
            effectiveCanonicalIds.Clear();

            rawKey = NormalizeRuntimeKeyboardKey(rawKey);
            if (rawKey == Keys.None) return false;
            bool changed = false;
            var matches = new List<string>();
            foreach (var kv in _systemInputSwitchRawKeysByCanonical)
            {
                if (kv.Value != null && kv.Value.Contains(rawKey)) matches.Add(kv.Key);
            }
            foreach (var id in matches)
            {
                if (displaySystemInputSwitchCodes.Remove(id)) changed = true;
                if (pressedSystemInputSwitchCodes.Remove(id))
                {
                    changed = true;
                    effectiveCanonicalIds.Add(id);
                }
                _systemInputSwitchLastSeenTick.Remove(id);
                _systemInputSwitchRawKeysByCanonical.Remove(id);
            }
            return changed;
        }
    }
}
