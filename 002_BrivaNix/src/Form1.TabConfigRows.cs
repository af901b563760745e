/*
 * Keeps per-mode button configurations for each tab, and compares the live configurations with
 * baseline copies so changed rows get a red border. Tab 0 maps to the top array, tab 1 to the side
 * array, and tabs 2 and up to a per-mode list of twelve-entry arrays, capped at eight extra tabs.
 * The mode used for lookups is `editingMode`, and built row controls are read from each
 * `TabPage.Tag`. After startup, hidden tab pages are built one per call, so the first switch to a
 * tab does not pay the whole cost. The rest of the code opens, closes and resets the HUD window
 * using cached snapshots, prompts before closing the form and then releases hooks and held
 * outputs, and wires up the header logo's click, double-click and menu.
 */
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using static System.Collections.Specialized.BitVector32;
using BrivaNix.AppSettings;

namespace BrivaNix;
public partial class Form1
{
    /// <summary>
    /// Each call handles one tab and advances `_startupTabWarmupIndex` by one, so repeated calls
    /// build the tabs in order. The warmup stops itself through `StopStartupTabWarmup` when the
    /// index runs past the last tab, when the form is being disposed, or when a step throws.
    /// </summary>
    private void WarmOneTabAfterStartup()
    {
        try
        {
            if (IsDisposed || Disposing || tabMain == null)
            {
                StopStartupTabWarmup();
                return;
            }

            // A negative index, which is the value `StopStartupTabWarmup` leaves behind, restarts
            // the sequence from the first tab.
            if (_startupTabWarmupIndex < 0)
                _startupTabWarmupIndex = 0;

            if (_startupTabWarmupIndex >= tabMain.TabPages.Count)
            {
                StopStartupTabWarmup();
                return;
            }

            // The post-increment consumes this tab even if it is skipped below. For example, an
            // index of 2 handles tab 2 and leaves 3 for the next call.
            int tabIndex = _startupTabWarmupIndex++;
            int selectedIndex = tabMain.SelectedIndex;
            // With only one tab there is nothing else to build, so the selected tab is warmed as
            // well.
            if (tabIndex == selectedIndex && tabMain.TabPages.Count > 1)
            {
                // The selected tab is visible; leave its lifecycle alone. The next
                // hidden tab will be built on the following short idle tick.
                return;
            }

            var page = tabMain.TabPages[tabIndex];
            EnsureTabPageUiBuilt(page);
            PrecreateControlHandlesRecursive(page);

            // `Tag` holds the `ButtonRow` array only after the page UI exists. The loop is capped
            // at 12 because each tab has twelve configuration rows.
            if (page.Tag is ButtonRow[] rows)
            {
                // Create the exact border state for this tab while it is hidden.
                page.SuspendLayout();
                try
                {
                    int maxRows = Math.Min(12, rows.Length);
                    for (int i = 0; i < maxRows; i++)
                    {
                        if (rows[i] == null) continue;
                        UpdateRowBorderColor(tabIndex, i);
                    }
                }
                finally
                {
                    // Passing false resumes layout without forcing an immediate layout pass on a
                    // page that is not visible.
                    page.ResumeLayout(false);
                }
            }

            try
            {
                // The returned rectangle is discarded; the call only touches the tab header
                // geometry. Any exception from it is swallowed so one tab cannot end the warmup.
                tabMain.GetTabRect(tabIndex);
            }
            catch
            {
            }
        }
        catch
        {
            // Any other failure ends the warmup instead of retrying on the next call.
            StopStartupTabWarmup();
        }
    }

    /// <summary>
    /// Stops and disposes the warmup timer and resets the index to -1. A second call finds the
    /// timer null and only resets the index.
    /// </summary>
    private void StopStartupTabWarmup()
    {
        try
        {
            if (_startupTabWarmupTimer != null)
            {
                _startupTabWarmupTimer.Stop();
                _startupTabWarmupTimer.Dispose();
                _startupTabWarmupTimer = null;
            }
        }
        catch
        {
        }

        _startupTabWarmupIndex = -1;
    }

    /// <summary>
    /// Each slot gets its own new `ButtonConfig`, so arrays created here never share row objects
    /// with other tabs.
    /// </summary>
    private static ButtonConfig[] CreateEmptyTabConfigArray()
    {
        var arr = new ButtonConfig[12];
        for (int i = 0; i < 12; i++)
            arr[i] = new ButtonConfig();
        return arr;
    }

    /// <summary>
    /// Returns the live list, not a copy, so callers that add or remove entries change the stored
    /// configuration. Any mode other than Hyper, Ultra or Ultimate uses the Normal list.
    /// </summary>
    private List<ButtonConfig[]> GetExtraTabList(UiMode mode)
    {
        return mode switch
        {
            UiMode.Hyper => hyperExtraTabs,
            UiMode.Ultra => ultraExtraTabs,
            UiMode.Ultimate => ultimateExtraTabs,
            _ => normalExtraTabs,
        };
    }

