using System.Runtime.InteropServices;
using System.Windows.Forms;
using BrivaNix;
using BrivaNix.AppSettings;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.DualShock4;

namespace BrivaNix.Tests;

// A WinMM joystick (fed through the native stand-in stubs/winput) reaches the virtual DS4 of the
// slot that holds its VID/PID; the stand-in joystick reports VID 0000 / PID 0000.
public class NonXInputRoutingTests
{
    [DllImport("libwinput.so")] private static extern int winput_feed(string line);

    private static DualShock4Report Report() => StandInBus.Connected.OfType<DualShock4Controller>().SingleOrDefault()?.LastReport;

    private static void Pump(Func<bool> done, int ms)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); System.Threading.Thread.Sleep(5); }
    }

    [Fact]
    public void JoystickOfAnEnabledDs4SlotDrivesThatVirtualDs4AndAnUnassignedOneDoesNot()
    {
        var created = new[] { AppPaths.MainSettingsPath, AppPaths.VirtualSlotsSettingsPath }.Where(p => !File.Exists(p)).ToList();
        var settings = MainSettingsManager.Load();
        settings.EnableVirtualX360Output = true;
        settings.VirtualOutputType = "DS4";
        MainSettingsManager.Save(settings);
        var slot = new MainSettingsManager.VirtualSlot { SlotId = 1, OutputType = "DS4", IsEnabled = true, DeviceVidPid = "VID0000_PID0000" };
        MainSettingsManager.SetVirtualSlotsWorking(new MainSettingsManager.VirtualSlotsSettings { Slots = { slot } });
        // Plugged in before start: turning virtual output on freezes WinMM to the pads present then.
        winput_feed("joy 0 u=0 v=0");
        var form = new Form1();
        try
        {
            // Right stick full right, button 2 (B, Circle on the DS4).
            winput_feed("joy 0 buttons=2 z=65535 u=0 v=0");
            Pump(() => Report() is { RightThumbX: 255, Buttons: DualShock4Button.Circle }, 5000);
            Assert.Equal((DualShock4Button.Circle, (byte)255, (byte)127), (Report()?.Buttons, Report()?.RightThumbX, Report()?.LeftThumbX));

            // The slot now holds another pad: this joystick's moves and buttons stay away.
            slot.DeviceVidPid = "VID054C_PID05C4";
            winput_feed("joy 0 buttons=1 x=0 u=0 v=0");
            Pump(() => false, 600);
            Assert.Equal((DualShock4Button.Circle, (byte)255, (byte)127), (Report().Buttons, Report().RightThumbX, Report().LeftThumbX));
        }
        finally
        {
            winput_feed("joy 0 off");
            slot.DeviceVidPid = "VID0000_PID0000";   // no unsaved slot edit to ask about on close
            form.Close();
            form.Dispose();
            MainSettingsManager.SetVirtualSlotsWorking(null);
            created.ForEach(File.Delete);
        }
        Assert.Empty(StandInBus.Connected);
    }
}
