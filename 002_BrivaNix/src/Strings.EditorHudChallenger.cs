/*
 * Supplies the user-facing text for the editor's virtual-controller diagnostics, settings
 * warnings, button rows, HUD badges and HUD settings, and the challenger theme export dialogs, as
 * read-only static properties on a partial class. Nearly every getter calls LanguageManager.T with
 * a key spelled the same as the property and a Japanese literal, and returns whatever that call
 * yields, so each read goes back through the language manager instead of a stored copy. The four
 * mode-name properties return fixed literals and never call the language manager, and
 * ModifierLabel forwards to ModifiersLabel.
 */
using System;
using BrivaNix.Localization;

namespace BrivaNix
{
    // =============================================================================
    // ローカライズ対応（UI 専用の文言）
    // 各プロパティは LanguageManager.T() の薄いラッパー。
    // =============================================================================
    internal static partial class Strings
    {
        //============================================================
        // Virtual link diagnostic labels
        //============================================================
        public static string MainVirtualLinkNoInfo { get { return LanguageManager.T("MainVirtualLinkNoInfo", "(リンク情報なし：まだ入力が割り当てられていません)"); } }
        /// <summary>
        /// The default text is two notes joined by a single \n, so the control that shows it must
        /// allow line breaks for the second note to appear on its own line.
        /// </summary>
        public static string MainVirtualLinkNote { get { return LanguageManager.T("MainVirtualLinkNote", "※ 設定はリンクされている仮想 Xbox Controller（XInput STANDARD GAMEPAD）側を変更してください。\n※ 物理パッドは入力元です（必要ならHidHideで隠す）。"); } }

        //----------------------------------------------
        // 設定画面（Settings）のラベル・メッセージ
        //----------------------------------------------
        public static string KeyCaptureWaiting      { get { return LanguageManager.T("KeyCaptureWaiting", "キー待機中..."); } }
        // 仮想出力OFF時の診断ダイアログ
        public static string AnalogDiagVirtualOffTitle      { get { return LanguageManager.T("AnalogDiagVirtualOffTitle", "診断"); } }
        /// <summary>
        /// The VirtualLinkDiag group covers one diagnostic view: a title, the idle text, the
        /// start-button caption and two short tail texts, one for a finished check and one for a
        /// check still running.
        /// </summary>
        public static string VirtualLinkDiagTitle           { get { return LanguageManager.T("VirtualLinkDiagTitle", "USC: 仮想リンク"); } }
        /// <summary>
        /// This default and the start-button caption on the next line both state a ten-second
        /// check. The duration exists here only as text, so if the test length is changed these two
        /// defaults and their translations have to be changed with it.
        /// </summary>
        public static string VirtualLinkDiagTestNotStarted  { get { return LanguageManager.T("VirtualLinkDiagTestNotStarted", "テスト: 未実行（ボタンを押すと10秒だけ確認します）"); } }
        public static string VirtualLinkDiagStartTest       { get { return LanguageManager.T("VirtualLinkDiagStartTest", "テスト開始（10秒）"); } }
        public static string VirtualLinkDiagTailFinal       { get { return LanguageManager.T("VirtualLinkDiagTailFinal", "（結果）"); } }
        public static string VirtualLinkDiagTailChecking    { get { return LanguageManager.T("VirtualLinkDiagTailChecking", "（確認中…）"); } }
        /// <summary>
        /// Composite format with one placeholder, {0}, for the output type, placed after the
        /// output-type label on its own line. For example, formatting with "X" gives a line reading
        /// 出力タイプ：X. The \n\n pairs leave blank lines between paragraphs.
        /// </summary>
        public static string AnalogDiagVirtualOffMessageFormat      { get { return LanguageManager.T("AnalogDiagVirtualOffMessageFormat", "アナログ入力は検出できていますが、仮想出力がOFFのためゲーム側へは出力されません。\n\n出力タイプ：{0}\n設定：仮想出力を有効化してください。\n\n（必要なら、このままログを貼ってください）"); } }
        /// <summary>
        /// On and off forms of the camera-mode toggle text form a pair, so a translation should
        /// change both together.
        /// </summary>
        public static string CameraModeToggledOn  { get { return LanguageManager.T("CameraModeToggledOn", "カメラ:ON"); } }
        public static string CameraModeToggledOff { get { return LanguageManager.T("CameraModeToggledOff", "カメラ:OFF"); } }
        // Hyper物理入力の競合（ボタン/十字キー）
        public static string HyperPhysicalConflictTitle       { get { return LanguageManager.T("HyperPhysicalConflictTitle", "警告"); } }
        /// <summary>
        /// {0} is the name of the button or D-pad input that is already in use. Formatting with "A"
        /// puts A at the very start of the message. A translation that uses an index above {0}
        /// makes string.Format throw FormatException when it is given a single argument.
        /// </summary>
        public static string HyperPhysicalConflictMessageFormat { get { return LanguageManager.T("HyperPhysicalConflictMessageFormat", "{0}は既に設定で使用されているため、Hyper物理入力に設定できません。\n\n（他の入力を選んでください）"); } }

