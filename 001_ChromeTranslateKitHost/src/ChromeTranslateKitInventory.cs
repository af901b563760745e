/*
 * Reads the on_device_translation section of the Local State JSON in the user-data folder under
 * LocalApplicationData\Google\Chrome. From it, the code records the library path and one language
 * package per usable *_path entry. Every path goes through ChromeOwnedReadBoundary, so the library
 * and the package roots must exist inside that folder. Packages are indexed by an
 * order-independent key of base language codes. SupportsPair uses that key to decide whether a
 * pair can be translated directly or through English.
 */
using System.Text.Json;

namespace ChromeTranslateKitHost;

internal sealed class ChromeTranslateKitInventory
{
    /// <summary>
    /// Keys such as "en_fr" built by PackKey and compared ignoring case; several packages with the
    /// same pair collapse to one key.
    /// </summary>
    private readonly HashSet<string> _packKeys;

    private ChromeTranslateKitInventory(
        string userDataRoot,
        string libraryPath,
        IReadOnlyList<LanguagePackage> packages)
    {
        UserDataRoot = userDataRoot;
        LibraryPath = libraryPath;
        Packages = packages;
        _packKeys = new HashSet<string>(
            packages.Select(package => PackKey(package.Language1, package.Language2)),
            StringComparer.OrdinalIgnoreCase);
    }

    public string UserDataRoot { get; }
    public string LibraryPath { get; }
    public IReadOnlyList<LanguagePackage> Packages { get; }
    public IReadOnlyList<string> InstalledPackKeys =>
        _packKeys.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// A pair that involves English needs the one pack joining the two languages. Any other pair
    /// needs packs to and from English, so de to fr needs both "de_en" and "en_fr". Equal base
    /// languages, such as en-US to en-GB, count as supported without a pack; an empty code never
    /// does.
    /// </summary>
    public bool SupportsPair(string sourceLanguage, string targetLanguage)
    {
        var source = BaseLanguage(sourceLanguage);
        var target = BaseLanguage(targetLanguage);
        if (source.Length == 0 || target.Length == 0) return false;
        if (source == target) return true;
        if (source == "en" || target == "en") return _packKeys.Contains(PackKey(source, target));
        return _packKeys.Contains(PackKey(source, "en")) && _packKeys.Contains(PackKey("en", target));
    }

    public static ChromeTranslateKitInventory Read()
    {
        var userDataRoot = Path.GetFullPath(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Google", "Chrome", "User Data"));
        ChromeOwnedReadBoundary.DemandDirectory(userDataRoot, userDataRoot);
        var statePath = Path.Combine(userDataRoot, "Local State");
        ChromeOwnedReadBoundary.DemandFile(userDataRoot, statePath);
        // ReadWrite and Delete sharing lets the file stay writable, renamable and deletable by
        // other processes while this read holds it open.
        using var stateStream = new FileStream(
            statePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var document = JsonDocument.Parse(stateStream);
        if (!document.RootElement.TryGetProperty("on_device_translation", out var state))
        {
            throw new InvalidDataException("CHROME_TRANSLATEKIT_STATE_MISSING");
        }

        // GetProperty throws when the key is absent; a null or blank value is rejected just below.
        var libraryPath = state.GetProperty("translate_kit_binary_path").GetString();
        if (string.IsNullOrWhiteSpace(libraryPath))
        {
            throw new InvalidDataException("CHROME_TRANSLATEKIT_LIBRARY_PATH_MISSING");
        }
        libraryPath = ChromeOwnedReadBoundary.DemandFile(userDataRoot, libraryPath);

        var packages = new List<LanguagePackage>();
        if (state.TryGetProperty("translate_kit_packages", out var keys))
        {
            foreach (var property in keys.EnumerateObject())
            {
                // Only string-valued keys ending in "_path" whose remaining name splits into
                // exactly two codes are kept, so "en_fr_path" gives en and fr. All other keys are
                // skipped silently.
                if (!property.Name.EndsWith("_path", StringComparison.Ordinal)) continue;
                if (property.Value.ValueKind != JsonValueKind.String) continue;
                var baseName = property.Name[..^5];
                var parts = baseName.Split('_', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2) continue;
                var root = property.Value.GetString();
                if (string.IsNullOrWhiteSpace(root)) continue;
                // Unlike a skipped key, a path that leaves the user-data folder, crosses a reparse
                // point or is missing throws and aborts the whole read.
                root = ChromeOwnedReadBoundary.DemandDirectory(userDataRoot, root);
                packages.Add(new LanguagePackage(BaseLanguage(parts[0]), BaseLanguage(parts[1]), root));
            }
        }

        return new ChromeTranslateKitInventory(userDataRoot, libraryPath, packages);
    }

    /// <summary>
    /// Orders the two base codes so either argument order gives the same key: ("fr","en") and
    /// ("en","fr") both yield "en_fr".
    /// </summary>
    private static string PackKey(string left, string right)
    {
        left = BaseLanguage(left);
        right = BaseLanguage(right);
        return string.Compare(left, right, StringComparison.OrdinalIgnoreCase) <= 0
            ? $"{left}_{right}"
            : $"{right}_{left}";
    }

    /// <summary>
    /// Trims, maps underscores to dashes and lowercases, then keeps the text before the first dash,
    /// so " zh_Hant " becomes "zh". A leading dash is kept because the cut needs dash &gt; 0, and
    /// blank input yields an empty string.
    /// </summary>
    private static string BaseLanguage(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var normalized = value.Trim().Replace('_', '-').ToLowerInvariant();
        var dash = normalized.IndexOf('-');
        return dash > 0 ? normalized[..dash] : normalized;
    }
}
