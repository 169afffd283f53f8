/*
 * Fetches the remote parameters, turns every value into a string in a case-insensitive dictionary,
 * and derives the translation send time from one of them. A missing, non-numeric, zero or negative
 * value falls back to the snapshot's default.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cylania.Translator.Application.Contracts.Configuration;
using Cylania.Translator.Application.State;

namespace Cylania.Translator.Infrastructure.CloudApi;

/// <summary>
/// Reads <c>{"parameters":{...}}</c> from <c>{ConfigEndpointUrl}?appKey=…</c>; the <c>TranslationSendTime</c>
/// parameter (seconds) becomes <see cref="RemoteConfigSnapshot.TranslationSendTime"/>.
/// </summary>
internal sealed class CylaniaRemoteConfigProvider : IRemoteConfigProvider
{
    private readonly HttpClient _http;
    private readonly RemoteConfigOptions _options;

    public CylaniaRemoteConfigProvider(HttpClient http, RemoteConfigOptions options)
    {
        _http = http;
        _options = options;
    }

    public async Task<RemoteConfigSnapshot> FetchAsync(CancellationToken ct = default)
    {
        var url = $"{_options.ConfigEndpointUrl}?appKey={Uri.EscapeDataString(_options.AppKey)}";
        var dto = await _http.GetFromJsonAsync<RemoteConfigDto>(url, ct).ConfigureAwait(false);
        // String values are unwrapped and others keep their raw JSON text: "x" becomes x, 1.5
        // becomes "1.5" and true becomes "true". Keys that differ only in case collide under this
        // comparer and make ToDictionary throw.
        var parameters = (dto?.Parameters ?? []).ToDictionary(
            p => p.Key,
            p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText(),
            StringComparer.OrdinalIgnoreCase);
        // Either "2" or 2 gives 2 seconds. "0", "-1", "abc" or a missing key gives the default.
        var sendTime = parameters.TryGetValue("TranslationSendTime", out var raw)
            && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds > 0
                ? TimeSpan.FromSeconds(seconds)
                : RemoteConfigSnapshot.DefaultTranslationSendTime;
        return new RemoteConfigSnapshot(sendTime, parameters.AsReadOnly());
    }

    private sealed record RemoteConfigDto(
        [property: JsonPropertyName("parameters")] Dictionary<string, JsonElement>? Parameters);
}
