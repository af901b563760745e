/*
 * Supplies the HidHide target-selection, passthrough-map, touchpad, stick, setup-guide and
 * translation-settings texts as read-only static properties on the partial Strings class. Each
 * property is expression-bodied, so every read calls LanguageManager.T again with a fixed key
 * string and a Japanese literal. Nothing is cached and no state is kept in this part of the class.
 * The key string, not the property name, is what reaches LanguageManager.T, so renaming a property
 * leaves the requested entry unchanged, while editing a key changes it. Entries whose literal
 * contains placeholders such as {0} are format texts whose placeholder indexes must survive any
 * edit to the literal.
 */
using BrivaNix.Localization;

namespace BrivaNix
{
    /// <summary>
    /// UI用の文字列を一元管理する（多言語化の入口）
    ///
    /// 用途：日本語固定のUI文字列を多言語化で差し替えやすくするため。
    /// 方針：翻訳キーは「どこで使うか」が分かる名前にする（短くしすぎない）。
    /// </summary>
    internal static partial class Strings
    {
        // ============================================================
        // 設定：遠隔（ゲームから隠すコントローラー）
        // ============================================================

        public static string SettingsHidHideTargetSelectHintX360_NoXbox => LanguageManager.T("SettingsHidHideTargetSelectHintX360_NoXbox", "ゲームから隠す（キルする）コントローラーを選択してください。（複数選択可／最大4台／最低1台）");
        /// <summary>
        /// Companion to the hint above for the case where the warning applies: the text limits X360
        /// to one device instead of up to four. Choosing between the two hints happens outside
        /// these properties, which only return text.
        /// </summary>
        public static string SettingsHidHideTargetSelectHintX360_WithXbox => LanguageManager.T("SettingsHidHideTargetSelectHintX360_WithXbox", "⚠ Xbox のコントローラーが接続されています。X360 は 1台のみ選択できます（抜くと最大4台）。");

        // 下段：遠隔（ゲームから隠すコントローラー）
        public static string HidHideTargetHeaderSelect => LanguageManager.T("HidHideTargetHeaderSelect", "ゲームから隠す（キルする）コントローラーを選択してください。");
        /// <summary>
        /// The limits written here (up to four) and in the one-device X360 rule below are only
        /// words. These properties enforce no count, so if the selection limits change, update the
        /// literals and their translations together.
        /// </summary>
        public static string HidHideTargetRuleMultiMax4 => LanguageManager.T("HidHideTargetRuleMultiMax4", "複数選択可（最大4台）");
        public static string HidHideTargetWarningXboxConnected => LanguageManager.T("HidHideTargetWarningXboxConnected", "⚠ Xboxのコントローラーが接続されています。");
        public static string HidHideTargetRuleX360OnlyOne => LanguageManager.T("HidHideTargetRuleX360OnlyOne", "X360は1台のみ選択可能です");
        /// <summary>
        /// The literal starts directly with a full-width parenthesis and has no leading space, so
        /// any separation from a preceding device name has to come from the code that joins them.
        /// </summary>
        public static string SettingsHidHideTargetSelectReconnectSuffix => LanguageManager.T("SettingsHidHideTargetSelectReconnectSuffix", "（再接続待ち）");
        /// <summary>
        /// {0} receives the selected pad's text: with a pad shown as Pad A, formatting gives 選択中:
        /// Pad A.
        /// </summary>
        public static string SettingsHidHideSelectedPadFormat => LanguageManager.T("SettingsHidHideSelectedPadFormat", "選択中: {0}");

        /// <summary>
        /// Short button captions. Their keys are separate from the delete and reset
        /// confirmation-dialog keys further down, so a caption and its dialog title can be
        /// translated independently.
        /// </summary>
        public static string SettingsHidHideDeleteController => LanguageManager.T("SettingsHidHideDeleteController", "削除");
        public static string SettingsHidHideResetController => LanguageManager.T("SettingsHidHideResetController", "リセット");
        public static string SettingsHidHideAddController => LanguageManager.T("SettingsHidHideAddController", "追加");

        // HidHide：遠隔（選択モード）表示用（設定画面の一覧で使用）
        public static string SettingsHidHideTargetColumnController => LanguageManager.T("SettingsHidHideTargetColumnController", "コントローラー");
        /// <summary>
        /// The key says DeviceId, but the Japanese text means display name. The key stays as
        /// written because it is the identifier handed to LanguageManager.T.
        /// </summary>
        public static string SettingsHidHideTargetColumnDeviceId => LanguageManager.T("SettingsHidHideTargetColumnDeviceId", "表示名");
        /// <summary>
        /// Same Japanese text as the column header above, but under its own key, so the two can
        /// differ in another language.
        /// </summary>
        public static string SettingsHidHideTargetFallbackControllerName => LanguageManager.T("SettingsHidHideTargetFallbackControllerName", "コントローラー");

        /// <summary>
        /// Label for the option that turns off pressure sensitivity on the L2 and R2 triggers.
        /// </summary>
        public static string SettingsHidHideDisableTriggerPressure => LanguageManager.T("SettingsHidHideDisableTriggerPressure", "L2とR2トリガーの感圧機能を使用しない");

