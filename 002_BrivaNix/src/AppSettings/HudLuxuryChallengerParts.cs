using System;
using System.Collections.Generic;

namespace BrivaNix.AppSettings
{
    /// <summary>
    /// A solid colour or a linear/radial gradient. Solid uses the first stop; Linear uses AngleDeg;
    /// Radial uses CenterX/CenterY/Radius, given as fractions of the painted area.
    /// </summary>
    internal sealed class HudLuxuryBrushSpec
    {
        public HudLuxuryBrushType Type { get; set; } = HudLuxuryBrushType.Solid;
        public double AngleDeg { get; set; } = 0.0;
        public double CenterX { get; set; } = 0.5;
        public double CenterY { get; set; } = 0.5;
        public double Radius { get; set; } = 1.0;
        /// <summary>
        /// Stops may be null or hold null entries after loading; Clone copes with both.
        /// </summary>
        public List<HudLuxuryColorStop> Stops { get; set; } = new();
        public HudLuxuryBrushAnimation Animation { get; set; } = new();

        /// <summary>
        /// Deep copy: stops and animation are copied too, so the clone can be edited alone.
        /// </summary>
        public HudLuxuryBrushSpec Clone()
        {
            var stops = new List<HudLuxuryColorStop>();
            // Null lists and null stops are skipped, so the clone always has a non-null list
            // without null entries.
            foreach (var s in Stops ?? new List<HudLuxuryColorStop>())
                if (s != null) stops.Add(s.Clone());
            return new HudLuxuryBrushSpec
            {
                Type = Type,
                AngleDeg = AngleDeg,
                CenterX = CenterX,
                CenterY = CenterY,
                Radius = Radius,
                Stops = stops,
                Animation = Animation?.Clone() ?? new HudLuxuryBrushAnimation()
            };
        }

        /// <summary>Opaque white solid fill, the same as the presets' baseline text fill.</summary>
        public static HudLuxuryBrushSpec CreateDefaultTextFill() => Solid(unchecked((int)0xFFFFFFFF));

        /// <summary>
        /// Each call builds a new stop list, so brushes made here never share stops.
        /// </summary>
        internal static HudLuxuryBrushSpec Solid(int argb) => new()
        {
            Type = HudLuxuryBrushType.Solid,
            Stops = new List<HudLuxuryColorStop> { new HudLuxuryColorStop { Position = 0.0, Argb = argb } }
        };
    }

    // The per-mode defaults below follow the baseline that LuxuryChallengerForm.ResetVisualPresetBase
    // sets; Override stays off so a fresh config follows the HUD's own luxury settings.

    sealed class HudLuxuryChallengerOutlineConfig
    {
        /// <summary>
        /// Each mode gets its own instance, so editing one mode's outline leaves the others alone.
        /// </summary>
        public HudLuxuryChallengerModeOutlineSettings Default { get; set; } = new();
        public HudLuxuryChallengerModeOutlineSettings Hyper { get; set; } = new();
        public HudLuxuryChallengerModeOutlineSettings Ultra { get; set; } = new();
        public HudLuxuryChallengerModeOutlineSettings Ultimate { get; set; } = new();
    }

    /// <summary>
    /// Unlike the other per-mode parts, outline has no Override flag and is enabled by default.
    /// </summary>
    sealed class HudLuxuryChallengerModeOutlineSettings
    {
        public bool Enabled { get; set; } = true;
        // 1..16
        public int Strength { get; set; } = 3;
        /// <summary>
        /// Black at alpha 0xE6, that is 230 of 255.
        /// </summary>
        public HudLuxuryBrushSpec Brush { get; set; } = HudLuxuryBrushSpec.Solid(unchecked((int)0xE6000000));
    }

    sealed class HudLuxuryChallengerGlowConfig
    {
        public HudLuxuryChallengerModeGlowSettings Default { get; set; } = new();
        public HudLuxuryChallengerModeGlowSettings Hyper { get; set; } = new();
        public HudLuxuryChallengerModeGlowSettings Ultra { get; set; } = new();
        public HudLuxuryChallengerModeGlowSettings Ultimate { get; set; } = new();
    }

