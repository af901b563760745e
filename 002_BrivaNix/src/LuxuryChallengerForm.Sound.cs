using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BrivaNix.AppSettings;
using ModeSound = BrivaNix.AppSettings.HudLuxuryChallengerModeSoundSettings;

namespace BrivaNix
{
    /// <summary>
    /// Sound tab helpers: moving one mode's sound settings between the controls and the config,
    /// trigger rows, audio presets, output devices and test playback.
    /// </summary>
    internal sealed partial class LuxuryChallengerForm
    {
        /// <summary>
        /// The property name is built from the prefix plus the suffix for the key, so a renamed
        /// property fails only at run time. A key missing from SoundEventSuffix throws, and a
        /// missing property makes GetProperty return null, which then throws.
        /// </summary>
        private static object GetSoundEventValue(ModeSound s, string prefix, string key)
            => typeof(ModeSound).GetProperty(prefix + SoundEventSuffix[key]).GetValue(s);

        /// <summary>
        /// Same reflection rule as the getter. The value must also match the property's type, or
        /// SetValue throws.
        /// </summary>
        private static void SetSoundEventValue(ModeSound s, string prefix, string key, object value)
            => typeof(ModeSound).GetProperty(prefix + SoundEventSuffix[key]).SetValue(s, value);

        /// <summary>
        /// Returns "" when nothing is selected or the item is not a UiChoiceItem.
        /// </summary>
        private static string ChoiceKey(ComboBox combo) => (combo?.SelectedItem as UiChoiceItem)?.Key ?? "";

        /// <summary>
        /// If nothing matches, the current selection stays as it is. A null key matches an item
        /// whose key is "".
        /// </summary>
        private static void SelectChoice(ComboBox combo, string key)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is UiChoiceItem item && string.Equals(item.Key, key ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
        }

        private static string SoundPathText(string rel) => string.IsNullOrWhiteSpace(rel) ? Strings.LuxurySoundTriggerFileNone : rel;

        /// <summary>"" is the common sound; with per-trigger sounds on, the chosen event target.</summary>
        private string CurrentSoundContextKey()
        {
            // With per-trigger sounds off, or a target key unknown to SoundEventSuffix, the common
            // context "" is used.
            string key = _chkSoundOptUsePerTrigger.Checked ? ChoiceKey(_cmbSoundEventTarget) : "";
            return SoundEventSuffix.ContainsKey(key) ? key : "";
        }

        private static string GetSoundRel(ModeSound s, string key) => key == "" ? s.RelPath : (string)GetSoundEventValue(s, "RelPathOn", key);

        private static void SetSoundRel(ModeSound s, string key, string rel)
        {
            if (key == "") s.RelPath = rel;
            else SetSoundEventValue(s, "RelPathOn", key, rel);
        }

