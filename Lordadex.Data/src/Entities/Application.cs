/*
 * Models one job application tied to exactly one job posting through JobPostingId, with a current
 * status string, channel, sent and deadline dates, notes, an optional outcome and timestamps.
 * Child records (stage history, linked documents, interview logs, case tasks and salary
 * negotiations) hang off it in collections that start empty, so code can add to them without null
 * checks.
 */
using System;
using System.Collections.Generic;

using Lordadex.SharedResources;

namespace Lordadex.Data.Entities;

public sealed class Application
{
    public Guid Id { get; set; }

    public Guid JobPostingId { get; set; }
    public JobPosting JobPosting { get; set; } = default!;

    /// <summary>
    /// Nåværende status (stage). Fast sett i v1.
    /// </summary>
    public string StatusCurrent { get; set; } = Resource1.ConstDraft;

    /// <summary>
    /// Kanal for søknad (LinkedIn, Finn, Direkte, …). Fri tekst i v1.
    /// </summary>
    public string? Channel { get; set; }

    public DateOnly? SentDate { get; set; }
    public DateOnly? DeadlineDate { get; set; }

    public string? Notes { get; set; }

    /// <summary>
    /// Null until one of the three ApplicationOutcome values is set.
    /// </summary>
    public ApplicationOutcome? Outcome { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    // Relations
    public ICollection<ApplicationStageHistory> StageHistory { get; set; } = new List<ApplicationStageHistory>();
    public ICollection<ApplicationDocument> Documents { get; set; } = new List<ApplicationDocument>();
    public ICollection<InterviewLog> InterviewLogs { get; set; } = new List<InterviewLog>();
    public ICollection<CaseTask> CaseTasks { get; set; } = new List<CaseTask>();
    public ICollection<SalaryNegotiation> SalaryNegotiations { get; set; } = new List<SalaryNegotiation>();
}
