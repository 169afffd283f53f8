using Cylania.Translator.Application.Contracts.Platform;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Cylania.Translator.Infrastructure.CloudApi;

/// <summary>
/// Speech-to-text using the documented Garredex <c>speechToText</c> POST endpoint.
/// <para>
/// Call the API directly with <c>HttpClient</c> — no Garredex SDK is involved.
/// The multipart upload (<c>lang</c>, <c>reqId</c>, <c>file</c> WAV part) and JSON response
/// shape are defined by the HTTP API, so replacing Garredex's client library would not
/// remove this code.
/// </para>
/// <para>
/// The incremental path combines capture and upload on a single serial recorder contract:
/// each ~1.5 s snapshot triggers STT while recording continues.  Partial requests remain
/// serial (one in flight at a time).
/// Hard-timeout safety nets guard against Cylania not responding during upload.
/// HTTP errors are intentionally not translated into friendlier exceptions here so failures
/// remain visible in Sentry and application logs with their original diagnostics.
/// </para>
/// </summary>
internal sealed class GarredexSttService : IServerSttService
{
    /// <summary>
    /// These caps work alongside the HttpClient timeout set at registration, so whichever is
    /// shorter ends the request.
    /// </summary>
    private const int PartialUploadTimeoutSeconds = 20;
    private const int FinalUploadTimeoutSeconds = 30;

    private readonly HttpClient _http;
    private readonly CylaniaApiOptions _opts;
    private readonly IAudioRecorderService _recorder;
    private readonly GarredexLanguageSupportCache _languageSupport;
    private readonly ILogger<GarredexSttService> _logger;

    public GarredexSttService(
        HttpClient http,
        IOptions<CylaniaApiOptions> opts,
        IAudioRecorderService recorder,
        GarredexLanguageSupportCache languageSupport,
        ILogger<GarredexSttService> logger)
    {
        _http = http;
        _opts = opts.Value;
        _recorder = recorder;
        _languageSupport = languageSupport;
        _logger = logger;
    }

    public bool IsSupported => true;

