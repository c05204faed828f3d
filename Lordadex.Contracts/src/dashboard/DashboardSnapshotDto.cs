namespace Lordadex.Contracts.dashboard;

/// <summary>
/// The dashboard's counts of active, stale and recently updated applications, and its rows in due
/// order.
/// </summary>
public sealed record DashboardSnapshotDto(
    int Active,
    int FollowUp,
    int Recent,
    IReadOnlyList<DashboardRowDto> Rows);