        // トリガー同キー競合
        public static string TriggerKeyConflictTitle { get { return LanguageManager.T("TriggerKeyConflictTitle", "警告"); } }
        /// <summary>
        /// Four dialog titles in this block default to the same word, 警告, but they use separate
        /// keys, so each can be translated on its own.
        /// </summary>
        public static string VirtualOutputResetConfirmTitle { get { return LanguageManager.T("VirtualOutputResetConfirmTitle", "警告"); } }
        /// <summary>
        /// This message breaks lines with \r\n, while most messages in this class use \n. The
        /// parenthesised line spells out what answering yes does: every launch-target check is
        /// cleared and virtual output is switched off.
        /// </summary>
        public static string VirtualOutputResetConfirmMessage { get { return LanguageManager.T("VirtualOutputResetConfirmMessage", "仮想コントローラーの設定を解除しますか？\r\n（起動対象のチェックをすべて外し、仮想出力をOFFにします）"); } }
        public static string HidHideNoVirtualConfirmTitle { get { return LanguageManager.T("HidHideNoVirtualConfirmTitle", "警告"); } }
        /// <summary>
        /// Confirmation asked before going ahead without creating a virtual controller; only the
        /// yes/no wording lives here.
        /// </summary>
        public static string HidHideNoVirtualConfirmMessage { get { return LanguageManager.T("HidHideNoVirtualConfirmMessage", "仮想コントローラーを作成しませんがよろしいですか？"); } }
        public static string SettingsVirtualOutputSwitchBlockedTitle { get { return LanguageManager.T("SettingsVirtualOutputSwitchBlockedTitle", "切替できません"); } }
        /// <summary>
        /// The text prescribes an order: choose 未設定, answer はい, confirm that both outputs are OFF,
        /// and only then switch between the two output types. The order exists only as instructions
        /// to the user.
        /// </summary>
        public static string SettingsVirtualOutputSwitchBlockedMessage { get { return LanguageManager.T("SettingsVirtualOutputSwitchBlockedMessage", "出力タイプの切替は『未設定』で仮想出力とHidHideをOFFにしてから行ってください。\n\n（未設定 → はい → OFF を確認後、DS4 / X360 を切り替え）"); } }
        /// <summary>
        /// Uses {0} twice and {1} once, so the caller passes two arguments. Formatting with "F1"
        /// and "HYPER" yields "F1 は既に HYPER の呼び出しキー…" and the example line "F1 + Shift". Repeating
        /// an index is legal in composite formatting, but a translation that adds {2} throws
        /// FormatException.
        /// </summary>
        public static string TriggerKeyConflictMessageFormat { get { return LanguageManager.T("TriggerKeyConflictMessageFormat", "{0} は既に {1} の呼び出しキーとして設定されています。\n\n同じキーを使う場合は、出力側で修飾キー（Shift/Ctrl/Alt/Win）を付けてください。\n（例：{0} + Shift など）"); } }
        public static string ModifierLayerTriggerWarningTitle { get { return LanguageManager.T("ModifierLayerTriggerWarningTitle", "修飾キー起爆の安全設定"); } }
        /// <summary>
        /// {0} appears once and {1} three times. Formatting with "Space" and "ULTRA" names the
        /// layer in the first sentence, in the first numbered step and in both mentions of the
        /// 「ULTRA：透過する」 checkbox. The two numbered steps correspond to checkbox captions elsewhere,
        /// so renaming those captions leaves this text out of date.
        /// </summary>
        public static string ModifierLayerTriggerWarningMessageFormat { get { return LanguageManager.T("ModifierLayerTriggerWarningMessageFormat", "{0} を {1} レイヤーの起爆キーに設定しました。\n\n安全に使うため、この起爆キーだけは入力キル／透過設定で透過対象にしてください。\n\n設定画面では次の2点を設定してください。\n1.「レイヤー中は未設定入力を無効化（誤爆防止）」のチェックを外す\n2.「{1}：透過する」にチェックを入れる\n\n「{1}：透過する」がOFFの間、この起爆キー自体は入力先へ透過されません。\n設定済みショートカットの出力は常に最優先されます。"); } }

