namespace Cylania.Translator.Platform.Windows.Billing;

/// <summary>Microsoft Store identifiers of the subscription add-ons (placeholders until the Store listing supplies them).</summary>
internal static class StoreBillingConstants
{
    /// <summary>
    /// These ids must match the Store's add-on ids exactly, because results are looked up by them.
    /// </summary>
    internal const string MonthlyProductId = "<STORE_MONTHLY_PRODUCT_ID>";
    internal const string YearlyProductId = "<STORE_YEARLY_PRODUCT_ID>";

    /// <summary>Store subscriptions are durable add-ons.</summary>
    internal static readonly string[] SubscriptionProductKinds = ["Durable"];

    /// <summary>
    /// Both ids are queried together when reading the subscription status.
    /// </summary>
    internal static readonly string[] AllSubscriptionIds = [MonthlyProductId, YearlyProductId];
}
