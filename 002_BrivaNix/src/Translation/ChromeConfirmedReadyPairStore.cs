/*
 * Keeps a small JSON record, under the application's Settings/Translation folder, of whether each
 * Chrome translator language pair, and separately the language detector, was last seen ready
 * ("confirmed") or hard-failed ("stale"). Each recorder normalizes the language codes and
 * validates the pair, then under one lock loads the whole document, updates one row and writes it
 * back through ChromeStorageOwnershipGuard as a temp file followed by a replacing move. The
 * response-based recorders sort a ChromeBridgeResponse into hard failure (stale), confirmed
 * success, or no change. Load migrates the older flat schema-1 layout and yields an empty document
 * on any read or parse error.
 */
using System.Text.Json;

namespace BrivaNix.Translation;

/// <summary>
/// Runtime pair memory is evidence, never bundled inventory or a Settings target.
/// A successful create says Chrome has the capability; it does not retain object
/// ownership or create a download permission. Detector and Translator evidence
/// stay distinct so language recognition can become READY without definitions.
/// </summary>
internal static class ChromeConfirmedReadyPairStore
{
    /// <summary>
    /// A file whose SchemaVersion differs from this value, or that lacks the property, is read as
    /// schema-1 by Load.
    /// </summary>
    private const int CurrentSchemaVersion = 2;
    private const string ConfirmedState = "confirmed";
    private const string StaleState = "stale";
    /// <summary>
    /// The detector is stored as a sentinel pair; it lands in the document's Detector slot, never
    /// in Pairs, and passes IsValidPair because its source is not "auto" and differs from its
    /// target.
    /// </summary>
    private const string DetectorSource = "$language-detector";
    private const string DetectorTarget = "$ready";
    /// <summary>
    /// Every operation is a full load-modify-save of the file, so without this lock two concurrent
    /// recorders in the process could each load the old document and the later save would drop the
    /// other's update.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly string Root = Path.Combine(AppContext.BaseDirectory, "Settings", "Translation");
    private static readonly string StatePath = Path.Combine(Root, "chrome-confirmed-ready-pairs.json");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Invalid input, such as a null or blank code, source "auto", or the same language on both
    /// sides, returns silently with nothing written. Earlier hard-failure fields on the row are
    /// kept, so a row can carry both a success and a failure timestamp.
    /// </summary>
    internal static void RecordConfirmedReady(string source, string target, string evidence)
    {
        source = Normalize(source);
        target = Normalize(target);
        if (!IsValidPair(source, target))
            return;
        lock (Sync)
        {
            var document = Load();
            var state = GetOrCreateState(document, source, target);
            state.State = ConfirmedState;
            state.LastSuccessUtc = DateTimeOffset.UtcNow;
            state.LastSuccessEvidence = NormalizeEvidence(evidence);
            if (IsDetectorPair(source, target))
                document.Detector = state;
            else
                document.Pairs[Key(source, target)] = state;
            Save(document);
        }
    }

    /// <summary>
    /// Marks the row stale while leaving LastSuccessUtc and LastSuccessEvidence in place, so the
    /// last good observation survives a later failure.
    /// </summary>
    internal static void RecordHardFailure(string source, string target, string failureCode)
    {
        source = Normalize(source);
        target = Normalize(target);
        if (!IsValidPair(source, target))
            return;
        lock (Sync)
        {
            var document = Load();
            var state = GetOrCreateState(document, source, target);
            state.State = StaleState;
            state.LastHardFailureUtc = DateTimeOffset.UtcNow;
            state.LastHardFailureCode = NormalizeEvidence(failureCode);
            if (IsDetectorPair(source, target))
                document.Detector = state;
            else
                document.Pairs[Key(source, target)] = state;
            Save(document);
        }
    }

