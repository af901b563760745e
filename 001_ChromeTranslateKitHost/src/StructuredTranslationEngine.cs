namespace ChromeTranslateKitHost;

/// <summary>
/// Splits text into one chunk per line, translates the chunks in batches, and rebuilds the text with
/// the input's line breaks, blank lines and the white space around each line left as they were.
/// </summary>
internal static class StructuredTranslationEngine
{
    private const int MaximumBatchChunks = 32;

    /// <summary>
    /// Only the text between a line's leading and trailing white space is sent; a chunk that is only
    /// white space is kept as it is and never sent, since the client counts empty output of a
    /// non-empty chunk as a failure.
    /// </summary>
    public static StructuredTranslationResult Translate(
        string text,
        Func<IReadOnlyList<string>, IReadOnlyList<string>> translateBatch)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(translateBatch);
        // Pieces alternate with the line breaks that stood between them, so joining them back gives
        // the input.
        var pieces = new List<string>();
        var start = 0;
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] is not ('\r' or '\n')) continue;
            if (index > start) pieces.Add(text[start..index]);
            var end = index + 1;
            while (end < text.Length && text[end] is '\r' or '\n') end++;
            pieces.Add(text[index..end]);
            index = end - 1;
            start = end;
        }
        if (start < text.Length) pieces.Add(text[start..]);

        var chunkCount = 0;
        var cores = new List<(int Piece, int Offset, int Length)>();
        for (var index = 0; index < pieces.Count; index++)
        {
            var piece = pieces[index];
            if (piece[0] is '\r' or '\n') continue;
            chunkCount++;
            var offset = 0;
            while (offset < piece.Length && char.IsWhiteSpace(piece[offset])) offset++;
            var end = piece.Length;
            while (end > offset && char.IsWhiteSpace(piece[end - 1])) end--;
            if (end > offset) cores.Add((index, offset, end - offset));
        }

        for (var first = 0; first < cores.Count; first += MaximumBatchChunks)
        {
            var batch = cores.Skip(first).Take(MaximumBatchChunks).ToArray();
            var translated = translateBatch(
                batch.Select(core => pieces[core.Piece].Substring(core.Offset, core.Length)).ToArray());
            for (var index = 0; index < batch.Length; index++)
            {
                var (piece, offset, length) = batch[index];
                var original = pieces[piece];
                pieces[piece] = original[..offset] + translated[index] + original[(offset + length)..];
            }
        }

        return new StructuredTranslationResult(string.Concat(pieces), chunkCount);
    }
}
