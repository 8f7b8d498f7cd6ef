/*
 * Undoes the payment accounts schema change in the dbo schema, with each step ordered so nothing
 * it removes is still depended on. The foreign keys from Contracts, ExpenseVouchers and
 * ReceiptVouchers are dropped first so that the PaymentAccounts table can go. Then the indexes are
 * dropped, followed by the account link and name columns on all three tables. Last, the expense
 * voucher payment method column is narrowed from 128 back to 32 characters.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace IxreNor.Migrations;

[DbContext(typeof(IxreNor.Infrastructure.AppDbContext))]
[Migration("20260526045946_AddPaymentAccounts")]
public partial class AddPaymentAccounts : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // These constraints must go before PaymentAccounts is dropped, because SQL Server refuses
        // to drop a table that a foreign key still references.
        migrationBuilder.DropForeignKey(
            name: "FK_Contracts_PaymentAccounts_AdvancePaymentAccountId",
            schema: "dbo",
            table: "Contracts");

        migrationBuilder.DropForeignKey(
            name: "FK_ExpenseVouchers_PaymentAccounts_PaymentAccountId",
            schema: "dbo",
            table: "ExpenseVouchers");

        migrationBuilder.DropForeignKey(
            name: "FK_ReceiptVouchers_PaymentAccounts_PaymentAccountId",
            schema: "dbo",
            table: "ReceiptVouchers");

        migrationBuilder.DropTable(
            name: "PaymentAccounts",
            schema: "dbo");

        // The indexes are removed ahead of their columns, because SQL Server will not drop a
        // column that an index still uses.
        migrationBuilder.DropIndex(
            name: "IX_ReceiptVouchers_PaymentAccountId",
            schema: "dbo",
            table: "ReceiptVouchers");

        migrationBuilder.DropIndex(
            name: "IX_ExpenseVouchers_PaymentAccountId",
            schema: "dbo",
            table: "ExpenseVouchers");

        migrationBuilder.DropIndex(
            name: "IX_Contracts_AdvancePaymentAccountId",
            schema: "dbo",
            table: "Contracts");

        migrationBuilder.DropColumn(
            name: "PaymentAccountId",
            schema: "dbo",
            table: "ReceiptVouchers");

        migrationBuilder.DropColumn(
            name: "PaymentAccountName",
            schema: "dbo",
            table: "ReceiptVouchers");

        migrationBuilder.DropColumn(
            name: "PaymentAccountId",
            schema: "dbo",
            table: "ExpenseVouchers");

        migrationBuilder.DropColumn(
            name: "PaymentAccountName",
            schema: "dbo",
            table: "ExpenseVouchers");

        migrationBuilder.DropColumn(
            name: "AdvancePaymentAccountId",
            schema: "dbo",
            table: "Contracts");

        migrationBuilder.DropColumn(
            name: "AdvancePaymentAccountName",
            schema: "dbo",
            table: "Contracts");

        // Existing values longer than 32 characters make this alteration fail on SQL Server rather
        // than being cut short.
        migrationBuilder.AlterColumn<string>(
            name: "PaymentMethod",
            schema: "dbo",
            table: "ExpenseVouchers",
            type: "nvarchar(32)",
            maxLength: 32,
            nullable: false,
            oldClrType: typeof(string),
            oldType: "nvarchar(128)",
            oldMaxLength: 128);
    }
}
