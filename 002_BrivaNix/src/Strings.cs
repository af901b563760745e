/*
 * Supplies every piece of on-screen text as a static read-only property. Most properties pass a
 * lookup key and the Japanese wording to BrivaNix.Localization.LanguageManager.T, and because they
 * are expression-bodied, that call runs again on every read rather than once at startup. Some
 * properties simply return another property, so they share its key and text. A few return fixed
 * literals that never go through T, and one field is a compile-time constant. Several strings are
 * composite format strings with {0} and {1} placeholders, and two are file-dialog filter strings.
 */
namespace BrivaNix;

/// <summary>
/// 画面表示文字列の入口です。
/// </summary>
internal static partial class Strings
{
    /// <summary>
    /// A const rather than a property, so its text never goes through LanguageManager.T and is
    /// copied into any code that references it at compile time. Editing it changes those copies
    /// only after they are rebuilt. It also differs from ProfileCurrentItem below, which is looked
    /// up and carries different wording.
    /// </summary>
    public const string ProfileCurrentItemLegacyJa = "現在の設定";
    // ---------- メイン画面 ----------
    public static string MainHeaderTitle => BrivaNix.Localization.LanguageManager.T("MainHeaderTitle", "Ultimate Shift");

    /// <summary>
    /// The hint separates click and right-click with a full-width slash. Translations may use any
    /// separator, because nothing here parses the text.
    /// </summary>
    public static string HeaderLogoMenuHint => BrivaNix.Localization.LanguageManager.T("HeaderLogoMenuHint", "左上ロゴをクリック/右クリックで表示設定を変更");

    /// <summary>
    /// The entries from here down to HeaderLogoCancel form the logo settings group: dialog title,
    /// preview label, mode choices, font, palette names, size, glow and gradient. The alias block
    /// further down reuses several of them.
    /// </summary>
    public static string HeaderLogoSettingsMenuText => BrivaNix.Localization.LanguageManager.T("HeaderLogoSettingsMenuText", "ロゴ表示設定");
    public static string HeaderLogoSettingsDialogTitle => BrivaNix.Localization.LanguageManager.T("HeaderLogoSettingsDialogTitle", "ロゴ設定");
    public static string HeaderLogoPreviewLabel => BrivaNix.Localization.LanguageManager.T("HeaderLogoPreviewLabel", "プレビュー");
    public static string HeaderLogoModeLabel => BrivaNix.Localization.LanguageManager.T("HeaderLogoModeLabel", "ロゴ表示");
    public static string HeaderLogoModeImage => BrivaNix.Localization.LanguageManager.T("HeaderLogoModeImage", "既定画像");
    /// <summary>
    /// Both text-mode choices begin with the same "文字: " prefix. The English wording inside is
    /// identical in the key and the text, so a translation can keep it as is.
    /// </summary>
    public static string HeaderLogoModeTextUltimateShift => BrivaNix.Localization.LanguageManager.T("HeaderLogoModeTextUltimateShift", "文字: ULTIMATE SHIFT");
    public static string HeaderLogoModeTextUsc => BrivaNix.Localization.LanguageManager.T("HeaderLogoModeTextUsc", "文字: USC");
    public static string HeaderLogoFontLabel => BrivaNix.Localization.LanguageManager.T("HeaderLogoFontLabel", "フォント");
    public static string HeaderLogoPaletteLabel => BrivaNix.Localization.LanguageManager.T("HeaderLogoPaletteLabel", "カラー");
    public static string HeaderLogoPalettePinkNeon => BrivaNix.Localization.LanguageManager.T("HeaderLogoPalettePinkNeon", "ピンクネオン");
    public static string HeaderLogoPaletteBlueCyber => BrivaNix.Localization.LanguageManager.T("HeaderLogoPaletteBlueCyber", "ブルーサイバー");
    public static string HeaderLogoPaletteGreenTerminal => BrivaNix.Localization.LanguageManager.T("HeaderLogoPaletteGreenTerminal", "グリーンターミナル");
    public static string HeaderLogoPaletteGold => BrivaNix.Localization.LanguageManager.T("HeaderLogoPaletteGold", "ゴールド");
    public static string HeaderLogoPaletteWhite => BrivaNix.Localization.LanguageManager.T("HeaderLogoPaletteWhite", "ホワイト");
    public static string HeaderLogoSizeLabel => BrivaNix.Localization.LanguageManager.T("HeaderLogoSizeLabel", "サイズ");
    public static string HeaderLogoGlowLabel => BrivaNix.Localization.LanguageManager.T("HeaderLogoGlowLabel", "グロー");
    public static string HeaderLogoGradientLabel => BrivaNix.Localization.LanguageManager.T("HeaderLogoGradientLabel", "グラデーション");
    /// <summary>
    /// Even "OK" goes through T with its own key, so it can be translated like the other dialog
    /// buttons.
    /// </summary>
    public static string HeaderLogoOk => BrivaNix.Localization.LanguageManager.T("HeaderLogoOk", "OK");
    public static string HeaderLogoCancel => BrivaNix.Localization.LanguageManager.T("HeaderLogoCancel", "キャンセル");

