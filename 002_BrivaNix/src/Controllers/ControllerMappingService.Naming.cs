using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace BrivaNix.Controllers;

/// <summary>
/// Canonical storage/display keys for persisted controller bindings — single algorithm, zero drift.
/// </summary>
internal static class PadLabelKey
{
    /// <summary>
    /// Produce a stable key for storage AND lookup. Idempotent: applying it twice
    /// yields the same output. Format rules:
    ///   1. Trim whitespace.
    ///   2. Single-part token: parse (XInput/X/WinMM/HID/J2/B0/key:K/etc.) -> canonical ToString().
    ///      Unparseable tokens fall back to a trimmed verbatim string.
    ///   3. Chord (contains "+"): parse each part, dedupe, sort by device group and then
    ///      OrdinalIgnoreCase, join with "+".
    /// </summary>
    public static string NormalizeForStorage(string? controllerBindingText)
    {
        if (string.IsNullOrWhiteSpace(controllerBindingText)) return string.Empty;
        var trimmed = controllerBindingText.Trim();
        // A token without '+' is never split, so a single binding keeps any internal colons
        // intact; every '+' is treated as a chord separator.
        if (!trimmed.Contains('+'))
            return NormalizeSingle(trimmed);

        // Chord: split, normalize each part, dedupe via HashSet (preserves first-occurrence
        // order while collapsing duplicates case-insensitively), then sort the survivors
        // with a device-priority comparator so output reads "XInput-before-WinMM-before-
        // key:*" rather than alphabetical surprises.
        var parts = trimmed.Split('+');
        var list = new System.Collections.Generic.List<string>(parts.Length);
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in parts)
        {
            var n = NormalizeSingle(p);
            // Dedupe runs on normalized text, so "X:A+XInput:a" collapses to one part because both
            // normalize to the same XInput key and the set ignores case.
            if (!string.IsNullOrWhiteSpace(n) && seen.Add(n))
                list.Add(n);
        }

