/*
 * Tracks a salary offer for one application: offered and target amounts, currency, benefits, offer
 * date, a status string and accept or reject times.
 */
using System;
using System.ComponentModel;

using Lordadex.SharedResources;

namespace Lordadex.Data.Entities;

public sealed class SalaryNegotiation
{
    [Browsable(false)]
    public Guid Id { get; set; }

    [Browsable(false)]
    public Guid ApplicationId { get; set; }

    /// <summary>
    /// Nullable posting id with no reference property, unlike the required Application link below.
    /// </summary>
    [Browsable(false)]
    public Guid? JobPostingId { get; set; }

    public string Company { get; set; } = string.Empty;
    public string RoleTitle { get; set; } = string.Empty;
    public string Currency { get; set; } = "NOK";
    /// <summary>
    /// Stored as strings, so any text fits and numbers must be parsed before use.
    /// </summary>
    public string? OfferSalaryNok { get; set; }
    public string? TargetSalaryNok { get; set; }
    public string Benefits { get; set; } = string.Empty;

    public DateTime? OfferDateUtc { get; set; }
    public string Status { get; set; } = Resource1.DefaultStatusPågår; // Pågår/Akseptert/Avslått/Utløpt
    public DateTime? AcceptedAtUtc { get; set; }
    public DateTime? RejectedAtUtc { get; set; }
    public string Notes { get; set; } = string.Empty;

    [Browsable(false)]
    public DateTime CreatedAtUtc { get; set; }

    [Browsable(false)]
    public DateTime UpdatedAtUtc { get; set; }

    [Browsable(false)]
    public Application Application { get; set; } = default!;
}
