/*
 * Builds a dashboard snapshot from the database: three counts of open applications (those with no
 * outcome) and one merged list of action rows. GetSnapshotAsync opens a single database context
 * and runs the count queries. It then gathers rows from three sources: stale applications with no
 * open dated task, incomplete tasks that have a due date, and open job postings whose deadline
 * falls in a window. Each source is capped at take. The combined rows are then sorted by due time
 * and trimmed to take again.
 */
using Lordadex.Contracts.dashboard;
using Lordadex.Data;
using Lordadex.Data.Entities;
using Lordadex.Logging;
using Lordadex.SharedResources;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Lordadex.Domain.Dashboard;

public sealed class DashboardService : BaseService, IDashboardService
{
    /// <summary>
    /// Static, so every instance shares one logger.
    /// </summary>
    private static readonly ILogger Logger = AppLogger.CreateLogger<DashboardService>();

    public DashboardService(ILordadexDbFactory dbFactory) : base(dbFactory)
    {
    }

    /// <summary>
    /// Up to three times take rows can be built before the final trim cuts the list back to take.
    /// </summary>
    public async Task<DashboardSnapshotDto> GetSnapshotAsync(
        DateTime nowUtc,
        int followUpDays,
        int upcomingDeadlineDays,
        int updatedDays,
        int take,
        CancellationToken ct = default)
    {
        // The guard skips boxing the integer arguments when debug logging is off.
        if (Logger.IsEnabled(LogLevel.Debug))
            Logger.LogDebug(
                "Loading dashboard snapshot with followUpDays {FollowUpDays}, upcomingDeadlineDays {UpcomingDeadlineDays}, updatedDays {UpdatedDays}, take {Take}.",
                followUpDays,
                upcomingDeadlineDays,
                updatedDays,
                take);

        // For example, nowUtc 10 March 14:00 with followUpDays 7 gives a cutoff of 3 March 14:00;
        // open applications updated before it count as needing follow-up.
        var followUpCutoffUtc = nowUtc.AddDays(-followUpDays);
        var updatedCutoffUtc = nowUtc.AddDays(-updatedDays);
        // The deadline window uses whole dates and includes both ends: nowUtc on 10 March with
        // upcomingDeadlineDays 5 spans 10 to 15 March.
        var upcomingDeadlineStart = DateOnly.FromDateTime(nowUtc.Date);
        var upcomingDeadlineEnd = upcomingDeadlineStart.AddDays(upcomingDeadlineDays);

        // All queries below share this one context, which is disposed when the method returns.
        await using var db = DbFactory.Create();

        var active = await db.Applications.CountAsync(
            a => a.Outcome == null,
            ct);

        // This count includes stale applications that have open dated tasks, which the row query
        // below leaves out, so the count can exceed the follow-up rows.
        var followUp = await db.Applications.CountAsync(
            a => a.Outcome == null
              && a.UpdatedAtUtc < followUpCutoffUtc,
            ct);

        var recent = await db.Applications.CountAsync(
            a => a.Outcome == null
              && a.UpdatedAtUtc >= updatedCutoffUtc,
            ct);

        // Excluding applications with an incomplete dated task keeps them from appearing twice,
        // since the task query adds them. Ordering by oldest update first keeps the stalest
        // applications under the cap.
        var followUpApplications = await db.Applications.AsNoTracking()
            .Where(a => a.Outcome == null
                     && a.UpdatedAtUtc < followUpCutoffUtc
                     && !a.CaseTasks.Any(t => t.CompletedAtUtc == null && t.DueDateUtc != null))
            .OrderBy(a => a.UpdatedAtUtc)
            .Take(take)
            .Select(a => new
            {
                a.Id,
                Company = a.JobPosting != null ? a.JobPosting.Company : null,
                Title = a.JobPosting != null ? a.JobPosting.Title : null,
                a.StatusCurrent,
                a.UpdatedAtUtc
            })
            .ToListAsync(ct);

        var rows = new List<DashboardRowDto>(followUpApplications.Count);
        foreach (var x in followUpApplications)
        {
            // Elapsed days are floored, so an update 9.8 days ago gives 9.
            var daysAgo = (int)Math.Floor((nowUtc - x.UpdatedAtUtc).TotalDays);
            rows.Add(new DashboardRowDto(
                x.Id,
                x.UpdatedAtUtc.AddDays(followUpDays + 1),
                x.Company ?? string.Empty,
                x.Title ?? string.Empty,
                x.StatusCurrent ?? string.Empty,
                Resource1.ActionFolgOppIngenRespons,
                daysAgo));
        }

        // Selects every incomplete task with a due date, not just past-due ones, earliest first.
        // Company and title prefer the task's own values and fall back to the linked posting.
        var overdueTasks = await db.CaseTasks.AsNoTracking()
            .Where(t => t.CompletedAtUtc == null && t.DueDateUtc != null)
            .OrderBy(t => t.DueDateUtc)
            .Take(take)
            .Select(t => new
            {
                t.ApplicationId,
                DueUtc = t.DueDateUtc!.Value,
                Company = t.Company
                          ?? (t.Application != null && t.Application.JobPosting != null
                              ? t.Application.JobPosting.Company
                              : string.Empty),
                RoleTitle = t.RoleTitle
                            ?? (t.Application != null && t.Application.JobPosting != null
                                ? t.Application.JobPosting.Title
                                : string.Empty),
                Stage = t.Application != null
                    ? t.Application.StatusCurrent
                    : string.Empty,
                t.TaskName,
                t.UpdatedAtUtc
            })
            .ToListAsync(ct);

        foreach (var t in overdueTasks)
        {
            // The day count is clamped at zero when the task's UpdatedAtUtc is later than nowUtc.
            rows.Add(new DashboardRowDto(
                t.ApplicationId,
                t.DueUtc,
                t.Company ?? string.Empty,
                t.RoleTitle ?? string.Empty,
                t.Stage ?? string.Empty,
                t.TaskName ?? string.Empty,
                Math.Max(0, (int)Math.Floor((nowUtc - t.UpdatedAtUtc).TotalDays))));
        }

        // Postings with no deadline and closed postings are skipped. Ties on deadline are ordered
        // by company.
        var upcomingDeadlineJobs = await db.JobPostings.AsNoTracking()
            .Where(j => j.DeadlineDate.HasValue
                     && j.DeadlineDate.Value >= upcomingDeadlineStart
                     && j.DeadlineDate.Value <= upcomingDeadlineEnd
                     && !j.IsClosed)
            .OrderBy(j => j.DeadlineDate)
            .ThenBy(j => j.Company)
            .Take(take)
            .Select(j => new
            {
                j.Company,
                j.Title,
                Deadline = j.DeadlineDate!.Value
            })
            .ToListAsync(ct);

        foreach (var j in upcomingDeadlineJobs)
        {
            // The deadline becomes the last instant of its day, marked UTC, so it sorts after
            // earlier-due items on the same date.
            var deadlineUtc = DateTime.SpecifyKind(
                j.Deadline.ToDateTime(TimeOnly.MaxValue),
                DateTimeKind.Utc);
            // For example, a deadline on 15 March with nowUtc on 10 March gives 5.
            var daysLeft = (int)Math.Ceiling((deadlineUtc.Date - nowUtc.Date).TotalDays);
            rows.Add(new DashboardRowDto(
                Guid.Empty,
                deadlineUtc,
                j.Company ?? string.Empty,
                j.Title ?? string.Empty,
                ResourceText.T("StageJobPosting"),
                ResourceText.T("ActionUpcomingDeadline"),
                Math.Max(0, daysLeft)));
        }

        // Rows are ordered earliest due first, and ties go to the row with the larger day count.
        var ordered = rows
            .OrderBy(r => r.DueUtc)
            .ThenByDescending(r => r.DaysSinceLastActivity)
            .Take(take)
            .ToList();

        if (Logger.IsEnabled(LogLevel.Information))
            Logger.LogInformation(
                "Loaded dashboard snapshot. Active {ActiveCount}, follow-up {FollowUpCount}, updated {UpdatedCount}, rows {RowCount}.",
                active,
                followUp,
                recent,
                ordered.Count);

        // The counts come from the queries above and are not affected by the row cap.
        return new DashboardSnapshotDto(
            Active: active,
            FollowUp: followUp,
            Recent: recent,
            Rows: ordered);
    }
}
