using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BrivaNix.AppSettings;
using static BrivaNix.DarkDialogControls;
using BrivaNix.Controllers;

namespace BrivaNix
{
    internal sealed partial class HidHideTargetMultiSelectDialog : Form
    {
        /// <summary>
        /// One list row: a saved virtual slot (SlotId &gt; 0) or a connected pad without a slot
        /// (SlotId 0). Key is the normalized VID/PID.
        /// </summary>
        private sealed class Item
        {
            public Item(string key, string display)
            {
                Key = key ?? string.Empty;
                Display = display ?? string.Empty;
            }

            public string Key { get; }
            public string Display { get; }
            public ItemKind Kind { get; set; } = ItemKind.Target;
            public int SlotId { get; set; }
            public string VidPid { get; set; } = string.Empty;
            public string ConnectedKey { get; set; } = string.Empty;
            public bool IsConnected { get; set; }
            public bool IsXboxDevice { get; set; }
            public bool IsLockedByXbox { get; set; }
        }

        private enum ItemKind
        {
            Target
        }

        /// <summary>
        /// Keys of the checked rows, set on every check change and on OK.
        /// </summary>
        public IReadOnlyList<string> SelectedKeys { get; private set; } = Array.Empty<string>();

        private string _lastSnapshotSig = string.Empty;
        private int _lastConnectedRefreshTick;

        // Camera shortcut capture (same scheme as the tray shortcut of SettingsForm).
        private string _camLastControllerInput = string.Empty;
        private readonly HashSet<string> _camChordDown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _camControllerDown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _camChordAllSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _camChordAllOrder = new List<string>();
        private DateTime _camChordLastInputUtc = DateTime.MinValue;
        private string _camShortcutPrevText = string.Empty;
        private Color _camShortcutPrevForeColor = Color.Gainsboro;
        private Color _camShortcutPrevBackColor = Color.FromArgb(45, 45, 45);

        public HidHideTargetMultiSelectDialog(
            string outputType,
            MainSettings workingSettings,
            IReadOnlyDictionary<string, ControllerPerDeviceSettings> deviceSettings,
            Func<IReadOnlyList<ControllerDeviceOption>> getConnected,
            Func<string> getLastInput,
            Func<string> getLastXInput,
            Func<string, int?> getVirtualSlot,
            Func<IReadOnlyList<string>>? getPressedControllerSnapshot,
            IReadOnlyList<string>? initialCheckedKeys)
        {
            _outputType = string.Equals((outputType ?? string.Empty).Trim(), "X360", StringComparison.OrdinalIgnoreCase) ? "X360" : "DS4";
            _workingSettings = workingSettings;
            _getConnected = getConnected;
            _getLastInput = getLastInput;
            _getLastXInput = getLastXInput;
            _getVirtualSlot = getVirtualSlot;
            _getPressedControllerSnapshot = getPressedControllerSnapshot;
            _deviceSettings = new Dictionary<string, ControllerPerDeviceSettings>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in deviceSettings ?? new Dictionary<string, ControllerPerDeviceSettings>())
            {
                if (!string.IsNullOrWhiteSpace(kv.Key) && kv.Value != null) _deviceSettings[kv.Key] = kv.Value.Clone();
            }
            _cloakDesiredOn = workingSettings?.EnableHidHide ?? false;

            ApplyDialogStyle(this, _outputType == "X360" ? Strings.HidHideTitleX360 : Strings.HidHideTitleDS4, 9f, new Size(820, 492));

            _toolTip = new ToolTip { AutoPopDelay = 20000, InitialDelay = 450, ReshowDelay = 200, ShowAlways = true };

            // Left column: rule lines, header row, pad list. UpdateSelectionRuleHint_NoThrow
            // places them vertically.
            _lblHint = new Label { Location = new Point(12, 10), Size = new Size(436, 18), ForeColor = Color.Gainsboro };
            _lblXInputPriorityWarning = new Label { Location = new Point(12, 34), Size = new Size(436, 18), ForeColor = Color.Orange, Visible = false };
            try { _toolTip.SetToolTip(_lblXInputPriorityWarning, Strings.HidHideXInputPriorityWarningTooltip); } catch { }
            _lblRule = new Label { Location = new Point(12, 34), Size = new Size(280, 18), ForeColor = Color.Silver };
            _btnAdd = MakeButton(Strings.SettingsHidHideAddController, new Point(376, 30), new Size(72, 26));
            _btnDelete = MakeButton(Strings.SettingsHidHideDeleteController, new Point(296, 30), new Size(72, 26));
            _btnDelete.Enabled = false;

