/*
 * Fetches the cloud language list in one GET and turns each returned full code into a Language.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Cylania.Translator.Application.Contracts.Languages;
using Cylania.Translator.Domain.Translation;
using Microsoft.Extensions.Options;

namespace Cylania.Translator.Infrastructure.CloudApi;

/// <summary>Languages of the cloud service: the Garredex full codes (e.g. <c>en_GB</c>) from <c>getLanguages</c>.</summary>
internal sealed class CylaniaCloudLanguageRepository : ILanguageRepository
{
    private readonly HttpClient _http;
    private readonly CylaniaApiOptions _options;

    public CylaniaCloudLanguageRepository(HttpClient http, IOptions<CylaniaApiOptions> options)
    {
        _http = http;
        _options = options.Value;
    }

    public async Task<IReadOnlyList<Language>> GetLanguagesAsync(CancellationToken ct = default)
    {
        // Platform and uuid are escaped for the query. reqId is a new GUID in "N" format, 32 hex
        // digits without hyphens, on each call.
        var url = $"getLanguages?platform={Uri.EscapeDataString(_options.Platform)}&uuid={Uri.EscapeDataString(_options.AppUuid)}&reqId={Guid.NewGuid():N}";
        var dto = await _http.GetFromJsonAsync<GetLanguagesDto>(url, ct).ConfigureAwait(false);
        // A null body or missing result gives an empty list. Only the code comes from the
        // response; the other constructor arguments are constants.
        return (dto?.Result ?? []).Select(l => new Language(l.FullCode, "", "", true, true)).ToList();
    }

    private sealed record GetLanguagesDto([property: JsonPropertyName("result")] List<LanguageDto>? Result);

    private sealed record LanguageDto([property: JsonPropertyName("full_code")] string FullCode);
}
