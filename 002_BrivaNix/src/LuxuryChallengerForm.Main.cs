using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using BrivaNix.AppSettings;
using HudPreviewMode = BrivaNix.HudSettingsForm.HudPreviewMode;
using ModeSound = BrivaNix.AppSettings.HudLuxuryChallengerModeSoundSettings;

namespace BrivaNix
{
    /// <summary>
    /// Challenger theme editor: per-mode text, outline, glow, double border, background, image and
    /// sound settings of the active profile (icons/hud/luxury_challenger.json), with presets, the
    /// theme library and creator packages. Edits go to an autosave copy until Save.
    /// </summary>
    internal sealed partial class LuxuryChallengerForm
    {
        private const int MaxRecentThemeItems = 10;
        private const string ConfigEntryName = "luxury_challenger.json";

        private static readonly HudPreviewMode[] AllModes =
        {
            HudPreviewMode.Default, HudPreviewMode.Hyper, HudPreviewMode.Ultra, HudPreviewMode.Ultimate,
        };

        private static readonly string[] NamedPresentationPresetKeys =
        {
            "l1_soft_white", "l1_cool_blue", "l1_mint", "l1_ink",
            "l2_sharp_gold", "l2_neon_blue", "l2_neon_pink", "l2_matrix_green",
            "l3_cyber_purple", "l3_frost", "l3_amber", "l3_royal",
            "l4_aurora", "l4_comet", "l4_dual_frame", "l4_prism",
            "l5_fire_pulse", "l5_polar_pulse", "l5_rainbow_scan", "l6_showcase",
        };

        // Trigger keys of the sound tab and the property suffix they stand for.
        private static readonly Dictionary<string, string> SoundEventSuffix = new(StringComparer.OrdinalIgnoreCase)
        {
            ["enterhyper"] = "EnterHyper", ["exithyper"] = "ExitHyper",
            ["enterultra"] = "EnterUltra", ["exitultra"] = "ExitUltra",
            ["enterultimate"] = "EnterUltimate", ["exitultimate"] = "ExitUltimate",
            ["toast"] = "Toast", ["action"] = "Action",
        };

        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        private static readonly LuxuryEditorPrefs s_prefs = new();

        private HudLuxuryChallengerConfig _config;
        private HudLuxuryChallengerConfig _baseConfig;
        private string _baseJson;
        private string _lastAutoSaveJson;
        private readonly Stack<string> _undo = new();
        private readonly Stack<string> _redo = new();
        private bool _creatorProtected;
        private bool _syncAllModes;

        private HudPreviewMode _currentMode;
        private bool _loading;
        private int _openComboCount;
        private bool _dirtyUiPending;
        private string _statusOverride;
        private readonly System.Windows.Forms.Timer _statusTimer = new();
        private readonly ToolTip _toolTip = new();

        private ListBox _lstModes;
        private Label _lblStatus;

        // Font
        private ComboBox _cmbFont;
        private NumericUpDown _nudFontSize;
        private CheckBox _chkBold;
        private CheckBox _chkItalic;
        private Label _lblTextFillSummary;
        // Outline
        private CheckBox _chkOutlineEnabled;
        private NumericUpDown _nudOutlineStrength;
        private Label _lblOutlineBrushSummary;
        // Glow
        private CheckBox _chkGlowOverride;
        private CheckBox _chkGlowEnabled;
        private NumericUpDown _nudGlowStrength;
        private Label _lblGlowBrushSummary;
        // Double border
        private CheckBox _chkDbOverride;
        private CheckBox _chkDbEnabled;
        private NumericUpDown _nudDbOuterThickness;
        private NumericUpDown _nudDbInnerThickness;
        private CheckBox _chkDbOverlap;
        private Label _lblDbGap;
        private NumericUpDown _nudDbGap;
        private Label _lblDbOuterSummary;
        private Label _lblDbInnerSummary;
        // Background
        private CheckBox _chkBgOverride;
        private CheckBox _chkBgColorOverride;
        private Label _lblBgColorSummary;
        private NumericUpDown _nudBgOpacity;
        // Image
        private CheckBox _chkImageOverride;
        private CheckBox _chkImageEnabled;
        private Label _lblImagePath;
        // Preset
        private ListBox _lstPresentationPresets;
        private ComboBox _cmbPresentationRandomLevel;
        private Label _lblPresentationPresetSummary;
        private int _pendingRandomPresentationLevel;
        private int _pendingRandomPresentationSeed;
        private bool _hasPendingRandomPresentationDraft;
        // Theme
        private TextBox _txtThemeName;
        private ComboBox _cmbRecentThemes;
        private ListBox _lstThemes;
        private Label _lblThemeSummary;

        // Sound tab
        private CheckBox _chkSoundOverride, _chkSoundEnabled;
        private Label _lblSoundPath, _lblSoundLoopIntervalMs;
        private Button _btnSoundSelect, _btnSoundClear, _btnSoundTestPlay, _btnSoundStopPlay, _btnSoundRefreshDevices;
        private Button _btnSoundPresetSafe, _btnSoundPresetStandard, _btnSoundPresetLight, _btnSoundPresetOverlap, _btnSoundPresetApply;
        private ComboBox _cmbSoundPlaybackMode, _cmbSoundPresetSelector, _cmbSoundOutputDevice, _cmbSoundEventTarget, _cmbSoundEventPlaybackMode;
        private NumericUpDown _nudSoundPlaybackRatePercent, _nudSoundVolumePercent, _nudSoundReverbPercent, _nudSoundDebounceMs;
        private NumericUpDown _nudSoundFadeInMs, _nudSoundFadeOutMs, _nudSoundLoopIntervalMs, _nudSoundEventCooldownMs;
        private CheckBox _chkSoundOptUsePerTrigger, _chkSoundOptFallbackToCommon, _chkSoundOptPreferEnter, _chkSoundOptAllowMulti, _chkSoundOptDebounce;
        private CheckBox _chkSoundOptToastAlsoOnHide, _chkSoundOptActionRepeatSameText, _chkSoundOptAdvanced, _chkSoundOptFadeIn, _chkSoundOptFadeOut, _chkSoundOptLoop;
        private CheckBox _chkSoundTrigEnterHyper, _chkSoundTrigExitHyper, _chkSoundTrigEnterUltra, _chkSoundTrigExitUltra;
        private CheckBox _chkSoundTrigEnterUltimate, _chkSoundTrigExitUltimate, _chkSoundTrigToast, _chkSoundTrigAction;
        private Label _lblSoundTrigEnterHyperPath, _lblSoundTrigExitHyperPath, _lblSoundTrigEnterUltraPath, _lblSoundTrigExitUltraPath;
        private Label _lblSoundTrigEnterUltimatePath, _lblSoundTrigExitUltimatePath, _lblSoundTrigToastPath, _lblSoundTrigActionPath;
        private Button _btnSoundTrigEnterHyperSelect, _btnSoundTrigEnterHyperClear, _btnSoundTrigEnterHyperTestPlay;
        private Button _btnSoundTrigExitHyperSelect, _btnSoundTrigExitHyperClear, _btnSoundTrigExitHyperTestPlay;
        private Button _btnSoundTrigEnterUltraSelect, _btnSoundTrigEnterUltraClear, _btnSoundTrigEnterUltraTestPlay;
        private Button _btnSoundTrigExitUltraSelect, _btnSoundTrigExitUltraClear, _btnSoundTrigExitUltraTestPlay;
        private Button _btnSoundTrigEnterUltimateSelect, _btnSoundTrigEnterUltimateClear, _btnSoundTrigEnterUltimateTestPlay;
        private Button _btnSoundTrigExitUltimateSelect, _btnSoundTrigExitUltimateClear, _btnSoundTrigExitUltimateTestPlay;
        private Button _btnSoundTrigToastSelect, _btnSoundTrigToastClear, _btnSoundTrigToastTestPlay;
        private Button _btnSoundTrigActionSelect, _btnSoundTrigActionClear, _btnSoundTrigActionTestPlay;
        private readonly List<(string Key, CheckBox Chk, Label Path, Func<ModeSound, string> Get)> _soundTriggerRows = new();

