/*
 * Record reporting a feature's availability, its resolving provider kind, or why not; ReasonCode
 * defaults to None.
 */
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Domain.Capabilities;

public record FeatureAvailabilityResult(FeatureKind Feature, bool IsAvailable, string? UnavailabilityReason, CapabilityProviderKind? ResolvedProviderKind, FeatureUnavailabilityReason ReasonCode = FeatureUnavailabilityReason.None);
