/*
 * Creates the task and task-recipient tables in the dbo schema with their indexes and foreign keys.
 * Down reverses this migration by dropping them, recipient table first and task table second.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using IxreNor.Infrastructure;

#nullable disable

namespace IxreNor.Migrations;

    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260310000000_AddInternalTasks")]
    public partial class AddInternalTasks : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "InternalTasks",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Title = table.Column<string>(type: "nvarchar(220)", maxLength: 220, nullable: false),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Priority = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false, defaultValue: "Normal"),
                    Status = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false, defaultValue: "Open"),
                    DueAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsArchived = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CompletedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: false),
                    CompletedByUserId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InternalTasks", x => x.Id);
                    table.ForeignKey(
                        name: "FK_InternalTasks_Users_CompletedByUserId",
                        column: x => x.CompletedByUserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_InternalTasks_Users_CreatedByUserId",
                        column: x => x.CreatedByUserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "InternalTaskRecipients",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    InternalTaskId = table.Column<int>(type: "int", nullable: false),
                    RecipientUserId = table.Column<int>(type: "int", nullable: false),
                    Status = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false, defaultValue: "Open"),
                    AssignedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    ReadAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CompletedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    NotificationEmailSentAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    NotificationEmailError = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InternalTaskRecipients", x => x.Id);
                    table.ForeignKey(
                        name: "FK_InternalTaskRecipients_InternalTasks_InternalTaskId",
                        column: x => x.InternalTaskId,
                        principalSchema: "dbo",
                        principalTable: "InternalTasks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_InternalTaskRecipients_Users_RecipientUserId",
                        column: x => x.RecipientUserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "IX_InternalTaskRecipients_InternalTaskId_RecipientUserId",
                schema: "dbo",
                table: "InternalTaskRecipients",
                columns: new[] { "InternalTaskId", "RecipientUserId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_InternalTaskRecipients_RecipientUserId_ReadAt",
                schema: "dbo",
                table: "InternalTaskRecipients",
                columns: new[] { "RecipientUserId", "ReadAt" });

            migrationBuilder.CreateIndex(
                name: "IX_InternalTaskRecipients_RecipientUserId_Status",
                schema: "dbo",
                table: "InternalTaskRecipients",
                columns: new[] { "RecipientUserId", "Status" });

            migrationBuilder.CreateIndex(
                name: "IX_InternalTasks_CompletedByUserId",
                schema: "dbo",
                table: "InternalTasks",
                column: "CompletedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_InternalTasks_CreatedByUserId_CreatedAt",
                schema: "dbo",
                table: "InternalTasks",
                columns: new[] { "CreatedByUserId", "CreatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_InternalTasks_Status_IsArchived",
                schema: "dbo",
                table: "InternalTasks",
                columns: new[] { "Status", "IsArchived" });
        }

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
