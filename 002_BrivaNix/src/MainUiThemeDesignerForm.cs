using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BrivaNix.AppSettings;
using static BrivaNix.DarkDialogControls;

namespace BrivaNix;

/// <summary>
/// Main-window theme: Classic or Web2, an official Web2 preset, or custom colours and accent
/// gradient. Edits are made on a copy; "Apply preview" pushes them to the settings through the
/// preview callback, "Save and close" through the commit callback. Closing otherwise puts the
/// theme back as it was when the designer opened.
/// </summary>
internal sealed class MainUiThemeDesignerForm : Form
{
    /// <summary>
    /// The settings object the theme is finally written to; it is only touched by preview, save and
    /// the revert on close.
    /// </summary>
    private readonly MainSettings _settings;
    private readonly Action _previewChanged;
    private readonly Action _committed;
    /// <summary>
    /// Snapshot taken at open, used to put the theme back when a preview was applied but not saved.
    /// </summary>
    private readonly MainSettings _original = new MainSettings();
    private readonly MainSettings _working = new MainSettings();
    private readonly ComboBox _comboMode;
    private readonly ComboBox _comboPreset;
    private readonly Label _lblPresetDescription;
    private readonly CheckBox _chkGradient;
    private readonly ComboBox _comboGradientDirection;
    private readonly Label _lblContrast;
    private readonly Panel _preview;
    private readonly Label _previewText;
    private readonly Label _previewSubText;
    private readonly Button _previewButton;
    private readonly Button _previewSave;
    private readonly List<(Button Button, Func<MainSettings, int> Get, Action<MainSettings, int> Set)> _colorButtons = new();
    private bool _previewApplied;
    private bool _saved;
    private bool _loading;

    /// <summary>
    /// Indexed by the direction combo: horizontal 0, vertical 90, diagonal down 45, diagonal up
    /// 135.
    /// </summary>
    private static readonly int[] GradientAngles = { 0, 90, 45, 135 };

