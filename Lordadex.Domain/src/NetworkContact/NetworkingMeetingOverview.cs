/*
 * A flat, init-only row that pairs a held meeting with its contact's name, company and role,
 * filled by GetHeldMeetingsOverviewAsync.
 */
namespace Lordadex.Domain.NetworkContact;

/// <summary>
/// Overview row for a held networking meeting.
/// </summary>
public sealed class NetworkingMeetingOverview
{
    public Guid MeetingId { get; init; }
    public Guid ContactId { get; init; }
    public DateTime HeldAtUtc { get; init; }
    /// <summary>
    /// String members default to empty, so an object built without setting them holds empty strings
    /// rather than null.
    /// </summary>
    public string ContactName { get; init; } = string.Empty;
    public string Company { get; init; } = string.Empty;
    public string Role { get; init; } = string.Empty;
    public string Channel { get; init; } = string.Empty;
    public string Notes { get; init; } = string.Empty;
}
