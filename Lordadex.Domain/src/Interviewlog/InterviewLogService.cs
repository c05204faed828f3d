/*
 * Reads and writes interview log records, creating a short-lived database context from the
 * injected factory in every method. The read methods project entries and application picker
 * choices into DTOs. Their display label comes from the linked job posting as "Company – Title",
 * or else from a resource prefix followed by the application id. Add inserts the entity as given.
 * Update copies fields onto the stored row and stamps the time, and delete removes by id. Update
 * and delete return quietly when no row matches, and each log call is guarded by a level check.
 */
using Lordadex.Contracts.application;
using Lordadex.Contracts.interviewlog;
using Lordadex.Data;
using Lordadex.Data.Entities;
using Lordadex.Logging;
using Lordadex.SharedResources;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Lordadex.Domain.Interviewlog;

/// <summary>
/// Persists interview log entries and lists application picker options.
/// </summary>
public sealed class InterviewLogService(ILordadexDbFactory dbFactory) : BaseService(dbFactory), IInterviewLogService
{
    /// <summary>
    /// Stands in for a null DateUtc when sorting, so undated entries fall to the end of a
    /// descending order.
    /// </summary>
    private static readonly DateTime SortMinUtc = new(1, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly ILogger Logger = AppLogger.CreateLogger<InterviewLogService>();

    /// <inheritdoc />
    public async Task<IReadOnlyList<InterviewLogRowDto>> GetRowsAsync(CancellationToken ct = default)
    {
        if (Logger.IsEnabled(LogLevel.Debug))
            Logger.LogDebug("Loading interview log rows.");

        // The context lives only for this call and is disposed on return, so no state is shared
        // between calls.
        await using var db = DbFactory.Create();

        // Newest interview date comes first, then the latest update among equal dates. For
        // example, rows dated 5 and 7 March plus one undated row come out as 7, 5, undated. A row
        // whose application or job posting is missing gets the prefix plus its ApplicationId as
        // its label.
        var rows = await db.InterviewLogs
            .AsNoTracking()
            .Include(x => x.Application)
            .ThenInclude(a => a!.JobPosting)
            .OrderByDescending(x => x.DateUtc ?? SortMinUtc)
            .ThenByDescending(x => x.UpdatedAtUtc)
            .Select(x => new InterviewLogRowDto(
                x.Id,
                x.DateUtc,
                x.Company,
                x.RoleTitle,
                x.InterviewType,
                x.Participants,
                x.Notes,
                x.NextStep,
                x.RoundNumber,
                x.Outcome,
                x.Recommendation,
                x.NextStepDueAtUtc,
                x.UpdatedAtUtc,
                x.ApplicationId,
                x.Application != null && x.Application.JobPosting != null
                    ? x.Application.JobPosting.Company + " – " + x.Application.JobPosting.Title
                    : Resource1.ConstApplicationDisplay + " " + x.ApplicationId.ToString()))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        if (Logger.IsEnabled(LogLevel.Information))
            Logger.LogInformation("Loaded {Count} interview log rows.", rows.Count);

        return rows;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ApplicationOptionDto>> GetApplicationOptionsAsync(
        CancellationToken ct = default)
    {
        if (Logger.IsEnabled(LogLevel.Debug))
            Logger.LogDebug("Loading application options for interview logs.");

        await using var db = DbFactory.Create();

        // The most recently updated applications are listed first, and labels follow the same
        // fallback rule as GetRowsAsync.
        var opts = await db.Applications
            .AsNoTracking()
            .Include(a => a.JobPosting)
            .OrderByDescending(a => a.UpdatedAtUtc)
            .Select(a => new ApplicationOptionDto(
                a.Id,
                a.JobPosting != null
                    ? a.JobPosting.Company + " – " + a.JobPosting.Title
                    : Resource1.ConstApplicationDisplay + " " + a.Id.ToString()))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        if (Logger.IsEnabled(LogLevel.Information))
            Logger.LogInformation("Loaded {Count} interview log application options.", opts.Count);

        return opts;
    }

    /// <inheritdoc />
    public async Task<InterviewLog?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        if (Logger.IsEnabled(LogLevel.Trace))
            Logger.LogTrace("Fetching interview log {InterviewLogId}.", id);

        await using var db = DbFactory.Create();
        // Returns null when no row matches. The context is disposed before the caller uses the
        // entity, so edits to it are saved only by passing it to UpdateAsync.
        return await db.InterviewLogs
            .FirstOrDefaultAsync(x => x.Id == id, ct)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task AddAsync(InterviewLog entity, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entity);

        await using var db = DbFactory.Create();
        // Nothing is defaulted here; the row is stored with the values the caller set.
        db.InterviewLogs.Add(entity);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        if (Logger.IsEnabled(LogLevel.Information))
            Logger.LogInformation("Added interview log {InterviewLogId}.", entity.Id);
    }

    /// <inheritdoc />
    public async Task UpdateAsync(InterviewLog entity, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entity);

        await using var db = DbFactory.Create();
        var row = await db.InterviewLogs
            .FirstOrDefaultAsync(x => x.Id == entity.Id, ct)
            .ConfigureAwait(false);

        // A missing row is not treated as an error, and the caller gets no signal that nothing was
        // saved.
        if (row is null)
        {
            if (Logger.IsEnabled(LogLevel.Debug))
                Logger.LogDebug("Interview log {InterviewLogId} not found for update.", entity.Id);
            return;
        }

        row.DateUtc = entity.DateUtc;
        // Null text becomes an empty string, so this path never writes null to any of these six
        // text columns.
        row.Company = entity.Company ?? string.Empty;
        row.RoleTitle = entity.RoleTitle ?? string.Empty;
        row.InterviewType = entity.InterviewType ?? string.Empty;
        row.Participants = entity.Participants ?? string.Empty;
        row.Notes = entity.Notes ?? string.Empty;
        row.NextStep = entity.NextStep ?? string.Empty;
        row.RoundNumber = entity.RoundNumber;
        row.Outcome = entity.Outcome;
        row.Recommendation = entity.Recommendation;
        row.NextStepDueAtUtc = entity.NextStepDueAtUtc;
        row.ApplicationId = entity.ApplicationId;
        // The server clock sets the timestamp and any UpdatedAtUtc on the passed entity is
        // ignored; this value drives the secondary sort in GetRowsAsync.
        row.UpdatedAtUtc = DateTime.UtcNow;

        // Only the property changes on the tracked row are written.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        if (Logger.IsEnabled(LogLevel.Information))
            Logger.LogInformation("Updated interview log {InterviewLogId}.", entity.Id);
    }

    /// <inheritdoc />
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = DbFactory.Create();
        var row = await db.InterviewLogs
            .FirstOrDefaultAsync(x => x.Id == id, ct)
            .ConfigureAwait(false);

        // Deleting an unknown id is a no-op apart from the debug log.
        if (row is null)
        {
            if (Logger.IsEnabled(LogLevel.Debug))
                Logger.LogDebug("Interview log {InterviewLogId} not found for delete.", id);
            return;
        }

        // The row is loaded first so Remove has a tracked entity, which costs a query before the
        // delete.
        db.InterviewLogs.Remove(row);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        if (Logger.IsEnabled(LogLevel.Information))
            Logger.LogInformation("Deleted interview log {InterviewLogId}.", id);
    }
}
