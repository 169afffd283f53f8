/*
 * Sends analytics to PostHog keyed by a per-install device ID kept in the key-value store.
 * SetupAsync must run first, because until it loads or creates that ID, IdentifyAsync and Capture
 * return without sending anything. IdentifyAsync links an email and billing ID to the device, then
 * starts an unawaited POST to the alias endpoint. Capture lays caller properties over a common set
 * of platform, version and locale values. Errors are logged rather than thrown.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Cylania.Translator.Application.Contracts.Analytics;
using Cylania.Translator.Application.Contracts.Persistence;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PostHog;

namespace Cylania.Translator.Infrastructure.Analytics;

internal sealed class PostHogAnalyticsService : IAnalyticsService, IAsyncDisposable
{
    private readonly PostHogClient _postHog;
    private readonly IKeyValueStore _keyValueStore;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<PostHogAnalyticsService> _logger;
    private readonly AnalyticsOptions _options;

    /// <summary>
    /// Empty until SetupAsync runs; the emptiness checks in IdentifyAsync and Capture make that
    /// call order required.
    /// </summary>
    private string _deviceId = string.Empty;

    public PostHogAnalyticsService(
        IKeyValueStore keyValueStore,
        IHttpClientFactory httpClientFactory,
        IOptions<AnalyticsOptions> options,
        ILogger<PostHogAnalyticsService> logger)
    {
        _keyValueStore = keyValueStore;
        _httpClientFactory = httpClientFactory;
        _options = options.Value;
        _logger = logger;

        // Built once from the options; an invalid PostHogHost makes the Uri constructor throw, so
        // construction of this service fails.
        _postHog = new PostHogClient(new PostHogOptions
        {
            ProjectToken = _options.PostHogApiKey,
            HostUrl = new Uri(_options.PostHogHost)
        });
    }

    public async Task<bool> SetupAsync(CancellationToken ct = default)
    {
        var existingId = await _keyValueStore.GetAsync(AnalyticsConstants.DeviceIdKey, ct);
        // Only a missing key marks the first run, not an empty stored value; the returned flag
        // tells the caller the ID was just created.
        var isFirstRun = existingId is null;

        if (existingId is null)
        {
            _deviceId = Guid.NewGuid().ToString();
            // Persisted so later launches reuse this ID instead of appearing as new devices.
            await _keyValueStore.SetAsync(AnalyticsConstants.DeviceIdKey, _deviceId, ct);
        }
        else
        {
            _deviceId = existingId;
        }

        return isFirstRun;
    }

    public async Task IdentifyAsync(string email, long userId, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(_deviceId))
            return;

        try
        {
            await _postHog.IdentifyAsync(
                _deviceId,
                new Dictionary<string, object>
                {
                    ["email"] = email,
                    ["Desktop ID"] = _deviceId,
                    ["Billing ID"] = userId.ToString(CultureInfo.InvariantCulture)
                },
                null,
                ct);

            // Not awaited, so its failures never reach this catch; SendAliasAsync logs them
            // itself.
            _ = SendAliasAsync(email, userId); // fire-and-forget
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Analytics identify failed.");
        }
    }

    public void Reset()
    {
    }

    public void Capture(string eventName, Dictionary<string, object?>? properties = null)
    {
        if (string.IsNullOrEmpty(_deviceId))
            return;

        try
        {
            var props = BuildCommonProperties();
            // Caller keys overwrite common keys of the same name; for example, a caller "Source"
            // replaces the store source value.
            if (properties is not null)
                foreach (var (k, v) in properties)
                    props[k] = v!;

            _postHog.Capture(_deviceId, eventName, props);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Analytics capture failed for event '{Event}'.", eventName);
        }
    }

    private Dictionary<string, object> BuildCommonProperties() => new()
    {
        ["Platform"] = AnalyticsConstants.Platform,
        ["Product"] = AnalyticsConstants.Product,
        ["Source"] = AnalyticsConstants.SourceStore,
        ["App Version"] = GetAppVersion(),
        ["App Locale Code"] = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
        ["App Locale Name"] = CultureInfo.CurrentUICulture.EnglishName,
        ["Desktop ID"] = _deviceId
    };

    private static string GetAppVersion()
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        return version?.ToString(3) ?? "0.0.0";
    }

    private async Task SendAliasAsync(string email, long userId)
    {
        try
        {
            using var client = _httpClientFactory.CreateClient();
            var payload = JsonSerializer.Serialize(new { desktop_id = _deviceId, email, billing_id = userId });
            using var request = new HttpRequestMessage(HttpMethod.Post, _options.AliasUrl);
            // TryAddWithoutValidation sends the configured value as given, skipping header format
            // checks.
            request.Headers.TryAddWithoutValidation("Authorization", _options.AliasAuth);
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            await client.SendAsync(request);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Sales-leads alias call failed (non-critical).");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Flushing first sends buffered events before disposal; a flush failure is logged and
        // disposal still runs.
        try { await _postHog.FlushAsync(); }
        catch (Exception ex) { _logger.LogDebug(ex, "PostHog flush failed (non-critical)."); }
        await _postHog.DisposeAsync();
    }
}