    public MainUiThemeDesignerForm(MainSettings settings, Action previewChanged, Action committed)
    {
        // Null settings get a private instance, so edits reach no one, but the callbacks still
        // run.
        _settings = settings ?? new MainSettings();
        _previewChanged = previewChanged ?? (() => { });
        _committed = committed ?? (() => { });
        // Two copies: _original stays fixed for the revert, _working takes every edit.
        CopyTheme(_settings, _original);
        CopyTheme(_settings, _working);

        ApplyDialogStyle(this, Strings.MainUiThemeDesignerTitle, 9.5f, new Size(700, 560));

        var lblMode = new Label { Location = new Point(12, 14), Size = new Size(110, 22), Text = Strings.MainUiThemeModeLabel };
        _comboMode = MakeCombo(new Point(126, 10), 180);
        _comboMode.Items.Add(Strings.MainUiThemeClassic);
        _comboMode.Items.Add(Strings.MainUiThemeWeb2);
        _comboMode.SelectedIndexChanged += (_, __) =>
        {
            if (_loading) return;
            // Index 1 is Web2, anything else Classic; switching mode keeps every Web2 colour and
            // does not mark the preset custom.
            _working.MainUiTheme = _comboMode.SelectedIndex == 1 ? MainUiThemeOptions.Web2 : MainUiThemeOptions.Classic;
            RefreshControls();
        };

        var lblPreset = new Label { Location = new Point(12, 48), Size = new Size(110, 22), Text = Strings.MainUiThemePresetLabel };
        _comboPreset = MakeCombo(new Point(126, 44), 180);
        foreach (var id in MainUiThemeOptions.OfficialPresetIds) _comboPreset.Items.Add(new PresetItem(id));
        // No _loading check is needed; this handler only updates the description label.
        _comboPreset.SelectedIndexChanged += (_, __) =>
        {
            if (_comboPreset.SelectedItem is PresetItem p) _lblPresetDescription.Text = PresetDescription(p.Id);
        };
        var btnApplyPreset = MakeButton(Strings.MainUiThemePresetApply, new Point(314, 43), new Size(80, 28));
        btnApplyPreset.Click += (_, __) =>
        {
            if (_comboPreset.SelectedItem is not PresetItem p) return;
            // The preset is written onto the working copy; the live settings change only on
            // preview or save.
            MainUiThemeOptions.ApplyPreset(_working, p.Id);
            RefreshControls();
        };
        _lblPresetDescription = new Label { Location = new Point(12, 78), Size = new Size(676, 20), ForeColor = Color.Silver, AutoEllipsis = true };

        Controls.AddRange(new Control[] { lblMode, _comboMode, lblPreset, _comboPreset, btnApplyPreset, _lblPresetDescription });

        // Colour buttons: two columns, each opens a colour picker.
        AddColor(Strings.MainUiThemeBackColor, s => s.MainUiWeb2BackColor, (s, v) => s.MainUiWeb2BackColor = v);
        AddColor(Strings.MainUiThemePanelColor, s => s.MainUiWeb2PanelColor, (s, v) => s.MainUiWeb2PanelColor = v);
        AddColor(Strings.MainUiThemeCardColor, s => s.MainUiWeb2CardColor, (s, v) => s.MainUiWeb2CardColor = v);
        AddColor(Strings.MainUiThemeTextColor, s => s.MainUiWeb2TextColor, (s, v) => s.MainUiWeb2TextColor = v);
        AddColor(Strings.MainUiThemeSubTextColor, s => s.MainUiWeb2SubTextColor, (s, v) => s.MainUiWeb2SubTextColor = v);
        AddColor(Strings.MainUiThemeBorderColor, s => s.MainUiWeb2BorderColor, (s, v) => s.MainUiWeb2BorderColor = v);
        AddColor(Strings.MainUiThemeInputBackColor, s => s.MainUiWeb2InputBackColor, (s, v) => s.MainUiWeb2InputBackColor = v);
        AddColor(Strings.MainUiThemeInputTextColor, s => s.MainUiWeb2InputTextColor, (s, v) => s.MainUiWeb2InputTextColor = v);
        AddColor(Strings.MainUiThemeButtonBackColor, s => s.MainUiWeb2ButtonBackColor, (s, v) => s.MainUiWeb2ButtonBackColor = v);
        AddColor(Strings.MainUiThemeButtonTextColor, s => s.MainUiWeb2ButtonTextColor, (s, v) => s.MainUiWeb2ButtonTextColor = v);
        AddColor(Strings.MainUiThemeSaveBackColor, s => s.MainUiWeb2SaveBackColor, (s, v) => s.MainUiWeb2SaveBackColor = v);
        AddColor(Strings.MainUiThemeSaveTextColor, s => s.MainUiWeb2SaveTextColor, (s, v) => s.MainUiWeb2SaveTextColor = v);
        AddColor(Strings.MainUiThemeGradientStartColor, s => s.MainUiWeb2GradientStartColor, (s, v) => s.MainUiWeb2GradientStartColor = v);
        AddColor(Strings.MainUiThemeGradientEndColor, s => s.MainUiWeb2GradientEndColor, (s, v) => s.MainUiWeb2GradientEndColor = v);

        _chkGradient = new CheckBox { Location = new Point(12, 322), Size = new Size(220, 24), Text = Strings.MainUiThemeGradientEnabled, ForeColor = Color.Gainsboro };
        _chkGradient.CheckedChanged += (_, __) =>
        {
            if (_loading) return;
            _working.MainUiWeb2GradientEnabled = _chkGradient.Checked;
            // Gradient edits mark the working theme custom, as colour picks do.
            MainUiThemeOptions.MarkCustom(_working);
            RefreshControls();
        };
        var lblDirection = new Label { Location = new Point(240, 325), Size = new Size(60, 22), Text = Strings.MainUiThemeGradientDirection };
        _comboGradientDirection = MakeCombo(new Point(304, 321), 120);
        _comboGradientDirection.Items.AddRange(new object[] { Strings.MainUiThemeGradientHorizontal, Strings.MainUiThemeGradientVertical, Strings.MainUiThemeGradientDiagonalDown, Strings.MainUiThemeGradientDiagonalUp });
        _comboGradientDirection.SelectedIndexChanged += (_, __) =>
        {
            // SelectedIndex is -1 while the combo has no selection, which would be an invalid
            // array index.
            if (_loading || _comboGradientDirection.SelectedIndex < 0) return;
            // For example index 2, diagonal down, stores 45.
            _working.MainUiWeb2GradientAngle = GradientAngles[_comboGradientDirection.SelectedIndex];
            MainUiThemeOptions.MarkCustom(_working);
            RefreshControls();
        };

        _lblContrast = new Label { Location = new Point(12, 354), Size = new Size(676, 20), AutoEllipsis = true };

        _preview = new Panel { Location = new Point(12, 380), Size = new Size(676, 86), BorderStyle = BorderStyle.FixedSingle };
        _previewText = new Label { Location = new Point(10, 8), Size = new Size(300, 20), Text = Strings.MainUiThemeDesignerTitle };
        _previewSubText = new Label { Location = new Point(10, 30), Size = new Size(650, 20), Text = Strings.MainUiThemePreviewStateNote, AutoEllipsis = true };
        _previewButton = new Button { Location = new Point(10, 52), Size = new Size(120, 26), Text = Strings.MainUiThemePreviewButton, FlatStyle = FlatStyle.Flat };
        var previewDisabled = new Button { Location = new Point(138, 52), Size = new Size(120, 26), Text = Strings.MainUiThemePreviewDisabled, FlatStyle = FlatStyle.Flat, Enabled = false };
        _previewSave = new Button { Location = new Point(266, 52), Size = new Size(120, 26), Text = Strings.SaveButtonText, FlatStyle = FlatStyle.Flat };
        _preview.Controls.AddRange(new Control[] { _previewText, _previewSubText, _previewButton, previewDisabled, _previewSave });

        var lblSafety = new Label { Location = new Point(12, 472), Size = new Size(676, 36), Text = Strings.MainUiThemeSafetyNote, ForeColor = Color.Silver };

        var btnReset = MakeButton(Strings.MainUiThemeResetWeb2, new Point(12, 516), new Size(130, 32));
        btnReset.Click += (_, __) => { MainUiThemeOptions.ResetWeb2(_working); RefreshControls(); };
        var btnPreview = MakeButton(Strings.MainUiThemeApplyPreview, new Point(356, 516), new Size(130, 32));
        btnPreview.Click += (_, __) =>
        {
            // Preview writes straight into the live settings; closing without saving restores
            // _original.
            CopyTheme(_working, _settings);
            _previewApplied = true;
            _previewChanged();
        };
        var btnSave = MakeButton(Strings.MainUiThemeSaveClose, new Point(492, 516), new Size(130, 32));
        btnSave.Click += (_, __) =>
        {
            // Settings are copied before the commit callback so it sees the new values; _saved is
            // set before Close so FormClosed keeps them.
            CopyTheme(_working, _settings);
            _saved = true;
            _committed();
            DialogResult = DialogResult.OK;
            Close();
        };
        var btnCancel = MakeButton(Strings.Cancel, new Point(628, 516), new Size(60, 32));
        // Cancel closes the form through DialogResult, and any applied preview is undone in
        // FormClosed.
        btnCancel.DialogResult = DialogResult.Cancel;
        CancelButton = btnCancel;

        Controls.AddRange(new Control[] { _chkGradient, lblDirection, _comboGradientDirection, _lblContrast, _preview, lblSafety, btnReset, btnPreview, btnSave, btnCancel });

        FormClosed += (_, __) =>
        {
            // Without an applied preview the live settings were never changed, so there is nothing
            // to restore.
            if (_saved || !_previewApplied) return;
            CopyTheme(_original, _settings);
            _previewChanged();
        };

        // Fills every control from the working copy once, with handlers suppressed.
        RefreshControls();
    }

