using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrivaNix;
using BrivaNix.AppSettings;
using BrivaNix.Localization;
using BrivaNix.Translation;

namespace BrivaNix.Tests;

/// <summary>
/// The runtime starts the translation host built beside the app, against a data folder made here
/// (XDG_DATA_HOME): Local State naming the TranslateKit stand-in and one en_ja pack. The app's own
/// language is Japanese (its shipped language file), so Japanese text goes out to the target.
/// </summary>
public sealed class TranslationTests : IDisposable
{
    private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "usc-translation-" + Guid.NewGuid().ToString("N"));
    private readonly string _evidence = Path.Combine(AppContext.BaseDirectory, "Settings", "Translation", "chrome-confirmed-ready-pairs.json");
    private readonly string _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public TranslationTests()
    {
        string userData = Path.Combine(_dataHome, "Google", "Chrome", "User Data");
        string pack = Path.Combine(userData, "TranslateKit", "en_ja");
        Directory.CreateDirectory(pack);
        File.WriteAllText(Path.Combine(pack, "words.tsv"), "hello\tこんにちは\nworld\t世界\n");
        string library = Path.Combine(userData, "TranslateKit", "libtranslatekit.so");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "libtranslatekit.so"), library);
        var packages = new Dictionary<string, string> { ["en_ja_path"] = pack };
        File.WriteAllText(Path.Combine(userData, "Local State"), JsonSerializer.Serialize(new
        {
            on_device_translation = new { translate_kit_binary_path = library, translate_kit_packages = packages }
        }));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        File.Delete(_evidence);
        LanguageManager.Initialize("");   // as a fresh install starts: the shipped ja-JP
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        Directory.Delete(_dataHome, recursive: true);
        File.Delete(_evidence);
    }

    [Fact]
    public void SelectionIsTranslatedOrReportedAsNeedingDownload()
    {
        var settings = new MainSettings();
        settings.Translation.Enabled = true;
        settings.Translation.DefaultTargetLanguage = "en";
        // An older install's evidence file: a flat dictionary of confirmed pairs.
        Directory.CreateDirectory(Path.GetDirectoryName(_evidence));
        File.WriteAllText(_evidence, "{\"ja|fr\":{\"Source\":\"ja\",\"Target\":\"fr\",\"ConfirmedAtUtc\":\"2025-01-01T00:00:00+00:00\",\"Evidence\":\"\"}}");
        string empty = "-", installed = null, missing = null;
        OnUiThread(async () =>
        {
            using var runtime = new TranslationRuntimeController(settings, () => { });
            await runtime.TranslateSelectionAsync("");
            empty = Shown();
            await runtime.TranslateSelectionAsync("こんにちは 世界");
            installed = Shown();
            settings.Translation.DefaultTargetLanguage = "de";
            await runtime.TranslateSelectionAsync("こんにちは 世界");
            missing = Shown();
        });

        Assert.Null(empty);
        Assert.Equal("hello world", installed);
        Assert.True(ChromeConfirmedReadyPairStore.IsConfirmedReady("ja", "en"));
        Assert.True(ChromeConfirmedReadyPairStore.IsConfirmedReady("ja", "fr"));
        Assert.Equal(Strings.TranslationModelDownloadRequired + Environment.NewLine + "ja → de", missing);
    }

    [Fact]
    public void SettingsDialogTestBoxTranslatesThroughTheHost()
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        var main = new Form1();
        string shown = null;
        try
        {
            var settings = (MainSettings)typeof(Form1).GetField("mainSettings", Private).GetValue(main);
            settings.Translation.DefaultTargetLanguage = "en";
            settings.Translation.LastTargetLanguage = "";
            OnUiThread(async () =>
            {
                using var dialog = new TranslationSettingsForm(main, settings, main.GetTranslationRuntime(), () => { });
                dialog.Show();
                // The shortcut list starts with the unset entry, which makes the shortcut blank again.
                var shortcut = (ComboBox)typeof(TranslationSettingsForm).GetField("_cmbShortcut", Private).GetValue(dialog);
                shortcut.SelectedItem = "F13";
                Assert.Equal("F13", settings.Translation.Shortcut);
                shortcut.SelectedIndex = 0;
                Assert.Equal(("", Strings.ComboUnset), (settings.Translation.Shortcut, shortcut.Text));
                ((TextBox)typeof(TranslationSettingsForm).GetField("_txtTest", Private).GetValue(dialog)).Text = "こんにちは 世界";
                dialog.Controls.OfType<GroupBox>().SelectMany(g => g.Controls.OfType<Button>())
                    .First(b => b.Text == Strings.TranslationTestGroup).PerformClick();
                for (int i = 0; i < 400 && Shown() is null or "…"; i++)
                    await Task.Delay(25);
                shown = Shown();
            });
        }
        finally
        {
            typeof(Form1).GetMethod("Form1_FormClosed", Private).Invoke(main, new object[] { null, null });
            main.Dispose();
        }

        Assert.Equal("hello world", shown);
    }

    // The text the result window shows (its own _text), or null with no window.
    private static string Shown() => Application.OpenForms.OfType<TranslationResultWindow>().SingleOrDefault() is { } w
        ? (string)typeof(TranslationResultWindow).GetField("_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w) : null;

    /// <summary>
    /// Runs the body with a Windows Forms synchronization context and pumps messages until it ends,
    /// as the app's UI thread runs it (one UI thread: Mono's X11 driver does not share windows
    /// between message loops of several threads).
    /// </summary>
    private static void OnUiThread(Func<Task> body)
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            Task task = body();
            while (!task.IsCompleted)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            task.GetAwaiter().GetResult();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }
}
