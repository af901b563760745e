using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNix.AppSettings
{
    /// <summary>
    /// Translation shortcut and result-window options, saved inside MainSettings.
    /// Shortcut is the logical key (F13-F24, blank when unset) that triggers a translation; PhysicalTrigger is an
    /// optional captured chord. WindowX/WindowY of int.MinValue mean "no saved position".
    /// </summary>
    internal sealed class TranslationSettings
    {
        public const string DefaultShortcutKey = "";

        public bool Enabled { get; set; }
        public string Shortcut { get; set; } = DefaultShortcutKey;
        public string PhysicalTrigger { get; set; } = "";
        public string DefaultTargetLanguage { get; set; } = "en";
        public string LastTargetLanguage { get; set; } = "";
        public List<string> AdditionalLanguages { get; set; } = new();
        public bool AutoCopyOutgoingTranslation { get; set; }

        public string ThemeMode { get; set; } = "Dark";
        public int BackgroundArgb { get; set; } = unchecked((int)0xFF1E1E1E);
        public int TextArgb { get; set; } = unchecked((int)0xFFFFFFFF);
        public int BackgroundOpacityPercent { get; set; } = 90;
        public int TextOpacityPercent { get; set; } = 100;
        public string FontFamily { get; set; } = "";
        public float FontSize { get; set; } = 12f;
        public bool FontBold { get; set; }
        public int WrapCharacters { get; set; } = 40;
        public bool BlankLineAfterSentence { get; set; }

        public bool AlwaysVisible { get; set; }
        public bool AlwaysOnTop { get; set; } = true;
        public bool Locked { get; set; }
        public bool ClickThrough { get; set; }
        public bool BorderVisible { get; set; } = true;
        public int BorderArgb { get; set; } = unchecked((int)0xFF5A6E96);
        public int BorderSize { get; set; } = 1;
        public bool OperationUiFocusOnly { get; set; }

        /// <summary>
        /// int.MinValue is the "no saved position" marker; Normalize leaves the position alone, so
        /// the marker survives it.
        /// </summary>
        public int WindowX { get; set; } = int.MinValue;
        public int WindowY { get; set; } = int.MinValue;
        public int WindowWidth { get; set; } = 480;
        public int WindowHeight { get; set; } = 240;

        public static TranslationSettings CreateDefaults(bool enabled)
        {
            var settings = new TranslationSettings { Enabled = enabled };
            // Runs the same rules as a loaded file; the blank default shortcut stays blank.
            settings.Normalize();
            return settings;
        }

        /// <summary>
        /// Puts every value back in range: the shortcut one of F13-F24 or blank, opacities 10-100,
        /// sizes within what the result window can show, and language tags trimmed and unique.
        /// </summary>
        public void Normalize()
        {
            Shortcut = NormalizeShortcut(Shortcut);
            PhysicalTrigger = (PhysicalTrigger ?? "").Trim();
            // Set before the list below, which drops any entry equal to the default language.
            DefaultTargetLanguage = string.IsNullOrWhiteSpace(DefaultTargetLanguage) ? "en" : DefaultTargetLanguage.Trim();
            LastTargetLanguage = (LastTargetLanguage ?? "").Trim();
            // Order is kept and the first spelling of a case-insensitive duplicate wins: [" fr",
            // "FR", "en"] with default "en" gives ["fr"].
            AdditionalLanguages = (AdditionalLanguages ?? new List<string>())
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .Select(code => code.Trim())
                .Where(code => !string.Equals(code, DefaultTargetLanguage, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (!string.Equals(ThemeMode, "Light", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(ThemeMode, "Custom", StringComparison.OrdinalIgnoreCase))
                ThemeMode = "Dark";
            BackgroundOpacityPercent = Clamp(BackgroundOpacityPercent, 10, 100);
            TextOpacityPercent = Clamp(TextOpacityPercent, 10, 100);
            FontFamily = (FontFamily ?? "").Trim();
            // Both comparisons are false for NaN, so without the NaN test it would pass both
            // bounds; infinity is caught by the upper bound.
            if (float.IsNaN(FontSize) || FontSize < 8f) FontSize = 8f;
            if (FontSize > 48f) FontSize = 48f;
            WrapCharacters = Clamp(WrapCharacters, 10, 200);
            BorderSize = Clamp(BorderSize, 0, 10);
            WindowWidth = Clamp(WindowWidth, 200, 4000);
            WindowHeight = Clamp(WindowHeight, 80, 3000);
        }

        private static string NormalizeShortcut(string value)
        {
            string text = (value ?? "").Trim();
            // Case-insensitive, and numeric text parses too: "f13" and "124" both come back as
            // "F13".
            if (Enum.TryParse(text, true, out System.Windows.Forms.Keys key) && key >= System.Windows.Forms.Keys.F13 && key <= System.Windows.Forms.Keys.F24)
                return key.ToString();
            return DefaultShortcutKey;
        }

        private static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);

        public TranslationSettings Clone()
        {
            // MemberwiseClone shares reference members; strings are immutable, so only the list
            // needs its own copy.
            var copy = (TranslationSettings)MemberwiseClone();
            copy.AdditionalLanguages = new List<string>(AdditionalLanguages ?? new List<string>());
            return copy;
        }

        public void CopyFrom(TranslationSettings source)
        {
            if (source == null) return;
            // This also copies the list reference, which is replaced by a copy just below so the
            // two objects never share it.
            foreach (var property in typeof(TranslationSettings).GetProperties())
                property.SetValue(this, property.GetValue(source));
            AdditionalLanguages = new List<string>(source.AdditionalLanguages ?? new List<string>());
        }

        public bool ContentEquals(TranslationSettings other)
        {
            if (other == null) return false;
            foreach (var property in typeof(TranslationSettings).GetProperties())
            {
                // The list is compared on its own below, since Equals would compare list
                // references.
                if (property.Name == nameof(AdditionalLanguages)) continue;
                if (!Equals(property.GetValue(this), property.GetValue(other))) return false;
            }
            // Order- and case-sensitive, unlike the case-insensitive dedupe in Normalize; a null
            // list equals an empty one.
            return (AdditionalLanguages ?? new List<string>()).SequenceEqual(other.AdditionalLanguages ?? new List<string>(), StringComparer.Ordinal);
        }
    }
}
