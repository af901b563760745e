/*
 * Builds the HUD text that lists pressed inputs, and handles keys that trigger system input
 * switches such as IME and kana toggles. ResolveUsRuntimeHudTextForMode copies the pressed key and
 * controller sets under _inputStateLock, works out the mapped text, and in passthrough mode
 * appends any other inputs that are held. When a switch route fires,
 * MarkSystemInputSwitchLocalBypass_NoLock writes timed deadlines for the keys involved and takes
 * no lock itself. The two TryConsume methods read those deadlines under _inputStateLock on key
 * down and key up, and purge a matching key from every pressed-state collection.
 * GetSystemInputSwitchRuntimeAliases and the cache helpers map each canonical SYS: id to key names
 * and keep per-mode lookup state under a separate lock.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using BrivaNix.AppSettings;

namespace BrivaNix
{
    public partial class Form1
    {
        /// <summary>
        /// Returns the HUD text for the current mapping. If ShowAllPressedStatesOnHud is off, the
        /// trimmed mapped text comes back unchanged. Otherwise a held lone modifier may replace or
        /// merge into the mapped text, and the result goes through ResolveUsRuntimeHudText. In
        /// passthrough mode, unconsumed controller parts come first, then the mapped text, then
        /// keyboard parts. Example: mapped "A", a held controller code that formats to "LB", and
        /// held keys Q and LShiftKey (Q formatting to "Q") give "LB+A+Q+SHIFT".
        /// </summary>
        private string ResolveUsRuntimeHudTextForMode(
            UiMode mode,
            string mappedText,
            IEnumerable<string>? consumedControllerInputs = null,
            IEnumerable<Keys>? consumedKeys = null,
            MappingSetting? mappedSetting = null)
        {
            // Any exception inside falls through to the catch at the end, which returns
            // ResolveUsRuntimeHudText of the raw mappedText.
            try
            {
                // A null mappedText becomes an empty string, so the rest of the method never has
                // to check for null.
                string mapped = (mappedText ?? string.Empty).Trim();

                // This early return skips ResolveUsRuntimeHudText, so the text here is only
                // trimmed.
                if (mainSettings == null || !mainSettings.ShowAllPressedStatesOnHud)
                    return mapped;

                List<string> unmappedParts = new List<string>();
                List<string> keyboardParts = new List<string>();
                // One case-insensitive set removes duplicates across mapped parts, controller text
                // and keyboard text. For example, a mapped "ctrl" stops a second "CTRL" from being
                // appended.
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                Keys[] snapshotKeys;
                string[] snapshotControllers;
                string[] snapshotSystemInputSwitches;
                // The shared collections are copied into arrays while the lock is held, so the
                // formatting below never reads them while other code under the same lock changes
                // them.
                lock (_inputStateLock)
                {
                    snapshotKeys = new Keys[pressedKeys.Count];
                    pressedKeys.CopyTo(snapshotKeys);

                    snapshotControllers = new string[pressedControllerCodes.Count];
                    pressedControllerCodes.CopyTo(snapshotControllers);

                    // Joins the pressed and display-only switch codes. Codes that differ only in
                    // case become one entry.
                    HashSet<string> hudSystemInputSwitchCodes = new HashSet<string>(
                        pressedSystemInputSwitchCodes,
                        StringComparer.OrdinalIgnoreCase);

                    foreach (string displayCode in displaySystemInputSwitchCodes)
                        hudSystemInputSwitchCodes.Add(displayCode);

                    snapshotSystemInputSwitches = hudSystemInputSwitchCodes.ToArray();
                }

                // Sorting gives a stable HUD order that does not depend on how the sets happen to
                // iterate. If sorting throws, the error is ignored and the snapshot order stays.
                try
                {
                    if (snapshotControllers.Length > 1)
                    {
                        Array.Sort(snapshotControllers, StringComparer.OrdinalIgnoreCase);
                    }

                    if (snapshotSystemInputSwitches.Length > 1)
                    {
                        Array.Sort(snapshotSystemInputSwitches, StringComparer.OrdinalIgnoreCase);
                    }

                    if (snapshotKeys.Length > 1)
                    {
                        // Keys are sorted by their numeric enum value, not alphabetically.
                        Array.Sort(snapshotKeys);
                    }
                }
                catch
                {
                }

                // True when the mapping itself outputs a single modifier key with no other key.
                bool isDecoratorOutputMapping =
                    mappedSetting != null &&
                    TryGetPureDecoratorDisplayToken(mappedSetting, out _);

                // Pure decorator source such as CTRL/SHIFT.
                if (TryBuildDecoratorPressedHudText(snapshotKeys, snapshotControllers, out string decoratorDirectText) &&
                    !string.IsNullOrWhiteSpace(decoratorDirectText))
                {
                    // The direct decorator text wins when the mapping outputs a pure modifier,
                    // when there is no mapped text, or when the mapped text is the "-"
                    // placeholder. Returning here skips the passthrough stage.
                    if (isDecoratorOutputMapping ||
                        string.IsNullOrWhiteSpace(mapped) ||
                        mapped == "-")
                    {
                        try
                        {
                            AppLogger.Info("[HUD_DIAG] ResolveUsRuntimeHudTextForMode decorator-direct=" + decoratorDirectText + " mapped=" + mapped);
                        }
                        catch
                        {
                        }

                        return decoratorDirectText;
                    }

                    // If the mapped action already has a real key/action, do not replace it with
                    // the raw source display; merge the active decorator tokens into it instead.
                    if (mappedSetting == null &&
                        TryCollectActiveDecoratorTokens(
                            snapshotKeys,
                            snapshotControllers,
                            mode,
                            out List<string> activeDecoratorTokens,
                            out HashSet<string> handledDecoratorSources) &&
                        activeDecoratorTokens.Count > 0)
                    {
                        // Merging happens only when no mappedSetting was passed in. With a setting
                        // given, the mapped text keeps its own form.
                        mapped = MergeDecoratorTokensIntoMappedText(mapped, activeDecoratorTokens);
                    }
                }

                // If resolution yields nothing, the trimmed original text is used instead, which
                // discards any decorator tokens merged above.
                mapped = ResolveUsRuntimeHudText(mapped);
                if (string.IsNullOrWhiteSpace(mapped))
                {
                    mapped = (mappedText ?? string.Empty).Trim();
                }

                // Without passthrough for this mode, only the mapped text is shown and held inputs
                // that are not mapped are left out.
                if (!IsPassthroughEnabledForMode(mode))
                    return mapped;

                // Inputs already used by the mapping are left out of the passthrough list. Entries
                // are trimmed, blank ones are skipped, and matching ignores case.
                HashSet<string> consumedControllerSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (consumedControllerInputs != null)
                {
                    foreach (string consumed in consumedControllerInputs)
                    {
                        if (!string.IsNullOrWhiteSpace(consumed))
                        {
                            consumedControllerSet.Add(consumed.Trim());
                        }
                    }
                }

                HashSet<Keys> consumedKeySet = new HashSet<Keys>();
                if (consumedKeys != null)
                {
                    foreach (Keys keyValue in consumedKeys)
                    {
                        // Masking with Keys.KeyCode removes the modifier flag bits, so Keys.A |
                        // Keys.Shift is stored as Keys.A.
                        Keys normalized = keyValue & Keys.KeyCode;
                        if (normalized != Keys.None)
                        {
                            consumedKeySet.Add(normalized);
                        }
                    }
                }

                // Adding the mapped parts to seen first means an input that already appears in the
                // mapped text is not listed a second time.
                foreach (string mappedPart in SplitRuntimeInputIds(mapped))
                    seen.Add(mappedPart);

                // All left, right and generic variants of a modifier collapse into one flag each.
                // The flags are appended after the other keys.
                bool hasCtrl = false;
                bool hasShift = false;
                bool hasAlt = false;
                bool hasWin = false;

                foreach (string code in snapshotControllers)
                {
                    if (string.IsNullOrWhiteSpace(code) || consumedControllerSet.Contains(code))
                    {
                        continue;
                    }

                    // Controllers that act as physical Hyper or Ultra layer triggers are hidden
                    // from the HUD.
                    if ((!string.IsNullOrWhiteSpace(hyperPhysicalTriggerController) &&
                         string.Equals(code, hyperPhysicalTriggerController, StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrWhiteSpace(ultraPhysicalTriggerController) &&
                         string.Equals(code, ultraPhysicalTriggerController, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    // Formats the controller code with the user's pad button names, using the
                    // PressedList display context.
                    string text = BrivaNix.Controllers.ControllerDisplayFormatter.Format(
                        code,
                        mainSettings.PadButtonNames,
                        BrivaNix.Controllers.ControllerDisplayFormatter.DisplayContext.PressedList);
                    // seen.Add returns false for text already shown, which keeps duplicates out of
                    // unmappedParts.
                    if (!string.IsNullOrWhiteSpace(text) && seen.Add(text))
                        unmappedParts.Add(text);
                }

                foreach (Keys pressedKey in snapshotKeys)
                {
                    Keys normalizedKey = pressedKey & Keys.KeyCode;
                    if (normalizedKey == Keys.None || consumedKeySet.Contains(normalizedKey))
                    {
                        continue;
                    }

                    // Hyper and Ultra trigger keys are compared after masking, so extra modifier
                    // bits on the stored trigger do not matter.
                    if ((hyperTriggerKey.HasValue && normalizedKey == hyperTriggerKey.Value) ||
                        (ultraTriggerKey.HasValue && normalizedKey == ultraTriggerKey.Value))
                    {
                        continue;
                    }

                    if (PhysicalLayerTriggerMatches(hyperPhysicalTriggerKey, normalizedKey) ||
                        PhysicalLayerTriggerMatches(ultraPhysicalTriggerKey, normalizedKey))
                    {
                        continue;
                    }

                    // Modifier keys only set a flag here. Every other key is formatted from its
                    // enum name in the default branch.
                    switch (normalizedKey)
                    {
                        case Keys.ControlKey:
                        case Keys.LControlKey:
                        case Keys.RControlKey:
                            hasCtrl = true;
                            break;

                        case Keys.ShiftKey:
                        case Keys.LShiftKey:
                        case Keys.RShiftKey:
                            hasShift = true;
                            break;

                        case Keys.Menu:
                        case Keys.LMenu:
                        case Keys.RMenu:
                        case Keys.Alt:
                            hasAlt = true;
                            break;

                        case Keys.LWin:
                        case Keys.RWin:
                            hasWin = true;
                            break;

                        default:
                            string text = FormatPressedKeyboardPart(
                                normalizedKey.ToString(),
                                null);
                            if (!string.IsNullOrWhiteSpace(text) && seen.Add(text))
                                keyboardParts.Add(text);
                            break;
                    }
                }

                // Modifiers are appended in a fixed order: CTRL, SHIFT, ALT, WIN. A modifier
                // already present in the mapped text is skipped.
                if (hasCtrl && seen.Add("CTRL"))
                    keyboardParts.Add("CTRL");

                if (hasShift && seen.Add("SHIFT"))
                    keyboardParts.Add("SHIFT");

                if (hasAlt && seen.Add("ALT"))
                    keyboardParts.Add("ALT");

                if (hasWin && seen.Add("WIN"))
                    keyboardParts.Add("WIN");

                // If nothing is left to add, the resolved mapped text is returned without any
                // joining.
                if (unmappedParts.Count == 0 && keyboardParts.Count == 0)
                    return mapped;

                List<string> passthroughOrder = new List<string>();
                if (unmappedParts.Count > 0)
                {
                    passthroughOrder.AddRange(unmappedParts);
                }

                // Empty text and the "-" placeholder are left out, so a placeholder never sits
                // between passthrough parts.
                if (!string.IsNullOrWhiteSpace(mapped) && mapped != "-")
                {
                    passthroughOrder.Add(mapped);
                }

                if (keyboardParts.Count > 0)
                {
                    passthroughOrder.AddRange(keyboardParts);
                }

                // Blank entries are filtered out before joining, so the result never contains "++"
                // or a leading "+".
                return string.Join("+", passthroughOrder.Where(s => !string.IsNullOrWhiteSpace(s)));
            }
            catch
            {
                // The fallback also runs ResolveUsRuntimeHudText, so the HUD still gets resolved
                // text after an error.
                return ResolveUsRuntimeHudText(mappedText);
            }
        }

        /// <summary>
        /// Lazily splits an input id on '+', trims each part and drops empty ones. For example, "A
        /// + +B" yields "A" and "B", and null or whitespace yields nothing.
        /// </summary>
        private static IEnumerable<string> SplitRuntimeInputIds(string rawInputId)
        {
            if (string.IsNullOrWhiteSpace(rawInputId))
                yield break;

            var parts = rawInputId.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                if (part.Length > 0)
                    yield return part;
            }
        }

        /// <summary>
        /// Returns true only when a KeyInput mapping has no Shift, Ctrl, Alt or Win flags and its
        /// KeyText is one token naming a modifier. That token can be a known word such as "CTRL" or
        /// "WINDOWS", or a Keys name that parses to a modifier, such as "LShiftKey". The out token
        /// is the formatter's PressedList text, or KeyText when the formatter returns blank.
        /// </summary>
        private bool TryGetPureDecoratorDisplayToken(MappingSetting setting, out string token)
        {
            token = string.Empty;

            try
            {
                if (setting == null)
                    return false;

                var effectiveMode = setting.Mode;
                if (effectiveMode != KeyMode.KeyInput)
                    return false;

                // Any modifier flag makes the mapping a combination, so it is not a pure
                // decorator.
                if (setting.Shift || setting.Ctrl || setting.Alt || setting.Win)
                    return false;

                string keyText = (setting.KeyText ?? string.Empty).Trim();
                // Text containing '+' is a combination such as "CTRL+C", so it is rejected.
                if (keyText.Length == 0 || keyText.Contains("+"))
                    return false;

                bool pureDecorator = false;
                string invariantToken = keyText.ToUpperInvariant();

                if (invariantToken == "CTRL" || invariantToken == "CONTROL" || invariantToken == "CONTROLKEY")
                {
                    pureDecorator = true;
                }
                else if (invariantToken == "SHIFT" || invariantToken == "SHIFTKEY")
                {
                    pureDecorator = true;
                }
                else if (invariantToken == "ALT" || invariantToken == "MENU")
                {
                    pureDecorator = true;
                }
                else if (invariantToken == "WIN" || invariantToken == "WINDOWS" || invariantToken == "LWIN" || invariantToken == "RWIN")
                {
                    pureDecorator = true;
                }
                else if (Enum.TryParse<Keys>(keyText, true, out Keys parsedKey))
                {
                    parsedKey = parsedKey & Keys.KeyCode;
                    if (parsedKey == Keys.ControlKey || parsedKey == Keys.LControlKey || parsedKey == Keys.RControlKey)
                        pureDecorator = true;
                    else if (parsedKey == Keys.ShiftKey || parsedKey == Keys.LShiftKey || parsedKey == Keys.RShiftKey)
                        pureDecorator = true;
                    else if (parsedKey == Keys.Menu || parsedKey == Keys.LMenu || parsedKey == Keys.RMenu || parsedKey == Keys.Alt)
                        pureDecorator = true;
                    else if (parsedKey == Keys.LWin || parsedKey == Keys.RWin)
                        pureDecorator = true;
                }

                if (!pureDecorator)
                    return false;

                // mainSettings may be null here, so the formatter gets null pad button names in
                // that case.
                token = BrivaNix.Controllers.ControllerDisplayFormatter.Format(
                    keyText,
                    mainSettings?.PadButtonNames,
                    BrivaNix.Controllers.ControllerDisplayFormatter.DisplayContext.PressedList);
                if (string.IsNullOrWhiteSpace(token))
                {
                    token = keyText;
                }

                return !string.IsNullOrWhiteSpace(token);
            }
            catch
            {
                // On an exception, the token is reset to empty so callers never see a partial
                // value.
                token = string.Empty;
                return false;
            }
        }

/// <summary>
/// Reads a direction from the text that follows the first ":POV:" in the binding's Code and returns
/// 'U', 'D', 'L' or 'R', or '\0' if there is none. Full words are mapped to letters. Any other text
/// keeps its first character, so "X:POV:Down" gives 'D', "X:POV:UpLeft" gives 'U' and "X:POV:5"
/// gives '\0'. A null binding throws inside the try and yields '\0'.
/// </summary>
private static char ExtractPovDir(BrivaNix.Controllers.ControllerBinding b)
{
try
{
string code = b.Code ?? "";
int idx = code.IndexOf(":POV:", StringComparison.OrdinalIgnoreCase);
if (idx < 0) return '\0';

string tail = code.Substring(idx + ":POV:".Length).Trim();
if (tail.Length == 0) return '\0';

// Normalize "DOWN"/"Up" etc. to first char
string t = tail.ToUpperInvariant();
if (t == "UP") t = "U";
if (t == "RIGHT") t = "R";
if (t == "DOWN") t = "D";
if (t == "LEFT") t = "L";

char c = t[0];
return (c == 'U' || c == 'D' || c == 'L' || c == 'R') ? c : '\0';
}
catch { return '\0'; }
}

        /// <summary>
        /// Records a key going down or up in rawPressedKeys under the lock. Keys that normalize to
        /// None are ignored.
        /// </summary>
        private void TrackRawPressedKeyState(Keys keyCode, bool isDown)
        {
            keyCode = NormalizeRuntimeKeyboardKey(keyCode);
            if (keyCode == Keys.None)
                return;

            lock (_inputStateLock)
            {
                if (isDown)
                    rawPressedKeys.Add(keyCode);
                else
                    rawPressedKeys.Remove(keyCode);
            }
        }

        /// <summary>
        /// Packages one keyboard event for system input switch handling, together with a copy of
        /// rawPressedKeys taken under the lock. Without a hook event, the virtual key code comes
        /// from the low 16 bits of keyCode, scan code and flags are 0, and the layout is
        /// IntPtr.Zero.
        /// </summary>
        private SystemInputSwitchRawEvent BuildSystemInputSwitchRawEvent(
            Keys keyCode,
            Keys modifiers,
            bool isDown,
            GlobalKeyEventArgs? hookEvent = null)
        {
            keyCode = NormalizeRuntimeKeyboardKey(keyCode);
            // Clearing the KeyCode bits leaves only modifier flags, for example Keys.Shift |
            // Keys.A becomes Keys.Shift.
            modifiers &= ~Keys.KeyCode;

            Keys[] snapshotKeys;
            lock (_inputStateLock)
            {
                snapshotKeys = new Keys[rawPressedKeys.Count];
                rawPressedKeys.CopyTo(snapshotKeys);
            }

            return new SystemInputSwitchRawEvent
            {
                KeyCode = keyCode,
                Modifiers = modifiers,
                VirtualKeyCode = hookEvent?.VirtualKeyCode ?? ((int)keyCode & 0xFFFF),
                ScanCode = hookEvent?.ScanCode ?? 0,
                Flags = hookEvent?.Flags ?? 0,
                KeyboardLayout = hookEvent?.KeyboardLayout ?? IntPtr.Zero,
                IsKeyDown = isDown,
                RawPressedKeys = snapshotKeys
            };
        }

        /// <summary>
        /// Keys.D0 through Keys.D9 are consecutive in the Keys enum, so one range check covers the
        /// whole top row. Numpad digits do not match.
        /// </summary>
        private static bool IsTopRowDigitKey(Keys key)
        {
            key = NormalizeRuntimeKeyboardKey(key);
            return key >= Keys.D0 && key <= Keys.D9;
        }

        /// <summary>
        /// True when Oem3 and a top-row digit both appear, counting the snapshot keys and the
        /// event's own key together. For example, KeyCode D1 with RawPressedKeys [Oem3] gives true.
        /// A null RawPressedKeys counts as empty.
        /// </summary>
        private static bool RawEventContainsOem3DigitGhostPair(SystemInputSwitchRawEvent? raw)
        {
            if (raw == null)
                return false;

            bool hasOem3 = false;
            bool hasDigit = false;

            System.Collections.Generic.IEnumerable<Keys> keys =
                raw.RawPressedKeys ?? Array.Empty<Keys>();

            foreach (Keys keyRaw in keys)
            {
                Keys key = NormalizeRuntimeKeyboardKey(keyRaw);
                if (key == Keys.Oem3)
                    hasOem3 = true;
                if (IsTopRowDigitKey(key))
                    hasDigit = true;
            }

            Keys rawKey = NormalizeRuntimeKeyboardKey(raw.KeyCode);
            if (rawKey == Keys.Oem3)
                hasOem3 = true;
            if (IsTopRowDigitKey(rawKey))
                hasDigit = true;

            return hasOem3 && hasDigit;
        }

        /// <summary>
        /// A null route returns false. Otherwise the result is true only for the two canonical ids
        /// below, compared after normalization and ignoring case.
        /// </summary>
        private static bool ShouldPurgeOem3DigitGhostForRoute(
            SystemInputSwitchRoute? route,
            SystemInputSwitchRawEvent? raw)
        {
            if (route == null)
                return false;

            string canonical = NormalizeRuntimeInputPart(route.CanonicalId);

            // Decided by route only, not by OEM_3 + digit co-press.
            return
                string.Equals(canonical, "SYS:JP_HANKAKU_ZENKAKU", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(canonical, "SYS:JP_CAPS_EISU", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The two canonical ids below always return true. For any other non-null route, the raw
        /// key decides: true for OemBackslash or a key whose low 16 bits equal 0xF6. A null raw is
        /// read as Keys.None.
        /// </summary>
        private static bool ShouldPurgeImeBackslashGhostForRoute(
            SystemInputSwitchRoute? route,
            SystemInputSwitchRawEvent? raw)
        {
            if (route == null)
                return false;

            string? canonical = NormalizeRuntimeInputPart(route.CanonicalId);

            if (string.Equals(canonical, "SYS:IME_MODECHANGE", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(canonical, "SYS:CN_IME_TOGGLE", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            Keys rawKey = NormalizeRuntimeKeyboardKey(raw?.KeyCode ?? Keys.None);
            return rawKey == Keys.OemBackslash || (((int)rawKey & 0xFFFF) == 0xF6);
        }

        /// <summary>
        /// Gives every key tied to a fired route one shared deadline in the bypass map, and in the
        /// suppress map too when suppressLocalDuplicate is set. The keys are the event key, every
        /// key in the raw snapshot, and extras chosen by the route. This method takes no lock,
        /// while TryConsumeSystemInputSwitchLocalBypass and its key-up twin read the same maps
        /// under _inputStateLock.
        /// </summary>
        private void MarkSystemInputSwitchLocalBypass_NoLock(
            SystemInputSwitchRoute route,
            SystemInputSwitchRawEvent raw,
            bool suppressLocalDuplicate)
        {
            // The addition is unchecked so the deadline wraps with TickCount. The consume methods
            // compare the difference, which stays correct across the wrap. Example: at now =
            // int.MaxValue - 10 with a 50 ms window, the deadline wraps to int.MinValue + 39, and
            // 5 ms later deadline minus now is still 45.
            int untilTick = unchecked(Environment.TickCount + SystemInputSwitchLocalBypassMs);

            void MarkKey(Keys key)
            {
                key = NormalizeRuntimeKeyboardKey(key);
                if (key == Keys.None)
                    return;

                // The indexer overwrites any earlier deadline, so a new mark extends the window
                // rather than adding a second entry.
                _recentSystemInputSwitchLocalBypassUntilTick[key] = untilTick;

                if (suppressLocalDuplicate)
                {
                    _recentSystemInputSwitchLocalSuppressUntilTick[key] = untilTick;
                }
            }

            string canonical = NormalizeRuntimeInputPart(route.CanonicalId);

            MarkKey(raw.KeyCode);

            if (raw.RawPressedKeys != null)
            {
                foreach (Keys key in raw.RawPressedKeys)
                {
                    MarkKey(key);
                }
            }

            bool isCapsEisu =
                string.Equals(canonical, "SYS:JP_CAPS_EISU", StringComparison.OrdinalIgnoreCase);

            bool isAltKana =
                string.Equals(canonical, "SYS:ALT_KANA", StringComparison.OrdinalIgnoreCase);

            bool isCtrlKana =
                string.Equals(canonical, "SYS:CTRL_KANA", StringComparison.OrdinalIgnoreCase);

            // Caps/Eisu also marks CapsLock, Oem3, every top-row digit and the OEM range below,
            // whether or not those keys were in the snapshot.
            if (isCapsEisu)
            {
                MarkKey(Keys.CapsLock);
                MarkKey(Keys.Oem3); // OEM_3

                for (int i = (int)Keys.D0; i <= (int)Keys.D9; i++)
                {
                    MarkKey((Keys)i);
                }

                // JP keyboard OEM virtual keys 0xF2..0xF6.
                for (int vk = 0xF2; vk <= 0xF6; vk++)
                {
                    MarkKey((Keys)vk);
                }
            }

            // Alt+Kana and Ctrl+Kana mark the generic, left and right forms of their modifier.
            if (isAltKana)
            {
                MarkKey(Keys.Menu);
                MarkKey(Keys.LMenu);
                MarkKey(Keys.RMenu);
            }
            else if (isCtrlKana)
            {
                MarkKey(Keys.ControlKey);
                MarkKey(Keys.LControlKey);
                MarkKey(Keys.RControlKey);
            }

            // For Caps/Eisu this marks the same keys a second time with the same deadline, which
            // has no further effect.
            if (ShouldPurgeOem3DigitGhostForRoute(route, raw))
            {
                MarkKey(Keys.Oem3);

                for (int i = (int)Keys.D0; i <= (int)Keys.D9; i++)
                {
                    MarkKey((Keys)i);
                }
            }

            // Marks both OemBackslash and Attn whenever this check passes, including for routes
            // chosen only by their canonical id.
            if (ShouldPurgeImeBackslashGhostForRoute(route, raw))
            {
                MarkKey(Keys.OemBackslash);
                MarkKey(Keys.Attn);
            }
        }

        /// <summary>
        /// Called for a key-down event. Returns true while the key's bypass deadline lies in the
        /// future. In that case it removes the key from every pressed-state collection, ends any
        /// mapped output hold, and refreshes the pressed label. The suppress flag is checked on its
        /// own and can be true even when no bypass is live. Expired entries are removed lazily
        /// here, and live ones are kept, so every event for that key within the window is consumed.
        /// </summary>
        private bool TryConsumeSystemInputSwitchLocalBypass(Keys keyCode, out bool suppressLocalDuplicate)
        {
            suppressLocalDuplicate = false;

            keyCode = NormalizeRuntimeKeyboardKey(keyCode);
            if (keyCode == Keys.None)
                return false;

            bool consumed = false;
            int nowTick = Environment.TickCount;

            lock (_inputStateLock)
            {
                if (_recentSystemInputSwitchLocalSuppressUntilTick.TryGetValue(keyCode, out int suppressUntilTick))
                {
                    // A difference of zero or less means the deadline has passed. Reaching it
                    // exactly counts as expired.
                    if (unchecked(suppressUntilTick - nowTick) > 0)
                    {
                        suppressLocalDuplicate = true;
                    }
                    else
                    {
                        _recentSystemInputSwitchLocalSuppressUntilTick.Remove(keyCode);
                    }
                }

                if (_recentSystemInputSwitchLocalBypassUntilTick.TryGetValue(keyCode, out int untilTick))
                {
                    if (unchecked(untilTick - nowTick) > 0)
                    {
                        consumed = true;

                        // Removing the key from each collection stops the HUD, key capture and
                        // hold tracking from still treating it as held.
                        rawPressedKeys.Remove(keyCode);
                        pressedKeys.Remove(keyCode);
                        _pressedKeyLastSeenTick.Remove(keyCode);
                        _pressedKeyLastHookDownTick.Remove(keyCode);
                        keyCaptureKeysDown.Remove(keyCode);
                        keyCaptureKeysAll.Remove(keyCode);
                    }
                    else
                    {
                        _recentSystemInputSwitchLocalBypassUntilTick.Remove(keyCode);
                    }
                }
            }

            // The hold end and label refresh run after the lock is released.
            if (consumed)
            {
                try
                {
                    // Any exception from ending the hold is ignored, so the label still refreshes.
                    EndMappedOutputHold(keyCode, MappedOutputEndReason.Unspecified);
                }
                catch
                {
                }

                UpdatePressedLabelFromInputs();
            }

            return consumed;
        }

        /// <summary>
        /// Key-up counterpart of TryConsumeSystemInputSwitchLocalBypass. While the bypass is live,
        /// it also removes the switch pressed state tied to this raw key. It reports whether that
        /// state was effective and which canonical ids it held. Those outputs keep their defaults
        /// when the bypass is absent or expired.
        /// </summary>
        private bool TryConsumeSystemInputSwitchLocalBypassOnKeyUp(
            Keys keyCode,
            out bool wasEffective,
            out string[] effectiveCanonicalIds,
            out bool suppressLocalDuplicate)
        {
            wasEffective = false;
            effectiveCanonicalIds = Array.Empty<string>();
            suppressLocalDuplicate = false;

            keyCode = NormalizeRuntimeKeyboardKey(keyCode);
            if (keyCode == Keys.None)
                return false;

            bool consumed = false;
            bool cleanedPressedState = false;
            int nowTick = Environment.TickCount;

            lock (_inputStateLock)
            {
                if (_recentSystemInputSwitchLocalSuppressUntilTick.TryGetValue(keyCode, out int suppressUntilTick))
                {
                    if (unchecked(suppressUntilTick - nowTick) > 0)
                    {
                        suppressLocalDuplicate = true;
                    }
                    else
                    {
                        _recentSystemInputSwitchLocalSuppressUntilTick.Remove(keyCode);
                    }
                }

                if (_recentSystemInputSwitchLocalBypassUntilTick.TryGetValue(keyCode, out int untilTick))
                {
                    if (unchecked(untilTick - nowTick) > 0)
                    {
                        consumed = true;

                        rawPressedKeys.Remove(keyCode);

                        // The return value of Remove records whether the key was actually held, so
                        // a key-up that changes nothing does not end a hold or refresh the label.
                        if (pressedKeys.Remove(keyCode))
                        {
                            cleanedPressedState = true;
                        }

                        _pressedKeyLastSeenTick.Remove(keyCode);
                        _pressedKeyLastHookDownTick.Remove(keyCode);
                        keyCaptureKeysDown.Remove(keyCode);
                        keyCaptureKeysAll.Remove(keyCode);

                        // Either this removal or the pressedKeys removal is enough to count as a
                        // real state change.
                        if (RemoveSystemInputSwitchPressedStateForRawKey_NoLock(
                            keyCode,
                            out bool effective,
                            out string[] canonicalIds))
                        {
                            cleanedPressedState = true;
                        }

                        wasEffective = effective;
                        effectiveCanonicalIds = canonicalIds;
                    }
                    else
                    {
                        _recentSystemInputSwitchLocalBypassUntilTick.Remove(keyCode);
                    }
                }
            }

            // Unlike the key-down method, the hold is ended only when some pressed state was
            // really removed.
            if (consumed && cleanedPressedState)
            {
                try
                {
                    EndMappedOutputHold(keyCode, MappedOutputEndReason.Unspecified);
                }
                catch
                {
                }

                UpdatePressedLabelFromInputs();
            }

            return consumed;
        }
        /// <summary>
        /// Joins the mode's text and the normalized id with '|'. For example, a mode that prints
        /// "Game" and an id that normalizes to "SYS:KR_HANGUL" give "Game|SYS:KR_HANGUL".
        /// </summary>
        private static string SystemInputSwitchRuntimeCacheKey(UiMode mode, string canonicalId)
        {
            return $"{mode}|{NormalizeRuntimeInputPart(canonicalId)}";
        }

        /// <summary>
        /// Lists all 11 canonical switch ids. The collection expression builds a new array on every
        /// call, so a caller that changes the array does not affect other callers.
        /// </summary>
        private static string[] KnownSystemInputSwitchCanonicalIds()
        {
            return
            [
"SYS:JP_HANKAKU_ZENKAKU",
"SYS:JP_KANA_ROMAJI",
"SYS:JP_CAPS_EISU",
"SYS:IME_CONVERT",
"SYS:IME_NONCONVERT",
"SYS:IME_MODECHANGE",
"SYS:KR_HANGUL",
"SYS:KR_HANJA",
"SYS:CN_IME_TOGGLE",
"SYS:ALT_KANA",
"SYS:CTRL_KANA"
            ];
        }

        /// <summary>
        /// Clears both cached collections and sets the dirty flag inside one lock, so code holding
        /// the same lock never sees a cleared cache with the flag still false.
        /// </summary>
        private void InvalidateSystemInputSwitchRuntimeCache()
        {
            lock (_systemInputSwitchRuntimeCacheLock)
            {
                _systemInputSwitchRuntimeCacheDirty = true;
                _systemInputSwitchRuntimeRegisteredIds.Clear();
                _systemInputSwitchRuntimeCandidatesByModeAndCanonical.Clear();
            }
        }

        /// <summary>
        /// Matches case-insensitively after normalization, so any spelling that
        /// NormalizeRuntimeInputPart turns into "ALT" counts.
        /// </summary>
        private static bool IsAltRuntimePart(string? part)
        {
            return string.Equals(NormalizeRuntimeInputPart(part), "ALT", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCtrlRuntimePart(string? part)
        {
            return string.Equals(NormalizeRuntimeInputPart(part), "CTRL", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts the canonical KANA, MODECHANGE and CN toggle ids, plus the key names that can
        /// stand in for them. Blank input returns false.
        /// </summary>
        private static bool IsKanaOrModeChangeRuntimePartForAltCtrlKana(string? part)
        {
            part = NormalizeRuntimeInputPart(part);
            if (string.IsNullOrWhiteSpace(part))
                return false;

            return
                string.Equals(part, "SYS:JP_KANA_ROMAJI", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(part, "SYS:IME_MODECHANGE", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(part, "SYS:CN_IME_TOGGLE", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(part, "KanaMode", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(part, "HangulMode", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(part, "IMEAccept", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(part, "IMEModeChange", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(part, "Attn", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the case-insensitive set of normalized key names and text ids that count as the
        /// given canonical id. An unknown id gives an empty set.
        /// </summary>
        private static HashSet<string> GetSystemInputSwitchRuntimeAliases(string canonicalId)
        {
            canonicalId = NormalizeRuntimeInputPart(canonicalId);

            var aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // A key whose normalized name is blank is skipped, so the set never holds an empty
            // alias.
            void AddKey(Keys key)
            {
                string? k = NormalizeRuntimeInputKey(key);
                if (!string.IsNullOrWhiteSpace(k))
                    aliases.Add(k!);
            }

            void AddText(string? text)
            {
                string? t = NormalizeRuntimeInputPart(text);
                if (!string.IsNullOrWhiteSpace(t))
                    aliases.Add(t!);
            }

            if (string.Equals(canonicalId, "SYS:JP_CAPS_EISU", StringComparison.OrdinalIgnoreCase))
            {
                AddKey(Keys.CapsLock);
            }
            else if (string.Equals(canonicalId, "SYS:JP_HANKAKU_ZENKAKU", StringComparison.OrdinalIgnoreCase))
            {
                // In the Keys enum, KanjiMode and HanjaMode share one value, as do KanaMode and
                // HangulMode, so these pairs pass the same key twice.
                AddKey(Keys.KanjiMode);
                AddKey(Keys.HanjaMode);
            }
            else if (string.Equals(canonicalId, "SYS:JP_KANA_ROMAJI", StringComparison.OrdinalIgnoreCase))
            {
                AddKey(Keys.KanaMode);
                AddKey(Keys.HangulMode);
            }
            else if (string.Equals(canonicalId, "SYS:IME_CONVERT", StringComparison.OrdinalIgnoreCase))
            {
                AddKey(Keys.IMEConvert);
            }
            else if (string.Equals(canonicalId, "SYS:IME_NONCONVERT", StringComparison.OrdinalIgnoreCase))
            {
                AddKey(Keys.IMENonconvert);
            }
            else if (string.Equals(canonicalId, "SYS:IME_MODECHANGE", StringComparison.OrdinalIgnoreCase))
            {
                // MODECHANGE accepts three different keys, so any one of them can stand for this
                // switch.
                AddKey(Keys.IMEModeChange);
                AddKey(Keys.IMEAccept);
                AddKey(Keys.Attn);
            }
            else if (string.Equals(canonicalId, "SYS:KR_HANGUL", StringComparison.OrdinalIgnoreCase))
            {
                AddKey(Keys.HangulMode);
            }
            else if (string.Equals(canonicalId, "SYS:KR_HANJA", StringComparison.OrdinalIgnoreCase))
            {
                AddKey(Keys.HanjaMode);
            }
            else if (string.Equals(canonicalId, "SYS:CN_IME_TOGGLE", StringComparison.OrdinalIgnoreCase))
            {
                AddKey(Keys.IMEModeChange);
                AddKey(Keys.IMEAccept);
                AddKey(Keys.KanjiMode);
            }

            // CTRL+KANA / ALT+KANA can also arrive as KANA or MODECHANGE keys.
            else if (string.Equals(canonicalId, "SYS:ALT_KANA", StringComparison.OrdinalIgnoreCase))
            {
                // Besides key names, both Kana combinations accept the canonical text ids of the
                // KANA and MODECHANGE switches. The Alt and Ctrl branches add identical aliases.
                AddText("SYS:JP_KANA_ROMAJI");
                AddText("SYS:IME_MODECHANGE");
                AddKey(Keys.KanaMode);
                AddKey(Keys.HangulMode);
                AddKey(Keys.IMEModeChange);
                AddKey(Keys.IMEAccept);
                AddKey(Keys.Attn);
            }
            else if (string.Equals(canonicalId, "SYS:CTRL_KANA", StringComparison.OrdinalIgnoreCase))
            {
                AddText("SYS:JP_KANA_ROMAJI");
                AddText("SYS:IME_MODECHANGE");
                AddKey(Keys.KanaMode);
                AddKey(Keys.HangulMode);
                AddKey(Keys.IMEModeChange);
                AddKey(Keys.IMEAccept);
                AddKey(Keys.Attn);
            }

            return aliases;
        }
    }
}
