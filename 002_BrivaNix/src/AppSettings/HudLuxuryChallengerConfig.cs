/*
 * Describes the settings tree for the Luxury Challenger HUD. A root object with a schema version
 * and theme name owns one sub-object per feature, and the text part holds one independent set of
 * text settings for each mode. Every property has an initializer, so a freshly constructed tree
 * has no null children. HudLuxuryColorStop and HudLuxuryBrushAnimation offer Clone so brush data
 * can be copied without sharing instances.
 */
using System;
using System.Drawing;
using System.Text.Json;
using BrivaNix.AppSettings;

namespace BrivaNix.AppSettings
{
    sealed class HudLuxuryChallengerConfig
    {
        public int SchemaVersion { get; set; } = 1;
        public string ThemeName { get; set; } = "Challenger";
        public HudLuxuryChallengerTextConfig Text { get; set; } = new();
        public HudLuxuryChallengerOutlineConfig Outline { get; set; } = new();
        public HudLuxuryChallengerGlowConfig Glow { get; set; } = new();
        public HudLuxuryChallengerDoubleBorderConfig DoubleBorder { get; set; } = new();
        public HudLuxuryChallengerImageConfig Image { get; set; } = new();
        public HudLuxuryChallengerBackgroundConfig Background { get; set; } = new();
        public HudLuxuryChallengerSoundConfig Sound { get; set; } = new();
    }

    sealed class HudLuxuryChallengerTextConfig
    {
        /// <summary>
        /// Each mode gets its own instance from CreateDefault, so editing Hyper leaves Default,
        /// Ultra and Ultimate unchanged.
        /// </summary>
        public HudLuxuryChallengerModeTextSettings Default { get; set; } = HudLuxuryChallengerModeTextSettings.CreateDefault();
        public HudLuxuryChallengerModeTextSettings Hyper { get; set; } = HudLuxuryChallengerModeTextSettings.CreateDefault();
        public HudLuxuryChallengerModeTextSettings Ultra { get; set; } = HudLuxuryChallengerModeTextSettings.CreateDefault();
        public HudLuxuryChallengerModeTextSettings Ultimate { get; set; } = HudLuxuryChallengerModeTextSettings.CreateDefault();
    }

    sealed class HudLuxuryChallengerModeTextSettings
    {
        public string Text { get; set; } = "SHIFT + CTRL + ALT + WIN + Key";
        public string FontName { get; set; } = "";
        public float FontSize { get; set; } = 22f;
        public bool Bold { get; set; } = false;
        public bool Italic { get; set; } = false;
        public int OffsetX { get; set; } = 0;
        public int OffsetY { get; set; } = 0;
        public HudLuxuryBrushSpec FillBrush { get; set; } = HudLuxuryBrushSpec.CreateDefaultTextFill();
        public bool Vertical { get; set; } = false;
        public bool ShowModeTag { get; set; } = false;
        public bool ModeTagOnToast { get; set; } = false;
        // Tag mode in forma breve invece del nome completo
        public bool ModeTagShort { get; set; } = true;
        // Tag mode tra parentesi quadre
        public bool ModeTagBracket { get; set; } = true;
        // Tag mode come prefisso prima della label
        public bool ModeTagPrefix { get; set; } = true;

        /// <summary>
        /// Returns a new object on each call, so callers never share one default instance.
        /// </summary>
        public static HudLuxuryChallengerModeTextSettings CreateDefault() => new();
    }

    sealed class HudLuxuryColorStop
    {
        public double Position { get; set; } = 0.0;
        /// <summary>
        /// The unchecked cast is required because 0xFFFFFFFF exceeds int.MaxValue. It is stored as
        /// -1, the ARGB value with all four channels at 255.
        /// </summary>
        public int Argb { get; set; } = unchecked((int)0xFFFFFFFF);

        /// <summary>
        /// Both properties are value types, so the copy is fully independent of the source.
        /// </summary>
        public HudLuxuryColorStop Clone() => new()
        {
            Position = Position,
            Argb = Argb
        };
    }

    sealed class HudLuxuryBrushAnimation
    {
        public bool Enabled { get; set; } = false;
        public double PhaseCyclesPerSec { get; set; } = 0.0;
        public double AngleDegPerSec { get; set; } = 0.0;
        public double OrbitRadius { get; set; } = 0.0;
        public double OrbitDegPerSec { get; set; } = 0.0;
        public double RadiusPulseAmplitude { get; set; } = 0.0;
        public double RadiusPulseHz { get; set; } = 0.0;
        public int TargetFps { get; set; }
        public int TextureSize { get; set; }

        /// <summary>
        /// Active only when Enabled is set and at least one of the six motion values differs from
        /// zero by more than 1e-9, so floating-point residue counts as still. TargetFps and
        /// TextureSize are not consulted, and Enabled with all six at 0.0 returns false.
        /// </summary>
        public bool IsActive()
        {
            if (!Enabled)
                return false;

            return Math.Abs(PhaseCyclesPerSec) > 1e-9 ||
                   Math.Abs(AngleDegPerSec) > 1e-9 ||
                   Math.Abs(OrbitRadius) > 1e-9 ||
                   Math.Abs(OrbitDegPerSec) > 1e-9 ||
                   Math.Abs(RadiusPulseAmplitude) > 1e-9 ||
                   Math.Abs(RadiusPulseHz) > 1e-9;
        }

        /// <summary>
        /// Copies all nine properties. Every one is a value type, so the clone shares nothing with
        /// the source.
        /// </summary>
        public HudLuxuryBrushAnimation Clone() => new()
        {
            Enabled = Enabled,
            PhaseCyclesPerSec = PhaseCyclesPerSec,
            AngleDegPerSec = AngleDegPerSec,
            OrbitRadius = OrbitRadius,
            OrbitDegPerSec = OrbitDegPerSec,
            RadiusPulseAmplitude = RadiusPulseAmplitude,
            RadiusPulseHz = RadiusPulseHz,
            TargetFps = TargetFps,
            TextureSize = TextureSize
        };
    }
}
