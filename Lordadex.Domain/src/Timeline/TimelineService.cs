/*
 * Builds a merged, newest-first activity timeline from five record sources: stage changes, tasks,
 * interviews, attached documents and salary negotiations. GetAsync turns each source into a
 * TimelineItem query with the same optional application filter, runs the queries one after another
 * on one context, and then sorts and trims the combined result in memory. Failures are logged with
 * the root exception type and rethrown.
 */
using Lordadex.Data;
using Lordadex.Data.Entities;
using Lordadex.Logging;
using Lordadex.Shared;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Lordadex.Domain.Timeline;

public sealed class TimelineService : BaseService, ITimelineService
{
    private static readonly ILogger Logger = AppLogger.CreateLogger<TimelineService>();

    public TimelineService(ILordadexDbFactory dbFactory) : base(dbFactory) { }

    public async Task<IReadOnlyList<TimelineItem>> GetAsync(Guid? applicationId = null, int take = 200)
    {
        try
        {
            // One context serves all five queries and is disposed when the method returns, so
            // every query is fully read with ToListAsync before that.
            await using var db = DbFactory.Create();

            // A null applicationId makes the filter pass every row, giving a timeline across all
            // applications. Each source is sorted and capped at take on its own, so no source can
            // contribute more than the final limit.
            var statusEvents = db.ApplicationStageHistory.AsNoTracking()
                .Where(x => applicationId == null || x.ApplicationId == applicationId)
                .Select(x => new TimelineItem
                {
                    Type = TimelineType.StageChange,
                    ApplicationId = x.ApplicationId,
                    JobPostingId = null,
                    WhenUtc = x.ChangedAtUtc,
                    Title = "Status: " + x.ToStatus,
                    Details = x.Comment,
                    Link = null,
                    SourceId = x.Id
                })
                .OrderByDescending(x => x.WhenUtc)
                .Take(take);

            var taskEvents = db.CaseTasks.AsNoTracking()
                .Where(x => applicationId == null || x.ApplicationId == applicationId)
                .Select(x => new TimelineItem
                {
                    Type = TimelineType.Task,
                    ApplicationId = x.ApplicationId,
                    JobPostingId = x.JobPostingId,
                    WhenUtc = x.CreatedAtUtc,
                    Title = x.TaskName,
                    Details = x.Status,
                    Link = x.Link,
                    SourceId = x.Id
                })
                .OrderByDescending(x => x.WhenUtc)
                .Take(take);

            var interviewEvents = db.InterviewLogs.AsNoTracking()
                .Where(x => applicationId == null || x.ApplicationId == applicationId)
                .Select(x => new TimelineItem
                {
                    Type = TimelineType.Interview,
                    ApplicationId = x.ApplicationId,
                    JobPostingId = null,
                    WhenUtc = x.DateUtc ?? x.CreatedAtUtc,
                    Title = "Intervju: " + x.Company + " " + x.RoleTitle,
                    Details = (x.InterviewType + " | " + x.Participants + " | " + x.NextStep).Trim(' ', '|'),
                    Link = null,
                    SourceId = x.Id
                })
                .OrderByDescending(x => x.WhenUtc)
                .Take(take);

            var documentEvents = db.ApplicationDocuments.AsNoTracking()
                .Where(x => applicationId == null || x.ApplicationId == applicationId)
                .Select(ad => new { ad.ApplicationId, ad.DocumentId, ad.AddedAtUtc })
                .Join(
                    db.Documents.AsNoTracking(),
                    ad => ad.DocumentId,
                    d => d.Id,
                    (ad, d) => new TimelineItem
                    {
                        Type = TimelineType.Document,
                        ApplicationId = ad.ApplicationId,
                        JobPostingId = null,
                        WhenUtc = ad.AddedAtUtc,
                        Title = "Dokument: " + d.DisplayName,
                        Details = d.OriginalFileName,
                        Link = d.StorageRelPath,
                        SourceId = d.Id
                    })
                .OrderByDescending(x => x.WhenUtc)
                .Take(take);

            var salaryEvents = db.SalaryNegotiations.AsNoTracking()
                .Where(x => applicationId == null || x.ApplicationId == applicationId)
                .Select(x => new TimelineItem
                {
                    Type = TimelineType.Salary,
                    ApplicationId = x.ApplicationId,
                    JobPostingId = x.JobPostingId,
                    WhenUtc = x.UpdatedAtUtc,
                    Title = "Lønn: " + x.Status,
                    Details = string.Format("{0}: {1} / {2}: {3}", new object?[]
                    {
                        Texts.Tilbud, x.OfferSalaryNok ?? "-",
                        Texts.Mål, x.TargetSalaryNok ?? "-"
                    }),
                    Link = null,
                    SourceId = x.Id
                })
                .OrderByDescending(x => x.WhenUtc)
                .Take(take);

            // The queries are awaited one at a time because an EF Core context does not allow
            // concurrent operations.
            var all = await statusEvents.ToListAsync().ConfigureAwait(false);
            all = all.Concat(await taskEvents.ToListAsync().ConfigureAwait(false)).ToList();
            all = all.Concat(await interviewEvents.ToListAsync().ConfigureAwait(false)).ToList();
            all = all.Concat(await documentEvents.ToListAsync().ConfigureAwait(false)).ToList();
            all = all.Concat(await salaryEvents.ToListAsync().ConfigureAwait(false)).ToList();

            // With take = 200, up to 1000 rows (200 per source) reach this point and the newest
            // 200 are kept. Items with equal timestamps keep their concatenation order, because
            // LINQ's OrderByDescending is stable.
            return all
                .OrderByDescending(x => x.WhenUtc)
                .Take(take)
                .ToList();
        }
        catch (Exception ex)
        {
            // Logs the innermost exception's type name for diagnosis. The bare throw then passes
            // the original exception and stack trace to the caller.
            var root = ex.GetBaseException().GetType().FullName;
            if (Logger.IsEnabled(LogLevel.Error))
                Logger.LogError(ex, "Failed to load timeline items. Root type: {RootType}.", root);

            throw;
        }
    }
}
