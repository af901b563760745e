using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BrivaNix.AppSettings;

namespace BrivaNix;

/// <summary>
/// HUD settings dialog. Every change is applied to the live HUD at once; Cancel (after the
/// discard prompt) puts the values from the moment the dialog opened back. The layer-switch
/// sound is written to hud_standard_sound.json on OK.
/// </summary>
internal sealed partial class HudSettingsForm : Form
{
    /// <summary>
    /// The declaration order must match the items in _cmbPreview, because the selected index is
    /// cast straight to this enum.
    /// </summary>
    internal enum HudPreviewMode
    {
        Default,
        Hyper,
        Ultra,
        Ultimate
    }

    /// <summary>Every HUD value the dialog edits, so it can be compared and put back.</summary>
    private sealed record HudState(
        Rectangle Bounds, Color Idle, Color Active, Color Ultra, Color Ultimate, Color IdleText, Color ActiveText,
        int IdleOpacity, int ActiveOpacity, bool AlwaysShow, bool Abbreviate,
        bool Luxury, bool Outline, bool Glow, bool DoubleBorder, int Strength, int UltimateBgOpacity,
        bool Challenger, bool ImageEnabled, string ImagePath)
    {
        public static HudState Capture(HyperHudForm h) => new(
            h.Bounds, h.IdleColor, h.ActiveColor, h.UltraColor, h.UltimateColor, h.IdleTextColor, h.ActiveTextColor,
            h.IdleOpacityPercent, h.ActiveOpacityPercent, h.AlwaysShowLastAction, h.AbbreviateModifiers,
            h.UltimateLuxuryEnabled, h.LuxuryOutline, h.LuxuryGlow, h.LuxuryDoubleBorder, h.LuxuryStrength,
            h.LuxuryUltimateBgOpacityPercent, h.LuxuryChallengerEnabled, h.LuxuryImageEnabled, h.LuxuryImagePath ?? "");

        public void ApplyTo(HyperHudForm h)
        {
            h.Bounds = Bounds;
            h.IdleColor = Idle; h.ActiveColor = Active; h.UltraColor = Ultra; h.UltimateColor = Ultimate;
            h.IdleTextColor = IdleText; h.ActiveTextColor = ActiveText;
            h.IdleOpacityPercent = IdleOpacity; h.ActiveOpacityPercent = ActiveOpacity;
            h.AlwaysShowLastAction = AlwaysShow; h.AbbreviateModifiers = Abbreviate;
            h.UltimateLuxuryEnabled = Luxury; h.LuxuryOutline = Outline; h.LuxuryGlow = Glow; h.LuxuryDoubleBorder = DoubleBorder;
            h.LuxuryStrength = Strength; h.LuxuryUltimateBgOpacityPercent = UltimateBgOpacity;
            h.LuxuryChallengerEnabled = Challenger; h.LuxuryImageEnabled = ImageEnabled; h.LuxuryImagePath = ImagePath;
        }
    }

    private readonly HyperHudForm _hud;
    private readonly HudState _original;
    private readonly HudStandardSoundConfig _originalSound;
    private readonly HudStandardSoundConfig _sound;
    private bool _loading;
    private bool _accepted;

    private readonly NumericUpDown _numX, _numY, _numW, _numH;
    private readonly Button _btnIdle, _btnActive, _btnUltra, _btnUltimate, _btnIdleText, _btnActiveText;
    private readonly NumericUpDown _numIdleOpacity, _numActiveOpacity;
    private readonly CheckBox _chkAlwaysShow, _chkAbbrev;
    private readonly CheckBox _chkLuxury, _chkOutline, _chkGlow, _chkDoubleBorder, _chkChallenger, _chkImage;
    private readonly NumericUpDown _numStrength, _numUltimateBgOpacity;
    private readonly Label _lblImage;
    private readonly CheckBox _chkSound;
    private readonly Label _lblSound;
    private readonly ComboBox _cmbSoundMode;
    private readonly NumericUpDown _numSoundCooldown;
    private readonly ComboBox _cmbPreview;

