/*
 * Adds the translation settings group, an exclusive-lock mechanism for child windows, and
 * controller-name helpers to the settings form. The translation group sits below the controller
 * group. Its checkbox applies changes at once through _applySettings. Its button opens the owner's
 * translation dialog and refreshes afterwards. Dirty state compares _settings.Translation against
 * a baseline taken by CaptureTranslationBaseline, which RestoreTranslationBaseline can copy back.
 * The _loading flag is shared: refresh code raises it so the CheckedChanged handlers skip writing
 * back. When ShouldBlockFormForExclusiveLock reports a lock, keyboard messages to this form are
 * dropped, and disabled top-level controls are recorded in _exclusiveDisabledControls so they can
 * be re-enabled later.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using BrivaNix.AppSettings;
using BrivaNix.Controllers;
using BrivaNix.Translation;

namespace BrivaNix
{
    internal sealed partial class SettingsForm : Form
    {
        /// <summary>
        /// Checkbox that toggles only when the mouse is released over its glyph, or anywhere on it
        /// when ToggleByRowClick is set, and on Space key-up.
        /// </summary>
        private sealed class GlyphOnlyCheckBox : CheckBox
        {
            public GlyphOnlyCheckBox()
            {
                // Turning off AutoCheck stops the base class from toggling on any click, so
                // OnMouseUp and OnKeyUp below are the only places Checked changes.
                AutoCheck = false;
            }

            /// <summary>
            /// Computes where the check glyph is drawn, so clicks on the label text can be ignored.
            /// Example: ClientSize 200x26 with a 13x13 glyph gives left 1 and top (26-13)/2 = 6.
            /// With RightToLeft.Yes, left becomes 200-13-1 = 186.
            /// </summary>
            private Rectangle GetGlyphRect()
            {
                try
                {
                    using (var g = this.CreateGraphics())
                    {
                        var glyph = CheckBoxRenderer.GetGlyphSize(g, CheckBoxState.UncheckedNormal);
                        int left = RightToLeft == RightToLeft.Yes ? Math.Max(0, ClientSize.Width - glyph.Width - 1) : 1;
                        int top = Math.Max(0, (ClientSize.Height - glyph.Height) / 2);
                        return new Rectangle(left, top, glyph.Width, glyph.Height);
                    }
                }
                catch
                {
                    // If a Graphics object or the renderer cannot be obtained, an 18x18 box at the
                    // origin is used as an approximate hit area.
                    return new Rectangle(0, 0, 18, 18);
                }
            }

            /// <summary>
            /// When true, a left-button release anywhere on the control toggles it, not just one on
            /// the glyph.
            /// </summary>
            public bool ToggleByRowClick { get; set; }

            protected override void OnMouseUp(MouseEventArgs mevent)
            {
                if (Enabled && mevent.Button == MouseButtons.Left)
                {
                    // The hit test uses the release point only. A press outside the glyph followed
                    // by a release inside it still toggles.
                    bool hitGlyph = ToggleByRowClick || GetGlyphRect().Contains(mevent.Location);
                    if (hitGlyph)
                    {
                        // Focus is taken before toggling so a later Space key-up reaches OnKeyUp
                        // on this control.
                        Focus();
                        Checked = !Checked;
                    }
                }
                base.OnMouseUp(mevent);
            }

            protected override void OnKeyUp(KeyEventArgs e)
            {
                if (Enabled && e.KeyCode == Keys.Space)
                {
                    // Space toggles on key-up. e.Handled is set before base.OnKeyUp runs.
                    Checked = !Checked;
                    e.Handled = true;
                }
                base.OnKeyUp(e);
            }
        }

        /// <summary>
        /// Immutable copy of the main UI theme settings. Matches reports whether the live settings
        /// still equal the snapshot, and Restore writes the snapshot back.
        /// </summary>
        private sealed class MainUiThemeWorkingSnapshot
        {
            private readonly string _mode;
            private readonly string _preset;
            private readonly bool _gradientEnabled;
            private readonly int _gradientStart;
            private readonly int _gradientEnd;
            private readonly int _gradientAngle;
            private readonly int _back;
            private readonly int _panel;
            private readonly int _card;
            private readonly int _text;
            private readonly int _subText;
            private readonly int _border;
            private readonly int _inputBack;
            private readonly int _inputText;
            private readonly int _buttonBack;
            private readonly int _buttonText;
            private readonly int _saveBack;
            private readonly int _saveText;

            private MainUiThemeWorkingSnapshot(MainSettings settings)
            {
                // Mode, preset and gradient angle are stored in normalized form, so Matches must
                // normalize the live values the same way before comparing.
                _mode = MainUiThemeOptions.NormalizeMode(settings.MainUiTheme);
                _preset = MainUiThemeOptions.NormalizePreset(settings.MainUiWeb2Preset);
                _gradientEnabled = settings.MainUiWeb2GradientEnabled;
                _gradientStart = settings.MainUiWeb2GradientStartColor;
                _gradientEnd = settings.MainUiWeb2GradientEndColor;
                _gradientAngle = MainUiThemeOptions.NormalizeGradientAngle(settings.MainUiWeb2GradientAngle);
                _back = settings.MainUiWeb2BackColor;
                _panel = settings.MainUiWeb2PanelColor;
                _card = settings.MainUiWeb2CardColor;
                _text = settings.MainUiWeb2TextColor;
                _subText = settings.MainUiWeb2SubTextColor;
                _border = settings.MainUiWeb2BorderColor;
                _inputBack = settings.MainUiWeb2InputBackColor;
                _inputText = settings.MainUiWeb2InputTextColor;
                _buttonBack = settings.MainUiWeb2ButtonBackColor;
                _buttonText = settings.MainUiWeb2ButtonTextColor;
                _saveBack = settings.MainUiWeb2SaveBackColor;
                _saveText = settings.MainUiWeb2SaveTextColor;
            }

            public static MainUiThemeWorkingSnapshot Capture(MainSettings settings)
            {
                // A null source is captured as the defaults of a new MainSettings, so Capture
                // never throws on null.
                return new MainUiThemeWorkingSnapshot(settings ?? new MainSettings());
            }

            public bool Matches(MainSettings settings)
            {
                // A null target never matches, even if the snapshot was captured from defaults.
                if (settings == null)
                {
                    return false;
                }

                // Mode and preset compare case-insensitively after normalization. Every color, the
                // gradient flag and the normalized angle must be exactly equal.
                return string.Equals(_mode, MainUiThemeOptions.NormalizeMode(settings.MainUiTheme), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(_preset, MainUiThemeOptions.NormalizePreset(settings.MainUiWeb2Preset), StringComparison.OrdinalIgnoreCase)
                    && _gradientEnabled == settings.MainUiWeb2GradientEnabled
                    && _gradientStart == settings.MainUiWeb2GradientStartColor
                    && _gradientEnd == settings.MainUiWeb2GradientEndColor
                    && _gradientAngle == MainUiThemeOptions.NormalizeGradientAngle(settings.MainUiWeb2GradientAngle)
                    && _back == settings.MainUiWeb2BackColor
                    && _panel == settings.MainUiWeb2PanelColor
                    && _card == settings.MainUiWeb2CardColor
                    && _text == settings.MainUiWeb2TextColor
                    && _subText == settings.MainUiWeb2SubTextColor
                    && _border == settings.MainUiWeb2BorderColor
                    && _inputBack == settings.MainUiWeb2InputBackColor
                    && _inputText == settings.MainUiWeb2InputTextColor
                    && _buttonBack == settings.MainUiWeb2ButtonBackColor
                    && _buttonText == settings.MainUiWeb2ButtonTextColor
                    && _saveBack == settings.MainUiWeb2SaveBackColor
                    && _saveText == settings.MainUiWeb2SaveTextColor;
            }

            public void Restore(MainSettings settings)
            {
                // Restoring into null does nothing. Otherwise all eighteen theme fields are
                // overwritten with the normalized values captured earlier.
                if (settings == null)
                {
                    return;
                }

                settings.MainUiTheme = _mode;
                settings.MainUiWeb2Preset = _preset;
                settings.MainUiWeb2GradientEnabled = _gradientEnabled;
                settings.MainUiWeb2GradientStartColor = _gradientStart;
                settings.MainUiWeb2GradientEndColor = _gradientEnd;
                settings.MainUiWeb2GradientAngle = _gradientAngle;
                settings.MainUiWeb2BackColor = _back;
                settings.MainUiWeb2PanelColor = _panel;
                settings.MainUiWeb2CardColor = _card;
                settings.MainUiWeb2TextColor = _text;
                settings.MainUiWeb2SubTextColor = _subText;
                settings.MainUiWeb2BorderColor = _border;
                settings.MainUiWeb2InputBackColor = _inputBack;
                settings.MainUiWeb2InputTextColor = _inputText;
                settings.MainUiWeb2ButtonBackColor = _buttonBack;
                settings.MainUiWeb2ButtonTextColor = _buttonText;
                settings.MainUiWeb2SaveBackColor = _saveBack;
                settings.MainUiWeb2SaveTextColor = _saveText;
            }
        }

        /// <summary>
        /// Win32 window message identifiers. The keyboard ones run from WM_KEYDOWN at 0x0100 to
        /// WM_SYSCHAR at 0x0106, and the mouse ones from WM_MOUSEMOVE at 0x0200 to WM_XBUTTONDBLCLK
        /// at 0x020D.
        /// </summary>
        private const int WmKeyDown = 0x0100;
        private const int WmKeyUp = 0x0101;
        private const int WmChar = 0x0102;
        private const int WmSysKeyDown = 0x0104;
        private const int WmSysKeyUp = 0x0105;
        private const int WmSysChar = 0x0106;
        private const int WmMouseMove = 0x0200;
        private const int WmLButtonDown = 0x0201;
        private const int WmLButtonUp = 0x0202;
        private const int WmLButtonDblClk = 0x0203;
        private const int WmRButtonDown = 0x0204;
        private const int WmRButtonUp = 0x0205;
        private const int WmRButtonDblClk = 0x0206;
        private const int WmMButtonDown = 0x0207;
        private const int WmMButtonUp = 0x0208;
        private const int WmMButtonDblClk = 0x0209;
        private const int WmMouseWheel = 0x020A;
        private const int WmXButtonDown = 0x020B;
        private const int WmXButtonUp = 0x020C;
        private const int WmXButtonDblClk = 0x020D;

        /// <summary>
        /// Drops child windows that are closed, disposed or hidden, re-enables every control
        /// recorded by DisableExclusiveClientControls, then removes disposed forms from that
        /// record. Any exception is swallowed so lock bookkeeping never breaks the form.
        /// </summary>
        private void ApplyExclusiveWindowLockState()
        {
            try
            {
                _exclusiveSettingsChildren.RemoveWhere(f => f == null || f.IsDisposed || !f.Visible);
                // Passing null makes RestoreExclusiveDisabledControls process every recorded form
                // and remove each one from the record.
                RestoreExclusiveDisabledControls(null);

                // ToList snapshots the keys before any are removed, because removing from a
                // dictionary while enumerating it throws.
                foreach (var f in _exclusiveDisabledControls.Keys.Where(f => f == null || f.IsDisposed).ToList())
                {
                    _exclusiveDisabledControls.Remove(f);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true when at least one exclusive child window is still visible and not disposed.
        /// The set is pruned first so a closed child cannot leave the lock stuck on, and any
        /// failure reports no lock.
        /// </summary>
        private bool HasExclusiveSettingsLock()
        {
            try
            {
                _exclusiveSettingsChildren.RemoveWhere(f => f == null || f.IsDisposed || !f.Visible);
                return _exclusiveSettingsChildren.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True for mouse-move, wheel, button and X-button messages, and for key, char and system
        /// key and char messages. WM_DEADCHAR is not in the list.
        /// </summary>
        private static bool IsClientInputMessage(int msg)
        {
            return msg == WmMouseMove ||
                msg == WmLButtonDown || msg == WmLButtonUp || msg == WmLButtonDblClk ||
                msg == WmRButtonDown || msg == WmRButtonUp || msg == WmRButtonDblClk ||
                msg == WmMButtonDown || msg == WmMButtonUp || msg == WmMButtonDblClk ||
                msg == WmMouseWheel || msg == WmXButtonDown || msg == WmXButtonUp || msg == WmXButtonDblClk ||
                msg == WmKeyDown || msg == WmKeyUp || msg == WmChar ||
                msg == WmSysKeyDown || msg == WmSysKeyUp || msg == WmSysChar;
        }

        private static bool IsPassiveExclusiveBlockedMessage(int msg)
        {
            return msg == WmMouseMove ||
                msg == WmMouseWheel;
        }

        /// <summary>
        /// When a lock is active, keyboard messages are swallowed and the exclusive child is
        /// brought forward. Every other message goes through base.WndProc.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            try
            {
                // ロック中はキーボード入力を止め、表示中の子ウィンドウを前面に出す。
                if (ShouldBlockFormForExclusiveLock(this) && IsClientInputMessage(m.Msg) &&
                    m.Msg >= WmKeyDown &&
                    m.Msg <= WmSysChar)
                {
                    try
                    {
                        // Failures while activating the child are ignored, and the message is
                        // still dropped.
                        TryActivateExclusiveSettingsChild(null);
                    }
                    catch
                    {
                    }
                    return;
                }
            }
            catch
            {
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Disables the top-level controls of form and records which ones it changed, so
        /// RestoreExclusiveDisabledControls re-enables exactly those.
        /// </summary>
        private void DisableExclusiveClientControls(Form form)
        {
            try
            {
                // A form already in the record is skipped. A second pass would see its controls
                // already disabled and overwrite the record with an empty list, so they would
                // never be re-enabled.
                if (_exclusiveDisabledControls.ContainsKey(form))
                {
                    return;
                }

                var disabled = new List<Control>();
                // Only direct children are touched. Disabling a container also disables the
                // controls inside it, so they need no entry of their own.
                foreach (Control c in form.Controls)
                {
                    try
                    {
                        if (c == null || c.IsDisposed)
                        {
                            continue;
                        }

                        // すでに無効化されている UI は、ロック解除時に自動復帰させない。
                        // 親フォーム側から意図的に無効化されているケースを壊さないため。
                        if (!c.Enabled)
                        {
                            continue;
                        }

                        c.Enabled = false;
                        disabled.Add(c);
                    }
                    catch
                    {
                    }
                }

                // The entry is stored even when the list is empty, which marks the form as
                // handled.
                _exclusiveDisabledControls[form] = disabled;
            }
            catch
            {
            }
        }

        /// <summary>
        /// With a null form, every recorded form's controls are re-enabled. Otherwise only the
        /// entry for that form is. Each processed entry is then removed from the record.
        /// </summary>
        private void RestoreExclusiveDisabledControls(Form? form = null)
        {
            try
            {
                // The matching entries are copied into a list first, because the loop removes them
                // from the dictionary it would otherwise be enumerating.
                var targets = form == null
                    ? _exclusiveDisabledControls.ToList()
                    : _exclusiveDisabledControls.Where(kv => kv.Key == form).ToList();

                foreach (var kv in targets)
                {
                    foreach (var c in kv.Value)
                    {
                        try
                        {
                            // Controls disposed while the lock was on are skipped, and a failure
                            // on one control does not stop the rest.
                            if (c != null && !c.IsDisposed)
                            {
                                c.Enabled = true;
                            }
                        }
                        catch
                        {
                        }
                    }

                    _exclusiveDisabledControls.Remove(kv.Key);
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// いま接続されている機器の一覧を、登録済みコントローラーの名前で補って返します。
        /// 汎用 HID 名や Microsoft PC 名は、登録済みの Name / BusReportedName で置き換えます。
        /// </summary>
        private IReadOnlyList<ControllerDeviceOption> GetRegisteredConnectedControllerOptions()
        {
            // Any failure, including one from the connected-device delegate, yields an empty list
            // instead of an exception.
            try
            {
                var registered = (_settings.KnownControllers ?? new List<KnownController>())
                    .Where(k => k != null)
                    .ToList();

                // Two case-insensitive lookups built from the registered controllers: ContainerId
                // to name, and normalized VID/PID to name. For each key, the first registered
                // controller wins. The ContainerId map may hold an empty name, and such entries
                // are ignored when looked up.
                var registeredByContainerId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var registeredByVidPid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var k in registered)
                {
                    if (k == null)
                    {
                        continue;
                    }

                    string containerId = (k.ContainerId ?? string.Empty).Trim();
                    string vidPid = NormalizeVidPidForSettingsForm(k.VidPid);
                    string name = (k.Name ?? string.Empty).Trim();
                    // When Name is blank, BusReportedName is used as the display name instead.
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        name = (k.BusReportedName ?? string.Empty).Trim();
                    }

                    if (!string.IsNullOrWhiteSpace(containerId) && !registeredByContainerId.ContainsKey(containerId))
                    {
                        registeredByContainerId[containerId] = name;
                    }

                    // Entries go into the VID/PID map only when they have both a parseable VID/PID
                    // and a non-blank name.
                    if (!string.IsNullOrWhiteSpace(vidPid) && !string.IsNullOrWhiteSpace(name) && !registeredByVidPid.ContainsKey(vidPid))
                    {
                        registeredByVidPid[vidPid] = name;
                    }
                }

                var connected = _getConnectedControllerOptions.Invoke() ?? Array.Empty<ControllerDeviceOption>();
                var candidates = new List<ControllerDeviceOption>();
                foreach (var option in connected)
                {
                    if (option == null)
                    {
                        continue;
                    }

                    // Options with a null or blank key are dropped, because the key identifies the
                    // device and is used to remove duplicates below.
                    string key = (option.Key ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        continue;
                    }

                    string displayName = (option.DisplayName ?? string.Empty).Trim();

                    // ContainerId が一致する登録済みの名前を優先する。
                    try
                    {
                        // For keys starting with "HID:", the text after the four-character prefix
                        // is resolved to a container Guid. It is formatted with braces, as in
                        // {xxxxxxxx-...}, to match the stored ContainerId form. The lookup ignores
                        // case, so the lowercase hex from Guid.ToString does not matter.
                        if (key.StartsWith("HID:", StringComparison.OrdinalIgnoreCase) &&
                            BrivaNix.Controllers.DeviceContainerIdResolver.TryGetContainerId(key.Substring(4), out Guid keyContainerId) &&
                            keyContainerId != Guid.Empty)
                        {
                            string wanted = "{" + keyContainerId.ToString() + "}";
                            if (registeredByContainerId.TryGetValue(wanted, out string? savedName) && !string.IsNullOrWhiteSpace(savedName))
                            {
                                displayName = savedName!.Trim();
                            }
                        }
                    }
                    catch
                    {
                    }

                    // The VID/PID name is used only when the current name is blank or generic.
                    // That means it starts with HID or Joystick, or contains Microsoft PC. A name
                    // already taken from the ContainerId lookup is kept unless it is generic too.
                    if (string.IsNullOrWhiteSpace(displayName) ||
                        displayName.StartsWith("HID", StringComparison.OrdinalIgnoreCase) ||
                        displayName.StartsWith("Joystick", StringComparison.OrdinalIgnoreCase) ||
                        displayName.IndexOf("Microsoft PC", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The VID/PID is parsed from the device key itself. A key that contains no
                        // recognizable VID/PID gives an empty string, and no lookup is made.
                        string vidPid = NormalizeVidPidForSettingsForm(key);
                        if (!string.IsNullOrWhiteSpace(vidPid) && registeredByVidPid.TryGetValue(vidPid, out string? savedName) && !string.IsNullOrWhiteSpace(savedName))
                        {
                            displayName = savedName!.Trim();
                        }
                    }

                    // As a last resort, the key is shown so the entry is never blank.
                    if (string.IsNullOrWhiteSpace(displayName))
                    {
                        displayName = key;
                    }

                    candidates.Add(new ControllerDeviceOption(key, displayName));
                }

                // Duplicates are removed by key, ignoring case, and the first candidate for each
                // key is kept.
                var byKey = new Dictionary<string, ControllerDeviceOption>(StringComparer.OrdinalIgnoreCase);
                foreach (var option in candidates)
                {
                    if (option == null || string.IsNullOrWhiteSpace(option.Key) || byKey.ContainsKey(option.Key))
                    {
                        continue;
                    }

                    byKey[option.Key] = option;
                }

                // Results are sorted by display name, then by key, both ignoring case, so the list
                // order is stable for identical names.
                return byKey.Values
                    .OrderBy(o => o.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(o => o.Key, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch
            {
                return Array.Empty<ControllerDeviceOption>();
            }
        }


        /// <summary>
        /// Builds the translation group under _grpControllers, moves the bottom row of buttons
        /// beneath it, and resizes the form. It then fills in localized text and current values.
        /// _grpControllers and the bottom buttons must already exist.
        /// </summary>
        private void InitializeTranslationSettingsUi()
        {
            _grpTranslation = new GroupBox
            {
                Location = new Point(16, _grpControllers.Bottom + 10),
                Size = new Size(584, 78),
                ForeColor = Color.Gainsboro
            };

            _chkTranslationEnabled = new CheckBox
            {
                Location = new Point(18, 24),
                Size = new Size(360, 26),
                AutoSize = false,
                ForeColor = Color.Gainsboro,
                BackColor = Color.Transparent
            };
            // Skipped while _loading so a programmatic Checked change does not write back.
            // Otherwise the flag is normalized and applied live. Errors from _applySettings are
            // ignored, so the dirty state is updated even when applying fails.
            _chkTranslationEnabled.CheckedChanged += (_, _) =>
            {
                if (_loading)
                {
                    return;
                }
                _settings.Translation ??= new TranslationSettings();
                _settings.Translation.Enabled = _chkTranslationEnabled.Checked;
                _settings.Translation.Normalize();
                try
                {
                    _applySettings();
                }
                catch
                {
                }
                UpdateDirty();
            };

            _btnTranslationSettings = new Button
            {
                Location = new Point(438, 20),
                Size = new Size(128, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(45, 45, 45),
                ForeColor = Color.Gainsboro
            };
            _btnTranslationSettings.FlatAppearance.BorderColor = Color.DimGray;
            _btnTranslationSettings.Click += (_, _) =>
            {
                // The dialog is opened through the Form1 that owns this form, or any open Form1.
                // Without one, the click does nothing.
                var owner = Owner as Form1 ?? Application.OpenForms.OfType<Form1>().FirstOrDefault();
                if (owner == null)
                {
                    return;
                }

                // The callback reloads the checkbox and summary from _settings after the dialog,
                // because the dialog may have changed the translation settings.
                owner.OpenTranslationSettings(this, () =>
                {
                    RefreshTranslationSettingsControls();
                    UpdateDirty();
                });
            };

            _lblTranslationSummary = new Label
            {
                Location = new Point(18, 52),
                Size = new Size(548, 18),
                AutoEllipsis = true,
                ForeColor = Color.Silver
            };

            _grpTranslation.Controls.Add(_chkTranslationEnabled);
            _grpTranslation.Controls.Add(_btnTranslationSettings);
            _grpTranslation.Controls.Add(_lblTranslationSummary);
            Controls.Add(_grpTranslation);

            int bottomY = _grpTranslation.Bottom + 10;
            _btnUiTheme.Location = new Point(16, bottomY);
            _chkJapaneseImeConvertKeyReconversion.Location = new Point(334, bottomY + 5);
            _btnClose.Location = new Point(392, bottomY);
            _btnSave.Location = new Point(500, bottomY);

            // The client height is capped at the larger of 680 and the working area height minus
            // 48, and scrolling turns on when content is taller. Example: working area 700 and
            // content bottom 750 give a cap of 680, AutoScroll on, a scroll height of 750 and a
            // client height of 680.
            int contentBottom = _btnSave.Bottom + 18;
            var workingArea = Screen.FromControl(this).WorkingArea;
            int maxHeight = Math.Max(680, workingArea.Height - 48);
            AutoScroll = contentBottom > maxHeight;
            AutoScrollMinSize = AutoScroll ? new Size(0, contentBottom) : Size.Empty;
            ClientSize = new Size(620, Math.Min(contentBottom, maxHeight));
            ApplyTranslationMainSettingsLocalization();
            RefreshTranslationSettingsControls();
        }

        /// <summary>
        /// Sets the localized texts of the translation group, then rebuilds the summary. It does
        /// nothing before InitializeTranslationSettingsUi has created the group.
        /// </summary>
        private void ApplyTranslationMainSettingsLocalization()
        {
            if (_grpTranslation == null)
            {
                return;
            }
            _grpTranslation.Text = Strings.SettingsTranslationGroup;
            if (_chkTranslationEnabled != null)
            {
                _chkTranslationEnabled.Text = Strings.SettingsTranslationEnable;
            }
            if (_btnTranslationSettings != null)
            {
                _btnTranslationSettings.Text = Strings.SettingsTranslationOpen;
            }
            RefreshTranslationSummary();
        }

        /// <summary>
        /// Copies Translation.Enabled into the checkbox. _loading is raised meanwhile so the
        /// CheckedChanged handler returns early and does not apply or mark dirty.
        /// </summary>
        private void RefreshTranslationSettingsControls()
        {
            if (_chkTranslationEnabled == null)
            {
                return;
            }

            _settings.Translation ??= new TranslationSettings();
            _settings.Translation.Normalize();
            bool previousLoading = _loading;
            _loading = true;
            try
            {
                _chkTranslationEnabled.Checked = _settings.Translation.Enabled;
            }
            finally
            {
                // The previous value is restored rather than set to false, so a call made during
                // an outer load keeps _loading raised.
                _loading = previousLoading;
            }
            RefreshTranslationSummary();
        }

        /// <summary>
        /// Builds the one-line summary with four arguments: the current UI language's compact name,
        /// the shortcut or an unset text, the physical trigger label, and the normalized default
        /// target language tag.
        /// </summary>
        private void RefreshTranslationSummary()
        {
            if (_lblTranslationSummary == null)
            {
                return;
            }
            _settings.Translation ??= new TranslationSettings();
            _settings.Translation.Normalize();
            var owner = Owner as Form1 ?? Application.OpenForms.OfType<Form1>().FirstOrDefault();
            // Form1 formats the trigger when one is available. Otherwise the raw trimmed trigger
            // is shown, or the short unset text when it is blank.
            string triggerLabel = owner != null
                ? owner.FormatTranslationPhysicalTrigger(_settings.Translation.PhysicalTrigger)
                : (string.IsNullOrWhiteSpace(_settings.Translation.PhysicalTrigger) ? Strings.HyperPhysicalUnsetShort : _settings.Translation.PhysicalTrigger.Trim());
            _lblTranslationSummary.Text = string.Format(
                Strings.SettingsTranslationSummaryFormat,
                TranslationLanguageCatalog.CompactDisplayNameFor(BrivaNix.Localization.LanguageManager.CurrentCode),
                string.IsNullOrWhiteSpace(_settings.Translation.Shortcut) ? Strings.SettingsTrayRestoreShortcutUnset : _settings.Translation.Shortcut,
                triggerLabel,
                TranslationLanguageCatalog.NormalizeLanguageTag(_settings.Translation.DefaultTargetLanguage));
        }

        /// <summary>
        /// Stores the Clone of source's translation settings as the baseline.
        /// IsTranslationSettingsDirty compares against it and RestoreTranslationBaseline copies
        /// from it.
        /// </summary>
        private void CaptureTranslationBaseline(MainSettings source)
        {
            source.Translation ??= new TranslationSettings();
            _baseTranslationSettings = source.Translation.Clone();
        }

        /// <summary>
        /// Dirty means the live translation settings differ in content from the baseline. A null
        /// Translation is replaced with defaults first.
        /// </summary>
        private bool IsTranslationSettingsDirty()
        {
            _settings.Translation ??= new TranslationSettings();
            return !_baseTranslationSettings.ContentEquals(_settings.Translation);
        }

        /// <summary>
        /// Copies the baseline into the existing Translation object rather than replacing the
        /// reference, then refreshes the controls without triggering a write-back.
        /// </summary>
        private void RestoreTranslationBaseline()
        {
            _settings.Translation ??= new TranslationSettings();
            _settings.Translation.CopyFrom(_baseTranslationSettings);
            RefreshTranslationSettingsControls();
        }


        /// <summary>
        /// Only "X360" and "DS4" qualify, after trimming and ignoring case. Null, empty or any
        /// other kind returns false.
        /// </summary>
        internal static bool IsEligibleWindowsVirtualPadKind(string kind)
        {
            kind = (kind ?? string.Empty).Trim();
            if (kind.Length == 0)
            {
                return false;
            }

            if (kind.Equals("X360", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (kind.Equals("DS4", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reduces device strings to the form VIDxxxx_PIDyyyy with uppercase hex, or returns an
        /// empty string when nothing matches. Example: "HID\VID_12ab&amp;PID_34cd" gives
        /// "VID12AB_PID34CD". Because .* is greedy, a string with several PID parts uses the last
        /// one.
        /// </summary>
        internal static string NormalizeVidPidForSettingsForm(string s)
        {
            s = (s ?? string.Empty).Trim();
            if (s.Length == 0)
            {
                return string.Empty;
            }

            // Accept: VID_0F0F_PID_00F0, VID-0F0F_PID-00F0, VID0F0FPID00F0, etc.
            var m = Regex.Match(s, "VID[_\\-]?(?<vid>[0-9A-Fa-f]{4}).*PID[_\\-]?(?<pid>[0-9A-Fa-f]{4})", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                return "VID" + m.Groups["vid"].Value.ToUpperInvariant() + "_PID" + m.Groups["pid"].Value.ToUpperInvariant();
            }

            // VID & 0F0F & PID & 00F0
            m = Regex.Match(s, "VID\\s*&\\s*(?<vid>[0-9A-Fa-f]{4}).*PID\\s*&\\s*(?<pid>[0-9A-Fa-f]{4})", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                return "VID" + m.Groups["vid"].Value.ToUpperInvariant() + "_PID" + m.Groups["pid"].Value.ToUpperInvariant();
            }

            // Fallback for buggy/legacy strings such as WinMM:XXXXPID_YYYY.
            if (s.StartsWith("WinMM:", StringComparison.OrdinalIgnoreCase))
            {
                // Only the eight hex digits right after "WinMM:" are read, the first four as VID
                // and the next four as PID. For example, "WinMM:12AB34CD" gives "VID12AB_PID34CD".
                m = Regex.Match(s, "^WinMM:(?<vid>[0-9A-Fa-f]{4})(?<pid>[0-9A-Fa-f]{4})", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    return "VID" + m.Groups["vid"].Value.ToUpperInvariant() + "_PID" + m.Groups["pid"].Value.ToUpperInvariant();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Handler with the same behaviour as the checkbox lambda built in
        /// InitializeTranslationSettingsUi: skipped while _loading, otherwise applies the flag live
        /// and updates dirty state.
        /// </summary>
        private void OnTranslationEnabledCheckedChanged(object? sender, EventArgs e)
        {
            if (_loading)
            {
                return;
            }
            _settings.Translation ??= new TranslationSettings();
            _settings.Translation.Enabled = _chkTranslationEnabled.Checked;
            _settings.Translation.Normalize();
            try
            {
                _applySettings();
            }
            catch
            {
            }
            UpdateDirty();
        }

        /// <summary>
        /// Handler with the same behaviour as the button lambda: opens the translation dialog
        /// through Form1 and refreshes the controls and dirty state in the callback.
        /// </summary>
        private void OnTranslationSettingsButtonClick(object? sender, EventArgs e)
        {
            var owner = Owner as Form1 ?? Application.OpenForms.OfType<Form1>().FirstOrDefault();
            if (owner == null)
            {
                return;
            }

            owner.OpenTranslationSettings(this, () =>
            {
                RefreshTranslationSettingsControls();
                UpdateDirty();
            });
        }

    }
}
