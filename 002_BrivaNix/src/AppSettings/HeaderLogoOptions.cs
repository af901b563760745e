/*
 * Defines the allowed header-logo modes, font presets, colour palettes and size steps as
 * constants, and normalizes stored values onto them. Each Normalize method matches
 * case-insensitively and returns the canonical constant. Null or unknown input falls back to a
 * fixed default. The lookup methods normalize first, so they always produce a known name.
 */
using System;

namespace BrivaNix.AppSettings
{
    internal static class HeaderLogoOptions
    {
        public const string ModeImage = "Image";
        public const string ModeTextUltimateShift = "TextUltimateShift";
        public const string ModeTextUsc = "TextUsc";

        public static readonly string[] Modes = { ModeImage, ModeTextUltimateShift, ModeTextUsc };

        public const string FontBahnschrift = "Bahnschrift";
        public const string FontSegoeUi = "SegoeUI";
        public const string FontArialBlack = "ArialBlack";
        public const string FontImpact = "Impact";
        public const string FontMeiryo = "Meiryo";
        public const string FontConsolas = "Consolas";

        public static readonly string[] FontPresets = { FontBahnschrift, FontSegoeUi, FontArialBlack, FontImpact, FontMeiryo, FontConsolas };

        public const string PalettePinkNeon = "PinkNeon";
        public const string PaletteBlueCyber = "BlueCyber";
        public const string PaletteGreenTerminal = "GreenTerminal";
        public const string PaletteGold = "Gold";
        public const string PaletteWhiteSimple = "WhiteSimple";

        public static readonly string[] Palettes = { PalettePinkNeon, PaletteBlueCyber, PaletteGreenTerminal, PaletteGold, PaletteWhiteSimple };

        public static readonly int[] SizePercents = { 85, 100, 115, 130 };

        /// <summary>
        /// Anything other than the two text modes, including null or "image", yields ModeImage. A
        /// casing variant such as "textusc" returns "TextUsc".
        /// </summary>
        public static string NormalizeMode(string? value)
        {
            if (string.Equals(value, ModeTextUltimateShift, StringComparison.OrdinalIgnoreCase)) return ModeTextUltimateShift;
            if (string.Equals(value, ModeTextUsc, StringComparison.OrdinalIgnoreCase)) return ModeTextUsc;
            return ModeImage;
        }

        /// <summary>
        /// Bahnschrift is the fallback. So "segoeui" becomes "SegoeUI", while "Segoe UI" with a
        /// space, null, or an unknown name becomes "Bahnschrift".
        /// </summary>
        public static string NormalizeFontPreset(string? value)
        {
            if (string.Equals(value, FontSegoeUi, StringComparison.OrdinalIgnoreCase)) return FontSegoeUi;
            if (string.Equals(value, FontArialBlack, StringComparison.OrdinalIgnoreCase)) return FontArialBlack;
            if (string.Equals(value, FontImpact, StringComparison.OrdinalIgnoreCase)) return FontImpact;
            if (string.Equals(value, FontMeiryo, StringComparison.OrdinalIgnoreCase)) return FontMeiryo;
            if (string.Equals(value, FontConsolas, StringComparison.OrdinalIgnoreCase)) return FontConsolas;
            return FontBahnschrift;
        }

        public static string NormalizePalette(string? value)
        {
            if (string.Equals(value, PaletteBlueCyber, StringComparison.OrdinalIgnoreCase)) return PaletteBlueCyber;
            if (string.Equals(value, PaletteGreenTerminal, StringComparison.OrdinalIgnoreCase)) return PaletteGreenTerminal;
            if (string.Equals(value, PaletteGold, StringComparison.OrdinalIgnoreCase)) return PaletteGold;
            if (string.Equals(value, PaletteWhiteSimple, StringComparison.OrdinalIgnoreCase)) return PaletteWhiteSimple;
            return PalettePinkNeon;
        }

        /// <summary>
        /// Zero or negative means unset and maps to 100. Other values clamp to 75..140: 50 gives
        /// 75, 115 stays 115, and 200 gives 140. The accepted range is wider than the SizePercents
        /// steps.
        /// </summary>
        public static int NormalizeSizePercent(int value)
        {
            if (value <= 0) return 100;
            return Math.Max(75, Math.Min(140, value));
        }

        public static string LogoTextForMode(string? mode)
        {
            // Normalization folds unknown values into ModeImage, so image mode and
            // TextUltimateShift both give "ULTIMATE SHIFT". Only TextUsc gives "USC".
            return NormalizeMode(mode) switch
            {
                ModeTextUsc => "USC",
                _ => "ULTIMATE SHIFT"
            };
        }

        /// <summary>
        /// Adds a weight to the label, such as "Meiryo UI Bold", where FontFamilyName below gives
        /// the bare family "Meiryo UI". Impact carries no Bold suffix in either method.
        /// </summary>
        public static string FontDisplayName(string? preset)
        {
            return NormalizeFontPreset(preset) switch
            {
                FontSegoeUi => "Segoe UI Bold",
                FontArialBlack => "Arial Black",
                FontImpact => FontImpact,
                FontMeiryo => "Meiryo UI Bold",
                FontConsolas => "Consolas Bold",
                _ => "Bahnschrift Bold"
            };
        }

        public static string FontFamilyName(string? preset)
        {
            return NormalizeFontPreset(preset) switch
            {
                FontSegoeUi => "Segoe UI",
                FontArialBlack => "Arial Black",
                FontImpact => FontImpact,
                FontMeiryo => "Meiryo UI",
                FontConsolas => FontConsolas,
                _ => FontBahnschrift
            };
        }
    }
}