        private void ApplySoundModeToUi(ModeSound s)
        {
            s_prefs.SoundTheme.OverrideEnabled = s.Override;
            _chkSoundOverride.Checked = s.Override;
            _chkSoundEnabled.Checked = s.Enabled;
            SelectChoice(_cmbSoundPresetSelector, s.PresetKey);
            SelectChoice(_cmbSoundPlaybackMode, s.PlaybackMode);
            // Clamp keeps a stored value inside the control's range, because NumericUpDown.Value
            // throws outside Minimum and Maximum.
            _nudSoundPlaybackRatePercent.Value = Clamp(_nudSoundPlaybackRatePercent, s.PlaybackRatePercent);
            _nudSoundVolumePercent.Value = Clamp(_nudSoundVolumePercent, s.VolumePercent);
            _nudSoundReverbPercent.Value = Clamp(_nudSoundReverbPercent, s.ReverbPercent);
            _chkSoundOptUsePerTrigger.Checked = s.UsePerTriggerSounds;
            _chkSoundOptFallbackToCommon.Checked = s.FallbackToCommonSoundIfTriggerUnset;
            _chkSoundOptPreferEnter.Checked = s.PreferEnterOverModeChange;
            _chkSoundOptAllowMulti.Checked = s.AllowMultipleTriggersSameMoment;
            _chkSoundOptDebounce.Checked = s.DebounceEnabled;
            _nudSoundDebounceMs.Value = Clamp(_nudSoundDebounceMs, s.DebounceMs);
            _chkSoundOptToastAlsoOnHide.Checked = s.ToastAlsoOnHide;
            _chkSoundOptActionRepeatSameText.Checked = s.ActionRepeatSameText;
            _chkSoundOptAdvanced.Checked = s.EnableAdvancedOptions;
            _chkSoundOptFadeIn.Checked = s.FadeInEnabled;
            _nudSoundFadeInMs.Value = Clamp(_nudSoundFadeInMs, s.FadeInMs);
            _chkSoundOptFadeOut.Checked = s.FadeOutEnabled;
            _nudSoundFadeOutMs.Value = Clamp(_nudSoundFadeOutMs, s.FadeOutMs);
            _chkSoundOptLoop.Checked = s.LoopEnabled;
            _nudSoundLoopIntervalMs.Value = Clamp(_nudSoundLoopIntervalMs, s.LoopIntervalMs);
            // An empty device key selects "default".
            RefreshSoundOutputDeviceList(string.IsNullOrWhiteSpace(s.OutputDeviceKey) ? "default" : s.OutputDeviceKey);
            foreach (var row in _soundTriggerRows)
            {
                // The TriggerOn property for each row key must be a bool, or this cast throws.
                row.Chk.Checked = (bool)GetSoundEventValue(s, "TriggerOn", row.Key);
                row.Path.Text = SoundPathText(row.Get(s));
            }
            _lblSoundPath.Text = SoundPathText(GetSoundRel(s, CurrentSoundContextKey()));
            // Runs after the per-trigger checkbox is set, because CurrentSoundContextKey reads
            // that checkbox.
            SyncSoundEventDetailUiFromSelection();
            SetSoundTabEnabled(s.Override);
            UpdateSoundRateVolumeHints();
        }

        private void SaveAndApplySoundOptions()
        {
            if (_chkSoundOverride == null) return;
            s_prefs.SoundTheme.OverrideEnabled = _chkSoundOverride.Checked;
            string presetKey = ChoiceKey(_cmbSoundPresetSelector);
            // No selected device is saved as "default".
            string deviceKey = (_cmbSoundOutputDevice.SelectedItem as UscAudioOutputDeviceOption)?.Key ?? "default";
            Edit(m =>
            {
                var s = GetOrCreateSoundMode(m);
                s.Override = _chkSoundOverride.Checked;
                s.Enabled = _chkSoundEnabled.Checked;
                s.PlaybackMode = ChoiceKey(_cmbSoundPlaybackMode);
                s.PresetKey = presetKey;
                s.PlaybackRatePercent = (int)_nudSoundPlaybackRatePercent.Value;
                s.VolumePercent = (int)_nudSoundVolumePercent.Value;
                s.ReverbPercent = (int)_nudSoundReverbPercent.Value;
                s.UsePerTriggerSounds = _chkSoundOptUsePerTrigger.Checked;
                s.FallbackToCommonSoundIfTriggerUnset = _chkSoundOptFallbackToCommon.Checked;
                s.PreferEnterOverModeChange = _chkSoundOptPreferEnter.Checked;
                s.AllowMultipleTriggersSameMoment = _chkSoundOptAllowMulti.Checked;
                s.DebounceEnabled = _chkSoundOptDebounce.Checked;
                s.DebounceMs = (int)_nudSoundDebounceMs.Value;
                s.ToastAlsoOnHide = _chkSoundOptToastAlsoOnHide.Checked;
                s.ActionRepeatSameText = _chkSoundOptActionRepeatSameText.Checked;
                s.EnableAdvancedOptions = _chkSoundOptAdvanced.Checked;
                s.FadeInEnabled = _chkSoundOptFadeIn.Checked;
                s.FadeInMs = (int)_nudSoundFadeInMs.Value;
                s.FadeOutEnabled = _chkSoundOptFadeOut.Checked;
                s.FadeOutMs = (int)_nudSoundFadeOutMs.Value;
                s.LoopEnabled = _chkSoundOptLoop.Checked;
                s.LoopIntervalMs = (int)_nudSoundLoopIntervalMs.Value;
                s.OutputDeviceKey = deviceKey;
                // Only the trigger checkboxes are saved here. Trigger file paths are saved by the
                // select and clear buttons.
                foreach (var row in _soundTriggerRows)
                    SetSoundEventValue(s, "TriggerOn", row.Key, row.Chk.Checked);
            });
        }

