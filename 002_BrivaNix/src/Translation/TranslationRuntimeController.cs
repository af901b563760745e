using System.Diagnostics;
using System.Text;
using System.Text.Json;
using BrivaNix.AppSettings;
using BrivaNix.Localization;

namespace BrivaNix.Translation;

/// <summary>
/// The app's side of translation. Each host call starts ChromeTranslateKitHost as a child process,
/// writes one TranslateKitHostRequest to its standard input and reads one TranslateKitHostResponse
/// line. The host is found beside the app's own executable, in the folder the build copies it to:
/// <c>&lt;app dir&gt;/ChromeTranslateKitHost/</c>, run through its .exe on Windows and through
/// <c>dotnet ChromeTranslateKitHost.dll</c> elsewhere. Replies are recorded as readiness evidence in
/// ChromeConfirmedReadyPairStore and shown in the translation window.
/// </summary>
internal sealed class TranslationRuntimeController : IDisposable
{
    internal const string HostName = "ChromeTranslateKitHost";
    private const string PairDownloadRequired = "PAIR_DOWNLOAD_REQUIRED";
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively, for both the
    /// request sent and the reply line parsed.
    /// </summary>
    private static readonly JsonSerializerOptions WireJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// No byte order mark, so the host's standard input starts directly with the JSON, and the
    /// download page file starts with its doctype.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);
    /// <summary>
    /// This limit applies only to waiting for the reply line. The WaitForExit that follows has no
    /// limit.
    /// </summary>
    private static readonly TimeSpan HostTimeout = TimeSpan.FromSeconds(60);

    private readonly MainSettings _mainSettings;
    private readonly Action _workingStateChanged;
    private readonly TranslationDiagnosticRecorder _diagnostics = new();
    private IReadOnlyList<string> _installedPackKeys = [];
    private TranslationResultWindow? _window;
    private bool _outgoingCopied;

    public TranslationRuntimeController(MainSettings mainSettings, Action workingStateChanged)
    {
        _mainSettings = mainSettings;
        _workingStateChanged = workingStateChanged;
    }

    /// <summary>
    /// The settings object is created on first use and stored, so this class and the settings form
    /// edit the same instance.
    /// </summary>
    private TranslationSettings Settings => _mainSettings.Translation ??= new TranslationSettings();

    /// <summary>
    /// allowModelLoad lets the call start the background prime, which runs the host; without it
    /// only the catalog and the window are brought up to date.
    /// </summary>
    public void ApplySettings(bool rebuildLanguageCatalog, bool allowModelLoad)
    {
        TranslationSettings settings = Settings;
        // Normalize first, so the catalog and the window both see corrected values.
        settings.Normalize();
        if (rebuildLanguageCatalog)
            TranslationLanguageCatalog.Rebuild(settings, _installedPackKeys);

        // A window is only created here when AlwaysVisible is set. Otherwise an existing window is
        // restyled but stays hidden until a reply shows it.
        if (!settings.Enabled)
            _window?.Hide();
        else if (_window != null || settings.AlwaysVisible)
        {
            EnsureWindow().ApplyWindowSettings();
            if (settings.AlwaysVisible)
                _window!.ShowWindow();
        }

        // Not awaited: this call returns at once while the host runs in the background.
        if (allowModelLoad && settings.Enabled)
            _ = PrimeEnabledRuntimeAsync();
    }

    /// <summary>
    /// Reads the installed packs through the host and adds their languages to the catalog.
    /// </summary>
    public async Task PrimeEnabledRuntimeAsync()
    {
        if (!Settings.Enabled)
            return;
        // Resuming on the captured context keeps the catalog rebuild on the caller's thread.
        TranslateKitHostResponse reply = await CallHostAsync(new TranslateKitHostRequest { Operation = "inventory" }).ConfigureAwait(true);
        if (!reply.Ok)
            throw new InvalidOperationException($"{reply.Code}: {reply.Message}");
        // BatchJson is read as a JSON array of pack keys. A JSON null gives an empty list.
        _installedPackKeys = JsonSerializer.Deserialize<string[]>(reply.BatchJson) ?? [];
        TranslationLanguageCatalog.Rebuild(Settings, _installedPackKeys);
    }

