/*
 * Keeps the main form's per-mode button mappings in step between the row controls and the
 * ButtonConfig arrays, and saves the whole profile to an auto-save JSON file after edits stop for
 * a short while. SaveConfigs and SaveConfigsForTab copy control state into the arrays, and
 * LoadConfigs copies it back; the shared isLoadingConfig flag is set during loads so that saves
 * triggered by those loads are skipped. When a normal exit is accepted, the _normalExitAccepted
 * flag stops pending auto-saves and the auto-save files are deleted. The file also adds the reset
 * buttons and a test area panel, whose screen bounds are cached under a lock and checked against
 * the cursor. It also filters controller binding lists, dropping raw bindings that repeat an
 * XInput binding already in the list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrivaNix.AppSettings;
using BrivaNix.Controllers;
using NAudio.Wave;

namespace BrivaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Debounces auto-saving: each call restarts the timer, so the save runs AutoSaveDebounceMs
        /// after the last call. The guards skip scheduling after an accepted exit, while configs
        /// are loading, before the UI is built, when nothing is dirty, or before the window handle
        /// exists, which BeginInvoke needs.
        /// </summary>
        private void ScheduleAutoSave()
        {
            if (_normalExitAccepted) return;
            if (isLoadingConfig) return;
            if (!uiInitialized) return;
            if (!isDirty) return;
            if (!IsHandleCreated) return;

            // A calling thread other than the UI thread re-posts this method to the UI thread,
            // because the WinForms timer belongs to that thread.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(ScheduleAutoSave));
                return;
            }

            if (autoSaveTimer == null)
            {
                autoSaveTimer = new System.Windows.Forms.Timer
                {
                    Interval = AutoSaveDebounceMs
                };
            }

            // Removing the handler before adding it keeps exactly one subscription, however many
            // times this method runs.
            autoSaveTimer.Tick -= AutoSaveTimer_Tick;
            autoSaveTimer.Tick += AutoSaveTimer_Tick;

            // Stopping and then starting resets the countdown, and this reset is what makes
            // repeated edits collapse into one save.
            autoSaveTimer.Stop();
            autoSaveTimer.Start();
        }

        /// <summary>
        /// Stops the timer first, so one schedule gives one save. The guards are checked again
        /// because an exit, a load or a save may have happened during the wait.
        /// </summary>
        private void AutoSaveTimer_Tick(object sender, EventArgs e)
        {
            autoSaveTimer?.Stop();

            if (_normalExitAccepted) return;
            if (isLoadingConfig) return;
            if (!uiInitialized) return;
            if (!isDirty) return;

            try
            {
                // Writes the visible tab's controls into the config arrays first, so
                // BuildRootConfig sees edits that were not yet saved.
                if (tabMain != null)
                {
                    SaveConfigsForTab(editingMode, tabMain.SelectedIndex);
                }

                // The package is built on the UI thread, where the controls and config arrays can
                // be read. Only the serialization and the file write move to the background.
                var pkg = new AutoSavePackage
                {
                    FormatVersion = 1,
                    ProfileName = currentProfileName,
                    SavedAtUtc = DateTime.UtcNow,
                    Root = BuildRootConfig()
                };

                string savePath = GetAutoSavePathForProfile(currentProfileName);

                // Runs fire-and-forget, and any exception is swallowed, so a failed auto-save
                // never reaches the user.
                Task.Run(() =>
                {
                    try
                    {
                        // The exit flag is checked between each step, because
                        // PrepareNormalExitAutoSaveCleanup can run while this task is in flight.
                        if (_normalExitAccepted) return;

                        string json = System.Text.Json.JsonSerializer.Serialize(pkg, ProfileJsonOptions);
                        if (!Directory.Exists(profilesDir)) Directory.CreateDirectory(profilesDir);
                        if (_normalExitAccepted) return;
                        SafeFilePersistence.WriteAllTextAtomic(savePath, json, backupExisting: false);
                        // If the exit was accepted during the write, the file just written is
                        // deleted, so no auto-save is left behind after a normal exit.
                        if (_normalExitAccepted)
                        {
                            TryDeleteFile(savePath);
                        }
                    }
                    catch
                    {
                    }
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// The flag is set before anything else, so a pending tick or a background write bails out
        /// or deletes its own output. Each cleanup step has its own try, so one failure does not
        /// skip the rest.
        /// </summary>
        private void PrepareNormalExitAutoSaveCleanup()
        {
            _normalExitAccepted = true;
            try
            {
                if (autoSaveTimer != null)
                {
                    autoSaveTimer.Stop();
                }
            }
            catch
            {
            }

            try
            {
                ClearAutoSaveForProfile(currentProfileName);
            }
            catch
            {
            }

            try
            {
                BrivaNix.AppSettings.MainSettingsManager.ClearAutoSave();
            }
            catch
            {
            }

            try
            {
                BrivaNix.AppSettings.PadNamesSettingsManager.ClearAutoSave();
            }
            catch
            {
            }

            try
            {
                BrivaNix.AppSettings.MainSettingsManager.ClearVirtualSlotsAutoSave();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes the profile's auto-save file and also the same path with ".tmp" appended. Errors
        /// are ignored.
        /// </summary>
        private void ClearAutoSaveForProfile(string profileName)
        {
            try
            {
                string path = GetAutoSavePathForProfile(profileName);
                TryDeleteFile(path);
                TryDeleteFile(path + ".tmp");
            }
            catch
            {
            }
        }

        /// <summary>
        /// The path is the profile's auto-save directory joined with the fixed name
        /// profile.autosave.json.
        /// </summary>
        private string GetAutoSavePathForProfile(string profileName)
        {
            return Path.Combine(AppPaths.GetProfileAutoSaveDir(profileName), "profile.autosave.json");
        }

        /// <summary>
        /// Best-effort delete: a missing file is skipped, and any I/O or permission error is
        /// ignored.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs after base.OnLoad, so the designer-built panels, labels and buttons that these
        /// initializers search for already exist.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            InitializeClearButtons();
            InitializeTestAreaPanel();
        }

        /// <summary>
        /// Places the two reset buttons in the first top-docked panel, under the hyper key label.
        /// If labelHyperKey is null, it uses a label whose text matches. Without a panel or a
        /// label, nothing is added.
        /// </summary>
        private void InitializeClearButtons()
        {
            var topPanel = Controls.OfType<Panel>().FirstOrDefault(p => p.Dock == DockStyle.Top);
            if (topPanel == null) return;

            var anchorLabel = labelHyperKey
                ?? topPanel.Controls.OfType<Label>().FirstOrDefault(l => l.Text == Strings.HyperKeyLabel);

            if (anchorLabel == null) return;

            const int btnWidth = 85;
            const int btnHeight = 24;
            const int btnGap = 3;
            const int btnTopGap = 12;

            // Example: with the label at Left 10 and Bottom 40, the buttons go at (10, 52) and
            // (98, 52), which is 10 + 85 + 3.
            int left = anchorLabel.Left;
            int top = anchorLabel.Bottom + btnTopGap;
            int secondBtnLeft = left + btnWidth + btnGap;

            btnClearCurrentTab = new Button
            {
                Text = Strings.ResetCurrentTabButton,
                Size = new Size(btnWidth, btnHeight),
                Location = new Point(left, top),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Black,
                ForeColor = Color.White
            };
            btnClearCurrentTab.FlatAppearance.BorderColor = Color.Gray;
            btnClearCurrentTab.Click += BtnClearCurrentTab_Click;

            btnClearAllTabs = new Button
            {
                Text = Strings.ResetAllTabsButton,
                Size = new Size(btnWidth, btnHeight),
                Location = new Point(secondBtnLeft, top),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Black,
                ForeColor = Color.White
            };
            btnClearAllTabs.FlatAppearance.BorderColor = Color.Gray;
            btnClearAllTabs.Click += BtnClearAllTabs_Click;

            topPanel.Controls.Add(btnClearCurrentTab);
            topPanel.Controls.Add(btnClearAllTabs);
            // SetChildIndex(…, 0) moves a control to the front of the z-order. After both calls,
            // the reset-all button is frontmost and the reset-current button is just behind it,
            // both above the panel's other controls.
            topPanel.Controls.SetChildIndex(btnClearCurrentTab, 0);
            topPanel.Controls.SetChildIndex(btnClearAllTabs, 0);
        }

        /// <summary>
        /// Builds the test area only once: it returns if a live panel already exists, or if there
        /// is no bottom-docked panel to host it.
        /// </summary>
        private void InitializeTestAreaPanel()
        {
            var bottomPanel = Controls.OfType<Panel>().FirstOrDefault(p => p.Dock == DockStyle.Bottom);
            if (bottomPanel == null) return;

            if (panelTestArea != null && !panelTestArea.IsDisposed) return;

            // Fixed fallbacks (220 for the start, 120 for the reserve) are used when labelHyperMap
            // or btnSave is missing.
            int leftStart = (labelHyperMap != null) ? labelHyperMap.Right + 20 : 220;
            const int preferredWidth = 180;
            const int padding = 8;
            int rightReserve = (btnSave != null) ? btnSave.Width : 120;
            int rightMargin = 40;

            int p1Left = leftStart + preferredWidth;
            int p1Top = padding;
            const int maxPanelWidth = 380;
            // Example: a 1000-wide bottom panel, labelHyperMap.Right 200 and btnSave width 100
            // give p1Left 400 and 460 available, which is clamped to 380. If only 60 were
            // available, the width would be raised to the floor of 120.
            int availableWidth = bottomPanel.Width - p1Left - rightReserve - rightMargin;
            int safeWidth = Math.Max(120, Math.Min(maxPanelWidth, availableWidth));

            // The height fills the bottom panel, minus the padding above and below.
            int height = bottomPanel.Height - (padding * 2);

            panelTestArea = new TestAreaPanel
            {
                BackColor = Color.Black,
                Location = new Point(p1Left, p1Top),
                Size = new Size(safeWidth, height)
            };

            labelTestArea = new Label
            {
                Text = Strings.TestAreaInfo,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };

            panelTestArea.Controls.Add(labelTestArea);
            bottomPanel.Controls.Add(panelTestArea);
            panelTestArea.BringToFront();

            // The label fills the panel and takes the mouse events over its area, so both controls
            // need the enter and leave handlers.
            panelTestArea.MouseEnter += TestArea_MouseEnter;
            panelTestArea.MouseLeave += TestArea_MouseLeave;
            labelTestArea.MouseEnter += TestArea_MouseEnter;
            labelTestArea.MouseLeave += TestArea_MouseLeave;

            // Any move, resize or visibility change of the panel or the form recomputes the cached
            // screen bounds. Losing activation makes the area inactive.
            panelTestArea.LocationChanged += TestAreaGeometryChanged;
            panelTestArea.SizeChanged += TestAreaGeometryChanged;
            Move += TestAreaGeometryChanged;
            Resize += TestAreaGeometryChanged;
            VisibleChanged += TestAreaGeometryChanged;
            Deactivate += TestAreaHost_Deactivate;

            // Seeds the cache and the active state at once, in case the cursor is already over the
            // panel.
            RefreshTestAreaGeometryCache();
            RefreshTestAreaActiveFromCursor();
        }

        /// <summary>
        /// Computes the panel's client area in screen coordinates. The result stays empty and
        /// hidden when the panel is missing, disposed or hidden, when the form is hidden or
        /// minimized, or when the conversion throws. Both values are written under one lock, so
        /// readers always get a matching pair.
        /// </summary>
        private void RefreshTestAreaGeometryCache()
        {
            Rectangle bounds = Rectangle.Empty;
            bool hostVisible = false;
            try
            {
                var panel = panelTestArea;
                if (panel != null && !panel.IsDisposed && panel.Visible && Visible && WindowState != FormWindowState.Minimized)
                {
                    bounds = panel.RectangleToScreen(panel.ClientRectangle);
                    hostVisible = !bounds.IsEmpty;
                }
            }
            catch
            {
                bounds = Rectangle.Empty;
                hostVisible = false;
            }

            lock (_testAreaStateLock)
            {
                _testAreaScreenBounds = bounds;
                _testAreaHostVisible = hostVisible;
            }
        }

        /// <summary>
        /// Updates testAreaActive every time, but only on a real change does it post an empty
        /// delegate to the UI thread (when called off it) and write the trace line.
        /// </summary>
        private void SetTestAreaActiveState(bool active, string reason)
        {
            bool changed = testAreaActive != active;
            testAreaActive = active;

            if (!changed)
            {
                return;
            }

            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() => { }));
                }
            }
            catch
            {
            }

            if (changed)
            {
                TraceUsc("TestAreaState", "active=" + active + " reason=" + reason);
            }
        }

        /// <summary>
        /// Reads the cached bounds and visibility under the lock, then counts the point as active
        /// only if the host is visible, the point lies inside, and the point is over a window of
        /// this process.
        /// </summary>
        private bool RefreshTestAreaActiveFromScreenPoint(int screenX, int screenY)
        {
            Rectangle bounds;
            bool hostVisible;

            lock (_testAreaStateLock)
            {
                bounds = _testAreaScreenBounds;
                hostVisible = _testAreaHostVisible;
            }

            bool inside = hostVisible && !bounds.IsEmpty && bounds.Contains(screenX, screenY);
            // Short-circuits, so IsPointOverThisProcess runs only for points already inside the
            // bounds.
            bool ownProcess = inside && IsPointOverThisProcess(screenX, screenY);
            bool active = inside && ownProcess;

            // Example: with the cursor inside the bounds but another application's window on top,
            // inside is true and ownProcess is false, so the area goes inactive with the reason
            // "CoveredByOtherProcess".
            string reason = !hostVisible
                ? "HostHidden"
                : !inside
                    ? "OutsideBounds"
                    : ownProcess
                        ? "InsideVisibleUscTestArea"
                        : "CoveredByOtherProcess";

            SetTestAreaActiveState(active, reason);
            return active;
        }

        /// <summary>
        /// If reading the cursor position throws, the area is treated as inactive rather than
        /// keeping its last state.
        /// </summary>
        private bool RefreshTestAreaActiveFromCursor()
        {
            try
            {
                var pt = System.Windows.Forms.Cursor.Position;
                return RefreshTestAreaActiveFromScreenPoint(pt.X, pt.Y);
            }
            catch
            {
                SetTestAreaActiveState(false, "CursorUnavailable");
                return false;
            }
        }

        private void TestAreaGeometryChanged(object sender, EventArgs e)
        {
            RefreshTestAreaGeometryCache();
            RefreshTestAreaActiveFromCursor();
        }

        private void TestAreaHost_Deactivate(object sender, EventArgs e)
        {
            SetTestAreaActiveState(false, "HostDeactivated");
        }

        /// <summary>
        /// Enter and leave both recompute from the real cursor position, instead of trusting which
        /// event fired, so the covered-by-other-window check still applies.
        /// </summary>
        private void TestArea_MouseEnter(object sender, EventArgs e)
        {
            RefreshTestAreaGeometryCache();
            RefreshTestAreaActiveFromCursor();
        }

        private void TestArea_MouseLeave(object sender, EventArgs e)
        {
            RefreshTestAreaGeometryCache();
            RefreshTestAreaActiveFromCursor();
        }

        private void BtnClearCurrentTab_Click(object sender, EventArgs e)
        {
            if (tabMain == null || tabMain.SelectedTab == null) return;

            // Ultra and Ultimate use fixed literal names, while Hyper and Normal come from
            // Strings. Any other mode shows as Normal.
            string modeName = editingMode == UiMode.Hyper ? Strings.ModeNameHyper 
                : editingMode == UiMode.Ultra ? "ULTRA" 
                : editingMode == UiMode.Ultimate ? "ULTIMATE" 
                : Strings.ModeNameNormal;
                
            string tabName = tabMain.SelectedTab.Text;

            var result = MessageBox.Show(string.Format(Strings.ResetTabConfirmMessageFormat, tabName, modeName), Strings.ResetTabConfirmTitle,
                                          MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result != DialogResult.Yes) return;
            ClearCurrentTabForCurrentMode();
        }

        private void BtnClearAllTabs_Click(object sender, EventArgs e)
        {
            string modeName = editingMode == UiMode.Hyper ? Strings.ModeNameHyper 
                : editingMode == UiMode.Ultra ? "ULTRA" 
                : editingMode == UiMode.Ultimate ? "ULTIMATE" 
                : Strings.ModeNameNormal;

            var result = MessageBox.Show(string.Format(Strings.ResetAllTabsConfirmMessageFormat, modeName), Strings.ResetAllTabsConfirmTitle,
                                          MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result != DialogResult.Yes) return;
            ClearAllTabsForCurrentMode();
        }

        /// <summary>
        /// Example: index 0 or 1 gives the fixed titles, and index 2 gives NewTabBaseTitle followed
        /// by 3.
        /// </summary>
        private static string GetDefaultTabTitle(int tabIndex)
        {
            switch (tabIndex)
            {
                case 0: return Strings.DefaultTab1Title;
                case 1: return Strings.DefaultTab2Title;
                default: return Strings.NewTabBaseTitle + (tabIndex + 1);
            }
        }

        /// <summary>
        /// Clamps the count to the range 2 to 10 (1 becomes 2, 15 becomes 10), then normalizes the
        /// mode's layout. The normalized array is stored back into that mode's field, so changes
        /// made through the returned array stay in the stored layout.
        /// </summary>
        private TabLayoutInfo[] GetOrCreateLayoutForMode(UiMode mode, int desiredCount)
        {
            desiredCount = Math.Min(Math.Max(2, desiredCount), 10);
            var current = mode == UiMode.Hyper ? hyperTabLayout :
                          mode == UiMode.Ultra ? ultraTabLayout :
                          mode == UiMode.Ultimate ? ultimateTabLayout :
                          normalTabLayout;

            var normalized = NormalizeLayout(current, desiredCount);
            
            if (mode == UiMode.Hyper) hyperTabLayout = normalized;
            else if (mode == UiMode.Ultra) ultraTabLayout = normalized;
            else if (mode == UiMode.Ultimate) ultimateTabLayout = normalized;
            else normalTabLayout = normalized;
            
            return normalized;
        }

        private void ResetSelectedTabNameForCurrentMode(int tabIndex)
        {
            // Uses 2 tabs when tabMain is null. An index outside the layout is ignored.
            var layout = GetOrCreateLayoutForMode(editingMode, tabMain?.TabPages.Count ?? 2);
            if (tabIndex < 0 || tabIndex >= layout.Length) return;

            layout[tabIndex].Title = GetDefaultTabTitle(tabIndex);
            layout[tabIndex].Enabled = true;

            if (tabMain != null && tabIndex < tabMain.TabPages.Count)
            {
                // The tab page text is set directly, and then the whole layout goes to tabManager.
                // Failures in ApplyLayout are ignored.
                tabMain.TabPages[tabIndex].Text = layout[tabIndex].Title;
            }

            try { tabManager?.ApplyLayout(layout); } catch { }
        }

        private void ResetAllTabNamesForCurrentMode()
        {
            int tabCount = tabMain?.TabPages.Count ?? 2;
            var layout = GetOrCreateLayoutForMode(editingMode, tabCount);
            
            // Every tab gets its default title and is enabled again, including tabs beyond those
            // currently shown.
            for (int i = 0; i < layout.Length; i++)
            {
                layout[i].Title = GetDefaultTabTitle(i);
                layout[i].Enabled = true;
            }
            
            try { tabManager?.ApplyLayout(layout); } catch { }
        }

        private void ClearCurrentTabForCurrentMode()
        {
            // A pending history snapshot is committed before the clear and again after it, so the
            // clear is kept apart from earlier edits.
            CommitPendingMainEditHistorySnapshot();

            if (tabMain == null || tabMain.SelectedTab == null) return;
            int tabIndex = tabMain.SelectedIndex;
            if (tabIndex < 0) return;

            var rows = GetRowsForTabIndex(tabIndex);
            if (rows == null) return;

            // The flag stays set while the controls take the empty configs, so change handlers
            // that check it do not save or schedule. The finally block clears it even if loading
            // throws.
            isLoadingConfig = true;
            try
            {
                // The tab is cleared through its controls: empty configs are loaded into the rows,
                // and SaveConfigsForTab below then writes the rows back into this mode's array.
                var emptyTabConfigs = CreateEmptyTabConfigArray();
                LoadRowsArray(rows, emptyTabConfigs);
            }
            finally
            {
                isLoadingConfig = false;
            }

            ResetSelectedTabNameForCurrentMode(tabIndex);
            SaveConfigsForTab(editingMode, tabIndex);
            MarkDirty();
            OnRowEdited();
            CommitPendingMainEditHistorySnapshot();
        }

        /// <summary>
        /// Replaces every element of each tab's config array with a new ButtonConfig. This works in
        /// place on the arrays GetTabConfigArray returns, which LoadConfigs then reads to reload
        /// the controls.
        /// </summary>
        private void ClearAllTabsForCurrentMode()
        {
            CommitPendingMainEditHistorySnapshot();

            if (tabMain == null) return;

            for (int tabIndex = 0; tabIndex < tabMain.TabPages.Count; tabIndex++)
            {
                var tabConfigs = GetTabConfigArray(editingMode, tabIndex);
                for (int i = 0; i < tabConfigs.Length; i++)
                {
                    tabConfigs[i] = new ButtonConfig();
                }
            }

            isLoadingConfig = true;
            try
            {
                LoadConfigs(editingMode);
            }
            finally
            {
                isLoadingConfig = false;
            }
            // The titles are reset once the rows show the empty configs: the layout change saves
            // the rows back into the config arrays.
            ResetAllTabNamesForCurrentMode();
            MarkDirty();
            OnRowEdited();
            CommitPendingMainEditHistorySnapshot();
        }

        /// <summary>
        /// Copies one tab's row controls into the given mode's config array. It does nothing during
        /// loads (the controls may hold half-loaded values), before the UI is built, or for an
        /// index outside the tab pages.
        /// </summary>
        private void SaveConfigsForTab(UiMode mode, int tabIndex)
        {
            if (isLoadingConfig) return;
            if (!uiInitialized) return;
            if (tabMain == null) return;
            if (tabIndex < 0 || tabIndex >= tabMain.TabPages.Count) return;

            var rows = GetRowsForTabIndex(tabIndex);
            if (rows == null) return;

            var cfgs = GetTabConfigArray(mode, tabIndex);
            SaveRowsArray(rows, cfgs);
        }

        /// <summary>
        /// Maps true to Hyper and false to Normal, so this overload never reaches Ultra or
        /// Ultimate.
        /// </summary>
        private void SaveConfigsForTab(bool forHyper, int tabIndex)
        {
            SaveConfigsForTab(forHyper ? UiMode.Hyper : UiMode.Normal, tabIndex);
        }

        /// <summary>
        /// Saves every tab's rows for the mode. Tabs whose rows are not built yet are skipped, so
        /// their arrays keep their earlier contents.
        /// </summary>
        private void SaveConfigs(UiMode mode)
        {
            if (isLoadingConfig) return;
            if (!uiInitialized) return;
            if (tabMain == null) return;

            int tabCount = tabMain.TabPages.Count;
            for (int t = 0; t < tabCount; t++)
            {
                var rows = GetRowsForTabIndex(t);
                if (rows == null) continue;
                var cfgs = GetTabConfigArray(mode, t);
                SaveRowsArray(rows, cfgs);
            }
        }

        private void SaveConfigs(bool forHyper)
        {
            SaveConfigs(forHyper ? UiMode.Hyper : UiMode.Normal);
        }

        /// <summary>
        /// Rows and configs are paired by index: null rows are skipped, and cfgs must be at least
        /// as long as rows.
        /// </summary>
        private void SaveRowsArray(ButtonRow[] rows, ButtonConfig[] cfgs)
        {
            for (int i = 0; i < rows.Length; i++)
            {
                if (rows[i] == null) continue;
                SaveRow(rows[i], cfgs[i]);
            }
        }

        private void SaveRow(ButtonRow row, ButtonConfig cfg)
        {
            SaveMapping(row.Upper, cfg.Upper);
            SaveMapping(row.Lower, cfg.Lower);
        }

        private void SaveMapping(MappingControls m, MappingSetting s)
        {
            // If neither the key radio nor the special radio is checked, the mode is saved as
            // Other.
            if (m.rKey.Checked) s.Mode = KeyMode.KeyInput;
            else if (m.rSpecial.Checked) s.Mode = KeyMode.Special;
            else s.Mode = KeyMode.Other;

            string storedKeyText;
            var captureMeta = m.txtKey.Tag as KeyCaptureMeta;
            // While this textbox is capturing, its text is only the waiting prompt, so just the
            // stored capture text is used, or empty if there is none. Otherwise the stored text is
            // used, or the visible text when the box has no capture metadata.
            if (activeKeyCapture == m.txtKey)
            {
                storedKeyText = captureMeta?.StoredKeyText ?? string.Empty;
            }
            else
            {
                storedKeyText = captureMeta?.StoredKeyText ?? m.txtKey.Text;
            }

            // Ensures the waiting prompt itself is never saved as a key.
            if (storedKeyText == Strings.KeyCaptureWaiting)
                storedKeyText = string.Empty;

            s.KeyText = storedKeyText;
            s.SpecialIndex = m.comboSpecial.SelectedIndex;
            s.OtherIndex = m.comboOther.SelectedIndex;
            s.UseModifier = m.chkUseModifier.Checked;
            s.Shift = m.chkShift.Checked;
            s.Ctrl = m.chkCtrl.Checked;
            s.Alt = m.chkAlt.Checked;
            s.Win = m.chkWin.Checked;

            // Turbo controls are optional. Without them, the setting keeps its turbo values.
            if (m.chkTurbo != null && m.numTurbo != null)
            {
                s.Turbo = m.chkTurbo.Checked;
                s.TurboSpeed = (int)m.numTurbo.Value;
            }
        }

        /// <summary>
        /// Loads every tab from the mode's arrays after making sure all tab pages are built. The
        /// previous isLoadingConfig value is restored instead of being cleared, so a caller that
        /// already set it, such as ClearAllTabsForCurrentMode, keeps its guard.
        /// </summary>
        private void LoadConfigs(UiMode mode)
        {
            if (!uiInitialized) return;
            if (tabMain == null) return;

            bool wasLoading = isLoadingConfig;
            isLoadingConfig = true;

            try
            {
                EnsureAllTabPagesUiBuilt();

                int tabCount = tabMain.TabPages.Count;
                for (int t = 0; t < tabCount; t++)
                {
                    var rows = GetRowsForTabIndex(t);
                    if (rows == null) continue;
                    var cfgs = GetTabConfigArray(mode, t);
                    LoadRowsArray(rows, cfgs);
                }
            }
            finally
            {
                isLoadingConfig = wasLoading;
            }
        }

        private void LoadConfigs(bool forHyper)
        {
            LoadConfigs(forHyper ? UiMode.Hyper : UiMode.Normal);
        }

        private void LoadRowsArray(ButtonRow[] rows, ButtonConfig[] cfgs)
        {
            for (int i = 0; i < rows.Length; i++)
            {
                if (rows[i] == null) continue;
                LoadRow(rows[i], cfgs[i]);
            }
        }

        private void LoadRow(ButtonRow row, ButtonConfig cfg)
        {
            LoadMapping(row.Upper, cfg.Upper);
            LoadMapping(row.Lower, cfg.Lower);
        }

        private void LoadMapping(MappingControls m, MappingSetting s)
        {
            // A Mode value not listed here leaves the radio buttons as they were.
            switch (s.Mode)
            {
                case KeyMode.KeyInput:
                    m.rKey.Checked = true;
                    break;
                case KeyMode.Special:
                    m.rSpecial.Checked = true;
                    break;
                case KeyMode.Other:
                    m.rOther.Checked = true;
                    break;
            }

            // The raw key text is stored in the capture metadata, and the box shows only its
            // formatted form. SaveMapping reads the stored form back.
            var capture = m.txtKey.Tag as KeyCaptureMeta;
            if (capture != null)
                capture.StoredKeyText = s.KeyText;

            m.txtKey.Text = FormatKeyCaptureDisplay(s.KeyText);

            // Saved indexes outside the combo's item range fall back to index 0.
            if (s.SpecialIndex >= 0 && s.SpecialIndex < m.comboSpecial.Items.Count)
                m.comboSpecial.SelectedIndex = s.SpecialIndex;
            else
                m.comboSpecial.SelectedIndex = 0;

            if (s.OtherIndex >= 0 && s.OtherIndex < m.comboOther.Items.Count)
                m.comboOther.SelectedIndex = s.OtherIndex;
            else
                m.comboOther.SelectedIndex = 0;

            m.chkUseModifier.Checked = s.UseModifier;
            m.chkShift.Checked = s.Shift;
            m.chkCtrl.Checked = s.Ctrl;
            m.chkAlt.Checked = s.Alt;
            m.chkWin.Checked = s.Win;

            // Runs after the modifier checkboxes and mode radios are set, so panel visibility
            // reflects the loaded values.
            ToggleModifierPanel(m);
            UpdateMappingMode(m);

            if (m.chkTurbo != null && m.numTurbo != null)
            {
                m.chkTurbo.Checked = s.Turbo;
                // Out-of-range speeds are clamped, and the clamped value is also written back into
                // the setting. Example: with a minimum of 1, a stored speed of 0 becomes 1 in both
                // the setting and the control.
                if (s.TurboSpeed < m.numTurbo.Minimum) s.TurboSpeed = (int)m.numTurbo.Minimum;
                if (s.TurboSpeed > m.numTurbo.Maximum) s.TurboSpeed = (int)m.numTurbo.Maximum;
                m.numTurbo.Value = s.TurboSpeed;
            }
        }

        /// <summary>
        /// Re-renders the key text of every row from its stored value without touching the config
        /// arrays, with the loading flag held so handlers stay quiet. The hyper and ultra
        /// physical-control visibility is then updated.
        /// </summary>
        private void RefreshAllMappingKeyTextDisplays()
        {
            if (!uiInitialized) return;
            if (tabMain == null) return;

            bool wasLoading = isLoadingConfig;
            isLoadingConfig = true;

            try
            {
                EnsureAllTabPagesUiBuilt();

                int tabCount = tabMain.TabPages.Count;
                for (int t = 0; t < tabCount; t++)
                {
                    var rows = GetRowsForTabIndex(t);
                    if (rows == null) continue;

                    foreach (var row in rows)
                    {
                        if (row == null) continue;
                        RefreshMappingKeyTextDisplay(row.Upper);
                        RefreshMappingKeyTextDisplay(row.Lower);
                    }
                }

                UpdateHyperPhysicalUiVisibility();
                UpdateUltraPhysicalUiVisibility();
            }
            finally
            {
                isLoadingConfig = wasLoading;
            }
        }

        private void RefreshMappingKeyTextDisplay(MappingControls m)
        {
            if (m == null) return;
            if (m.txtKey == null || m.txtKey.IsDisposed) return;
            // Skips the box that is capturing right now, so its waiting prompt is not overwritten.
            if (activeKeyCapture == m.txtKey) return;

            var capture = m.txtKey.Tag as KeyCaptureMeta;
            if (capture == null) return;

            // When nothing is stored yet, the visible text is adopted as the stored value before
            // it is formatted.
            string storedKeyText = capture.StoredKeyText ?? m.txtKey.Text;
            capture.StoredKeyText = storedKeyText;
            m.txtKey.Text = FormatKeyCaptureDisplay(storedKeyText);
        }

        private void TraceControllerFlow(string message)
        {
            if (!IsFullControllerTraceEnabled)
            {
                return;
            }

            try
            {
                AppLogger.Info("[ControllerTrace] " + message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// If reading DiagFlags throws, tracing counts as disabled.
        /// </summary>
        private static bool IsFullControllerTraceEnabled
        {
            get
            {
                try
                {
                    return DiagFlags.FullDebugLogging;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Maps a binding token to a pad code and normalizes it as an XInput code. It returns
        /// false, with an empty code, when the mapping fails, the result is blank, or anything
        /// throws.
        /// </summary>
        private bool TryGetControllerSemanticPadCode(string rawBinding, out string semanticCode)
        {
            semanticCode = string.Empty;

            try
            {
                string padCode;
                if (!TryMapOutputBindingTokenToPadCode(rawBinding, out padCode))
                {
                    return false;
                }

                semanticCode = NormalizeXInputCode(padCode);
                return !string.IsNullOrWhiteSpace(semanticCode);
            }
            catch
            {
                semanticCode = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Trims each binding and drops empty ones. Lists of zero or one entry are returned as they
        /// are, and so are lists with no XInput binding, which then keep any duplicates.
        /// </summary>
        private List<string> NormalizeControllerBindingsPreferXInput(IEnumerable<string> rawBindings)
        {
            var normalized = new List<string>();
            foreach (var binding in rawBindings ?? Array.Empty<string>())
            {
                string value = (binding ?? string.Empty).Trim();
                if (value.Length > 0)
                {
                    normalized.Add(value);
                }
            }

            if (normalized.Count <= 1)
            {
                return normalized;
            }

            // First pass: collects the semantic pad codes of every XInput binding in the list.
            var xInputSemanticCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < normalized.Count; i++)
            {
                string binding = normalized[i];
                ControllerBinding semantic;
                if (ControllerBinding.TryParse(binding, out semantic) && semantic.Device.Equals("XInput", StringComparison.OrdinalIgnoreCase))
                {
                    string semanticCode;
                    if (TryGetControllerSemanticPadCode(binding, out semanticCode) && semanticCode.Length > 0)
                    {
                        xInputSemanticCodes.Add(semanticCode);
                    }
                }
            }

            if (xInputSemanticCodes.Count == 0)
            {
                return normalized;
            }

            // Second pass: removes repeated bindings (ignoring case) and drops a non-XInput
            // binding when ShouldHideRawBindingWhenMatchingXInput allows it and it maps to a pad
            // code already held by an XInput binding. Bindings that fail to parse are kept.
            var result = new List<string>(normalized.Count);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < normalized.Count; i++)
            {
                string binding = normalized[i];
                if (!seen.Add(binding))
                {
                    continue;
                }

                ControllerBinding semantic;
                if (ControllerBinding.TryParse(binding, out semantic) && !semantic.Device.Equals("XInput", StringComparison.OrdinalIgnoreCase))
                {
                    string semanticCode;
                    if (ShouldHideRawBindingWhenMatchingXInput(binding) &&
                        TryGetControllerSemanticPadCode(binding, out semanticCode) &&
                        semanticCode.Length > 0 &&
                        xInputSemanticCodes.Contains(semanticCode))
                    {
                        continue;
                    }
                }

                result.Add(binding);
            }

            // Logs the raw and filtered lists only when full tracing is on and at least one
            // binding was removed.
            if (IsFullControllerTraceEnabled && result.Count != normalized.Count)
            {
                TraceControllerFlow(
                    "NormalizeControllerBindingsPreferXInput raw=[" + string.Join(",", normalized) + "] result=[" + string.Join(",", result) + "]");
            }

            return result;
        }
    }
}