        /// <summary>
        /// Sets _loading while filling the controls so their change handlers do not save values
        /// back. It restores the earlier flag rather than false, so a call made during a larger
        /// load keeps that load in progress.
        /// </summary>
        private void SyncSoundEventDetailUiFromSelection()
        {
            string key = ChoiceKey(_cmbSoundEventTarget);
            if (!SoundEventSuffix.ContainsKey(key)) return;
            var s = GetOrCreateSoundMode(_currentMode);
            bool wasLoading = _loading;
            _loading = true;
            try
            {
                SelectChoice(_cmbSoundEventPlaybackMode, (string)GetSoundEventValue(s, "PlaybackModeOn", key));
                // The CooldownMsOn property must be an int for this cast.
                _nudSoundEventCooldownMs.Value = Clamp(_nudSoundEventCooldownMs, (int)GetSoundEventValue(s, "CooldownMsOn", key));
                _lblSoundPath.Text = SoundPathText(GetSoundRel(s, CurrentSoundContextKey()));
            }
            finally
            {
                _loading = wasLoading;
            }
        }

        private void SaveAndApplyEventDetailFromSoundUi()
        {
            string key = ChoiceKey(_cmbSoundEventTarget);
            if (!SoundEventSuffix.ContainsKey(key)) return;
            string playbackMode = ChoiceKey(_cmbSoundEventPlaybackMode);
            int cooldown = (int)_nudSoundEventCooldownMs.Value;
            Edit(m =>
            {
                var s = GetOrCreateSoundMode(m);
                SetSoundEventValue(s, "PlaybackModeOn", key, playbackMode);
                SetSoundEventValue(s, "CooldownMsOn", key, cooldown);
            });
        }

        /// <summary>Enables everything on the sound page except the override box itself.</summary>
        private void SetSoundTabEnabled(bool enabled)
        {
            // The override box stays enabled so the page can always be switched back on.
            var page = _chkSoundOverride?.Parent;
            if (page == null) return;
            foreach (Control c in page.Controls)
                if (c != _chkSoundOverride)
                    c.Enabled = enabled;
        }

        private void MakeSoundTriggerRow(string label, string key, ref CheckBox chk, ref Label lblPath,
            ref Button btnSel, ref Button btnClr, ref Button btnPlay,
            Action<ModeSound, string> set, Func<ModeSound, string> get, int y)
        {
            // Offset by 2 so the checkbox lines up with the 22 px label and the 24 px buttons in
            // the same row.
            var c = new CheckBox { Text = label, AutoSize = true, Location = new Point(12, y + 2) };
            var path = new Label { Text = Strings.LuxurySoundTriggerFileNone, AutoSize = false, BorderStyle = BorderStyle.FixedSingle, Location = new Point(180, y), Size = new Size(220, 22) };
            var sel = new Button { Text = Strings.LuxurySoundSelectButtonEllipsis, Location = new Point(408, y), Size = new Size(70, 24) };
            var clr = new Button { Text = Strings.LuxurySoundClearButton, Location = new Point(482, y), Size = new Size(60, 24) };
            var play = new Button { Text = Strings.LuxurySoundTestPlayButton, Location = new Point(546, y), Size = new Size(80, 24) };
            c.CheckedChanged += delegate
            {
                // Skips saving while the controls are being filled from the config.
                if (!_loading)
                    SaveAndApplySoundOptions();
            };
            sel.Click += delegate { SelectSoundFile(rel => Edit(m => set(GetOrCreateSoundMode(m), rel))); };
            clr.Click += delegate
            {
                Edit(m => set(GetOrCreateSoundMode(m), ""));
                // Refreshes the form so the path label shows the cleared file.
                ApplyModeToUi(_currentMode, false);
            };
            play.Click += delegate { PlaySoundRel(get(GetOrCreateSoundMode(_currentMode)), key); };
            chk = c;
            lblPath = path;
            btnSel = sel;
            btnClr = clr;
            btnPlay = play;
            // Registers the row so the load and save paths iterate it. Its key must exist in
            // SoundEventSuffix for the reflection calls.
            _soundTriggerRows.Add((key, c, path, get));
        }

