using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using BrivaNix;
using BrivaNix.AppSettings;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.DualShock4;

namespace BrivaNix.Tests;

public class MappingJobTests : IDisposable
{
    [DllImport("libwinput.so")] private static extern int winput_feed(string line);
    [DllImport("libwinput.so")] private static extern int winput_output(StringBuilder buf, int size);

    private readonly string _profile = "mapjob_" + Guid.NewGuid().ToString("N").Substring(0, 8);
    private readonly Form1 _form;

    public MappingJobTests()
    {
        ProfileContext.SetActiveProfile(_profile);
        _form = new Form1();
        Output();
    }

    public void Dispose()
    {
        Call("ReleaseAllMappedOutputHolds");
        Call("Form1_FormClosed", null, null);   // what closing the window runs: hooks and devices go
        _form.Dispose();
        ProfileContext.SetActiveProfile(null);
        try { Directory.Delete(AppPaths.GetProfileDir(_profile), true); } catch { }
    }

    internal static string Output()
    {
        var sb = new StringBuilder(1 << 16);
        winput_output(sb, sb.Capacity);
        return sb.ToString();
    }

    private object Call(string name, params object[] args) =>
        typeof(Form1).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
            .First(m => m.Name == name && m.GetParameters().Length == args.Length && m.GetParameters().Select((p, i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i])).All(b => b))
            .Invoke(_form, args);

    private T Field<T>(string name) => (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_form);

    // A row as the editor stores it: input key, output key with modifiers, turbo.
    private void Map(Form1.UiMode mode, int row, string input, string output, bool ctrl = false, bool turbo = false)
    {
        Call("SetUiMode", mode);
        var cfgs = (Form1.ButtonConfig[])Call("GetTabConfigArray", mode, 0);
        cfgs[row] = new Form1.ButtonConfig
        {
            Upper = new Form1.MappingSetting { Mode = Form1.KeyMode.KeyInput, KeyText = input },
            Lower = new Form1.MappingSetting { Mode = Form1.KeyMode.KeyInput, KeyText = output, UseModifier = ctrl, Ctrl = ctrl, Turbo = turbo, TurboSpeed = 10 },
        };
        Call("LoadConfigs", mode);
    }

    [Fact]
    public void HyperLayer_SendsMappedChordAndPassesOrBlocksUnmappedKeys()
    {
        // A fresh install sets no translation shortcut, so F13 is free (a clash would show a message box).
        Assert.Equal("", Field<MainSettings>("mainSettings").Translation.Shortcut);
        Field<ComboBox>("comboHyperKey").SelectedItem = "F13";
        Map(Form1.UiMode.Hyper, 0, "A", "Left", ctrl: true);

        // A's down passed in Normal, so its up passes too though Hyper maps A and takes its repeat.
        Assert.Equal(0, winput_feed("down A"));
        Assert.Equal(1, winput_feed("down F13"));
        Assert.Equal(1, winput_feed("down A"));
        Assert.Equal(0, winput_feed("up A"));
        winput_feed("up F13");
        Assert.Equal("down LControlKey\ndown Left\nup Left\nup LControlKey\n", Output());
        Assert.Equal(1, winput_feed("down F13"));
        Assert.Equal(1, winput_feed("down A"));
        Assert.Equal("down LControlKey\ndown Left\n", Output());
        Assert.Equal(1, winput_feed("up A"));
        Assert.Equal("up Left\nup LControlKey\n", Output());
        // With "block unassigned inputs in layers" on, B is swallowed; off with Hyper passthrough, B passes.
        var settings = Field<MainSettings>("mainSettings");
        settings.BlockUnassignedInputsInLayers = true;
        Assert.Equal(1, winput_feed("down B"));
        Assert.Equal(1, winput_feed("up B"));   // the up of a swallowed down is swallowed too
        settings.BlockUnassignedInputsInLayers = false;
        settings.PassthroughUnassignedInHyper = true;
        Assert.Equal(0, winput_feed("down B"));
        Assert.Equal(0, winput_feed("up B"));
        Assert.Equal("", Output());
        winput_feed("up F13");
    }

    [Fact]
    public void KeyBoxes_CaptureFromTheKeyboard_AndTheRowMapsTheKey()
    {
        var row = Field<Form1.ButtonRow[]>("topRows")[0];
        void Capture(Form1.MappingControls side, string key)
        {
            side.rKey.PerformClick();
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(side.txtKey, new object[] { EventArgs.Empty });
            Assert.Equal(1, winput_feed("down " + key));
            winput_feed("up " + key);
        }
        // An IME key is captured as its SYS: id on the down; the next click on a box starts a new capture.
        Capture(row.Upper, "IMEConvert");
        Assert.Equal("SYS:IME_CONVERT", row.Upper.txtKey.Text);
        Capture(row.Upper, "A");
        Capture(row.Lower, "K");
        Assert.Equal("A", row.Upper.txtKey.Text);
        Assert.Equal("K", row.Lower.txtKey.Text);
        Output();
        Assert.Equal(1, winput_feed("down A"));
        Assert.Equal(string.Format(Strings.NormalMapFormat, "A", "K"), Field<Label>("labelNormalMap").Text);
        Assert.Equal(1, winput_feed("up A"));
        Assert.Equal("down K\nup K\n", Output());

        // A chord row's label names its keys once.
        Map(Form1.UiMode.Normal, 1, "D+E", "L");
        winput_feed("down D");
        winput_feed("down E");
        Assert.Equal(string.Format(Strings.NormalMapFormat, "D+E", "L"), Field<Label>("labelNormalMap").Text);
        winput_feed("up E");
        winput_feed("up D");
    }

    // Timers and pad polling need the message loop; returns what was sent meanwhile.
    private static string Pump(int ms, Func<string, bool> done = null)
    {
        string got = "";
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < until && done?.Invoke(got) != true) { Application.DoEvents(); System.Threading.Thread.Sleep(5); got += Output(); }
        return got;
    }

    [Fact]
    public void Turbo_RepeatsOutputKeyWhileSourceHeld()
    {
        Map(Form1.UiMode.Normal, 0, "T", "X", turbo: true);   // speed 10: every 50 ms
        Assert.Equal(1, winput_feed("down T"));
        string held = Pump(400);
        Assert.Equal(1, winput_feed("up T"));
        Assert.Matches("^(down X\nup X\n){4,10}$", held + Output());
        Assert.Equal("", Pump(200));
    }

    [Theory]
    [InlineData("XInput:A", "pad 0 buttons=A", "pad 0 buttons=", "pad 0 off")]
    [InlineData("WinMM:J1:B2", "joy 0 buttons=2", "joy 0 buttons=", "joy 0 off")]
    public void PadAndJoystickButtons_SendMappedKey(string binding, string press, string release, string off)
    {
        Map(Form1.UiMode.Normal, 0, binding, "K");
        try
        {
            winput_feed(press);
            Assert.Equal("down K\n", Pump(5000, o => o.Length > 0));
            winput_feed(release);
            Assert.Equal("up K\n", Pump(5000, o => o.Length > 0));
        }
        finally { winput_feed(off); }
    }

    [Fact]
    public void Ds4VirtualOutput_ReceivesThePhysicalPadState()
    {
        // As the settings dialog applies it: virtual slot 1 enabled for an Xbox pad (an XInput pad
        // has no VID/PID here to choose it by), output on, type DS4.
        MainSettingsManager.SetVirtualSlotsWorking(new MainSettingsManager.VirtualSlotsSettings
        {
            Slots = { new MainSettingsManager.VirtualSlot { SlotId = 1, IsEnabled = true, DeviceVidPid = "VID045E_PID02FF" } },
        });
        var settings = Field<MainSettings>("mainSettings");
        settings.EnableVirtualX360Output = true;
        settings.VirtualOutputType = "DS4";
        try
        {
            Call("ApplyMainSettings");
            // A + LB + D-pad up/right, LT half-way, left stick up-right, right stick full left.
            winput_feed("pad 0 buttons=A+LB+Up+Right lt=200 lx=32767 ly=32767 rx=-32768");
            DualShock4Report Report() => StandInBus.Connected.OfType<DualShock4Controller>().SingleOrDefault()?.LastReport;
            Pump(5000, _ => Report()?.Buttons.HasFlag(DualShock4Button.Cross) == true);
            Assert.Equal(DualShock4Button.Cross | DualShock4Button.ShoulderLeft | DualShock4Button.TriggerLeft, Report()?.Buttons);
            Assert.Equal(DualShock4DPadDirection.Northeast, Report().DPad);
            Assert.Equal(new byte[] { 200, 0, 255, 0, 0, 127 }, new[] { Report().LeftTrigger, Report().RightTrigger, Report().LeftThumbX, Report().LeftThumbY, Report().RightThumbX, Report().RightThumbY });

            // B + Y + Start + Back + D-pad down, RT only, left stick down.
            winput_feed("pad 0 buttons=B+Y+Start+Back+Down rt=90 ly=-32768");
            Pump(5000, _ => Report().Buttons.HasFlag(DualShock4Button.Circle));
            Assert.Equal(DualShock4Button.Circle | DualShock4Button.Triangle | DualShock4Button.Options | DualShock4Button.Share | DualShock4Button.TriggerRight, Report().Buttons);
            Assert.Equal(DualShock4DPadDirection.South, Report().DPad);
            Assert.Equal(new byte[] { 0, 90, 127, 255 }, new[] { Report().LeftTrigger, Report().RightTrigger, Report().LeftThumbX, Report().LeftThumbY });
        }
        finally
        {
            winput_feed("pad 0 off");
            MainSettingsManager.SetVirtualSlotsWorking(null);
        }
    }

    [Fact]
    public void CleaningLock_SwallowsKeysUntilReleased()
    {
        Map(Form1.UiMode.Normal, 0, "A", "K");
        _form.Show();   // the button clicks only on a shown window
        var button = Field<Button>("btnKeyboardCleaningLock");
        button.PerformClick();
        Assert.Equal(1, winput_feed("down A"));
        Assert.Equal(1, winput_feed("up A"));
        Assert.Equal(1, winput_feed("down B"));
        Assert.Equal(1, winput_feed("up B"));
        Assert.Equal("", Output());
        button.PerformClick();
        winput_feed("down A");
        winput_feed("up A");
        Assert.Equal(0, winput_feed("down B"));
        winput_feed("up B");
        Assert.Equal("down K\nup K\n", Output());
    }
}