    /// <summary>
    /// The selection is read through the clipboard, which overwrites what the user had there. The
    /// scope puts that text back when it ends, unless an outgoing translation was copied meanwhile.
    /// </summary>
    public IDisposable BeginSelectionClipboardCapture()
    {
        string? saved = null;
        // Clipboard access can throw while another process holds it. Then saved stays null and
        // nothing is restored.
        try { if (Clipboard.ContainsText()) saved = Clipboard.GetText(); } catch { }
        // Reset for each capture, so a copy made during an earlier translation does not block this
        // restore.
        _outgoingCopied = false;
        return new ClipboardRestore(this, saved);
    }

    public void ShowShortcutPending() => EnsureWindow().ShowMessage("…");

    public void ShowShortcutFailure(string message) => EnsureWindow().ShowMessage($"{Strings.TranslationStatusError}: {message}");

    /// <summary>
    /// Text in the user's own (interface) language goes out to the chosen target language; any
    /// other text comes home into the own language. Empty text is ignored.
    /// </summary>
    public async Task TranslateSelectionAsync(string text)
    {
        // Whitespace-only text never reaches the host, and the window is left unchanged.
        if (string.IsNullOrWhiteSpace(text))
        {
            _diagnostics.Record("SHORTCUT", "EMPTY_SELECTION");
            return;
        }

        TranslationSettings settings = Settings;
        string own = TranslationLanguageCatalog.NormalizeLanguageTag(LanguageManager.CurrentCode);
        // The last target picked in the window wins over the default target whenever it is set.
        string outgoing = TranslationLanguageCatalog.NormalizeLanguageTag(
            string.IsNullOrWhiteSpace(settings.LastTargetLanguage) ? settings.DefaultTargetLanguage : settings.LastTargetLanguage);
        TranslateKitHostResponse reply = await CallHostAsync(new TranslateKitHostRequest
        {
            Operation = "translateAuto",
            OwnLanguage = own,
            OutgoingTargetLanguage = outgoing,
            Text = text
        }).ConfigureAwait(true);
        ShowReply(text, "auto", own, reply);
    }

    /// <summary>
    /// A new target picked in the translation window translates the shown original again.
    /// </summary>
    internal async Task TranslateWindowRequestAsync(TranslationWindowRequest request)
    {
        TranslateKitHostResponse reply = await CallHostAsync(new TranslateKitHostRequest
        {
            Operation = "translate",
            SourceLanguage = request.SourceLanguage,
            TargetLanguage = request.TargetLanguage,
            Text = request.Text
        }).ConfigureAwait(true);
        // own is passed so that ShowReply can tell an outgoing reply and auto-copy it.
        ShowReply(request.Text, request.SourceLanguage, TranslationLanguageCatalog.NormalizeLanguageTag(LanguageManager.CurrentCode), reply);
    }

    /// <summary>
    /// Probes both directions between the own language and each locale.
    /// </summary>
    internal async Task<IReadOnlyList<TranslationModelPairStatus>> ProbePairsAsync(string own, IEnumerable<string> locales)
    {
        var statuses = new List<TranslationModelPairStatus>();
        foreach (string locale in locales)
        {
            // Two host processes per locale, run one after another. For example, 3 locales mean 6
            // starts, each allowed up to 60 s.
            TranslateKitHostResponse incoming = await CallHostAsync(new TranslateKitHostRequest { Operation = "probe", SourceLanguage = locale, TargetLanguage = own }).ConfigureAwait(true);
            TranslateKitHostResponse outgoing = await CallHostAsync(new TranslateKitHostRequest { Operation = "probe", SourceLanguage = own, TargetLanguage = locale }).ConfigureAwait(true);
            statuses.Add(new TranslationModelPairStatus(locale, Availability(incoming), Availability(outgoing)));
        }
        return statuses;
    }

    /// <summary>
    /// Packs are downloaded by the browser itself, through its Translator API, from a page the user
    /// starts by a click. Only an explicit download from the translation settings may open it.
    /// </summary>
    internal ChromeModelDownloadPageResult OpenModelDownloadPage(ChromeModelPairRequest pair)
    {
        // This is outside the try, so a failed demand propagates as an exception instead of
        // becoming a failed page result.
        ChromeExplicitModelPrepareAuthority.DemandExplicitSettingsDownload();
        try
        {
            string path = Path.Combine(AppPaths.TranslationRoot, "model-download.html");
            ChromeStorageOwnershipGuard.WriteAllText(path, BuildDownloadPage(ChromeModelDownloadPageText.CaptureCurrent(), pair), Utf8);
            // Shell execute opens the file with the system's handler for .html files.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return new ChromeModelDownloadPageResult(true, "DOWNLOAD_PAGE_OPENED", path);
        }
        catch (Exception ex)
        {
            return new ChromeModelDownloadPageResult(false, "DOWNLOAD_PAGE_FAILED", ex.Message);
        }
    }

