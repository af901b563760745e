/*
 * Handles several main-window jobs: it starts and ends decorator bypasses keyed to keyboard or
 * mouse keys, and it corrects stale Hyper/Ultra physical trigger flags. It also relabels the main
 * UI in the current language and re-lays out the top panel, and it switches the main UI between
 * the Classic and Web2 themes. ApplyLanguageToMainUI rewrites the text of each control that
 * exists, then walks each tab page's ButtonRow array through ApplyLanguageToRow and
 * ApplyLanguageToMapping, and finishes by laying out and redrawing state labels. For themes,
 * ApplyMainUiTheme blocks re-entry and picks a path. Web2 first records each control's Classic
 * look into mainUiThemeClassicSnapshot and then paints the palette; Classic reads those records
 * back. Both paths then redraw the visuals that depend on state.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Sockets; using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Text.Json;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.DualShock4;
using BrivaNix.Localization;
using BrivaNix.AppSettings;       // AppSettings の settings クラスを使うため
using BrivaNix.TrayApp;
using NAudio.CoreAudioApi;
using DecFloat = System.Decimal;

namespace BrivaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Starts a bypass owned by a keyboard/mouse key by reusing the controller-input routine
        /// with an owner id built from the key, so both input kinds share one bookkeeping path.
        /// </summary>
        private void BeginDecoratorBypassForKeyboardMouseInput(Keys inputKey, bool reqShift, bool reqCtrl, bool reqAlt, bool reqWin)
        {
            // Masking with Keys.KeyCode drops modifier flags, so Keys.A | Keys.Shift becomes
            // Keys.A; begin and end therefore build the same owner id even if the modifiers
            // changed between press and release.
            inputKey &= Keys.KeyCode;
            // A value with no key-code part, such as modifiers alone, has no owner id and is
            // ignored.
            if (inputKey == Keys.None)
                return;

            // The _NoLock callee is called only while _outputHoldLock is held, which serializes it
            // with other code taking that lock.
            lock (_outputHoldLock)
            {
                BeginDecoratorBypassForControllerInput_NoLock(
                    BuildKeyboardMouseDecoratorBypassOwnerId(inputKey),
                    reqShift,
                    reqCtrl,
                    reqAlt,
                    reqWin
                );
            }
        }

        /// <summary>
        /// Returns the callee's result for ending the bypass owned by this key, or false when the
        /// key has no key-code part; masking matches the begin side.
        /// </summary>
        private bool EndDecoratorBypassForKeyboardMouseInput(Keys inputKey)
        {
            inputKey &= Keys.KeyCode;
            if (inputKey == Keys.None)
                return false;

            lock (_outputHoldLock)
            {
                return EndDecoratorBypassForControllerInput_NoLock(
                    BuildKeyboardMouseDecoratorBypassOwnerId(inputKey)
                );
            }
        }


        /// <summary>
        /// Clears a Hyper or Ultra physical-down flag whose trigger key is not currently down, then
        /// recomputes that layer's pressed state; any exception is swallowed so callers need no
        /// guard of their own.
        /// </summary>
        private void RecoverPhysicalTriggerStatesFromLiveSnapshot_NoThrow()
        {
            try
            {
                // 離脱ロスト救済では id=0 の汎用 UpKey/awaiting を掃かないようにして、
                // Hyper/Ultra の物理トリガー状態だけを現在スナップショットで補正する。
                if (hyperPhysicalDown && hyperPhysicalTriggerKey.HasValue && !IsKeyCurrentlyDown(hyperPhysicalTriggerKey.Value))
                {
                    // The flag is cleared before UpdateHyperPressedState runs, so the
                    // recomputation sees the key as released.
                    hyperPhysicalDown = false;
                    UpdateHyperPressedState();
                }

                // Ultra is checked independently of Hyper, so both flags can be corrected in one
                // call.
                if (ultraPhysicalDown && ultraPhysicalTriggerKey.HasValue && !IsKeyCurrentlyDown(ultraPhysicalTriggerKey.Value))
                {
                    ultraPhysicalDown = false;
                    UpdateUltraPressedState();
                }
            }
            catch
            {
            }
        }

        // ---------------- Localization ----------------


        // メインUI（タブ以外）を現在言語に合わせて差し替え
        private void ApplyLanguageToMainUI()
        {
            // フォームタイトル
            this.Text = "Ultimate Shift Controller";

            // Header logo settings and its context menu text are refreshed only when the header
            // label exists.
            if (labelHeader != null)
            {
                ApplyHeaderLogoSettings();
                RefreshHeaderLogoContextMenuText();
            }

            // モードボタン
            if (btnModeNormal != null) btnModeNormal.Text = Strings.ModeNormalButton;
            if (btnModeHyper != null) btnModeHyper.Text = Strings.ModeHyperButton;
            if (btnModeUltra != null) btnModeUltra.Text = Strings.ModeUltraButton;
            if (btnModeUltimate != null) btnModeUltimate.Text = Strings.ModeUltimateButton;

            // Current Settings Summary
            if (labelShiftSummaryTitle != null) labelShiftSummaryTitle.Text = Strings.ShiftSummaryTitle;
            if (labelUltimateInfo != null) labelUltimateInfo.Text = Strings.UltimateInfoLabel;

            // This summary is refreshed again at the end, after row texts, tab texts and layout
            // have been updated.
            UpdateTriggerSummaryLabel();

            // トリガーキーラベル
            if (labelHyperKey != null) labelHyperKey.Text = Strings.HyperKeyLabel;
            if (labelUltraKey != null) labelUltraKey.Text = Strings.UltraKeyLabel;

            // 物理トリガー設定
            if (labelHyperPhysical != null) labelHyperPhysical.Text = Strings.HyperPhysicalInputLabel;
            if (labelUltraPhysical != null) labelUltraPhysical.Text = Strings.UltraPhysicalInputLabel;

            // ガイド
            if (labelGuide != null) labelGuide.Text = Strings.GuideText;

            // 現在Tab/全Tab消去ボタン
            if (btnClearCurrentTab != null) btnClearCurrentTab.Text = Strings.ResetCurrentTabButton;
            if (btnClearAllTabs != null) btnClearAllTabs.Text = Strings.ResetAllTabsButton;

            // プロファイルラベル
            if (labelProfile != null) labelProfile.Text = Strings.ProfileLabel;

            // プロファイルコンボのデフォルト項目（最上段）
            if (comboProfile != null && comboProfile.Items.Count > 0)
            {
                // The flag is raised while item 0 is replaced and the index reassigned, and the
                // finally block lowers it even if those steps throw, so code checking it can tell
                // the change is programmatic.
                inProfileComboChange = true;
                try
                {
                    // Only the top item is rewritten; the saved index is put back afterwards so
                    // the selected profile survives the text swap.
                    int sel = comboProfile.SelectedIndex;
                    comboProfile.BeginUpdate();
                    comboProfile.Items[0] = Strings.ProfileCurrentItem;
                    comboProfile.SelectedIndex = sel;
                }
                finally
                {
                    // EndUpdate has its own try so a failure there cannot skip clearing
                    // inProfileComboChange.
                    try { comboProfile.EndUpdate(); } catch { }
                    inProfileComboChange = false;
                }
            }

            // インポート/エクスポート/保存ボタン
            if (btnImport != null) btnImport.Text = Strings.ImportButtonText;
            if (btnExport != null) btnExport.Text = Strings.ExportButtonText;
            if (btnSave != null) btnSave.Text = Strings.SaveButtonText;
            if (btnOfuse != null) btnOfuse.Text = Strings.DonateOfuseButtonText;
            if (btnKoFi != null) btnKoFi.Text = Strings.DonateKoFiButtonText;
            if (btnHudReset != null) btnHudReset.Text = Strings.HudResetButtonText;
            UpdateKeyboardCleaningLockUi();

            RefreshMainToolTips();

            // 設定 / バージョン情報 / KEY LAYER クリーン
            if (btnSettings != null) btnSettings.Text = Strings.SettingsButtonText;
            if (btnAbout != null) btnAbout.Text = Strings.AboutButtonText;
            if (btnPressedClean != null) btnPressedClean.Text = Strings.PressedCleanButtonText;
            if (btnMainUndo != null) btnMainUndo.Text = Strings.MainUndoButtonText;
            if (btnMainRedo != null) btnMainRedo.Text = Strings.MainRedoButtonText;
            UpdateMainEditHistoryButtons();

            // ショートカットキーチェック（スイッチ式トグル文言切替、サイズ/位置は保持）
            if (chkHsHud != null) chkHsHud.Text = Strings.HsHudLabel;
            if (chkHsRock != null) chkHsRock.Text = Strings.HsRockLabel;
            if (chkHsTransparent != null) chkHsTransparent.Text = Strings.HsTransparentLabel;
            if (chkHsText != null) chkHsText.Text = Strings.HsTextLabel;

            // 一括REPEAT変換
            if (btnTurboBulkConvertCurrentTab != null)
            {
                btnTurboBulkConvertCurrentTab.Text = Strings.TurboBulkConvertButtonText;
                // The new text is fitted to the button's current width rather than resizing the
                // button.
                UiTextFit.SetTextFit(btnTurboBulkConvertCurrentTab, Strings.TurboBulkConvertButtonText, btnTurboBulkConvertCurrentTab.Width, 6);
            }

            // 連打Hz数値ボックスの範囲設定（最大16Hz）
            if (numTurboBulkCurrentTab != null)
            {
                // The rate range is fixed at 1 to 16 and the value is clamped into it, so a stored
                // 20 becomes 16 and 0 becomes 1.
                numTurboBulkCurrentTab.Minimum = 1m;
                numTurboBulkCurrentTab.Maximum = 16m;
                if (numTurboBulkCurrentTab.Value < numTurboBulkCurrentTab.Minimum)
                    numTurboBulkCurrentTab.Value = numTurboBulkCurrentTab.Minimum;
                if (numTurboBulkCurrentTab.Value > numTurboBulkCurrentTab.Maximum)
                    numTurboBulkCurrentTab.Value = numTurboBulkCurrentTab.Maximum;
            }

            // 下部テストエリア説明
            if (labelTestArea != null) labelTestArea.Text = Strings.TestAreaInfo;
            // Status labels are rebuilt so their prefixes and "none" texts follow the new
            // language.
            RefreshBottomStatusLabelsForLanguage();

            // トリガーコンボのデフォルト項目（最上段は未設定）
            if (comboHyperKey != null && comboHyperKey.Items.Count > 0)
            {
                // suppressTriggerKeyComboEvents is held for the swap and reselect and cleared in
                // finally even on failure.
                suppressTriggerKeyComboEvents = true;
                try
                {
                    int sel = comboHyperKey.SelectedIndex;
                    comboHyperKey.Items[0] = Strings.ComboUnset;
                    // A missing selection (-1) becomes 0, the unset entry, so the combo never ends
                    // up blank after relabeling.
                    comboHyperKey.SelectedIndex = sel < 0 ? 0 : sel;
                }
                finally
                {
                    suppressTriggerKeyComboEvents = false;
                }
            }

            // Same swap as the Hyper combo, using the same suppress flag.
            if (comboUltraKey != null && comboUltraKey.Items.Count > 0)
            {
                suppressTriggerKeyComboEvents = true;
                try
                {
                    int sel = comboUltraKey.SelectedIndex;
                    comboUltraKey.Items[0] = Strings.ComboUnset;
                    comboUltraKey.SelectedIndex = sel < 0 ? 0 : sel;
                }
                finally
                {
                    suppressTriggerKeyComboEvents = false;
                }
            }

            // 物理キー表示テキストボックスの現在状態を表示中の待受中/未設定/取得済み状態に合わせて更新
            if (txtHyperPhysical != null && !txtHyperPhysical.IsDisposed)
            {
                // Priority is an active capture, then unset (no stored text), then a captured key,
                // each with its own text color.
                if (activeHyperPhysicalCapture != null)
                {
                    txtHyperPhysical.Text = Strings.HyperPhysicalWaitingShort;
                    txtHyperPhysical.ForeColor = Color.LightSkyBlue;
                }
                else if (string.IsNullOrEmpty(hyperPhysicalTriggerText))
                {
                    txtHyperPhysical.Text = Strings.HyperPhysicalUnsetShort;
                    txtHyperPhysical.ForeColor = Color.LightSteelBlue;
                }
                else
                {
                    // When the key value is known its text is formatted from the key itself;
                    // otherwise the stored trigger text is used as is.
                    string raw = hyperPhysicalTriggerKey.HasValue
                        ? FormatPhysicalLayerTriggerKey(hyperPhysicalTriggerKey)
                        : hyperPhysicalTriggerText;
                    txtHyperPhysical.Text = FormatKeyCaptureDisplay(raw);
                    txtHyperPhysical.ForeColor = Color.White;
                }
            }

            // The Ultra physical box is refreshed by its own visibility routine rather than inline
            // like Hyper.
            UpdateUltraPhysicalUiVisibility();

            // 各ボタン行
            EnsureAllTabPagesUiBuilt();
            // Pages are built first so every tab already carries its row array in Tag before
            // relabeling.
            if (tabMain != null)
            {
                for (int t = 0; t < tabMain.TabPages.Count; t++)
                {
                    // Pages whose Tag is not a ButtonRow[] are skipped.
                    var rows = tabMain.TabPages[t].Tag as ButtonRow[];
                    if (rows == null) continue;

                    for (int i = 0; i < rows.Length; i++)
                    {
                        // Row numbers restart on every tab: the first row of each page is passed
                        // 1.
                        ApplyLanguageToRow(rows[i], i + 1);
                    }
                }
            }

            // タブ関連の表示テキストを現在言語へ更新
            tabManager?.UpdateLocalizationTexts();

            // システムトレイメニューの言語を即時反映
            trayManager?.UpdateMenuTexts();

            // Layout runs after all texts are set, since positions depend on final control widths.
            LayoutLocalizedTopPanel();

            UpdateTriggerSummaryLabel();
            UpdateModeButtonsVisual();
            UpdateTopModeVisibility();
            UpdateHyperStateLabel();
        }

        /// <summary>
        /// Keeps the top panel's buttons on a right-anchored chain and sizes the profile combo into
        /// the space left over.
        /// </summary>
        private void LayoutLocalizedTopPanel()
        {
            // Language / Donate / HUD Reset use fixed official button sizes for every language.
            // Do not call UiTextFit here, because shrink-to-fit measurement made the Language button
            // become 84x24 while Japanese text was applied. That tiny button then received the
            // 161px inset offset intended for wide buttons and Language + US disappeared off-screen.
            try
            {
                if (labelProfile != null)
                {
                    labelProfile.AutoSize = false;
                    // The profile label gets a fixed width of 74; its height is kept, or 18 when
                    // the current height is not positive.
                    labelProfile.Size = new Size(74, labelProfile.Height > 0 ? labelProfile.Height : 18);
                    labelProfile.TextAlign = ContentAlignment.MiddleLeft;
                }

                // ProfileコンボはBOMへ戻さず、Normalラベルと重ならないPROFILEラベル右側に配置する。
                if (labelProfile != null && comboProfile != null)
                {
                    // The combo starts 6px right of the fixed-width profile label.
                    int comboLeft = labelProfile.Left + labelProfile.Width + 6;
                    int comboTop = comboProfile.Top;
                    int right = 20;

                    // With ClientSize.Width 1000 and a 100px KoFi button, KoFi lands at
                    // 1000-20-100 = 880; a 90px Ofuse then lands at 880-6-90 = 784.
                    if (btnKoFi != null)
                        btnKoFi.Location = new Point(ClientSize.Width - right - btnKoFi.Width, btnKoFi.Top);
                    if (btnOfuse != null && btnKoFi != null)
                        btnOfuse.Location = new Point(btnKoFi.Left - 6 - btnOfuse.Width, btnOfuse.Top);
                    // HudReset and KeyboardCleaningLock share the same 20px right margin, each
                    // keeping its own Top, so they stack in one column.
                    if (btnHudReset != null)
                        btnHudReset.Location = new Point(ClientSize.Width - right - btnHudReset.Width, btnHudReset.Top);
                    if (btnKeyboardCleaningLock != null)
                        btnKeyboardCleaningLock.Location = new Point(ClientSize.Width - right - btnKeyboardCleaningLock.Width, btnKeyboardCleaningLock.Top);
                    // Export sits 6px left of HudReset and Import 6px left of Export, on the same
                    // chain.
                    if (btnExport != null && btnHudReset != null)
                        btnExport.Location = new Point(btnHudReset.Left - 6 - btnExport.Width, btnExport.Top);
                    if (btnImport != null && btnExport != null)
                        btnImport.Location = new Point(btnExport.Left - 6 - btnImport.Width, btnImport.Top);

                    // The combo may extend to 8px before Import; without Import its current right
                    // edge is the limit.
                    int availableProfileWidth = btnImport != null
                        ? btnImport.Left - 8
                        : comboLeft + comboProfile.Width;
                    // Width is clamped to 136..176: with comboLeft 100 and Import.Left 400 the
                    // space is 292, giving 176; with Import.Left 238 the space is 130, and the
                    // minimum 136 still wins.
                    int profileWidth = Math.Max(136, Math.Min(176, availableProfileWidth - comboLeft));

                    comboProfile.Location = new Point(comboLeft, comboTop);
                    comboProfile.Width = profileWidth;
                }

                // 日本語だけ、Donateボタンから離れた高位置にSHORTCUTS gvimを移す。
                // HUD Resetボタン直下の40pxでは余裕が足りず縦幅が詰まっていた。
                // Language/Donate/HUD側のボタン位置・アイコン/テキスト表示は崩さず、gvim見出しだけ独自化する。
                if (labelGuide != null)
                {
                    // Japanese is detected by a "ja" prefix on the language code, ignoring case.
                    bool isJaLayout = LanguageManager.CurrentCode.StartsWith("ja", StringComparison.OrdinalIgnoreCase);
                    int guideWidth = isJaLayout ? 188 : 132;
                    int guideRight = btnOfuse != null ? btnOfuse.Left - 10 : ClientSize.Width - 120;
                    // With Ofuse.Left 800, guideRight is 790; Japanese gives max(654, 602) = 654
                    // and other languages max(690, 658) = 690.
                    int guideLeft = Math.Max(isJaLayout ? 654 : 690, guideRight - guideWidth);
                    labelGuide.AutoSize = false;
                    // Clearing MaximumSize lets the fixed Size below apply.
                    labelGuide.MaximumSize = Size.Empty;
                    labelGuide.Location = new Point(guideLeft, 18);
                    labelGuide.Size = new Size(guideWidth, 34);
                    labelGuide.TextAlign = ContentAlignment.TopLeft;
                }
            }
            catch
            {
                // レイアウト変更失敗でアプリ全体を落とさず、従来位置のまま継続する。
            }
        }

        /// <summary>
        /// Each half has its own try, so a failure in the pressed label still lets the mapping
        /// labels update.
        /// </summary>
        private void RefreshBottomStatusLabelsForLanguage()
        {
            try
            {
                // The cached pressed text is emptied before the label is rebuilt from the current
                // inputs.
                _lastPressedLabelText = string.Empty;
                UpdatePressedLabelFromInputs();
            }
            catch
            {
                // On failure the label falls back to the localized prefix plus "none".
                if (labelPressed != null) labelPressed.Text = Strings.PressedPrefix + Strings.PressedNone;
            }

            try
            {
                bool refreshed = false;
                // While a modal UI is open the mapping is not refreshed, so the labels below show
                // the localized "none" texts.
                if (!IsUiModalOpen)
                    refreshed = RefreshControllerDebugMappingFromCurrentPressed();

                if (!refreshed)
                {
                    if (labelNormalMap != null) labelNormalMap.Text = Strings.NormalMapNone;
                    if (labelHyperMap != null) labelHyperMap.Text = Strings.HyperMapNone;
                    if (labelUltraMap != null) labelUltraMap.Text = Strings.UltraMapNone;
                    if (labelUltimateMap != null) labelUltimateMap.Text = Strings.UltimateMapNone;
                }
            }
            catch
            {
                if (labelNormalMap != null) labelNormalMap.Text = Strings.NormalMapNone;
                if (labelHyperMap != null) labelHyperMap.Text = Strings.HyperMapNone;
                if (labelUltraMap != null) labelUltraMap.Text = Strings.UltraMapNone;
                if (labelUltimateMap != null) labelUltimateMap.Text = Strings.UltimateMapNone;
            }
        }

        // 各ボタン行 (グループボックスタイトル＋ラジオボタン) を現在言語に合わせて差し替え
        private static void ApplyLanguageToRow(ButtonRow row, int buttonNo)
        {
            // buttonNo is the 1-based row position within its tab.
            if (row == null) return;

            if (row.Group != null)
            {
                // buttonNo fills the format placeholder; row 3 gets the group title for button 3.
                row.Group.Text = string.Format(Strings.ButtonGroupTitleFormat, buttonNo);
            }

            // Both mapping sets of the row are relabeled the same way.
            ApplyLanguageToMapping(row.Upper);
            ApplyLanguageToMapping(row.Lower);
        }

        // 1つのMappingControls (Normal/Hyper/Ultra × A/B) を現在言語に差し替え
        private static void ApplyLanguageToMapping(MappingControls m)
        {
            if (m == null) return;

            if (m.rKey != null) m.rKey.Text = Strings.ModeKeyInput;
            if (m.rSpecial != null) m.rSpecial.Text = Strings.ModeSpecial;
            if (m.rOther != null) m.rOther.Text = Strings.ModeOther;
            // Check box captions are fitted to each control's existing width.
            if (m.chkUseModifier != null) UiTextFit.SetTextFit(m.chkUseModifier, Strings.ModifierLabel, m.chkUseModifier.Width, 6);
            if (m.chkTurbo != null) UiTextFit.SetTextFit(m.chkTurbo, Strings.TurboLabel, m.chkTurbo.Width, 6);

            // スペシャルキーコンボの「先頭項目」を差し替え（以降の選択はそのまま）
            if (m.comboSpecial != null && m.comboSpecial.Items.Count > 0)
            {
                // The index is saved and restored around the swap, and -1 falls back to 0, the
                // unset entry.
                int sel = m.comboSpecial.SelectedIndex;
                m.comboSpecial.Items[0] = Strings.ComboUnset;
                m.comboSpecial.SelectedIndex = (sel < 0 ? 0 : sel);
            }

            // The other-key combo needs at least 11 items, because indices 0 through 10 are
            // rewritten in this fixed order; a shorter list is left untouched.
            if (m.comboOther != null && m.comboOther.Items.Count >= 11)
            {
                int sel = m.comboOther.SelectedIndex;
                m.comboOther.Items[0] = Strings.ComboUnset;
                m.comboOther.Items[1] = Strings.OtherMouseMiddle;
                m.comboOther.Items[2] = Strings.OtherMouseX1;
                m.comboOther.Items[3] = Strings.OtherMouseX2;
                m.comboOther.Items[4] = Strings.OtherPageUp;
                m.comboOther.Items[5] = Strings.OtherPageDown;
                m.comboOther.Items[6] = Strings.OtherHome;
                m.comboOther.Items[7] = Strings.OtherEnd;
                m.comboOther.Items[8] = Strings.OtherInsert;
                m.comboOther.Items[9] = Strings.OtherDelete;
                m.comboOther.Items[10] = Strings.OtherPrintScreen;
                m.comboOther.SelectedIndex = (sel < 0 ? 0 : sel);
            }
        }


        private bool IsWeb2ThemeEnabled()
        {
            // Whether Web2 is on depends only on the stored MainUiTheme value, read through
            // MainUiThemeOptions.
            return MainUiThemeOptions.IsWeb2(mainSettings?.MainUiTheme);
        }

        private void ToggleMainUiTheme(string theme)
        {
            if (mainSettings == null)
                return;

            // The mode is normalized, applied, saved, and then the logo menu text is refreshed.
            mainSettings.MainUiTheme = MainUiThemeOptions.NormalizeMode(theme);
            ApplyMainUiTheme();
            SaveMainSettings();
            RefreshHeaderLogoContextMenuText();
        }

        private void OpenMainUiThemeDesigner()
        {
            if (mainSettings == null)
                return;

            // The designer gets two callbacks: the first reapplies the theme and logo menu text
            // without saving, the second does the same and also saves mainSettings.
            using (var dlg = new MainUiThemeDesignerForm(mainSettings, () =>
            {
                ApplyMainUiTheme();
                RefreshHeaderLogoContextMenuText();
            }, () =>
            {
                ApplyMainUiTheme();
                SaveMainSettings();
                RefreshHeaderLogoContextMenuText();
            }))
            {
                // EnterUiModal is paired with ExitUiModal in finally, so the modal state unwinds
                // even if the dialog throws.
                EnterUiModal();

                try
                {
                    dlg.ShowDialog(this);
                }
                finally
                {
                    ExitUiModal();
                }
            }
        }

        // Web2テーマをタブ面だけの変更にしないため、メインUIの色適用は
        // このForm内を左右どちらから開いても同じClassicへ戻せるように、
        // 元表示スナップショットを持ち、Web2時は画面全体の部品へ含有色を適用する。
        private void ApplyMainUiTheme()
        {
            // A call that arrives while a theme is already being applied returns at once; the flag
            // is cleared in finally, including the early returns below.
            if (_applyingMainUiTheme)
                return;

            _applyingMainUiTheme = true;
            try
            {
                if (mainSettings == null)
                    return;

                // Nothing is themed before the UI is initialized and has controls.
                if (!uiInitialized && Controls.Count == 0)
                    return;

                // The stored value is normalized before IsWeb2ThemeEnabled reads it.
                mainSettings.MainUiTheme = MainUiThemeOptions.NormalizeMode(mainSettings.MainUiTheme);

                if (IsWeb2ThemeEnabled())
                    ApplyWeb2ThemeSafe();
                else
                    RestoreClassicThemeSafe();
            }
            catch
            {
            }
            finally
            {
                _applyingMainUiTheme = false;
            }
        }

        /// <summary>
        /// A control is recorded only the first time it is seen; capture runs at the start of every
        /// Web2 apply, so without this check a second apply would record Web2 colors as the Classic
        /// look.
        /// </summary>
        private void CaptureClassicThemeRecursive(Control parent)
        {
            try
            {
                if (!mainUiThemeClassicSnapshot.ContainsKey(parent))
                    mainUiThemeClassicSnapshot[parent] = new MainUiThemeSnapshot(parent);
            }
            catch
            {
            }

            try
            {
                // Children are visited in a separate try so a failing child walk keeps the
                // parent's record.
                foreach (Control child in parent.Controls)
                    CaptureClassicThemeRecursive(child);
            }
            catch
            {
            }
        }

        private void RestoreClassicThemeSafe()
        {
            try
            {
                // Only controls that were recorded are restored; controls added later keep their
                // current colors.
                RestoreClassicThemeRecursive(this);
                // A null palette is passed for the Classic accent bar.
                UpdateMainUiThemeAccentBar(null);

                // Restorerとの競合を避け、Classic状態へ戻した後の状態を直接描き直す。
                UpdateModeButtonsVisual();
                UpdateKeyboardCleaningLockUi();
                RefreshMainSaveButtonState();
                UpdateCurrentTabBorderColors();
                ApplyHeaderLogoSettings();
                Invalidate(true);
            }
            catch
            {
            }
        }

        private void RestoreClassicThemeRecursive(Control parent)
        {
            try
            {
                // Colors are always restored; type-specific settings only when the record holds a
                // value.
                if (mainUiThemeClassicSnapshot.TryGetValue(parent, out MainUiThemeSnapshot snap))
                {
                    parent.BackColor = snap.BackColor;
                    parent.ForeColor = snap.ForeColor;

                    if (parent is Button b)
                    {
                        if (snap.ButtonFlatStyle.HasValue)
                            b.FlatStyle = snap.ButtonFlatStyle.Value;
                        if (snap.ButtonUseVisualStyleBackColor.HasValue)
                            b.UseVisualStyleBackColor = snap.ButtonUseVisualStyleBackColor.Value;
                        if (snap.ButtonBorderColor.HasValue)
                            b.FlatAppearance.BorderColor = snap.ButtonBorderColor.Value;
                        if (snap.ButtonMouseOverBackColor.HasValue)
                            b.FlatAppearance.MouseOverBackColor = snap.ButtonMouseOverBackColor.Value;
                        if (snap.ButtonMouseDownBackColor.HasValue)
                            b.FlatAppearance.MouseDownBackColor = snap.ButtonMouseDownBackColor.Value;
                    }
                    else if (parent is TextBox tb)
                    {
                        if (snap.TextBoxBorderStyle.HasValue)
                            tb.BorderStyle = snap.TextBoxBorderStyle.Value;
                    }
                    else if (parent is NumericUpDown nud)
                    {
                        if (snap.NumericBorderStyle.HasValue)
                            nud.BorderStyle = snap.NumericBorderStyle.Value;
                    }
                    else if (parent is HighlightGroupBox hb)
                    {
                        if (snap.HighlightBorderColor.HasValue)
                            hb.BorderColor = snap.HighlightBorderColor.Value;
                    }
                    else if (parent is TabControlEx tx)
                    {
                        if (snap.TabStripBackColor.HasValue)
                            tx.StripBackColor = snap.TabStripBackColor.Value;
                        if (snap.TabOuterBorderColor.HasValue)
                            tx.OuterBorderColor = snap.TabOuterBorderColor.Value;
                        if (snap.TabSeparatorColor.HasValue)
                            tx.SeparatorColor = snap.TabSeparatorColor.Value;
                    }
                }

                // This loop shares the try with the restore above, so if a property set throws,
                // that control's children are not visited.
                foreach (Control child in parent.Controls)
                    RestoreClassicThemeRecursive(child);
            }
            catch
            {
            }
        }

        private void ApplyWeb2ThemeSafe()
        {
            try
            {
                // The Classic look is captured before any Web2 color is painted, including the
                // form's own colors set below.
                CaptureClassicThemeRecursive(this);
                var p = MainUiThemeOptions.PaletteFrom(mainSettings);

                BackColor = p.Back;
                ForeColor = p.Text;

                // The form's own colors are set directly because the recursive walk styles only
                // its child controls.
                ApplyWeb2ThemeRecursive(this, p);
                UpdateMainUiThemeAccentBar(p);

                // Restorerとの競合を避け、Web2状態へ切り替えた後のボタン見た目を直接描き直す。
                UpdateModeButtonsVisual();
                UpdateKeyboardCleaningLockUi();
                RefreshMainSaveButtonState();
                UpdateCurrentTabBorderColors();
                ApplyHeaderLogoSettings();
                Invalidate(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The first matching branch wins, so the TabControlEx and HighlightGroupBox checks sit
        /// ahead of the TabControl and GroupBox checks.
        /// </summary>
        private void ApplyWeb2ThemeRecursive(Control parent, MainUiThemePalette p)
        {
            try
            {
                foreach (Control control in parent.Controls)
                {
                    try
                    {
                        // Protected controls keep their look, but their children are still themed.
                        if (IsMainUiThemeProtectedControl(control))
                        {
                            if (control.HasChildren)
                                ApplyWeb2ThemeRecursive(control, p);
                            continue;
                        }

                        if (control is TabControlEx tabEx)
                        {
                            tabEx.BackColor = p.Back;
                            tabEx.ForeColor = p.Text;
                            tabEx.StripBackColor = p.Back;
                            tabEx.OuterBorderColor = p.Border;
                            // The separator uses the border color darkened by 0.35 rather than a
                            // separate palette entry.
                            tabEx.SeparatorColor = Darken(p.Border, 0.35);
                        }
                        else if (control is TabControl tab)
                        {
                            tab.BackColor = p.Back;
                            tab.ForeColor = p.Text;
                        }
                        else if (control is TabPage page)
                        {
                            page.BackColor = p.Back;
                            page.ForeColor = p.Text;
                        }
                        else if (control is HighlightGroupBox group)
                        {
                            group.BackColor = p.Card;
                            group.ForeColor = p.Text;
                            group.BorderColor = p.Border;
                        }
                        else if (control is GroupBox groupBox)
                        {
                            groupBox.BackColor = p.Card;
                            groupBox.ForeColor = p.Text;
                        }
                        else if (control is TextBox tb)
                        {
                            tb.BackColor = p.InputBack;
                            tb.ForeColor = p.InputText;
                            tb.BorderStyle = BorderStyle.FixedSingle;
                        }
                        else if (control is NumericUpDown nud)
                        {
                            nud.BackColor = p.InputBack;
                            nud.ForeColor = p.InputText;
                            nud.BorderStyle = BorderStyle.FixedSingle;
                        }
                        else if (control is ComboBox cmb)
                        {
                            // Combo boxes get fixed light colors whatever the palette holds.
                            cmb.BackColor = Color.FromArgb(246, 248, 255);
                            cmb.ForeColor = Color.FromArgb(8, 10, 18);
                        }
                        else if (control is Button btn)
                        {
                            ApplyWeb2Button(btn, p);
                        }
                        else if (control is CheckBox || control is RadioButton)
                        {
                            // Check boxes, radio buttons and labels take their surface color from
                            // the parent, so they match the card or background they sit on.
                            control.BackColor = GetWeb2ChildSurfaceColor(parent, p);
                            control.ForeColor = p.Text;
                        }
                        else if (control is Label label)
                        {
                            label.BackColor = GetWeb2ChildSurfaceColor(parent, p);
                            label.ForeColor = IsSubTextLabel(label) ? p.SubText : p.Text;
                        }
                        else if (control is Panel)
                        {
                            // Panels also derive their surface from the parent, through a separate
                            // helper.
                            control.BackColor = GetWeb2PanelSurfaceColor(parent, p);
                            control.ForeColor = p.Text;
                        }

                        // Children are styled after their parent, and the per-control try keeps
                        // one failure from stopping its siblings.
                        if (control.HasChildren)
                            ApplyWeb2ThemeRecursive(control, p);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }
    }
}
