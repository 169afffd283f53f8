/*
 * Exposes the current capability snapshot, a change event carrying the new snapshot, a refresh
 * call, and per-feature availability.
 */
using Cylania.Translator.Domain.Capabilities;
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Application.Contracts.Capabilities;

public interface ICapabilityService
{
    CapabilitySnapshot Current { get; }

    event EventHandler<CapabilitySnapshot>? SnapshotChanged;

    Task RefreshAsync(CancellationToken ct = default);

    FeatureAvailabilityResult GetFeatureAvailability(FeatureKind feature);
}
