/*
 * Enforces how many HidHide target rows may be checked, drives the HidHide cloak toggle, and
 * captures a camera-mode shortcut chord. The checked-row limit is four, or one with only an Xbox
 * row allowed when output is X360 and an XInput slot answers. UpdateXInputPriorityWarning_NoThrow
 * probes XInput and sets _x360HasXboxConnected first, because the layout, lock flags and selection
 * rules it then calls all read that flag. Check boxes are changed in code with _suppressEvents
 * set, and the results are then persisted explicitly. Shortcut capture takes tokens from global
 * keyboard and mouse hooks and a 30 ms poll of controller input, and commits them as one sorted
 * chord once everything is released.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BrivaNix.Controllers;

namespace BrivaNix
{
    internal sealed partial class HidHideTargetMultiSelectDialog : Form
    {
        /// <summary>
        /// Clamps to the inclusive range 0..50 and widens to decimal, e.g. -3 gives 0, 72 gives 50
        /// and 20 stays 20.
        /// </summary>
        private static decimal ClampDeadzone(int v) { if (v < 0) v = 0; if (v > 50) v = 50; return v; }

        /// <summary>
        /// Case-insensitive substring test: null or whitespace text is false, and a match on any
        /// one of the listed markers, including the Japanese phrase, is enough for true.
        /// </summary>
        private static bool LooksLikeHidHideAccessDenied(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            if (text.IndexOf("0x0005", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (text.IndexOf("アクセスが拒否", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (text.IndexOf("access is denied", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (text.IndexOf("exit=31", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Paints the pill from _cloakDesiredOn alone, without asking HidHide for its real state;
        /// red with the On text when cloaking is wanted, green with the Off text otherwise. Tooltip
        /// and colour failures are swallowed.
        /// </summary>
        private void UpdateCloakPillUi_NoThrow()
        {
            try
            {
                if (_cloakDesiredOn)
                {
                    _lblCloakPill.BackColor = Color.IndianRed;
                    _lblCloakPill.ForeColor = Color.White;
                    _lblCloakPill.Text = Strings.HidHideCloakPillOn;
                    try { _toolTip.SetToolTip(_lblCloakPill, Strings.HidHideCloakPillTooltipOn); } catch { }
                }
                else
                {
                    _lblCloakPill.BackColor = Color.SeaGreen;
                    _lblCloakPill.ForeColor = Color.White;
                    _lblCloakPill.Text = Strings.HidHideCloakPillOff;
                    try { _toolTip.SetToolTip(_lblCloakPill, Strings.HidHideCloakPillTooltipOff); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Turning on needs both a Yes in the confirmation box and a successful CLI call before the
        /// flag and the working settings change. Turning off skips confirmation and flips the state
        /// even when the CLI call fails.
        /// </summary>
        private void ToggleHidHideCloakFromPill()
        {
            if (!_cloakDesiredOn)
            {
                var confirm = MessageBox.Show(this, Strings.SettingsHidHideEnableConfirmMessage, Strings.SettingsHidHideEnableConfirmTitle,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (confirm != DialogResult.Yes) return;
                // On CLI failure the flag and settings stay off, so the pill keeps showing Off.
                if (!HidHideCli.TryCloakOn(out var cloakOnResult))
                {
                    ShowHidHideCliError(cloakOnResult);
                    return;
                }
                _cloakDesiredOn = true;
                try { if (_workingSettings != null) _workingSettings.EnableHidHide = true; } catch { }
                UpdateCloakPillUi_NoThrow();
                return;
            }

            // OFF: always allowed
            if (!HidHideCli.TryCloakOff(out var cloakOffResult))
            {
                ShowHidHideCliError(cloakOffResult);
            }
            // Reached even after a failed CloakOff, so the UI and the settings show Off whatever
            // HidHide reports.
            _cloakDesiredOn = false;
            try { if (_workingSettings != null) _workingSettings.EnableHidHide = false; } catch { }
            UpdateCloakPillUi_NoThrow();
        }

        /// <summary>
        /// Builds the text "exit=&lt;code&gt; &lt;stderr&gt;" for classification; with rr null both
        /// parts are empty and the generic message is shown. For example ExitCode 31 produces
        /// "exit=31 ..." and selects the denied message.
        /// </summary>
        private void ShowHidHideCliError(HidHideCli.CliRunResult rr)
        {
            try
            {
                bool denied = LooksLikeHidHideAccessDenied($"exit={rr?.ExitCode} {rr?.StdErr}");
                MessageBox.Show(this,
                    denied ? Strings.HidHideCliDeniedMessage : Strings.HidHideCliGenericFailMessage,
                    denied ? Strings.HidHideCliDeniedTitle : Strings.HidHideCliGenericFailTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch { }
        }

        /// <summary>
        /// Returns 1 only for X360 output with an XInput slot answering; every other case,
        /// including an exception, gives 4, so the early return in EnforceSelectionRules_NoThrow
        /// for max &lt;= 0 is not reached from here.
        /// </summary>
        private int GetMaxSelectableCount_NoThrow()
        {
            try
            {
                // X360 出力は「同時に1つ(XInput slot は1系統)」に制約する。
                // ただし X360 出力の場合、Xbox コントローラーは内部表現が 4 スロットに展開されるため、
                // 「Xbox が接続中に Xbox を 1 つ選択」は許可する想定とする。
                if (_outputType.Equals("X360", StringComparison.OrdinalIgnoreCase))
                    return _x360HasXboxConnected ? 1 : 4;
                return 4;
            }
            catch { return 4; }
        }

        /// <summary>
        /// Counts every checked row whatever its Kind or Tag, unlike EnforceSelectionRules_NoThrow,
        /// which counts only Target items. An exception yields 0, which disables OK.
        /// </summary>
        private int CountCheckedTotal_NoThrow()
        {
            try
            {
                int c = 0;
                foreach (ListViewItem li in _list.Items)
                {
                    if (li == null) continue;
                    if (li.Checked) c++;
                }
                return c;
            }
            catch { return 0; }
        }

        /// <summary>
        /// OK is enabled as soon as any one row is checked; the per-mode limit is enforced by
        /// unchecking rows elsewhere, not by this button.
        /// </summary>
        private void UpdateOkEnabled_NoThrow()
        {
            try
            {
                if (_btnOk == null) return;
                _btnOk.Enabled = CountCheckedTotal_NoThrow() > 0;
            }
            catch { }
        }

        // (legacy name) 旧UIにあったEnter専用の無効化ロジック。UtilityTab化後は不要だが参照が残っているため委譲して残す。
        private void UpdateOkButtonState_NoThrow()
        {
            UpdateOkEnabled_NoThrow();
        }

        /// <summary>
        /// Collects checked Target rows in list order, applies the Xbox-only rule when max is 1,
        /// and otherwise keeps the first max of them. Every uncheck runs with _suppressEvents set
        /// and reset in finally, and is followed by PersistSlotEnabledFlagsFromUi, the label
        /// refresh and the OK refresh.
        /// </summary>
        private void EnforceSelectionRules_NoThrow()
        {
            try
            {
                int max = GetMaxSelectableCount_NoThrow();
                if (max <= 0) return;

                // Kind=Target のチェックだけを対象に強制
                var targetChecked = new List<(ListViewItem, Item)>();
                // Rows without an Item tag or with a non-Target kind are left alone: they neither
                // count toward the limit nor get unchecked.
                foreach (ListViewItem li in _list.Items)
                {
                    if (li == null) continue;
                    if (!li.Checked) continue;
                    var it = li.Tag as Item;
                    if (it == null) continue;
                    if (it.Kind != ItemKind.Target) continue;
                    targetChecked.Add((li, it));
                }

                // X360 & Xbox 接続中: Xbox 以外の選択を排除し、必ず 1 つ(Xbox)だけ選ばせる。
                //  - Xbox 複合複数選択時は「最初にチェックされたXbox 1台」に自動補正する
                if (_outputType.Equals("X360", StringComparison.OrdinalIgnoreCase) && _x360HasXboxConnected && max == 1)
                {
                    // Xbox が現在見えているかどうかは _x360HasXboxConnected と Item.IsConnected から判断
                    bool hasConnectedXboxInList = false;
                    // Scans every row, checked or not, for a connected Xbox target. If the scan
                    // throws, the flag stays false and the general limit of max (1) below applies
                    // instead.
                    try
                    {
                        foreach (var obj in _list.Items)
                        {
                            var li = obj as ListViewItem;
                            var it = li?.Tag as Item;
                            if (it == null) continue;
                            if (it.Kind != ItemKind.Target) continue;
                            if (it.IsConnected && IsXboxItem(it))
                            {
                                hasConnectedXboxInList = true;
                                break;
                            }
                        }
                    }
                    catch { hasConnectedXboxInList = false; }

                    if (hasConnectedXboxInList)
                    {
                        // set allowed: Xbox-only (1件)
                        if (targetChecked.Count == 1 && !IsXboxItem(targetChecked[0].Item2))
                        {
                            // One checked non-Xbox row is unchecked, leaving nothing selected, so
                            // OK becomes disabled until an Xbox row is chosen.
                            _suppressEvents = true;
                            try { targetChecked[0].Item1.Checked = false; }
                            finally { _suppressEvents = false; }
                            // The uncheck above ran with events suppressed, so the slot flags are
                            // persisted here explicitly.
                            PersistSlotEnabledFlagsFromUi();
                            try { UpdateSelectedLabelFromChecked(); } catch { }
                            try { UpdateOkEnabled_NoThrow(); } catch { }
                            return;
                        }

                        // Keeps the first Xbox row in list order and unchecks the rest. For
                        // example, with checked rows [PadA, XboxOne, XboxTwo], PadA and XboxTwo
                        // are unchecked. If no checked row is Xbox, all are unchecked.
                        if (targetChecked.Count > 1)
                        {
                            // Prefer the first Xbox item as the enforced 1 selection
                            Item allowed = null;
                            foreach (var (li, it) in targetChecked)
                            {
                                if (IsXboxItem(it)) { allowed = it; break; }
                            }
                            _suppressEvents = true;
                            try
                            {
                                foreach (var (li, it) in targetChecked)
                                {
                                    if (allowed != null)
                                    {
                                        if (!object.ReferenceEquals(it, allowed))
                                            li.Checked = false;
                                    }
                                    else
                                    {
                                        // no connected xbox found (race), fall back to single selection
                                        li.Checked = false;
                                    }
                                }
                            }
                            finally { _suppressEvents = false; }
                            PersistSlotEnabledFlagsFromUi();
                            try { UpdateSelectedLabelFromChecked(); } catch { }
                            try { UpdateOkEnabled_NoThrow(); } catch { }
                            return;
                        }

                        // 0..1 件の場合は何もしない（未検出->先に3台目を選ぶ等を避ける）
                        if (targetChecked.Count <= 1)
                        {
                            // Reached with zero rows or one Xbox row checked; the general limit
                            // below is skipped and only the OK state is refreshed.
                            try { UpdateOkEnabled_NoThrow(); } catch { }
                            return;
                        }
                    }
                }

                // Within the limit nothing is unchecked, and only the OK state is refreshed.
                if (targetChecked.Count <= max)
                {
                    try { UpdateOkEnabled_NoThrow(); } catch { }
                    return;
                }

                // "先にチェックされていた順" を厳密に知るのは難しい。
                // ここでは「上から(items順で)最初に出現した checked」を残し、余りを解除する。
                var keep = new HashSet<Item>();
                // Keeps the first max checked targets in list order. For example, with max 4 and
                // checked targets at rows 0, 2, 3, 5, 7 and 8, rows 7 and 8 are unchecked.
                for (int i = 0; i < targetChecked.Count && i < max; i++)
                {
                    keep.Add(targetChecked[i].Item2);
                }

                // The finally block clears _suppressEvents even if setting Checked throws, so
                // later user clicks are handled again.
                _suppressEvents = true;
                try
                {
                    foreach (var (li, it) in targetChecked)
                    {
                        if (!keep.Contains(it))
                        {
                            li.Checked = false;
                        }
                    }
                }
                finally
                {
                    _suppressEvents = false;
                }

                // Persisted, then the selection label and OK refreshed, because the unchecks above
                // ran with events suppressed.
                PersistSlotEnabledFlagsFromUi();
                try { UpdateSelectedLabelFromChecked(); } catch { }
                try { UpdateOkEnabled_NoThrow(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Lays out the header, the optional warning, the rule line, the Add/Delete buttons, the
        /// column header and the list top to bottom, then greys out and unchecks non-Xbox rows
        /// while the X360 lock applies. It does nothing if the hint label, rule label or list is
        /// null.
        /// </summary>
        private void UpdateSelectionRuleHint_NoThrow()
        {
            try
            {
                if (_lblHint == null || _lblRule == null || _list == null) return;

                // Header (fixed label position/style)
                _lblHint.Text = Strings.HidHideTargetHeaderSelect;
                _lblHint.Location = new Point(12, 10);
                _lblHint.Size = new Size(436, 18);
                _lblHint.AutoEllipsis = false;

                bool isX360 = _outputType.Equals("X360", StringComparison.OrdinalIgnoreCase);
                // The lock applies only to X360 output while an XInput slot answers; it decides
                // both the warning and the rule text.
                bool lock360 = isX360 && _x360HasXboxConnected;

                // Warning (X360 & Xbox 接続中のみ表示)
                _lblXInputPriorityWarning.Visible = lock360;
                _lblXInputPriorityWarning.Text = Strings.HidHideTargetWarningXboxConnected;

                // Rule line (3行目):
                //  - X360 & Xboxあり:「Xbox以外の選択不可(Xbox1つだけ選択)」← 動的情報なのでここはキープ
                //  - それ以外:「最大4つまで」
                if (isX360)
                    _lblRule.Text = lock360 ? Strings.HidHideTargetRuleX360OnlyOne : Strings.HidHideTargetRuleMultiMax4;
                else
                    _lblRule.Text = Strings.HidHideTargetRuleMultiMax4;

                // Layout trace: unlocked, the rule sits at y 34, the buttons at 30, the column
                // header at 58 (34+18+6) and the list at 82 with height 166. Locked, the warning
                // takes 34 and everything below shifts down by 24.
                int y = 34;

                // Warning (3段目)
                if (lock360)
                {
                    _lblXInputPriorityWarning.Location = new Point(12, y);
                    y += 24;
                }

                // Rule line (3段目 or 2段目)
                _lblRule.Location = new Point(12, y);

                // Add/Delete buttons: align to same Y as the Rule line
                int btnTop = Math.Max(0, y - 4);
                if (_btnAdd != null) _btnAdd.Top = btnTop;
                if (_btnDelete != null) _btnDelete.Top = btnTop;

                // Keep rule label's right side away from overlapped buttons
                try
                {
                    if (_btnDelete != null)
                    {
                        // Leaves 18 px (12 margin plus 6 gap) so the rule text ends 6 px left of
                        // Delete. For example, Delete.Left 360 gives width 342; the width never
                        // drops below 60.
                        int reserveLeft = _btnDelete.Left - 12 - 6;
                        int maxW = Math.Max(60, reserveLeft);
                        _lblRule.Size = new Size(maxW, 18);
                    }
                }
                catch { }

                // Header & list below rule (dynamic)
                int rowHeaderY = y + 18 + 6;
                if (_hdrPanel != null) _hdrPanel.Location = new Point(12, rowHeaderY);
                _list.Location = new Point(12, rowHeaderY + 24);
                // The list bottom stays fixed at y 248, so a lower list top shrinks its height.
                _list.Size = new Size(436, 248 - _list.Location.Y);

                // Visual lock for non-Xbox rows in X360 & Xbox mode
                if (lock360)
                {
                    // Non-Xbox rows are dimmed and unchecked under suppression; Xbox rows only get
                    // their text colour reset.
                    bool changed = false;
                    _suppressEvents = true;
                    try
                    {
                        foreach (ListViewItem li in _list.Items)
                        {
                            var item = li?.Tag as Item;
                            if (item == null) continue;
                            bool xb = IsXboxItem(item);
                            if (!xb)
                            {
                                // grey out + disable interaction via checkbox state
                                li.ForeColor = Color.DimGray;
                                li.BackColor = Color.FromArgb(38, 38, 38);
                                if (li.Checked)
                                {
                                    li.Checked = false;
                                    changed = true;
                                }
                            }
                            else
                            {
                                li.ForeColor = Color.Gainsboro;
                            }
                        }
                    }
                    finally { _suppressEvents = false; }

                    // Because the unchecks ran with events suppressed, every non-Xbox row, not
                    // just the changed ones, is reported unchecked through
                    // OnTargetKeyCheckedChanged and then persisted.
                    if (changed)
                    {
                        // ensure only Xbox can be checked afterwards
                        foreach (ListViewItem li in _list.Items)
                        {
                            var item = li?.Tag as Item;
                            if (item == null) continue;
                            if (!IsXboxItem(item))
                            {
                                OnTargetKeyCheckedChanged(item.Key, false);
                            }
                        }
                        PersistSlotEnabledFlagsFromUi();
                    }
                }
                else
                {
                    // restore default row colors
                    _suppressEvents = true;
                    try
                    {
                        foreach (ListViewItem li in _list.Items)
                        {
                            var item = li?.Tag as Item;
                            if (item == null) continue;
                            li.ForeColor = Color.Gainsboro;
                        }
                    }
                    finally { _suppressEvents = false; }
                }
                // Refreshes OK after any unchecks made above.
                UpdateOkButtonState_NoThrow();
            }
            catch { }
        }

        /// <summary>
        /// Sets _x360HasXboxConnected before refreshing the hint, the lock flags and the selection
        /// rules, because all three read it. For non-X360 output the flag is forced false and any
        /// lock is removed.
        /// </summary>
        private void UpdateXInputPriorityWarning_NoThrow()
        {
            try
            {
                if (!_outputType.Equals("X360", StringComparison.OrdinalIgnoreCase))
                {
                    _x360HasXboxConnected = false;
                    UpdateSelectionRuleHint_NoThrow();
                    // also clear any previous lock
                    ApplyXboxLock_NoThrow(false);
                    EnforceSelectionRules_NoThrow();
                    return;
                }

                bool has = false;
                try
                {
                    // Probes XInput slots 0 to 3 and stops at the first that answers; any
                    // answering slot counts. If the probe throws, the value found so far is kept.
                    for (uint i = 0; i < 4; i++)
                    {
                        if (XInputNative.TryGetState(i, out _))
                        {
                            has = true;
                            break;
                        }
                    }
                }
                catch { /* ignore */ }

                _x360HasXboxConnected = has;
                UpdateSelectionRuleHint_NoThrow();
                ApplyXboxLock_NoThrow(has);
                EnforceSelectionRules_NoThrow();
            }
            catch { }
        }

        /// <summary>
        /// Sets the per-item IsXboxDevice and IsLockedByXbox flags that drive how rows are drawn,
        /// then invalidates the list so they are repainted. For non-X360 output only the lock flag
        /// is cleared; IsXboxDevice is left as it was.
        /// </summary>
        private void ApplyXboxLock_NoThrow(bool hasXbox)
        {
            try
            {
                if (!_outputType.Equals("X360", StringComparison.OrdinalIgnoreCase))
                {
                    // If not X360 output, allow multi selection but remove any lock flags.
                    foreach (ListViewItem li in _list.Items)
                    {
                        var it = li?.Tag as Item;
                        if (it == null) continue;
                        it.IsLockedByXbox = false;
                    }
                    _list.Invalidate();
                    return;
                }

                // Update each item: is xbox device + lock state
                foreach (ListViewItem li in _list.Items)
                {
                    var it = li?.Tag as Item;
                    if (it == null) continue;
                    it.IsXboxDevice = IsXboxItem(it);
                    it.IsLockedByXbox = hasXbox && !it.IsXboxDevice;
                }
                _list.Invalidate();
            }
            catch { }
        }

        /// <summary>
        /// While the control has focus, Enter is swallowed and the form's AcceptButton is detached,
        /// so Enter inside it never presses OK. On Leave, OK is restored only if AcceptButton is
        /// still null, so another accept button set in the meantime is kept.
        /// </summary>
        private void WireSuppressAcceptOnEnter(Control c)
        {
            try
            {
                c.KeyDown += (_, e) =>
                {
                    try
                    {
                        if (e.KeyCode == Keys.Enter)
                        {
                            e.SuppressKeyPress = true;
                            e.Handled = true;
                        }
                    }
                    catch { }
                };

                c.Enter += (_, __) =>
                {
                    try { if (AcceptButton == _btnOk) AcceptButton = null; }
                    catch { }
                };

                c.Leave += (_, __) =>
                {
                    try { if (AcceptButton == null) AcceptButton = _btnOk; }
                    catch { }
                };
            }
            catch { }
        }

        /// <summary>
        /// Moves the caret to the start and removes any highlight; a null box is ignored.
        /// </summary>
        private static void ClearShortcutTextSelection(TextBox txt)
        {
            try
            {
                if (txt == null) return;
                txt.SelectionLength = 0;
                txt.SelectionStart = 0;
                txt.DeselectAll();
            }
            catch { }
        }

        /// <summary>
        /// Makes the box display-only: a context menu that cancels its own opening replaces the
        /// default one, and every key press is suppressed, including navigation keys. Handlers are
        /// added on each call, so attach it once per box.
        /// </summary>
        private static void AttachNoSelectShortcutTextBoxBehavior(TextBox txt)
        {
            // Suppress built-in context menu entirely
            try
            {
                var flat = new ContextMenuStrip();
                flat.Opening += (_, e) => e.Cancel = true;
                txt.ContextMenuStrip = flat;
            }
            catch { }

            // Prevent highlight/selection visuals (double/triple click, keyboard selection, programmatic selection-all, etc.)
            txt.MouseUp += (_, __) => ClearShortcutTextSelection(txt);
            txt.GotFocus += (_, __) => ClearShortcutTextSelection(txt);
            txt.Enter += (_, __) => ClearShortcutTextSelection(txt);

            // Absolutely no manual input / editing.
            txt.KeyDown += (_, e) =>
            {
                // Suppress key producing edits.
                e.SuppressKeyPress = true;
                e.Handled = true;
                ClearShortcutTextSelection(txt);
            };
        }

        /// <summary>
        /// Right button: stops any capture, resets the box to the Unset text, and commits it unless
        /// events are suppressed. Left button starts capture; other buttons are ignored.
        /// </summary>
        private void CameraShortcutBox_MouseDown(object sender, MouseEventArgs e)
        {
            try
            {
                // Right-click (including Shift+right-click): clear to Unset.
                if (e.Button == MouseButtons.Right)
                {
                    EndCameraShortcutCapture();
                    _txtCameraShortcut.Text = Strings.SettingsHidHideCameraModeShortcutUnset;
                    _txtCameraShortcut.ForeColor = Color.Gainsboro;
                    ClearShortcutTextSelection(_txtCameraShortcut);
                    if (!_suppressEvents)
                    {
                        // Commit the cleared value.
                        ApplyRightPanelToModel();
                    }
                    return;
                }

                // Left-click enters capture mode.
                if (e.Button != MouseButtons.Left)
                {
                    return;
                }
                BeginCameraShortcutCapture();
            }
            catch { }
        }

        /// <summary>
        /// Returns at once if already capturing, so repeated clicks don't reset a chord in
        /// progress. It clears all chord state and saves the box text and colours for
        /// EndCameraShortcutCapture to restore.
        /// </summary>
        private void BeginCameraShortcutCapture()
        {
            if (_camShortcutCapturing) return;
            _camShortcutCapturing = true;
            _camLastControllerInput = string.Empty;
            _camChordDown.Clear();
            _camControllerDown.Clear();
            _camChordAllSet.Clear();
            _camChordAllOrder.Clear();
            // Baseline for the 350 ms debounce in CamPollTimer_Tick.
            _camChordLastInputUtc = DateTime.UtcNow;

            _camShortcutPrevText = _txtCameraShortcut.Text ?? string.Empty;
            _camShortcutPrevForeColor = _txtCameraShortcut.ForeColor;
            _camShortcutPrevBackColor = _txtCameraShortcut.BackColor;

            // Guide text while capturing.
            try
            {
                // The waiting prompt replaces only an empty or Unset value; an existing shortcut
                // stays visible until new input arrives.
                if (string.IsNullOrWhiteSpace(_txtCameraShortcut.Text) || string.Equals(_txtCameraShortcut.Text, Strings.SettingsHidHideCameraModeShortcutUnset, StringComparison.Ordinal))
                {
                    _txtCameraShortcut.Text = Strings.SettingsHidHideCameraModeShortcutWaiting;
                }
            }
            catch { }
            _txtCameraShortcut.ForeColor = Color.AliceBlue;
            _txtCameraShortcut.BackColor = Color.FromArgb(55, 55, 55);
            ClearShortcutTextSelection(_txtCameraShortcut);
            try
            {
                // While capturing, hover takes priority; we'll restore to the hint text when capture ends.
                _toolTip?.SetToolTip(_txtCameraShortcut, Strings.SettingsHidHideCameraModeShortcutWaiting);
            }
            catch { }

            // Show prompt immediately as a fallback in case the textbox doesn't refresh.
            try { _toolTip?.Show(Strings.SettingsHidHideCameraModeShortcutWaiting, _txtCameraShortcut, 0, _txtCameraShortcut.Height, 1800); } catch { }

            // Hook keyboard/mouse for guidance (no persistent capture until debounce finishes)
            try
            {
                // Hooks are created lazily. Detaching before attaching keeps each handler
                // subscribed once even if a hook object survives between captures.
                if (_camKeyHook == null) _camKeyHook = new GlobalKeyboardHook();
                _camKeyHook.KeyDown -= CamKeyHook_KeyDown;
                _camKeyHook.KeyDown += CamKeyHook_KeyDown;
                _camKeyHook.KeyUp -= CamKeyHook_KeyUp;
                _camKeyHook.KeyUp += CamKeyHook_KeyUp;
            }
            catch { }
            try
            {
                if (_camMouseHook == null) _camMouseHook = new GlobalMouseHook();
                _camMouseHook.ButtonDown -= CamMouseHook_ButtonDown;
                _camMouseHook.ButtonDown += CamMouseHook_ButtonDown;
                _camMouseHook.ButtonUp -= CamMouseHook_ButtonUp;
                _camMouseHook.ButtonUp += CamMouseHook_ButtonUp;
            }
            catch { }
            try
            {
                // The 30 ms timer is created once and reused; EndCameraShortcutCapture stops it
                // but keeps it.
                if (_camPollTimer == null) _camPollTimer = new System.Windows.Forms.Timer { Interval = 30 };
                _camPollTimer.Tick -= CamPollTimer_Tick;
                _camPollTimer.Tick += CamPollTimer_Tick;
                _camPollTimer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Clears the capturing flag first, so hook and timer callbacks still in flight return
        /// early. The previous text comes back only if the box still shows the waiting prompt; a
        /// chord preview already shown stays. Hooks are disposed and nulled, so the next capture
        /// creates new ones.
        /// </summary>
        private void EndCameraShortcutCapture()
        {
            _camShortcutCapturing = false;
            try { _camPollTimer?.Stop(); } catch { }
            try
            {
                // If canceled without committing, restore previous display.
                _txtCameraShortcut.ForeColor = _camShortcutPrevForeColor;
                _txtCameraShortcut.BackColor = _camShortcutPrevBackColor;
                if (string.Equals(_txtCameraShortcut.Text, Strings.SettingsHidHideCameraModeShortcutWaiting, StringComparison.Ordinal))
                {
                    _txtCameraShortcut.Text = _camShortcutPrevText;
                }
                ClearShortcutTextSelection(_txtCameraShortcut);

                // Restore hint tooltip after capture ends
                try { _toolTip?.SetToolTip(_txtCameraShortcut, Strings.SettingsHidHideCameraModeHint); } catch { }
            }
            catch { }

            try
            {
                if (_camKeyHook != null)
                {
                    _camKeyHook.KeyDown -= CamKeyHook_KeyDown;
                    _camKeyHook.KeyUp -= CamKeyHook_KeyUp;
                    _camKeyHook.Dispose();
                }
            }
            catch { }
            _camKeyHook = null;

            try
            {
                if (_camMouseHook != null)
                {
                    _camMouseHook.ButtonDown -= CamMouseHook_ButtonDown;
                    _camMouseHook.ButtonUp -= CamMouseHook_ButtonUp;
                    _camMouseHook.Dispose();
                }
            }
            catch { }
            _camMouseHook = null;
        }

        private void CamKeyHook_KeyDown(object sender, GlobalKeyEventArgs e)
        {
            if (!_camShortcutCapturing) return;
            // Keeps only the low 16 bits of the Keys value, dropping the modifier flags, so e.g.
            // Shift+A arrives as the plain key A.
            var vk = (Keys)(((int)e.KeyCode) & 0xFFFF);
            if (vk == Keys.None) return;
            AddCameraChordToken(vk.ToString());
        }

        private void CamKeyHook_KeyUp(object sender, GlobalKeyEventArgs e)
        {
            if (!_camShortcutCapturing) return;
            var vk = (Keys)(((int)e.KeyCode) & 0xFFFF);
            if (vk == Keys.None) return;
            RemoveCameraChordToken(vk.ToString());
        }

        private void CamMouseHook_ButtonDown(object sender, GlobalMouseEventArgs e)
        {
            if (!_camShortcutCapturing) return;
            // Left and right buttons start and clear capture on the box itself, so they are never
            // chord members.
            if (e.ButtonKey == Keys.LButton || e.ButtonKey == Keys.RButton) return;
            AddCameraChordToken(e.ButtonKey.ToString());
        }

        private void CamMouseHook_ButtonUp(object sender, GlobalMouseEventArgs e)
        {
            if (!_camShortcutCapturing) return;
            // Don't suppress Left/Right mouse; only track other buttons as chord members.
            if (e.ButtonKey == Keys.LButton || e.ButtonKey == Keys.RButton) return;
            RemoveCameraChordToken(e.ButtonKey.ToString());
        }

        /// <summary>
        /// With a snapshot delegate, the currently pressed set is compared with _camControllerDown
        /// to add and release tokens; that path returns early, so finishing happens in
        /// RemoveCameraChordToken. Without it, the last-input string is used, and finishing relies
        /// on the 350 ms debounce below.
        /// </summary>
        private void CamPollTimer_Tick(object sender, EventArgs e)
        {
            if (!_camShortcutCapturing) return;
            try
            {
                // Preferred: snapshot of currently pressed keys.
                if (_getPressedControllerSnapshot != null)
                {
                    IReadOnlyList<string> snap = null;
                    try { snap = _getPressedControllerSnapshot(); } catch { snap = null; }

                    // Snapshot names are trimmed and matched case-insensitively; empty names and
                    // left or right mouse buttons are dropped.
                    var now = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    if (snap != null)
                    {
                        foreach (var s in snap)
                        {
                            var t = (s ?? string.Empty).Trim();
                            if (t.Length == 0) continue;
                            if (t.Equals("LButton", StringComparison.OrdinalIgnoreCase) || t.Equals("RButton", StringComparison.OrdinalIgnoreCase)) continue;
                            now.Add(t);
                        }
                    }

                    // add newly pressed
                    foreach (var t in now)
                    {
                        if (_camControllerDown.Add(t))
                        {
                            AddCameraChordToken(t);
                        }
                    }

                    // remove released
                    if (_camControllerDown.Count > 0)
                    {
                        // Copies the released names with ToList before removing them, so
                        // _camControllerDown is not changed while it is being enumerated.
                        var removed = _camControllerDown.Where(x => !now.Contains(x)).ToList();
                        foreach (var t in removed)
                        {
                            _camControllerDown.Remove(t);
                            RemoveCameraChordToken(t);
                        }
                    }
                    return;
                }

                // Fallback: callback returns last input (not a chord).
                var cur = _getLastInput?.Invoke();
                if (!string.IsNullOrWhiteSpace(cur))
                {
                    cur = cur.Trim();
                    // Only a change in the reported string counts, so the same input twice in a
                    // row is seen once; _camLastControllerInput is cleared on each new capture.
                    if (!cur.Equals(_camLastControllerInput, StringComparison.OrdinalIgnoreCase))
                    {
                        _camLastControllerInput = cur;
                        if (!cur.Equals("LButton", StringComparison.OrdinalIgnoreCase) && !cur.Equals("RButton", StringComparison.OrdinalIgnoreCase))
                        {
                            AddCameraChordToken(cur);
                            // The fallback never reports a release, so the token is not kept as held.
                            _camChordDown.Remove(cur);
                        }
                    }
                }

                // Debounce finalize when no key/button is currently down and we have at least one token.
                if (_camChordAllOrder.Count > 0)
                {
                    // Example: the last token arrives at 0 ms; the first 30 ms tick after 350 ms
                    // with nothing held, around 360 to 390 ms, commits the chord.
                    var since = (DateTime.UtcNow - _camChordLastInputUtc).TotalMilliseconds;
                    if (since > 350 && _camChordDown.Count == 0)
                    {
                        FinalizeCameraShortcutChord();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds the token to the held set and, the first time it is seen, to the ordered list, so
        /// pressing Ctrl twice still lists it once. It also refreshes the debounce timestamp and
        /// the preview.
        /// </summary>
        private void AddCameraChordToken(string raw)
        {
            var t = (raw ?? string.Empty).Trim();
            if (t.Length == 0) return;
            if (t.Equals("LButton", StringComparison.OrdinalIgnoreCase) || t.Equals("RButton", StringComparison.OrdinalIgnoreCase)) return;

            _camChordLastInputUtc = DateTime.UtcNow;
            _camChordDown.Add(t);
            if (_camChordAllSet.Add(t)) _camChordAllOrder.Add(t);

            UpdateCameraShortcutPreview();
        }

        /// <summary>
        /// Release refreshes the timestamp even for a token that was never added. Once nothing is
        /// held and at least one token was seen, the chord is committed right away.
        /// </summary>
        private void RemoveCameraChordToken(string raw)
        {
            var t = (raw ?? string.Empty).Trim();
            if (t.Length == 0) return;
            _camChordLastInputUtc = DateTime.UtcNow;
            // Keep the full chord; just mark not-down.
            _camChordDown.Remove(t);
            UpdateCameraShortcutPreview();

            // Finalize once everything is released.
            if (_camChordDown.Count == 0 && _camChordAllOrder.Count > 0)
            {
                FinalizeCameraShortcutChord();
            }
        }

        /// <summary>
        /// The preview shows tokens in first-press order; pressing B then A shows "B+A", while
        /// storage sorts it to "A+B".
        /// </summary>
        private void UpdateCameraShortcutPreview()
        {
            try
            {
                if (!_camShortcutCapturing) return;
                if (_camChordAllOrder.Count == 0) return;
                _txtCameraShortcut.Text = string.Join("+", _camChordAllOrder);
            }
            catch { }
        }

        /// <summary>
        /// Trims, drops empty names and left or right mouse buttons, removes case-insensitive
        /// duplicates keeping the first spelling, then sorts case-insensitively. Example: ["Shift",
        /// "a", "A", "LButton"] gives "a+Shift"; with nothing left the result is the empty string.
        /// </summary>
        private static string NormalizeChordForStorage(IEnumerable<string> parts)
        {
            var arr = parts
                .Select(x => (x ?? string.Empty).Trim())
                .Where(x => x.Length > 0)
                .Where(x => !x.Equals("LButton", StringComparison.OrdinalIgnoreCase) && !x.Equals("RButton", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            arr.Sort(StringComparer.OrdinalIgnoreCase);
            return arr.Count == 0 ? string.Empty : string.Join("+", arr);
        }

        /// <summary>
        /// A chord that normalizes to nothing just ends capture and restores the previous display;
        /// an exception also ends capture so the hooks are released.
        /// </summary>
        private void FinalizeCameraShortcutChord()
        {
            try
            {
                var normalized = NormalizeChordForStorage(_camChordAllOrder);
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    EndCameraShortcutCapture();
                    return;
                }
                SetCameraShortcutValue(normalized);
            }
            catch
            {
                try { EndCameraShortcutCapture(); } catch { }
            }
        }

        /// <summary>
        /// EndCameraShortcutCapture runs first because it restores the saved colours and text; the
        /// committed colour and value are written afterwards so they are not overwritten. Blank
        /// input is stored as the Unset text, and the model is updated only when events are not
        /// suppressed.
        /// </summary>
        private void SetCameraShortcutValue(string raw)
        {
            try
            {
                // End capture first (this restores colors & stops hooks)
                EndCameraShortcutCapture();

                // Commit final value
                _txtCameraShortcut.ForeColor = Color.Gainsboro;
                _txtCameraShortcut.Text = string.IsNullOrWhiteSpace(raw) ? Strings.SettingsHidHideCameraModeShortcutUnset : raw;

                if (!_suppressEvents)
                {
                    ApplyRightPanelToModel();
                }
            }
            catch { }
        }
    }
}