        //----------------------------------------------
        // ボタン行のフォーマット
        //----------------------------------------------
        public static string ButtonGroupTitleFormat { get { return LanguageManager.T("ButtonGroupTitleFormat", "ボタン {0}"); } }
        /// <summary>
        /// The upper and lower row labels mark which line of a button group is the input and which
        /// is the output; both defaults are wrapped in full-width parentheses.
        /// </summary>
        public static string RowUpperLabel { get { return LanguageManager.T("RowUpperLabel", "（入力）"); } }
        public static string RowLowerLabel { get { return LanguageManager.T("RowLowerLabel", "（出力）"); } }

        // PREPROCESS モード名
        public static string ModeKeyInput { get { return LanguageManager.T("ModeKeyInput", "キー入力"); } }
        public static string ModeSpecial  { get { return LanguageManager.T("ModeSpecial", "特殊文字"); } }
        public static string ModeOther    { get { return LanguageManager.T("ModeOther", "その他"); } }

        // 修飾キー系
        public static string ModifiersLabel  { get { return LanguageManager.T("ModifiersLabel", "修飾キー"); } }
        /// <summary>
        /// Alias that returns ModifiersLabel, so it has no key of its own and always shows the same
        /// text as that property.
        /// </summary>
        public static string ModifierLabel   { get { return ModifiersLabel; } }
        public static string UseModifiers    { get { return LanguageManager.T("UseModifiers", "修飾を使う"); } }
        /// <summary>
        /// The four modifier-name defaults are identical to the last word of their keys, so leaving
        /// them untranslated still shows the usual key names.
        /// </summary>
        public static string ModifierShift   { get { return LanguageManager.T("ModifierShift", "Shift"); } }
        public static string ModifierCtrl    { get { return LanguageManager.T("ModifierCtrl", "Ctrl"); } }
        public static string ModifierAlt     { get { return LanguageManager.T("ModifierAlt", "Alt"); } }
        public static string ModifierWin     { get { return LanguageManager.T("ModifierWin", "Win"); } }

        public static string TurboLabel        { get { return LanguageManager.T("TurboLabel", "ターボ"); } }
        public static string TurboEnabled      { get { return LanguageManager.T("TurboEnabled", "ターボON"); } }
        public static string TurboSpeedLabel   { get { return LanguageManager.T("TurboSpeedLabel", "速度"); } }
        /// <summary>
        /// Unlike most entries, this default is English, so a language file without the key shows
        /// the English caption.
        /// </summary>
        public static string TurboBulkConvertButtonText { get { return LanguageManager.T("TurboBulkConvertButtonText", "Turbo Bulk Convert"); } }

        // コンボボックス共通
        public static string ComboUnset    { get { return LanguageManager.T("ComboUnset", "未設定"); } }
        /// <summary>
        /// The 'Other' entries name inputs without their own key-capture path: three extra mouse
        /// buttons followed by navigation and editing keys. Defaults for the keyboard keys are the
        /// plain key names.
        /// </summary>
        public static string OtherMouseMiddle { get { return LanguageManager.T("OtherMouseMiddle", "マウス中ボタン"); } }
        public static string OtherMouseX1     { get { return LanguageManager.T("OtherMouseX1", "マウス第4ボタン"); } }
        public static string OtherMouseX2     { get { return LanguageManager.T("OtherMouseX2", "マウス第5ボタン"); } }
        public static string OtherPageUp      { get { return LanguageManager.T("OtherPageUp", "PageUp"); } }
        public static string OtherPageDown    { get { return LanguageManager.T("OtherPageDown", "PageDown"); } }
        public static string OtherHome        { get { return LanguageManager.T("OtherHome", "Home"); } }
        public static string OtherEnd         { get { return LanguageManager.T("OtherEnd", "End"); } }
        public static string OtherInsert      { get { return LanguageManager.T("OtherInsert", "Insert"); } }
        public static string OtherDelete      { get { return LanguageManager.T("OtherDelete", "Delete"); } }
        public static string OtherPrintScreen { get { return LanguageManager.T("OtherPrintScreen", "PrintScreen"); } }

        /// <summary>
        /// Category caption followed by the four directions in clockwise order: up, right, down,
        /// left.
        /// </summary>
        public static string ControllerCategory  { get { return LanguageManager.T("ControllerCategory", "Controller"); } }
        public static string ControllerDirUp     { get { return LanguageManager.T("ControllerDirUp", "上"); } }
        public static string ControllerDirRight  { get { return LanguageManager.T("ControllerDirRight", "右"); } }
        public static string ControllerDirDown   { get { return LanguageManager.T("ControllerDirDown", "下"); } }
        public static string ControllerDirLeft   { get { return LanguageManager.T("ControllerDirLeft", "左"); } }

