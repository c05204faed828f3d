/*
 * Represents one interview log entry with UTC timestamps. Read-only properties render those
 * timestamps in the machine's local time using the shared date-time format, or as an empty string
 * when unset.
 */
using System;
using Lordadex.Shared;

namespace Lordadex.Domain.Interviewlog;

public sealed class InterviewRow
{
    public Guid Id { get; set; }

    public DateTime? DateUtc { get; set; }

    /// <summary>
    /// ToLocalTime converts using the time zone of the running process, and treats a value of
    /// unspecified kind as UTC.
    /// </summary>
    public string DateLocal =>
        DateUtc.HasValue ? DateUtc.Value.ToLocalTime().ToString(Formats.FormatDateTime) : string.Empty;

    public int? RoundNumber { get; set; }
    public string Type { get; set; } = string.Empty;
    public string? Outcome { get; set; }
    public string? Recommendation { get; set; }

    public string NextStep { get; set; } = string.Empty;
    public DateTime? NextStepDueAtUtc { get; set; }

    public string NextStepDueLocal =>
        NextStepDueAtUtc.HasValue
            ? NextStepDueAtUtc.Value.ToLocalTime().ToString(Formats.FormatDateTime)
            : string.Empty;

    public DateTime UpdatedAtUtc { get; set; }
}
