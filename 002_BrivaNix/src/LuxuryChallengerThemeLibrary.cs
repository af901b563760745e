/*
 * Keeps a theme library on disk as a root folder with Local, Free and Creator subfolders, building
 * file paths for saved and imported themes and listing what those folders hold. Paths join a
 * subfolder with a sanitized theme name. DetectKindFromPath maps a path back to its kind.
 * EnumerateThemes scans each folder, removes duplicates and sorts the result.
 * BuildImportedThemePath and EnumerateThemes create the folders first, while BuildThemeZipPath
 * does not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrivaNix
{
    internal static class LuxuryChallengerThemeLibrary
    {
        public static string ThemeLibraryDir => AppSettings.AppPaths.LuxuryThemesDir;

        public static string LocalThemeLibraryDir => Path.Combine(ThemeLibraryDir, "Local");

        public static string FreeThemeLibraryDir => Path.Combine(ThemeLibraryDir, "Free");

        public static string CreatorThemeLibraryDir => Path.Combine(ThemeLibraryDir, "Creator");


        /// <summary>
        /// Every character the platform rejects in file names, plus both slash kinds, becomes an
        /// underscore. Blank input, or a blank result, falls back to "ChallengerTheme", so "
        /// My/Theme " gives "My_Theme".
        /// </summary>
        public static string SanitizeThemeName(string themeName)
        {
            var safe = string.IsNullOrWhiteSpace(themeName) ? "ChallengerTheme" : themeName.Trim();
            foreach (var c in Path.GetInvalidFileNameChars())
                safe = safe.Replace(c, '_');

            // On platforms where backslash is a legal file-name character, GetInvalidFileNameChars
            // omits it, so this step keeps both separators out of names on every system.
            safe = safe.Replace('/', '_').Replace('\\', '_');
            return string.IsNullOrWhiteSpace(safe) ? "ChallengerTheme" : safe;
        }

        public static void EnsureThemeLibraryDirs()
        {
            Directory.CreateDirectory(ThemeLibraryDir);
            Directory.CreateDirectory(LocalThemeLibraryDir);
            Directory.CreateDirectory(FreeThemeLibraryDir);
            Directory.CreateDirectory(CreatorThemeLibraryDir);
        }

        public static string BuildThemeZipPath(string themeName)
        {
            return Path.Combine(LocalThemeLibraryDir, SanitizeThemeName(themeName) + ".zip");
        }

        public static string BuildImportedThemePath(string themeName, LuxuryThemeLibraryKind kind, string extension)
        {
            // Local and any value not listed here resolve to the Local folder.
            var dir = kind switch
            {
                LuxuryThemeLibraryKind.Free => FreeThemeLibraryDir,
                LuxuryThemeLibraryKind.Creator => CreatorThemeLibraryDir,
                _ => LocalThemeLibraryDir,
            };

            EnsureThemeLibraryDirs();
            // A blank extension defaults to ".zip", and a bare "zip" gains its dot and becomes
            // ".zip".
            extension = string.IsNullOrWhiteSpace(extension) ? ".zip" : extension.Trim();
            if (!extension.StartsWith('.')) extension = "." + extension;
            return Path.Combine(dir, SanitizeThemeName(themeName) + extension);
        }

        public static LuxuryThemeLibraryKind DetectKindFromPath(string fullPath)
        {
            // Blank input returns early, because GetFullPath throws on an empty string.
            if (string.IsNullOrWhiteSpace(fullPath)) return LuxuryThemeLibraryKind.Local;
            var full = Path.GetFullPath(fullPath);

            // Creator is checked before Free, so any path ending in ".usccreator" counts as
            // Creator wherever it sits. Folder prefixes are compared without regard to case.
            if (full.StartsWith(Path.GetFullPath(CreatorThemeLibraryDir), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Path.GetExtension(full), ".usccreator", StringComparison.OrdinalIgnoreCase))
                return LuxuryThemeLibraryKind.Creator;

            if (full.StartsWith(Path.GetFullPath(FreeThemeLibraryDir), StringComparison.OrdinalIgnoreCase))
                return LuxuryThemeLibraryKind.Free;

            return LuxuryThemeLibraryKind.Local;
        }

        public static IReadOnlyList<LuxuryThemeLibraryItem> EnumerateThemes()
        {
            try
            {
                EnsureThemeLibraryDirs();
                var list = new List<LuxuryThemeLibraryItem>();

                void AddDir(string dir, string pattern, LuxuryThemeLibraryKind kind)
                {
                    if (!Directory.Exists(dir)) return;
                    // Only top-level files are listed, so the root scan does not pick up files
                    // inside the subfolders.
                    foreach (var fi in Directory.GetFiles(dir, pattern, SearchOption.TopDirectoryOnly).Select(p => new FileInfo(p)))
                    {
                        list.Add(new LuxuryThemeLibraryItem(
                            Path.GetFileNameWithoutExtension(fi.Name),
                            fi.Name,
                            fi.FullName,
                            fi.LastWriteTime,
                            kind));
                    }
                }

                // Keep compatibility with themes still living directly in the library root
                AddDir(ThemeLibraryDir, "*.zip", LuxuryThemeLibraryKind.Local);
                AddDir(LocalThemeLibraryDir, "*.zip", LuxuryThemeLibraryKind.Local);
                AddDir(FreeThemeLibraryDir, "*.zip", LuxuryThemeLibraryKind.Free);
                AddDir(CreatorThemeLibraryDir, "*.usccreator", LuxuryThemeLibraryKind.Creator);

                // Duplicate full paths, compared without case, keep their first entry, and the
                // list is then ordered newest first.
                return list
                    .GroupBy(x => x.ZipPath, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .OrderByDescending(fi => fi.LastWriteLocal)
                    .ToList();
            }
            catch
            {
                // Any failure returns an empty list instead of a partial one.
                return Array.Empty<LuxuryThemeLibraryItem>();
            }
        }
    }
}
