using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BrivaNix
{
    internal sealed partial class HidHideTargetMultiSelectDialog : Form
    {
        //   Refresh from connected controllers and possibly preserve current UI edits         
        private void RefreshFromConnected(bool preserveUi, IReadOnlyList<string>? overrideCheckedKeys = null)
        {
            var connected = _getConnected?.Invoke() ?? Array.Empty<BrivaNix.Controllers.ControllerDeviceOption>();
            BrivaNix.AppSettings.MainSettingsManager.VirtualSlotsSettings slots = BrivaNix.AppSettings.MainSettingsManager.GetVirtualSlotsWorking()
                                          ?? new BrivaNix.AppSettings.MainSettingsManager.VirtualSlotsSettings();

            // Signature of the connected inputs (key and display name).
            string sig = string.Join("|", connected
                .Where(o => o != null && !string.IsNullOrWhiteSpace(o.Key))
                .OrderBy(o => o.Key, StringComparer.OrdinalIgnoreCase)
                .Select(o => o.Key + ":" + o.DisplayName));

            // When preserving UI edits, skip the rebuild if the connected inputs did not change.
            if (preserveUi && string.Equals(sig, _lastSnapshotSig, StringComparison.Ordinal))
            {
                return;
            }
            // The signature is stored before the rebuild, so a later preserving refresh with the
            // same inputs returns early even if this rebuild fails partway.
            _lastSnapshotSig = sig;

            string? prevCurrent = null;
            List<string> prevChecked = new();

            if (preserveUi)
            {
                try
                {
                    // Checked and selected keys are read before PopulateListFromProfiles clears
                    // the list, because Items.Clear would discard them.
                    prevChecked = _list.Items.Cast<ListViewItem>()
                        .Where(x => x.Checked)
                        .Select(x => (x.Tag as Item)?.Key)
                        .Where(k => !string.IsNullOrWhiteSpace(k))
                        .ToList();

                    prevCurrent = (_list.SelectedItems.Count > 0)
                        ? (_list.SelectedItems[0].Tag as Item)?.Key
                        : null;

                    // An empty UI snapshot is kept as a key that matches no row, so nothing is
                    // ticked instead of the enabled-slot defaults.
                    if (prevChecked.Count == 0)
                        prevChecked.Add(string.Empty);
                }
                catch { }
            }

            // When not preserving UI, optionally use a caller-provided checked snapshot (from working profile).
            if (!preserveUi && overrideCheckedKeys != null && overrideCheckedKeys.Count > 0)
            {
                try
                {
                    prevChecked = overrideCheckedKeys
                        .Where(k => !string.IsNullOrWhiteSpace(k))
                        .Select(k => k.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
                catch { }
            }

            // An empty prevChecked leaves ticks to be derived from the enabled slots. A non-empty
            // one replaces that derived set completely.
            PopulateListFromProfiles(slots, prevChecked);

            if (preserveUi && !string.IsNullOrWhiteSpace(prevCurrent))
            {
                SelectByKey(prevCurrent!);
            }

            // Order matters: an explicitly restored selection wins, then the first checked row,
            // and only then the first row.
            AutoSelectFirstCheckedIfNoSelection();
            AutoSelectFirstRowIfNoSelection();

            //   force checkbox refresh          
            UpdateSelectedLabelFromChecked();

            // XInput conflict warning (display-only)
            try { UpdateXInputPriorityWarning_NoThrow(); } catch { }

        }

        private void PopulateListFromProfiles(BrivaNix.AppSettings.MainSettingsManager.VirtualSlotsSettings slots, IReadOnlyList<string> preserveCheckedKeys)
        {
            // Setting _suppressEvents before the list is cleared and refilled stops check and
            // selection handlers from firing for programmatic changes. The finally block clears it
            // again even when population throws.
            _suppressEvents = true;
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();

                var preserved = new HashSet<string>(
                    preserveCheckedKeys ?? Array.Empty<string>(),
                    StringComparer.OrdinalIgnoreCase
                );

                // connected signature for current type (stable id -> display name)
                var connectedSigs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var connectedVidPidToDisplay = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // Extra signal: VID/PID mapped to stable device (if available)
                var connectedVidPidToStable = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var connectedNameToStable = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var connectedVidPidFromDevices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                try
                {
                    // The connected list is fetched again here rather than passed in, so it can
                    // differ from the snapshot used for the signature in RefreshFromConnected.
                    foreach (var o in _getConnected?.Invoke() ?? Array.Empty<BrivaNix.Controllers.ControllerDeviceOption>())
                    {
                        if (o == null) continue;

                        var stable = (o.Key ?? string.Empty).Trim();
                        if (string.IsNullOrWhiteSpace(stable)) continue;

                        var display = (o.DisplayName ?? string.Empty).Trim();

                        // If this dialog is for X360 proxy mode, never treat the ViGEm x360 wrapper or the virtual
                        // XInput bus device as a user-selectable input. HidHide may report cloaked XInput devices.
                        try
                        {
                            if (string.Equals(_outputType, "X360", StringComparison.OrdinalIgnoreCase))
                            {
                                string wrapper = NormalizeVidPid(stable);
                                if (!string.IsNullOrWhiteSpace(wrapper) &&
                                    wrapper.Equals("VID045E_PID028E", StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }
                                if (!string.IsNullOrWhiteSpace(display) &&
                                    display.IndexOf("ViGEm", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    continue;
                                }
                            }
                        }
                        catch { }

                        // Signature key only if we can extract VID/PID.
                        string n = NormalizeVidPid(stable);
                        // Inputs with no extractable VID/PID never get a row of their own. They
                        // can only give a saved row live status through display-name matching.
                        if (string.IsNullOrWhiteSpace(n))
                        {
                            // If the stable id is unexpected, fall back to display-name matching.
                            if (!string.IsNullOrWhiteSpace(display) && !connectedNameToStable.ContainsKey(display))
                                connectedNameToStable[display] = stable;
                            continue;
                        }

                        connectedSigs.Add(n);

	                        // Track display name for tooltips (best-effort)
	                        if (!string.IsNullOrWhiteSpace(display) && !connectedVidPidToDisplay.ContainsKey(n))
	                            connectedVidPidToDisplay[n] = display;

	                        // VID/PID -> stable id signal (prefer HID:: over WUDFRd::)
	                        if (!connectedVidPidToStable.TryGetValue(n, out var existing))
	                        {
	                            connectedVidPidToStable[n] = stable;
	                        }
	                        else
	                        {
	                            // When several stable ids share one VID/PID, an "HID:" id replaces
	                            // a non-HID one but never the other way round. Otherwise the first
	                            // one seen is kept.
	                            bool existingIsHid = existing != null && existing.StartsWith("HID:", StringComparison.OrdinalIgnoreCase);
	                            bool candidateIsHid = stable.StartsWith("HID:", StringComparison.OrdinalIgnoreCase);
	                            if (!existingIsHid && candidateIsHid)
	                                connectedVidPidToStable[n] = stable;
	                        }
                    }
                }
                catch { }

                // Live USB/HID presence from the device table.
                try
                {
                    var presentVidPids = BrivaNix.Controllers.DeviceContainerIdResolver.EnumeratePresentDevicesWithVidPid();
                    foreach (var info in presentVidPids)
                    {
                        if (info == null) continue;
                        string vp = NormalizeVidPid(info.VidPid);
                        if (string.IsNullOrWhiteSpace(vp))
                            continue;
                        // Virtual output devices are left out of live presence, so a virtual pad
                        // cannot make a saved physical entry look connected.
                        if (IsLikelyVirtualOutputDevice(info.DeviceInstanceId, vp, info.BusReportedName))
                            continue;
                        connectedVidPidFromDevices.Add(vp);
                    }
                }
                catch { }

                // Collect saved entries for this OutputType
                var entries = (slots?.Slots ?? new List<BrivaNix.AppSettings.MainSettingsManager.VirtualSlot>())
                    .Where(s => s != null && string.Equals((s.OutputType ?? "DS4").Trim(), _outputType, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(s => s.SlotId)
                    .ToList();

                // PopulateListFromProfiles also shows SAVED imports that are NOT currently connected, so users can still
                // choose offline controllers and have HidHide cloak them when plugged in later.
                var displayEntries = new List<(string vidPid, int slotId, string displayName, string deviceInstancePath, bool slotEnabled)>();
                try
                {
                    // Slots are grouped by normalized VID/PID so each device gets one row. Slots
                    // whose VID/PID does not normalize form an empty key and are skipped.
                    var grouped = entries
                        .Where(s => s != null)
                        .GroupBy(s => NormalizeVidPid(s.DeviceVidPid), StringComparer.OrdinalIgnoreCase);

                    foreach (var g in grouped)
                    {
                        string vp = (g.Key ?? string.Empty).Trim();
                        if (string.IsNullOrWhiteSpace(vp)) continue;

                        // The lowest SlotId in the group supplies the row's slot id. Its name and
                        // path are used unless empty, in which case the first non-empty value from
                        // the group is taken.
                        var chosen = g.OrderBy(x => x.SlotId).FirstOrDefault();
                        if (chosen == null) continue;

                        // Prefer any stored display name for nicer row label
                        var bestName = (chosen.DisplayName ?? string.Empty).Trim();
                        if (string.IsNullOrWhiteSpace(bestName))
                        {
                            bestName = g.Select(x => (x.DisplayName ?? string.Empty).Trim()).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
                        }

                        // Prefer a non-empty device instance path from any slot in the group.
                        var path = (chosen.DeviceInstancePath ?? string.Empty).Trim();
                        if (string.IsNullOrWhiteSpace(path))
                        {
                            path = g.Select(x => (x.DeviceInstancePath ?? string.Empty).Trim()).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
                        }

                        bool anyEnabled = false;
                        // The row counts as enabled if any slot in the group is enabled. That flag
                        // seeds the default tick.
                        try { anyEnabled = g.Any(x => x != null && x.IsEnabled); } catch { anyEnabled = false; }

                        // Filter out any stray ViGEm x360 wrapper VID/PID entries that may still be persisted.
                        // These must never be selectable or eligible for HidHide (otherwise they can be cloaked).
                        if (IsLikelyVirtualOutputDevice(path, vp, bestName))
                        {
                            continue;
                        }

                        displayEntries.Add((vp, chosen.SlotId, bestName, path, anyEnabled));
                    }
                }
                catch
                {
                    // Fallback: no grouping
                    displayEntries = entries
                        .Select(s => (vidPid: NormalizeVidPid(s.DeviceVidPid), slotId: s.SlotId, displayName: (s.DisplayName ?? string.Empty).Trim(), deviceInstancePath: (s.DeviceInstancePath ?? string.Empty).Trim(), slotEnabled: s.IsEnabled))
                        .Where(t => !string.IsNullOrWhiteSpace(t.vidPid))
                        .Where(t => !IsLikelyVirtualOutputDevice(t.deviceInstancePath, t.vidPid, t.displayName))
                        .ToList();
                }

                // Compute the checked set before adding rows.
                HashSet<string> checkedKeys = new(StringComparer.OrdinalIgnoreCase);
                foreach (var e in displayEntries)
                {
                    if (!e.slotEnabled) continue;
                    if (string.IsNullOrWhiteSpace(e.vidPid)) continue;
                    checkedKeys.Add(e.vidPid);
                }

                // Keep checked state from the caller/profile snapshot (do not rederive from SDL "connected" sigs).
                if (preserved.Count > 0)
                {
                    // A non-empty preserved set replaces the enabled-slot defaults entirely rather
                    // than being merged with them.
                    checkedKeys = new HashSet<string>(preserved, StringComparer.OrdinalIgnoreCase);
                }
                // Now add rows from saved slot entries
                foreach (var e in displayEntries.OrderBy(x => x.slotId))
                {
                    var vidPid = (e.vidPid ?? string.Empty).Trim();
                    var displayName = (e.displayName ?? string.Empty).Trim();
                    var slotId = e.slotId;

                    if (string.IsNullOrWhiteSpace(vidPid) && string.IsNullOrWhiteSpace(displayName)) continue;

	                    // Main column = display name only; second column = VID_/PID_ (VidPid is stored upper-case).
	                    var mainText = string.IsNullOrWhiteSpace(displayName)
	                                      ? (string.IsNullOrWhiteSpace(vidPid) ? Strings.SettingsHidHideTargetFallbackControllerName : vidPid)
	                                      : displayName;

                    var vidPidText = string.IsNullOrWhiteSpace(vidPid) ? "" : vidPid;

                    // Rows without a VID/PID are dropped here even when they have a display name.
                    // The mainText fallback above therefore only ever uses the display name or
                    // vidPid.
                    if (string.IsNullOrWhiteSpace(vidPid)) continue;

                    // Build Item with stable key (preferred) or empty
                    string vidKey = vidPid; // profile stores VID/PID, not raw device-path key
                    string raw = vidPid;
                    string connectedKey;

                    // Prefer mapping by VID/PID first (strong)
                    connectedVidPidToStable.TryGetValue(vidKey, out connectedKey!);

                    // Fallback: match by display name if VID/PID couldn't be mapped yet
                    if (string.IsNullOrWhiteSpace(connectedKey))
                    {
                        string dn = (e.displayName ?? string.Empty).Trim();
                        if (!string.IsNullOrWhiteSpace(dn))
                            connectedNameToStable.TryGetValue(dn, out connectedKey!);
                    }
	                    var item = new Item(raw, mainText)
	                    {
	                        SlotId = slotId,
	                        VidPid = vidPid,
	                        ConnectedKey = connectedKey ?? string.Empty,
	                    };

					var lvi = new ListViewItem(mainText)
					{
						Tag = item
					};

					lvi.SubItems.Add(vidPidText);
					lvi.SubItems.Add(string.Empty);

					// Live status: normalized USB/HID VID/PID, device table, or a mapped connected key.
					bool livePresence =
						(!string.IsNullOrWhiteSpace(vidKey) && connectedSigs.Contains(vidKey))
						|| (!string.IsNullOrWhiteSpace(vidKey) && connectedVidPidFromDevices.Contains(vidKey))
						|| !string.IsNullOrWhiteSpace(item.ConnectedKey);

	                    bool isConnected = livePresence;

					lvi.ForeColor = isConnected ? _list.ForeColor : Color.DimGray;

	                    // Offline rows keep their saved tick, so an offline device stays in the
	                    // list state and can still be cloaked when plugged in later.
	                    lvi.Checked = checkedKeys.Contains(raw);

	                    item.IsConnected = isConnected;
	                    lvi.Tag = item;
					_list.Items.Add(lvi);
                }

                // Add connected-only rows (not in saved slots) so user can select newly connected devices.
                // Guard: never add a row when the same VID/PID already has a row.
                if (connectedVidPidToDisplay.Count > 0)
                {
                    // The VID/PIDs of saved rows are collected first, so connected-only rows are
                    // added only for devices that have no saved slot.
                    var existingNorm = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        foreach (ListViewItem li in _list.Items)
                        {
                            var it = li?.Tag as Item;
                            if (it == null) continue;
                            var vp = (it.VidPid ?? string.Empty).Trim();
                            if (!string.IsNullOrWhiteSpace(vp)) existingNorm.Add(vp);
                        }
                    }
                    catch { }

                    foreach (var vidPidKey in connectedVidPidToDisplay.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    {
                        if (existingNorm.Contains(vidPidKey))
                            continue;

                        var disp = connectedVidPidToDisplay.TryGetValue(vidPidKey, out var d) && !string.IsNullOrWhiteSpace(d)
                            ? d.Trim()
                            : vidPidKey;

                        string connectedKey = string.Empty;
                        connectedVidPidToStable.TryGetValue(vidPidKey, out connectedKey!);

                        var item = new Item(vidPidKey, disp)
                        {
                            SlotId = 0,
                            VidPid = vidPidKey,
                            ConnectedKey = connectedKey ?? string.Empty,
                            IsConnected = true
                        };

                        var lvi = new ListViewItem(disp) { Tag = item };

                        lvi.SubItems.Add(vidPidKey);
                        lvi.SubItems.Add(string.Empty);

                        // This is always true, since every key here came from connectedSigs. The
                        // grey ForeColor branch below is never taken for these rows.
                        bool isConnected =
                            connectedSigs.Contains(vidPidKey)
                            || connectedVidPidFromDevices.Contains(vidPidKey)
                            || (!string.IsNullOrWhiteSpace(item.ConnectedKey));

                        lvi.ForeColor = isConnected ? _list.ForeColor : Color.DimGray;

                        lvi.Checked = isConnected && checkedKeys.Contains(item.Key);

                        item.IsConnected = isConnected;
                        lvi.Tag = item;
                        _list.Items.Add(lvi);
                    }
                }

                // Remove any rows that share the same VID/PID; last-chance dedupe for ViGEm wrapper.
                DeduplicateListRowsByVidPid();

                // Restore selection by current key
                if (!string.IsNullOrWhiteSpace(_currentKey))
                {
                    foreach (ListViewItem li in _list.Items)
                    {
                        var it = li?.Tag as Item;
                        if (it == null) continue;
                        if (string.Equals(it.Key, _currentKey, StringComparison.OrdinalIgnoreCase))
                        {
                            li.Selected = true;
                            li.Focused = true;
                            break;
                        }
                    }
                }
            }
            finally
            {
                _list.EndUpdate();
                _suppressEvents = false;

                // This runs after EndUpdate, so the hover settings apply to the rebuilt items.
                DisableListViewHoverStuff(_list);

                //   force paint now so ReaLTaiizor ListView re-reads checkbox state          
                _list.Invalidate(true);
                // Update paints synchronously instead of waiting for the queued Invalidate, so the
                // check boxes show their new state straight away.
                _list.Update();
            }
        }

        private void DeduplicateListRowsByVidPid()
        {
            try
            {
                // Zero or one row cannot contain duplicates.
                if (_list.Items.Count <= 1) return;

                var groups = _list.Items
                    .Cast<ListViewItem>()
                    .Select(li => new
                    {
                        Item = li,
                        Meta = li.Tag as Item
                    })
                    .Where(x => x.Meta != null)
                    .GroupBy(x => (x.Meta.VidPid ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                    .Where(g => !string.IsNullOrWhiteSpace(g.Key) && g.Count() > 1)
                    .ToList();

                if (groups.Count == 0) return;

                foreach (var g in groups)
                {
                    // The row kept is one with a saved slot first, then one with a connected key,
                    // then the longest display name. On a full tie the earliest row in list order
                    // is kept.
                    var keep = g
                        .OrderByDescending(x => x.Meta.SlotId > 0)
                        .ThenByDescending(x => !string.IsNullOrWhiteSpace(x.Meta.ConnectedKey))
                        .ThenByDescending(x => (x.Meta.Display ?? string.Empty).Length)
                        .First();

                    // If any duplicate was checked or selected, the kept row takes on that state,
                    // so merging never drops a tick.
                    bool isChecked = g.Any(x => x.Item.Checked);
                    bool isSelected = g.Any(x => x.Item.Selected);

                    // Keep exactly one row, preserve check/selection state.
                    keep.Item.Checked = isChecked;
                    if (isSelected)
                    {
                        keep.Item.Selected = true;
                        keep.Item.Focused = true;
                    }

                    // Remove the rest.
                    foreach (var x in g.Where(x => !ReferenceEquals(x.Item, keep.Item))
                                       .OrderByDescending(x => x.Item.Index))
                    {
                        try { _list.Items.Remove(x.Item); } catch { }
                    }
                }
            }
            catch { }
        }

        private static string ShortenKeyForUi(string key)
        {
            key = key ?? string.Empty;
            if (!key.StartsWith("HID:", StringComparison.OrdinalIgnoreCase))
            {
                return key;
            }

            // Drops the four-character "HID:" prefix, so both the VID/PID parse and the
            // fingerprint work on the device path alone.
            string raw = key.Substring(4);
            string pid = string.Empty;
            try
            {
                // Parse VID_xxxx / PID_xxxx quickly without regex to keep UI code tight.
                string up = raw.ToUpperInvariant();
                int vIdx = up.IndexOf("VID_");
                int pIdx = up.IndexOf("PID_");
                // The bound vIdx + 8 <= length keeps Substring(vIdx + 4, 4) in range: "VID_" plus
                // four hex digits needs eight characters from the match. A shorter tail yields an
                // empty part, and the row then falls back to the "HID #fp" form.
                string vid = (vIdx >= 0 && vIdx + 8 <= up.Length) ? up.Substring(vIdx + 4, 4) : string.Empty;
                string pidv = (pIdx >= 0 && pIdx + 8 <= up.Length) ? up.Substring(pIdx + 4, 4) : string.Empty;
                if (!string.IsNullOrEmpty(vid) && !string.IsNullOrEmpty(pidv))
                {
                    pid = $"VID{vid}_PID{pidv}";
                }
            }
            catch { pid = string.Empty; }

            // Stable short fingerprint for uniqueness.
            string fp = string.Empty;
            try
            {
                unchecked
                {
                    // This is 32-bit FNV-1a over the lower-cased raw key, so the same device path
                    // always gives the same fingerprint regardless of case. The unchecked block
                    // lets the multiply wrap instead of throwing on overflow.
                    uint h = 2166136261;
                    foreach (var ch in raw)
                    {
                        h ^= char.ToLowerInvariant(ch);
                        h *= 16777619;
                    }
                    // Only the low 16 bits are kept, giving four hex digits such as "3A7F". Two
                    // different paths can share a fingerprint, so it only tells rows apart on
                    // screen and is not a unique key.
                    fp = (h & 0xFFFF).ToString("X4");
                }
            }
            catch { fp = string.Empty; }

            if (!string.IsNullOrEmpty(pid))
            {
                return $"{pid} #{fp}".Trim();
            }
            return $"HID #{fp}".Trim();
        }
    }
}
