/*
 * Turns controller binding text into short display labels, using names the user assigned when
 * there are any. Format first looks up the whole trimmed text in the name map. Chord text joined
 * by '+' is split, ordered by GetChordSortKey and formatted part by part through recursion. Single
 * bindings are parsed by ControllerBinding.TryParse, looked up again under device-specific keys,
 * and otherwise reduced by Shorten, which uses Dir to turn direction words into letters or
 * localized strings. Text that cannot be parsed comes back trimmed but otherwise unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrivaNix.Controllers
{
    internal static class ControllerDisplayFormatter
    {
        internal enum DisplayContext
        {
            PressedList = 0,
            DebugMapping = 1
        }

        /// <summary>
        /// Empty or unparseable input is returned as the trimmed raw text, so callers get a
        /// non-null string from every non-chord path. The context argument is only handed on to the
        /// recursive calls for chord parts.
        /// </summary>
        public static string Format(string? controllerBindingText, IReadOnlyDictionary<string, string>? nameMap, DisplayContext context)
        {
            string? raw = (controllerBindingText ?? string.Empty).Trim();
            if (raw.Length == 0)
            {
                return raw;
            }

            // User name lookup for the raw binding text (supports legacy DPadX/Up/Left method codes).
            if (TryGetUserName(nameMap, raw, out string? direct))
            {
                return direct!;
            }

            // Chord support: accept "A+DPadX" (any order) and produce a stable display/order.
            if (raw.Contains("+"))
            {
                // Example, if both parts parse as XInput bindings with codes A and DPadUp: "DPadUp
                // + A" trims to "DPadUp" and "A". A sorts with key 1 and DPadUp with 100+1=101, so
                // the result is A's label, '+', then "X:U" when there are no user names. Empty
                // pieces such as the middle of "A++B" are dropped.
                List<string>? chordParts = raw.Split('+')
                    .Select(p => (p ?? string.Empty).Trim())
                    .Where(p => p.Length > 0)
                    .OrderBy(p => GetChordSortKey(p))
                    .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Do not require 2+ here. A single element can still be formatted.
                var mapped = new List<string>(chordParts.Count);
                // Each part is a '+'-free string, so the recursion goes only one level deep. Each
                // part gets its own name-map lookup.
                foreach (string part in chordParts)
                {
                    mapped.Add(Format(part, nameMap, context));
                }

                // The list is empty only when the text held nothing but '+' and whitespace, such
                // as "+ +". In that case the raw text is returned.
                if (mapped.Count > 0)
                {
                    return string.Join("+", mapped);
                }

                return raw;
            }

            if (!ControllerBinding.TryParse(raw, out ControllerBinding b))
            {
                return raw;
            }

            // The canonical text is the first name-map key tried. The short label is kept for the
            // fallback at the end.
            string canonical = b!.ToString();
            string shortText = Shorten(b);

            // Apply user names when they do not change behavior.
            string? userNameMatched = null;
            // Lookup order is the canonical key first, then a device-specific form. Bindings from
            // any other device, such as HID, are matched only by the canonical key.
            if (nameMap != null)
            {
                // Try the full canonical key first.
                if (TryGetUserName(nameMap, canonical, out string? hit))
                {
                    userNameMatched = hit;
                }
                else if (b.Device.Equals("XInput", StringComparison.OrdinalIgnoreCase))
                {
                    // Allow short XInput key "X:DPadUp" etc.
                    string shortKey = "X:" + b.Code;
                    // For a binding with code DPadUp the key tried is "X:DPadUp".
                    if (TryGetUserName(nameMap, shortKey, out string? hit2))
                    {
                        userNameMatched = hit2;
                    }
                }
                else if (b.Device.Equals("WinMM", StringComparison.OrdinalIgnoreCase))
                {
                    // Transitional: wrapper may map the underlying numeric Code directly.
                    // Try the display tail only (handles ":B16" etc when underlying code is numeric).
                    string underlyingKey = b.Code;
                    if (TryGetUserName(nameMap, underlyingKey, out string? hit3))
                    {
                        userNameMatched = hit3;
                    }
                }
            }

            // TryGetUserName never reports a blank name, so a match here is already non-empty and
            // trimmed.
            if (!string.IsNullOrEmpty(userNameMatched))
            {
                return userNameMatched!;
            }

            return shortText;
        }

        // Small helper to read user names safely.
        // 1) Exact "Device:Code" canonical match (fast path)
        // 2) Case-insensitive fallback map (settings may store different casing)
        private static bool TryGetUserName(IReadOnlyDictionary<string, string>? nameMap, string key, out string? userName)
        {
            // A null map or a blank key yields false without any lookup.
            userName = null;
            if (nameMap == null || string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            // The exact lookup uses whatever comparer the dictionary was built with. A key whose
            // value is blank falls through to the scan below.
            if (nameMap.TryGetValue(key, out string? name) && !string.IsNullOrWhiteSpace(name))
            {
                userName = name!.Trim();
                return true;
            }

            // Case-insensitive scan (for things like X:dpadup vs X:DPadUp)
            foreach (KeyValuePair<string, string> kv in nameMap)
            {
                // The scan stops at the first key that matches ignoring case. If that key's value
                // is blank, the method returns false even if another key would also match.
                if (!string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(kv.Value))
                {
                    return false;
                }

                userName = kv.Value.Trim();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lower keys come first in a chord. WinMM buttons sort by their button number, XInput A
        /// through GUIDE take 1–13, and POV or D-pad directions take 100 plus DirRank (101–104, or
        /// 109 for an unknown direction). Other parsed bindings get 1000 and unparseable parts
        /// 10000. Equal keys are ordered by case-insensitive text in Format.
        /// </summary>
        private static int GetChordSortKey(string part)
        {
            if (!ControllerBinding.TryParse(part, out ControllerBinding b))
            {
                return 10000;
            }

            string code = (b.Code ?? string.Empty).Trim();

            // WinMM
            if (b.Device.Equals("WinMM", StringComparison.OrdinalIgnoreCase))
            {
                // For a WinMM code "1:B16" the captured number is 16, so that part sorts at 16.
                Match m = Regex.Match(code, @":B(\d+)$", RegexOptions.IgnoreCase);
                if (m.Success && int.TryParse(m.Groups[1].Value, out int bn))
                {
                    return bn;
                }

                if (code.IndexOf(":POV:", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return 100 + DirRank(code);
                }

                return 1000;
            }

            // XInput
            if (b.Device.Equals("XInput", StringComparison.OrdinalIgnoreCase))
            {
                // The upper-cased copy is used only for the switch. The D-pad test below uses the
                // original code with a case-insensitive comparison.
                string cu = code.ToUpperInvariant();

                int face = cu switch
                {
                    "A" => 1,
                    "B" => 2,
                    "X" => 3,
                    "Y" => 4,
                    "LB" => 5,
                    "RB" => 6,
                    "LT" => 7,
                    "RT" => 8,
                    "LS" => 9,
                    "RS" => 10,
                    "BACK" => 11,
                    "START" => 12,
                    "GUIDE" => 13,
                    _ => 0
                };

                if (face != 0)
                {
                    return face;
                }

                if (code.StartsWith("DPAD", StringComparison.OrdinalIgnoreCase))
                {
                    return 100 + DirRank(code);
                }

                return 1000;
            }

            return 1000;
        }

        /// <summary>
        /// The tests run in the order up, left, right, down, so text matching more than one takes
        /// the first. "DPadLeft" gives 2, and a WinMM "1:POV:R" gives 3 through its ":R" ending.
        /// Text matching none gives 9.
        /// </summary>
        private static int DirRank(string code)
        {
            string u = (code ?? string.Empty).ToUpperInvariant();
            if (u.Contains("UP") || u.EndsWith(":U"))
            {
                return 1;
            }
            if (u.Contains("LEFT") || u.EndsWith(":L"))
            {
                return 2;
            }
            if (u.Contains("RIGHT") || u.EndsWith(":R"))
            {
                return 3;
            }
            if (u.Contains("DOWN") || u.EndsWith(":D"))
            {
                return 4;
            }
            return 9;
        }

        /// <summary>
        /// XInput becomes "X:" plus the code, with D-pad and arrow-style names cut to U/D/L/R.
        /// WinMM buttons keep their code, such as "1:B1", and WinMM POV keeps the leading number
        /// with a direction. HID becomes "H:" plus a direction, button number or last token. Any
        /// other device is shown as Device:Code.
        /// </summary>
        private static string Shorten(ControllerBinding binding)
        {
            if (binding.Device.Equals("XInput", StringComparison.OrdinalIgnoreCase))
            {
                // Canonical is already short for XInput
                string code = binding.Code;
                if (code.Equals("DPadUp", StringComparison.OrdinalIgnoreCase)) return "X:U";
                if (code.Equals("DPadDown", StringComparison.OrdinalIgnoreCase)) return "X:D";
                if (code.Equals("DPadLeft", StringComparison.OrdinalIgnoreCase)) return "X:L";
                if (code.Equals("DPadRight", StringComparison.OrdinalIgnoreCase)) return "X:R";
                if (code.Equals("Up", StringComparison.OrdinalIgnoreCase) || code.Equals("UpKey", StringComparison.OrdinalIgnoreCase)) return "X:U";
                if (code.Equals("Down", StringComparison.OrdinalIgnoreCase) || code.Equals("DownKey", StringComparison.OrdinalIgnoreCase)) return "X:D";
                if (code.Equals("Left", StringComparison.OrdinalIgnoreCase) || code.Equals("LeftKey", StringComparison.OrdinalIgnoreCase)) return "X:L";
                if (code.Equals("Right", StringComparison.OrdinalIgnoreCase) || code.Equals("RightKey", StringComparison.OrdinalIgnoreCase)) return "X:R";

                return "X:" + code;
            }

            if (binding.Device.Equals("WinMM", StringComparison.OrdinalIgnoreCase))
            {
                // Expected forms:
                //   1:B1
                //   1:POV:U / R / D / L
                string code = binding.Code;

                // Example: "1:POV:Up" splits into prefix "1" and suffix "Up". Dir turns the suffix
                // into "U" outside Japanese, giving "1:U".
                int pov = code.IndexOf(":POV:", StringComparison.OrdinalIgnoreCase);
                if (pov >= 0)
                {
                    string prefix = code.Substring(0, pov); // "1"
                    string suffix = code.Substring(pov + ":POV:".Length).Trim(); // direction
                    return prefix + ":" + Dir(suffix);
                }
                return code;
            }

            if (binding.Device.Equals("HID", StringComparison.OrdinalIgnoreCase))
            {
                // Expected HID forms:
                //   HID:<deviceKey>:U09:<n> where <n> is 1-based
                //   HID:<deviceKey>:POV:U/D/L/R (and optional :NP)
                string code = binding.Code;
                // The HID device key is dropped from the label. "…:POV:L" gives "H:L", while a
                // suffix such as "L:NP" does not match a direction in Dir and shows as "H:L:NP".
                int pov = code.IndexOf(":POV:", StringComparison.OrdinalIgnoreCase);
                if (pov >= 0)
                {
                    string suffix = code.Substring(pov + ":POV:".Length).Trim();
                    return "H:" + Dir(suffix);
                }

                int u09 = code.IndexOf(":U09:", StringComparison.OrdinalIgnoreCase);
                // Example: "dev:U09:3" gives "H:B3". A zero, negative or non-numeric number after
                // ":U09:" falls through to the last-token rule.
                if (u09 >= 0 && int.TryParse(code.Substring(u09 + ":U09:".Length).Trim(), out int btnIndex) && btnIndex > 0)
                {
                    return "H:B" + btnIndex.ToString();
                }

                // Fallback: last token.
                string tail = code;
                // "abc:xyz" gives "H:xyz". A code with no colon, or one ending in a colon, is used
                // whole.
                int lastColon = code.LastIndexOf(':');
                if (lastColon >= 0 && lastColon + 1 < code.Length)
                {
                    tail = code.Substring(lastColon + 1);
                }
                return "H:" + tail;
            }

            return binding.Device + ":" + binding.Code;
        }

        /// <summary>
        /// Whole direction words are first cut to letters. When the current UI language code starts
        /// with "ja", the four letters map to the localized Strings values and unrecognised text is
        /// returned trimmed as given. Otherwise unrecognised text comes back upper-cased. Blank
        /// input is returned empty.
        /// </summary>
        private static string Dir(string raw)
        {
            string r = raw.Trim();
            if (r.Length == 0)
            {
                return r;
            }

            string u = r.ToUpperInvariant();
            if (u == "UP") u = "U";
            if (u == "RIGHT") u = "R";
            if (u == "DOWN") u = "D";
            if (u == "LEFT") u = "L";

            bool localize = Localization.LanguageManager.CurrentCode.StartsWith("ja", StringComparison.OrdinalIgnoreCase);
            return u switch
            {
                "U" => localize ? Strings.ControllerDirUp : "U",
                "R" => localize ? Strings.ControllerDirRight : "R",
                "D" => localize ? Strings.ControllerDirDown : "D",
                "L" => localize ? Strings.ControllerDirLeft : "L",
                _ => localize ? r : u
            };
        }
    }
}
