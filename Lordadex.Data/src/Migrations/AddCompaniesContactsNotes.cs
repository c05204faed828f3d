/*
 * Adds six tables and ties job postings and networking contacts to companies. Up creates the
 * tables in dependency order: companies, networking_meetings and notes first, then contacts (needs
 * companies), then crm_activities (needs companies, contacts, job_postings, applications), then
 * note_links, which needs all of these plus notes. It then indexes every new foreign key column,
 * and only after companies exists does it add the two keys on the older tables. Down undoes this
 * in reverse. Guid and DateTime columns are stored as TEXT, and bool and int columns as INTEGER.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lordadex.Data.Migrations
{
    /// <summary>
    /// Adds the companies, contacts, CRM activities, networking meetings and notes, and links postings
    /// and networking contacts to their company.
    /// </summary>
    public partial class AddCompaniesContactsNotes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // companies comes first because contacts, crm_activities, note_links and the two keys
            // added at the end all reference it.
            migrationBuilder.CreateTable(
                name: "companies",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationNumber = table.Column<string>(type: "TEXT", nullable: true),
                    WebsiteUrl = table.Column<string>(type: "TEXT", nullable: true),
                    Industry = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The Guid key lives in a TEXT column, as every Guid column in this migration
                    // does.
                    table.PrimaryKey("PK_companies", x => x.Id);
                });

            // Meetings hang off the older NetworkContacts table, not the contacts table created
            // below.
            migrationBuilder.CreateTable(
                name: "networking_meetings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ContactId = table.Column<Guid>(type: "TEXT", nullable: false),
                    HeldAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Channel = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_networking_meetings", x => x.Id);
                    // Cascade means deleting a networking contact deletes its meetings. SQLite
                    // enforces this only while foreign keys are on, which SqlitePragmaInterceptor
                    // sets on each opened connection.
                    table.ForeignKey(
                        name: "FK_networking_meetings_NetworkContacts_ContactId",
                        column: x => x.ContactId,
                        principalTable: "NetworkContacts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A note holds only its text and privacy flag; what it is about lives in note_links,
            // so one note can attach to several records.
            migrationBuilder.CreateTable(
                name: "notes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: true),
                    Content = table.Column<string>(type: "TEXT", nullable: false),
                    IsPrivate = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_notes", x => x.Id);
                });

            // CompanyId is nullable, so a contact can exist without a company.
            migrationBuilder.CreateTable(
                name: "contacts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    FullName = table.Column<string>(type: "TEXT", nullable: false),
                    RoleTitle = table.Column<string>(type: "TEXT", nullable: true),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Phone = table.Column<string>(type: "TEXT", nullable: true),
                    LinkedInUrl = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_contacts", x => x.Id);
                    // With no onDelete given, the action defaults to NoAction, so deleting a
                    // company that a contact still references fails while foreign keys are
                    // enforced.
                    table.ForeignKey(
                        name: "FK_contacts_companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "companies",
                        principalColumn: "Id");
                });

            // All four reference columns are nullable, so an activity can point at any mix of
            // company, contact, posting and application, or at none of them.
            migrationBuilder.CreateTable(
                name: "crm_activities",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ActivityType = table.Column<int>(type: "INTEGER", nullable: false),
                    Direction = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Subject = table.Column<string>(type: "TEXT", nullable: false),
                    Details = table.Column<string>(type: "TEXT", nullable: true),
                    OccurredAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FollowUpAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ContactId = table.Column<Guid>(type: "TEXT", nullable: true),
                    JobPostingId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ApplicationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_crm_activities", x => x.Id);
                    // None of the four keys here sets onDelete, so each referenced application,
                    // company, contact or posting cannot be deleted while an activity still names
                    // it.
                    table.ForeignKey(
                        name: "FK_crm_activities_applications_ApplicationId",
                        column: x => x.ApplicationId,
                        principalTable: "applications",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_crm_activities_companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "companies",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_crm_activities_contacts_ContactId",
                        column: x => x.ContactId,
                        principalTable: "contacts",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_crm_activities_job_postings_JobPostingId",
                        column: x => x.JobPostingId,
                        principalTable: "job_postings",
                        principalColumn: "Id");
                });

            // Each link row names one required note and any number of the five optional targets,
            // so a single row may tie a note to several records at once.
            migrationBuilder.CreateTable(
                name: "note_links",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    NoteId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ContactId = table.Column<Guid>(type: "TEXT", nullable: true),
                    JobPostingId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ApplicationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ActivityId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_note_links", x => x.Id);
                    table.ForeignKey(
                        name: "FK_note_links_applications_ApplicationId",
                        column: x => x.ApplicationId,
                        principalTable: "applications",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_note_links_companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "companies",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_note_links_contacts_ContactId",
                        column: x => x.ContactId,
                        principalTable: "contacts",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_note_links_crm_activities_ActivityId",
                        column: x => x.ActivityId,
                        principalTable: "crm_activities",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_note_links_job_postings_JobPostingId",
                        column: x => x.JobPostingId,
                        principalTable: "job_postings",
                        principalColumn: "Id");
                    // Only the note key cascades: deleting a note removes its links, while
                    // deleting a linked company, contact, posting, application or activity fails
                    // as long as links to it remain.
                    table.ForeignKey(
                        name: "FK_note_links_notes_NoteId",
                        column: x => x.NoteId,
                        principalTable: "notes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This index and the next sit on tables that existed before this migration, so Down
            // must drop them by name. Indexes on the new tables go away with their tables.
            migrationBuilder.CreateIndex(
                name: "IX_NetworkContacts_CompanyId",
                table: "NetworkContacts",
                column: "CompanyId");

            migrationBuilder.CreateIndex(
                name: "IX_job_postings_CompanyId",
                table: "job_postings",
                column: "CompanyId");

            // Each foreign key column gets its own index, so lookups by parent id, and the checks
            // made when a parent is deleted, need not scan the child table.
            migrationBuilder.CreateIndex(
                name: "IX_contacts_CompanyId",
                table: "contacts",
                column: "CompanyId");

            migrationBuilder.CreateIndex(
                name: "IX_crm_activities_ApplicationId",
                table: "crm_activities",
                column: "ApplicationId");

            migrationBuilder.CreateIndex(
                name: "IX_crm_activities_CompanyId",
                table: "crm_activities",
                column: "CompanyId");

            migrationBuilder.CreateIndex(
                name: "IX_crm_activities_ContactId",
                table: "crm_activities",
                column: "ContactId");

            migrationBuilder.CreateIndex(
                name: "IX_crm_activities_JobPostingId",
                table: "crm_activities",
                column: "JobPostingId");

            migrationBuilder.CreateIndex(
                name: "IX_networking_meetings_ContactId",
                table: "networking_meetings",
                column: "ContactId");

            migrationBuilder.CreateIndex(
                name: "IX_note_links_ActivityId",
                table: "note_links",
                column: "ActivityId");

            migrationBuilder.CreateIndex(
                name: "IX_note_links_ApplicationId",
                table: "note_links",
                column: "ApplicationId");

            migrationBuilder.CreateIndex(
                name: "IX_note_links_CompanyId",
                table: "note_links",
                column: "CompanyId");

            migrationBuilder.CreateIndex(
                name: "IX_note_links_ContactId",
                table: "note_links",
                column: "ContactId");

            migrationBuilder.CreateIndex(
                name: "IX_note_links_JobPostingId",
                table: "note_links",
                column: "JobPostingId");

            // The NoteId index is not unique, so many links can share one note.
            migrationBuilder.CreateIndex(
                name: "IX_note_links_NoteId",
                table: "note_links",
                column: "NoteId");

            // The CompanyId columns on job_postings and NetworkContacts are not added here; only
            // the constraints are, and only after companies exists.
            migrationBuilder.AddForeignKey(
                name: "FK_job_postings_companies_CompanyId",
                table: "job_postings",
                column: "CompanyId",
                principalTable: "companies",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_NetworkContacts_companies_CompanyId",
                table: "NetworkContacts",
                column: "CompanyId",
                principalTable: "companies",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The two keys into companies are dropped first, because companies is dropped below
            // while job_postings and NetworkContacts stay.
            migrationBuilder.DropForeignKey(
                name: "FK_job_postings_companies_CompanyId",
                table: "job_postings");

            migrationBuilder.DropForeignKey(
                name: "FK_NetworkContacts_companies_CompanyId",
                table: "NetworkContacts");

            // Tables are dropped child-first, so no drop leaves a surviving new table pointing at
            // a dropped one: note_links before crm_activities, notes and contacts, and
            // crm_activities before contacts.
            migrationBuilder.DropTable(
                name: "networking_meetings");

            migrationBuilder.DropTable(
                name: "note_links");

            migrationBuilder.DropTable(
                name: "crm_activities");

            migrationBuilder.DropTable(
                name: "notes");

            migrationBuilder.DropTable(
                name: "contacts");

            // companies is dropped last of the new tables, once nothing created here still
            // references it.
            migrationBuilder.DropTable(
                name: "companies");

            // These two indexes outlive the table drops because their tables remain, so they are
            // removed explicitly.
            migrationBuilder.DropIndex(
                name: "IX_NetworkContacts_CompanyId",
                table: "NetworkContacts");

            migrationBuilder.DropIndex(
                name: "IX_job_postings_CompanyId",
                table: "job_postings");
        }
    }
}
