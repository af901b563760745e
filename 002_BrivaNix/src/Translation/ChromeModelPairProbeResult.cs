namespace BrivaNix.Translation;

/// <summary>
/// One explicit Chrome TranslatorApi read-only probe for a supported ordered
/// language observation. The renderer reports neither package identity nor
/// any actionability. This single pair observation cannot prove detector
/// availability, an empty language inventory, or TranslateKit pack identity.
/// </summary>
public sealed class ChromeModelPairProbeResult
{
    /// <summary>
    /// The language tags are kept as reported, with no normalization applied here.
    /// </summary>
    public required string SourceLanguage { get; init; }
    public required string TargetLanguage { get; init; }
    public required bool Ok { get; init; }
    public required string Code { get; init; }
    public required string Message { get; init; }
    public required string Availability { get; init; }
}
