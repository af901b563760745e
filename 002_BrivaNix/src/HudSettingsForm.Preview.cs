namespace BrivaNix;

sealed class UsDisplayNameTarget
{
    public HudSettingsForm.HudPreviewMode Mode { get; set; }

    /// <summary>
    /// Derived view of Mode: setting false maps to Default, so any other preview mode is lost when
    /// written through this property.
    /// </summary>
    public bool ForHyper
    {
        get => Mode == HudSettingsForm.HudPreviewMode.Hyper;
        set => Mode = value ? HudSettingsForm.HudPreviewMode.Hyper : HudSettingsForm.HudPreviewMode.Default;
    }

    public int TabIndex { get; set; }
    public int ButtonIndex { get; set; }
    public string Key { get; set; } = "";

    public string TabTitle { get; set; } = "";
    public string ButtonTitle { get; set; } = "";
    public string InputText { get; set; } = "";
    public string OutputText { get; set; } = "";
}