    /// <summary>
    /// The entries from here through MainUiThemeGradientDiagonalUp, plus
    /// MainUiThemeContrastWarningSubText further down, label the UI theme menu and the Web2 theme
    /// designer. They cover colour slots, preview and save actions, and readability warnings.
    /// </summary>
    public static string MainUiThemeMenu => BrivaNix.Localization.LanguageManager.T("MainUiThemeMenu", "UIテーマ");
    public static string MainUiThemeClassic => BrivaNix.Localization.LanguageManager.T("MainUiThemeClassic", "通常UI");
    public static string MainUiThemeWeb2 => BrivaNix.Localization.LanguageManager.T("MainUiThemeWeb2", "Web2 UI");
    public static string MainUiThemeDesignerMenuText => BrivaNix.Localization.LanguageManager.T("MainUiThemeDesignerMenuText", "Web2テーマ作成...");
    public static string MainUiThemeDesignerTitle => BrivaNix.Localization.LanguageManager.T("MainUiThemeDesignerTitle", "Web2テーマ作成");
    public static string MainUiThemeModeLabel => BrivaNix.Localization.LanguageManager.T("MainUiThemeModeLabel", "表示モード");
    public static string MainUiThemeBackColor => BrivaNix.Localization.LanguageManager.T("MainUiThemeBackColor", "背景");
    public static string MainUiThemePanelColor => BrivaNix.Localization.LanguageManager.T("MainUiThemePanelColor", "パネル");
    public static string MainUiThemeCardColor => BrivaNix.Localization.LanguageManager.T("MainUiThemeCardColor", "カード");
    public static string MainUiThemeTextColor => BrivaNix.Localization.LanguageManager.T("MainUiThemeTextColor", "文字");
    public static string MainUiThemeSubTextColor => BrivaNix.Localization.LanguageManager.T("MainUiThemeSubTextColor", "補助文字");
    public static string MainUiThemeBorderColor => BrivaNix.Localization.LanguageManager.T("MainUiThemeBorderColor", "枠線");
    public static string MainUiThemeInputBackColor => BrivaNix.Localization.LanguageManager.T("MainUiThemeInputBackColor", "入力欄背景");
    public static string MainUiThemeInputTextColor => BrivaNix.Localization.LanguageManager.T("MainUiThemeInputTextColor", "入力欄文字");
    public static string MainUiThemeButtonBackColor => BrivaNix.Localization.LanguageManager.T("MainUiThemeButtonBackColor", "ボタン背景");
    public static string MainUiThemeButtonTextColor => BrivaNix.Localization.LanguageManager.T("MainUiThemeButtonTextColor", "ボタン文字");
    public static string MainUiThemeSaveBackColor => BrivaNix.Localization.LanguageManager.T("MainUiThemeSaveBackColor", "保存ボタン背景");
    public static string MainUiThemeSaveTextColor => BrivaNix.Localization.LanguageManager.T("MainUiThemeSaveTextColor", "保存ボタン文字");
    public static string MainUiThemeApplyPreview => BrivaNix.Localization.LanguageManager.T("MainUiThemeApplyPreview", "プレビュー適用");
    public static string MainUiThemeSaveClose => BrivaNix.Localization.LanguageManager.T("MainUiThemeSaveClose", "保存して閉じる");
    public static string MainUiThemeResetWeb2 => BrivaNix.Localization.LanguageManager.T("MainUiThemeResetWeb2", "Web2初期化");
    /// <summary>
    /// One OK message and five warnings, each naming a pair of colours that are hard to read
    /// together. The sixth warning, for secondary text, sits at MainUiThemeContrastWarningSubText
    /// below rather than in this run.
    /// </summary>
    public static string MainUiThemeContrastOk => BrivaNix.Localization.LanguageManager.T("MainUiThemeContrastOk", "視認性チェック OK");
    public static string MainUiThemeContrastWarningTextBack => BrivaNix.Localization.LanguageManager.T("MainUiThemeContrastWarningTextBack", "背景と文字が見えにくい");
    public static string MainUiThemeContrastWarningTextCard => BrivaNix.Localization.LanguageManager.T("MainUiThemeContrastWarningTextCard", "カードと文字が見えにくい");
    public static string MainUiThemeContrastWarningInput => BrivaNix.Localization.LanguageManager.T("MainUiThemeContrastWarningInput", "入力欄の文字が見えにくい");
    public static string MainUiThemeContrastWarningButton => BrivaNix.Localization.LanguageManager.T("MainUiThemeContrastWarningButton", "ボタンの文字が見えにくい");
    public static string MainUiThemeContrastWarningSave => BrivaNix.Localization.LanguageManager.T("MainUiThemeContrastWarningSave", "保存ボタンの文字が見えにくい");
    /// <summary>
    /// The trailing ellipsis is part of the text, so translations carry it only if they include it
    /// themselves.
    /// </summary>
    public static string MainUiThemeSettingsButton => BrivaNix.Localization.LanguageManager.T("MainUiThemeSettingsButton", "UIテーマ / Web2設定...");
    public static string MainUiThemeSettingsTooltip => BrivaNix.Localization.LanguageManager.T("MainUiThemeSettingsTooltip", "通常UI、公式Web2プリセット、テーマ作成を開きます。");
    /// <summary>
    /// This Japanese IME setting sits inside the theme block, yet it is looked up like any other
    /// entry. Its position in the class has no effect on lookup.
    /// </summary>
    public static string SettingsJapaneseImeConvertKeyReconversion => BrivaNix.Localization.LanguageManager.T("SettingsJapaneseImeConvertKeyReconversion", "変換キーで英字再変換");
    /// <summary>
    /// This tooltip uses \r\n pairs for line breaks, while the other multi-line strings in this
    /// class use a bare \n. The 50 and 51 character limits quoted here are only words: nothing in
    /// this class enforces them, so changing the text does not change behaviour.
    /// </summary>
    public static string SettingsJapaneseImeConvertKeyReconversionTooltip => BrivaNix.Localization.LanguageManager.T("SettingsJapaneseImeConvertKeyReconversionTooltip", "ON中は、修飾キーなしの物理「変換」キー本来の動作を抑止します。\r\n\r\n・単押し：何もしません\r\n・2回押し：カーソル直前の半角英数字・半角記号をかなで打ち直します\r\n・対象：英字または数字を1文字以上含む、空白なしの文字列\r\n・最大：50文字（51文字以上は削除せず中止）\r\n・終了：変換・Space・Enterを送らず、未確定かなのまま停止\r\n・注意：この機能は特定のゲーム、アプリ等には対応していません\r\n\r\n初期状態はOFFです。通信・翻訳・自動修正は行いません。");
    /// <summary>
    /// The official preset names that follow use the same English text for key and wording. Each
    /// preset has a matching Description entry in the next run, plus a Custom entry for hand-edited
    /// themes.
    /// </summary>
    public static string MainUiThemePresetLabel => BrivaNix.Localization.LanguageManager.T("MainUiThemePresetLabel", "公式プリセット");
    public static string MainUiThemePresetApply => BrivaNix.Localization.LanguageManager.T("MainUiThemePresetApply", "適用");
    public static string MainUiThemePresetDarkCyber => BrivaNix.Localization.LanguageManager.T("MainUiThemePresetDarkCyber", "Dark Cyber");
    public static string MainUiThemePresetPurpleNeon => BrivaNix.Localization.LanguageManager.T("MainUiThemePresetPurpleNeon", "Purple Neon");
    public static string MainUiThemePresetGreenTerminal => BrivaNix.Localization.LanguageManager.T("MainUiThemePresetGreenTerminal", "Green Terminal");
    public static string MainUiThemePresetGoldBlack => BrivaNix.Localization.LanguageManager.T("MainUiThemePresetGoldBlack", "Gold Black");
    public static string MainUiThemePresetCrimsonCarbon => BrivaNix.Localization.LanguageManager.T("MainUiThemePresetCrimsonCarbon", "Crimson Carbon");
    public static string MainUiThemePresetSimpleDark => BrivaNix.Localization.LanguageManager.T("MainUiThemePresetSimpleDark", "Simple Dark");
    public static string MainUiThemePresetCustom => BrivaNix.Localization.LanguageManager.T("MainUiThemePresetCustom", "カスタム");
    /// <summary>
    /// Each description lines up one-to-one with a preset name above, ending with CustomDescription
    /// for the Custom entry. Adding a preset means adding both a name and a description key.
    /// </summary>
    public static string MainUiThemePresetDarkCyberDescription => BrivaNix.Localization.LanguageManager.T("MainUiThemePresetDarkCyberDescription", "青から紫の電脳系。派手さと読みやすさを両立したWeb2標準。");
    public static string MainUiThemePresetPurpleNeonDescription => BrivaNix.Localization.LanguageManager.T("MainUiThemePresetPurpleNeonDescription", "紫とピンクのネオン。暗い背景でロゴと枠線を強く見せます。");
    public static string MainUiThemePresetGreenTerminalDescription => BrivaNix.Localization.LanguageManager.T("MainUiThemePresetGreenTerminalDescription", "緑とシアンの端末風。長時間でも文字を追いやすい配色です。");
    public static string MainUiThemePresetGoldBlackDescription => BrivaNix.Localization.LanguageManager.T("MainUiThemePresetGoldBlackDescription", "黒と金の高級感。派手すぎない暖色アクセントです。");
    public static string MainUiThemePresetCrimsonCarbonDescription => BrivaNix.Localization.LanguageManager.T("MainUiThemePresetCrimsonCarbonDescription", "カーボン調の暗色に赤橙アクセント。力強い見た目です。");
    public static string MainUiThemePresetSimpleDarkDescription => BrivaNix.Localization.LanguageManager.T("MainUiThemePresetSimpleDarkDescription", "装飾を抑えた落ち着くダーク。長時間利用向けです。");
    public static string MainUiThemePresetCustomDescription => BrivaNix.Localization.LanguageManager.T("MainUiThemePresetCustomDescription", "色やグラデーションを手動変更したカスタムテーマです。");
    /// <summary>
    /// The labels for the gradient toggle, its start and end colours, and the four direction
    /// choices: horizontal, vertical, and the two diagonals with arrow glyphs.
    /// </summary>
    public static string MainUiThemeGradientEnabled => BrivaNix.Localization.LanguageManager.T("MainUiThemeGradientEnabled", "アクセントグラデーション");
    public static string MainUiThemeGradientStartColor => BrivaNix.Localization.LanguageManager.T("MainUiThemeGradientStartColor", "グラデ開始");
    public static string MainUiThemeGradientEndColor => BrivaNix.Localization.LanguageManager.T("MainUiThemeGradientEndColor", "グラデ終了");
    public static string MainUiThemeGradientDirection => BrivaNix.Localization.LanguageManager.T("MainUiThemeGradientDirection", "方向");
    public static string MainUiThemeGradientHorizontal => BrivaNix.Localization.LanguageManager.T("MainUiThemeGradientHorizontal", "横");
    public static string MainUiThemeGradientVertical => BrivaNix.Localization.LanguageManager.T("MainUiThemeGradientVertical", "縦");
    public static string MainUiThemeGradientDiagonalDown => BrivaNix.Localization.LanguageManager.T("MainUiThemeGradientDiagonalDown", "斜め↘");
    public static string MainUiThemeGradientDiagonalUp => BrivaNix.Localization.LanguageManager.T("MainUiThemeGradientDiagonalUp", "斜め↗");
    /// <summary>
    /// A note listing the mode names, save state and Keyboard Lock as colours the theme leaves
    /// alone. It is display text only and applies nothing.
    /// </summary>
    public static string MainUiThemeSafetyNote => BrivaNix.Localization.LanguageManager.T("MainUiThemeSafetyNote", "NORMAL / HYPER / ULTRA / ULTIMATE、保存状態、Keyboard Lockの状態色はテーマで上書きしません。");
    public static string MainUiThemePreviewButton => BrivaNix.Localization.LanguageManager.T("MainUiThemePreviewButton", "通常ボタン");
    public static string MainUiThemePreviewDisabled => BrivaNix.Localization.LanguageManager.T("MainUiThemePreviewDisabled", "無効");
    /// <summary>
    /// A second note, shown in the preview, that repeats the same exclusion and lists the surfaces
    /// Web2 recolours.
    /// </summary>
    public static string MainUiThemePreviewStateNote => BrivaNix.Localization.LanguageManager.T("MainUiThemePreviewStateNote", "モード色・保存色・Keyboard Lock状態色は既存ロジックを維持。Web2は背景、カード、入力欄、通常ボタン、枠線、アクセントを変更します。");
    /// <summary>
    /// Added after the main contrast warnings; it belongs with them but is placed here.
    /// </summary>
    public static string MainUiThemeContrastWarningSubText => BrivaNix.Localization.LanguageManager.T("MainUiThemeContrastWarningSubText", "補助文字が見えにくい");
    /// <summary>
    /// From here through HeaderLogoGradientEnabled, each property simply returns another one,
    /// adding no key of its own. Translating the target property also changes the alias.
    /// HeaderLogoColorWhiteSimple, for example, returns the same text as HeaderLogoPaletteWhite.
    /// </summary>
    public static string HeaderLogoMenuMode => HeaderLogoModeLabel;
    public static string HeaderLogoModeUltimateShift => HeaderLogoModeTextUltimateShift;
    public static string HeaderLogoModeUsc => HeaderLogoModeTextUsc;
    public static string HeaderLogoMenuFont => HeaderLogoFontLabel;
    public static string HeaderLogoMenuSize => HeaderLogoSizeLabel;
    public static string HeaderLogoMenuColor => HeaderLogoPaletteLabel;
    public static string HeaderLogoColorPinkNeon => HeaderLogoPalettePinkNeon;
    public static string HeaderLogoColorBlueCyber => HeaderLogoPaletteBlueCyber;
    public static string HeaderLogoColorGreenTerminal => HeaderLogoPaletteGreenTerminal;
    public static string HeaderLogoColorGold => HeaderLogoPaletteGold;
    public static string HeaderLogoColorWhiteSimple => HeaderLogoPaletteWhite;
    public static string HeaderLogoGlowEnabled => HeaderLogoGlowLabel;
    public static string HeaderLogoGradientEnabled => HeaderLogoGradientLabel;
    /// <summary>
    /// Unlike the aliases around it, the reset label has its own key in the T call.
    /// </summary>
    public static string HeaderLogoResetDefault => BrivaNix.Localization.LanguageManager.T("HeaderLogoResetDefault", "既定に戻す");

