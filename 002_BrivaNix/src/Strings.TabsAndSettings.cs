/*
 * Supplies the user-facing text for the HUD settings dialog, tab management, unsaved-change
 * warnings, the tray menu, the settings window, audio output and controller input options. Every
 * property is expression-bodied, so each read calls LanguageManager.T again rather than caching a
 * result. A caller that keeps the returned string keeps the old language after a switch and must
 * read the property again to follow it. Every property passes its own name as the key and a
 * Japanese default text as the second argument. Several texts are composite format strings whose
 * placeholder count callers must respect.
 */
namespace BrivaNix
{
    internal static partial class Strings
    {
        /// <summary>
        /// The Japanese default spells out a three-button choice: Yes saves and closes, No closes
        /// and discards the changes, and Cancel goes back. Whatever dialog shows this must map its
        /// Yes, No and Cancel buttons to those same actions, or the prompt will describe the wrong
        /// result.
        /// </summary>
        public static string LuxuryUnsavedClosePrompt => Localization.LanguageManager.T("LuxuryUnsavedClosePrompt", "未保存の変更があります。\n\nはい: 保存して閉じる\nいいえ: 保存せず閉じる（破棄）\nキャンセル: 戻る");
        public static string HudSettingsIdleTextLabel => Localization.LanguageManager.T("HudSettingsIdleTextLabel", "オフの文字色");
        public static string HudSettingsActiveTextLabel => Localization.LanguageManager.T("HudSettingsActiveTextLabel", "オンの文字色(共通)");
        public static string HudSettingsIdleOpacityLabel => Localization.LanguageManager.T("HudSettingsIdleOpacityLabel", "オフ透明度(%)");
        public static string HudSettingsActiveOpacityLabel => Localization.LanguageManager.T("HudSettingsActiveOpacityLabel", "オン透明度(%)");
        /// <summary>
        /// Labels a toggle that keeps the HUD visible even after the Hyper key is released.
        /// </summary>
        public static string HudSettingsAlwaysShow => Localization.LanguageManager.T("HudSettingsAlwaysShow", "常時表示（Hyperキーを離しても消さない）");
        /// <summary>
        /// The parenthesised "SC+Z" in the default shows the abbreviated modifier form this option
        /// produces.
        /// </summary>
        public static string HudSettingsAbbrev => Localization.LanguageManager.T("HudSettingsAbbrev", "修飾キーを短縮表示（SC+Z 形式）");
        public static string HudSettingsOk => Localization.LanguageManager.T("HudSettingsOk", "OK");
        public static string HudSettingsCancel => Localization.LanguageManager.T("HudSettingsCancel", "キャンセル");
        /// <summary>
        /// This header keeps a trailing colon and its neighbour for the changed column has none, so
        /// a translation that matches them must edit both entries.
        /// </summary>
        public static string HudSettingsOriginalColumnHeader => Localization.LanguageManager.T("HudSettingsOriginalColumnHeader", "元:");
        public static string HudSettingsChangedColumnHeader => Localization.LanguageManager.T("HudSettingsChangedColumnHeader", "変更後");
        public static string HudSettingsAxisXLabel => Localization.LanguageManager.T("HudSettingsAxisXLabel", "X");
        public static string HudSettingsAxisYLabel => Localization.LanguageManager.T("HudSettingsAxisYLabel", "Y");
        public static string HudSettingsAxisWLabel => Localization.LanguageManager.T("HudSettingsAxisWLabel", "W");
        public static string HudSettingsAxisHLabel => Localization.LanguageManager.T("HudSettingsAxisHLabel", "H");
        public static string HudSettingsMoveCenter => Localization.LanguageManager.T("HudSettingsMoveCenter", "中央に移動");
        public static string HudSettingsResetPosition => Localization.LanguageManager.T("HudSettingsResetPosition", "位置を元に戻す");
        public static string HudSettingsResetColors => Localization.LanguageManager.T("HudSettingsResetColors", "色を元に戻す");
        public static string HudSettingsResetAll => Localization.LanguageManager.T("HudSettingsResetAll", "すべて元に戻す");
        public static string HudSettingsPreviewHyperOn => Localization.LanguageManager.T("HudSettingsPreviewHyperOn", "US ON プレビュー");
        public static string HudSettingsPreviewNormal => Localization.LanguageManager.T("HudSettingsPreviewNormal", "通常状態プレビュー");
        /// <summary>
        /// Shown when no base opacity is known. It takes no argument, unlike
        /// HudSettingsOpacityBaseFormat below.
        /// </summary>
        public static string HudSettingsOpacityBaseUnknown => Localization.LanguageManager.T("HudSettingsOpacityBaseUnknown", "元: -");
        /// <summary>
        /// Takes one argument, the base opacity, placed before a literal percent sign; 80 gives "元:
        /// 80%". With string.Format, zero arguments throws a FormatException.
        /// </summary>
        public static string HudSettingsOpacityBaseFormat => Localization.LanguageManager.T("HudSettingsOpacityBaseFormat", "元: {0}%");
        /// <summary>
        /// Asks whether to discard the changed HUD settings. The answer decides whether edits made
        /// in the dialog are thrown away.
        /// </summary>
        public static string HudSettingsDiscardMessage => Localization.LanguageManager.T("HudSettingsDiscardMessage", "US HUD の設定が変更されています。破棄してよろしいですか？");
        /// <summary>
        /// The four colour summary formats each take two arguments: {0} is the original colour and
        /// {1} the current one, in that order.
        /// </summary>
        public static string HudSettingsSummaryIdleBackFormat => Localization.LanguageManager.T("HudSettingsSummaryIdleBackFormat", "オフ背景: 元 {0} / 現 {1}");
        public static string HudSettingsSummaryActiveBackFormat => Localization.LanguageManager.T("HudSettingsSummaryActiveBackFormat", "オン背景: 元 {0} / 現 {1}");
        public static string HudSettingsSummaryIdleTextFormat => Localization.LanguageManager.T("HudSettingsSummaryIdleTextFormat", "オフ文字: 元 {0} / 現 {1}");
        public static string HudSettingsSummaryActiveTextFormat => Localization.LanguageManager.T("HudSettingsSummaryActiveTextFormat", "オン文字: 元 {0} / 現 {1}");
        /// <summary>
        /// Takes the original and current off-state opacity as {0} and {1}. For example 80 and 60
        /// give "透明度:   オフ 元 80% / 現 60%".
        /// </summary>
        public static string HudSettingsSummaryOpacityIdleFormat => Localization.LanguageManager.T("HudSettingsSummaryOpacityIdleFormat", "透明度:   オフ 元 {0}% / 現 {1}%");
        /// <summary>
        /// Starts with four U+3000 ideographic spaces in place of the "透明度:" label, so this
        /// on-state row lines up under the off-state row above it. It takes the original and
        /// current on-state opacity as {0} and {1}.
        /// </summary>
        public static string HudSettingsSummaryOpacityActiveFormat => Localization.LanguageManager.T("HudSettingsSummaryOpacityActiveFormat", "\u3000\u3000\u3000\u3000オン 元 {0}% / 現 {1}%");
        /// <summary>
        /// Takes four arguments: {0} and {1} are the original X and Y, {2} and {3} the current X
        /// and Y. For example 10, 20, 30, 40 give "位置:     元 (10, 20) / 現 (30, 40)".
        /// </summary>
        public static string HudSettingsSummaryPositionFormat => Localization.LanguageManager.T("HudSettingsSummaryPositionFormat", "位置:     元 ({0}, {1}) / 現 ({2}, {3})");
        /// <summary>
        /// Also takes four arguments: {0}×{1} is the original width and height, {2}×{3} the current
        /// ones. The padding after each colon keeps the values aligned with the position and
        /// opacity summary lines.
        /// </summary>
        public static string HudSettingsSummarySizeFormat => Localization.LanguageManager.T("HudSettingsSummarySizeFormat", "サイズ:   元 {0}×{1} / 現 {2}×{3}");
        