        internal enum AudioPresetKind
        {
            Safe,
            Standard,
            Light,
            Overlap,
            Alert,
            Tactile,
            Ultimate
        }

        /// <summary>Combo entry: shows Text, stores Key.</summary>
        private sealed class UiChoiceItem
        {
            public UiChoiceItem(string text, string key)
            {
                Text = text ?? "";
                Key = key ?? "";
            }

            public string Text { get; }
            public string Key { get; }
            public override string ToString() => Text;
        }

        /// <summary>Editor state kept for the session across editor windows.</summary>
        private sealed class LuxuryEditorPrefs
        {
            public LuxurySoundThemePrefs SoundTheme { get; } = new();
            public List<string> RecentThemes { get; } = new();
        }

        private sealed class LuxurySoundThemePrefs
        {
            public bool OverrideEnabled { get; set; }
        }

        internal LuxuryChallengerForm(HudPreviewMode initialMode = HudPreviewMode.Default)
        {
            _loading = true;
            Text = Strings.LuxuryChallengerTitle;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(980, 680);
            MinimumSize = new Size(760, 520);
            ShowInTaskbar = false;
            MinimizeBox = false;

            LoadConfig();

            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.AddRange(new[]
            {
                MakeFontTab(), MakeOutlineTab(), MakeGlowTab(), MakeDoubleLineTab(), MakeBackgroundTab(),
                MakeImageTab(), MakeSoundTab(), MakeThemeTab(), MakePresetTab(),
            });

            _lstModes = new ListBox { Dock = DockStyle.Left, Width = 140, IntegralHeight = false };
            foreach (var m in AllModes)
                _lstModes.Items.Add(ModeDisplayName(m));
            _lstModes.SelectedIndexChanged += delegate
            {
                if (_loading || _lstModes.SelectedIndex < 0) return;
                ApplyModeToUi(AllModes.First(m => GetListIndexForMode(m) == _lstModes.SelectedIndex), false);
            };

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(4) };
            top.Controls.Add(MakeButton(Strings.LuxuryUndoButton, () => Undo()));
            top.Controls.Add(MakeButton(Strings.LuxuryRedoButton, () => Redo()));
            top.Controls.Add(MakeButton(Strings.LuxuryCopyModeToAllButton, () => CopyCurrentModeToAll(Strings.LuxuryStatusCopiedModeToAll)));
            top.Controls.Add(MakeButton(Strings.LuxurySyncAllModesButton, () =>
            {
                _syncAllModes = true;
                CopyCurrentModeToAll(Strings.LuxuryStatusSyncEditModeDetail);
            }));
            top.Controls.Add(MakeButton(Strings.LuxurySyncReleaseButton, () =>
            {
                _syncAllModes = false;
                RequestDirtyUiUpdate();
            }));
            top.Controls.Add(MakeButton(Strings.LuxuryResetModeButton, ResetCurrentMode));
            top.Controls.Add(MakeButton(Strings.LuxuryResetAllButton, ResetAllModes));

            // The panel gets the window's width first, so the right-anchored buttons stay on it.
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 40, Width = ClientSize.Width };
            _lblStatus = new Label { AutoSize = false, Location = new Point(8, 12), Size = new Size(700, 20), Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
            var btnSave = new Button { Text = Strings.SaveButtonText, Size = new Size(100, 28), Location = new Point(ClientSize.Width - 216, 6), Anchor = AnchorStyles.Right | AnchorStyles.Top };
            btnSave.Click += delegate { RunUi(() => { SaveConfig(); SetStatusOverride(Strings.LuxuryExportDoneMessage, 3); }, Strings.LuxuryExportErrorTitle, Strings.LuxuryExportFailedMessageFormat); };
            var btnClose = new Button { Text = Strings.Cancel, Size = new Size(100, 28), Location = new Point(ClientSize.Width - 108, 6), Anchor = AnchorStyles.Right | AnchorStyles.Top };
            btnClose.Click += delegate { Close(); };
            bottom.Controls.AddRange(new Control[] { _lblStatus, btnSave, btnClose });

            Controls.Add(tabs);
            Controls.Add(_lstModes);
            Controls.Add(top);
            Controls.Add(bottom);

            _statusTimer.Tick += delegate
            {
                _statusTimer.Stop();
                _statusOverride = null;
                RequestDirtyUiUpdate();
            };
            FormClosing += LuxuryChallengerForm_FormClosing;

            ApplyModeToUi(initialMode, true);
            RefreshThemeList();
            _loading = false;
            RequestDirtyUiUpdate();
        }

        // ---------------------------------------------------------------- config and modes

        internal static string AutoSavePath => Path.Combine(ProfileContext.ActiveHudIconsAutoSaveDir, ConfigEntryName);

        private static string Serialize(HudLuxuryChallengerConfig c) => JsonSerializer.Serialize(c, JsonOptions);

        private static HudLuxuryChallengerConfig Deserialize(string json)
            => Normalize(JsonSerializer.Deserialize<HudLuxuryChallengerConfig>(json, JsonOptions) ?? new HudLuxuryChallengerConfig());

        private static HudLuxuryChallengerConfig CloneConfig(HudLuxuryChallengerConfig c) => Deserialize(Serialize(c));

        private static HudLuxuryChallengerConfig TryReadConfigFile(string path)
        {
            try
            {
                return File.Exists(path) ? Deserialize(File.ReadAllText(path)) : null;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Luxury challenger config unreadable: " + path + ": " + ex.Message);
                return null;
            }
        }

        private static object[] Sections(HudLuxuryChallengerConfig c) => new object[]
        {
            c.Text ??= new(), c.Outline ??= new(), c.Glow ??= new(), c.DoubleBorder ??= new(),
            c.Image ??= new(), c.Background ??= new(), c.Sound ??= new(),
        };