    /// <summary>
    /// Returns the baseline counterparts of the extra tabs, which `IsRowChanged` compares the live
    /// arrays against.
    /// </summary>
    private List<ButtonConfig[]> GetBaselineExtraTabList(UiMode mode)
    {
        return mode switch
        {
            UiMode.Hyper => baselineHyperExtraTabs,
            UiMode.Ultra => baselineUltraExtraTabs,
            UiMode.Ultimate => baselineUltimateExtraTabs,
            _ => baselineNormalExtraTabs,
        };
    }



    // モードに応じた上ボタン配列を取得
    private ButtonConfig[] GetTopConfigArray(UiMode mode)
    {
        return mode switch
        {
            UiMode.Hyper => hyperTopConfig,
            UiMode.Ultra => ultraTopConfig,
            UiMode.Ultimate => ultimateTopConfig,
            _ => normalTopConfig,
        };
    }

    // サイド配列
    private ButtonConfig[] GetSideConfigArray(UiMode mode)
    {
        return mode switch
        {
            UiMode.Hyper => hyperSideConfig,
            UiMode.Ultra => ultraSideConfig,
            UiMode.Ultimate => ultimateSideConfig,
            _ => normalSideConfig,
        };
    }

    // ベースライン用
    private ButtonConfig[] GetBaselineTopConfigArray(UiMode mode)
    {
        return mode switch
        {
            UiMode.Hyper => baselineHyperTop,
            UiMode.Ultra => baselineUltraTop,
            UiMode.Ultimate => baselineUltimateTop,
            _ => baselineNormalTop,
        };
    }

    private ButtonConfig[] GetBaselineSideConfigArray(UiMode mode)
    {
        return mode switch
        {
            UiMode.Hyper => baselineHyperSide,
            UiMode.Ultra => baselineUltraSide,
            UiMode.Ultimate => baselineUltimateSide,
            _ => baselineNormalSide,
        };
    }


    // タブインデックスから、現在モードの行配列を取得
    private ButtonConfig[] GetTabConfigArray(UiMode mode, int tabIndex)
    {
        // Tab 0 is the top array, tab 1 the side array, and later tabs index the extra list at
        // `tabIndex - 2`. For example, tab 4 reads extra entry 2.
        if (tabIndex == 0)
            return GetTopConfigArray(mode);
        if (tabIndex == 1)
            return GetSideConfigArray(mode);

        int extraIndex = tabIndex - 2;
        var list = GetExtraTabList(mode);

        // The live list grows on demand up to eight entries, which makes ten tabs in total. Asking
        // for tab 4 on an empty list appends three empty arrays first.
        while (list.Count <= extraIndex && list.Count < 8)
            list.Add(CreateEmptyTabConfigArray());

        // A negative or out-of-range index gets a fresh detached array. Edits to that array are
        // not kept in any list.
        if (extraIndex < 0 || extraIndex >= list.Count)
            return CreateEmptyTabConfigArray();

        return list[extraIndex];
    }

    /// <summary>
    /// True maps to Hyper and false to Normal, so Ultra and Ultimate cannot be reached through this
    /// overload.
    /// </summary>
    private ButtonConfig[] GetTabConfigArray(bool forHyper, int tabIndex)
    {
        return GetTabConfigArray(forHyper ? UiMode.Hyper : UiMode.Normal, tabIndex);
    }

