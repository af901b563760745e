/*
 * Loads UI translations from JSON language files and answers lookups by key. Files in the built-in
 * and user language directories count only when their _meta block has the expected format tag and
 * a code, and a user file replaces a built-in file with the same code. Changing the language
 * resolves the requested code against the available files, then refills an English fallback map
 * and the current map under one lock, and raises LanguageChanged after leaving it. T checks the
 * current map, then the English map, then the caller's text. ImportLanguageFile validates a file
 * and copies it into the user directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using BrivaNix.AppSettings;

namespace BrivaNix.Localization
{
    /// <summary>
    /// Describes one language file found on disk: its code, its label and its path.
    /// </summary>
    internal sealed class LanguageInfo
    {
        public string Code { get; }
        public string DisplayName { get; }
        public string Path { get; }

        public LanguageInfo(string code, string displayName, string path)
        {
            Code = code;
            DisplayName = displayName;
            Path = path;
        }

        public override string ToString()
            => $"{DisplayName} ({Code})";
    }

    internal static class LanguageManager
    {
        /// <summary>
        /// Every file's _meta.format must equal this value, compared case-insensitively, before the
        /// file can be listed or imported.
        /// </summary>
        public const string LanguageFileFormat = "hsc-lang-v1";

        /// <summary>
        /// Guards Dict, EnglishFallbackDict and _currentCode. ChangeLanguage, T and CurrentCode
        /// take it.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Holds the strings of the current language, keyed case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, string> Dict = new(StringComparer.OrdinalIgnoreCase);

        // Fallback dictionary (prefer English if present)
        private static readonly Dictionary<string, string> EnglishFallbackDict = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds the resolved code of the loaded language, which can differ from the code that was
        /// requested.
        /// </summary>
        private static string _currentCode = "en-US";

        /// <summary>
        /// Raised only through the public ChangeLanguage, never by Initialize, with a null sender.
        /// </summary>
        public static event EventHandler? LanguageChanged;

        public static string CurrentCode
        {
            get
            {
                lock (Gate) return _currentCode;
            }
        }

        // UI length hints / hard limits (keyed by language key name)
        private static readonly Dictionary<string, int> CompactUiMaxLen = new(StringComparer.OrdinalIgnoreCase)
        {
            { "ModifierLabel", 12 },
            { "ModifiersLabel", 12 },
            { "TurboLabel", 12 },
        };

        /// <summary>
        /// User files are added after built-in files, so taking the last entry in each code group
        /// lets the user file win. When one directory holds two files with the same code, the one
        /// enumerated later wins. The result is sorted by display name.
        /// </summary>
        public static IReadOnlyList<LanguageInfo> GetAvailableLanguages()
        {
            // Collect both sources first (don't mutate the enumerables from helper methods).
            var list = new List<LanguageInfo>();
            list.AddRange(ScanLanguageDir(AppPaths.BuiltInLanguagesDir));
            list.AddRange(ScanLanguageDir(AppPaths.UserLanguagesDir));

            // De-dup by code (user files override built-in)
            return list
                .GroupBy(l => l.Code, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last())
                .OrderBy(l => l.DisplayName)
                .ToList();
        }

        /// <summary>
        /// Loads a language without raising LanguageChanged.
        /// </summary>
        public static void Initialize(string languageCode)
            => ChangeLanguage(languageCode, raiseEvent: false);

        public static void ChangeLanguage(string languageCode)
            => ChangeLanguage(languageCode, raiseEvent: true);

        private static void ChangeLanguage(string languageCode, bool raiseEvent)
        {
            lock (Gate)
            {
                // Resolution happens first, so the loaded code may differ from the request: "de"
                // becomes "de-DE" when such a file exists.
                _currentCode = ResolveLanguageCode(languageCode);

                // Both maps are cleared before reloading, so a failed load leaves them empty
                // instead of still holding the previous language.
                Dict.Clear();
                EnglishFallbackDict.Clear();

                // Load fallback (prefer English if present)
                var available = GetAvailableLanguages();

                // en-US is preferred and en-GB comes second. With neither file present there is no
                // fallback map.
                var preferredFallback = available.FirstOrDefault(x =>
                        string.Equals(x.Code, "en-US", StringComparison.OrdinalIgnoreCase))
                    ?? available.FirstOrDefault(x =>
                        string.Equals(x.Code, "en-GB", StringComparison.OrdinalIgnoreCase));

                if (preferredFallback != null)
                {
                    // Load errors are swallowed, and the fallback map then stays empty.
                    try { LoadFileIntoMap(preferredFallback.Path, EnglishFallbackDict); } catch { }
                }

                // Load selected
                var entry = available.FirstOrDefault(x => string.Equals(x.Code, _currentCode, StringComparison.OrdinalIgnoreCase));

                var loadedSelected = false;
                if (entry != null)
                {
                    // loadedSelected becomes true only when parsing finishes without throwing.
                    try { LoadFileIntoMap(entry.Path, Dict); loadedSelected = true; } catch { }
                }

                // If the selected file is missing or fails to parse, the English file fills Dict
                // and the current code switches to it, so CurrentCode reports what was actually
                // loaded.
                if (!loadedSelected && preferredFallback != null)
                {
                    try
                    {
                        LoadFileIntoMap(preferredFallback.Path, Dict);
                        _currentCode = preferredFallback.Code;
                    }
                    catch { }
                }
            }

            // Raised after the lock is released, so the handlers run without Gate held.
            if (raiseEvent) LanguageChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Builds an ordered list of candidates, then returns the first candidate that exactly
        /// matches an available code. Failing that, it returns the first available code whose
        /// language part matches a candidate, and failing that, a fixed fallback chain. Example: a
        /// request for "zh" with only zh-TW and en-US available gives candidates zh and zh-CN,
        /// finds no exact match, and the language match on "zh" returns zh-TW.
        /// </summary>
        private static string ResolveLanguageCode(string? requested)
        {
            IReadOnlyList<LanguageInfo> available;
            // This local function reads available, which is always assigned before the first call.
            bool Has(string code)
                => available.Any(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase));

            try
            {
                available = GetAvailableLanguages();
            }
            catch
            {
                // If scanning fails there are no languages, and resolution ends at the en-US
                // default.
                available = Array.Empty<LanguageInfo>();
            }

            var candidates = new List<string>();

            // 1) explicit request
            if (!string.IsNullOrWhiteSpace(requested))
                candidates.Add(requested.Trim());

            // 2) OS language
            if (candidates.Count == 0)
            {
                // The OS UI culture is consulted only when no explicit request was given.
                try
                {
                    var ci = System.Globalization.CultureInfo.CurrentUICulture;
                    if (ci != null)
                    {
                        // The full culture name goes first, followed by a regional default derived
                        // from the two-letter code. So en-AU yields en-AU, en-GB, en-US.
                        if (!string.IsNullOrWhiteSpace(ci.Name))
                            candidates.Add(ci.Name);

                        var two = ci.TwoLetterISOLanguageName;
                        if (!string.IsNullOrWhiteSpace(two))
                        {
                            // Choose a canonical culture for a bare language code.
                            if (string.Equals(two, "zh", StringComparison.OrdinalIgnoreCase))
                            {
                                var full = (ci.Name ?? string.Empty).ToLowerInvariant();
                                // The Traditional-script regions TW, HK and MO map to zh-TW, and
                                // every other Chinese culture maps to zh-CN.
                                var isHant = full.StartsWith("zh-tw") || full.StartsWith("zh-hk") || full.StartsWith("zh-mo");
                                candidates.Add(isHant ? "zh-TW" : "zh-CN");
                            }
                            else if (string.Equals(two, "en", StringComparison.OrdinalIgnoreCase))
                            {
                                candidates.Add("en-GB");
                                candidates.Add("en-US");
                            }
                            else if (string.Equals(two, "ja", StringComparison.OrdinalIgnoreCase))
                            {
                                candidates.Add("ja-JP");
                            }
                            else if (string.Equals(two, "ko", StringComparison.OrdinalIgnoreCase))
                            {
                                candidates.Add("ko-KR");
                            }
                            else if (string.Equals(two, "de", StringComparison.OrdinalIgnoreCase))
                            {
                                candidates.Add("de-DE");
                            }
                            else if (string.Equals(two, "es", StringComparison.OrdinalIgnoreCase))
                            {
                                candidates.Add("es-ES");
                            }
                            else if (string.Equals(two, "fr", StringComparison.OrdinalIgnoreCase))
                            {
                                candidates.Add("fr-FR");
                            }
                            else
                            {
                                // Other languages add the bare two-letter code, which the
                                // language-match step can still match by prefix.
                                candidates.Add(two);
                            }
                        }
                    }
                }
                catch
                {
                    // ignore
                }
            }

            // Track which inputs were "bare language" (no region) BEFORE we add defaults.
            // This allows default-region substitution (e.g. bare zh -> zh-CN) without
            // clobbering explicit requests like "en-US" or "zh-TW".
            var inputs = candidates.ToList();

            // 3) bare language hints -> default to a region so availability works as expected
            //    IMPORTANT: only append a region default when the original request was
            //    a bare language (e.g. "zh"), not when the user explicitly asked for "en-US".
            foreach (var c0 in inputs)
            {
                // The loop walks the snapshot, so entries it appends to candidates are not
                // expanded again.
                if (string.IsNullOrWhiteSpace(c0)) continue;
                var c = c0.Trim();

                // If the request was only a 2-letter language, expand it to a likely default region.
                if (c.Length == 2 && char.IsLetter(c[0]) && char.IsLetter(c[1]))
                {
                    // For example, "de" adds de-DE. Two-letter codes outside this list get no
                    // region.
                    var l = c.ToLowerInvariant();
                    if (l == "en") candidates.Add("en-US");
                    if (l == "ja") candidates.Add("ja-JP");
                    if (l == "ko") candidates.Add("ko-KR");
                    if (l == "de") candidates.Add("de-DE");
                    if (l == "es") candidates.Add("es-ES");
                    if (l == "fr") candidates.Add("fr-FR");
                    if (l == "zh") candidates.Add("zh-CN");
                }

                // If we were given a culture name, also include same-language variants available.
                // (Do NOT reorder explicit candidates; later exact/lang matches can still override.)
                if (c.Contains('-'))
                {
                    // For "pt-BR", every available pt-* code is appended after the explicit
                    // entries. An exact match on pt-BR therefore still wins in the exact-match
                    // step.
                    var lang = c.Split('-')[0];
                    foreach (var langInfo in available)
                    {
                        if (langInfo.Code.StartsWith(lang + "-", StringComparison.OrdinalIgnoreCase))
                            candidates.Add(langInfo.Code);
                    }
                }
            }

            // 4) exact match
            foreach (var c0 in candidates.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Distinct keeps the first occurrence, so candidate order decides priority.
                if (Has(c0))
                    return c0;
            }

            // 5) language match
            foreach (var c0 in candidates.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()))
            {
                // The match needs a hyphen after the language part, so "fr" matches fr-FR but
                // never a file whose code is just "fr".
                var lang2 = c0.Split('-')[0];
                var hit = available.FirstOrDefault(x => x.Code.StartsWith(lang2 + "-", StringComparison.OrdinalIgnoreCase));
                if (hit != null)
                    return hit.Code;
            }

            // 6) absolute fallback
            if (Has("en-US")) return "en-US";
            if (Has("en-GB")) return "en-GB";
            if (Has("ja-JP")) return "ja-JP";
            // With no languages at all, en-US is returned even though no such file exists.
            // ChangeLanguage then leaves both maps empty, and T returns the caller's text.
            return available.FirstOrDefault()?.Code ?? "en-US";
        }

        /// <summary>
        /// Empty strings count as missing at every level. For any ja* language the English map is
        /// skipped, so the caller's text is used instead.
        /// </summary>
        public static string T(string key, string fallback)
        {
            lock (Gate)
            {
                if (Dict.TryGetValue(key, out var s) && !string.IsNullOrEmpty(s))
                    return s;

                // For Japanese, the built-in fallback text is used directly.
                if (!string.IsNullOrWhiteSpace(_currentCode) && _currentCode.StartsWith("ja", StringComparison.OrdinalIgnoreCase))
                    return fallback;

                if (EnglishFallbackDict.TryGetValue(key, out var fs) && !string.IsNullOrEmpty(fs))
                    return fs;
            }
            return fallback;
        }

        /// <summary>
        /// If formatting throws, for example because a translated template uses a placeholder index
        /// beyond args, the unformatted template is returned instead.
        /// </summary>
        public static string Tf(string key, string fallback, params object[] args)
        {
            var template = T(key, fallback);
            try { return string.Format(template, args); } catch { return template; }
        }

        /// <summary>
        /// Returns true on success, and error may still be set then, holding warnings. Returns
        /// false with a message when the file is missing, fails the strict check, has a code that
        /// would place the copy outside the user directory, or any step throws.
        /// </summary>
        public static bool ImportLanguageFile(string sourceJsonPath, out string? error)
        {
            error = null;
            try
            {
                if (!File.Exists(sourceJsonPath))
                {
                    error = "File not found.";
                    return false;
                }

                // Strict check: file MUST be a language file
                if (!TryReadMetaStrict(sourceJsonPath, out var code, out var display, out var strictErr))
                {
                    error = strictErr ?? "Invalid language file.";
                    return false;
                }

                // Content validation (warnings only): lets users still import but warns about issues.
                var issues = ValidateLanguageContents(sourceJsonPath);

                // Prefer human-readable filenames (use .hslang for user languages).
                var fileName = code + ".hslang";
                var userDir = AppPaths.UserLanguagesDir;
                // An empty user directory falls back to the working directory.
                var baseDir = System.IO.Path.TrimEndingDirectorySeparator(
                    System.IO.Path.GetFullPath(string.IsNullOrEmpty(userDir) ? "." : userDir));
                var dest = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, fileName));
                // A code containing path parts, such as "../x", resolves outside baseDir and is
                // refused, so the copy can only land directly in the user directory.
                if (!string.Equals(System.IO.Path.GetDirectoryName(dest), baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    error = "This file is not a language file (invalid _meta.code).";
                    return false;
                }

                // An existing file with the same code is replaced.
                File.Copy(sourceJsonPath, dest, overwrite: true);

                if (issues.Count > 0)
                {
                    // We still consider the import successful, but we surface a warning to the user.
                    error = BuildWarningMessage(issues);
                }

                return true;
            }
            catch (Exception ex)
            {
                // The exception's message, for example from an IO failure in File.Copy, is
                // returned as the error.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Lists top-level .json files and then .hslang files, and silently skips files that fail
        /// the strict meta check. The returned list is already filled, so enumeration errors are
        /// caught here and yield an empty result.
        /// </summary>
        private static IEnumerable<LanguageInfo> ScanLanguageDir(string dir)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                    return Enumerable.Empty<LanguageInfo>();

                var files = Directory.EnumerateFiles(dir, "*.json", SearchOption.TopDirectoryOnly)
                    .Concat(Directory.EnumerateFiles(dir, "*.hslang", SearchOption.TopDirectoryOnly));

                var list = new List<LanguageInfo>();
                foreach (var f in files)
                {
                    try
                    {
                        if (!TryReadMetaStrict(f, out var code, out var display, out _))
                            continue;

                        if (string.IsNullOrWhiteSpace(display)) display = code;
                        list.Add(new LanguageInfo(code, display, f));
                    }
                    catch
                    {
                        // ignore bad file
                    }
                }

                return list;
            }
            catch
            {
                return Enumerable.Empty<LanguageInfo>();
            }
        }

        private static void LoadFileIntoDict(string path)
            => LoadFileIntoMap(path, Dict);

        /// <summary>
        /// Copies every top-level string property except _meta into target, overwriting keys that
        /// already exist. Non-string values are ignored, and a non-object root adds nothing. Parse
        /// and IO errors propagate to the caller.
        /// </summary>
        private static void LoadFileIntoMap(string path, Dictionary<string, string> target)
        {
            using var fs = File.OpenRead(path);
            using var doc = JsonDocument.Parse(fs);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return;

            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Skip meta
                if (string.Equals(prop.Name, "_meta", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (prop.Value.ValueKind == JsonValueKind.String)
                {
                    target[prop.Name] = prop.Value.GetString() ?? "";
                }
            }
        }

        /// <summary>
        /// Missing or blank values fall back: the code to the file name without its extension, and
        /// the display name to the code.
        /// </summary>
        private static (string code, string display) ReadMeta(string path)
        {
            using var fs = File.OpenRead(path);
            using var doc = JsonDocument.Parse(fs);

            var code = "";
            var display = "";

            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("_meta", out var meta) && meta.ValueKind == JsonValueKind.Object)
                {
                    if (meta.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String)
                        code = c.GetString() ?? "";
                    if (meta.TryGetProperty("displayName", out var d) && d.ValueKind == JsonValueKind.String)
                        display = d.GetString() ?? "";
                }
            }

            if (string.IsNullOrWhiteSpace(code))
                code = Path.GetFileNameWithoutExtension(path);
            if (string.IsNullOrWhiteSpace(display))
                display = code;

            return (code, display);
        }

        /// <summary>
        /// Accepts a file only when the root is an object with a _meta object whose format equals
        /// LanguageFileFormat and whose code is a non-blank string. error describes the first rule
        /// that failed.
        /// </summary>
        private static bool TryReadMetaStrict(string path, out string code, out string display, out string? error)
        {
            code = "";
            display = "";
            error = null;

            try
            {
                using var fs = File.OpenRead(path);
                using var doc = JsonDocument.Parse(fs);

                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    error = "This file is not a language file (root is not an object).";
                    return false;
                }

                if (!doc.RootElement.TryGetProperty("_meta", out var meta) || meta.ValueKind != JsonValueKind.Object)
                {
                    error = "This file is not a language file (missing _meta).";
                    return false;
                }

                if (!meta.TryGetProperty("format", out var fmt) || fmt.ValueKind != JsonValueKind.String
                    || !string.Equals(fmt.GetString(), LanguageFileFormat, StringComparison.OrdinalIgnoreCase))
                {
                    error = "This file is not a language file (missing _meta.format = " + LanguageFileFormat + ").";
                    return false;
                }

                if (meta.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String)
                    code = c.GetString() ?? "";
                if (meta.TryGetProperty("displayName", out var d) && d.ValueKind == JsonValueKind.String)
                    display = d.GetString() ?? "";

                if (string.IsNullOrWhiteSpace(code))
                {
                    error = "This file is not a language file (missing _meta.code).";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(display))
                    display = code;

                return true;
            }
            catch (JsonException)
            {
                error = "This file is not a language file (invalid JSON).";
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }

        }

        /// <summary>
        /// Collects warnings for non-string values, for compact UI entries over their limit, and
        /// for missing required keys. A 15-character TurboLabel, for example, exceeds its limit of
        /// 12. An exception ends validation with the issues found so far.
        /// </summary>
        private static List<string> ValidateLanguageContents(string path)
        {
            var issues = new List<string>();

            try
            {
                using var fs = File.OpenRead(path);
                using var doc = JsonDocument.Parse(fs);

                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    return issues;

                var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    if (string.Equals(prop.Name, "_meta", StringComparison.OrdinalIgnoreCase))
                        continue;

                    keys.Add(prop.Name);

                    if (prop.Value.ValueKind != JsonValueKind.String)
                    {
                        issues.Add($"Key '{prop.Name}' must be a string.");
                        continue;
                    }

                    var val = prop.Value.GetString() ?? "";

                    // UI space hints (compact fields)
                    if (CompactUiMaxLen.TryGetValue(prop.Name, out var maxLen))
                    {
                        if (val.Length > maxLen)
                            issues.Add($"Key '{prop.Name}' is too long for the UI (max {maxLen} chars).");
                    }
                }

                // Note: Missing required keys are only warned (English fallback can fill in).
                foreach (var req in RequiredKeys.Value)
                {
                    if (!keys.Contains(req))
                        issues.Add($"Missing key: {req}");
                }
            }
            catch
            {
                // ignore (strict check already ensures JSON)
            }

            return issues;
        }

        
        // Strict list of required key names is derived from the Strings partials (public static string properties)
        // so adding new localizable strings does not require manual maintenance.
        private static readonly Lazy<HashSet<string>> RequiredKeys = new Lazy<HashSet<string>>(() =>
        {
            // The required keys are the names of the public static string properties on
            // BrivaNix.Strings, computed once on first use. A reflection failure leaves the set
            // empty.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var t = typeof(BrivaNix.Strings);
                foreach (var p in t.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                {
                    if (p.PropertyType == typeof(string))
                        set.Add(p.Name);
                }
            }
            catch { }
            return set;
        });

/// <summary>
/// Shows at most 18 issues: 25 issues give 18 lines plus "...and 7 more".
/// </summary>
private static string BuildWarningMessage(List<string> issues)
        {
            var lines = issues.Take(18).ToList();
            var extra = issues.Count - lines.Count;
            if (extra > 0) lines.Add($"...and {extra} more");

            return "The language file was imported, but issues were found:\n\n" + string.Join("\n", lines);
        }
    }
}
