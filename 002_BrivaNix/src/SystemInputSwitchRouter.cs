using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using BrivaNix.AppSettings;

namespace BrivaNix
{
    /// <summary>
    /// One keyboard event as seen by the system-input-switch router. VirtualKeyCode, ScanCode,
    /// Flags and KeyboardLayout come from the low-level hook when there is one.
    /// </summary>
    internal sealed class SystemInputSwitchRawEvent
    {
        public Keys KeyCode { get; set; }
        public Keys Modifiers { get; set; }
        public int VirtualKeyCode { get; set; }
        public int ScanCode { get; set; }
        public int Flags { get; set; }
        public IntPtr KeyboardLayout { get; set; }
        public bool IsKeyDown { get; set; }
        public Keys[] RawPressedKeys { get; set; }
    }

    /// <summary>
    /// Result of routing a raw event. A known route names a "SYS:" canonical id; a probe candidate
    /// is an IME-like key whose signature is not known yet, with CanonicalId holding a suggestion.
    /// </summary>
    internal sealed class SystemInputSwitchRoute
    {
        public bool IsSystemInputSwitch { get; set; }
        public bool IsKnown { get; set; }
        public bool IsProbeCandidate { get; set; }
        public string CanonicalId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public string RawSignature { get; set; } = string.Empty;
    }

    /// <summary>
    /// Turns the IME and input-language keys of Japanese, Korean and Chinese keyboards into
    /// canonical "SYS:" input ids. Signatures the user registers are kept in MapPath and win over
    /// the built-in rules.
    /// </summary>
    internal sealed class SystemInputSwitchRouter
    {
        private const string Prefix = "SYS:";
        private const int LangJapanese = 0x11;
        private const int LangKorean = 0x12;
        private const int LangChinese = 0x04;

        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        private static readonly Dictionary<string, string> BuiltInDisplayNames = new(StringComparer.OrdinalIgnoreCase)
        {
            ["SYS:JP_HANKAKU_ZENKAKU"] = "半角/全角",
            ["SYS:JP_KANA_ROMAJI"] = "カタカナ/ひらがな",
            ["SYS:JP_CAPS_EISU"] = "英数",
            ["SYS:IME_CONVERT"] = "変換",
            ["SYS:IME_NONCONVERT"] = "無変換",
            ["SYS:IME_MODECHANGE"] = "IME切替",
            ["SYS:KR_HANGUL"] = "한/영",
            ["SYS:KR_HANJA"] = "한자",
            ["SYS:CN_IME_TOGGLE"] = "中/英",
            ["SYS:ALT_KANA"] = "Alt+カタカナ/ひらがな",
            ["SYS:CTRL_KANA"] = "Ctrl+カタカナ/ひらがな"
        };

        private readonly object _gate = new object();
        private readonly Dictionary<string, SignatureEntry> _registered = new(StringComparer.Ordinal);

        public static string MapPath => Path.Combine(AppPaths.SettingsRoot, "system.input.switch.map.json");

        public SystemInputSwitchRouter()
        {
            try
            {
                if (!File.Exists(MapPath)) return;
                var file = JsonSerializer.Deserialize<SignatureMapFile>(File.ReadAllText(MapPath), JsonOptions);
                foreach (var entry in file?.Signatures ?? new List<SignatureEntry>())
                {
                    if (entry != null && !string.IsNullOrWhiteSpace(entry.Signature) && IsCanonicalId(entry.CanonicalId))
                        _registered[entry.Signature] = entry;
                }
            }
            catch (Exception ex)
            {
                try { AppLogger.Info("[SYS_SWITCH_MAP] load failed: " + ex.GetType().Name); } catch { }
            }
        }

        /// <summary>
        /// True for "SYS:" (any case) followed by a name.
        /// </summary>
        public static bool IsCanonicalId(string id)
        {
            string t = (id ?? string.Empty).Trim();
            return t.Length > Prefix.Length && t.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
        }

        public string GetDisplayName(string canonicalId)
        {
            string id = (canonicalId ?? string.Empty).Trim();
            lock (_gate)
            {
                foreach (var entry in _registered.Values)
                {
                    if (string.Equals(entry.CanonicalId, id, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(entry.DisplayName))
                        return entry.DisplayName;
                }
            }
            return BuiltInDisplayNames.TryGetValue(id, out var name) ? name : id;
        }

        /// <summary>
        /// Makes rawSignature a known switch for canonicalId and saves the map. A blank signature
        /// or a non-canonical id is ignored.
        /// </summary>
        public void RegisterSignature(string rawSignature, string canonicalId, string displayName)
        {
            if (string.IsNullOrWhiteSpace(rawSignature) || !IsCanonicalId(canonicalId)) return;
            List<SignatureEntry> snapshot;
            lock (_gate)
            {
                _registered[rawSignature] = new SignatureEntry
                {
                    Signature = rawSignature,
                    CanonicalId = canonicalId.Trim(),
                    DisplayName = string.IsNullOrWhiteSpace(displayName) ? canonicalId.Trim() : displayName.Trim()
                };
                snapshot = new List<SignatureEntry>(_registered.Values);
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(MapPath)!);
                string json = JsonSerializer.Serialize(new SignatureMapFile { Signatures = snapshot }, JsonOptions);
                SafeFilePersistence.WriteAllTextAtomic(MapPath, json, backupExisting: true);
            }
            catch (Exception ex)
            {
                try { AppLogger.Info("[SYS_SWITCH_MAP] save failed: " + ex.GetType().Name); } catch { }
            }
        }