    // ▼ 現在タブの全行にターボ速度を一括適用する
    private void ApplyTurboBulkToCurrentTab()
    {
        if (tabMain == null)
            return;

        int tabIndex = tabMain.SelectedIndex;
        if (tabIndex < 0)
            return;

        // Builds every tab's row controls first, so the selected tab's rows exist before they are
        // read.
        EnsureAllTabPagesUiBuilt();

        // Falls back to 5 when the control is missing or reading it fails. Otherwise the value is
        // clamped to 1–16, so 20 becomes 16 and 0 becomes 1.
        int turboBulkValue = 5;
        try
        {
            if (numTurboBulkCurrentTab != null)
                turboBulkValue = (int)Math.Max(1, Math.Min(16, numTurboBulkCurrentTab.Value));
        }
        catch { turboBulkValue = 5; }

        var rows = GetRowsForTabIndex(tabIndex);
        if (rows == null || rows.Length == 0)
            return;

        // The configuration array follows `editingMode`, not whatever mode the screen last
        // displayed.
        var configArray = GetTabConfigArray(editingMode, tabIndex);

        bool oldLoading = isLoadingConfig;
        // The previous flag value is restored in `finally` rather than set to false, so a caller
        // that was already loading keeps that state.
        isLoadingConfig = true;

        try
        {
            // The loop is bounded by both arrays. A row without turbo controls is skipped
            // entirely, and its configuration entry keeps its old speed.
            for (int i = 0; i < rows.Length && i < configArray.Length; i++)
            {
                var controls = rows[i]?.Lower;
                if (controls?.chkTurbo == null || controls.numTurbo == null)
                    continue;

                // Minimum and Maximum are set before `Value`, because assigning a `Value` outside
                // a narrower existing range would throw.
                controls.numTurbo.Minimum = 1;
                controls.numTurbo.Maximum = 16;
                controls.numTurbo.Value = Math.Max(
                    controls.numTurbo.Minimum,
                    Math.Min(
                        controls.numTurbo.Maximum,
                        turboBulkValue));

                if (configArray[i]?.Lower != null)
                    configArray[i].Lower.TurboSpeed = turboBulkValue;
            }
        }
        finally
        {
            isLoadingConfig = oldLoading;
        }

        // Saving, marking the form dirty and refreshing borders come after both the controls and
        // the configs hold the new speed, so change detection sees the updated values.
        SaveRowsArray(rows, configArray);

        MarkDirty();
        UpdateCurrentTabBorderColors();
    }


    // タブインデックスから、現在モードのベースライン行配列を取得
    private ButtonConfig[] GetBaselineTabConfigArray(UiMode mode, int tabIndex)
    {
        if (tabIndex == 0)
            return GetBaselineTopConfigArray(mode);
        if (tabIndex == 1)
            return GetBaselineSideConfigArray(mode);

        int extraIndex = tabIndex - 2;
        var list = GetBaselineExtraTabList(mode);

        while (list.Count <= extraIndex && list.Count < 8)
            list.Add(CreateEmptyTabConfigArray());

        if (extraIndex < 0 || extraIndex >= list.Count)
            return CreateEmptyTabConfigArray();

        return list[extraIndex];
    }

    private ButtonConfig[] GetBaselineTabConfigArray(bool forHyper, int tabIndex)
    {
        return GetBaselineTabConfigArray(forHyper ? UiMode.Hyper : UiMode.Normal, tabIndex);
    }


    private void EnsureTabConfigCountForMode(UiMode mode, int tabCount)
    {
        // The tab count is clamped to 2–10 and the two fixed tabs are subtracted. For example, 1
        // becomes 2 with 0 extras, and 12 becomes 10 with 8 extras.
        tabCount = Math.Min(Math.Max(2, tabCount), 10);
        int extraCount = tabCount - 2;

        var list = GetExtraTabList(mode);
        var baselineList = GetBaselineExtraTabList(mode);

        // The live list and the baseline list are grown and trimmed to the same length, so an
        // index means the same tab in both.
        while (list.Count < extraCount)
            list.Add(CreateEmptyTabConfigArray());

        while (baselineList.Count < extraCount)
            baselineList.Add(CreateEmptyTabConfigArray());

        // Trimming discards the configurations of the removed tabs from both lists.
        if (list.Count > extraCount)
            list.RemoveRange(extraCount, list.Count - extraCount);

        if (baselineList.Count > extraCount)
            baselineList.RemoveRange(extraCount, baselineList.Count - extraCount);
    }

    private void EnsureTabConfigCountForMode(bool forHyper, int tabCount)
    {
        EnsureTabConfigCountForMode(forHyper ? UiMode.Hyper : UiMode.Normal, tabCount);
    }

    /// <summary>
    /// Only pages whose UI is already built are affected; pages without a `ButtonRow[]` tag are
    /// skipped and are not built here.
    /// </summary>
    private void UpdateAllRowTextColors(Color textColor)
    {
        if (!uiInitialized)
            return;

        if (tabMain == null)
            return;

        foreach (TabPage page in tabMain.TabPages)
        {
            if (page.Tag is not ButtonRow[] rows)
                continue;

            foreach (var row in rows)
            {
                if (row?.Group != null)
                    row.Group.ForeColor = textColor;
            }
        }
    }


    /// <summary>
    /// Single-page version of the text colour update. It ignores disposed pages and pages whose
    /// rows are not built yet.
    /// </summary>
    private void UpdateTabRowTextColors(TabPage page, Color textColor)
    {
        if (!uiInitialized)
            return;

        if (page == null || page.IsDisposed)
            return;

        if (page.Tag is not ButtonRow[] rows)
            return;

        foreach (var row in rows)
        {
            if (row?.Group != null)
                row.Group.ForeColor = textColor;
        }
    }


