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
    /// <summary>
    /// Feeds joystick, pad and key lines into the native input stubs.
    /// </summary>
    [DllImport("libwinput.so")] private static extern int winput_feed(string line);

    // Mono keeps HKLM in files under MONO_REGISTRY_PATH, read at the process's first registry use:
    // the tests' machine registry is a folder of their own, where a test makes the drivers present.
    private static readonly string Registry = Path.Combine(Path.GetTempPath(), "BrivaNix.Tests.registry." + System.Diagnostics.Process.GetCurrentProcess().Id);

    /// <summary>
    /// Runs before any other code in the test module, so the variable is set before the first
    /// registry use.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseOwnMachineRegistry() => Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);

    // Buttons and left stick of the virtual DS4's last report.
    private static (DualShock4Button?, byte?, byte?) Ds4()
    {
        // At most one virtual DS4 is connected. With none, or no report yet, all three values are
        // null.
        var r = StandInBus.Connected.OfType<DualShock4Controller>().SingleOrDefault()?.LastReport;
        return (r?.Buttons, r?.LeftThumbX, r?.LeftThumbY);
    }

    private static void Pump(Func<bool> done, int ms)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        // Gives up silently after ms. Callers assert on the captured values afterwards.
        while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); System.Threading.Thread.Sleep(5); }
    }

    [Fact]
    public void JoystickChosenInTheHidHideDialogsDrivesTheVirtualDs4ThroughItsOptionsAndAnUnchosenPadDoesNot()
    {
        // These service keys make both drivers appear installed in the tests' own registry.
        foreach (var driver in new[] { "hidhide", "vigembus" })
            Directory.CreateDirectory(Path.Combine(Registry, "LocalMachine", "system", "currentcontrolset", "services", driver));
        string hidHideState = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HidHideCLI.state");
        // Cleared first, so the later reads hold only this test's HidHide commands.
        File.Delete(hidHideState);
        // Only settings files that did not exist before the test are deleted at the end.
        var created = new[] { AppPaths.MainSettingsPath, AppPaths.VirtualSlotsSettingsPath }.Where(p => !File.Exists(p)).ToList();
        (DualShock4Button?, byte?, byte?) joystick = default, afterPad = default;
        DualShock4Button? mapped = null, inHyper = null;
        string[] hidden = null, reset = null;
        string sent = null;
        // The joystick is connected at rest before any dialog lists it.
        winput_feed("joy 0 u=0 v=0");
        try
        {
            // Chooses the first row. Options true turns on left vertical invert with a 20 % left
            // deadzone, while false leaves both off.
            void Target(bool options, List<Exception> errors) => When(f => f is HidHideTargetMultiSelectDialog, f =>
            {
                var row = f.Controls.OfType<ListView>().Single().Items[0];
                row.Checked = row.Selected = true;
                Get<CheckBox>(f, "_chkLV").Checked = options;
                Get<NumericUpDown>(f, "_numDzL").Value = options ? 20 : 0;
                Get<Button>(f, "_btnOk").PerformClick();
            }, errors);
            // Repeats, so every message box shown during the block is answered.
            Timer Answers(List<Exception> errors) => When(f => f.GetType().Name == "MessageBoxForm",
                f => f.Controls.OfType<Button>().First(b => b.Text == "Yes" || b.Text == "OK").PerformClick(), errors, repeat: true);
            WithSettings((main, settings, form, errors) =>
            {
                using var answers = Answers(errors);
                When(f => f is ControllerDetectDialog, f =>
                {
                    var list = f.Controls.OfType<ListView>().Single();
                    Get<CheckBox>(f, "_chkShowAll").Checked = true;
                    f.Controls.OfType<Button>().Single(b => b.Text == Strings.SettingsControllerDetectStart).PerformClick();
                    winput_feed("joy 0 buttons=1 u=0 v=0");
                    Pump(() => list.CheckedItems.Count == 1, 3000);
                    // The button is released before OK, so it is not still held when routing
                    // starts.
                    winput_feed("joy 0 u=0 v=0");
                    f.Controls.OfType<Button>().Single(b => b.Text == Strings.Ok).PerformClick();
                }, errors);
                // Both handlers are registered before the checkbox is ticked. Ticking it shows the
                // dialogs modally, and the handlers run inside their loops.
                Target(options: false, errors);
                Get<CheckBox>(form, "_chkEnableHidHide").Checked = true;

                // Options left at their defaults (none stored): button 1, mapped to K, sends K and is
                // killed on the virtual pad; unmapped button 3 (Square) passes.
                ((Form1.ButtonConfig[])Call(main, "GetTabConfigArray", Form1.UiMode.Normal, 0))[0] = new Form1.ButtonConfig
                {
                    Upper = new Form1.MappingSetting { Mode = Form1.KeyMode.KeyInput, KeyText = "WinMM:J1:B1" },
                    Lower = new Form1.MappingSetting { Mode = Form1.KeyMode.KeyInput, KeyText = "K" },
                };
                // The array was written directly, so the window reloads it to pick up the mapping.
                Call(main, "LoadConfigs", Form1.UiMode.Normal);
                Get<ComboBox>(main, "comboHyperKey").SelectedItem = "F13";
                MappingJobTests.Output();
                winput_feed("joy 0 buttons=1+3 u=0 v=0");
                // Button 1 is killed, so only Square shows up on the pad.
                Pump(() => Ds4().Item1 == DualShock4Button.Square, 5000);
                mapped = Ds4().Item1;
                winput_feed("joy 0 buttons=3 u=0 v=0");
                Get<Button>(form, "_btnSave").PerformClick();
            }, (main, settings) =>
            {
                // With the dialog closed, F13 holds HYPER, whose passthrough is off: button 3 is blocked.
                winput_feed("down F13");
                winput_feed("joy 0 buttons=3 x=0 u=0 v=0");
                Pump(() => Ds4().Item1 == 0, 5000);
                inHyper = Ds4().Item1;
                winput_feed("up F13");
                // A plain 300 ms wait for the key-up to be sent.
                Pump(() => false, 300);
                sent = MappingJobTests.Output();

                var errors = new List<Exception>();
                using var answers = Answers(errors);
                When(f => f is SettingsForm, form =>
                {
                    Target(options: true, errors);
                    Get<Button>(form, "_btnHidHideTargetSettings").PerformClick();

                    // Button 2 (Circle), left stick full up and 10 % right: inverted, and inside the 20 % deadzone.
                    winput_feed("joy 0 buttons=2 x=36000 y=0 u=0 v=0");
                    Pump(() => Ds4().Item1 == DualShock4Button.Circle, 5000);
                    joystick = Ds4();
                    // An XInput pad that was not chosen presses A and pushes fully left. The DS4
                    // report must not change.
                    winput_feed("pad 0 buttons=A lx=-32768");
                    Pump(() => false, 600);
                    afterPad = Ds4();
                    hidden = File.ReadAllLines(hidHideState);

                    // Reset turns the cloak off again.
                    Get<Button>(form, "_btnHidHideTargetReset").PerformClick();
                    reset = File.ReadAllLines(hidHideState);
                    form.Close();
                }, errors);
                Call(main, "ShowSettingsDialog");
                if (errors.Count > 0) throw errors[0];
            });
        }
        finally
        {
            // Devices, working slots, created files and the test registry are removed even when a
            // step fails.
            winput_feed("pad 0 off");
            winput_feed("joy 0 off");
            MainSettingsManager.SetVirtualSlotsWorking(null);
            created.ForEach(File.Delete);
            File.Delete(hidHideState);
            Directory.Delete(Registry, true);
        }
        Assert.Equal(DualShock4Button.Square, mapped);
        Assert.Equal((DualShock4Button)0, inHyper);
        Assert.Equal("down K\nup K\n", sent);
        // X: (36000 − 32768) / 32768 ≈ 9.9 % lies inside the 20 % deadzone, so it reads 127. Y = 0
        // is full up, and inverted it reads 255.
        Assert.Equal(((DualShock4Button?)DualShock4Button.Circle, (byte?)127, (byte?)255), joystick);
        Assert.Equal(joystick, afterPad);
        Assert.Equal("cloak on", hidden[0]);
        Assert.Contains(hidden, l => l.StartsWith("app "));
        Assert.Equal("cloak off", reset[0]);
    }
}
