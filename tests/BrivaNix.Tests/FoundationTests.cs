using System.IO.Compression;
using BrivaNix.AppSettings;
using BrivaNix.Localization;

namespace BrivaNix.Tests;

public class FoundationTests
{
    private static string WriteLanguageFile(string code, string appTitle)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        // The smallest language file: _meta with format, code and name, plus one string entry.
        File.WriteAllText(path, "{\"_meta\":{\"format\":\"hsc-lang-v1\",\"code\":\"" + code + "\",\"name\":\"Test\"},"
            + "\"SettingsTranslationGroup\":\"" + appTitle + "\"}");
        return path;
    }

    [Fact]
    public void LanguageFileWhoseCodeLeavesTheFolderIsRefused()
    {
        // A code of "../escape" would put the file one folder above the user languages folder.
        string file = WriteLanguageFile("../escape", "x");
        try
        {
            Assert.False(LanguageManager.ImportLanguageFile(file, out string error));
            Assert.Contains("_meta.code", error);
            // Checks the parent folder, where a climbing code would have written its file.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(AppPaths.UserLanguagesDir)!, "escape.hslang")));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void MainSettingsSaveLoadAndRecoverFromBackup()
    {
        string path = AppPaths.MainSettingsPath;
        try
        {
            var first = new MainSettings { LanguageCode = "en-US" };
            first.Translation.Shortcut = "F20";
            (first.DisableAccessibilityShortcuts, first.ShowAllPressedStatesOnHud, first.HideTurboStateOnHud) = (false, false, true);
            MainSettingsManager.Save(first);
            var loaded = MainSettingsManager.Load();
            Assert.Equal("en-US", loaded.LanguageCode);
            Assert.Equal("F20", loaded.Translation.Shortcut);
            Assert.Equal((false, false, true), (loaded.DisableAccessibilityShortcuts, loaded.ShowAllPressedStatesOnHud, loaded.HideTurboStateOnHud));

            // This save leaves the en-US settings as the backup.
            MainSettingsManager.Save(new MainSettings { LanguageCode = "fr-FR" });
            Assert.Equal("fr-FR", MainSettingsManager.Load().LanguageCode);

            // A torn write of the main file falls back to the copy kept by the previous save.
            File.WriteAllText(path, "{ \"LanguageCode\": ");
            // The fallback gives en-US, not fr-FR, so the .bak holds the settings from before the
            // last save.
            Assert.Equal("en-US", MainSettingsManager.Load().LanguageCode);
        }
        finally
        {
            File.Delete(path);
            File.Delete(path + ".bak");
        }
    }

    [Fact]
    public void ZipEntryThatClimbsOutOfTheTargetIsRefused()
    {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string zip = root + ".zip";
        try
        {
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(archive.CreateEntry("profile.json").Open())) writer.Write("{}");
                // An entry name with ".." that would land beside the output folder.
                using (var writer = new StreamWriter(archive.CreateEntry("../evil.txt").Open())) writer.Write("x");
            }

            // The whole extraction fails with IOException rather than skipping the bad entry.
            Assert.Throws<IOException>(() => SafeZipExtractor.ExtractToDirectory(zip, Path.Combine(root, "out")));
            // Nothing is written outside the target, even though the first entry was valid.
            Assert.False(File.Exists(Path.Combine(root, "evil.txt")));
        }
        finally
        {
            File.Delete(zip);
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
