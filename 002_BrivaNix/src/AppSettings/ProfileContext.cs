/*
 * Tracks the active profile and derives its folder and file paths through AppPaths.
 * SetActiveProfile replaces the key and directory under a lock and creates the standard folders.
 * Each path property is computed from the current key on every read, so it follows a profile
 * switch without caching. Reading ActiveHudIconsDir or ActiveHudIconsAutoSaveDir, or any path
 * built on them, creates that folder as a side effect.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrivaNix.AppSettings
{
    static class ProfileContext
    {
        private static readonly object _lock = new();
        public static string ActiveProfileKey { get; private set; } = "current";
        /// <summary>
        /// Computed once at type initialization for "current"; EnsureStandardFolders does not run
        /// until SetActiveProfile is called.
        /// </summary>
        public static string ActiveProfileDir { get; private set; } = AppPaths.GetProfileDir("current");

        public static void SetActiveProfile(string? profileKey)
        {
            lock (_lock)
            {
                // Null, empty or whitespace keys fall back to "current", and other keys are
                // trimmed, so " work " and "work" name the same profile.
                ActiveProfileKey = string.IsNullOrWhiteSpace(profileKey) ? "current" : profileKey.Trim();
                ActiveProfileDir = AppPaths.GetProfileDir(ActiveProfileKey);
                EnsureStandardFolders();
            }
        }

        public static string ActiveProfileJsonPath => AppPaths.GetProfileJsonPath(ActiveProfileKey);
        public static string ActiveProfileAutoSaveDir => AppPaths.GetProfileAutoSaveDir(ActiveProfileKey);
        public static string ActiveHudIconsDir
        {
            get
            {
                var p = Path.Combine(AppPaths.GetProfileIconsDir(ActiveProfileKey), "hud");
                Directory.CreateDirectory(p);
                return p;
            }
        }
        /// <summary>Opzioni testi pills Luxury Challenger (profilo attivo).</summary>
        public static string ActiveHudLuxuryChallengerTextConfigPath
            => Path.Combine(ActiveHudIconsDir, "luxury_challenger_text.json");
        /// <summary>Opzioni overlay Luxury Challenger (profilo attivo).</summary>
        public static string ActiveHudLuxuryChallengerConfigPath
            => Path.Combine(ActiveHudIconsDir, "luxury_challenger.json");
        /// <summary>Puntatore al creator Luxury Challenger attualmente attivo (profilo attivo).</summary>
        public static string ActiveHudLuxuryCreatorLinkPath
            => Path.Combine(ActiveHudIconsDir, "luxury_creator_active.json");
        /// <summary>Configurazione suono HUD standard (profilo attivo).</summary>
        public static string ActiveHudStandardSoundConfigPath
            => Path.Combine(ActiveHudIconsDir, "hud_standard_sound.json");
        /// <summary>Cartella icone HUD nell'autosave del profilo corrente.</summary>
        public static string ActiveHudIconsAutoSaveDir
        {
            get
            {
                var p = Path.Combine(ActiveProfileAutoSaveDir, "icons", "hud");
                Directory.CreateDirectory(p);
                return p;
            }
        }

        /// <summary>
        /// Reads the two getters only for their folder-creating side effect. Any failure is
        /// ignored, so switching profiles still completes when folders cannot be made.
        /// </summary>
        private static void EnsureStandardFolders()
        {
            try
            {
                Directory.CreateDirectory(ActiveProfileDir);
                _ = ActiveHudIconsDir;
                _ = ActiveHudIconsAutoSaveDir;
            }
            catch
            {
                /* ignore */
            }
        }
    }
}
