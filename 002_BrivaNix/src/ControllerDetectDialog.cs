using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BrivaNix.AppSettings;
using static BrivaNix.DarkDialogControls;
using BrivaNix.Controllers;

namespace BrivaNix;

/// <summary>
/// Registers the controllers USC should know (at most four). The list shows the connected pads;
/// "Start" waits for a button press and ticks the pad it came from. Names can be edited in place,
/// and a right click puts a device on the blacklist. OK hands the ticked rows back as
/// <see cref="RegisteredControllers"/>.
/// </summary>
internal sealed class ControllerDetectDialog : Form
{
    /// <summary>
    /// The cap is kept in three places: the ItemCheck handler, the Take on OK and the check in
    /// PollDetectKey.
    /// </summary>
    private const int MaxControllers = 4;

    /// <summary>
    /// True while a detect dialog waits for a button press; device keys stay raw meanwhile.
    /// </summary>
    internal static bool DetectModeActive { get; private set; }

    internal List<KnownController> RegisteredControllers { get; private set; }

    private readonly MainSettings _settings;
    private readonly Func<string> _getLastDetectKey;
    private readonly Func<IReadOnlyList<ControllerDeviceOption>> _getConnected;
    private readonly bool _hidOnly;
    private readonly ListView _list;
    private readonly CheckBox _chkShowAll;
    private readonly Button _btnStart;
    private readonly Label _lblHint;
    private readonly System.Windows.Forms.Timer _detectTimer = new System.Windows.Forms.Timer { Interval = 50 };
    private string _lastDetectKey = string.Empty;

    /// <param name="hidOnly">List only HID devices (the ones HidHide can hide) unless "show all" is ticked.</param>
    public ControllerDetectDialog(MainSettings settings, Func<string> getLastDetectKey, Func<IReadOnlyList<ControllerDeviceOption>> getConnected, string outputType, bool hidOnly)
    {
        _settings = settings ?? new MainSettings();
        // A missing getter yields no key, so detect mode then never ticks a row.
        _getLastDetectKey = getLastDetectKey ?? (() => null);
        _getConnected = getConnected ?? (() => Array.Empty<ControllerDeviceOption>());
        _hidOnly = hidOnly;

        ApplyDialogStyle(this, Strings.SettingsControllerDetectTitle + " (" + (string.IsNullOrWhiteSpace(outputType) ? "DS4" : outputType.Trim()) + ")", 9.5f, new Size(600, 420));

        _lblHint = new Label { Location = new Point(12, 10), Size = new Size(576, 60), Text = Strings.SettingsControllerDetectSelectHint, ForeColor = Color.Silver };

        _list = MakeListView(new Point(12, 76), new Size(576, 260));
        _list.CheckBoxes = true;
        _list.LabelEdit = true;
        _list.Columns.Add(Strings.SettingsControllerDetectColumnName, 240);
        _list.Columns.Add(Strings.SettingsControllerDetectColumnDeviceId, 320);
        // ItemCheck runs before the change takes effect, so CheckedItems still holds the old
        // ticks; a count of four means this tick would be the fifth.
        _list.ItemCheck += (_, e) =>
        {
            // At most four controllers can be registered.
            if (e.NewValue == CheckState.Checked && _list.CheckedItems.Count >= MaxControllers) e.NewValue = CheckState.Unchecked;
        };

        var menu = new ContextMenuStrip();
        menu.Items.Add(Strings.SettingsControllerDetectBlacklistMenu, null, (_, __) => BlacklistSelected());
        _list.ContextMenuStrip = menu;

        _chkShowAll = new CheckBox { Location = new Point(12, 344), Size = new Size(200, 24), Text = Strings.SettingsControllerDetectShowAll, ForeColor = Color.Gainsboro };
        _chkShowAll.CheckedChanged += (_, __) => Rescan();

        var btnRescan = MakeButton(Strings.SettingsControllerDetectRescan, new Point(224, 342), new Size(110, 28));
        btnRescan.Click += (_, __) => Rescan();

        _btnStart = MakeButton(Strings.SettingsControllerDetectStart, new Point(340, 342), new Size(110, 28));
        _btnStart.Click += (_, __) => SetDetectMode(!DetectModeActive);

        var btnOk = MakeButton(Strings.Ok, new Point(382, 380), new Size(100, 30));
        btnOk.Click += (_, __) =>
        {
            // Rescan ticks restored rows without this check, so more than four rows can be ticked;
            // Take keeps the first four in list order.
            RegisteredControllers = _list.CheckedItems.Cast<ListViewItem>()
                .Select(ToKnownController)
                .Take(MaxControllers)
                .ToList();
            DialogResult = DialogResult.OK;
            Close();
        };
        var btnCancel = MakeButton(Strings.Cancel, new Point(488, 380), new Size(100, 30));
        btnCancel.DialogResult = DialogResult.Cancel;
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        Controls.AddRange(new Control[] { _lblHint, _list, _chkShowAll, btnRescan, _btnStart, btnOk, btnCancel });

        _detectTimer.Tick += (_, __) => PollDetectKey();
        // Clears the static flag and stops the timer however the dialog closes, so
        // DetectModeActive does not stay true after it.
        FormClosed += (_, __) => SetDetectMode(false);

        // The list is still empty here, so Rescan loads the ticked rows from the settings.
        Rescan();
    }


