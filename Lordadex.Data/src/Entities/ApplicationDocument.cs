/*
 * Join row linking one application to one stored document, recording the role the document played
 * and when it was linked.
 */
using System;

namespace Lordadex.Data.Entities;

public sealed class ApplicationDocument
{
    public Guid Id { get; set; }

    public Guid ApplicationId { get; set; }
    public Application Application { get; set; } = default!;

    public Guid DocumentId { get; set; }
    public Document Document { get; set; } = default!;

    public ApplicationDocumentRole Role { get; set; }

    public DateTime AddedAtUtc { get; set; }
}