        /// <summary>
        /// Default titles for the first two tabs. NewTabBaseTitle below is only the bare base word
        /// "TAB", without a number.
        /// </summary>
        public static string DefaultTab1Title => Localization.LanguageManager.T("DefaultTab1Title", "TAB 1");
        public static string DefaultTab2Title => Localization.LanguageManager.T("DefaultTab2Title", "TAB 2");
        public static string NewTabBaseTitle => Localization.LanguageManager.T("NewTabBaseTitle", "TAB");
        public static string TabContextAdd => Localization.LanguageManager.T("TabContextAdd", "タブを追加");
        /// <summary>
        /// The trailing ellipsis marks that renaming opens further input rather than acting at
        /// once.
        /// </summary>
        public static string TabContextRename => Localization.LanguageManager.T("TabContextRename", "名前を変更...");
        public static string TabContextMoveLeft => Localization.LanguageManager.T("TabContextMoveLeft", "左へ移動");
        public static string TabContextMoveRight => Localization.LanguageManager.T("TabContextMoveRight", "右へ移動");
        public static string TabContextDelete => Localization.LanguageManager.T("TabContextDelete", "タブを削除");
        public static string TabDeleteConfirmTitle => Localization.LanguageManager.T("TabDeleteConfirmTitle", "タブ削除");
        /// <summary>
        /// The default warns that deleting a tab cannot be undone.
        /// </summary>
        public static string TabDeleteConfirmMessage => Localization.LanguageManager.T("TabDeleteConfirmMessage", "このタブを削除しますか？\n（元に戻すことはできません）");
        /// <summary>
        /// Shown instead of the delete confirmation when the tab in question may not be deleted.
        /// </summary>
        public static string TabCannotDeleteFixedMessage => Localization.LanguageManager.T("TabCannotDeleteFixedMessage", "このタブは削除できません。");
        public static string TabAddConfirmTitle => Localization.LanguageManager.T("TabAddConfirmTitle", "タブ追加");
        public static string TabAddConfirmMessage => Localization.LanguageManager.T("TabAddConfirmMessage", "新しいタブを追加しますか？");
        /// <summary>
        /// Takes one argument, the maximum tab count; 8 would give "タブは最大8個まで作成できます。".
        /// </summary>
        public static string TabMaxCountReachedMessage => Localization.LanguageManager.T("TabMaxCountReachedMessage", "タブは最大{0}個まで作成できます。");
        