    /// <summary>
    /// The four mode button captions are plain literals with square brackets and never reach
    /// LanguageManager.T. They read the same in every language.
    /// </summary>
    public static string ModeNormalButton => "[NORMAL]";
    public static string ModeHyperButton => "[HYPER]";
    public static string ModeUltraButton => "[ULTRA]";
    public static string ModeUltimateButton => "[ULTIMATE]";

    public static string ShiftSummaryTitle => BrivaNix.Localization.LanguageManager.T("ShiftSummaryTitle", "呼び出し設定");
    /// <summary>
    /// Each placeholder appears twice: {0} is the HYPER input and {1} is the ULTRA input, and the
    /// ULTIMATE line joins them with "+". With F13 and F14 the Japanese text becomes "HYPER: F13 /
    /// ULTRA: F14\nULTIMATE:F13+F14", with no space after "ULTIMATE:".
    /// </summary>
    public static string ShiftSummaryFormat => BrivaNix.Localization.LanguageManager.T("ShiftSummaryFormat", "HYPER: {0} / ULTRA: {1}\nULTIMATE:{0}+{1}");
    /// <summary>
    /// Not localized, and takes a single {0}. For example, passing "F14" gives "HYPER F13-F24 /
    /// ULTRA: F14".
    /// </summary>
    public static string HyperTriggerCalloutFormat => "HYPER F13-F24 / ULTRA: {0}";
    /// <summary>
    /// The mirror of the HYPER callout, again with one {0} and no T lookup.
    /// </summary>
    public static string UltraTriggerCalloutFormat => "ULTRA F13-F24 / HYPER: {0}";

