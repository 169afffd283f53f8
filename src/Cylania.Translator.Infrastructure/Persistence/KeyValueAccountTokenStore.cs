/*
 * Persists the session as three string entries in the injected key/value store: the access token,
 * the profile as JSON, and a device id. An empty or missing entry stands for "none", and every
 * getter turns it into null, so callers never receive an empty string.
 */
using System.Text.Json;
using Cylania.Translator.Application.Contracts.Account;
using Cylania.Translator.Application.Contracts.Persistence;
using Cylania.Translator.Domain.Account;

namespace Cylania.Translator.Infrastructure.Persistence;

/// <summary>Keeps the signed-in session in the local key/value store. Clearing the token forgets the profile too.</summary>
internal sealed class KeyValueAccountTokenStore : IAccountTokenStore
{
    private const string TokenKey = "account_token";
    private const string ProfileKey = "account_profile";
    private const string DeviceIdKey = "account_device_id";

    private readonly IKeyValueStore _store;

    public KeyValueAccountTokenStore(IKeyValueStore store) => _store = store;

    public async Task<string?> GetTokenAsync(CancellationToken ct = default)
        => NullIfEmpty(await _store.GetAsync(TokenKey, ct));

    public Task StoreTokenAsync(string token, CancellationToken ct = default)
        => _store.SetAsync(TokenKey, token, ct);

    public async Task ClearTokenAsync(CancellationToken ct = default)
    {
        // Writes empty strings instead of removing keys; NullIfEmpty makes both read back as null.
        // The profile is cleared with the token, but the device id under its own key is kept.
        await _store.SetAsync(TokenKey, string.Empty, ct);
        await _store.SetAsync(ProfileKey, string.Empty, ct);
    }

    public async Task<UserProfile?> GetProfileAsync(CancellationToken ct = default)
    {
        var json = NullIfEmpty(await _store.GetAsync(ProfileKey, ct));
        // Uses the default JsonSerializer options, as StoreProfileAsync does, so a stored profile
        // reads back with the same settings it was written with.
        return json is null ? null : JsonSerializer.Deserialize<UserProfile>(json);
    }

    public Task StoreProfileAsync(UserProfile profile, CancellationToken ct = default)
        => _store.SetAsync(ProfileKey, JsonSerializer.Serialize(profile), ct);

    public async Task<string?> GetDeviceIdAsync(CancellationToken ct = default)
        => NullIfEmpty(await _store.GetAsync(DeviceIdKey, ct));

    public Task StoreDeviceIdAsync(string deviceId, CancellationToken ct = default)
        => _store.SetAsync(DeviceIdKey, deviceId, ct);

    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;
}
