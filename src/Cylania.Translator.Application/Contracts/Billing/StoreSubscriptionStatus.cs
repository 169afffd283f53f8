namespace Cylania.Translator.Application.Contracts.Billing;

/// <summary>Outcome of a one-shot store subscription verification.</summary>
public sealed record StoreSubscriptionStatus(bool IsActive, DateTimeOffset? ExpiresAtUtc)
{
    /// <summary>
    /// Shared inactive result with no expiry date; records compare by value.
    /// </summary>
    public static readonly StoreSubscriptionStatus Inactive = new(IsActive: false, ExpiresAtUtc: null);
}

/// <summary>Outcome of initiating a store purchase.</summary>
public sealed record StorePurchaseResult(StorePurchaseOutcome Outcome, string? ErrorMessage = null)
{
    /// <summary>
    /// Already owning the product grants access just like a new purchase.
    /// </summary>
    public bool GrantsAccess => Outcome is StorePurchaseOutcome.Success or StorePurchaseOutcome.AlreadyOwned;
}