    private sealed class PresetItem
    {
        public PresetItem(string id) { Id = id; }
        public string Id { get; }
        public override string ToString() => PresetLabel(Id);
    }

    private static string PresetLabel(string id)
    {
        switch (MainUiThemeOptions.NormalizePreset(id))
        {
            case MainUiThemeOptions.PresetPurpleNeon: return Strings.MainUiThemePresetPurpleNeon;
            case MainUiThemeOptions.PresetGreenTerminal: return Strings.MainUiThemePresetGreenTerminal;
            case MainUiThemeOptions.PresetGoldBlack: return Strings.MainUiThemePresetGoldBlack;
            case MainUiThemeOptions.PresetCrimsonCarbon: return Strings.MainUiThemePresetCrimsonCarbon;
            case MainUiThemeOptions.PresetSimpleDark: return Strings.MainUiThemePresetSimpleDark;
            case MainUiThemeOptions.PresetCustom: return Strings.MainUiThemePresetCustom;
            default: return Strings.MainUiThemePresetDarkCyber;
        }
    }

    private static string PresetDescription(string id)
    {
        switch (MainUiThemeOptions.NormalizePreset(id))
        {
            case MainUiThemeOptions.PresetPurpleNeon: return Strings.MainUiThemePresetPurpleNeonDescription;
            case MainUiThemeOptions.PresetGreenTerminal: return Strings.MainUiThemePresetGreenTerminalDescription;
            case MainUiThemeOptions.PresetGoldBlack: return Strings.MainUiThemePresetGoldBlackDescription;
            case MainUiThemeOptions.PresetCrimsonCarbon: return Strings.MainUiThemePresetCrimsonCarbonDescription;
            case MainUiThemeOptions.PresetSimpleDark: return Strings.MainUiThemePresetSimpleDarkDescription;
            case MainUiThemeOptions.PresetCustom: return Strings.MainUiThemePresetCustomDescription;
            default: return Strings.MainUiThemePresetDarkCyberDescription;
        }
    }

