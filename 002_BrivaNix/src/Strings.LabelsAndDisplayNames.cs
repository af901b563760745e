/*
 * Supplies the program's user-facing text as static read-only properties, each of which calls
 * LanguageManager.T with a key string equal to the property's own name and the Japanese wording as
 * the second argument. The properties are expression-bodied and store nothing, so every read
 * performs a fresh lookup. A read after the language changes therefore goes through T again, while
 * text already copied onto a control stays as it was until the caller reads the property again.
 * Most entries are plain captions or messages; a few are composite format strings whose {0} and
 * {1} slots callers fill, and one is a file-dialog filter with its own syntax.
 */
namespace BrivaNix
{
    // Centralized UI text accessor.
    //
    // 未移行の旧 WinForms 画面や既存コードからは、Strings.Foo の形で参照できます。
    internal static partial class Strings
    {
        /// <summary>
        /// The lookup uses the quoted key, not the property name, even though the two are kept
        /// identical. Renaming only the property leaves the lookup unchanged. Editing the key
        /// string makes T look up a different key, so any text stored under the old key is no
        /// longer reached. New entries should follow the same pattern so that the key can be found
        /// from the property name.
        /// </summary>
        public static string SettingsStickInvertLeftHeader => BrivaNix.Localization.LanguageManager.T("SettingsStickInvertLeftHeader", "Lスティック");
        public static string SettingsStickInvertRightHeader => BrivaNix.Localization.LanguageManager.T("SettingsStickInvertRightHeader", "Rスティック");
        /// <summary>
        /// The vertical and horizontal captions are separate entries from the left and right stick
        /// headers, so each can be reworded without touching the others.
        /// </summary>
        public static string SettingsStickInvertVertical => BrivaNix.Localization.LanguageManager.T("SettingsStickInvertVertical", "垂直操作を反転する");
        public static string SettingsStickInvertHorizontal => BrivaNix.Localization.LanguageManager.T("SettingsStickInvertHorizontal", "水平操作を反転する");
        /// <summary>
        /// The leading ※ and the rest of the note are returned exactly as written; no placeholder
        /// or formatting is applied here.
        /// </summary>
        public static string SettingsStickInvertXInputOnlyNote => BrivaNix.Localization.LanguageManager.T("SettingsStickInvertXInputOnlyNote", "※現在この機能はXInputのみ対応");
        public static string SettingsEnableVirtualX360Output => BrivaNix.Localization.LanguageManager.T("SettingsEnableVirtualX360Output", "仮想コントローラーを選択する");

