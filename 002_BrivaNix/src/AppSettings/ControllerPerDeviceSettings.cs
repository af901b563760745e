/*
 * Holds one controller's button, stick, trigger, touchpad and camera-mode options as settable
 * properties, with IsDefault and Clone as the only logic. The property initializers and IsDefault
 * encode the same default values, so a freshly constructed instance reports IsDefault as true. A
 * new property needs a matching initializer, an IsDefault clause and a Clone line, or it will be
 * left out of both the default check and the copy.
 */
using System.Text.Json.Serialization;

namespace BrivaNix.AppSettings
{
    internal sealed class ControllerPerDeviceSettings
    {
        public bool KillAllButtons { get; set; }
        /// <summary>
        /// Unlike the other flags this starts true, and IsDefault requires it to stay true.
        /// </summary>
        public bool PassthroughButtons { get; set; } = true;
        public bool DisableTriggerPressure { get; set; }

        /// <summary>
        /// Integer remap targets for passthrough buttons. IsDefault treats 0 as the default for
        /// each one, and this class places no limit on their range.
        /// </summary>
        public int PassthroughMapA { get; set; }
        public int PassthroughMapB { get; set; }
        public int PassthroughMapX { get; set; }
        public int PassthroughMapY { get; set; }
        public int PassthroughMapLB { get; set; }
        public int PassthroughMapRB { get; set; }
        public int PassthroughMapBack { get; set; }
        public int PassthroughMapStart { get; set; }
        public int PassthroughMapLS { get; set; }
        public int PassthroughMapRS { get; set; }
        public int PassthroughMapLT { get; set; }
        public int PassthroughMapRT { get; set; }
        public int PassthroughMapGuide { get; set; }
        public int PassthroughMapTouchpad { get; set; }
        public int PassthroughMapMic { get; set; }
        public bool OptionAttachmentEnabled { get; set; }

        // v26: Dual Sense-style Touchpad Mouse emulation profile settings.
        public bool DisableTouchpadMouse { get; set; }
        /// <summary>
        /// Shortcut strings start empty. IsDefault accepts null, empty or whitespace-only values as
        /// unset, so a deserialized null or "  " still counts as default.
        /// </summary>
        public string DisableTouchpadMouseShortcut { get; set; } = string.Empty;
        public bool TouchpadLockVerticalEnabled { get; set; }
        public string TouchpadLockVerticalShortcut { get; set; } = string.Empty;
        public bool TouchpadLockHorizontalEnabled { get; set; }
        public string TouchpadLockHorizontalShortcut { get; set; } = string.Empty;
        /// <summary>
        /// The selected slot defaults to 2 and the three speeds to 0.5, 1.0 and 1.5. IsDefault
        /// compares the speeds with a 0.0001 tolerance rather than exact equality.
        /// </summary>
        public int TouchpadSpeedSelectedSlot { get; set; } = 2;
        public double TouchpadSpeed1 { get; set; } = 0.5;
        public string TouchpadSpeed1Shortcut { get; set; } = string.Empty;
        public double TouchpadSpeed2 { get; set; } = 1.0;
        public string TouchpadSpeed2Shortcut { get; set; } = string.Empty;
        public double TouchpadSpeed3 { get; set; } = 1.5;
        public string TouchpadSpeed3Shortcut { get; set; } = string.Empty;

        // v546: generic future-button passthrough slots. Blank/None disables passthrough until a target is assigned.
        public int PassthroughMapBtn16 { get; set; } = 0;
        /// <summary>
        /// The four extra map slots are also compared against 0 in IsDefault and copied in Clone.
        /// </summary>
        public int PassthroughMapBtn17 { get; set; } = 0;
        public int PassthroughMapBtn18 { get; set; } = 0;
        public int PassthroughMapBtn19 { get; set; } = 0;