    /// <summary>Opens the challenger theme editor (LuxuryChallengerForm), written in its own file.</summary>
    partial void OpenLuxuryChallengerEditor();

    internal HudSettingsForm(HyperHudForm hud)
    {
        _hud = hud ?? throw new ArgumentNullException(nameof(hud));
        _original = HudState.Capture(hud);
        // Loaded twice rather than copied. _sound is edited in place, while _originalSound stays
        // the baseline for IsDirty, AcceptChanges and DiscardChanges.
        _originalSound = HyperHudForm.LoadStandardSoundConfig();
        _sound = HyperHudForm.LoadStandardSoundConfig();
        // Stays true until LoadFromHud finishes, so events raised while the controls are built and
        // filled never write to the HUD or to _sound.
        _loading = true;

        Text = Strings.HudSettingsTitle;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ShowIcon = false;
        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(640, 560);
        FormClosing += HudSettingsForm_FormClosing;

        // Position and size: original values beside the edited ones.
        var grpPos = new GroupBox { Location = new Point(12, 8), Size = new Size(300, 200) };
        grpPos.Controls.Add(new Label { Text = Strings.HudSettingsOriginalColumnHeader, Location = new Point(40, 16), Size = new Size(90, 20) });
        grpPos.Controls.Add(new Label { Text = Strings.HudSettingsChangedColumnHeader, Location = new Point(140, 16), Size = new Size(90, 20) });
        _numX = AddAxisRow(grpPos, Strings.HudSettingsAxisXLabel, _original.Bounds.X, 40, -20000, 20000, "numX");
        _numY = AddAxisRow(grpPos, Strings.HudSettingsAxisYLabel, _original.Bounds.Y, 68, -20000, 20000, "numY");
        // The HUD width is limited to 80–4000 here, and the height to 30–4000 on the next line.
        _numW = AddAxisRow(grpPos, Strings.HudSettingsAxisWLabel, _original.Bounds.Width, 96, 80, 4000, "numW");
        _numH = AddAxisRow(grpPos, Strings.HudSettingsAxisHLabel, _original.Bounds.Height, 124, 30, 4000, "numH");
        grpPos.Controls.Add(MakeButton(Strings.HudSettingsMoveCenter, 10, 156, 130, MoveToCenter));
        // Restores only the bounds; colours and other settings keep their edited values.
        grpPos.Controls.Add(MakeButton(Strings.HudSettingsResetPosition, 150, 156, 140, () => { _hud.Bounds = _original.Bounds; LoadFromHud(); }));

        // Colours and opacities.
        var grpColor = new GroupBox { Location = new Point(12, 214), Size = new Size(300, 300) };
        _btnIdle = AddColorRow(grpColor, Strings.HudSettingsIdleBackLabel, 20, () => _hud.IdleColor, c => _hud.IdleColor = c);
        _btnActive = AddColorRow(grpColor, Strings.HudSettingsActiveBackLabel, 50, () => _hud.ActiveColor, c => _hud.ActiveColor = c);
        _btnUltra = AddColorRow(grpColor, Strings.HudSettingsUltraBackLabel, 80, () => _hud.UltraColor, c => _hud.UltraColor = c);
        _btnUltimate = AddColorRow(grpColor, Strings.HudSettingsUltimateBackLabel, 110, () => _hud.UltimateColor, c => _hud.UltimateColor = c);
        _btnIdleText = AddColorRow(grpColor, Strings.HudSettingsIdleTextLabel, 140, () => _hud.IdleTextColor, c => _hud.IdleTextColor = c);
        _btnActiveText = AddColorRow(grpColor, Strings.HudSettingsActiveTextLabel, 170, () => _hud.ActiveTextColor, c => _hud.ActiveTextColor = c);
        _numIdleOpacity = AddOpacityRow(grpColor, Strings.HudSettingsIdleOpacityLabel, _original.IdleOpacity, 202, 0, "numIdleOpacity", v => _hud.IdleOpacityPercent = v);
        // Active opacity cannot go below 5, while idle opacity can be 0.
        _numActiveOpacity = AddOpacityRow(grpColor, Strings.HudSettingsActiveOpacityLabel, _original.ActiveOpacity, 232, 5, "numActiveOpacity", v => _hud.ActiveOpacityPercent = v);
        grpColor.Controls.Add(MakeButton(Strings.HudSettingsResetColors, 10, 264, 140, ResetColors));
        // Restores every HUD value from opening but leaves the sound settings as edited.
        grpColor.Controls.Add(MakeButton(Strings.HudSettingsResetAll, 160, 264, 130, () => { _original.ApplyTo(_hud); LoadFromHud(); }));

        _chkAlwaysShow = AddCheck(this, Strings.HudSettingsAlwaysShow, 330, 12, 300, "chkAlwaysShow", v => _hud.AlwaysShowLastAction = v);
        _chkAbbrev = AddCheck(this, Strings.HudSettingsAbbrev, 330, 38, 300, "chkAbbrev", v => _hud.AbbreviateModifiers = v);

        // Luxury (Ultimate only).
        var grpLux = new GroupBox { Text = Strings.HudSettingsLuxury, Location = new Point(330, 66), Size = new Size(298, 200) };
        _chkLuxury = AddCheck(grpLux, Strings.HudSettingsLuxury, 10, 20, 270, "chkLuxury", v => _hud.UltimateLuxuryEnabled = v);
        _chkOutline = AddCheck(grpLux, Strings.HudSettingsLuxuryOutline, 10, 46, 90, "chkOutline", v => _hud.LuxuryOutline = v);
        _chkGlow = AddCheck(grpLux, Strings.HudSettingsLuxuryGlow, 104, 46, 90, "chkGlow", v => _hud.LuxuryGlow = v);
        _chkDoubleBorder = AddCheck(grpLux, Strings.HudSettingsLuxuryDoubleBorder, 198, 46, 90, "chkDoubleBorder", v => _hud.LuxuryDoubleBorder = v);
        grpLux.Controls.Add(new Label { Text = Strings.HudSettingsLuxuryStrength, Location = new Point(10, 76), Size = new Size(60, 20) });
        _numStrength = AddNumeric(grpLux, 74, 74, 1, 10, "numStrength", v => _hud.LuxuryStrength = v);
        grpLux.Controls.Add(new Label { Text = Strings.HudSettingsLuxuryUltimateBgOpacity, Location = new Point(140, 76), Size = new Size(90, 20) });
        _numUltimateBgOpacity = AddNumeric(grpLux, 232, 74, 0, 100, "numUltimateBgOpacity", v => _hud.LuxuryUltimateBgOpacityPercent = v);
        _chkChallenger = AddCheck(grpLux, Strings.HudSettingsLuxuryChallenger, 10, 106, 120, "chkChallenger", v => _hud.LuxuryChallengerEnabled = v);
        grpLux.Controls.Add(MakeButton(Strings.HudSettingsLuxuryAdvanced, 140, 104, 90, () => OpenLuxuryChallengerEditor()));
        _chkImage = AddCheck(grpLux, Strings.HudSettingsLuxuryImage, 10, 136, 120, "chkImage", v => _hud.LuxuryImageEnabled = v);
        grpLux.Controls.Add(MakeButton(Strings.HudSettingsLuxuryImageSelect, 140, 134, 90, SelectImage));
        _lblImage = new Label { Location = new Point(10, 166), Size = new Size(280, 20), AutoEllipsis = true };
        grpLux.Controls.Add(_lblImage);

        // Layer-switch sound (hud_standard_sound.json).
        var grpSound = new GroupBox { Text = Strings.HudSettingsStandardSoundGroup, Location = new Point(330, 272), Size = new Size(298, 150) };
        _chkSound = AddCheck(grpSound, Strings.HudSettingsStandardSoundEnable, 10, 20, 270, "chkSound", v => _sound.Enabled = v);
        grpSound.Controls.Add(MakeButton(Strings.HudSettingsStandardSoundSelect, 10, 46, 86, SelectSound));
        grpSound.Controls.Add(MakeButton(Strings.HudSettingsStandardSoundClear, 102, 46, 86, () => { _sound.RelPath = ""; LoadFromHud(); }));
        grpSound.Controls.Add(MakeButton(Strings.HudSettingsStandardSoundTest, 194, 46, 86, TestSound));
        _lblSound = new Label { Location = new Point(10, 78), Size = new Size(280, 20), AutoEllipsis = true };
        grpSound.Controls.Add(_lblSound);
        grpSound.Controls.Add(new Label { Text = Strings.HudSettingsStandardSoundPlayback, Location = new Point(10, 112), Size = new Size(50, 20) });
        _cmbSoundMode = new ComboBox { Location = new Point(62, 108), Size = new Size(90, 24), DropDownStyle = ComboBoxStyle.DropDownList };
        _cmbSoundMode.Items.AddRange(new object[] { Strings.LuxurySoundPlaybackModeFinish, Strings.LuxurySoundPlaybackModeRestart, Strings.LuxurySoundPlaybackModeOverlap });
        // SelectedIndex -1 maps to "finish", the same fallback LoadFromHud uses.
        _cmbSoundMode.SelectedIndexChanged += (_, __) => { if (!_loading) _sound.PlaybackMode = SoundModeKeys[Math.Max(0, _cmbSoundMode.SelectedIndex)]; };
        grpSound.Controls.Add(_cmbSoundMode);
        grpSound.Controls.Add(new Label { Text = Strings.HudSettingsStandardSoundCooldown, Location = new Point(158, 112), Size = new Size(64, 20) });
        _numSoundCooldown = AddNumeric(grpSound, 224, 108, 0, 60000, "numSoundCooldown", v => _sound.CooldownMs = v);

        // Preview of one layer on the live HUD.
        _cmbPreview = new ComboBox { Location = new Point(330, 432), Size = new Size(150, 24), DropDownStyle = ComboBoxStyle.DropDownList };
        _cmbPreview.Items.AddRange(new object[] { Strings.HudSettingsPreviewDefaultShort, Strings.HudSettingsPreviewHyperShort, Strings.HudSettingsPreviewUltraShort, Strings.HudSettingsPreviewUltimateShort });
        // The cast depends on the item order matching HudPreviewMode: Default, Hyper, Ultra,
        // Ultimate.
        _cmbPreview.SelectedIndexChanged += (_, __) => _hud.PreviewMode = (HudPreviewMode)_cmbPreview.SelectedIndex;

        var btnOk = MakeButton(Strings.HudSettingsOk, 440, 520, 90, AcceptChanges);
        var btnCancel = MakeButton(Strings.HudSettingsCancel, 538, 520, 90, Close);
        Controls.AddRange(new Control[] { grpPos, grpColor, grpLux, grpSound, _cmbPreview, btnOk, btnCancel });
        // Escape goes through Close, so it raises the same FormClosing discard prompt as the
        // Cancel button.
        CancelButton = btnCancel;

        LoadFromHud();
        // Subscribed only after the first LoadFromHud, and removed again in FormClosing.
        _hud.Move += OnHudBoundsChanged;
        _hud.Resize += OnHudBoundsChanged;
    }

