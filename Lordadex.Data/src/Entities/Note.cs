/*
 * A free-text note with an optional title and a privacy flag; it has no direct reference to other
 * records, and Links holds the NoteLink rows attaching it.
 */
using System;
using System.Collections.Generic;

namespace Lordadex.Data.Entities;

public sealed class Note
{
    public Guid Id { get; set; }

    public string? Title { get; set; }
    public string Content { get; set; } = string.Empty;

    public bool IsPrivate { get; set; } = false;

    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    public ICollection<NoteLink> Links { get; set; } = new List<NoteLink>();
}