        // Diagnostics / developer
        public static string SettingsEnableAnalogDiagnostics => BrivaNix.Localization.LanguageManager.T("SettingsEnableAnalogDiagnostics", "全ログ記録をONにする（開発者用）");
        /// <summary>
        /// Each \n in the Japanese text is a C# escape that becomes a line feed. Two in a row, as
        /// here, leave a blank line between the two sentences when the text is shown.
        /// </summary>
        public static string SettingsEnableAnalogDiagnosticsTooltip => BrivaNix.Localization.LanguageManager.T("SettingsEnableAnalogDiagnosticsTooltip", "ONの間だけ、USCの操作や入力の流れを USC_DEBUG.log に詳しく記録します。\n\nバグ再現の前にONにして、再現後にログを確認・提出してください。");
        public static string SettingsOpenDebugLogButton => BrivaNix.Localization.LanguageManager.T("SettingsOpenDebugLogButton", "ログフォルダを開く");
        public static string AnalogDiagPromptTitle => BrivaNix.Localization.LanguageManager.T("AnalogDiagPromptTitle", "アナログ診断");
        /// <summary>
        /// The numbered steps are written out on separate lines with \n. They quote other settings
        /// by their wording, not by key, so changing the caption of a referenced setting or button
        /// does not change the text quoted in this message.
        /// </summary>
        public static string AnalogDiagPromptMessage => BrivaNix.Localization.LanguageManager.T("AnalogDiagPromptMessage", "スティック/L2/R2 が動かない場合、USC_DEBUG.log の提出が必要です。\n\n手順：\n1) 設定 →『アナログ診断（ログ提出用）』をON\n2) もう一度、問題を再現\n3) 『ログフォルダを開く』から USC_DEBUG.log を提出\n\n※診断モードON中はログが増えます。調査が終わったらOFFにしてください。");
        public static string SettingsPadLabels => BrivaNix.Localization.LanguageManager.T("SettingsPadLabels", "ボタン名 設定");
        public static string SettingsHudSettings => BrivaNix.Localization.LanguageManager.T("SettingsHudSettings", "HUD 設定");
        /// <summary>
        /// This entry and the next have identical Japanese text but separate keys, so the section
        /// header and the button caption can be translated differently without any change to the
        /// code.
        /// </summary>
        public static string SettingsHsDisplayNameChange => BrivaNix.Localization.LanguageManager.T("SettingsHsDisplayNameChange", "ラベル 設定");
        public static string SettingsHsDisplayNameChangeButton => BrivaNix.Localization.LanguageManager.T("SettingsHsDisplayNameChangeButton", "ラベル 設定");
        public static string SettingsLinkChallengerHudLayers => BrivaNix.Localization.LanguageManager.T("SettingsLinkChallengerHudLayers", "挑戦者モードのレイヤーとリンクする");
        public static string SettingsLinkChallengerHudPalette => BrivaNix.Localization.LanguageManager.T("SettingsLinkChallengerHudPalette", "挑戦者モードのHUD色とリンク");
        public static string SettingsLinkChallengerHudTextColors => BrivaNix.Localization.LanguageManager.T("SettingsLinkChallengerHudTextColors", "文字色もHUD文字色に合わせる");
        public static string SettingsLinkChallengerHudUnavailable => BrivaNix.Localization.LanguageManager.T("SettingsLinkChallengerHudUnavailable", "挑戦者モードHUDが未設定のため、この連動はまだ使えません。");
        public static string SettingsFrameGreen => BrivaNix.Localization.LanguageManager.T("SettingsFrameGreen", "枠緑");
        /// <summary>
        /// This entry has the same Japanese text as HsDisplayNamesUnsavedWarning further down, yet
        /// each has its own key, so the two warnings can diverge independently.
        /// </summary>
        public static string SettingsUnsavedWarning => BrivaNix.Localization.LanguageManager.T("SettingsUnsavedWarning", "未保存の変更があります。保存は『保存』ボタンでのみ行われます。続行しますか？");
        /// <summary>
        /// Both this prompt and the one below it are phrased as yes/no questions. The strings only
        /// supply wording; whichever dialog shows them decides what the answer does.
        /// </summary>
        public static string UnsavedDiscardCloseWarning => BrivaNix.Localization.LanguageManager.T("UnsavedDiscardCloseWarning", "未保存の変更があります。保存していない変更は破棄されます。\n\n破棄して閉じますか？");
        public static string SettingsConfirmLanguageChange => BrivaNix.Localization.LanguageManager.T("SettingsConfirmLanguageChange", "未保存の変更があります。言語を変更しますか？");
        public static string HudSettingsNotAvailable => BrivaNix.Localization.LanguageManager.T("HudSettingsNotAvailable", "US HUDが起動していないため設定を開けません。");


        // Auto-save / restore prompts
        public static string AutoSaveRestoreSettingsTitle => BrivaNix.Localization.LanguageManager.T("AutoSaveRestoreSettingsTitle", "復元（設定）");
        /// <summary>
        /// Has one slot, {0}, on its own line after the label. Callers format it with the list of
        /// restore targets, e.g. string.Format(AutoSaveRestoreSettingsPrompt, "A\nB") puts A and B
        /// on two lines under the label and before the question.
        /// </summary>
        public static string AutoSaveRestoreSettingsPrompt => BrivaNix.Localization.LanguageManager.T("AutoSaveRestoreSettingsPrompt", "未保存の設定があります。\n\n復元対象:\n{0}\n\n復元しますか？\n（※復元しても自動で保存はされません。必要なら各ウィンドウの『保存』を押してください）");
        public static string SettingsUnsavedExitTitle => BrivaNix.Localization.LanguageManager.T("SettingsUnsavedExitTitle", "未保存（設定）");
        /// <summary>
        /// Uses the same {0} layout as the restore prompt above, so a caller can fill both with the
        /// same newline-joined target list.
        /// </summary>
        public static string SettingsUnsavedExitPrompt => BrivaNix.Localization.LanguageManager.T("SettingsUnsavedExitPrompt", "未保存の設定があります（まだ保存されていません）。\n\n対象:\n{0}\n\n終了しますか？\n（終了しても次回起動時に復元を選べます）");
        /// <summary>
        /// The two category names are short nouns with no placeholders, which keeps them usable as
        /// entries inside a list.
        /// </summary>
        public static string AutoSaveCategoryMainSettings => BrivaNix.Localization.LanguageManager.T("AutoSaveCategoryMainSettings", "アプリ設定");
        /// <summary>
        /// The Japanese text here matches SettingsPadLabels and PadLabelsTitle, but each of the
        /// three has its own key.
        /// </summary>
        public static string AutoSaveCategoryPadNames => BrivaNix.Localization.LanguageManager.T("AutoSaveCategoryPadNames", "ボタン名 設定");

