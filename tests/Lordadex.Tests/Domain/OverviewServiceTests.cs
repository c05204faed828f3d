/*
 * Tests two services that only read rows other services have stored. TimelineService merges stage
 * changes, tasks, interviews, documents and salary negotiations into one newest-first list, either
 * for one application or for all of them. DashboardService counts applications and lists what
 * needs attention: stale applications, open tasks and job postings with near deadlines. Each test
 * gets a fresh database from TestSupport and seeds entities directly through a context from its
 * factory. It then builds the service over the same factory and checks the output.
 */
using Lordadex.Data.Entities;
using Lordadex.Domain.Dashboard;
using Lordadex.Domain.Timeline;
using Lordadex.SharedResources;

namespace Lordadex.Tests.Domain;

/// <summary>The timeline and the dashboard, which read what the other services store.</summary>
public class OverviewServiceTests
{
    [Fact]
    public async Task Timeline_merges_every_source_newest_first_per_application_and_cuts_at_take()
    {
        var (factory, app) = await TestSupport.NewDbWithApplicationAsync();
        var other = await TestSupport.AddApplicationAsync(factory, "Other", "Job");
        // Fixed UTC base time. Each source below is one hour later than the one before it, so the
        // expected newest-first order is fixed: salary at +4h is newest for the application and
        // the stage change at +0h is oldest.
        var t = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        await using (var db = factory.Create())
        {
            var doc = new Document { Id = Guid.NewGuid(), DisplayName = "CV", OriginalFileName = "cv.pdf" };
            db.ApplicationStageHistory.Add(new ApplicationStageHistory { Id = Guid.NewGuid(), ApplicationId = app.Id, ToStatus = "Sendt", ChangedAtUtc = t });
            db.CaseTasks.Add(new CaseTask { Id = Guid.NewGuid(), ApplicationId = app.Id, TaskName = "Ring", CreatedAtUtc = t.AddHours(1) });
            db.InterviewLogs.Add(new InterviewLog { Id = Guid.NewGuid(), ApplicationId = app.Id, DateUtc = t.AddHours(2), Company = "Acme", RoleTitle = "Dev", InterviewType = "HR" });
            db.ApplicationDocuments.Add(new ApplicationDocument { Id = Guid.NewGuid(), ApplicationId = app.Id, Document = doc, AddedAtUtc = t.AddHours(3) });
            db.SalaryNegotiations.Add(new SalaryNegotiation { Id = Guid.NewGuid(), ApplicationId = app.Id, OfferSalaryNok = "700000", UpdatedAtUtc = t.AddHours(4) });
            // This stage change belongs to the other application and is the newest row overall
            // (+5h). It must stay out of the filtered list, but it leads the unfiltered and
            // take-limited lists.
            db.ApplicationStageHistory.Add(new ApplicationStageHistory { Id = Guid.NewGuid(), ApplicationId = other.Id, ToStatus = "Avslag", ChangedAtUtc = t.AddHours(5) });
            await db.SaveChangesAsync();
        }

        var service = new TimelineService(factory);
        var items = await service.GetAsync(app.Id);

        Assert.Equal([TimelineType.Salary, TimelineType.Document, TimelineType.Interview, TimelineType.Task, TimelineType.StageChange], items.Select(i => i.Type));
        // Each type builds its title differently. Salary shows a status label; no Status is
        // assigned here and the title reads "Lønn: Pågår". Document uses DisplayName, interview
        // joins Company and RoleTitle, a task shows its bare name, and a stage change shows
        // ToStatus.
        Assert.Equal(["Lønn: Pågår", "Dokument: CV", "Intervju: Acme Dev", "Ring", "Status: Sendt"], items.Select(i => i.Title));
        // Details pair the offer with the target. No target is set, so it renders as "-".
        Assert.Equal("Tilbud: 700000 / Mål: -", items[0].Details);
        Assert.Equal("HR", items[2].Details);
        // Without an application id, all six rows come back: five for app and one for other.
        Assert.Equal(6, (await service.GetAsync()).Count);
        // take is applied after sorting: Avslag at +5h, then the salary row at +4h.
        Assert.Equal(["Status: Avslag", "Lønn: Pågår"], (await service.GetAsync(take: 2)).Select(i => i.Title));
    }

