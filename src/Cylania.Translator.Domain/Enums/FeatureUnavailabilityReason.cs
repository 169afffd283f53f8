namespace Cylania.Translator.Domain.Enums;

/// <summary>
/// Canonical reason codes for FeatureAvailabilityResult.
/// Prefer these over free-text UnavailabilityReason in APIs.
/// </summary>
public enum FeatureUnavailabilityReason
{
    /// <summary>No blocking reason (e.g. result is available).</summary>
    None = 0,

    /// <summary>Tier or subscription gate.</summary>
    RequiresSubscription = 1,

    /// <summary>Mode is not <see cref="ConnectivityMode.Online"/>.</summary>
    RequiresOnlineMode = 2,

    /// <summary>The current platform does not support this feature.</summary>
    NotSupportedOnPlatform = 3,

    /// <summary>The current delivery class does not offer this feature.</summary>
    NotOfferedInThisDelivery = 4,

    /// <summary>Unspecified; legacy or unclassified.</summary>
    Unknown = 5
}