        private void SelectSoundFile(Action<string> apply)
        {
            using var dlg = new OpenFileDialog { Filter = Strings.LuxuryAudioFileDialogFilter };
            // A cancelled dialog changes nothing.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            RunUi(() =>
            {
                apply(UsLabelAssetFileHelper.ImportAudioToProfileWav(dlg.FileName));
                ApplyModeToUi(_currentMode, false);
            }, Strings.LuxuryImportErrorTitle, Strings.LuxuryImportFailedMessageFormat);
        }

        private void SelectSoundTriggerFileForCurrentContext()
        {
            string key = CurrentSoundContextKey();
            SelectSoundFile(rel => Edit(m => SetSoundRel(GetOrCreateSoundMode(m), key, rel)));
        }

        private void ClearSoundTriggerFileForCurrentContext()
        {
            string key = CurrentSoundContextKey();
            Edit(m => SetSoundRel(GetOrCreateSoundMode(m), key, ""));
            ApplyModeToUi(_currentMode, false);
        }

        private void PreviewCurrentSoundTarget()
        {
            string key = CurrentSoundContextKey();
            PlaySoundRel(GetSoundRel(GetOrCreateSoundMode(_currentMode), key), key);
        }

        /// <summary>Plays a profile-relative sound with the current mode's options through the HUD's preview player.</summary>
        private void PlaySoundRel(string rel, string eventKey)
        {
            var s = GetOrCreateSoundMode(_currentMode);
            string abs = ResolveProfileAsset(rel);
            // A missing or unresolved file only shows a status warning and plays nothing.
            if (string.IsNullOrEmpty(abs) || !File.Exists(abs))
            {
                SetStatusOverride(string.Format(Strings.LuxuryWarningMissingFileFormat, Strings.LuxuryTabSound, SoundPathText(rel)), 3);
                return;
            }
            // A per-event playback mode wins when it is set. The common context "" and an empty
            // event mode both use the mode-wide playback mode.
            string mode = SoundEventSuffix.ContainsKey(eventKey ?? "") ? (string)GetSoundEventValue(s, "PlaybackModeOn", eventKey) : "";
            if (string.IsNullOrWhiteSpace(mode)) mode = s.PlaybackMode;
            HyperHudForm.PlaySoundSettings(abs, s, mode, "hud:preview");
        }

        private void StopTestPlayback() => HyperHudForm.StopAdjustedWavPreviewAll();

        private void RefreshSoundOutputDeviceList(string key = null)
        {
            // The wanted key is taken before Items.Clear() drops the selection. An explicit key
            // wins, then the current selection, then "default".
            string wanted = key ?? (_cmbSoundOutputDevice.SelectedItem as UscAudioOutputDeviceOption)?.Key ?? "default";
            _cmbSoundOutputDevice.BeginUpdate();
            try
            {
                _cmbSoundOutputDevice.Items.Clear();
                foreach (var device in UscAudioOutputHelper.EnumerateOutputDevices(UscAudioOutputHelper.TryLoadMainSettings()?.AudioPlaybackBackend))
                    _cmbSoundOutputDevice.Items.Add(device);
                int index = _cmbSoundOutputDevice.Items.Cast<UscAudioOutputDeviceOption>()
                    .ToList().FindIndex(d => string.Equals(d.Key, wanted, StringComparison.OrdinalIgnoreCase));
                // An unknown wanted key gives -1, and Math.Max turns that into the first device.
                // An empty list leaves nothing selected.
                _cmbSoundOutputDevice.SelectedIndex = _cmbSoundOutputDevice.Items.Count == 0 ? -1 : Math.Max(0, index);
            }
            finally
            {
                _cmbSoundOutputDevice.EndUpdate();
            }
        }

