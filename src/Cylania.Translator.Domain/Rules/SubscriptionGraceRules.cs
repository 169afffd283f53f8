/*
 * Decides whether an active subscription is usable: a verification under 24 hours old wins first,
 * then the expiry date, then 31 days of grace after the last verification.
 */
namespace Cylania.Translator.Domain.Rules;

public static class SubscriptionGraceRules
{
    public static readonly TimeSpan FreshCheckTrustWindow = TimeSpan.FromHours(24);

    public static readonly TimeSpan FallbackGracePeriod = TimeSpan.FromDays(31);

    public static bool IsSubscriptionUsable(
        bool hasActiveSubscription,
        DateTimeOffset? expiresAtUtc,
        DateTimeOffset? verifiedAtUtc,
        DateTimeOffset nowUtc)
    {
        if (!hasActiveSubscription)
        {
            return false;
        }

        if (verifiedAtUtc is { } verified && nowUtc - verified <= FreshCheckTrustWindow)
        {
            return true;
        }

        if (expiresAtUtc is { } expires)
        {
            return nowUtc <= expires;
        }

        // With neither an expiry nor a verification time the subscription is usable; verified 32
        // days ago with no expiry, it is not.
        return verifiedAtUtc is not { } v || nowUtc <= v + FallbackGracePeriod;
    }
}
