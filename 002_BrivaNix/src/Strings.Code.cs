/*
 * Supplies the user-facing text for the challenger-theme editor: creator export and import, the
 * saved-theme library, brush and gradient editing, brush animation presets and autosave restore.
 * Every member is a read-only static property with an expression body whose getter calls
 * Localization.LanguageManager.T with a key and a literal fallback. Nothing is cached here, so
 * each read does a fresh lookup. In every entry the key string is spelled the same as the property
 * name. Some values are composite format strings with numbered placeholders and format specifiers,
 * and two are file-dialog filters, so translations of those must keep the same placeholder indices
 * and pipe-separated layout.
 */
using System;
using System.Collections.Generic;

namespace BrivaNix
{
    internal static partial class Strings
    {
        /// <summary>
        /// Caption and two choices for the export mode. The fallback is the literal second
        /// argument, and these literals mix Japanese and English from entry to entry. So the
        /// fallback language of any one string is whatever its own literal holds.
        /// </summary>
        public static string LuxuryCreatorExportModeLabel => Localization.LanguageManager.T("LuxuryCreatorExportModeLabel", "保存モード");
        public static string LuxuryCreatorExportModeDebug => Localization.LanguageManager.T("LuxuryCreatorExportModeDebug", "Debug package");
        public static string LuxuryCreatorExportModeRelease => Localization.LanguageManager.T("LuxuryCreatorExportModeRelease", "Release package (password)");

        /// <summary>
        /// Labels for the export form fields. Four of the fallbacks begin with a word marking the
        /// field as optional. That marking is only text: nothing in these properties checks whether
        /// a field is filled in.
        /// </summary>
        public static string LuxuryCreatorExportPasswordLabel => Localization.LanguageManager.T("LuxuryCreatorExportPasswordLabel", "パスワード");
        public static string LuxuryCreatorExportCreatorUrlLabel => Localization.LanguageManager.T("LuxuryCreatorExportCreatorUrlLabel", "任意: 制作者URL");
        public static string LuxuryCreatorExportBuyerDisplayNameLabel => Localization.LanguageManager.T("LuxuryCreatorExportBuyerDisplayNameLabel", "任意: 購入者表示名");
        public static string LuxuryCreatorExportBuyerIdLabel => Localization.LanguageManager.T("LuxuryCreatorExportBuyerIdLabel", "任意: 購入者ID");
        public static string LuxuryCreatorExportOrderIdLabel => Localization.LanguageManager.T("LuxuryCreatorExportOrderIdLabel", "任意: 注文番号");
        public static string LuxuryCreatorExportPackageIdLabel => Localization.LanguageManager.T("LuxuryCreatorExportPackageIdLabel", "Package ID");

        /// <summary>
        /// Title of the password prompt shown when a creator package is imported. The body below
        /// supplies the details of that package.
        /// </summary>
        public static string LuxuryCreatorImportPasswordTitle => Localization.LanguageManager.T("LuxuryCreatorImportPasswordTitle", "クリエイター用パッケージの読み込み");
        /// <summary>
        /// Composite format with five placeholders in a fixed order: {0} theme, {1} creator, {2}
        /// buyer, {3} order, {4} package. String.Format throws FormatException when an index
        /// exceeds the arguments supplied. A translation may move these lines around, but it must
        /// not use any index above {4}. Example: the arguments "Gold", "A", "B", "42", "P1" give
        /// the lines Theme: Gold through Package: P1. CRLF separates the lines, with a blank line
        /// before and after the block.
        /// </summary>
        public static string LuxuryCreatorImportPasswordBodyFormat => Localization.LanguageManager.T("LuxuryCreatorImportPasswordBodyFormat", "Release package を読み込みます。\r\n\r\nTheme: {0}\r\nCreator: {1}\r\nBuyer: {2}\r\nOrder: {3}\r\nPackage: {4}\r\n\r\nパスワードを入力してください。");
        public static string LuxuryCreatorImportPasswordRequiredMessage => Localization.LanguageManager.T("LuxuryCreatorImportPasswordRequiredMessage", "Release package を作成するにはパスワードが必要です。");
        /// <summary>
        /// Title and message shown when an edit is blocked on a protected creator theme. The
        /// message is plain text with no placeholders.
        /// </summary>
        public static string LuxuryCreatorProtectedEditBlockedTitle => Localization.LanguageManager.T("LuxuryCreatorProtectedEditBlockedTitle", "クリエイター保護テーマ");
        public static string LuxuryCreatorProtectedEditBlockedMessage => Localization.LanguageManager.T("LuxuryCreatorProtectedEditBlockedMessage", "読み込んだクリエイター保護テーマは、そのまま通常保存・テーマ保存・フリー書き出しできません。必要なら別テーマとして作り直してください。");

