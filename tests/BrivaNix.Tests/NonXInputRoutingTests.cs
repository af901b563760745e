using System.Runtime.InteropServices;
using System.Windows.Forms;
using BrivaNix;
using BrivaNix.AppSettings;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.DualShock4;
using static BrivaNix.Tests.SettingsDialogTests;

namespace BrivaNix.Tests;

// A WinMM joystick (fed through the native stand-in stubs/winput) is chosen as the user does it:
// Settings, HidHide on, press-to-detect, the target dialog; it then reaches the virtual DS4 through
// its options. The stand-in joystick reports VID 0000 / PID 0000.
public class NonXInputRoutingTests
{
    [DllImport("libwinput.so")] private static extern int winput_feed(string line);

    // Mono keeps HKLM in files under MONO_REGISTRY_PATH, read at the process's first registry use:
    // the tests' machine registry is a folder of their own, where a test makes the drivers present.
    private static readonly string Registry = Path.Combine(Path.GetTempPath(), "BrivaNix.Tests.registry." + System.Diagnostics.Process.GetCurrentProcess().Id);

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseOwnMachineRegistry() => Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);

    // Buttons and left stick of the virtual DS4's last report.
    private static (DualShock4Button?, byte?, byte?) Ds4()
    {
        var r = StandInBus.Connected.OfType<DualShock4Controller>().SingleOrDefault()?.LastReport;
        return (r?.Buttons, r?.LeftThumbX, r?.LeftThumbY);
    }

    private static void Pump(Func<bool> done, int ms)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); System.Threading.Thread.Sleep(5); }
    }

    [Fact]
    public void JoystickChosenInTheHidHideDialogsDrivesTheVirtualDs4ThroughItsOptionsAndAnUnchosenPadDoesNot()
    {
        foreach (var driver in new[] { "hidhide", "vigembus" })
            Directory.CreateDirectory(Path.Combine(Registry, "LocalMachine", "system", "currentcontrolset", "services", driver));
        string hidHideState = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HidHideCLI.state");
        File.Delete(hidHideState);
        var created = new[] { AppPaths.MainSettingsPath, AppPaths.VirtualSlotsSettingsPath }.Where(p => !File.Exists(p)).ToList();
        (DualShock4Button?, byte?, byte?) joystick = default, afterPad = default;
        string[] hidden = null, reset = null;
        winput_feed("joy 0 u=0 v=0");
        try
        {
            WithSettings((main, settings, form, errors) =>
            {
                using var answers = When(f => f.GetType().Name == "MessageBoxForm",
                    f => f.Controls.OfType<Button>().First(b => b.Text == "Yes" || b.Text == "OK").PerformClick(), errors, repeat: true);
                When(f => f is ControllerDetectDialog, f =>
                {
                    var list = f.Controls.OfType<ListView>().Single();
                    Get<CheckBox>(f, "_chkShowAll").Checked = true;
                    f.Controls.OfType<Button>().Single(b => b.Text == Strings.SettingsControllerDetectStart).PerformClick();
                    winput_feed("joy 0 buttons=1 u=0 v=0");
                    Pump(() => list.CheckedItems.Count == 1, 3000);
                    winput_feed("joy 0 u=0 v=0");
                    f.Controls.OfType<Button>().Single(b => b.Text == Strings.Ok).PerformClick();
                }, errors);
                When(f => f is HidHideTargetMultiSelectDialog, f =>
                {
                    var row = f.Controls.OfType<ListView>().Single().Items[0];
                    row.Checked = row.Selected = true;
                    Get<CheckBox>(f, "_chkLV").Checked = true;
                    Get<NumericUpDown>(f, "_numDzL").Value = 20;
                    Get<Button>(f, "_btnOk").PerformClick();
                }, errors);
                Get<CheckBox>(form, "_chkEnableHidHide").Checked = true;

                // Button 2 (Circle), left stick full up and 10 % right: inverted, and inside the 20 % deadzone.
                winput_feed("joy 0 buttons=2 x=36000 y=0 u=0 v=0");
                Pump(() => Ds4().Item1 == DualShock4Button.Circle, 5000);
                joystick = Ds4();
                winput_feed("pad 0 buttons=A lx=-32768");
                Pump(() => false, 600);
                afterPad = Ds4();
                hidden = File.ReadAllLines(hidHideState);

                Get<Button>(form, "_btnHidHideTargetReset").PerformClick();
                reset = File.ReadAllLines(hidHideState);
                form.Close();
            });
        }
        finally
        {
            winput_feed("pad 0 off");
            winput_feed("joy 0 off");
            MainSettingsManager.SetVirtualSlotsWorking(null);
            created.ForEach(File.Delete);
            File.Delete(hidHideState);
            Directory.Delete(Registry, true);
        }
        Assert.Equal(((DualShock4Button?)DualShock4Button.Circle, (byte?)127, (byte?)255), joystick);
        Assert.Equal(joystick, afterPad);
        Assert.Equal("cloak on", hidden[0]);
        Assert.Contains(hidden, l => l.StartsWith("app "));
        Assert.Equal("cloak off", reset[0]);
    }
}
