/*
 * Manages the device-selection dialog's commit path and its right-hand settings panel. Checked
 * list rows are turned into SelectedKeys by CommitSelection or PersistSlotEnabledFlagsFromUi, but
 * the working virtual slots are only rewritten when ApplySelectionToWorkingSlotsNow is called;
 * that method maps up to four keys onto slots of the current output type, renumbers the slots and
 * auto-saves them. The list's selected row drives the right panel: SyncRightPanelFromSelection
 * loads that row's per-device settings into the controls, while SetRightEnabled and
 * UpdateCameraModeUiState decide which controls are usable. Programmatic selection changes are
 * wrapped in _suppressEvents, which is reset in finally blocks. Static helpers derive device keys
 * and VID/PID strings from text and flag likely virtual devices.
 */
using BrivaNix.AppSettings;
using NAudio.CoreAudioApi;
using NAudio.Mixer;
using NAudio.Wave;
using System.Windows.Input;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Forms;
using WinFormsApp = System.Windows.Forms.Application;

namespace BrivaNix
{
    internal sealed partial class HidHideTargetMultiSelectDialog : Form
    {
        /// <summary>
        /// Binding テキストから deviceKey を抽出する。
        /// 例: "XInput:0" -> "XInput:0"
        /// 例: "HID:\\?\..." -> そのまま
        /// それ以外は最後の ":" の直前までを key とみなす。
        /// </summary>
        private static string ExtractDeviceKeyFromBindingText(string bindingText)
        {
            // Null becomes empty and surrounding whitespace is dropped before any prefix test, so
            // null, "" and "   " all return an empty key.
            bindingText = bindingText ?? string.Empty;
            bindingText = bindingText.Trim();
            if (bindingText.Length == 0) return string.Empty;

            // 短い XInput 形式（"XInput:0" など）で ":" が1つだけならそのまま key
            if (bindingText.StartsWith("XInput:", StringComparison.OrdinalIgnoreCase) && bindingText.Length <= "XInput:3".Length)
            {
                // The prefix test above also caps the length at that of "XInput:3", eight
                // characters. "XInput:0" passes here, but "XInput:12" (nine characters) falls
                // through to the fallback, where the last colon gives "XInput".
                if (bindingText.Count(c => c == ':') == 1)
                {
                    return bindingText;
                }
            }

            // WinMM も ":" が1つだけならそのまま key
            if (bindingText.StartsWith("WinMM:", StringComparison.OrdinalIgnoreCase))
            {
                // Unlike the XInput case there is no length limit. Any "WinMM:" text with exactly
                // one colon is returned whole, while one with a second colon is cut at its last
                // colon by the fallback.
                if (bindingText.Count(c => c == ':') == 1)
                {
                    return bindingText;
                }
            }

            // HID のデバイスパス形式はそのまま key
            if (bindingText.StartsWith("HID:", StringComparison.OrdinalIgnoreCase) && bindingText.StartsWith("HID:\\\\?\\", StringComparison.OrdinalIgnoreCase))
            {
                // Only text starting with "HID:\\?\" counts as a device path here and is returned
                // whole, colons included; other HID texts go to the fallback.
                return bindingText;
            }

            // その他（互換用）: 最後の ":" の直前までを key とする
            int p = bindingText.LastIndexOf(':');
            // No colon, or a colon only at index 0, yields an empty key; for "Pad:Btn:A" the last
            // colon gives head "Pad:Btn".
            if (p <= 0) return string.Empty;
            var head = bindingText.Substring(0, p);

            // "HID:" の後にさらに ":" がある場合は、その手前までを key とする
            if (head.StartsWith("HID:", StringComparison.OrdinalIgnoreCase))
            {
                // The search starts at index 4, just past "HID:", so the prefix's own colon is
                // skipped. For "HID:abc:1:2" the head is "HID:abc:1" and this returns "HID:abc".
                int p2 = head.IndexOf(':', 4);
                if (p2 > 0)
                {
                    return head.Substring(0, p2);
                }
            }

            return head;
        }

