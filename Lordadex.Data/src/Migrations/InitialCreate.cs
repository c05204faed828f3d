/*
 * Creates the full starting schema for the LordadexContext model with Entity Framework Core
 * migrations: Up builds twelve tables with their foreign keys and then one index per foreign-key
 * column, and Down drops the same twelve tables. Up creates tables in dependency order: first the
 * tables that reference no other table, then applications, which points at job_postings, then the
 * tables that point at an application or a document. Guid ids and DateTime or DateOnly values are
 * stored as TEXT columns, while int, long and bool fields are stored as INTEGER. Down reverses
 * that order so no table is dropped while another still references it.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Lordadex.Data;

#nullable disable

namespace Lordadex.Data.Migrations
{
    [DbContext(typeof(LordadexContext))]
    [Migration("20260101161143_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A key/value table whose primary key is the string Key, so each key can hold only one
            // Value. Both columns are required, so a row cannot store a null value.
            migrationBuilder.CreateTable(
                name: "app_metadata",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the only constraint here, and no other table references
                    // app_metadata, so this table can be created and dropped at any point in the
                    // sequence.
                    table.PrimaryKey("PK_app_metadata", x => x.Key);
                });

            // A standalone table with no foreign keys in either direction. Level is an int stored
            // as INTEGER, and Keywords and Evidence are plain required TEXT, so any list or
            // structure inside them is left to the application to encode.
            migrationBuilder.CreateTable(
                name: "CompetenceItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Category = table.Column<string>(type: "TEXT", nullable: false),
                    Skill = table.Column<string>(type: "TEXT", nullable: false),
                    Level = table.Column<int>(type: "INTEGER", nullable: false),
                    Keywords = table.Column<string>(type: "TEXT", nullable: false),
                    Evidence = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CompetenceItems", x => x.Id);
                });

            // Created before JobPostingSnapshots and application_documents because both of them
            // declare foreign keys into this table's Id. Apart from the key, the fields that are
            // required here are DocType, SizeBytes and the two timestamps; the name, MIME type,
            // hash and storage path may all be null.
            migrationBuilder.CreateTable(
                name: "documents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DocType = table.Column<int>(type: "INTEGER", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    OriginalFileName = table.Column<string>(type: "TEXT", nullable: true),
                    MimeType = table.Column<string>(type: "TEXT", nullable: true),
                    SizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    Sha256 = table.Column<string>(type: "TEXT", nullable: true),
                    StorageRelPath = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_documents", x => x.Id);
                });

            // Created before applications, JobPostingSnapshots and case_tasks, which all point at
            // this table. CompanyId is a plain nullable column with no foreign key, so the
            // database does not check it. DeadlineDate is a DateOnly stored as TEXT, and IsClosed
            // is a bool stored as INTEGER.
            migrationBuilder.CreateTable(
                name: "job_postings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Title = table.Column<string>(type: "TEXT", nullable: true),
                    Company = table.Column<string>(type: "TEXT", nullable: true),
                    Url = table.Column<string>(type: "TEXT", nullable: true),
                    Location = table.Column<string>(type: "TEXT", nullable: true),
                    DeadlineDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    EmploymentType = table.Column<string>(type: "TEXT", nullable: true),
                    WorkModel = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SourceProvider = table.Column<string>(type: "TEXT", nullable: true),
                    ExternalJobId = table.Column<string>(type: "TEXT", nullable: true),
                    IsClosed = table.Column<bool>(type: "INTEGER", nullable: false),
                    ClosedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_job_postings", x => x.Id);
                });

            // Contacts can refer to one another through ReferredTo and ReferredBy, both nullable
            // Guids that point back into this same table. CompanyId is stored without any foreign
            // key.
            migrationBuilder.CreateTable(
                name: "NetworkContacts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ContactName = table.Column<string>(type: "TEXT", nullable: false),
                    Company = table.Column<string>(type: "TEXT", nullable: false),
                    Role = table.Column<string>(type: "TEXT", nullable: false),
                    Channel = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    ReferredTo = table.Column<Guid>(type: "TEXT", nullable: true),
                    ReferredBy = table.Column<Guid>(type: "TEXT", nullable: true),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LastContactUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    NextContactUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NetworkContacts", x => x.Id);
                    // SetNull means that deleting a contact does not delete the contacts it
                    // referred; their ReferredBy value is cleared to null instead. The column must
                    // be nullable for this to work, and it is.
                    table.ForeignKey(
                        name: "FK_NetworkContacts_NetworkContacts_ReferredBy",
                        column: x => x.ReferredBy,
                        principalTable: "NetworkContacts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // ReferredTo follows the same SetNull rule, so removing a contact leaves any
                    // contact that pointed at it in place, with ReferredTo set to null.
                    table.ForeignKey(
                        name: "FK_NetworkContacts_NetworkContacts_ReferredTo",
                        column: x => x.ReferredTo,
                        principalTable: "NetworkContacts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Each application must belong to exactly one job posting, because JobPostingId is
            // required. StatusCurrent is a required string, and Outcome is a nullable int.
            migrationBuilder.CreateTable(
                name: "applications",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    JobPostingId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StatusCurrent = table.Column<string>(type: "TEXT", nullable: false),
                    Channel = table.Column<string>(type: "TEXT", nullable: true),
                    SentDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    DeadlineDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    Outcome = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_applications", x => x.Id);
                    // Cascade means that deleting a job posting also deletes its applications.
                    // That delete then cascades on into every table below that hangs off
                    // applications with Cascade.
                    table.ForeignKey(
                        name: "FK_applications_job_postings_JobPostingId",
                        column: x => x.JobPostingId,
                        principalTable: "job_postings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds captured versions of a posting, either as text in ContentText or as a link to
            // a stored document through FileId. Both are nullable, and no constraint here requires
            // one of them to be set.
            migrationBuilder.CreateTable(
                name: "JobPostingSnapshots",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    JobPostingId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SnapshotType = table.Column<int>(type: "INTEGER", nullable: false),
                    ContentText = table.Column<string>(type: "TEXT", nullable: true),
                    FileId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_JobPostingSnapshots", x => x.Id);
                    // No onDelete is given, so the EF Core default of NoAction applies. Deleting a
                    // document that a snapshot still references is refused rather than cascaded or
                    // nulled, and FileId has to be cleared first.
                    table.ForeignKey(
                        name: "FK_JobPostingSnapshots_documents_FileId",
                        column: x => x.FileId,
                        principalTable: "documents",
                        principalColumn: "Id");
                    // Snapshots belong to their posting, so deleting the posting deletes its
                    // snapshots as well.
                    table.ForeignKey(
                        name: "FK_JobPostingSnapshots_job_postings_JobPostingId",
                        column: x => x.JobPostingId,
                        principalTable: "job_postings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A link table joining applications and documents, where each row carries an int Role
            // and the time it was added. It has its own Id key and no unique constraint on the
            // pair, so the same document can be linked to the same application more than once.
            migrationBuilder.CreateTable(
                name: "application_documents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ApplicationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Role = table.Column<int>(type: "INTEGER", nullable: false),
                    AddedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_application_documents", x => x.Id);
                    // Deleting an application removes its link rows, but the documents they
                    // pointed at are not deleted.
                    table.ForeignKey(
                        name: "FK_application_documents_applications_ApplicationId",
                        column: x => x.ApplicationId,
                        principalTable: "applications",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict blocks deleting a document while any application still links to it.
                    // To delete such a document, first remove its link rows, or delete the
                    // applications that own them, which cascades the link rows away.
                    table.ForeignKey(
                        name: "FK_application_documents_documents_DocumentId",
                        column: x => x.DocumentId,
                        principalTable: "documents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // An append-style log of status changes for an application. FromStatus is nullable so
            // a row can record the very first status, while ToStatus is always required.
            migrationBuilder.CreateTable(
                name: "application_stage_history",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ApplicationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    FromStatus = table.Column<string>(type: "TEXT", nullable: true),
                    ToStatus = table.Column<string>(type: "TEXT", nullable: false),
                    ChangedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Comment = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_application_stage_history", x => x.Id);
                    // The history is deleted together with its application.
                    table.ForeignKey(
                        name: "FK_application_stage_history_applications_ApplicationId",
                        column: x => x.ApplicationId,
                        principalTable: "applications",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each task must belong to an application, and may also point at a job posting
            // directly. Company and RoleTitle are stored here as their own nullable text columns,
            // separate from the posting row.
            migrationBuilder.CreateTable(
                name: "case_tasks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ApplicationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    JobPostingId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TaskName = table.Column<string>(type: "TEXT", nullable: false),
                    DueDateUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReminderAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SnoozedUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CompletedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    Link = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    Company = table.Column<string>(type: "TEXT", nullable: true),
                    RoleTitle = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_case_tasks", x => x.Id);
                    // Deleting an application deletes its tasks.
                    table.ForeignKey(
                        name: "FK_case_tasks_applications_ApplicationId",
                        column: x => x.ApplicationId,
                        principalTable: "applications",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The direct link to a posting has no onDelete, so NoAction applies. Deleting
                    // a posting succeeds only if every task that names it through JobPostingId is
                    // removed first. Tasks whose application belongs to that posting are removed
                    // by the cascade through applications; any other task pointing at the posting
                    // has to be cleared or deleted beforehand.
                    table.ForeignKey(
                        name: "FK_case_tasks_job_postings_JobPostingId",
                        column: x => x.JobPostingId,
                        principalTable: "job_postings",
                        principalColumn: "Id");
                });

            // Interview records for an application, with Company and RoleTitle stored in this
            // table. Participants, Notes and NextStep are required, while RoundNumber, Outcome and
            // both dates may be null.
            migrationBuilder.CreateTable(
                name: "InterviewLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ApplicationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DateUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Company = table.Column<string>(type: "TEXT", nullable: false),
                    RoleTitle = table.Column<string>(type: "TEXT", nullable: false),
                    InterviewType = table.Column<string>(type: "TEXT", nullable: false),
                    RoundNumber = table.Column<int>(type: "INTEGER", nullable: true),
                    Outcome = table.Column<string>(type: "TEXT", nullable: true),
                    Participants = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    Recommendation = table.Column<string>(type: "TEXT", nullable: true),
                    NextStep = table.Column<string>(type: "TEXT", nullable: false),
                    NextStepDueAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InterviewLogs", x => x.Id);
                    // Interview logs are deleted with their application.
                    table.ForeignKey(
                        name: "FK_InterviewLogs_applications_ApplicationId",
                        column: x => x.ApplicationId,
                        principalTable: "applications",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Negotiation records for an application. The offer and target amounts are stored as
            // nullable strings, not numbers, so any ordering or arithmetic on them has to be done
            // after reading them. JobPostingId here is a plain nullable column with no foreign key
            // and no index.
            migrationBuilder.CreateTable(
                name: "SalaryNegotiations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ApplicationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    JobPostingId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Company = table.Column<string>(type: "TEXT", nullable: false),
                    RoleTitle = table.Column<string>(type: "TEXT", nullable: false),
                    Currency = table.Column<string>(type: "TEXT", nullable: false),
                    OfferSalaryNok = table.Column<string>(type: "TEXT", nullable: true),
                    TargetSalaryNok = table.Column<string>(type: "TEXT", nullable: true),
                    Benefits = table.Column<string>(type: "TEXT", nullable: false),
                    OfferDateUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    AcceptedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RejectedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SalaryNegotiations", x => x.Id);
                    // Deleting an application deletes its negotiation records.
                    table.ForeignKey(
                        name: "FK_SalaryNegotiations_applications_ApplicationId",
                        column: x => x.ApplicationId,
                        principalTable: "applications",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // These indexes come after all the tables exist. Each one covers a single foreign-key
            // column, so lookups of child rows by parent, and the delete checks the database runs
            // on those columns, do not need a full table scan.
            migrationBuilder.CreateIndex(
                name: "IX_application_documents_ApplicationId",
                table: "application_documents",
                column: "ApplicationId");

            migrationBuilder.CreateIndex(
                name: "IX_application_documents_DocumentId",
                table: "application_documents",
                column: "DocumentId");

            migrationBuilder.CreateIndex(
                name: "IX_application_stage_history_ApplicationId",
                table: "application_stage_history",
                column: "ApplicationId");

            // Used both to list a posting's applications and by the cascade when a posting is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_applications_JobPostingId",
                table: "applications",
                column: "JobPostingId");

            migrationBuilder.CreateIndex(
                name: "IX_case_tasks_ApplicationId",
                table: "case_tasks",
                column: "ApplicationId");

            migrationBuilder.CreateIndex(
                name: "IX_case_tasks_JobPostingId",
                table: "case_tasks",
                column: "JobPostingId");

            migrationBuilder.CreateIndex(
                name: "IX_InterviewLogs_ApplicationId",
                table: "InterviewLogs",
                column: "ApplicationId");

            // Indexes the nullable FileId, so the NoAction check when a document is deleted can
            // find any snapshots that still reference it.
            migrationBuilder.CreateIndex(
                name: "IX_JobPostingSnapshots_FileId",
                table: "JobPostingSnapshots",
                column: "FileId");

            migrationBuilder.CreateIndex(
                name: "IX_JobPostingSnapshots_JobPostingId",
                table: "JobPostingSnapshots",
                column: "JobPostingId");

            // The two NetworkContacts indexes support the SetNull updates that run when a
            // referenced contact is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_NetworkContacts_ReferredBy",
                table: "NetworkContacts",
                column: "ReferredBy");

            migrationBuilder.CreateIndex(
                name: "IX_NetworkContacts_ReferredTo",
                table: "NetworkContacts",
                column: "ReferredTo");

            migrationBuilder.CreateIndex(
                name: "IX_SalaryNegotiations_ApplicationId",
                table: "SalaryNegotiations",
                column: "ApplicationId");
        }

        /// <summary>
        /// Reverses Up by dropping every table. Dropping a table also drops its indexes and foreign
        /// keys, so those are not removed one by one. The order puts every referencing table ahead
        /// of the table it references.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // app_metadata and CompetenceItems have no relations, so their position in this
            // sequence does not matter.
            migrationBuilder.DropTable(
                name: "app_metadata");

            // application_documents must be gone before documents and applications are dropped,
            // because it references both of them.
            migrationBuilder.DropTable(
                name: "application_documents");

            migrationBuilder.DropTable(
                name: "application_stage_history");

            migrationBuilder.DropTable(
                name: "case_tasks");

            migrationBuilder.DropTable(
                name: "CompetenceItems");

            migrationBuilder.DropTable(
                name: "InterviewLogs");

            migrationBuilder.DropTable(
                name: "JobPostingSnapshots");

            migrationBuilder.DropTable(
                name: "NetworkContacts");

            migrationBuilder.DropTable(
                name: "SalaryNegotiations");

            // documents is dropped only after JobPostingSnapshots and application_documents, the
            // two tables that reference it.
            migrationBuilder.DropTable(
                name: "documents");

            // applications is dropped after every table that references it, and before
            // job_postings, which it references itself.
            migrationBuilder.DropTable(
                name: "applications");

            // job_postings goes last because applications, JobPostingSnapshots and case_tasks all
            // reference it, and each of those has already been dropped above.
            migrationBuilder.DropTable(
                name: "job_postings");
        }
    }
}
