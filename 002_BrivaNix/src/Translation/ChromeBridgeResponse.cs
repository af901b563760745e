namespace BrivaNix.Translation;

/// <summary>
/// Strict structural result from the dynamic renderer. Fields remain explicit:
/// the process boundary has no production fallback or alternate model route.
/// </summary>
public sealed class ChromeBridgeResponse
{
    public required string Operation { get; init; }
    public required bool Ok { get; init; }
    public required string Code { get; init; }
    public required string Message { get; init; }
    /// <summary>
    /// These flags default to false, so an absent field reads the same as a reported false.
    /// </summary>
    public bool SecureContext { get; init; }
    public bool BrowserOnline { get; init; }
    public bool TranslatorApi { get; init; }
    public bool LanguageDetectorApi { get; init; }
    public string SourceLanguage { get; init; } = string.Empty;
    public string TargetLanguage { get; init; } = string.Empty;
    public string DetectedLanguage { get; init; } = string.Empty;
    public string Availability { get; init; } = string.Empty;
    public string TranslatedText { get; init; } = string.Empty;
    public string BatchJson { get; init; } = string.Empty;
    // Baseline create diagnostics. Null proves the field was absent from an
    // older handler or that the reader became inactive before Chrome emitted it.
    public bool? UserActivationBeforeCreate { get; init; }
    public bool? UserActivationAfterCreateCall { get; init; }
    public bool? UserActivationHasBeenActive { get; init; }
    /// <summary>
    /// Defaults to zero when the renderer omits it.
    /// </summary>
    public long ElapsedMilliseconds { get; init; }
    public string UserAgent { get; init; } = string.Empty;
    public string Origin { get; init; } = string.Empty;
    public int TranslationChunkCount { get; init; }
    public int TranslationChunkRecoveryCount { get; init; }
    /// <summary>
    /// Kept alongside the parsed fields so diagnostics can show exactly what the renderer sent.
    /// </summary>
    public required string RawJson { get; init; }
}
