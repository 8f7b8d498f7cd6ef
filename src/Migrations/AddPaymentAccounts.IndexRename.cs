/*
 * One EF Core migration bound to AppDbContext and ordered by its Migration attribute identifier,
 * whose Up and Down steps are exact inverses of a single index rename.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using IxreNor.Infrastructure;

namespace IxreNor.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260526045946_AddPaymentAccounts")]
    public partial class AddPaymentAccounts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only the index name changes, not its columns or uniqueness.
            migrationBuilder.RenameIndex(
                name: "UX_Admins_ScopedEmail",
                table: "AdminAccounts",
                newName: "UX_AdminAccounts_ScopedEmail");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Mirrors Up with the names swapped, so applying and then reverting leaves the index
            // as it was.
            migrationBuilder.RenameIndex(
                name: "UX_AdminAccounts_ScopedEmail",
                table: "AdminAccounts",
                newName: "UX_Admins_ScopedEmail");
        }
    }
}
