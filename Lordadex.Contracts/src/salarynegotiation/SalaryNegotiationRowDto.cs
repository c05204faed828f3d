/*
 * Immutable row joining salary negotiation figures to its application's display text, company and
 * role; amounts and currency are nullable strings, and offer, acceptance and rejection dates are
 * optional.
 */
namespace Lordadex.Contracts.salarynegotiation;

public sealed record SalaryNegotiationRowDto(
    Guid Id,
    Guid ApplicationId,
    string ApplicationDisplay,
    string Company,
    string RoleTitle,
    string? OfferSalaryNok,
    string? TargetSalaryNok,
    string? Currency,
    DateTime? OfferDateUtc,
    DateTime? AcceptedAtUtc,
    DateTime? RejectedAtUtc,
    string? Status,
    DateTime UpdatedAtUtc);