    private static ComboBox MakeCombo(Point location, int width)
    {
        return new ComboBox
        {
            Location = location,
            Size = new Size(width, 28),
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(35, 35, 35),
            ForeColor = Color.Gainsboro
        };
    }


    private void AddColor(string label, Func<MainSettings, int> get, Action<MainSettings, int> set)
    {
        int i = _colorButtons.Count;
        // Even indices go in the left column, odd in the right, 30 pixels per row; the 14th colour
        // (i = 13) sits at x = 356, y = 106 + 6 * 30 = 286.
        int x = i % 2 == 0 ? 12 : 356;
        int y = 106 + (i / 2) * 30;
        var lbl = new Label { Location = new Point(x, y + 4), Size = new Size(170, 22), Text = label };
        var btn = new Button { Location = new Point(x + 176, y), Size = new Size(150, 26), FlatStyle = FlatStyle.Flat };
        btn.Click += (_, __) =>
        {
            // Colours are stored as ARGB ints.
            using var dlg = new ColorDialog { Color = Color.FromArgb(get(_working)), FullOpen = true };
            // After OK the picked colour is stored with alpha forced to 255.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            set(_working, Color.FromArgb(255, dlg.Color).ToArgb());
            MainUiThemeOptions.MarkCustom(_working);
            RefreshControls();
        };
        _colorButtons.Add((btn, get, set));
        Controls.Add(lbl);
        Controls.Add(btn);
    }

    /// <summary>
    /// Copies only the theme fields; all other settings in to are left as they are.
    /// </summary>
    private static void CopyTheme(MainSettings from, MainSettings to)
    {
        to.MainUiTheme = from.MainUiTheme;
        to.MainUiWeb2Preset = from.MainUiWeb2Preset;
        to.MainUiWeb2GradientEnabled = from.MainUiWeb2GradientEnabled;
        to.MainUiWeb2GradientStartColor = from.MainUiWeb2GradientStartColor;
        to.MainUiWeb2GradientEndColor = from.MainUiWeb2GradientEndColor;
        to.MainUiWeb2GradientAngle = from.MainUiWeb2GradientAngle;
        to.MainUiWeb2BackColor = from.MainUiWeb2BackColor;
        to.MainUiWeb2PanelColor = from.MainUiWeb2PanelColor;
        to.MainUiWeb2CardColor = from.MainUiWeb2CardColor;
        to.MainUiWeb2TextColor = from.MainUiWeb2TextColor;
        to.MainUiWeb2SubTextColor = from.MainUiWeb2SubTextColor;
        to.MainUiWeb2BorderColor = from.MainUiWeb2BorderColor;
        to.MainUiWeb2InputBackColor = from.MainUiWeb2InputBackColor;
        to.MainUiWeb2InputTextColor = from.MainUiWeb2InputTextColor;
        to.MainUiWeb2ButtonBackColor = from.MainUiWeb2ButtonBackColor;
        to.MainUiWeb2ButtonTextColor = from.MainUiWeb2ButtonTextColor;
        to.MainUiWeb2SaveBackColor = from.MainUiWeb2SaveBackColor;
        to.MainUiWeb2SaveTextColor = from.MainUiWeb2SaveTextColor;
    }

