/*
 * Holds the persisted main-window settings with their defaults: UI theme and colors, tray and
 * audio options, input and layer switches, known controllers, and virtual controller output
 * settings. The methods route HidHide targets and per-device controller maps to separate slots for
 * the X360 and DS4 output modes. A trimmed, case-insensitive "X360" selects the X360 slot, and any
 * other value, including null or unknown text, selects DS4. ControllerDeviceSettings is a separate
 * map that these methods never read or write.
 */
using System;
using System.Collections.Generic;

namespace BrivaNix.AppSettings
{
    /// <summary>
    /// Sub-class: KnownController
    /// Represents a known controller identified by container id.
    /// </summary>
    internal sealed class KnownController
    {
        public string ContainerId { get; set; } = "";
        public string Name { get; set; } = "";
        public string DeviceInstancePath { get; set; } = "";
        public string VidPid { get; set; } = "";
        public string BusReportedName { get; set; } = "";

        /// <summary>
        /// Returns a new instance with each null string turned into "", so a copy never carries
        /// null fields.
        /// </summary>
        public KnownController Clone() => new()
        {
            ContainerId = ContainerId ?? "",
            Name = Name ?? "",
            DeviceInstancePath = DeviceInstancePath ?? "",
            VidPid = VidPid ?? "",
            BusReportedName = BusReportedName ?? ""
        };
    }

    /// <summary>
    /// Sub-class: MainSettings
    /// Persisted main-form settings for startup and input behavior.
    /// </summary>
    internal class MainSettings
    {
        /// <summary>
        /// Empty by default.
        /// </summary>
        public string LanguageCode { get; set; } = "";
        public TranslationSettings Translation { get; set; } = new TranslationSettings();
        public string HeaderLogoMode { get; set; } = "Image";
        public string HeaderLogoFontPreset { get; set; } = "Bahnschrift";
        public string HeaderLogoPalette { get; set; } = "PinkNeon";
        public int HeaderLogoSizePercent { get; set; } = 100;
        public bool HeaderLogoGlowEnabled { get; set; } = true;
        public bool HeaderLogoGradientEnabled { get; set; } = true;
        /// <summary>
        /// Gradient angle starts at 0.
        /// </summary>
        public int MainUiWeb2GradientAngle { get; set; } = 0;
        public string MainUiTheme { get; set; } = "Classic";
        public string MainUiWeb2Preset { get; set; } = "DarkCyber";
        public bool MainUiWeb2GradientEnabled { get; set; } = true;
        /// <summary>
        /// Colors are stored as int values whose defaults come from MainUiThemeOptions.
        /// </summary>
        public int MainUiWeb2GradientStartColor { get; set; } = MainUiThemeOptions.DefaultGradientStart;
        public int MainUiWeb2GradientEndColor { get; set; } = MainUiThemeOptions.DefaultGradientEnd;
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
        public bool DisableAccessibilityShortcuts { get; set; } = true;
        public bool StartInTray { get; set; } = false;
        public bool RunAtStartup { get; set; } = false;
        public bool MinimizeToTray { get; set; } = true;
        public string TrayRestoreShortcut { get; set; } = "";
        public string AudioPlaybackBackend { get; set; } = "directsound";
        public string AudioOutputDeviceKey { get; set; } = "default";
        /// <summary>
        /// Volume is a percentage, starting at 100.
        /// </summary>
        public int AudioMasterVolumePercent { get; set; } = 100;
        public bool EnableVirtualX360Output { get; set; } = false;
        public bool EnableHidHide { get; set; } = false;
        public bool EnableXInput { get; set; } = true;
        public bool EnableHid { get; set; } = true;

        /// <summary>
        /// Shares its value with EnableFullDebugLogging, so setting either property changes both.
        /// </summary>
        public bool EnableAnalogDiagnostics { get; set; }

        /// <summary>Alias of EnableAnalogDiagnostics.</summary>
        public bool EnableFullDebugLogging
        {
            get => EnableAnalogDiagnostics;
            set => EnableAnalogDiagnostics = value;
        }

        /// <summary>
        /// Starts empty; KnownController.Clone can copy entries without null strings.
        /// </summary>
        public List<KnownController> KnownControllers { get; set; } = new();

        /// <summary>"DS4" or "X360".</summary>
        public string VirtualOutputType { get; set; } = "DS4";

        /// <summary>"AUTO" by default; otherwise a specific device instance/path selected from the main UI.</summary>
        public string HidHideTargetDevice { get; set; } = "AUTO";

        /// <summary>Target hidden controller path used when output mode is DS4.</summary>
        public string HidHideTargetDeviceDS4 { get; set; } = "AUTO";

        /// <summary>Target hidden controller path used when output mode is X360.</summary>
        public string HidHideTargetDeviceX360 { get; set; } = "AUTO";

        /// <summary>Per-device controller settings for each output mode.</summary>
        public Dictionary<string, ControllerPerDeviceSettings> ControllerDeviceSettingsX360 { get; set; } = new();
        /// <summary>
        /// Both per-mode maps start with the default comparer, so their keys are case-sensitive
        /// until replaced through SetControllerDeviceSettingsForCurrentOutput.
        /// </summary>
        public Dictionary<string, ControllerPerDeviceSettings> ControllerDeviceSettingsDS4 { get; set; } = new();

        /// <summary>Legacy mirrored storage; retained so older code/settings can still read the currently visible output mode map.</summary>
        public Dictionary<string, ControllerPerDeviceSettings> ControllerDeviceSettings { get; set; } = new();

