namespace BrivaNix.Translation;

/// <summary>
/// Allowlisted reader-side TranslateKit/LanguagePackStore correlation. Entries
/// are limited to valid BCP-47-like language keys; paths, query/fragment data,
/// tokens and revalidation material never leave the renderer parser. Unknown
/// becomes UscUnknown only through validated JSON (never "null" strings).
/// </summary>
public sealed class ChromeTranslateKitInventorySnapshot
{
    /// <summary>
    /// When Recognized is false, the other fields carry no pack evidence.
    /// </summary>
    public required bool Recognized { get; init; }
    public required string State { get; init; }
    public required IReadOnlyList<string> InstalledPackKeys { get; init; }
}
