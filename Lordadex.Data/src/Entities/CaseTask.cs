/*
 * A to-do item that always belongs to one application and may also point to a job posting, with
 * due, reminder, snooze and completion times and a free-text status.
 */
using System;
using System.ComponentModel;

namespace Lordadex.Data.Entities;

public sealed class CaseTask
{
    [Browsable(false)]
    public Guid Id { get; set; }

    [Browsable(false)]
    public Guid ApplicationId { get; set; }
    [Browsable(false)]
    public Application Application { get; set; } = default!;

    // Task can be performed both on a application and a vacancy.
    [Browsable(false)]
    public Guid? JobPostingId { get; set; }
    [Browsable(false)]
    public JobPosting? JobPosting { get; set; }

    public string TaskName { get; set; } = string.Empty;
    public DateTime? DueDateUtc { get; set; }

    [Browsable(false)]
    public DateTime? ReminderAtUtc { get; set; }

    [Browsable(false)]
    public DateTime? SnoozedUntilUtc { get; set; }

    [Browsable(false)]
    public DateTime? CompletedAtUtc { get; set; }

    public string Status { get; set; } = "Open"; // Open/Done/Cancelled/Snoozed

    public string? Link { get; set; }
    public string? Notes { get; set; }

    public string? Company { get; set; }
    public string? RoleTitle { get; set; }

    [Browsable(false)]
    public DateTime CreatedAtUtc { get; set; }

    [Browsable(false)]
    public DateTime UpdatedAtUtc { get; set; }
}