        /// <summary>
        /// A null outputType falls back to VirtualOutputType, then to "DS4". Example: " x360 "
        /// trims to a case-insensitive match and returns HidHideTargetDeviceX360, or "AUTO" if that
        /// is blank; "DS4" or any other text reads the DS4 slot instead.
        /// </summary>
        public string GetHidHideTargetDeviceForOutputType(string? outputType)
        {
            string normalized = (outputType ?? VirtualOutputType ?? "DS4").Trim();
            if (normalized.Equals("X360", StringComparison.OrdinalIgnoreCase))
                return !string.IsNullOrWhiteSpace(HidHideTargetDeviceX360) ? HidHideTargetDeviceX360 : "AUTO";
            return !string.IsNullOrWhiteSpace(HidHideTargetDeviceDS4) ? HidHideTargetDeviceDS4 : "AUTO";
        }

        /// <summary>
        /// A blank value is stored as "AUTO", and other values are trimmed, e.g. "  abc " is stored
        /// as "abc". The same type normalization as the getter decides the slot.
        /// </summary>
        public void SetHidHideTargetDeviceForOutputType(string? outputType, string? value)
        {
            string normalizedValue = string.IsNullOrWhiteSpace(value) ? "AUTO" : value.Trim();
            string normalizedType = (outputType ?? VirtualOutputType ?? "DS4").Trim();
            if (normalizedType.Equals("X360", StringComparison.OrdinalIgnoreCase))
                HidHideTargetDeviceX360 = normalizedValue;
            else
                HidHideTargetDeviceDS4 = normalizedValue;
        }

        /// <summary>Convenience: returns the target for the currently visible output mode.</summary>
        public string GetHidHideTargetDeviceForCurrentOutput()
            => GetHidHideTargetDeviceForOutputType(VirtualOutputType);

        /// <summary>
        /// Writes to the slot chosen by the current VirtualOutputType.
        /// </summary>
        public void SetHidHideTargetDeviceForCurrentOutput(string? value)
            => SetHidHideTargetDeviceForOutputType(VirtualOutputType, value);

        /// <summary>
        /// If the chosen map is null, a new empty case-insensitive dictionary is returned without
        /// being stored, so entries added to it are lost unless it is passed to
        /// SetControllerDeviceSettingsForCurrentOutput.
        /// </summary>
        public Dictionary<string, ControllerPerDeviceSettings> GetControllerDeviceSettingsForCurrentOutput()
            => ((VirtualOutputType ?? "DS4").Trim().Equals("X360", StringComparison.OrdinalIgnoreCase))
                ? (ControllerDeviceSettingsX360 ?? new(StringComparer.OrdinalIgnoreCase))
                : (ControllerDeviceSettingsDS4 ?? new(StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// A null argument is replaced by an empty case-insensitive dictionary, so the chosen slot
        /// is never left null.
        /// </summary>
        public void SetControllerDeviceSettingsForCurrentOutput(Dictionary<string, ControllerPerDeviceSettings>? dict)
        {
            dict ??= new(StringComparer.OrdinalIgnoreCase);
            if ((VirtualOutputType ?? "DS4").Trim().Equals("X360", StringComparison.OrdinalIgnoreCase))
                ControllerDeviceSettingsX360 = dict;
            else
                ControllerDeviceSettingsDS4 = dict;
            // ControllerDeviceSettings is a legacy mirror and intentionally not synchronized here.
            // Manual main-menu writes are exclusively per output mode; only test/loader/legacy helpers may populate ControllerDeviceSettings.
        }

        /// <summary>
        /// Four separate axis inversion flags, all off by default.
        /// </summary>
        public bool InvertLeftStickVertical { get; set; }
        public bool InvertLeftStickHorizontal { get; set; }
        public bool InvertRightStickVertical { get; set; }
        public bool InvertRightStickHorizontal { get; set; }

        /// <summary>
        /// KillMappedInputs defaults to on.
        /// </summary>
        public bool KillMappedInputs { get; set; } = true;
        public bool EnableJapaneseImeConvertKeyReconversion { get; set; } = false;

        public bool ShowAllPressedStatesOnHud { get; set; } = true;


        public bool HideTurboStateOnHud { get; set; } = false;

        public bool BlockUnassignedInputsInLayers { get; set; } = true;

        /// <summary>
        /// Only the Normal layer passes unassigned inputs through by default; Hyper, Ultra and
        /// Ultimate do not.
        /// </summary>
        public bool PassthroughUnassignedInNormal { get; set; } = true;
        public bool PassthroughUnassignedInHyper { get; set; } = false;
        public bool PassthroughUnassignedInUltra { get; set; } = false;
        public bool PassthroughUnassignedInUltimate { get; set; } = false;

        /// <summary>
        /// Both linking options default to off.
        /// </summary>
        public bool LinkModeButtonsToChallengerHud { get; set; } = false;
        public bool LinkModeButtonTextToHudTextColors { get; set; } = false;

        /// <summary>
        /// Device instance paths the user has chosen never to claim for rebinding.
        /// </summary>
        public List<string> BlacklistedDeviceInstancePaths { get; set; } = new();

        /// <summary>
        /// Empty by default.
        /// </summary>
        public Dictionary<string, string> PadButtonNames { get; set; } = new();

        /// <summary>
        /// A separate list; nothing here keeps it in step with the keys of PadButtonNames.
        /// </summary>
        public List<string> PadButtonNameOrder { get; set; } = new();
    }
}