    public void Dispose()
    {
        _window?.Dispose();
        _window = null;
    }

    private void ShowReply(string original, string requestedSource, string own, TranslateKitHostResponse reply)
    {
        TranslationResultWindow window = EnsureWindow();
        if (reply.Ok)
        {
            // An empty detected language falls back to the source the host reports.
            string detected = reply.DetectedLanguage.Length > 0 ? reply.DetectedLanguage : reply.SourceLanguage;
            window.ShowEntry(new TranslationWindowEntry(original, reply.TranslatedText, requestedSource, detected, reply.TargetLanguage));
            // Only outgoing replies are copied: the source is the own language and the target is
            // not. The flag stops the clipboard scope from overwriting the copy.
            if (Settings.AutoCopyOutgoingTranslation && reply.SourceLanguage == own && reply.TargetLanguage != own)
            {
                try { Clipboard.SetText(reply.TranslatedText); _outgoingCopied = true; } catch { }
            }
        }
        else if (reply.Code == PairDownloadRequired)
            window.ShowMessage($"{Strings.TranslationModelDownloadRequired}{Environment.NewLine}{reply.SourceLanguage} → {reply.TargetLanguage}");
        else
            window.ShowMessage($"{Strings.TranslationStatusError}: {reply.Message}");
    }

    private TranslationResultWindow EnsureWindow()
    {
        // A window the user closed is disposed, so a new one is made.
        if (_window == null || _window.IsDisposed)
            _window = new TranslationResultWindow(_mainSettings, _workingStateChanged, TranslateWindowRequestAsync);
        return _window;
    }

    /// <summary>
    /// Task.Run keeps the blocking process I/O and waits off the caller's thread.
    /// </summary>
    internal Task<TranslateKitHostResponse> CallHostAsync(TranslateKitHostRequest request) => Task.Run(() => CallHost(request));

    private TranslateKitHostResponse CallHost(TranslateKitHostRequest request)
    {
        string folder = Path.Combine(AppContext.BaseDirectory, HostName);
        string exe = Path.Combine(folder, HostName + ".exe");
        string dll = Path.Combine(folder, HostName + ".dll");
        if (!File.Exists(exe) && !File.Exists(dll))
            throw new FileNotFoundException("HOST_NOT_FOUND", dll);
        // The .exe wins when both files are present.
        var start = File.Exists(exe)
            ? new ProcessStartInfo(exe)
            : new ProcessStartInfo("dotnet", "\"" + dll + "\"");
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        start.StandardOutputEncoding = Utf8;

        using Process process = Process.Start(start) ?? throw new InvalidOperationException("HOST_START_FAILED");
        byte[] body = Utf8.GetBytes(JsonSerializer.Serialize(request, WireJson));
        process.StandardInput.BaseStream.Write(body, 0, body.Length);
        // Closing standard input ends the request stream before the reply is awaited.
        process.StandardInput.Close();
        Task<string> read = process.StandardOutput.ReadLineAsync();
        if (!read.Wait(HostTimeout))
        {
            // Kill can throw if the process has already exited. The timeout is still reported.
            try { process.Kill(); } catch { }
            throw new TimeoutException("HOST_TIMEOUT");
        }
        // Waiting for exit makes ExitCode readable for the diagnostic line.
        process.WaitForExit();
        // A null line means the host closed its output without replying.
        string line = read.Result ?? throw new InvalidDataException("HOST_REPLY_EMPTY");
        TranslateKitHostResponse reply = JsonSerializer.Deserialize<TranslateKitHostResponse>(line, WireJson)
            ?? throw new InvalidDataException("HOST_REPLY_INVALID");
        // Only replies that parse are recorded. Timeouts and bad replies throw before this line.
        _diagnostics.Record("HOST", $"{request.Operation} exit={process.ExitCode} code={reply.Code} ms={reply.ElapsedMilliseconds}");
        RecordEvidence(request, reply, line);
        return reply;
    }

