using System;

namespace Lordadex.Data.Entities;

/// <summary>
/// Kobling fra et notat til et konkret “entitet” i Lordadex.
/// En kobling kan peke på f.eks. Company ELLER Contact ELLER JobPosting ELLER Application ELLER CrmActivity.
/// Brukes for å kunne flette "Merknad" hos hver part, og også ha et samlet, strukturert notat på relevante objekt.
/// </summary>
public sealed class NoteLink
{
    public Guid Id { get; set; }

    /// <summary>
    /// Required; a note linked to two entities uses two rows.
    /// </summary>
    public Guid NoteId { get; set; }
    public Note Note { get; set; } = default!;

    // Exactly-one (validert i app). FK gjør at du kan ha sterke koblinger senere.
    public Guid? CompanyId { get; set; }
    public Company? Company { get; set; }

    public Guid? ContactId { get; set; }
    public Contact? Contact { get; set; }

    public Guid? JobPostingId { get; set; }
    public JobPosting? JobPosting { get; set; }

    public Guid? ApplicationId { get; set; }
    public Application? Application { get; set; }

    /// <summary>
    /// References a CrmActivity row, exposed through the Activity navigation.
    /// </summary>
    public Guid? ActivityId { get; set; }
    public CrmActivity? Activity { get; set; }

    /// <summary>
    /// No update time is kept for links.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }
}
