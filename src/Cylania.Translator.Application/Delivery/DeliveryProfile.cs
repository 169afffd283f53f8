/*
 * Defines the build-wide settings a delivery profile exposes and four fixed instances of them:
 * Website, Store, FakeStore and Enterprise. Each instance is built once by a static property
 * initializer and the same object is returned on every read. Every member except Channel is
 * required, so a new profile must set all of them at construction. Being a record, two profiles
 * compare equal when all their values match.
 */
using Cylania.Translator.Application.Contracts.Delivery;
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Application.Delivery;

/// <summary>
/// Default process-wide profiles. The process runtime resolves one of these via
/// <see cref="BuildDeliveryProfile.Resolve"/>.
/// </summary>
public sealed record DeliveryProfile : IDeliveryProfile
{
    public required DeliveryClass Class { get; init; }

    /// <summary>
    /// Channel is the only optional member; Enterprise leaves it null, while the three public
    /// profiles each name a channel.
    /// </summary>
    public PublicDeliveryChannel? Channel { get; init; }

    public required EntitlementSource EntitlementSource { get; init; }

    public required UpdateMechanism UpdateMechanism { get; init; }

    public required bool InAppUpdatesEnabled { get; init; }

    public required ModelSource ModelSource { get; init; }

    public required BillingMode BillingMode { get; init; }

    public required bool TelemetryEnabled { get; init; }

    public required bool RequiresLogin { get; init; }

    public required bool CloudFeaturesEnabled { get; init; }

    public required CapabilityProviderKind DefaultProvider { get; init; }

    public required string AppDataFolderName { get; init; }

    /// <summary>
    /// Public website build: Velopack with in-app updates, web subscription billing, telemetry on,
    /// and the cloud API as default provider.
    /// </summary>
    public static DeliveryProfile Website { get; } = new()
    {
        Class = DeliveryClass.Public,
        Channel = PublicDeliveryChannel.Website,
        EntitlementSource = EntitlementSource.CloudAccount,
        UpdateMechanism = UpdateMechanism.Velopack,
        InAppUpdatesEnabled = true,
        ModelSource = ModelSource.Cdn,
        BillingMode = BillingMode.WebSubscription,
        TelemetryEnabled = true,
        RequiresLogin = false,   // guest-first
        CloudFeaturesEnabled = true,
        DefaultProvider = CapabilityProviderKind.CloudApi,
        AppDataFolderName = "Translator",
    };

    /// <summary>
    /// Differs from Website in that updates are store-managed with in-app updates off, billing is
    /// store in-app, and app data lives in its own folder.
    /// </summary>
    public static DeliveryProfile Store { get; } = new()
    {
        Class = DeliveryClass.Public,
        Channel = PublicDeliveryChannel.Store,
        EntitlementSource = EntitlementSource.CloudAccount,
        UpdateMechanism = UpdateMechanism.StoreManaged,
        InAppUpdatesEnabled = false,
        ModelSource = ModelSource.Cdn,
        BillingMode = BillingMode.StoreInApp,
        TelemetryEnabled = true,
        RequiresLogin = false,
        CloudFeaturesEnabled = true,
        DefaultProvider = CapabilityProviderKind.CloudApi,
        AppDataFolderName = "Translator.Store",
    };

    /// <summary>
    /// Takes the Store channel and billing but updates through manual Velopack, turns telemetry
    /// off, and keeps a separate app data folder.
    /// </summary>
    public static DeliveryProfile FakeStore { get; } = new()
    {
        Class = DeliveryClass.Public,
        Channel = PublicDeliveryChannel.Store,
        EntitlementSource = EntitlementSource.CloudAccount,
        UpdateMechanism = UpdateMechanism.ManualVelopack,
        InAppUpdatesEnabled = false,
        ModelSource = ModelSource.Cdn,
        BillingMode = BillingMode.StoreInApp,
        TelemetryEnabled = false,
        RequiresLogin = false,
        CloudFeaturesEnabled = true,
        DefaultProvider = CapabilityProviderKind.CloudApi,
        AppDataFolderName = "Translator.FakeStore",
    };

    /// <summary>
    /// Only profile with the Enterprise class: local license file, bundled models, cloud features
    /// off and the SDK API as default provider.
    /// </summary>
    public static DeliveryProfile Enterprise { get; } = new()
    {
        Class = DeliveryClass.Enterprise,
        Channel = null,
        EntitlementSource = EntitlementSource.LocalLicense,
        UpdateMechanism = UpdateMechanism.ManualVelopack,
        InAppUpdatesEnabled = false,
        ModelSource = ModelSource.Bundled,
        BillingMode = BillingMode.LicenseFile,
        TelemetryEnabled = false,
        RequiresLogin = false,
        CloudFeaturesEnabled = false,
        DefaultProvider = CapabilityProviderKind.SdkApi,
        AppDataFolderName = "Translator.Enterprise",
    };

}
