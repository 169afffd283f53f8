/*
 * Storage for the session token, the cached user profile and a device id; each read returns a
 * nullable value the caller must handle.
 */
using Cylania.Translator.Domain.Account;

namespace Cylania.Translator.Application.Contracts.Account;

/// <summary>Persists the signed-in session; clearing the token also forgets the stored profile.</summary>
public interface IAccountTokenStore
{
    /// <summary>
    /// Null means no session token is stored.
    /// </summary>
    Task<string?> GetTokenAsync(CancellationToken ct = default);

    Task StoreTokenAsync(string token, CancellationToken ct = default);

    Task ClearTokenAsync(CancellationToken ct = default);

    Task<UserProfile?> GetProfileAsync(CancellationToken ct = default);

    Task StoreProfileAsync(UserProfile profile, CancellationToken ct = default);

    Task<string?> GetDeviceIdAsync(CancellationToken ct = default);

    Task StoreDeviceIdAsync(string deviceId, CancellationToken ct = default);
}
