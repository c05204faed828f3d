using System;
using System.Collections.Generic;

namespace Lordadex.Data.Entities;

/// <summary>
/// Title, company, URL and the other descriptive fields are all nullable, so a posting can be saved
/// with very little known.
/// </summary>
public sealed class JobPosting
{
    public Guid Id { get; set; }

    // Relasjon til selskap (valgfri i v1)
    public Guid? CompanyId { get; set; }
    /// <summary>
    /// Optional link to a Company row; the Company string below is a separate value and nothing
    /// here keeps the two in step.
    /// </summary>
    public Company? CompanyRef { get; set; }

    public string? Title { get; set; }
    public string? Company { get; set; } // midlertidig fritekst frem til Company-tabell
    public string? Url { get; set; }
    public string? Location { get; set; }

    /// <summary>
    /// Separate from Application.DeadlineDate; each keeps its own value.
    /// </summary>
    public DateOnly? DeadlineDate { get; set; }

    /// <summary>
    /// Employment type as free string in v1 (e.g. Fast/Midlertidig/Konsulent/Annet).
    /// </summary>
    public string? EmploymentType { get; set; }

    /// <summary>
    /// Work model as free string in v1 (Onsite/Hybrid/Remote).
    /// </summary>
    public string? WorkModel { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>
    /// Optional provenance for imports (seek, finn, linkedin, manual, ...)
    /// </summary>
    public string? SourceProvider { get; set; }

    /// <summary>
    /// Optional external id from source (FINN id, SEEK id, etc).
    /// </summary>
    public string? ExternalJobId { get; set; }

    /// <summary>
    /// True when posting is closed/deactivated but kept as record.
    /// </summary>
    public bool IsClosed { get; set; }

    /// <summary>
    /// UTC timestamp for when the posting was marked closed.
    /// </summary>
    public DateTime? ClosedAtUtc { get; set; }

    /// <summary>
    /// Snapshots keep copies of the posting content, so the text stays available when a closed
    /// posting is kept as a record.
    /// </summary>
    public ICollection<JobPostingSnapshot> Snapshots { get; set; } = new List<JobPostingSnapshot>();
    public ICollection<Application> Applications { get; set; } = new List<Application>();
}
