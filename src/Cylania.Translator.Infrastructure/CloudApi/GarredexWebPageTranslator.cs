using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Cylania.Translator.Application.Contracts.Platform;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Infrastructure.CloudApi;

/// <summary>
/// Translates a page via the documented Garredex <c>translateWebPage</c> POST endpoint,
/// which accepts a JSON body containing the source URL, source language hint, and target
/// language code.  The result is the Garredex-hosted translated-copy URL; callers decide
/// where to open it.
/// Calls the API directly with <c>HttpClient</c> — no Garredex SDK is involved.
/// Failures are logged and reported as a <c>null</c> result.
/// </summary>
internal sealed class GarredexWebPageTranslator : IWebPageTranslator
{
    private readonly HttpClient _http;
    private readonly CylaniaApiOptions _options;
    private readonly ILogger<GarredexWebPageTranslator> _logger;

    public GarredexWebPageTranslator(HttpClient http, IOptions<CylaniaApiOptions> options, ILogger<GarredexWebPageTranslator> logger)
    {
        _http = http;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Posts a translate-web-page JSON request and returns the translated-copy URL, or <c>null</c> if the service fails or returns no result.
    /// </summary>
    /// <param name="url">The source web page URL to translate.</param>
    /// <param name="fromCode">Source-language code hint (e.g. <c>en_GB</c>).</param>
    /// <param name="toCode">Target-language code.</param>
    /// <param name="ct">Cancellation token for the HTTP request.</param>
    public async Task<Uri?> TranslateAsync(Uri url, string fromCode, string toCode, CancellationToken ct = default)
    {
        try
        {
            // AbsoluteUri sends the escaped, absolute form of the address.
            var payload = new TranslateWebPageRequest(url.AbsoluteUri, fromCode, toCode);

            // An absolute WebPageTranslateUrl overrides the client's BaseAddress. A relative one
            // is resolved against ApiBaseUrl.
            using var response = await _http.PostAsJsonAsync(_options.WebPageTranslateUrl, payload, ct).ConfigureAwait(false);
            // A non-success status is logged with its numeric code and returns null instead of
            // throwing.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Web page translation request returned HTTP {Status} for URL {Url}",
                    (int)response.StatusCode,
                    url);
                return null;
            }

            var json = await response.Content.ReadFromJsonAsync<TranslateWebPageResponse>(ct).ConfigureAwait(false);
            var resultUrl = json?.ResultUrl;
            // Only an absolute URL is accepted, so a relative value such as "page.html" yields
            // null.
            if (!string.IsNullOrEmpty(resultUrl)
                && Uri.TryCreate(resultUrl, UriKind.Absolute, out var translatedUrl))
            {
                return translatedUrl;
            }

            _logger.LogWarning("Web page translation returned an empty or invalid result URL for {Url}", url);
            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrown only when the caller's token was cancelled. A client timeout leaves ct
            // uncancelled, so it falls to the general catch and returns null.
            throw;
        }
        catch (Exception ex)
        {
            // Network errors, malformed JSON and timeouts all end here and are reported as null.
            _logger.LogError(ex, "Web page translation failed for URL {Url}", url);
            return null;
        }
    }

    private sealed record TranslateWebPageRequest(
        [property: JsonPropertyName("url")] string Url,
        [property: JsonPropertyName("from")] string From,
        [property: JsonPropertyName("to")] string To);

    private sealed class TranslateWebPageResponse
    {
        [JsonPropertyName("result")]
        public string? ResultUrl { get; set; }
    }
}