    public static string HyperTriggerNeedKey => BrivaNix.Localization.LanguageManager.T("HyperTriggerNeedKey", "HYPERキーを設定してください");
    public static string UltraTriggerNeedKey => BrivaNix.Localization.LanguageManager.T("UltraTriggerNeedKey", "ULTRAキーを設定してください");
    public static string TriggerActionHint => BrivaNix.Localization.LanguageManager.T("TriggerActionHint", "動作入力を設定");

    /// <summary>
    /// Two titles, one per virtual controller type, each with its own key.
    /// </summary>
    public static string HidHideTitleDS4 => BrivaNix.Localization.LanguageManager.T("HidHideTitleDS4", "HidHide 設定確認 DUALSHOCK 4");
    public static string HidHideTitleX360 => BrivaNix.Localization.LanguageManager.T("HidHideTitleX360", "HidHide 設定確認 X360");

    /// <summary>
    /// The embedded \n splits the label over two lines. A translation needs its own \n to keep that
    /// layout.
    /// </summary>
    public static string UltimateInfoLabel => BrivaNix.Localization.LanguageManager.T("UltimateInfoLabel", "ULTIMATE: HYPERとULTRA\n同時押ししてる間のみ有効");
    public static string HyperKeyLabel => BrivaNix.Localization.LanguageManager.T("HyperKeyLabel", "HYPER 呼出");
    public static string UltraKeyLabel => BrivaNix.Localization.LanguageManager.T("UltraKeyLabel", "ULTRA 呼出");
    /// <summary>
    /// This label's Japanese wording spells out "ハイパー", while the ULTRA one uses the English word.
    /// Each has its own key, so they can be aligned by translation alone.
    /// </summary>
    public static string HyperPhysicalInputLabel => BrivaNix.Localization.LanguageManager.T("HyperPhysicalInputLabel", "ハイパー物理入力");
    public static string UltraPhysicalInputLabel => BrivaNix.Localization.LanguageManager.T("UltraPhysicalInputLabel", "ULTRA 物理入力");
    /// <summary>
    /// HYPER and ULTRA use separate keys even though their Japanese text is identical. That lets a
    /// language word the two states differently without sharing an entry.
    /// </summary>
    public static string HyperPhysicalUnsetShort => BrivaNix.Localization.LanguageManager.T("HyperPhysicalUnsetShort", "未設定");
    public static string UltraPhysicalUnsetShort => BrivaNix.Localization.LanguageManager.T("UltraPhysicalUnsetShort", "未設定");
    /// <summary>
    /// The double space inside the waiting text is literal and is kept exactly as written.
    /// </summary>
    public static string HyperPhysicalWaitingShort => BrivaNix.Localization.LanguageManager.T("HyperPhysicalWaitingShort", "待機  右クリ消");
    public static string UltraPhysicalWaitingShort => BrivaNix.Localization.LanguageManager.T("UltraPhysicalWaitingShort", "待機  右クリ消");