        /// <summary>
        /// Status text for a cancelled import. It takes no arguments.
        /// </summary>
        public static string LuxuryImportCancelledMessage => Localization.LanguageManager.T("LuxuryImportCancelledMessage", "読み込みをキャンセルしました。");

        public static string LuxuryImportDialogTitle => Localization.LanguageManager.T("LuxuryImportDialogTitle", "挑戦者テーマの読み込み");
        /// <summary>
        /// File-dialog filter made of pairs: display text, then a pattern list, separated by '|',
        /// with ';' between the patterns in one list. This fallback has two pairs: one matching
        /// both .zip and .usccreator, and one for all files. A translation that adds or drops a '|'
        /// leaves an odd number of segments, and the dialog's Filter setter rejects that with
        /// ArgumentException.
        /// </summary>
        public static string LuxuryImportDialogFilter => Localization.LanguageManager.T("LuxuryImportDialogFilter", "USC 挑戦者テーマ (*.zip;*.usccreator)|*.zip;*.usccreator|すべてのファイル (*.*)|*.*");

        /// <summary>
        /// The confirm title and the done title below share one fallback text. They use separate
        /// keys, so each can still be translated on its own.
        /// </summary>
        public static string LuxuryImportConfirmOverwriteTitle => Localization.LanguageManager.T("LuxuryImportConfirmOverwriteTitle", "読み込み");
        public static string LuxuryImportConfirmOverwriteMessage => Localization.LanguageManager.T("LuxuryImportConfirmOverwriteMessage", "現在の挑戦者テーマ設定を上書きします。よろしいですか？");

        public static string LuxuryImportDoneTitle => Localization.LanguageManager.T("LuxuryImportDoneTitle", "読み込み");
        public static string LuxuryImportDoneMessage => Localization.LanguageManager.T("LuxuryImportDoneMessage", "読み込みました。");

        /// <summary>
        /// Title shared by the import failure messages that follow. The two messages differ: one is
        /// fixed text, the other wraps the failure detail.
        /// </summary>
        public static string LuxuryImportErrorTitle => Localization.LanguageManager.T("LuxuryImportErrorTitle", "読み込みエラー");
        /// <summary>
        /// The config file name is plain text inside this message. It is not tied to any constant,
        /// so it has to be edited here by hand if the expected name ever changes.
        /// </summary>
        public static string LuxuryImportMissingConfigMessage => Localization.LanguageManager.T("LuxuryImportMissingConfigMessage", "読み込みに必要な luxury_challenger.json が見つかりません。");
        /// <summary>
        /// {0} comes after two CRLF pairs, so the detail text starts in its own paragraph. Example:
        /// with {0} = "Access denied", the result is the first sentence, an empty line, then Access
        /// denied.
        /// </summary>
        public static string LuxuryImportFailedMessageFormat => Localization.LanguageManager.T("LuxuryImportFailedMessageFormat", "読み込みに失敗しました。\r\n\r\n{0}");

        /// <summary>
        /// Theme name label and recent-themes label. The default name on the next line is wrapped
        /// in parentheses so it reads differently from a name the user typed.
        /// </summary>
        public static string LuxuryThemeNameLabel => Localization.LanguageManager.T("LuxuryThemeNameLabel", "テーマ名");
        public static string LuxuryRecentThemesLabel => Localization.LanguageManager.T("LuxuryRecentThemesLabel", "最近使ったテーマ");
        public static string LuxuryThemeNameDefault => Localization.LanguageManager.T("LuxuryThemeNameDefault", "(標準)");