    internal static void RecordResponseEvidence(string source, string target, ChromeBridgeResponse response, string evidence)
    {
        ArgumentNullException.ThrowIfNull(response);
        // The hard-failure check runs before the Ok check, so a response with Ok true but Code
        // "PAIR_DOWNLOAD_REQUIRED" or Availability "unavailable" still marks the pair stale.
        if (IsHardPairFailure(response))
        {
            RecordHardFailure(source, target, HardFailureCode(response));
            return;
        }
        if (!response.Ok)
            return;
        // An Ok response confirms the pair only with availability "available" or one of these
        // codes. For example, Ok with availability "downloadable" and code "OTHER" changes
        // nothing.
        if (!response.Availability.Equals("available", StringComparison.OrdinalIgnoreCase)
            && !response.Code.Equals("TRANSLATION_SUCCESS", StringComparison.OrdinalIgnoreCase)
            && !response.Code.Equals("MODEL_READY", StringComparison.OrdinalIgnoreCase)
            && !response.Code.Equals("PAIR_READY", StringComparison.OrdinalIgnoreCase)
            && !response.Code.Equals("PAIR_PREPARED", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        RecordConfirmedReady(source, target, evidence);
    }

    internal static void RecordSuccessfulResponse(string source, string target, ChromeBridgeResponse response, string evidence)
        => RecordResponseEvidence(source, target, response, evidence);

    /// <summary>
    /// Only "unavailable" (trimmed, any case) changes state; null and every other availability
    /// value are ignored.
    /// </summary>
    internal static void RecordObservedAvailability(string source, string target, string availability)
    {
        if (string.Equals(availability?.Trim(), "unavailable", StringComparison.OrdinalIgnoreCase))
            RecordHardFailure(source, target, "PAIR_UNAVAILABLE");
    }

    /// <summary>
    /// Reads the file on every call. A missing row or an invalid pair gives false.
    /// </summary>
    internal static bool IsConfirmedReady(string source, string target)
    {
        source = Normalize(source);
        target = Normalize(target);
        if (!IsValidPair(source, target))
            return false;
        lock (Sync)
        {
            var document = Load();
            var state = IsDetectorPair(source, target)
                ? document.Detector
                : document.Pairs.GetValueOrDefault(Key(source, target));
            return state?.State.Equals(ConfirmedState, StringComparison.OrdinalIgnoreCase) == true;
        }
    }

    /// <summary>
    /// Returns "stale" both for a recorded hard failure and for a pair never recorded or not valid,
    /// so the result does not tell these cases apart.
    /// </summary>
    internal static string ReadPairState(string source, string target)
        => IsConfirmedReady(source, target) ? ConfirmedState : StaleState;

    internal static void RecordDetectorConfirmedReady(string evidence) => RecordConfirmedReady(DetectorSource, DetectorTarget, evidence);
    internal static void RecordDetectorHardFailure(string failureCode) => RecordHardFailure(DetectorSource, DetectorTarget, failureCode);
    internal static void RecordDetectorResponse(ChromeBridgeResponse response, string evidence)
    {
        ArgumentNullException.ThrowIfNull(response);
        if (IsHardDetectorFailure(response))
        {
            RecordDetectorHardFailure(HardFailureCode(response));
            return;
        }
        // Unlike the pair path, these Code comparisons use exact, case-sensitive pattern matching;
        // only Availability is compared ignoring case.
        if (response.Ok && (response.Availability.Equals("available", StringComparison.OrdinalIgnoreCase)
            || response.Code is "DETECTOR_READY" or "LANGUAGE_DETECTION_SUCCESS" or "TRANSLATION_SUCCESS"))
        {
            RecordDetectorConfirmedReady(evidence);
        }
    }
    internal static void RecordObservedDetectorAvailability(string availability)
    {
        if (string.Equals(availability?.Trim(), "unavailable", StringComparison.OrdinalIgnoreCase))
            RecordDetectorHardFailure("DETECTOR_UNAVAILABLE");
    }
    internal static bool IsDetectorConfirmedReady() => IsConfirmedReady(DetectorSource, DetectorTarget);

    /// <summary>
    /// Lists only Pairs rows, so the detector row is never included. Results are sorted by source,
    /// then target, ignoring case.
    /// </summary>
    internal static IReadOnlyList<(string Source, string Target)> ReadConfirmedPairs()
    {
        lock (Sync)
        {
            return Load().Pairs.Values
                .Where(pair => pair.State.Equals(ConfirmedState, StringComparison.OrdinalIgnoreCase))
                .Select(pair => (pair.Source, pair.Target))
                .OrderBy(pair => pair.Source, StringComparer.OrdinalIgnoreCase)
                .ThenBy(pair => pair.Target, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }

    /// <summary>
    /// Keys take the form "en→fr", matching the dictionary keys built by Key.
    /// </summary>
    internal static IReadOnlyList<string> ReadConfirmedPairKeys()
        => ReadConfirmedPairs().Select(pair => Key(pair.Source, pair.Target)).ToArray();

    private static ReadyEvidenceDocument Load()
    {
        try
        {
            if (!File.Exists(StatePath))
                return NewDocument();
            var json = File.ReadAllText(StatePath, System.Text.Encoding.UTF8);
            var document = JsonSerializer.Deserialize<ReadyEvidenceDocument>(json, JsonOptions);
            using var parsed = JsonDocument.Parse(json);
            // The raw-property check is needed because ReadyEvidenceDocument defaults
            // SchemaVersion to 2 and ignores unknown properties, so a schema-1 flat dictionary
            // would otherwise deserialize as an empty schema-2 document.
            if (document?.SchemaVersion == CurrentSchemaVersion && document.Pairs is not null
                && parsed.RootElement.TryGetProperty(nameof(ReadyEvidenceDocument.SchemaVersion), out _))
            {
                // Rebuilds the dictionary so lookups ignore case; the deserializer creates it with
                // the default ordinal comparer.
                document.Pairs = new Dictionary<string, ReadyEvidenceState>(document.Pairs, StringComparer.OrdinalIgnoreCase);
                return document;
            }
            // Schema-1 stored a flat dictionary of confirmed pairs. Rows that fail
            // pair validation are dropped; valid rows migrate as distinct confirmed pairs.
            var legacy = JsonSerializer.Deserialize<Dictionary<string, LegacyReadyPair>>(json, JsonOptions);
            if (legacy is null)
                return NewDocument();
            // The migrated document exists only in memory; it reaches disk on the next Record call
            // that saves.
            var migrated = NewDocument();
            foreach (var old in legacy.Values)
            {
                var source = Normalize(old.Source);
                var target = Normalize(old.Target);
                if (!IsValidPair(source, target))
                    continue;
                var state = new ReadyEvidenceState
                {
                    Source = source,
                    Target = target,
                    State = ConfirmedState,
                    LastSuccessUtc = old.ConfirmedAtUtc,
                    LastSuccessEvidence = NormalizeEvidence(old.Evidence)
                };
                if (IsDetectorPair(source, target))
                    migrated.Detector = state;
                else
                    migrated.Pairs[Key(source, target)] = state;
            }
            return migrated;
        }
        catch
        {
            // A corrupt or unreadable file becomes an empty document, and the next save overwrites
            // the old content.
            return NewDocument();
        }
    }

    private static ReadyEvidenceDocument NewDocument() => new()
    {
        SchemaVersion = CurrentSchemaVersion,
        Pairs = new Dictionary<string, ReadyEvidenceState>(StringComparer.OrdinalIgnoreCase)
    };

    /// <summary>
    /// Returns the stored row object for in-place update, or a new row that defaults to the stale
    /// state.
    /// </summary>
    private static ReadyEvidenceState GetOrCreateState(ReadyEvidenceDocument document, string source, string target)
    {
        if (IsDetectorPair(source, target))
            return document.Detector ?? new ReadyEvidenceState { Source = source, Target = target };
        return document.Pairs.GetValueOrDefault(Key(source, target)) ?? new ReadyEvidenceState { Source = source, Target = target };
    }

    private static void Save(ReadyEvidenceDocument document)
    {
        document.SchemaVersion = CurrentSchemaVersion;
        // ChromeStorageOwnershipGuard validates the full final path and rejects
        // any declared Chrome/profile/pack/model/runtime segment anywhere below
        // the one USC-owned translation storage root.
        ChromeStorageOwnershipGuard.CreateDirectory(Root);
        // A GUID in the temp name keeps concurrent writers from sharing one temp file.
        var temp = StatePath + ".tmp." + Guid.NewGuid().ToString("N");
        try
        {
            ChromeStorageOwnershipGuard.WriteAllText(
                temp,
                JsonSerializer.Serialize(document, JsonOptions),
                new System.Text.UTF8Encoding(false));
            // Writing to a temp file and then moving it over the target with overwrite means the
            // state file is replaced in one step instead of being left half-written.
            ChromeStorageOwnershipGuard.MoveFile(temp, StatePath, true);
        }
        finally
        {
            // After a successful move the temp file no longer exists, so this deletes only
            // leftovers from a failed write or move. Cleanup errors are swallowed so the original
            // exception still propagates.
            try { if (File.Exists(temp)) ChromeStorageOwnershipGuard.DeleteFile(temp); } catch { }
        }
    }

    private static bool IsHardPairFailure(ChromeBridgeResponse response)
        => response.Code is "PAIR_DOWNLOAD_REQUIRED" or "PAIR_UNAVAILABLE" or "TRANSLATOR_API_UNAVAILABLE"
        || response.Availability.Equals("unavailable", StringComparison.OrdinalIgnoreCase);
    private static bool IsHardDetectorFailure(ChromeBridgeResponse response)
        => response.Code is "DETECTOR_DOWNLOAD_REQUIRED" or "DETECTOR_UNAVAILABLE" or "LANGUAGE_DETECTOR_API_UNAVAILABLE"
        || response.Availability.Equals("unavailable", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A blank Code falls back to the availability, so availability " unavailable " becomes
    /// "AVAILABILITY_UNAVAILABLE".
    /// </summary>
    private static string HardFailureCode(ChromeBridgeResponse response)
        => string.IsNullOrWhiteSpace(response.Code) ? "AVAILABILITY_" + response.Availability.Trim().ToUpperInvariant() : response.Code.Trim();

    private static bool IsValidPair(string? source, string? target)
        => source is not null
           && target is not null
           && !source.Equals("auto", StringComparison.OrdinalIgnoreCase)
           && (!source.Equals(target, StringComparison.OrdinalIgnoreCase) || IsDetectorPair(source, target));
    private static bool IsDetectorPair(string source, string target)
        => source.Equals(DetectorSource, StringComparison.OrdinalIgnoreCase)
           && target.Equals(DetectorTarget, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "EN_us " becomes "en-us", and null or whitespace becomes null, which IsValidPair then
    /// rejects.
    /// </summary>
    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim().Replace('_', '-').ToLowerInvariant();
    /// <summary>
    /// A blank value becomes "USC_OBSERVED", and anything longer than 96 characters is cut to its
    /// first 96.
    /// </summary>
    private static string NormalizeEvidence(string? value)
    {
        var normalized = string.IsNullOrWhiteSpace(value) ? "USC_OBSERVED" : value.Trim();
        return normalized.Length <= 96 ? normalized : normalized[..96];
    }
    private static string Key(string source, string target) => source + "→" + target;

    private sealed class ReadyEvidenceDocument
    {
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;
        public ReadyEvidenceState? Detector { get; set; }
        public Dictionary<string, ReadyEvidenceState> Pairs { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
    private sealed class ReadyEvidenceState
    {
        public string Source { get; set; } = string.Empty;
        public string Target { get; set; } = string.Empty;
        /// <summary>
        /// New rows start stale, so a row only reads as confirmed after RecordConfirmedReady sets
        /// it.
        /// </summary>
        public string State { get; set; } = StaleState;
        public DateTimeOffset? LastSuccessUtc { get; set; }
        public string LastSuccessEvidence { get; set; } = string.Empty;
        public DateTimeOffset? LastHardFailureUtc { get; set; }
        public string LastHardFailureCode { get; set; } = string.Empty;
    }
    /// <summary>
    /// Row shape of the schema-1 flat dictionary; only Source, Target, ConfirmedAtUtc and Evidence
    /// are carried into migrated rows.
    /// </summary>
    private sealed record LegacyReadyPair(string Source, string Target, DateTimeOffset ConfirmedAtUtc, string Evidence);
}
