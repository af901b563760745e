/*
 * Restores auto-saved main settings at startup, snapshots the key, HUD and tab state into a
 * RootConfig, keeps every mode's tab count and layout between 2 and 10, and detects unsaved
 * changes. UpdateLastSavedConfigSignature records a baseline as JSON signatures and cloned values.
 * HasActualUnsavedChanges later rebuilds the snapshot, compares it with that baseline category by
 * category, and stores the lastUnsaved flags and the localized detail lines that
 * BuildUnsavedDetailLines produces. The methods share the form's mainSettings, the four tab-layout
 * arrays, the HUD cache and the lastSaved fields. An exception in a signature builder is not
 * passed on: the builder returns an empty string.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using BrivaNix.AppSettings;
using BrivaNix.Localization;
namespace BrivaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Both auto-saves are checked up front. An auto-save that exists but fails to load, or
        /// loads as null, is cleared and dropped. If nothing usable remains, the method returns
        /// without showing a dialog. Answering anything but Yes clears every offered auto-save. Any
        /// exception in the whole flow clears both auto-saves.
        /// </summary>
        private void CheckAndOfferMainSettingsAutoSaveRestore()
        {
            try
            {
                bool hasMainAuto = MainSettingsManager.AutoSaveExists();
                bool hasPadNamesAuto = PadNamesSettingsManager.AutoSaveExists();

                if (!hasMainAuto && !hasPadNamesAuto)
                    return;

                MainSettings? mainAutoSettings = null;
                PadNamesSettings? padNamesAutoSettings = null;

                // A load failure counts the same as a null result, so a broken main-settings
                // auto-save is discarded rather than offered for restore.
                if (hasMainAuto && (!MainSettingsManager.TryLoadAutoSave(out mainAutoSettings) || mainAutoSettings == null))
                {
                    MainSettingsManager.ClearAutoSave();
                    hasMainAuto = false;
                }

                if (hasPadNamesAuto && (!PadNamesSettingsManager.TryLoadAutoSave(out padNamesAutoSettings) || padNamesAutoSettings == null))
                {
                    PadNamesSettingsManager.ClearAutoSave();
                    hasPadNamesAuto = false;
                }

                // This check runs again because the discards above may have emptied both
                // categories.
                if (!hasMainAuto && !hasPadNamesAuto)
                    return;

                // One bullet line is built per usable category, and the lines are joined with
                // newlines into the prompt's {0}. With both present the result is "- <main
                // settings>\n- <pad names>".
                var categoryLines = new List<string>();
                if (hasMainAuto)
                    categoryLines.Add("- " + Strings.AutoSaveCategoryMainSettings);
                if (hasPadNamesAuto)
                    categoryLines.Add("- " + Strings.AutoSaveCategoryPadNames);
                string categories = string.Join("\n", categoryLines);
                string message = string.Format(Strings.AutoSaveRestoreSettingsPrompt, categories);

                DialogResult result = MessageBox.Show(
                    this,
                    message,
                    Strings.AutoSaveRestoreSettingsTitle,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                // The dialog offers only Yes and No, so No, or closing the box, discards both
                // offered auto-saves without applying anything.
                if (result != DialogResult.Yes)
                {
                    if (hasMainAuto) MainSettingsManager.ClearAutoSave();
                    if (hasPadNamesAuto) PadNamesSettingsManager.ClearAutoSave();
                    return;
                }
                // Only these seven fields are copied from the auto-save. Every other member of
                // mainSettings, such as Translation, keeps its current value.
                if (hasMainAuto && mainAutoSettings != null)
                {
                    mainSettings.LanguageCode = mainAutoSettings.LanguageCode;
                    mainSettings.MinimizeToTray = mainAutoSettings.MinimizeToTray;
                    mainSettings.StartInTray = mainAutoSettings.StartInTray;
                    mainSettings.RunAtStartup = mainAutoSettings.RunAtStartup;
                    mainSettings.EnableXInput = mainAutoSettings.EnableXInput;
                    mainSettings.EnableHid = mainAutoSettings.EnableHid;
                    mainSettings.EnableJapaneseImeConvertKeyReconversion = mainAutoSettings.EnableJapaneseImeConvertKeyReconversion;
                }

                if (hasPadNamesAuto && padNamesAutoSettings != null)
                {
                    // New collections are built, so mainSettings does not share the dictionary or
                    // list instances of the loaded auto-save object. Null names or order become
                    // empty collections.
                    mainSettings.PadButtonNames = new Dictionary<string, string>(
                        padNamesAutoSettings.Names ?? new Dictionary<string, string>());
                    mainSettings.PadButtonNameOrder = new List<string>(
                        padNamesAutoSettings.Order ?? new List<string>());
                }

                // The language is switched before ApplyMainSettings runs. A failure is ignored so
                // the other restored settings still apply.
                try
                {
                    LanguageManager.ChangeLanguage(mainSettings.LanguageCode);
                }
                catch
                {
                    // ignore
                }

                ApplyMainSettings();
            }
            catch
            {
                // Each clear runs in its own try block, so a failure clearing one auto-save does
                // not stop the other from being cleared.
                try { MainSettingsManager.ClearAutoSave(); } catch { }
                try { PadNamesSettingsManager.ClearAutoSave(); } catch { }
            }
        }

        /// <summary>
        /// The match ignores case, so a name that differs from CurrentProfileKey only in letter
        /// case still counts as the current profile.
        /// </summary>
        private static bool IsCurrentProfile(string name)
        {
            return string.Equals(name, CurrentProfileKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The per-mode top and side config fields are assigned by reference, not copied. Trigger
        /// keys are stored as their ToString text, or null when no key is set. A checkbox that is
        /// null reads as false.
        /// </summary>
        private Form1.RootConfig BuildRootConfig()
        {
            Form1.RootConfig root = new()
            {
                NormalTop = normalTopConfig,
                HyperTop = hyperTopConfig,
                UltraTop = ultraTopConfig,
                UltimateTop = ultimateTopConfig,
                NormalSide = normalSideConfig,
                HyperSide = hyperSideConfig,
                UltraSide = ultraSideConfig,
                UltimateSide = ultimateSideConfig,
                NormalTabs = BuildTabsConfigForMode(Form1.UiMode.Normal),
                HyperTabs = BuildTabsConfigForMode(Form1.UiMode.Hyper),
                UltraTabs = BuildTabsConfigForMode(Form1.UiMode.Ultra),
                UltimateTabs = BuildTabsConfigForMode(Form1.UiMode.Ultimate),
                HyperKey = hyperTriggerKey?.ToString(),
                HyperPhysicalInput = hyperPhysicalTriggerText,
                UltraKey = ultraTriggerKey?.ToString(),
                UltraPhysicalInput = ultraPhysicalTriggerText,
                HsHud = chkHsHud?.Checked ?? false,
                HsRock = chkHsRock?.Checked ?? false,
                HsTransparent = chkHsTransparent?.Checked ?? false,
                HsText = chkHsText?.Checked ?? false
            };

            // The HUD values come from the live HUD form only while the HUD checkbox is checked
            // and the form exists and is not disposed.
            if ((chkHsHud?.Checked ?? false) && hudForm != null && !hudForm.IsDisposed)
            {
                root.HudIdleBackColor = hudForm.IdleColor.ToArgb();
                root.HudActiveBackColor = hudForm.ActiveColor.ToArgb();
                root.HudUltraBackColor = hudForm.UltraColor.ToArgb();
                root.HudUltimateBackColor = hudForm.UltimateColor.ToArgb();
                root.HudUltimateLuxuryEnabled = hudForm.UltimateLuxuryEnabled;
                root.HudLuxuryOutline = hudForm.LuxuryOutline;
                root.HudLuxuryGlow = hudForm.LuxuryGlow;
                root.HudLuxuryDoubleBorder = hudForm.LuxuryDoubleBorder;
                root.HudLuxuryStrength = hudForm.LuxuryStrength;
                root.HudLuxuryImageEnabled = hudForm.LuxuryImageEnabled;
                root.HudLuxuryImagePath = hudForm.LuxuryImagePath;
                root.HudLuxuryChallengerEnabled = hudForm.LuxuryChallengerEnabled;
                root.HudLuxuryUltimateBgOpacity = hudForm.LuxuryUltimateBgOpacityPercent;
                root.HudIdleTextColor = hudForm.IdleTextColor.ToArgb();
                root.HudActiveTextColor = hudForm.ActiveTextColor.ToArgb();
                root.HudIdleOpacity = hudForm.IdleOpacityPercent;
                root.HudActiveOpacity = hudForm.ActiveOpacityPercent;
                root.HudAlwaysShowLastAction = hudForm.AlwaysShowLastAction;
                root.HudAbbreviateModifiers = hudForm.AbbreviateModifiers;

                // The HUD form's position and size are saved as four separate integers.
                Rectangle b = hudForm.Bounds;
                root.HudX = b.X;
                root.HudY = b.Y;
                root.HudWidth = b.Width;
                root.HudHeight = b.Height;
            }
            else if (hudCacheValid)
            {
                // When the HUD is off or its form is gone, the cached values are used instead, so
                // a save still keeps the last known HUD appearance. If the cache is not valid
                // either, the HUD fields keep RootConfig's defaults.
                root.HudIdleBackColor = hudCachedIdleBackColor;
                root.HudActiveBackColor = hudCachedActiveBackColor;
                root.HudUltraBackColor = hudCachedUltraBackColor;
                root.HudUltimateBackColor = hudCachedUltimateBackColor;
                root.HudUltimateLuxuryEnabled = hudCachedUltimateLuxuryEnabled;
                root.HudLuxuryOutline = hudCachedLuxOutline;
                root.HudLuxuryGlow = hudCachedLuxGlow;
                root.HudLuxuryDoubleBorder = hudCachedLuxDoubleBorder;
                root.HudLuxuryStrength = hudCachedLuxStrength;
                root.HudLuxuryImageEnabled = hudCachedLuxuryImageEnabled;
                root.HudLuxuryImagePath = hudCachedLuxuryImagePath;
                root.HudLuxuryChallengerEnabled = hudCachedLuxChallenger;
                root.HudLuxuryUltimateBgOpacity = hudCachedLuxuryUltimateBgOpacity;
                root.HudIdleTextColor = hudCachedIdleTextColor;
                root.HudActiveTextColor = hudCachedActiveTextColor;
                root.HudIdleOpacity = hudCachedIdleOpacity;
                root.HudActiveOpacity = hudCachedActiveOpacity;
                root.HudAlwaysShowLastAction = hudCachedAlwaysShowLastAction;
                root.HudAbbreviateModifiers = hudCachedAbbreviateModifiers;

                root.HudX = hudCachedBounds.X;
                root.HudY = hudCachedBounds.Y;
                root.HudWidth = hudCachedBounds.Width;
                root.HudHeight = hudCachedBounds.Height;
            }

            // The layout arrays are stored by reference. A later edit to a layout entry therefore
            // also shows up in this root object.
            root.NormalTabsLayout = normalTabLayout;
            root.HyperTabsLayout = hyperTabLayout;
            root.UltraTabsLayout = ultraTabLayout;
            root.UltimateTabsLayout = ultimateTabLayout;

            // If BuildLayout throws, the exception is swallowed and Tabs keeps its default, so a
            // layout failure does not stop the snapshot.
            if (tabManager != null)
            {
                try
                {
                    root.Tabs = tabManager.BuildLayout();
                }
                catch
                {
                }
            }
            return root;
        }

        /// <summary>
        /// Index 0 holds the top config, index 1 the side config, and the extra tabs follow in
        /// order. The total is capped at 10. With 3 extra tabs the result has 5 entries. With 9
        /// extra tabs it has 10 entries, and the ninth extra tab is left out.
        /// </summary>
        private Form1.ButtonConfig[][] BuildTabsConfigForMode(Form1.UiMode mode)
        {
            var extraTabs = GetExtraTabList(mode);
            int totalTabs = 2 + extraTabs.Count;
            if (totalTabs < 2)
                totalTabs = 2;
            if (totalTabs > 10)
                totalTabs = 10;

            var result = new Form1.ButtonConfig[totalTabs][];
            result[0] = GetTopConfigArray(mode);
            result[1] = GetSideConfigArray(mode);

            for (int i = 2; i < totalTabs; i++)
            {
                int idx = i - 2;
                if (idx >= 0 && idx < extraTabs.Count)
                    result[i] = extraTabs[idx];
                else
                    result[i] = Form1.CreateEmptyTabConfigArray();
            }

            return result;
        }
        /// <summary>
        /// This overload maps true to Hyper and false to Normal, so Ultra and Ultimate cannot be
        /// reached through it.
        /// </summary>
        private Form1.ButtonConfig[][] BuildTabsConfigForMode(bool forHyper)
            => BuildTabsConfigForMode(forHyper ? Form1.UiMode.Hyper : Form1.UiMode.Normal);

        /// <summary>
        /// The result is the largest of 2, the tabs length and the layout length, capped at 10. For
        /// example, 4 tabs and a 6-entry layout give 6, and a 12-entry layout gives 10.
        /// </summary>
        private int GetDesiredTabCountFromRoot(Form1.UiMode mode, Form1.ButtonConfig[][]? tabs, TabLayoutInfo[]? layout)
        {
            int desired = 2;
            if (tabs != null && tabs.Length > desired)
                desired = tabs.Length;
            if (layout != null && layout.Length > desired)
                desired = layout.Length;

            if (desired < 2)
                desired = 2;
            if (desired > 10)
                desired = 10;

            return desired;
        }
        /// <summary>
        /// This overload uses the same true-to-Hyper, false-to-Normal mapping as the other bool
        /// overloads.
        /// </summary>
        private int GetDesiredTabCountFromRoot(bool forHyper, Form1.ButtonConfig[][]? tabs, TabLayoutInfo[]? layout)
            => GetDesiredTabCountFromRoot(forHyper ? Form1.UiMode.Hyper : Form1.UiMode.Normal, tabs, layout);
        /// <summary>
        /// The mode's tab storage is resized to the clamped count, then filled. When the file has
        /// no tabs array, the separate top and side arrays fill tabs 0 and 1 and every later tab is
        /// reset. Otherwise each tab present in the file is copied in, and any missing or null tab
        /// is reset. Tabs in the file beyond desiredCount are ignored.
        /// </summary>
        private void ApplyTabsConfigFromFile(Form1.UiMode mode, Form1.ButtonConfig[][]? tabs, int desiredCount, Form1.ButtonConfig[]? legacyTop, Form1.ButtonConfig[]? legacySide)
        {
            if (desiredCount < 2)
                desiredCount = 2;
            if (desiredCount > 10)
                desiredCount = 10;

            // This call runs before any GetTabConfigArray call below, and those calls read indices
            // up to desiredCount − 1.
            EnsureTabConfigCountForMode(mode, desiredCount);

            if (tabs == null || tabs.Length == 0)
            {
                // When a legacy array is null, tab 0 or tab 1 is left untouched and keeps its
                // current buttons.
                if (legacyTop != null)
                    Form1.CopyConfigArray(legacyTop, GetTabConfigArray(mode, 0));
                if (legacySide != null)
                    Form1.CopyConfigArray(legacySide, GetTabConfigArray(mode, 1));

                for (int i = 2; i < desiredCount; i++)
                {
                    var arr = GetTabConfigArray(mode, i);
                    // A reset replaces every element with a new ButtonConfig and keeps the array's
                    // length.
                    for (int b = 0; b < arr.Length; b++)
                        arr[b] = new Form1.ButtonConfig();
                }
                return;
            }

            for (int i = 0; i < desiredCount; i++)
            {
                var tabArr = GetTabConfigArray(mode, i);
                if (i < tabs.Length && tabs[i] != null)
                    Form1.CopyConfigArray(tabs[i], tabArr);
                else
                {
                    for (int b = 0; b < tabArr.Length; b++)
                        tabArr[b] = new Form1.ButtonConfig();
                }
            }
        }

        /// <summary>
        /// This overload only maps the bool to Hyper or Normal before delegating.
        /// </summary>
        private void ApplyTabsConfigFromFile(bool forHyper, Form1.ButtonConfig[][]? tabs, int desiredCount, Form1.ButtonConfig[]? legacyTop, Form1.ButtonConfig[]? legacySide)
            => ApplyTabsConfigFromFile(forHyper ? UiMode.Hyper : UiMode.Normal, tabs, desiredCount, legacyTop, legacySide);

        /// <summary>
        /// The result starts as a default layout of the clamped size. Title and Enabled are copied
        /// from the given layout up to the shorter length. Example: 3 entries with a desired count
        /// of 5 keep entries 0 to 2 from the file, and entries 3 and 4 get the default titles
        /// ending in 4 and 5.
        /// </summary>
        private TabLayoutInfo[] NormalizeLayout(TabLayoutInfo[]? layout, int desiredCount)
        {
            if (desiredCount < 2)
                desiredCount = 2;
            if (desiredCount > 10)
                desiredCount = 10;

            var result = BuildDefaultLayout(desiredCount);
            if (layout == null || layout.Length == 0)
                return result;

            int count = Math.Min(layout.Length, desiredCount);
            for (int i = 0; i < count; i++)
            {
                result[i].Title = layout[i].Title;
                result[i].Enabled = layout[i].Enabled;
                // IsFixed is recomputed instead of read from the file, so a saved value cannot
                // unpin the first two tabs or pin a later one.
                result[i].IsFixed = (i < 2); // 常に先頭2つを Fixed 扱い
            }
            return result;
        }

        /// <summary>
        /// Tabs 0 and 1 get the localized default titles. Every later tab gets the base title plus
        /// its 1-based number, so index 2 becomes base + "3". All tabs start enabled, and only the
        /// first two are fixed.
        /// </summary>
        private TabLayoutInfo[] BuildDefaultLayout(int tabCount)
        {
            if (tabCount < 2)
                tabCount = 2;
            if (tabCount > 10)
                tabCount = 10;

            var result = new TabLayoutInfo[tabCount];
            for (int i = 0; i < tabCount; i++)
            {
                string title;
                switch (i)
                {
                    case 0:
                        title = Strings.DefaultTab1Title;
                        break;
                    case 1:
                        title = Strings.DefaultTab2Title;
                        break;
                    default:
                        title = Strings.NewTabBaseTitle + (i + 1).ToString();
                        break;
                }

                result[i] = new TabLayoutInfo
                {
                    Title = title,
                    Enabled = true,
                    IsFixed = (i < 2)
                };
            }
            return result;
        }

        private string BuildCurrentTabLayoutSignature()
        {
            try
            {
                // A null layout is serialized as an empty array, so a null layout and an empty one
                // produce the same signature.
                var normalLayout = normalTabLayout ?? Array.Empty<TabLayoutInfo>();
                var hyperLayout = hyperTabLayout ?? Array.Empty<TabLayoutInfo>();
                var ultraLayout = ultraTabLayout ?? Array.Empty<TabLayoutInfo>();
                var ultimateLayout = ultimateTabLayout ?? Array.Empty<TabLayoutInfo>();
                // The four layouts are wrapped in one anonymous object with short keys, so all
                // modes are compared as a single JSON string.
                var payload = new
                {
                    N = normalLayout,
                    H = hyperLayout,
                    U = ultraLayout,
                    X = ultimateLayout
                };
                return JsonSerializer.Serialize(payload, ProfileJsonOptions);
            }
            catch
            {
                return string.Empty;
            }
        }

        private string BuildCurrentKeyConfigSignature(Form1.RootConfig root)
        {
            try
            {
                // Only the four tab arrays and the trigger keys and physical inputs go into this
                // signature. HUD and layout data are left out so each category can be flagged on
                // its own.
                var payload = new
                {
                    NormalTabs = root.NormalTabs,
                    HyperTabs = root.HyperTabs,
                    UltraTabs = root.UltraTabs,
                    UltimateTabs = root.UltimateTabs,
                    root.HyperKey,
                    root.UltraKey,
                    root.HyperPhysicalInput,
                    root.UltraPhysicalInput
                };
                return JsonSerializer.Serialize(payload, ProfileJsonOptions);
            }
            catch
            {
                return string.Empty;
            }
        }

        private string BuildCurrentHudConfigSignature(Form1.RootConfig root)
        {
            try
            {
                // Every HUD flag, color, luxury option, opacity and the position and size are
                // included, so even moving or resizing the HUD marks the HUD category as changed.
                var payload = new
                {
                    root.HsHud,
                    root.HsRock,
                    root.HsTransparent,
                    root.HsText,
                    root.HudIdleBackColor,
                    root.HudActiveBackColor,
                    root.HudUltraBackColor,
                    root.HudUltimateBackColor,
                    root.HudUltimateLuxuryEnabled,
                    root.HudLuxuryOutline,
                    root.HudLuxuryGlow,
                    root.HudLuxuryDoubleBorder,
                    root.HudLuxuryStrength,
                    root.HudLuxuryImageEnabled,
                    root.HudLuxuryImagePath,
                    root.HudLuxuryChallengerEnabled,
                    root.HudLuxuryUltimateBgOpacity,
                    root.HudIdleTextColor,
                    root.HudActiveTextColor,
                    root.HudIdleOpacity,
                    root.HudActiveOpacity,
                    root.HudAlwaysShowLastAction,
                    root.HudAbbreviateModifiers,
                    root.HudX,
                    root.HudY,
                    root.HudWidth,
                    root.HudHeight
                };
                return JsonSerializer.Serialize(payload, ProfileJsonOptions);
            }
            catch
            {
                return string.Empty;
            }
        }

        // ★ メイン設定（言語・翻訳・追加機能）の保存済み状態の署名。
        private string BuildCurrentMainSettingsSignature()
        {
            try
            {
                // The whole mainSettings object is serialized, so a change to any member the
                // serializer includes counts as a main-settings change.
                return JsonSerializer.Serialize(mainSettings, ProfileJsonOptions);
            }
            catch
            {
                return string.Empty;
            }
        }

        private string BuildCurrentVirtualSlotsSignature()
        {
            try
            {
                // The signature comes from MainSettingsManager. An exception yields an empty
                // string, as in the other signature builders.
                return MainSettingsManager.GetVirtualSlotsWorkingSignature();
            }
            catch
            {
                return string.Empty;
            }
        }

        // ★ 現在のキー/HUD/タブ配置 + 言語・翻訳・追加機能の状態から保存済み署名を更新し、
        //    差分なし状態 (lastUnsavedClassified=false) に戻す
        private void UpdateLastSavedConfigSignature()
        {
            // The root is built once, and every baseline is taken from it, so all baselines
            // describe the same moment.
            var root = BuildRootConfig();
            lastSavedHyperKeyText = root.HyperKey;
            lastSavedHyperPhysicalText = root.HyperPhysicalInput;
            lastSavedUltraPhysicalText = root.UltraPhysicalInput;
            lastSavedHsHud = root.HsHud;
            lastSavedHsRock = root.HsRock;
            lastSavedHsTransparent = root.HsTransparent;
            lastSavedHsText = root.HsText;
            // Layouts are cloned entry by entry, so later edits to the live TabLayoutInfo objects
            // do not change the baseline.
            lastSavedNormalTabsLayout = CloneTabLayoutArray(normalTabLayout);
            lastSavedHyperTabsLayout = CloneTabLayoutArray(hyperTabLayout);
            lastSavedUltraTabsLayout = CloneTabLayoutArray(ultraTabLayout);
            lastSavedUltimateTabsLayout = CloneTabLayoutArray(ultimateTabLayout);

            // The JSON of the whole root is stored next to the per-category signatures.
            lastSavedConfigSignature = JsonSerializer.Serialize(root, ProfileJsonOptions);
            lastSavedKeyConfigSignature = BuildCurrentKeyConfigSignature(root);
            lastSavedHudConfigSignature = BuildCurrentHudConfigSignature(root);
            lastSavedTabLayoutSignature = BuildCurrentTabLayoutSignature();
            lastSavedMainSettingsSignature = BuildCurrentMainSettingsSignature();
            lastSavedVirtualSlotsSignature = BuildCurrentVirtualSlotsSignature();
            // Translation is created if it is null, so Clone always has an object to work on. The
            // stored baseline is the Clone result, not the live reference.
            mainSettings.Translation ??= new TranslationSettings();
            lastSavedTranslationSettings = mainSettings.Translation.Clone();

            // All flags and the detail lines are reset because the new baseline now matches the
            // current state.
            lastUnsavedKeyChanged = false;
            lastUnsavedHudChanged = false;
            lastUnsavedTabLayoutChanged = false;
            lastUnsavedMainSettingsChanged = false;
            lastUnsavedDetailLines = Array.Empty<string>();

            // ★ 手動保存直後から画面下部の「*」状態を即時反映する。
            try { RefreshMainSaveButtonState(); } catch { }
        }

        /// <summary>
        /// A null array stays null, and an empty array becomes the shared empty array. A null entry
        /// is copied as a default TabLayoutInfo, so the clone never holds nulls.
        /// </summary>
        private static TabLayoutInfo[]? CloneTabLayoutArray(TabLayoutInfo[]? src)
        {
            if (src == null)
                return null;
            if (src.Length == 0)
                return Array.Empty<TabLayoutInfo>();

            var result = new TabLayoutInfo[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                var item = src[i] ?? new TabLayoutInfo();
                result[i] = new TabLayoutInfo
                {
                    Title = item.Title,
                    Enabled = item.Enabled,
                    IsFixed = item.IsFixed
                };
            }
            return result;
        }

        #region 設定変更検知・ガード
        /// <summary>
        /// SaveConfigs runs for the editing mode before the root is built, so the snapshot reflects
        /// the state after that call. The five current signatures are compared with the baseline by
        /// ordinal string equality. Example: changing only a HUD color sets just the HUD flag,
        /// isDirty becomes true, and the detail lines hold the HUD category line.
        /// </summary>
        private bool HasActualUnsavedChanges()
        {
            SaveConfigs(editingMode);
            var root = BuildRootConfig();

            // ★ 比較用署名がまだ無い初期化直後は、安全側として
            //    従来通り isDirty を見て保護するようにする
            if (lastSavedKeyConfigSignature == null ||
                lastSavedHudConfigSignature == null ||
                lastSavedTabLayoutSignature == null ||
                lastSavedMainSettingsSignature == null ||
                lastSavedVirtualSlotsSignature == null)
            {
                // Until every baseline signature exists, the result falls back to isDirty and
                // reports it only as a key change, with no detail lines.
                lastUnsavedKeyChanged = isDirty;
                lastUnsavedHudChanged = false;
                lastUnsavedTabLayoutChanged = false;
                lastUnsavedMainSettingsChanged = false;
                lastUnsavedDetailLines = Array.Empty<string>();
                return isDirty;
            }

            string keySig = BuildCurrentKeyConfigSignature(root);
            string hudSig = BuildCurrentHudConfigSignature(root);
            string tabSig = BuildCurrentTabLayoutSignature();
            string mainSig = BuildCurrentMainSettingsSignature();
            string virtualSig = BuildCurrentVirtualSlotsSignature();

            lastUnsavedKeyChanged = !string.Equals(keySig, lastSavedKeyConfigSignature, StringComparison.Ordinal);
            lastUnsavedHudChanged = !string.Equals(hudSig, lastSavedHudConfigSignature, StringComparison.Ordinal);
            lastUnsavedTabLayoutChanged = !string.Equals(tabSig, lastSavedTabLayoutSignature, StringComparison.Ordinal);
            // A main-settings change and a virtual-slot change share one flag and one category
            // line.
            lastUnsavedMainSettingsChanged =
                !string.Equals(mainSig, lastSavedMainSettingsSignature, StringComparison.Ordinal) ||
                !string.Equals(virtualSig, lastSavedVirtualSlotsSignature, StringComparison.Ordinal);

            // isDirty is overwritten here, so an earlier dirty mark is cleared when every
            // signature matches again.
            isDirty = lastUnsavedKeyChanged || lastUnsavedHudChanged || lastUnsavedTabLayoutChanged || lastUnsavedMainSettingsChanged;
            lastUnsavedDetailLines = BuildUnsavedDetailLines(root);
            // A failure in the refresh is ignored so it cannot change the value returned.
            try { RefreshMainSaveButtonState(); } catch { }
            return isDirty;
        }

        /// <summary>
        /// First comes one "changed" line for each flagged category. Then come before-and-after
        /// lines for the trigger texts and the four HS flags, then the translation details.
        /// UltraKey has no value line of its own, so its change shows only through the key category
        /// line.
        /// </summary>
        private string[] BuildUnsavedDetailLines(Form1.RootConfig currentRoot)
        {
            var lines = new List<string>();
            if (lastUnsavedKeyChanged)
                lines.Add(string.Format(Strings.UnsavedDetailsChangedOnlyFormat, Strings.UnsavedTermKeys));
            if (lastUnsavedHudChanged)
                lines.Add(string.Format(Strings.UnsavedDetailsChangedOnlyFormat, Strings.UnsavedTermHud));
            if (lastUnsavedTabLayoutChanged)
                lines.Add(string.Format(Strings.UnsavedDetailsChangedOnlyFormat, Strings.UnsavedTermTabs));
            if (lastUnsavedMainSettingsChanged)
                lines.Add(string.Format(Strings.UnsavedDetailsChangedOnlyFormat, Strings.UnsavedTermMainSettings));

            AddValueChangeIfDifferent(lines, Strings.HyperKeyLabel, DisplayHyperKey(lastSavedHyperKeyText), DisplayHyperKey(currentRoot.HyperKey));
            AddValueChangeIfDifferent(lines, Strings.HyperPhysicalInputLabel, DisplayHyperPhysicalInput(lastSavedHyperPhysicalText), DisplayHyperPhysicalInput(currentRoot.HyperPhysicalInput));
            AddValueChangeIfDifferent(lines, Strings.UltraPhysicalInputLabel, DisplayHyperPhysicalInput(lastSavedUltraPhysicalText), DisplayHyperPhysicalInput(currentRoot.UltraPhysicalInput));
            AddBoolChangeIfDifferent(lines, Strings.HsHudLabel, lastSavedHsHud, currentRoot.HsHud);
            AddBoolChangeIfDifferent(lines, Strings.HsRockLabel, lastSavedHsRock, currentRoot.HsRock);
            AddBoolChangeIfDifferent(lines, Strings.HsTransparentLabel, lastSavedHsTransparent, currentRoot.HsTransparent);
            AddBoolChangeIfDifferent(lines, Strings.HsTextLabel, lastSavedHsText, currentRoot.HsText);
            AppendTranslationUnsavedDetails(lines);
            return lines.ToArray();
        }
        #endregion

        /// <summary>
        /// Nothing is added when no translation baseline exists or the two clones have equal
        /// content. Otherwise one before-and-after line is added for each field whose displayed
        /// text differs.
        /// </summary>
        private void AppendTranslationUnsavedDetails(List<string> list)
        {
            if (lastSavedTranslationSettings == null)
                return;

            // Translation is created if it is null, so the Clone on the live settings has an
            // object to work on.
            mainSettings.Translation ??= new TranslationSettings();
            var before = lastSavedTranslationSettings.Clone();
            var after = mainSettings.Translation.Clone();
            if (before.ContentEquals(after))
                return;

            AddBoolChangeIfDifferent(list, Strings.SettingsTranslationEnable, before.Enabled, after.Enabled);
            AddValueChangeIfDifferent(list, Strings.TranslationShortcutLabel, DisplayUnset(before.Shortcut), DisplayUnset(after.Shortcut));
            AddValueChangeIfDifferent(list, Strings.TranslationPhysicalTriggerLabel, DisplayUnset(before.PhysicalTrigger), DisplayUnset(after.PhysicalTrigger));
            AddValueChangeIfDifferent(list, Strings.TranslationDefaultTargetLabel, DisplayUnset(before.DefaultTargetLanguage), DisplayUnset(after.DefaultTargetLanguage));
            AddValueChangeIfDifferent(list, Strings.UnsavedTranslationLastTarget, DisplayUnset(before.LastTargetLanguage), DisplayUnset(after.LastTargetLanguage));
            AddBoolChangeIfDifferent(list, Strings.TranslationAutoCopyLabel, before.AutoCopyOutgoingTranslation, after.AutoCopyOutgoingTranslation);
            AddValueChangeIfDifferent(list, Strings.TranslationAdditionalLanguageLabel, DisplayLanguageList(before.AdditionalLanguages), DisplayLanguageList(after.AdditionalLanguages));
            AddValueChangeIfDifferent(list, Strings.TranslationThemeLabel, DisplayTheme(before.ThemeMode), DisplayTheme(after.ThemeMode));
            AddValueChangeIfDifferent(list, Strings.TranslationBackgroundColorLabel, DisplayArgb(before.BackgroundArgb), DisplayArgb(after.BackgroundArgb));
            AddValueChangeIfDifferent(list, Strings.TranslationTextColorLabel, DisplayArgb(before.TextArgb), DisplayArgb(after.TextArgb));
            // Opacities are compared as whole-percent strings, for example "80%" against "100%".
            AddValueChangeIfDifferent(list, Strings.TranslationBackgroundOpacityLabel, $"{before.BackgroundOpacityPercent}%", $"{after.BackgroundOpacityPercent}%");
            AddValueChangeIfDifferent(list, Strings.TranslationTextOpacityLabel, $"{before.TextOpacityPercent}%", $"{after.TextOpacityPercent}%");
            AddValueChangeIfDifferent(list, Strings.TranslationFontLabel, DisplayUnset(before.FontFamily), DisplayUnset(after.FontFamily));
            // The size is formatted with "0.#", so 12 and 12.04 both show as "12" and produce no
            // line.
            AddValueChangeIfDifferent(list, Strings.TranslationFontSizeLabel, before.FontSize.ToString("0.#"), after.FontSize.ToString("0.#"));
            AddBoolChangeIfDifferent(list, Strings.TranslationFontBoldName, before.FontBold, after.FontBold);
            AddValueChangeIfDifferent(list, Strings.TranslationWrapCharactersLabel, before.WrapCharacters.ToString(), after.WrapCharacters.ToString());
            AddBoolChangeIfDifferent(list, Strings.TranslationBlankLineDetailedLabel, before.BlankLineAfterSentence, after.BlankLineAfterSentence);
            AddBoolChangeIfDifferent(list, Strings.TranslationAlwaysVisibleLabel, before.AlwaysVisible, after.AlwaysVisible);
            AddBoolChangeIfDifferent(list, Strings.TranslationAlwaysOnTopLabel, before.AlwaysOnTop, after.AlwaysOnTop);
            AddBoolChangeIfDifferent(list, Strings.TranslationLockedLabel, before.Locked, after.Locked);
            AddBoolChangeIfDifferent(list, Strings.TranslationClickThroughLabel, before.ClickThrough, after.ClickThrough);
            AddBoolChangeIfDifferent(list, Strings.TranslationBorderVisibleLabel, before.BorderVisible, after.BorderVisible);
            AddValueChangeIfDifferent(list, Strings.UnsavedTranslationBorderColor, DisplayArgb(before.BorderArgb), DisplayArgb(after.BorderArgb));
            AddValueChangeIfDifferent(list, Strings.TranslationBorderSizeLabel, before.BorderSize.ToString(), after.BorderSize.ToString());
            AddBoolChangeIfDifferent(list, Strings.TranslationFocusOnlyLabel, before.OperationUiFocusOnly, after.OperationUiFocusOnly);
            AddValueChangeIfDifferent(
                list,
                Strings.UnsavedTranslationWindowPosition,
                DisplayTranslationWindowPosition(before),
                DisplayTranslationWindowPosition(after));
            // The window size is shown as "width × height", and a change in either dimension gives
            // one line.
            AddValueChangeIfDifferent(
                list,
                Strings.UnsavedTranslationWindowSize,
                $"{before.WindowWidth} × {before.WindowHeight}",
                $"{after.WindowWidth} × {after.WindowHeight}");
        }

        /// <summary>
        /// Null or whitespace shows the unset label, and other values are trimmed. So " en " and
        /// "en" display the same and produce no change line.
        /// </summary>
        private static string DisplayUnset(string? value) =>
            string.IsNullOrWhiteSpace(value) ? Strings.UnsavedValueUnset : value.Trim();

        private static string DisplayLanguageList(IEnumerable<string?>? values)
        {
            // Blank entries are skipped and the rest are joined with ", ". For example, ["ja",
            // null, "fr"] gives "ja, fr". An empty result shows the unset label.
            string text = string.Join(", ", (values ?? Array.Empty<string?>()).Where(value => !string.IsNullOrWhiteSpace(value)));
            return text.Length == 0 ? Strings.UnsavedValueUnset : text;
        }

        /// <summary>
        /// "Light" and "Custom" are matched ignoring case. Any other value, null included, is shown
        /// as the dark theme.
        /// </summary>
        private static string DisplayTheme(string? value)
        {
            if (string.Equals(value, "Light", StringComparison.OrdinalIgnoreCase))
                return Strings.TranslationThemeLight;
            if (string.Equals(value, "Custom", StringComparison.OrdinalIgnoreCase))
                return Strings.TranslationThemeCustom;
            return Strings.TranslationThemeDark;
        }

        /// <summary>
        /// The unchecked cast to uint prints negative values as eight hex digits, so -1 becomes
        /// "#FFFFFFFF".
        /// </summary>
        private static string DisplayArgb(int argb) => $"#{unchecked((uint)argb):X8}";

        private static string DisplayTranslationWindowPosition(TranslationSettings settings)
        {
            // int.MinValue in either coordinate is treated as no saved position and is shown with
            // the restore-defaults label.
            return settings.WindowX == int.MinValue || settings.WindowY == int.MinValue
                ? Strings.TranslationRestoreDefaults
                : $"({settings.WindowX}, {settings.WindowY})";
        }

        /// <summary>
        /// A line is added only when the two values differ, and each value is shown as the
        /// localized on or off label.
        /// </summary>
        private static void AddBoolChangeIfDifferent(List<string> list, string label, bool beforeValue, bool afterValue)
        {
            if (beforeValue == afterValue)
                return;
            list.Add(string.Format(
                Strings.UnsavedDetailsLineFormat,
                label,
                beforeValue ? Strings.UnsavedValueOn : Strings.UnsavedValueOff,
                afterValue ? Strings.UnsavedValueOn : Strings.UnsavedValueOff));
        }

        private static void AddValueChangeIfDifferent(List<string> list, string label, string beforeValue, string afterValue)
        {
            // The comparison is an ordinal one on the display strings. Two values that format to
            // the same text therefore never produce a line.
            if (string.Equals(beforeValue, afterValue, StringComparison.Ordinal))
                return;
            list.Add(string.Format(Strings.UnsavedDetailsLineFormat, label, beforeValue, afterValue));
        }
    }
}
