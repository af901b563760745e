using System.Globalization;
using BrivaNix.AppSettings;

namespace BrivaNix.Translation;

/// <summary>
/// The languages offered for translation: the on-device translation languages, plus the languages
/// named in the settings and in the installed language packs. Tags are kept as primary subtags
/// ("en-US" becomes "en"), the form the host answers with.
/// </summary>
internal static class TranslationLanguageCatalog
{
    private static readonly string[] BaseLanguages =
    [
        "en", "ja", "zh", "ko", "ar", "bg", "bn", "cs", "da", "de", "el", "es", "fi", "fr", "hi", "hr", "hu",
        "id", "it", "kn", "lt", "mr", "nl", "no", "pl", "pt", "ro", "ru", "sk", "sl", "sv", "ta", "te", "th",
        "tr", "uk", "vi"
    ];

    private static IReadOnlyList<string> _languages = BaseLanguages;

    internal static IReadOnlyList<string> Languages => _languages;

    /// <summary>
    /// Installed pack keys read "en_ja"; both halves join the catalog.
    /// </summary>
    internal static void Rebuild(TranslationSettings settings, IEnumerable<string> installedPackKeys)
    {
        var named = new[] { settings?.DefaultTargetLanguage, settings?.LastTargetLanguage }
            .Concat(settings?.AdditionalLanguages ?? new List<string>())
            .Concat((installedPackKeys ?? []).SelectMany(key => key.Split('_')));
        _languages = BaseLanguages
            .Concat(named.Select(NormalizeLanguageTag).Where(code => code.Length > 0 && code != "auto"))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    internal static string NormalizeLanguageTag(string tag)
    {
        string text = (tag ?? string.Empty).Trim().Replace('_', '-');
        int dash = text.IndexOf('-');
        return (dash < 0 ? text : text[..dash]).ToLowerInvariant();
    }

    /// <summary>
    /// The language's own name, without region ("English", "日本語"); the tag itself when the
    /// system knows no such language.
    /// </summary>
    internal static string CompactDisplayNameFor(string code)
    {
        string tag = NormalizeLanguageTag(code);
        if (tag.Length == 0)
            return tag;
        try
        {
            var culture = CultureInfo.GetCultureInfo(tag);
            return culture.IsNeutralCulture || culture.Parent == CultureInfo.InvariantCulture
                ? culture.NativeName
                : culture.Parent.NativeName;
        }
        catch (CultureNotFoundException)
        {
            return tag;
        }
    }

    internal static string DisplayNameFor(string code) => $"{CompactDisplayNameFor(code)} ({NormalizeLanguageTag(code)})";
}