        //----------------------------------------------
        // HS バッジ
        //----------------------------------------------
        public static string HsHudLabel         { get { return LanguageManager.T("HsHudLabel", "US HUD"); } }
        public static string HsRockLabel        { get { return LanguageManager.T("HsRockLabel", "US ROCK"); } }
        public static string HsTransparentLabel { get { return LanguageManager.T("HsTransparentLabel", "US 透明化"); } }
        public static string HsTextLabel        { get { return LanguageManager.T("HsTextLabel", "US 文字"); } }
        /// <summary>
        /// Caption kept very short for the reset button; the tooltip below carries the explanation.
        /// </summary>
        public static string HudResetButtonText { get { return LanguageManager.T("HudResetButtonText", "US RS"); } }
        public static string HudResetButtonToolTip {
            get {
                // The tooltip says the reset button previews the default HUD look and that
                // answering いいえ restores the previous state, so the preview and the revert both
                // depend on the confirm dialog that follows.
                return LanguageManager.T("HudResetButtonToolTip", "US HUDを既定表示でプレビューします。いいえを押すと元の状態へ戻ります。");
            }
        }
        public static string UsHudToolTip {
            get {
                // Tooltip for the HUD visibility toggle; it describes a plain on/off switch.
                return LanguageManager.T("UsHudToolTip", "US HUDの表示をON/OFFします。");
            }
        }
        /// <summary>
        /// Context-menu captions for the HUD. Each ends in three dots because the entry opens a
        /// further dialog (color picker or opacity dialog).
        /// </summary>
        public static string HudMenuIdleColor   { get { return LanguageManager.T("HudMenuIdleColor", "オフ時の色を変更..."); } }
        public static string HudMenuActiveColor { get { return LanguageManager.T("HudMenuActiveColor", "オン時の色を変更..."); } }
        public static string HudMenuTextColor   { get { return LanguageManager.T("HudMenuTextColor", "文字色を変更..."); } }
        public static string HudMenuOpacity     { get { return LanguageManager.T("HudMenuOpacity", "透明度を変更..."); } }
        /// <summary>
        /// Title, labels and buttons of the opacity dialog. The two labels carry the unit (%) in
        /// their text.
        /// </summary>
        public static string HudOpacityTitle       { get { return LanguageManager.T("HudOpacityTitle", "HUD 透明度"); } }
        public static string HudOpacityIdleLabel   { get { return LanguageManager.T("HudOpacityIdleLabel", "オフ時 (%)"); } }
        public static string HudOpacityActiveLabel { get { return LanguageManager.T("HudOpacityActiveLabel", "オン時 (%)"); } }
        public static string HudOpacityOk    { get { return LanguageManager.T("HudOpacityOk", "OK"); } }
        public static string HudOpacityCancel { get { return LanguageManager.T("HudOpacityCancel", "キャンセル"); } }
        public static string HudResetConfirmTitle   { get { return LanguageManager.T("HudResetConfirmTitle", "HUD リセット"); } }
        /// <summary>
        /// The question lists what the reset touches: position, size, color and opacity.
        /// </summary>
        public static string HudResetConfirmMessage { get { return LanguageManager.T("HudResetConfirmMessage", "HUD の位置・サイズ・色・透明度を初期状態に戻しますか？"); } }
        public static string HudNoKeyText           { get { return LanguageManager.T("HudNoKeyText", ""); } }

        //----------------------------------------------
        // テストエリア / タブ初期化
        //----------------------------------------------
        public static string TestAreaInfo    { get { return LanguageManager.T("TestAreaInfo", "ここにマウスをホバーさせると、すべての\nショートカットコマンドが無効化されます。\n安全に検証できます。"); } }
        public static string ResetCurrentTabButton { get { return LanguageManager.T("ResetCurrentTabButton", "1タブ初期化"); } }
        public static string ResetAllTabsButton    { get { return LanguageManager.T("ResetAllTabsButton", "全タブ初期化"); } }
        public static string ResetTabConfirmTitle  { get { return LanguageManager.T("ResetTabConfirmTitle", "タブ初期化"); } }
        /// <summary>
        /// {0} is the name of the tab being reset. Formatting with "Tab 2" gives "選択しているレイヤーの Tab 2
        /// を初期化します。よろしいですか？".
        /// </summary>
        public static string ResetTabConfirmMessageFormat { get { return LanguageManager.T("ResetTabConfirmMessageFormat", "選択しているレイヤーの {0} を初期化します。よろしいですか？"); } }
        public static string ResetAllTabsConfirmTitle   { get { return LanguageManager.T("ResetAllTabsConfirmTitle", "全タブ初期化"); } }
        /// <summary>
        /// {0} here names the selected layer rather than a tab, and it sits inside full-width
        /// parentheses.
        /// </summary>
        public static string ResetAllTabsConfirmMessageFormat { get { return LanguageManager.T("ResetAllTabsConfirmMessageFormat", "選択しているレイヤー（{0}）の全タブを初期化します。よろしいですか？"); } }