        /// <summary>
        /// The fallback is two string literals joined with '+'. Both are constants, so the compiler
        /// folds them into one string. The CRLF at the end of the first literal is the only line
        /// break between the two sentences.
        /// </summary>
        public static string LuxuryThemeIntro => Localization.LanguageManager.T("LuxuryThemeIntro", "保存テーマは、現在の挑戦者設定を1つの完成セットとして残して、あとで読み込むための場所です。\r\n" +
            "まず上のテーマ名を決めてから、一覧へ保存してください。");
        /// <summary>
        /// Library heading, plus the text shown while the library is empty. The empty text takes no
        /// arguments.
        /// </summary>
        public static string LuxuryThemeLibraryLabel => Localization.LanguageManager.T("LuxuryThemeLibraryLabel", "保存テーマ一覧");
        public static string LuxuryThemeSummaryEmpty => Localization.LanguageManager.T("LuxuryThemeSummaryEmpty", "まだ保存テーマはありません。上のテーマ名で保存すると、ここから読み込めます。");
        /// <summary>
        /// Three placeholders, one per line: {0} name, {1} file, {2} update time. {2} has no format
        /// specifier, so a date argument is rendered by the culture in effect when the string is
        /// formatted.
        /// </summary>
        public static string LuxuryThemeSummaryFormat => Localization.LanguageManager.T("LuxuryThemeSummaryFormat", "名前: {0}\r\nファイル: {1}\r\n更新: {2}");
        /// <summary>
        /// Button captions for the library. Some fallbacks are English and some Japanese; each is
        /// used as it stands.
        /// </summary>
        public static string LuxuryThemeSaveCurrentButton => Localization.LanguageManager.T("LuxuryThemeSaveCurrentButton", "Save Current");
        public static string LuxuryThemeRenameSelectedButton => Localization.LanguageManager.T("LuxuryThemeRenameSelectedButton", "名前を変更");
        public static string LuxuryThemeSaveNameDialogTitle => Localization.LanguageManager.T("LuxuryThemeSaveNameDialogTitle", "テーマ名");
        public static string LuxuryThemeSaveNameDialogLabel => Localization.LanguageManager.T("LuxuryThemeSaveNameDialogLabel", "保存するテーマ名を入力してください。");
        public static string LuxuryThemeRenameDialogLabel => Localization.LanguageManager.T("LuxuryThemeRenameDialogLabel", "新しいテーマ名を入力してください。");
        /// <summary>
        /// One placeholder for the failure detail. It sits on the same line as the sentence, not in
        /// a separate paragraph as in the import failure format.
        /// </summary>
        public static string LuxuryThemeRenameFailedFormat => Localization.LanguageManager.T("LuxuryThemeRenameFailedFormat", "テーマ名の変更に失敗しました: {0}");
        public static string LuxuryThemeRenameDoneStatus => Localization.LanguageManager.T("LuxuryThemeRenameDoneStatus", "テーマ名を変更しました。");
        public static string LuxuryThemeOverwriteConfirmTitle => Localization.LanguageManager.T("LuxuryThemeOverwriteConfirmTitle", "上書き確認");
        /// <summary>
        /// {0} takes the theme name, placed between Japanese corner brackets. The delete
        /// confirmation format below wraps its name in the same brackets.
        /// </summary>
        public static string LuxuryThemeOverwriteConfirmFormat => Localization.LanguageManager.T("LuxuryThemeOverwriteConfirmFormat", "保存テーマ「{0}」は既にあります。上書きしますか？");

        /// <summary>
        /// The escaped quotes put the caption Apply This Draft inside literal double quotes in the
        /// status text. That caption is written out here and not read from another entry, so a
        /// translation of the button does not change this text.
        /// </summary>
        public static string LuxuryPresetRandomDraftStatus => Localization.LanguageManager.T("LuxuryPresetRandomDraftStatus", "Random draft created. Press \"Apply This Draft\" if you want to use it.");
        public static string LuxuryPresetApplyDoneStatus => Localization.LanguageManager.T("LuxuryPresetApplyDoneStatus", "見た目プリセットを適用しました。");

