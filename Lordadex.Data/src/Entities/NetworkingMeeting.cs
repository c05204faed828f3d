/*
 * Records one meeting held with a networking contact: when it happened, over which channel, and
 * notes.
 */
using System;
using System.ComponentModel;

namespace Lordadex.Data.Entities;

public sealed class NetworkingMeeting
{
    [Browsable(false)]
    public Guid Id { get; set; }

    /// <summary>
    /// Non-nullable, so every meeting must name a contact.
    /// </summary>
    [Browsable(false)]
    public Guid ContactId { get; set; }

    [Browsable(false)]
    public NetworkingContact Contact { get; set; } = default!;

    public DateTime HeldAtUtc { get; set; }
    public string Channel { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;

    [Browsable(false)]
    public DateTime CreatedAtUtc { get; set; }
    [Browsable(false)]
    public DateTime UpdatedAtUtc { get; set; }
}