        /// <summary>
        /// These four terms name the kinds of unsaved state: key settings, HUD window information,
        /// tab layout and in-app settings. They are candidates for {0} in the unsaved warning
        /// formats below.
        /// </summary>
        public static string UnsavedTermKeys => Localization.LanguageManager.T("UnsavedTermKeys", "ボタン等のキー設定");
        public static string UnsavedTermHud => Localization.LanguageManager.T("UnsavedTermHud", "US HUD のウィンドウ情報");
        public static string UnsavedTermTabs => Localization.LanguageManager.T("UnsavedTermTabs", "タブ構成");
        public static string UnsavedTermMainSettings => Localization.LanguageManager.T("UnsavedTermMainSettings", "USC内設定");
        
        /// <summary>
        /// The default is a full-width slash, suited to separating several unsaved terms inside one
        /// sentence.
        /// </summary>
        public static string UnsavedTermSeparator => Localization.LanguageManager.T("UnsavedTermSeparator", "／");
        /// <summary>
        /// Takes two arguments: {0} comes before "が保存されていません。" ("is not saved") and {1} follows
        /// that sentence directly. With string.Format, passing only one argument throws a
        /// FormatException.
        /// </summary>
        public static string UnsavedWarningFormat => Localization.LanguageManager.T("UnsavedWarningFormat", "{0}が保存されていません。{1}");
        /// <summary>
        /// Same sentence as UnsavedWarningFormat but with only {0}, for use where the action
        /// question is shown apart from the header.
        /// </summary>
        public static string UnsavedWarningHeaderFormat => Localization.LanguageManager.T("UnsavedWarningHeaderFormat", "{0}が保存されていません。");
        public static string UnsavedDialogTitle => Localization.LanguageManager.T("UnsavedDialogTitle", "確認");
        /// <summary>
        /// The three action questions ask whether to exit, switch profile, or import and overwrite.
        /// Each fits the {1} slot of UnsavedWarningFormat.
        /// </summary>
        public static string UnsavedActionExit => Localization.LanguageManager.T("UnsavedActionExit", "終了してもよろしいですか？");
        public static string UnsavedActionSwitchProfile => Localization.LanguageManager.T("UnsavedActionSwitchProfile", "プロファイルを切り替えてよろしいですか？");
        public static string UnsavedActionImportOverwrite => Localization.LanguageManager.T("UnsavedActionImportOverwrite", "インポートして上書きしてよろしいですか？");
        public static string UnsavedDetailsHeader => Localization.LanguageManager.T("UnsavedDetailsHeader", "未保存の変更内容：");
        /// <summary>
        /// Takes one argument, the item name, and reports only that it changed, with no values.
        /// </summary>
        public static string UnsavedDetailsChangedOnlyFormat => Localization.LanguageManager.T("UnsavedDetailsChangedOnlyFormat", "・{0}: 変更あり");
        /// <summary>
        /// Takes three arguments: the item name, the old value and the new value, joined by an
        /// arrow. For example "音量", 50, 80 give "・音量: 50 → 80".
        /// </summary>
        public static string UnsavedDetailsLineFormat => Localization.LanguageManager.T("UnsavedDetailsLineFormat", "・{0}: {1} → {2}");
        /// <summary>
        /// On, off and unset words meant for the value slots of UnsavedDetailsLineFormat.
        /// </summary>
        public static string UnsavedValueOn => Localization.LanguageManager.T("UnsavedValueOn", "ON");
        public static string UnsavedValueOff => Localization.LanguageManager.T("UnsavedValueOff", "OFF");
        /// <summary>
        /// Same default text as SettingsTrayRestoreShortcutUnset and SettingsHidHideTargetAuto, but
        /// under its own key, so each can be translated differently.
        /// </summary>
        public static string UnsavedValueUnset => Localization.LanguageManager.T("UnsavedValueUnset", "未設定");

