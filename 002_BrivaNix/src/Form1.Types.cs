global using BindingMode = BrivaNix.Form1.KeyMode;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BrivaNix;

// Nested types of the main window: the mapping model saved in profile.json, the rows of controls
// that edit it, and the runtime records of the output pipeline.
public partial class Form1
{
    internal enum UiMode
    {
        Normal,
        Hyper,
        Ultra,
        Ultimate
    }

    /// <summary>
    /// How a mapping action is given: a captured key (or chord / controller binding), one of the
    /// Special keys F1..F24, or one of the fixed Other actions.
    /// </summary>
    public enum KeyMode
    {
        KeyInput,
        Special,
        Other
    }

    internal enum MappedOutputEndReason
    {
        Unspecified,
        PhysicalMouseUp
    }

    /// <summary>
    /// One action of a row. A new setting matches a freshly built row: Special selected, nothing
    /// chosen, turbo speed 5.
    /// </summary>
    internal sealed class MappingSetting
    {
        public KeyMode Mode { get; set; } = KeyMode.Special;
        public string KeyText { get; set; } = "";
        public int SpecialIndex { get; set; }
        public int OtherIndex { get; set; }
        public bool UseModifier { get; set; }
        public bool Shift { get; set; }
        public bool Ctrl { get; set; }
        public bool Alt { get; set; }
        public bool Win { get; set; }
        public bool Turbo { get; set; }
        public int TurboSpeed { get; set; } = 5;
    }

    /// <summary>One row: the input side (Upper) and the output side (Lower).</summary>
    internal sealed class ButtonConfig
    {
        public MappingSetting Upper { get; set; } = new MappingSetting();
        public MappingSetting Lower { get; set; } = new MappingSetting();
    }

    /// <summary>
    /// The shape of profile.json. Tabs 0 and 1 of each mode are also kept under the older
    /// *Top / *Side names. HUD colours are ARGB with 0 meaning unset; the nullable HUD values are
    /// unset until the HUD has supplied them.
    /// </summary>
    internal sealed class RootConfig
    {
        public ButtonConfig[] NormalTop { get; set; }
        public ButtonConfig[] HyperTop { get; set; }
        public ButtonConfig[] UltraTop { get; set; }
        public ButtonConfig[] UltimateTop { get; set; }
        public ButtonConfig[] NormalSide { get; set; }
        public ButtonConfig[] HyperSide { get; set; }
        public ButtonConfig[] UltraSide { get; set; }
        public ButtonConfig[] UltimateSide { get; set; }

        public ButtonConfig[][] NormalTabs { get; set; }
        public ButtonConfig[][] HyperTabs { get; set; }
        public ButtonConfig[][] UltraTabs { get; set; }
        public ButtonConfig[][] UltimateTabs { get; set; }

        public TabLayoutInfo[] NormalTabsLayout { get; set; }
        public TabLayoutInfo[] HyperTabsLayout { get; set; }
        public TabLayoutInfo[] UltraTabsLayout { get; set; }
        public TabLayoutInfo[] UltimateTabsLayout { get; set; }
        public TabLayoutInfo[] Tabs { get; set; }

        public string HyperKey { get; set; }
        public string UltraKey { get; set; }
        public string HyperPhysicalInput { get; set; }
        public string UltraPhysicalInput { get; set; }

        public bool HsHud { get; set; }
        public bool HsRock { get; set; }
        public bool HsTransparent { get; set; }
        public bool HsText { get; set; }

        public int HudIdleBackColor { get; set; }
        public int HudActiveBackColor { get; set; }
        public int HudUltraBackColor { get; set; }
        public int HudUltimateBackColor { get; set; }
        public int HudIdleTextColor { get; set; }
        public int HudActiveTextColor { get; set; }
        public int HudIdleOpacity { get; set; }
        public int HudActiveOpacity { get; set; }
        public int HudX { get; set; }
        public int HudY { get; set; }
        public int HudWidth { get; set; }
        public int HudHeight { get; set; }
        public bool HudAlwaysShowLastAction { get; set; }
        public bool HudAbbreviateModifiers { get; set; }

        public bool? HudUltimateLuxuryEnabled { get; set; }
        public bool? HudLuxuryOutline { get; set; }
        public bool? HudLuxuryGlow { get; set; }
        public bool? HudLuxuryDoubleBorder { get; set; }
        public int? HudLuxuryStrength { get; set; }
        public bool? HudLuxuryChallengerEnabled { get; set; }
        public bool? HudLuxuryImageEnabled { get; set; }
        public string HudLuxuryImagePath { get; set; }
        public int? HudLuxuryUltimateBgOpacity { get; set; }
    }

