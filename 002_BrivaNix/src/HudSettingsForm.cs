namespace BrivaNix;

/// <summary>
/// HUD settings dialog.
/// </summary>
internal sealed partial class HudSettingsForm : Form
{
    internal enum HudPreviewMode
    {
        Default,
        Hyper,
        Ultra,
        Ultimate
    }
}