    private static readonly string[] SoundModeKeys = { "finish", "restart", "overlap" };

    private NumericUpDown AddAxisRow(Control parent, string axis, int original, int y, int min, int max, string name)
    {
        parent.Controls.Add(new Label { Text = axis, Location = new Point(10, y + 2), Size = new Size(26, 20) });
        // This label shows the value at the moment the dialog opened and is never updated.
        parent.Controls.Add(new Label { Text = original.ToString(), Location = new Point(40, y + 2), Size = new Size(90, 20) });
        return AddNumeric(parent, 140, y, min, max, name, _ => ApplyBoundsFromControls());
    }

    private NumericUpDown AddNumeric(Control parent, int x, int y, int min, int max, string name, Action<int> apply)
    {
        var num = new NumericUpDown { Name = name, Location = new Point(x, y), Size = new Size(60, 24), Minimum = min, Maximum = max };
        // Every value set from code, including the Minimum clamp when the control is created,
        // raises ValueChanged. The _loading check keeps those from being written to the HUD; only
        // user edits go through.
        num.ValueChanged += (_, __) => { if (!_loading) apply((int)num.Value); };
        parent.Controls.Add(num);
        return num;
    }

    private NumericUpDown AddOpacityRow(Control parent, string label, int original, int y, int min, string name, Action<int> apply)
    {
        parent.Controls.Add(new Label { Text = label, Location = new Point(10, y + 2), Size = new Size(120, 20) });
        var num = AddNumeric(parent, 134, y, min, 100, name, apply);
        parent.Controls.Add(new Label { Text = string.Format(Strings.HudSettingsOpacityBaseFormat, original), Location = new Point(200, y + 2), Size = new Size(90, 20) });
        return num;
    }

