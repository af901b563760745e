using System.Windows.Forms;
using BrivaNix.AppSettings;
using Microsoft.Win32;

namespace BrivaNix.Tests;

public class SettingsDialogTests
{
    [Fact]
    public void AudioOutputDialogStoresDeviceAndMasterVolumeOnOkOnly()
    {
        // A device that is no longer present falls back to the default device.
        var settings = new MainSettings { AudioOutputDeviceKey = "directsound:" + Guid.NewGuid(), AudioMasterVolumePercent = 100 };

        using (var form = new AudioOutputSettingsForm(settings))
        {
            form.Show();
            form.Controls.OfType<NumericUpDown>().Single().Value = 150;
            form.Controls.OfType<Button>().Single(b => b.Text == Strings.Cancel).PerformClick();
        }
        Assert.Equal(100, settings.AudioMasterVolumePercent);

        using (var form = new AudioOutputSettingsForm(settings))
        {
            form.Show();
            form.Controls.OfType<NumericUpDown>().Single().Value = 150;
            form.Controls.OfType<Button>().Single(b => b.Text == Strings.Ok).PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }
        Assert.Equal(150, settings.AudioMasterVolumePercent);
        Assert.Equal("default", settings.AudioOutputDeviceKey);
    }

    [Fact]
    public void RunAtStartupWritesTheRunEntryAndRemovesIt()
    {
        try
        {
            StartupRegistration.Apply(true);
            using (var key = Registry.CurrentUser.OpenSubKey(StartupRegistration.RunKeyPath))
                Assert.Contains(Application.ExecutablePath, key?.GetValue(StartupRegistration.ValueName) as string ?? "");

            StartupRegistration.Apply(false);
            using (var key = Registry.CurrentUser.OpenSubKey(StartupRegistration.RunKeyPath))
                Assert.Null(key?.GetValue(StartupRegistration.ValueName));
        }
        finally
        {
            StartupRegistration.Apply(false);
        }
    }
}
