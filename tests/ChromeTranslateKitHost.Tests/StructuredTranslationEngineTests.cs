namespace ChromeTranslateKitHost.Tests;

public sealed class StructuredTranslationEngineTests
{
    [Fact]
    public void KeepsLineStructureAndSendsNoWhiteSpaceChunks()
    {
        var sent = new List<IReadOnlyList<string>>();
        IReadOnlyList<string> Upper(IReadOnlyList<string> chunks)
        {
            sent.Add(chunks);
            return chunks.Select(chunk => chunk.ToUpperInvariant()).ToArray();
        }

        var result = StructuredTranslationEngine.Translate("  hello world \n\n\t \r\nbye\n", Upper);
        Assert.Equal("  HELLO WORLD \n\n\t \r\nBYE\n", result.Text);
        Assert.Equal(3, result.ChunkCount);
        // Whitespace-only lines are never sent, and the other lines go out trimmed in one batch,
        // yet the result restores every original space and line break.
        Assert.Equal(["hello world", "bye"], Assert.Single(sent));

        // Many lines go in several batches and come back in their own places.
        var lines = Enumerable.Range(0, 40).Select(index => $"line {index}").ToArray();
        sent.Clear();
        result = StructuredTranslationEngine.Translate(string.Join("\n", lines), Upper);
        // Forty lines must overflow a single batch. The exact batch size is left to the engine.
        Assert.True(sent.Count > 1);
        Assert.Equal(string.Join("\n", lines).ToUpperInvariant(), result.Text);
    }
}
