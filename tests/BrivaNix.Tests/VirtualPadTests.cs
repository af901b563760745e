using BrivaNix.Controllers;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.DualShock4;
using Nefarius.ViGEm.Client.Targets.Xbox360;
using static BrivaNix.Controllers.XInputNative;

namespace BrivaNix.Tests;

public class VirtualPadTests
{
    private static XInputState Pad(ushort buttons, byte lt, byte rt, short lx, short ly, short rx, short ry) =>
        new XInputState { dwPacketNumber = 1, Gamepad = new XInputGamepad { wButtons = buttons, bLeftTrigger = lt, bRightTrigger = rt, sThumbLX = lx, sThumbLY = ly, sThumbRX = rx, sThumbRY = ry } };

    private static DualShock4Report Ds4Report() => StandInBus.Connected.OfType<DualShock4Controller>().Single().LastReport;

    [Fact]
    public void PhysicalPadStateReachesVirtualDs4()
    {
        using var ds4 = new VirtualDS4OutputManager();
        ds4.MarkSlotActive(0);

        // A + LB + D-pad up/right, LT half-way, left stick up-right, right stick full left.
        ds4.UpdateFromXInputState(0, Pad(0x1000 | 0x0100 | 0x0001 | 0x0008, 200, 0, 32767, 32767, -32768, 0));
        var r = Ds4Report();
        Assert.Equal(DualShock4Button.Cross | DualShock4Button.ShoulderLeft | DualShock4Button.TriggerLeft, r.Buttons);
        Assert.Equal(DualShock4DPadDirection.Northeast, r.DPad);
        Assert.Equal(new byte[] { 200, 0, 255, 0, 0, 127 }, new[] { r.LeftTrigger, r.RightTrigger, r.LeftThumbX, r.LeftThumbY, r.RightThumbX, r.RightThumbY });

        // B + Y + Start + Back + Guide + D-pad down, RT only, left stick down.
        ds4.UpdateFromXInputState(0, Pad(0x2000 | 0x8000 | 0x0010 | 0x0020 | 0x0400 | 0x0002, 0, 90, 0, -32768, 0, 0));
        r = Ds4Report();
        Assert.Equal(DualShock4Button.Circle | DualShock4Button.Triangle | DualShock4Button.Options | DualShock4Button.Share | DualShock4Button.TriggerRight, r.Buttons);
        Assert.Equal(DualShock4SpecialButton.Ps, r.SpecialButtons);
        Assert.Equal(DualShock4DPadDirection.South, r.DPad);
        Assert.Equal(new byte[] { 0, 90, 127, 255 }, new[] { r.LeftTrigger, r.RightTrigger, r.LeftThumbX, r.LeftThumbY });

        ds4.Dispose();
        Assert.Empty(StandInBus.Connected);
    }

    [Fact]
    public void SuspendedOutputUnplugsThePadAndTheActiveSlotReturnsAfterwards()
    {
        using var ds4 = new VirtualDS4OutputManager();
        ds4.MarkSlotActive(1);
        VirtualOutputSuspend.Enter("test");
        try
        {
            ds4.SetEnabled(true);
            Assert.False(ds4.Enabled);
            Assert.Empty(StandInBus.Connected);
            ds4.UpdateFromXInputState(1, Pad(0x1000, 0, 0, 0, 0, 0, 0));
            Assert.Empty(StandInBus.Connected);
        }
        finally { VirtualOutputSuspend.Leave("test"); }

        ds4.SetEnabled(true);
        ds4.UpdateFromXInputState(1, Pad(0x1000, 0, 0, 0, 0, 0, 0));
        Assert.Equal(DualShock4Button.Cross, Ds4Report().Buttons);
    }

    [Fact]
    public void VirtualX360TakesTheStateAndReportsItsLoopbackIndex()
    {
        using var x360 = new VirtualX360OutputManager();
        x360.MarkSlotActive(2);
        var pad = StandInBus.Connected.OfType<Xbox360Controller>().Single();
        Assert.Equal(pad.Index, x360.LastLoopbackXInputIndex);

        var st = Pad(0x1000 | 0x0200 | 0x0004, 10, 250, -1234, 5678, 32767, -32768);
        x360.UpdateFromXInputState(2, st, false);
        Assert.Equal(Xbox360Button.A | Xbox360Button.RightShoulder | Xbox360Button.Left, pad.LastReport.Buttons);
        Assert.Equal(new short[] { -1234, 5678, 32767, -32768 }, new[] { pad.LastReport.LeftThumbX, pad.LastReport.LeftThumbY, pad.LastReport.RightThumbX, pad.LastReport.RightThumbY });
        Assert.Equal(new byte[] { 10, 250 }, new[] { pad.LastReport.LeftTrigger, pad.LastReport.RightTrigger });

        x360.ResetRuntimeIsolationState();
        Assert.Null(x360.LastLoopbackXInputIndex);
        Assert.Empty(StandInBus.Connected);
    }
}
