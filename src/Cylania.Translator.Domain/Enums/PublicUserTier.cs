namespace Cylania.Translator.Domain.Enums;

/// <summary>
/// Subscription tier within the public app line. Governs usage caps and expiry, never which
/// provider answers a capability — that is <see cref="Enums.DeliveryClass"/>. <see cref="LoggedIn"/>
/// here means exactly that, nothing platform specific.
/// </summary>
public enum PublicUserTier
{
    /// <summary>No account on this client — anonymous and trial callers, small capped text quota.</summary>
    Guest,

    /// <summary>Has an account but no active subscription.</summary>
    LoggedIn,

    /// <summary>Has an active subscription — tier, and maybe expiry, decides the richer limits.</summary>
    Subscribed
}