        /// <summary>
        /// Records the checked rows as SelectedKeys and prunes per-device settings, but leaves the
        /// working slots untouched; they change only through ApplySelectionToWorkingSlotsNow.
        /// </summary>
        private void CommitSelection()
        {
            // Each log call has its own empty catch, so a logging failure cannot stop the commit.
            try { AuditLogger.Op("CommitSelection: begin"); } catch { }

            // Save the checked devices as the user wants (main-only selection)
            var selected = _list.Items.Cast<ListViewItem>()
                .Where(x => x.Checked)
                .Select(x => (x.Tag as Item)?.Key)
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Rows whose Tag is not an Item or has a blank key are dropped, and keys differing
            // only in case collapse to the first one in list order.
            SelectedKeys = selected;

            // Only the first eight keys are logged, with ",..." appended when more exist, which
            // keeps the log line bounded.
            try { AuditLogger.Op($"CommitSelection: selectedKeysCount={selected.Count} keys={string.Join(",", selected.Take(8))}{(selected.Count > 8 ? ",..." : "")}"); } catch { }

            // 重要:
            // ここではワーキング VirtualSlots を確定しない。
            // 反映は SettingsForm の DS4 OK 押下時（親フォーム側）で実施する。

            try { AuditLogger.Op("CommitSelection: deferred ApplySelectionToWorkingSlots until SettingsForm OK callback"); } catch { }

            // Remove per-device settings that ended up as defaults
            var empties = _deviceSettings
                .Where(kv => kv.Value == null || kv.Value.IsDefault())
                .Select(kv => kv.Key)
                .ToList();

            // The keys are collected into a list before removal, since removing entries while
            // enumerating the dictionary itself would throw. A device with no entry later shows
            // defaults in SyncRightPanelFromSelection.
            foreach (var k in empties)
                _deviceSettings.Remove(k);

            try { AuditLogger.Op("CommitSelection: end"); } catch { }
        }