    /// <summary>What an autosave file (Autosave\profile.autosave.json) holds.</summary>
    internal sealed class AutoSavePackage
    {
        public int FormatVersion { get; set; }
        public string ProfileName { get; set; }
        public DateTime SavedAtUtc { get; set; }
        public RootConfig Root { get; set; }
    }

    /// <summary>
    /// Kept in the Tag of every key-capture box: what the box accepts, whether it is an output
    /// (lower) box, and the raw text it stores while showing a formatted one.
    /// </summary>
    internal sealed record KeyCaptureMeta(bool AllowChord, bool AllowController, bool AllowControllerChord, bool IsOutputSide)
    {
        public string StoredKeyText { get; set; }
    }

    /// <summary>The controls of one action. Turbo controls exist on the lower action only.</summary>
    internal sealed class MappingControls
    {
        public RadioButton rKey;
        public RadioButton rSpecial;
        public RadioButton rOther;
        public TextBox txtKey;
        public ComboBox comboSpecial;
        public ComboBox comboOther;
        public CheckBox chkUseModifier;
        public Panel panelModifiers;
        public CheckBox chkShift;
        public CheckBox chkCtrl;
        public CheckBox chkAlt;
        public CheckBox chkWin;
        public CheckBox chkTurbo;
        public NumericUpDown numTurbo;
    }

    internal sealed class ButtonRow
    {
        public MappingControls Upper = new MappingControls();
        public MappingControls Lower = new MappingControls();
        public GroupBox Group;
    }

    /// <summary>Virtual pad codes (A, LB, LT, DPAD_UP ...) held together.</summary>
    internal sealed class PadChord
    {
        public List<string> Codes = new List<string>();
    }

    internal sealed class PadTurbo
    {
        public PadChord Chord;
        public int IntervalMs;
        public int PulseMs;
        public int LastPulseTick;
    }

    internal sealed class TurboResolved
    {
        public List<Keys> Keys = new List<Keys>();
        public bool UseShift;
        public bool UseCtrl;
        public bool UseAlt;
        public bool UseWin;
        public int IntervalMs;
    }

    /// <summary>The LT/RT part of a controller chord kept on for a short time after it is released.</summary>
    internal sealed class ControllerPadTriggerLatch
    {
        public string[] NonTriggerParts;
        public List<string> TriggerCodes;
        public int LastRefreshTick;
    }

    internal sealed class PadComboCandidate
    {
        public string Key;
        public string Name;
        public string[] Parts;
        public int OrderIndex;
    }

    internal sealed class PressedAliasItem
    {
        public string Raw;
        public string Display;
        public bool AllowPadAlias;
    }

    internal sealed class SystemInputSwitchRuntimeCandidate
    {
        public UiMode Mode;
        public string CanonicalId;
        public int TabIndex;
        public int RowIndex;
        public string MatchedInputId;
        public string[] MatchParts;
    }

    /// <summary>The Classic-theme look of one control, taken before the Web2 colours replace it.</summary>
    internal sealed class MainUiThemeSnapshot
    {
        public Color BackColor;
        public Color ForeColor;
        public FlatStyle? ButtonFlatStyle;
        public bool? ButtonUseVisualStyleBackColor;
        public Color? ButtonBorderColor;
        public Color? ButtonMouseOverBackColor;
        public Color? ButtonMouseDownBackColor;
        public BorderStyle? TextBoxBorderStyle;
        public BorderStyle? NumericBorderStyle;
        public Color? HighlightBorderColor;
        public Color? TabStripBackColor;
        public Color? TabOuterBorderColor;
        public Color? TabSeparatorColor;

        public MainUiThemeSnapshot(Control c)
        {
            BackColor = c.BackColor;
            ForeColor = c.ForeColor;
            if (c is Button b)
            {
                ButtonFlatStyle = b.FlatStyle;
                ButtonUseVisualStyleBackColor = b.UseVisualStyleBackColor;
                ButtonBorderColor = b.FlatAppearance.BorderColor;
                ButtonMouseOverBackColor = b.FlatAppearance.MouseOverBackColor;
                ButtonMouseDownBackColor = b.FlatAppearance.MouseDownBackColor;
            }
            else if (c is TextBox tb)
            {
                TextBoxBorderStyle = tb.BorderStyle;
            }
            else if (c is NumericUpDown nud)
            {
                NumericBorderStyle = nud.BorderStyle;
            }
            else if (c is HighlightGroupBox hb)
            {
                HighlightBorderColor = hb.BorderColor;
            }
            else if (c is TabControlEx tx)
            {
                TabStripBackColor = tx.StripBackColor;
                TabOuterBorderColor = tx.OuterBorderColor;
                TabSeparatorColor = tx.SeparatorColor;
            }
        }
    }

    internal sealed class TouchpadMouseRuntimeState
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct POINT
    {
        public int X;
        public int Y;

        public POINT(int x, int y)
        {
            X = x;
            Y = y;
        }
    }
}