    /// <summary>
    /// Every page is built before comparing, so every existing row of every tab gets its border
    /// set.
    /// </summary>
    private void UpdateAllRowBorderColors()
    {
        if (!uiInitialized)
            return;

        // 全タブの ButtonRow[12] を全部 UI 化してから比較する
        EnsureAllTabPagesUiBuilt();

        if (tabMain == null)
            return;

        for (int tabIndex = 0; tabIndex < tabMain.TabPages.Count; tabIndex++)
        {
            var rows = GetRowsForTabIndex(tabIndex);
            if (rows == null)
                continue;

            // Rows are indexed 0–11, matching the twelve configurations per tab.
            for (int i = 0; i < 12; i++)
            {
                if (rows[i] == null)
                    continue;

                UpdateRowBorderColor(tabIndex, i);
            }
        }
    }

    /// <summary>
    /// Refreshes only the selected tab, building just that page if needed.
    /// </summary>
    private void UpdateCurrentTabBorderColors()
    {
        if (!uiInitialized)
            return;

        if (tabMain == null)
            return;

        int tabIndex = tabMain.SelectedIndex;
        if (tabIndex < 0 || tabIndex >= tabMain.TabPages.Count)
            return;

        var page = tabMain.TabPages[tabIndex];
        EnsureTabPageUiBuilt(page);

        var rows = page.Tag as ButtonRow[];
        if (rows == null)
            return;

        // Visibility/BorderColor updates can otherwise trigger a GroupBox layout
        // and Rich label resize pass for every row. This applies all row borders
        // together when the user moves between tabs.
        page.SuspendLayout();
        try
        {
            for (int i = 0; i < 12; i++)
            {
                if (rows[i] == null)
                    continue;

                UpdateRowBorderColor(tabIndex, i);
            }
        }
        finally
        {
            // The parameterless `ResumeLayout` performs one layout pass after all borders are set,
            // instead of one pass per row.
            page.ResumeLayout();
        }
    }

    /// <summary>
    /// Coalesces requests: while a queued update is pending, further calls do nothing. Before the
    /// window handle exists, the update runs synchronously, because `BeginInvoke` requires a
    /// handle.
    /// </summary>
    private void ScheduleCurrentTabBorderUpdate()
    {
        if (!uiInitialized)
            return;

        if (_pendingTabBorderUpdate)
            return;

        if (!IsHandleCreated)
        {
            UpdateCurrentTabBorderColors();
            return;
        }

        _pendingTabBorderUpdate = true;
        BeginInvoke(new Action(() =>
        {
            // The flag is cleared before the update runs, so a request made during the update
            // queues another pass.
            _pendingTabBorderUpdate = false;
            UpdateCurrentTabBorderColors();
        }));
    }

    /// <summary>
    /// A changed row gets a red border and an unchanged row gets the accent colour. Only
    /// `HighlightGroupBox` groups are coloured, and they are repainted only when the colour
    /// actually differs.
    /// </summary>
    private void UpdateRowBorderColor(int tabIndex, int index)
    {
        var rows = GetRowsForTabIndex(tabIndex);
        if (rows == null)
            return;

        var row = rows[index];
        if (row == null || row.Group == null)
            return;

        bool isChanged = IsRowChanged(tabIndex, index);

        var baseColor = GetUiAccentColor();
        var color = isChanged ? Color.Red : baseColor;

        if (row.Group is HighlightGroupBox hg)
        {
            if (hg.BorderColor != color)
            {
                hg.BorderColor = color;
                hg.Invalidate();
            }
        }
    }

    /// <summary>
    /// Both arrays come from `editingMode`. An index outside 0–11 counts as unchanged. Reading
    /// through `GetTabConfigArray` can append empty extra-tab arrays as a side effect.
    /// </summary>
    private bool IsRowChanged(int tabIndex, int index)
    {
        var current = GetTabConfigArray(editingMode, tabIndex);
        var baseline = GetBaselineTabConfigArray(editingMode, tabIndex);

        if (index < 0 || index >= 12)
            return false;

        return !AreButtonConfigsEqual(current[index], baseline[index]);
    }

    /// <summary>
    /// Two null configs count as equal; exactly one null counts as changed. Otherwise the upper and
    /// lower mappings are compared.
    /// </summary>
    private bool AreButtonConfigsEqual(ButtonConfig a, ButtonConfig b)
    {
        if (a == null && b == null) return true;
        if (a == null || b == null) return false;

        return AreMappingsEqual(a.Upper, b.Upper)
            && AreMappingsEqual(a.Lower, b.Lower);
    }

