using Lordadex.Domain.ValueObjects;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Lordadex.Data;
using Lordadex.Literals;

#nullable disable

namespace Lordadex.Data.Migrations
{
    [DbContext(typeof(LordadexContext))]
    [Migration("20260101161143_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// Reverses the initial schema by dropping every table it created. Dependent tables go
        /// first and the tables they point at go last, so no drop hits a table that rows elsewhere
        /// still reference.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "app_metadata");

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

            // These three are dropped last because the tables above hold references into them.
            // Dropping any of them earlier would break those references.
            migrationBuilder.DropTable(
                name: "documents");

            migrationBuilder.DropTable(
                name: "applications");

            migrationBuilder.DropTable(
                name: "job_postings");
        }
    }
}