        public static string HidHideCloakPillOff => LanguageManager.T("HidHideCloakPillOff", "HidHide OFF");
        public static string HidHideCloakPillOn => LanguageManager.T("HidHideCloakPillOn", "HidHide ON");
        /// <summary>
        /// The tooltip uses \n to put the current state on the first line and the click action on
        /// the second. In the Off tooltip the click turns hiding on, so the On/Off in each name
        /// refers to the current state, not the action.
        /// </summary>
        public static string HidHideCloakPillTooltipOff => LanguageManager.T("HidHideCloakPillTooltipOff", "OFF（安全）\nクリックで HidHide を ON（ゲームから隠す）");
        public static string HidHideCloakPillTooltipOn => LanguageManager.T("HidHideCloakPillTooltipOn", "ON（ゲームから隠す）\nクリックで HidHide を OFF（復帰）");
        /// <summary>
        /// Two title and message pairs follow: one for an access-denied result from HidHideCLI and
        /// a generic one for other switching failures. No selection logic lives here.
        /// </summary>
        public static string HidHideCliDeniedTitle => LanguageManager.T("HidHideCliDeniedTitle", "HidHide 操作が拒否されました");
        /// <summary>
        /// The message is split into paragraphs with \n\n and ends by pointing the user to the
        /// HidHide settings app for a manual toggle.
        /// </summary>
        public static string HidHideCliDeniedMessage => LanguageManager.T("HidHideCliDeniedMessage", "HidHideCLI がアクセス拒否を返しました。\n\nUSC から自動で HidHide を切り替えできない状態です。\n（HidHide 側の設定/ドライバ状態/権限が原因の可能性）\n\n対処：HidHide 設定アプリを開いて手動で ON/OFF を切り替えてください。");
        public static string HidHideCliGenericFailTitle => LanguageManager.T("HidHideCliGenericFailTitle", "HidHide の切替に失敗しました");
        public static string HidHideCliGenericFailMessage => LanguageManager.T("HidHideCliGenericFailMessage", "HidHide の ON/OFF に失敗しました。\n\nHidHide 設定アプリで状態をご確認ください。");

        // タブ未選択の常時表示警告
        public static string HidHideXInputPriorityWarningShort => LanguageManager.T("HidHideXInputPriorityWarningShort", "⚠ Xbox のコントローラーが接続されています。X360 は 1台のみ選択できます（抜くと最大4台）。");
        /// <summary>
        /// The short warning just above reuses the exact text of
        /// SettingsHidHideTargetSelectHintX360_WithXbox under a different key. This tooltip is its
        /// longer explanation, using \n and \n\n breaks, and ends with the workaround: unplug the
        /// pad or hide it with HidHide.
        /// </summary>
        public static string HidHideXInputPriorityWarningTooltip => LanguageManager.T("HidHideXInputPriorityWarningTooltip", "Microsoft（VID045E）のXInputパッドが接続中です。\nX360仮想は XInput1 以外に割り当てられることがあり、ゲームによっては動かないように見えます。\n\n回避：不要なら抜く／または HidHide でその物理XInputをゲームから隠してください。");

        // HID隠匿：削除確認
        public static string SettingsHidHideDeleteConfirmTitle => LanguageManager.T("SettingsHidHideDeleteConfirmTitle", "削除確認");
        /// <summary>
        /// {0} takes the name of the entry being deleted. The 『』 brackets around it are part of the
        /// literal, so the inserted name appears already quoted.
        /// </summary>
        public static string SettingsHidHideDeleteConfirmMessageFormat => LanguageManager.T("SettingsHidHideDeleteConfirmMessageFormat", "『{0}』の登録を削除します。\n\nこの操作は取り消せません（必要なら『追加』から再登録できます）。\n\n削除しますか？");

        // HID隠匿：リセット確認
        public static string SettingsHidHideResetConfirmTitle => LanguageManager.T("SettingsHidHideResetConfirmTitle", "リセット確認");
        /// <summary>
        /// Lists what reset covers (kill, passthrough, pressure, invert) and states that the
        /// passthrough map is excluded. If reset behaviour changes, this literal and every
        /// translation must change with it.
        /// </summary>
        public static string SettingsHidHideResetConfirmMessageFormat => LanguageManager.T("SettingsHidHideResetConfirmMessageFormat", "『{0}』のこの画面の設定（キル/パススルー/感圧/反転）を初期状態に戻します。\n\n※パススルーマップはリセットされません。\n\nよろしいですか？");

        public static string SettingsHidHideButtonControlGroup => LanguageManager.T("SettingsHidHideButtonControlGroup", "ボタン制御");
        /// <summary>
        /// The two button-control choices: kill every button except directions, or passthrough,
        /// which kills only the buttons configured in the app. The map button below belongs to the
        /// passthrough choice.
        /// </summary>
        public static string SettingsHidHideKillAllButtons => LanguageManager.T("SettingsHidHideKillAllButtons", "全てのボタンをキルする（方向は除く）");
        public static string SettingsHidHidePassthroughButtons => LanguageManager.T("SettingsHidHidePassthroughButtons", "パススルー（USCで設定しているボタンのみキル）");
        public static string SettingsHidHidePassthroughMapButton => LanguageManager.T("SettingsHidHidePassthroughMapButton", "パススルーマップ設定");

