using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace ChromeTranslateKitHost.Tests;

/// <summary>
/// Runs the built host as a child process, one JSON request on stdin, against a data folder made
/// here: Local State pointing at the TranslateKit stand-in and at one en_ja pack.
/// </summary>
public sealed class HostTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so every test gets its own folder, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _dataHome = Directory.CreateTempSubdirectory("ctk-host-").FullName;

    public HostTests()
    {
        // The host is expected to find this tree under XDG_DATA_HOME, which Run points at
        // _dataHome.
        var userData = Path.Combine(_dataHome, "Google", "Chrome", "User Data");
        var kit = Path.Combine(userData, "TranslateKit");
        var pack = Path.Combine(kit, "en_ja");
        Directory.CreateDirectory(pack);
        // The first line is a header. Only "hello" and "world" are listed, so expected outputs are
        // assembled word by word.
        File.WriteAllText(Path.Combine(pack, "words.tsv"), "# en\tja\nhello\tこんにちは\nworld\t世界\n");
        var library = Path.Combine(kit, "libtranslatekit.so");
        // The library has to be built into the test output folder, because the copy fails
        // otherwise.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "libtranslatekit.so"), library);
        // Only en_ja is registered, so every other pair must be reported as needing a download.
        var state = new Dictionary<string, object>
        {
            ["on_device_translation"] = new Dictionary<string, object>
            {
                ["translate_kit_binary_path"] = library,
                ["translate_kit_packages"] = new Dictionary<string, object>
                {
                    ["en_ja_path"] = pack,
                    ["en_ja_registered"] = true
                }
            }
        };
        File.WriteAllText(Path.Combine(userData, "Local State"), JsonSerializer.Serialize(state));
    }

    public void Dispose() => Directory.Delete(_dataHome, recursive: true);

    [Fact]
    public void Health()
    {
        var (exit, reply) = Run("""{"operation":"health"}""");
        Assert.Equal(0, exit);
        Assert.Equal("HOST_READY", reply.GetProperty("code").GetString());
    }

    [Fact]
    public void InventoryListsInstalledPairKeys()
    {
        var (exit, reply) = Run("""{"operation":"inventory"}""");
        Assert.Equal(0, exit);
        Assert.Equal("""["en_ja"]""", reply.GetProperty("batchJson").GetString());
    }

    [Fact]
    public void ProbeTellsReadyFromDownloadable()
    {
        // With only an en_ja pack, ja to en-US is still expected to be available, so the region
        // part and the pair direction must not block a match.
        var (exit, reply) = Run("""{"operation":"probe","sourceLanguage":"ja","targetLanguage":"en-US"}""");
        Assert.Equal((0, "PAIR_READY", "available"), (exit, Code(reply), reply.GetProperty("availability").GetString()));
        (exit, reply) = Run("""{"operation":"probe","sourceLanguage":"de","targetLanguage":"ja"}""");
        Assert.Equal((0, "PAIR_DOWNLOAD_REQUIRED", "downloadable"), (exit, Code(reply), reply.GetProperty("availability").GetString()));
    }

    [Fact]
    public void DetectJapaneseAndEnglish()
    {
        var (_, reply) = Run("""{"operation":"detect","text":"こんにちは、今日はいい天気ですね。"}""");
        Assert.Equal("ja", reply.GetProperty("detectedLanguage").GetString());
        (_, reply) = Run("""{"operation":"detect","text":"The weather is nice today and we are going for a walk."}""");
        Assert.Equal("en", reply.GetProperty("detectedLanguage").GetString());
    }

    [Fact]
    public void TranslateWithSourceGivenAndAuto()
    {
        // This yields two chunks, "hello, world" and "hello". The blank line and the comma come
        // back unchanged.
        var (exit, reply) = Run("""{"operation":"translate","sourceLanguage":"en","targetLanguage":"ja","text":"hello, world\n\nhello"}""");
        Assert.Equal(0, exit);
        Assert.Equal("こんにちは, 世界\n\nこんにちは", reply.GetProperty("translatedText").GetString());
        Assert.Equal(2, reply.GetProperty("translationChunkCount").GetInt32());
        (exit, reply) = Run("""{"operation":"translate","sourceLanguage":"auto","targetLanguage":"ja","text":"hello world"}""");
        Assert.Equal((0, "en"), (exit, reply.GetProperty("sourceLanguage").GetString()));
        Assert.Equal("こんにちは 世界", reply.GetProperty("translatedText").GetString());
    }

    [Fact]
    public void TranslateAutoSendsOwnLanguageOutAndOtherTextHome()
    {
        // Text in ownLanguage goes out to outgoingTargetLanguage, and any other text is translated
        // into ownLanguage.
        const string Request = """{"operation":"translateAuto","ownLanguage":"ja","outgoingTargetLanguage":"en","text":"TEXT"}""";
        var (_, reply) = Run(Request.Replace("TEXT", "こんにちは 世界"));
        Assert.Equal(("ja", "en", "hello world"), Direction(reply));
        (_, reply) = Run(Request.Replace("TEXT", "hello world"));
        Assert.Equal(("en", "ja", "こんにちは 世界"), Direction(reply));
    }

    [Fact]
    public void ErrorRepliesCarryCodeAndExitCode()
    {
        // Malformed requests exit with 4 and a missing pack with 3. Empty stdin counts as a size
        // error, not a parse error.
        Assert.Equal((4, "HOST_REQUEST_SIZE_INVALID"), CodeOf(Run("")));
        Assert.Equal((4, "HOST_OPERATION_UNSUPPORTED"), CodeOf(Run("""{"operation":"nope"}""")));
        Assert.Equal((3, "PAIR_DOWNLOAD_REQUIRED"), CodeOf(Run("""{"operation":"translate","sourceLanguage":"de","targetLanguage":"ja","text":"Guten Tag"}""")));
    }

    private static string? Code(JsonElement reply) => reply.GetProperty("code").GetString();

    private static (int, string?) CodeOf((int Exit, JsonElement Reply) run) => (run.Exit, Code(run.Reply));

    private static (string?, string?, string?) Direction(JsonElement reply) =>
        (reply.GetProperty("sourceLanguage").GetString(),
         reply.GetProperty("targetLanguage").GetString(),
         reply.GetProperty("translatedText").GetString());

    private (int Exit, JsonElement Reply) Run(string request)
    {
        // No BOM in either direction, so stdin starts with the JSON and Japanese text survives the
        // round trip.
        var utf8 = new UTF8Encoding(false);
        var start = new ProcessStartInfo(
            Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
            [Path.Combine(AppContext.BaseDirectory, "ChromeTranslateKitHost.dll")])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardInputEncoding = utf8,
            StandardOutputEncoding = utf8
        };
        start.Environment["XDG_DATA_HOME"] = _dataHome;
        using var process = Process.Start(start)!;
        process.StandardInput.Write(request);
        // Closing stdin marks the end of the request.
        process.StandardInput.Close();
        // All of stdout is read before WaitForExit, so a full pipe cannot stall the child.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Clone lets the element outlive the JsonDocument.
        return (process.ExitCode, JsonDocument.Parse(output).RootElement.Clone());
    }
}
