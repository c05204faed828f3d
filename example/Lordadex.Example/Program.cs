// The library's example: a database with one posting and application, the trial licence, a record
// through each service, then the dashboard and the timeline.
using Lordadex.Data;
using Lordadex.Data.Entities;
using Lordadex.Domain.CaseTask;
using Lordadex.Domain.Dashboard;
using Lordadex.Domain.Interviewlog;
using Lordadex.Domain.Licensing;
using Lordadex.Domain.NetworkContact;
using Lordadex.Domain.SalaryNegotiation;
using Lordadex.Domain.Timeline;
using Lordadex.Licensing;
using Lordadex.Logging;

// The first argument picks the database file; without one a file with a random name in the temp
// folder is used, so each run starts empty.
var dbPath = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), $"lordadex-example-{Guid.NewGuid():N}.db");
var folder = Path.GetDirectoryName(Path.GetFullPath(dbPath))!;
// Only warnings and worse reach the log, which sits beside the database.
AppLogger.Initialize(logFilePath: Path.Combine(folder, "lordadex-example.log"), minimumLevel: Microsoft.Extensions.Logging.LogLevel.Warning);
// Migrations run before any context is opened on the file, so the inserts below find their tables.
LordadexDb.EnsureMigrated(dbPath);
// The licence is looked up in the same folder as the database.
var license = LicenseManager.LoadOrCreate(folder);
// An expired licence ends the run with exit code 1 before anything is written.
if (LicenseManager.IsExpired(license))
{
    Console.Error.WriteLine($"The licence expired on {license.ValidUntil:yyyy-MM-dd}; nothing was added.");
    return 1;
}
Console.WriteLine($"Database: {dbPath}");
Console.WriteLine($"Licence: {license.LicenseType}, valid until {license.ValidUntil:yyyy-MM-dd}");

var factory = new LordadexDbFactory(dbPath);
var limits = new LicenseLimitService(license);
var now = DateTime.UtcNow;
// A deadline three days ahead falls inside the seven-day deadline window the dashboard is asked
// for below.
var posting = new JobPosting { Id = Guid.NewGuid(), Company = "Acme AS", Title = "Utvikler", DeadlineDate = DateOnly.FromDateTime(now.AddDays(3)), CreatedAtUtc = now, UpdatedAtUtc = now };
// Created 20 days back and updated 10 days back, which is inside the 14-day update window used
// below.
var application = new Application { Id = Guid.NewGuid(), JobPostingId = posting.Id, StatusCurrent = "Sendt", CreatedAtUtc = now.AddDays(-20), UpdatedAtUtc = now.AddDays(-10) };
// The posting, application and stage history row share one context and one save, so they are
// written together.
await using (var db = factory.Create())
{
    db.JobPostings.Add(posting);
    db.Applications.Add(application);
    // Dated with the application's last update, this row gives the timeline an entry ten days
    // back.
    db.ApplicationStageHistory.Add(new ApplicationStageHistory { Id = Guid.NewGuid(), ApplicationId = application.Id, FromStatus = "Utkast", ToStatus = "Sendt", ChangedAtUtc = now.AddDays(-10) });
    await db.SaveChangesAsync();
}

// The case task, salary negotiation and networking contact services get the licence limits, which
// a module over its limit can throw on; the interview log service gets none.
await new CaseTaskService(factory, limits).CreateCaseTaskAsync(new CaseTask { Id = Guid.NewGuid(), ApplicationId = application.Id, TaskName = "Ring rekrutterer", Status = "Planlagt", DueDateUtc = now.AddDays(1) }, CancellationToken.None);
await new InterviewLogService(factory).AddAsync(new InterviewLog { Id = Guid.NewGuid(), ApplicationId = application.Id, DateUtc = now.AddDays(-2), Company = posting.Company, RoleTitle = posting.Title, InterviewType = "HR", CreatedAtUtc = now, UpdatedAtUtc = now });
await new SalaryNegotiationService(factory, limits).AddAsync(new SalaryNegotiation { Id = Guid.NewGuid(), ApplicationId = application.Id, Company = posting.Company, RoleTitle = posting.Title, OfferSalaryNok = "720000", TargetSalaryNok = "750000", CreatedAtUtc = now, UpdatedAtUtc = now });
await new NetworkingContactService(factory, limits).AddAsync(new NetworkingContact { Id = Guid.NewGuid(), ContactName = "Kari Nordmann", Company = posting.Company, Role = "Rekrutterer", CreatedAtUtc = now, UpdatedAtUtc = now });

// Seven days for follow-ups and deadlines, fourteen for recent updates, and at most ten rows.
var dashboard = await new DashboardService(factory).GetSnapshotAsync(now, followUpDays: 7, upcomingDeadlineDays: 7, updatedDays: 14, take: 10);
Console.WriteLine($"Dashboard: {dashboard.Active} active, {dashboard.FollowUp} to follow up, {dashboard.Recent} recently updated");
foreach (var row in dashboard.Rows)
{
    Console.WriteLine($"  {row.DueUtc:yyyy-MM-dd HH:mm}  {row.Company} - {row.RoleTitle}  [{row.Stage}]  {row.Action}");
}

Console.WriteLine("Timeline:");
foreach (var item in await new TimelineService(factory).GetAsync(application.Id))
{
    Console.WriteLine($"  {item.WhenUtc:yyyy-MM-dd HH:mm}  {item.Type,-10} {item.Title}  {item.Details}");
}

// Exit code 0 marks a run in which every record was added.
return 0;
