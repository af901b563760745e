namespace BrivaNix;

internal sealed partial class HudSettingsForm
{
    /// <summary>Opens the challenger theme editor for the active profile as a modal dialog.</summary>
    partial void OpenLuxuryChallengerEditor()
    {
        using var editor = new LuxuryChallengerForm();
        editor.ShowDialog(this);
    }
}
