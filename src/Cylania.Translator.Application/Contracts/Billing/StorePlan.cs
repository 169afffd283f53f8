/*
 * Describes one purchasable store plan and its display-ready price.
 */
namespace Cylania.Translator.Application.Contracts.Billing;

public sealed record StorePlan(StorePlanKind Kind, string ProductId, string FormattedPrice);
