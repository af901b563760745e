/*
 * Lists three brush kinds: one solid fill, a linear gradient, a radial gradient.
 */
namespace BrivaNix.AppSettings
{
    internal enum HudLuxuryBrushType
    {
        Solid,
        LinearGradient,
        RadialGradient
    }
}