    /// <summary>
    /// Two lines joined by \n: the upper key is input and the lower key is output.
    /// </summary>
    public static string GuideText => BrivaNix.Localization.LanguageManager.T("GuideText", "上側キー：入力\n下側キー：出力");

    public static string ProfileLabel => BrivaNix.Localization.LanguageManager.T("ProfileLabel", "プロファイル：");
    /// <summary>
    /// Its Japanese wording is "新規", which differs from the ProfileCurrentItemLegacyJa constant at
    /// the top of the class.
    /// </summary>
    public static string ProfileCurrentItem => BrivaNix.Localization.LanguageManager.T("ProfileCurrentItem", "新規");
    public static string ImportButtonText => BrivaNix.Localization.LanguageManager.T("ImportButtonText", "インポート");
    public static string ExportButtonText => BrivaNix.Localization.LanguageManager.T("ExportButtonText", "エクスポート");
    public static string SaveButtonText => BrivaNix.Localization.LanguageManager.T("SaveButtonText", "保存");
    public static string SettingsButtonText => BrivaNix.Localization.LanguageManager.T("SettingsButtonText", "設定");
    public static string SettingsVirtualOutputTypeLabel => BrivaNix.Localization.LanguageManager.T("SettingsVirtualOutputTypeLabel", "出力");
    /// <summary>
    /// A title and message for the confirmation shown before saving. The message ends in a
    /// question, so it suits a yes/no prompt.
    /// </summary>
    public static string MainSaveConfirmTitle => BrivaNix.Localization.LanguageManager.T("MainSaveConfirmTitle", "保存確認");
    public static string MainSaveConfirmMessage => BrivaNix.Localization.LanguageManager.T("MainSaveConfirmMessage", "現在の内容を保存します。よろしいですか？");
    public static string AboutButtonText => BrivaNix.Localization.LanguageManager.T("AboutButtonText", "概要");
    /// <summary>
    /// The two donation button captions; the Ko-fi one keeps the service name in its default text.
    /// </summary>
    public static string DonateOfuseButtonText => BrivaNix.Localization.LanguageManager.T("DonateOfuseButtonText", "お布施…");
    public static string DonateKoFiButtonText => BrivaNix.Localization.LanguageManager.T("DonateKoFiButtonText", "Ko-fi Tip");

