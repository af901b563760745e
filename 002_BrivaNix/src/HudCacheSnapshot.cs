using System.Drawing;

namespace BrivaNix
{
    /// <summary>
    /// Copy of Form1's cached HUD values (hudCache*), taken and put back as a whole. Colours are
    /// ARGB; the nullable values are unset until the HUD or the saved settings supply them.
    /// default(HudCacheSnapshot) is an invalid (empty) snapshot.
    /// </summary>
    internal readonly record struct HudCacheSnapshot(
        bool Valid,
        Rectangle Bounds,
        int IdleBackColor,
        int ActiveBackColor,
        int IdleTextColor,
        int ActiveTextColor,
        int IdleOpacity,
        int ActiveOpacity,
        bool AlwaysShowLastAction,
        bool AbbreviateModifiers,
        int UltraBackColor,
        int UltimateBackColor,
        bool? UltimateLuxuryEnabled,
        bool? LuxOutline,
        bool? LuxGlow,
        bool? LuxDoubleBorder,
        int? LuxStrength,
        bool? LuxChallenger,
        bool? LuxuryImageEnabled,
        string LuxuryImagePath,
        int? LuxuryUltimateBgOpacity);
}
