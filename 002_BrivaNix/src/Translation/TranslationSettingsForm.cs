using BrivaNix.AppSettings;
using BrivaNix.Localization;

namespace BrivaNix.Translation;

/// <summary>
/// Translation settings dialog. It edits mainSettings.Translation in place, the working copy the
/// main form saves; every change is handed on through workingStateChanged, which applies it to the
/// runtime and marks the main settings dirty.
/// </summary>
internal sealed class TranslationSettingsForm : Form
{
    private readonly Form1 _owner;
    private readonly MainSettings _mainSettings;
    private readonly TranslationRuntimeController _runtime;
    private readonly Action _workingStateChanged;
    private readonly List<Action> _refreshers = new();
    private readonly ComboBox _cmbShortcut;
    private readonly TextBox _txtPhysicalTrigger;
    private readonly ComboBox _cmbDefaultTarget;
    private readonly CheckedListBox _lstAdditional;
    private readonly ComboBox _cmbTheme;
    private readonly ComboBox _cmbFont;
    private readonly ListView _lvPacks;
    private readonly Label _lblPackStatus;
    private readonly TextBox _txtTest;
    private IReadOnlyList<TranslationModelPairStatus> _packStatuses = [];
    private bool _loading;

    public TranslationSettingsForm(Form1 owner, MainSettings settings, TranslationRuntimeController runtime, Action workingStateChanged)
    {
        _owner = owner;
        _mainSettings = settings;
        _runtime = runtime;
        _workingStateChanged = workingStateChanged;

        Font = new Font("Segoe UI", 9f);
        BackColor = Color.FromArgb(24, 24, 24);
        ForeColor = Color.Gainsboro;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        ShowIcon = false;
        AutoScroll = true;
        ClientSize = new Size(660, 760);
        Text = Strings.TranslationSettingsTitle;

        // Basic settings.
        var basic = AddGroup(Strings.TranslationBasicGroup, 8, 200);
        AddCheck(basic, Strings.SettingsTranslationEnable, 14, 22, () => S.Enabled, v => S.Enabled = v);
        AddLabel(basic, Strings.TranslationShortcutLabel, 14, 54);
        _cmbShortcut = AddCombo(basic, 190, 50, 120);
        // Index 0 stands for no shortcut, so every real key sits one index later than in the
        // source array.
        _cmbShortcut.Items.Add(Strings.ComboUnset);   // the first entry leaves the shortcut blank
        _cmbShortcut.Items.AddRange(owner.GetAvailableTranslationLogicalKeys());
        // If SelectedItem is not a string, the current shortcut is kept.
        _cmbShortcut.SelectedIndexChanged += (_, _) => Change(() => S.Shortcut = _cmbShortcut.SelectedIndex == 0 ? string.Empty : _cmbShortcut.SelectedItem as string ?? S.Shortcut);
        AddLabel(basic, Strings.TranslationPhysicalTriggerLabel, 330, 54);
        _txtPhysicalTrigger = new TextBox { Location = new Point(430, 50), Width = 170, ReadOnly = true, BackColor = Color.FromArgb(40, 40, 40), ForeColor = Color.Gainsboro };
        // The second callback stores a captured chord. The third redraws the box from the stored
        // trigger, whichever way the capture ends.
        _txtPhysicalTrigger.Click += (_, _) => owner.BeginTranslationPhysicalTriggerCapture(
            _txtPhysicalTrigger,
            chord => Change(() => S.PhysicalTrigger = chord),
            () => _txtPhysicalTrigger.Text = owner.FormatTranslationPhysicalTrigger(S.PhysicalTrigger));
        basic.Controls.Add(_txtPhysicalTrigger);
        var btnClearTrigger = AddButton(basic, "×", 606, 49, 28);
        btnClearTrigger.Click += (_, _) =>
        {
            // The capture is cancelled before clearing, so a capture still running cannot store a
            // chord after the clear.
            owner.CancelTranslationPhysicalTriggerCapture();
            Change(() => S.PhysicalTrigger = string.Empty);
        };
        AddLabel(basic, Strings.TranslationDefaultTargetLabel, 14, 88);
        _cmbDefaultTarget = AddCombo(basic, 190, 84, 200);
        // LanguageAt keeps the current target when nothing is selected (index -1).
        _cmbDefaultTarget.SelectedIndexChanged += (_, _) => Change(() => S.DefaultTargetLanguage = LanguageAt(_cmbDefaultTarget.SelectedIndex, S.DefaultTargetLanguage));
        AddLabel(basic, Strings.TranslationAdditionalLanguageLabel, 14, 120);
        _lstAdditional = new CheckedListBox { Location = new Point(190, 118), Size = new Size(200, 72), CheckOnClick = true, BackColor = Color.FromArgb(40, 40, 40), ForeColor = Color.Gainsboro };
        // The _loading test must happen here, at event time. The deferred call runs after
        // LoadFromSettings has cleared the flag, so Change alone would not skip the SetItemChecked
        // calls made while loading.
        _lstAdditional.ItemCheck += (_, _) =>
        {
            // The check state changes only after this event, so the list is read once it has.
            if (!_loading)
                BeginInvoke((Action)(() => Change(() => S.AdditionalLanguages = _lstAdditional.CheckedIndices.Cast<int>().Select(i => LanguageAt(i, "")).ToList())));
        };
        basic.Controls.Add(_lstAdditional);
        AddCheck(basic, Strings.TranslationAutoCopyLabel, 400, 118, () => S.AutoCopyOutgoingTranslation, v => S.AutoCopyOutgoingTranslation = v, 240);

        // Translation window.
        var window = AddGroup(Strings.TranslationWindowGroup, basic.Bottom + 8, 236);
        AddLabel(window, Strings.TranslationThemeLabel, 14, 26);
        _cmbTheme = AddCombo(window, 120, 22, 110);
        _cmbTheme.Items.AddRange(new object[] { Strings.TranslationThemeDark, Strings.TranslationThemeLight, Strings.TranslationThemeCustom });
        // Array order must match the items added above. A selection of -1 maps to "Dark".
        _cmbTheme.SelectedIndexChanged += (_, _) => Change(() => S.ThemeMode = new[] { "Dark", "Light", "Custom" }[Math.Max(0, _cmbTheme.SelectedIndex)]);
        AddColorButton(window, Strings.TranslationBackgroundColorLabel, 240, 21, () => S.BackgroundArgb, v => S.BackgroundArgb = v);
        AddColorButton(window, Strings.TranslationTextColorLabel, 370, 21, () => S.TextArgb, v => S.TextArgb = v);
        AddColorButton(window, Strings.UnsavedTranslationBorderColor, 500, 21, () => S.BorderArgb, v => S.BorderArgb = v);
        AddNumeric(window, Strings.TranslationBackgroundOpacityLabel, 14, 58, 10, 100, () => S.BackgroundOpacityPercent, v => S.BackgroundOpacityPercent = v);
        AddNumeric(window, Strings.TranslationTextOpacityLabel, 330, 58, 10, 100, () => S.TextOpacityPercent, v => S.TextOpacityPercent = v);
        AddLabel(window, Strings.TranslationFontLabel, 14, 92);
        _cmbFont = AddCombo(window, 120, 88, 190);
        // The empty first entry stands for no chosen font family.
        _cmbFont.Items.Add(string.Empty);
        _cmbFont.Items.AddRange(FontFamily.Families.Select(family => (object)family.Name).ToArray());
        _cmbFont.SelectedIndexChanged += (_, _) => Change(() => S.FontFamily = _cmbFont.SelectedItem as string ?? string.Empty);
        // The cast truncates, so a stored 10.5 shows as 10. The stored size only changes when the
        // user edits this box.
        AddNumeric(window, Strings.TranslationFontSizeLabel, 330, 92, 8, 48, () => (int)S.FontSize, v => S.FontSize = v);
        AddCheck(window, Strings.TranslationFontBoldName, 560, 90, () => S.FontBold, v => S.FontBold = v, 80);
        AddNumeric(window, Strings.TranslationWrapCharactersLabel, 14, 126, 10, 200, () => S.WrapCharacters, v => S.WrapCharacters = v);
        AddCheck(window, Strings.TranslationBlankLineDetailedLabel, 330, 124, () => S.BlankLineAfterSentence, v => S.BlankLineAfterSentence = v, 300);
        AddCheck(window, Strings.TranslationAlwaysVisibleLabel, 14, 154, () => S.AlwaysVisible, v => S.AlwaysVisible = v);
        AddCheck(window, Strings.TranslationAlwaysOnTopLabel, 230, 154, () => S.AlwaysOnTop, v => S.AlwaysOnTop = v);
        AddCheck(window, Strings.TranslationLockedLabel, 440, 154, () => S.Locked, v => S.Locked = v);
        AddCheck(window, Strings.TranslationClickThroughLabel, 14, 180, () => S.ClickThrough, v => S.ClickThrough = v);
        AddCheck(window, Strings.TranslationBorderVisibleLabel, 230, 180, () => S.BorderVisible, v => S.BorderVisible = v);
        AddNumeric(window, Strings.TranslationBorderSizeLabel, 440, 182, 0, 10, () => S.BorderSize, v => S.BorderSize = v, 100);
        AddCheck(window, Strings.TranslationFocusOnlyLabel, 14, 206, () => S.OperationUiFocusOnly, v => S.OperationUiFocusOnly = v, 300);
        var btnDefaults = AddButton(window, Strings.TranslationRestoreDefaults, 500, 202, 140);
        btnDefaults.Click += (_, _) => Change(RestoreWindowDefaults);

        // Language packs: both directions between the own language and each target language.
        var packs = AddGroup(Strings.TranslationLanguagePackGroup, window.Bottom + 8, 170);
        _lvPacks = new ListView { Location = new Point(14, 22), Size = new Size(480, 136), View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, BackColor = Color.FromArgb(40, 40, 40), ForeColor = Color.Gainsboro };
        _lvPacks.Columns.Add(Strings.TranslationDefaultTargetLabel, 180);
        _lvPacks.Columns.Add("→", 140);
        _lvPacks.Columns.Add("←", 140);
        packs.Controls.Add(_lvPacks);
        // The handler is async void. RefreshPacksAsync catches its own failures into the status
        // label.
        AddButton(packs, Strings.TranslationRefreshShort, 506, 22, 128).Click += async (_, _) => await RefreshPacksAsync();
        AddButton(packs, Strings.TranslationDownloadShort, 506, 60, 128).Click += (_, _) => DownloadSelectedPack();
        _lblPackStatus = AddLabel(packs, string.Empty, 506, 100);
        _lblPackStatus.Size = new Size(128, 58);

        // Translation test: the text goes through the shortcut's own path into the window.
        var test = AddGroup(Strings.TranslationTestGroup, packs.Bottom + 8, 96);
        _txtTest = new TextBox { Location = new Point(14, 22), Size = new Size(480, 62), Multiline = true, BackColor = Color.FromArgb(40, 40, 40), ForeColor = Color.Gainsboro };
        test.Controls.Add(_txtTest);
        AddButton(test, Strings.TranslationTestGroup, 506, 22, 128).Click += async (_, _) => await TranslateTestTextAsync();

        var btnClose = AddButton(this, Strings.SettingsClose, 530, test.Bottom + 10, 120);
        btnClose.Click += (_, _) => Close();
        CancelButton = btnClose;

        // Closing cancels any trigger capture, so it does not outlive the form.
        FormClosing += (_, _) => owner.CancelTranslationPhysicalTriggerCapture();
        // Both lists are filled in catalog order, so an index in either list is an index into
        // TranslationLanguageCatalog.Languages, which LanguageAt relies on.
        foreach (string code in TranslationLanguageCatalog.Languages)
        {
            _cmbDefaultTarget.Items.Add(TranslationLanguageCatalog.DisplayNameFor(code));
            _lstAdditional.Items.Add(TranslationLanguageCatalog.DisplayNameFor(code));
        }
        LoadFromSettings();
    }