        /// <summary>The per-mode object of a section; a missing one is created in place.</summary>
        private static object ModePart(object section, HudPreviewMode mode)
        {
            var prop = section.GetType().GetProperty(mode.ToString());
            object value = prop.GetValue(section);
            if (value == null)
            {
                value = Activator.CreateInstance(prop.PropertyType);
                prop.SetValue(section, value);
            }
            return value;
        }

        private static HudLuxuryChallengerConfig Normalize(HudLuxuryChallengerConfig c)
        {
            foreach (var section in Sections(c))
                foreach (var m in AllModes)
                    ModePart(section, m);
            return c;
        }

        private static string ModeJson(HudLuxuryChallengerConfig c, HudPreviewMode mode)
            => JsonSerializer.Serialize(Sections(c).Select(s => ModePart(s, mode)).ToArray());

        private void LoadConfig()
        {
            HudLuxuryChallengerConfig saved = null;
            _creatorProtected = LuxuryCreatorProtection.TryGetActiveUnifiedConfigForCurrentProfile(out var unified) && unified != null;
            if (_creatorProtected)
                saved = CloneConfig(unified);
            saved ??= TryReadConfigFile(ProfileContext.ActiveHudLuxuryChallengerConfigPath);
            if (saved == null)
            {
                saved = new HudLuxuryChallengerConfig();
                try
                {
                    string legacy = ProfileContext.ActiveHudLuxuryChallengerTextConfigPath;
                    if (File.Exists(legacy))
                        saved.Text = JsonSerializer.Deserialize<HudLuxuryChallengerTextConfig>(File.ReadAllText(legacy), JsonOptions) ?? saved.Text;
                }
                catch { }
                Normalize(saved);
            }
            SetBaseline(saved);
            // An autosave left by an earlier session that was not saved or discarded is restored.
            _config = (_creatorProtected ? null : TryReadConfigFile(AutoSavePath)) ?? CloneConfig(saved);
            _lastAutoSaveJson = Serialize(_config);
        }

        private void SetBaseline(HudLuxuryChallengerConfig saved)
        {
            _baseConfig = CloneConfig(saved);
            _baseJson = Serialize(_baseConfig);
        }

        private bool IsDirty => Serialize(_config) != _baseJson;

        private HudPreviewMode[] GetLuxuryModesForApply(bool applyAll, HudPreviewMode current)
            => applyAll || _syncAllModes ? AllModes.ToArray() : new[] { current };

        private ModeTextSettings GetOrCreateMode(HudPreviewMode mode) => (ModeTextSettings)ModePart(_config.Text ??= new(), mode);
        private ModeOutlineSettings GetOrCreateOutlineMode(HudPreviewMode mode) => (ModeOutlineSettings)ModePart(_config.Outline ??= new(), mode);
        private ModeGlowSettings GetOrCreateGlowMode(HudPreviewMode mode) => (ModeGlowSettings)ModePart(_config.Glow ??= new(), mode);
        private ModeDoubleBorderSettings GetOrCreateDoubleBorderMode(HudPreviewMode mode) => (ModeDoubleBorderSettings)ModePart(_config.DoubleBorder ??= new(), mode);
        private HudLuxuryChallengerModeImageSettings GetOrCreateImageMode(HudPreviewMode mode) => (HudLuxuryChallengerModeImageSettings)ModePart(_config.Image ??= new(), mode);
        private HudLuxuryChallengerModeBackgroundSettings GetOrCreateBackgroundMode(HudPreviewMode mode) => (HudLuxuryChallengerModeBackgroundSettings)ModePart(_config.Background ??= new(), mode);
        private ModeSound GetOrCreateSoundMode(HudPreviewMode mode) => (ModeSound)ModePart(_config.Sound ??= new(), mode);

        private static string ModeDisplayName(HudPreviewMode mode) => mode switch
        {
            HudPreviewMode.Hyper => Strings.HudSettingsPreviewHyperShort,
            HudPreviewMode.Ultra => Strings.HudSettingsPreviewUltraShort,
            HudPreviewMode.Ultimate => Strings.HudSettingsPreviewUltimateShort,
            _ => Strings.HudSettingsPreviewDefaultShort,
        };

        /// <summary>Applies an edit to the current mode (all modes in sync-edit) and autosaves it.</summary>
        private void Edit(Action<HudPreviewMode> apply)
        {
            if (_loading) return;
            foreach (var m in GetLuxuryModesForApply(false, _currentMode))
                apply(m);
            WriteAutoSave();
            RequestDirtyUiUpdate();
        }

        private void CopyCurrentModeToAll(string status)
        {
            foreach (var section in Sections(_config))
            {
                object src = ModePart(section, _currentMode);
                var prop = section.GetType().GetProperty(_currentMode.ToString());
                foreach (var m in AllModes.Where(m => m != _currentMode))
                    section.GetType().GetProperty(m.ToString()).SetValue(section, JsonSerializer.Deserialize(JsonSerializer.Serialize(src, prop.PropertyType), prop.PropertyType));
            }
            WriteAutoSave();
            ApplyModeToUi(_currentMode, true);
            SetStatusOverride(status, 3);
        }

