namespace BrivaNix.Translation;

/// <summary>
/// Dynamic bridge command. The C# parser accepts only these declared fields and
/// a small operation set; no dictionary/object route and no static fallbacks.
/// NoInput/UserActivation and engine input prohibition are enforced renderer-side.
/// </summary>
internal sealed class TranslateKitHostRequest
{
    /// <summary>
    /// Every field defaults to an empty string rather than null, so an omitted field reads as
    /// empty.
    /// </summary>
    public string Operation { get; init; } = string.Empty;
    public string SourceLanguage { get; init; } = string.Empty;
    public string TargetLanguage { get; init; } = string.Empty;
    public string OwnLanguage { get; init; } = string.Empty;
    public string OutgoingTargetLanguage { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
}
