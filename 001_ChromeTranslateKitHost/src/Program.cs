using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace ChromeTranslateKitHost;

/// <summary>
/// Reads one JSON request from standard input, writes exactly one JSON reply line, and exits 0 when
/// the reply is ok, 3 for a failure reply, and 4 when an exception was caught.
/// </summary>
internal static class Program
{
    private static readonly JsonSerializerOptions WireJson = new(JsonSerializerDefaults.Web);
    private const int MaximumRequestCharacters = 1_000_000;

    public static async Task<int> Main()
    {
        // BOM-less UTF-8 on both streams keeps a leading byte-order mark out of the JSON and lets
        // non-ASCII text pass through intact.
        Console.InputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        Console.OutputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        // Starts as "unknown" so the error reply still carries an operation name if reading or
        // parsing throws before the request's operation is known.
        var operation = "unknown";
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var input = await Console.In.ReadToEndAsync().ConfigureAwait(false);
            // Both an empty request and one over a million UTF-16 characters are rejected before
            // any JSON parsing.
            if (input.Length == 0 || input.Length > MaximumRequestCharacters)
            {
                throw new InvalidDataException("HOST_REQUEST_SIZE_INVALID");
            }

            var request = JsonSerializer.Deserialize<HostRequest>(input, WireJson)
                ?? throw new InvalidDataException("HOST_REQUEST_INVALID");
            operation = NormalizeOperation(request.Operation);
            // Health is answered before the inventory is read, so readiness can be reported even
            // when the language packs cannot be read.
            var response = operation == "health"
                ? Success(operation, "HOST_READY", "Chrome TranslateKit host is ready.", stopwatch)
                : Execute(
                    request,
                    operation,
                    ChromeTranslateKitInventory.Read(),
                    stopwatch);
            Console.WriteLine(JsonSerializer.Serialize(response, WireJson));
            // A handled failure such as a missing language pair exits 3, which keeps it apart from
            // thrown errors that exit 4.
            return response.Ok ? 0 : 3;
        }
        catch (Exception exception)
        {
            // Every thrown error becomes an ok=false reply, and the exception message is passed
            // through as the reply message.
            var response = new HostResponse
            {
                Operation = operation,
                Ok = false,
                Code = ClassifyException(exception),
                Message = exception.Message,
                Availability = "error",
                ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
            };
            Console.WriteLine(JsonSerializer.Serialize(response, WireJson));
            return 4;
        }
    }

    /// <summary>
    /// Takes the operation already trimmed and lowercased, so "translateAuto" on the wire arrives
    /// here as "translateauto".
    /// </summary>
    private static HostResponse Execute(HostRequest request, string operation, ChromeTranslateKitInventory inventory, Stopwatch stopwatch)
    {
        switch (operation)
        {
            case "health":
                return Success(operation, "HOST_READY", "Chrome TranslateKit host is ready.", stopwatch);
            case "inventory":
                // The installed pack keys are serialized a second time into a string field, so the
                // caller parses BatchJson separately from the outer reply.
                return Success(operation, "INVENTORY_READY", "Chrome TranslateKit inventory is readable.", stopwatch) with
                {
                    BatchJson = JsonSerializer.Serialize(inventory.InstalledPackKeys, WireJson)
                };
            case "probe":
                return Probe(request.SourceLanguage, request.TargetLanguage, inventory, stopwatch);
            case "detect":
                var detected = DetectLanguage(request.Text, inventory, request.TargetLanguage);
                return Success(operation, "LANGUAGE_DETECTION_SUCCESS", "Language detection completed.", stopwatch) with
                {
                    SourceLanguage = detected,
                    DetectedLanguage = detected,
                    LanguageDetectorApi = false
                };
            case "translate":
                return Translate(request, inventory, automaticDirection: false, stopwatch);
            case "translateauto":
                return Translate(request, inventory, automaticDirection: true, stopwatch);
            default:
                throw new InvalidDataException("HOST_OPERATION_UNSUPPORTED");
        }
    }

    /// <summary>
    /// Direction rule for auto mode: text detected as the user's own language goes from own to
    /// outgoing, and anything else is translated into own.
    /// </summary>
    private static HostResponse Translate(
        HostRequest request,
        ChromeTranslateKitInventory inventory,
        bool automaticDirection,
        Stopwatch stopwatch)
    {
        if (string.IsNullOrWhiteSpace(request.Text))
        {
            throw new InvalidDataException("TRANSLATION_TEXT_EMPTY");
        }

        var detected = string.Empty;
        string source;
        string target;
        if (automaticDirection)
        {
            var own = NormalizeLanguage(request.OwnLanguage);
            var outgoing = NormalizeLanguage(request.OutgoingTargetLanguage);
            // "und" is not rejected here, so it passes on as a language code.
            if (own.Length == 0 || outgoing.Length == 0 || own == "auto" || outgoing == "auto")
            {
                throw new InvalidDataException("AUTO_DIRECTION_LANGUAGE_INVALID");
            }

            detected = DetectLanguageForAutomaticDirection(request.Text, own, outgoing, inventory);
            if (SameLanguage(detected, own))
            {
                source = own;
                target = outgoing;
            }
            else
            {
                source = detected;
                target = own;
            }
        }
        else
        {
            target = NormalizeLanguage(request.TargetLanguage);
            if (target.Length == 0 || target == "auto")
            {
                throw new InvalidDataException("TARGET_LANGUAGE_INVALID");
            }

            source = NormalizeLanguage(request.SourceLanguage);
            detected = source;
            if (source.Length == 0 || source == "auto")
            {
                detected = DetectLanguage(request.Text, inventory, target);
                source = detected;
            }
        }

        // Identical languages skip the engine and echo the input back as a single chunk, with no
        // installed pack needed.
        if (SameLanguage(source, target))
        {
            return Success(automaticDirection ? "translateAuto" : "translate", "TRANSLATION_SUCCESS", "Source and target languages are the same.", stopwatch) with
            {
                SourceLanguage = source,
                TargetLanguage = target,
                DetectedLanguage = detected,
                TranslatedText = request.Text,
                TranslationChunkCount = 1
            };
        }

        // A pair that is not installed produces a failure reply marked "downloadable" rather than
        // an exception.
        if (!inventory.SupportsPair(source, target))
        {
            return Failure(
                automaticDirection ? "translateAuto" : "translate",
                "PAIR_DOWNLOAD_REQUIRED",
                "The Chrome-owned language pack is not installed. Use Translation Settings to download it.",
                "downloadable",
                stopwatch) with
            {
                SourceLanguage = source,
                TargetLanguage = target,
                DetectedLanguage = detected
            };
        }

        using var client = new TranslateKitClient(inventory);
        // The engine decides how to split the text and hands each batch of chunks to the client,
        // and RecoveryCount is read after all batches are done.
        var structured = StructuredTranslationEngine.Translate(
            request.Text,
            chunks => client.TranslateMany(source, target, chunks));
        return Success(automaticDirection ? "translateAuto" : "translate", "TRANSLATION_SUCCESS", "Translation completed.", stopwatch) with
        {
            SourceLanguage = source,
            TargetLanguage = target,
            DetectedLanguage = detected,
            TranslatedText = structured.Text,
            TranslationChunkCount = structured.ChunkCount,
            TranslationChunkRecoveryCount = client.RecoveryCount,
            TranslatorApi = false,
            LanguageDetectorApi = false
        };
    }

    private static HostResponse Probe(
        string sourceLanguage,
        string targetLanguage,
        ChromeTranslateKitInventory inventory,
        Stopwatch stopwatch)
    {
        var source = NormalizeLanguage(sourceLanguage);
        var target = NormalizeLanguage(targetLanguage);
        if (source.Length == 0 || target.Length == 0 || source == "auto" || target == "auto")
        {
            throw new InvalidDataException("PAIR_LANGUAGE_INVALID");
        }

        // A same-language pair counts as ready even when no pack is installed.
        var ready = SameLanguage(source, target) || inventory.SupportsPair(source, target);
        return new HostResponse
        {
            Operation = "probe",
            Ok = true,
            Code = ready ? "PAIR_READY" : "PAIR_DOWNLOAD_REQUIRED",
            Message = ready ? "Chrome-owned language pack is installed." : "Chrome-owned language pack is not installed.",
            SourceLanguage = source,
            TargetLanguage = target,
            Availability = ready ? "available" : "downloadable",
            ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
        };
    }

    /// <summary>
    /// Fallback order: model prediction, then the dominant script, then a Latin-letter guess of
    /// English, and finally outgoing. Each step is accepted only if it matches own or outgoing, or
    /// if an installed pair leads into own.
    /// </summary>
    private static string DetectLanguageForAutomaticDirection(
        string text,
        string own,
        string outgoing,
        ChromeTranslateKitInventory inventory)
    {
        var predictedLanguage = PredictLanguage(text);
        if (SameLanguage(predictedLanguage, own) || SameLanguage(predictedLanguage, outgoing))
        {
            return predictedLanguage;
        }

        if (predictedLanguage.Length > 0 && predictedLanguage != "und" && inventory.SupportsPair(predictedLanguage, own))
        {
            return predictedLanguage;
        }

        var scriptLanguage = DetectStrongScript(text);
        if (SameLanguage(scriptLanguage, own) || SameLanguage(scriptLanguage, outgoing))
        {
            return scriptLanguage;
        }

        if (scriptLanguage.Length > 0 && inventory.SupportsPair(scriptLanguage, own))
        {
            return scriptLanguage;
        }

        if (ContainsLatinLetter(text))
        {
            if (SameLanguage(own, "en"))
            {
                return own;
            }

            if (SameLanguage(outgoing, "en"))
            {
                return outgoing;
            }
        }

        // A Latin-letter text reaches this point only when neither side is English. An
        // undetermined prediction throws, and any other prediction falls back to outgoing.
        if (predictedLanguage.Length == 0 || predictedLanguage == "und")
        {
            throw new InvalidDataException("LANGUAGE_DETECTION_UNCERTAIN");
        }

        return outgoing;
    }

    /// <summary>
    /// targetLanguage is used only to check that a pair is installed. When it is empty, the first
    /// confident guess wins.
    /// </summary>
    private static string DetectLanguage(string text, ChromeTranslateKitInventory inventory, string targetLanguage)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidDataException("LANGUAGE_DETECTION_TEXT_EMPTY");
        }

        var predictedLanguage = PredictLanguage(text);
        var own = NormalizeLanguage(targetLanguage);
        if (predictedLanguage.Length > 0 && predictedLanguage != "und")
        {
            if (own.Length == 0 || inventory.SupportsPair(predictedLanguage, own))
            {
                return predictedLanguage;
            }
        }

        var strongLanguage = DetectStrongScript(text);
        if (strongLanguage.Length > 0)
        {
            if (own.Length == 0 || inventory.SupportsPair(strongLanguage, own))
            {
                return strongLanguage;
            }
        }

        if (ContainsLatinLetter(text) && (own.Length == 0 || inventory.SupportsPair("en", own)))
        {
            return "en";
        }

        // This returns the prediction even though no installed pair leads to the target, so the
        // later pair check reports that a download is required.
        if (predictedLanguage.Length > 0 && predictedLanguage != "und")
        {
            return predictedLanguage;
        }

        throw new InvalidDataException("LANGUAGE_DETECTION_UNCERTAIN");
    }

    private static string PredictLanguage(string text)
    {
        // A new detector is built and disposed on every call, and nothing is cached between calls.
        using var detector = new Panlingo.LanguageIdentification.CLD3.CLD3Detector(0, 512);
        return NormalizeLanguage(detector.PredictLanguage(text).Language);
    }

    /// <summary>
    /// Kana returns "ja" and Hangul returns "ko" at the first hit, and Cyrillic maps to "ru". Han
    /// characters only set a flag, so text such as "漢字かな" is reported as "ja" rather than "zh".
    /// </summary>
    private static string DetectStrongScript(string text)
    {
        var han = false;
        foreach (var rune in text.EnumerateRunes())
        {
            var value = rune.Value;
            if (value is >= 0x3040 and <= 0x30FF)
            {
                return "ja";
            }

            if (value is >= 0xAC00 and <= 0xD7AF)
            {
                return "ko";
            }

            if (value is >= 0x0400 and <= 0x052F)
            {
                return "ru";
            }

            if (value is >= 0x4E00 and <= 0x9FFF or >= 0x3400 and <= 0x4DBF)
            {
                han = true;
            }
        }

        return han ? "zh" : string.Empty;
    }

    private static bool ContainsLatinLetter(string text) =>
        text.EnumerateRunes().Any(rune =>
            rune.Value is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '\u00C0' and <= '\u024F');

    private static bool SameLanguage(string left, string right) =>
        NormalizeLanguage(left).Equals(NormalizeLanguage(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reduces a tag to its primary subtag after trimming and lowercasing, with '_' treated as '-'.
    /// For example, "pt_BR" becomes "pt" and "zh-TW" becomes "zh". Null or blank input gives an
    /// empty string.
    /// </summary>
    private static string NormalizeLanguage(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Trim().Replace('_', '-').ToLowerInvariant();
        // "auto" and "und" are kept unchanged so callers can test for them as sentinels.
        if (normalized == "auto" || normalized == "und")
        {
            return normalized;
        }

        if (normalized is "zh-hant" or "zh-tw")
        {
            return "zh";
        }

        var separator = normalized.IndexOf('-');
        // A leading '-' gives separator 0, so the whole string is returned rather than an empty
        // one.
        return separator > 0 ? normalized[..separator] : normalized;
    }

    private static string NormalizeOperation(string operation) =>
        string.IsNullOrWhiteSpace(operation) ? "unknown" : operation.Trim().ToLowerInvariant();

    /// <summary>
    /// Maps the message prefix to a reply code. HOST_ messages are passed through unchanged, and
    /// anything unrecognized becomes HOST_FAILURE.
    /// </summary>
    private static string ClassifyException(Exception exception)
    {
        var message = exception.Message;
        if (message.StartsWith("CHROME_", StringComparison.Ordinal))
        {
            return "CHROME_TRANSLATEKIT_NOT_READY";
        }

        if (message.StartsWith("LANGUAGE_DETECTION", StringComparison.Ordinal))
        {
            return "LANGUAGE_DETECTION_FAILED";
        }

        if (message.StartsWith("TRANSLATEKIT", StringComparison.Ordinal))
        {
            return "TRANSLATEKIT_FAILURE";
        }

        if (message.StartsWith("HOST_", StringComparison.Ordinal))
        {
            return message;
        }

        return "HOST_FAILURE";
    }

    private static HostResponse Success(string operation, string code, string message, Stopwatch stopwatch) =>
        new()
        {
            Operation = operation,
            Ok = true,
            Code = code,
            Message = message,
            Availability = "available",
            ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
        };

    private static HostResponse Failure(
        string operation,
        string code,
        string message,
        string availability,
        Stopwatch stopwatch) =>
        new()
        {
            Operation = operation,
            Ok = false,
            Code = code,
            Message = message,
            Availability = availability,
            ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
        };
}

/// <summary>
/// Missing JSON fields keep their empty-string defaults, while an explicit null is stored as null,
/// and the language helpers treat both as empty.
/// </summary>
internal sealed class HostRequest
{
    public string Operation { get; set; } = string.Empty;
    public string SourceLanguage { get; set; } = string.Empty;
    public string TargetLanguage { get; set; } = string.Empty;
    public string OwnLanguage { get; set; } = string.Empty;
    public string OutgoingTargetLanguage { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
}

internal sealed record HostResponse
{
    public string Operation { get; init; } = string.Empty;
    public bool Ok { get; init; }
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
