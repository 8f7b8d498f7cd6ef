/*
 * Reverses this migration by dropping the task and task-recipient tables from the dbo schema,
 * recipient table first and task table second.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxreNor.Migrations;

    /// <inheritdoc />
    public partial class AddInternalTasks : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Recipients go first so that no recipient table is left after the task table is
            // dropped.
            migrationBuilder.DropTable(
                name: "InternalTaskRecipients",
                schema: "dbo");

            // Dropping this table removes all stored tasks for good.
            migrationBuilder.DropTable(
                name: "InternalTasks",
                schema: "dbo");
        }
    }