        // モード名（表記は変えない）
        public static string ModeNameNormal { get { return "[NORMAL]"; } }
        public static string ModeNameHyper  { get { return "[HYPER]"; } }
        public static string ModeNameUltra  { get { return "[ULTRA]"; } }
        public static string ModeNameUltimate { get { return "[ULTIMATE]"; } }
        //----------------------------------------------
        // HUD 設定
        //----------------------------------------------
        public static string HudSettingsTitle            { get { return LanguageManager.T("HudSettingsTitle", "HUD 設定"); } }
        public static string HudSettingsIdleBackLabel    { get { return LanguageManager.T("HudSettingsIdleBackLabel", "オフ時の色"); } }
        /// <summary>
        /// The Active background label defaults to HYPER, so in this group Active, Ultra and
        /// Ultimate line up with the HYPER, ULTRA and ULTIMATE mode names.
        /// </summary>
        public static string HudSettingsActiveBackLabel  { get { return LanguageManager.T("HudSettingsActiveBackLabel", "HYPER 背景"); } }
        public static string HudSettingsUltraBackLabel   { get { return LanguageManager.T("HudSettingsUltraBackLabel", "ULTRA 背景"); } }
        public static string HudSettingsUltimateBackLabel { get { return LanguageManager.T("HudSettingsUltimateBackLabel", "ULTIMATE 背景"); } }
        /// <summary>
        /// The preview captions are short mode names. The first property is named Default but its
        /// default text is NORMAL, matching ModeNameNormal without the brackets.
        /// </summary>
        public static string HudSettingsPreviewDefaultShort { get { return LanguageManager.T("HudSettingsPreviewDefaultShort", "NORMAL"); } }
        public static string HudSettingsPreviewHyperShort   { get { return LanguageManager.T("HudSettingsPreviewHyperShort", "HYPER"); } }
        public static string HudSettingsPreviewUltraShort   { get { return LanguageManager.T("HudSettingsPreviewUltraShort", "ULTRA"); } }
        public static string HudSettingsPreviewUltimateShort { get { return LanguageManager.T("HudSettingsPreviewUltimateShort", "ULTIMATE"); } }
        /// <summary>
        /// The default text states that the luxury options apply only to the ULTIMATE mode. The
        /// caption for the advanced challenger settings follows further down.
        /// </summary>
        public static string HudSettingsLuxury           { get { return LanguageManager.T("HudSettingsLuxury", "豪華表示(ULTIMATE ONLY)"); } }
        public static string HudSettingsLuxuryOutline    { get { return LanguageManager.T("HudSettingsLuxuryOutline", "縁取り"); } }
        public static string HudSettingsLuxuryGlow       { get { return LanguageManager.T("HudSettingsLuxuryGlow", "発光"); } }
        public static string HudSettingsLuxuryDoubleBorder { get { return LanguageManager.T("HudSettingsLuxuryDoubleBorder", "二重枠"); } }
        public static string HudSettingsLuxuryStrength   { get { return LanguageManager.T("HudSettingsLuxuryStrength", "強さ"); } }
        /// <summary>
        /// Label for the ULTIMATE background opacity, given in percent.
        /// </summary>
        public static string HudSettingsLuxuryUltimateBgOpacity { get { return LanguageManager.T("HudSettingsLuxuryUltimateBgOpacity", "背景透過(%)"); } }
        public static string HudSettingsLuxuryChallenger { get { return LanguageManager.T("HudSettingsLuxuryChallenger", "挑戦者"); } }
        public static string HudSettingsLuxuryAdvanced   { get { return LanguageManager.T("HudSettingsLuxuryAdvanced", "詳細"); } }
        public static string HudSettingsLuxuryImage      { get { return LanguageManager.T("HudSettingsLuxuryImage", "画像"); } }
        public static string HudSettingsLuxuryImageSelect { get { return LanguageManager.T("HudSettingsLuxuryImageSelect", "選択"); } }
        public static string HudSettingsLuxuryImageNone   { get { return LanguageManager.T("HudSettingsLuxuryImageNone", "未選択"); } }
        public static string HudSettingsLuxuryImageDialogTitle { get { return LanguageManager.T("HudSettingsLuxuryImageDialogTitle", "画像を選択"); } }
        /// <summary>
        /// File-dialog filter made of description|pattern pairs separated by '|': one image entry
        /// that lists four extensions and one all-files entry, four segments in all. A translation
        /// must keep an even number of segments.
        /// </summary>
        public static string HudSettingsLuxuryImageDialogFilter { get { return LanguageManager.T("HudSettingsLuxuryImageDialogFilter", "画像 (*.png;*.jpg;*.jpeg;*.gif)|*.png;*.jpg;*.jpeg;*.gif|すべてのファイル (*.*)|*.*"); } }
        /// <summary>
        /// Captions for the common layer-switch sound: enable box, browse, clear, test, placeholder
        /// when nothing is chosen, playback method and cooldown in milliseconds.
        /// </summary>
        public static string HudSettingsStandardSoundGroup    { get { return LanguageManager.T("HudSettingsStandardSoundGroup", "共通音（レイヤー切替）"); } }
        public static string HudSettingsStandardSoundEnable   { get { return LanguageManager.T("HudSettingsStandardSoundEnable", "音を鳴らす"); } }
        public static string HudSettingsStandardSoundSelect   { get { return LanguageManager.T("HudSettingsStandardSoundSelect", "参照"); } }
        public static string HudSettingsStandardSoundClear    { get { return LanguageManager.T("HudSettingsStandardSoundClear", "クリア"); } }
        public static string HudSettingsStandardSoundTest     { get { return LanguageManager.T("HudSettingsStandardSoundTest", "テスト"); } }
        public static string HudSettingsStandardSoundNone     { get { return LanguageManager.T("HudSettingsStandardSoundNone", "未選択"); } }
        public static string HudSettingsStandardSoundPlayback { get { return LanguageManager.T("HudSettingsStandardSoundPlayback", "方式"); } }
        public static string HudSettingsStandardSoundCooldown { get { return LanguageManager.T("HudSettingsStandardSoundCooldown", "間隔(ms)"); } }
        public static string HudSettingsStandardSoundDialogTitle  { get { return LanguageManager.T("HudSettingsStandardSoundDialogTitle", "音声を選択"); } }
        /// <summary>
        /// Four filter pairs: combined WAV and MP3, WAV only, MP3 only, and all files. Each pair is
        /// a description followed by its pattern, with '|' between every segment.
        /// </summary>
        public static string HudSettingsStandardSoundDialogFilter { get { return LanguageManager.T("HudSettingsStandardSoundDialogFilter", "Audio (*.wav;*.mp3)|*.wav;*.mp3|WAV (*.wav)|*.wav|MP3 (*.mp3)|*.mp3|すべてのファイル (*.*)|*.*"); } }

