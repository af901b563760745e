/*
 * Resolves the folder and file paths the settings code uses, under a Settings folder beside the
 * executable. Most directory getters create their folder on each read and ignore creation errors,
 * so callers get a path even if the folder could not be made. The translation root differs: it
 * throws instead. The settings root and translation root are computed once and cached in static
 * fields. Profile paths are rebuilt on each call from a sanitized folder name and checked to stay
 * inside the profiles folder.
 */
using System;
using System.IO;

namespace BrivaNix.AppSettings
{
    internal static class AppPaths
    {
        public const string CurrentProfileFolderName = "_Current";
        private static string? _settingsRootCache;

        public static string SettingsRoot
        {
            get
            {
                // The first read builds and caches the path. Later reads return the cached string
                // without re-creating the folder. A deleted Settings folder is still rebuilt when
                // a subfolder getter runs, since Directory.CreateDirectory also creates missing
                // parents.
                if (_settingsRootCache != null) return _settingsRootCache;

                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings");
                TryCreateDirectory_NoThrow(folder);
                _settingsRootCache = folder;
                return _settingsRootCache;
            }
        }

        // Backward-compatible name used by older code.
        public static string AppDataRoot => SettingsRoot;

        public static string MainSettingsPath => Path.Combine(SettingsRoot, "main.settings.json");
        private static readonly object TranslationPathGate = new();
        private static string? _translationRootCache;
        private static string _translationStorageMode = "UNRESOLVED";
        public static string TranslationRoot
        {
            get
            {
                // The unlocked read serves the cached case. The second check inside the lock stops
                // two threads that both missed from resolving twice. If EnsureTranslationDirectory
                // throws, the cache stays null and the next read tries again.
                if (_translationRootCache != null) return _translationRootCache;
                lock (TranslationPathGate)
                {
                    if (_translationRootCache != null) return _translationRootCache;

                    // v89: USC translation/community assets are application-local only.
                    // Do not resolve or migrate any alternate LocalAppData translation store.
                    string root = System.IO.Path.GetFullPath(System.AppContext.BaseDirectory);
                    _translationStorageMode = "EXECUTABLE_LOCAL_PORTABLE";
                    _translationRootCache = EnsureTranslationDirectory(System.IO.Path.Combine(root, "Settings", "Translation"), "USC translation root");
                    return _translationRootCache;
                }
            }
        }

        /// <summary>
        /// Reads TranslationRoot first to force resolution, so this returns
        /// "EXECUTABLE_LOCAL_PORTABLE" rather than "UNRESOLVED". If resolving throws, this getter
        /// throws the same exception.
        /// </summary>
        public static string TranslationStorageMode { get { _ = TranslationRoot; return _translationStorageMode; } }
        private static string EnsureTranslationDirectory(string path, string purpose)
        {
            try
            {
                System.IO.Directory.CreateDirectory(path);
                return System.IO.Path.GetFullPath(path);
            }
            catch (Exception ex)
            {
                // Any creation failure becomes an InvalidOperationException. The purpose and path
                // go in the message and the original exception is kept as inner.
                throw new InvalidOperationException("USC_TRANSLATION_STORAGE_CREATE_FAILED Purpose=" + purpose + "; Path=" + path, ex);
            }
        }

        public static string MainSettingsAutoSavePath => Path.Combine(AutoSaveDir, "main.settings.autosave.json");

        public static string PadNamesSettingsPath => Path.Combine(SettingsRoot, "pad.names.json");
        public static string PadNamesSettingsAutoSavePath => Path.Combine(AutoSaveDir, "pad.names.autosave.json");

        public static string VirtualSlotsSettingsPath => Path.Combine(SettingsRoot, "virtual.slots.json");
        public static string VirtualSlotsSettingsAutoSavePath => Path.Combine(AutoSaveDir, "virtual.slots.autosave.json");

        public static string UserLanguagesDir
        {
            get
            {
                string dir = Path.Combine(SettingsRoot, "Languages");
                TryCreateDirectory_NoThrow(dir);
                return dir;
            }
        }

        public static string BuiltInLanguagesDir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages");

