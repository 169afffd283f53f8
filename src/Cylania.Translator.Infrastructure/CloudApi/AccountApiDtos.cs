/*
 * JSON shapes of the account API. Auth calls return a session holding a bearer token and user
 * under "data", plus an optional error message; the user call returns the user directly under
 * "data".
 */
using System.Text.Json.Serialization;

namespace Cylania.Translator.Infrastructure.CloudApi;

// The account API is read both case-sensitively (auth calls) and with web defaults (GET user),
// so every wire name is explicit.

internal sealed class AuthApiResponse
{
    [JsonPropertyName("data")]
    public AuthSessionData? Data { get; set; }

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }
}

internal sealed class AuthSessionData
{
    [JsonPropertyName("bearerToken")]
    public string? BearerToken { get; set; }

    [JsonPropertyName("user")]
    public AuthUserInfo? User { get; set; }
}

internal sealed class UserApiResponse
{
    [JsonPropertyName("data")]
    public AuthUserInfo? Data { get; set; }
}

internal sealed class AuthUserInfo
{
    /// <summary>
    /// Missing fields deserialize to defaults: an absent id reads as 0 and an absent subscription
    /// flag as false.
    /// </summary>
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("firstName")]
    public string? FirstName { get; set; }

    [JsonPropertyName("lastName")]
    public string? LastName { get; set; }

    [JsonPropertyName("hasActiveSubscription")]
    public bool HasActiveSubscription { get; set; }

    /// <summary>
    /// Nullable, so a response without an expiry gives null rather than a default date.
    /// </summary>
    [JsonPropertyName("activeSubscriptionExpiresAtUtc")]
    public DateTimeOffset? ActiveSubscriptionExpiresAtUtc { get; set; }
}