        // X360：管理者権限が必要な機能で使用
        public static string X360AdminRequiredTitle => LanguageManager.T("X360AdminRequiredTitle", "管理者権限が必要です");
        /// <summary>
        /// Explains that X360 needs admin rights to reset HidHide virtual slots, while DS4 does
        /// not.
        /// </summary>
        public static string X360AdminRequiredMessage => LanguageManager.T("X360AdminRequiredMessage", "この機能は管理者権限でのみ使用できます。\n\nX360 は HidHide の仮想スロット初期化（リセット）が必要なため、管理者として起動してからご利用ください。\n\n※DS4 は管理者不要です。");

        // X360 自動修正：管理者権限不足（元物理の来歴に依存しない）
        public static string X360AutoFixAdminRequiredSkipReason => LanguageManager.T("X360AutoFixAdminRequiredSkipReason", "HidHide 操作には管理者権限が必要です。USC を『管理者として実行』で起動してください。（今回は自動修正をスキップ）");

        // 起動時の隠匿初期化（XInputMaskList void.cfg）：自動修正失敗理由（管理者不足元物理付き）
        public static string X360AutoFixWhitelistDeniedReason => LanguageManager.T("X360AutoFixWhitelistDeniedReason", "HidHideCLI アプリ登録がアクセス拒否されました。管理者として起動してから再度お試しください。");
        /// <summary>
        /// These two reasons and the app-registration reason above share the same wording and
        /// differ only in the HidHideCLI operation they name: cloak here, dev-hide next.
        /// </summary>
        public static string X360AutoFixCloakDeniedReason => LanguageManager.T("X360AutoFixCloakDeniedReason", "HidHideCLI cloak 操作がアクセス拒否されました。管理者として起動してから再度お試しください。");
        public static string X360AutoFixDevHideDeniedReason => LanguageManager.T("X360AutoFixDevHideDeniedReason", "HidHideCLI dev-hide がアクセス拒否されました。管理者として起動してから再度お試しください。");

        // X360：ViGEmClient.dll（依存DLL）が見つからない場合のガイド
        public static string ViGEmClientDllMissingFixHint => LanguageManager.T("ViGEmClientDllMissingFixHint", "対処: ViGEmClient.dll (x64) を exe と同じフォルダに置くか、ThirdParty\\ViGEmClient\\runtimes\\win-x64\\native に配置してください。");

        // HID隠匿：アナログスティック反転／デッドゾーン調整
        public static string SettingsHidHideStickInvertGroup => LanguageManager.T("SettingsHidHideStickInvertGroup", "アナログスティック反転");
        public static string SettingsHidHideAnalogStickHeader => LanguageManager.T("SettingsHidHideAnalogStickHeader", "アナログスティック（垂直 / 水平）");
        /// <summary>
        /// Long stick labels. The Short variants further down carry the same meaning in a compact
        /// form under separate keys.
        /// </summary>
        public static string SettingsHidHideLeftStickLabel => LanguageManager.T("SettingsHidHideLeftStickLabel", "左スティック");
        public static string SettingsHidHideRightStickLabel => LanguageManager.T("SettingsHidHideRightStickLabel", "右スティック");
        public static string SettingsHidHideLStickShort => LanguageManager.T("SettingsHidHideLStickShort", "Lスティック");
        public static string SettingsHidHideRStickShort => LanguageManager.T("SettingsHidHideRStickShort", "Rスティック");
        public static string SettingsHidHideInvertVertical => LanguageManager.T("SettingsHidHideInvertVertical", "垂直操作を反転");
        public static string SettingsHidHideInvertHorizontal => LanguageManager.T("SettingsHidHideInvertHorizontal", "水平操作を反転");
        /// <summary>
        /// The Do variants end in する and are separate from the plain invert labels above, so each
        /// wording can be translated on its own.
        /// </summary>
        public static string SettingsHidHideInvertVerticalDo => LanguageManager.T("SettingsHidHideInvertVerticalDo", "垂直操作を反転する");
        public static string SettingsHidHideInvertHorizontalDo => LanguageManager.T("SettingsHidHideInvertHorizontalDo", "水平操作を反転する");
        /// <summary>
        /// Label for the option that exchanges the left and right sticks.
        /// </summary>
        public static string SettingsHidHideSwapSticks => LanguageManager.T("SettingsHidHideSwapSticks", "L/Rスティックを入れ替える");

