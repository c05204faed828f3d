/*
 * Stores an employer with identifying details, notes and timestamps, and is the record that
 * contacts, job postings, networking contacts, CRM activities and note links refer to.
 */
using System;
using System.Collections.Generic;

namespace Lordadex.Data.Entities;

public sealed class Company
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? OrganizationNumber { get; set; }
    public string? WebsiteUrl { get; set; }
    public string? Industry { get; set; }
    public string? Notes { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    // Navigering
    public ICollection<Contact> Contacts { get; set; } = new List<Contact>();
    /// <summary>
    /// All navigation collections start empty, so adding children never needs a null check.
    /// </summary>
    public ICollection<JobPosting> JobPostings { get; set; } = new List<JobPosting>();
    public ICollection<NetworkingContact> NetworkingContacts { get; set; } = new List<NetworkingContact>();
    public ICollection<CrmActivity> Activities { get; set; } = new List<CrmActivity>();
    public ICollection<NoteLink> NoteLinks { get; set; } = new List<NoteLink>();
}
