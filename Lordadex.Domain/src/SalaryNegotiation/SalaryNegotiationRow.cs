/*
 * Carries one salary negotiation as init-only values for a UI grid, and derives local-time display
 * text from its nullable UTC dates.
 */
using System;
using Lordadex.Shared;

namespace Lordadex.Domain.SalaryNegotiation;

/// <summary>
/// Read model row for the Salary Negotiation UI grid.
/// </summary>
public sealed class SalaryNegotiationRow
{
    public Guid Id { get; init; }

    public string Company { get; init; } = string.Empty;
    public string RoleTitle { get; init; } = string.Empty;

    public string OfferSalaryNok { get; init; }
    public string TargetSalaryNok { get; init; }
    public string Currency { get; init; } = "NOK";

    public string Status { get; init; } = string.Empty;

    public DateTime? OfferDateUtc { get; init; }
    public DateTime? AcceptedAtUtc { get; init; }
    public DateTime? RejectedAtUtc { get; init; }

    public DateTime UpdatedAtUtc { get; init; }

    /// <summary>
    /// Converts with the host's time zone and formats via Formats.FormatDateTime. A null date
    /// yields an empty string, so the cell shows blank.
    /// </summary>
    public string OfferDateLocal =>
        OfferDateUtc?.ToLocalTime().ToString(Formats.FormatDateTime) ?? string.Empty;

    public string AcceptedAtLocal =>
        AcceptedAtUtc?.ToLocalTime().ToString(Formats.FormatDateTime) ?? string.Empty;

    public string RejectedAtLocal =>
        RejectedAtUtc?.ToLocalTime().ToString(Formats.FormatDateTime) ?? string.Empty;

    public Guid ApplicationId { get; init; }
    /// <summary>
    /// The only settable property, so display text can be filled in after the row is built.
    /// </summary>
    public string? ApplicationDisplay { get; set; }
}