        // HID隠匿：カメラモードのON/OFF関連（ショートカット切り替え）
        public static string SettingsHidHideCameraMode => LanguageManager.T("SettingsHidHideCameraMode", "カメラモード");
        public static string SettingsHidHideCameraModeShortcutLabel => LanguageManager.T("SettingsHidHideCameraModeShortcutLabel", "ショートカットキー");
        public static string SettingsHidHideCameraModeShortcutUnset => LanguageManager.T("SettingsHidHideCameraModeShortcutUnset", "未設定");
        /// <summary>
        /// The waiting text tells the user that a right click cancels. That matches the hint below,
        /// where a left click starts waiting and a right click clears.
        /// </summary>
        public static string SettingsHidHideCameraModeShortcutWaiting => LanguageManager.T("SettingsHidHideCameraModeShortcutWaiting", "入力待機中…（右クリックで解除）");
        public static string SettingsHidHideCameraModeToast => LanguageManager.T("SettingsHidHideCameraModeToast", "HUDに表示する");
        public static string SettingsHidHideCameraModeToastHint => LanguageManager.T("SettingsHidHideCameraModeToastHint", "ショートカットで切り替えた時に、HUDへON/OFFを短時間表示します。\n（気になる場合はOFFにできます）");
        /// <summary>
        /// Describes how shortcut capture works: mouse clicks are not recorded as input, several
        /// keys may be held together, and the combination is fixed when all of them are released.
        /// It also says camera-mode invert settings win while the mode is on. This text must be
        /// kept in step with the code that implements that behaviour.
        /// </summary>
        public static string SettingsHidHideCameraModeHint => LanguageManager.T("SettingsHidHideCameraModeHint", "ONの時はカメラモード側の反転設定が優先されます。\nショートカットでON/OFFを切り替えできます。\n（左クリック=入力待機 / 右クリック=解除）\n※左右クリックは入力として使いません。複数同時押しOK（全部離した瞬間に確定）");

        /// <summary>
        /// The 0-50% range is only text in the header. Nothing in this property limits a value.
        /// </summary>
        public static string SettingsHidHideDeadzoneHeader => LanguageManager.T("SettingsHidHideDeadzoneHeader", "デッドゾーン (0-50%)");
        public static string SettingsHidHideDeadzoneLeftStick => LanguageManager.T("SettingsHidHideDeadzoneLeftStick", "Lスティック");
        public static string SettingsHidHideDeadzoneRightStick => LanguageManager.T("SettingsHidHideDeadzoneRightStick", "Rスティック");
        /// <summary>
        /// Deadzone trigger labels name both pad conventions (L2 / LT, R2 / RT) in a single string.
        /// </summary>
        public static string SettingsHidHideDeadzoneLT => LanguageManager.T("SettingsHidHideDeadzoneLT", "L2 / LT");
        public static string SettingsHidHideDeadzoneRT => LanguageManager.T("SettingsHidHideDeadzoneRT", "R2 / RT");

        // Passthrough: カスタムマッピング（USCが採用したInputIdのズレ対策）
        public static string PassthroughMapTitle => LanguageManager.T("PassthroughMapTitle", "パススルーマップ");
        /// <summary>
        /// The range Btn1〜20 appears here and again in the invalid-input message below. If the
        /// supported button range changes, both literals need updating.
        /// </summary>
        public static string PassthroughMapHint => LanguageManager.T("PassthroughMapHint", "割当欄をクリック→コントローラのボタンを押すと自動入力します\n（Btn1〜20）");
        public static string PassthroughMapNone => LanguageManager.T("PassthroughMapNone", "なし");
        /// <summary>
        /// {0} is filled with the item currently being learned. For example, Btn3 gives 学習中: Btn3.
        /// </summary>
        public static string PassthroughMapListeningFormat => LanguageManager.T("PassthroughMapListeningFormat", "学習中: {0}");
        public static string PassthroughMapInvalidInput => LanguageManager.T("PassthroughMapInvalidInput", "この入力はBtn1〜20として認識できません。");
        public static string PassthroughMapStartFromTop => LanguageManager.T("PassthroughMapStartFromTop", "先頭から入力");
        /// <summary>
        /// Tells the user to press a button on the physical controller once before reopening the
        /// passthrough map dialog.
        /// </summary>
        public static string PassthroughMapSelectPhysicalFirst => LanguageManager.T("PassthroughMapSelectPhysicalFirst", "設定したい物理コントローラーのボタンを1回押してから、もう一度『パススルーマップ設定…』を開いてください。");

        // Passthrough: Optionボタンの割当（Extras: 背面ボタン/組み合わせ/Pad設定）
        public static string PassthroughMapOption => LanguageManager.T("PassthroughMapOption", "Option");
        /// <summary>
        /// Caption for the extras entry next to the Option assignment. The dialog title below names
        /// the same area with its own key.
        /// </summary>
        public static string PassthroughMapOptionExtras => LanguageManager.T("PassthroughMapOptionExtras", "背面 / Pad設定");

        public static string PassthroughOptionDialogTitle => LanguageManager.T("PassthroughOptionDialogTitle", "Option / 背面設定");

        /// <summary>
        /// Label for the setting that stops the touchpad from acting as a mouse.
        /// </summary>
        public static string PassthroughDisableTouchpadMouse => LanguageManager.T("PassthroughDisableTouchpadMouse", "タッチパッドのマウス化を無効化");

        public static string PassthroughTouchpadSettingsHeader => LanguageManager.T("PassthroughTouchpadSettingsHeader", "タッチパッド設定");

        public static string PassthroughTouchpadLockVertical => LanguageManager.T("PassthroughTouchpadLockVertical", "縦軸固定");
        public static string PassthroughTouchpadLockHorizontal => LanguageManager.T("PassthroughTouchpadLockHorizontal", "横軸固定");