    /// <summary>
    /// WCAG contrast ratio of two colours (1 to 21).
    /// </summary>
    private static double Contrast(Color a, Color b)
    {
        static double lum(Color c)
        {
            // Converts an 8-bit channel to linear light: small values scale linearly, the rest
            // follow the 2.4 power curve.
            static double ch(int v) { double s = v / 255.0; return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4); }
            return 0.2126 * ch(c.R) + 0.7152 * ch(c.G) + 0.0722 * ch(c.B);
        }
        double la = lum(a), lb = lum(b);
        // Black against white gives (1 + 0.05) / (0 + 0.05) = 21; equal colours give 1; white
        // against grey (128, 128, 128) gives about 1.05 / 0.266 ≈ 3.9.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    private string ContrastText(MainUiThemePalette p)
    {
        var warnings = new List<string>();
        // Main text, inputs and buttons need at least 4.5; sub text is held to the lower bar of
        // 3.0.
        if (Contrast(p.Text, p.Back) < 4.5) warnings.Add(Strings.MainUiThemeContrastWarningTextBack);
        if (Contrast(p.Text, p.Card) < 4.5) warnings.Add(Strings.MainUiThemeContrastWarningTextCard);
        if (Contrast(p.SubText, p.Back) < 3.0) warnings.Add(Strings.MainUiThemeContrastWarningSubText);
        if (Contrast(p.InputText, p.InputBack) < 4.5) warnings.Add(Strings.MainUiThemeContrastWarningInput);
        if (Contrast(p.ButtonText, p.ButtonBack) < 4.5) warnings.Add(Strings.MainUiThemeContrastWarningButton);
        if (Contrast(p.SaveText, p.SaveBack) < 4.5) warnings.Add(Strings.MainUiThemeContrastWarningSave);
        // All failed pairs are listed together, separated by " / ".
        return warnings.Count == 0 ? Strings.MainUiThemeContrastOk : string.Join(" / ", warnings);
    }

    private void RefreshControls()
    {
        // While _loading is true, the handlers ignore the values set below, so refreshing never
        // writes back into the working copy or marks it custom.
        _loading = true;
        try
        {
            bool web2 = MainUiThemeOptions.IsWeb2(_working.MainUiTheme);
            _comboMode.SelectedIndex = web2 ? 1 : 0;

            string preset = MainUiThemeOptions.NormalizePreset(_working.MainUiWeb2Preset);
            // When the normalized preset has no entry in the list, the combo keeps its previous
            // selection while the description still follows the working preset.
            var item = _comboPreset.Items.OfType<PresetItem>().FirstOrDefault(p => p.Id == preset);
            if (item != null) _comboPreset.SelectedItem = item;
            _lblPresetDescription.Text = PresetDescription(preset);

            foreach (var (button, get, _) in _colorButtons)
            {
                var c = Color.FromArgb(get(_working));
                button.BackColor = c;
                // Button text is black or white, whichever contrasts more with the colour; a light
                // yellow gets black.
                button.ForeColor = Contrast(c, Color.Black) > Contrast(c, Color.White) ? Color.Black : Color.White;
                // Shown as #RRGGBB; alpha is not displayed.
                button.Text = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                // In Classic mode the colour buttons are disabled but their values are kept.
                button.Enabled = web2;
            }

            _chkGradient.Checked = _working.MainUiWeb2GradientEnabled;
            _chkGradient.Enabled = web2;
            // IndexOf returns -1 for an angle not in GradientAngles, and Math.Max turns that into
            // horizontal.
            _comboGradientDirection.SelectedIndex = Math.Max(0, Array.IndexOf(GradientAngles, MainUiThemeOptions.NormalizeGradientAngle(_working.MainUiWeb2GradientAngle)));
            _comboGradientDirection.Enabled = web2 && _working.MainUiWeb2GradientEnabled;

            var p = MainUiThemeOptions.PaletteFrom(_working);
            string contrast = ContrastText(p);
            _lblContrast.Text = contrast;
            // Green only when no pair failed, that is when the text equals the OK message.
            _lblContrast.ForeColor = contrast == Strings.MainUiThemeContrastOk ? Color.LightGreen : Color.Orange;

            // The Classic preview uses fixed dark greys instead of the Web2 palette.
            _preview.BackColor = web2 ? p.Card : Color.FromArgb(30, 30, 30);
            _previewText.ForeColor = web2 ? p.Text : Color.Gainsboro;
            _previewSubText.ForeColor = web2 ? p.SubText : Color.Silver;
            _previewButton.BackColor = web2 ? p.ButtonBack : Color.FromArgb(45, 45, 45);
            _previewButton.ForeColor = web2 ? p.ButtonText : Color.Gainsboro;
            _previewButton.FlatAppearance.BorderColor = web2 ? p.Border : Color.DimGray;
            _previewSave.BackColor = web2 ? p.SaveBack : Color.FromArgb(45, 45, 45);
            _previewSave.ForeColor = web2 ? p.SaveText : Color.Gainsboro;
        }
        finally
        {
            _loading = false;
        }
    }
}