        // A chord made only of separators or blanks, such as "+ +", normalizes to empty rather
        // than to a stray "+".
        if (list.Count == 0) return string.Empty;
        // A single surviving part is returned as is, so a chord that dedupes to one part is stored
        // like a single token.
        if (list.Count == 1) return list[0];
        // Group ranges: XInput 1001-1900, WinMM from 2000, HID 3000, keys and mouse from 4001,
        // unknown 9000. Equal keys fall back to the name, so the output order does not depend on
        // the input order.
        list.Sort(CompareChordPart);
        return string.Join("+", list);
    }

    /// <summary>
    /// Lookup deliberately shares the storage algorithm, so a key built at lookup time matches the
    /// saved one.
    /// </summary>
    public static string NormalizeForLookup(string? controllerBindingText)
    {
        return NormalizeForStorage(controllerBindingText);
    }

    /// <summary>
    /// Split a (possibly chord) normalized or raw controller string into ordered parts.
    /// Empty or whitespace-only input yields an empty array.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> SplitNormalizedChordParts(string? controllerBindingText)
    {
        var n = NormalizeForStorage(controllerBindingText);
        if (string.IsNullOrWhiteSpace(n)) return Array.Empty<string>();
        // The text is already normalized, so splitting on '+' gives the same sorted, deduped parts
        // that were stored.
        return n.Split('+').Select(x => (x ?? string.Empty).Trim()).Where(x => x.Length > 0).ToArray();
    }

    public static bool LooksLikeWinMMCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return false;
        var c = code.Trim();
        if (!c.StartsWith("J", StringComparison.OrdinalIgnoreCase)) return false;
        int i = 1;
        while (i < c.Length && char.IsDigit(c[i])) i++;
        // At least one digit and then a colon are required: "J2:B0" passes, while "J:B0", "J2" and
        // "J2B0" fail.
        return i > 1 && i < c.Length && c[i] == ':';
    }

    private static string NormalizeSingle(string? controllerBindingText)
    {
        if (string.IsNullOrWhiteSpace(controllerBindingText)) return string.Empty;
        var t = controllerBindingText.Trim();
        if (ControllerBinding.TryParse(t, out var parsed))
        {
            if (parsed.Device.Equals("XInput", StringComparison.OrdinalIgnoreCase)) return parsed.ToString();
            if (parsed.Device.Equals("WinMM", StringComparison.OrdinalIgnoreCase)) return "WinMM:" + NormalizeWinMMCode(parsed.Code);
            if (parsed.Device.Equals("HID", StringComparison.OrdinalIgnoreCase)) return "HID:" + NormalizeHidCode(parsed.Code);
            return parsed.ToString();
        }
        // The short "X:" prefix is only rewritten when ControllerBinding cannot parse the token,
        // and an empty remainder falls through unchanged.
        if (t.StartsWith("X:", StringComparison.OrdinalIgnoreCase))
        {
            var raw = t.Substring(2).Trim();
            if (!string.IsNullOrWhiteSpace(raw)) return "XInput:" + raw;
        }
        // Bare WinMM codes without a device prefix, such as "J1:B3", gain the "WinMM:" prefix so
        // they match their prefixed form.
        if (LooksLikeWinMMCode(t)) return "WinMM:" + NormalizeWinMMCode(t);
        return t;
    }

    /// <summary>
    /// Sort comparator for chord parts so the UI reads naturally:
    /// XInput canonical names first, then WinMM buttons (J#:B##), then WinMM POV (J#:POV:U/L/R/D),
    /// then HID, then keys, then unknowns.
    /// WinMM button numbers (e.g. "B0", "B1", "B2") are compared as integers, not strings,
    /// so B10 doesn't sort before B2.
    /// </summary>
    private static int CompareChordPart(string? a, string? b)
    {
        int ka = GetChordSortKey(a ?? string.Empty);
        int kb = GetChordSortKey(b ?? string.Empty);
        int c = ka.CompareTo(kb);
        if (c != 0) return c;
        // The ordinal tie-break makes the order total, which keeps the result idempotent when
        // parts share a sort key.
        return StringComparer.OrdinalIgnoreCase.Compare(a ?? string.Empty, b ?? string.Empty);
    }

    private static int GetChordSortKey(string part)
    {
        if (ControllerBinding.TryParse(part, out var b))
        {
            var code = (b.Code ?? string.Empty).Trim();

            // WinMM (joystick). Priority: buttons by index, then POV directions, then everything else.
            if (b.Device.Equals("WinMM", StringComparison.OrdinalIgnoreCase))
            {
                const int buttonsBase = 2000;

                // Extract the joystick index: J2:B0 -> 200, J10:B3 -> 1000.
                int joyIdx = 0;
                try
                {
                    var normalized = NormalizeWinMMCode(code);
                    if (normalized.StartsWith("J", StringComparison.OrdinalIgnoreCase))
                    {
                        int i = 1; while (i < normalized.Length && char.IsDigit(normalized[i])) i++;
                        // Example: "J2:B5" gives joyIdx 200, so its key is 2000 + 200 + 5 = 2205.
                        if (i > 1 && int.TryParse(normalized.Substring(1, i - 1), out var n)) joyIdx = Math.Max(0, n) * 100;
                    }
                }
                catch { /* leave joyIdx at 0 */ }

                // WinMM button: code ends with ":B<n>" -> buttons sort group.
                int bIdx = code.IndexOf(":B", StringComparison.OrdinalIgnoreCase);
                if (bIdx >= 0 && int.TryParse(code.Substring(bIdx + 2), out var bn))
                    return buttonsBase + joyIdx + bn;

                // WinMM POV: POV direction -> direction rank after the buttons.
                if (code.IndexOf(":POV:", StringComparison.OrdinalIgnoreCase) >= 0)
                    return buttonsBase + joyIdx + 1000 + DirRank(code);

                // Anything else in WinMM (pure axis, etc.) sorts to the back of the joystick group.
                return buttonsBase + joyIdx + 5000;
            }

            // XInput
            if (b.Device.Equals("XInput", StringComparison.OrdinalIgnoreCase))
            {
                var cu = code.ToUpperInvariant();
                // Button ordering: A < B < X < Y < shoulders < triggers < sticks < back/start/guide
                switch (cu)
                {
                    case "A": return 1001;
                    case "B": return 1002;
                    case "X": return 1003;
                    case "Y": return 1004;
                    case "LB": return 1005;
                    case "RB": return 1006;
                    case "LT": return 1007;
                    case "RT": return 1008;
                    case "LS": return 1009;
                    case "RS": return 1010;
                    case "BACK": return 1011;
                    case "START": return 1012;
                    case "GUIDE": return 1013;
                    default:
                        // DPad / D-pad direction
                        if (code.StartsWith("DPAD", StringComparison.OrdinalIgnoreCase))
                            return 1100 + DirRank(code); // 1101..1104 by direction
                        // XInput codes that are not listed sort after the d-pad and stay inside
                        // the XInput group.
                        return 1900;
                }
            }

            // HID
            if (b.Device.Equals("HID", StringComparison.OrdinalIgnoreCase))
                return 3000;
        }
        if (Enum.TryParse<Keys>(part, true, out var k))
        {
            // Strip modifier flags; modifier keys and mouse buttons lead the 4000 group.
            k = (Keys)(((int)k) & 0xFFFF);
            switch (k)
            {
                case Keys.ControlKey: case Keys.LControlKey: case Keys.RControlKey: return 4001;
                case Keys.ShiftKey: case Keys.LShiftKey: case Keys.RShiftKey: return 4002;
                case Keys.Menu: case Keys.LMenu: case Keys.RMenu: return 4003;
                case Keys.LWin: case Keys.RWin: return 4004;
                case Keys.LButton: return 4101;
                case Keys.RButton: return 4102;
                case Keys.MButton: return 4103;
                case Keys.XButton1: return 4104;
                case Keys.XButton2: return 4105;
                // Other keys sort by key code after the modifiers and mouse buttons. Example:
                // Keys.A (65) gives 5065.
                default: return 5000 + (int)k;
            }
        }

        // Unknown tokens sort to the very back.
        return 9000;
    }

    private static int DirRank(string? code)
    {
        var c = (code ?? string.Empty).ToUpperInvariant();
        // The checks run in order, so a code that contains several direction words takes the first
        // match. "DPADLEFT" ranks 2, and a code with no direction ranks 9.
        if (c.Contains("UP") || c.EndsWith(":U")) return 1;
        if (c.Contains("LEFT") || c.EndsWith(":L")) return 2;
        if (c.Contains("RIGHT") || c.EndsWith(":R")) return 3;
        if (c.Contains("DOWN") || c.EndsWith(":D")) return 4;
        return 9;
    }

    private static string NormalizeWinMMCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return string.Empty;
        var c = code.Trim();
        if (!c.StartsWith("J", StringComparison.OrdinalIgnoreCase)) return c;
        int i = 1;
        while (i < c.Length && char.IsDigit(c[i])) i++;
        return c;
    }

    private static string NormalizeHidCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return string.Empty;
        var c = code.Trim();
        // Codes that already start with "*:" are returned unchanged, which keeps normalization
        // idempotent.
        if (c.StartsWith("*:", StringComparison.OrdinalIgnoreCase)) return c;
        int idx = c.IndexOf(':');
        // Everything before the first colon is replaced with "*", so "1234:B3" becomes "*:B3".
        // Codes with no colon, or with nothing after it, are kept unchanged.
        if (idx > 0 && idx + 1 < c.Length) return "*" + c.Substring(idx);
        return c;
    }
}