        /// <summary>
        /// Speed labels 1 to 3 pair with the notes below: 1 is slow, 2 is normal and 3 is fast.
        /// </summary>
        public static string PassthroughTouchpadSpeedHeader => LanguageManager.T("PassthroughTouchpadSpeedHeader", "速度設定");
        public static string PassthroughTouchpadSpeed1Label => LanguageManager.T("PassthroughTouchpadSpeed1Label", "速度1");
        public static string PassthroughTouchpadSpeed2Label => LanguageManager.T("PassthroughTouchpadSpeed2Label", "速度2");
        public static string PassthroughTouchpadSpeed3Label => LanguageManager.T("PassthroughTouchpadSpeed3Label", "速度3");
        public static string PassthroughTouchpadSpeedValueLabel => LanguageManager.T("PassthroughTouchpadSpeedValueLabel", "速度");
        public static string PassthroughTouchpadSpeed1Note => LanguageManager.T("PassthroughTouchpadSpeed1Note", "遅い");
        public static string PassthroughTouchpadSpeed2Note => LanguageManager.T("PassthroughTouchpadSpeed2Note", "普通");
        public static string PassthroughTouchpadSpeed3Note => LanguageManager.T("PassthroughTouchpadSpeed3Note", "早い");

        /// <summary>
        /// Header for the touchpad edge-button section.
        /// </summary>
        public static string PassthroughTouchpadEdgeButtonsHeader => LanguageManager.T("PassthroughTouchpadEdgeButtonsHeader", "エッジ用ボタン");
        public static string TouchpadVerticalLockToastOn => LanguageManager.T("TouchpadVerticalLockToastOn", "縦軸固定：ON");
        public static string TouchpadVerticalLockToastOff => LanguageManager.T("TouchpadVerticalLockToastOff", "縦軸固定：OFF");
        public static string TouchpadHorizontalLockToastOn => LanguageManager.T("TouchpadHorizontalLockToastOn", "横軸固定：ON");
        public static string TouchpadHorizontalLockToastOff => LanguageManager.T("TouchpadHorizontalLockToastOff", "横軸固定：OFF");
        /// <summary>
        /// The suffix follows the disable setting, not the touchpad: turning the disable option on
        /// shows TPad:OFF, and turning it off shows TPad:ON. The two words are therefore opposite
        /// to the On/Off in the names.
        /// </summary>
        public static string TouchpadMouseDisableToastOn => LanguageManager.T("TouchpadMouseDisableToastOn", "TPad:OFF");
        public static string TouchpadMouseDisableToastOff => LanguageManager.T("TouchpadMouseDisableToastOff", "TPad:ON");

        /// <summary>
        /// With 2 inserted, this format gives TPad:2, the same text as TouchpadSpeedToast2. The
        /// fixed and formatted forms live under separate keys, so translating one does not change
        /// the other.
        /// </summary>
        public static string TouchpadSpeedToastFormat => LanguageManager.T("TouchpadSpeedToastFormat", "TPad:{0}");

        public static string TouchpadSpeedToast1 => LanguageManager.T("TouchpadSpeedToast1", "TPad:1");
        public static string TouchpadSpeedToast2 => LanguageManager.T("TouchpadSpeedToast2", "TPad:2");
        public static string TouchpadSpeedToast3 => LanguageManager.T("TouchpadSpeedToast3", "TPad:3");
        /// <summary>
        /// Uses three ASCII dots, while the camera-mode waiting text earlier uses the single
        /// ellipsis character. They are separate keys and separate literals.
        /// </summary>
        public static string PassthroughOptionShortcutWaitingShort => LanguageManager.T("PassthroughOptionShortcutWaitingShort", "入力待機中...");

        // Passthrough: 重複検出の警告
        public static string PassthroughDuplicateWarningTitle => LanguageManager.T("PassthroughDuplicateWarningTitle", "重複警告");
        /// <summary>
        /// {0} receives the list of duplicate assignments, set between \n\n breaks and followed by
        /// a question asking whether to save anyway.
        /// </summary>
        public static string PassthroughDuplicateWarningMessageFormat => LanguageManager.T("PassthroughDuplicateWarningMessageFormat", "同じ物理ボタンが複数に設定されています。\n\n{0}\n\nこのまま保存しますか？");

