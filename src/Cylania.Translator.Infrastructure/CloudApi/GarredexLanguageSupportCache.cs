using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;

namespace Cylania.Translator.Infrastructure.CloudApi;

/// <summary>
/// Lazily fetches and caches which language codes support Speech Synthesis (TTS) and
/// Speech Recognition (STT) in the Garredex API.  The fetch uses the same
/// platform/uuid credentials as the speech endpoints so failures degrade gracefully
/// (we fall through to <c>true</c> when data is unavailable).
/// </summary>
internal sealed class GarredexLanguageSupportCache
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly CylaniaApiOptions _opts;

    private readonly Lazy<Task<(HashSet<string> Tts, HashSet<string> Stt)>> _lazy;

    public GarredexLanguageSupportCache(
        IHttpClientFactory httpClientFactory,
        IOptions<CylaniaApiOptions> opts)
    {
        _httpClientFactory = httpClientFactory;
        _opts = opts.Value;
        // The fetch runs once and every caller shares it. Lazy keeps the returned task even when
        // it faults, so after one failed fetch every later call awaits the same faulted task and
        // returns true without fetching again.
        _lazy = new Lazy<Task<(HashSet<string>, HashSet<string>)>>(FetchAsync,
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public async Task<bool> SupportsTtsAsync(string langCode, CancellationToken ct = default)
    {
        try
        {
            // WaitAsync lets this caller stop waiting without ending the shared fetch that other
            // callers still await. Cancellation is rethrown rather than reported as support.
            var (tts, _) = await _lazy.Value.WaitAsync(ct).ConfigureAwait(false);
            // Ordinal match: "es_ES" and "es" match, but "es-ES" or "ES_es" do not.
            return tts.Contains(langCode);
        }
        catch (OperationCanceledException) { throw; }
        catch { return true; } // fail open — don't silently mute
    }

    public async Task<bool> SupportsSttAsync(string langCode, CancellationToken ct = default)
    {
        try
        {
            var (_, stt) = await _lazy.Value.WaitAsync(ct).ConfigureAwait(false);
            return stt.Contains(langCode);
        }
        catch (OperationCanceledException) { throw; }
        catch { return true; } // fail open
    }

    private async Task<(HashSet<string> Tts, HashSet<string> Stt)> FetchAsync()
    {
        // FetchAsync takes no token because this single request serves every caller.
        using var http = _httpClientFactory.CreateClient(CylaniaCloudApiConstants.VoiceSupportClientName);
        var reqId = Guid.NewGuid().ToString("N");
        var url = $"getLanguages?platform={Uri.EscapeDataString(_opts.Platform)}&uuid={Uri.EscapeDataString(_opts.AppUuid)}&reqId={Uri.EscapeDataString(reqId)}";
        var dto = await http.GetFromJsonAsync<GetLanguagesDto>(url).ConfigureAwait(false);

        var tts = new HashSet<string>(StringComparer.Ordinal);
        var stt = new HashSet<string>(StringComparer.Ordinal);

        // A missing result list gives empty sets, so every language then reports unsupported
        // rather than failing open.
        if (dto?.Result is null) return (tts, stt);

        foreach (var lang in dto.Result)
        {
            // Modes may be absent, and then the language lands in neither set. A code without '_'
            // adds itself twice, and the set keeps one copy.
            foreach (var mode in lang.Modes ?? [])
            {
                if (!mode.Value) continue; // disabled for this uuid/platform
                // Offline (native) languages ask with the base code ("es"), cloud ones with the full code ("es_ES").
                if (mode.Name == "Speech synthesis") tts.UnionWith([lang.FullCode, lang.FullCode.Split('_')[0]]);
                if (mode.Name == "Speech recognition") stt.UnionWith([lang.FullCode, lang.FullCode.Split('_')[0]]);
            }
        }

        return (tts, stt);
    }

    // ── DTOs (internal — never leaves this file) ──────────────────────────────

    private sealed record GetLanguagesDto(
        [property: JsonPropertyName("result")] List<LangDto> Result);

    private sealed record LangDto(
        [property: JsonPropertyName("full_code")] string FullCode,
        [property: JsonPropertyName("modes")] List<ModeDto>? Modes);

    private sealed record ModeDto(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("value")] bool Value);
}
