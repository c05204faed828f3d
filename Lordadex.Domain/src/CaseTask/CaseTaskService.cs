/*
 * Reads, creates, updates and deletes case task rows, opening a new database context from the
 * factory inside each method and disposing it when that method returns, so no tracked state
 * carries over between calls. The list method projects rows into CaseTaskListItem values, each
 * with a display label for the application and a numeric status sort key. Creation first runs a
 * license count check and only then inserts the row. The overloads without tokens reuse the same
 * rules: the create overload delegates to the token-aware create, and both update paths share
 * IsCompletedStatus to set or clear the completion time.
 */
using Lordadex.Data;
using Lordadex.Data.Entities;
using Lordadex.Domain.Licensing;
using Lordadex.Licensing;
using Lordadex.Logging;
using Lordadex.Shared;
using Lordadex.SharedResources;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Lordadex.Domain.CaseTask;

using CaseTask = Lordadex.Data.Entities.CaseTask;

public class CaseTaskService : BaseService, ICaseTaskService
{
    /// <summary>
    /// One static logger serves every instance. Each log call sits behind IsEnabled, so message
    /// arguments are not built when that level is off.
    /// </summary>
    private static readonly ILogger Logger = AppLogger.CreateLogger<CaseTaskService>();
    private readonly ILicenseLimitService _licenseLimitService;

    public CaseTaskService(ILordadexDbFactory dbFactory, ILicenseLimitService? licenseLimitService = null) : base(dbFactory)
    {
        // With no service injected, a new LicenseLimitService is used, so the limit guard never
        // receives null.
        _licenseLimitService = licenseLimitService ?? new LicenseLimitService();
    }