        // HidHide：HidHide対象外のデバイス（Root/DISPLAY/SW/VIRTUAL等）を表示するための状態表記
        public static string SettingsHidHideTargetSelectNotHideableSuffix => LanguageManager.T("SettingsHidHideTargetSelectNotHideableSuffix", "（HidHide対象外）");
        /// <summary>
        /// Hint for rows marked with the not-hideable suffix above: such rows are information only
        /// and cannot be made HidHide targets.
        /// </summary>
        public static string SettingsHidHideTargetSelectNotHideableHint => LanguageManager.T("SettingsHidHideTargetSelectNotHideableHint", "この行は情報表示のみです（HidHideで隠す対象にはできません）。\n\nHidHide対象にするには『HIDデバイス（HID:...）』が表示されている必要があります。");
        public static string SettingsHidHideTargetSelectNoHidDevicesHint => LanguageManager.T("SettingsHidHideTargetSelectNoHidDevicesHint", "※HidHide対象にするには『HIDデバイス（HID:...）』が表示されている必要があります。\n\n・HidHideを使っている場合は、HidHide Clientの『Applications』にこのアプリを追加してください（例外登録）。\n・この一覧に『(HidHide対象外)』と付く行は情報表示のみで、チェックしても保存されません。\n・USB/Bluetoothの接続を変える／抜き差しすることでHIDとして見える場合があります。");
        /// <summary>
        /// {0} is the path of the running executable, placed on its own line after the label
        /// 実行ファイル. The remaining steps tell the user to reconnect the controller and reopen this
        /// screen.
        /// </summary>
        public static string SettingsHidHideTargetSelectNoHidDevicesHintWithExe => LanguageManager.T("SettingsHidHideTargetSelectNoHidDevicesHintWithExe", "※HidHide対象にするには『HIDデバイス（HID:...）』が表示されている必要があります。\n\nまず HidHide Client の『Applications』に、今使っているこのアプリの実行ファイル（.exe）を追加してください。\n実行ファイル：{0}\n\n次に、HidHide Client の注意書き通り、コントローラーを抜き差し（再接続）してからこの画面を開き直してください。\n※この一覧に『(HidHide対象外)』と付く行は情報表示のみで、チェックしても保存されません。");
        /// <summary>
        /// Shown when no controllers are found at all, as opposed to the no-HID-devices hints
        /// above.
        /// </summary>
        public static string SettingsHidHideTargetSelectNoDevices => LanguageManager.T("SettingsHidHideTargetSelectNoDevices", "（コントローラーが見つかりません：USB/Bluetoothを接続して、もう一度開いてください）");

        public static string SettingsStickInvertXInputOnlyNoteShort => LanguageManager.T("SettingsStickInvertXInputOnlyNoteShort", "XInputのみ");
        public static string SettingsHidHideMiniOff => LanguageManager.T("SettingsHidHideMiniOff", "HidHide:OFF");
        public static string SettingsHidHideMiniAuto => LanguageManager.T("SettingsHidHideMiniAuto", "HidHide:自動");
        /// <summary>
        /// {0} is the number of devices, so 3 yields HidHide:3台. The Off and Auto labels above are
        /// fixed texts under their own keys.
        /// </summary>
        public static string SettingsHidHideMiniManualCountFormat => LanguageManager.T("SettingsHidHideMiniManualCountFormat", "HidHide:{0}台");



        // ============================================================
        // 導入ガイド（入力キル＆透過）
        // ============================================================

        public static string SetupGuideTitle => LanguageManager.T("SetupGuideTitle", "導入手順：入力キル＆透過（HidHide/ViGEm）");
        public static string SetupGuideIntro => LanguageManager.T("SetupGuideIntro", "この機能は\n『指定ボタンだけキルし、それ以外は透過する』ための機能です。");

        public static string SetupGuideSectionUsageWarning => LanguageManager.T("SetupGuideSectionUsageWarning", "重要：自己責任と利用上の注意");
        public static string SetupGuideUsageWarning => LanguageManager.T("SetupGuideUsageWarning", "□ 仮想コントローラー機能や入力変換機能の使用可否は\n\u3000各ゲームの規約・運営方針に従ってください\n\n□ 本ツールは主に\n\u3000MMO などでの疲労軽減・操作補助を目的としています\n\n□ 競技性の高い対戦ゲームでは\n\u3000使用を推奨しません\n\n□ 仮想コントローラー機能の使用は\n\u3000自己責任です");

        public static string SetupGuideSectionRecommendation => LanguageManager.T("SetupGuideSectionRecommendation", "重要：推奨と制限（必読）");
        /// <summary>
        /// Recommends DS4 output over X360, which the text says may be unstable.
        /// </summary>
        public static string SetupGuideRecommendation => LanguageManager.T("SetupGuideRecommendation", "□ 基本は DS4 出力を推奨します\n\u3000（X360 は不安定な場合があります）");

        public static string SetupGuideSectionRequired => LanguageManager.T("SetupGuideSectionRequired", "必要なもの（ダウンロード）");

        public static string SetupGuideRequiredItemHidHide => LanguageManager.T("SetupGuideRequiredItemHidHide", "HidHide（公式）");
        public static string SetupGuideRequiredItemViGEmBus => LanguageManager.T("SetupGuideRequiredItemViGEmBus", "ViGEmBus（公式）");
        /// <summary>
        /// Labels the client DLL as needed for virtual X360 output. The missing-DLL hint earlier
        /// names the files and folders to use.
        /// </summary>
        public static string SetupGuideRequiredItemViGEmClientDll => LanguageManager.T("SetupGuideRequiredItemViGEmClientDll", "Nefarius.ViGEm.Client.dll（仮想X360出力に必要）");

        public static string SetupGuideButtonOpenHidHide => LanguageManager.T("SetupGuideButtonOpenHidHide", "HidHide を開く");
        public static string SetupGuideButtonOpenViGEmBus => LanguageManager.T("SetupGuideButtonOpenViGEmBus", "ViGEmBus を開く");

        public static string SetupGuideSectionSteps => LanguageManager.T("SetupGuideSectionSteps", "導入手順");