            _lblCloakPill = new Label
            {
                Location = new Point(700, 8),
                Size = new Size(108, 22),
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand
            };

            _hdrPanel = new Panel { Location = new Point(12, 58), Size = new Size(436, 24), BackColor = Color.FromArgb(30, 40, 60) };
            _hdrCol0 = new Label { Location = new Point(24, 4), Size = new Size(240, 18), Text = Strings.SettingsHidHideTargetColumnController, ForeColor = Color.White, BackColor = Color.Transparent };
            _hdrCol1 = new Label { Location = new Point(270, 4), Size = new Size(160, 18), Text = "VID / PID", ForeColor = Color.White, BackColor = Color.Transparent };
            _hdrDivider = new Panel { Location = new Point(0, 23), Size = new Size(436, 1), BackColor = Color.DimGray };
            _hdrPanel.Controls.Add(_hdrCol0);
            _hdrPanel.Controls.Add(_hdrCol1);
            _hdrPanel.Controls.Add(_hdrDivider);

            _list = MakeListView(new Point(12, 82), new Size(436, 166));
            _list.CheckBoxes = true;
            _list.HeaderStyle = ColumnHeaderStyle.None;
            _list.BorderStyle = BorderStyle.FixedSingle;
            _list.Columns.Add(string.Empty, 250);
            _list.Columns.Add(string.Empty, 150);
            _list.Columns.Add(string.Empty, 30);

            _lblSelected = new Label { Location = new Point(12, 256), Size = new Size(436, 40), ForeColor = Color.Silver, AutoEllipsis = true };

            // Right column: options of the selected pad.
            int x = 460;
            _chkKillAll = MakeCheck(Strings.SettingsHidHideKillAllButtons, new Point(x, 36), 348);
            _chkPassthrough = MakeCheck(Strings.SettingsHidHidePassthroughButtons, new Point(x, 60), 348);
            _btnPassthroughMap = MakeButton(Strings.SettingsHidHidePassthroughMapButton, new Point(x + 20, 84), new Size(180, 24));
            _chkDisableTriggerPressure = MakeCheck(Strings.SettingsHidHideDisableTriggerPressure, new Point(x, 112), 348);

            _lblAnalogHeader = new Label { Location = new Point(x, 140), Size = new Size(348, 18), Text = Strings.SettingsHidHideAnalogStickHeader, ForeColor = Color.White };
            _lblL = new Label { Location = new Point(x, 162), Size = new Size(96, 20), Text = Strings.SettingsHidHideLStickShort };
            _chkLV = MakeCheck(Strings.SettingsHidHideInvertVertical, new Point(x + 98, 160), 124);
            _chkLH = MakeCheck(Strings.SettingsHidHideInvertHorizontal, new Point(x + 224, 160), 124);
            _lblR = new Label { Location = new Point(x, 186), Size = new Size(96, 20), Text = Strings.SettingsHidHideRStickShort };
            _chkRV = MakeCheck(Strings.SettingsHidHideInvertVertical, new Point(x + 98, 184), 124);
            _chkRH = MakeCheck(Strings.SettingsHidHideInvertHorizontal, new Point(x + 224, 184), 124);
            _chkSwapSticks = MakeCheck(Strings.SettingsHidHideSwapSticks, new Point(x, 210), 348);

            _chkCameraMode = MakeCheck(Strings.SettingsHidHideCameraMode, new Point(x, 238), 150);
            _lblCameraHelp = new Label { Location = new Point(x + 156, 240), Size = new Size(20, 20), Text = "?", ForeColor = Color.LightSkyBlue, Cursor = Cursors.Help };
            try { _toolTip.SetToolTip(_lblCameraHelp, Strings.SettingsHidHideCameraModeHint); } catch { }
            _lblCameraShortcut = new Label { Location = new Point(x, 266), Size = new Size(110, 20), Text = Strings.SettingsHidHideCameraModeShortcutLabel };
            _txtCameraShortcut = new TextBox
            {
                Location = new Point(x + 112, 264),
                Size = new Size(236, 22),
                ReadOnly = true,
                BackColor = Color.FromArgb(45, 45, 45),
                ForeColor = Color.Gainsboro,
                BorderStyle = BorderStyle.FixedSingle,
                Text = Strings.SettingsHidHideCameraModeShortcutUnset
            };
            try { _toolTip.SetToolTip(_txtCameraShortcut, Strings.SettingsHidHideCameraModeHint); } catch { }
            _chkCameraToast = MakeCheck(Strings.SettingsHidHideCameraModeToast, new Point(x, 290), 348);
            try { _toolTip.SetToolTip(_chkCameraToast, Strings.SettingsHidHideCameraModeToastHint); } catch { }

