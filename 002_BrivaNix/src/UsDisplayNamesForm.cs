using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BrivaNix.AppSettings;
using static BrivaNix.DarkDialogControls;

namespace BrivaNix;

/// <summary>
/// Display names, label images and label sounds per mapped key ("N|tab|button", combos
/// "N|tab|a+b") of one profile. Every edit goes to the profile's display-names autosave; only the
/// Save button writes &lt;profile&gt;.hs.displaynames.json. While a row is selected and preview is
/// on, Form1 shows the selection on the HUD through its live-selection hooks.
/// </summary>
internal sealed class UsDisplayNamesForm : Form
{
    /// <summary>
    /// Its order is the order of the _cmbMode items; SelectedMode indexes this array with the
    /// combo's index.
    /// </summary>
    private static readonly HudSettingsForm.HudPreviewMode[] Modes =
    {
        HudSettingsForm.HudPreviewMode.Default,
        HudSettingsForm.HudPreviewMode.Hyper,
        HudSettingsForm.HudPreviewMode.Ultra,
        HudSettingsForm.HudPreviewMode.Ultimate
    };

    private readonly string _profileName;
    private readonly List<UsDisplayNameTarget> _targets;
    private UsDisplayNamesSettings _data;
    private string _savedSignature;

    private readonly ComboBox _cmbMode;
    private readonly ComboBox _cmbTab;
    private readonly ListBox _lstCandidates;
    private readonly Label _lblDetails;
    private readonly ListView _list;
    private readonly TextBox _txtName;
    private readonly CheckBox _chkPreview;

