/*
 * Adds payment accounts: the PaymentAccounts table, the account link and name columns on
 * Contracts, ExpenseVouchers and ReceiptVouchers with their indexes and foreign keys, and widens the
 * expense voucher payment method from 32 to 128 characters.
 *
 * Down undoes the payment accounts schema change in the dbo schema, with each step ordered so nothing
 * it removes is still depended on. The foreign keys from Contracts, ExpenseVouchers and
 * ReceiptVouchers are dropped first so that the PaymentAccounts table can go. Then the indexes are
 * dropped, followed by the account link and name columns on all three tables. Last, the expense
 * voucher payment method column is narrowed from 128 back to 32 characters.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace IxreNor.Migrations;

[DbContext(typeof(IxreNor.Infrastructure.AppDbContext))]
[Migration("20260526045946_AddPaymentAccounts")]
public partial class AddPaymentAccounts : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<int>(
            name: "PaymentAccountId",
            schema: "dbo",
            table: "ReceiptVouchers",
            type: "int",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "PaymentAccountName",
            schema: "dbo",
            table: "ReceiptVouchers",
            type: "nvarchar(128)",
            maxLength: 128,
            nullable: true);

        migrationBuilder.AlterColumn<string>(
            name: "PaymentMethod",
            schema: "dbo",
            table: "ExpenseVouchers",
            type: "nvarchar(128)",
            maxLength: 128,
            nullable: false,
            oldClrType: typeof(string),
            oldType: "nvarchar(32)",
            oldMaxLength: 32);

        migrationBuilder.AddColumn<int>(
            name: "PaymentAccountId",
            schema: "dbo",
            table: "ExpenseVouchers",
            type: "int",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "PaymentAccountName",
            schema: "dbo",
            table: "ExpenseVouchers",
            type: "nvarchar(128)",
            maxLength: 128,
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "AdvancePaymentAccountId",
            schema: "dbo",
            table: "Contracts",
            type: "int",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "AdvancePaymentAccountName",
            schema: "dbo",
            table: "Contracts",
            type: "nvarchar(128)",
            maxLength: 128,
            nullable: true);

        migrationBuilder.CreateTable(
            name: "PaymentAccounts",
            schema: "dbo",
            columns: table => new
            {
                Id = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Name = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                Type = table.Column<int>(type: "int", nullable: false),
                BankName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                AccountNumber = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                Iban = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                OpeningBalance = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                OpeningBalanceDate = table.Column<DateTime>(type: "date", nullable: false),
                IsActive = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                IsDefault = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                SortOrder = table.Column<int>(type: "int", nullable: false, defaultValue: 0),
                Notes = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                CreatedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                UpdatedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PaymentAccounts", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_ReceiptVouchers_PaymentAccountId",
            schema: "dbo",
            table: "ReceiptVouchers",
            column: "PaymentAccountId");

        migrationBuilder.CreateIndex(
            name: "IX_ExpenseVouchers_PaymentAccountId",
            schema: "dbo",
            table: "ExpenseVouchers",
            column: "PaymentAccountId");

        migrationBuilder.CreateIndex(
            name: "IX_Contracts_AdvancePaymentAccountId",
            schema: "dbo",
            table: "Contracts",
            column: "AdvancePaymentAccountId");

        migrationBuilder.CreateIndex(
            name: "IX_PaymentAccounts_IsActive",
            schema: "dbo",
            table: "PaymentAccounts",
            column: "IsActive");

        migrationBuilder.CreateIndex(
            name: "IX_PaymentAccounts_IsDefault",
            schema: "dbo",
            table: "PaymentAccounts",
            column: "IsDefault");

        migrationBuilder.CreateIndex(
            name: "IX_PaymentAccounts_Name",
            schema: "dbo",
            table: "PaymentAccounts",
            column: "Name",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_PaymentAccounts_SortOrder",
            schema: "dbo",
            table: "PaymentAccounts",
            column: "SortOrder");

        migrationBuilder.CreateIndex(
            name: "IX_PaymentAccounts_Type",
            schema: "dbo",
            table: "PaymentAccounts",
            column: "Type");

        migrationBuilder.AddForeignKey(
            name: "FK_Contracts_PaymentAccounts_AdvancePaymentAccountId",
            schema: "dbo",
            table: "Contracts",
            column: "AdvancePaymentAccountId",
            principalSchema: "dbo",
            principalTable: "PaymentAccounts",
            principalColumn: "Id",
            onDelete: ReferentialAction.Restrict);

        migrationBuilder.AddForeignKey(
            name: "FK_ExpenseVouchers_PaymentAccounts_PaymentAccountId",
            schema: "dbo",
            table: "ExpenseVouchers",
            column: "PaymentAccountId",
            principalSchema: "dbo",
            principalTable: "PaymentAccounts",
            principalColumn: "Id",
            onDelete: ReferentialAction.Restrict);

        migrationBuilder.AddForeignKey(
            name: "FK_ReceiptVouchers_PaymentAccounts_PaymentAccountId",
            schema: "dbo",
            table: "ReceiptVouchers",
            column: "PaymentAccountId",
            principalSchema: "dbo",
            principalTable: "PaymentAccounts",
            principalColumn: "Id",
            onDelete: ReferentialAction.Restrict);
    }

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