    private TranslationSettings S => _mainSettings.Translation ??= new TranslationSettings();

    private void LoadFromSettings()
    {
        // While _loading is set, the control events raised by the assignments below make no edits.
        // The finally clears the flag even if an assignment throws.
        _loading = true;
        try
        {
            S.Normalize();
            // A shortcut that is not in the list gives -1 and leaves the box without a selection.
            _cmbShortcut.SelectedIndex = string.IsNullOrEmpty(S.Shortcut) ? 0 : _cmbShortcut.Items.IndexOf(S.Shortcut);
            _txtPhysicalTrigger.Text = _owner.FormatTranslationPhysicalTrigger(S.PhysicalTrigger);
            for (int i = 0; i < _lstAdditional.Items.Count; i++)
                _lstAdditional.SetItemChecked(i, S.AdditionalLanguages.Any(item => SameLanguage(item, LanguageAt(i, ""))));
            // A target that is not in the catalog gives -1, so nothing is selected.
            _cmbDefaultTarget.SelectedIndex = IndexOfLanguage(S.DefaultTargetLanguage);
            _cmbTheme.SelectedIndex = Math.Max(0, Array.FindIndex(new[] { "Dark", "Light", "Custom" }, mode => string.Equals(mode, S.ThemeMode, StringComparison.OrdinalIgnoreCase)));
            // A stored font that is not installed shows as the empty entry. The stored name only
            // changes when the user picks another font.
            _cmbFont.SelectedItem = _cmbFont.Items.Contains(S.FontFamily) ? S.FontFamily : string.Empty;
            foreach (Action refresh in _refreshers)
                refresh();
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Applies one edit made by the user, then shows the normalized settings again.
    /// </summary>
    private void Change(Action edit)
    {
        // This skips the events raised by LoadFromSettings itself. Without it, every reload would
        // call Change and reload again.
        if (_loading)
            return;
        edit();
        S.Normalize();
        _workingStateChanged?.Invoke();
        // Reloading shows the values as Normalize left them, not as the user typed them.
        LoadFromSettings();
    }

    private void RestoreWindowDefaults()
    {
        // The snapshot holds the non-window fields carried over, since CopyFrom replaces S with
        // the defaults. Enabled is passed into CreateDefaults.
        TranslationSettings kept = S.Clone();
        S.CopyFrom(TranslationSettings.CreateDefaults(kept.Enabled));
        S.Shortcut = kept.Shortcut;
        S.PhysicalTrigger = kept.PhysicalTrigger;
        S.DefaultTargetLanguage = kept.DefaultTargetLanguage;
        S.LastTargetLanguage = kept.LastTargetLanguage;
        S.AdditionalLanguages = kept.AdditionalLanguages;
        S.AutoCopyOutgoingTranslation = kept.AutoCopyOutgoingTranslation;
    }

    private async Task RefreshPacksAsync()
    {
        string own = TranslationLanguageCatalog.NormalizeLanguageTag(LanguageManager.CurrentCode);
        // Tags that are empty, equal to the own language, or repeated are dropped, and the default
        // target comes first. For example, with own "en", default "de" and additional "de", "fr",
        // "en" (already normalized), the result is "de", "fr".
        var locales = new[] { S.DefaultTargetLanguage }.Concat(S.AdditionalLanguages)
            .Select(TranslationLanguageCatalog.NormalizeLanguageTag)
            .Where(code => code.Length > 0 && code != own)
            .Distinct()
            .ToArray();
        _lblPackStatus.Text = Strings.TranslationPreparingModels;
        try
        {
            // The await resumes on the UI thread, so the list can be updated directly.
            _packStatuses = await _runtime.ProbePairsAsync(own, locales);
            _lvPacks.Items.Clear();
            foreach (TranslationModelPairStatus status in _packStatuses)
                _lvPacks.Items.Add(new ListViewItem(new[] { TranslationLanguageCatalog.DisplayNameFor(status.Locale), status.OutgoingAvailability, status.IncomingAvailability }));
            _lblPackStatus.Text = string.Empty;
        }
        catch (Exception ex)
        {
            _lblPackStatus.Text = $"{Strings.TranslationStatusError}: {ex.Message}";
        }
    }

    /// <summary>
    /// Opens the download page for the missing direction of the selected row, outgoing first.
    /// </summary>
    private void DownloadSelectedPack()
    {
        // The selection is checked against the stored statuses, so a row index past them is
        // ignored.
        if (_lvPacks.SelectedIndices.Count == 0 || _lvPacks.SelectedIndices[0] >= _packStatuses.Count)
            return;
        TranslationModelPairStatus status = _packStatuses[_lvPacks.SelectedIndices[0]];
        string own = TranslationLanguageCatalog.NormalizeLanguageTag(LanguageManager.CurrentCode);
        // Any outgoing state other than "available", "error" included, picks the outgoing pair.
        // Otherwise the incoming pair is opened.
        ChromeModelPairRequest pair = status.OutgoingAvailability != "available"
            ? new ChromeModelPairRequest(own, status.Locale)
            : new ChromeModelPairRequest(status.Locale, own);
        // This scope is what lets OpenModelDownloadPage pass its demand. It ends when the page has
        // been opened or has failed.
        using (ChromeExplicitModelPrepareAuthority.BeginExplicitSettingsDownload())
        {
            ChromeModelDownloadPageResult result = _runtime.OpenModelDownloadPage(pair);
            // The download status means only that the page opened. The download itself starts from
            // the page's button.
            _lblPackStatus.Text = result.Ok ? Strings.TranslationStatusDownloading : $"{Strings.TranslationStatusError}: {result.Message}";
        }
    }

    private async Task TranslateTestTextAsync()
    {
        try
        {
            // "Pending" is shown only for text that TranslateSelectionAsync will actually send.
            if (!string.IsNullOrWhiteSpace(_txtTest.Text))
                _runtime.ShowShortcutPending();
            await _runtime.TranslateSelectionAsync(_txtTest.Text);
        }
        catch (Exception ex)
        {
            _runtime.ShowShortcutFailure(ex.Message);
        }
    }

    private static bool SameLanguage(string a, string b)
        => TranslationLanguageCatalog.NormalizeLanguageTag(a) == TranslationLanguageCatalog.NormalizeLanguageTag(b);

    private static int IndexOfLanguage(string code)
    {
        var languages = TranslationLanguageCatalog.Languages;
        for (int i = 0; i < languages.Count; i++)
        {
            if (SameLanguage(languages[i], code))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Any index outside the catalog, -1 included, returns the fallback.
    /// </summary>
    private static string LanguageAt(int index, string fallback)
        => index >= 0 && index < TranslationLanguageCatalog.Languages.Count ? TranslationLanguageCatalog.Languages[index] : fallback;

    private GroupBox AddGroup(string text, int y, int height)
    {
        var group = new GroupBox { Text = text, Location = new Point(8, y), Size = new Size(644, height), ForeColor = Color.Gainsboro };
        Controls.Add(group);
        return group;
    }

    private static Label AddLabel(Control parent, string text, int x, int y)
    {
        var label = new Label { Text = text, Location = new Point(x, y), AutoSize = true, ForeColor = Color.Silver };
        parent.Controls.Add(label);
        return label;
    }

    private static ComboBox AddCombo(Control parent, int x, int y, int width)
    {
        var combo = new ComboBox { Location = new Point(x, y), Width = width, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(40, 40, 40), ForeColor = Color.Gainsboro };
        parent.Controls.Add(combo);
        return combo;
    }

    private static Button AddButton(Control parent, string text, int x, int y, int width)
    {
        var button = new Button { Text = text, Location = new Point(x, y), Size = new Size(width, 30), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(45, 45, 45), ForeColor = Color.Gainsboro };
        button.FlatAppearance.BorderColor = Color.DimGray;
        parent.Controls.Add(button);
        return button;
    }

    private void AddCheck(Control parent, string text, int x, int y, Func<bool> get, Action<bool> set, int width = 210)
    {
        var check = new CheckBox { Text = text, Location = new Point(x, y), Size = new Size(width, 24), ForeColor = Color.Gainsboro };
        check.CheckedChanged += (_, _) => Change(() => set(check.Checked));
        _refreshers.Add(() => check.Checked = get());
        parent.Controls.Add(check);
    }

    private void AddNumeric(Control parent, string text, int x, int y, int min, int max, Func<int> get, Action<int> set, int labelWidth = 190)
    {
        AddLabel(parent, text, x, y + 2);
        var numeric = new NumericUpDown { Location = new Point(x + labelWidth, y), Width = 70, Minimum = min, Maximum = max, BackColor = Color.FromArgb(40, 40, 40), ForeColor = Color.Gainsboro };
        numeric.ValueChanged += (_, _) => Change(() => set((int)numeric.Value));
        // NumericUpDown.Value throws outside Minimum and Maximum, so the stored value is clamped
        // before it is shown.
        _refreshers.Add(() => numeric.Value = Math.Max(min, Math.Min(max, get())));
        parent.Controls.Add(numeric);
    }

    private void AddColorButton(Control parent, string text, int x, int y, Func<int> get, Action<int> set)
    {
        var button = AddButton(parent, text, x, y, 124);
        button.Click += (_, _) =>
        {
            // The stored int is read as a packed ARGB colour.
            using var dialog = new ColorDialog { Color = Color.FromArgb(get()), FullOpen = true };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                Change(() => set(dialog.Color.ToArgb()));
        };
        // Alpha is forced to 255, so a translucent stored colour still shows as a visible border.
        _refreshers.Add(() => button.FlatAppearance.BorderColor = Color.FromArgb(255, Color.FromArgb(get())));
    }
}