        /// <summary>
        /// Normal-mode inversion and swap flags. The Camera* inversion flags below are separate
        /// values, and IsDefault requires all of them false.
        /// </summary>
        public bool InvertLeftStickVertical { get; set; }
        public bool InvertLeftStickHorizontal { get; set; }
        public bool InvertRightStickVertical { get; set; }
        public bool InvertRightStickHorizontal { get; set; }
        public bool SwapAnalogSticks { get; set; }

        // v24: per-controller camera / non-camera mode shortcut profile values.
        public bool CameraModeDefaultOn { get; set; }
        public string CameraModeShortcut { get; set; } = string.Empty;
        /// <summary>
        /// Toasts default to on, so a default profile has camera mode off, no shortcut and toasts
        /// shown.
        /// </summary>
        public bool CameraModeShowToast { get; set; } = true;

        public bool CameraInvertLeftStickVertical { get; set; }
        public bool CameraInvertLeftStickHorizontal { get; set; }
        public bool CameraInvertRightStickVertical { get; set; }
        public bool CameraInvertRightStickHorizontal { get; set; }

        /// <summary>
        /// Deadzones are plain integers defaulting to 0. No clamping or unit is applied here.
        /// </summary>
        public int DeadzoneLeftStick { get; set; }
        public int DeadzoneRightStick { get; set; }
        public int DeadzoneLT { get; set; }
        public int DeadzoneRT { get; set; }

        public bool IsDefault()
        {
            // True only when every property equals its initializer value. That means each flag at
            // its default, map and deadzone ints at 0, shortcuts blank, slot 2, and each speed
            // within 0.0001 of its default. For example, TouchpadSpeed2 = 1.00005 still counts as
            // default but 1.001 does not. A single inverted camera axis returns false.
            return !KillAllButtons
                && PassthroughButtons
                && !DisableTriggerPressure
                && !InvertLeftStickVertical
                && !InvertLeftStickHorizontal
                && !InvertRightStickVertical
                && !InvertRightStickHorizontal
                && !SwapAnalogSticks
                && !CameraModeDefaultOn
                && string.IsNullOrWhiteSpace(CameraModeShortcut)
                && CameraModeShowToast
                && !CameraInvertLeftStickVertical
                && !CameraInvertLeftStickHorizontal
                && !CameraInvertRightStickVertical
                && !CameraInvertRightStickHorizontal
                && DeadzoneLeftStick == 0
                && DeadzoneRightStick == 0
                && DeadzoneLT == 0
                && DeadzoneRT == 0
                && PassthroughMapA == 0
                && PassthroughMapB == 0
                && PassthroughMapX == 0
                && PassthroughMapY == 0
                && PassthroughMapLB == 0
                && PassthroughMapRB == 0
                && PassthroughMapBack == 0
                && PassthroughMapStart == 0
                && PassthroughMapLS == 0
                && PassthroughMapRS == 0
                && PassthroughMapLT == 0
                && PassthroughMapRT == 0
                && PassthroughMapGuide == 0
                && PassthroughMapTouchpad == 0
                && PassthroughMapMic == 0
                && !OptionAttachmentEnabled
                && !DisableTouchpadMouse
                && string.IsNullOrWhiteSpace(DisableTouchpadMouseShortcut)
                && !TouchpadLockVerticalEnabled
                && string.IsNullOrWhiteSpace(TouchpadLockVerticalShortcut)
                && !TouchpadLockHorizontalEnabled
                && string.IsNullOrWhiteSpace(TouchpadLockHorizontalShortcut)
                && TouchpadSpeedSelectedSlot == 2
                && System.Math.Abs(TouchpadSpeed1 - 0.5) < 0.0001
                && string.IsNullOrWhiteSpace(TouchpadSpeed1Shortcut)
                && System.Math.Abs(TouchpadSpeed2 - 1.0) < 0.0001
                && string.IsNullOrWhiteSpace(TouchpadSpeed2Shortcut)
                && System.Math.Abs(TouchpadSpeed3 - 1.5) < 0.0001
                && string.IsNullOrWhiteSpace(TouchpadSpeed3Shortcut)
                && PassthroughMapBtn16 == 0
                && PassthroughMapBtn17 == 0
                && PassthroughMapBtn18 == 0
                && PassthroughMapBtn19 == 0;
        }