        // Auto-save / restore prompts
        public static string AutoSaveRestorePrompt => BrivaNix.Localization.LanguageManager.T("AutoSaveRestorePrompt", "未保存のデータがあります。復元しますか？");
        public static string AutoSaveRestoreMainSettingsTitle => BrivaNix.Localization.LanguageManager.T("AutoSaveRestoreMainSettingsTitle", "復元（アプリ設定）");
        public static string AutoSaveRestoreMainSettingsPrompt => BrivaNix.Localization.LanguageManager.T("AutoSaveRestoreMainSettingsPrompt", "未保存の設定（アプリ設定）があります。復元しますか？");
        public static string AutoSaveRestoreProfileTitle => BrivaNix.Localization.LanguageManager.T("AutoSaveRestoreProfileTitle", "復元（プロファイル）");
        public static string AutoSaveRestoreProfilePrompt => BrivaNix.Localization.LanguageManager.T("AutoSaveRestoreProfilePrompt", "未保存の設定（プロファイル）があります。復元しますか？");
        /// <summary>
        /// The string fixes no date or time format. Whatever text the caller passes for {0} appears
        /// after the label as is, so the caller decides culture and precision.
        /// </summary>
        public static string AutoSaveLastSavedAt => BrivaNix.Localization.LanguageManager.T("AutoSaveLastSavedAt", "最終自動保存: {0}");

