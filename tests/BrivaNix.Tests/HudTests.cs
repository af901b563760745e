using System.Drawing;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using BrivaNix;
using BrivaNix.AppSettings;

namespace BrivaNix.Tests;

public class HudTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own profile.
    /// </summary>
    private readonly string _profile = "hudtest_" + Guid.NewGuid().ToString("N").Substring(0, 8);

    public HudTests() => ProfileContext.SetActiveProfile(_profile);

    public void Dispose()
    {
        ProfileContext.SetActiveProfile(null);
        // Cleanup errors are ignored so they cannot fail the test.
        try { Directory.Delete(AppPaths.GetProfileDir(_profile), true); } catch { }
    }

    /// <summary>
    /// Depth-first list of every nested control, each child placed before its own descendants.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    private static Color Pixel(HyperHudForm hud, int x = 4, int y = 4)
    {
        // Paints off-screen into a 360×90 bitmap and samples (4,4), near the corner, where the
        // background shows.
        using var bmp = new Bitmap(360, 90);
        using (var g = Graphics.FromImage(bmp)) hud.PaintHud(g, new Rectangle(0, 0, 360, 90));
        return bmp.GetPixel(x, y);
    }

    [Fact]
    public void Form1HudOptionsReachTheOverlay()
    {
        using var hud = new HyperHudForm { StartPosition = FormStartPosition.Manual };
        // The calls Form1 makes (ApplyHudCacheToForm, UpdateHudOptionsFromUi, runtime text).
        hud.IdleColor = Color.FromArgb(10, 20, 30);
        hud.ActiveColor = Color.FromArgb(200, 0, 0);
        hud.IdleOpacityPercent = 40;
        hud.ActiveOpacityPercent = 100;
        hud.AbbreviateModifiers = true;
        hud.SetModes(false, true);
        hud.SetLocked(true);
        hud.SetTriggerState(Keys.F13, false, Keys.F14, false);
        // With the trigger released, the idle opacity applies: 40% gives 0.4.
        Assert.Equal(0.4, hud.Opacity, 2);
        Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), Pixel(hud).ToArgb());

        hud.SetTriggerState(Keys.F13, true, Keys.F14, false);
        hud.SetLastActionText("SHIFT + CTRL + Z");
        Assert.Equal(1.0, hud.Opacity, 2);
        Assert.Equal(Color.FromArgb(200, 0, 0).ToArgb(), Pixel(hud).ToArgb());
        // With AbbreviateModifiers on, "SHIFT + CTRL + Z" shows as "SC+Z".
        Assert.Equal(Strings.ModeNameHyper + " F13\nSC+Z", hud.DisplayText);
        Assert.True(hud.Locked);

        // Releasing the trigger clears the action unless AlwaysShowLastAction is on.
        hud.SetTriggerState(Keys.F13, false, Keys.F14, false);
        Assert.DoesNotContain("SC+Z", hud.DisplayText);
        hud.AlwaysShowLastAction = true;
        hud.SetTriggerState(Keys.F13, true, Keys.F14, false);
        hud.SetLastActionText("A");
        hud.SetTriggerState(Keys.F13, false, Keys.F14, false);
        Assert.EndsWith("\nA", hud.DisplayText);

        hud.SetModes(true, false);
        // The empty text is painted entirely in the TransparencyKey colour.
        Assert.Equal("", hud.DisplayText);
        Assert.Equal(hud.TransparencyKey.ToArgb(), Pixel(hud).ToArgb());
    }

    [Fact]
    public void HudSettingsChangesApplyLiveAndDiscardRestores()
    {
        using var hud = new HyperHudForm { StartPosition = FormStartPosition.Manual };
        hud.Bounds = new Rectangle(100, 100, 360, 90);
        hud.IdleOpacityPercent = 60;
        using var dlg = new HudSettingsForm(hud);
        T Find<T>(string name) where T : Control => (T)dlg.Controls.Find(name, true)[0];

        Find<NumericUpDown>("numIdleOpacity").Value = 25;
        Find<CheckBox>("chkLuxury").Checked = true;
        Find<NumericUpDown>("numX").Value = 300;
        Assert.Equal(25, hud.IdleOpacityPercent);
        Assert.True(hud.UltimateLuxuryEnabled);
        Assert.Equal(300, hud.Left);
        // Each control change reaches the HUD at once and marks the dialog dirty.
        Assert.True(dlg.IsDirty());

        // Puts back the HUD values held when the dialog opened, as well as the controls.
        dlg.DiscardChanges();
        Assert.Equal(60, hud.IdleOpacityPercent);
        Assert.False(hud.UltimateLuxuryEnabled);
        Assert.Equal(100, hud.Left);
        Assert.Equal(60, Find<NumericUpDown>("numIdleOpacity").Value);
        Assert.False(dlg.IsDirty());
    }

    [Fact]
    public void ChallengerConfigSavedToProfileIsReadBackAndRereadOnChange()
    {
        var cfg = new HudLuxuryChallengerConfig { ThemeName = "T1" };
        cfg.Outline.Ultimate.Strength = 7;
        cfg.Glow.Ultimate.Override = true;
        cfg.Text.Hyper.FontSize = 31f;
        // Argb -1 is 0xFFFFFFFF (opaque white) and -256 is 0xFFFFFF00 (opaque yellow).
        cfg.Text.Ultimate.FillBrush = new HudLuxuryBrushSpec { Type = HudLuxuryBrushType.LinearGradient, Stops = { new() { Position = 0, Argb = -1 }, new() { Position = 1, Argb = -256 } } };
        // -16777216 is 0xFF000000, opaque black.
        cfg.Outline.Ultimate.Brush = new HudLuxuryBrushSpec { Type = HudLuxuryBrushType.RadialGradient, Stops = { new() { Position = 0, Argb = -1 }, new() { Position = 1, Argb = -16777216 } } };
        // unchecked is needed because 0xFF112233 is above int.MaxValue as a literal.
        cfg.Background.Ultimate = new HudLuxuryChallengerModeBackgroundSettings { Override = true, ColorOverride = true, Argb = unchecked((int)0xFF112233), OpacityPercent = 100 };
        string path = ProfileContext.ActiveHudLuxuryChallengerConfigPath;
        File.WriteAllText(path, JsonSerializer.Serialize(cfg));

        using var hud = new HyperHudForm { StartPosition = FormStartPosition.Manual };
        var read = hud.GetChallengerConfig();
        Assert.Equal("T1", read.ThemeName);
        Assert.Equal(7, read.Outline.Ultimate.Strength);
        Assert.True(read.Glow.Ultimate.Override);
        Assert.Equal(31f, read.Text.Hyper.FontSize);

        // Ultimate with luxury on paints the config's background.
        hud.UltimateLuxuryEnabled = true;
        hud.LuxuryDoubleBorder = false;
        hud.LuxuryChallengerEnabled = true;
        hud.SetTriggerState(Keys.F13, true, Keys.F14, true);
        Assert.Equal(unchecked((int)0xFF112233), Pixel(hud).ToArgb());

        // A later save (newer last-write time) is picked up without any call.
        cfg.ThemeName = "T2";
        File.WriteAllText(path, JsonSerializer.Serialize(cfg));
        // Pushed 5 s ahead so the file reads as newer even if both writes fall within one
        // timestamp tick.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(5));
        Assert.Equal("T2", hud.GetChallengerConfig().ThemeName);

        // The theme editor opens modeless from the HUD settings dialog, and while it is open the
        // HUD shows its unsaved working copy.
        using var settings = new HudSettingsForm(hud);
        settings.Show();
        All(settings).OfType<Button>().Single(b => b.Text == Strings.HudSettingsLuxuryAdvanced).PerformClick();
        // The editor is owned by the settings dialog, which is why closing that dialog disposes it
        // below.
        var editor = settings.OwnedForms.OfType<LuxuryChallengerForm>().Single();
        var bold = (CheckBox)typeof(LuxuryChallengerForm).GetField("_chkBold", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(editor)!;
        bold.Checked = true;
        Assert.True(hud.GetChallengerConfig().Text.Default.Bold);
        // The file still has Bold off, so the HUD is showing the unsaved working copy.
        Assert.False(JsonSerializer.Deserialize<HudLuxuryChallengerConfig>(File.ReadAllText(path))!.Text.Default.Bold);
        bold.Checked = false;
        settings.Close();
        Assert.True(editor.IsDisposed);
    }

    [Fact]
    public void ChallengerLayerSoundIsAskedOfTheAudioEngineOnItsEvents()
    {
        // The sounds loop, so each request stays in the engine's loop list, where it is read.
        string dir = ProfileContext.ActiveHudIconsDir;
        // Empty files; only the paths and modes recorded in the loop list are checked.
        File.WriteAllText(Path.Combine(dir, "common.wav"), "");
        File.WriteAllText(Path.Combine(dir, "enter.wav"), "");
        var cfg = new HudLuxuryChallengerConfig();
        var s = cfg.Sound.Hyper;
        s.Override = s.Enabled = s.UsePerTriggerSounds = s.EnableAdvancedOptions = s.LoopEnabled = true;
        // The 60 s interval and cooldown keep anything from repeating while the test runs.
        s.LoopIntervalMs = 60000;
        s.PlaybackMode = "overlap";
        s.RelPath = "icons/hud/common.wav";
        s.TriggerOnEnterHyper = true;
        s.RelPathOnEnterHyper = "icons/hud/enter.wav";
        s.PlaybackModeOnEnterHyper = "restart";
        s.TriggerOnAction = true;
        s.CooldownMsOnAction = 60000;
        File.WriteAllText(ProfileContext.ActiveHudLuxuryChallengerConfigPath, JsonSerializer.Serialize(cfg));

        var loops = (System.Collections.IList)typeof(HudAudioEngine).GetField("_loops", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // Reads a public field from the single loop entry; Single fails if there are zero or
        // several loops.
        object Asked(string field) => loops.Cast<object>().Select(l => l.GetType().GetField(field)!.GetValue(l)).Single();
        using var hud = new HyperHudForm { StartPosition = FormStartPosition.Manual };
        hud.LuxuryChallengerEnabled = true;
        try
        {
            // Entering Hyper plays its own file and mode (enter comes before the mode change).
            hud.SetTriggerState(Keys.F13, true, Keys.F14, false);
            Assert.Equal(Path.Combine(dir, "enter.wav"), Asked("AbsPath"));
            Assert.Equal(HudAudioPlaybackBehavior.Restart, Asked("Behavior"));
            Assert.Equal(60000, Asked("LoopIntervalMs"));

            // An action with no file of its own falls back to the common one in the common mode,
            // then waits out its cooldown.
            hud.SetLastActionText("A");
            Assert.Equal(Path.Combine(dir, "common.wav"), Asked("AbsPath"));
            Assert.Equal(HudAudioPlaybackBehavior.Overlap, Asked("Behavior"));
            // Leaving the layer stops the loop it started.
            hud.SetTriggerState(Keys.F13, false, Keys.F14, false);
            Assert.Empty(loops);
            hud.SetTriggerState(Keys.F13, true, Keys.F14, false);
            // Clears the enter loop, so "B" below can only add a loop if the action cooldown
            // allowed it.
            HudAudioEngine.StopByPrefix("hud:challenger");
            hud.SetLastActionText("B");
            // Still empty, since "B" falls within the 60 s cooldown started by "A".
            Assert.Empty(loops);
        }
        finally
        {
            // The loop list is static, so a leftover loop would reach other tests.
            HudAudioEngine.StopByPrefix("hud:challenger");
        }
    }

    [Fact]
    public void AudioEngineRefusesNonWav()
    {
        string path = Path.Combine(ProfileContext.ActiveHudIconsDir, "not_a_wav.wav");
        File.WriteAllText(path, "not a wave file");
        Assert.False(HudAudioEngine.PlayWav(path, HudAudioPlaybackBehavior.Overlap, "test"));
        // An invalid file and a missing path are both refused with false, not an exception.
        Assert.False(HudAudioEngine.PlayWav(path + ".missing", HudAudioPlaybackBehavior.Overlap, "test"));
    }
}