/// <summary>
/// Built-in passthrough button mappings for known controllers, picked by their VID/PID key.
/// </summary>
internal static class PassthroughMapDefaults
{
    /// <summary>
    /// Returns the default per-device passthrough mapping for the supplied
    /// stable VID/PID key, or <see langword="false"/> for devices without a built-in mapping.
    /// </summary>
    internal static bool TryBuildDefault(string stableVidPidKey, out AppSettings.ControllerPerDeviceSettings map)
    {
        map = new AppSettings.ControllerPerDeviceSettings();
        if (string.IsNullOrWhiteSpace(stableVidPidKey)) return false;

        // The key is uppercased and matched with Contains, so the VID/PID fragments can appear
        // anywhere inside a longer key.
        var lowered = stableVidPidKey.Trim().ToUpperInvariant();
        // Sony VID 054C — DualShock 4 v1/v2 (PID 05C4 / 09CC) and DualSense (PID 0CE6).
        if (lowered.Contains("VID054C") && (lowered.Contains("PID05C4") || lowered.Contains("PID09CC") || lowered.Contains("PID0CE6")))
        {
            // Values are button numbers, one per logical button. This layout also maps the
            // touchpad.
            map.PassthroughMapX = 1;
            map.PassthroughMapA = 2;
            map.PassthroughMapB = 3;
            map.PassthroughMapY = 4;
            map.PassthroughMapLB = 5;
            map.PassthroughMapRB = 6;
            map.PassthroughMapLT = 7;
            map.PassthroughMapRT = 8;
            map.PassthroughMapBack = 9;
            map.PassthroughMapStart = 10;
            map.PassthroughMapLS = 11;
            map.PassthroughMapRS = 12;
            map.PassthroughMapGuide = 13;
            map.PassthroughMapTouchpad = 14;
            return true;
        }

        if (lowered.Contains("VID0E8F") && lowered.Contains("PID0003"))
        {
            // Here the face and shoulder buttons come in a different order from the other layouts,
            // and no guide or touchpad button is mapped.
            map.PassthroughMapY = 1;
            map.PassthroughMapB = 2;
            map.PassthroughMapA = 3;
            map.PassthroughMapX = 4;
            map.PassthroughMapLT = 5;
            map.PassthroughMapRT = 6;
            map.PassthroughMapLB = 7;
            map.PassthroughMapRB = 8;
            map.PassthroughMapBack = 9;
            map.PassthroughMapStart = 10;
            map.PassthroughMapLS = 11;
            map.PassthroughMapRS = 12;
            return true;
        }

        if (lowered.Contains("VID045E") && lowered.Contains("PID02FF"))
        {
            map.PassthroughMapA = 1;
            map.PassthroughMapB = 2;
            map.PassthroughMapX = 3;
            map.PassthroughMapY = 4;
            map.PassthroughMapLB = 5;
            map.PassthroughMapRB = 6;
            map.PassthroughMapBack = 7;
            map.PassthroughMapStart = 8;
            map.PassthroughMapLS = 9;
            map.PassthroughMapRS = 10;
            map.PassthroughMapLT = 11;
            map.PassthroughMapRT = 12;
            return true;
        }

        // When there is no match, the out value is always a fresh default map.
        map = new AppSettings.ControllerPerDeviceSettings();
        return false;
    }
}