        /// <summary>
        /// 選択されたキーをワーキングの VirtualSlots に反映し、自動保存する。
        /// </summary>
        private void ApplySelectionToWorkingSlots(System.Collections.Generic.IReadOnlyList<string> keys)
        {
            // Writes at most the first four distinct keys into slots of the current _outputType,
            // so a fifth checked device is ignored. It then renumbers the slots and saves them.
            try { AuditLogger.Op($"ApplySelectionToWorkingSlots: outputType={_outputType} inputKeysCount={(keys != null ? keys.Count : 0)}"); } catch { }

            // Blank keys are dropped and the rest are trimmed and deduplicated ignoring case
            // before Take(4), so duplicates do not use up places.
            var selectedKeys = (keys ?? Array.Empty<string>())
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Select(k => k.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(4)
                .ToList();

            // Display names and connected keys are read from the current list rows by key. A key
            // whose row is gone gets no name or path update below.
            var deviceNameByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var connectedKeyByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ListViewItem li in _list.Items)
            {
                if (li?.Tag is not Item it || string.IsNullOrWhiteSpace(it.Key)) continue;
                // The first subitem's text is the display name; Item.Display is used only when the
                // row has no subitems.
                deviceNameByKey[it.Key] = li.SubItems.Count > 0 ? (li.SubItems[0].Text ?? string.Empty) : (it.Display ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(it.ConnectedKey)) connectedKeyByKey[it.Key] = it.ConnectedKey;
            }

            // When no working settings exist, a fresh object is built here, and that object is
            // what gets stored and saved at the end.
            var working = MainSettingsManager.GetVirtualSlotsWorking() ?? new MainSettingsManager.VirtualSlotsSettings();
            working.Slots ??= new List<MainSettingsManager.VirtualSlot>();

            // この出力タイプ専用の4枠を必ず確保する
            var outSlots = working.Slots.Where(x => x != null && string.Equals((x.OutputType ?? "DS4").Trim(), _outputType, StringComparison.OrdinalIgnoreCase)).ToList();
            // Slots whose OutputType is null count as "DS4". After this loop, slot ids 1 to 4
            // exist for the current output type, and any new ones are disabled and empty.
            for (int slotId = 1; slotId <= 4; slotId++)
            {
                var existing = outSlots.FirstOrDefault(x => x != null && x.SlotId == slotId);
                if (existing == null)
                {
                    existing = new MainSettingsManager.VirtualSlot
                    {
                        SlotId = slotId,
                        OutputType = _outputType,
                        IsEnabled = false,
                        DisplayName = string.Empty,
                        DeviceInstancePath = string.Empty,
                        DeviceVidPid = string.Empty
                    };
                    working.Slots.Add(existing);
                    // The new slot is added to both lists, so the working settings keep it and the
                    // mapping below can use it.
                    outSlots.Add(existing);
                }
            }

            // 全部 OFF に戻す（選択した分だけ ON）
            foreach (var s in outSlots)
            {
                // Every slot of this output type starts disabled; only those chosen below are
                // re-enabled in the final loop. Slots of other output types are not touched.
                s.IsEnabled = false;
            }

            // 安定ソート: 常に SlotId 昇順を基準にする
            var ordered = outSlots.OrderBy(x => x.SlotId).ToList();

            // 1) まず「既存設定と同じ VidPid の枠」を引き当てる
            // 2) 次に VidPid が空の枠を再利用
            // 3) それでもなければ未使用の枠、最後に新規追加
            var selectedSlots = new List<MainSettingsManager.VirtualSlot>();
            // Example: with keys [A, B] and slots 1=B, 2 empty, 3=C, 4 empty, A has no matching
            // slot and takes slot 2, the lowest with a blank DeviceVidPid. B then takes slot 1 by
            // its match.
            foreach (var vidpid in selectedKeys)
            {
                if (selectedSlots.Count >= 4) break;

                // 既存設定（同じ VidPid）を最優先で引く
                var slot = ordered.FirstOrDefault(x =>
                    !selectedSlots.Contains(x) &&
                    string.Equals((x.DeviceVidPid ?? string.Empty).Trim(), vidpid, StringComparison.OrdinalIgnoreCase));

                // なければ「空き」を引く（SlotId昇順で最小）
                if (slot == null)
                {
                    // A blank DeviceVidPid counts as free; slots holding another device's key are
                    // taken only at the next step.
                    slot = ordered.FirstOrDefault(x =>
                        !selectedSlots.Contains(x) &&
                        string.IsNullOrWhiteSpace(x.DeviceVidPid));
                }

                // それでもなければ未使用の枠（昇順で最小）
                if (slot == null)
                {
                    // At this step a slot holding another device's key is taken over, and its key
                    // is overwritten below.
                    slot = ordered.FirstOrDefault(x => !selectedSlots.Contains(x));
                }

                if (slot == null)
                {
                    // When no slot is left, a new one is appended with a SlotId one above the
                    // current maximum, or 1 if there are none.
                    slot = new MainSettingsManager.VirtualSlot
                    {
                        SlotId = (ordered.Count > 0 ? ordered.Max(x => x.SlotId) + 1 : 1),
                        OutputType = _outputType,
                        IsEnabled = false,
                        DisplayName = string.Empty,
                        DeviceInstancePath = string.Empty,
                        DeviceVidPid = string.Empty
                    };
                    working.Slots.Add(slot);
                    ordered.Add(slot);
                }

                if (slot != null)
                {
                    // The key itself is stored as DeviceVidPid, so the match step above finds this
                    // slot again on the next apply.
                    slot.DeviceVidPid = vidpid;
                    // A non-blank row name overwrites the display name. Otherwise an existing name
                    // is kept, and only a blank one falls back to the key.
                    if (deviceNameByKey.TryGetValue(vidpid, out var nn) && !string.IsNullOrWhiteSpace(nn))
                    {
                        slot.DisplayName = nn.Trim();
                    }
                    else if (string.IsNullOrWhiteSpace(slot.DisplayName))
                    {
                        slot.DisplayName = vidpid;
                    }

                    if (connectedKeyByKey.TryGetValue(vidpid, out var cp) && !string.IsNullOrWhiteSpace(cp))
                    {
                        // DeviceInstancePath is replaced only when the row has a connected key, so
                        // a disconnected device keeps its last stored path.
                        slot.DeviceInstancePath = cp.Trim();
                    }
                    selectedSlots.Add(slot);
                }
            }

            // 選択された枠を先頭に詰め、SlotId を 1 から振り直す（選択分のみ有効）
            var usedSlots = new HashSet<MainSettingsManager.VirtualSlot>(selectedSlots);
            // Selected slots go first in key order and the rest follow by old SlotId. In the
            // example the final order is A, B, C's slot, then the empty slot, renumbered 1 to 4
            // with only the first two enabled.
            var freeSlots = ordered.Where(x => !usedSlots.Contains(x)).ToList();
            var finalOrdered = selectedSlots.Concat(freeSlots).ToList();

            for (int i = 0; i < finalOrdered.Count; i++)
            {
                finalOrdered[i].SlotId = i + 1;
                // Unselected slots keep their DeviceVidPid and names, so a device unchecked now
                // can reclaim its slot by match later.
                finalOrdered[i].IsEnabled = i < selectedSlots.Count;
            }

            // 出力メモリ（working）にも反映し、保存関数が読む情報も更新しておく
            MainSettingsManager.SetVirtualSlotsWorking(working);
            // The settings are stored as the working copy first and then auto-saved; both calls
            // receive the same object.
            MainSettingsManager.SaveVirtualSlotsAutoSave(working);
        }