        //----------------------------------------------
        // 挑戦者 詳細設定
        //----------------------------------------------
        public static string LuxuryChallengerTitle       { get { return LanguageManager.T("LuxuryChallengerTitle", "豪華 詳細設定（挑戦者）"); } }

        // 本文ステータス
        public static string LuxuryStatusNoWarning       { get { return LanguageManager.T("LuxuryStatusNoWarning", "警告なし"); } }
        public static string LuxuryWarnConfirmButton     { get { return LanguageManager.T("LuxuryWarnConfirmButton", ""); } }
        /// <summary>
        /// {0} is the warning count. Formatting with 3 gives "⚠ 警告あり（3件）". When no warnings exist
        /// the separate LuxuryStatusNoWarning text is the one that applies.
        /// </summary>
        public static string LuxuryStatusWarningCountFormat { get { return LanguageManager.T("LuxuryStatusWarningCountFormat", "⚠ 警告あり（{0}件）"); } }
        public static string LuxuryWarnDialogTitle       { get { return LanguageManager.T("LuxuryWarnDialogTitle", "警告"); } }
        /// <summary>
        /// {0} takes the warning text as one string, placed after a blank line made by \r\n\r\n.
        /// </summary>
        public static string LuxuryWarnDialogBodyFormat  { get { return LanguageManager.T("LuxuryWarnDialogBodyFormat", "次の警告を確認してください：\r\n\r\n{0}"); } }

        /// <summary>
        /// {0} is the label of the item that has the problem and {1} the file path that could not
        /// be found.
        /// </summary>
        public static string LuxuryWarningMissingFileFormat    { get { return LanguageManager.T("LuxuryWarningMissingFileFormat", "{0}: ファイルが見つかりません: {1}"); } }
        /// <summary>
        /// Takes only {0}, the item label. A GIF is named here as possibly heavy, and PNG is
        /// suggested instead.
        /// </summary>
        public static string LuxuryWarningGifMayBeHeavyFormat  { get { return LanguageManager.T("LuxuryWarningGifMayBeHeavyFormat", "{0}: GIFは重い可能性があります（動作が重い場合はPNG推奨）"); } }
        /// <summary>
        /// Like the missing-file warning, {0} is the item label and {1} the path that was skipped.
        /// </summary>
        public static string LuxuryWarningUnsafePathFormat     { get { return LanguageManager.T("LuxuryWarningUnsafePathFormat", "{0}: 安全でないパスのためスキップしました: {1}"); } }

