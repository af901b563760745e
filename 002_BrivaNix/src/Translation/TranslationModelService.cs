/*
 * Declares the data shapes for a translation host's replies, model-pair requests and a model
 * download page, plus a factory that fills the page text from the current localization.
 */
using BrivaNix.Localization;

namespace BrivaNix.Translation;

/// <summary>
/// Every string property defaults to empty rather than null, so a reply missing a field reads as
/// empty text, while flags and counts default to false and zero.
/// </summary>
internal sealed class TranslateKitHostResponse
{
    public bool Ok { get; init; }
    public string Operation { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string SourceLanguage { get; init; } = string.Empty;
    public string TargetLanguage { get; init; } = string.Empty;
    public string DetectedLanguage { get; init; } = string.Empty;
    public string Availability { get; init; } = string.Empty;
    public string TranslatedText { get; init; } = string.Empty;
    public string BatchJson { get; init; } = string.Empty;
    public bool TranslatorApi { get; init; }
    public bool LanguageDetectorApi { get; init; }
    public long ElapsedMilliseconds { get; init; }
    public int TranslationChunkCount { get; init; }
    public int TranslationChunkRecoveryCount { get; init; }
}

internal sealed record ChromeModelDownloadPageResult(bool Ok, string Code, string Message);

public sealed record ChromeModelPairRequest(string SourceLanguage, string TargetLanguage);

internal sealed record ChromeModelDownloadPageText(
    string HtmlLanguage,
    string Title,
    string Button,
    string Instruction,
    string Preparing,
    string Downloading,
    string Complete,
    string Error)
{
    /// <summary>
    /// Reads the current language code and localized strings at call time, so the record keeps
    /// those values even if the language later changes; the title is the language pack group name
    /// with "USC " in front.
    /// </summary>
    public static ChromeModelDownloadPageText CaptureCurrent() => new(
        LanguageManager.CurrentCode,
        $"USC {Strings.TranslationLanguagePackGroup}",
        Strings.TranslationDownloadShort,
        Strings.TranslationModelDownloadRequired,
        Strings.TranslationPreparingModels,
        Strings.TranslationStatusDownloading,
        Strings.TranslationModelPreparationComplete,
        Strings.TranslationStatusError);
}
