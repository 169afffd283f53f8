/*
 * Describes a build's delivery: its class and optional public channel, entitlement source, update
 * mechanism, model source, billing mode, which features are on, the default provider and the
 * app-data folder name.
 */
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Application.Contracts.Delivery;

public interface IDeliveryProfile
{
    DeliveryClass Class { get; }

    PublicDeliveryChannel? Channel { get; }

    EntitlementSource EntitlementSource { get; }

    UpdateMechanism UpdateMechanism { get; }

    bool InAppUpdatesEnabled { get; }

    ModelSource ModelSource { get; }

    BillingMode BillingMode { get; }

    bool TelemetryEnabled { get; }

    bool RequiresLogin { get; }

    bool CloudFeaturesEnabled { get; }

    CapabilityProviderKind DefaultProvider { get; }

    string AppDataFolderName { get; }
}

public enum EntitlementSource
{
    CloudAccount,
    LocalLicense
}

public enum UpdateMechanism
{
    Velopack,
    StoreManaged,
    ManualVelopack
}

public enum ModelSource
{
    Cdn,
    Bundled
}

public enum BillingMode
{
    WebSubscription,
    StoreInApp,
    LicenseFile
}
