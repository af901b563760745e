using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BrivaNix.AppSettings;
using BrivaNix.Controllers;
using BrivaNix.Localization;
using Microsoft.Win32;

namespace BrivaNix.Tests;

public class SettingsDialogTests
{
    [DllImport("libwinput.so")] private static extern int winput_feed(string line);

    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    internal static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, Private).GetValue(o);
    /// <summary>
    /// The overload is chosen by each argument's runtime type, so a null argument throws here.
    /// </summary>
    internal static object Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, Private, null, args.Select(a => a.GetType()).ToArray(), null).Invoke(o, args);

    /// <summary>
    /// A direct mouse-down, which the shortcut boxes take as the start of capture.
    /// </summary>
    private static void Click(Control c) => Call(c, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 2, 2, 0));

    // Raises what a user's pick in the list raises.
    private static void Commit(ComboBox combo, Func<object, bool> pick)
    {
        combo.SelectedItem = combo.Items.Cast<object>().First(pick);
        // Setting SelectedItem from code does not raise SelectionChangeCommitted, so it is raised
        // here by hand.
        Call(combo, "OnSelectionChangeCommitted", EventArgs.Empty);
    }

    // Runs act on the first shown form that pick accepts (on each, if repeat), from within the
    // modal loop that shows it.
    internal static Timer When(Func<Form, bool> pick, Action<Form> act, List<Exception> errors, bool repeat = false)
    {
        // The timer ticks on the UI thread, so it also runs inside a modal dialog's message loop.
        var timer = new Timer { Interval = 20 };
        timer.Tick += (_, __) =>
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && pick(f));
            if (form == null) return;
            // A one-shot timer stops before act, so a dialog that act opens modally is not handled
            // again.
            if (!repeat) timer.Dispose();
            try { act(form); }
            catch (Exception ex) { errors.Add(ex); form.Close(); }
        };
        timer.Start();
        return timer;
    }

    // The main window as Program.Main creates it; its Settings button opens the dialog, which drive
    // works and closes. Closing the main window, its questions are answered Yes.
    internal static void WithSettings(Action<Form1, MainSettings, SettingsForm, List<Exception>> drive, Action<Form1, MainSettings> after = null)
    {
        var errors = new List<Exception>();
        var main = new Form1();
        try
        {
            // Registered first, because ShowSettingsDialog blocks until the dialog closes.
            When(f => f is SettingsForm, f => drive(main, Get<MainSettings>(main, "mainSettings"), (SettingsForm)f, errors), errors);
            Call(main, "ShowSettingsDialog");
            // Runs only after the dialog has closed.
            after?.Invoke(main, Get<MainSettings>(main, "mainSettings"));
        }
        finally
        {
            // Every question asked on close is answered Yes. The timer is disposed once Close
            // returns.
            using (When(f => f.GetType().Name == "MessageBoxForm", f => f.Controls.OfType<Button>().First(b => b.Text == "Yes").PerformClick(), errors, repeat: true))
                main.Close();
            main.Dispose();
        }
        // The first error is thrown only after the window is disposed.
        if (errors.Count > 0) throw errors[0];
    }

    [Fact]
    public void TogglesApplyAtOnceAndMarkDirtyAndCancelRestoresThem()
    {
        var toggles = new (string box, Func<MainSettings, bool> value)[]
        {
            ("_chkEnableXInput", s => s.EnableXInput), ("_chkEnableHid", s => s.EnableHid),
            ("_chkKillMappedInputs", s => s.KillMappedInputs), ("_chkBlockUnassignedInputs", s => s.BlockUnassignedInputsInLayers),
            ("_chkPassthroughNormal", s => s.PassthroughUnassignedInNormal), ("_chkPassthroughHyper", s => s.PassthroughUnassignedInHyper),
            ("_chkPassthroughUltra", s => s.PassthroughUnassignedInUltra), ("_chkPassthroughUltimate", s => s.PassthroughUnassignedInUltimate),
            ("_chkInvertLVertical", s => s.InvertLeftStickVertical), ("_chkInvertLHorizontal", s => s.InvertLeftStickHorizontal),
            ("_chkInvertRVertical", s => s.InvertRightStickVertical), ("_chkInvertRHorizontal", s => s.InvertRightStickHorizontal),
        };
        bool[] before = null, toggled = null, restored = null;
        string title = null;
        bool appliedInvert = false, restoredInvert = false;
        WithSettings((main, settings, form, errors) =>
        {
            before = toggles.Select(t => t.value(settings)).ToArray();
            foreach (var t in toggles)
            {
                var box = Get<CheckBox>(form, t.box);
                box.Checked = !box.Checked;
            }
            toggled = toggles.Select(t => t.value(settings)).ToArray();
            // The stick inversion reaches the pads only through the main window's apply.
            appliedInvert = Get<ControllerManager>(main, "controllerManager").InvertLeftStickVertical == settings.InvertLeftStickVertical;
            title = form.Text;
            form.Close();   // the dialog's close box is its Cancel
        }, (main, settings) =>
        {
            restored = toggles.Select(t => t.value(settings)).ToArray();
            restoredInvert = Get<ControllerManager>(main, "controllerManager").InvertLeftStickVertical == settings.InvertLeftStickVertical;
        });
        Assert.Equal(before.Select(b => !b), toggled);
        Assert.True(appliedInvert);
        // The " *" after the title marks unsaved changes.
        Assert.Equal(Strings.SettingsTitle + " *", title);
        Assert.Equal(before, restored);
        Assert.True(restoredInvert);
        // Closing with Cancel leaves no autosave behind.
        Assert.False(MainSettingsManager.AutoSaveExists());
    }

    // A complete language file (every text given) in which each text reads text.
    private static string LanguageFile(string code, string text)
    {
        // Every public static string in Strings gets an entry, so the file counts as complete.
        var texts = typeof(Strings).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(string)).ToDictionary(p => p.Name, p => (object)text);
        texts["_meta"] = new Dictionary<string, string> { ["format"] = "hsc-lang-v1", ["code"] = code, ["name"] = code };
        string path = Path.Combine(Path.GetTempPath(), code + ".json");
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(texts));
        return path;
    }

    [Fact]
    public void ImportedLanguagesAreListedAndChoosingOneSwitchesTheTexts()
    {
        string a = LanguageFile("xx-A", "aa"), b = LanguageFile("xx-B", "bb");
        string[] listed = null;
        string afterImport = null, afterChoice = null;
        string desktop = Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR"), before = LanguageManager.CurrentCode;
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.GetTempPath());   // the file dialog opens there
        try
        {
            WithSettings((main, settings, form, errors) =>
            {
                var combo = Get<ComboBox>(form, "_comboLanguage");
                foreach (var file in new[] { a, b })
                {
                    When(f => f.GetType().Name == "DialogForm", f =>
                    {
                        // The file name box is the plain ComboBox that is still empty.
                        f.Controls.OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.Text == "").Text = file;
                        f.Controls.OfType<Button>().Single(x => x.Text == "Open").PerformClick();
                    }, errors);
                    Get<Button>(form, "_btnImportLang").PerformClick();
                }
                listed = combo.Items.Cast<LanguageInfo>().Select(l => l.Code).ToArray();
                afterImport = Get<Label>(form, "_lblLanguage").Text;
                Commit(combo, x => ((LanguageInfo)x).Code == "xx-A");
                afterChoice = Get<Label>(form, "_lblLanguage").Text;
                form.Close();
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
            foreach (var code in new[] { "xx-A", "xx-B" })
                File.Delete(Path.Combine(AppPaths.UserLanguagesDir, code + ".hslang"));
            File.Delete(a);
            File.Delete(b);
            // Puts the earlier language back, so later tests read the usual texts.
            LanguageManager.ChangeLanguage(before);
        }
        Assert.Contains("ja-JP", listed);   // the language file shipped beside the exe
        Assert.Contains("xx-A", listed);
        Assert.Contains("xx-B", listed);
        // The last language imported is the active one.
        Assert.Equal("bb", afterImport);
        Assert.Equal("aa", afterChoice);
    }

    [Fact]
    public void TrayRestoreShortcutIsCapturedFromAKeyChord()
    {
        string captured = null, shown = null, kept = null;
        WithSettings((main, settings, form, errors) =>
        {
            Click(Get<TextBox>(form, "_txtTrayRestoreShortcut"));
            foreach (var line in new[] { "down LControlKey", "down F9", "up F9", "up LControlKey" })
                winput_feed(line);
            captured = settings.TrayRestoreShortcut;
            shown = Get<TextBox>(form, "_txtTrayRestoreShortcut").Text;
            Get<Button>(form, "_btnSave").PerformClick();
        }, (main, settings) => kept = settings.TrayRestoreShortcut);
        // The held Ctrl was pressed first, yet it is stored after the key: "F9+LControlKey".
        Assert.Equal("F9+LControlKey", captured);
        Assert.Equal(captured, shown);
        Assert.Equal(captured, kept);
    }

    [Fact]
    public void HidHideTargetsAndTheirOptionsAreStoredOneToFourChosen()
    {
        int mostChecked = 0;
        bool okWithNone = true;
        string target = null;
        ControllerPerDeviceSettings options = null;
        WithSettings((main, settings, form, errors) =>
        {
            // Five slots are offered, one more than the four the dialog accepts.
            MainSettingsManager.SetVirtualSlotsWorking(new MainSettingsManager.VirtualSlotsSettings
            {
                Slots = Enumerable.Range(1, 5).Select(i => new MainSettingsManager.VirtualSlot { SlotId = i, DisplayName = "Pad " + i, DeviceVidPid = "VID1234_PID000" + i }).ToList()
            });
            When(f => f is HidHideTargetMultiSelectDialog, f =>
            {
                var list = f.Controls.OfType<ListView>().Single();
                foreach (ListViewItem row in list.Items) row.Checked = true;
                mostChecked = list.CheckedItems.Count;
                foreach (ListViewItem row in list.Items) row.Checked = false;
                okWithNone = Get<Button>(f, "_btnOk").Enabled;
                // Rows 0 and 2 are chosen. Row 2 is the selected one, so the options edited below
                // belong to PID0003.
                list.Items[0].Checked = list.Items[2].Checked = true;
                list.Items[2].Selected = true;
                Get<NumericUpDown>(f, "_numDzL").Value = 12;
                Get<CheckBox>(f, "_chkLV").Checked = true;
                Get<CheckBox>(f, "_chkSwapSticks").Checked = true;
                Click(Get<TextBox>(f, "_txtCameraShortcut"));
                winput_feed("down F8");
                winput_feed("up F8");
                Get<Button>(f, "_btnOk").PerformClick();
            }, errors);
            // Choosing MANUAL opens the multi-select dialog, whose handler is already registered.
            Commit(Get<ComboBox>(form, "_comboHidHideTarget"), x => ((ControllerDeviceOption)x).Key == "MANUAL");
            target = settings.GetHidHideTargetDeviceForOutputType("DS4");
            settings.ControllerDeviceSettingsDS4.TryGetValue("VID1234_PID0003", out options);
            form.Close();
        });
        Assert.Equal(4, mostChecked);
        Assert.False(okWithNone);
        // Chosen devices are joined with "|" in list order.
        Assert.Equal("VID1234_PID0001|VID1234_PID0003", target);
        Assert.Equal((12, true, true, "F8"), (options.DeadzoneLeftStick, options.InvertLeftStickVertical, options.SwapAnalogSticks, options.CameraModeShortcut));
    }

    [Fact]
    public void AudioOutputDialogStoresDeviceAndMasterVolumeOnOkOnly()
    {
        // A device that is no longer present falls back to the default device.
        var settings = new MainSettings { AudioOutputDeviceKey = "directsound:" + Guid.NewGuid(), AudioMasterVolumePercent = 100 };

        using (var form = new AudioOutputSettingsForm(settings))
        {
            form.Show();
            form.Controls.OfType<NumericUpDown>().Single().Value = 150;
            // Cancel leaves the settings as they were.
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
        // The missing device is stored as "default" only when OK is pressed.
        Assert.Equal("default", settings.AudioOutputDeviceKey);
    }

    [Fact]
    public void RunAtStartupWritesTheRunEntryAndRemovesIt()
    {
        try
        {
            StartupRegistration.Apply(true);
            // The Run entry's value contains the path of the running executable.
            using (var key = Registry.CurrentUser.OpenSubKey(StartupRegistration.RunKeyPath))
                Assert.Contains(Application.ExecutablePath, key?.GetValue(StartupRegistration.ValueName) as string ?? "");

            StartupRegistration.Apply(false);
            using (var key = Registry.CurrentUser.OpenSubKey(StartupRegistration.RunKeyPath))
                Assert.Null(key?.GetValue(StartupRegistration.ValueName));
        }
        finally
        {
            // Removes the entry even when an assert above failed.
            StartupRegistration.Apply(false);
        }
    }
}