        /// <summary>
        /// Returns "VIDxxxx_PIDyyyy" in upper case, or an empty string. XInput keys and texts
        /// without a recognizable pair give empty.
        /// </summary>
        private static string NormalizeVidPid(string keyOrPath)
        {
            if (string.IsNullOrWhiteSpace(keyOrPath)) return string.Empty;

            // XInput は VID/PID を持たないため空を返す。
            if (keyOrPath.StartsWith("XInput:", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            // WinMM は "WinMM:xxxxyyyy"（VID 4桁 + PID 4桁）形式
            if (keyOrPath.StartsWith("WinMM:", StringComparison.OrdinalIgnoreCase))
            {
                // The pattern is anchored at the start and needs eight hex digits straight after
                // the prefix. "WinMM:12ab34cd" gives "VID12AB_PID34CD", while a malformed WinMM
                // key returns empty without trying the HID patterns.
                var wm = System.Text.RegularExpressions.Regex.Match(
                    keyOrPath,
                    @"^WinMM:(?<vid>[0-9A-Fa-f]{4})(?<pid>[0-9A-Fa-f]{4})",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (wm.Success)
                {
                    var v = wm.Groups["vid"].Value.ToUpperInvariant();
                    var p = wm.Groups["pid"].Value.ToUpperInvariant();
                    return $"VID{v}_PID{p}";
                }
                return string.Empty;
            }

            // 主に HID の場合に VID/PID を抽出して "VIDxxxx_PIDxxxx" に正規化する
            // 例: "\\?\...#VID_045E&PID_0B21#..." / "\\?\...#VID_045E&PID_0B21"
            var s = keyOrPath;

            // 形式1: VIDxxxx / VID_xxxx / VID-xxxx と PID の同様の表記
            var m = System.Text.RegularExpressions.Regex.Match(s, @"VID[_-]?(?<vid>[0-9A-Fa-f]{4}).*PID[_-]?(?<pid>[0-9A-Fa-f]{4})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // For "...#VID_12AB&PID_34CD#..." the first pattern matches. Its greedy ".*" makes the
            // PID group bind to the last PID-like match in the text.
            if (m.Success)
            {
                var vid = m.Groups["vid"].Value.ToUpperInvariant();
                var pid = m.Groups["pid"].Value.ToUpperInvariant();
                return $"VID{vid}_PID{pid}";
            }

            // 形式2: VID&xxxx ... PID&xxxx
            m = System.Text.RegularExpressions.Regex.Match(s, @"VID\s*&\s*(?<vid>[0-9A-Fa-f]{4}).*PID\s*&\s*(?<pid>[0-9A-Fa-f]{4})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // This is tried only when the first pattern fails, for text like "VID&12AB ...
            // PID&34CD", with optional spaces around the ampersand.
            if (m.Success)
            {
                var vid = m.Groups["vid"].Value.ToUpperInvariant();
                var pid = m.Groups["pid"].Value.ToUpperInvariant();
                return $"VID{vid}_PID{pid}";
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns true as soon as any of four text checks matches. Any exception gives false, so a
        /// check that fails treats the device as real.
        /// </summary>
        private static bool IsLikelyVirtualOutputDevice(string instanceId, string vidpid, string displayName)
        {
            try
            {
                // The VID/PID checks compare, ignoring case, against a string in the
                // VIDxxxx_PIDyyyy form that NormalizeVidPid produces. Null arguments count as
                // empty.
                instanceId = instanceId ?? string.Empty;
                vidpid = vidpid ?? string.Empty;
                displayName = displayName ?? string.Empty;

                // Xbox360 の VID/PID で、XInput（IG）を含むものは ViGEm 由来の可能性が高いので除外
                if (!string.IsNullOrWhiteSpace(vidpid) &&
                    vidpid.Equals("VID045E_PID028E", StringComparison.OrdinalIgnoreCase) &&
                    instanceId.IndexOf("&IG_", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                // インスタンスIDに ViGEm を含むものは除外
                if (instanceId.IndexOf("VIGEM", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                // ROOT 配下で Xbox360 の VID/PID を持つものは、安全側で除外
                if (instanceId.StartsWith("ROOT\\", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(vidpid) &&
                    vidpid.Equals("VID045E_PID028E", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // 画面名に ViGEm が出ているものは除外
                if (displayName.IndexOf("ViGEm", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same checked-key rule as CommitSelection (non-blank keys, case-insensitive
        /// dedupe) but does not prune settings. Failures go to the crash trace instead of the audit
        /// log.
        /// </summary>
        private void PersistSlotEnabledFlagsFromUi()
        {
            try
            {
                // 重要:
                // ここでは working への反映や保存をしない。
                // UI の選択内容は SelectedKeys に保持しておき、
                // SettingsForm 側の DS4 OK 押下時にのみワーキング反映する。
                var selected = _list.Items.Cast<ListViewItem>()
                    .Where(x => x.Checked && !string.IsNullOrWhiteSpace((x.Tag as Item)?.Key))
                    .Select(x => (x.Tag as Item)!.Key)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Overwrites SelectedKeys wholesale, so unchecking every row leaves an empty list,
                // which on the next apply disables all slots of this output type.
                SelectedKeys = selected;

                try { AuditLogger.Op($"PersistSlotEnabledFlagsFromUi: deferred outputType={_outputType} checked={selected.Count}"); } catch { }
            }
            catch (Exception ex)
            {
                try { LogHidHideCrashTrace("PersistSlotEnabledFlagsFromUi", ex); } catch { }
            }
        }

        // SettingsForm 側の最終 OK（DS4 OK）で呼び出し、ワーキングへ反映する。
        public void ApplySelectionToWorkingSlotsNow()
        {
            try
            {
                // Reads SelectedKeys as last stored by CommitSelection or
                // PersistSlotEnabledFlagsFromUi. A null list is treated as empty, which still runs
                // the apply and disables every slot of this output type.
                var selected = (SelectedKeys ?? Array.Empty<string>())
                    .Where(k => !string.IsNullOrWhiteSpace(k))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                try { AuditLogger.Op($"ApplySelectionToWorkingSlotsNow: outputType={_outputType} selectedKeysCount={selected.Count}"); } catch { }
                // Any exception from mapping or saving is swallowed here, so the caller gets no
                // sign that the working slots were not saved.
                ApplySelectionToWorkingSlots(selected);
            }
            catch
            {
                // no-op
            }
        }

        /// <summary>
        /// Returns true when a row with a matching key (ignoring case) exists and is now the single
        /// selected, focused and visible row. Returns false for a blank key or no match.
        /// </summary>
        private bool SelectByKey(string? key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;

            foreach (ListViewItem li in _list.Items)
            {
                if (li?.Tag is not Item it) continue;
                if (!string.Equals(it.Key, key, StringComparison.OrdinalIgnoreCase)) continue;

                // _suppressEvents is raised around the programmatic selection and cleared in
                // finally, so an exception inside cannot leave it set.
                _suppressEvents = true;
                try
                {
                    _list.SelectedItems.Clear();
                    li.Selected = true;
                    li.Focused = true;
                    li.EnsureVisible();
                }
                finally
                {
                    _suppressEvents = false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Leaves any existing selection alone. Otherwise it selects the first checked row in list
        /// order, and does nothing when no row is checked.
        /// </summary>
        private void AutoSelectFirstCheckedIfNoSelection()
        {
            try
            {
                if (_list.SelectedItems.Count > 0) return;

                // 最初のチェック済み行を選択する
                ListViewItem? first = null;
                foreach (ListViewItem li in _list.Items)
                {
                    if (li == null) continue;
                    if (!li.Checked) continue;
                    first = li;
                    break;
                }

                if (first == null) return;

                _suppressEvents = true;
                try
                {
                    _list.SelectedItems.Clear();
                    first.Selected = true;
                    first.Focused = true;
                    first.EnsureVisible();
                }
                finally
                {
                    _suppressEvents = false;
                }
            }
            catch
            {
                // no-op
            }
        }

        /// <summary>
        /// Works like the checked-row variant, but picks row 0 whatever its check state; an empty
        /// list is left as it is.
        /// </summary>
        private void AutoSelectFirstRowIfNoSelection()
        {
            try
            {
                if (_list.SelectedItems.Count > 0) return;
                if (_list.Items.Count <= 0) return;

                ListViewItem first = _list.Items[0];
                if (first == null) return;

                _suppressEvents = true;
                try
                {
                    _list.SelectedItems.Clear();
                    first.Selected = true;
                    first.Focused = true;
                    first.EnsureVisible();
                }
                finally
                {
                    _suppressEvents = false;
                }
            }
            catch
            {
                // no-op
            }
        }

        /// <summary>
        /// Joins Item.Display of the checked rows with " / ", skipping blank names. "-" stands both
        /// for no names and for any exception.
        /// </summary>
        private string BuildCheckedPadsLabelText()
        {
            try
            {
                var names = _list.Items.Cast<ListViewItem>()
                    .Where(x => x != null && x.Checked)
                    .Select(x => (x.Tag as Item)?.Display ?? string.Empty)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToList();
                if (names.Count == 0) return "-";
                return string.Join(" / ", names);
            }
            catch
            {
                return "-";
            }
        }

        private void UpdateSelectedLabelFromChecked()
        {
            try
            {
                // The label update is guarded separately from the OK button refresh, so a
                // formatting failure still lets UpdateOkEnabled_NoThrow run.
                _lblSelected.Text = string.Format(Strings.SettingsHidHideSelectedPadFormat, BuildCheckedPadsLabelText());
            }
            catch { }
            try { UpdateOkEnabled_NoThrow(); } catch { }
        }

        private void SyncRightPanelFromSelection()
        {
            // 右側の表示/操作は選択行を基準にする
            var li = _list.SelectedItems.Count > 0 ? _list.SelectedItems[0] : null;
            // Only the first selected row counts. _currentKey comes from it and becomes null when
            // no row is selected or its Tag is not an Item.
            var it = li?.Tag as Item;
            _currentKey = it?.Key;

            UpdateSelectedLabelFromChecked();

            // With no row or a blank key, the delete button and right panel are disabled and the
            // controls keep their old values.
            if (it == null || string.IsNullOrWhiteSpace(it.Key))
            {
                try { _btnDelete.Enabled = false; } catch { }
                SetRightEnabled(enabled: false);
                return;
            }

            // 削除は保存枠（SlotId>0）の場合のみ
            try { _btnDelete.Enabled = it.SlotId > 0; } catch { }

            // A device without stored settings shows a fresh ControllerPerDeviceSettings, which is
            // not added to _deviceSettings here.
            if (!_deviceSettings.TryGetValue(it.Key, out var st) || st == null) st = new ControllerPerDeviceSettings();

            // Events are suppressed while values are copied into the controls, so filling the
            // panel is kept apart from user edits.
            _suppressEvents = true;
            try
            {
                SetRightEnabled(enabled: true);

                _chkKillAll.Checked = st.KillAllButtons;
                _chkPassthrough.Checked = st.PassthroughButtons;
                _chkDisableTriggerPressure.Checked = st.DisableTriggerPressure;

                _chkLV.Checked = st.InvertLeftStickVertical;
                _chkLH.Checked = st.InvertLeftStickHorizontal;
                _chkRV.Checked = st.InvertRightStickVertical;
                _chkRH.Checked = st.InvertRightStickHorizontal;

                _chkSwapSticks.Checked = st.SwapAnalogSticks;

                _chkCameraMode.Checked = st.CameraModeDefaultOn;
                // A blank shortcut shows the localized placeholder text instead of an empty box.
                _txtCameraShortcut.Text = string.IsNullOrWhiteSpace(st.CameraModeShortcut) ? Strings.SettingsHidHideCameraModeShortcutUnset : st.CameraModeShortcut;
                _chkCameraToast.Checked = st.CameraModeShowToast;

                _chkCamLV.Checked = st.CameraInvertLeftStickVertical;
                _chkCamLH.Checked = st.CameraInvertLeftStickHorizontal;
                _chkCamRV.Checked = st.CameraInvertRightStickVertical;
                _chkCamRH.Checked = st.CameraInvertRightStickHorizontal;

                // Each stored deadzone passes through ClampDeadzone before reaching its numeric
                // control, since setting NumericUpDown.Value outside Minimum..Maximum throws
                // ArgumentOutOfRangeException.
                _numDzL.Value = ClampDeadzone(st.DeadzoneLeftStick);
                _numDzR.Value = ClampDeadzone(st.DeadzoneRightStick);
                _numDzLT.Value = ClampDeadzone(st.DeadzoneLT);
                _numDzRT.Value = ClampDeadzone(st.DeadzoneRT);

                // This call comes after the camera mode box is set, so both invert groups are
                // recoloured for the loaded value; the call inside SetRightEnabled ran before that
                // value was set.
                UpdateCameraModeUiState();
            }
            finally
            {
                _suppressEvents = false;
            }
        }

        /// <summary>
        /// Toggles every right-panel control together. The final UpdateCameraModeUiState call then
        /// decides the invert checkboxes and their labels from the camera mode box.
        /// </summary>
        private void SetRightEnabled(bool enabled)
        {
            _chkKillAll.Enabled = enabled;
            _chkPassthrough.Enabled = enabled;
            _btnPassthroughMap.Enabled = enabled;
            _chkDisableTriggerPressure.Enabled = enabled;

            _chkLV.Enabled = enabled;
            _chkLH.Enabled = enabled;
            _chkRV.Enabled = enabled;
            _chkRH.Enabled = enabled;

            _chkSwapSticks.Enabled = enabled;

            _chkCameraMode.Enabled = enabled;
            _txtCameraShortcut.Enabled = enabled;
            _chkCameraToast.Enabled = enabled;

            _chkCamLV.Enabled = enabled;
            _chkCamLH.Enabled = enabled;
            _chkCamRV.Enabled = enabled;
            _chkCamRH.Enabled = enabled;

            _numDzL.Enabled = enabled;
            _numDzR.Enabled = enabled;
            _numDzLT.Enabled = enabled;
            _numDzRT.Enabled = enabled;

            _btnResetSelected.Enabled = enabled;

            // This call must stay last. It overwrites the Enabled values just given to the invert
            // checkboxes and also sets the four group labels, which this method does not touch
            // directly.
            UpdateCameraModeUiState();
        }

        private void UpdateCameraModeUiState()
        {
            try
            {
                // The gate is the camera mode box's Enabled, not its Checked, so
                // SetRightEnabled(false) disables both invert groups.
                if (!_chkCameraMode.Enabled)
                {
                    // カメラモード設定が無効な時は通常/カメラの両方を無効化する
                    _lblL.Enabled = false;
                    _lblR.Enabled = false;
                    _chkLV.Enabled = false;
                    _chkLH.Enabled = false;
                    _chkRV.Enabled = false;
                    _chkRH.Enabled = false;

                    _lblCamL.Enabled = false;
                    _lblCamR.Enabled = false;
                    _chkCamLV.Enabled = false;
                    _chkCamLH.Enabled = false;
                    _chkCamRV.Enabled = false;
                    _chkCamRH.Enabled = false;
                    return;
                }

                // Checked decides which group looks active: when on, the normal group turns grey
                // and the camera group Gainsboro, and when off, the reverse. Both groups stay
                // enabled, so either can still be edited.
                var on = _chkCameraMode.Checked;

                // UI 表示が暗転しないよう、色で区分する
                var enabledColor = Color.Gainsboro;
                var disabledColor = Color.FromArgb(120, 120, 120);

                _lblL.Enabled = true;
                _lblR.Enabled = true;
                _chkLV.Enabled = true;
                _chkLH.Enabled = true;
                _chkRV.Enabled = true;
                _chkRH.Enabled = true;
                _lblL.ForeColor = on ? disabledColor : enabledColor;
                _lblR.ForeColor = on ? disabledColor : enabledColor;
                _chkLV.ForeColor = on ? disabledColor : enabledColor;
                _chkLH.ForeColor = on ? disabledColor : enabledColor;
                _chkRV.ForeColor = on ? disabledColor : enabledColor;
                _chkRH.ForeColor = on ? disabledColor : enabledColor;

                _lblCamL.Enabled = true;
                _lblCamR.Enabled = true;
                _chkCamLV.Enabled = true;
                _chkCamLH.Enabled = true;
                _chkCamRV.Enabled = true;
                _chkCamRH.Enabled = true;
                _lblCamL.ForeColor = on ? enabledColor : disabledColor;
                _lblCamR.ForeColor = on ? enabledColor : disabledColor;
                _chkCamLV.ForeColor = on ? enabledColor : disabledColor;
                _chkCamLH.ForeColor = on ? enabledColor : disabledColor;
                _chkCamRV.ForeColor = on ? enabledColor : disabledColor;
                _chkCamRH.ForeColor = on ? enabledColor : disabledColor;
            }
            catch
            {
                // no-op
            }
        }
    }
}
