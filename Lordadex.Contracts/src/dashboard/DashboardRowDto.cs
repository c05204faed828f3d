/*
 * Immutable record for one dashboard row: an application, its due time, stage and pending action.
 */
namespace Lordadex.Contracts.dashboard;

public sealed record DashboardRowDto(
    Guid ApplicationId,
    DateTime DueUtc,
    string? Company,
    string? RoleTitle,
    string? Stage,
    string Action,
    int DaysSinceLastActivity
);
