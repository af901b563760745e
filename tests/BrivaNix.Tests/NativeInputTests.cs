using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using BrivaNix;
using BrivaNix.Controllers;

namespace BrivaNix.Tests;

// Keys, mouse and pads come from the native stand-in stubs/winput (libwinput.so beside the
// assemblies): lines fed here are the physical input, and its output record is what was sent.
public class NativeInputTests
{
    private delegate IntPtr LowLevelProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("libwinput.so")] private static extern int winput_feed(string line);
    [DllImport("libwinput.so")] private static extern int winput_output(StringBuilder buf, int size);
    [DllImport("libwinput.so")] private static extern IntPtr SetWindowsHookExW(int id, LowLevelProc proc, IntPtr module, uint thread);
    [DllImport("libwinput.so")] private static extern bool UnhookWindowsHookEx(IntPtr hook);

    private static string TakeOutput()
    {
        var sb = new StringBuilder(1 << 16);
        winput_output(sb, sb.Capacity);
        return sb.ToString();
    }

    // Pumps messages too: pads are polled on a WinForms timer, and events may be posted to this thread.
    private static void WaitFor(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(5);
        while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); System.Threading.Thread.Sleep(5); }
    }

    [Fact]
    public void KeyOutput_SendsChordMarkedAsTheProgramsOwnInput()
    {
        var raw = new List<(int vk, int flags, IntPtr extra)>();
        var raised = new List<Keys>();
        LowLevelProc proc = (code, w, l) =>
        {
            raw.Add((Marshal.ReadInt32(l, 0), Marshal.ReadInt32(l, 8), Marshal.ReadIntPtr(l, 16)));
            return IntPtr.Zero;
        };
        IntPtr rawHook = SetWindowsHookExW(13, proc, IntPtr.Zero, 0);
        TakeOutput();
        using (var hook = new GlobalKeyboardHook())
        {
            hook.KeyDown += (_, e) => raised.Add(e.KeyCode);
            KeyOutput.SendKeyStrokeChord(new List<Keys> { Keys.A, Keys.Left }, false, true, false, false);
        }
        UnhookWindowsHookEx(rawHook);
        GC.KeepAlive(proc);

        Assert.Equal("down ControlKey\ndown A\ndown Left\nup Left\nup A\nup ControlKey\n", TakeOutput());
        Assert.Equal(new[] { 0x11, 0x41, 0x25, 0x25, 0x41, 0x11 }, raw.Select(r => r.vk));
        Assert.All(raw, r => Assert.Equal((0x10, UscInjectedInputMarker.ExtraInfo), (r.flags & 0x10, r.extra)));
        Assert.Equal(0x01, raw[2].flags & 0x01);   // Left arrow goes out as an extended key
        Assert.Empty(raised);
    }

    [Fact]
    public void WinMMProvider_TurnsPolledButtonsPovAndAxesIntoBindingsAndAnalog()
    {
        var seen = new List<string>();
        var analog = new List<NonXInputAnalogState>();
        using var provider = new WinMMJoystickProvider { EnableAnalogAxes = true };
        provider.ButtonDown += b => { lock (seen) seen.Add("down " + b); };
        provider.ButtonUp += b => { lock (seen) seen.Add("up " + b); };
        provider.AnalogStateUpdatedByDevice += (_, s) => { lock (analog) analog.Add(s); };
        try
        {
            winput_feed("joy 1 buttons=1+3 pov=9000 x=0 y=0 z=32768 r=32768 u=65535 v=0");
            provider.Start();
            WaitFor(() => { lock (seen) return seen.Count >= 3; });
            winput_feed("joy 1 buttons=1 pov=4500 x=0 y=0 z=32768 r=32768 u=65535 v=0");   // diagonal reads as centered
            WaitFor(() => { lock (seen) return seen.Count >= 5; });
        }
        finally
        {
            provider.Stop();
            winput_feed("joy 1 off");
        }
        // Events are posted to the test's context, which may reorder those of one poll.
        string[] got;
        lock (seen) got = seen.ToArray();
        Assert.Equal(new[] { "down WinMM:J2:B1", "down WinMM:J2:B3", "down WinMM:J2:POV:R" }, got.Take(3).OrderBy(x => x));
        Assert.Equal(new[] { "up WinMM:J2:B3", "up WinMM:J2:POV:R" }, got.Skip(3).Take(2).OrderBy(x => x));
        Assert.Equal(new NonXInputAnalogState(short.MinValue, short.MaxValue, 0, 0, 255, 0), analog[0]);
    }

    [Fact]
    public void HidValueCaps_AreReadAtTheOffsetsHidDllFillsThem()
    {
        // A hat switch (usage 0x39) with logical range 0..7: the range sits at 40 and 44 of the
        // 72-byte native entry, the usage union at 56.
        IntPtr native = Marshal.AllocHGlobal(72);
        try
        {
            for (int i = 0; i < 72; i++) Marshal.WriteByte(native, i, 0);
            Marshal.WriteInt32(native, 44, 7);
            Marshal.WriteInt16(native, 56, 0x39);
            var caps = Marshal.PtrToStructure<HidNative.HIDP_VALUE_CAPS>(native);
            Assert.Equal((72, 0x39, 0, 7), (Marshal.SizeOf<HidNative.HIDP_VALUE_CAPS>(), (int)caps.Union.NotRange.Usage, caps.LogicalMin, caps.LogicalMax));
        }
        finally
        {
            Marshal.FreeHGlobal(native);
        }
    }
}