        public static string LuxuryThemeLoadSelectedButton => Localization.LanguageManager.T("LuxuryThemeLoadSelectedButton", "Load Theme");
        public static string LuxuryThemeDeleteSelectedButton => Localization.LanguageManager.T("LuxuryThemeDeleteSelectedButton", "Delete Theme");
        public static string LuxuryThemeRefreshButton => Localization.LanguageManager.T("LuxuryThemeRefreshButton", "Refresh List");
        /// <summary>
        /// Opens the save location. The load, delete and refresh captions above it use English
        /// fallbacks.
        /// </summary>
        public static string LuxuryThemeOpenFolderButton => Localization.LanguageManager.T("LuxuryThemeOpenFolderButton", "保存先を開く");
        public static string LuxuryThemeSavedStatus => Localization.LanguageManager.T("LuxuryThemeSavedStatus", "テーマ一覧へ保存しました。");
        public static string LuxuryThemeLoadedStatus => Localization.LanguageManager.T("LuxuryThemeLoadedStatus", "保存テーマを読み込みました。");
        public static string LuxuryThemeDeletedStatus => Localization.LanguageManager.T("LuxuryThemeDeletedStatus", "保存テーマを削除しました。");
        public static string LuxuryThemeDeleteConfirmTitle => Localization.LanguageManager.T("LuxuryThemeDeleteConfirmTitle", "保存テーマの削除");
        public static string LuxuryThemeDeleteConfirmFormat => Localization.LanguageManager.T("LuxuryThemeDeleteConfirmFormat", "保存テーマ「{0}」を削除しますか？");
        public static string LuxuryThemeNoSelectionMessage => Localization.LanguageManager.T("LuxuryThemeNoSelectionMessage", "保存テーマを選択してください。");
        /// <summary>
        /// Save and load failure formats. Both put {0} after a blank line, laid out the same way as
        /// the import failure format.
        /// </summary>
        public static string LuxuryThemeLocalSaveFailedFormat => Localization.LanguageManager.T("LuxuryThemeLocalSaveFailedFormat", "保存テーマの作成に失敗しました。\r\n\r\n{0}");
        public static string LuxuryThemeLocalLoadFailedFormat => Localization.LanguageManager.T("LuxuryThemeLocalLoadFailedFormat", "保存テーマの読込に失敗しました。\r\n\r\n{0}");

        /// <summary>
        /// Captions for copying and syncing settings across modes, plus the export and import
        /// buttons. The Ellipsis names stay as they are, while their fallbacks are single words.
        /// </summary>
        public static string LuxuryGlobalApplyGroupTitle => Localization.LanguageManager.T("LuxuryGlobalApplyGroupTitle", "全体反映");
        public static string LuxuryCopyModeToAllButton => Localization.LanguageManager.T("LuxuryCopyModeToAllButton", "このモード→全モード");
        public static string LuxurySyncAllModesButton => Localization.LanguageManager.T("LuxurySyncAllModesButton", "全モードを統一");
        public static string LuxurySyncReleaseButton => Localization.LanguageManager.T("LuxurySyncReleaseButton", "統一解除");
        public static string LuxuryExportButtonEllipsis => Localization.LanguageManager.T("LuxuryExportButtonEllipsis", "Export");
        public static string LuxuryImportButtonEllipsis => Localization.LanguageManager.T("LuxuryImportButtonEllipsis", "Import");
        /// <summary>
        /// Captions for the outline tab: on/off, strength, and a brush label with an edit button.
        /// </summary>
        public static string LuxuryTabOutline => Localization.LanguageManager.T("LuxuryTabOutline", "縁取り");
        public static string LuxuryOutlineEnabledLabel => Localization.LanguageManager.T("LuxuryOutlineEnabledLabel", "縁取りON");
        public static string LuxuryOutlineStrengthLabel => Localization.LanguageManager.T("LuxuryOutlineStrengthLabel", "強さ");
        public static string LuxuryOutlineBrushLabel => Localization.LanguageManager.T("LuxuryOutlineBrushLabel", "色/グラデ");
        public static string LuxuryOutlineBrushEditButtonEllipsis => Localization.LanguageManager.T("LuxuryOutlineBrushEditButtonEllipsis", "Edit");

