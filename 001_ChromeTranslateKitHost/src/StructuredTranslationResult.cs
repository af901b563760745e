/*
 * Pairs a translated text with the number of chunks it was built from.
 */
namespace ChromeTranslateKitHost;

internal sealed record StructuredTranslationResult(string Text, int ChunkCount);