    sealed class HudLuxuryChallengerModeGlowSettings
    {
        public bool Override { get; set; } = false;
        public bool Enabled { get; set; } = false;
        // 1..24
        public int Strength { get; set; } = 4;
        /// <summary>
        /// White at alpha 0xDC, that is 220 of 255.
        /// </summary>
        public HudLuxuryBrushSpec Brush { get; set; } = HudLuxuryBrushSpec.Solid(unchecked((int)0xDCFFFFFF));
    }

    sealed class HudLuxuryChallengerDoubleBorderConfig
    {
        public HudLuxuryChallengerModeDoubleBorderSettings Default { get; set; } = new();
        public HudLuxuryChallengerModeDoubleBorderSettings Hyper { get; set; } = new();
        public HudLuxuryChallengerModeDoubleBorderSettings Ultra { get; set; } = new();
        public HudLuxuryChallengerModeDoubleBorderSettings Ultimate { get; set; } = new();
    }

    sealed class HudLuxuryChallengerModeDoubleBorderSettings
    {
        public bool Override { get; set; } = false;
        public bool Enabled { get; set; } = false;
        public float OuterThickness { get; set; } = 1.0f;
        public float InnerThickness { get; set; } = 1.0f;
        // A negative gap makes the two borders overlap.
        public float GapPx { get; set; } = 1.5f;
        /// <summary>
        /// Both borders start at width 1 with a 1.5 gap, so by default they do not overlap.
        /// </summary>
        public HudLuxuryBrushSpec OuterBrush { get; set; } = HudLuxuryBrushSpec.Solid(unchecked((int)0xFFFFFFFF));
        /// <summary>
        /// Grey of 0xDC on each channel at alpha 220.
        /// </summary>
        public HudLuxuryBrushSpec InnerBrush { get; set; } = HudLuxuryBrushSpec.Solid(unchecked((int)0xDCDCDCDC));
    }

    sealed class HudLuxuryChallengerImageConfig
    {
        public HudLuxuryChallengerModeImageSettings Default { get; set; } = new();
        public HudLuxuryChallengerModeImageSettings Hyper { get; set; } = new();
        public HudLuxuryChallengerModeImageSettings Ultra { get; set; } = new();
        public HudLuxuryChallengerModeImageSettings Ultimate { get; set; } = new();
    }

    sealed class HudLuxuryChallengerModeImageSettings
    {
        public bool Override { get; set; } = false;
        public bool Enabled { get; set; } = false;
        /// <summary>
        /// An empty path means no image has been chosen.
        /// </summary>
        public string ImagePath { get; set; } = "";
    }

    sealed class HudLuxuryChallengerBackgroundConfig
    {
        public HudLuxuryChallengerModeBackgroundSettings Default { get; set; } = new();
        public HudLuxuryChallengerModeBackgroundSettings Hyper { get; set; } = new();
        public HudLuxuryChallengerModeBackgroundSettings Ultra { get; set; } = new();
        public HudLuxuryChallengerModeBackgroundSettings Ultimate { get; set; } = new();
    }

    sealed class HudLuxuryChallengerModeBackgroundSettings
    {
        public bool Override { get; set; } = false;
        public bool ColorOverride { get; set; } = false;
        /// <summary>
        /// Opaque black.
        /// </summary>
        public int Argb { get; set; } = unchecked((int)0xFF000000);
        // 0..100, background opacity behind the Ultimate luxury image.
        public int OpacityPercent { get; set; } = 100;
    }

    sealed class HudLuxuryChallengerSoundConfig
    {
        /// <summary>
        /// CreateDefault returns a new instance for each mode, so the modes share no sound
        /// settings.
        /// </summary>
        public HudLuxuryChallengerModeSoundSettings Default { get; set; } = HudLuxuryChallengerModeSoundSettings.CreateDefault();
        public HudLuxuryChallengerModeSoundSettings Hyper { get; set; } = HudLuxuryChallengerModeSoundSettings.CreateDefault();
        public HudLuxuryChallengerModeSoundSettings Ultra { get; set; } = HudLuxuryChallengerModeSoundSettings.CreateDefault();
        public HudLuxuryChallengerModeSoundSettings Ultimate { get; set; } = HudLuxuryChallengerModeSoundSettings.CreateDefault();
    }