    // ---------- STEP2: プロファイル保存メッセージ ----------
    public static string ProfileSaveDoneTitle => BrivaNix.Localization.LanguageManager.T("ProfileSaveDoneTitle", "保存完了");
    /// <summary>
    /// Used for saves after the first; the first save has a separate format string that also names
    /// the profile.
    /// </summary>
    public static string ProfileSaveDoneMessage => BrivaNix.Localization.LanguageManager.T("ProfileSaveDoneMessage", "設定を保存しました。");
    /// <summary>
    /// {0} receives the name the settings were saved under, and \n breaks the line before it.
    /// </summary>
    public static string ProfileFirstSaveDoneMessageFormat => BrivaNix.Localization.LanguageManager.T("ProfileFirstSaveDoneMessageFormat", "初回の保存が完了しました。\n設定は「{0}」として保存されています。");
    public static string ProfileSaveErrorTitle => BrivaNix.Localization.LanguageManager.T("ProfileSaveErrorTitle", "保存エラー");
    /// <summary>
    /// The blank line between the fixed text and {0} comes from the two \n in a row. {0} holds the
    /// error detail.
    /// </summary>
    public static string ProfileSaveFailedMessageFormat => BrivaNix.Localization.LanguageManager.T("ProfileSaveFailedMessageFormat", "プロファイルの保存に失敗しました。\n\n{0}");