    public async Task<string> RecognizeAsync(
        string? languageHint = null,
        Action<string>? onPartialResult = null,
        CancellationToken ct = default)
    {
        // Null becomes en_GB, and "es-ES" becomes "es_ES".
        var lang = (languageHint ?? "en_GB").Replace('-', '_');

        // Passing a partial-result callback is what selects the incremental path.
        return onPartialResult is null
            ? await RecognizeOneShotAsync(lang, ct).ConfigureAwait(false)
            : await RecognizeIncrementalAsync(lang, onPartialResult, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Non-streaming path: record until the recorder stops, then upload the final WAV once.
    /// </summary>
    private async Task<string> RecognizeOneShotAsync(string lang, CancellationToken ct)
    {
        var wavBytes = await _recorder.RecordAsync(ct).ConfigureAwait(false);
        // An empty recording returns "" without any upload.
        if (wavBytes.Length == 0)
            return string.Empty;

        // This token is not linked to ct, so cancelling ct after recording has returned does not
        // abort the upload. Only the 30 s cap does.
        using var uploadCts = new CancellationTokenSource(TimeSpan.FromSeconds(FinalUploadTimeoutSeconds));
        return await TranscribeAsync(wavBytes, lang, uploadCts.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Single-pass incremental recognition.
    /// <para>
    /// Hard-timeout safety nets guard against a non-responsive server:
    /// <list type="bullet">
    ///   <item>
    ///     <description>Upload layer: <see cref="PartialUploadTimeoutSeconds"/> / <see cref="FinalUploadTimeoutSeconds"/> per-request cap for round-trip time (RTT).  Partial timeouts are absorbed so Stop's final upload is never poisoned.</description>
    ///   </item>
    /// </list>
    /// </para>
    /// </summary>
    private async Task<string> RecognizeIncrementalAsync(
        string lang,
        Action<string> onPartialResult,
        CancellationToken ct)
    {
        // Track the best transcription seen while recording. This is used both to surface
        // partial results and as a fallback if the final upload cannot produce a result.
        var bestPartial = string.Empty;

        // One serial pass (SnapshotInterval = 1.5 s): each snapshot triggers STT.
        // Partial failures are absorbed internally so the recorder keeps capturing and
        // Stop still gets its final upload.
        var wavBytes = await _recorder.RecordAsync(
            SnapshotInterval,
            async (snapshot, snapCt) =>
            {
                try
                {
                    // Linked to snapCt so that stopping the recording aborts the partial still in
                    // flight. CancelAfter adds the 20 s cap on top.
                    using var partialCts = CancellationTokenSource.CreateLinkedTokenSource(snapCt);
                    partialCts.CancelAfter(TimeSpan.FromSeconds(PartialUploadTimeoutSeconds));

                    var text = await TranscribeAsync(snapshot, lang, partialCts.Token)
                        .ConfigureAwait(false);

                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        // This keeps the most recent non-blank partial, not the longest one.
                        bestPartial = text;
                        onPartialResult(text);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Either recording stopped (snapCt cancelled) or this partial hit its own
                    // timeout (partialCts.CancelAfter). Both are harmless: try again on the next
                    // ~1.5 s pass, or accept the best partial + final STT at Stop.
                }
                catch (Exception ex)
                {
                    // The exception is logged at Debug and swallowed, so the recorder loop carries
                    // on.
                    _logger.LogDebug(ex, "Server STT partial upload failed; recording continues.");
                }
            },
            ct).ConfigureAwait(false);

        // An empty final WAV returns the last partial, which may be "".
        if (wavBytes.Length == 0)
            return bestPartial;

        // The final token is likewise independent of ct. If no partial exists, any failure here
        // propagates to the caller, including the timeout's OperationCanceledException.
        try
        {
            using var finalCts = new CancellationTokenSource(TimeSpan.FromSeconds(FinalUploadTimeoutSeconds));
            var text = await TranscribeAsync(wavBytes, lang, finalCts.Token).ConfigureAwait(false);

            // Prefer whichever yields the final user-visible text; the partial stream has
            // already been shown live, so the fallback preserves the latest transcript.
            return string.IsNullOrWhiteSpace(text) ? bestPartial : text;
        }
        catch when (!string.IsNullOrWhiteSpace(bestPartial))
        {
            return bestPartial;
        }
    }

    /// <summary>
    /// Uploads a WAV file to the Garredex <c>speechToText</c> POST endpoint as multipart form data and returns the recognized text from the JSON response's <c>result</c> property.
    /// </summary>
    /// <param name="wavBytes">WAV audio bytes to upload.</param>
    /// <param name="lang">Garredex language code (e.g. <c>en_GB</c>).</param>
    /// <param name="ct">Cancellation token.</param>
    private async Task<string> TranscribeAsync(byte[] wavBytes, string lang, CancellationToken ct)
    {
        var reqId = Guid.NewGuid().ToString("N");
        // Only platform and uuid go in the query. lang and reqId travel as multipart fields,
        // unlike TTS, which puts everything in the query.
        var url = $"speechToText?platform={Uri.EscapeDataString(_opts.Platform)}&uuid={Uri.EscapeDataString(_opts.AppUuid)}";

        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(lang), "lang");
        content.Add(new StringContent(reqId), "reqId");

        // Disposing the multipart content also disposes this part.
        var file = new ByteArrayContent(wavBytes);
        file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("audio/wav");
        content.Add(file, "file", "audio.wav");

        using var response = await _http.PostAsync(url, content, ct).ConfigureAwait(false);
        // A non-success status throws HttpRequestException. The partial path logs it, and the
        // final path rethrows unless a partial exists.
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        // A missing or null "result" gives "", but a non-string value throws from GetString.
        return doc.RootElement.TryGetProperty("result", out var result)
            ? result.GetString() ?? string.Empty
            : string.Empty;
    }

    public Task<bool> IsLanguageSupportedAsync(string langCode, CancellationToken ct = default)
        => _languageSupport.SupportsSttAsync(langCode, ct);

    private static readonly TimeSpan SnapshotInterval = TimeSpan.FromSeconds(1.5);
}