    /// <summary>
    /// "HID:\\?\HID#..." gives "\\?\HID#..."; other keys come back trimmed, and null gives an empty
    /// string.
    /// </summary>
    private static string DevicePathOf(string key)
    {
        var k = (key ?? string.Empty).Trim();
        return k.StartsWith("HID:", StringComparison.OrdinalIgnoreCase) ? k.Substring(4) : k;
    }

    /// <summary>
    /// The instance path is tried first, then the normalized VID/PID; an empty VID/PID never
    /// matches, so two keys without one are not taken as the same device.
    /// </summary>
    private static bool SameDevice(KnownController k, string key)
    {
        string path = DevicePathOf(key);
        if (!string.IsNullOrWhiteSpace(k.DeviceInstancePath) && string.Equals(k.DeviceInstancePath.Trim(), path, StringComparison.OrdinalIgnoreCase))
            return true;
        string vp = SettingsForm.NormalizeVidPidForSettingsForm(key);
        return vp.Length > 0 && string.Equals(SettingsForm.NormalizeVidPidForSettingsForm(k.VidPid), vp, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rebuilds the list: registered controllers stay ticked (also when unplugged), connected pads
    /// are added unticked. Blacklisted and non-HID devices appear only with "show all".
    /// </summary>
    private void Rescan()
    {
        // Only the first call reads the settings; later calls keep the ticks on screen, so edited
        // names and pads ticked since then are kept.
        var ticked = _list.Items.Count == 0
            ? (_settings.KnownControllers ?? new List<KnownController>()).Where(k => k != null).Select(k => k.Clone()).ToList()
            : _list.CheckedItems.Cast<ListViewItem>().Select(ToKnownController).ToList();
        // Entries are trimmed and compared case-insensitively, the same way DevicePathOf keys are.
        var blacklist = new HashSet<string>((_settings.BlacklistedDeviceInstancePaths ?? new List<string>()).Select(p => (p ?? string.Empty).Trim()), StringComparer.OrdinalIgnoreCase);
        bool showAll = _chkShowAll.Checked;

        _list.BeginUpdate();
        try
        {
            _list.Items.Clear();
            foreach (var k in ticked)
            {
                var li = new ListViewItem(string.IsNullOrWhiteSpace(k.Name) ? k.VidPid : k.Name) { Tag = k, Checked = true };
                li.SubItems.Add(string.IsNullOrWhiteSpace(k.DeviceInstancePath) ? k.VidPid : k.DeviceInstancePath);
                _list.Items.Add(li);
            }

            IReadOnlyList<ControllerDeviceOption> connected;
            // When enumeration fails, only the registered rows are shown.
            try { connected = _getConnected() ?? Array.Empty<ControllerDeviceOption>(); }
            catch { connected = Array.Empty<ControllerDeviceOption>(); }
            foreach (var o in connected)
            {
                if (o == null || string.IsNullOrWhiteSpace(o.Key)) continue;
                // A pad that matches a ticked row is not listed a second time.
                if (ticked.Any(k => SameDevice(k, o.Key))) continue;
                bool isHid = o.Key.StartsWith("HID:", StringComparison.OrdinalIgnoreCase);
                // "Show all" lifts both filters; ticked rows are shown even when they are
                // blacklisted.
                if (!showAll && ((_hidOnly && !isHid) || blacklist.Contains(DevicePathOf(o.Key)))) continue;

                var li = new ListViewItem(string.IsNullOrWhiteSpace(o.DisplayName) ? o.Key : o.DisplayName) { Tag = o };
                li.SubItems.Add(o.Key);
                _list.Items.Add(li);
            }
        }
        finally
        {
            _list.EndUpdate();
        }
    }

    /// <summary>
    /// A registered row keeps its stored fields and takes only the edited name, and a blank name
    /// keeps the stored one. A connected row becomes a new entry whose ContainerId is "{" + guid +
    /// "}", or empty when it cannot be resolved.
    /// </summary>
    private KnownController ToKnownController(ListViewItem li)
    {
        if (li.Tag is KnownController known)
        {
            var copy = known.Clone();
            if (!string.IsNullOrWhiteSpace(li.Text)) copy.Name = li.Text.Trim();
            return copy;
        }

        // Rescan tags every row with either a KnownController or a ControllerDeviceOption, so this
        // cast holds.
        var o = (ControllerDeviceOption)li.Tag;
        string path = DevicePathOf(o.Key);
        string containerId = string.Empty;
        try
        {
            if (DeviceContainerIdResolver.TryGetContainerId(path, out Guid cid) && cid != Guid.Empty)
                containerId = "{" + cid + "}";
        }
        catch { }

        return new KnownController
        {
            ContainerId = containerId,
            Name = (li.Text ?? string.Empty).Trim(),
            DeviceInstancePath = path,
            VidPid = SettingsForm.NormalizeVidPidForSettingsForm(o.Key),
            BusReportedName = o.DisplayName ?? string.Empty
        };
    }

    /// <summary>
    /// The path goes into the settings object at once, not through OK.
    /// </summary>
    private void BlacklistSelected()
    {
        if (_list.SelectedItems.Count == 0) return;
        var li = _list.SelectedItems[0];
        string path = li.Tag is KnownController k ? k.DeviceInstancePath : DevicePathOf((li.Tag as ControllerDeviceOption)?.Key);
        // A registered row without an instance path cannot be blacklisted.
        if (string.IsNullOrWhiteSpace(path)) return;

        _settings.BlacklistedDeviceInstancePaths ??= new List<string>();
        if (!_settings.BlacklistedDeviceInstancePaths.Contains(path, StringComparer.OrdinalIgnoreCase))
            _settings.BlacklistedDeviceInstancePaths.Add(path);
        // Removing a ticked row also drops it from what OK hands back.
        _list.Items.Remove(li);
    }

    private void SetDetectMode(bool on)
    {
        DetectModeActive = on;
        // The current key becomes the baseline, so a press made before Start does not count. It is
        // cleared first so that a failing getter leaves an empty baseline.
        _lastDetectKey = string.Empty;
        try { _lastDetectKey = (_getLastDetectKey() ?? string.Empty).Trim(); } catch { }
        if (on) _detectTimer.Start(); else _detectTimer.Stop();
        // When called from FormClosed, the flag and the timer are already reset above this point.
        if (IsDisposed) return;
        _lblHint.Text = on ? Strings.SettingsControllerDetectHint : Strings.SettingsControllerDetectSelectHint;
        _btnStart.ForeColor = on ? Color.AliceBlue : Color.Gainsboro;
        _btnStart.BackColor = on ? Color.FromArgb(40, 70, 110) : Color.FromArgb(45, 45, 45);
    }

    /// <summary>
    /// A new press ticks the row of the device it came from (the press key starts with the
    /// device key, e.g. "HID:...:Btn3").
    /// </summary>
    private void PollDetectKey()
    {
        string key;
        try { key = (_getLastDetectKey() ?? string.Empty).Trim(); } catch { return; }
        // A repeat of the same key is ignored, so pressing the same button again is not a new
        // press.
        if (key.Length == 0 || string.Equals(key, _lastDetectKey, StringComparison.OrdinalIgnoreCase)) return;
        _lastDetectKey = key;

        ListViewItem hit = FindRow(key);
        if (hit == null)
        {
            // The press may come from a pad plugged in after the last scan; one rescan picks it up
            // if the filters let it through.
            Rescan();
            hit = FindRow(key);
        }
        if (hit == null) return;

        // At the cap the row is only selected, not ticked.
        if (!hit.Checked && _list.CheckedItems.Count < MaxControllers) hit.Checked = true;
        hit.Selected = true;
        hit.EnsureVisible();
    }

    /// <summary>
    /// A connected row matches its own key, or any press key that extends it with ":".
    /// "HID:p:U09:3" finds "HID:p", but "HID:p2" does not.
    /// </summary>
    private ListViewItem FindRow(string pressKey)
    {
        foreach (ListViewItem li in _list.Items)
        {
            if (li.Tag is ControllerDeviceOption o)
            {
                if (string.Equals(pressKey, o.Key, StringComparison.OrdinalIgnoreCase)
                    || pressKey.StartsWith(o.Key + ":", StringComparison.OrdinalIgnoreCase))
                    return li;
            }
            else if (li.Tag is KnownController k && SameDevice(k, pressKey))
            {
                return li;
            }
        }
        return null;
    }
}
