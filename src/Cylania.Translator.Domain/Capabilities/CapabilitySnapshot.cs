/*
 * Immutable records bundling providers, active connectivity mode and tier limits into one value.
 */
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Domain.Capabilities;

/// <summary>
/// Unless given, delivery defaults to Public with cloud features enabled.
/// </summary>
public record CapabilitySnapshot(
    IReadOnlyList<CapabilityProviderDescriptor> Providers,
    ConnectivityMode ActiveMode,
    EntitlementSnapshot Entitlement,
    DeliveryClass Delivery = DeliveryClass.Public,
    bool CloudFeaturesEnabled = true
);

public record EntitlementSnapshot(
    PublicUserTier Tier,
    int MaxTextLength,
    bool CanTranslateDocuments,
    bool CanDownloadModels
);
