using System;
using System.Collections.Generic;

namespace Lordadex.Data.Entities;

/// <summary>
/// Applications reach this file through ApplicationDocument rows in ApplicationLinks.
/// </summary>
public sealed class Document
{
    public Guid Id { get; set; }

    public DocumentType DocType { get; set; }
    public string? DisplayName { get; set; }

    /// <summary>
    /// Originalt filnavn på disk.
    /// Kun til visning/logging.
    /// </summary>
    public string? OriginalFileName { get; set; }
    public string? MimeType { get; set; }
    /// <summary>
    /// A long, so sizes beyond the int range of about 2 GB fit.
    /// </summary>
    public long SizeBytes { get; set; }
    /// <summary>
    /// Nullable; a document may exist without a recorded hash.
    /// </summary>
    public string? Sha256 { get; set; }

    /// <summary>
    /// Relativ sti til kopien det EGNE Lordadex-arkivet.
    /// Eksempel: "docs/2026/01/{guid}.pdf"
    /// </summary>
    public string? StorageRelPath { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    public ICollection<ApplicationDocument> ApplicationLinks { get; set; } = new List<ApplicationDocument>();
}