        private void ResetCurrentMode()
        {
            if (MessageBox.Show(this, string.Format(Strings.LuxuryResetModeConfirmMessageFormat, ModeDisplayName(_currentMode)), Strings.LuxuryResetModeConfirmTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            foreach (var m in GetLuxuryModesForApply(false, _currentMode))
                foreach (var section in Sections(_config))
                    section.GetType().GetProperty(m.ToString()).SetValue(section, null);
            Normalize(_config);
            WriteAutoSave();
            ApplyModeToUi(_currentMode, true);
        }

        private void ResetAllModes()
        {
            if (MessageBox.Show(this, Strings.LuxuryResetAllConfirmMessage, Strings.LuxuryResetAllConfirmTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            string name = _config.ThemeName;
            _config = Normalize(new HudLuxuryChallengerConfig { ThemeName = name });
            WriteAutoSave();
            ApplyModeToUi(_currentMode, true);
        }

        // ---------------------------------------------------------------- autosave, undo, save

        /// <summary>
        /// Records the edit for undo and writes the working copy to the profile's autosave folder.
        /// A creator-protected theme is kept out of plain files.
        /// </summary>
        private void WriteAutoSave()
        {
            string json = Serialize(_config);
            if (json != _lastAutoSaveJson)
            {
                if (_lastAutoSaveJson != null)
                    _undo.Push(_lastAutoSaveJson);
                _redo.Clear();
                _lastAutoSaveJson = json;
            }
            WriteAutoSaveFile(json);
        }

        private void WriteAutoSaveFile(string json)
        {
            if (_creatorProtected) return;
            try
            {
                SafeFilePersistence.WriteAllTextAtomic(AutoSavePath, json, false);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Luxury challenger autosave failed: " + ex.Message);
            }
        }

        private static void DeleteAutoSave()
        {
            try
            {
                if (File.Exists(AutoSavePath)) File.Delete(AutoSavePath);
            }
            catch { }
        }

        private void Undo() => StepHistory(_undo, _redo);
        private void Redo() => StepHistory(_redo, _undo);

        private void StepHistory(Stack<string> from, Stack<string> to)
        {
            if (from.Count == 0) return;
            to.Push(_lastAutoSaveJson);
            _lastAutoSaveJson = from.Pop();
            _config = Deserialize(_lastAutoSaveJson);
            WriteAutoSaveFile(_lastAutoSaveJson);
            ApplyModeToUi(_currentMode, true);
        }

        /// <summary>
        /// Writes the working config to the profile's luxury_challenger.json, which the HUD reads.
        /// Saving leaves an active creator theme, whose link is removed first.
        /// </summary>
        internal void SaveConfig()
        {
            ThrowIfCreatorProtected();
            if (LuxuryCreatorProtection.HasActiveLinkForCurrentProfile())
                LuxuryCreatorProtection.ClearActiveLinkForCurrentProfile();
            string json = Serialize(_config);
            SafeFilePersistence.WriteAllTextAtomic(ProfileContext.ActiveHudLuxuryChallengerConfigPath, json, true);
            DeleteAutoSave();
            SetBaseline(_config);
            RequestDirtyUiUpdate();
        }

        private void ThrowIfCreatorProtected()
        {
            if (_creatorProtected)
                throw new InvalidOperationException(Strings.LuxuryCreatorProtectedEditBlockedMessage);
        }

        private void LuxuryChallengerForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (IsDirty)
            {
                var answer = MessageBox.Show(this, Strings.LuxuryUnsavedClosePrompt, Strings.LuxuryChallengerTitle, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (answer == DialogResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
                if (answer == DialogResult.Yes)
                {
                    try
                    {
                        SaveConfig();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, ex.Message, Strings.LuxuryCreatorProtectedEditBlockedTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        e.Cancel = true;
                        return;
                    }
                }
            }
            DeleteAutoSave();
            StopTestPlayback();
        }

        // ---------------------------------------------------------------- status

        private void SetStatusOverride(string text, int seconds)
        {
            _statusOverride = text;
            _statusTimer.Stop();
            _statusTimer.Interval = Math.Max(1, seconds) * 1000;
            _statusTimer.Start();
            RequestDirtyUiUpdate();
        }

        /// <summary>
        /// Refreshes the title, the "*" marks of unsaved modes and the status line. While a combo
        /// box is dropped down the refresh waits until it closes.
        /// </summary>
        private void RequestDirtyUiUpdate()
        {
            if (_lstModes == null) return;
            if (_openComboCount > 0)
            {
                _dirtyUiPending = true;
                return;
            }
            _dirtyUiPending = false;
            bool wasLoading = _loading;
            _loading = true;
            try
            {
                var dirtyModes = new List<string>();
                foreach (var m in AllModes)
                {
                    bool dirty = ModeJson(_config, m) != ModeJson(_baseConfig, m);
                    string name = ModeDisplayName(m) + (dirty ? "*" : "");
                    int idx = GetListIndexForMode(m);
                    if (!Equals(_lstModes.Items[idx], name)) _lstModes.Items[idx] = name;
                    if (dirty) dirtyModes.Add(name);
                }
                bool anyDirty = IsDirty;
                Text = Strings.LuxuryChallengerTitle + (anyDirty ? " *" : "");
                if (_statusOverride != null)
                    _lblStatus.Text = _statusOverride;
                else if (anyDirty)
                    _lblStatus.Text = string.Format(Strings.LuxuryStatusUnsavedChangesFormat, dirtyModes.Count > 0 ? string.Join(", ", dirtyModes) : Strings.LuxuryTabTheme);
                else
                    _lblStatus.Text = _syncAllModes ? Strings.LuxuryStatusSyncEditMode : "";
                if (_creatorProtected && _statusOverride == null)
                    _lblStatus.Text = Strings.LuxuryCreatorProtectedEditBlockedTitle + "  " + _lblStatus.Text;
            }
            finally
            {
                _loading = wasLoading;
            }
        }

        private void AttachComboUnexpectedCloseGuard(ComboBox combo)
        {
            combo.DropDown += delegate { _openComboCount++; };
            combo.DropDownClosed += delegate
            {
                _openComboCount = Math.Max(0, _openComboCount - 1);
                if (_dirtyUiPending)
                    BeginInvoke((Action)RequestDirtyUiUpdate);
            };
        }

        // ---------------------------------------------------------------- UI helpers

        private static Button MakeButton(string text, Action onClick)
        {
            var b = new Button { Text = text, AutoSize = true, Height = 26 };
            b.Click += delegate { onClick(); };
            return b;
        }

        private static NumericUpDown MakeNud(decimal min, decimal max, int decimals = 0)
            => new NumericUpDown { Minimum = min, Maximum = max, DecimalPlaces = decimals, Increment = decimals > 0 ? 0.1M : 1M, Width = 80 };

        private static void AddRow(Control parent, ref int y, string label, params Control[] controls)
        {
            int x = 12;
            if (label != null)
            {
                parent.Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(x, y + 4) });
                x = 170;
            }
            foreach (var c in controls)
            {
                c.Location = new Point(x, y);
                parent.Controls.Add(c);
                x += (c is CheckBox || c is Label { AutoSize: true } ? Math.Max(c.PreferredSize.Width, 40) : c.Width) + 8;
            }
            y += 32;
        }

        private static void AddNote(Control parent, ref int y, string text)
        {
            var lbl = new Label { Text = text, AutoSize = true, MaximumSize = new Size(720, 0), Location = new Point(12, y), ForeColor = SystemColors.GrayText };
            parent.Controls.Add(lbl);
            y += Math.Max(24, lbl.PreferredSize.Height + 8);
        }

        private static decimal Clamp(NumericUpDown nud, double value) => Math.Max(nud.Minimum, Math.Min(nud.Maximum, (decimal)value));

        private static string BrushSummary(HudLuxuryBrushSpec brush)
        {
            if (brush == null) return Strings.LuxuryBrushSummaryNull;
            var stops = brush.Stops ?? new List<HudLuxuryColorStop>();
            if (stops.Count == 0 || stops[0] == null) return Strings.LuxuryBrushSummaryInvalid;
            switch (brush.Type)
            {
                case HudLuxuryBrushType.LinearGradient:
                    return string.Format(Strings.LuxuryBrushSummaryLinearFormat, stops.Count, brush.AngleDeg);
                case HudLuxuryBrushType.RadialGradient:
                    return string.Format(Strings.LuxuryBrushSummaryRadialFormat, stops.Count, brush.CenterX, brush.CenterY, brush.Radius);
                default:
                    var c = Color.FromArgb(stops[0].Argb);
                    return string.Format(Strings.LuxuryBrushSummarySolidFormat, c.A, c.R, c.G, c.B);
            }
        }

        /// <summary>Picks a colour and makes it a solid brush, keeping the alpha of the first stop.</summary>
        private void EditBrushColor(Func<HudPreviewMode, HudLuxuryBrushSpec> get, Action<HudPreviewMode, HudLuxuryBrushSpec> set)
        {
            int argb = get(_currentMode)?.Stops?.FirstOrDefault()?.Argb ?? Color.White.ToArgb();
            using var dlg = new ColorDialog { Color = Color.FromArgb(argb), FullOpen = true };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            int alpha = Color.FromArgb(argb).A;
            Edit(m => set(m, MakeSolidBrush(Color.FromArgb(alpha, dlg.Color).ToArgb())));
            ApplyModeToUi(_currentMode, false);
        }

        private Control MakeBrushRow(Control parent, ref int y, string label, out Label summary,
            Func<HudPreviewMode, HudLuxuryBrushSpec> get, Action<HudPreviewMode, HudLuxuryBrushSpec> set)
        {
            summary = new Label { AutoSize = false, Size = new Size(380, 22), BorderStyle = BorderStyle.FixedSingle };
            var btn = new Button { Text = Strings.LuxuryBrushEditButtonEllipsis, Size = new Size(80, 24) };
            btn.Click += delegate { EditBrushColor(get, set); };
            AddRow(parent, ref y, label, summary, btn);
            return btn;
        }

        /// <summary>Absolute path of a profile-relative asset, the active creator theme's files first.</summary>
        private static string ResolveProfileAsset(string rel)
        {
            if (string.IsNullOrWhiteSpace(rel)) return "";
            return Path.IsPathRooted(rel) ? rel : UsLabelAssetFileHelper.ResolveExistingAbsoluteFromProfileRelative(rel);
        }

        private void RunUi(Action action, string errorTitle, string errorFormat)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Luxury challenger: " + ex.Message);
                MessageBox.Show(this, string.Format(errorFormat, ex.Message), errorTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>Small dialog of labelled inputs; true when OK was pressed.</summary>
        private bool ShowFieldsDialog(string title, string intro, params (string Label, Control Input)[] rows)
        {
            using var f = new Form
            {
                Text = title,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
            };
            var flow = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(10) };
            if (!string.IsNullOrEmpty(intro))
                flow.Controls.Add(new Label { Text = intro, AutoSize = true, MaximumSize = new Size(440, 0) });
            foreach (var (label, input) in rows)
            {
                flow.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 8, 3, 0) });
                input.Width = 440;
                flow.Controls.Add(input);
            }
            var ok = new Button { Text = Strings.Ok, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = Strings.Cancel, DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Width = 440 };
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            flow.Controls.Add(buttons);
            f.Controls.Add(flow);
            f.AcceptButton = ok;
            f.CancelButton = cancel;
            return f.ShowDialog(this) == DialogResult.OK;
        }