            _lblCamL = new Label { Location = new Point(x, 316), Size = new Size(96, 20), Text = Strings.SettingsHidHideCameraMode + " L" };
            _chkCamLV = MakeCheck(Strings.SettingsHidHideInvertVertical, new Point(x + 98, 314), 124);
            _chkCamLH = MakeCheck(Strings.SettingsHidHideInvertHorizontal, new Point(x + 224, 314), 124);
            _lblCamR = new Label { Location = new Point(x, 340), Size = new Size(96, 20), Text = Strings.SettingsHidHideCameraMode + " R" };
            _chkCamRV = MakeCheck(Strings.SettingsHidHideInvertVertical, new Point(x + 98, 338), 124);
            _chkCamRH = MakeCheck(Strings.SettingsHidHideInvertHorizontal, new Point(x + 224, 338), 124);

            _lblDeadzoneHeader = new Label { Location = new Point(x, 368), Size = new Size(348, 18), Text = Strings.SettingsHidHideDeadzoneHeader, ForeColor = Color.White };
            _lblDzL = new Label { Location = new Point(x, 392), Size = new Size(96, 20), Text = Strings.SettingsHidHideDeadzoneLeftStick };
            _numDzL = MakeDeadzone(new Point(x + 98, 390));
            _lblDzR = new Label { Location = new Point(x + 180, 392), Size = new Size(96, 20), Text = Strings.SettingsHidHideDeadzoneRightStick };
            _numDzR = MakeDeadzone(new Point(x + 278, 390));
            _lblDzLT = new Label { Location = new Point(x, 418), Size = new Size(96, 20), Text = Strings.SettingsHidHideDeadzoneLT };
            _numDzLT = MakeDeadzone(new Point(x + 98, 416));
            _lblDzRT = new Label { Location = new Point(x + 180, 418), Size = new Size(96, 20), Text = Strings.SettingsHidHideDeadzoneRT };
            _numDzRT = MakeDeadzone(new Point(x + 278, 416));

            _btnResetSelected = MakeButton(Strings.SettingsHidHideResetController, new Point(x, 452), new Size(110, 28));
            _btnOk = MakeButton(Strings.Ok, new Point(12, 452), new Size(100, 28));
            _btnCancel = MakeButton(Strings.Cancel, new Point(120, 452), new Size(100, 28));
            AcceptButton = _btnOk;
            CancelButton = _btnCancel;

            Controls.AddRange(new Control[]
            {
                _lblHint, _lblXInputPriorityWarning, _lblRule, _btnAdd, _btnDelete, _lblCloakPill, _hdrPanel, _list, _lblSelected,
                _chkKillAll, _chkPassthrough, _btnPassthroughMap, _chkDisableTriggerPressure,
                _lblAnalogHeader, _lblL, _chkLV, _chkLH, _lblR, _chkRV, _chkRH, _chkSwapSticks,
                _chkCameraMode, _lblCameraHelp, _lblCameraShortcut, _txtCameraShortcut, _chkCameraToast,
                _lblCamL, _chkCamLV, _chkCamLH, _lblCamR, _chkCamRV, _chkCamRH,
                _lblDeadzoneHeader, _lblDzL, _numDzL, _lblDzR, _numDzR, _lblDzLT, _numDzLT, _lblDzRT, _numDzRT,
                _btnResetSelected, _btnOk, _btnCancel
            });

            // Wiring.
            _list.ItemChecked += (_, e) =>
            {
                if (_suppressEvents) return;
                if (e.Item?.Tag is Item it) OnTargetKeyCheckedChanged(it.Key, e.Item.Checked);
            };
            _list.SelectedIndexChanged += (_, __) =>
            {
                if (_suppressEvents) return;
                try { SyncRightPanelFromSelection(); } catch (Exception ex) { LogHidHideCrashTrace("SelectedIndexChanged", ex); }
            };