        // PadLabels UI
        public static string PadLabelsTitle => BrivaNix.Localization.LanguageManager.T("PadLabelsTitle", "ボタン名 設定");
        /// <summary>
        /// The examples in the hint (D1→1, XButton1→Back, X:A→Jump) are literal text. Nothing here
        /// checks that they match the codes the screen actually accepts.
        /// </summary>
        public static string PadLabelsHint => BrivaNix.Localization.LanguageManager.T("PadLabelsHint", "キーボード・マウス・パッドの押下表示を分かりやすくするための別名（ニックネーム）を設定します。\n例：D1→1, XButton1→Back, X:A→Jump など。『最後の入力を使う』で直近の押下を取り込みできます。");
        /// <summary>
        /// The two column captions and the two field labels below them are separate keys, so grid
        /// headers and editor labels can be worded differently.
        /// </summary>
        public static string PadLabelsColDisplay => BrivaNix.Localization.LanguageManager.T("PadLabelsColDisplay", "ボタン");
        public static string PadLabelsColName => BrivaNix.Localization.LanguageManager.T("PadLabelsColName", "表示名");
        public static string PadLabelsCode => BrivaNix.Localization.LanguageManager.T("PadLabelsCode", "コード");
        public static string PadLabelsName => BrivaNix.Localization.LanguageManager.T("PadLabelsName", "名前");
        public static string PadLabelsUseLast => BrivaNix.Localization.LanguageManager.T("PadLabelsUseLast", "最後の入力を使う");
        public static string PadLabelsJSwapButton => BrivaNix.Localization.LanguageManager.T("PadLabelsJSwapButton", "J番号入替");
        public static string PadLabelsJSwapDialogTitle => BrivaNix.Localization.LanguageManager.T("PadLabelsJSwapDialogTitle", "J番号入替");
        /// <summary>
        /// The two hint sentences are joined by a single \n, which gives a line break with no blank
        /// line between them.
        /// </summary>
        public static string PadLabelsJSwapHint => BrivaNix.Localization.LanguageManager.T("PadLabelsJSwapHint", "登録一覧全体の J番号を安全に入れ替えます。\n現在登録のある J番号のみ表示します。");
        public static string PadLabelsJSwapFrom => BrivaNix.Localization.LanguageManager.T("PadLabelsJSwapFrom", "元");
        public static string PadLabelsJSwapTo => BrivaNix.Localization.LanguageManager.T("PadLabelsJSwapTo", "先");
        public static string PadLabelsJSwapApply => BrivaNix.Localization.LanguageManager.T("PadLabelsJSwapApply", "J番号入替");
        /// <summary>
        /// The "J" prefix is part of the string, so callers pass bare numbers. For example,
        /// string.Format(PadLabelsJSwapConfirmFormat, 2, 5) yields text naming J2 and J5, while
        /// passing "J2" would produce "JJ2". The order is fixed: {0} is the source and {1} is the
        /// target.
        /// </summary>
        public static string PadLabelsJSwapConfirmFormat => BrivaNix.Localization.LanguageManager.T("PadLabelsJSwapConfirmFormat", "一覧全体の J{0} と J{1} を安全に入れ替えます。続行しますか？");
        /// <summary>
        /// Takes the same two bare numbers as the confirmation above, in the same order, so one
        /// argument pair serves both messages.
        /// </summary>
        public static string PadLabelsJSwapNoTargetFormat => BrivaNix.Localization.LanguageManager.T("PadLabelsJSwapNoTargetFormat", "J{0} / J{1} の登録が見つかりませんでした。");
        /// <summary>
        /// The minimum of two entries appears only as wording; this string has no slot for the
        /// actual count.
        /// </summary>
        public static string PadLabelsJSwapNeedTwo => BrivaNix.Localization.LanguageManager.T("PadLabelsJSwapNeedTwo", "J番号入替に使える登録が2つ以上ありません。");
        public static string PadLabelsAdd => BrivaNix.Localization.LanguageManager.T("PadLabelsAdd", "追加");
        public static string PadLabelsUpdate => BrivaNix.Localization.LanguageManager.T("PadLabelsUpdate", "更新");
        /// <summary>
        /// This message and the duplicate-code message below both point the user to the update
        /// path, where one asks for a row and the other asks to use Update instead of Add.
        /// </summary>
        public static string PadLabelsSelectRowToUpdate => BrivaNix.Localization.LanguageManager.T("PadLabelsSelectRowToUpdate", "更新する行を一覧から選択してください。");
        public static string PadLabelsDuplicateCodeAdd => BrivaNix.Localization.LanguageManager.T("PadLabelsDuplicateCodeAdd", "そのコードは既に登録されています。追加ではなく更新を使用してください。");
        public static string PadLabelsNameRequired => BrivaNix.Localization.LanguageManager.T("PadLabelsNameRequired", "名前を入力してください。");
        public static string PadLabelsAddUpdate => BrivaNix.Localization.LanguageManager.T("PadLabelsAddUpdate", "追加 / 更新");
        public static string PadLabelsRemove => BrivaNix.Localization.LanguageManager.T("PadLabelsRemove", "削除");
        public static string PadLabelsUnsavedWarning => BrivaNix.Localization.LanguageManager.T("PadLabelsUnsavedWarning", "未保存のボタン表示名があります。\n\n保存するには：設定を開いて『保存』を押してください。");
        /// <summary>
        /// The text mentions pressing Enter and auto-save as user guidance; whether input is
        /// handled that way is decided wherever this hint is shown, not by this string.
        /// </summary>
        public static string HsDisplayNamesHint => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesHint", "タブ内で入力と出力が設定されているボタンだけが候補に出ます。候補を追加して、表示名を入力してください（Enterで反映 / 自動保存）");
        public static string HsDisplayNamesMode => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesMode", "モード");
        public static string HsDisplayNamesTab => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesTab", "タブ");
        public static string HsDisplayNamesCandidate => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesCandidate", "候補");
        public static string HsDisplayNamesDetails => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesDetails", "詳細");
        public static string HsDisplayNamesInput => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesInput", "入力");
        public static string HsDisplayNamesButton => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesButton", "ボタン");
        public static string HsDisplayNamesOutput => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesOutput", "出力");
        public static string HsDisplayNamesAdd => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesAdd", "追加");
        public static string HsDisplayNamesPreviewOn => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesPreviewOn", "プレビューON");
        public static string HsDisplayNamesCombo => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesCombo", "同時");
        public static string HsDisplayNamesAddCombo => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesAddCombo", "同時追加");
        public static string HsDisplayNamesConnect => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesConnect", "連結");
        public static string HsDisplayNamesOnlyThisTab => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesOnlyThisTab", "このタブのみ");
        public static string HsDisplayNamesComboTag => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesComboTag", "同時押し");
        public static string HsDisplayNamesRemove => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesRemove", "削除");
        public static string HsDisplayNamesRevert => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesRevert", "元に戻す");
        public static string HsDisplayNamesApply => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesApply", "反映");
        public static string HsDisplayNamesDisplayName => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesDisplayName", "表示名");
        public static string HsDisplayNamesWaiting => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesWaiting", "名前入力待機中...");
        public static string HsDisplayNamesUnsavedWarning => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesUnsavedWarning", "未保存の変更があります。保存は『保存』ボタンでのみ行われます。続行しますか？");
        /// <summary>
        /// The image and sound warnings share one structure, with \n\n between three parts: a
        /// statement of unsaved changes, a note that they will be discarded, and the closing
        /// question.
        /// </summary>
        public static string HsDisplayNamesImageUnsavedWarning => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesImageUnsavedWarning", "ラベル画像設定に未保存の変更があります。\n\n保存していない変更は破棄されます。\n\n保存せずに閉じますか？");
        public static string HsDisplayNamesSoundUnsavedWarning => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesSoundUnsavedWarning", "ラベル音設定に未保存の変更があります。\n\n保存していない変更は破棄されます。\n\n保存せずに閉じますか？");
        /// <summary>
        /// These column captions repeat the Japanese text of the field labels above (mode, tab,
        /// button, output, display name) under distinct keys, so a translation may shorten grid
        /// headers without changing the field labels.
        /// </summary>
        public static string HsDisplayNamesColMode => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesColMode", "モード");
        public static string HsDisplayNamesColTab => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesColTab", "タブ");
        public static string HsDisplayNamesColButton => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesColButton", "ボタン");
        public static string HsDisplayNamesColOutput => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesColOutput", "出力");
        public static string HsDisplayNamesColName => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesColName", "表示名");
        public static string HsDisplayNamesImage => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesImage", "画像");
        public static string HsDisplayNamesSound => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesSound", "音声");
        public static string HsDisplayNamesAssetSettings => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesAssetSettings", "設定...");
        public static string HsDisplayNamesImageSettingsTitle => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesImageSettingsTitle", "ラベル画像設定");
        public static string HsDisplayNamesSoundSettingsTitle => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesSoundSettingsTitle", "ラベル音設定");
        public static string HsDisplayNamesImageFile => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesImageFile", "画像ファイル");
        public static string HsDisplayNamesSoundFile => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesSoundFile", "音ファイル");
        /// <summary>
        /// The image-opacity label and the scale label both end in "(%)", which shows their values
        /// are percentages. The ranges for these values are stated only in the notes further below.
        /// </summary>
        public static string HsDisplayNamesImageOpacity => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesImageOpacity", "画像表示率(%)");
        public static string HsDisplayNamesImageFitToHud => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesImageFitToHud", "HUDに合わせて自動調整");
        public static string HsDisplayNamesImageScaleWithHud => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesImageScaleWithHud", "HUDサイズ変更に追従");
        public static string HsDisplayNamesImageScalePercent => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesImageScalePercent", "画像サイズ(%)");
        public static string HsDisplayNamesTransparencyCorrection => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesTransparencyCorrection", "透過補正率(%)");
        /// <summary>
        /// The transparency-color caption, the color-picker button, the clear button and the "not
        /// selected" text are four separate entries; the last fills the spot where a chosen color
        /// would be shown.
        /// </summary>
        public static string HsDisplayNamesTransparencyColor => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesTransparencyColor", "透過色");
        public static string HsDisplayNamesSelectColor => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesSelectColor", "色選択...");
        public static string HsDisplayNamesColorClear => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesColorClear", "色クリア");
        public static string HsDisplayNamesNoColor => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesNoColor", "未選択");
        public static string HsDisplayNamesStop => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesStop", "停止");
        public static string HsDisplayNamesShowStandardText => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesShowStandardText", "標準文字を表示する");
        public static string HsDisplayNamesChoose => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesChoose", "選択");
        public static string HsDisplayNamesClear => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesClear", "クリア");
        public static string HsDisplayNamesTest => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesTest", "テスト");
        public static string HsDisplayNamesOk => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesOk", "OK");
        /// <summary>
        /// Configured and file-missing are longer status words. The entries from
        /// HsDisplayNamesAssetStateNone onward are the short forms ("-", ON, OFF, one character),
        /// which fit narrow columns such as the image and sound columns below.
        /// </summary>
        public static string HsDisplayNamesAssetConfigured => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesAssetConfigured", "設定済み");
        public static string HsDisplayNamesAssetFileMissing => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesAssetFileMissing", "ファイルなし");
        public static string HsDisplayNamesColImage => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesColImage", "画像");
        public static string HsDisplayNamesColSound => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesColSound", "音");
        public static string HsDisplayNamesAssetStateNone => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesAssetStateNone", "-");
        public static string HsDisplayNamesAssetStateOn => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesAssetStateOn", "ON");
        public static string HsDisplayNamesAssetStateOff => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesAssetStateOff", "OFF");
        public static string HsDisplayNamesAssetStateMissing => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesAssetStateMissing", "欠");
        /// <summary>
        /// Follows the standard file-dialog filter syntax: description|patterns pairs separated by
        /// "|", with patterns inside a pair separated by ";". This string holds two pairs, the
        /// first allowing five image extensions and the second allowing all files. A translation
        /// must keep an even number of "|"-separated parts and leave the patterns unchanged, or the
        /// filter text becomes invalid.
        /// </summary>
        public static string HsDisplayNamesImageDialogFilter => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesImageDialogFilter", "画像ファイル (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|すべてのファイル (*.*)|*.*");
        /// <summary>
        /// The 100 and 5 in this note are plain text and do not limit the value anywhere. If the
        /// input control's range changes, this note has to be edited to match.
        /// </summary>
        public static string HsDisplayNamesImageTransparencyNote => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesImageTransparencyNote", "画像表示率: 100=表示 / 5=最低表示");
        public static string HsDisplayNamesImageScaleNote => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesImageScaleNote", "自動調整OFF時は画像サイズ(%)で表示。HUD追従ONならHUDサイズ変更に合わせて拡大率も連動します。");
        /// <summary>
        /// Like the opacity note, the 100 and 1 here are descriptive only, and nothing in this
        /// lookup restricts the transparency-correction value to that range.
        /// </summary>
        public static string HsDisplayNamesTransparencyCorrectionNote => BrivaNix.Localization.LanguageManager.T("HsDisplayNamesTransparencyCorrectionNote", "透過補正率: 100=強い / 1=最小");
        /// <summary>
        /// This line holds two properties, SettingsClose and then AboutTitle. Each performs its own
        /// lookup under its own key.
        /// </summary>
        public static string SettingsClose => BrivaNix.Localization.LanguageManager.T("SettingsClose", "閉じる");        public static string AboutTitle => BrivaNix.Localization.LanguageManager.T("AboutTitle", "About / Donate");

        /// <summary>
        /// The call is split across lines only for length; it works exactly like the single-line
        /// entries, with the key first and the multi-line Japanese text second.
        /// </summary>
        public static string AboutDisclaimer => BrivaNix.Localization.LanguageManager.T(
            "AboutDisclaimer",
            "本ソフトは個人開発によるオリジナルツールです。\n入力レイヤーの可視化を中核に設計し、\n独自の Ultimate Shift System を搭載しています。");

        /// <summary>
        /// The donate and license labels have no placeholders and are looked up the same way as
        /// every other caption.
        /// </summary>
        public static string AboutDonateLabel => BrivaNix.Localization.LanguageManager.T("AboutDonateLabel", "寄付・支援");

        public static string AboutLicenseLabel => BrivaNix.Localization.LanguageManager.T("AboutLicenseLabel", "ライセンス / 免責");

        public static string AboutCopyright => BrivaNix.Localization.LanguageManager.T("AboutCopyright", "© 2026 Lornera. All rights reserved.");

        /// <summary>
        /// The body text uses \n for line breaks and \n\n for one blank line between the
        /// paragraphs; no placeholder is involved.
        /// </summary>
        public static string AboutLicenseText => BrivaNix.Localization.LanguageManager.T(
            "AboutLicenseText",
            "このソフトは無償で利用できます。オリジナルのままの再配布は自由です。\n改変したバイナリの再配布は、作者の書面許可なく行わないでください。\n\nAIツールは開発中で、正直お金がありません。\n金蛇神社で『大大吉』出たのに……。\nだから、運勢を証明させてください。\n（マジで助けて…）");

        /// <summary>
        /// This has the same Japanese text as SettingsClose but a separate key, so the About
        /// window's close button can be translated differently from the settings window's.
        /// </summary>
        public static string AboutClose => BrivaNix.Localization.LanguageManager.T("AboutClose", "閉じる");

        // 起動時ファイル検疫 / 署名検証
        public static string SecurityRedownloadFooterFormat => BrivaNix.Localization.LanguageManager.T(
            "SecurityRedownloadFooterFormat",
            "公式配布元から再ダウンロードしてください。\n\nOfficial: {0}");

        /// <summary>
        /// Each entry named ...Head is a self-contained headline with no placeholders. Only the
        /// redownload footer format above has a slot, a single {0} after the "Official:" label,
        /// which the caller must fill.
        /// </summary>
        public static string SecurityMissingFilesHead => BrivaNix.Localization.LanguageManager.T("SecurityMissingFilesHead", "検証ファイルが見つかりません。");

        public static string SecuritySignatureFileInvalidHead => BrivaNix.Localization.LanguageManager.T("SecuritySignatureFileInvalidHead", "署名ファイルが不正です。");

        /// <summary>
        /// This headline and a few others in the group span two lines with \n, where a short
        /// statement comes first and a second sentence follows on the next line.
        /// </summary>
        public static string SecuritySignatureVerifyFailedHead => BrivaNix.Localization.LanguageManager.T("SecuritySignatureVerifyFailedHead", "配布物の署名検証に失敗しました。\n改変版の可能性があります。");

        public static string SecurityManifestParseFailedHead => BrivaNix.Localization.LanguageManager.T("SecurityManifestParseFailedHead", "manifest の解析に失敗しました。");

        public static string SecurityManifestInvalidHead => BrivaNix.Localization.LanguageManager.T("SecurityManifestInvalidHead", "manifest が不正です。");

        public static string SecurityManifestAppNameMismatchHead => BrivaNix.Localization.LanguageManager.T("SecurityManifestAppNameMismatchHead", "manifest のアプリ名が一致しません。");

        public static string SecurityManifestAuthorMismatchHead => BrivaNix.Localization.LanguageManager.T("SecurityManifestAuthorMismatchHead", "manifest の作者名が一致しません。");

        /// <summary>
        /// This shares the second line about a possibly altered copy with the
        /// signature-verification headline, but each message is stored under its own key.
        /// </summary>
        public static string SecurityOfficialLinkMismatchHead => BrivaNix.Localization.LanguageManager.T("SecurityOfficialLinkMismatchHead", "公式リンク情報が一致しません。\n改変版の可能性があります。");

        public static string SecurityExeHashMissingHead => BrivaNix.Localization.LanguageManager.T("SecurityExeHashMissingHead", "manifest に exe のハッシュがありません。");

        public static string SecurityExeTamperedHead => BrivaNix.Localization.LanguageManager.T("SecurityExeTamperedHead", "この実行ファイルは改変されています。\n作者以外による改造版としての配布 / 利用はサポートされません。");

        /// <summary>
        /// This is the general headline in the group. It names no specific check, unlike the
        /// manifest, signature and hash headlines above.
        /// </summary>
        public static string SecurityGenericVerifyFailedHead => BrivaNix.Localization.LanguageManager.T("SecurityGenericVerifyFailedHead", "実行ファイルの検証に失敗しました。");

/// <summary>
/// A general-purpose title with no placeholder, separate from the more specific headings elsewhere
/// in the class.
/// </summary>
public static string ErrorTitle => BrivaNix.Localization.LanguageManager.T("ErrorTitle", "エラー");

        public static string NotImplemented => BrivaNix.Localization.LanguageManager.T("NotImplemented", "未実装");

        public static string InvalidLanguageFile => BrivaNix.Localization.LanguageManager.T("InvalidLanguageFile", "無効な言語ファイルです。");

        /// <summary>
        /// These OK and Cancel captions are general-purpose entries. HsDisplayNamesOk above has the
        /// same Japanese text but a different key, so changing one does not change the other.
        /// </summary>
        public static string Ok => BrivaNix.Localization.LanguageManager.T("Ok", "OK");

        public static string Cancel => BrivaNix.Localization.LanguageManager.T("Cancel", "キャンセル");

        // コントローラー検出（SettingsWindow画像検出タブ）
        public static string SettingsControllerDetectTitle => BrivaNix.Localization.LanguageManager.T("SettingsControllerDetectTitle", "コントローラー検出");
        /// <summary>
        /// The right-click instruction here refers to the action captioned by
        /// SettingsControllerDetectBlacklistMenu below, but only through wording; the two strings
        /// are not linked in code.
        /// </summary>
        public static string SettingsControllerDetectSelectHint => BrivaNix.Localization.LanguageManager.T("SettingsControllerDetectSelectHint", "検知させたいコントローラーを選択してください。\n登録後、名前を変更できます。\n※ 右クリックでブラックリストに入れられます。");
        public static string SettingsControllerDetectColumnName => BrivaNix.Localization.LanguageManager.T("SettingsControllerDetectColumnName", "表示名");
        public static string SettingsControllerDetectColumnDeviceId => BrivaNix.Localization.LanguageManager.T("SettingsControllerDetectColumnDeviceId", "デバイス ID");
        public static string SettingsControllerDetectRescan => BrivaNix.Localization.LanguageManager.T("SettingsControllerDetectRescan", "再スキャン");
        public static string SettingsControllerDetectShowAll => BrivaNix.Localization.LanguageManager.T("SettingsControllerDetectShowAll", "全デバイス表示");
        public static string SettingsControllerDetectBlacklistMenu => BrivaNix.Localization.LanguageManager.T("SettingsControllerDetectBlacklistMenu", "ブラックリストに入れる");
        public static string SettingsControllerDetectStart => BrivaNix.Localization.LanguageManager.T("SettingsControllerDetectStart", "スタート");
        /// <summary>
        /// The limit of four controllers and the remark about HID input are stated only in the
        /// text; the string carries no count, so a changed limit has to be edited in here by hand.
        /// </summary>
        public static string SettingsControllerDetectHint => BrivaNix.Localization.LanguageManager.T("SettingsControllerDetectHint", "検知させたいコントローラーのボタンを押してください。\n最大4台まで登録できます。\n登録後、名前を変更できます。\n\n※HID入力が取得できないコントローラーは登録できません。\n（USB接続のパッドは通常OK）");

        // HidHide 対象パッド
        public static string SettingsHidHideTargetSelectTitle => BrivaNix.Localization.LanguageManager.T("SettingsHidHideTargetSelectTitle", "HidHide 対象パッド");
        /// <summary>
        /// This hint and the one below are alternatives that differ only by the added clause giving
        /// a maximum of four. The caller picks which one to show, and the strings themselves carry
        /// no condition.
        /// </summary>
        public static string SettingsHidHideTargetSelectHint => BrivaNix.Localization.LanguageManager.T("SettingsHidHideTargetSelectHint", "ゲームから隠す（キルする）コントローラーを選択してください。（複数選択可／最低1台）");
        public static string SettingsHidHideTargetSelectHintX360 => BrivaNix.Localization.LanguageManager.T("SettingsHidHideTargetSelectHintX360", "ゲームから隠す（キルする）コントローラーを選択してください。（複数選択可／最大4台／最低1台）");
    }
}
