namespace BrivaNix;

internal sealed partial class HudSettingsForm
{
    /// <summary>
    /// Opens the challenger theme editor for the active profile beside this dialog (modeless); the
    /// HUD, which shows the editor's working copy, stays in front while it is open (even while
    /// Settings has dropped its TopMost). An open editor is brought forward.
    /// </summary>
    partial void OpenLuxuryChallengerEditor()
    {
        var open = OwnedForms.OfType<LuxuryChallengerForm>().FirstOrDefault();
        if (open != null)
        {
            open.Activate();
            return;
        }
        var editor = new LuxuryChallengerForm();
        bool hudWasTopMost = _hud.TopMost;
        _hud.TopMost = true;
        _hud.BringToFront();
        editor.FormClosed += delegate
        {
            if (!_hud.IsDisposed) _hud.TopMost = hudWasTopMost;
        };
        editor.Show(this);
    }
}
