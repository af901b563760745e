namespace BrivaNix.Translation;

/// <summary>
/// Progress directly reported by Chrome's Translator/LanguageDetector creation
/// event. Missing/non-finite values are preserved as explicit state by the caller.
/// </summary>
public sealed class ChromeDownloadProgressEventArgs : EventArgs
{
    public required string RequestId { get; init; }
    /// <summary>
    /// Loaded and Total are passed through as doubles, so they may be NaN, infinite or zero;
    /// callers must not divide without checking.
    /// </summary>
    public required double Loaded { get; init; }
    public required double Total { get; init; }
    public string Message { get; init; } = string.Empty;
}
