/*
 * Undoes the task conversation migration by dropping its three dbo tables in one fixed order, with
 * messages removed last.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using IxreNor.Infrastructure;

#nullable disable

namespace IxreNor.Migrations
{
    public partial class AddInternalTaskConversation : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "InternalTaskMessageAttachments",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "InternalTaskNotifications",
                schema: "dbo");

            // Runs last, so any table that still references messages has already been dropped by
            // the time this one goes.
            migrationBuilder.DropTable(
                name: "InternalTaskMessages",
                schema: "dbo");
        }
    }
}