        /// <summary>
        /// The step numbers 1) to 7) are written inside the literals, so reordering or removing
        /// properties does not renumber them. Any change to the steps means editing every literal
        /// and translation.
        /// </summary>
        public static string SetupGuideStep1 => LanguageManager.T("SetupGuideStep1", "1) ViGEmBus をインストールする\n\u3000（仮想コントローラーの出力に必要）");
        public static string SetupGuideStep1b => LanguageManager.T("SetupGuideStep1b", "");
        public static string SetupGuideStep2 => LanguageManager.T("SetupGuideStep2", "2) HidHide をインストールする\n\u3000（物理コントローラーの入力を隠すため）");
        public static string SetupGuideStep3 => LanguageManager.T("SetupGuideStep3", "3) HidHide Client を起動する");
        /// <summary>
        /// Stresses adding the .exe file itself rather than its folder, matching the no-HID-devices
        /// hint that also asks for the executable.
        /// </summary>
        public static string SetupGuideStep4 => LanguageManager.T("SetupGuideStep4", "4) HidHide の Applications に\n\u3000『今使っている UltimateShiftController.exe』を追加して許可する\n\u3000（重要：フォルダではなく .exe 本体）");
        public static string SetupGuideStep5 => LanguageManager.T("SetupGuideStep5", "5) HidHide の Devices で対象コントローラーを選び、チェックする");
        public static string SetupGuideStep6 => LanguageManager.T("SetupGuideStep6", "6) Enable device hiding にチェックを入れる");
        /// <summary>
        /// The final check: the controller's settings page in Devices and Printers should show
        /// nothing once hiding is on.
        /// </summary>
        public static string SetupGuideStep7 => LanguageManager.T("SetupGuideStep7", "7) デバイスとプリンターでコントローラーの設定を開き\n\u3000何も表示されていなければ OK");

        public static string SetupGuideSectionNotes => LanguageManager.T("SetupGuideSectionNotes", "注意 / 復旧方法");
        /// <summary>
        /// The argument list is split over several lines, but the call is the same key-plus-literal
        /// form as every other property.
        /// </summary>
        public static string SetupGuideRecovery => LanguageManager.T(
            "SetupGuideRecovery",
            "もし入力が消えて困った場合：\n\n□ 『入力キルを有効化』をOFFにする\n□ HidHide の『Enable device hiding』をOFFにする\n□ 物理コントローラーが見えることを確認する"
        );

        public static string SetupGuideClose => LanguageManager.T("SetupGuideClose", "閉じる");
        public static string SetupGuideOpenUrlFailedTitle => LanguageManager.T("SetupGuideOpenUrlFailedTitle", "起動できません");
        /// <summary>
        /// {0} is the link that could not be opened, shown after a blank line so the user can copy
        /// it by hand.
        /// </summary>
        public static string SetupGuideOpenUrlFailedMessage => LanguageManager.T("SetupGuideOpenUrlFailedMessage", "ブラウザを起動できませんでした。URLを手動で開いてください。\n\n{0}");

        // ============================================================
        // 翻訳（Translation）
        // ============================================================
        // 設定画面の表示名は「翻訳機能を使用する」に統一する。
        public static string SettingsTranslationEnable => LanguageManager.T("SettingsTranslationEnable", "翻訳機能を使用する");

        public static string SettingsTranslationGroup => LanguageManager.T("SettingsTranslationGroup", "翻訳");
        public static string SettingsTranslationOpen => LanguageManager.T("SettingsTranslationOpen", "設定");
        /// <summary>
        /// Placeholders start at {1}, so a format call needs at least four arguments.
        /// string.Format(text, a, b, c, d) gives 設定キー: b / 起爆キー: c → d, and with three or fewer
        /// arguments it throws FormatException.
        /// </summary>
        public static string SettingsTranslationSummaryFormat => LanguageManager.T("SettingsTranslationSummaryFormat", "設定キー: {1} / 起爆キー: {2} → {3}");

