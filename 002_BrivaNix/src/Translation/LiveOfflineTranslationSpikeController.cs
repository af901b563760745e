/*
 * Keeps an in-memory timeline of diagnostic events, capped at the newest 1024 formatted lines, and
 * renders it as a text snapshot. Record cleans up each message and stamps it with a sequence
 * number, the wall-clock time and the milliseconds since construction. BuildSnapshot copies the
 * queue under the same lock. Errors in either method never propagate to the caller.
 */
using System.Diagnostics;

namespace BrivaNix.Translation;

internal sealed record TranslationModelPairStatus(
    string Locale,
    string IncomingAvailability,
    string OutgoingAvailability);

internal sealed class TranslationDiagnosticRecorder
{
    private const int MaxEntries = 1024;
    private const int MaxMessageLength = 2000;

    private readonly object _gate = new();
    private readonly Queue<string> _entries = new();
    private readonly DateTimeOffset _startedAt = DateTimeOffset.Now;
    private long _sequence;

    public TranslationDiagnosticRecorder()
    {
        Record("RECORDER", "START state=ACTIVE_FROM_RUNTIME_CONSTRUCTION storage=MEMORY_RING_BUFFER capacity=1024");
    }

    public void Record(string component, string message)
    {
        try
        {
            // Blank inputs become UNKNOWN or EMPTY, and line breaks are replaced so that each
            // entry stays on a single snapshot line.
            component = string.IsNullOrWhiteSpace(component) ? "UNKNOWN" : component.Trim();
            message = string.IsNullOrWhiteSpace(message) ? "EMPTY" : message.Trim();
            message = message.Replace("\r", " ").Replace("\n", " ");

            if (message.Length > MaxMessageLength)
                message = message[..MaxMessageLength] + "...<truncated>";

            // The number is taken outside the lock, so under contention entries can be queued
            // slightly out of sequence order.
            long sequence = Interlocked.Increment(ref _sequence);
            DateTimeOffset now = DateTimeOffset.Now;
            TimeSpan elapsed = now - _startedAt;
            string formatted = $"{sequence:000000} {now:yyyy-MM-dd HH:mm:ss.fff zzz} +{elapsed.TotalMilliseconds:0}ms [{component}] {message}";

            lock (_gate)
            {
                _entries.Enqueue(formatted);
                // The oldest entry is dropped first: the 1025th record evicts the constructor's
                // START entry.
                while (_entries.Count > MaxEntries)
                    _entries.Dequeue();
            }
        }
        catch
        {
            // Diagnostics must never affect translation behavior.
        }
    }

    public string BuildSnapshot()
    {
        try
        {
            string[] entries;
            lock (_gate)
                entries = _entries.ToArray();

            return string.Join(Environment.NewLine, [
                "=== USC Translation Pre-Debug Timeline ===",
                "Recorder State: ACTIVE_FROM_RUNTIME_CONSTRUCTION",
                "Recorder Storage: MEMORY_RING_BUFFER",
                $"Recorder Started: {_startedAt:yyyy-MM-dd HH:mm:ss.fff zzz}",
                $"Retained Events: {entries.Length}/{MaxEntries}",
                "--- Timeline (oldest retained -> newest) ---",
                entries.Length == 0 ? "<none>" : string.Join(Environment.NewLine, entries)
            ]);
        }
        catch (Exception ex)
        {
            // A failure yields a short header-plus-error text instead of throwing.
            return "=== USC Translation Pre-Debug Timeline ===" + Environment.NewLine + "Recorder Snapshot Error: " + ex.GetType().Name + ": " + ex.Message;
        }
    }
}
