/*
 * Applies a loaded profile to the form, and imports or exports profiles as zip archives.
 * ApplyLoadedRootConfig pushes a RootConfig into the per-mode button configs, tab layouts, trigger
 * keys and HUD state, then settles the baseline, dirty flag and edit history. The TabManager
 * handlers keep each mode's extra-tab config lists, and their baseline twins, aligned with tab
 * pages added, removed or moved in the current editing mode. The isLoadingConfig flag is shared
 * state: it is raised for most of a load, and the tab handlers ignore events while it is set. The
 * remaining members forward window messages to raw input, manage tooltips and format trace log
 * text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace BrivaNix
{
    public partial class Form1
    {
        /// <summary>
        /// Main.json などから復元した <see cref="RootConfig"/> をメモリ上の設定配列・トリガ・HUD に反映する。
        /// <paramref name="markAsSaved"/> が true のときは<b>既定キャプチャはスキップ</b>し、反映後の状態をベースラインと保存済み signature にする。
        /// false のときは読込前のベースラインを復元し、未保存状態として扱う。
        /// </summary>
        private void ApplyLoadedRootConfig(RootConfig root, bool markAsSaved)
        {
            // Builds a new list of new arrays and passes each element through the cloner. Later
            // writes to the live baseline lists then cannot reach this snapshot.
            static List<ButtonConfig[]> CloneBaselineList(List<ButtonConfig[]> src, Func<ButtonConfig, ButtonConfig> cloner)
            {
                var dst = new List<ButtonConfig[]>(src.Count);
                foreach (var arr in src)
                {
                    var copy = new ButtonConfig[arr.Length];
                    for (int i = 0; i < arr.Length; i++)
                        copy[i] = cloner(arr[i]);
                    dst.Add(copy);
                }
                return dst;
            }

            // These snapshots are only taken when the load is not marked as saved. They capture
            // the baseline before InitConfigs and the file are applied, and are written back near
            // the end. The baseline then stays the pre-load state, so the loaded values count as
            // unsaved changes.
            ButtonConfig[]? defNT = null, defNS = null, defHT = null, defHS = null, defUT = null, defUS = null, defUmT = null, defUmS = null;
            List<ButtonConfig[]>? defNX = null, defHX = null, defUX = null, defUmX = null;
            if (!markAsSaved)
            {
                // Each fixed array holds exactly 12 buttons, so the baseline arrays are indexed
                // 0–11 directly.
                defNT = new ButtonConfig[12];
                defNS = new ButtonConfig[12];
                defHT = new ButtonConfig[12];
                defHS = new ButtonConfig[12];
                defUT = new ButtonConfig[12];
                defUS = new ButtonConfig[12];
                defUmT = new ButtonConfig[12];
                defUmS = new ButtonConfig[12];
                for (int i = 0; i < 12; i++)
                {
                    defNT[i] = CloneButtonConfig(baselineNormalTop[i]);
                    defNS[i] = CloneButtonConfig(baselineNormalSide[i]);
                    defHT[i] = CloneButtonConfig(baselineHyperTop[i]);
                    defHS[i] = CloneButtonConfig(baselineHyperSide[i]);
                    defUT[i] = CloneButtonConfig(baselineUltraTop[i]);
                    defUS[i] = CloneButtonConfig(baselineUltraSide[i]);
                    defUmT[i] = CloneButtonConfig(baselineUltimateTop[i]);
                    defUmS[i] = CloneButtonConfig(baselineUltimateSide[i]);
                }

                defNX = CloneBaselineList(baselineNormalExtraTabs, CloneButtonConfig);
                defHX = CloneBaselineList(baselineHyperExtraTabs, CloneButtonConfig);
                defUX = CloneBaselineList(baselineUltraExtraTabs, CloneButtonConfig);
                defUmX = CloneBaselineList(baselineUltimateExtraTabs, CloneButtonConfig);
            }

            // Raised before any configs or tabs are rebuilt, so the TabManager handlers below
            // return early instead of editing extra-tab lists or marking the form dirty. The
            // finally block clears it even if a step throws.
            isLoadingConfig = true;
            try
            {
                // Runs even when root is null, so a null root still resets the configs and goes
                // through the full UI sync below.
                InitConfigs();

                if (root != null)
                {
                    // When a mode has no layout of its own, the shared root.Tabs is used instead.
                    // NormalizeLayout below gets the same fallback and count, so the layout and
                    // the config arrays agree on how many tabs each mode has.
                    int normalDesiredTabs = GetDesiredTabCountFromRoot(UiMode.Normal, root.NormalTabs, root.NormalTabsLayout ?? root.Tabs);
                    int hyperDesiredTabs = GetDesiredTabCountFromRoot(UiMode.Hyper, root.HyperTabs, root.HyperTabsLayout ?? root.Tabs);
                    int ultraDesiredTabs = GetDesiredTabCountFromRoot(UiMode.Ultra, root.UltraTabs, root.UltraTabsLayout ?? root.Tabs);
                    int ultimateDesiredTabs = GetDesiredTabCountFromRoot(UiMode.Ultimate, root.UltimateTabs, root.UltimateTabsLayout ?? root.Tabs);

                    // 各モードで独立したタブ数をそのまま反映する（互いに上書きしない）。
                    ApplyTabsConfigFromFile(UiMode.Normal, root.NormalTabs, normalDesiredTabs, root.NormalTop, root.NormalSide);
                    ApplyTabsConfigFromFile(UiMode.Hyper, root.HyperTabs, hyperDesiredTabs, root.HyperTop, root.HyperSide);
                    ApplyTabsConfigFromFile(UiMode.Ultra, root.UltraTabs, ultraDesiredTabs, root.UltraTop, root.UltraSide);
                    ApplyTabsConfigFromFile(UiMode.Ultimate, root.UltimateTabs, ultimateDesiredTabs, root.UltimateTop, root.UltimateSide);

                    // タブ設定（モード別）
                    normalTabLayout = NormalizeLayout(root.NormalTabsLayout ?? root.Tabs, normalDesiredTabs);
                    hyperTabLayout = NormalizeLayout(root.HyperTabsLayout ?? root.Tabs, hyperDesiredTabs);
                    ultraTabLayout = NormalizeLayout(root.UltraTabsLayout ?? root.Tabs, ultraDesiredTabs);
                    ultimateTabLayout = NormalizeLayout(root.UltimateTabsLayout ?? root.Tabs, ultimateDesiredTabs);

                    // トリガキー（F13〜F24 のみ有効）
                    if (!string.IsNullOrWhiteSpace(root.HyperKey) &&
                        Enum.TryParse<Keys>(root.HyperKey, true, out var hk) &&
                        IsF13ToF24(hk))
                    {
                        // The KeyCode mask drops any modifier bits from the parsed value, so only
                        // the bare key code is stored.
                        hyperTriggerKey = (Keys)(hk & Keys.KeyCode);
                    }
                    else
                    {
                        // An empty, unparsable or non-F13–F24 name clears the trigger instead of
                        // keeping the previous one.
                        hyperTriggerKey = null;
                    }

                    if (!string.IsNullOrWhiteSpace(root.UltraKey) &&
                        Enum.TryParse<Keys>(root.UltraKey, true, out var uk) &&
                        IsF13ToF24(uk))
                    {
                        ultraTriggerKey = (Keys)(uk & Keys.KeyCode);
                    }
                    else
                    {
                        ultraTriggerKey = null;
                    }

                    // If the translation shortcut parses to a key that a trigger also uses, that
                    // trigger is cleared. The same key is then never bound to both.
                    if (TryParseTranslationLogicalKey(mainSettings?.Translation?.Shortcut, out var translationTrig))
                    {
                        if (hyperTriggerKey.HasValue && hyperTriggerKey.Value == translationTrig)
                            hyperTriggerKey = null;
                        if (ultraTriggerKey.HasValue && ultraTriggerKey.Value == translationTrig)
                            ultraTriggerKey = null;
                    }

                    // The physical-input text for each trigger is applied after the trigger keys
                    // are settled.
                    ApplyHyperPhysicalInputFromText(root.HyperPhysicalInput);
                    ApplyUltraPhysicalInputFromText(root.UltraPhysicalInput);

                    // HUD トグル
                    if (chkHsHud != null) chkHsHud.Checked = root.HsHud;
                    if (chkHsRock != null) chkHsRock.Checked = root.HsRock;
                    if (chkHsTransparent != null) chkHsTransparent.Checked = root.HsTransparent;
                    if (chkHsText != null) chkHsText.Checked = root.HsText;

                    // HUD 設定キャッシュ（hudForm 作成前にも保持しておく）
                    CaptureHudCacheFromRoot(
                        root.HudX, root.HudY, root.HudWidth, root.HudHeight,
                        root.HudIdleBackColor, root.HudActiveBackColor,
                        root.HudIdleTextColor, root.HudActiveTextColor,
                        root.HudIdleOpacity, root.HudActiveOpacity,
                        root.HudAlwaysShowLastAction, root.HudAbbreviateModifiers);

                    // HUD の Ultra/Ultimate/Luxury/画像設定も RootConfig から復元しておく
                    hudCachedUltraBackColor = root.HudUltraBackColor;
                    hudCachedUltimateBackColor = root.HudUltimateBackColor;
                    hudCachedUltimateLuxuryEnabled = root.HudUltimateLuxuryEnabled;
                    hudCachedLuxOutline = root.HudLuxuryOutline;
                    hudCachedLuxGlow = root.HudLuxuryGlow;
                    hudCachedLuxDoubleBorder = root.HudLuxuryDoubleBorder;
                    hudCachedLuxStrength = root.HudLuxuryStrength;
                    hudCachedLuxuryImageEnabled = root.HudLuxuryImageEnabled;
                    hudCachedLuxuryImagePath = root.HudLuxuryImagePath;
                    hudCachedLuxChallenger = root.HudLuxuryChallengerEnabled;
                    hudCachedLuxuryUltimateBgOpacity = root.HudLuxuryUltimateBgOpacity;
                }

                // Order matters here. The current mode's layout is applied first, which also sizes
                // its config lists. Every tab page's rows are built next, and only then does
                // LoadConfigs write editingMode's configs into those rows.
                ApplyTabLayoutForCurrentMode();
                EnsureAllTabPagesUiBuilt();
                LoadConfigs(editingMode);

                if (comboHyperKey != null)
                {
                    if (IsF13ToF24(hyperTriggerKey))
                    {
                        // Maps the key to a combo position counting from F13 at 1. For example,
                        // F15 gives (F15 − F13) + 1 = 3. Any index outside the item range falls
                        // back to 0, the same index used when there is no valid key.
                        int index = ((int)hyperTriggerKey!.Value - (int)Keys.F13) + 1;
                        if (index >= 0 && index < comboHyperKey.Items.Count)
                            comboHyperKey.SelectedIndex = index;
                        else
                            comboHyperKey.SelectedIndex = 0;
                    }
                    else
                    {
                        comboHyperKey.SelectedIndex = 0;
                    }
                }

                if (comboUltraKey != null)
                {
                    // Unlike the hyper combo, the ultra combo is matched by the key's enum name as
                    // item text, such as "F14". A name that is not found selects index 0.
                    int idx = 0;
                    if (ultraTriggerKey.HasValue)
                    {
                        var text = ultraTriggerKey.Value.ToString();
                        int found = comboUltraKey.Items.IndexOf(text);
                        idx = found >= 0 ? found : 0;
                    }
                    comboUltraKey.SelectedIndex = idx;
                }

                // 用途が競合するトリガ割り当てを読込時にも検証する
                ValidateTriggerKeyUniqueness(silent: false, changedIsHyper: false);

                UpdateHyperPhysicalUiVisibility();

                UpdateTriggerSummaryLabel();

                // The HUD options are read back from the checkboxes that were just set from root,
                // and only then is the hyper state refreshed.
                UpdateHudOptionsFromUi();
                UpdateHudHyperState();

                // HUD に Ultra/Ultimate/Luxury 色・画像を適用（hudForm 作成後に）
                if (root != null && hudForm != null && !hudForm.IsDisposed)
                {
                    // Only reached when a HUD form exists and is not disposed; otherwise the
                    // cached fields carry the values. A color of 0 is treated as unset and leaves
                    // the form's current color. Any exception is swallowed so a HUD problem cannot
                    // abort the rest of the load.
                    try
                    {
                        if (root.HudIdleBackColor != 0) hudForm.IdleColor = System.Drawing.Color.FromArgb(root.HudIdleBackColor);
                        if (root.HudActiveBackColor != 0) hudForm.ActiveColor = System.Drawing.Color.FromArgb(root.HudActiveBackColor);
                        if (root.HudUltraBackColor != 0) hudForm.UltraColor = System.Drawing.Color.FromArgb(root.HudUltraBackColor);
                        if (root.HudUltimateBackColor != 0) hudForm.UltimateColor = System.Drawing.Color.FromArgb(root.HudUltimateBackColor);
                        if (root.HudUltimateLuxuryEnabled.HasValue) hudForm.UltimateLuxuryEnabled = root.HudUltimateLuxuryEnabled.Value;
                        if (root.HudLuxuryOutline.HasValue) hudForm.LuxuryOutline = root.HudLuxuryOutline.Value;
                        if (root.HudLuxuryGlow.HasValue) hudForm.LuxuryGlow = root.HudLuxuryGlow.Value;
                        if (root.HudLuxuryDoubleBorder.HasValue) hudForm.LuxuryDoubleBorder = root.HudLuxuryDoubleBorder.Value;
                        if (root.HudLuxuryStrength.HasValue) hudForm.LuxuryStrength = root.HudLuxuryStrength.Value;
                        if (root.HudLuxuryChallengerEnabled.HasValue) hudForm.LuxuryChallengerEnabled = root.HudLuxuryChallengerEnabled.Value;
                        if (root.HudLuxuryImageEnabled.HasValue) hudForm.LuxuryImageEnabled = root.HudLuxuryImageEnabled.Value;
                        if (!string.IsNullOrWhiteSpace(root.HudLuxuryImagePath)) hudForm.LuxuryImagePath = root.HudLuxuryImagePath;
                        if (root.HudLuxuryUltimateBgOpacity.HasValue) hudForm.LuxuryUltimateBgOpacityPercent = root.HudLuxuryUltimateBgOpacity.Value;
                        if (root.HudIdleTextColor != 0) hudForm.IdleTextColor = System.Drawing.Color.FromArgb(root.HudIdleTextColor);
                        if (root.HudActiveTextColor != 0) hudForm.ActiveTextColor = System.Drawing.Color.FromArgb(root.HudActiveTextColor);
                        // Out-of-range opacities are ignored. Idle accepts 0–100 and active
                        // accepts 5–100, so an active value of 3 keeps the form's current opacity.
                        if (root.HudIdleOpacity >= 0 && root.HudIdleOpacity <= 100) hudForm.IdleOpacityPercent = root.HudIdleOpacity;
                        if (root.HudActiveOpacity >= 5 && root.HudActiveOpacity <= 100) hudForm.ActiveOpacityPercent = root.HudActiveOpacity;
                        hudForm.AlwaysShowLastAction = root.HudAlwaysShowLastAction;
                        hudForm.AbbreviateModifiers = root.HudAbbreviateModifiers;
                        // Bounds are applied only when both width and height are positive, which
                        // also skips a zeroed or missing size.
                        if (root.HudWidth > 0 && root.HudHeight > 0)
                        {
                            hudForm.Bounds = new System.Drawing.Rectangle(root.HudX, root.HudY, root.HudWidth, root.HudHeight);
                        }
                        hudForm.Refresh();
                    }
                    catch { }
                }

                // Writes the pre-load snapshot back over the fixed arrays.
                if (!markAsSaved && defNT != null && defNS != null && defHT != null && defHS != null && defUT != null && defUS != null &&
                    defUmT != null && defUmS != null && defNX != null && defHX != null && defUX != null && defUmX != null)
                {
                    for (int i = 0; i < 12; i++)
                    {
                        baselineNormalTop[i] = defNT[i];
                        baselineNormalSide[i] = defNS[i];
                        baselineHyperTop[i] = defHT[i];
                        baselineHyperSide[i] = defHS[i];
                        baselineUltraTop[i] = defUT[i];
                        baselineUltraSide[i] = defUS[i];
                        baselineUltimateTop[i] = defUmT[i];
                        baselineUltimateSide[i] = defUmS[i];
                    }
                    // The extra-tab lists are cleared and refilled instead of replaced. The same
                    // list instances stay in use, including those that GetBaselineExtraTabList
                    // hands to the tab handlers.
                    baselineNormalExtraTabs.Clear();
                    baselineHyperExtraTabs.Clear();
                    baselineUltraExtraTabs.Clear();
                    baselineUltimateExtraTabs.Clear();
                    baselineNormalExtraTabs.AddRange(defNX);
                    baselineHyperExtraTabs.AddRange(defHX);
                    baselineUltraExtraTabs.AddRange(defUX);
                    baselineUltimateExtraTabs.AddRange(defUmX);
                }

                // A saved load clears the dirty flag, records the saved signature, then captures
                // the current state as the new baseline. An unsaved load sets the dirty flag and
                // schedules a refresh of the current-tab border.
                if (markAsSaved)
                {
                    isDirty = false;
                    UpdateLastSavedConfigSignature();
                    CaptureBaselineFromCurrent();
                }
                else
                {
                    isDirty = true;
                    ScheduleCurrentTabBorderUpdate();
                }

                // The edit history is reset to the loaded state, unless this load is itself being
                // driven by history application. In that case only the history buttons are
                // refreshed.
                if (!_mainEditHistoryApplying)
                    ResetMainEditHistoryFromCurrent();
                else
                    UpdateMainEditHistoryButtons();
            }
            finally
            {
                // Cleared before LoadUsDisplayNamesForCurrentProfile runs, so that step is not
                // covered by the loading flag.
                isLoadingConfig = false;
            }

            // USC キー名の表記を読込プロファイルに合わせる（プロファイルごと）
            try
            {
                // Failures here are swallowed, so a problem with the display names never undoes
                // the load above.
                LoadUsDisplayNamesForCurrentProfile();
            }
            catch { }
        }

        /// <summary>
        /// Copies only the overlapping prefix. With a 12-entry source and a 10-entry destination,
        /// entries 0–9 are written and nothing beyond the shorter length is touched. A null source
        /// entry becomes a new default ButtonConfig. Otherwise a new ButtonConfig is built from
        /// cloned Upper and Lower mappings, and only those two members are set.
        /// </summary>
        private static void CopyConfigArray(ButtonConfig[] src, ButtonConfig[] dst)
        {
            int count = Math.Min(src.Length, dst.Length);
            for (int i = 0; i < count; i++)
            {
                if (src[i] == null)
                {
                    dst[i] = new ButtonConfig();
                    continue;
                }

                dst[i] = new ButtonConfig
                {
                    Upper = CloneMapping(src[i].Upper),
                    Lower = CloneMapping(src[i].Lower)
                };
            }
        }

        /// <summary>
        /// Copies the mapping member by member into a new instance. The source is dereferenced
        /// directly, so it must not be null.
        /// </summary>
        private static MappingSetting CloneMapping(MappingSetting src)
        {
            return new MappingSetting
            {
                Mode = src.Mode,
                KeyText = src.KeyText,
                SpecialIndex = src.SpecialIndex,
                OtherIndex = src.OtherIndex,
                UseModifier = src.UseModifier,
                Shift = src.Shift,
                Ctrl = src.Ctrl,
                Alt = src.Alt,
                Win = src.Win,
                Turbo = src.Turbo,
                TurboSpeed = src.TurboSpeed
            };
        }

        /// <summary>
        /// Imports a zip profile into a fresh temporary folder and locates its profile.json. It
        /// copies that profile into the profile directory, selects and loads it, and remembers it
        /// as the last profile. The temporary folder is deleted in the finally block on every path,
        /// including the early return when profile.json is missing.
        /// </summary>
        private void ImportProfileViaDialog()
        {
            using var ofd = new OpenFileDialog
            {
                Title = Strings.ProfileImportDialogTitle,
                Filter = Strings.ProfileImportDialogFilter,
                InitialDirectory = Directory.Exists(profilesDir) ? profilesDir : AppDomain.CurrentDomain.BaseDirectory
            };

            if (ofd.ShowDialog(this) != DialogResult.OK)
                return;

            string zipPath = ofd.FileName;

            // The warning is shown only when there are real unsaved changes and the built message
            // is not empty. Answering No cancels before anything is extracted.
            if (HasActualUnsavedChanges())
            {
                string unsavedMsg = BuildUnsavedWarningMessage(
                    Strings.UnsavedActionImportOverwrite,
                    lastUnsavedKeyChanged,
                    lastUnsavedHudChanged,
                    lastUnsavedTabLayoutChanged,
                    lastUnsavedMainSettingsChanged,
                    lastUnsavedDetailLines);
                if (!string.IsNullOrEmpty(unsavedMsg))
                {
                    var unsavedResult = MessageBox.Show(
                        unsavedMsg,
                        Strings.UnsavedDialogTitle,
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);
                    if (unsavedResult == DialogResult.No)
                        return;
                }
            }

            // The GUID in "N" format is 32 hex digits with no hyphens, giving each import its own
            // temp folder.
            string tempDir = Path.Combine(Path.GetTempPath(), "HSC_import_" + Guid.NewGuid().ToString("N"));

            try
            {
                Directory.CreateDirectory(tempDir);
                SafeZipExtractor.ExtractToDirectory(zipPath, tempDir);

                string sourceRoot = tempDir;
                string? nameFromZip = null;

                string rootProfileJson = Path.Combine(tempDir, "profile.json");

                // Two zip layouts are accepted: profile.json at the archive root, or exactly one
                // top-level folder that holds it. For example, MyProf.zip containing
                // Gaming/profile.json imports from the Gaming folder under the base name "Gaming".
                // With several top-level folders, sourceRoot stays the temp root and the check
                // below fails.
                if (File.Exists(rootProfileJson))
                {
                    nameFromZip = Path.GetFileNameWithoutExtension(zipPath);
                }
                else
                {
                    var dirs = Directory.GetDirectories(tempDir);
                    if (dirs.Length == 1)
                    {
                        string profileDirCandidate = dirs[0];
                        string innerProfileJson = Path.Combine(profileDirCandidate, "profile.json");
                        if (File.Exists(innerProfileJson))
                        {
                            sourceRoot = profileDirCandidate;
                            nameFromZip = Path.GetFileName(profileDirCandidate);
                        }
                    }
                }

                string sourceProfileJson = Path.Combine(sourceRoot, "profile.json");
                if (!File.Exists(sourceProfileJson))
                {
                    MessageBox.Show(
                        Strings.ProfileImportMissingProfileJsonMessage,
                        Strings.ProfileImportErrorTitle,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    // This return sits inside the try, so the finally block still deletes the temp
                    // folder.
                    return;
                }

                // The zip file name is the fallback base name when the layout gave none.
                string baseName = string.IsNullOrWhiteSpace(nameFromZip)
                    ? Path.GetFileNameWithoutExtension(zipPath)
                    : nameFromZip!;

                // The destination folder is named by GetUniqueProfileName, not by the raw base
                // name.
                string profileName = GetUniqueProfileName(baseName);
                string destDir = BrivaNix.AppSettings.AppPaths.GetProfileDir(profileName);

                // The predicate matches the name Autosave in any case. Export passes the same
                // filter to CopyDirectoryRecursive.
                CopyDirectoryRecursive(sourceRoot, destDir, n => string.Equals(n, "Autosave", StringComparison.OrdinalIgnoreCase));

                // The flag is raised only around the programmatic combo update and cleared in
                // finally, so other code can tell this selection from a user's. The name is added
                // only if the combo does not list it yet.
                inProfileComboChange = true;
                try
                {
                    if (!comboProfile.Items.Contains(profileName))
                        comboProfile.Items.Add(profileName);
                    comboProfile.SelectedItem = profileName;
                }
                finally
                {
                    inProfileComboChange = false;
                }

                // The current name and active profile context are set before LoadProfileFromFile
                // runs. The last-profile name is persisted only after the load returns without
                // throwing.
                currentProfileName = profileName;
                BrivaNix.AppSettings.ProfileContext.SetActiveProfile(currentProfileName);
                LoadProfileFromFile(Path.Combine(destDir, "profile.json"));
                SaveLastProfileName(currentProfileName);

                MessageBox.Show(
                    Strings.ProfileImportDoneMessage,
                    Strings.ProfileImportDoneTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any failure from extraction through loading ends here with the exception
                // message. Files already copied to destDir are not removed.
                MessageBox.Show(
                    string.Format(Strings.ProfileImportFailedMessageFormat, ex.Message),
                    Strings.ProfileImportErrorTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                try
                {
                    if (Directory.Exists(tempDir))
                        Directory.Delete(tempDir, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Saves the current editing mode's UI into configs first, then serializes BuildRootConfig
        /// with ProfileJsonOptions. The active profile's folder is copied into tempRoot/&lt;chosen
        /// file name&gt;/ without Autosave, and the zip is built with its base directory included.
        /// Saving as Gaming.zip yields entries under Gaming/, the single-folder layout that import
        /// accepts.
        /// </summary>
        private void ExportProfileViaDialog()
        {
            using var sfd = new SaveFileDialog
            {
                Title = Strings.ProfileExportDialogTitle,
                Filter = Strings.ProfileExportDialogFilter,
                FileName = IsCurrentProfile(currentProfileName) ? DefaultFirstProfileName : currentProfileName,
                InitialDirectory = Directory.Exists(profilesDir) ? profilesDir : AppDomain.CurrentDomain.BaseDirectory
            };

            if (sfd.ShowDialog(this) != DialogResult.OK)
                return;

            // Flushes the on-screen values into the config arrays so BuildRootConfig sees the
            // latest edits.
            SaveConfigs(editingMode);

            var root = BuildRootConfig();
            string jsonText = JsonSerializer.Serialize(root, ProfileJsonOptions);

            string tempRoot = Path.Combine(Path.GetTempPath(), "HSC_export_" + Guid.NewGuid().ToString("N"));
            string tempBase = Path.GetFileNameWithoutExtension(sfd.FileName);
            string tempArchiveDir = Path.Combine(tempRoot, tempBase);

            try
            {
                Directory.CreateDirectory(tempArchiveDir);

                string activeDir = BrivaNix.AppSettings.AppPaths.GetProfileDir(currentProfileName);
                if (Directory.Exists(activeDir))
                {
                    CopyDirectoryRecursive(activeDir, tempArchiveDir, n => string.Equals(n, "Autosave", StringComparison.OrdinalIgnoreCase));
                }

                string jsonPathInTemp = Path.Combine(tempArchiveDir, "profile.json");
                // Written after the folder copy, so the freshly serialized profile.json replaces
                // any copy taken from the active profile folder.
                File.WriteAllText(jsonPathInTemp, jsonText);

                // ZipFile.CreateFromDirectory throws if the destination file exists, so an
                // existing file is deleted first.
                if (File.Exists(sfd.FileName))
                    File.Delete(sfd.FileName);
                System.IO.Compression.ZipFile.CreateFromDirectory(
                    tempArchiveDir,
                    sfd.FileName,
                    System.IO.Compression.CompressionLevel.Optimal,
                    true);

                MessageBox.Show(
                    Strings.ProfileExportDoneMessage,
                    Strings.ProfileExportDoneTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    string.Format(Strings.ProfileExportFailedMessageFormat, ex.Message),
                    Strings.ProfileExportErrorTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // Cleanup errors are swallowed so they never replace the result already reported
                // to the user.
                try
                {
                    if (Directory.Exists(tempRoot))
                        Directory.Delete(tempRoot, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Each message is first offered to the raw input manager, when one exists. Exceptions
        /// there are swallowed, and base.WndProc always runs afterward.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            try
            {
                hidRawInputManager?.ProcessMessage(ref m);
            }
            catch
            {
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Ignored before the UI is initialized, without a tab manager, during a mode switch and
        /// while loading. Otherwise a copy of the tab manager's current layout is stored for the
        /// editing mode and the form is marked dirty.
        /// </summary>
        private void TabManager_TabsChanged(object? sender, EventArgs e)
        {
            if (!uiInitialized) return;
            if (tabManager == null) return;
            if (isSwitchingMode) return;
            if (isLoadingConfig) return;

            var layout = CloneTabLayout(tabManager.BuildLayout());
            switch (editingMode)
            {
                case UiMode.Hyper: hyperTabLayout = layout; break;
                case UiMode.Ultra: ultraTabLayout = layout; break;
                case UiMode.Ultimate: ultimateTabLayout = layout; break;
                default: normalTabLayout = layout; break;
            }

            MarkDirty();
        }

        /// <summary>
        /// Tab indexes 0 and 1 have no entry in the extra-tab lists, so a page at index 4 maps to
        /// extra slot 2. The slot is clamped to 0..Count, and an empty config array is inserted
        /// into both the live and baseline lists so their positions stay aligned. The new page's
        /// rows are then built and colored.
        /// </summary>
        private void TabManager_TabAdded(object? sender, TabManager.TabPageChangedEventArgs e)
        {
            if (!uiInitialized) return;
            if (isSwitchingMode) return;
            if (isLoadingConfig) return;

            var mode = editingMode;
            if (e.Index < 2) return;

            int extraIndex = e.Index - 2;
            var list = GetExtraTabList(mode);
            var baselineList = GetBaselineExtraTabList(mode);

            if (extraIndex < 0) extraIndex = 0;
            if (extraIndex > list.Count) extraIndex = list.Count;
            list.Insert(extraIndex, CreateEmptyTabConfigArray());
            baselineList.Insert(extraIndex, CreateEmptyTabConfigArray());

            EnsureTabPageUiBuilt(e.Page);

            var accent = GetUiAccentColor();
            UpdateTabRowTextColors(e.Page, accent);
            UpdateCurrentTabBorderColors();
        }

        /// <summary>
        /// Uses the same index − 2 mapping as adding. Each list drops the entry only when the slot
        /// is within its own range, so a shorter baseline list is left unchanged.
        /// </summary>
        private void TabManager_TabRemoved(object? sender, TabManager.TabPageChangedEventArgs e)
        {
            if (!uiInitialized) return;
            if (isSwitchingMode) return;
            if (isLoadingConfig) return;

            var mode = editingMode;
            if (e.Index < 2) return;

            int extraIndex = e.Index - 2;
            var list = GetExtraTabList(mode);
            var baselineList = GetBaselineExtraTabList(mode);

            if (extraIndex >= 0 && extraIndex < list.Count)
                list.RemoveAt(extraIndex);
            if (extraIndex >= 0 && extraIndex < baselineList.Count)
                baselineList.RemoveAt(extraIndex);

            UpdateCurrentTabBorderColors();
        }

        /// <summary>
        /// Moves involving index 0 or 1 are ignored. The target slot is clamped to the last entry,
        /// so with 4 extras a move from tab 5 to tab 9 gives 3 → 7, clamped to 3. That makes it a
        /// no-op and the method returns. The baseline list is moved with its own clamp so both
        /// lists keep the same order.
        /// </summary>
        private void TabManager_TabMoved(object? sender, TabManager.TabMovedEventArgs e)
        {
            if (!uiInitialized) return;
            if (isSwitchingMode) return;
            if (isLoadingConfig) return;

            var mode = editingMode;
            if (e.OldIndex < 2 || e.NewIndex < 2) return;

            int oldExtra = e.OldIndex - 2;
            int newExtra = e.NewIndex - 2;
            var list = GetExtraTabList(mode);
            var baselineList = GetBaselineExtraTabList(mode);

            if (oldExtra < 0 || oldExtra >= list.Count) return;
            if (newExtra < 0) newExtra = 0;
            if (newExtra >= list.Count) newExtra = list.Count - 1;
            if (newExtra == oldExtra) return;

            MoveListItem<ButtonConfig[]>(list, oldExtra, newExtra);
            if (oldExtra < baselineList.Count)
            {
                if (newExtra >= baselineList.Count) newExtra = baselineList.Count - 1;
                if (newExtra >= 0)
                    MoveListItem<ButtonConfig[]>(baselineList, oldExtra, newExtra);
            }

            UpdateCurrentTabBorderColors();
        }

        /// <summary>
        /// A null or empty source gives an empty array. Null entries are copied as default
        /// TabLayoutInfo values, and each entry gets new objects carrying Title, IsFixed and
        /// Enabled.
        /// </summary>
        private static TabLayoutInfo[] CloneTabLayout(TabLayoutInfo[] src)
        {
            if (src == null || src.Length == 0)
                return Array.Empty<TabLayoutInfo>();

            var dst = new TabLayoutInfo[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                var t = src[i] ?? new TabLayoutInfo();
                dst[i] = new TabLayoutInfo
                {
                    Title   = t.Title,
                    IsFixed = t.IsFixed,
                    Enabled = t.Enabled
                };
            }
            return dst;
        }

        /// <summary>
        /// The tab count comes from the editing mode's layout and is clamped to 2–10, with a null
        /// layout counting as 2; a 12-entry layout gives 10. Config arrays are sized for that count
        /// before ApplyLayout creates the pages.
        /// </summary>
        private void ApplyTabLayoutForCurrentMode()
        {
            if (tabManager == null)
                return;

            TabLayoutInfo[] layout = editingMode switch
            {
                UiMode.Hyper    => hyperTabLayout,
                UiMode.Ultra    => ultraTabLayout,
                UiMode.Ultimate => ultimateTabLayout,
                _                => normalTabLayout
            };

            int desired = layout?.Length ?? 2;
            if (desired < 2) desired = 2;
            if (desired > 10) desired = 10;

            EnsureTabConfigCountForMode(editingMode, desired);
            tabManager.ApplyLayout(layout);
        }

        /// <summary>
        /// Seeds all four modes from the current tabs, giving each mode its own copy so later edits
        /// in one mode do not show up in another.
        /// </summary>
        private void InitializeTabLayoutsFromCurrentTabs()
        {
            if (tabManager == null)
                return;

            var current = CloneTabLayout(tabManager.BuildLayout());
            normalTabLayout   = CloneTabLayout(current);
            hyperTabLayout    = CloneTabLayout(current);
            ultraTabLayout    = CloneTabLayout(current);
            ultimateTabLayout = CloneTabLayout(current);
        }

        /// <summary>
        /// A ButtonRow[] in page.Tag marks a page whose rows are already built, so repeat calls
        /// return without rebuilding. A new page gets 12 rows, which are stored in the Tag before
        /// they are colored with the accent and reflowed.
        /// </summary>
        private void EnsureTabPageUiBuilt(TabPage? page)
        {
            if (page == null)
                return;

            // 既に UI が構築済みであれば何もしない
            if (page.Tag is ButtonRow[] _)
                return;

            var rows = new ButtonRow[12];
            BuildViewTab(page, rows);
            page.Tag = rows;

            var accent = GetUiAccentColor();
            foreach (var row in rows)
            {
                if (row?.Group != null)
                    row.Group.ForeColor = accent;
            }

            // 行の位置(Top/Left)を再配置
            ReflowTabButtonRows(page);
        }

        /// <summary>
        /// Creates the shared tooltip once. Delays are in milliseconds, and ShowAlways lets tips
        /// appear while the form is inactive.
        /// </summary>
        private void EnsureMainToolTip()
        {
            if (mainToolTip == null)
            {
                mainToolTip = new ToolTip
                {
                    AutoPopDelay = 8000,
                    InitialDelay = 400,
                    ReshowDelay = 100,
                    ShowAlways = true
                };
            }
        }

        /// <summary>
        /// Controls that are null are skipped, and any exception is swallowed, so refreshing
        /// tooltips never interrupts the caller.
        /// </summary>
        private void RefreshMainToolTips()
        {
            try
            {
                EnsureMainToolTip();

                if (btnKeyboardCleaningLock != null)
                    mainToolTip.SetToolTip(btnKeyboardCleaningLock, Strings.KeyboardCleaningLockToolTip);

                if (btnHudReset != null)
                    mainToolTip.SetToolTip(btnHudReset, Strings.HudResetButtonToolTip);

                if (chkHsHud != null)
                    mainToolTip.SetToolTip(chkHsHud, Strings.UsHudToolTip);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prefixes the message with "[USC:area]" and swallows logging failures.
        /// </summary>
        private void TraceUsc(string area, string message)
        {
            try
            {
                AppLogger.Full($"[USC:{area}] {message}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Null becomes empty, CR and LF become spaces, and the result is trimmed. Text longer than
        /// max is cut and "..." is appended, so 300 characters with the default 220 give 223
        /// characters. Any exception yields an empty string.
        /// </summary>
        private static string TraceClip(string? text, int max = 220)
        {
            try
            {
                string s = (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
                return s.Length <= max ? s : s.Substring(0, max) + "...";
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Strips modifier bits before naming the key, so F13 with Shift becomes "F13". If that
        /// fails, the full value's name is returned instead.
        /// </summary>
        private static string TraceKeyText(Keys key)
        {
            try
            {
                var baseKey = key & Keys.KeyCode;
                return baseKey.ToString();
            }
            catch
            {
                return key.ToString();
            }
        }

    }
}