    private CheckBox AddCheck(Control parent, string text, int x, int y, int width, string name, Action<bool> apply)
    {
        var chk = new CheckBox { Name = name, Text = text, Location = new Point(x, y), Size = new Size(width, 24) };
        chk.CheckedChanged += (_, __) => { if (!_loading) apply(chk.Checked); };
        parent.Controls.Add(chk);
        return chk;
    }

    private Button AddColorRow(Control parent, string label, int y, Func<Color> get, Action<Color> set)
    {
        parent.Controls.Add(new Label { Text = label, Location = new Point(10, y + 4), Size = new Size(150, 20) });
        var btn = new Button { Location = new Point(170, y), Size = new Size(120, 26), FlatStyle = FlatStyle.Flat };
        btn.Click += (_, __) =>
        {
            using var dlg = new ColorDialog { Color = get(), FullOpen = true };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            set(dlg.Color);
            // Refreshes the button colour from the HUD rather than from the dialog result.
            LoadFromHud();
        };
        parent.Controls.Add(btn);
        return btn;
    }

    private static Button MakeButton(string text, int x, int y, int width, Action onClick)
    {
        var btn = new Button { Text = text, Location = new Point(x, y), Size = new Size(width, 28) };
        btn.Click += (_, __) => onClick();
        return btn;
    }

