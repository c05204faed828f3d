using System;
using System.Collections.Generic;

namespace Lordadex.Data.Entities;

/// <summary>
/// All four link ids are nullable, so the type itself also allows an activity with no link.
/// </summary>
public sealed class CrmActivity
{
    public Guid Id { get; set; }

    /// <summary>
    /// With these defaults a new activity is an open internal note with no direction.
    /// </summary>
    public CrmActivityType ActivityType { get; set; } = CrmActivityType.NOTE;
    public CrmActivityDirection Direction { get; set; } = CrmActivityDirection.NONE;
    public CrmActivityStatus Status { get; set; } = CrmActivityStatus.OPEN;

    public string Subject { get; set; } = string.Empty; // kort tittel
    public string? Details { get; set; }                // fritekst/notat

    /// <summary>
    /// Not nullable: if never assigned it holds DateTime.MinValue and sorts before every real
    /// activity.
    /// </summary>
    public DateTime OccurredAtUtc { get; set; }         // når det skjedde / når kontakten fant sted
    public DateTime? FollowUpAtUtc { get; set; }        // opp-dato for aktivitet (kan kobles til Task/Action senere)

    // Valgfrie koblinger (én eller flere kan settes)
    public Guid? CompanyId { get; set; }
    public Company? Company { get; set; }

    public Guid? ContactId { get; set; }
    public Contact? Contact { get; set; }

    public Guid? JobPostingId { get; set; }
    public JobPosting? JobPosting { get; set; }

    public Guid? ApplicationId { get; set; }
    public Application? Application { get; set; }

    // Navigering
    public ICollection<NoteLink> NoteLinks { get; set; } = new List<NoteLink>();

    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
