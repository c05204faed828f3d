/*
 * Immutable salary record whose offer and target amounts are nullable strings, not numeric values.
 */
namespace Lordadex.Contracts.salarynegotiation;

public sealed record SalaryDto(
    Guid Id,
    string? Status,
    string? OfferSalaryNok,
    string? TargetSalaryNok,
    DateTime UpdatedAtUtc);
