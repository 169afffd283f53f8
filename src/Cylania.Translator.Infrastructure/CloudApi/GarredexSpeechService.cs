using Cylania.Translator.Application.Contracts.Platform;
using Microsoft.Extensions.Options;

namespace Cylania.Translator.Infrastructure.CloudApi;

/// <summary>
/// Text-to-speech using the documented Garredex <c>textToSpeech</c> GET endpoint.
/// <para>
/// Call the API directly with <c>HttpClient</c> — no Garredex SDK is involved.
/// Endpoint, query parameters, and the MP3 byte response are defined by the HTTP API,
/// not by Garredex's client library, so replacing that library would not remove this code.
/// </para>
/// <para>
/// The <c>lang</c> segment must be Garredex's language code — e.g. en_GB, es_ES.
/// HTTP errors are intentionally not translated into friendlier exceptions here so failures
/// remain visible in Sentry and application logs with their original diagnostics.
/// </para>
/// </summary>
internal sealed class GarredexSpeechService : IServerSpeechService
{
    private readonly HttpClient _http;
    private readonly CylaniaApiOptions _opts;
    private readonly ISpeechAudioPlayer _player;
    private readonly GarredexLanguageSupportCache _languageSupport;

    public GarredexSpeechService(
        HttpClient http,
        IOptions<CylaniaApiOptions> opts,
        ISpeechAudioPlayer player,
        GarredexLanguageSupportCache languageSupport)
    {
        _http = http;
        _opts = opts.Value;
        _player = player;
        _languageSupport = languageSupport;
    }

    /// <summary>
    /// Always true. Support for each language is checked through IsLanguageSupportedAsync instead.
    /// </summary>
    public bool IsSupported => true;

    /// <summary>
    /// Synthesizes speech with server-side TTS via the Garredex <c>textToSpeech</c> GET API and plays the audio locally.
    /// </summary>
    /// <param name="text">Text to speak.</param>
    /// <param name="languageCode">Garredex/BCP-47 language code (e.g. <c>en_GB</c>); defaults to <c>en_GB</c> when <c>null</c>.</param>
    /// <param name="rate">Speaking rate multiplier, formatted as a decimal with two places and sent as the <c>rate</c> query parameter.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task SpeakAsync(string text, string? languageCode, double rate, CancellationToken ct = default)
    {
        // Hyphens are sent unchanged here, so "en-GB" goes out as given. Only the STT path
        // converts them to '_'.
        var lang = languageCode ?? "en_GB";
        var reqId = Guid.NewGuid().ToString("N");
        // The text travels escaped in the query string. The rate uses the invariant "F2" format,
        // so 1.25 sends "1.25" and 0.5 sends "0.50", never "0,50".
        var url = $"textToSpeech?platform={Uri.EscapeDataString(_opts.Platform)}&lang={Uri.EscapeDataString(lang)}&text={Uri.EscapeDataString(text)}&uuid={Uri.EscapeDataString(_opts.AppUuid)}&rate={rate.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}&reqId={Uri.EscapeDataString(reqId)}";

        // A non-success status throws from GetByteArrayAsync, so nothing is played.
        var audioBytes = await _http.GetByteArrayAsync(url, ct).ConfigureAwait(false);
        await _player.PlayAsync(audioBytes, ct).ConfigureAwait(false);
    }

    public void Stop() => _player.Stop();

    /// <summary>
    /// Reports true whenever the shared language list could not be fetched.
    /// </summary>
    public Task<bool> IsLanguageSupportedAsync(string langCode, CancellationToken ct = default)
        => _languageSupport.SupportsTtsAsync(langCode, ct);
}