    /// <summary>
    /// Compares eleven properties one by one. A property that is not in this list does not mark a
    /// row as changed.
    /// </summary>
    private bool AreMappingsEqual(MappingSetting? a, MappingSetting? b)
    {
        if (a == null && b == null) return true;
        if (a == null || b == null) return false;

        return a.Mode == b.Mode
            && a.KeyText == b.KeyText
            && a.SpecialIndex == b.SpecialIndex
            && a.OtherIndex == b.OtherIndex
            && a.UseModifier == b.UseModifier
            && a.Shift == b.Shift
            && a.Ctrl == b.Ctrl
            && a.Alt == b.Alt
            && a.Win == b.Win
            && a.Turbo == b.Turbo
            && a.TurboSpeed == b.TurboSpeed;
    }


    // メイン画面の CheckBox から HUD 設定を反映/解除
    private void SetHsHudCheckedWithoutDirty(bool isChecked)
    {
        // Does nothing without the checkbox. When the state already matches, it only refreshes the
        // save button.
        if (chkHsHud == null)
            return;

        if (chkHsHud.Checked == isChecked)
        {
            try { RefreshMainSaveButtonState(); } catch { }
            return;
        }

        // The suppress flag is raised only around the `Checked` assignment, so code that runs
        // synchronously from it can see the flag. `finally` lowers it even if that code throws.
        _suppressHsHudDirty = true;
        try
        {
            chkHsHud.Checked = isChecked;
        }
        finally
        {
            _suppressHsHudDirty = false;
        }

        try { RefreshMainSaveButtonState(); } catch { }
    }

    private void UpdateHudOptionsFromUi()
    {
        if (!uiInitialized) return;
        if (chkHsHud == null)
            return;

        // On uncheck, the HUD's current position is cached before closing. If there was no valid
        // cache before this toggle session and the HUD was not moved since it opened, the original
        // cache is restored, so a show-then-hide leaves no cached position.
        if (!chkHsHud.Checked)
        {
            if (hudForm != null && !hudForm.IsDisposed)
            {
                // チェック解除時は閉じる直前に現在位置を記憶する。
                CaptureHudCacheFromForm();
                if (_hudToggleSessionActive)
                {
                    var closedSnapshot = CaptureHudCacheSnapshot();
                    if (!_hudToggleSessionOriginalSnapshot.Valid &&
                        AreHudCacheSnapshotsEqual(closedSnapshot, _hudToggleSessionOpenedSnapshot))
                    {
                        RestoreHudCacheSnapshot(_hudToggleSessionOriginalSnapshot);
                    }
                    _hudToggleSessionActive = false;
                }
                hudForm.Close();
            }
            else
            {
                _hudToggleSessionActive = false;
            }

            hudForm = null;
            return;
        }

        // On check with no open HUD, the pre-open cache is recorded first. The form is then placed
        // from the cache, or centred on the anchor and kept on screen, and the opened state is
        // snapshotted to start a toggle session.
        if (hudForm == null || hudForm.IsDisposed)
        {
            _hudToggleSessionOriginalSnapshot = CaptureHudCacheSnapshot();
            hudForm = new HyperHudForm
            {
                StartPosition = FormStartPosition.Manual,
                MainOwnerForm = this
            };

            if (hudCacheValid)
            {
                // 前回の HUD 位置/サイズを優先
                ApplyHudCacheToForm(hudForm);
            }
            else
            {
                // 初めて HUD を出すときは「メイン画面の中央寄り」に初期表示する。
                var anchor = GetHudAnchorRectScreen();
                var defaultBounds = CenterRectInAnchor(hudForm.Size, anchor);
                hudForm.Bounds = EnsureHudBoundsOnScreen(defaultBounds);
            }

            hudForm.Show();
            CaptureHudCacheFromForm();
            _hudToggleSessionOpenedSnapshot = CaptureHudCacheSnapshot();
            _hudToggleSessionActive = true;
        }
        // Options are reapplied on every call, including when the HUD was already open. A missing
        // checkbox counts as unchecked.
        bool transparent = chkHsTransparent?.Checked ?? false;
        bool showText = chkHsText?.Checked ?? false;
        bool lockPos = chkHsRock?.Checked ?? false;

        hudForm.SetModes(transparent, showText);
        hudForm.SetLocked(lockPos);
        hudForm.SetTriggerState(
            hyperTriggerKey, hyperPressed,
            ultraTriggerKey, ultraPressed);
    }

    /// <summary>
    /// Pushes the current Hyper and Ultra keys and their pressed state to the HUD. Does nothing
    /// when no HUD is open.
    /// </summary>
    private void UpdateHudTriggerState()
    {
        if (hudForm == null || hudForm.IsDisposed)
            return;

        hudForm.SetTriggerState(
            hyperTriggerKey, hyperPressed,
            ultraTriggerKey, ultraPressed);
    }


    // Legacy compatibility: existing keyboard code still calls UpdateHudHyperState().
    // It now forwards to the generalized Hyper/Ultra state updater.
    private void UpdateHudHyperState()
    {
        UpdateHudTriggerState();
    }