    public static string ProfileImportDialogTitle => BrivaNix.Localization.LanguageManager.T("ProfileImportDialogTitle", "プロファイルのインポート");
    /// <summary>
    /// This follows the file-dialog Filter syntax: description|pattern pairs separated by "|". Here
    /// there are two pairs, *.zip and *.*, so a translation must keep four pipe-separated parts and
    /// leave the patterns unchanged.
    /// </summary>
    public static string ProfileImportDialogFilter => BrivaNix.Localization.LanguageManager.T("ProfileImportDialogFilter", "BrivaNix プロファイル (*.zip)|*.zip|すべてのファイル (*.*)|*.*");
    /// <summary>
    /// Names profile.json literally, so translations should keep the file name exactly as written.
    /// </summary>
    public static string ProfileImportMissingProfileJsonMessage => BrivaNix.Localization.LanguageManager.T("ProfileImportMissingProfileJsonMessage", "profile.json が見つからないためインポートできません。");
    public static string ProfileImportErrorTitle => BrivaNix.Localization.LanguageManager.T("ProfileImportErrorTitle", "インポートエラー");
    public static string ProfileImportDoneTitle => BrivaNix.Localization.LanguageManager.T("ProfileImportDoneTitle", "インポート");
    public static string ProfileImportDoneMessage => BrivaNix.Localization.LanguageManager.T("ProfileImportDoneMessage", "プロファイルをインポートしました。");
    /// <summary>
    /// Same layout as the save failure format: fixed text, a blank line, then {0}.
    /// </summary>
    public static string ProfileImportFailedMessageFormat => BrivaNix.Localization.LanguageManager.T("ProfileImportFailedMessageFormat", "インポートに失敗しました。\n\n{0}");

    public static string ProfileExportDialogTitle => BrivaNix.Localization.LanguageManager.T("ProfileExportDialogTitle", "プロファイルのエクスポート");
    /// <summary>
    /// The same two-pair filter as the import dialog, under a separate key so each dialog can be
    /// translated independently.
    /// </summary>
    public static string ProfileExportDialogFilter => BrivaNix.Localization.LanguageManager.T("ProfileExportDialogFilter", "BrivaNix プロファイル (*.zip)|*.zip|すべてのファイル (*.*)|*.*");
    public static string ProfileExportErrorTitle => BrivaNix.Localization.LanguageManager.T("ProfileExportErrorTitle", "エクスポートエラー");
    public static string ProfileExportDoneTitle => BrivaNix.Localization.LanguageManager.T("ProfileExportDoneTitle", "エクスポート");
    public static string ProfileExportDoneMessage => BrivaNix.Localization.LanguageManager.T("ProfileExportDoneMessage", "プロファイルを書き出しました。");
    /// <summary>
    /// Same two-line pattern as the save and import failure formats, with the detail in {0}.
    /// </summary>
    public static string ProfileExportFailedMessageFormat => BrivaNix.Localization.LanguageManager.T("ProfileExportFailedMessageFormat", "エクスポートに失敗しました。\n\n{0}");

    /// <summary>
    /// One status line per mode, each with the mode name hard-coded after a full-width colon inside
    /// the Japanese text.
    /// </summary>
    public static string StatusNormal => BrivaNix.Localization.LanguageManager.T("StatusNormal", "状態：NORMAL");
    public static string StatusHyper => BrivaNix.Localization.LanguageManager.T("StatusHyper", "状態：HYPER");
    public static string StatusUltra => BrivaNix.Localization.LanguageManager.T("StatusUltra", "状態：ULTRA");
    public static string StatusUltimate => BrivaNix.Localization.LanguageManager.T("StatusUltimate", "状態：ULTIMATE");

    /// <summary>
    /// The prefix is meant to be followed by the button name, and PressedNone gives "-" when no
    /// button is pressed.
    /// </summary>
    public static string PressedPrefix => BrivaNix.Localization.LanguageManager.T("PressedPrefix", "押下ボタン：");
    public static string PressedNone => BrivaNix.Localization.LanguageManager.T("PressedNone", "-");

