/*
 * Sends text and whole documents to a cloud translation service. Text goes out as one JSON POST,
 * with newlines turned into `<br>` tags and turned back in the reply. If remote config supplies a
 * proxy URL, that URL is tried first under its own timeout, and the call falls back to the primary
 * endpoint when the proxy fails. A document is Base64-encoded and sent as a single WebSocket
 * message. Progress messages are then read until a final message names a result path, which is
 * downloaded over HTTP and written to disk.
 */
using Cylania.Translator.Application.Contracts.FileTranslation;
using Cylania.Translator.Application.Contracts.Translation;
using Cylania.Translator.Application.State;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Domain.Translation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Cylania.Translator.Infrastructure.CloudApi;
internal sealed class CylaniaCloudProvider : ITranslationProvider, IDocumentTranslationProvider
{
    /// <summary>
    /// Values of the "type" field that tell progress messages apart from the final result on the
    /// document WebSocket.
    /// </summary>
    private const string TypeProgressLog = "progressLog";
    private const string TypeFinalResponse = "finalResponse";
    /// <summary>
    /// Client for the primary endpoint. It posts to the relative path "translate", so the call
    /// resolves against this client's base address.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Supplies the separate clients for the proxy and the result download, both of which use
    /// absolute URLs.
    /// </summary>
    private readonly IHttpClientFactory _httpFactory;
    private readonly CylaniaApiOptions _options;
    private readonly RemoteConfigStateStore _remoteConfig;
    private readonly ILogger<CylaniaCloudProvider> _logger;

    public CapabilityProviderKind ProviderKind => CapabilityProviderKind.CloudApi;

    public CylaniaCloudProvider(
        HttpClient http,
        IHttpClientFactory httpFactory,
        IOptions<CylaniaApiOptions> options,
        RemoteConfigStateStore remoteConfig,
        ILogger<CylaniaCloudProvider> logger)
    {
        _http = http;
        _httpFactory = httpFactory;
        _options = options.Value;
        _remoteConfig = remoteConfig;
        _logger = logger;
    }
    public IReadOnlyList<string> GetSupportedDocumentFormats()
        => SupportedDocumentFormats;
    public async Task<TranslationResult> TranslateAsync(
        TranslationRequest request,
        CancellationToken ct)
    {
        // The request's translateMode defaults to "html", so line breaks travel as tags. The reply
        // is converted back to newlines below.
        var normalizedText = request.Text.Replace("\n", "<br>");
        var body = new TranslateRequestDto(
            From: request.Pair.Source.Code == "auto" ? "" : request.Pair.Source.Code,
            To: request.Pair.Target.Code,
            Data: normalizedText,
            Platform: _options.Platform);

        // An empty URL disables the proxy. A timeout of 0 makes the proxy attempt use its
        // 30-second default.
        var proxyUrl = _remoteConfig.GetUrl("TranslateProxyURL", string.Empty);
        var proxyTimeoutSec = _remoteConfig.GetInt("TranslateProxyTimeoutSec", 0);

        // The measured duration includes any failed proxy attempt plus the fallback call.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        HttpResponseMessage response;
        if (!string.IsNullOrWhiteSpace(proxyUrl))
        {
            response = await TryTranslateViaProxyAsync(proxyUrl, proxyTimeoutSec, body, ct);
        }
        else
        {
            _logger.LogDebug(
            "POST {BaseUrl}/translate from={From} to={To}",
                        _options.ApiBaseUrl,
                body.From,
                body.To);
            response = await _http.PostAsJsonAsync("translate", body, ct);
        }
        sw.Stop();
        // Disposes whichever response was obtained, including when one of the checks below throws.
        using var ownedResponse = response;

        // Only the primary endpoint's response can fail here, because the proxy path returns a
        // proxy response only when it succeeded.
        response.EnsureSuccessStatusCode();

        var dto = await response.Content.ReadFromJsonAsync<TranslateResponseDto>(ct)
            ?? throw new InvalidOperationException("API returned an empty response body.");

        // The service can report a failure in the body even with a success status, so `err` is
        // checked before `result`.
        if (!String.IsNullOrEmpty(dto.Err))
            throw new InvalidOperationException($"API error: {dto.Err}");

        if (dto.Result is null)
            throw new InvalidOperationException("API returned a null result.");

        // All three break spellings are mapped back, for example "a<br />b<br>c" becomes
        // "a\nb\nc".
        return new TranslationResult(
           dto.Result.Replace("<br />", "\n").Replace("<br/>", "\n").Replace("<br>", "\n"),
            ProviderKind,
            sw.Elapsed);
    }

