/*
 * Keeps per-label image and sound settings and stores a profile's label names, their order and
 * their asset records as indented JSON. Load, TryLoadAutoSave, Save, SaveAutoSave and
 * BuildSignature all pass the data through Normalize, which trims names, drops blank keys and
 * empty asset records, clamps percentages and appends missing keys to Order. Normalize changes the
 * object it is given and returns that same instance, so saving or signing a caller's object also
 * rewrites it. Each profile has a main file, a backup that Load reads when the main file fails,
 * and a separate autosave file; file errors are caught and turned into defaults, false or no
 * action.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNix.AppSettings
{
    /// <summary>
    /// Settings of one label: whether its text shows, an optional image with opacity and scale, and
    /// an optional sound with its own playback options. Defaults show the text, leave image and
    /// sound off, and set opacity and scale to 100.
    /// </summary>
    internal sealed class UsLabelAssetSettings
    {
        public bool ShowText { get; set; } = true;
        public bool ImageEnabled { get; set; }
        /// <summary>
        /// Relative path; NormalizeAsset turns backslashes into slashes and strips leading slashes,
        /// so "\img\a.png" becomes "img/a.png".
        /// </summary>
        public string ImageRelPath { get; set; } = "";
        /// <summary>
        /// After NormalizeAsset the value lies between 5 and 100, and zero or a negative value
        /// becomes 100.
        /// </summary>
        public int ImageOpacityPercent { get; set; } = 100;
        public bool ImageFitToHud { get; set; } = true;
        public bool ImageScaleWithHud { get; set; } = true;
        /// <summary>
        /// After NormalizeAsset the value lies between 10 and 400, and zero or a negative value
        /// becomes 100.
        /// </summary>
        public int ImageScalePercent { get; set; } = 100;
        // Legacy: числовой ключ цвета оставлен только для совместимости старых профилей
        public int? TransparencyKeyArgb { get; set; } = null;
        /// <summary>
        /// NormalizeAsset always resets this to 100, just as it always clears TransparencyKeyArgb.
        /// </summary>
        public int TransparencyCorrectionPercent { get; set; } = 100;
        public bool SoundEnabled { get; set; }
        public string SoundRelPath { get; set; } = "";
        /// <summary>
        /// Clone and NormalizeAsset both put a default profile in place of null, so their results
        /// never hold null here.
        /// </summary>
        public HudLuxuryChallengerModeSoundSettings SoundOptions { get; set; } =
            HudLuxuryChallengerModeSoundSettings.CreateDefault();

        /// <summary>
        /// Returns an independent copy: value fields are copied, null paths become empty strings
        /// and SoundOptions is copied field by field, so editing the clone's sound options leaves
        /// this instance untouched.
        /// </summary>
        public UsLabelAssetSettings Clone()
        {
            return new UsLabelAssetSettings
            {
                ShowText = ShowText,
                ImageEnabled = ImageEnabled,
                ImageRelPath = ImageRelPath ?? "",
                ImageOpacityPercent = ImageOpacityPercent,
                ImageFitToHud = ImageFitToHud,
                ImageScaleWithHud = ImageScaleWithHud,
                ImageScalePercent = ImageScalePercent,
                TransparencyCorrectionPercent = TransparencyCorrectionPercent,
                TransparencyKeyArgb = TransparencyKeyArgb,
                SoundEnabled = SoundEnabled,
                SoundRelPath = SoundRelPath ?? "",
                SoundOptions = CloneSoundOptions(SoundOptions)
            };
        }

        /// <summary>
        /// Глубокая копия звукового профиля триггеров.
        /// </summary>
        private static HudLuxuryChallengerModeSoundSettings CloneSoundOptions(HudLuxuryChallengerModeSoundSettings src)
        {
            // A null source yields a copy of the default profile, so the clone always has sound
            // options.
            if (src == null) src = HudLuxuryChallengerModeSoundSettings.CreateDefault();
            // Null strings get fixed fallbacks: "default" for the output device, "finish" for the
            // playback mode, "standard" for the preset and empty for every per-trigger path and
            // mode. A property not listed in this initializer takes the type's own default in the
            // copy, so a new sound setting must be added here to survive cloning.
            return new HudLuxuryChallengerModeSoundSettings
            {
                Override = src.Override,
                Enabled = src.Enabled,
                RelPath = src.RelPath ?? string.Empty,
                UsePerTriggerSounds = src.UsePerTriggerSounds,
                FallbackToCommonSoundIfTriggerUnset = src.FallbackToCommonSoundIfTriggerUnset,
                PreferEnterOverModeChange = src.PreferEnterOverModeChange,
                AllowMultipleTriggersSameMoment = src.AllowMultipleTriggersSameMoment,
                DebounceEnabled = src.DebounceEnabled,
                DebounceMs = src.DebounceMs,
                PlaybackRatePercent = src.PlaybackRatePercent,
                VolumePercent = src.VolumePercent,
                OutputDeviceKey = src.OutputDeviceKey ?? "default",
                ReverbPercent = src.ReverbPercent,
                PlaybackMode = src.PlaybackMode ?? "finish",
                PresetKey = src.PresetKey ?? "standard",
                EnableAdvancedOptions = src.EnableAdvancedOptions,
                FadeInEnabled = src.FadeInEnabled,
                FadeInMs = src.FadeInMs,
                FadeOutEnabled = src.FadeOutEnabled,
                FadeOutMs = src.FadeOutMs,
                LoopEnabled = src.LoopEnabled,
                LoopIntervalMs = src.LoopIntervalMs,
                ToastAlsoOnHide = src.ToastAlsoOnHide,
                ActionRepeatSameText = src.ActionRepeatSameText,
                TriggerOnModeChange = src.TriggerOnModeChange,
                RelPathOnModeChange = src.RelPathOnModeChange ?? string.Empty,
                PlaybackModeOnModeChange = src.PlaybackModeOnModeChange ?? string.Empty,
                CooldownMsOnModeChange = src.CooldownMsOnModeChange,
                TriggerOnEnterHyper = src.TriggerOnEnterHyper,
                RelPathOnEnterHyper = src.RelPathOnEnterHyper ?? string.Empty,
                PlaybackModeOnEnterHyper = src.PlaybackModeOnEnterHyper ?? string.Empty,
                CooldownMsOnEnterHyper = src.CooldownMsOnEnterHyper,
                TriggerOnEnterUltra = src.TriggerOnEnterUltra,
                RelPathOnEnterUltra = src.RelPathOnEnterUltra ?? string.Empty,
                PlaybackModeOnEnterUltra = src.PlaybackModeOnEnterUltra ?? string.Empty,
                CooldownMsOnEnterUltra = src.CooldownMsOnEnterUltra,
                TriggerOnExitHyper = src.TriggerOnExitHyper,
                RelPathOnExitHyper = src.RelPathOnExitHyper ?? string.Empty,
                PlaybackModeOnExitHyper = src.PlaybackModeOnExitHyper ?? string.Empty,
                CooldownMsOnExitHyper = src.CooldownMsOnExitHyper,
                TriggerOnEnterUltimate = src.TriggerOnEnterUltimate,
                RelPathOnEnterUltimate = src.RelPathOnEnterUltimate ?? string.Empty,
                PlaybackModeOnEnterUltimate = src.PlaybackModeOnEnterUltimate ?? string.Empty,
                CooldownMsOnEnterUltimate = src.CooldownMsOnEnterUltimate,
                TriggerOnExitUltra = src.TriggerOnExitUltra,
                RelPathOnExitUltra = src.RelPathOnExitUltra ?? string.Empty,
                PlaybackModeOnExitUltra = src.PlaybackModeOnExitUltra ?? string.Empty,
                CooldownMsOnExitUltra = src.CooldownMsOnExitUltra,
                TriggerOnExitUltimate = src.TriggerOnExitUltimate,
                RelPathOnExitUltimate = src.RelPathOnExitUltimate ?? string.Empty,
                PlaybackModeOnExitUltimate = src.PlaybackModeOnExitUltimate ?? string.Empty,
                CooldownMsOnExitUltimate = src.CooldownMsOnExitUltimate,
                TriggerOnToast = src.TriggerOnToast,
                RelPathOnToast = src.RelPathOnToast ?? string.Empty,
                PlaybackModeOnToast = src.PlaybackModeOnToast ?? string.Empty,
                CooldownMsOnToast = src.CooldownMsOnToast,
                TriggerOnAction = src.TriggerOnAction,
                RelPathOnAction = src.RelPathOnAction ?? string.Empty,
                PlaybackModeOnAction = src.PlaybackModeOnAction ?? string.Empty,
                CooldownMsOnAction = src.CooldownMsOnAction
            };
        }

        /// <summary>Создаёт запись с настройками по умолчанию.</summary>
        public static UsLabelAssetSettings CreateDefault()
        {
            // Returns a fresh instance holding only the property initializer defaults.
            return new UsLabelAssetSettings();
        }
    }

    /// <summary>
    /// v3.1.5: персистентность и нормализация «Подписей и кнопок».
    /// </summary>
    internal static class UsDisplayNamesSettingsManager
    {
        /// <summary>
        /// Main file: ProfilesDir plus the sanitized profile name plus ".hs.displaynames.json"; its
        /// backup is this path with ".bak" appended.
        /// </summary>
        private static string GetSavePath(string profileName)
        {
            return System.IO.Path.Combine(
                AppPaths.ProfilesDir,
                AppPaths.SanitizeProfileFolderName(profileName) + ".hs.displaynames.json");
        }

        /// <summary>
        /// The autosave file sits in the same folder and differs from the main name by the
        /// "_autosave_hsdisplaynames_" prefix and a plain ".json" ending.
        /// </summary>
        private static string GetAutoSavePath(string profileName)
        {
            return System.IO.Path.Combine(
                AppPaths.ProfilesDir,
                "_autosave_hsdisplaynames_" + AppPaths.SanitizeProfileFolderName(profileName) + ".json");
        }

        /// <summary>
        /// One shared options instance for every read and write; only indentation is changed, so
        /// property names are matched case-sensitively, as System.Text.Json does by default.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true };

        /// <summary>Загружает <c>&lt;profile&gt;.hs.displaynames.json</c>. Возвращает default-объект, если файла нет.</summary>
        public static UsDisplayNamesSettings Load(string profileName)
        {
            string path = GetSavePath(profileName);
            // v3.1.10.35: сначала основной файл, потом .bak
            foreach (string candidate in new[] { path, path + ".bak" })
            {
                // Each candidate has its own try, so a missing, unreadable or malformed main file
                // falls through to the backup.
                try
                {
                    if (!System.IO.File.Exists(candidate)) continue;
                    string json = System.IO.File.ReadAllText(candidate);
                    // Deserialize returns null for a JSON literal null; that case also moves on to
                    // the backup.
                    var parsed = System.Text.Json.JsonSerializer.Deserialize<UsDisplayNamesSettings>(json, JsonOptions);
                    if (parsed != null)
                    {
                        // Logs only when the data came from the backup; the log call has its own
                        // try so a logging failure still returns the parsed data.
                        if (!string.Equals(candidate, path, System.StringComparison.OrdinalIgnoreCase))
                        { try { AppLogger.Warn("[Persistence] recovered backup: " + System.IO.Path.GetFileName(path)); } catch { } }
                        return Normalize(parsed);
                    }
                }
                catch { /* пробуем следующий */ }
            }
            // Reached when neither file yields an object; this default is returned without passing
            // through Normalize.
            return new UsDisplayNamesSettings();
        }

        /// <summary>
        /// Атомарно сохраняет файл подписей/кнопок для профиля.
        /// </summary>
        public static void Save(string profileName, UsDisplayNamesSettings settings)
        {
            // Any exception, from building the path to writing, is caught and dropped, so a failed
            // save gives the caller no signal.
            try
            {
                string path = GetSavePath(profileName);
                // GetDirectoryName returns a nullable string and the ! only silences the compiler;
                // CreateDirectory does nothing if the folder exists.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                // Normalize rewrites the caller's settings object before it is serialized.
                string json = System.Text.Json.JsonSerializer.Serialize(Normalize(settings), JsonOptions);
                // Asks SafeFilePersistence to keep the previous file as a backup; Load falls back
                // to path + ".bak".
                SafeFilePersistence.WriteAllTextAtomic(path, json, backupExisting: true);
            }
            catch { }
        }

        /// <summary>
        /// v3.1.11.7: сохраняет авто-бекап несохранённых правок подписей/кнопок (как у схемы).
        /// </summary>
        public static void SaveAutoSave(string profileName, UsDisplayNamesSettings settings)
        {
            try
            {
                string path = GetAutoSavePath(profileName);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                string json = System.Text.Json.JsonSerializer.Serialize(Normalize(settings), JsonOptions);
                // No backup for the autosave; TryLoadAutoSave reads only this one file.
                SafeFilePersistence.WriteAllTextAtomic(path, json, backupExisting: false);
            }
            catch { }
        }

        /// <summary>
        /// Загружает авто-бекап подписей/кнопок, если он есть.
        /// </summary>
        public static bool TryLoadAutoSave(string profileName, out UsDisplayNamesSettings? auto)
        {
            // auto stays null on every path that returns false.
            auto = null;
            try
            {
                string path = GetAutoSavePath(profileName);
                if (!System.IO.File.Exists(path)) return false;
                string json = System.IO.File.ReadAllText(path);
                auto = System.Text.Json.JsonSerializer.Deserialize<UsDisplayNamesSettings>(json, JsonOptions);
                auto = auto == null ? null : Normalize(auto);
                // True only when the file existed and held a non-null object.
                return auto != null;
            }
            catch { auto = null; return false; }
        }

        /// <summary>Проверяет, существует ли файл авто-бекапа подписей/кнопок для профиля.</summary>
        public static bool AutoSaveExists(string profileName)
        {
            // Path or file system errors report that no autosave exists.
            try { return System.IO.File.Exists(GetAutoSavePath(profileName)); } catch { return false; }
        }

        /// <summary>
        /// Удаляет авто-бекап подписей/кнопок для профиля.
        /// </summary>
        public static void ClearAutoSave(string profileName)
        {
            try
            {
                string path = GetAutoSavePath(profileName);
                // A missing file is not an error, and delete failures are ignored.
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            }
            catch { }
        }

        /// <summary>v3.1.5: trim, фильтр пустых ключей, синхронизация Order с ключами.</summary>
        private static UsDisplayNamesSettings Normalize(UsDisplayNamesSettings s)
        {
            // A null argument gets a new object, so the result is never null.
            if (s == null) s = new UsDisplayNamesSettings();
            // Null collections from JSON are replaced, and the new dictionaries compare keys
            // without regard to case.
            s.Names ??= new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            s.Order ??= new List<string>();
            s.Assets ??= new Dictionary<string, UsLabelAssetSettings>(System.StringComparer.OrdinalIgnoreCase);
            // Blank Order entries are removed before the sync below, which only appends.
            s.Order.RemoveAll(string.IsNullOrWhiteSpace);

            try
            {
                // не скипаем пустую строку: пользователь сознательно обнуляет подпись
                var names = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                // Rebuilding the map forces the case-insensitive comparer even if JSON produced
                // another one; blank keys are dropped and values trimmed, with null becoming
                // empty. For keys "Btn" with "A" and "btn" with " B ", the one enumerated later
                // wins and the result maps "Btn" to "B".
                foreach (var kv in s.Names)
                    if (!string.IsNullOrWhiteSpace(kv.Key)) names[kv.Key] = (kv.Value ?? string.Empty).Trim();
                s.Names = names;

                // для ассетов: запись без значимых настроек пропускаем
                var assets = new Dictionary<string, UsLabelAssetSettings>(System.StringComparer.OrdinalIgnoreCase);
                // Each asset is normalized in place and kept only if IsMeaningfulAsset accepts it;
                // a record that shows text, has no paths and has nothing enabled is dropped.
                foreach (var kv in s.Assets)
                    if (!string.IsNullOrWhiteSpace(kv.Key))
                    {
                        var normalized = NormalizeAsset(kv.Value);
                        if (IsMeaningfulAsset(normalized)) assets[kv.Key] = normalized;
                    }
                s.Assets = assets;
            }
            catch { }
            try
            {
                // Appends each name key and then each asset key that Order lacks, compared without
                // case, so new keys go to the end and the existing order is kept. Order entries
                // with no name and no asset remain.
                foreach (var key in s.Names.Keys)
                    if (!s.Order.Any(x => string.Equals(x, key, System.StringComparison.OrdinalIgnoreCase)))
                        s.Order.Add(key);
                foreach (var key in s.Assets.Keys)
                    if (!s.Order.Any(x => string.Equals(x, key, System.StringComparison.OrdinalIgnoreCase)))
                        s.Order.Add(key);
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Нормализует одну запись ассета: trim путей, проценты и значения звука.
        /// </summary>
        private static UsLabelAssetSettings NormalizeAsset(UsLabelAssetSettings? asset)
        {
            // A null value becomes a default record, which IsMeaningfulAsset then rejects.
            if (asset == null) asset = UsLabelAssetSettings.CreateDefault();
            asset.ShowText = asset.ShowText;
            // Same path rule for image and sound: "/sfx\hit.wav" becomes "sfx/hit.wav";
            // surrounding whitespace is not trimmed.
            asset.ImageRelPath = (asset.ImageRelPath ?? string.Empty).Replace('\\', '/').TrimStart('/');
            asset.SoundRelPath = (asset.SoundRelPath ?? string.Empty).Replace('\\', '/').TrimStart('/');
            // Opacity: 0 or below becomes 100, 3 becomes 5, 150 becomes 100.
            asset.ImageOpacityPercent = asset.ImageOpacityPercent <= 0 ? 100 : Math.Max(5, Math.Min(100, asset.ImageOpacityPercent));
            asset.ImageFitToHud = asset.ImageFitToHud;
            asset.ImageScaleWithHud = asset.ImageScaleWithHud;
            // Scale: -5 becomes 100, 7 becomes 10, 500 becomes 400.
            asset.ImageScalePercent = asset.ImageScalePercent <= 0 ? 100 : Math.Max(10, Math.Min(400, asset.ImageScalePercent));
            // Legacy transparency values are discarded here, so every saved or signed record holds
            // 100 and null.
            asset.TransparencyCorrectionPercent = 100;
            asset.ImageEnabled = asset.ImageEnabled;
            asset.TransparencyKeyArgb = null;
            asset.SoundEnabled = asset.SoundEnabled;
            // Null sound options get the default profile; LoopIntervalMs is the only sound value
            // clamped here.
            asset.SoundOptions ??= HudLuxuryChallengerModeSoundSettings.CreateDefault();
            // Loop interval kept between 0 and 600000 ms; a negative value becomes 0.
            asset.SoundOptions.LoopIntervalMs = Math.Max(0, Math.Min(600000, asset.SoundOptions.LoopIntervalMs));
            return asset;
        }

        /// <summary>Ассет несёт настройки, если включён звук или картинка, заполнен путь (в т.ч. выключенный) или скрыт текст.</summary>
        private static bool IsMeaningfulAsset(UsLabelAssetSettings? asset)
        {
            if (asset == null) return false;
            // Whitespace-only paths count as empty here, though NormalizeAsset keeps them.
            bool hasImagePath = !string.IsNullOrWhiteSpace(asset.ImageRelPath);
            bool hasSoundPath = !string.IsNullOrWhiteSpace(asset.SoundRelPath);
            bool textHidden = !asset.ShowText;
            return hasImagePath || hasSoundPath || textHidden || asset.ImageEnabled || asset.SoundEnabled;
        }

        /// <summary>v3.1.11.9: структурная подпись для детекции несохранённых изменений.</summary>
        public static string BuildSignature(UsDisplayNamesSettings? settings)
        {
            // Any exception yields an empty string.
            try
            {
                // Normalizing first makes data that differs only in key case, blank entries or
                // out-of-range percentages give the same string; a non-null argument is changed in
                // place.
                settings = Normalize(settings ?? new UsDisplayNamesSettings());
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // Walks keys in Order, writing "key=name|" and, when the key has an asset, its
                // fields each followed by '|'. Key "A" with name "Start" and no asset gives
                // "A=Start|"; a key with only an asset gives "A=|" followed by the asset fields.
                foreach (string key in settings.Order)
                {
                    settings.Names.TryGetValue(key, out string? name);
                    settings.Assets.TryGetValue(key, out UsLabelAssetSettings? asset);
                    sb.Append(key).Append('=').Append(name ?? "").Append('|');
                    if (asset != null)
                    {
                        // Only the listed sound fields take part: mode, rate, volume, advanced
                        // flag, fades and loop. A change to any other sound option, such as the
                        // output device or a per-trigger path, leaves the signature unchanged.
                        sb.Append(asset.ShowText ? '1' : '0').Append('|')
                          .Append(asset.ImageEnabled ? '1' : '0').Append('|').Append(asset.ImageRelPath ?? "").Append('|')
                          .Append(asset.ImageOpacityPercent).Append('|').Append(asset.ImageFitToHud ? '1' : '0').Append('|').Append(asset.ImageScaleWithHud ? '1' : '0').Append('|').Append(asset.ImageScalePercent).Append('|')
                          .Append(asset.TransparencyCorrectionPercent).Append('|')
                          .Append(asset.TransparencyKeyArgb?.ToString() ?? "").Append('|')
                          .Append(asset.SoundEnabled ? '1' : '0').Append('|').Append(asset.SoundRelPath ?? "").Append('|')
                          .Append(asset.SoundOptions?.PlaybackMode ?? "finish").Append('|')
                          .Append(asset.SoundOptions?.PlaybackRatePercent ?? 100).Append('|')
                          .Append(asset.SoundOptions?.VolumePercent ?? 100).Append('|')
                          .Append((asset.SoundOptions?.EnableAdvancedOptions ?? false) ? '1' : '0').Append('|')
                          .Append((asset.SoundOptions?.FadeInEnabled ?? false) ? '1' : '0').Append('|')
                          .Append(asset.SoundOptions?.FadeInMs ?? 0).Append('|')
                          .Append((asset.SoundOptions?.FadeOutEnabled ?? false) ? '1' : '0').Append('|')
                          .Append(asset.SoundOptions?.FadeOutMs ?? 0).Append('|')
                          .Append((asset.SoundOptions?.LoopEnabled ?? false) ? '1' : '0').Append('|')
                          .Append(asset.SoundOptions?.LoopIntervalMs ?? 0).Append('|');
                    }
                }
                // Order.Contains compares case-sensitively, unlike Normalize, so after Normalize
                // these loops only add keys whose Order entry differs in case; Order "btn" with
                // name key "Btn" writes that name a second time.
                foreach (var kv in settings.Names)
                    if (!settings.Order.Contains(kv.Key)) sb.Append(kv.Key).Append('=').Append(kv.Value ?? "").Append('|');
                // Same fallback for assets, marked with "=asset|" and using the same field list as
                // above.
                foreach (var kv in settings.Assets)
                    if (!settings.Order.Contains(kv.Key)) { var asset = kv.Value; if (asset != null) { sb.Append(kv.Key).Append("=asset|").Append(asset.ShowText ? '1' : '0').Append('|').Append(asset.ImageEnabled ? '1' : '0').Append('|').Append(asset.ImageRelPath ?? "").Append('|').Append(asset.ImageOpacityPercent).Append('|').Append(asset.ImageFitToHud ? '1' : '0').Append('|').Append(asset.ImageScaleWithHud ? '1' : '0').Append('|').Append(asset.ImageScalePercent).Append('|').Append(asset.TransparencyCorrectionPercent).Append('|').Append(asset.TransparencyKeyArgb?.ToString() ?? "").Append('|').Append(asset.SoundEnabled ? '1' : '0').Append('|').Append(asset.SoundRelPath ?? "").Append('|').Append(asset.SoundOptions?.PlaybackMode ?? "finish").Append('|').Append(asset.SoundOptions?.PlaybackRatePercent ?? 100).Append('|').Append(asset.SoundOptions?.VolumePercent ?? 100).Append('|').Append((asset.SoundOptions?.EnableAdvancedOptions ?? false) ? '1' : '0').Append('|').Append((asset.SoundOptions?.FadeInEnabled ?? false) ? '1' : '0').Append('|').Append(asset.SoundOptions?.FadeInMs ?? 0).Append('|').Append((asset.SoundOptions?.FadeOutEnabled ?? false) ? '1' : '0').Append('|').Append(asset.SoundOptions?.FadeOutMs ?? 0).Append('|').Append((asset.SoundOptions?.LoopEnabled ?? false) ? '1' : '0').Append('|').Append(asset.SoundOptions?.LoopIntervalMs ?? 0).Append('|'); } }
                return sb.ToString();
            }
            catch { return ""; }
        }
    }
}
