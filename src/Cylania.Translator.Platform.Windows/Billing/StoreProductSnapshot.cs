namespace Cylania.Translator.Platform.Windows.Billing;

/// <summary>WinRT-free copy of the parts of a <c>StoreProduct</c> that <see cref="StoreBillingMapper"/> reads.</summary>
internal sealed record StoreProductSnapshot(
    string ProductId,
    bool IsInUserCollection,
    string? FormattedPrice,
    string? FormattedRecurrencePrice,
    List<DateTimeOffset> SubscriptionEndDates);
