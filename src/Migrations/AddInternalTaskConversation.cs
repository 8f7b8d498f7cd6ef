/*
 * Creates the task conversation tables (messages, their attachments, notifications) in dbo. Down
 * undoes the migration by dropping its three dbo tables in one fixed order, with messages removed
 * last.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using IxreNor.Infrastructure;

#nullable disable

namespace IxreNor.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260315000000_AddInternalTaskConversation")]
    public partial class AddInternalTaskConversation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "InternalTaskMessages",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    InternalTaskId = table.Column<int>(type: "int", nullable: false),
                    SenderUserId = table.Column<int>(type: "int", nullable: false),
                    Body = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Scope = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false, defaultValue: "CreatorOnly"),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InternalTaskMessages", x => x.Id);
                    table.ForeignKey(
                        name: "FK_InternalTaskMessages_InternalTasks_InternalTaskId",
                        column: x => x.InternalTaskId,
                        principalSchema: "dbo",
                        principalTable: "InternalTasks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_InternalTaskMessages_Users_SenderUserId",
                        column: x => x.SenderUserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "InternalTaskNotifications",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    InternalTaskId = table.Column<int>(type: "int", nullable: false),
                    UserId = table.Column<int>(type: "int", nullable: false),
                    Kind = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    Message = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    ReadAt = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InternalTaskNotifications", x => x.Id);
                    table.ForeignKey(
                        name: "FK_InternalTaskNotifications_InternalTasks_InternalTaskId",
                        column: x => x.InternalTaskId,
                        principalSchema: "dbo",
                        principalTable: "InternalTasks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_InternalTaskNotifications_Users_UserId",
                        column: x => x.UserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "InternalTaskMessageAttachments",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    InternalTaskMessageId = table.Column<int>(type: "int", nullable: false),
                    FileName = table.Column<string>(type: "nvarchar(260)", maxLength: 260, nullable: false),
                    ContentType = table.Column<string>(type: "nvarchar(120)", maxLength: 120, nullable: false),
                    FileBytes = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    FileSize = table.Column<long>(type: "bigint", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InternalTaskMessageAttachments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_InternalTaskMessageAttachments_InternalTaskMessages_InternalTaskMessageId",
                        column: x => x.InternalTaskMessageId,
                        principalSchema: "dbo",
                        principalTable: "InternalTaskMessages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_InternalTaskMessageAttachments_InternalTaskMessageId",
                schema: "dbo",
                table: "InternalTaskMessageAttachments",
                column: "InternalTaskMessageId");

            migrationBuilder.CreateIndex(
                name: "IX_InternalTaskMessages_InternalTaskId_CreatedAt",
                schema: "dbo",
                table: "InternalTaskMessages",
                columns: new[] { "InternalTaskId", "CreatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_InternalTaskMessages_SenderUserId",
                schema: "dbo",
                table: "InternalTaskMessages",
                column: "SenderUserId");

            migrationBuilder.CreateIndex(
                name: "IX_InternalTaskNotifications_InternalTaskId_UserId",
                schema: "dbo",
                table: "InternalTaskNotifications",
                columns: new[] { "InternalTaskId", "UserId" });

            migrationBuilder.CreateIndex(
                name: "IX_InternalTaskNotifications_UserId_ReadAt",
                schema: "dbo",
                table: "InternalTaskNotifications",
                columns: new[] { "UserId", "ReadAt" });
        }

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