    public static string PressedCleanButtonText => BrivaNix.Localization.LanguageManager.T("PressedCleanButtonText", "CLEAN");
    /// <summary>
    /// Two captions for the lock button's off and on states, plus a tooltip below explaining that a
    /// mouse click releases it.
    /// </summary>
    public static string KeyboardCleaningLockButtonText => BrivaNix.Localization.LanguageManager.T("KeyboardCleaningLockButtonText", "Keyboard Lock");
    public static string KeyboardCleaningLockButtonTextOn => BrivaNix.Localization.LanguageManager.T("KeyboardCleaningLockButtonTextOn", "Locked");
    public static string KeyboardCleaningLockToolTip => BrivaNix.Localization.LanguageManager.T("KeyboardCleaningLockToolTip", "キーボード入力を一時停止します。解除はマウスで再クリック。");

    public static string MainUndoButtonText => BrivaNix.Localization.LanguageManager.T("MainUndoButtonText", "戻す");
    public static string MainRedoButtonText => BrivaNix.Localization.LanguageManager.T("MainRedoButtonText", "やり直す");

    /// <summary>
    /// In the HYPER and ULTRA entries the space before the full-width colon is part of the text;
    /// NORMAL and ULTIMATE have none. The arrow shows input → output, with "-" on both sides when
    /// nothing is mapped.
    /// </summary>
    public static string NormalMapNone => BrivaNix.Localization.LanguageManager.T("NormalMapNone", "NORMAL：- → -");
    public static string HyperMapNone => BrivaNix.Localization.LanguageManager.T("HyperMapNone", "HYPER ：- → -");
    public static string UltraMapNone => BrivaNix.Localization.LanguageManager.T("UltraMapNone", "ULTRA ：- → -");
    public static string UltimateMapNone => BrivaNix.Localization.LanguageManager.T("UltimateMapNone", "ULTIMATE：- → -");

    /// <summary>
    /// {0} is the left side and {1} the right of the arrow. For example, NormalMapFormat with "A"
    /// and "B" gives "NORMAL：A → B".
    /// </summary>
    public static string NormalMapFormat => BrivaNix.Localization.LanguageManager.T("NormalMapFormat", "NORMAL：{0} → {1}");
    public static string HyperMapFormat => BrivaNix.Localization.LanguageManager.T("HyperMapFormat", "HYPER ：{0} → {1}");
    public static string UltraMapFormat => BrivaNix.Localization.LanguageManager.T("UltraMapFormat", "ULTRA ：{0} → {1}");
    public static string UltimateMapFormat => BrivaNix.Localization.LanguageManager.T("UltimateMapFormat", "ULTIMATE：{0} → {1}");

    /// <summary>
    /// {0} is the button's identifier; passing 3, for example, gives "Button 3".
    /// </summary>
    public static string ButtonNameFormat => BrivaNix.Localization.LanguageManager.T("ButtonNameFormat", "Button {0}");
    /// <summary>
    /// Three "disabled" notes in parentheses: generic, DS4-specific and X360-specific.
    /// </summary>
    public static string MainVirtualOutputDisabled => BrivaNix.Localization.LanguageManager.T("MainVirtualOutputDisabled", "(仮想出力が無効)");
    public static string MainVirtualDs4OutputDisabled => BrivaNix.Localization.LanguageManager.T("MainVirtualDs4OutputDisabled", "(仮想DS4出力が無効)");
    public static string MainVirtualX360OutputDisabled => BrivaNix.Localization.LanguageManager.T("MainVirtualX360OutputDisabled", "(仮想X360出力が無効)");
    /// <summary>
    /// {0} is placed inside the parentheses after the physical XInput label.
    /// </summary>
    public static string MainXInputPhysicalFormat => BrivaNix.Localization.LanguageManager.T("MainXInputPhysicalFormat", "(XInput 物理 {0})");
    public static string MainVirtualPadNotCreated => BrivaNix.Localization.LanguageManager.T("MainVirtualPadNotCreated", "(まだ仮想パッドが作成されていません)");
    /// <summary>
    /// These two lines begin with "※" and are shown beneath the "not created" note, explaining slot
    /// assignment and which controller's settings reach the game.
    /// </summary>
    public static string MainVirtualPadAssignHint => BrivaNix.Localization.LanguageManager.T("MainVirtualPadAssignHint", "※ 何か入力すると slot が割り当てられます");
    public static string MainVirtualPadSettingsHint => BrivaNix.Localization.LanguageManager.T("MainVirtualPadSettingsHint", "※ ゲームに反映されるのは『仮想コントローラー』側の設定です");
    /// <summary>
    /// The heading for the virtual link result, with the subtitle in full-width parentheses.
    /// </summary>
    public static string MainVirtualLinkResultTitle => BrivaNix.Localization.LanguageManager.T("MainVirtualLinkResultTitle", "仮想リンク（作成結果）");
}