    /// <summary>Shows the HUD's current values in the controls without writing them back.</summary>
    private void LoadFromHud()
    {
        _loading = true;
        try
        {
            var b = _hud.Bounds;
            SetNumeric(_numX, b.X); SetNumeric(_numY, b.Y); SetNumeric(_numW, b.Width); SetNumeric(_numH, b.Height);
            _btnIdle.BackColor = _hud.IdleColor; _btnActive.BackColor = _hud.ActiveColor;
            _btnUltra.BackColor = _hud.UltraColor; _btnUltimate.BackColor = _hud.UltimateColor;
            _btnIdleText.BackColor = _hud.IdleTextColor; _btnActiveText.BackColor = _hud.ActiveTextColor;
            SetNumeric(_numIdleOpacity, _hud.IdleOpacityPercent); SetNumeric(_numActiveOpacity, _hud.ActiveOpacityPercent);
            _chkAlwaysShow.Checked = _hud.AlwaysShowLastAction; _chkAbbrev.Checked = _hud.AbbreviateModifiers;
            _chkLuxury.Checked = _hud.UltimateLuxuryEnabled; _chkOutline.Checked = _hud.LuxuryOutline;
            _chkGlow.Checked = _hud.LuxuryGlow; _chkDoubleBorder.Checked = _hud.LuxuryDoubleBorder;
            SetNumeric(_numStrength, _hud.LuxuryStrength); SetNumeric(_numUltimateBgOpacity, _hud.LuxuryUltimateBgOpacityPercent);
            _chkChallenger.Checked = _hud.LuxuryChallengerEnabled; _chkImage.Checked = _hud.LuxuryImageEnabled;
            _lblImage.Text = string.IsNullOrWhiteSpace(_hud.LuxuryImagePath) ? Strings.HudSettingsLuxuryImageNone : Path.GetFileName(_hud.LuxuryImagePath);
            _chkSound.Checked = _sound.Enabled;
            _lblSound.Text = string.IsNullOrWhiteSpace(_sound.RelPath) ? Strings.HudSettingsStandardSoundNone : _sound.RelPath;
            // The order of SoundModeKeys must match the combo items. An unknown or null mode gives
            // IndexOf -1, which is shown as index 0, "finish".
            _cmbSoundMode.SelectedIndex = Math.Max(0, Array.IndexOf(SoundModeKeys, (_sound.PlaybackMode ?? "").ToLowerInvariant()));
            SetNumeric(_numSoundCooldown, _sound.CooldownMs);
        }
        finally
        {
            // Cleared in finally so an exception while loading cannot leave every control's
            // write-back switched off.
            _loading = false;
        }
    }