        // リセット/エクスポート
        public static string LuxuryResetAllConfirmTitle      { get { return LanguageManager.T("LuxuryResetAllConfirmTitle", "リセット確認"); } }
        /// <summary>
        /// Reset-all covers the challenger settings of every mode. The per-mode version below takes
        /// the mode name in {0}; formatting with "ULTRA" names that mode alone.
        /// </summary>
        public static string LuxuryResetAllConfirmMessage    { get { return LanguageManager.T("LuxuryResetAllConfirmMessage", "挑戦者設定（全モード）を初期値に戻します。よろしいですか？"); } }
        public static string LuxuryResetModeConfirmTitle    { get { return LanguageManager.T("LuxuryResetModeConfirmTitle", "リセット確認"); } }
        public static string LuxuryResetModeConfirmMessageFormat { get { return LanguageManager.T("LuxuryResetModeConfirmMessageFormat", "{0} の挑戦者設定を初期値に戻します。よろしいですか？"); } }
        public static string LuxuryExportDialogTitle         { get { return LanguageManager.T("LuxuryExportDialogTitle", "挑戦者テーマの書き出し"); } }
        /// <summary>
        /// Two filter pairs: challenger theme zip files and all files.
        /// </summary>
        public static string LuxuryExportDialogFilter        { get { return LanguageManager.T("LuxuryExportDialogFilter", "USC 挑戦者テーマ (*.zip)|*.zip|すべてのファイル (*.*)|*.*"); } }
        public static string LuxuryExportDoneTitle           { get { return LanguageManager.T("LuxuryExportDoneTitle", "書き出し"); } }
        public static string LuxuryExportDoneMessage         { get { return LanguageManager.T("LuxuryExportDoneMessage", "書き出しました。"); } }
        public static string LuxuryExportErrorTitle          { get { return LanguageManager.T("LuxuryExportErrorTitle", "書き出しエラー"); } }
        /// <summary>
        /// {0} is the failure detail and sits after a blank line.
        /// </summary>
        public static string LuxuryExportFailedMessageFormat { get { return LanguageManager.T("LuxuryExportFailedMessageFormat", "書き出しに失敗しました。\r\n\r\n{0}"); } }

