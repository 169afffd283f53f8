using Cylania.Translator.Application.Contracts.Delivery;

namespace Cylania.Translator.Application.Delivery;

/// <summary>
/// Single point where the build's delivery profile is chosen. Callers go through Resolve rather
/// than naming a profile.
/// </summary>
public static class BuildDeliveryProfile
{
    /// <summary>
    /// Resolves the delivery profile of the current build.
    /// Today it always resolves to <see cref="DeliveryProfile.Website"/>.
    /// </summary>
    public static IDeliveryProfile Resolve() => DeliveryProfile.Website;
}