    // HUD 位置/サイズリセットボタン
    private void BtnHudReset_Click(object sender, EventArgs e)
    {
        // These three values are taken before anything changes, so a No answer can put the
        // checkbox, the window and the cache back as they were.
        bool hudCurrentlyChecked = chkHsHud?.Checked ?? false;
        bool hudFormOpenNow = hudForm != null && !hudForm.IsDisposed;
        var cacheBeforeMessage = CaptureHudCacheSnapshot();

        // OFF でも「リセットしたら出る位置・サイズ」は保存されるよう、
        // 確認前に HUD を作って標準値を反映しておく。
        // 確認で OFF に戻した場合は、HUD を閉じ、元の色・状態・キャッシュを戻す。
        if (hudForm == null || hudForm.IsDisposed)
        {
            hudForm = new HyperHudForm
            {
                StartPosition = FormStartPosition.Manual,
                MainOwnerForm = this
            };

            var anchor = GetHudAnchorRectScreen();
            var defaultBounds = CenterRectInAnchor(hudForm.Size, anchor);
            hudForm.Bounds = EnsureHudBoundsOnScreen(defaultBounds);
            hudForm.Show();
        }

        // Do not mark the whole layout changed merely by checking/refreshing HUD state.
        SetHsHudCheckedWithoutDirty(true);

        // `hudForm` is checked again because setting the checkbox above can run other code that
        // touches it.
        if (hudForm == null || hudForm.IsDisposed)
            return;

        // Nine visual settings are saved here so they can be restored if the user declines the
        // reset.
        var boundsBeforeReset = hudForm.Bounds;
        var idleColorBeforeReset = hudForm.IdleColor;
        var activeColorBeforeReset = hudForm.ActiveColor;
        var textColorBeforeReset = hudForm.TextColor;
        int idleOpacityBeforeReset = hudForm.IdleOpacityPercent;
        int activeOpacityBeforeReset = hudForm.ActiveOpacityPercent;
        bool transparentBeforeReset = hudForm.TransparentMode;
        bool showTextBeforeReset = hudForm.ShowText;
        bool lockedBeforeReset = hudForm.Locked;

        // 標準値にだけ置き換え、現在位置は維持して保存対象を作る。
        hudForm.ResetToDefaults();
        hudForm.SetModes(false, true);
        hudForm.SetLocked(false);
        hudForm.SetTriggerState(
            hyperTriggerKey, hyperPressed,
            ultraTriggerKey, ultraPressed);
        // Keeps the current location but takes the default size from the reset form.
        hudForm.Bounds = new Rectangle(boundsBeforeReset.Location, hudForm.Size);

        // On Yes, the checkboxes are set to their defaults and applied. The HUD is then re-centred
        // at the default size, its cache is updated, and the form is marked dirty because this is
        // a real change.
        if (MessageBox.Show(
            Strings.HudResetConfirmMessage,
            Strings.HudResetConfirmTitle,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question) == DialogResult.Yes)
        {
            // 「文字表示: ON」「基本半透明: OFF」「固定: OFF」に戻す。
            chkHsTransparent.Checked = false;
            chkHsText.Checked = true;
            chkHsRock.Checked = false;

            UpdateHudOptionsFromUi();

            // HUD が開いていれば、サイズを標準サイズにした状態で中央寄りへ置き、メインキャッシュも更新
            if (hudForm != null && !hudForm.IsDisposed)
            {
                var anchor = GetHudAnchorRectScreen();
                var defaultBounds = CenterRectInAnchor(hudForm.Size, anchor);
                hudForm.Bounds = EnsureHudBoundsOnScreen(defaultBounds);
                CaptureHudCacheFromForm();
            }

            MarkDirty();
        }
        else
        {
            // On No, visual state is restored only if the HUD was open before the click. A HUD
            // created just for this preview is closed below instead.
            if (hudFormOpenNow && hudForm != null && !hudForm.IsDisposed)
            {
                hudForm.IdleColor = idleColorBeforeReset;
                hudForm.ActiveColor = activeColorBeforeReset;
                hudForm.TextColor = textColorBeforeReset;
                hudForm.IdleOpacityPercent = idleOpacityBeforeReset;
                hudForm.ActiveOpacityPercent = activeOpacityBeforeReset;
                hudForm.Bounds = boundsBeforeReset;
                hudForm.SetModes(transparentBeforeReset, showTextBeforeReset);
                hudForm.SetLocked(lockedBeforeReset);
                hudForm.SetTriggerState(
                    hyperTriggerKey, hyperPressed,
                    ultraTriggerKey, ultraPressed);
            }

            if (chkHsHud != null && chkHsHud.Checked != hudCurrentlyChecked)
                SetHsHudCheckedWithoutDirty(hudCurrentlyChecked);

            // The HUD is closed when it was not open before or the checkbox was off. For example:
            // HUD off, window created for the preview, No answered, window closed and set to null.
            if (!hudFormOpenNow || !hudCurrentlyChecked)
            {
                if (hudForm != null && !hudForm.IsDisposed)
                {
                    try { hudForm.Close(); } catch { }
                }

                hudForm = null;
            }

            // Restoring the cache last overrides any cache updates made while the preview was on
            // screen.
            RestoreHudCacheSnapshot(cacheBeforeMessage);

            try { RefreshMainSaveButtonState(); } catch { }
        }
    }