        /// <summary>
        /// Audio filter with four pairs: wav and mp3 together, wav only, mp3 only, and all files. A
        /// file dialog's FilterIndex is 1 by default, so the combined pair is the one selected
        /// first unless the caller sets another index.
        /// </summary>
        public static string LuxuryAudioFileDialogFilter => Localization.LanguageManager.T("LuxuryAudioFileDialogFilter", "Audio (*.wav;*.mp3)|*.wav;*.mp3|WAV (*.wav)|*.wav|MP3 (*.mp3)|*.mp3|すべてのファイル (*.*)|*.*");
        /// <summary>
        /// Fixed summaries for a missing brush and for one that cannot be described. Unlike the
        /// three format entries below, these take no arguments.
        /// </summary>
        public static string LuxuryBrushSummaryNull => Localization.LanguageManager.T("LuxuryBrushSummaryNull", "(null)");
        public static string LuxuryBrushSummaryInvalid => Localization.LanguageManager.T("LuxuryBrushSummaryInvalid", "(invalid)");
        /// <summary>
        /// {0} is the stop count. {1:0} rounds the angle to a whole number, so 44.6 shows as
        /// angle=45 and 44.4 as angle=44.
        /// </summary>
        public static string LuxuryBrushSummaryLinearFormat => Localization.LanguageManager.T("LuxuryBrushSummaryLinearFormat", "線形グラデ: {0} stops, angle={1:0}");
        /// <summary>
        /// {1:0.##}, {2:0.##} and {3:0.##} print the centre and radius with up to two decimals and
        /// drop trailing zeros. Example: 3 stops, centre 0.5 and 0.25, radius 0.333 give
        /// center=(0.5,0.25), r=0.33 under a culture whose decimal separator is a period.
        /// </summary>
        public static string LuxuryBrushSummaryRadialFormat => Localization.LanguageManager.T("LuxuryBrushSummaryRadialFormat", "放射グラデ: {0} stops, center=({1:0.##},{2:0.##}), r={3:0.##}");
        /// <summary>
        /// {0} is alpha in decimal. {1}, {2} and {3} use X2, two-digit uppercase hex, so together
        /// they form a #RRGGBB code. Example: A=255, R=255, G=128, B=0 gives A=255  #FF8000,
        /// keeping the two spaces from the literal. X2 is valid only for integral types; a
        /// floating-point argument makes formatting throw FormatException.
        /// </summary>
        public static string LuxuryBrushSummarySolidFormat => Localization.LanguageManager.T("LuxuryBrushSummarySolidFormat", "単色: A={0}  #{1:X2}{2:X2}{3:X2}");
        public static string LuxuryDoubleBorderOuterThicknessLabel => Localization.LanguageManager.T("LuxuryDoubleBorderOuterThicknessLabel", "外枠 太さ");
        public static string LuxuryDoubleBorderOuterBrushLabel => Localization.LanguageManager.T("LuxuryDoubleBorderOuterBrushLabel", "外枠 色/グラデ");
        public static string LuxuryDoubleBorderInnerThicknessLabel => Localization.LanguageManager.T("LuxuryDoubleBorderInnerThicknessLabel", "内枠 太さ");
        public static string LuxuryDoubleBorderInnerBrushLabel => Localization.LanguageManager.T("LuxuryDoubleBorderInnerBrushLabel", "内枠 色/グラデ");
        /// <summary>
        /// These are prefixes, not format strings. The colon and trailing space are part of the
        /// value, so text appended directly after one reads as label then value.
        /// </summary>
        public static string LuxuryDoubleBorderOuterSummaryPrefix => Localization.LanguageManager.T("LuxuryDoubleBorderOuterSummaryPrefix", "外枠: ");
        public static string LuxuryDoubleBorderInnerSummaryPrefix => Localization.LanguageManager.T("LuxuryDoubleBorderInnerSummaryPrefix", "内枠: ");
        /// <summary>
        /// Message for a name clash. It carries no placeholder, so the clashing name is not shown
        /// in it.
        /// </summary>
        public static string LuxuryThemeDuplicateNameMessage => Localization.LanguageManager.T("LuxuryThemeDuplicateNameMessage", "同名のテーマが既にあります。");
        /// <summary>
        /// Captions for the brush editor: type choices, the geometry fields for linear and radial
        /// gradients, and stop editing.
        /// </summary>
        public static string LuxuryBrushEditorTitle => Localization.LanguageManager.T("LuxuryBrushEditorTitle", "ブラシ編集");
        public static string LuxuryBrushTypeLabel => Localization.LanguageManager.T("LuxuryBrushTypeLabel", "種類");
        public static string LuxuryBrushTypeSolid => Localization.LanguageManager.T("LuxuryBrushTypeSolid", "単色");
        public static string LuxuryBrushTypeLinear => Localization.LanguageManager.T("LuxuryBrushTypeLinear", "線形グラデ");
        public static string LuxuryBrushTypeRadial => Localization.LanguageManager.T("LuxuryBrushTypeRadial", "放射グラデ");
        public static string LuxuryBrushAngleLabel => Localization.LanguageManager.T("LuxuryBrushAngleLabel", "角度");
        public static string LuxuryBrushCenterXLabel => Localization.LanguageManager.T("LuxuryBrushCenterXLabel", "中央X");
        public static string LuxuryBrushCenterYLabel => Localization.LanguageManager.T("LuxuryBrushCenterYLabel", "中央Y");
        public static string LuxuryBrushRadiusLabel => Localization.LanguageManager.T("LuxuryBrushRadiusLabel", "半径");
        public static string LuxuryBrushStopsLabel => Localization.LanguageManager.T("LuxuryBrushStopsLabel", "ストップ");
        public static string LuxuryBrushAddStopButton => Localization.LanguageManager.T("LuxuryBrushAddStopButton", "追加");
        public static string LuxuryBrushRemoveStopButton => Localization.LanguageManager.T("LuxuryBrushRemoveStopButton", "削除");
        public static string LuxuryBrushStopColorButtonEllipsis => Localization.LanguageManager.T("LuxuryBrushStopColorButtonEllipsis", "色");
        public static string LuxuryBrushStopPosLabel => Localization.LanguageManager.T("LuxuryBrushStopPosLabel", "位置");
        /// <summary>
        /// Fill label for text, followed by the edit, easy-gradient and even-spacing buttons.
        /// </summary>
        public static string LuxuryTextFillBrushLabel => Localization.LanguageManager.T("LuxuryTextFillBrushLabel", "文字 色/グラデ");
        public static string LuxuryBrushEditButtonEllipsis => Localization.LanguageManager.T("LuxuryBrushEditButtonEllipsis", "編集");
        public static string LuxuryBrushEasyButtonEllipsis => Localization.LanguageManager.T("LuxuryBrushEasyButtonEllipsis", "簡単グラデ");
        public static string LuxuryBrushEvenSpacingButton => Localization.LanguageManager.T("LuxuryBrushEvenSpacingButton", "Even");