    public async Task<CaseTaskListItem[]> GetCaseTaskListAsync(CancellationToken ct = default)
    {
        if (Logger.IsEnabled(LogLevel.Debug))
        {
            Logger.LogDebug("Loading case task list.");
        }

        await using var db = DbFactory.Create();
        try
        {
            // The projection selects only the needed columns in one query. The posting company and
            // title come back null when the task has no application or the application has no job
            // posting.
            var data = await db.CaseTasks
                .AsNoTracking()
                .Select(x => new
                {
                    x.Id,
                    x.ApplicationId,
                    PostingCompany = x.Application != null && x.Application.JobPosting != null
                        ? x.Application.JobPosting.Company
                        : null,
                    PostingTitle = x.Application != null && x.Application.JobPosting != null
                        ? x.Application.JobPosting.Title
                        : null,
                    x.Company,
                    x.RoleTitle,
                    x.TaskName,
                    x.DueDateUtc,
                    x.Status,
                    x.Link,
                    x.UpdatedAtUtc
                })
                .ToListAsync(ct).ConfigureAwait(false);

            // Labels and sort keys are built in memory, after the query, because they use resource
            // strings and chained comparisons.
            var items = data.Select(x =>
            {
                // The label uses company and title only when both are non-null. With company "X"
                // and a null title, the result is the prefix followed by the ApplicationId.
                var applicationDisplay = (x.PostingCompany != null && x.PostingTitle != null)
                    ? $"{x.PostingCompany}{Resource1.CompanyTitleSeparator}{x.PostingTitle}"
                    : $"{Resource1.ApplikasjonPrefix}{x.ApplicationId}";

                // Matching is exact and case-sensitive. The planned default maps to 0, Pågår to 1,
                // Levert to 2 and Ferdig to 3, while null or any other text maps to 9. A status of
                // " ferdig " therefore sorts as 9, yet IsCompletedStatus treats it as completed.
                var sort = x.Status == Resource1.DefaultStatusPlanlagt ? 0 :
                    x.Status == Texts.Pågår ? 1 :
                    x.Status == Texts.Levert ? 2 :
                    x.Status == Texts.Ferdig ? 3 : 9;

                if (Logger.IsEnabled(LogLevel.Trace))
                {
                    Logger.LogTrace("Mapped case task {CaseTaskId} with status {Status} to key {StatusKey}.",
                        x.Id,
                        x.Status,
                        sort);
                }

                return new CaseTaskListItem(
                    x.Id,
                    x.ApplicationId,
                    applicationDisplay,
                    x.Company ?? string.Empty,
                    x.RoleTitle ?? string.Empty,
                    x.TaskName,
                    x.DueDateUtc,
                    x.Status,
                    x.Link,
                    x.UpdatedAtUtc,
                    sort
                );
            }).ToArray();

            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("Loaded {Count} case tasks.", items.Length);
            }

            return items;
        }
        catch (Exception ex)
        {
            // The innermost exception's type is logged for diagnosis. The bare throw rethrows the
            // original exception with its stack trace unchanged.
            var rootEx = ex.GetBaseException();
            if (Logger.IsEnabled(LogLevel.Error))
            {
                Logger.LogError(ex, "Failed to load case task list. Root type: {RootType}.", rootEx.GetType().FullName);
            }
            throw;
        }
    }

    public async Task<CaseTask?> GetCaseTaskByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = DbFactory.Create();
        // The entity is returned attached to a context that is disposed on return, so later edits
        // to it are not saved by this service.
        var entity = await db.CaseTasks.FirstOrDefaultAsync(x => x.Id == id, ct).ConfigureAwait(false);
        if (Logger.IsEnabled(LogLevel.Trace))
        {
            Logger.LogTrace("Fetched case task {CaseTaskId}. Found: {Found}.", id, entity is not null);
        }
        return entity;
    }

    public async Task CreateCaseTaskAsync(CaseTask item, CancellationToken ct = default)
    {
        try
        {
            // The limit check runs before any context is opened for the insert, so a rejected
            // check writes nothing.
            await LicenseLimitGuard
                .EnsureCountWithinLimitAsync<CaseTask>(
                    DbFactory,
                    _licenseLimitService,
                    ModuleId.CasesAndTasks,
                    Resource1.MsgTrialLimitReachedCaseTasks,
                    ct)
                .ConfigureAwait(false);

            await using var db = DbFactory.Create();
            // A CreatedAtUtc already set by the caller is kept, and only the default value is
            // replaced by the current time. UpdatedAtUtc is always reset. These values are written
            // onto the caller's object.
            item.CreatedAtUtc = item.CreatedAtUtc == default ? DateTime.UtcNow : item.CreatedAtUtc;
            item.UpdatedAtUtc = DateTime.UtcNow;

            db.CaseTasks.Add(item);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);

            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("Created case task {CaseTaskId} for application {ApplicationId}.",
                    item.Id,
                    item.ApplicationId);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException or DbUpdateException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Every other exception, including one thrown by the insert itself, is logged and
            // wrapped in an InvalidOperationException that carries the limit-check-failed message.
            if (Logger.IsEnabled(LogLevel.Error))
            {
                Logger.LogError(ex, "CaseTask creation limit check failed.");
            }
            throw new InvalidOperationException(Resource1.MsgTrialLimitCheckFailed, ex);
        }
    }

    public async Task UpdateCaseTaskAsync(CaseTask item, CancellationToken ct = default)
    {
        await using var db = DbFactory.Create();
        // The entity is loaded with tracking so that SaveChangesAsync detects the property
        // assignments below.
        var entity = await db.CaseTasks.FirstOrDefaultAsync(x => x.Id == item.Id, ct).ConfigureAwait(false);
        // A missing id returns quietly, with no exception and no result.
        if (entity is null)
        {
            if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug("Case task {CaseTaskId} not found for update.", item.Id);
            }
            return;
        }

        entity.ApplicationId = item.ApplicationId;
        entity.Company = item.Company;
        entity.RoleTitle = item.RoleTitle;
        entity.TaskName = item.TaskName;
        entity.DueDateUtc = item.DueDateUtc;
        entity.Status = item.Status;
        // A completed status keeps an existing completion time or stamps the current time. Any
        // other status clears it, so going Ferdig, then Pågår, then Ferdig again gives a fresh
        // timestamp.
        entity.CompletedAtUtc = IsCompletedStatus(item.Status)
            ? (entity.CompletedAtUtc ?? DateTime.UtcNow)
            : null;
        entity.Link = item.Link;
        entity.Notes = item.Notes;
        entity.UpdatedAtUtc = DateTime.UtcNow;

        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        if (Logger.IsEnabled(LogLevel.Information))
        {
            Logger.LogInformation("Updated case task {CaseTaskId}.", item.Id);
        }
    }

    public async Task DeleteCaseTaskAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = DbFactory.Create();
        // Deleting a missing id is a quiet no-op.
        var entity = await db.CaseTasks.FirstOrDefaultAsync(x => x.Id == id, ct).ConfigureAwait(false);
        if (entity is null)
        {
            if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug("Case task {CaseTaskId} not found for delete.", id);
            }
            return;
        }

        db.CaseTasks.Remove(entity);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        if (Logger.IsEnabled(LogLevel.Information))
        {
            Logger.LogInformation("Deleted case task {CaseTaskId}.", id);
        }
    }

    // Backwards-compatible implementations (legacy API)

    public async Task<CaseTask?> GetCaseTaskAsync(Guid caseTaskId)
    {
        await using var db = DbFactory.Create();
        // This read is untracked and takes no cancellation token.
        var entity = await db.Set<CaseTask>()
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == caseTaskId);
        if (Logger.IsEnabled(LogLevel.Trace))
        {
            Logger.LogTrace("Fetched case task {CaseTaskId}. Found: {Found}.", caseTaskId, entity is not null);
        }
        return entity;
    }

    public async Task<Guid> CreateCaseTaskAsync(CaseTask entity)
    {
        // Delegating to the token-aware create applies the license check, the timestamps and the
        // same exception wrapping.
        await CreateCaseTaskAsync(entity, CancellationToken.None).ConfigureAwait(false);
        if (Logger.IsEnabled(LogLevel.Information))
        {
            Logger.LogInformation("Created case task {CaseTaskId} via legacy API.", entity.Id);
        }
        // Returns whatever Id the entity holds once the save has completed.
        return entity.Id;
    }

    public async Task<bool> UpdateCaseTaskAsync(CaseTask edited)
    {
        await using var db = DbFactory.Create();
        // This update copies only the task name, due date, status, link and notes. ApplicationId,
        // Company and RoleTitle stay unchanged. It returns false instead of returning quietly when
        // the id is missing.
        var entity = await db.Set<CaseTask>().FirstOrDefaultAsync(x => x.Id == edited.Id);
        if (entity is null)
        {
            if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug("Case task {CaseTaskId} not found for legacy update.", edited.Id);
            }
            return false;
        }

        entity.TaskName = edited.TaskName;
        entity.DueDateUtc = edited.DueDateUtc;
        entity.Status = edited.Status;
        entity.CompletedAtUtc = IsCompletedStatus(edited.Status)
            ? (entity.CompletedAtUtc ?? DateTime.UtcNow)
            : null;
        entity.Link = edited.Link;
        entity.Notes = edited.Notes;
        entity.UpdatedAtUtc = DateTime.UtcNow;

        await db.SaveChangesAsync();

        if (Logger.IsEnabled(LogLevel.Information))
        {
            Logger.LogInformation("Updated case task {CaseTaskId} via legacy API.", edited.Id);
        }
        
        return true;
    }

    /// <summary>
    /// The status is trimmed and compared with Ferdig using ordinal, case-insensitive rules, so "
    /// FERDIG " counts as completed. A null status stays null through the Trim call.
    /// </summary>
    private static bool IsCompletedStatus(string? status)
        => string.Equals(status?.Trim(), Texts.Ferdig, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reports with a bool whether a row existed and was removed.
    /// </summary>
    public async Task<bool> DeleteCaseTaskAsync(Guid caseTaskId)
    {
        await using var db = DbFactory.Create();
        var entity = await db.Set<CaseTask>().FirstOrDefaultAsync(x => x.Id == caseTaskId);
        if (entity is null)
        {
            if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug("Case task {CaseTaskId} not found for legacy delete.", caseTaskId);
            }
            return false;
        }

        db.Set<CaseTask>().Remove(entity);
        await db.SaveChangesAsync();

        if (Logger.IsEnabled(LogLevel.Information))
        {
            Logger.LogInformation("Deleted case task {CaseTaskId} via legacy API.", caseTaskId);
        }
        
        return true;
    }
}
