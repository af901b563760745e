// Stand-in for the Panlingo.LanguageIdentification.CLD3 package (a wrapper around Google's CLD3
// language identifier), which is not served here. It keeps only what the host calls and hands the
// work on to the served SearchPioneer.Lingua package.
using System.Text;
using Lingua;

namespace Panlingo.LanguageIdentification.CLD3;

/// <summary>
/// Predicts the language of a text as an ISO 639-1 code, or "und" when it cannot tell.
/// </summary>
public sealed class CLD3Detector : IDisposable
{
    // Low accuracy mode loads only the small models, much like CLD3's own compact model; built once
    // because the host makes a new detector for every call.
    private static readonly Lazy<LanguageDetector> Detector = new(() =>
        LanguageDetectorBuilder.FromAllLanguages().WithLowAccuracyMode().Build());

    private readonly int _minNumBytes;
    private readonly int _maxNumBytes;

    public CLD3Detector(int minNumBytes, int maxNumBytes)
    {
        _minNumBytes = minNumBytes;
        _maxNumBytes = maxNumBytes;
    }

    /// <summary>
    /// Looks at no more than the first maxNumBytes UTF-8 bytes of the text; a text shorter than
    /// minNumBytes gives "und".
    /// </summary>
    public LanguagePrediction PredictLanguage(string text)
    {
        text ??= string.Empty;
        if (Encoding.UTF8.GetByteCount(text) < _minNumBytes) return new LanguagePrediction("und");
        var length = 0;
        var bytes = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            if (bytes + rune.Utf8SequenceLength > _maxNumBytes) break;
            bytes += rune.Utf8SequenceLength;
            length += rune.Utf16SequenceLength;
        }

        var language = Detector.Value.DetectLanguageOf(text[..length]);
        return new LanguagePrediction(
            language == Language.Unknown ? "und" : language.IsoCode6391().ToString().ToLowerInvariant());
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// One prediction: Language is an ISO 639-1 code such as "en", or "und".
/// </summary>
public sealed record LanguagePrediction(string Language);