        private string PromptText(string title, string label, string initial, bool password = false)
        {
            var box = new TextBox { Text = initial ?? "", UseSystemPasswordChar = password };
            return ShowFieldsDialog(title, label, ("", box)) ? box.Text : null;
        }

        // ---------------------------------------------------------------- tabs

        private TabPage MakeFontTab()
        {
            var page = new TabPage(Strings.LuxuryTabFont) { AutoScroll = true };
            int y = 12;
            _cmbFont = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 260 };
            try
            {
                foreach (var family in FontFamily.Families)
                    _cmbFont.Items.Add(family.Name);
            }
            catch { }
            AttachComboUnexpectedCloseGuard(_cmbFont);
            _cmbFont.TextChanged += delegate { Edit(m => GetOrCreateMode(m).FontName = _cmbFont.Text); };
            AddRow(page, ref y, Strings.LuxuryFontLabel, _cmbFont);
            _nudFontSize = MakeNud(6, 200, 1);
            _nudFontSize.ValueChanged += delegate { Edit(m => GetOrCreateMode(m).FontSize = (float)_nudFontSize.Value); };
            AddRow(page, ref y, Strings.LuxuryFontSizeLabel, _nudFontSize);
            _chkBold = new CheckBox { Text = Strings.LuxuryBoldLabel, AutoSize = true };
            _chkBold.CheckedChanged += delegate { Edit(m => GetOrCreateMode(m).Bold = _chkBold.Checked); };
            _chkItalic = new CheckBox { Text = Strings.LuxuryItalicLabel, AutoSize = true };
            _chkItalic.CheckedChanged += delegate { Edit(m => GetOrCreateMode(m).Italic = _chkItalic.Checked); };
            AddRow(page, ref y, null, _chkBold, _chkItalic);
            MakeBrushRow(page, ref y, Strings.LuxuryTextFillBrushLabel, out _lblTextFillSummary,
                m => GetOrCreateMode(m).FillBrush, (m, b) => GetOrCreateMode(m).FillBrush = b);
            AddNote(page, ref y, Strings.LuxuryLivePreviewNoteFonts);
            return page;
        }

        private TabPage MakeOutlineTab()
        {
            var page = new TabPage(Strings.LuxuryTabOutline) { AutoScroll = true };
            int y = 12;
            _chkOutlineEnabled = new CheckBox { Text = Strings.LuxuryOutlineEnabledLabel, AutoSize = true };
            _chkOutlineEnabled.CheckedChanged += delegate { Edit(m => GetOrCreateOutlineMode(m).Enabled = _chkOutlineEnabled.Checked); };
            AddRow(page, ref y, null, _chkOutlineEnabled);
            _nudOutlineStrength = MakeNud(1, 16);
            _nudOutlineStrength.ValueChanged += delegate { Edit(m => GetOrCreateOutlineMode(m).Strength = (int)_nudOutlineStrength.Value); };
            AddRow(page, ref y, Strings.LuxuryOutlineStrengthLabel, _nudOutlineStrength);
            MakeBrushRow(page, ref y, Strings.LuxuryOutlineBrushLabel, out _lblOutlineBrushSummary,
                m => GetOrCreateOutlineMode(m).Brush, (m, b) => GetOrCreateOutlineMode(m).Brush = b);
            AddNote(page, ref y, Strings.LuxuryOutlineNote);
            return page;
        }

        private TabPage MakeGlowTab()
        {
            var page = new TabPage(Strings.LuxuryTabGlow) { AutoScroll = true };
            int y = 12;
            _chkGlowOverride = new CheckBox { Text = Strings.LuxuryGlowOverrideLabel, AutoSize = true };
            _chkGlowOverride.CheckedChanged += delegate { Edit(m => GetOrCreateGlowMode(m).Override = _chkGlowOverride.Checked); };
            _chkGlowEnabled = new CheckBox { Text = Strings.LuxuryGlowEnabledLabel, AutoSize = true };
            _chkGlowEnabled.CheckedChanged += delegate { Edit(m => GetOrCreateGlowMode(m).Enabled = _chkGlowEnabled.Checked); };
            AddRow(page, ref y, null, _chkGlowOverride, _chkGlowEnabled);
            _nudGlowStrength = MakeNud(1, 24);
            _nudGlowStrength.ValueChanged += delegate { Edit(m => GetOrCreateGlowMode(m).Strength = (int)_nudGlowStrength.Value); };
            AddRow(page, ref y, Strings.LuxuryGlowStrengthLabel, _nudGlowStrength);
            MakeBrushRow(page, ref y, Strings.LuxuryOutlineBrushLabel, out _lblGlowBrushSummary,
                m => GetOrCreateGlowMode(m).Brush, (m, b) => GetOrCreateGlowMode(m).Brush = b);
            AddNote(page, ref y, Strings.LuxuryGlowNote);
            return page;
        }

        private TabPage MakeDoubleLineTab()
        {
            var page = new TabPage(Strings.LuxuryTabDoubleLine) { AutoScroll = true };
            int y = 12;
            _chkDbOverride = new CheckBox { Text = Strings.LuxuryDoubleLineOverrideLabel, AutoSize = true };
            _chkDbOverride.CheckedChanged += delegate { Edit(m => GetOrCreateDoubleBorderMode(m).Override = _chkDbOverride.Checked); };
            _chkDbEnabled = new CheckBox { Text = Strings.LuxuryDoubleLineEnabledLabel, AutoSize = true };
            _chkDbEnabled.CheckedChanged += delegate { Edit(m => GetOrCreateDoubleBorderMode(m).Enabled = _chkDbEnabled.Checked); };
            AddRow(page, ref y, null, _chkDbOverride, _chkDbEnabled);
            _nudDbOuterThickness = MakeNud(0, 20, 1);
            _nudDbOuterThickness.ValueChanged += delegate { Edit(m => GetOrCreateDoubleBorderMode(m).OuterThickness = (float)_nudDbOuterThickness.Value); };
            AddRow(page, ref y, Strings.LuxuryDoubleBorderOuterThicknessLabel, _nudDbOuterThickness);
            MakeBrushRow(page, ref y, Strings.LuxuryDoubleBorderOuterBrushLabel, out _lblDbOuterSummary,
                m => GetOrCreateDoubleBorderMode(m).OuterBrush, (m, b) => GetOrCreateDoubleBorderMode(m).OuterBrush = b);
            _nudDbInnerThickness = MakeNud(0, 20, 1);
            _nudDbInnerThickness.ValueChanged += delegate { Edit(m => GetOrCreateDoubleBorderMode(m).InnerThickness = (float)_nudDbInnerThickness.Value); };
            AddRow(page, ref y, Strings.LuxuryDoubleBorderInnerThicknessLabel, _nudDbInnerThickness);
            MakeBrushRow(page, ref y, Strings.LuxuryDoubleBorderInnerBrushLabel, out _lblDbInnerSummary,
                m => GetOrCreateDoubleBorderMode(m).InnerBrush, (m, b) => GetOrCreateDoubleBorderMode(m).InnerBrush = b);
            // The gap is stored signed: "overlap" turns the amount into a negative gap.
            _chkDbOverlap = new CheckBox { Text = Strings.LuxuryDoubleLineOverlapLabel, AutoSize = true };
            _nudDbGap = MakeNud(0, 20, 1);
            _lblDbGap = new Label { Text = Strings.LuxuryDoubleLineGapLabel, AutoSize = true };
            EventHandler gapChanged = delegate
            {
                _lblDbGap.Text = _chkDbOverlap.Checked ? Strings.LuxuryDoubleLineOverlapAmountLabel : Strings.LuxuryDoubleLineGapLabel;
                Edit(m => GetOrCreateDoubleBorderMode(m).GapPx = (float)(_chkDbOverlap.Checked ? -_nudDbGap.Value : _nudDbGap.Value));
            };
            _chkDbOverlap.CheckedChanged += gapChanged;
            _nudDbGap.ValueChanged += gapChanged;
            AddRow(page, ref y, null, _chkDbOverlap, _lblDbGap, _nudDbGap);
            AddNote(page, ref y, Strings.LuxuryDoubleLineNote);
            return page;
        }

        private TabPage MakeBackgroundTab()
        {
            var page = new TabPage(Strings.LuxuryTabBackground) { AutoScroll = true };
            int y = 12;
            _chkBgOverride = new CheckBox { Text = Strings.LuxuryBackgroundOverrideLabel, AutoSize = true };
            _chkBgOverride.CheckedChanged += delegate { Edit(m => GetOrCreateBackgroundMode(m).Override = _chkBgOverride.Checked); };
            AddRow(page, ref y, null, _chkBgOverride);
            _chkBgColorOverride = new CheckBox { Text = Strings.LuxuryBackgroundColorOverrideLabel, AutoSize = true };
            _chkBgColorOverride.CheckedChanged += delegate { Edit(m => GetOrCreateBackgroundMode(m).ColorOverride = _chkBgColorOverride.Checked); };
            _lblBgColorSummary = new Label { AutoSize = false, Size = new Size(220, 22), BorderStyle = BorderStyle.FixedSingle };
            var btnColor = new Button { Text = Strings.LuxuryBrushEditButtonEllipsis, Size = new Size(80, 24) };
            btnColor.Click += delegate
            {
                using var dlg = new ColorDialog { Color = Color.FromArgb(GetOrCreateBackgroundMode(_currentMode).Argb), FullOpen = true };
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                Edit(m => GetOrCreateBackgroundMode(m).Argb = dlg.Color.ToArgb());
                ApplyModeToUi(_currentMode, false);
            };
            AddRow(page, ref y, null, _chkBgColorOverride, _lblBgColorSummary, btnColor);
            _nudBgOpacity = MakeNud(0, 100);
            _nudBgOpacity.ValueChanged += delegate { Edit(m => GetOrCreateBackgroundMode(m).OpacityPercent = (int)_nudBgOpacity.Value); };
            AddRow(page, ref y, Strings.LuxuryBackgroundOpacityLabel, _nudBgOpacity);
            AddNote(page, ref y, Strings.LuxuryBackgroundNote);
            return page;
        }

        private TabPage MakeImageTab()
        {
            var page = new TabPage(Strings.LuxuryTabImage) { AutoScroll = true };
            int y = 12;
            _chkImageOverride = new CheckBox { Text = Strings.LuxuryImageOverrideLabel, AutoSize = true };
            _chkImageOverride.CheckedChanged += delegate { Edit(m => GetOrCreateImageMode(m).Override = _chkImageOverride.Checked); };
            _chkImageEnabled = new CheckBox { Text = Strings.LuxuryImageEnabledLabel, AutoSize = true };
            _chkImageEnabled.CheckedChanged += delegate { Edit(m => GetOrCreateImageMode(m).Enabled = _chkImageEnabled.Checked); };
            AddRow(page, ref y, null, _chkImageOverride, _chkImageEnabled);
            _lblImagePath = new Label { AutoSize = false, Size = new Size(380, 22), BorderStyle = BorderStyle.FixedSingle };
            var btnSelect = new Button { Text = Strings.HudSettingsLuxuryImageSelect, Size = new Size(80, 24) };
            btnSelect.Click += delegate
            {
                using var dlg = new OpenFileDialog { Title = Strings.HudSettingsLuxuryImageDialogTitle, Filter = Strings.HudSettingsLuxuryImageDialogFilter };
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                RunUi(() =>
                {
                    string rel = UsLabelAssetFileHelper.ImportImageToProfile(dlg.FileName);
                    Edit(m => GetOrCreateImageMode(m).ImagePath = rel);
                    ApplyModeToUi(_currentMode, false);
                }, Strings.LuxuryImportErrorTitle, Strings.LuxuryImportFailedMessageFormat);
            };
            var btnClear = new Button { Text = Strings.LuxuryImageClearButton, Size = new Size(80, 24) };
            btnClear.Click += delegate
            {
                Edit(m => GetOrCreateImageMode(m).ImagePath = "");
                ApplyModeToUi(_currentMode, false);
            };
            AddRow(page, ref y, Strings.LuxuryTabImage, _lblImagePath, btnSelect, btnClear);
            AddNote(page, ref y, Strings.LuxuryImageNote);
            return page;
        }

        private TabPage MakePresetTab()
        {
            var page = new TabPage(Strings.LuxuryTabPreset) { AutoScroll = true };
            int y = 12;
            AddNote(page, ref y, Strings.LuxuryPresetIntro);
            _lstPresentationPresets = new ListBox { Size = new Size(300, 220), IntegralHeight = false };
            foreach (var key in NamedPresentationPresetKeys)
                _lstPresentationPresets.Items.Add(new LuxuryProfileChoiceDef(key, key, ""));
            foreach (var def in LuxuryChallengerProfileCatalog.GetPresentationPresets())
                _lstPresentationPresets.Items.Add(def);
            _lstPresentationPresets.SelectedIndexChanged += delegate
            {
                if (_lstPresentationPresets.SelectedItem is LuxuryProfileChoiceDef def)
                    _lblPresentationPresetSummary.Text = def.Summary;
            };
            _lstPresentationPresets.Location = new Point(12, y);
            page.Controls.Add(_lstPresentationPresets);
            var btnCurrent = MakeButton(Strings.LuxuryPresetApplyCurrent, () =>
            {
                if (_lstPresentationPresets.SelectedItem is LuxuryProfileChoiceDef def) ApplyPresentationPreset(def.Key, false);
            });
            var btnAll = MakeButton(Strings.LuxuryPresetApplyAll, () =>
            {
                if (_lstPresentationPresets.SelectedItem is LuxuryProfileChoiceDef def) ApplyPresentationPreset(def.Key, true);
            });
            btnCurrent.Location = new Point(324, y);
            btnAll.Location = new Point(324, y + 34);
            page.Controls.Add(btnCurrent);
            page.Controls.Add(btnAll);
            y += 230;
            AddNote(page, ref y, Strings.LuxuryPresetRandomIntro);
            _cmbPresentationRandomLevel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
            for (int lv = 1; lv <= 10; lv++)
                _cmbPresentationRandomLevel.Items.Add("L" + lv);
            _cmbPresentationRandomLevel.SelectedIndex = 4;
            AttachComboUnexpectedCloseGuard(_cmbPresentationRandomLevel);
            AddRow(page, ref y, Strings.LuxuryPresetRandomLevelLabel, _cmbPresentationRandomLevel,
                MakeButton(Strings.LuxuryPresetRandomApplyCurrent, PreviewRandomPresentationPreset),
                MakeButton(Strings.LuxuryPresetRandomApplyAll, ApplyPendingRandomPresentationPreset));
            _lblPresentationPresetSummary = new Label { AutoSize = true, MaximumSize = new Size(720, 0) };
            AddRow(page, ref y, null, _lblPresentationPresetSummary);
            return page;
        }

        // ---------------------------------------------------------------- mode -> UI

        /// <summary>
        /// Shows the settings of the given mode in every tab. With selectInList the mode list is
        /// moved to it as well.
        /// </summary>
        private void ApplyModeToUi(HudPreviewMode mode, bool selectInList)
        {
            bool wasLoading = _loading;
            _loading = true;
            try
            {
                _currentMode = mode;
                if (selectInList && _lstModes != null)
                    _lstModes.SelectedIndex = GetListIndexForMode(mode);

                var txt = GetOrCreateMode(mode);
                _cmbFont.Text = txt.FontName ?? "";
                _nudFontSize.Value = Clamp(_nudFontSize, txt.FontSize);
                _chkBold.Checked = txt.Bold;
                _chkItalic.Checked = txt.Italic;
                _lblTextFillSummary.Text = BrushSummary(txt.FillBrush);

                var outline = GetOrCreateOutlineMode(mode);
                _chkOutlineEnabled.Checked = outline.Enabled;
                _nudOutlineStrength.Value = Clamp(_nudOutlineStrength, outline.Strength);
                _lblOutlineBrushSummary.Text = BrushSummary(outline.Brush);

                var glow = GetOrCreateGlowMode(mode);
                _chkGlowOverride.Checked = glow.Override;
                _chkGlowEnabled.Checked = glow.Enabled;
                _nudGlowStrength.Value = Clamp(_nudGlowStrength, glow.Strength);
                _lblGlowBrushSummary.Text = BrushSummary(glow.Brush);

                var db = GetOrCreateDoubleBorderMode(mode);
                _chkDbOverride.Checked = db.Override;
                _chkDbEnabled.Checked = db.Enabled;
                _nudDbOuterThickness.Value = Clamp(_nudDbOuterThickness, db.OuterThickness);
                _nudDbInnerThickness.Value = Clamp(_nudDbInnerThickness, db.InnerThickness);
                _chkDbOverlap.Checked = db.GapPx < 0;
                _nudDbGap.Value = Clamp(_nudDbGap, Math.Abs(db.GapPx));
                _lblDbGap.Text = db.GapPx < 0 ? Strings.LuxuryDoubleLineOverlapAmountLabel : Strings.LuxuryDoubleLineGapLabel;
                _lblDbOuterSummary.Text = Strings.LuxuryDoubleBorderOuterSummaryPrefix + BrushSummary(db.OuterBrush);
                _lblDbInnerSummary.Text = Strings.LuxuryDoubleBorderInnerSummaryPrefix + BrushSummary(db.InnerBrush);

                var bg = GetOrCreateBackgroundMode(mode);
                _chkBgOverride.Checked = bg.Override;
                _chkBgColorOverride.Checked = bg.ColorOverride;
                var bgColor = Color.FromArgb(bg.Argb);
                _lblBgColorSummary.Text = string.Format(Strings.LuxuryBrushSummarySolidFormat, bgColor.A, bgColor.R, bgColor.G, bgColor.B);
                _nudBgOpacity.Value = Clamp(_nudBgOpacity, bg.OpacityPercent);

                var img = GetOrCreateImageMode(mode);
                _chkImageOverride.Checked = img.Override;
                _chkImageEnabled.Checked = img.Enabled;
                _lblImagePath.Text = string.IsNullOrWhiteSpace(img.ImagePath) ? Strings.HudSettingsLuxuryImageNone : img.ImagePath;

                ApplySoundModeToUi(GetOrCreateSoundMode(mode));

                if (_txtThemeName != null)
                    _txtThemeName.Text = _config.ThemeName ?? "";
            }
            finally
            {
                _loading = wasLoading;
            }
            RequestDirtyUiUpdate();
        }

        // ---------------------------------------------------------------- brushes and generated presets

        private static int LuxuryArgb(int a, int r, int g, int b) => Color.FromArgb(a, r, g, b).ToArgb();

        private static HudLuxuryBrushSpec MakeSolidBrush(int argb) => HudLuxuryBrushSpec.Solid(argb);

        private static List<HudLuxuryColorStop> MakeStops((double Pos, int Argb)[] stops)
            => stops.Select(s => new HudLuxuryColorStop { Position = s.Pos, Argb = s.Argb }).ToList();

        private static HudLuxuryBrushSpec MakeLinearBrush(double angleDeg, (double, int)[] stops) => new()
        {
            Type = HudLuxuryBrushType.LinearGradient,
            AngleDeg = angleDeg,
            Stops = MakeStops(stops),
        };

        private static HudLuxuryBrushSpec MakeRadialBrush(double centerX, double centerY, double radius, (double, int)[] stops) => new()
        {
            Type = HudLuxuryBrushType.RadialGradient,
            CenterX = centerX,
            CenterY = centerY,
            Radius = radius,
            Stops = MakeStops(stops),
        };

        private static HudLuxuryBrushAnimation MakeBrushAnimation(double phaseCyclesPerSec, double angleDegPerSec, double orbitRadius,
            double orbitDegPerSec, double radiusPulseAmplitude, double radiusPulseHz, int targetFps, int textureSize) => new()
        {
            Enabled = true,
            PhaseCyclesPerSec = phaseCyclesPerSec,
            AngleDegPerSec = angleDegPerSec,
            OrbitRadius = orbitRadius,
            OrbitDegPerSec = orbitDegPerSec,
            RadiusPulseAmplitude = radiusPulseAmplitude,
            RadiusPulseHz = radiusPulseHz,
            TargetFps = targetFps,
            TextureSize = textureSize,
        };

        /// <summary>Accepts "l{level}_v{slot}" with level and slot 1..10, e.g. "l3_v05".</summary>
        private static bool TryParseGeneratedVisualPresetKey(string key, out int level, out int slot)
        {
            level = 0;
            slot = 0;
            var m = System.Text.RegularExpressions.Regex.Match(key ?? "", @"^l(\d{1,2})_v(\d{2})$");
            if (!m.Success) return false;
            level = int.Parse(m.Groups[1].Value);
            slot = int.Parse(m.Groups[2].Value);
            return level >= 1 && level <= 10 && slot >= 1 && slot <= 10;
        }

        /// <summary>A generated preset is the random style of its level with a fixed seed, so a key always gives the same look.</summary>
        private static void ApplyGeneratedVisualPresentationPreset(ModeTextSettings txt, ModeOutlineSettings outline, ModeGlowSettings glow, ModeDoubleBorderSettings db, int level, int slot)
            => ApplyRandomVisualPresentationPreset(txt, outline, glow, db, level, new Random(level * 1000 + slot));

        private static int Hsv(int alpha, double hue, double sat, double val)
        {
            hue = ((hue % 360) + 360) % 360;
            double c = val * sat, x = c * (1 - Math.Abs(hue / 60 % 2 - 1)), m = val - c;
            double r, g, b;
            if (hue < 60) { r = c; g = x; b = 0; }
            else if (hue < 120) { r = x; g = c; b = 0; }
            else if (hue < 180) { r = 0; g = c; b = x; }
            else if (hue < 240) { r = 0; g = x; b = c; }
            else if (hue < 300) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }
            return LuxuryArgb(alpha, (int)Math.Round((r + m) * 255), (int)Math.Round((g + m) * 255), (int)Math.Round((b + m) * 255));
        }

        /// <summary>
        /// Builds a style of the given level (1..10): L1-L3 light and natural, L4-L7 clean and
        /// elegant, L8-L10 futuristic. Higher levels add gradient stops, glow, the double border,
        /// animation and radial fills. The background is never touched.
        /// </summary>
        private static void ApplyRandomVisualPresentationPreset(ModeTextSettings txt, ModeOutlineSettings outline, ModeGlowSettings glow, ModeDoubleBorderSettings db, int level, Random rng)
        {
            level = Math.Max(1, Math.Min(10, level));
            string[] fonts = level <= 3 ? new[] { "Segoe UI", "Yu Gothic UI", "Arial", "Verdana" }
                : level <= 7 ? new[] { "Georgia", "Segoe UI", "Yu Gothic UI", "Tahoma" }
                : new[] { "Consolas", "Segoe UI", "Verdana", "Tahoma" };
            double hue = rng.NextDouble() * 360;
            double spread = 20 + level * 12;
            txt.FontName = fonts[rng.Next(fonts.Length)];
            txt.Bold = level >= 2 || rng.Next(2) == 0;

            int stopCount = level <= 1 ? 1 : Math.Min(5, 2 + level / 3);
            var fill = new (double, int)[stopCount];
            for (int i = 0; i < stopCount; i++)
            {
                double t = stopCount == 1 ? 0 : i / (double)(stopCount - 1);
                fill[i] = (t, Hsv(255, hue + spread * t, Math.Min(0.75, 0.12 + 0.06 * level), 1.0));
            }
            txt.FillBrush = stopCount == 1 ? MakeSolidBrush(fill[0].Item2)
                : level >= 9 ? MakeRadialBrush(0.5, 0.5, 1.0, fill)
                : MakeLinearBrush(level >= 8 ? rng.Next(-30, 31) : 0, fill);

            outline.Enabled = true;
            outline.Strength = Math.Min(16, 3 + level / 2);
            outline.Brush = MakeSolidBrush(Hsv(235, hue, 0.8, 0.12 + 0.02 * level));

            glow.Enabled = level >= 3 || (level == 2 && rng.Next(2) == 0);
            glow.Strength = Math.Min(24, 2 + level);
            glow.Brush = level >= 9
                ? MakeRadialBrush(0.5, 0.5, 1.0, new[] { (0.0, Hsv(170, hue, 0.5, 1.0)), (1.0, Hsv(60, hue + spread, 0.8, 0.9)) })
                : MakeSolidBrush(Hsv(120 + level * 6, hue + spread / 2, 0.6, 1.0));

            db.Enabled = level >= 5;
            db.OuterThickness = (float)Math.Round(1.0 + level * 0.1, 1);
            db.InnerThickness = 1.0f;
            db.GapPx = level >= 8 ? -0.6f : 1.2f;
            db.OuterBrush = MakeSolidBrush(Hsv(220, hue, 0.35, 1.0));
            db.InnerBrush = MakeSolidBrush(Hsv(210, hue + spread, 0.25, 1.0));

            if (level >= 7)
                txt.FillBrush.Animation = MakeBrushAnimation(0.1 + 0.03 * level, level >= 9 ? 18 : 0, 0, 0, 0, 0, 30, 128);
            if (level >= 9)
                glow.Brush.Animation = MakeBrushAnimation(0, 0, 0, 0, 0.12, 0.7, 30, 128);
        }
    }
}