    private static void SetNumeric(NumericUpDown num, int value)
        => num.Value = Math.Max(num.Minimum, Math.Min(num.Maximum, value));

    private void OnHudBoundsChanged(object sender, EventArgs e)
    {
        // Keeps the fields in step when the HUD is moved or resized by other means while the
        // dialog is open.
        if (!_loading && !IsDisposed) LoadFromHud();
    }

    private void ApplyBoundsFromControls()
    {
        // Setting Bounds raises the HUD's Move and Resize events. Holding _loading makes
        // OnHudBoundsChanged skip its reload, so the controls are not rewritten partway through an
        // edit.
        _loading = true;
        try { _hud.Bounds = new Rectangle((int)_numX.Value, (int)_numY.Value, (int)_numW.Value, (int)_numH.Value); }
        finally { _loading = false; }
    }

    private void MoveToCenter()
    {
        var area = Screen.FromControl(_hud).WorkingArea;
        // Centres the HUD in the working area with integer division. For example, area
        // (0,0,1920,1040) and HUD 400×100 give (760,470). A HUD larger than the area gets a
        // position left of or above the area's origin.
        _hud.Location = new Point(area.X + (area.Width - _hud.Width) / 2, area.Y + (area.Height - _hud.Height) / 2);
        LoadFromHud();
    }

    private void ResetColors()
    {
        _hud.IdleColor = _original.Idle; _hud.ActiveColor = _original.Active;
        _hud.UltraColor = _original.Ultra; _hud.UltimateColor = _original.Ultimate;
        _hud.IdleTextColor = _original.IdleText; _hud.ActiveTextColor = _original.ActiveText;
        // Opacities are reset along with the colours.
        _hud.IdleOpacityPercent = _original.IdleOpacity; _hud.ActiveOpacityPercent = _original.ActiveOpacity;
        LoadFromHud();
    }

    private void SelectImage()
    {
        using var dlg = new OpenFileDialog { Title = Strings.HudSettingsLuxuryImageDialogTitle, Filter = Strings.HudSettingsLuxuryImageDialogFilter };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _hud.LuxuryImagePath = dlg.FileName;
        // Choosing an image also turns the image on; the full chosen path is stored.
        _hud.LuxuryImageEnabled = true;
        LoadFromHud();
    }

