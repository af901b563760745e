/*
 * Holds the main UI theme model: a Classic or Web2 mode string, six built-in Web2 color presets
 * plus a Custom marker, and the helpers that move colors between MainSettings and the drawing
 * code. Colors live in MainSettings as packed ARGB ints. ApplyPreset copies a MainUiThemePreset
 * into those fields, and MarkCustom only relabels them after a hand edit. PaletteFrom reads them
 * back into a MainUiThemePalette of Color values, swapping low-alpha colors for defaults and
 * snapping the gradient angle. Mode and preset strings are matched case-insensitively, and
 * anything unrecognized falls back to Classic or DarkCyber.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Media;
using System.Text.Json;
using System.Drawing;
using System.Windows.Forms;
using NAudio.Wave;

namespace BrivaNix.AppSettings
{
    static class MainUiThemeOptions
    {
        /// <summary>
        /// These constants are the canonical spellings stored in settings; NormalizeMode maps any
        /// casing of them back onto these exact strings.
        /// </summary>
        public const string Classic = "Classic";
        public const string Web2 = "Web2";

        /// <summary>
        /// PresetCustom marks colors edited by hand and has no palette of its own, so GetPreset
        /// serves DarkCyberPreset when given it.
        /// </summary>
        public const string PresetDarkCyber = "DarkCyber";
        public const string PresetPurpleNeon = "PurpleNeon";
        public const string PresetGreenTerminal = "GreenTerminal";
        public const string PresetGoldBlack = "GoldBlack";
        public const string PresetCrimsonCarbon = "CrimsonCarbon";
        public const string PresetSimpleDark = "SimpleDark";
        public const string PresetCustom = "Custom";
        /// <summary>
        /// Zero is one of the four angles NormalizeGradientAngle keeps, so this default passes
        /// through normalization unchanged.
        /// </summary>
        public const int DefaultGradientAngle = 0;

        /// <summary>
        /// Holds the six built-in ids without Custom, in the order OfficialPresetIds returns them.
        /// </summary>
        private static readonly string[] OfficialPresetIdsInternal = new[]
        {
            PresetDarkCyber,
            PresetPurpleNeon,
            PresetGreenTerminal,
            PresetGoldBlack,
            PresetCrimsonCarbon,
            PresetSimpleDark
        };

        // Default generic values
        public static readonly int DefaultBack = Color.FromArgb(8, 12, 20).ToArgb();
        /// <summary>
        /// Each Default value is a packed ARGB int with alpha 255, because the three-argument
        /// FromArgb is opaque. DarkCyberPreset is built from exactly these values, so PaletteFrom's
        /// fallbacks and a DarkCyber reset produce the same colors.
        /// </summary>
        public static readonly int DefaultPanel = Color.FromArgb(12, 18, 30).ToArgb();
        public static readonly int DefaultCard = Color.FromArgb(18, 27, 44).ToArgb();
        public static readonly int DefaultText = Color.FromArgb(239, 246, 255).ToArgb();
        public static readonly int DefaultSubText = Color.FromArgb(164, 185, 214).ToArgb();
        public static readonly int DefaultBorder = Color.FromArgb(42, 184, 255).ToArgb();
        public static readonly int DefaultInputBack = Color.FromArgb(6, 10, 18).ToArgb();
        public static readonly int DefaultInputText = Color.FromArgb(244, 249, 255).ToArgb();
        public static readonly int DefaultButtonBack = Color.FromArgb(22, 38, 61).ToArgb();
        public static readonly int DefaultButtonText = Color.FromArgb(236, 246, 255).ToArgb();
        public static readonly int DefaultSaveBack = Color.FromArgb(190, 42, 66).ToArgb();
        public static readonly int DefaultSaveText = Color.White.ToArgb();
        public static readonly int DefaultGradientStart = Color.FromArgb(32, 210, 255).ToArgb();
        public static readonly int DefaultGradientEnd = Color.FromArgb(117, 87, 255).ToArgb();

        // 6 official presets
        private static readonly MainUiThemePreset DarkCyberPreset = new MainUiThemePreset(
            PresetDarkCyber, DefaultBack, DefaultPanel, DefaultCard, DefaultText, DefaultSubText, DefaultBorder,
            DefaultInputBack, DefaultInputText, DefaultButtonBack, DefaultButtonText,
            DefaultSaveBack, DefaultSaveText, DefaultGradientStart, DefaultGradientEnd, true, DefaultGradientAngle);

        /// <summary>
        /// Constructor arguments are positional: back, panel, card, text, subtext, border, input
        /// back and text, button back and text, save back and text, gradient start and end,
        /// gradient flag, angle. Reordering two lines swaps colors between roles without any
        /// compile error.
        /// </summary>
        private static readonly MainUiThemePreset PurpleNeonPreset = new MainUiThemePreset(
            PresetPurpleNeon,
            Color.FromArgb(14, 9, 22).ToArgb(),
            Color.FromArgb(23, 13, 37).ToArgb(),
            Color.FromArgb(31, 18, 49).ToArgb(),
            Color.FromArgb(250, 244, 255).ToArgb(),
            Color.FromArgb(207, 179, 226).ToArgb(),
            Color.FromArgb(213, 73, 255).ToArgb(),
            Color.FromArgb(10, 6, 17).ToArgb(),
            Color.FromArgb(252, 248, 255).ToArgb(),
            Color.FromArgb(45, 25, 63).ToArgb(),
            Color.FromArgb(250, 244, 255).ToArgb(),
            Color.FromArgb(193, 45, 80).ToArgb(),
            Color.White.ToArgb(),
            Color.FromArgb(158, 78, 255).ToArgb(),
            Color.FromArgb(255, 66, 179).ToArgb(),
            true,
            DefaultGradientAngle);

        private static readonly MainUiThemePreset GreenTerminalPreset = new MainUiThemePreset(
            PresetGreenTerminal,
            Color.FromArgb(6, 14, 12).ToArgb(),
            Color.FromArgb(9, 25, 20).ToArgb(),
            Color.FromArgb(13, 35, 27).ToArgb(),
            Color.FromArgb(229, 255, 242).ToArgb(),
            Color.FromArgb(151, 211, 180).ToArgb(),
            Color.FromArgb(44, 224, 137).ToArgb(),
            Color.FromArgb(3, 10, 8).ToArgb(),
            Color.FromArgb(235, 255, 245).ToArgb(),
            Color.FromArgb(17, 48, 36).ToArgb(),
            Color.FromArgb(229, 255, 242).ToArgb(),
            Color.FromArgb(174, 48, 63).ToArgb(),
            Color.White.ToArgb(),
            Color.FromArgb(44, 224, 137).ToArgb(),
            Color.FromArgb(69, 214, 242).ToArgb(),
            true,
            DefaultGradientAngle);

        private static readonly MainUiThemePreset GoldBlackPreset = new MainUiThemePreset(
            PresetGoldBlack,
            Color.FromArgb(12, 10, 7).ToArgb(),
            Color.FromArgb(24, 19, 11).ToArgb(),
            Color.FromArgb(34, 26, 14).ToArgb(),
            Color.FromArgb(255, 247, 223).ToArgb(),
            Color.FromArgb(211, 190, 143).ToArgb(),
            Color.FromArgb(236, 177, 63).ToArgb(),
            Color.FromArgb(8, 7, 4).ToArgb(),
            Color.FromArgb(255, 250, 235).ToArgb(),
            Color.FromArgb(47, 36, 18).ToArgb(),
            Color.FromArgb(255, 244, 218).ToArgb(),
            Color.FromArgb(177, 45, 45).ToArgb(),
            Color.White.ToArgb(),
            Color.FromArgb(240, 185, 77).ToArgb(),
            Color.FromArgb(242, 122, 62).ToArgb(),
            true,
            DefaultGradientAngle);

        private static readonly MainUiThemePreset CrimsonCarbonPreset = new MainUiThemePreset(
            PresetCrimsonCarbon,
            Color.FromArgb(15, 8, 10).ToArgb(),
            Color.FromArgb(29, 13, 17).ToArgb(),
            Color.FromArgb(40, 18, 23).ToArgb(),
            Color.FromArgb(255, 241, 244).ToArgb(),
            Color.FromArgb(221, 167, 177).ToArgb(),
            Color.FromArgb(255, 76, 109).ToArgb(),
            Color.FromArgb(10, 5, 7).ToArgb(),
            Color.FromArgb(255, 246, 248).ToArgb(),
            Color.FromArgb(55, 23, 30).ToArgb(),
            Color.FromArgb(255, 241, 244).ToArgb(),
            Color.FromArgb(183, 43, 61).ToArgb(),
            Color.White.ToArgb(),
            Color.FromArgb(255, 75, 112).ToArgb(),
            Color.FromArgb(255, 122, 61).ToArgb(),
            true,
            DefaultGradientAngle);

        private static readonly MainUiThemePreset SimpleDarkPreset = new MainUiThemePreset(
            PresetSimpleDark,
            Color.FromArgb(18, 18, 20).ToArgb(),
            Color.FromArgb(25, 25, 29).ToArgb(),
            Color.FromArgb(32, 32, 37).ToArgb(),
            Color.FromArgb(242, 242, 245).ToArgb(),
            Color.FromArgb(180, 180, 188).ToArgb(),
            Color.FromArgb(108, 117, 138).ToArgb(),
            Color.FromArgb(15, 15, 18).ToArgb(),
            Color.FromArgb(245, 245, 247).ToArgb(),
            Color.FromArgb(43, 43, 50).ToArgb(),
            Color.FromArgb(240, 240, 244).ToArgb(),
            Color.FromArgb(176, 45, 58).ToArgb(),
            Color.White.ToArgb(),
            Color.FromArgb(102, 112, 133).ToArgb(),
            Color.FromArgb(152, 162, 179).ToArgb(),
            true,
            DefaultGradientAngle);

        /// <summary>
        /// Exposes the backing array typed as a read-only list, giving the six official ids in
        /// declaration order.
        /// </summary>
        public static IReadOnlyList<string> OfficialPresetIds => OfficialPresetIdsInternal;

        /// <summary>
        /// Only a case-insensitive match of Web2 yields Web2. Null, empty, Classic and any other
        /// string all become Classic, so "web2" gives "Web2" and "Web 2" gives "Classic".
        /// </summary>
        public static string NormalizeMode(string? value)
        {
            return string.Equals(value, Web2, StringComparison.OrdinalIgnoreCase)
                ? Web2
                : Classic;
        }

        /// <summary>
        /// Goes through NormalizeMode, so null and unknown strings count as Classic.
        /// </summary>
        public static bool IsWeb2(string? value)
        {
            return string.Equals(NormalizeMode(value), Web2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the canonical spelling of a known preset, so "goldblack" gives "GoldBlack".
        /// DarkCyber needs no branch because it is the result for null, empty and every unknown
        /// string.
        /// </summary>
        public static string NormalizePreset(string? value)
        {
            if (string.Equals(value, PresetPurpleNeon, StringComparison.OrdinalIgnoreCase))
                return PresetPurpleNeon;
            if (string.Equals(value, PresetGreenTerminal, StringComparison.OrdinalIgnoreCase))
                return PresetGreenTerminal;
            if (string.Equals(value, PresetGoldBlack, StringComparison.OrdinalIgnoreCase))
                return PresetGoldBlack;
            if (string.Equals(value, PresetCrimsonCarbon, StringComparison.OrdinalIgnoreCase))
                return PresetCrimsonCarbon;
            if (string.Equals(value, PresetSimpleDark, StringComparison.OrdinalIgnoreCase))
                return PresetSimpleDark;
            if (string.Equals(value, PresetCustom, StringComparison.OrdinalIgnoreCase))
                return PresetCustom;

            return PresetDarkCyber;
        }

        /// <summary>
        /// Every value except Custom counts as official, including null and unknown ids, because
        /// those normalize to DarkCyber.
        /// </summary>
        public static bool IsOfficialPreset(string? value)
        {
            string normalized = NormalizePreset(value);
            return !string.Equals(normalized, PresetCustom, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reduces the angle to 0..359, where the +360 is needed because C# % keeps the sign of
        /// negatives. It then picks the closest of 0, 45, 90 and 135 by plain difference, without
        /// wrapping around 360. So -315 becomes 45 and stays 45, 100 becomes 90, and anything from
        /// 113 through 359 becomes 135.
        /// </summary>
        public static int NormalizeGradientAngle(int value)
        {
            int normalized = value % 360;
            if (normalized < 0)
                normalized += 360;

            int[] supported = { 0, 45, 90, 135 };
            int best = supported[0];
            int bestDistance = int.MaxValue;
            foreach (int candidate in supported)
            {
                int distance = Math.Abs(normalized - candidate);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Returns the value re-packed through Color, or the fallback when its alpha byte is below
        /// 32. Nearly invisible colors with alpha 0 through 31 are replaced, while alpha 32 and
        /// above passes through unchanged.
        /// </summary>
        public static int NormalizeArgb(int value, int fallback)
        {
            try
            {
                var color = Color.FromArgb(value);
                if (color.A < 32)
                    return fallback;
                return color.ToArgb();
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Custom and unknown ids both reach the default arm and get DarkCyberPreset. The result is
        /// a shared static instance that exposes only getters.
        /// </summary>
        public static MainUiThemePreset GetPreset(string? presetId)
        {
            string normalized = NormalizePreset(presetId);
            return normalized switch
            {
                PresetPurpleNeon => PurpleNeonPreset,
                PresetGreenTerminal => GreenTerminalPreset,
                PresetGoldBlack => GoldBlackPreset,
                PresetCrimsonCarbon => CrimsonCarbonPreset,
                PresetSimpleDark => SimpleDarkPreset,
                _ => DarkCyberPreset
            };
        }

        /// <summary>
        /// Overwrites every Web2 color, the gradient flag and the angle, and also forces the main
        /// theme to Web2. The stored id comes from the resolved preset, so passing Custom or an
        /// unknown id records DarkCyber, not the string passed in. Null settings does nothing.
        /// </summary>
        public static void ApplyPreset(MainSettings? settings, string? presetId)
        {
            if (settings is null)
                return;

            var preset = GetPreset(presetId);
            settings.MainUiTheme = Web2;
            settings.MainUiWeb2Preset = preset.Id;
            settings.MainUiWeb2BackColor = preset.Back;
            settings.MainUiWeb2PanelColor = preset.Panel;
            settings.MainUiWeb2CardColor = preset.Card;
            settings.MainUiWeb2TextColor = preset.Text;
            settings.MainUiWeb2SubTextColor = preset.SubText;
            settings.MainUiWeb2BorderColor = preset.Border;
            settings.MainUiWeb2InputBackColor = preset.InputBack;
            settings.MainUiWeb2InputTextColor = preset.InputText;
            settings.MainUiWeb2ButtonBackColor = preset.ButtonBack;
            settings.MainUiWeb2ButtonTextColor = preset.ButtonText;
            settings.MainUiWeb2SaveBackColor = preset.SaveBack;
            settings.MainUiWeb2SaveTextColor = preset.SaveText;
            settings.MainUiWeb2GradientEnabled = preset.GradientEnabled;
            settings.MainUiWeb2GradientStartColor = preset.GradientStart;
            settings.MainUiWeb2GradientEndColor = preset.GradientEnd;
            settings.MainUiWeb2GradientAngle = preset.GradientAngle;
        }

        /// <summary>
        /// Switches to Web2 and relabels the preset as Custom but leaves every color as it is, so
        /// the current colors become the custom palette.
        /// </summary>
        public static void MarkCustom(MainSettings? settings)
        {
            if (settings is null)
                return;

            settings.MainUiTheme = Web2;
            settings.MainUiWeb2Preset = PresetCustom;
        }

        /// <summary>
        /// Builds a palette from the stored ints: each color passes through NormalizeArgb with its
        /// matching default, the gradient flag defaults to true, and the angle is snapped. With
        /// null settings every ?? branch fires, and the result equals the DarkCyber preset.
        /// </summary>
        public static MainUiThemePalette PaletteFrom(MainSettings? settings)
        {
            return new MainUiThemePalette(
                NormalizeArgb(settings?.MainUiWeb2BackColor ?? DefaultBack, DefaultBack),
                NormalizeArgb(settings?.MainUiWeb2PanelColor ?? DefaultPanel, DefaultPanel),
                NormalizeArgb(settings?.MainUiWeb2CardColor ?? DefaultCard, DefaultCard),
                NormalizeArgb(settings?.MainUiWeb2TextColor ?? DefaultText, DefaultText),
                NormalizeArgb(settings?.MainUiWeb2SubTextColor ?? DefaultSubText, DefaultSubText),
                NormalizeArgb(settings?.MainUiWeb2BorderColor ?? DefaultBorder, DefaultBorder),
                NormalizeArgb(settings?.MainUiWeb2InputBackColor ?? DefaultInputBack, DefaultInputBack),
                NormalizeArgb(settings?.MainUiWeb2InputTextColor ?? DefaultInputText, DefaultInputText),
                NormalizeArgb(settings?.MainUiWeb2ButtonBackColor ?? DefaultButtonBack, DefaultButtonBack),
                NormalizeArgb(settings?.MainUiWeb2ButtonTextColor ?? DefaultButtonText, DefaultButtonText),
                NormalizeArgb(settings?.MainUiWeb2SaveBackColor ?? DefaultSaveBack, DefaultSaveBack),
                NormalizeArgb(settings?.MainUiWeb2SaveTextColor ?? DefaultSaveText, DefaultSaveText),
                NormalizeArgb(settings?.MainUiWeb2GradientStartColor ?? DefaultGradientStart, DefaultGradientStart),
                NormalizeArgb(settings?.MainUiWeb2GradientEndColor ?? DefaultGradientEnd, DefaultGradientEnd),
                settings?.MainUiWeb2GradientEnabled ?? true,
                NormalizeGradientAngle(settings?.MainUiWeb2GradientAngle ?? DefaultGradientAngle));
        }

        /// <summary>
        /// Resets through ApplyPreset, which also sets the theme to Web2 instead of leaving the
        /// mode untouched.
        /// </summary>
        public static void ResetWeb2(MainSettings? settings)
        {
            ApplyPreset(settings, PresetDarkCyber);
        }
    }

    /// <summary>
    /// An immutable set of packed ARGB colors for one preset; only the angle is normalized on
    /// construction, and the colors are stored as given.
    /// </summary>
    sealed class MainUiThemePreset
    {
        public MainUiThemePreset(
            string id,
            int back,
            int panel,
            int card,
            int text,
            int subText,
            int border,
            int inputBack,
            int inputText,
            int buttonBack,
            int buttonText,
            int saveBack,
            int saveText,
            int gradientStart,
            int gradientEnd,
            bool gradientEnabled,
            int gradientAngle)
        {
            Id = id;
            Back = back;
            Panel = panel;
            Card = card;
            Text = text;
            SubText = subText;
            Border = border;
            InputBack = inputBack;
            InputText = inputText;
            ButtonBack = buttonBack;
            ButtonText = buttonText;
            SaveBack = saveBack;
            SaveText = saveText;
            GradientStart = gradientStart;
            GradientEnd = gradientEnd;
            GradientEnabled = gradientEnabled;
            GradientAngle = MainUiThemeOptions.NormalizeGradientAngle(gradientAngle);
        }

        public string Id { get; }
        public int Back { get; }
        public int Panel { get; }
        public int Card { get; }
        public int Text { get; }
        public int SubText { get; }
        public int Border { get; }
        public int InputBack { get; }
        public int InputText { get; }
        public int ButtonBack { get; }
        public int ButtonText { get; }
        public int SaveBack { get; }
        public int SaveText { get; }
        public int GradientStart { get; }
        public int GradientEnd { get; }
        public bool GradientEnabled { get; }
        public int GradientAngle { get; }
    }

    /// <summary>
    /// Unpacks ARGB ints into Color values for drawing. Colors are not checked here, since
    /// PaletteFrom has already filtered them; the angle is snapped again, which leaves an already
    /// snapped value unchanged.
    /// </summary>
    sealed class MainUiThemePalette
    {
        public MainUiThemePalette(
            int back,
            int panel,
            int card,
            int text,
            int subText,
            int border,
            int inputBack,
            int inputText,
            int buttonBack,
            int buttonText,
            int saveBack,
            int saveText,
            int gradientStart,
            int gradientEnd,
            bool gradientEnabled,
            int gradientAngle)
        {
            Back = Color.FromArgb(back);
            Panel = Color.FromArgb(panel);
            Card = Color.FromArgb(card);
            Text = Color.FromArgb(text);
            SubText = Color.FromArgb(subText);
            Border = Color.FromArgb(border);
            InputBack = Color.FromArgb(inputBack);
            InputText = Color.FromArgb(inputText);
            ButtonBack = Color.FromArgb(buttonBack);
            ButtonText = Color.FromArgb(buttonText);
            SaveBack = Color.FromArgb(saveBack);
            SaveText = Color.FromArgb(saveText);
            GradientStart = Color.FromArgb(gradientStart);
            GradientEnd = Color.FromArgb(gradientEnd);
            GradientEnabled = gradientEnabled;
            GradientAngle = MainUiThemeOptions.NormalizeGradientAngle(gradientAngle);

            // The disabled colors are fixed and follow neither settings nor preset, so every theme
            // greys out controls with the same two colors.
            DisabledBack = Color.FromArgb(43, 45, 56);
            DisabledText = Color.FromArgb(115, 122, 145);
        }

        public Color Back { get; }
        public Color Panel { get; }
        public Color Card { get; }
        public Color Text { get; }
        public Color SubText { get; }
        public Color Border { get; }
        public Color InputBack { get; }
        public Color InputText { get; }
        public Color ButtonBack { get; }
        public Color ButtonText { get; }
        public Color SaveBack { get; }
        public Color SaveText { get; }
        public Color GradientStart { get; }
        public Color GradientEnd { get; }
        public bool GradientEnabled { get; }
        public int GradientAngle { get; }

        public Color DisabledBack { get; }
        public Color DisabledText { get; }
    }
}
