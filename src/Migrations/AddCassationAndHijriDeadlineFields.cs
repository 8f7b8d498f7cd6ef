/*
 * Adds a nullable cassation deadline and two nullable Hijri display strings to legal cases, and
 * Down drops all three again. No back-fill runs, so every existing case gets NULL in each new
 * column.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using IxreNor.Infrastructure;

#nullable disable

namespace IxreNor.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260324220000_AddCassationAndHijriDeadlineFields")]
    public class AddCassationAndHijriDeadlineFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This is plain text capped at 64 characters. The schema does not tie it to any date
            // column, so nothing here keeps it in step with a deadline.
            migrationBuilder.AddColumn<string>(
                name: "AppealDeadlineHijriDisplay",
                schema: "dbo",
                table: "LegalCases",
                type: "nvarchar(64)",
                maxLength: 64,
                nullable: true);

            // The column is datetime2 and allows NULL, so a case without this deadline needs no
            // placeholder value.
            migrationBuilder.AddColumn<DateTime>(
                name: "CassationDeadline",
                schema: "dbo",
                table: "LegalCases",
                type: "datetime2",
                nullable: true);

            // Like the appeal text, this is capped at 64 characters, and longer values are
            // rejected by the column.
            migrationBuilder.AddColumn<string>(
                name: "CassationDeadlineHijriDisplay",
                schema: "dbo",
                table: "LegalCases",
                type: "nvarchar(64)",
                maxLength: 64,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any deadlines and display texts stored in them, and
            // running Up again recreates them empty.
            migrationBuilder.DropColumn(
                name: "AppealDeadlineHijriDisplay",
                schema: "dbo",
                table: "LegalCases");

            migrationBuilder.DropColumn(
                name: "CassationDeadline",
                schema: "dbo",
                table: "LegalCases");

            migrationBuilder.DropColumn(
                name: "CassationDeadlineHijriDisplay",
                schema: "dbo",
                table: "LegalCases");
        }
    }
}
