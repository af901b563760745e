// LuxuryChallengerForm names the per-mode challenger settings by these short names.
global using ModeTextSettings = BrivaNix.AppSettings.HudLuxuryChallengerModeTextSettings;
global using ModeOutlineSettings = BrivaNix.AppSettings.HudLuxuryChallengerModeOutlineSettings;
global using ModeGlowSettings = BrivaNix.AppSettings.HudLuxuryChallengerModeGlowSettings;
global using ModeDoubleBorderSettings = BrivaNix.AppSettings.HudLuxuryChallengerModeDoubleBorderSettings;
