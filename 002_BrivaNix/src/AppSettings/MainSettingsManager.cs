/*
 * Converts the application's main settings and the virtual controller slot list to and from
 * indented JSON files, each with an autosave file beside it. Saving maps MainSettings through
 * ToPersisted into the private Persisted shape, fixing blanks and ranges, then passes the JSON to
 * SafeFilePersistence. Loading reads the file, or its .bak copy, back through FromPersisted, which
 * applies the same fallbacks. Each load or save also refreshes the global diagnostic flags and,
 * when full debug logging is on, writes a trace line. Virtual slots keep a lock-guarded in-memory
 * working copy that is seeded from the committed file, replaced by the autosave when one parses,
 * and whose autosave is deleted once it is committed. Failures are swallowed: loads fall back to
 * fresh defaults, saves silently do nothing, and signatures become empty strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BrivaNix.AppSettings
{
    /// <summary>
    /// Holds no state except the virtual slot working copy and its loaded flag, which every caller
    /// in the process shares and which _virtualSlotsGate guards.
    /// </summary>
    internal static class MainSettingsManager
    {
        /// <summary>
        /// Every read and write uses these options, the signature methods included, so output is
        /// indented the same way everywhere and two serializations of equal content give equal
        /// strings.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
        };

        /// <summary>
        /// On-disk JSON shape of MainSettings. System.Text.Json builds it with the parameterless
        /// constructor and only sets properties found in the file, so a key missing from an older
        /// file keeps the initializer default shown here; for example, a file without EnableHid
        /// loads as true.
        /// </summary>
        private sealed class Persisted
        {
            public string LanguageCode { get; set; } = "";

            public TranslationSettings Translation { get; set; } = new();

            public bool DisableAccessibilityShortcuts { get; set; } = true;
            public bool MinimizeToTray { get; set; } = true;
            public bool StartInTray { get; set; } = false;
            public string TrayRestoreShortcut { get; set; } = "";
            public bool RunAtStartup { get; set; } = false;

            public bool EnableXInput { get; set; } = true;
            public bool EnableHid { get; set; } = true;

            // Audio output settings
            public string AudioPlaybackBackend { get; set; } = "directsound";
            /// <summary>
            /// Both conversion methods turn a blank device key into "default".
            /// </summary>
            public string AudioOutputDeviceKey { get; set; } = "default";
            /// <summary>
            /// Stored as a percent; both conversion methods map 0 or a negative value to 100 and
            /// clamp the rest to 1..400.
            /// </summary>
            public int AudioMasterVolumePercent { get; set; } = 100;

            public bool EnableVirtualX360Output { get; set; } = false;
            /// <summary>
            /// A blank value is read back as "DS4" in both directions.
            /// </summary>
            public string VirtualOutputType { get; set; } = "DS4";
            public bool EnableHidHide { get; set; } = false;
            /// <summary>
            /// ToPersisted always writes this as false; on load it becomes true whenever full debug
            /// logging was saved as true.
            /// </summary>
            public bool EnableAnalogDiagnostics { get; set; } = false;
            public bool EnableFullDebugLogging { get; set; } = false;

            // Backward compat (single user-chosen HID device)
            public string HidHideTargetDevice { get; set; } = "AUTO";

            /// <summary>
            /// Per-output-type HidHide targets; when the DS4 value is blank, the legacy single
            /// value above takes its place.
            /// </summary>
            public string HidHideTargetDeviceDS4 { get; set; } = "AUTO";
            public string HidHideTargetDeviceX360 { get; set; } = "AUTO";

            public List<KnownController> KnownControllers { get; set; } = new();

            // Per-device deny list using Windows DeviceInstanceId.
            // Empty by default; protects nothing until the user adds entries explicitly.
            public List<string> BlacklistedDeviceInstancePaths { get; set; } = new();

            /// <summary>
            /// Three per-device maps; at load time the unsuffixed map is also the fallback for the
            /// DS4 map when the DS4 map is null or empty.
            /// </summary>
            public Dictionary<string, ControllerPerDeviceSettings> ControllerDeviceSettingsX360 { get; set; } = new();
            public Dictionary<string, ControllerPerDeviceSettings> ControllerDeviceSettingsDS4 { get; set; } = new();
            public Dictionary<string, ControllerPerDeviceSettings> ControllerDeviceSettings { get; set; } = new();

            public bool InvertLeftStickVertical { get; set; } = false;
            public bool InvertLeftStickHorizontal { get; set; } = false;
            public bool InvertRightStickVertical { get; set; } = false;
            public bool InvertRightStickHorizontal { get; set; } = false;

            public bool KillMappedInputs { get; set; } = true;
            public bool EnableJapaneseImeConvertKeyReconversion { get; set; } = false;
            public bool ShowAllPressedStatesOnHud { get; set; } = true;
            public bool HideTurboStateOnHud { get; set; } = false;
            public bool BlockUnassignedInputsInLayers { get; set; } = true;
            public bool PassthroughUnassignedInNormal { get; set; } = true;
            public bool PassthroughUnassignedInHyper { get; set; } = false;
            public bool PassthroughUnassignedInUltra { get; set; } = false;
            public bool PassthroughUnassignedInUltimate { get; set; } = false;
            public bool LinkModeButtonsToChallengerHud { get; set; } = false;
            public bool LinkModeButtonTextToHudTextColors { get; set; } = false;
            public string HeaderLogoMode { get; set; } = "Image";
            public string HeaderLogoFontPreset { get; set; } = "Bahnschrift";
            public string HeaderLogoPalette { get; set; } = "PinkNeon";
            public int HeaderLogoSizePercent { get; set; } = 100;
            public bool HeaderLogoGlowEnabled { get; set; } = true;
            public bool HeaderLogoGradientEnabled { get; set; } = true;
            public string MainUiTheme { get; set; } = "Classic";
            public string MainUiWeb2Preset { get; set; } = "";
            public bool MainUiWeb2GradientEnabled { get; set; } = false;
            /// <summary>
            /// Colors are stored as ARGB integers and pass through NormalizeArgb with the matching
            /// default in both directions.
            /// </summary>
            public int MainUiWeb2GradientStartColor { get; set; } = MainUiThemeOptions.DefaultGradientStart;
            public int MainUiWeb2GradientEndColor { get; set; } = MainUiThemeOptions.DefaultGradientEnd;
            public int MainUiWeb2GradientAngle { get; set; } = 0;
            public int MainUiWeb2BackColor { get; set; } = MainUiThemeOptions.DefaultBack;
            public int MainUiWeb2PanelColor { get; set; } = MainUiThemeOptions.DefaultPanel;
            public int MainUiWeb2CardColor { get; set; } = MainUiThemeOptions.DefaultCard;
            public int MainUiWeb2TextColor { get; set; } = MainUiThemeOptions.DefaultText;
            public int MainUiWeb2SubTextColor { get; set; } = MainUiThemeOptions.DefaultSubText;
            public int MainUiWeb2BorderColor { get; set; } = MainUiThemeOptions.DefaultBorder;
            public int MainUiWeb2InputBackColor { get; set; } = MainUiThemeOptions.DefaultInputBack;
            public int MainUiWeb2InputTextColor { get; set; } = MainUiThemeOptions.DefaultInputText;
            public int MainUiWeb2ButtonBackColor { get; set; } = MainUiThemeOptions.DefaultButtonBack;
            public int MainUiWeb2ButtonTextColor { get; set; } = MainUiThemeOptions.DefaultButtonText;
            public int MainUiWeb2SaveBackColor { get; set; } = MainUiThemeOptions.DefaultSaveBack;
            public int MainUiWeb2SaveTextColor { get; set; } = MainUiThemeOptions.DefaultSaveText;
        }

        /// <summary>
        /// Lazily built working copy of the virtual slot list; it stays null until it is first
        /// requested or set.
        /// </summary>
        private static VirtualSlotsSettings? _virtualSlotsWorking;

        /// <summary>
        /// Pushes the settings' full-logging choice into the global DiagFlags. Analog diagnostics
        /// are cleared here whatever the settings say, and a null argument leaves the flags
        /// untouched.
        /// </summary>
        private static void ApplyRuntimeDiagFlags(MainSettings settings)
        {
            try
            {
                if (settings == null) return;
                DiagFlags.FullDebugLogging = settings.EnableFullDebugLogging;
                DiagFlags.AnalogDiagnostics = false;
            }
            catch { }
        }

        /// <summary>
        /// Writes one summary line of key fields when full logging is on, either in the given
        /// settings or already set globally. Callers run ApplyRuntimeDiagFlags first, so turning
        /// full logging off in a save also suppresses that save's own trace. Logging errors are
        /// swallowed so tracing cannot break a load or save.
        /// </summary>
        private static void TracePersistence(string op, MainSettings settings)
        {
            try
            {
                if (settings == null) return;
                // Keep labels ASCII-only for cross-codepage auditability.
                bool full = settings.EnableFullDebugLogging || DiagFlags.FullDebugLogging;
                if (!full) return;
                AppLogger.Info(
                    $"[SettingsTrace] {op} lang={settings.LanguageCode} tray={settings.MinimizeToTray} startInTray={settings.StartInTray} virtual={settings.EnableVirtualX360Output} type={settings.VirtualOutputType} xinput={settings.EnableXInput} hid={settings.EnableHid} jpReconvert={settings.EnableJapaneseImeConvertKeyReconversion} fullLog={settings.EnableFullDebugLogging}");
            }
            catch { }
        }

        /// <summary>
        /// Builds the on-disk copy, replacing null strings with empty ones and blank values with
        /// the built-in defaults. For volume, 0 becomes 100, 650 becomes 400 and 55 stays 55. The
        /// legacy HidHideTargetDevice is written with the same value as the DS4 target, so both
        /// fields on disk agree. Known controllers go through Clone, and null entries become new
        /// objects. The three per-device dictionaries are assigned as the same instances the
        /// settings hold.
        /// </summary>
        private static Persisted ToPersisted(MainSettings settings)
        {
            return new Persisted
            {
                LanguageCode = settings.LanguageCode ?? "",
                Translation = (settings.Translation ?? new TranslationSettings()).Clone(),
                DisableAccessibilityShortcuts = settings.DisableAccessibilityShortcuts,
                MinimizeToTray = settings.MinimizeToTray,
                StartInTray = settings.StartInTray,
                TrayRestoreShortcut = settings.TrayRestoreShortcut ?? "",
                RunAtStartup = settings.RunAtStartup,
                EnableXInput = settings.EnableXInput,
                EnableHid = settings.EnableHid,
                AudioPlaybackBackend = string.IsNullOrWhiteSpace(settings.AudioPlaybackBackend) ? "directsound" : settings.AudioPlaybackBackend,
                AudioOutputDeviceKey = string.IsNullOrWhiteSpace(settings.AudioOutputDeviceKey) ? "default" : settings.AudioOutputDeviceKey,
                AudioMasterVolumePercent = settings.AudioMasterVolumePercent <= 0 ? 100 : Math.Max(1, Math.Min(400, settings.AudioMasterVolumePercent)),
                EnableVirtualX360Output = settings.EnableVirtualX360Output,
                VirtualOutputType = string.IsNullOrWhiteSpace(settings.VirtualOutputType) ? "DS4" : settings.VirtualOutputType,
                EnableHidHide = settings.EnableHidHide,
                EnableAnalogDiagnostics = false,
                EnableFullDebugLogging = settings.EnableFullDebugLogging,
                HidHideTargetDeviceDS4 = string.IsNullOrWhiteSpace(settings.HidHideTargetDeviceDS4) ? (string.IsNullOrWhiteSpace(settings.HidHideTargetDevice) ? "AUTO" : settings.HidHideTargetDevice) : settings.HidHideTargetDeviceDS4,
                HidHideTargetDeviceX360 = string.IsNullOrWhiteSpace(settings.HidHideTargetDeviceX360) ? "AUTO" : settings.HidHideTargetDeviceX360,
                HidHideTargetDevice = string.IsNullOrWhiteSpace(settings.HidHideTargetDeviceDS4) ? (string.IsNullOrWhiteSpace(settings.HidHideTargetDevice) ? "AUTO" : settings.HidHideTargetDevice) : settings.HidHideTargetDeviceDS4,
                KnownControllers = (settings.KnownControllers ?? new List<KnownController>()).Select(k => k?.Clone() ?? new KnownController()).ToList(),
                BlacklistedDeviceInstancePaths = (settings.BlacklistedDeviceInstancePaths ?? new List<string>())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                ControllerDeviceSettingsX360 = settings.ControllerDeviceSettingsX360 ?? new Dictionary<string, ControllerPerDeviceSettings>(),
                ControllerDeviceSettingsDS4 = settings.ControllerDeviceSettingsDS4 ?? new Dictionary<string, ControllerPerDeviceSettings>(),
                ControllerDeviceSettings = settings.ControllerDeviceSettings ?? new Dictionary<string, ControllerPerDeviceSettings>(),
                InvertLeftStickVertical = settings.InvertLeftStickVertical,
                InvertLeftStickHorizontal = settings.InvertLeftStickHorizontal,
                InvertRightStickVertical = settings.InvertRightStickVertical,
                InvertRightStickHorizontal = settings.InvertRightStickHorizontal,
                KillMappedInputs = settings.KillMappedInputs,
                EnableJapaneseImeConvertKeyReconversion = settings.EnableJapaneseImeConvertKeyReconversion,
                ShowAllPressedStatesOnHud = settings.ShowAllPressedStatesOnHud,
                HideTurboStateOnHud = settings.HideTurboStateOnHud,
                BlockUnassignedInputsInLayers = settings.BlockUnassignedInputsInLayers,
                PassthroughUnassignedInNormal = settings.PassthroughUnassignedInNormal,
                PassthroughUnassignedInHyper = settings.PassthroughUnassignedInHyper,
                PassthroughUnassignedInUltra = settings.PassthroughUnassignedInUltra,
                PassthroughUnassignedInUltimate = settings.PassthroughUnassignedInUltimate,
                LinkModeButtonsToChallengerHud = settings.LinkModeButtonsToChallengerHud,
                LinkModeButtonTextToHudTextColors = settings.LinkModeButtonTextToHudTextColors,
                HeaderLogoMode = HeaderLogoOptions.NormalizeMode(settings.HeaderLogoMode),
                HeaderLogoFontPreset = HeaderLogoOptions.NormalizeFontPreset(settings.HeaderLogoFontPreset),
                HeaderLogoPalette = HeaderLogoOptions.NormalizePalette(settings.HeaderLogoPalette),
                HeaderLogoSizePercent = HeaderLogoOptions.NormalizeSizePercent(settings.HeaderLogoSizePercent),
                HeaderLogoGlowEnabled = settings.HeaderLogoGlowEnabled,
                HeaderLogoGradientEnabled = settings.HeaderLogoGradientEnabled,
                MainUiTheme = MainUiThemeOptions.NormalizeMode(settings.MainUiTheme),
                MainUiWeb2Preset = MainUiThemeOptions.NormalizePreset(settings.MainUiWeb2Preset),
                MainUiWeb2GradientEnabled = settings.MainUiWeb2GradientEnabled,
                MainUiWeb2GradientStartColor = MainUiThemeOptions.NormalizeArgb(settings.MainUiWeb2GradientStartColor, MainUiThemeOptions.DefaultGradientStart),
                MainUiWeb2GradientEndColor = MainUiThemeOptions.NormalizeArgb(settings.MainUiWeb2GradientEndColor, MainUiThemeOptions.DefaultGradientEnd),
                MainUiWeb2GradientAngle = MainUiThemeOptions.NormalizeGradientAngle(settings.MainUiWeb2GradientAngle),
                MainUiWeb2BackColor = MainUiThemeOptions.NormalizeArgb(settings.MainUiWeb2BackColor, MainUiThemeOptions.DefaultBack),
                MainUiWeb2PanelColor = MainUiThemeOptions.NormalizeArgb(settings.MainUiWeb2PanelColor, MainUiThemeOptions.DefaultPanel),
                MainUiWeb2CardColor = MainUiThemeOptions.NormalizeArgb(settings.MainUiWeb2CardColor, MainUiThemeOptions.DefaultCard),
                MainUiWeb2TextColor = MainUiThemeOptions.NormalizeArgb(settings.MainUiWeb2TextColor, MainUiThemeOptions.DefaultText),
                MainUiWeb2SubTextColor = MainUiThemeOptions.NormalizeArgb(settings.MainUiWeb2SubTextColor, MainUiThemeOptions.DefaultSubText),
                MainUiWeb2BorderColor = MainUiThemeOptions.NormalizeArgb(settings.MainUiWeb2BorderColor, MainUiThemeOptions.DefaultBorder),
                MainUiWeb2InputBackColor = MainUiThemeOptions.NormalizeArgb(settings.MainUiWeb2InputBackColor, MainUiThemeOptions.DefaultInputBack),
                MainUiWeb2InputTextColor = MainUiThemeOptions.NormalizeArgb(settings.MainUiWeb2InputTextColor, MainUiThemeOptions.DefaultInputText),
                MainUiWeb2ButtonBackColor = MainUiThemeOptions.NormalizeArgb(settings.MainUiWeb2ButtonBackColor, MainUiThemeOptions.DefaultButtonBack),
                MainUiWeb2ButtonTextColor = MainUiThemeOptions.NormalizeArgb(settings.MainUiWeb2ButtonTextColor, MainUiThemeOptions.DefaultButtonText),
                MainUiWeb2SaveBackColor = MainUiThemeOptions.NormalizeArgb(settings.MainUiWeb2SaveBackColor, MainUiThemeOptions.DefaultSaveBack),
                MainUiWeb2SaveTextColor = MainUiThemeOptions.NormalizeArgb(settings.MainUiWeb2SaveTextColor, MainUiThemeOptions.DefaultSaveText),
            };
        }

        /// <summary>
        /// At load time a blank stored preset resolves to "Custom" instead of being passed to
        /// NormalizePreset.
        /// </summary>
        private static string ResolveMainUiThemePreset(Persisted p)
        {
            if (string.IsNullOrWhiteSpace(p.MainUiWeb2Preset))
            {
                return "Custom";
            }

            return MainUiThemeOptions.NormalizePreset(p.MainUiWeb2Preset);
        }

        /// <summary>
        /// One virtual output slot as stored in the slots JSON file; OutputType defaults to "DS4",
        /// the same as VirtualOutputType in the main settings.
        /// </summary>
        internal sealed class VirtualSlot
        {
            public int SlotId { get; set; }
            public string DisplayName { get; set; } = "";
            public string DeviceVidPid { get; set; } = "";
            public string DeviceInstancePath { get; set; } = "";
            public string OutputType { get; set; } = "DS4";
            public bool IsEnabled { get; set; }
        }

        /// <summary>
        /// Root object of the slots file; a new instance with an empty Slots list is what the
        /// failure paths in this class fall back to.
        /// </summary>
        internal sealed class VirtualSlotsSettings
        {
            public List<VirtualSlot> Slots { get; set; } = new();
        }

        /// <summary>
        /// Rebuilds runtime settings from the file shape, repeating the blank and range fallbacks
        /// of ToPersisted so a partial or hand-edited file still yields usable values.
        /// EnableAnalogDiagnostics is on when either full logging or the stored analog flag is set;
        /// for example, fullLog=true with analog=false gives true.
        /// </summary>
        private static MainSettings FromPersisted(Persisted p)
        {
            // For HidHide targets, a blank DS4 field falls back to the legacy single field, and
            // then to "AUTO" if that is blank too. For example, DS4 "" with legacy "X" gives "X"
            // for both the DS4 and legacy properties, while the X360 target falls back only to
            // "AUTO".
            var outv = new MainSettings
            {
                LanguageCode = p.LanguageCode ?? "",
                Translation = (p.Translation ?? new TranslationSettings()).Clone(),
                DisableAccessibilityShortcuts = p.DisableAccessibilityShortcuts,
                MinimizeToTray = p.MinimizeToTray,
                StartInTray = p.StartInTray,
                TrayRestoreShortcut = p.TrayRestoreShortcut ?? "",
                RunAtStartup = p.RunAtStartup,
                EnableXInput = p.EnableXInput,
                EnableHid = p.EnableHid,
                AudioPlaybackBackend = string.IsNullOrWhiteSpace(p.AudioPlaybackBackend) ? "directsound" : p.AudioPlaybackBackend,
                AudioOutputDeviceKey = string.IsNullOrWhiteSpace(p.AudioOutputDeviceKey) ? "default" : p.AudioOutputDeviceKey,
                AudioMasterVolumePercent = p.AudioMasterVolumePercent <= 0 ? 100 : Math.Max(1, Math.Min(400, p.AudioMasterVolumePercent)),
                EnableVirtualX360Output = p.EnableVirtualX360Output,
                VirtualOutputType = string.IsNullOrWhiteSpace(p.VirtualOutputType) ? "DS4" : p.VirtualOutputType,
                EnableHidHide = p.EnableHidHide,
                EnableAnalogDiagnostics = p.EnableFullDebugLogging || p.EnableAnalogDiagnostics,
                HidHideTargetDeviceDS4 = string.IsNullOrWhiteSpace(p.HidHideTargetDeviceDS4) ? (string.IsNullOrWhiteSpace(p.HidHideTargetDevice) ? "AUTO" : p.HidHideTargetDevice) : p.HidHideTargetDeviceDS4,
                HidHideTargetDeviceX360 = string.IsNullOrWhiteSpace(p.HidHideTargetDeviceX360) ? "AUTO" : p.HidHideTargetDeviceX360,
                HidHideTargetDevice = string.IsNullOrWhiteSpace(p.HidHideTargetDeviceDS4) ? (string.IsNullOrWhiteSpace(p.HidHideTargetDevice) ? "AUTO" : p.HidHideTargetDevice) : p.HidHideTargetDeviceDS4
            };

            // A null list becomes empty, each null entry becomes a fresh KnownController, and the
            // rest go through Clone.
            outv.KnownControllers = (p.KnownControllers ?? new List<KnownController>()).Select(k => k?.Clone() ?? new KnownController()).ToList();

            // Blank entries are dropped and duplicates are removed ignoring case, keeping the
            // first spelling seen; for example, ["Abc", "ABC", " "] becomes ["Abc"].
            outv.BlacklistedDeviceInstancePaths = (p.BlacklistedDeviceInstancePaths ?? new List<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            outv.ControllerDeviceSettingsX360 = p.ControllerDeviceSettingsX360 ?? new Dictionary<string, ControllerPerDeviceSettings>();
            // Falls back to the unsuffixed map only when the DS4 map is null or empty. The
            // unsuffixed map is still loaded on its own line below, so afterwards both properties
            // can refer to the same dictionary instance.
            outv.ControllerDeviceSettingsDS4 = (p.ControllerDeviceSettingsDS4 != null && p.ControllerDeviceSettingsDS4.Count > 0)
                ? p.ControllerDeviceSettingsDS4
                : (p.ControllerDeviceSettings ?? new Dictionary<string, ControllerPerDeviceSettings>());
            outv.ControllerDeviceSettings = p.ControllerDeviceSettings ?? new Dictionary<string, ControllerPerDeviceSettings>();

            outv.InvertLeftStickVertical = p.InvertLeftStickVertical;
            outv.InvertLeftStickHorizontal = p.InvertLeftStickHorizontal;
            outv.InvertRightStickVertical = p.InvertRightStickVertical;
            outv.InvertRightStickHorizontal = p.InvertRightStickHorizontal;

            outv.KillMappedInputs = p.KillMappedInputs;
            outv.EnableJapaneseImeConvertKeyReconversion = p.EnableJapaneseImeConvertKeyReconversion;
            outv.ShowAllPressedStatesOnHud = p.ShowAllPressedStatesOnHud;
            outv.HideTurboStateOnHud = p.HideTurboStateOnHud;
            outv.BlockUnassignedInputsInLayers = p.BlockUnassignedInputsInLayers;
            outv.PassthroughUnassignedInNormal = p.PassthroughUnassignedInNormal;
            outv.PassthroughUnassignedInHyper = p.PassthroughUnassignedInHyper;
            outv.PassthroughUnassignedInUltra = p.PassthroughUnassignedInUltra;
            outv.PassthroughUnassignedInUltimate = p.PassthroughUnassignedInUltimate;
            outv.LinkModeButtonsToChallengerHud = p.LinkModeButtonsToChallengerHud;
            outv.LinkModeButtonTextToHudTextColors = p.LinkModeButtonTextToHudTextColors;
            outv.HeaderLogoMode = HeaderLogoOptions.NormalizeMode(p.HeaderLogoMode);
            outv.HeaderLogoFontPreset = HeaderLogoOptions.NormalizeFontPreset(p.HeaderLogoFontPreset);
            outv.HeaderLogoPalette = HeaderLogoOptions.NormalizePalette(p.HeaderLogoPalette);
            outv.HeaderLogoSizePercent = HeaderLogoOptions.NormalizeSizePercent(p.HeaderLogoSizePercent);
            outv.HeaderLogoGlowEnabled = p.HeaderLogoGlowEnabled;
            outv.HeaderLogoGradientEnabled = p.HeaderLogoGradientEnabled;
            outv.MainUiTheme = MainUiThemeOptions.NormalizeMode(p.MainUiTheme);
            // Goes through ResolveMainUiThemePreset rather than NormalizePreset directly, so a
            // blank stored preset loads as "Custom".
            outv.MainUiWeb2Preset = ResolveMainUiThemePreset(p);
            outv.MainUiWeb2GradientEnabled = p.MainUiWeb2GradientEnabled;
            outv.MainUiWeb2GradientStartColor = MainUiThemeOptions.NormalizeArgb(p.MainUiWeb2GradientStartColor, MainUiThemeOptions.DefaultGradientStart);
            outv.MainUiWeb2GradientEndColor = MainUiThemeOptions.NormalizeArgb(p.MainUiWeb2GradientEndColor, MainUiThemeOptions.DefaultGradientEnd);
            outv.MainUiWeb2GradientAngle = MainUiThemeOptions.NormalizeGradientAngle(p.MainUiWeb2GradientAngle);
            outv.MainUiWeb2BackColor = MainUiThemeOptions.NormalizeArgb(p.MainUiWeb2BackColor, MainUiThemeOptions.DefaultBack);
            outv.MainUiWeb2PanelColor = MainUiThemeOptions.NormalizeArgb(p.MainUiWeb2PanelColor, MainUiThemeOptions.DefaultPanel);
            outv.MainUiWeb2CardColor = MainUiThemeOptions.NormalizeArgb(p.MainUiWeb2CardColor, MainUiThemeOptions.DefaultCard);
            outv.MainUiWeb2TextColor = MainUiThemeOptions.NormalizeArgb(p.MainUiWeb2TextColor, MainUiThemeOptions.DefaultText);
            outv.MainUiWeb2SubTextColor = MainUiThemeOptions.NormalizeArgb(p.MainUiWeb2SubTextColor, MainUiThemeOptions.DefaultSubText);
            outv.MainUiWeb2BorderColor = MainUiThemeOptions.NormalizeArgb(p.MainUiWeb2BorderColor, MainUiThemeOptions.DefaultBorder);
            outv.MainUiWeb2InputBackColor = MainUiThemeOptions.NormalizeArgb(p.MainUiWeb2InputBackColor, MainUiThemeOptions.DefaultInputBack);
            outv.MainUiWeb2InputTextColor = MainUiThemeOptions.NormalizeArgb(p.MainUiWeb2InputTextColor, MainUiThemeOptions.DefaultInputText);
            outv.MainUiWeb2ButtonBackColor = MainUiThemeOptions.NormalizeArgb(p.MainUiWeb2ButtonBackColor, MainUiThemeOptions.DefaultButtonBack);
            outv.MainUiWeb2ButtonTextColor = MainUiThemeOptions.NormalizeArgb(p.MainUiWeb2ButtonTextColor, MainUiThemeOptions.DefaultButtonText);
            outv.MainUiWeb2SaveBackColor = MainUiThemeOptions.NormalizeArgb(p.MainUiWeb2SaveBackColor, MainUiThemeOptions.DefaultSaveBack);
            outv.MainUiWeb2SaveTextColor = MainUiThemeOptions.NormalizeArgb(p.MainUiWeb2SaveTextColor, MainUiThemeOptions.DefaultSaveText);
            return outv;
        }

        /// <summary>
        /// Reads and deserializes path. If the file is missing, fails to parse or yields null (a
        /// file holding just null), it tries path + ".bak" and logs a warning when that succeeds.
        /// Exceptions from both attempts are swallowed. On total failure, value is default and the
        /// result is false. Apart from the log line, the caller cannot tell whether the data came
        /// from the backup.
        /// </summary>
        private static bool TryDeserializeFile<T>(string path, out T? value)
        {
            value = default;

            try
            {
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    value = JsonSerializer.Deserialize<T>(json, JsonOptions);
                    if (value != null) return true;
                }
            }
            catch
            {
            }

            try
            {
                // The backup name is the primary path with ".bak" appended, e.g. settings.json
                // becomes settings.json.bak.
                var bakPath = path + ".bak";
                if (File.Exists(bakPath))
                {
                    var bakJson = File.ReadAllText(bakPath);
                    value = JsonSerializer.Deserialize<T>(bakJson, JsonOptions);
                    if (value != null)
                    {
                        try { AppLogger.Warn("[Persistence] recovered backup: " + Path.GetFileName(path)); } catch { }
                        return true;
                    }
                }
            }
            catch
            {
            }

            // Ensures value is default on the false path, whichever attempt ran last.
            value = default;
            return false;
        }

        /// <summary>
        /// Returns fresh defaults when neither the settings file nor its backup parses; otherwise
        /// it converts, applies the global diagnostic flags and traces. The autosave file is not
        /// read here; TryLoadAutoSave reads it separately.
        /// </summary>
        public static MainSettings Load()
        {
            try
            {
                if (!TryDeserializeFile<Persisted>(AppPaths.MainSettingsPath, out var p) || p == null) return new MainSettings();
                var s = FromPersisted(p);
                ApplyRuntimeDiagFlags(s);
                TracePersistence("Load", s);
                return s;
            }
            catch
            {
            }

            return new MainSettings();
        }

        /// <summary>
        /// Creates the folder, syncs the global diagnostic flags to the settings being saved, then
        /// writes the normalized JSON through SafeFilePersistence to the main path with true as the
        /// last argument. Only the written copy is normalized, not the caller's object. Any
        /// failure, including a null argument that ToPersisted dereferences, is swallowed, so the
        /// caller cannot tell whether the write happened.
        /// </summary>
        public static void Save(MainSettings settings)
        {
            try
            {
                var path = AppPaths.MainSettingsPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);

                ApplyRuntimeDiagFlags(settings);

                var p = ToPersisted(settings);
                var json = JsonSerializer.Serialize(p, JsonOptions);
                SafeFilePersistence.WriteAllTextAtomic(path, json, true);
                TracePersistence("Save", settings);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Works like Save but targets the autosave path and passes false as the last
        /// SafeFilePersistence argument; the main settings file is left untouched.
        /// </summary>
        public static void SaveAutoSave(MainSettings settings)
        {
            try
            {
                var path = AppPaths.MainSettingsAutoSavePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);

                ApplyRuntimeDiagFlags(settings);

                var p = ToPersisted(settings);
                var json = JsonSerializer.Serialize(p, JsonOptions);
                SafeFilePersistence.WriteAllTextAtomic(path, json, false);
                TracePersistence("SaveAuto", settings);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the autosave directly, without the .bak fallback that Load uses. Returns true only
        /// when the file exists and holds a non-null object; on a missing file, bad JSON or any
        /// exception, auto is null and the result is false.
        /// </summary>
        public static bool TryLoadAutoSave(out MainSettings? auto)
        {
            auto = null;
            try
            {
                var path = AppPaths.MainSettingsAutoSavePath;
                if (!File.Exists(path)) return false;

                var json = File.ReadAllText(path);
                var p = JsonSerializer.Deserialize<Persisted>(json, JsonOptions);
                auto = p == null ? null : FromPersisted(p);
                if (auto != null)
                {
                    ApplyRuntimeDiagFlags(auto);
                    TracePersistence("LoadAuto", auto);
                }
                return auto != null;
            }
            catch
            {
                auto = null;
                return false;
            }
        }

        /// <summary>
        /// Only checks that the file exists, so a present but unparsable autosave returns true here
        /// while TryLoadAutoSave returns false for it.
        /// </summary>
        public static bool AutoSaveExists()
        {
            try { return File.Exists(AppPaths.MainSettingsAutoSavePath); } catch { return false; }
        }

        /// <summary>
        /// Deletes the autosave if it is present; errors such as a locked file are ignored, so the
        /// file may survive the call.
        /// </summary>
        public static void ClearAutoSave()
        {
            try
            {
                var path = AppPaths.MainSettingsAutoSavePath;
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// Returns the shared working copy, building it once under the lock. It is first loaded
        /// from the committed slots file (or its backup), then replaced wholesale by the slots
        /// autosave when that file parses to a non-null object; a corrupt autosave is ignored and
        /// the committed data stays. The cached instance itself is returned, so a caller that
        /// changes it changes the working copy for everyone.
        /// </summary>
        public static VirtualSlotsSettings GetVirtualSlotsWorking()
        {
            lock (_virtualSlotsGate)
            {
                // Both conditions are checked, so a null cache is rebuilt even after the loaded
                // flag is set.
                if (!_virtualSlotsWorkingLoaded || _virtualSlotsWorking == null)
                {
                    _virtualSlotsWorking = LoadVirtualSlots() ?? new VirtualSlotsSettings();
                    _virtualSlotsWorkingLoaded = true;
                    try
                    {
                        // Unlike LoadVirtualSlots, the autosave is read without a .bak fallback.
                        var ovAutoPath = AppPaths.VirtualSlotsSettingsAutoSavePath;
                        if (File.Exists(ovAutoPath))
                        {
                            var ovJson = File.ReadAllText(ovAutoPath);
                            var ovAuto = JsonSerializer.Deserialize<VirtualSlotsSettings>(ovJson, JsonOptions);
                            if (ovAuto != null)
                            {
                                _virtualSlotsWorking = ovAuto;
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                return _virtualSlotsWorking ?? new VirtualSlotsSettings();
            }
        }

        /// <summary>
        /// Replaces the working copy with the given object, an empty list for null, and marks it
        /// loaded so a later GetVirtualSlotsWorking will not re-read disk and overwrite it.
        /// </summary>
        public static void SetVirtualSlotsWorking(VirtualSlotsSettings? settings)
        {
            lock (_virtualSlotsGate)
            {
                _virtualSlotsWorking = settings ?? new VirtualSlotsSettings();
                _virtualSlotsWorkingLoaded = true;
            }
        }

        /// <summary>
        /// Writes the working copy to the committed slots file, then deletes the slots autosave.
        /// The order matters: if the write throws, the delete is skipped and the autosave still
        /// holds the pending edits for the next first load.
        /// </summary>
        public static void CommitVirtualSlotsWorkingToDisk()
        {
            try
            {
                WriteVirtualSlots(GetVirtualSlotsWorking());
                ClearVirtualSlotsAutoSave();
            }
            catch
            {
            }
        }

        public static void ClearVirtualSlotsAutoSave()
        {
            try
            {
                var path = AppPaths.VirtualSlotsSettingsAutoSavePath;
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Guards _virtualSlotsWorking and _virtualSlotsWorkingLoaded only; the disk writes in this
        /// class run outside it.
        /// </summary>
        private static readonly object _virtualSlotsGate = new();
        /// <summary>
        /// Nothing in this class sets it back to false, so once the working copy is built or set,
        /// it is not re-read from disk while the process runs.
        /// </summary>
        private static bool _virtualSlotsWorkingLoaded = false;

        /// <summary>
        /// Reads the committed slots file with the .bak fallback and returns an empty list when
        /// both fail; it never touches the working copy.
        /// </summary>
        public static VirtualSlotsSettings LoadVirtualSlots()
        {
            try
            {
                if (!TryDeserializeFile<VirtualSlotsSettings>(AppPaths.VirtualSlotsSettingsPath, out var s) || s == null) return new VirtualSlotsSettings();
                return s;
            }
            catch
            {
                return new VirtualSlotsSettings();
            }
        }

        /// <summary>
        /// Writes straight to the committed file and swallows failures; it neither updates the
        /// working copy nor removes the slots autosave.
        /// </summary>
        public static void SaveVirtualSlots(VirtualSlotsSettings settings)
        {
            try
            {
                WriteVirtualSlots(settings);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unlike SaveVirtualSlots, this lets exceptions escape, which is what lets
        /// CommitVirtualSlotsWorkingToDisk skip deleting the autosave when the write fails.
        /// </summary>
        private static void WriteVirtualSlots(VirtualSlotsSettings settings)
        {
            settings ??= new VirtualSlotsSettings();

            var path = AppPaths.VirtualSlotsSettingsPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var json = JsonSerializer.Serialize(settings, JsonOptions);
            SafeFilePersistence.WriteAllTextAtomic(path, json, true);
        }

        /// <summary>
        /// Serializes the current working copy with the shared options; equal output from
        /// GetVirtualSlotsCommittedSignature means both serialize identically. Returns an empty
        /// string if serialization throws.
        /// </summary>
        public static string GetVirtualSlotsWorkingSignature()
        {
            try
            {
                return JsonSerializer.Serialize(GetVirtualSlotsWorking(), JsonOptions);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Re-reads the committed file on every call instead of caching it; a missing or unreadable
        /// file serializes as an empty slot list, not as an empty string.
        /// </summary>
        public static string GetVirtualSlotsCommittedSignature()
        {
            try
            {
                return JsonSerializer.Serialize(LoadVirtualSlots(), JsonOptions);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Writes the given slots to the autosave path without updating the working copy or the
        /// committed file; a null argument writes an empty list.
        /// </summary>
        public static void SaveVirtualSlotsAutoSave(VirtualSlotsSettings settings)
        {
            try
            {
                settings ??= new VirtualSlotsSettings();

                var path = AppPaths.VirtualSlotsSettingsAutoSavePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var json = JsonSerializer.Serialize(settings, JsonOptions);
                SafeFilePersistence.WriteAllTextAtomic(path, json, false);
            }
            catch
            {
            }
        }

    }
}