        // Tray / NotifyIcon
        public static string TrayMenuShow => Localization.LanguageManager.T("TrayMenuShow", "表示");
        public static string TrayMenuHide => Localization.LanguageManager.T("TrayMenuHide", "隠す");
        public static string TrayMenuSettings => Localization.LanguageManager.T("TrayMenuSettings", "設定");
        public static string TrayMenuAbout => Localization.LanguageManager.T("TrayMenuAbout", "About");
        public static string TrayMenuExit => Localization.LanguageManager.T("TrayMenuExit", "終了");
        public static string TrayBalloonTitle => Localization.LanguageManager.T("TrayBalloonTitle", "Ultimate Shift Controller");
        /// <summary>
        /// The default tells the user the window went to the tray and a double-click brings it
        /// back.
        /// </summary>
        public static string TrayBalloonMinimized => Localization.LanguageManager.T("TrayBalloonMinimized", "トレイに格納しました。ダブルクリックで戻せます。");

        // Settings window (tray / language)
        public static string SettingsTitle => Localization.LanguageManager.T("SettingsTitle", "設定");
        public static string SettingsLanguageLabel => Localization.LanguageManager.T("SettingsLanguageLabel", "言語");
        public static string SettingsImportLanguage => Localization.LanguageManager.T("SettingsImportLanguage", "インポート");
        public static string SettingsTrayGroup => Localization.LanguageManager.T("SettingsTrayGroup", "タスクトレイ");
        public static string SettingsMinimizeToTray => Localization.LanguageManager.T("SettingsMinimizeToTray", "最小化でトレイへ");
        public static string SettingsStartInTray => Localization.LanguageManager.T("SettingsStartInTray", "起動時トレイへ");
        public static string SettingsTrayRestoreShortcutLabel => Localization.LanguageManager.T("SettingsTrayRestoreShortcutLabel", "呼び出しショートカット");
        public static string SettingsTrayRestoreShortcutUnset => Localization.LanguageManager.T("SettingsTrayRestoreShortcutUnset", "未設定");
        /// <summary>
        /// Shown while waiting for a key; the default notes that a right-click clears the shortcut.
        /// </summary>
        public static string SettingsTrayRestoreShortcutWaiting => Localization.LanguageManager.T("SettingsTrayRestoreShortcutWaiting", "入力待機中…（右クリックで解除）");
        /// <summary>
        /// The hint says a left-click starts waiting, a right-click clears, and that any key or
        /// button except the left and right mouse clicks can be registered.
        /// </summary>
        public static string SettingsTrayRestoreShortcutHint => Localization.LanguageManager.T("SettingsTrayRestoreShortcutHint", "左クリックで入力待機、右クリックで解除。左右クリック以外のキー / ボタンを登録できます。");
        public static string SettingsStartupGroup => Localization.LanguageManager.T("SettingsStartupGroup", "スタートアップ");
        /// <summary>
        /// Labels the option to start the app when Windows starts.
        /// </summary>
        public static string SettingsRunAtStartup => Localization.LanguageManager.T("SettingsRunAtStartup", "Windows起動時に自動起動");

