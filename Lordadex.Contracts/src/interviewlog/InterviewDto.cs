/*
 * Immutable record of one interview entry; every field except Id and UpdatedAtUtc may be null.
 */
namespace Lordadex.Contracts.interviewlog;

public sealed record InterviewDto(
    Guid Id,
    DateTime? DateUtc,
    string? Type,
    int? RoundNumber,
    string? NextStep,
    string? Outcome,
    string? Recommendation,
    DateTime? NextStepDueAtUtc,
    DateTime UpdatedAtUtc);