    private async Task<HttpResponseMessage> TryTranslateViaProxyAsync(
    string proxyUrl,
    int timeoutSec,
    TranslateRequestDto body,
    CancellationToken ct)
    {
        // Example: a timeout of 0 or a negative value gives 30 seconds, and a value of 10 gives 10
        // seconds.
        var timeout = timeoutSec > 0 ? TimeSpan.FromSeconds(timeoutSec) : TimeSpan.FromSeconds(30);
        try
        {
            // Linking the tokens makes the proxy call stop either when the caller cancels or when
            // the proxy timeout elapses.
            using var proxyCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            proxyCts.CancelAfter(timeout);

            _logger.LogDebug(
            "POST proxy {ProxyUrl} | from={From} to={To} | timeout={Timeout}s",
            proxyUrl, body.From, body.To, timeout.TotalSeconds);


            // A fresh client per call keeps the bearer token on the proxy's requests only, not on
            // the shared primary client.
            var proxyClient = _httpFactory.CreateClient();
            proxyClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", _options.TranslationBearerToken);

            var proxyResponse = await proxyClient.PostAsJsonAsync(proxyUrl, body, proxyCts.Token);
            // A successful response is handed back undisposed, and the caller then owns it.
            if (proxyResponse.IsSuccessStatusCode)
                return proxyResponse;

            _logger.LogWarning(
                "Proxy {ProxyUrl} returned HTTP {Status}. Falling back to primary endpoint.",
                proxyUrl, (int)proxyResponse.StatusCode);
            proxyResponse.Dispose();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Proxy {ProxyUrl} request failed. Falling back to primary endpoint.", proxyUrl);
        }

        _logger.LogDebug(
            "POST {BaseUrl}/translate (fallback) | from={From} to={To}",
            _options.ApiBaseUrl, body.From, body.To);
        // The fallback uses only the caller's token, without the proxy timeout.
        return await _http.PostAsJsonAsync("translate", body, ct);
    }
    public async Task<FileTranslationResult> TranslateAsync(
    FileTranslationRequest request,
    IProgress<int>? progress,
    CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // The whole file is held in memory and then grown by Base64 encoding, roughly four bytes
        // for every three.
        var fileBytes = await File.ReadAllBytesAsync(request.FilePath, ct);
        // The extension is stored without its dot, so "report.docx" gives "docx".
        var ext = Path.GetExtension(request.FilePath).TrimStart('.');
        // A 32-character hex id, sent with the request and appended to the download URL.
        var reqId = Guid.NewGuid().ToString("N");

        var body = new TranslateDocumentRequestDto(
            Image: Convert.ToBase64String(fileBytes),
            From: request.Pair.Source.Code,
            To: request.Pair.Target.Code,
            Platform: _options.Platform,
            Extension: ext,
            TranslateLimit: _options.DocumentTranslateLimit,
            Uuid: _options.AppUuid,
            ReqId: reqId);

        var payloadJson = JsonSerializer.Serialize(body);

        using var ws = new ClientWebSocket();
        // ClientWebSocket options must be set before ConnectAsync, so the header is added first.
        ws.Options.SetRequestHeader("Authorization", _options.TranslationAuthHeader);

        _logger.LogDebug("Connecting to document translation WS endpoint.");
        await ws.ConnectAsync(new Uri(_options.DocumentWsUrl), ct);

        _logger.LogDebug(
            "Sending document (ext={Ext}, size={Bytes} bytes) for {From}→{To}.",
            ext, fileBytes.Length, request.Pair.Source.Code, request.Pair.Target.Code);

        var payloadBytes = System.Text.Encoding.UTF8.GetBytes(payloadJson);
        // The entire payload goes out as one text frame marked as the end of the message.
        await ws.SendAsync(new ArraySegment<byte>(payloadBytes), WebSocketMessageType.Text, endOfMessage: true, ct);

        // Returns only after the server's final message, reporting progress along the way.
        var downloadUrl = await ReceiveDocumentResultAsync(ws, reqId, progress, ct);

        _logger.LogDebug("Document translated; downloading result from {Url}", downloadUrl);

        using var downloadClient = _httpFactory.CreateClient();
        var resultBytes = await downloadClient.GetByteArrayAsync(downloadUrl, ct);

        // The directory is resolved and created even when OutputFilePath is given. An explicit
        // OutputFilePath still takes precedence.
        var outputDir = ResolveOutputDirectory(request);
        var outputPath = request.OutputFilePath
            ?? BuildOutputPath(outputDir, request.FilePath, request.Pair.Target.Code, ext);

        if (!string.IsNullOrWhiteSpace(outputPath))
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

        await File.WriteAllBytesAsync(outputPath, resultBytes, ct);

        sw.Stop();
        _logger.LogInformation(
            "Document saved to '{OutputPath}' ({Elapsed}ms).", outputPath, sw.ElapsedMilliseconds);

        return new FileTranslationResult
        {
            OutputFilePath = outputPath,
            UsedProviderKind = ProviderKind,
            Duration = sw.Elapsed
        };
    }
    /// <summary>
    /// Uses the request's directory if it is set, otherwise the application temp root, and creates
    /// whichever is chosen.
    /// </summary>
    internal static string ResolveOutputDirectory(FileTranslationRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            Directory.CreateDirectory(request.OutputDirectory);
            return request.OutputDirectory;
        }
        var tempDir = Application.Storage.AppDataPaths.TempRoot;
        Directory.CreateDirectory(tempDir);
        return tempDir;
    }
    /// <summary>
    /// Example: "report.docx", "zh-CN" and "docx" give "report (zh).docx". If that name exists, the
    /// next tries are "report (zh 2).docx", then "report (zh 3).docx", and so on until a free name
    /// is found.
    /// </summary>
    internal static string BuildOutputPath(
        string outputDir, string sourceFilePath, string targetLangCode, string ext)
    {
        var baseName = Path.GetFileNameWithoutExtension(sourceFilePath);
        // Keeps only the primary language subtag, so "pt_BR" and "zh-CN" become "pt" and "zh".
        var lang = targetLangCode.Split('_', '-')[0].ToLowerInvariant();
        var extWithDot = ext.StartsWith('.') ? ext : "." + ext;

        var candidate = Path.Combine(outputDir, $"{baseName} ({lang}){extWithDot}");
        if (!File.Exists(candidate)) return candidate;

        var counter = 2;
        while (true)
        {
            candidate = Path.Combine(outputDir, $"{baseName} ({lang} {counter}){extWithDot}");
            if (!File.Exists(candidate)) return candidate;
            counter++;
        }
    }

    /// <summary>
    /// Reads complete WebSocket messages until one carries a string error, a final result or a
    /// Close frame. It returns the download URL built from the final result.
    /// </summary>
    private async Task<string> ReceiveDocumentResultAsync(
    ClientWebSocket ws,
    string reqId,
    IProgress<int>? progress,
    CancellationToken ct)
    {
        // The 64 KiB buffer is reused across reads, and longer messages are assembled in the
        // memory stream across frames.
        var buffer = new byte[64 * 1024];

        while (ws.State == WebSocketState.Open)
        {
            ct.ThrowIfCancellationRequested();

            using var ms = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                ms.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            // A Close frame ends the wait with an error, even after some progress has been
            // received.
            if (result.MessageType == WebSocketMessageType.Close)
                throw new InvalidOperationException(
                    "WebSocket closed unexpectedly before receiving the final response.");

            var json = System.Text.Encoding.UTF8.GetString(ms.ToArray());
            // Text that is not valid JSON makes Parse throw, which aborts the whole document
            // translation.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // The error is checked before the type, so any message with a string "err" aborts the
            // translation. A null "err" is ignored.
            if (root.TryGetProperty("err", out var err)
                && err.ValueKind == JsonValueKind.String)
            {
                var msg = err.GetString() ?? "Unknown document translation error.";
                throw new InvalidOperationException($"Document translation API error: {msg}");
            }

            // Messages without a "type" field are skipped.
            if (!root.TryGetProperty("type", out var msgType))
                continue;

            // GetString throws if "type" is present but is neither a string nor null.
            var typeStr = msgType.GetString();

            if (typeStr == TypeProgressLog)
            {
                // Progress is read from result.data. Values that cannot be parsed are skipped
                // silently.
                if (root.TryGetProperty("result", out var resultObj) &&
                    resultObj.TryGetProperty("data", out var dataProp) &&
                    TryParseProgressValue(dataProp, out var pct))
                {
                    progress?.Report(pct);
                    _logger.LogDebug("Document translation progress: {Pct}%", pct);
                }
                continue;
            }
            if (typeStr == TypeFinalResponse)
            {
                if (root.TryGetProperty("result", out var finalResult)
                    && finalResult.ValueKind == JsonValueKind.String)
                {
                    // Example: " /out/a.pdf " becomes "out/a.pdf", so the base URL must supply the
                    // separating slash.
                    var resultPath = finalResult.GetString()!.Trim().TrimStart('/');
                    if (!string.IsNullOrWhiteSpace(resultPath))
                        return $"{_options.DocumentDownloadBaseUrl}{resultPath}?reqId={Uri.EscapeDataString(reqId)}";
                }
                // A final message whose result is missing, not a string or blank counts as a
                // failure.
                throw new InvalidOperationException(
                    "Document translation returned a finalResponse with no result path.");
            }
        }

        // Reached when the socket leaves the Open state without a final message.
        throw new InvalidOperationException("WebSocket was closed before the document translation completed.");
    }
    /// <summary>
    /// Example: "42" and 42 both give 42. A value of 42.5 or "abc" returns false. There is no
    /// clamping, so values outside 0–100 are reported as they are.
    /// </summary>
    internal static bool TryParseProgressValue(JsonElement dataProp, out int progressValue)
    {
        progressValue = 0;
        switch (dataProp.ValueKind)
        {
            case JsonValueKind.String:
                return int.TryParse(dataProp.GetString(), out progressValue);
            case JsonValueKind.Number:
                return dataProp.TryGetInt32(out progressValue);
            default:
                return false;
        }
    }
    /// <summary>
    /// The defaults send translateMode "html" and leave transliteration off.
    /// </summary>
    private record TranslateRequestDto(
     [property: JsonPropertyName("from")] string From,
     [property: JsonPropertyName("to")] string To,
     [property: JsonPropertyName("data")] string Data,
     [property: JsonPropertyName("platform")] string Platform,
     [property: JsonPropertyName("translateMode")] string TranslateMode = "html",
     [property: JsonPropertyName("enableTransliteration")] bool EnableTransliteration = false);

    /// <summary>Response body from <c>POST /translate</c>.</summary>
    private record TranslateResponseDto(
        [property: JsonPropertyName("err")] string? Err,
        [property: JsonPropertyName("result")] string? Result);

    private sealed record TranslateDocumentRequestDto(
        [property: JsonPropertyName("image")] string Image,   // Base64-encoded file bytes
        [property: JsonPropertyName("from")] string From,
        [property: JsonPropertyName("to")] string To,
        [property: JsonPropertyName("platform")] string Platform,
        [property: JsonPropertyName("extension")] string Extension,
        [property: JsonPropertyName("translateLimit")] int TranslateLimit,
        [property: JsonPropertyName("uuid")] string Uuid,
        [property: JsonPropertyName("reqId")] string ReqId);

    /// <summary>
    /// These entries include the leading dot, unlike the extension sent to the service.
    /// </summary>
    private static readonly string[] SupportedDocumentFormats = new[]
    {
        ".pdf", ".docx", ".doc", ".rtf", ".txt", ".html", ".odt",
        ".pptx", ".xlsx", ".xls", ".csv", ".xml"
    };
}