    public UsDisplayNamesForm(string profileName, List<UsDisplayNameTarget> targets)
    {
        _profileName = profileName ?? string.Empty;
        _targets = targets ?? new List<UsDisplayNameTarget>();
        _data = UsDisplayNamesSettingsManager.Load(_profileName);
        // Baseline for IsDirty: the signature of the names as loaded, or as last saved.
        _savedSignature = UsDisplayNamesSettingsManager.BuildSignature(_data);

        ApplyDialogStyle(this, Strings.SettingsHsDisplayNameChange, 10f, new Size(760, 600));

        var lblHint = new Label { Location = new Point(12, 10), Size = new Size(736, 40), Text = Strings.HsDisplayNamesHint, ForeColor = Color.Silver };

        var lblMode = new Label { Location = new Point(12, 58), Size = new Size(60, 24), Text = Strings.HsDisplayNamesMode };
        _cmbMode = new ComboBox { Location = new Point(76, 56), Size = new Size(140, 26), DropDownStyle = ComboBoxStyle.DropDownList };
        _cmbMode.Items.AddRange(Modes.Select(ModeName).Cast<object>().ToArray());
        var lblTab = new Label { Location = new Point(232, 58), Size = new Size(50, 24), Text = Strings.HsDisplayNamesTab };
        _cmbTab = new ComboBox { Location = new Point(286, 56), Size = new Size(200, 26), DropDownStyle = ComboBoxStyle.DropDownList };

        var lblCandidate = new Label { Location = new Point(12, 92), Size = new Size(120, 24), Text = Strings.HsDisplayNamesCandidate };
        _lstCandidates = new ListBox
        {
            Location = new Point(12, 116),
            Size = new Size(474, 110),
            SelectionMode = SelectionMode.MultiExtended,
            BackColor = Color.FromArgb(25, 25, 25),
            ForeColor = Color.Gainsboro
        };
        _lstCandidates.SelectedIndexChanged += (_, __) => UpdateDetails();
        var btnAdd = MakeButton(Strings.HsDisplayNamesAdd, new Point(496, 116), new Size(120, 30));
        btnAdd.Click += (_, __) => AddSelectedCandidates(asCombo: false);
        var btnAddCombo = MakeButton(Strings.HsDisplayNamesAddCombo, new Point(496, 152), new Size(120, 30));
        btnAddCombo.Click += (_, __) => AddSelectedCandidates(asCombo: true);
        _lblDetails = new Label { Location = new Point(12, 230), Size = new Size(736, 24), ForeColor = Color.DarkGray };

        _list = MakeListView(new Point(12, 258), new Size(736, 230));
        _list.Columns.Add(Strings.HsDisplayNamesColMode, 100);
        _list.Columns.Add(Strings.HsDisplayNamesColTab, 100);
        _list.Columns.Add(Strings.HsDisplayNamesColButton, 110);
        _list.Columns.Add(Strings.HsDisplayNamesColOutput, 170);
        _list.Columns.Add(Strings.HsDisplayNamesColName, 150);
        _list.Columns.Add(Strings.HsDisplayNamesColImage, 45);
        _list.Columns.Add(Strings.HsDisplayNamesColSound, 45);
        _list.SelectedIndexChanged += (_, __) =>
        {
            _txtName.Text = SelectedKey != null && _data.Names.TryGetValue(SelectedKey, out var name) ? name : string.Empty;
            UpdateLivePreview();
        };

        var lblName = new Label { Location = new Point(12, 500), Size = new Size(70, 24), Text = Strings.HsDisplayNamesDisplayName };
        _txtName = new TextBox { Location = new Point(86, 498), Size = new Size(260, 26), BackColor = Color.FromArgb(45, 45, 45), ForeColor = Color.Gainsboro };
        _txtName.TextChanged += (_, __) => UpdateLivePreview();
        var btnApply = MakeButton(Strings.HsDisplayNamesApply, new Point(352, 496), new Size(80, 30));
        btnApply.Click += (_, __) => ApplyName();
        // Enter in the name box applies the name.
        AcceptButton = btnApply;
        _chkPreview = new CheckBox { Location = new Point(448, 498), Size = new Size(150, 26), Text = Strings.HsDisplayNamesPreviewOn, Checked = true };
        _chkPreview.CheckedChanged += (_, __) => UpdateLivePreview();

        var btnImage = MakeButton(Strings.HsDisplayNamesImage + " " + Strings.HsDisplayNamesAssetSettings, new Point(12, 540), new Size(130, 32));
        btnImage.Click += (_, __) => EditAsset(sound: false);
        var btnSound = MakeButton(Strings.HsDisplayNamesSound + " " + Strings.HsDisplayNamesAssetSettings, new Point(148, 540), new Size(130, 32));
        btnSound.Click += (_, __) => EditAsset(sound: true);
        var btnRemove = MakeButton(Strings.HsDisplayNamesRemove, new Point(284, 540), new Size(90, 32));
        btnRemove.Click += (_, __) => RemoveSelected();
        var btnSave = MakeButton(Strings.SaveButtonText, new Point(552, 540), new Size(95, 32));
        btnSave.Click += (_, __) => SaveNow();
        var btnClose = MakeButton(Strings.SettingsClose, new Point(653, 540), new Size(95, 32));
        btnClose.Click += (_, __) => Close();

        Controls.AddRange(new Control[]
        {
            lblHint, lblMode, _cmbMode, lblTab, _cmbTab, lblCandidate, _lstCandidates, btnAdd, btnAddCombo, _lblDetails,
            _list, lblName, _txtName, btnApply, _chkPreview, btnImage, btnSound, btnRemove, btnSave, btnClose
        });

        // The handlers are attached before SelectedIndex is set, so this one assignment fills the
        // tabs, then the candidates and the details.
        _cmbMode.SelectedIndexChanged += (_, __) => ReloadTabs();
        _cmbTab.SelectedIndexChanged += (_, __) => ReloadCandidates();
        _cmbMode.SelectedIndex = 0;

        // Offered on Shown, once the form is on screen, so the prompt has a visible owner.
        Shown += (_, __) => OfferAutoSave();
        FormClosing += (_, e) =>
        {
            // Unsaved edits stay in the autosave, which is offered back the next time.
            if (e.CloseReason == CloseReason.UserClosing && IsDirty &&
                MessageBox.Show(this, Strings.HsDisplayNamesUnsavedWarning, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                e.Cancel = true;
            }
        };
        FormClosed += (_, __) =>
        {
            var main = MainForm;
            // Each clear has its own try, so a failure in the first still lets the second run;
            // errors are ignored.
            try { main?.ClearHsDialogLiveSelection(); } catch { }
            try { main?.ClearHsRuntimeActionPreview(); } catch { }
        };

        RefreshList(null);
    }

    /// <summary>Inverse of Form1.GetHsModePrefix: H, U and T; anything else is the default mode.</summary>
    internal static HudSettingsForm.HudPreviewMode KeyPrefixToPreviewMode(string prefix)
    {
        // Case and surrounding spaces don't matter; "N" and any unknown prefix give Default, so
        // ModePrefix and this round-trip.
        return (prefix ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "H" => HudSettingsForm.HudPreviewMode.Hyper,
            "U" => HudSettingsForm.HudPreviewMode.Ultra,
            "T" => HudSettingsForm.HudPreviewMode.Ultimate,
            _ => HudSettingsForm.HudPreviewMode.Default
        };
    }

    /// <summary>Called by Form1 when its mode colours change; the list is rebuilt.</summary>
    internal void RefreshModePaletteExternal()
    {
        RefreshList(SelectedKey);
    }

    /// <summary>
    /// The owner is preferred, else the first open Form1; it can be null, which is why every call
    /// through it uses ?.
    /// </summary>
    private Form1 MainForm => Owner as Form1 ?? Application.OpenForms.OfType<Form1>().FirstOrDefault();

    /// <summary>
    /// Only the first selected row counts; its Name holds the key set in RefreshList.
    /// </summary>
    private string SelectedKey => _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Name : null;

    /// <summary>
    /// Dirty means the signature differs from the baseline, so an edit that is undone counts as
    /// clean again.
    /// </summary>
    private bool IsDirty => UsDisplayNamesSettingsManager.BuildSignature(_data) != _savedSignature;


    private static string ModeName(HudSettingsForm.HudPreviewMode mode)
    {
        return mode switch
        {
            HudSettingsForm.HudPreviewMode.Hyper => Strings.ModeNameHyper,
            HudSettingsForm.HudPreviewMode.Ultra => Strings.ModeNameUltra,
            HudSettingsForm.HudPreviewMode.Ultimate => Strings.ModeNameUltimate,
            _ => Strings.ModeNameNormal
        };
    }

    private static string ModePrefix(HudSettingsForm.HudPreviewMode mode)
    {
        return mode switch
        {
            HudSettingsForm.HudPreviewMode.Hyper => "H",
            HudSettingsForm.HudPreviewMode.Ultra => "U",
            HudSettingsForm.HudPreviewMode.Ultimate => "T",
            _ => "N"
        };
    }

    /// <summary>
    /// With nothing selected (index -1) this gives Default rather than throwing.
    /// </summary>
    private HudSettingsForm.HudPreviewMode SelectedMode => Modes[Math.Max(0, _cmbMode.SelectedIndex)];

    private void ReloadTabs()
    {
        _cmbTab.Items.Clear();
        // One entry per TabIndex, titled from its first target, in order of first appearance.
        foreach (var t in _targets.Where(t => t.Mode == SelectedMode).GroupBy(t => t.TabIndex).Select(g => g.First()))
        {
            _cmbTab.Items.Add(new TabItem(t.TabIndex, t.TabTitle));
        }
        if (_cmbTab.Items.Count > 0) _cmbTab.SelectedIndex = 0;
        else ReloadCandidates();
    }

    private void ReloadCandidates()
    {
        _lstCandidates.Items.Clear();
        if (_cmbTab.SelectedItem is TabItem tab)
        {
            foreach (var t in _targets.Where(t => t.Mode == SelectedMode && t.TabIndex == tab.Index))
            {
                _lstCandidates.Items.Add(new CandidateItem(t));
            }
        }
        UpdateDetails();
    }

    private void UpdateDetails()
    {
        var t = (_lstCandidates.SelectedItem as CandidateItem)?.Target;
        _lblDetails.Text = t == null
            ? string.Empty
            : $"{Strings.HsDisplayNamesDetails}: {Strings.HsDisplayNamesInput} {t.InputText} / {Strings.HsDisplayNamesButton} {t.ButtonTitle} / {Strings.HsDisplayNamesOutput} {t.OutputText}";
    }

    /// <summary>
    /// Adds each selected candidate as its own key, or all of them as one combo key (at least two
    /// buttons of the same tab).
    /// </summary>
    private void AddSelectedCandidates(bool asCombo)
    {
        var picked = _lstCandidates.SelectedItems.OfType<CandidateItem>().Select(c => c.Target).ToList();
        if (picked.Count == 0) return;

        var keys = new List<string>();
        if (asCombo)
        {
            if (picked.Count < 2) return;
            // Mode and tab come from the first pick; the button indexes are de-duplicated and
            // sorted, e.g. buttons 3 and 1 on tab 0 in the default mode give "N|0|1+3".
            keys.Add($"{ModePrefix(picked[0].Mode)}|{picked[0].TabIndex}|{string.Join("+", picked.Select(t => t.ButtonIndex).Distinct().OrderBy(x => x))}");
        }
        else
        {
            keys.AddRange(picked.Select(t => t.Key));
        }

        foreach (var key in keys)
        {
            // An existing key keeps its place in Order and its name; the Order check ignores case.
            if (!_data.Order.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase))) _data.Order.Add(key);
            if (!_data.Names.ContainsKey(key)) _data.Names[key] = string.Empty;
        }
        WriteAutoSave();
        // The last added key is selected, so the name box edits it.
        RefreshList(keys[keys.Count - 1]);
        _txtName.Focus();
    }

    private void ApplyName()
    {
        string key = SelectedKey;
        if (key == null) return;
        // An empty name is stored as such; the row stays.
        _data.Names[key] = (_txtName.Text ?? string.Empty).Trim();
        WriteAutoSave();
        RefreshList(key);
    }

    private void RemoveSelected()
    {
        string key = SelectedKey;
        if (key == null) return;
        _data.Names.Remove(key);
        _data.Assets.Remove(key);
        // Removes every spelling of the key that differs only in case.
        _data.Order.RemoveAll(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
        WriteAutoSave();
        RefreshList(null);
    }

    /// <summary>
    /// Opens the image or sound dialog for the selected key; its preview goes to the HUD while it
    /// is open, and OK stores its result.
    /// </summary>
    private void EditAsset(bool sound)
    {
        string key = SelectedKey;
        if (key == null) return;
        _data.Assets.TryGetValue(key, out var current);
        // A key without assets starts from the defaults; nothing is stored unless the dialog
        // returns OK.
        current ??= UsLabelAssetSettings.CreateDefault();

        Form dlg = sound ? new UsLabelSoundSettingsForm(current) : new UsLabelImageSettingsForm(current);
        using (dlg)
        {
            if (dlg is UsLabelSoundSettingsForm soundDlg) soundDlg.PreviewChanged += a => SetLiveSelection(key, a);
            if (dlg is UsLabelImageSettingsForm imageDlg) imageDlg.PreviewChanged += a => SetLiveSelection(key, a);
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                _data.Assets[key] = sound ? ((UsLabelSoundSettingsForm)dlg).Result : ((UsLabelImageSettingsForm)dlg).Result;
                WriteAutoSave();
            }
        }
        // Rebuilding the preview from the stored assets also drops whatever a cancelled dialog
        // last previewed.
        RefreshList(key);
        UpdateLivePreview();
    }

    private void UpdateLivePreview()
    {
        string key = SelectedKey;
        if (key == null || !_chkPreview.Checked)
        {
            try { MainForm?.ClearHsDialogLiveSelection(); } catch { }
        }
        else
        {
            _data.Assets.TryGetValue(key, out var asset);
            SetLiveSelection(key, asset);
        }
        // The runtime action preview is cleared on every selection or text change, whether or not
        // preview is on.
        try { MainForm?.ClearHsRuntimeActionPreview(); } catch { }
    }

    private void SetLiveSelection(string key, UsLabelAssetSettings asset)
    {
        // Checked here too, because the asset dialogs call this directly.
        if (!_chkPreview.Checked) return;
        // Sends the text as typed, so a name not yet applied is already shown on the HUD.
        try { MainForm?.SetUsDialogLiveSelection(key, _txtName.Text, asset); } catch { }
    }

    private void WriteAutoSave()
    {
        UsDisplayNamesSettingsManager.SaveAutoSave(_profileName, _data);
    }

    private void SaveNow()
    {
        // The autosave is cleared and the baseline moved only after Save returns; if Save throws,
        // both stay as they were.
        UsDisplayNamesSettingsManager.Save(_profileName, _data);
        UsDisplayNamesSettingsManager.ClearAutoSave(_profileName);
        _savedSignature = UsDisplayNamesSettingsManager.BuildSignature(_data);
    }

    /// <summary>
    /// An autosave that differs from the saved names is offered back; declining deletes it.
    /// </summary>
    private void OfferAutoSave()
    {
        // A missing or null autosave offers nothing.
        if (!UsDisplayNamesSettingsManager.TryLoadAutoSave(_profileName, out var auto) || auto == null)
            return;

        // An autosave equal to the saved names is deleted without asking.
        if (UsDisplayNamesSettingsManager.BuildSignature(auto) == _savedSignature)
        {
            UsDisplayNamesSettingsManager.ClearAutoSave(_profileName);
            return;
        }

        if (MessageBox.Show(this, Strings.AutoSaveRestorePrompt, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            // The baseline is kept, so restored edits count as unsaved until Save.
            _data = auto;
            RefreshList(null);
        }
        else
        {
            UsDisplayNamesSettingsManager.ClearAutoSave(_profileName);
        }
    }

    private void RefreshList(string selectKey)
    {
        _list.BeginUpdate();
        try
        {
            _list.Items.Clear();
            // Duplicates that differ only in case show once, under the first spelling.
            foreach (string key in _data.Order.Distinct(StringComparer.OrdinalIgnoreCase).ToList())
            {
                _data.Names.TryGetValue(key, out var name);
                _data.Assets.TryGetValue(key, out var asset);
                // DescribeKey gives four cells; name, image and sound make the seven columns.
                var li = new ListViewItem(DescribeKey(key)) { Name = key };
                li.SubItems.Add(name ?? string.Empty);
                li.SubItems.Add(AssetState(asset?.ImageEnabled ?? false, asset?.ImageRelPath));
                li.SubItems.Add(AssetState(asset?.SoundEnabled ?? false, asset?.SoundRelPath));
                _list.Items.Add(li);
                if (string.Equals(key, selectKey, StringComparison.OrdinalIgnoreCase)) li.Selected = true;
            }
        }
        finally
        {
            _list.EndUpdate();
        }
    }

    /// <summary>Mode, tab, button and output cells of a key ("N|0|3" or combo "N|0|1+3").</summary>
    private string[] DescribeKey(string key)
    {
        string[] parts = key.Split('|');
        // A key that doesn't split into mode, tab and button is shown raw in the first column.
        if (parts.Length < 3 || !int.TryParse(parts[1], out int tab))
            return new[] { key, "", "", "" };

        var mode = KeyPrefixToPreviewMode(parts[0]);
        var buttons = parts[2].Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => int.TryParse(p, out int b) ? b : -1).ToList();
        var found = buttons.Select(b => _targets.FirstOrDefault(t => t.Mode == mode && t.TabIndex == tab && t.ButtonIndex == b)).ToList();

        // Without a matching target the tab shows 1-based: tab 0 is "1".
        string tabTitle = found.FirstOrDefault(t => t != null)?.TabTitle ?? (tab + 1).ToString();
        string buttonText = buttons.Count > 1
            ? Strings.HsDisplayNamesComboTag + " " + string.Join("+", buttons.Select(b => (b + 1).ToString()))
            : found[0]?.ButtonTitle ?? (buttons[0] + 1).ToString();
        // Buttons without a target show "-" as their output.
        string output = string.Join(" + ", found.Select(t => t?.OutputText ?? "-"));
        return new[] { ModeName(mode), tabTitle, buttonText, output };
    }

    private static string AssetState(bool enabled, string relPath)
    {
        // No path gives None, a path whose file is gone gives Missing; only an existing file shows
        // On or Off.
        if (string.IsNullOrWhiteSpace(relPath)) return Strings.HsDisplayNamesAssetStateNone;
        string abs = UsLabelAssetFileHelper.ResolveExistingAbsoluteFromProfileRelative(relPath);
        if (!File.Exists(abs)) return Strings.HsDisplayNamesAssetStateMissing;
        return enabled ? Strings.HsDisplayNamesAssetStateOn : Strings.HsDisplayNamesAssetStateOff;
    }

    private sealed class TabItem
    {
        public TabItem(int index, string title) { Index = index; Title = title; }
        public int Index { get; }
        public string Title { get; }
        public override string ToString() => Title;
    }

    private sealed class CandidateItem
    {
        public CandidateItem(UsDisplayNameTarget target) { Target = target; }
        public UsDisplayNameTarget Target { get; }
        public override string ToString() => $"{Target.ButtonTitle}: {Target.InputText} → {Target.OutputText}";
    }
}