        /// <summary>
        /// Copies each property into a new instance. Strings are shared references, which is
        /// harmless since strings are immutable. The copy can be edited without touching the
        /// source, and both give the same IsDefault answer right after cloning.
        /// </summary>
        public ControllerPerDeviceSettings Clone() => new()
        {
            KillAllButtons = KillAllButtons,
            PassthroughButtons = PassthroughButtons,
            DisableTriggerPressure = DisableTriggerPressure,
            InvertLeftStickVertical = InvertLeftStickVertical,
            InvertLeftStickHorizontal = InvertLeftStickHorizontal,
            InvertRightStickVertical = InvertRightStickVertical,
            InvertRightStickHorizontal = InvertRightStickHorizontal,
            SwapAnalogSticks = SwapAnalogSticks,
            CameraModeDefaultOn = CameraModeDefaultOn,
            CameraModeShortcut = CameraModeShortcut,
            CameraModeShowToast = CameraModeShowToast,
            CameraInvertLeftStickVertical = CameraInvertLeftStickVertical,
            CameraInvertLeftStickHorizontal = CameraInvertLeftStickHorizontal,
            CameraInvertRightStickVertical = CameraInvertRightStickVertical,
            CameraInvertRightStickHorizontal = CameraInvertRightStickHorizontal,
            DeadzoneLeftStick = DeadzoneLeftStick,
            DeadzoneRightStick = DeadzoneRightStick,
            DeadzoneLT = DeadzoneLT,
            DeadzoneRT = DeadzoneRT,
            PassthroughMapA = PassthroughMapA,
            PassthroughMapB = PassthroughMapB,
            PassthroughMapX = PassthroughMapX,
            PassthroughMapY = PassthroughMapY,
            PassthroughMapLB = PassthroughMapLB,
            PassthroughMapRB = PassthroughMapRB,
            PassthroughMapBack = PassthroughMapBack,
            PassthroughMapStart = PassthroughMapStart,
            PassthroughMapLS = PassthroughMapLS,
            PassthroughMapRS = PassthroughMapRS,
            PassthroughMapLT = PassthroughMapLT,
            PassthroughMapRT = PassthroughMapRT,
            PassthroughMapGuide = PassthroughMapGuide,
            PassthroughMapTouchpad = PassthroughMapTouchpad,
            PassthroughMapMic = PassthroughMapMic,
            OptionAttachmentEnabled = OptionAttachmentEnabled,
            DisableTouchpadMouse = DisableTouchpadMouse,
            DisableTouchpadMouseShortcut = DisableTouchpadMouseShortcut,
            TouchpadLockVerticalEnabled = TouchpadLockVerticalEnabled,
            TouchpadLockVerticalShortcut = TouchpadLockVerticalShortcut,
            TouchpadLockHorizontalEnabled = TouchpadLockHorizontalEnabled,
            TouchpadLockHorizontalShortcut = TouchpadLockHorizontalShortcut,
            TouchpadSpeedSelectedSlot = TouchpadSpeedSelectedSlot,
            TouchpadSpeed1 = TouchpadSpeed1,
            TouchpadSpeed1Shortcut = TouchpadSpeed1Shortcut,
            TouchpadSpeed2 = TouchpadSpeed2,
            TouchpadSpeed2Shortcut = TouchpadSpeed2Shortcut,
            TouchpadSpeed3 = TouchpadSpeed3,
            TouchpadSpeed3Shortcut = TouchpadSpeed3Shortcut,
            PassthroughMapBtn16 = PassthroughMapBtn16,
            PassthroughMapBtn17 = PassthroughMapBtn17,
            PassthroughMapBtn18 = PassthroughMapBtn18,
            PassthroughMapBtn19 = PassthroughMapBtn19,
        };
    }
}
