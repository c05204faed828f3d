/*
 * A named person, optionally tied to a company through CompanyId, with contact details, notes,
 * timestamps and collections of CRM activities and note links.
 */
using System;
using System.Collections.Generic;

namespace Lordadex.Data.Entities;

public sealed class Contact
{
    public Guid Id { get; set; }

    /// <summary>
    /// Nullable, so a contact can exist without any company.
    /// </summary>
    public Guid? CompanyId { get; set; }
    public Company? Company { get; set; }

    public string FullName { get; set; } = string.Empty;
    public string? RoleTitle { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? LinkedInUrl { get; set; }

    public string? Notes { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    // Navigering
    public ICollection<CrmActivity> Activities { get; set; } = new List<CrmActivity>();
    public ICollection<NoteLink> NoteLinks { get; set; } = new List<NoteLink>();
}