    private void SelectSound()
    {
        using var dlg = new OpenFileDialog { Title = Strings.HudSettingsStandardSoundDialogTitle, Filter = Strings.HudSettingsStandardSoundDialogFilter };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            _sound.RelPath = UsLabelAssetFileHelper.ImportAudioToProfileWav(dlg.FileName);
            // Enabled is set only after a successful import. On failure the previous path and
            // state stay, and only a warning is logged.
            _sound.Enabled = true;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[HUD] sound import failed: " + ex.Message);
        }
        LoadFromHud();
    }

    private void TestSound()
    {
        string abs = UsLabelAssetFileHelper.ResolveExistingAbsoluteFromProfileRelative(_sound.RelPath);
        // Does nothing when the resolved file does not exist. Any preview already playing is
        // stopped before the new one starts.
        if (!File.Exists(abs)) return;
        HyperHudForm.StopAdjustedWavPreviewAll();
        HyperHudForm.PlayAdjustedWavPreview(abs, _sound.PlaybackRatePercent, 100, 0, _sound.PlaybackMode,
            UscAudioOutputHelper.ApplyGlobalOutputSettings(new HudAudioPlaybackOptions(), null));
    }

    private static string SoundSignature(HudStandardSoundConfig s)
        => $"{s.Enabled}|{s.RelPath}|{s.PlaybackMode}|{s.CooldownMs}|{s.PlaybackRatePercent}";

    internal bool IsDirty()
        => HudState.Capture(_hud) != _original || SoundSignature(_sound) != SoundSignature(_originalSound);

    private void AcceptChanges()
    {
        // The file is written only when a sound field differs from the baseline.
        if (SoundSignature(_sound) != SoundSignature(_originalSound))
            HyperHudForm.SaveStandardSoundConfig(_sound);
        // Must be set before Close so that FormClosing skips the discard prompt. HUD edits are
        // already live, so only the sound file needs writing.
        _accepted = true;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Puts the HUD back as it was when the dialog opened; the sound file is left unwritten.</summary>
    internal void DiscardChanges()
    {
        _original.ApplyTo(_hud);
        // PlaybackRatePercent is not edited in this dialog, so only these four fields are put
        // back.
        _sound.Enabled = _originalSound.Enabled;
        _sound.RelPath = _originalSound.RelPath;
        _sound.PlaybackMode = _originalSound.PlaybackMode;
        _sound.CooldownMs = _originalSound.CooldownMs;
        LoadFromHud();
    }

    private string BuildDiscardMessage()
    {
        // Alpha is dropped. For example, R=30, G=144, B=255 gives "#1E90FF".
        static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        var now = HudState.Capture(_hud);
        var o = _original;
        // The summary lists position, size, four colours and both opacities. Ultra and Ultimate
        // colours, luxury settings and sound are not listed, though they still count toward
        // IsDirty.
        return Strings.HudSettingsDiscardMessage + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine,
            string.Format(Strings.HudSettingsSummaryPositionFormat, o.Bounds.X, o.Bounds.Y, now.Bounds.X, now.Bounds.Y),
            string.Format(Strings.HudSettingsSummarySizeFormat, o.Bounds.Width, o.Bounds.Height, now.Bounds.Width, now.Bounds.Height),
            string.Format(Strings.HudSettingsSummaryIdleBackFormat, Hex(o.Idle), Hex(now.Idle)),
            string.Format(Strings.HudSettingsSummaryActiveBackFormat, Hex(o.Active), Hex(now.Active)),
            string.Format(Strings.HudSettingsSummaryIdleTextFormat, Hex(o.IdleText), Hex(now.IdleText)),
            string.Format(Strings.HudSettingsSummaryActiveTextFormat, Hex(o.ActiveText), Hex(now.ActiveText)),
            string.Format(Strings.HudSettingsSummaryOpacityIdleFormat, o.IdleOpacity, now.IdleOpacity),
            string.Format(Strings.HudSettingsSummaryOpacityActiveFormat, o.ActiveOpacity, now.ActiveOpacity));
    }

    private void HudSettingsForm_FormClosing(object sender, FormClosingEventArgs e)
    {
        // The theme editor opened from here closes first, asking about its unsaved edits.
        foreach (var editor in OwnedForms.OfType<LuxuryChallengerForm>())
        {
            editor.Close();
            // The editor is still open if the user cancelled its own unsaved-changes prompt. This
            // dialog then stays open too.
            if (!editor.IsDisposed)
            {
                e.Cancel = true;
                return;
            }
        }
        // When the HUD has been disposed there is nothing to restore or compare.
        if (_hud.IsDisposed) return;
        if (!_accepted && IsDirty())
        {
            // The HUD's topmost state is suspended only while the message box is up and is
            // restored on dispose.
            using (_hud.SuspendTopMostForModalDialog())
            {
                if (MessageBox.Show(this, BuildDiscardMessage(), Strings.HudSettingsTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    // Answering No keeps the dialog open with the edited values still live on the
                    // HUD.
                    e.Cancel = true;
                    return;
                }
            }
            DiscardChanges();
        }
        // Cleanup runs on every close path that gets this far, whether by OK, by confirmed discard
        // or with no changes. It stops preview sounds, clears the preview layer and detaches from
        // the HUD's Move and Resize events.
        HyperHudForm.StopAdjustedWavPreviewAll();
        _hud.PreviewMode = null;
        _hud.Move -= OnHudBoundsChanged;
        _hud.Resize -= OnHudBoundsChanged;
    }
}
