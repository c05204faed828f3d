using System;

namespace Lordadex.Data.Entities;

public sealed class JobPostingSnapshot
{
    public Guid Id { get; set; }

    public Guid JobPostingId { get; set; }
    public JobPosting JobPosting { get; set; } = default!;

    /// <summary>
    /// Decides where the content is: ContentText for TEXT and HTML, FileId for FILE.
    /// </summary>
    public SnapshotType SnapshotType { get; set; }

    /// <summary>
    /// Used for TEXT/HTML snapshots.
    /// For FILE snapshots, content lives in Documents+Blobs and ContentText can be null.
    /// </summary>
    public string? ContentText { get; set; }

    /// <summary>
    /// Optional link to a stored file (if FILE snapshot is stored as a Document).
    /// </summary>
    public Guid? FileId { get; set; }
    public Document? File { get; set; }

    /// <summary>
    /// Only a creation time is kept, unlike most entities that also track updates.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }
}
