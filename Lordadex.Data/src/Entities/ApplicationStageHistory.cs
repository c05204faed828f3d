/*
 * Records one status change of an application, with its time and an optional comment.
 */
using System;

namespace Lordadex.Data.Entities;

public sealed class ApplicationStageHistory
{
    public Guid Id { get; set; }

    public Guid ApplicationId { get; set; }
    public Application Application { get; set; } = default!;

    /// <summary>
    /// Nullable, so an entry can exist with no prior status.
    /// </summary>
    public string? FromStatus { get; set; }
    public string ToStatus { get; set; } = default!;

    public DateTime ChangedAtUtc { get; set; }
    public string? Comment { get; set; }
}
