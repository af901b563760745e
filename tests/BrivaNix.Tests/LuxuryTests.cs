using System.Drawing;
using System.Reflection;
using System.Text.Json;
using BrivaNix;
using BrivaNix.AppSettings;
using HudPreviewMode = BrivaNix.HudSettingsForm.HudPreviewMode;

namespace BrivaNix.Tests;

public class LuxuryTests : IDisposable
{
    /// <summary>
    /// Every profile and file created here is recorded, so Dispose can remove it.
    /// </summary>
    private readonly List<string> _profiles = new();
    private readonly List<string> _files = new();

    private void UseProfile()
    {
        string name = "luxtest_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        _profiles.Add(name);
        ProfileContext.SetActiveProfile(name);
    }

    private string TempFile(string ext)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);
        _files.Add(path);
        return path;
    }

    public void Dispose()
    {
        ProfileContext.SetActiveProfile(null);
        // Each delete has its own try, so one failure does not stop the rest.
        foreach (var p in _profiles) try { Directory.Delete(AppPaths.GetProfileDir(p), true); } catch { }
        foreach (var f in _files) try { File.Delete(f); } catch { }
    }

    // The editor's preset buttons call this private method of the first-commit preset part.
    private static void ApplyPreset(LuxuryChallengerForm form, string key, bool allModes)
        => typeof(LuxuryChallengerForm).GetMethod("ApplyPresentationPreset", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(form, new object[] { key, allModes });

    /// <summary>
    /// Reads the active profile's saved config straight from disk.
    /// </summary>
    private static HudLuxuryChallengerConfig Saved()
        => JsonSerializer.Deserialize<HudLuxuryChallengerConfig>(File.ReadAllText(ProfileContext.ActiveHudLuxuryChallengerConfigPath))!;

    [Fact]
    public void NamedAndGeneratedPresetsAreSavedToTheModeTheyWereAppliedTo()
    {
        UseProfile();
        using (var form = new LuxuryChallengerForm(HudPreviewMode.Hyper))
        {
            // false applies the preset to the form's own mode only.
            ApplyPreset(form, "l2_neon_blue", false);
            form.SaveConfig();
        }
        using (var form = new LuxuryChallengerForm(HudPreviewMode.Ultra))
        {
            ApplyPreset(form, "l3_v05", false);
            form.SaveConfig();
        }

        var cfg = Saved();
        Assert.Equal("Consolas", cfg.Text.Hyper.FontName);
        Assert.True(cfg.Text.Hyper.Bold && cfg.Glow.Hyper.Enabled);
        Assert.Equal(Color.FromArgb(190, 78, 222, 255).ToArgb(), cfg.Glow.Hyper.Brush.Stops[0].Argb);
        // Default keeps its empty font name, since the preset touched only Hyper.
        Assert.Equal("", cfg.Text.Default.FontName);

        // The generated key gives the same look each time it is applied.
        var text = new HudLuxuryChallengerModeTextSettings();
        var outline = new HudLuxuryChallengerModeOutlineSettings();
        var glow = new HudLuxuryChallengerModeGlowSettings();
        var db = new HudLuxuryChallengerModeDoubleBorderSettings();
        // Applies the same generated key to fresh objects for comparison.
        typeof(LuxuryChallengerForm).GetMethod("ApplyVisualPresentationPreset", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { text, outline, glow, db, "l3_v05" });
        // Compared through JSON, field by field, against what was saved for Ultra.
        Assert.Equal(JsonSerializer.Serialize(new object[] { text, outline, glow, db }),
            JsonSerializer.Serialize(new object[] { cfg.Text.Ultra, cfg.Outline.Ultra, cfg.Glow.Ultra, cfg.DoubleBorder.Ultra }));
        // Default's fill differs, so the preset reached only Ultra.
        Assert.NotEqual(JsonSerializer.Serialize(cfg.Text.Default.FillBrush), JsonSerializer.Serialize(cfg.Text.Ultra.FillBrush));
    }

    [Fact]
    public void ThemeSavedToTheLibraryLoadsIntoAnotherProfileWithItsFiles()
    {
        UseProfile();
        var start = new HudLuxuryChallengerConfig();
        start.Image.Default.ImagePath = "icons/hud/lux.png";
        // Three bytes, not a real image; only the copy into the new profile is checked.
        File.WriteAllBytes(Path.Combine(ProfileContext.ActiveHudIconsDir, "lux.png"), new byte[] { 7, 8, 9 });
        File.WriteAllText(ProfileContext.ActiveHudLuxuryChallengerConfigPath, JsonSerializer.Serialize(start));
        string zip;
        using (var form = new LuxuryChallengerForm())
        {
            // true applies the preset to every mode.
            ApplyPreset(form, "l4_prism", true);
            zip = form.SaveThemeToLibrary("luxtest_" + Guid.NewGuid().ToString("N"));
        }
        _files.Add(zip);

        // A fresh profile, so the PNG can only arrive through the theme zip.
        UseProfile();
        using (var form = new LuxuryChallengerForm())
        {
            form.LoadTheme(zip, null);
            form.SaveConfig();
        }
        var cfg = Saved();
        // Strength 6 and the Hyper double border come from l4_prism, which was applied to all
        // modes.
        Assert.Equal(6, cfg.Outline.Ultimate.Strength);
        Assert.True(cfg.DoubleBorder.Hyper.Enabled);
        Assert.Equal("icons/hud/lux.png", cfg.Image.Default.ImagePath);
        Assert.Equal(new byte[] { 7, 8, 9 }, File.ReadAllBytes(Path.Combine(ProfileContext.ActiveHudIconsDir, "lux.png")));
    }

    [Fact]
    public void ProtectedCreatorPackageIsAppliedOnlyWithItsPassword()
    {
        UseProfile();
        string package = TempFile(".usccreator");
        string packageId = "luxtest_" + Guid.NewGuid().ToString("N");
        // The creator cache entry for this package id is also registered for cleanup.
        _files.Add(Path.Combine(AppPaths.LuxuryThemesDir, "_CreatorCache", packageId + ".bin"));
        using (var form = new LuxuryChallengerForm())
        {
            ApplyPreset(form, "l5_fire_pulse", false);
            form.ExportCreatorPackage(package, true, "pw-1", "Maker", "", "Buyer", "", "", packageId, "");
        }

        UseProfile();
        using var target = new LuxuryChallengerForm();
        // Baseline saved so the failed import can be shown to leave the file unchanged.
        target.SaveConfig();
        string before = File.ReadAllText(ProfileContext.ActiveHudLuxuryChallengerConfigPath);

        Assert.Throws<InvalidOperationException>(() => target.ImportCreatorPackage(package, "wrong"));
        // The failed import leaves no link for the profile.
        Assert.False(LuxuryCreatorProtection.HasActiveLinkForCurrentProfile());
        Assert.Equal(before, File.ReadAllText(ProfileContext.ActiveHudLuxuryChallengerConfigPath));

        target.ImportCreatorPackage(package, "pw-1");
        Assert.True(LuxuryCreatorProtection.TryGetActiveUnifiedConfigForCurrentProfile(out var applied));
        Assert.Equal("Verdana", applied!.Text.Default.FontName);
        Assert.Equal(8, applied.Glow.Default.Strength);
        // A protected theme is neither saved in plain form nor put into the library.
        Assert.False(File.Exists(ProfileContext.ActiveHudLuxuryChallengerConfigPath));
        Assert.Throws<InvalidOperationException>(() => target.SaveConfig());
        Assert.Throws<InvalidOperationException>(() => target.SaveThemeToLibrary("x"));
    }

    [Fact]
    public void CreatorPackageRoundTripsInDebugAndReleaseForm()
    {
        var cfg = new HudLuxuryChallengerConfig { ThemeName = "T" };
        cfg.Outline.Hyper.Strength = 9;
        var payload = LuxuryCreatorPackage.BuildPayload(cfg, cfg.Text, new[] { ("icons/hud/a.wav", new byte[] { 1, 2, 3 }) });
        string path = TempFile(".usccreator");
        // Writing twice to one path can leave a .bak beside it, so that is registered for cleanup
        // as well.
        _files.Add(path + ".bak");
        foreach (bool release in new[] { false, true })
        {
            var env = release
                ? LuxuryCreatorPackage.CreateReleaseEnvelope("T", "C", "", "", "", "", "P", "", "secret", payload)
                : LuxuryCreatorPackage.CreateDebugEnvelope("T", "C", "", "", "", "", "P", "", payload);
            LuxuryCreatorPackage.WriteEnvelopeToFile(path, env);
            // The release form needs its password to read; the debug form is read with null.
            var back = LuxuryCreatorPackage.ReadPayload(LuxuryCreatorPackage.ReadEnvelopeFromFile(path), release ? "secret" : null);
            Assert.Equal(9, back.Unified!.Outline.Hyper.Strength);
            Assert.Equal(new byte[] { 1, 2, 3 }, Convert.FromBase64String(back.Assets[0].ContentBase64));
        }
        // After the loop the file holds the release form, so reading it without the password
        // throws.
        Assert.Throws<InvalidOperationException>(() => LuxuryCreatorPackage.ReadPayload(LuxuryCreatorPackage.ReadEnvelopeFromFile(path), null));
    }
}
