/*
 * Tests of the data layer, each database test on a fresh file: migrations run repeatedly without
 * change, every entity and its navigation links survive a save and a fresh read, a linked document
 * cannot be deleted, DbPath resolves overrides and blanks, and CaseTaskQueries.DueNow picks the
 * tasks due. The read-back checks open a second context, so values come from the file and not from
 * objects still tracked by the writing context.
 */
using Lordadex.Data;
using Lordadex.Data.Entities;
using Lordadex.Data.Queries;
using Microsoft.EntityFrameworkCore;

namespace Lordadex.Tests;

public class DataTests
{
    /// <summary>
    /// Adapts LordadexDb.Create to EF Core's IDbContextFactory so DatabaseMigrator can run against
    /// the file the test already migrated.
    /// </summary>
    private sealed class TestContextFactory(string path) : IDbContextFactory<LordadexContext>
    {
        public LordadexContext CreateDbContext() => LordadexDb.Create(path);
    }

    [Fact]
    public void EnsureMigrated_creates_every_table_and_a_second_run_changes_nothing()
    {
        var path = TestSupport.NewDbPath();
        LordadexDb.EnsureMigrated(path);
        LordadexDb.EnsureMigrated(path);
        // A third pass, through DatabaseMigrator directly, on an already migrated file must also
        // leave it unchanged.
        new DatabaseMigrator(new TestContextFactory(path)).Migrate();

        using var db = new LordadexDbFactory(path).Create();
        // Two migrations are expected, so adding a migration means raising this count.
        Assert.Equal(2, db.Database.GetAppliedMigrations().Count());
        Assert.Empty(db.Database.GetPendingMigrations());
        // HasPendingModelChanges is true when the entity model differs from the last migration's
        // snapshot, so a model change without a migration fails here.
        Assert.False(db.Database.HasPendingModelChanges());
    }

    [Fact]
    public async Task Every_entity_saves_and_reads_back_with_its_links()
    {
        var path = TestSupport.NewDbPath();
        LordadexDb.EnsureMigrated(path);
        var now = DateTime.UtcNow;
        var company = new Company { Id = Guid.NewGuid(), Name = "Acme" };
        // Links are set through navigation objects rather than ids, so the later id assertions
        // show EF filled each foreign key from them.
        var posting = new JobPosting { Id = Guid.NewGuid(), Title = "Dev", CompanyRef = company, DeadlineDate = new DateOnly(2027, 1, 2) };
        var app = new Application { Id = Guid.NewGuid(), JobPosting = posting };
        var doc = new Document { Id = Guid.NewGuid(), DisplayName = "cv.pdf", SizeBytes = 10 };
        var contact = new Contact { Id = Guid.NewGuid(), FullName = "Kari", Company = company };
        var activity = new CrmActivity { Id = Guid.NewGuid(), Subject = "Call", Contact = contact, Application = app };
        var referrer = new NetworkingContact { Id = Guid.NewGuid(), ContactName = "Ola", CompanyRef = company };
        // Per is both referred by and referred to Ola, so each of Ola's two referral lists should
        // hold exactly Per.
        var referred = new NetworkingContact { Id = Guid.NewGuid(), ContactName = "Per", ReferredByContact = referrer, ReferredToContact = referrer };
        var note = new Note { Id = Guid.NewGuid(), Content = "Hello" };

        await using (var db = LordadexDb.Create(path))
        {
            // Only these roots and the rows below are added; EF orders the inserts by their
            // foreign keys, so the order here does not matter.
            db.AddRange(company, posting, app, doc, contact, activity, referrer, referred, note);
            db.AppMetadata.Add(new AppMetadata { Key = "schema_version", Value = "2" });
            db.ApplicationDocuments.Add(new ApplicationDocument { Id = Guid.NewGuid(), Application = app, Document = doc, Role = ApplicationDocumentRole.LETTER_USED });
            db.ApplicationStageHistory.Add(new ApplicationStageHistory { Id = Guid.NewGuid(), Application = app, ToStatus = "Sendt" });
            db.CaseTasks.Add(new CaseTask { Id = Guid.NewGuid(), Application = app, JobPosting = posting, TaskName = "Ring" });
            db.CompetenceItems.Add(new CompetenceItem { Id = Guid.NewGuid(), Skill = "C#" });
            db.InterviewLogs.Add(new InterviewLog { Id = Guid.NewGuid(), Application = app, Company = "Acme" });
            db.JobPostingSnapshots.Add(new JobPostingSnapshot { Id = Guid.NewGuid(), JobPosting = posting, SnapshotType = SnapshotType.FILE, File = doc });
            db.NetworkingMeetings.Add(new NetworkingMeeting { Id = Guid.NewGuid(), Contact = referrer, HeldAtUtc = now });
            db.NoteLinks.Add(new NoteLink { Id = Guid.NewGuid(), Note = note, Company = company, Activity = activity });
            db.SalaryNegotiations.Add(new SalaryNegotiation { Id = Guid.NewGuid(), Application = app, OfferSalaryNok = "700000" });
            await db.SaveChangesAsync();
        }

        // A new context tracks nothing, so everything below is read back from the file.
        await using var read = LordadexDb.Create(path);
        Assert.Equal("2", (await read.AppMetadata.SingleAsync()).Value);
        var loadedPosting = await read.JobPostings.Include(x => x.CompanyRef).SingleAsync();
        Assert.Equal("Acme", loadedPosting.CompanyRef!.Name);
        Assert.Equal(new DateOnly(2027, 1, 2), loadedPosting.DeadlineDate);
        var loadedReferrer = await read.NetworkingContacts.Include(x => x.ReferralsByMe).Include(x => x.ReferralsToMe)
            .Include(x => x.Meetings).SingleAsync(x => x.Id == referrer.Id);
        // Assert.Single both checks there is one referral and returns it for the id comparison.
        Assert.Equal(referred.Id, Assert.Single(loadedReferrer.ReferralsByMe).Id);
        Assert.Equal(referred.Id, Assert.Single(loadedReferrer.ReferralsToMe).Id);
        Assert.Single(loadedReferrer.Meetings);
        Assert.Equal(company.Id, loadedReferrer.CompanyId);
        var link = await read.NoteLinks.Include(x => x.Note).Include(x => x.Activity).SingleAsync();
        // One tuple checks three values at once; CompanyId holding the company's id shows the key
        // was filled from the Company navigation.
        Assert.Equal(("Hello", company.Id, "Call"), (link.Note.Content, link.CompanyId!.Value, link.Activity!.Subject));
        Assert.Equal(doc.Id, (await read.JobPostingSnapshots.Include(x => x.File).SingleAsync()).File!.Id);
        Assert.Equal(ApplicationDocumentRole.LETTER_USED, (await read.ApplicationDocuments.SingleAsync()).Role);
        var loadedApp = await read.Applications.Include(x => x.StageHistory).Include(x => x.CaseTasks)
            .Include(x => x.InterviewLogs).Include(x => x.SalaryNegotiations).SingleAsync();
        // Each of the application's four child lists should hold the one row added for it above.
        Assert.Equal((1, 1, 1, 1), (loadedApp.StageHistory.Count, loadedApp.CaseTasks.Count, loadedApp.InterviewLogs.Count, loadedApp.SalaryNegotiations.Count));
        Assert.Equal("C#", (await read.CompetenceItems.SingleAsync()).Skill);
        Assert.Equal(contact.Id, (await read.CrmActivities.SingleAsync()).ContactId);
        Assert.Equal(company.Id, (await read.Contacts.SingleAsync()).CompanyId);
    }

