/*
 * One timeline entry whose init-only properties are fixed after creation: type, title, time,
 * optional application and posting ids, details, link and source id.
 */
using System;

namespace Lordadex.Data.Entities;

public sealed class TimelineItem
{
    public TimelineType Type { get; init; }
    public string Title { get; init; } = string.Empty;
    public Guid? ApplicationId { get; init; }
    public Guid? JobPostingId { get; init; }
    public DateTime WhenUtc { get; init; }
    public string? Details { get; init; }
    public string? Link { get; init; }

    public Guid SourceId { get; init; }
}