        // Audio output settings
        public static string AudioOutputSettingsGroup => Localization.LanguageManager.T("AudioOutputSettingsGroup", "音声出力");
        public static string AudioOutputOpenSettingsButton => Localization.LanguageManager.T("AudioOutputOpenSettingsButton", "設定");
        public static string AudioOutputSettingsTitle => Localization.LanguageManager.T("AudioOutputSettingsTitle", "音声出力設定");
        public static string AudioOutputPlaybackBackendLabel => Localization.LanguageManager.T("AudioOutputPlaybackBackendLabel", "再生方式");
        /// <summary>
        /// The two backend names keep the same default text in every language, since they name the
        /// audio APIs themselves.
        /// </summary>
        public static string AudioOutputPlaybackBackendWaveOut => Localization.LanguageManager.T("AudioOutputPlaybackBackendWaveOut", "WaveOut");
        public static string AudioOutputPlaybackBackendDirectSound => Localization.LanguageManager.T("AudioOutputPlaybackBackendDirectSound", "DirectSound");
        public static string AudioOutputDeviceLabel => Localization.LanguageManager.T("AudioOutputDeviceLabel", "メイン再生デバイス");
        /// <summary>
        /// Label for the system default output device entry in the device list.
        /// </summary>
        public static string AudioOutputDeviceDefault => Localization.LanguageManager.T("AudioOutputDeviceDefault", "プライマリ サウンド ドライバー");
        public static string AudioOutputRefreshButton => Localization.LanguageManager.T("AudioOutputRefreshButton", "更新");
        public static string AudioOutputMasterVolumeLabel => Localization.LanguageManager.T("AudioOutputMasterVolumeLabel", "マスター音量(%)");
        /// <summary>
        /// The hint gives the volume scale: 1 is the minimum, 100 is the unchanged level and 400
        /// amplifies.
        /// </summary>
        public static string AudioOutputMasterVolumeHint => Localization.LanguageManager.T("AudioOutputMasterVolumeHint", "1=最小 100=元 400=増幅");
        public static string AudioOutputTestButton => Localization.LanguageManager.T("AudioOutputTestButton", "テスト再生");
        public static string AudioOutputStopButton => Localization.LanguageManager.T("AudioOutputStopButton", "停止");
        /// <summary>
        /// The hint says all sounds the app plays go to this output, so they can be routed to
        /// another device to keep them off a stream.
        /// </summary>
        public static string AudioOutputHint => Localization.LanguageManager.T("AudioOutputHint", "USCで鳴る音をまとめてこの出力先へ送ります。配信に乗せたくない時は別デバイスへ逃がせます。");
        /// <summary>
        /// Takes three arguments, and the third is followed by a percent sign. Going by the labels
        /// above it, these are likely the playback method, the device and the master volume; for
        /// example "WaveOut", a device name and 100 give "WaveOut / &lt;device&gt; / 音量 100%".
        /// </summary>
        public static string AudioOutputSummaryFormat => Localization.LanguageManager.T("AudioOutputSummaryFormat", "{0} / {1} / 音量 {2}%");
        public static string SettingsControllersGroup => Localization.LanguageManager.T("SettingsControllersGroup", "コントローラ入力");
        /// <summary>
        /// The label marks this pad input kill option as recommended.
        /// </summary>
        public static string SettingsEnableHidHide => Localization.LanguageManager.T("SettingsEnableHidHide", "HidHideでパッドの入力キルを有効化（推奨）");
        public static string SettingsHidHideStatusDetected => Localization.LanguageManager.T("SettingsHidHideStatusDetected", "HidHide: 検出");
        public static string SettingsHidHideStatusNotDetected => Localization.LanguageManager.T("SettingsHidHideStatusNotDetected", "HidHide: 未検出");
        public static string SettingsViGEmStatusDetected => Localization.LanguageManager.T("SettingsViGEmStatusDetected", "ViGEm: 検出");
        public static string SettingsViGEmStatusNotDetected => Localization.LanguageManager.T("SettingsViGEmStatusNotDetected", "ViGEm: 未検出");
        /// <summary>
        /// This status covers a driver that was detected while the client DLL it needs is absent.
        /// It is a separate state from not detected.
        /// </summary>
        public static string SettingsViGEmStatusDetectedButDllMissing => Localization.LanguageManager.T("SettingsViGEmStatusDetectedButDllMissing", "ViGEm: DLL不足");

        // Settings window: compact status labels
        public static string SettingsStatusHidHideMissingShort => Localization.LanguageManager.T("SettingsStatusHidHideMissingShort", "HidHide:未検出");
        public static string SettingsStatusHidHideOkShort => Localization.LanguageManager.T("SettingsStatusHidHideOkShort", "HidHide:OK");
        public static string SettingsStatusViGEmMissingShort => Localization.LanguageManager.T("SettingsStatusViGEmMissingShort", "ViGEm:未検出");
        public static string SettingsStatusViGEmDllMissingShort => Localization.LanguageManager.T("SettingsStatusViGEmDllMissingShort", "ViGEm:DLL不足");
        public static string SettingsStatusViGEmOkShort => Localization.LanguageManager.T("SettingsStatusViGEmOkShort", "ViGEm:OK");

