using BrivaNix.Controllers;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.DualShock4;
using Nefarius.ViGEm.Client.Targets.Xbox360;
using static BrivaNix.Controllers.XInputNative;

namespace BrivaNix.Tests;

public class VirtualPadTests
{
    /// <summary>
    /// Only the Gamepad fields the tests read are set, and the packet number is always 1.
    /// </summary>
    private static XInputState Pad(ushort buttons, byte lt, byte rt, short lx, short ly, short rx, short ry) =>
        new XInputState { dwPacketNumber = 1, Gamepad = new XInputGamepad { wButtons = buttons, bLeftTrigger = lt, bRightTrigger = rt, sThumbLX = lx, sThumbLY = ly, sThumbRX = rx, sThumbRY = ry } };

    /// <summary>
    /// Single() fails the test unless exactly one DualShock 4 is plugged into StandInBus.
    /// </summary>
    private static DualShock4Report Ds4Report() => StandInBus.Connected.OfType<DualShock4Controller>().Single().LastReport;

    [Fact]
    public void SuspendedOutputUnplugsThePadAndTheActiveSlotReturnsAfterwards()
    {
        using var ds4 = new VirtualDS4OutputManager();
        ds4.MarkSlotActive(1);
        // While output is suspended, neither enabling nor updating may plug a pad. Leave runs in
        // finally so that a failing assert does not leave other tests suspended.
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

        // Slot 1 was marked active before the suspension and must come back without being marked
        // again; 0x1000 has to arrive as Cross.
        ds4.SetEnabled(true);
        ds4.UpdateFromXInputState(1, Pad(0x1000, 0, 0, 0, 0, 0, 0));
        Assert.Equal(DualShock4Button.Cross, Ds4Report().Buttons);
    }

    [Fact]
    public void VirtualX360TakesTheStateAndReportsItsLoopbackIndex()
    {
        using var x360 = new VirtualX360OutputManager();
        x360.MarkSlotActive(2);
        // Marking a slot plugs exactly one Xbox 360 pad, and that pad's bus index becomes the
        // loopback index.
        var pad = StandInBus.Connected.OfType<Xbox360Controller>().Single();
        Assert.Equal(pad.Index, x360.LastLoopbackXInputIndex);

        // The extreme values 32767 and -32768 check that thumbs pass through unclamped. The
        // assertion ties 0x1000 to A, 0x0200 to the right shoulder and 0x0004 to Left.
        var st = Pad(0x1000 | 0x0200 | 0x0004, 10, 250, -1234, 5678, 32767, -32768);
        x360.UpdateFromXInputState(2, st, false);
        Assert.Equal(Xbox360Button.A | Xbox360Button.RightShoulder | Xbox360Button.Left, pad.LastReport.Buttons);
        Assert.Equal(new short[] { -1234, 5678, 32767, -32768 }, new[] { pad.LastReport.LeftThumbX, pad.LastReport.LeftThumbY, pad.LastReport.RightThumbX, pad.LastReport.RightThumbY });
        Assert.Equal(new byte[] { 10, 250 }, new[] { pad.LastReport.LeftTrigger, pad.LastReport.RightTrigger });

        // A reset must both clear the loopback index and unplug the pad.
        x360.ResetRuntimeIsolationState();
        Assert.Null(x360.LastLoopbackXInputIndex);
        Assert.Empty(StandInBus.Connected);
    }
}