        /// <summary>
        /// Captions for the brush animation dialog.
        /// </summary>
        public static string LuxuryBrushAnimButtonEllipsis => Localization.LanguageManager.T("LuxuryBrushAnimButtonEllipsis", "アニメ");
        public static string LuxuryBrushAnimTitle => Localization.LanguageManager.T("LuxuryBrushAnimTitle", "ブラシアニメ");
        public static string LuxuryBrushAnimEnable => Localization.LanguageManager.T("LuxuryBrushAnimEnable", "アニメ有効");
        /// <summary>
        /// The unit of each animation parameter is written inside its label: cycles per second,
        /// degrees per second, radius, Hz. A translation has to keep these units so the numeric
        /// fields still say what they measure.
        /// </summary>
        public static string LuxuryBrushAnimPhase => Localization.LanguageManager.T("LuxuryBrushAnimPhase", "流れ(周期/秒)");
        public static string LuxuryBrushAnimAngle => Localization.LanguageManager.T("LuxuryBrushAnimAngle", "回転(度/秒)");
        public static string LuxuryBrushAnimOrbitR => Localization.LanguageManager.T("LuxuryBrushAnimOrbitR", "中心移動(半径)");
        public static string LuxuryBrushAnimOrbitSpd => Localization.LanguageManager.T("LuxuryBrushAnimOrbitSpd", "中心移動(度/秒)");
        public static string LuxuryBrushAnimPulseAmp => Localization.LanguageManager.T("LuxuryBrushAnimPulseAmp", "半径パルス(振幅)");
        public static string LuxuryBrushAnimPulseHz => Localization.LanguageManager.T("LuxuryBrushAnimPulseHz", "半径パルス(Hz)");
        public static string LuxuryBrushAnimFps => Localization.LanguageManager.T("LuxuryBrushAnimFps", "FPS");
        /// <summary>
        /// The FPS auto option and the texture-size auto option share one fallback text. They use
        /// two keys, so each can be translated separately.
        /// </summary>
        public static string LuxuryBrushAnimFpsAuto => Localization.LanguageManager.T("LuxuryBrushAnimFpsAuto", "自動(軽い)");
        public static string LuxuryBrushAnimTexSize => Localization.LanguageManager.T("LuxuryBrushAnimTexSize", "テクスチャ解像度");
        public static string LuxuryBrushAnimTexAuto => Localization.LanguageManager.T("LuxuryBrushAnimTexAuto", "自動(軽い)");
        public static string LuxuryBrushAnimOff => Localization.LanguageManager.T("LuxuryBrushAnimOff", "OFF(無効化)");
        public static string LuxuryBrushAnimPresetLabel => Localization.LanguageManager.T("LuxuryBrushAnimPresetLabel", "プリセット");
        public static string LuxuryBrushAnimPresetCustom => Localization.LanguageManager.T("LuxuryBrushAnimPresetCustom", "カスタム");
        /// <summary>
        /// Presets come in forward and reverse pairs. The reverse entries are grouped after the
        /// combo entry instead of sitting beside their forward versions, and the pulse preset has
        /// no reverse entry.
        /// </summary>
        public static string LuxuryBrushAnimPresetRotateSlow => Localization.LanguageManager.T("LuxuryBrushAnimPresetRotateSlow", "回転（ゆっくり）");
        public static string LuxuryBrushAnimPresetRotateFast => Localization.LanguageManager.T("LuxuryBrushAnimPresetRotateFast", "回転（速い）");
        public static string LuxuryBrushAnimPresetPhaseFlow => Localization.LanguageManager.T("LuxuryBrushAnimPresetPhaseFlow", "流れ（カラー）");
        public static string LuxuryBrushAnimPresetOrbit => Localization.LanguageManager.T("LuxuryBrushAnimPresetOrbit", "中心移動（オービット）");
        public static string LuxuryBrushAnimPresetPulse => Localization.LanguageManager.T("LuxuryBrushAnimPresetPulse", "半径パルス");
        public static string LuxuryBrushAnimPresetCombo => Localization.LanguageManager.T("LuxuryBrushAnimPresetCombo", "ミックス（回転＋流れ）");
        public static string LuxuryBrushAnimPresetRotateSlowReverse => Localization.LanguageManager.T("LuxuryBrushAnimPresetRotateSlowReverse", "回転（ゆっくり・逆）");
        public static string LuxuryBrushAnimPresetRotateFastReverse => Localization.LanguageManager.T("LuxuryBrushAnimPresetRotateFastReverse", "回転（速い・逆）");
        public static string LuxuryBrushAnimPresetPhaseFlowReverse => Localization.LanguageManager.T("LuxuryBrushAnimPresetPhaseFlowReverse", "流れ（逆）");
        public static string LuxuryBrushAnimPresetOrbitReverse => Localization.LanguageManager.T("LuxuryBrushAnimPresetOrbitReverse", "中心移動（逆）");
        public static string LuxuryBrushAnimPresetComboReverse => Localization.LanguageManager.T("LuxuryBrushAnimPresetComboReverse", "ミックス（逆）");
        /// <summary>
        /// Captions for the easy-gradient dialog: input mode, gradient type, and colour slots.
        /// </summary>
        public static string LuxuryEasyGradientTitle => Localization.LanguageManager.T("LuxuryEasyGradientTitle", "簡単グラデ");
        public static string LuxuryEasyGradientModeLabel => Localization.LanguageManager.T("LuxuryEasyGradientModeLabel", "操作");
        public static string LuxuryEasyGradientModeSliders => Localization.LanguageManager.T("LuxuryEasyGradientModeSliders", "スライダー");
        public static string LuxuryEasyGradientModeDrag => Localization.LanguageManager.T("LuxuryEasyGradientModeDrag", "ドラッグ（フォトショ風）");
        public static string LuxuryEasyGradientTypeLabel => Localization.LanguageManager.T("LuxuryEasyGradientTypeLabel", "種類");
        public static string LuxuryEasyGradientTypeLinear => Localization.LanguageManager.T("LuxuryEasyGradientTypeLinear", "線形");
        public static string LuxuryEasyGradientTypeRadial => Localization.LanguageManager.T("LuxuryEasyGradientTypeRadial", "放射");
        public static string LuxuryEasyGradientColor1Label => Localization.LanguageManager.T("LuxuryEasyGradientColor1Label", "色1");
        public static string LuxuryEasyGradientColor2Label => Localization.LanguageManager.T("LuxuryEasyGradientColor2Label", "色2");
        /// <summary>
        /// Base word for colour labels past the two fixed ones above. No number is part of this
        /// string, so whatever builds a numbered label has to add the number itself.
        /// </summary>
        public static string LuxuryEasyGradientColorLabelBase => Localization.LanguageManager.T("LuxuryEasyGradientColorLabelBase", "色");
        /// <summary>
        /// The add and remove captions are single full-width plus and minus characters, not ASCII.
        /// </summary>
        public static string LuxuryEasyGradientAddColorButton => Localization.LanguageManager.T("LuxuryEasyGradientAddColorButton", "＋");
        public static string LuxuryEasyGradientRemoveColorButton => Localization.LanguageManager.T("LuxuryEasyGradientRemoveColorButton", "－");
        public static string LuxuryEasyGradientReverseButton => Localization.LanguageManager.T("LuxuryEasyGradientReverseButton", "逆転");
        public static string LuxuryEasyGradientSolidToTransparentButton => Localization.LanguageManager.T("LuxuryEasyGradientSolidToTransparentButton", "単色→透明");
        public static string LuxuryEasyGradientAngleLabel => Localization.LanguageManager.T("LuxuryEasyGradientAngleLabel", "角度");
        public static string LuxuryEasyGradientCenterLabel => Localization.LanguageManager.T("LuxuryEasyGradientCenterLabel", "中心");
        public static string LuxuryEasyGradientRadiusLabel => Localization.LanguageManager.T("LuxuryEasyGradientRadiusLabel", "半径");
        /// <summary>
        /// Hints for drag mode, one per gradient type. The radial hint covers both clicking and
        /// dragging.
        /// </summary>
        public static string LuxuryEasyGradientHintDragLinear => Localization.LanguageManager.T("LuxuryEasyGradientHintDragLinear", "プレビュー上でドラッグ：方向で角度を決めます");
        public static string LuxuryEasyGradientHintDragRadial => Localization.LanguageManager.T("LuxuryEasyGradientHintDragRadial", "プレビュー上でクリックで中心、ドラッグで半径を決めます");
        /// <summary>
        /// Very short labels for the before and after previews.
        /// </summary>
        public static string LuxuryPreviewLabelOriginal => Localization.LanguageManager.T("LuxuryPreviewLabelOriginal", "元");
        public static string LuxuryPreviewLabelCurrent => Localization.LanguageManager.T("LuxuryPreviewLabelCurrent", "今");
        /// <summary>
        /// Undo, redo, restore-all and reset captions. The two destructive actions each have a
        /// confirmation pair below.
        /// </summary>
        public static string LuxuryBrushUndoButton => Localization.LanguageManager.T("LuxuryBrushUndoButton", "元に戻す");
        public static string LuxuryBrushRedoButton => Localization.LanguageManager.T("LuxuryBrushRedoButton", "やり直す");
        public static string LuxuryBrushRestoreAllButton => Localization.LanguageManager.T("LuxuryBrushRestoreAllButton", "すべて戻す");
        public static string LuxuryBrushResetDefaultButton => Localization.LanguageManager.T("LuxuryBrushResetDefaultButton", "リセット");
        /// <summary>
        /// The two confirmation titles share one fallback but use distinct keys. Their messages set
        /// them apart: one restores the state from when the editor was opened, the other restores
        /// the defaults.
        /// </summary>
        public static string LuxuryBrushConfirmRestoreAllTitle => Localization.LanguageManager.T("LuxuryBrushConfirmRestoreAllTitle", "確認");
        public static string LuxuryBrushConfirmRestoreAllMessage => Localization.LanguageManager.T("LuxuryBrushConfirmRestoreAllMessage", "この編集を開いた時の状態に戻します。よろしいですか？");
        public static string LuxuryBrushConfirmResetDefaultTitle => Localization.LanguageManager.T("LuxuryBrushConfirmResetDefaultTitle", "確認");
        public static string LuxuryBrushConfirmResetDefaultMessage => Localization.LanguageManager.T("LuxuryBrushConfirmResetDefaultMessage", "デフォルト設定に戻します。よろしいですか？");

        /// <summary>
        /// Title and prompt for restoring unsaved challenger HUD settings from autosave. Neither
        /// takes arguments.
        /// </summary>
        public static string AutoSaveRestoreLuxuryChallengerTitle => Localization.LanguageManager.T("AutoSaveRestoreLuxuryChallengerTitle", "復元（挑戦者HUD）");
        public static string AutoSaveRestoreLuxuryChallengerPrompt => Localization.LanguageManager.T("AutoSaveRestoreLuxuryChallengerPrompt", "未保存の挑戦者HUD設定があります。復元しますか？");
    }
}
