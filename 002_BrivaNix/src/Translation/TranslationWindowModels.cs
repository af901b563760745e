/*
 * Two immutable records: one carries a translation request, the other a completed translation.
 */
namespace BrivaNix.Translation;

internal sealed record TranslationWindowRequest(
    string Text,
    string SourceLanguage,
    string TargetLanguage,
    bool ContinueConversation = false);

/// <summary>
/// Holds both the requested and the detected source language.
/// </summary>
internal sealed record TranslationWindowEntry(
    string OriginalText,
    string RawTranslatedText,
    string SourceLanguage,
    string DetectedSourceLanguage,
    string TargetLanguage);
