/*
 * Immutable record for one interview log row; most fields are nullable, while Id, UpdatedAtUtc,
 * ApplicationId and ApplicationDisplay are declared non-nullable.
 */
namespace Lordadex.Contracts.interviewlog;

public sealed record InterviewLogRowDto(
    Guid Id,
    DateTime? DateUtc,
    string? Company,
    string? RoleTitle,
    string? InterviewType,
    string? Participants,
    string? Notes,
    string? NextStep,
    int? RoundNumber,
    string? Outcome,
    string? Recommendation,
    DateTime? NextStepDueAtUtc,
    DateTime UpdatedAtUtc,
    Guid ApplicationId,
    string ApplicationDisplay
);
