/*
 * Builds the sound settings tab page: a global override and enable switch, a sound file row with
 * select, clear, test play and stop buttons, and groups for quick playback settings and presets,
 * general options, one row per sound trigger, and per-event detail. Almost every control's change
 * handler first checks _loading, then calls SaveAndApplySoundOptions, or
 * SaveAndApplyEventDetailFromSoundUi for the per-event controls, so values pushed into the
 * controls while settings load are not written straight back. Each control that other code reads
 * or fills is stored in a form field. At the end the preset selector is matched to the current
 * values and the event detail controls are synced to the selected event, and only then are the
 * top-level controls added to the page.
 */
namespace BrivaNix;

internal sealed partial class LuxuryChallengerForm
{
    /// <summary>
    /// Creates a new page on every call and reassigns all the sound control fields, so after a
    /// second call those fields refer to the newest page's controls. The page is returned without
    /// being added to any tab control.
    /// </summary>
    private TabPage MakeSoundTab()
    {
        // The page is given the size of the tab control that will hold it (the window less the
        // mode list and the button rows) before the anchored controls are added, so they keep
        // their places when it is laid out.
        var page = new TabPage(Strings.LuxuryTabSound)
        {
            AutoScroll = true,
            Size = new Size(ClientSize.Width - 140, ClientSize.Height - 76),
        };
        var chkOverride = new CheckBox
        {
            Text = Strings.LuxurySoundOverrideLabel,
            AutoSize = true,
            Location = new Point(12, 14),
        };
        // Storing the checkbox in a field lets the loading code set its state. Setting it raises
        // CheckedChanged, and the _loading check keeps that from saving.
        _chkSoundOverride = chkOverride;
        var chkEnabled = new CheckBox
        {
            Text = Strings.LuxurySoundEnabledLabel,
            AutoSize = true,
            Location = new Point(12, 42),
        };
        _chkSoundEnabled = chkEnabled;
        var lblSoundPath = new Label { Text = Strings.LuxurySoundFileLabel, AutoSize = true, Location = new Point(12, 74) };
        // The path label starts with the "none" text and has a fixed size with a border. It is
        // anchored left and right so it stretches with the page, while the select and clear
        // buttons, anchored right, keep their distance from the right edge.
        _lblSoundPath = new Label
        {
            Text = Strings.LuxurySoundTriggerFileNone,
            AutoSize = false,
            Location = new Point(70, 72),
            Size = new Size(410, 20),
            BorderStyle = BorderStyle.FixedSingle,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        var btnSel = new Button
        {
            Text = Strings.LuxurySoundSelectButtonEllipsis,
            Location = new Point(490, 70),
            Size = new Size(80, 24),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };
        _btnSoundSelect = btnSel;
        var btnClr = new Button
        {
            Text = Strings.LuxurySoundClearButton,
            Location = new Point(576, 70),
            Size = new Size(70, 24),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };
        _btnSoundClear = btnClr;
        var btnPlay = new Button { Text = Strings.LuxurySoundTestPlayButton, Location = new Point(12, 106), Size = new Size(110, 26) };
        _btnSoundTestPlay = btnPlay;
        var btnStop = new Button { Text = Strings.LuxurySoundStopButton, Location = new Point(12, 138), Size = new Size(110, 26) };
        _btnSoundStopPlay = btnStop;
        // While loading, the save is skipped, but SetSoundTabEnabled still runs. It reads
        // OverrideEnabled from s_prefs rather than from the checkbox, so the controls' enabled
        // state follows the stored preference. After a user click, the save runs first, so the
        // value it reads is already the new one.
        chkOverride.CheckedChanged += delegate
        {
            if (!_loading)
                SaveAndApplySoundOptions();
            SetSoundTabEnabled(s_prefs.SoundTheme.OverrideEnabled);
        };
        chkEnabled.CheckedChanged += delegate
        {
            if (!_loading)
                SaveAndApplySoundOptions();
        };
        var grpQuick = new GroupBox
        {
            Text = Strings.LuxurySoundQuickGroupTitle,
            Location = new Point(136, 98),
            Size = new Size(700, 162),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        var lblPlaybackMode = new Label { Text = Strings.LuxurySoundPlaybackModeLabel, AutoSize = true, Location = new Point(12, 26) };
        _cmbSoundPlaybackMode = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(92, 22),
            Size = new Size(140, 24),
        };
        // The display text comes from Strings, and the second argument is the stable key the
        // settings use. The same three keys reappear in the per-event mode list below.
        _cmbSoundPlaybackMode.Items.Add(new UiChoiceItem(Strings.LuxurySoundPlaybackModeFinish, "finish"));
        _cmbSoundPlaybackMode.Items.Add(new UiChoiceItem(Strings.LuxurySoundPlaybackModeRestart, "restart"));
        _cmbSoundPlaybackMode.Items.Add(new UiChoiceItem(Strings.LuxurySoundPlaybackModeOverlap, "overlap"));
        // The first item is selected before the SelectedIndexChanged handler is attached, so this
        // setup selection never triggers a save.
        _cmbSoundPlaybackMode.SelectedIndex = 0;
        AttachComboUnexpectedCloseGuard(_cmbSoundPlaybackMode);
        _cmbSoundPlaybackMode.SelectedIndexChanged += delegate
        {
            if (!_loading)
                SaveAndApplySoundOptions();
        };
        _btnSoundPresetSafe = new Button
        {
            Text = Strings.LuxurySoundPresetSafe,
            Location = new Point(12, 48),
            Size = new Size(78, 24),
            Visible = false,
            Enabled = false,
        };
        _btnSoundPresetStandard = new Button
        {
            Text = Strings.LuxurySoundPresetStandard,
            Location = new Point(96, 48),
            Size = new Size(78, 24),
            Visible = false,
            Enabled = false,
        };
        _btnSoundPresetLight = new Button
        {
            Text = Strings.LuxurySoundPresetLight,
            Location = new Point(180, 48),
            Size = new Size(78, 24),
            Visible = false,
            Enabled = false,
        };
        _btnSoundPresetOverlap = new Button
        {
            Text = Strings.LuxurySoundPresetOverlap,
            Location = new Point(264, 48),
            Size = new Size(86, 24),
            Visible = false,
            Enabled = false,
        };
        var lblPlaybackRate = new Label { Text = Strings.LuxurySoundPitchLabel, AutoSize = true, Location = new Point(248, 26) };
        // The pitch or rate value is a percentage from 50 to 200, starting at 100 with a step of
        // 1. A change both saves and refreshes the rate and volume hint labels through
        // UpdateSoundRateVolumeHints.
        _nudSoundPlaybackRatePercent = new NumericUpDown
        {
            Minimum = 50M,
            Maximum = 200M,
            Increment = 1M,
            Location = new Point(326, 22),
            Size = new Size(56, 24),
            Value = 100M,
        };
        _nudSoundPlaybackRatePercent.ValueChanged += delegate
        {
            if (!_loading)
            {
                SaveAndApplySoundOptions();
                UpdateSoundRateVolumeHints();
            }
        };
        var lblVolume = new Label { Text = Strings.LuxurySoundVolumeLabel, AutoSize = true, Location = new Point(388, 26) };
        // Volume is a percentage from 1 to 300, so zero cannot be entered here. It defaults to 100
        // and, like the rate, refreshes the hints after saving.
        _nudSoundVolumePercent = new NumericUpDown
        {
            Minimum = 1M,
            Maximum = 300M,
            Increment = 1M,
            Location = new Point(450, 22),
            Size = new Size(48, 24),
            Value = 100M,
        };
        _nudSoundVolumePercent.ValueChanged += delegate
        {
            if (!_loading)
            {
                SaveAndApplySoundOptions();
                UpdateSoundRateVolumeHints();
            }
        };
        // The reverb label and its numeric box are created hidden, and the box is also disabled.
        // Its handler still saves and refreshes the hints if the value changes while not loading.
        Control lblReverb = new Label
        {
            Text = Strings.LuxurySoundReverbLabel,
            AutoSize = true,
            Location = new Point(248, 52),
            Visible = false,
        };
        _nudSoundReverbPercent = new NumericUpDown
        {
            Minimum = 0M,
            Maximum = 100M,
            Increment = 1M,
            Location = new Point(326, 48),
            Size = new Size(56, 24),
            Value = 0M,
            Visible = false,
            Enabled = false,
        };
        _nudSoundReverbPercent.ValueChanged += delegate
        {
            if (!_loading)
            {
                SaveAndApplySoundOptions();
                UpdateSoundRateVolumeHints();
            }
        };
        var lblPreset = new Label { Text = Strings.LuxurySoundPresetSelectorLabel, AutoSize = true, Location = new Point(12, 56) };
        _cmbSoundPresetSelector = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(92, 52),
            Size = new Size(176, 24),
        };
        // The seven preset keys run from safe to ultimate. Index 1, the standard entry, is
        // selected before the handler is attached, so nothing is applied here. The final choice is
        // set later at the end of the method.
        _cmbSoundPresetSelector.Items.Add(new UiChoiceItem(Strings.LuxurySoundPresetSafe, "safe"));
        _cmbSoundPresetSelector.Items.Add(new UiChoiceItem(Strings.LuxurySoundPresetStandard, "standard"));
        _cmbSoundPresetSelector.Items.Add(new UiChoiceItem(Strings.LuxurySoundPresetLight, "light"));
        _cmbSoundPresetSelector.Items.Add(new UiChoiceItem(Strings.LuxurySoundPresetOverlap, "overlap"));
        _cmbSoundPresetSelector.Items.Add(new UiChoiceItem(Strings.LuxurySoundPresetAlert, "alert"));
        _cmbSoundPresetSelector.Items.Add(new UiChoiceItem(Strings.LuxurySoundPresetTactile, "tactile"));
        _cmbSoundPresetSelector.Items.Add(new UiChoiceItem(Strings.LuxurySoundPresetUltimate, "ultimate"));
        _cmbSoundPresetSelector.SelectedIndex = 1;
        AttachComboUnexpectedCloseGuard(_cmbSoundPresetSelector);
        // Picking a preset applies its values at once through SetAudioPresetUiValues, using the
        // kind read back by GetAudioPresetKeyFromSelector. This path does not go through the
        // separate apply button.
        _cmbSoundPresetSelector.SelectedIndexChanged += delegate
        {
            if (!_loading)
                SetAudioPresetUiValues(GetAudioPresetKeyFromSelector());
        };
        _btnSoundPresetApply = new Button
        {
            Text = Strings.LuxurySoundPresetApply,
            Location = new Point(276, 78),
            Size = new Size(74, 24),
            Visible = false,
            Enabled = false,
        };
        var lblPlaybackRateHint = new Label
        {
            Text = Strings.LuxurySoundPitchHint,
            AutoSize = true,
            Location = new Point(356, 56),
        };
        var lblVolumeHint = new Label
        {
            Text = Strings.LuxurySoundVolumeHint,
            AutoSize = true,
            Location = new Point(356, 74),
        };
        // Each preset button passes a fixed AudioPresetKind, while the apply button below passes
        // the selector's current item. The null-conditional access yields null if the selector
        // field is unset.
        _btnSoundPresetSafe.Click += delegate
        {
            SetAudioPresetUiValues(LuxuryChallengerForm.AudioPresetKind.Safe);
        };
        _btnSoundPresetStandard.Click += delegate
        {
            SetAudioPresetUiValues(LuxuryChallengerForm.AudioPresetKind.Standard);
        };
        _btnSoundPresetLight.Click += delegate
        {
            SetAudioPresetUiValues(LuxuryChallengerForm.AudioPresetKind.Light);
        };
        _btnSoundPresetOverlap.Click += delegate
        {
            SetAudioPresetUiValues(LuxuryChallengerForm.AudioPresetKind.Overlap);
        };
        _btnSoundPresetApply.Click += delegate
        {
            ApplySelectedAudioPreset(_cmbSoundPresetSelector?.SelectedItem);
        };

        var grpOpt = new GroupBox
        {
            Text = Strings.LuxurySoundOptionsGroupTitle,
            Location = new Point(12, 252),
            Size = new Size(634, 174),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        var chkUsePerTrigger = new CheckBox
        {
            Text = Strings.LuxurySoundOptionUsePerTrigger,
            AutoSize = true,
            Location = new Point(12, 22),
        };
        _chkSoundOptUsePerTrigger = chkUsePerTrigger;
        chkUsePerTrigger.CheckedChanged += delegate
        {
            if (!_loading)
                SaveAndApplySoundOptions();
        };

        var chkFallbackToCommon = new CheckBox
        {
            Text = Strings.LuxurySoundOptionFallbackToCommon,
            AutoSize = true,
            Location = new Point(12, 46),
        };
        _chkSoundOptFallbackToCommon = chkFallbackToCommon;
        chkFallbackToCommon.CheckedChanged += delegate
        {
            if (!_loading)
                SaveAndApplySoundOptions();
        };
        var chkPreferEnter = new CheckBox
        {
            Text = Strings.LuxurySoundOptionPreferEnter,
            AutoSize = true,
            Location = new Point(12, 70),
        };
        _chkSoundOptPreferEnter = chkPreferEnter;
        chkPreferEnter.CheckedChanged += delegate
        {
            if (!_loading)
                SaveAndApplySoundOptions();
        };
        var chkAllowMulti = new CheckBox
        {
            Text = Strings.LuxurySoundOptionAllowMulti,
            AutoSize = true,
            Location = new Point(320, 22),
        };
        _chkSoundOptAllowMulti = chkAllowMulti;
        chkAllowMulti.CheckedChanged += delegate
        {
            if (!_loading)
                SaveAndApplySoundOptions();
        };
        var chkDebounce = new CheckBox
        {
            Text = Strings.LuxurySoundOptionDebounce,
            AutoSize = true,
            Location = new Point(320, 46),
        };
        _chkSoundOptDebounce = chkDebounce;
        chkDebounce.CheckedChanged += delegate
        {
            if (!_loading)
                SaveAndApplySoundOptions();
        };
        var lblDebounceMs = new Label { Text = Strings.LuxurySoundOptionDebounceMs, AutoSize = true, Location = new Point(340, 74) };
        // The debounce delay can be set from 0 to 2000. Its step comes from the
        // MaxRecentThemeItems constant, and the same step is used by the fade and event cooldown
        // boxes.
        _nudSoundDebounceMs = new NumericUpDown
        {
            Minimum = 0M,
            Maximum = 2000M,
            Increment = MaxRecentThemeItems,
            Location = new Point(420, 70),
            Size = new Size(90, 22),
        };
        _nudSoundDebounceMs.ValueChanged += delegate
        {
            if (!_loading)
                SaveAndApplySoundOptions();
        };
        var chkToastAlsoOnHide = new CheckBox
        {
            Text = Strings.LuxurySoundOptionToastAlsoOnHide,
            AutoSize = true,
            Location = new Point(12, 94),
        };
        _chkSoundOptToastAlsoOnHide = chkToastAlsoOnHide;
        chkToastAlsoOnHide.CheckedChanged += delegate
        {
            if (!_loading)
                SaveAndApplySoundOptions();
        };
        var chkActionRepeatSameText = new CheckBox
        {
            Text = Strings.LuxurySoundOptionActionRepeatSameText,
            AutoSize = true,
            Location = new Point(320, 94),
        };
        _chkSoundOptActionRepeatSameText = chkActionRepeatSameText;
        chkActionRepeatSameText.CheckedChanged += delegate
        {
            if (!_loading)
                SaveAndApplySoundOptions();
        };
        var chkAdvanced = new CheckBox
        {
            Text = Strings.LuxurySoundOptionUseAdvanced,
            AutoSize = true,
            Location = new Point(12, 98),
        };
        _chkSoundOptAdvanced = chkAdvanced;
        chkAdvanced.CheckedChanged += delegate
        {
            if (!_loading)
                SaveAndApplySoundOptions();
        };
        var chkFadeIn = new CheckBox
        {
            Text = Strings.LuxurySoundOptionFadeIn,
            AutoSize = false,
            Size = new Size(78, 20),
            Location = new Point(160, 98),
        };
        _chkSoundOptFadeIn = chkFadeIn;
        chkFadeIn.CheckedChanged += delegate
        {
            if (!_loading)
                SaveAndApplySoundOptions();
        };
        // The fade-in length ranges from 0 to 5000 with a default of 20. The fade-out box below
        // uses the same range with a default of 60. Each fade checkbox and its numeric box save
        // independently.
        _nudSoundFadeInMs = new NumericUpDown
        {
            Minimum = 0M,
            Maximum = 5000M,
            Increment = MaxRecentThemeItems,
            Location = new Point(238, 96),
            Size = new Size(62, 22),
            Value = 20M,
        };
        _nudSoundFadeInMs.ValueChanged += delegate
        {
            if (!_loading)
                SaveAndApplySoundOptions();
        };
        var chkFadeOut = new CheckBox
        {
            Text = Strings.LuxurySoundOptionFadeOut,
            AutoSize = false,
            Size = new Size(86, 20),
            Location = new Point(314, 98),
        };
        _chkSoundOptFadeOut = chkFadeOut;
        chkFadeOut.CheckedChanged += delegate
        {
            if (!_loading)
                SaveAndApplySoundOptions();
        };
        _nudSoundFadeOutMs = new NumericUpDown
        {
            Minimum = 0M,
            Maximum = 5000M,
            Increment = MaxRecentThemeItems,
            Location = new Point(402, 96),
            Size = new Size(62, 22),
            Value = 60M,
        };
        _nudSoundFadeOutMs.ValueChanged += delegate
        {
            if (!_loading)
                SaveAndApplySoundOptions();
        };
        var chkLoop = new CheckBox
        {
            Text = Strings.LuxurySoundOptionLoop,
            AutoSize = true,
            Location = new Point(12, 122),
        };
        _chkSoundOptLoop = chkLoop;
        chkLoop.CheckedChanged += delegate
        {
            if (!_loading)
                SaveAndApplySoundOptions();
        };
        // The loop interval cannot go below 100, which is also its default. It steps by 100 up to
        // 600000, so the largest gap is 600 seconds, and the thousands separator is off so the
        // number shows as plain digits.
        _nudSoundLoopIntervalMs = new NumericUpDown
        {
            Minimum = 100M,
            Maximum = 600000M,
            Increment = 100M,
            ThousandsSeparator = false,
            Location = new Point(72, 120),
            Size = new Size(86, 22),
            Value = 100M,
        };
        _nudSoundLoopIntervalMs.ValueChanged += delegate
        {
            if (!_loading)
                SaveAndApplySoundOptions();
        };
        _lblSoundLoopIntervalMs = new Label { Text = "ms", AutoSize = true, Location = new Point(162, 124) };

        var lblDevice = new Label { Text = Strings.LuxurySoundOutputDeviceLabel, AutoSize = true, Location = new Point(220, 122) };
        _cmbSoundOutputDevice = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(300, 118),
            Size = new Size(250, 24),
        };
        // The guard is attached here as on the other drop-down lists, and the selection handler
        // saves the chosen output device.
        AttachComboUnexpectedCloseGuard(_cmbSoundOutputDevice);
        _cmbSoundOutputDevice.SelectedIndexChanged += delegate
        {
            if (!_loading)
                SaveAndApplySoundOptions();
        };
        // The device list is filled once while the page is built, passing "default". The refresh
        // button below calls the same method with no argument to reload it on demand.
        RefreshSoundOutputDeviceList("default");
        var btnRefreshDevices = new Button
        {
            Text = Strings.LuxurySoundOutputDeviceRefreshButton,
            Location = new Point(556, 118),
            Size = new Size(72, 24),
        };
        _btnSoundRefreshDevices = btnRefreshDevices;
        btnRefreshDevices.Click += delegate
        {
            RefreshSoundOutputDeviceList();
        };
        var lblDeviceHint = new Label
        {
            Text = Strings.LuxurySoundOutputDeviceHint,
            AutoSize = true,
            Location = new Point(300, 146),
        };
        // The quick group holds the mode, rate, volume and preset controls and their hints, plus
        // the advanced, fade and loop rows. The hidden preset buttons, reverb controls and apply
        // button are not among them.
        grpQuick.Controls.AddRange(new Control[]
        {
            lblPlaybackMode, _cmbSoundPlaybackMode,
            lblPlaybackRate, _nudSoundPlaybackRatePercent,
            lblVolume, _nudSoundVolumePercent,
            lblPreset, _cmbSoundPresetSelector,
            lblPlaybackRateHint, lblVolumeHint,
            chkAdvanced,
            chkFadeIn, _nudSoundFadeInMs,
            chkFadeOut, _nudSoundFadeOutMs,
            chkLoop, _nudSoundLoopIntervalMs, _lblSoundLoopIntervalMs,
        });
        grpOpt.Controls.AddRange(new Control[]
        {
            chkUsePerTrigger,
            chkFallbackToCommon,
            chkPreferEnter,
            chkAllowMulti,
            chkDebounce,
            lblDebounceMs, _nudSoundDebounceMs,
            chkToastAlsoOnHide,
            chkActionRepeatSameText,
            lblDevice,
            _cmbSoundOutputDevice,
            btnRefreshDevices,
            lblDeviceHint,
        });

        var grpTrig = new GroupBox
        {
            Text = Strings.LuxurySoundTriggersGroupTitle,
            Location = new Point(12, 450),
            Size = new Size(634, 346),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        // Trigger rows start 22 pixels down and are spaced 38 pixels apart. For example, the
        // eighth row, the action trigger at multiplier 7, sits at 22 + 38 × 7 = 288.
        const int trigRowY0 = 22;
        const int trigRowStep = 38;
        var trigRows =
            new List<(
                Label lblPath,
                Button btnSel,
                Button btnClr,
                Button btnPlay
            )>();
        // Each call passes a display label, a lowercase key, ref fields that the method fills with
        // the row's checkbox, path label and buttons, a setter and a getter for the matching
        // RelPathOn property, and the row's y offset. The getter uses the null-forgiving operator
        // on a property that may hold null.
        MakeSoundTriggerRow(
            Strings.LuxurySoundTriggerEnterHyper,
            "enterhyper",
            ref _chkSoundTrigEnterHyper,
            ref _lblSoundTrigEnterHyperPath, ref _btnSoundTrigEnterHyperSelect, ref _btnSoundTrigEnterHyperClear, ref _btnSoundTrigEnterHyperTestPlay,
            (s, rel) => s.RelPathOnEnterHyper = rel,
            s => s.RelPathOnEnterHyper!,
            y: trigRowY0);
        MakeSoundTriggerRow(
            Strings.LuxurySoundTriggerExitHyper,
            "exithyper",
            ref _chkSoundTrigExitHyper,
            ref _lblSoundTrigExitHyperPath, ref _btnSoundTrigExitHyperSelect, ref _btnSoundTrigExitHyperClear, ref _btnSoundTrigExitHyperTestPlay,
            (s, rel) => s.RelPathOnExitHyper = rel,
            s => s.RelPathOnExitHyper!,
            y: trigRowY0 + trigRowStep);
        MakeSoundTriggerRow(
            Strings.LuxurySoundTriggerEnterUltra,
            "enterultra",
            ref _chkSoundTrigEnterUltra,
            ref _lblSoundTrigEnterUltraPath, ref _btnSoundTrigEnterUltraSelect, ref _btnSoundTrigEnterUltraClear, ref _btnSoundTrigEnterUltraTestPlay,
            (s, rel) => s.RelPathOnEnterUltra = rel,
            s => s.RelPathOnEnterUltra!,
            y: trigRowY0 + (trigRowStep * 2));
        MakeSoundTriggerRow(
            Strings.LuxurySoundTriggerExitUltra,
            "exitultra",
            ref _chkSoundTrigExitUltra,
            ref _lblSoundTrigExitUltraPath, ref _btnSoundTrigExitUltraSelect, ref _btnSoundTrigExitUltraClear, ref _btnSoundTrigExitUltraTestPlay,
            (s, rel) => s.RelPathOnExitUltra = rel,
            s => s.RelPathOnExitUltra!,
            y: trigRowY0 + (trigRowStep * 3));
        MakeSoundTriggerRow(
            Strings.LuxurySoundTriggerEnterUltimate,
            "enterultimate",
            ref _chkSoundTrigEnterUltimate,
            ref _lblSoundTrigEnterUltimatePath, ref _btnSoundTrigEnterUltimateSelect, ref _btnSoundTrigEnterUltimateClear, ref _btnSoundTrigEnterUltimateTestPlay,
            (s, rel) => s.RelPathOnEnterUltimate = rel,
            s => s.RelPathOnEnterUltimate!,
            y: trigRowY0 + (trigRowStep * 4));
        MakeSoundTriggerRow(
            Strings.LuxurySoundTriggerExitUltimate,
            "exitultimate",
            ref _chkSoundTrigExitUltimate,
            ref _lblSoundTrigExitUltimatePath, ref _btnSoundTrigExitUltimateSelect, ref _btnSoundTrigExitUltimateClear, ref _btnSoundTrigExitUltimateTestPlay,
            (s, rel) => s.RelPathOnExitUltimate = rel,
            s => s.RelPathOnExitUltimate!,
            y: trigRowY0 + (trigRowStep * 5));
        MakeSoundTriggerRow(
            Strings.LuxurySoundTriggerToast,
            "toast",
            ref _chkSoundTrigToast,
            ref _lblSoundTrigToastPath, ref _btnSoundTrigToastSelect, ref _btnSoundTrigToastClear, ref _btnSoundTrigToastTestPlay,
            (s, rel) => s.RelPathOnToast = rel,
            s => s.RelPathOnToast!,
            y: trigRowY0 + (trigRowStep * 6));
        MakeSoundTriggerRow(
            Strings.LuxurySoundTriggerAction,
            "action",
            ref _chkSoundTrigAction,
            ref _lblSoundTrigActionPath, ref _btnSoundTrigActionSelect, ref _btnSoundTrigActionClear, ref _btnSoundTrigActionTestPlay,
            (s, rel) => s.RelPathOnAction = rel,
            s => s.RelPathOnAction!,
            y: trigRowY0 + (trigRowStep * 7));

        var grpEvent = new GroupBox
        {
            Text = Strings.LuxurySoundEventSettingsGroupTitle,
            Location = new Point(12, 662),
            Size = new Size(634, 88),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        var lblEventTarget = new Label
        {
            Text = Strings.LuxurySoundEventTargetLabel,
            AutoSize = true,
            Location = new Point(12, 26),
        };
        _cmbSoundEventTarget = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(86, 22),
            Size = new Size(150, 24),
        };
        // The event targets use the same eight keys, in the same order, as the trigger rows above.
        // Index 0 (enterhyper) is selected before the handler is attached, and
        // SyncSoundEventDetailUiFromSelection later fills the detail controls for it.
        _cmbSoundEventTarget.Items.Add(new UiChoiceItem(Strings.LuxurySoundTriggerEnterHyper, "enterhyper"));
        _cmbSoundEventTarget.Items.Add(new UiChoiceItem(Strings.LuxurySoundTriggerExitHyper, "exithyper"));
        _cmbSoundEventTarget.Items.Add(new UiChoiceItem(Strings.LuxurySoundTriggerEnterUltra, "enterultra"));
        _cmbSoundEventTarget.Items.Add(new UiChoiceItem(Strings.LuxurySoundTriggerExitUltra, "exitultra"));
        _cmbSoundEventTarget.Items.Add(new UiChoiceItem(Strings.LuxurySoundTriggerEnterUltimate, "enterultimate"));
        _cmbSoundEventTarget.Items.Add(new UiChoiceItem(Strings.LuxurySoundTriggerExitUltimate, "exitultimate"));
        _cmbSoundEventTarget.Items.Add(new UiChoiceItem(Strings.LuxurySoundTriggerToast, "toast"));
        _cmbSoundEventTarget.Items.Add(new UiChoiceItem(Strings.LuxurySoundTriggerAction, "action"));
        _cmbSoundEventTarget.SelectedIndex = 0;
        _cmbSoundEventTarget.SelectedIndexChanged += delegate
        {
            if (!_loading)
                SyncSoundEventDetailUiFromSelection();
        };
        AttachComboUnexpectedCloseGuard(_cmbSoundEventTarget);
        var lblEventMode = new Label
        {
            Text = Strings.LuxurySoundEventPlaybackModeLabel,
            AutoSize = true,
            Location = new Point(252, 26),
        };
        _cmbSoundEventPlaybackMode = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(330, 22),
            Size = new Size(120, 24),
        };
        // The per-event mode list adds a first entry, labelled with LuxurySoundUseGlobal, ahead of
        // the three global modes. The event therefore either defers to the global mode or
        // overrides it with one of finish, restart or overlap.
        _cmbSoundEventPlaybackMode.Items.Add(new UiChoiceItem(Strings.LuxurySoundUseGlobal, string.Empty));
        _cmbSoundEventPlaybackMode.Items.Add(new UiChoiceItem(Strings.LuxurySoundPlaybackModeFinish, "finish"));
        _cmbSoundEventPlaybackMode.Items.Add(new UiChoiceItem(Strings.LuxurySoundPlaybackModeRestart, "restart"));
        _cmbSoundEventPlaybackMode.Items.Add(new UiChoiceItem(Strings.LuxurySoundPlaybackModeOverlap, "overlap"));
        _cmbSoundEventPlaybackMode.SelectedIndex = 0;
        _cmbSoundEventPlaybackMode.SelectedIndexChanged += delegate
        {
            if (!_loading)
                SaveAndApplyEventDetailFromSoundUi();
        };
        AttachComboUnexpectedCloseGuard(_cmbSoundEventPlaybackMode);
        var lblEventCooldown = new Label
        {
            Text = Strings.LuxurySoundEventCooldownLabel,
            AutoSize = true,
            Location = new Point(12, 58),
        };
        // The per-event cooldown ranges from 0 to 2000, the same range as the global debounce.
        // Changes go through SaveAndApplyEventDetailFromSoundUi rather than the global save.
        _nudSoundEventCooldownMs = new NumericUpDown
        {
            Minimum = 0M,
            Maximum = 2000M,
            Increment = MaxRecentThemeItems,
            Location = new Point(86, 54),
            Size = new Size(90, 22),
        };
        _nudSoundEventCooldownMs.ValueChanged += delegate
        {
            if (!_loading)
                SaveAndApplyEventDetailFromSoundUi();
        };
        var lblEventNote = new Label
        {
            Text = Strings.LuxurySoundEventSettingsNote,
            AutoSize = true,
            Location = new Point(196, 57),
        };
        grpEvent.Controls.AddRange(new Control[]
        {
            lblEventTarget, _cmbSoundEventTarget,
            lblEventMode, _cmbSoundEventPlaybackMode,
            lblEventCooldown, _nudSoundEventCooldownMs,
            lblEventNote,
        });
        // The top-row buttons are wired only after every group exists. Select, clear and test play
        // act on whatever the current-context helpers resolve, and stop ends test playback through
        // StopTestPlayback.
        btnSel.Click += delegate
        {
            SelectSoundTriggerFileForCurrentContext();
        };
        btnClr.Click += delegate
        {
            ClearSoundTriggerFileForCurrentContext();
        };
        btnPlay.Click += delegate
        {
            PreviewCurrentSoundTarget();
        };
        btnStop.Click += delegate
        {
            StopTestPlayback();
        };
        // Resizing the page re-fits the trigger group's width. Resize and Layout on the trigger
        // group, and Layout on the page, each reposition the volume labels inside the quick group,
        // so they follow both size changes and layout passes.
        page.Resize += delegate
        {
            LayoutSoundTriggerGroupWidth(grpTrig);
        };
        grpTrig.Resize += delegate
        {
            LayoutSoundVolumeLabelsNear(grpQuick);
        };
        page.Layout += delegate
        {
            LayoutSoundVolumeLabelsNear(grpQuick);
        };
        grpTrig.Layout += delegate
        {
            LayoutSoundVolumeLabelsNear(grpQuick);
        };
        // The preset selector is set from the kind that DetectAudioPresetKindFromUiValues reads
        // off the controls' current values. This runs after every numeric box has its default, so
        // the result reflects those values.
        SetAudioPresetUiValues(DetectAudioPresetKindFromUiValues());
        SyncSoundEventDetailUiFromSelection();
        // The quick group is added here along with the override and enable checkboxes, the file
        // label, the path label and the four top buttons.
        page.Controls.AddRange(new Control[]
        {
            chkOverride, chkEnabled, lblSoundPath,
            _lblSoundPath, btnSel, btnClr, btnPlay, btnStop,
            grpQuick,
        });
        return page;
    }
}
