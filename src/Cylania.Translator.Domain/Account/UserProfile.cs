namespace Cylania.Translator.Domain.Account;

/// <summary>
/// Account user profile.
/// </summary>
public sealed record UserProfile(
    long Id,
    string Email,
    string Username,
    string FirstName,
    string LastName,
    bool HasActiveSubscription = false,
    DateTimeOffset? SubscriptionExpiresAtUtc = null,
    DateTimeOffset? SubscriptionVerifiedAtUtc = null);