            foreach (var chk in new[] { _chkKillAll, _chkPassthrough, _chkDisableTriggerPressure, _chkLV, _chkLH, _chkRV, _chkRH, _chkSwapSticks, _chkCameraToast, _chkCamLV, _chkCamLH, _chkCamRV, _chkCamRH })
            {
                chk.CheckedChanged += (_, __) => { if (!_suppressEvents) ApplyRightPanelToModel(); };
            }
            _chkCameraMode.CheckedChanged += (_, __) =>
            {
                UpdateCameraModeUiState();
                if (!_suppressEvents) ApplyRightPanelToModel();
            };
            foreach (var num in new[] { _numDzL, _numDzR, _numDzLT, _numDzRT })
            {
                num.ValueChanged += (_, __) => { if (!_suppressEvents) ApplyRightPanelToModel(); };
                WireSuppressAcceptOnEnter(num);
            }

            _txtCameraShortcut.MouseDown += CameraShortcutBox_MouseDown;
            AttachNoSelectShortcutTextBoxBehavior(_txtCameraShortcut);
            WireSuppressAcceptOnEnter(_txtCameraShortcut);

            _lblCloakPill.Click += (_, __) =>
            {
                using var audit = AuditContext.BeginUi("HidHideTargetMultiSelectDialog", "CloakPill.Click", nameof(_lblCloakPill), null, AuditSnapshot);
                ToggleHidHideCloakFromPill();
            };
            _btnAdd.Click += (_, __) => AddControllersFromDetect();
            _btnDelete.Click += (_, __) => DeleteSelectedController();
            _btnResetSelected.Click += (_, __) => ResetSelectedController();
            _btnOk.Click += (_, __) =>
            {
                using var audit = AuditContext.BeginUi("HidHideTargetMultiSelectDialog", "Ok.Click", nameof(_btnOk), null, AuditSnapshot);
                try { CommitSelection(); }
                catch (Exception ex) { LogHidHideCrashTrace("CommitSelection", ex); }
                DialogResult = DialogResult.OK;
                Close();
            };

            // The connected list is re-read about once a second; RefreshFromConnected skips the
            // rebuild while the connected pads stay the same.
            _timer.Tick += (_, __) =>
            {
                if (Environment.TickCount - _lastConnectedRefreshTick < 1000) return;
                _lastConnectedRefreshTick = Environment.TickCount;
                try { RefreshFromConnected(preserveUi: true); } catch (Exception ex) { LogHidHideCrashTrace("Timer", ex); }
            };

            Load += (_, __) =>
            {
                try { RefreshFromConnected(preserveUi: false, initialCheckedKeys); } catch (Exception ex) { LogHidHideCrashTrace("Load", ex); }
                SyncRightPanelFromSelection();
                UpdateCloakPillUi_NoThrow();
                _lastConnectedRefreshTick = Environment.TickCount;
                _timer.Start();
            };
            FormClosed += (_, __) =>
            {
                try { _timer.Stop(); } catch { }
                try { EndCameraShortcutCapture(); } catch { }
            };
        }


        private static CheckBox MakeCheck(string text, Point location, int width)
        {
            return new CheckBox { Text = text, Location = location, Size = new Size(width, 22), ForeColor = Color.Gainsboro, BackColor = Color.Transparent };
        }

        private static NumericUpDown MakeDeadzone(Point location)
        {
            return new NumericUpDown
            {
                Location = location,
                Size = new Size(60, 22),
                Minimum = 0,
                Maximum = 50,
                BackColor = Color.FromArgb(35, 35, 35),
                ForeColor = Color.Gainsboro
            };
        }