    private static void RecordEvidence(TranslateKitHostRequest request, TranslateKitHostResponse reply, string raw)
    {
        var bridge = new ChromeBridgeResponse
        {
            Operation = reply.Operation,
            Ok = reply.Ok,
            Code = reply.Code,
            Message = reply.Message,
            TranslatorApi = reply.TranslatorApi,
            LanguageDetectorApi = reply.LanguageDetectorApi,
            SourceLanguage = reply.SourceLanguage,
            TargetLanguage = reply.TargetLanguage,
            DetectedLanguage = reply.DetectedLanguage,
            Availability = reply.Availability,
            TranslatedText = reply.TranslatedText,
            BatchJson = reply.BatchJson,
            ElapsedMilliseconds = reply.ElapsedMilliseconds,
            TranslationChunkCount = reply.TranslationChunkCount,
            TranslationChunkRecoveryCount = reply.TranslationChunkRecoveryCount,
            RawJson = raw
        };
        string evidence = "HOST_" + request.Operation.ToUpperInvariant();
        // Pair evidence is recorded only when the reply names a source language.
        if (request.Operation is "probe" or "translate" or "translateAuto" && reply.SourceLanguage.Length > 0)
            ChromeConfirmedReadyPairStore.RecordResponseEvidence(reply.SourceLanguage, reply.TargetLanguage, bridge, evidence);
        // Detector evidence comes from detect calls, or from replies that detected a language for
        // a request whose source was empty or "auto".
        if (request.Operation is "detect" || reply.DetectedLanguage.Length > 0 && request.SourceLanguage is "" or "auto")
            ChromeConfirmedReadyPairStore.RecordDetectorResponse(bridge, evidence);
    }

    private static string Availability(TranslateKitHostResponse reply)
    {
        // This is recorded even for failed replies, before the result is mapped to "error".
        ChromeConfirmedReadyPairStore.RecordObservedAvailability(reply.SourceLanguage, reply.TargetLanguage, reply.Availability);
        return reply.Ok ? reply.Availability : "error";
    }

    private static string BuildDownloadPage(ChromeModelDownloadPageText text, ChromeModelPairRequest pair)
    {
        // HtmlEncode covers markup text. Serializing a string to JSON gives a quoted JavaScript
        // literal, and the default encoder escapes characters such as < and >, so a value cannot
        // end the script element.
        static string Html(string value) => System.Net.WebUtility.HtmlEncode(value);
        static string Js(string value) => JsonSerializer.Serialize(value);
        // In a $$ raw string only {{ }} interpolates, so single braces in the script are literal.
        // downloadprogress reports loaded as a fraction: 0.42 shows as 42%.
        return $$"""
            <!doctype html>
            <html lang="{{Html(text.HtmlLanguage)}}"><head><meta charset="utf-8"><title>{{Html(text.Title)}}</title></head>
            <body>
            <h1>{{Html(text.Title)}}</h1>
            <p>{{Html(text.Instruction)}}</p>
            <p>{{Html(pair.SourceLanguage)}} → {{Html(pair.TargetLanguage)}}</p>
            <button id="download">{{Html(text.Button)}}</button>
            <p id="status"></p>
            <script>
            const status = document.getElementById("status");
            document.getElementById("download").onclick = async () => {
              status.textContent = {{Js(text.Preparing)}};
              try {
                await Translator.create({
                  sourceLanguage: {{Js(pair.SourceLanguage)}},
                  targetLanguage: {{Js(pair.TargetLanguage)}},
                  monitor(m) { m.addEventListener("downloadprogress", e => { status.textContent = {{Js(text.Downloading)}} + " " + Math.round(e.loaded * 100) + "%"; }); }
                });
                status.textContent = {{Js(text.Complete)}};
              } catch (e) {
                status.textContent = {{Js(text.Error)}} + ": " + e.message;
              }
            };
            </script>
            </body></html>
            """;
    }

    private sealed class ClipboardRestore(TranslationRuntimeController owner, string? saved) : IDisposable
    {
        public void Dispose()
        {
            // If an outgoing translation was copied, the clipboard keeps it. If no text was saved,
            // the clipboard is left as it is.
            if (owner._outgoingCopied || saved == null)
                return;
            try { Clipboard.SetText(saved); } catch { }
        }
    }
}