        /// <summary>
        /// The tooltip uses blank lines (\n\n) to split the explanation from the remedy, which is
        /// to place the client DLL in the same folder as the executable.
        /// </summary>
        public static string SettingsViGEmDllMissingTooltip => Localization.LanguageManager.T("SettingsViGEmDllMissingTooltip", "ViGEmBus（ドライバ）は検出されていますが、アプリが仮想X360を出力するためのDLL（Nefarius.ViGEm.Client.dll）が見つかりません。\n\n対処：Nefarius.ViGEm.Client のDLLをUltimateShiftController.exeと同じフォルダに置いてください。（導入手順ウィンドウ参照）");
        public static string SettingsHidHideBlockedNoViGEmTitle => Localization.LanguageManager.T("SettingsHidHideBlockedNoViGEmTitle", "ViGEmが必要です");
        /// <summary>
        /// The message states that turning HidHide on is refused while ViGEmBus is missing.
        /// </summary>
        public static string SettingsHidHideBlockedNoViGEmMessage => Localization.LanguageManager.T("SettingsHidHideBlockedNoViGEmMessage", "HidHideで入力をキルするには、ViGEmBus（ドライバ）が必要です。\n\n導入手順ウィンドウのリンクからダウンロードしてください。\n（安全のため、この状態ではHidHideをONにできません）");
        public static string SettingsHidHideBlockedNoViGEmClientDllTitle => Localization.LanguageManager.T("SettingsHidHideBlockedNoViGEmClientDllTitle", "ViGEmのDLLが見つかりません");
        /// <summary>
        /// Matches SettingsVirtualOutputBlockedNoViGEmClientDllMessage except for the final
        /// sentence, which says HidHide cannot be turned on in this state.
        /// </summary>
        public static string SettingsHidHideBlockedNoViGEmClientDllMessage => Localization.LanguageManager.T("SettingsHidHideBlockedNoViGEmClientDllMessage", "ViGEmBus（ドライバ）は検出しましたが、Virtual X360出力に必要な『Nefarius.ViGEm.Client.dll』が見つかりません。\n\n配布物が不完全か、開発用にビルドした場合は NuGet の『Nefarius.ViGEm.Client』を追加してビルドしてください。\n\n（安全のため、この状態ではHidHideをONにできません）");

        public static string SettingsVirtualOutputBlockedTitle => Localization.LanguageManager.T("SettingsVirtualOutputBlockedTitle", "ViGEmが見つかりません");
        public static string SettingsVirtualOutputBlockedMessage => Localization.LanguageManager.T("SettingsVirtualOutputBlockedMessage", "Virtual X360出力を有効化するには、ViGEmBus（ドライバ）が必要です。\n\n導入手順ウィンドウからダウンロードしてください。");
        /// <summary>
        /// Same title text as SettingsHidHideBlockedNoViGEmClientDllTitle, kept under its own key.
        /// </summary>
        public static string SettingsVirtualOutputBlockedNoViGEmClientDllTitle => Localization.LanguageManager.T("SettingsVirtualOutputBlockedNoViGEmClientDllTitle", "ViGEmのDLLが見つかりません");
        public static string SettingsVirtualOutputBlockedNoViGEmClientDllMessage => Localization.LanguageManager.T("SettingsVirtualOutputBlockedNoViGEmClientDllMessage", "ViGEmBus（ドライバ）は検出しましたが、Virtual X360出力に必要な『Nefarius.ViGEm.Client.dll』が見つかりません。\n\n配布物が不完全か、開発用にビルドした場合は NuGet の『Nefarius.ViGEm.Client』を追加してビルドしてください。");

        public static string SettingsVirtualOutputOffDisablesHidHideTitle => Localization.LanguageManager.T("SettingsVirtualOutputOffDisablesHidHideTitle", "安全のためHidHideをOFFにしました");
        /// <summary>
        /// The message explains that turning virtual X360 output off while HidHide is on may lose
        /// all input, which is why HidHide was switched off.
        /// </summary>
        public static string SettingsVirtualOutputOffDisablesHidHideMessage => Localization.LanguageManager.T("SettingsVirtualOutputOffDisablesHidHideMessage", "HidHideがONの状態でVirtual X360出力をOFFにすると、入力が全て消える可能性があります。\n\n安全のためHidHideをOFFにしました。");