        /// <summary>
        /// Microsoft pads (VID 045E) and anything named Xbox count as Xbox controllers.
        /// </summary>
        private static bool IsXboxItem(Item it)
        {
            if (it == null) return false;
            return (it.VidPid ?? string.Empty).StartsWith("VID045E", StringComparison.OrdinalIgnoreCase)
                || (it.Display ?? string.Empty).IndexOf("Xbox", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A row was checked or unchecked: apply the count rules, then keep the checked keys.
        /// </summary>
        private void OnTargetKeyCheckedChanged(string key, bool isChecked)
        {
            try { AuditLogger.Op($"TargetChecked: key={key} checked={isChecked}"); } catch { }
            if (_suppressEvents) return;
            EnforceSelectionRules_NoThrow();
            PersistSlotEnabledFlagsFromUi();
            UpdateSelectedLabelFromChecked();
        }

        /// <summary>
        /// Writes the right-panel controls into the selected pad's settings (creating them when
        /// missing). Fields the panel does not show, such as the passthrough map, are kept.
        /// </summary>
        private void ApplyRightPanelToModel()
        {
            if (_suppressEvents || string.IsNullOrWhiteSpace(_currentKey)) return;
            try
            {
                if (!_deviceSettings.TryGetValue(_currentKey, out var st) || st == null)
                {
                    st = new ControllerPerDeviceSettings();
                    _deviceSettings[_currentKey] = st;
                }

                st.KillAllButtons = _chkKillAll.Checked;
                st.PassthroughButtons = _chkPassthrough.Checked;
                st.DisableTriggerPressure = _chkDisableTriggerPressure.Checked;
                st.InvertLeftStickVertical = _chkLV.Checked;
                st.InvertLeftStickHorizontal = _chkLH.Checked;
                st.InvertRightStickVertical = _chkRV.Checked;
                st.InvertRightStickHorizontal = _chkRH.Checked;
                st.SwapAnalogSticks = _chkSwapSticks.Checked;
                st.CameraModeDefaultOn = _chkCameraMode.Checked;
                string shortcut = (_txtCameraShortcut.Text ?? string.Empty).Trim();
                st.CameraModeShortcut = shortcut == Strings.SettingsHidHideCameraModeShortcutUnset || shortcut == Strings.SettingsHidHideCameraModeShortcutWaiting
                    ? string.Empty
                    : shortcut;
                st.CameraModeShowToast = _chkCameraToast.Checked;
                st.CameraInvertLeftStickVertical = _chkCamLV.Checked;
                st.CameraInvertLeftStickHorizontal = _chkCamLH.Checked;
                st.CameraInvertRightStickVertical = _chkCamRV.Checked;
                st.CameraInvertRightStickHorizontal = _chkCamRH.Checked;
                st.DeadzoneLeftStick = (int)_numDzL.Value;
                st.DeadzoneRightStick = (int)_numDzR.Value;
                st.DeadzoneLT = (int)_numDzLT.Value;
                st.DeadzoneRT = (int)_numDzRT.Value;
            }
            catch (Exception ex)
            {
                LogHidHideCrashTrace("ApplyRightPanelToModel", ex);
            }
        }

        private List<string> GetCheckedKeys()
        {
            return _list.Items.Cast<ListViewItem>()
                .Where(x => x.Checked && x.Tag is Item)
                .Select(x => ((Item)x.Tag).Key)
                .ToList();
        }

        /// <summary>
        /// Registers controllers through the detect dialog and gives each new VID/PID a (disabled)
        /// saved slot of this output type, so it gets a row of its own.
        /// </summary>
        private void AddControllersFromDetect()
        {
            using var audit = AuditContext.BeginUi("HidHideTargetMultiSelectDialog", "Add.Click", nameof(_btnAdd), null, AuditSnapshot);
            try
            {
                using var dlg = new ControllerDetectDialog(_workingSettings, _getLastInput, _getConnected, _outputType, true);
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.RegisteredControllers == null) return;

                _workingSettings.KnownControllers = dlg.RegisteredControllers
                    .Select(k => k?.Clone() ?? new KnownController())
                    .Where(k => !string.IsNullOrWhiteSpace(k.DeviceInstancePath) || !string.IsNullOrWhiteSpace(k.VidPid))
                    .ToList();

                var working = MainSettingsManager.GetVirtualSlotsWorking();
                working.Slots ??= new List<MainSettingsManager.VirtualSlot>();
                var mine = working.Slots.Where(s => s != null && string.Equals((s.OutputType ?? "DS4").Trim(), _outputType, StringComparison.OrdinalIgnoreCase)).ToList();
                var known = new HashSet<string>(mine.Select(s => NormalizeVidPid(s.DeviceVidPid)), StringComparer.OrdinalIgnoreCase);
                int nextId = mine.Count == 0 ? 1 : mine.Max(s => s.SlotId) + 1;
                foreach (var k in _workingSettings.KnownControllers)
                {
                    string vp = NormalizeVidPid(k.VidPid);
                    if (vp.Length == 0) vp = NormalizeVidPid(k.DeviceInstancePath);
                    if (vp.Length == 0 || !known.Add(vp)) continue;
                    working.Slots.Add(new MainSettingsManager.VirtualSlot
                    {
                        SlotId = nextId++,
                        OutputType = _outputType,
                        IsEnabled = false,
                        DisplayName = (k.Name ?? string.Empty).Trim(),
                        DeviceVidPid = vp,
                        DeviceInstancePath = k.DeviceInstancePath ?? string.Empty
                    });
                }
                MainSettingsManager.SetVirtualSlotsWorking(working);
                MainSettingsManager.SaveVirtualSlotsAutoSave(working);

                RefreshFromConnected(preserveUi: false, GetCheckedKeys());
            }
            catch (Exception ex)
            {
                LogHidHideCrashTrace("AddControllers", ex);
            }
        }

        /// <summary>
        /// Removes the selected saved pad (its slots of this output type and its options).
        /// </summary>
        private void DeleteSelectedController()
        {
            using var audit = AuditContext.BeginUi("HidHideTargetMultiSelectDialog", "Delete.Click", nameof(_btnDelete), null, AuditSnapshot);
            var li = _list.SelectedItems.Count > 0 ? _list.SelectedItems[0] : null;
            if (li?.Tag is not Item it || it.SlotId <= 0) return;

            var confirm = MessageBox.Show(this, string.Format(Strings.SettingsHidHideDeleteConfirmMessageFormat, it.Display),
                Strings.SettingsHidHideDeleteConfirmTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes) return;

            try
            {
                var working = MainSettingsManager.GetVirtualSlotsWorking();
                working.Slots ??= new List<MainSettingsManager.VirtualSlot>();
                working.Slots.RemoveAll(s => s != null
                    && string.Equals((s.OutputType ?? "DS4").Trim(), _outputType, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(NormalizeVidPid(s.DeviceVidPid), it.Key, StringComparison.OrdinalIgnoreCase));
                MainSettingsManager.SetVirtualSlotsWorking(working);
                MainSettingsManager.SaveVirtualSlotsAutoSave(working);
                _deviceSettings.Remove(it.Key);
                _currentKey = null;

                var keep = GetCheckedKeys().Where(k => !string.Equals(k, it.Key, StringComparison.OrdinalIgnoreCase)).ToList();
                RefreshFromConnected(preserveUi: false, keep);
                PersistSlotEnabledFlagsFromUi();
                SyncRightPanelFromSelection();
            }
            catch (Exception ex)
            {
                LogHidHideCrashTrace("DeleteController", ex);
            }
        }

        /// <summary>
        /// Puts the right-panel options of the selected pad back to their defaults; the
        /// passthrough map is not touched.
        /// </summary>
        private void ResetSelectedController()
        {
            using var audit = AuditContext.BeginUi("HidHideTargetMultiSelectDialog", "Reset.Click", nameof(_btnResetSelected), null, AuditSnapshot);
            var li = _list.SelectedItems.Count > 0 ? _list.SelectedItems[0] : null;
            if (li?.Tag is not Item it) return;

            var confirm = MessageBox.Show(this, string.Format(Strings.SettingsHidHideResetConfirmMessageFormat, it.Display),
                Strings.SettingsHidHideResetConfirmTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;

            var d = new ControllerPerDeviceSettings();
            _suppressEvents = true;
            try
            {
                _chkKillAll.Checked = d.KillAllButtons;
                _chkPassthrough.Checked = d.PassthroughButtons;
                _chkDisableTriggerPressure.Checked = d.DisableTriggerPressure;
                _chkLV.Checked = d.InvertLeftStickVertical;
                _chkLH.Checked = d.InvertLeftStickHorizontal;
                _chkRV.Checked = d.InvertRightStickVertical;
                _chkRH.Checked = d.InvertRightStickHorizontal;
                _chkSwapSticks.Checked = d.SwapAnalogSticks;
                _chkCameraMode.Checked = d.CameraModeDefaultOn;
                _txtCameraShortcut.Text = Strings.SettingsHidHideCameraModeShortcutUnset;
                _chkCameraToast.Checked = d.CameraModeShowToast;
                _chkCamLV.Checked = d.CameraInvertLeftStickVertical;
                _chkCamLH.Checked = d.CameraInvertLeftStickHorizontal;
                _chkCamRV.Checked = d.CameraInvertRightStickVertical;
                _chkCamRH.Checked = d.CameraInvertRightStickHorizontal;
                _numDzL.Value = d.DeadzoneLeftStick;
                _numDzR.Value = d.DeadzoneRightStick;
                _numDzLT.Value = d.DeadzoneLT;
                _numDzRT.Value = d.DeadzoneRT;
            }
            finally
            {
                _suppressEvents = false;
            }
            ApplyRightPanelToModel();
            UpdateCameraModeUiState();
        }
    }
}
