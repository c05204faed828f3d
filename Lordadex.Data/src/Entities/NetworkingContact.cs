/*
 * Describes a networking contact with free-text company and role, a contact channel, last and next
 * contact times and an optional link to a Company row. ReferredTo and ReferredBy hold ids of other
 * contacts, and four more members hold NetworkingContact references and collections, so referrals
 * form links within this one type. Meetings collects the meetings held with this contact, and
 * every collection starts empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Lordadex.SharedResources;

namespace Lordadex.Data.Entities;

public sealed class NetworkingContact
{
    [Browsable(false)]
    public Guid Id { get; set; }

    public string ContactName { get; set; } = string.Empty;
    /// <summary>
    /// Plain text kept apart from CompanyId, so the two can disagree.
    /// </summary>
    public string Company { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;

    public string Channel { get; set; } = Resource1.DefaultKanalLinkedin; // LinkedIn/Møte/E-post
    public string Notes { get; set; } = string.Empty;

    [Browsable(false)]
    public Guid? ReferredTo { get; set; }

    [Browsable(false)]
    public Guid? ReferredBy { get; set; }

    [Browsable(false)]
    public Guid? CompanyId { get; set; }

    [Browsable(false)]
    public NetworkingContact? ReferredToContact { get; set; }

    [Browsable(false)]
    public NetworkingContact? ReferredByContact { get; set; }

    [Browsable(false)]
    public Company? CompanyRef { get; set; }

    public DateTime? LastContactUtc { get; set; }
    public DateTime? NextContactUtc { get; set; }

    [Browsable(false)]
    public DateTime CreatedAtUtc { get; set; }
    [Browsable(false)]
    public DateTime UpdatedAtUtc { get; set; }

    [Browsable(false)]
    public ICollection<NetworkingContact> ReferralsToMe { get; set; } = new List<NetworkingContact>();
    [Browsable(false)]
    public ICollection<NetworkingContact> ReferralsByMe { get; set; } = new List<NetworkingContact>();
    [Browsable(false)]
    public ICollection<NetworkingMeeting> Meetings { get; set; } = new List<NetworkingMeeting>();
}