    [Fact]
    public async Task Dashboard_counts_and_lists_stale_applications_open_tasks_and_near_deadlines_in_due_order()
    {
        // Fixed "now", so every day count asserted below is exact.
        var now = new DateTime(2026, 6, 10, 12, 0, 0, DateTimeKind.Utc);
        // Updated 10 days ago, which is older than both the 7 follow-up days and the 5 updated
        // days passed to the snapshot.
        var (factory, stale) = await TestSupport.NewDbWithApplicationAsync("Stale", "Dev", updatedAtUtc: now.AddDays(-10));
        var withTask = await TestSupport.AddApplicationAsync(factory, "Busy", "Ops", now.AddDays(-20));
        var fresh = await TestSupport.AddApplicationAsync(factory, "Fresh", "QA", now.AddDays(-1));
        // Its Outcome is set to REJECTED just below, which keeps it out of the active count.
        var closed = await TestSupport.AddApplicationAsync(factory, "Closed", "PM", now.AddDays(-30));
        await using (var db = factory.Create())
        {
            (await db.Applications.FindAsync(closed.Id))!.Outcome = ApplicationOutcome.REJECTED;
            // Open task due yesterday and updated two days ago. Busy's row uses this task's name
            // as its action and reports 2 days since activity, not the application's 20.
            db.CaseTasks.Add(new CaseTask { Id = Guid.NewGuid(), ApplicationId = withTask.Id, TaskName = "Send portefølje", DueDateUtc = now.AddDays(-1), UpdatedAtUtc = now.AddDays(-2) });
            // Completed, so it produces no dashboard row even though it is overdue.
            db.CaseTasks.Add(new CaseTask { Id = Guid.NewGuid(), ApplicationId = withTask.Id, TaskName = "Done", DueDateUtc = now.AddDays(-5), CompletedAtUtc = now });
            // Deadline two days after now, inside the 7-day window. "Late" is well outside the
            // window and "Shut" is closed, so neither appears.
            db.JobPostings.Add(new JobPosting { Id = Guid.NewGuid(), Company = "Soon", Title = "Arkitekt", DeadlineDate = new DateOnly(2026, 6, 12) });
            db.JobPostings.Add(new JobPosting { Id = Guid.NewGuid(), Company = "Late", Title = "X", DeadlineDate = new DateOnly(2026, 7, 12) });
            db.JobPostings.Add(new JobPosting { Id = Guid.NewGuid(), Company = "Shut", Title = "Y", DeadlineDate = new DateOnly(2026, 6, 11), IsClosed = true });
            await db.SaveChangesAsync();
        }

        var snapshot = await new DashboardService(factory).GetSnapshotAsync(now, followUpDays: 7, upcomingDeadlineDays: 7, updatedDays: 5, take: 10);

        // Active is 3 because Closed is rejected. Only Fresh was updated within the 5-day window,
        // which fits Recent being 1.
        Assert.Equal((3, 2, 1), (snapshot.Active, snapshot.FollowUp, snapshot.Recent));
        // Rows come in due order: Stale is due two days ago, Busy's task yesterday and the Soon
        // posting in two days.
        Assert.Equal(["Stale", "Busy", "Soon"], snapshot.Rows.Select(r => r.Company));
        Assert.Equal(("Send portefølje", 2), (snapshot.Rows[1].Action, snapshot.Rows[1].DaysSinceLastActivity));
        // DaysSinceLastActivity is 10, taken from Stale's UpdatedAtUtc of now minus 10 days.
        Assert.Equal((stale.Id, now.AddDays(-2), Resource1.ActionFolgOppIngenRespons, 10), (snapshot.Rows[0].ApplicationId, snapshot.Rows[0].DueUtc, snapshot.Rows[0].Action, snapshot.Rows[0].DaysSinceLastActivity));
        // A posting row has no application, so its id is Guid.Empty. The day field holds 2, the
        // number of days until the posting's deadline.
        Assert.Equal((Guid.Empty, "Stillingsannonse", "Søknadsfrist nærmer seg", 2), (snapshot.Rows[2].ApplicationId, snapshot.Rows[2].Stage, snapshot.Rows[2].Action, snapshot.Rows[2].DaysSinceLastActivity));
        // take caps the row list: the same data yields three rows at take 10 and one at take 1.
        Assert.Single((await new DashboardService(factory).GetSnapshotAsync(now, 7, 7, 5, take: 1)).Rows);
    }
}
