/*
 * Adds a per-session litigation level and back-fills it from each case's status history. Up must
 * add the column before the SQL runs, because the SQL writes to that column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using IxreNor.Infrastructure;

#nullable disable

namespace IxreNor.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20260324123000_AddLitigationLevelSnapshotToLegalCaseSessions")]
public class AddLitigationLevelSnapshotToLegalCaseSessions : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is NOT NULL with a default of 1, so every existing session starts at 1 and
        // only the back-fill below raises it.
        migrationBuilder.AddColumn<int>(
            name: "LitigationLevelSnapshot",
            schema: "dbo",
            table: "LegalCaseSessions",
            type: "int",
            nullable: false,
            defaultValue: 1);

        // LegalCaseId leads this composite index, so it serves lookups by case alone as well as by
        // case and level.
        migrationBuilder.CreateIndex(
            name: "IX_LegalCaseSessions_LegalCaseId_LitigationLevelSnapshot",
            schema: "dbo",
            table: "LegalCaseSessions",
            columns: new[] { "LegalCaseId", "LitigationLevelSnapshot" });

        // The status 30 pass runs first, and the status 29 pass only touches rows still at 1, so a
        // 3 is never lowered. CAST drops the time, so a session on the change day counts. Example:
        // first 29 on day 10, first 30 on day 40; a day-25 session gets 2 and a day-40 one gets 3.
        // Sessions with no date, and cases with no matching history, stay at 1.
        migrationBuilder.Sql(@"
UPDATE s
SET s.LitigationLevelSnapshot = 3
FROM dbo.LegalCaseSessions s
INNER JOIN
(
    SELECT LegalCaseId, MIN(CAST(ChangedAt AS date)) AS FirstCassationDate
    FROM dbo.LegalCaseStatusHistory
    WHERE Status = 30
    GROUP BY LegalCaseId
) h ON h.LegalCaseId = s.LegalCaseId
WHERE s.SessionDate IS NOT NULL
  AND s.SessionDate >= h.FirstCassationDate;

UPDATE s
SET s.LitigationLevelSnapshot = 2
FROM dbo.LegalCaseSessions s
INNER JOIN
(
    SELECT LegalCaseId, MIN(CAST(ChangedAt AS date)) AS FirstAppealDate
    FROM dbo.LegalCaseStatusHistory
    WHERE Status = 29
    GROUP BY LegalCaseId
) h ON h.LegalCaseId = s.LegalCaseId
WHERE s.SessionDate IS NOT NULL
  AND s.SessionDate >= h.FirstAppealDate
  AND s.LitigationLevelSnapshot = 1;
");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index is dropped first because SQL Server refuses to drop a column that an index
        // still references.
        migrationBuilder.DropIndex(
            name: "IX_LegalCaseSessions_LegalCaseId_LitigationLevelSnapshot",
            schema: "dbo",
            table: "LegalCaseSessions");

        migrationBuilder.DropColumn(
            name: "LitigationLevelSnapshot",
            schema: "dbo",
            table: "LegalCaseSessions");
    }
}