internal static class ViGEmDetector
{
    public static bool IsDriverInstalled()
    {
        try
        {
            // Only the presence of the service registry key is checked; whether the service is
            // running is not.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\ViGEmBus");
            return key != null;
        }
        catch
        {
            // Any registry access error is reported as not installed, not thrown.
            return false;
        }
    }

    public static bool IsClientDllPresent()
    {
        try
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The managed client library must sit next to the executable. Without it, the native
            // library is not checked.
            if (!File.Exists(Path.Combine(baseDir, "Nefarius.ViGEm.Client.dll"))) return false;
            var native = "ViGEmClient.dll";
            // The native library is looked for in the base folder or in runtimes/<rid>/native, and
            // the rid follows the process bitness.
            var rid = Environment.Is64BitProcess ? "win-x64" : "win-x86";
            var candidates = new[]
            {
                Path.Combine(baseDir, native),
                Path.Combine(baseDir, "runtimes", rid, "native", native),
            };
            return candidates.Any(File.Exists);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// This checks the driver only; the client library files are not considered.
    /// </summary>
    public static bool IsAvailable() => IsDriverInstalled();

    /// <summary>
    /// This needs both the driver and the client library files.
    /// </summary>
    public static bool IsLikelyUsable() => IsDriverInstalled() && IsClientDllPresent();
}