        /// <summary>
        /// Strings for the free-distribution export, which writes settings values only. The four
        /// labels that start with 任意 mark fields the user may leave empty.
        /// </summary>
        public static string LuxuryFreeExportInfoTitle { get { return LanguageManager.T("LuxuryFreeExportInfoTitle", "フリー配布用エクスポート"); } }
        public static string LuxuryFreeExportDialogTitle { get { return LanguageManager.T("LuxuryFreeExportDialogTitle", "フリー配布用の書き出し"); } }
        /// <summary>
        /// Same two-pair layout as the challenger export filter, with a different description for
        /// the zip.
        /// </summary>
        public static string LuxuryFreeExportDialogFilter { get { return LanguageManager.T("LuxuryFreeExportDialogFilter", "USC フリー配布テーマ (*.zip)|*.zip|すべてのファイル (*.*)|*.*"); } }
        public static string LuxuryFreeExportDoneMessage { get { return LanguageManager.T("LuxuryFreeExportDoneMessage", "フリー配布用の書き出しが完了しました。"); } }
        public static string LuxuryFreeExportCreatorNameLabel { get { return LanguageManager.T("LuxuryFreeExportCreatorNameLabel", "任意: 制作者名"); } }
        public static string LuxuryFreeExportAssetUrlLabel { get { return LanguageManager.T("LuxuryFreeExportAssetUrlLabel", "任意: 素材URL"); } }
        public static string LuxuryFreeExportReferenceUrlLabel { get { return LanguageManager.T("LuxuryFreeExportReferenceUrlLabel", "任意: 参考URL"); } }
        public static string LuxuryFreeExportNotesLabel { get { return LanguageManager.T("LuxuryFreeExportNotesLabel", "任意: 導入メモ"); } }
        /// <summary>
        /// Long body broken with \r\n into three bracketed sections: what is left out (fonts,
        /// images, media files), what is included (sizes, colors, opacity, volume, positions,
        /// effect parameters) and what may be added optionally (creator name, URLs, notes).
        /// </summary>
        public static string LuxuryFreeExportInfoBody { get { return LanguageManager.T("LuxuryFreeExportInfoBody", "フリー配布用エクスポートは、設定値のみを書き出す共有方式です。\r\n\r\n【含まれないもの】\r\n・フォントファイル\r\n・画像ファイル\r\n・WAV / GIF などの素材本体\r\n\r\n【含まれるもの】\r\n・サイズ / 色 / 透明度 / 音量\r\n・位置 / 演出パラメータなどの設定値\r\n\r\n【任意で記録できるもの】\r\n・制作者名\r\n・素材URL / 参考URL\r\n・導入メモ\r\n\r\n配布先では、必要な素材を各自で用意して設定してください。"); } }
        /// <summary>
        /// A one-sentence summary of the same body, for places too small to show the full text.
        /// </summary>
        public static string LuxuryFreeExportInfoShort { get { return LanguageManager.T("LuxuryFreeExportInfoShort", "素材ファイルは含めず、設定値と任意の制作者情報・URLだけを共有します。"); } }
        public static string LuxuryFreeExportCreatorOptionalLabel { get { return LanguageManager.T("LuxuryFreeExportCreatorOptionalLabel", "任意: 制作者名 / 素材URL / 参考URL"); } }
        public static string LuxuryCreatorPackageInfoTitle { get { return LanguageManager.T("LuxuryCreatorPackageInfoTitle", "クリエイター用保護パッケージ"); } }
        /// <summary>
        /// The creator package body names what is protected (colors, gradients, animation,
        /// materials, configuration values) and what stays adjustable at run time (UI size,
        /// position, WAV volume). The editable-items text below repeats only that last list.
        /// </summary>
        public static string LuxuryCreatorPackageInfoBody { get { return LanguageManager.T("LuxuryCreatorPackageInfoBody", "クリエイター用保護パッケージは、再配布条件を確認した素材だけを含める配布モードです。\r\n\r\n推奨: 購入者表示名 / 注文番号 / Package ID / 制作者名 / URL を埋め込み、配布先を追跡できるようにしてください。\r\n\r\n保護対象の例: 色 / グラデ / アニメ / 素材本体 / 構成値\r\n実行時に変更を許可する例: UIサイズ / 位置 / WAV音量\r\n\r\n注意: 二次配布や解析を完全に防ぐことはできません。配布可能と確認できた素材だけを使用してください。"); } }
        public static string LuxuryCreatorPackageEditableBody { get { return LanguageManager.T("LuxuryCreatorPackageEditableBody", "保護パッケージの推奨ランタイム可変項目: UIサイズ / 表示位置 / WAV音量"); } }
        /// <summary>
        /// Both this text and the info body state that embedding buyer or license data does not
        /// fully prevent redistribution or analysis.
        /// </summary>
        public static string LuxuryCreatorPackageWarningBody { get { return LanguageManager.T("LuxuryCreatorPackageWarningBody", "警告: 購入者情報やライセンス情報を入れても、二次配布や解析を完全に防止できるわけではありません。再配布可能な素材のみを使用し、必要な権利表記を必ず同梱してください。"); } }
        public static string LuxuryCreatorPackageBuyerFieldsLabel { get { return LanguageManager.T("LuxuryCreatorPackageBuyerFieldsLabel", "推奨項目: 購入者表示名 / 購入者ID / 注文番号 / 発行日時 / Package ID / 制作者名 / URL"); } }
        public static string LuxuryCreatorPackageDebugNote { get { return LanguageManager.T("LuxuryCreatorPackageDebugNote", "Debug用途では Release パッケージも読み込める設計にしておくと、制作者側の検証がしやすくなります。"); } }
        /// <summary>
        /// Short English button caption.
        /// </summary>
        public static string LuxuryCreatorExportButtonEllipsis { get { return LanguageManager.T("LuxuryCreatorExportButtonEllipsis", "Creator"); } }
        public static string LuxuryCreatorExportDialogTitle { get { return LanguageManager.T("LuxuryCreatorExportDialogTitle", "クリエイター用パッケージ作成"); } }
        /// <summary>
        /// Two filter pairs; the creator package uses its own .usccreator extension instead of
        /// .zip.
        /// </summary>
        public static string LuxuryCreatorExportDialogFilter { get { return LanguageManager.T("LuxuryCreatorExportDialogFilter", "USC Creator Package (*.usccreator)|*.usccreator|すべてのファイル (*.*)|*.*"); } }
        public static string LuxuryCreatorExportDoneMessage { get { return LanguageManager.T("LuxuryCreatorExportDoneMessage", "クリエイター用パッケージを書き出しました。"); } }
    }
}