        /// <summary>
        /// Any kind not listed, Standard among them, gets the default triple ("finish", 100, 100).
        /// </summary>
        private static (string Mode, int Rate, int Volume) AudioPresetValues(AudioPresetKind kind) => kind switch
        {
            AudioPresetKind.Safe => ("finish", 100, 70),
            AudioPresetKind.Light => ("restart", 110, 90),
            AudioPresetKind.Overlap => ("overlap", 100, 120),
            AudioPresetKind.Alert => ("restart", 120, 140),
            AudioPresetKind.Tactile => ("restart", 130, 110),
            AudioPresetKind.Ultimate => ("overlap", 90, 160),
            _ => ("finish", 100, 100),
        };

        /// <summary>
        /// Pushes a preset into the selector, playback mode, rate and volume controls; their own
        /// handlers save the values.
        /// </summary>
        private void SetAudioPresetUiValues(AudioPresetKind kind)
        {
            var values = AudioPresetValues(kind);
            // The selector keys are lowercase enum names. SelectChoice compares without case
            // anyway.
            SelectChoice(_cmbSoundPresetSelector, kind.ToString().ToLowerInvariant());
            SelectChoice(_cmbSoundPlaybackMode, values.Mode);
            // The control's Minimum and Maximum decide the final value, so a preset volume such as
            // 160 may be cut down.
            _nudSoundPlaybackRatePercent.Value = Clamp(_nudSoundPlaybackRatePercent, values.Rate);
            _nudSoundVolumePercent.Value = Clamp(_nudSoundVolumePercent, values.Volume);
        }

        private AudioPresetKind GetAudioPresetKeyFromSelector()
            => Enum.TryParse(ChoiceKey(_cmbSoundPresetSelector), true, out AudioPresetKind kind) ? kind : AudioPresetKind.Standard;

        private void ApplySelectedAudioPreset(object selectedItem)
        {
            // Items that are not preset keys are ignored.
            if (selectedItem is UiChoiceItem item && Enum.TryParse(item.Key, true, out AudioPresetKind kind))
                SetAudioPresetUiValues(kind);
        }

        private AudioPresetKind DetectAudioPresetKindFromUiValues()
        {
            // Kinds are tried in enum order, so when two kinds share values the earlier one is
            // returned.
            foreach (AudioPresetKind kind in Enum.GetValues(typeof(AudioPresetKind)))
            {
                var v = AudioPresetValues(kind);
                // Exact comparison, so a preset whose rate or volume was clamped by the controls
                // is no longer recognised and falls to Standard.
                if (ChoiceKey(_cmbSoundPlaybackMode) == v.Mode && (int)_nudSoundPlaybackRatePercent.Value == v.Rate && (int)_nudSoundVolumePercent.Value == v.Volume)
                    return kind;
            }
            return AudioPresetKind.Standard;
        }

        private void UpdateSoundRateVolumeHints()
        {
            _toolTip.SetToolTip(_nudSoundPlaybackRatePercent, _nudSoundPlaybackRatePercent.Value + "%  " + Strings.LuxurySoundPitchHint);
            _toolTip.SetToolTip(_nudSoundVolumePercent, _nudSoundVolumePercent.Value + "%  " + Strings.LuxurySoundVolumeHint);
        }

        private static void LayoutSoundTriggerGroupWidth(GroupBox group)
        {
            if (group?.Parent == null) return;
            // The box fills the parent, minus a 12 px right margin, with a floor of 300. For
            // example, a parent 700 wide with the box at left 20 gives 668.
            int width = Math.Max(300, group.Parent.ClientSize.Width - group.Left - 12);
            if (group.Width != width) group.Width = width;
        }

        /// <summary>Keeps the volume label and box right of the rate box, whatever the label lengths.</summary>
        private void LayoutSoundVolumeLabelsNear(GroupBox group)
        {
            // The label is found by its text, so it must equal Strings.LuxurySoundVolumeLabel
            // exactly. Without a match nothing moves.
            var label = group?.Controls.OfType<Label>().FirstOrDefault(l => l.Text == Strings.LuxurySoundVolumeLabel);
            if (label == null) return;
            int left = _nudSoundPlaybackRatePercent.Right + 6;
            if (label.Left != left) label.Left = left;
            // Leaves a 4 px gap between the label and the volume box.
            if (_nudSoundVolumePercent.Left != label.Right + 4) _nudSoundVolumePercent.Left = label.Right + 4;
        }
    }
}
