using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BrivaNix.AppSettings;
using static BrivaNix.DarkDialogControls;

namespace BrivaNix;

/// <summary>
/// Nicknames for pressed inputs (code → name), e.g. D1 → 1 or X:A → Jump. Edits go straight into
/// MainSettings.PadButtonNames / PadButtonNameOrder and into the pad-names autosave; the main
/// Save writes them for good.
/// </summary>
internal sealed class PadLabelSettingsForm : Form
{
    private readonly MainSettings _settings;
    private readonly Func<string> _getLastInput;
    private readonly ListView _list;
    private readonly TextBox _txtCode;
    private readonly TextBox _txtName;
    private bool _changed;

    public PadLabelSettingsForm(MainSettings settings, Func<string> getLastInput)
    {
        _settings = settings ?? new MainSettings();
        _getLastInput = getLastInput ?? (() => null);
        _settings.PadButtonNames ??= new Dictionary<string, string>();
        _settings.PadButtonNameOrder ??= new List<string>();

        ApplyDialogStyle(this, Strings.PadLabelsTitle, 10f, new Size(560, 470));

        var lblHint = new Label { Location = new Point(12, 10), Size = new Size(536, 60), Text = Strings.PadLabelsHint, ForeColor = Color.Silver };

        _list = MakeListView(new Point(12, 76), new Size(536, 260));
        _list.Columns.Add(Strings.PadLabelsColDisplay, 250);
        _list.Columns.Add(Strings.PadLabelsColName, 260);
        _list.SelectedIndexChanged += (_, __) =>
        {
            if (_list.SelectedItems.Count == 0) return;
            _txtCode.Text = _list.SelectedItems[0].Text;
            _txtName.Text = _list.SelectedItems[0].SubItems[1].Text;
        };

        var lblCode = new Label { Location = new Point(12, 348), Size = new Size(70, 24), Text = Strings.PadLabelsCode };
        _txtCode = new TextBox { Location = new Point(86, 346), Size = new Size(250, 26), BackColor = Color.FromArgb(45, 45, 45), ForeColor = Color.Gainsboro };
        var btnUseLast = MakeButton(Strings.PadLabelsUseLast, new Point(344, 344), new Size(204, 30));
        btnUseLast.Click += (_, __) =>
        {
            string last = null;
            try { last = _getLastInput(); } catch { }
            if (!string.IsNullOrWhiteSpace(last)) _txtCode.Text = last.Trim();
        };

        var lblName = new Label { Location = new Point(12, 384), Size = new Size(70, 24), Text = Strings.PadLabelsName };
        _txtName = new TextBox { Location = new Point(86, 382), Size = new Size(250, 26), BackColor = Color.FromArgb(45, 45, 45), ForeColor = Color.Gainsboro };

        var btnAdd = MakeButton(Strings.PadLabelsAdd, new Point(12, 424), new Size(100, 32));
        btnAdd.Click += (_, __) => AddOrUpdate(update: false);
        var btnUpdate = MakeButton(Strings.PadLabelsUpdate, new Point(118, 424), new Size(100, 32));
        btnUpdate.Click += (_, __) => AddOrUpdate(update: true);
        var btnRemove = MakeButton(Strings.PadLabelsRemove, new Point(224, 424), new Size(100, 32));
        btnRemove.Click += (_, __) => RemoveSelected();
        var btnClose = MakeButton(Strings.SettingsClose, new Point(448, 424), new Size(100, 32));
        btnClose.Click += (_, __) => Close();
        CancelButton = btnClose;

        Controls.AddRange(new Control[] { lblHint, _list, lblCode, _txtCode, btnUseLast, lblName, _txtName, btnAdd, btnUpdate, btnRemove, btnClose });

        FormClosing += (_, __) =>
        {
            if (_changed)
            {
                try { MessageBox.Show(this, Strings.PadLabelsUnsavedWarning, Strings.PadLabelsTitle, MessageBoxButtons.OK, MessageBoxIcon.Information); } catch { }
            }
        };

        ReloadList(null);
    }


    /// <summary>
    /// Rows follow PadButtonNameOrder; names missing from the order come last.
    /// </summary>
    private void ReloadList(string selectCode)
    {
        var names = _settings.PadButtonNames;
        var codes = _settings.PadButtonNameOrder.Where(names.ContainsKey)
            .Concat(names.Keys.Where(k => !_settings.PadButtonNameOrder.Contains(k)))
            .Distinct()
            .ToList();

        _list.BeginUpdate();
        try
        {
            _list.Items.Clear();
            foreach (var code in codes)
            {
                var li = new ListViewItem(code);
                li.SubItems.Add(names[code] ?? string.Empty);
                _list.Items.Add(li);
                if (string.Equals(code, selectCode, StringComparison.Ordinal)) li.Selected = true;
            }
        }
        finally
        {
            _list.EndUpdate();
        }
    }

    private string FindCode(string code)
    {
        return _settings.PadButtonNames.Keys.FirstOrDefault(k => string.Equals(k, code, StringComparison.OrdinalIgnoreCase));
    }

    private void AddOrUpdate(bool update)
    {
        string code = (_txtCode.Text ?? string.Empty).Trim();
        string name = (_txtName.Text ?? string.Empty).Trim();
        if (code.Length == 0) return;
        if (name.Length == 0)
        {
            MessageBox.Show(this, Strings.PadLabelsNameRequired, Strings.PadLabelsTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        string existing = FindCode(code);
        if (update)
        {
            string selected = _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Text : null;
            if (selected == null)
            {
                MessageBox.Show(this, Strings.PadLabelsSelectRowToUpdate, Strings.PadLabelsTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (existing != null && !string.Equals(existing, selected, StringComparison.Ordinal))
            {
                // The new code belongs to another row.
                MessageBox.Show(this, Strings.PadLabelsDuplicateCodeAdd, Strings.PadLabelsTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The row keeps its place in the order even when its code changes.
            _settings.PadButtonNames.Remove(selected);
            int at = _settings.PadButtonNameOrder.IndexOf(selected);
            if (at >= 0) _settings.PadButtonNameOrder[at] = code;
            else _settings.PadButtonNameOrder.Add(code);
        }
        else
        {
            if (existing != null)
            {
                MessageBox.Show(this, Strings.PadLabelsDuplicateCodeAdd, Strings.PadLabelsTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _settings.PadButtonNameOrder.Add(code);
        }

        _settings.PadButtonNames[code] = name;
        SaveAutoSave();
        ReloadList(code);
    }

    private void RemoveSelected()
    {
        if (_list.SelectedItems.Count == 0) return;
        string code = _list.SelectedItems[0].Text;
        _settings.PadButtonNames.Remove(code);
        _settings.PadButtonNameOrder.RemoveAll(c => string.Equals(c, code, StringComparison.Ordinal));
        SaveAutoSave();
        ReloadList(null);
    }

    private void SaveAutoSave()
    {
        _changed = true;
        PadNamesSettingsManager.SaveAutoSave(new PadNamesSettings
        {
            Names = new Dictionary<string, string>(_settings.PadButtonNames),
            Order = new List<string>(_settings.PadButtonNameOrder)
        });
    }
}