    [Fact]
    public async Task A_document_that_an_application_links_to_cannot_be_deleted()
    {
        var path = TestSupport.NewDbPath();
        LordadexDb.EnsureMigrated(path);
        var doc = new Document { Id = Guid.NewGuid() };
        await using (var db = LordadexDb.Create(path))
        {
            db.ApplicationDocuments.Add(new ApplicationDocument
            {
                Id = Guid.NewGuid(),
                Document = doc,
                Application = new Application { Id = Guid.NewGuid(), JobPosting = new JobPosting { Id = Guid.NewGuid() } }
            });
            await db.SaveChangesAsync();
        }

        // The link row is not loaded in this context, so the failure must come from the database's
        // foreign key refusing the delete rather than cascading it.
        await using var del = LordadexDb.Create(path);
        del.Documents.Remove(await del.Documents.SingleAsync());
        await Assert.ThrowsAsync<DbUpdateException>(() => del.SaveChangesAsync());
    }

    [Fact]
    public void DbPath_creates_the_folder_of_an_override_and_falls_back_for_a_blank_one()
    {
        // The sub folder does not exist yet, so the directory check below shows Resolve created
        // it.
        var path = Path.Combine(TestSupport.NewFolder(), "sub", "x.db");
        // Spaces around the override are trimmed before it is used.
        Assert.Equal(path, DbPath.Resolve("  " + path + " "));
        Assert.True(Directory.Exists(Path.GetDirectoryName(path)));
        // A blank override falls back to the default path.
        Assert.Equal(DbPath.GetDefault(), DbPath.Resolve(" "));
        // Path.Combine keeps the check right on each platform's separator.
        Assert.EndsWith(Path.Combine("Lordadex", "Database", "production.db"), DbPath.GetDefault());
    }

    [Fact]
    public void DueNow_prefers_snooze_then_reminder_then_due_date_and_skips_completed_tasks()
    {
        var now = new DateTime(2026, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        CaseTask Task(string name, DateTime? snooze = null, DateTime? reminder = null, DateTime? due = null, DateTime? done = null) =>
            new() { TaskName = name, SnoozedUntilUtc = snooze, ReminderAtUtc = reminder, DueDateUtc = due, CompletedAtUtc = done };
        // Traced against now: a future snooze hides a passed reminder and a passed snooze shows
        // despite a future reminder, so snooze wins; a future reminder hides a passed due date, so
        // reminder beats due; a reminder equal to now counts as due; completed and dateless tasks
        // never appear.
        var tasks = new[]
        {
            Task("snoozed past reminder", snooze: now.AddHours(1), reminder: now.AddHours(-1)),
            Task("snooze over", snooze: now.AddHours(-1), reminder: now.AddHours(1)),
            Task("reminder before due", reminder: now.AddHours(1), due: now.AddHours(-1)),
            Task("reminder passed", reminder: now),
            Task("due passed", due: now.AddDays(-1)),
            Task("completed", due: now.AddDays(-1), done: now),
            Task("no dates"),
        };

        var due = CaseTaskQueries.DueNow(tasks.AsQueryable(), now).Select(x => x.TaskName);

        // Assert.Equal compares in order, so DueNow must give these three in this order.
        Assert.Equal(["snooze over", "reminder passed", "due passed"], due);
    }
}