        public static string LuxuryThemesDir
        {
            get
            {
                string dir = Path.Combine(SettingsRoot, "Themes", "Challenger");
                TryCreateDirectory_NoThrow(dir);
                return dir;
            }
        }

        // Controller profiles, each stored in its own folder below Settings/Profiles.
        public static string ProfilesDir
        {
            get
            {
                string dir = Path.Combine(SettingsRoot, "Profiles");
                TryCreateDirectory_NoThrow(dir);
                return dir;
            }
        }

        public static string SanitizeProfileFolderName(string? profileKey)
        {
            // Null, blank and any casing of "current" map to the shared _Current folder. For
            // example, "  Current " trims to "Current" and becomes "_Current".
            string raw = string.IsNullOrWhiteSpace(profileKey) ? "current" : profileKey.Trim();
            if (string.Equals(raw, "current", StringComparison.OrdinalIgnoreCase)) raw = CurrentProfileFolderName;
            raw = raw.Normalize(System.Text.NormalizationForm.FormC);

            // Every character the platform forbids in a file name, path separators included,
            // becomes an underscore. So "Pad/2" gives "Pad_2", and a key can never add a path
            // level.
            foreach (char c in Path.GetInvalidFileNameChars())
                raw = raw.Replace(c, '_');

            // Keep UI-visible Japanese/Unicode profile names intact. Only remove filesystem-hostile
            // leading/trailing dots/spaces, which Windows trims or treats dangerously in path components.
            raw = raw.Trim().TrimEnd('.', ' ');
            // A name made only of dots or spaces, such as "...", trims to empty and falls back to
            // "unknown".
            if (string.IsNullOrWhiteSpace(raw)) raw = "unknown";

            // Only the text before the first dot is checked against reserved device names. So
            // "con" becomes "_con" and "CON.backup" becomes "_CON.backup".
            string upper = raw.Split('.')[0].ToUpperInvariant();
            switch (upper)
            {
                case "CON": case "PRN": case "AUX": case "NUL":
                case "COM1": case "LPT1": case "COM2": case "LPT2": case "COM3": case "LPT3":
                case "COM4": case "LPT4": case "COM5": case "LPT5": case "COM6": case "LPT6":
                case "COM7": case "LPT7": case "COM8": case "LPT8": case "COM9": case "LPT9":
                    raw = "_" + raw;
                    break;
            }

            // Names are cut to 96 characters, then trimmed again so the cut cannot leave a
            // trailing dot or space.
            if (raw.Length > 96) raw = raw.Substring(0, 96).TrimEnd('.', ' ');
            return string.IsNullOrWhiteSpace(raw) ? "unknown" : raw;
        }

        public static string GetProfileDir(string? profileKey)
        {
            string folder = SanitizeProfileFolderName(profileKey);
            // The root is stripped of trailing separators so exactly one separator can be
            // appended. Comparing against "...Profiles\" instead of "...Profiles" keeps a sibling
            // such as "Profiles2" from passing.
            string root = Path.GetFullPath(ProfilesDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(Path.Combine(root, folder));
            string rootWithSep = root + Path.DirectorySeparatorChar;
            if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Profile path escaped ProfilesDir.");
            // Every call creates the profile folder. Even a lookup such as GetProfileJsonPath
            // leaves an empty folder behind for a new key.
            TryCreateDirectory_NoThrow(full);
            return full;
        }

        public static string GetProfileJsonPath(string? profileKey) => Path.Combine(GetProfileDir(profileKey), "profile.json");
        public static string GetProfileAutoSaveDir(string? profileKey)
        {
            string dir = Path.Combine(GetProfileDir(profileKey), "Autosave");
            TryCreateDirectory_NoThrow(dir);
            return dir;
        }
        public static string GetProfileIconsDir(string? profileKey)
        {
            string dir = Path.Combine(GetProfileDir(profileKey), "icons");
            TryCreateDirectory_NoThrow(dir);
            return dir;
        }

        public static string AutoSaveDir
        {
            get
            {
                string dir = Path.Combine(SettingsRoot, "AutoSave");
                TryCreateDirectory_NoThrow(dir);
                return dir;
            }
        }

        private static void TryCreateDirectory_NoThrow(string path)
        {
            try { Directory.CreateDirectory(path); }
            catch { }
        }
    }
}
