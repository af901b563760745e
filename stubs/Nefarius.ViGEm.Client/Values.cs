// Stand-in for the ViGEm bus driver client: the button, axis, slider and D-pad values of its pads.
using System;

namespace Nefarius.ViGEm.Client.Targets.DualShock4
{
    [Flags]
    public enum DualShock4Button : ushort
    {
        Square = 0x0010,
        Cross = 0x0020,
        Circle = 0x0040,
        Triangle = 0x0080,
        ShoulderLeft = 0x0100,
        ShoulderRight = 0x0200,
        TriggerLeft = 0x0400,
        TriggerRight = 0x0800,
        Share = 0x1000,
        Options = 0x2000,
        ThumbLeft = 0x4000,
        ThumbRight = 0x8000,
        Touchpad = 0x0002
    }

    [Flags]
    public enum DualShock4SpecialButton : byte
    {
        Ps = 0x01
    }

    /// <summary>
    /// Hat values as a DS4 report carries them; None is the released hat.
    /// </summary>
    public enum DualShock4DPadDirection : byte
    {
        North = 0, Northeast = 1, East = 2, Southeast = 3, South = 4, Southwest = 5, West = 6, Northwest = 7, None = 8
    }

    public enum DualShock4Axis { LeftThumbX, LeftThumbY, RightThumbX, RightThumbY }

    public enum DualShock4Slider { LeftTrigger, RightTrigger }
}

namespace Nefarius.ViGEm.Client.Targets.Xbox360
{
    /// <summary>
    /// Values are the XInput button bits, so an XInput button word maps one to one.
    /// </summary>
    [Flags]
    public enum Xbox360Button : ushort
    {
        Up = 0x0001, Down = 0x0002, Left = 0x0004, Right = 0x0008,
        Start = 0x0010, Back = 0x0020, LeftThumb = 0x0040, RightThumb = 0x0080,
        LeftShoulder = 0x0100, RightShoulder = 0x0200, Guide = 0x0400,
        A = 0x1000, B = 0x2000, X = 0x4000, Y = 0x8000
    }

    public enum Xbox360Axis { LeftThumbX, LeftThumbY, RightThumbX, RightThumbY }

    public enum Xbox360Slider { LeftTrigger, RightTrigger }
}
