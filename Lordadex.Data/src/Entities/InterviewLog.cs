/*
 * Notes from one interview for an application, holding company and role title as text and tracking
 * participants, outcome, recommendation and the next step with its due time.
 */
using System;
using System.ComponentModel;

namespace Lordadex.Data.Entities;

public sealed class InterviewLog
{
    [Browsable(false)]
    public Guid Id { get; set; }

    [Browsable(false)]
    public Guid ApplicationId { get; set; }
    [Browsable(false)]
    public Application Application { get; set; } = default!;

    /// <summary>
    /// Nullable, so a log can exist without a date.
    /// </summary>
    public DateTime? DateUtc { get; set; }
    public string Company { get; set; } = string.Empty;
    public string RoleTitle { get; set; } = string.Empty;

    public string InterviewType { get; set; } = string.Empty; // HR/3 ledd/Case/Test/etc
    /// <summary>
    /// Null leaves the round unnumbered; any integer is accepted.
    /// </summary>
    public int? RoundNumber { get; set; } // optional
    public string? Outcome { get; set; }

    public string Participants { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string? Recommendation { get; set; }

    public string NextStep { get; set; } = string.Empty;
    public DateTime? NextStepDueAtUtc { get; set; }

    [Browsable(false)]
    public DateTime CreatedAtUtc { get; set; }

    [Browsable(false)]
    public DateTime UpdatedAtUtc { get; set; }
}