        public static string TranslationBasicGroup => LanguageManager.T("TranslationBasicGroup", "基本設定");
        public static string TranslationLanguagePackGroup => LanguageManager.T("TranslationLanguagePackGroup", "言語Pack管理");
        public static string TranslationWindowGroup => LanguageManager.T("TranslationWindowGroup", "翻訳Window");
        public static string TranslationTestGroup => LanguageManager.T("TranslationTestGroup", "翻訳テスト");
        public static string TranslationRefreshShort => LanguageManager.T("TranslationRefreshShort", "更新");
        public static string TranslationDownloadShort => LanguageManager.T("TranslationDownloadShort", "ダウンロード");
        public static string TranslationModelDownloadRequired => LanguageManager.T("TranslationModelDownloadRequired", "この言語の組み合わせは言語Packのダウンロードが必要です。");
        public static string TranslationPreparingModels => LanguageManager.T("TranslationPreparingModels", "言語Packを準備しています…");
        public static string TranslationStatusDownloading => LanguageManager.T("TranslationStatusDownloading", "ダウンロード中…");
        public static string TranslationModelPreparationComplete => LanguageManager.T("TranslationModelPreparationComplete", "言語Packの準備が完了しました。");
        public static string TranslationStatusError => LanguageManager.T("TranslationStatusError", "エラー");
        public static string TranslationSettingsTitle => LanguageManager.T("TranslationSettingsTitle", "翻訳設定");
        public static string TranslationSettingsOpenFailedFormat => LanguageManager.T("TranslationSettingsOpenFailedFormat", "翻訳設定を開けませんでした。\n\n{0}");
        /// <summary>
        /// {0} receives the key's display name. The message says the trigger key was cleared
        /// because that key is already the translation settings key.
        /// </summary>
        public static string TranslationTriggerConflictMessageFormat => LanguageManager.T("TranslationTriggerConflictMessageFormat", "{0} は翻訳の設定キーに使われているため、トリガーキーを解除しました。");
        public static string TranslationShortcutLabel => LanguageManager.T("TranslationShortcutLabel", "設定キー");
        /// <summary>
        /// The settings-key and trigger-key labels match the words used in
        /// SettingsTranslationSummaryFormat. Changing one without the other makes the summary and
        /// the labels disagree.
        /// </summary>
        public static string TranslationPhysicalTriggerLabel => LanguageManager.T("TranslationPhysicalTriggerLabel", "起爆キー");
        public static string TranslationDefaultTargetLabel => LanguageManager.T("TranslationDefaultTargetLabel", "翻訳先の言語");
        public static string TranslationAdditionalLanguageLabel => LanguageManager.T("TranslationAdditionalLanguageLabel", "追加の言語");
        public static string TranslationAutoCopyLabel => LanguageManager.T("TranslationAutoCopyLabel", "送信用の翻訳を自動でコピーする");
        public static string TranslationThemeLabel => LanguageManager.T("TranslationThemeLabel", "テーマ");
        /// <summary>
        /// Theme choices: dark, light and custom. The colour and opacity labels that follow are the
        /// settings shown with them.
        /// </summary>
        public static string TranslationThemeDark => LanguageManager.T("TranslationThemeDark", "ダーク");
        public static string TranslationThemeLight => LanguageManager.T("TranslationThemeLight", "ライト");
        public static string TranslationThemeCustom => LanguageManager.T("TranslationThemeCustom", "カスタム");
        public static string TranslationBackgroundColorLabel => LanguageManager.T("TranslationBackgroundColorLabel", "背景色");
        public static string TranslationTextColorLabel => LanguageManager.T("TranslationTextColorLabel", "文字色");
        public static string TranslationBackgroundOpacityLabel => LanguageManager.T("TranslationBackgroundOpacityLabel", "背景の不透明度");
        public static string TranslationTextOpacityLabel => LanguageManager.T("TranslationTextOpacityLabel", "文字の不透明度");
        public static string TranslationFontLabel => LanguageManager.T("TranslationFontLabel", "フォント");
        public static string TranslationFontSizeLabel => LanguageManager.T("TranslationFontSizeLabel", "文字サイズ");
        public static string TranslationFontBoldName => LanguageManager.T("TranslationFontBoldName", "太字");
        public static string TranslationWrapCharactersLabel => LanguageManager.T("TranslationWrapCharactersLabel", "折り返し文字数");
        public static string TranslationBlankLineDetailedLabel => LanguageManager.T("TranslationBlankLineDetailedLabel", "文の終わりごとに空行を入れる");
        public static string TranslationAlwaysVisibleLabel => LanguageManager.T("TranslationAlwaysVisibleLabel", "翻訳Windowを常に表示する");
        public static string TranslationAlwaysOnTopLabel => LanguageManager.T("TranslationAlwaysOnTopLabel", "常に手前に表示");
        public static string TranslationLockedLabel => LanguageManager.T("TranslationLockedLabel", "位置とサイズを固定");
        public static string TranslationClickThroughLabel => LanguageManager.T("TranslationClickThroughLabel", "クリックを透過する");
        public static string TranslationBorderVisibleLabel => LanguageManager.T("TranslationBorderVisibleLabel", "枠線を表示");
        public static string TranslationBorderSizeLabel => LanguageManager.T("TranslationBorderSizeLabel", "枠線の太さ");
        public static string TranslationFocusOnlyLabel => LanguageManager.T("TranslationFocusOnlyLabel", "操作UIはフォーカス中のみ表示");
        public static string TranslationRestoreDefaults => LanguageManager.T("TranslationRestoreDefaults", "既定に戻す");
        /// <summary>
        /// The Unsaved-prefixed labels are kept under separate keys from the Translation-prefixed
        /// labels, even where the subject overlaps, such as border colour or window position.
        /// </summary>
        public static string UnsavedTranslationLastTarget => LanguageManager.T("UnsavedTranslationLastTarget", "最後に使った翻訳先");
        public static string UnsavedTranslationBorderColor => LanguageManager.T("UnsavedTranslationBorderColor", "枠線の色");
        public static string UnsavedTranslationWindowPosition => LanguageManager.T("UnsavedTranslationWindowPosition", "翻訳Windowの位置");
        public static string UnsavedTranslationWindowSize => LanguageManager.T("UnsavedTranslationWindowSize", "翻訳Windowのサイズ");
    }
}
