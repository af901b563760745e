/*
 * Stores pad button names and their order in their own settings file. Load reads the main file,
 * falling back to its .bak copy. When neither loads, it migrates PadButtonNames and
 * PadButtonNameOrder out of the main settings JSON and saves the result, so later loads read the
 * new file. A separate autosave file is written, read, checked and deleted by its own methods.
 * Every method swallows I/O and parse errors and returns empty settings or false, or does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BrivaNix.AppSettings;

namespace BrivaNix.AppSettings
{
    sealed class PadNamesSettings
    {
        public Dictionary<string, string> Names { get; set; } = new();
        public List<string> Order { get; set; } = new();
    }

    static class PadNamesSettingsManager
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// Migration runs only when neither the file nor its .bak yields settings, and if the Save
        /// inside it fails silently, the next Load migrates again. Any exception yields a new empty
        /// instance, never null.
        /// </summary>
        public static PadNamesSettings Load()
        {
            try
            {
                if (TryLoadFile(AppPaths.PadNamesSettingsPath, out var loaded) && loaded is not null)
                    return loaded;

                var migrated = TryMigrateFromMainSettings();
                if (migrated is not null)
                {
                    Save(migrated);
                    return migrated;
                }

                return new PadNamesSettings();
            }
            catch
            {
                return new PadNamesSettings();
            }
        }

        /// <summary>Carica dal path principale; se fallisce o manca, prova il file .bak.</summary>
        private static bool TryLoadFile(string path, out PadNamesSettings? settings)
        {
            settings = null;
            // The main path is tried before the .bak. A missing file, a parse error or JSON null
            // moves on to the next candidate, and settings is null whenever false is returned.
            var candidates = new[] { path, path + ".bak" };
            foreach (var candidate in candidates)
            {
                try
                {
                    if (!File.Exists(candidate))
                        continue;
                    var json = File.ReadAllText(candidate);
                    settings = JsonSerializer.Deserialize<PadNamesSettings>(json, JsonOptions);
                    if (settings is not null)
                        return true;
                }
                catch
                {
                    /* prova il backup successivo */
                }
            }
            return false;
        }

        /// <summary>
        /// Creates the directory first so the first save has somewhere to write. All failures are
        /// dropped, so callers get no signal that nothing was written.
        /// </summary>
        public static void Save(PadNamesSettings settings)
        {
            try
            {
                var path = AppPaths.PadNamesSettingsPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var json = JsonSerializer.Serialize(settings, JsonOptions);
                SafeFilePersistence.WriteAllTextAtomic(path, json, backupExisting: true);
            }
            catch
            {
                /* ignore */
            }
        }

        /// <summary>
        /// Unlike Save, this writes the autosave path with backupExisting set to false, and it
        /// likewise ignores every error.
        /// </summary>
        public static void SaveAutoSave(PadNamesSettings settings)
        {
            try
            {
                var path = AppPaths.PadNamesSettingsAutoSavePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var json = JsonSerializer.Serialize(settings, JsonOptions);
                SafeFilePersistence.WriteAllTextAtomic(path, json, backupExisting: false);
            }
            catch
            {
                /* ignore */
            }
        }

        /// <summary>
        /// Returns true only when the autosave file exists and deserializes to a non-null object.
        /// There is no .bak fallback here, and any failure resets auto to null.
        /// </summary>
        public static bool TryLoadAutoSave(out PadNamesSettings? auto)
        {
            auto = null;
            try
            {
                var path = AppPaths.PadNamesSettingsAutoSavePath;
                if (!File.Exists(path))
                    return false;
                var json = File.ReadAllText(path);
                auto = JsonSerializer.Deserialize<PadNamesSettings>(json, JsonOptions);
                return auto is not null;
            }
            catch
            {
                auto = null;
                return false;
            }
        }

        public static bool AutoSaveExists()
        {
            try
            {
                return File.Exists(AppPaths.PadNamesSettingsAutoSavePath);
            }
            catch
            {
                return false;
            }
        }

        public static void ClearAutoSave()
        {
            try
            {
                var path = AppPaths.PadNamesSettingsAutoSavePath;
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                /* ignore */
            }
        }

        /// <summary>
        /// Reads the raw main settings JSON instead of a typed model. It returns null, meaning
        /// nothing to migrate, when the file or the PadButtonNames object is missing, on any error,
        /// or when both results come out empty.
        /// </summary>
        private static PadNamesSettings? TryMigrateFromMainSettings()
        {
            try
            {
                var mainPath = AppPaths.MainSettingsPath;
                if (!File.Exists(mainPath))
                    return null;

                var json = File.ReadAllText(mainPath);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (!root.TryGetProperty("PadButtonNames", out var namesEl) || namesEl.ValueKind != JsonValueKind.Object)
                    return null;

                var ps = new PadNamesSettings();
                // Values that are not strings are skipped, and a repeated key keeps its last value
                // because the indexer overwrites.
                foreach (var prop in namesEl.EnumerateObject())
                {
                    if (prop.Value.ValueKind == JsonValueKind.String)
                        ps.Names[prop.Name] = prop.Value.GetString() ?? "";
                }

                if (root.TryGetProperty("PadButtonNameOrder", out var orderEl) && orderEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in orderEl.EnumerateArray())
                    {
                        if (item.ValueKind == JsonValueKind.String)
                            ps.Order.Add(item.GetString() ?? "");
                    }
                }

                // Drops blank and whitespace-only order entries before the emptiness check, so an
                // order made only of blanks with no names counts as nothing to migrate.
                ps.Order.RemoveAll(string.IsNullOrWhiteSpace);
                if (ps.Names.Count == 0 && ps.Order.Count == 0)
                    return null;

                return ps;
            }
            catch
            {
                return null;
            }
        }
    }
}