    /// <summary>
    /// Sound of one mode (or of one label). RelPath is the common sound; with UsePerTriggerSounds
    /// each trigger X plays RelPathOnX, falling back to RelPath when that is empty and
    /// FallbackToCommonSoundIfTriggerUnset is on. PlaybackModeOnX "" means the global PlaybackMode
    /// ("finish", "restart" or "overlap"); CooldownMsOnX 0 means no cooldown of its own.
    /// </summary>
    internal sealed class HudLuxuryChallengerModeSoundSettings
    {
        public bool Override { get; set; }
        public bool Enabled { get; set; }
        public string RelPath { get; set; } = "";
        public bool UsePerTriggerSounds { get; set; }
        public bool FallbackToCommonSoundIfTriggerUnset { get; set; } = true;
        public bool PreferEnterOverModeChange { get; set; } = true;
        public bool AllowMultipleTriggersSameMoment { get; set; }
        public bool DebounceEnabled { get; set; }
        // 0..2000
        public int DebounceMs { get; set; }
        // 50..300
        public int PlaybackRatePercent { get; set; } = 100;
        // 1..400
        public int VolumePercent { get; set; } = 100;
        /// <summary>
        /// "default" is the device key used when no particular output is chosen.
        /// </summary>
        public string OutputDeviceKey { get; set; } = "default";
        // 0..100
        public int ReverbPercent { get; set; }
        /// <summary>
        /// One of "finish", "restart" or "overlap"; the per-trigger PlaybackModeOnX values override
        /// it when not empty.
        /// </summary>
        public string PlaybackMode { get; set; } = "finish";
        public string PresetKey { get; set; } = "standard";
        public bool EnableAdvancedOptions { get; set; }
        public bool FadeInEnabled { get; set; }
        public int FadeInMs { get; set; } = 20;
        public bool FadeOutEnabled { get; set; }
        public int FadeOutMs { get; set; } = 60;
        public bool LoopEnabled { get; set; }
        // 0..600000
        public int LoopIntervalMs { get; set; } = 100;
        public bool ToastAlsoOnHide { get; set; }
        public bool ActionRepeatSameText { get; set; }

        /// <summary>
        /// Of all the triggers, only mode change is on by default.
        /// </summary>
        public bool TriggerOnModeChange { get; set; } = true;
        public string RelPathOnModeChange { get; set; } = "";
        public string PlaybackModeOnModeChange { get; set; } = "";
        public int CooldownMsOnModeChange { get; set; }
        public bool TriggerOnEnterHyper { get; set; }
        public string RelPathOnEnterHyper { get; set; } = "";
        public string PlaybackModeOnEnterHyper { get; set; } = "";
        public int CooldownMsOnEnterHyper { get; set; }
        public bool TriggerOnExitHyper { get; set; }
        public string RelPathOnExitHyper { get; set; } = "";
        public string PlaybackModeOnExitHyper { get; set; } = "";
        public int CooldownMsOnExitHyper { get; set; }
        public bool TriggerOnEnterUltra { get; set; }
        public string RelPathOnEnterUltra { get; set; } = "";
        public string PlaybackModeOnEnterUltra { get; set; } = "";
        public int CooldownMsOnEnterUltra { get; set; }
        public bool TriggerOnExitUltra { get; set; }
        public string RelPathOnExitUltra { get; set; } = "";
        public string PlaybackModeOnExitUltra { get; set; } = "";
        public int CooldownMsOnExitUltra { get; set; }
        public bool TriggerOnEnterUltimate { get; set; }
        public string RelPathOnEnterUltimate { get; set; } = "";
        public string PlaybackModeOnEnterUltimate { get; set; } = "";
        public int CooldownMsOnEnterUltimate { get; set; }
        public bool TriggerOnExitUltimate { get; set; }
        public string RelPathOnExitUltimate { get; set; } = "";
        public string PlaybackModeOnExitUltimate { get; set; } = "";
        public int CooldownMsOnExitUltimate { get; set; }
        public bool TriggerOnToast { get; set; }
        public string RelPathOnToast { get; set; } = "";
        public string PlaybackModeOnToast { get; set; } = "";
        public int CooldownMsOnToast { get; set; }
        public bool TriggerOnAction { get; set; }
        public string RelPathOnAction { get; set; } = "";
        public string PlaybackModeOnAction { get; set; } = "";
        public int CooldownMsOnAction { get; set; }

        /// <summary>
        /// Returns a new instance on every call; the constructor defaults are the defaults.
        /// </summary>
        public static HudLuxuryChallengerModeSoundSettings CreateDefault() => new();
    }
}