        public SystemInputSwitchRoute Route(SystemInputSwitchRawEvent raw)
        {
            var route = new SystemInputSwitchRoute();
            if (raw == null) return route;

            int vk = raw.VirtualKeyCode != 0 ? raw.VirtualKeyCode & 0xFF : (int)(raw.KeyCode & Keys.KeyCode);
            route.RawSignature = BuildSignature(raw, vk);

            SignatureEntry registered;
            lock (_gate) _registered.TryGetValue(route.RawSignature, out registered);
            if (registered != null)
            {
                route.IsSystemInputSwitch = true;
                route.IsKnown = true;
                route.CanonicalId = registered.CanonicalId;
                route.DisplayName = registered.DisplayName;
                route.Reason = "Registered";
                return route;
            }

            string builtIn = ClassifyBuiltIn(vk, ModifierTag(raw), (int)((long)raw.KeyboardLayout & 0x3FF));
            if (builtIn != null)
            {
                route.IsSystemInputSwitch = true;
                route.IsKnown = true;
                route.CanonicalId = builtIn;
                route.DisplayName = GetDisplayName(builtIn);
                route.Reason = "BuiltIn";
                return route;
            }

            if (IsImeLikeVirtualKey(vk))
            {
                route.IsSystemInputSwitch = true;
                route.IsProbeCandidate = true;
                route.CanonicalId = $"SYS:VK_{vk:X2}";
                route.DisplayName = route.CanonicalId;
                route.Reason = "UnknownSignature";
                return route;
            }

            route.Reason = "NotSystemInputSwitch";
            return route;
        }

        /// <summary>
        /// The signature names the key (virtual key, scan code, extended bit), the Alt/Ctrl/Shift
        /// state and the input language, e.g. "VK=F3;SC=29;E=0;MOD=NONE;LANG=0411".
        /// </summary>
        private static string BuildSignature(SystemInputSwitchRawEvent raw, int vk)
        {
            int lang = (int)((long)raw.KeyboardLayout & 0xFFFF);
            return $"VK={vk:X2};SC={raw.ScanCode & 0x1FF:X2};E={raw.Flags & 1};MOD={ModifierTag(raw)};LANG={lang:X4}";
        }

        private static string ModifierTag(SystemInputSwitchRawEvent raw)
        {
            bool Held(params Keys[] keys)
            {
                if (raw.RawPressedKeys == null) return false;
                foreach (Keys k in raw.RawPressedKeys)
                    if (Array.IndexOf(keys, k & Keys.KeyCode) >= 0) return true;
                return false;
            }

            if ((raw.Modifiers & Keys.Alt) != 0 || Held(Keys.Menu, Keys.LMenu, Keys.RMenu)) return "ALT";
            if ((raw.Modifiers & Keys.Control) != 0 || Held(Keys.ControlKey, Keys.LControlKey, Keys.RControlKey)) return "CTRL";
            if ((raw.Modifiers & Keys.Shift) != 0 || Held(Keys.ShiftKey, Keys.LShiftKey, Keys.RShiftKey)) return "SHIFT";
            return "NONE";
        }

        private static string ClassifyBuiltIn(int vk, string mod, int primaryLang)
        {
            switch (vk)
            {
                case 0xF3: // VK_OEM_AUTO
                case 0xF4: // VK_OEM_ENLW
                    return "SYS:JP_HANKAKU_ZENKAKU";
                case 0x19: // VK_KANJI / VK_HANJA
                    if (primaryLang == LangKorean) return "SYS:KR_HANJA";
                    if (primaryLang == LangChinese) return "SYS:CN_IME_TOGGLE";
                    return "SYS:JP_HANKAKU_ZENKAKU";
                case 0x15: // VK_KANA / VK_HANGUL
                case 0xF2: // VK_OEM_COPY (Katakana/Hiragana)
                    if (mod == "ALT") return "SYS:ALT_KANA";
                    if (mod == "CTRL") return "SYS:CTRL_KANA";
                    if (vk == 0x15 && primaryLang == LangKorean) return "SYS:KR_HANGUL";
                    return "SYS:JP_KANA_ROMAJI";
                case 0x1C: // VK_CONVERT
                    return "SYS:IME_CONVERT";
                case 0x1D: // VK_NONCONVERT
                    return "SYS:IME_NONCONVERT";
                case 0x1E: // VK_ACCEPT
                case 0x1F: // VK_MODECHANGE
                case 0xF6: // VK_ATTN
                    if (mod == "ALT") return "SYS:ALT_KANA";
                    if (mod == "CTRL") return "SYS:CTRL_KANA";
                    if (primaryLang == LangChinese) return "SYS:CN_IME_TOGGLE";
                    return "SYS:IME_MODECHANGE";
                case 0xF0: // VK_OEM_ATTN (Eisu)
                    return "SYS:JP_CAPS_EISU";
                case 0x14: // VK_CAPITAL is Eisu on Japanese layouts
                    return primaryLang == LangJapanese ? "SYS:JP_CAPS_EISU" : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// IME control keys (0x15-0x1F without Escape) and the OEM IME keys 0xF0-0xF6.
        /// </summary>
        private static bool IsImeLikeVirtualKey(int vk)
        {
            return (vk >= 0x15 && vk <= 0x1F && vk != 0x1B) || (vk >= 0xF0 && vk <= 0xF6);
        }

        private sealed class SignatureMapFile
        {
            public List<SignatureEntry> Signatures { get; set; } = new List<SignatureEntry>();
        }

        private sealed class SignatureEntry
        {
            public string Signature { get; set; } = string.Empty;
            public string CanonicalId { get; set; } = string.Empty;
            public string DisplayName { get; set; } = string.Empty;
        }
    }
}
