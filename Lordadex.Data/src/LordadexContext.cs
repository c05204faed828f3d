/*
 * Maps the entity classes to database tables with EF Core. Each DbSet property is
 * expression-bodied, so Set<T>() is called on every read and returns the context's set for that
 * entity. OnModelCreating gives every entity an explicit table name. It also configures the
 * relations whose keys, inverse collections or delete behaviour must be spelled out, and leaves
 * the rest to EF conventions.
 */
using Lordadex.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace Lordadex.Data;

/// <summary>
/// The application's database: one table per entity in Data/Entities.
/// </summary>
public sealed class LordadexContext(DbContextOptions<LordadexContext> options) : DbContext(options)
{
    public DbSet<AppMetadata> AppMetadata => Set<AppMetadata>();
    public DbSet<Application> Applications => Set<Application>();
    public DbSet<ApplicationDocument> ApplicationDocuments => Set<ApplicationDocument>();
    public DbSet<ApplicationStageHistory> ApplicationStageHistory => Set<ApplicationStageHistory>();
    public DbSet<CaseTask> CaseTasks => Set<CaseTask>();
    public DbSet<Company> Companies => Set<Company>();
    public DbSet<CompetenceItem> CompetenceItems => Set<CompetenceItem>();
    public DbSet<Contact> Contacts => Set<Contact>();
    public DbSet<CrmActivity> CrmActivities => Set<CrmActivity>();
    public DbSet<Document> Documents => Set<Document>();
    public DbSet<InterviewLog> InterviewLogs => Set<InterviewLog>();
    public DbSet<JobPosting> JobPostings => Set<JobPosting>();
    public DbSet<JobPostingSnapshot> JobPostingSnapshots => Set<JobPostingSnapshot>();
    public DbSet<NetworkingContact> NetworkingContacts => Set<NetworkingContact>();
    public DbSet<NetworkingMeeting> NetworkingMeetings => Set<NetworkingMeeting>();
    public DbSet<Note> Notes => Set<Note>();
    public DbSet<NoteLink> NoteLinks => Set<NoteLink>();
    public DbSet<SalaryNegotiation> SalaryNegotiations => Set<SalaryNegotiation>();

    /// <summary>
    /// Table names are mixed: snake_case for most, PascalCase for CompetenceItems, InterviewLogs,
    /// SalaryNegotiations, JobPostingSnapshots and NetworkContacts. Each must match the name the
    /// migrations create, and NetworkingContact maps to NetworkContacts, not to its set's name.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<AppMetadata>(e =>
        {
            e.ToTable("app_metadata");
            // Key is the primary key, so each key value can appear only once.
            e.HasKey(x => x.Key);
        });

        modelBuilder.Entity<JobPosting>(e =>
        {
            e.ToTable("job_postings");
            e.HasOne(x => x.CompanyRef).WithMany(x => x.JobPostings).HasForeignKey(x => x.CompanyId);
        });

        modelBuilder.Entity<Application>().ToTable("applications");
        modelBuilder.Entity<ApplicationStageHistory>().ToTable("application_stage_history");
        modelBuilder.Entity<CaseTask>().ToTable("case_tasks");
        modelBuilder.Entity<CompetenceItem>().ToTable("CompetenceItems");
        modelBuilder.Entity<InterviewLog>().ToTable("InterviewLogs");
        modelBuilder.Entity<SalaryNegotiation>().ToTable("SalaryNegotiations");
        modelBuilder.Entity<Document>().ToTable("documents");

        // A document that an application still links to cannot be deleted.
        modelBuilder.Entity<ApplicationDocument>(e =>
        {
            e.ToTable("application_documents");
            e.HasOne(x => x.Document).WithMany(x => x.ApplicationLinks)
                .HasForeignKey(x => x.DocumentId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<JobPostingSnapshot>(e =>
        {
            e.ToTable("JobPostingSnapshots");
            // WithMany() names no collection, so the file has no list of snapshots and the
            // relation is navigated only from the snapshot side.
            e.HasOne(x => x.File).WithMany().HasForeignKey(x => x.FileId);
        });

        modelBuilder.Entity<NetworkingContact>(e =>
        {
            e.ToTable("NetworkContacts");
            // Two references into the same table need explicit pairs, or EF cannot tell which
            // inverse collection goes with ReferredTo and which with ReferredBy. SetNull clears
            // the reference when the other contact is deleted, so the contacts that pointed at it
            // survive.
            e.HasOne(x => x.ReferredToContact).WithMany(x => x.ReferralsToMe)
                .HasForeignKey(x => x.ReferredTo)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasOne(x => x.ReferredByContact).WithMany(x => x.ReferralsByMe)
                .HasForeignKey(x => x.ReferredBy)
                .OnDelete(DeleteBehavior.SetNull);
            e.HasOne(x => x.CompanyRef).WithMany(x => x.NetworkingContacts).HasForeignKey(x => x.CompanyId);
        });

        modelBuilder.Entity<NetworkingMeeting>().ToTable("networking_meetings");
        modelBuilder.Entity<Company>().ToTable("companies");
        modelBuilder.Entity<Contact>().ToTable("contacts");
        modelBuilder.Entity<CrmActivity>().ToTable("crm_activities");
        modelBuilder.Entity<Note>().ToTable("notes");

        modelBuilder.Entity<NoteLink>(e =>
        {
            e.ToTable("note_links");
            // The migration also gives note_links keys to notes, companies, contacts, postings and
            // applications, but only the activity link has its navigation pair named here.
            e.HasOne(x => x.Activity).WithMany(x => x.NoteLinks).HasForeignKey(x => x.ActivityId);
        });
    }
}