        public static string ControllerOutputRequiresVirtualOutputTitle => Localization.LanguageManager.T("ControllerOutputRequiresVirtualOutputTitle", "注意");
        /// <summary>
        /// The message says controller output only works once virtual output is turned on in the
        /// settings window.
        /// </summary>
        public static string ControllerOutputRequiresVirtualOutputMessage => Localization.LanguageManager.T("ControllerOutputRequiresVirtualOutputMessage", "コントローラー出力を使うには、仮想出力をONにしてください。\n\n設定画面で『仮想X360出力（ViGEm）』を有効化すると、この出力が使えるようになります。");

        public static string SettingsVirtualOutputSafetyPromptTitle => Localization.LanguageManager.T("SettingsVirtualOutputSafetyPromptTitle", "注意");
        /// <summary>
        /// The button meanings here are deliberately spelled out: Yes turns virtual X360 output off
        /// and No keeps it on. The dialog's result handling has to follow this mapping and not a
        /// plain "Yes means proceed".
        /// </summary>
        public static string SettingsVirtualOutputSafetyPromptMessage => Localization.LanguageManager.T("SettingsVirtualOutputSafetyPromptMessage", "仮想X360出力をONにしようとしていますが、物理コントローラーが接続されています。\n\nこの状態でONにすると入力ループや想定外の動作が起きる可能性があります。\n\n[はい]：仮想X360出力をOFFにする\n[いいえ]：このままONを続行する");
        public static string SettingsHidHideInstallLinkText => Localization.LanguageManager.T("SettingsHidHideInstallLinkText", "導入");
        public static string SettingsHidHideInstallTooltip => Localization.LanguageManager.T("SettingsHidHideInstallTooltip", "HidHide の導入ページを開く");
        public static string SettingsInputKillGuideButtonText => Localization.LanguageManager.T("SettingsInputKillGuideButtonText", "導入手順");
        public static string SettingsInputKillGuideTooltip => Localization.LanguageManager.T("SettingsInputKillGuideTooltip", "入力キル＆透過（HidHide/ViGEm）の導入手順を開く");
        /// <summary>
        /// Multi-line tooltip contrasting HidHide off, where double input is possible, with on,
        /// where the chosen pads are hidden from games. It also warns that unassigned inputs stop
        /// reaching the game too.
        /// </summary>
        public static string SettingsHidHideTooltip => Localization.LanguageManager.T("SettingsHidHideTooltip", "HidHide OFF：ゲーム側のコントローラー入力はキルされません（＝二重入力の可能性）\nHidHide ON：選んだパッドをゲームから見えなくします\n※未設定の入力もゲームに届かなくなるため注意してください\n※使用には HidHide のインストールと、このアプリの許可（Whitelist）が必要です");
        public static string SettingsHidHideEnableConfirmTitle => Localization.LanguageManager.T("SettingsHidHideEnableConfirmTitle", "確認（HidHide）");
        /// <summary>
        /// The confirmation names its scope as all buttons and sticks of the selected pad.
        /// </summary>
        public static string SettingsHidHideEnableConfirmMessage => Localization.LanguageManager.T("SettingsHidHideEnableConfirmMessage", "HidHideをONにすると、選択したパッドの入力がゲームに届かなくなります\n対象: 全ボタンとスティック\n\n続行しますか？");
        /// <summary>
        /// Despite the Auto in the key, the Japanese default reads "unset", matching
        /// SettingsHidHideTargetSummaryAuto.
        /// </summary>
        public static string SettingsHidHideTargetAuto => Localization.LanguageManager.T("SettingsHidHideTargetAuto", "未設定");
        public static string SettingsHidHideTargetTooltip => Localization.LanguageManager.T("SettingsHidHideTargetTooltip", "対象パッド（接続中のみ表示）");
        public static string SettingsHidHideTargetMissing => Localization.LanguageManager.T("SettingsHidHideTargetMissing", "（再接続待ち）");
        /// <summary>
        /// Takes one argument placed after the reconnect-wait label.
        /// SettingsHidHideReconnectWaitCountFormat below instead appends the 台 counter to {0} for a
        /// device count.
        /// </summary>
        public static string SettingsHidHideReconnectWaitFormat => Localization.LanguageManager.T("SettingsHidHideReconnectWaitFormat", "再接続待ち：{0}");
        public static string SettingsHidHideTargetManual => Localization.LanguageManager.T("SettingsHidHideTargetManual", "設定");
        /// <summary>
        /// Takes one argument, the number of configured pads, shown with the 台 counter; 2 gives
        /// "設定（2台）".
        /// </summary>
        public static string SettingsHidHideTargetManualWithCountFormat => Localization.LanguageManager.T("SettingsHidHideTargetManualWithCountFormat", "設定（{0}台）");
        public static string SettingsHidHideTargetResetButton => Localization.LanguageManager.T("SettingsHidHideTargetResetButton", "初期化");
        /// <summary>
        /// The tooltip says the reset clears both the HidHide target setting and the virtual slots.
        /// </summary>
        public static string SettingsHidHideTargetResetButtonTooltip => Localization.LanguageManager.T("SettingsHidHideTargetResetButtonTooltip", "HidHideの対象設定と仮想スロットを初期化する");
        public static string SettingsHidHideTargetSummaryAuto => Localization.LanguageManager.T("SettingsHidHideTargetSummaryAuto", "対象：未設定");
        /// <summary>
        /// Summary form of the manual target count. Like SettingsHidHideTargetManualWithCountFormat
        /// it takes one count argument.
        /// </summary>
        public static string SettingsHidHideTargetSummaryManualCountFormat => Localization.LanguageManager.T("SettingsHidHideTargetSummaryManualCountFormat", "対象：設定（{0}台）");
        public static string SettingsHidHideTargetSummaryTooltip => Localization.LanguageManager.T("SettingsHidHideTargetSummaryTooltip", "HidHideの対象パッド（未設定/設定）の概要");
        public static string SettingsHidHideReconnectWaitCountFormat => Localization.LanguageManager.T("SettingsHidHideReconnectWaitCountFormat", "再接続待ち：{0}台");
        public static string SettingsEnableXInput => Localization.LanguageManager.T("SettingsEnableXInput", "XInput（Xbox互換）を有効化");
        public static string SettingsEnableHid => Localization.LanguageManager.T("SettingsEnableHid", "HID（JoyCon/PS系など）を有効化");
        /// <summary>
        /// The label marks disabling the Shift-triggered sticky-key and filter-key shortcuts as
        /// recommended.
        /// </summary>
        public static string SettingsDisableAccessibilityShortcuts => Localization.LanguageManager.T("SettingsDisableAccessibilityShortcuts", "固定キー/フィルターキー（Shift）ショートカットを無効化（推奨）");
        public static string SettingsKillMappedInputs => Localization.LanguageManager.T("SettingsKillMappedInputs", "設定した入力をキルする（推奨）");
        public static string SettingsShowAllPressedStatesOnHud => Localization.LanguageManager.T("SettingsShowAllPressedStatesOnHud", "押下状態を全て表示する");
        public static string SettingsHideTurboStateOnHud => Localization.LanguageManager.T("SettingsHideTurboStateOnHud", "ターボ状態を非表示にする");
        /// <summary>
        /// Blocks unassigned inputs while a layer is active, to prevent accidental presses.
        /// </summary>
        public static string SettingsBlockUnassignedInputs => Localization.LanguageManager.T("SettingsBlockUnassignedInputs", "レイヤー中は未設定入力を無効化（誤爆防止）");
        /// <summary>
        /// Header for the advanced passthrough options that follow. There is one option for each of
        /// the four layers, NORMAL, HYPER, ULTRA and ULTIMATE, and each lets unassigned inputs pass
        /// through in that layer.
        /// </summary>
        public static string SettingsAdvancedPassthroughHeader => Localization.LanguageManager.T("SettingsAdvancedPassthroughHeader", "上級者：未設定入力の透過");
        public static string SettingsAdvancedPassthroughNormal => Localization.LanguageManager.T("SettingsAdvancedPassthroughNormal", "NORMAL：透過する");
        public static string SettingsAdvancedPassthroughHyper => Localization.LanguageManager.T("SettingsAdvancedPassthroughHyper", "HYPER：透過する");
        public static string SettingsAdvancedPassthroughUltra => Localization.LanguageManager.T("SettingsAdvancedPassthroughUltra", "ULTRA：透過する");
        public static string SettingsAdvancedPassthroughUltimate => Localization.LanguageManager.T("SettingsAdvancedPassthroughUltimate", "ULTIMATE：透過する");
    }
}