    private void Form1_FormClosing(object? sender, FormClosingEventArgs e)
    {
        try
        {
            // First prompt: if auto-save data exists, the user is asked whether to exit, and No
            // cancels the close. Any error in this check is swallowed so it cannot block closing.
            bool hasMainAuto = MainSettingsManager.AutoSaveExists();
            bool hasPadNamesAuto = BrivaNix.AppSettings.PadNamesSettingsManager.AutoSaveExists();
            if (hasMainAuto || hasPadNamesAuto)
            {
                var parts = new List<string>();
                if (hasMainAuto) parts.Add("- " + Strings.AutoSaveCategoryMainSettings);
                if (hasPadNamesAuto) parts.Add("- " + Strings.AutoSaveCategoryPadNames);
                string settingsParts = string.Join("\n", parts);
                string msg = string.Format(Strings.SettingsUnsavedExitPrompt, settingsParts);

                var dr = ShowModalDialogSafe(
                    msg,
                    Strings.SettingsUnsavedExitTitle,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (dr == DialogResult.No)
                {
                    e.Cancel = true;
                    return;
                }
            }
        }
        catch
        {
            // 失敗しても致命的ではないので握りつぶす
        }

        // Second prompt: lists unsaved items from the `lastUnsaved` fields. When the built message
        // is empty, no dialog is shown.
        if (HasActualUnsavedChanges())
        {
            // 未保存項目と内容を表示する。保存は行わない。
            string msg = BuildUnsavedWarningMessage(
                Strings.UnsavedActionExit,
                lastUnsavedKeyChanged,
                lastUnsavedHudChanged,
                lastUnsavedTabLayoutChanged,
                lastUnsavedMainSettingsChanged,
                lastUnsavedDetailLines);

            if (!string.IsNullOrEmpty(msg))
            {
                var dr = ShowModalDialogSafe(
                    msg,
                    Strings.UnsavedDialogTitle,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (dr == DialogResult.No)
                {
                    e.Cancel = true;
                    return;
                }
            }
        }

        // `e.Cancel` may already be true when the event arrives; the auto-save cleanup runs only
        // when closing goes ahead.
        if (!e.Cancel)
            PrepareNormalExitAutoSaveCleanup();

        // App exit may happen while a mapped header or thumb stick is still held.
        // Release through the owner that originally created each session before the
        // global hook and controller objects are disposed.
        try
        {
            ReleaseAllMappedOutputHolds();
        }
        catch
        {
        }

        // Handlers are detached before `Dispose` so no key or mouse callback reaches a disposed
        // hook, and the fields are nulled afterwards.
        if (globalHook != null)
        {
            globalHook.KeyDown -= GlobalHook_KeyDown;
            globalHook.KeyUp -= GlobalHook_KeyUp;
            globalHook.Dispose();
            globalHook = null;
        }
        if (globalMouseHook != null)
        {
            globalMouseHook.ButtonDown -= GlobalMouseHook_ButtonDown;
            globalMouseHook.ButtonUp -= GlobalMouseHook_ButtonUp;
            globalMouseHook.Dispose();
            globalMouseHook = null;
        }
        StopPressedStateMaintenance();

        // ゲームのバックグラウンド中に Copilot / NVIDIA Overlay 等が割り込まないよう、
        // USC 起動中だけ SwiftKey HotKey キャプチャを止めていた場合はここで必ず復元する。
        // USC はすでに終了しており、ここで復元しないとWindows全体の
        // SwiftKey Hotkey 設定を変更したまま残してしまう。
        try
        {
            // Wrapped in `try` so a failed restore cannot interrupt the rest of the close.
            AccessibilityShortcutSuppressor.Restore();
        }
        catch
        {
            // 終了処理を邪魔しない（すでに復元済みなら何もしない）
        }
    }

    /// <summary>
    /// USC のモーダル MessageBox を、HUD の TopMost より確実に前面に出す。
    /// MessageBox.Show(this, ...) だけだと TopMost ウィンドウの裏側に隠れることがあるため、
    /// ダイアログ表示中だけ HUD を一時的に TopMost 解除し、メインウィンドウも前面化する。
    /// </summary>
    private DialogResult ShowModalDialogSafe(string text, string title,
        MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        // The suspension token is disposed in `finally`, so the HUD's topmost state comes back
        // even if `MessageBox.Show` throws. Each preparation step has its own `try`, so the dialog
        // still appears if a step fails.
        IDisposable? hudTopMostSuspend = null;
        try
        {
            try
            {
                if (hudForm != null && !hudForm.IsDisposed)
                    hudTopMostSuspend = hudForm.SuspendTopMostForModalDialog();
            }
            catch
            {
            }

            try
            {
                // モーダル前にメインウィンドウを前面へ寄せる。
                Activate();
                BringToFront();
                Focus();
            }
            catch
            {
            }

            // HUD の TopMost は確認表示中だけ一時的に解除されるため、
            // メインウィンドウ本体は非TopMostのまま前面に出せる。
            return MessageBox.Show(this, text, title, buttons, icon);
        }
        finally
        {
            try
            {
                hudTopMostSuspend?.Dispose();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// ヘッダロゴのクリック操作、ツールチップ、右クリックメニューを初期化する。
    /// </summary>
    private void InitializeHeaderLogoBehavior()
    {
        if (labelHeader == null)
            return;

        labelHeader.Cursor = Cursors.Hand;
        labelHeader.AccessibleName = Strings.MainHeaderTitle;
        labelHeader.AutoEllipsis = false;

        // Detaching before attaching leaves exactly one subscription, even when this method runs
        // more than once.
        labelHeader.MouseUp -= HeaderLogo_MouseUp;
        labelHeader.MouseUp += HeaderLogo_MouseUp;

        labelHeader.MouseDoubleClick -= HeaderLogo_MouseDoubleClick;
        labelHeader.MouseDoubleClick += HeaderLogo_MouseDoubleClick;

        // The tooltip is created once and reused on later calls.
        if (headerLogoToolTip == null)
            headerLogoToolTip = new ToolTip();

        headerLogoToolTip.SetToolTip(labelHeader, Strings.HeaderLogoMenuHint);

        ApplyHeaderLogoSettings();
        RefreshHeaderLogoContextMenuText();
    }

    /// <summary>
    /// 左クリックでもメニューを表示する。
    /// </summary>
    private void HeaderLogo_MouseUp(object? sender, MouseEventArgs e)
    {
        if (labelHeader == null)
            return;

        // Left clicks open the menu at the click point; right clicks already reach the attached
        // `ContextMenuStrip`.
        if (e.Button == MouseButtons.Left)
        {
            ShowHeaderLogoMenu(e.Location);
        }
    }

    /// <summary>
    /// ロゴをダブルクリックするとロゴ表示とテキスト表示を即時切替する。
    /// 右クリックメニュー内の2段選択とは独立した操作として動作する。
    /// </summary>
    private void HeaderLogo_MouseDoubleClick(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
            return;

        // Cycles Image → TextUltimateShift → TextUsc → Image. Any other normalized value goes back
        // to Image.
        string mode = HeaderLogoOptions.NormalizeMode(mainSettings.HeaderLogoMode);
        if (mode == "Image")
        {
            // ロゴ表示 → テキスト表示
            mainSettings.HeaderLogoMode = "TextUltimateShift";
        }
        else if (mode == "TextUltimateShift")
        {
            // テキスト表示（USC）→ テキスト表示（U-shift）
            mainSettings.HeaderLogoMode = "TextUsc";
        }
        else
        {
            // テキスト表示（U-shift）→ ロゴ表示
            mainSettings.HeaderLogoMode = "Image";
        }
        // The new mode is stored in `mainSettings` before `SaveAndApplyHeaderLogo` runs.
        SaveAndApplyHeaderLogo();
    }





    /// <summary>
    /// Builds the menu on first use if it does not exist yet.
    /// </summary>
    private void ShowHeaderLogoMenu(Point location)
    {
        if (labelHeader == null)
            return;

        if (headerLogoMenu == null)
            RefreshHeaderLogoContextMenuText();

        headerLogoMenu?.Show(labelHeader, location);
    }

    /// <summary>
    /// 現在表示言語でヘッダロゴのメニューとツールチップを組み直す。
    /// </summary>
    private void RefreshHeaderLogoContextMenuText()
    {
        // Disposes the old menu, rebuilds it with the current language strings and reattaches it
        // as the header's context menu. The tooltip text is refreshed as well.
        if (labelHeader == null)
            return;

        try
        {
            headerLogoMenu?.Dispose();
        }
        catch
        {
        }

        headerLogoMenu = BuildHeaderLogoMenu();
        labelHeader.ContextMenuStrip = headerLogoMenu;

        try
        {
            headerLogoToolTip?.SetToolTip(labelHeader, Strings.HeaderLogoMenuHint);
        }
        catch
        {
        }
    }

}
