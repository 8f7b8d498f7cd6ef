/*
 * Exports every user table of the SQL Server database behind the app's EF Core context into a zip
 * archive. The archive holds one JSON entry per table plus a manifest describing the tables,
 * columns and sequences, and the same archive can be imported back. Creation reads the catalog
 * views, streams each table's rows through a Utf8JsonWriter into its own entry, and writes the
 * manifest last. Restoring first writes a safety zip through the creation path and checks the
 * manifest against the live catalog. It then disables constraints, deletes, reinserts row by row,
 * restarts sequences and re-enables constraints inside one SqlTransaction. Both paths record the
 * last file used in a small JSON status file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using IxreNor.Infrastructure.Runtime;

namespace IxreNor.Infrastructure.Maintenance
{
    /// <summary>
    /// نسخ احتياطي واستيراد للبيانات دون ملفات BAK ولا BCP ولا BULK INSERT ولا OPENROWSET.
    ///
    /// طريقة العمل:
    /// - إنشاء نسخة: تقرأ جداول قاعدة البيانات بالتسلسل وتكتبها داخل ZIP مع manifest.json.
    /// - استيراد نسخة: تحمل ZIP وتمسح بيانات الجداول الحالية ثم تعيد إدخال البيانات بالتسلسل داخل Transaction.
    /// - المعرفات IDENTITY يتم بناؤها بشكل ديناميكي من الجداول الموجودة حاليًا، لذلك لا يعتمد ذلك على قائمة أو عدد جداول ثابت.
    /// </summary>
    internal sealed class DatabaseBackupService
    {
        /// <summary>
        /// Combined with the app folder under LocalApplicationData by GetMetadataPath; the file
        /// holds only the last BackupStatus and is overwritten on every successful create or
        /// restore.
        /// </summary>
        private const string MetadataFileName = "backup-status.json";
        private const string ManifestEntryName = "manifest.json";
        /// <summary>
        /// Every new manifest gets this value through the BackupManifest default, and restore
        /// rejects any archive whose manifest carries a different value, so a change to the entry
        /// layout goes together with raising this number.
        /// </summary>
        private const int FormatVersion = 1;

        /// <summary>
        /// Shared by manifest and status serialization. With no naming policy, properties are
        /// written under their C# names, and case-insensitive matching lets reads accept any casing
        /// of those names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Returns the status recorded by the last successful create or restore. When the file is
        /// absent, unreadable, malformed or deserializes to null, it returns BackupStatus.Empty
        /// instead, because every exception is caught here and callers never see one from this
        /// method.
        /// </summary>
        public BackupStatus LoadLastStatus()
        {
            try
            {
                string metadataPath = GetMetadataPath();
                if (!File.Exists(metadataPath))
                {
                    return BackupStatus.Empty;
                }

                string json = File.ReadAllText(metadataPath, Encoding.UTF8);
                // Read with default options, which match names case-sensitively, while SaveStatus
                // writes with JsonOptions; both sides use the same C# property names, so the round
                // trip still matches.
                var status = JsonSerializer.Deserialize<BackupStatus>(json);
                return status ?? BackupStatus.Empty;
            }
            catch
            {
                return BackupStatus.Empty;
            }
        }

        /// <summary>
        /// Writes the whole database to backupPath, forcing the .zip extension, and returns the new
        /// status plus a multi-line summary message. Before the database is touched it throws when
        /// the demo flag is set, the path is blank, or the folder doesn't exist. The archive is
        /// built in a .tmp file beside the target and moved over the target only once complete, so
        /// an existing file at backupPath is only ever replaced by a finished archive.
        /// </summary>
        public async Task<BackupResult> CreateBackupAsync(
            string backupPath,
            CancellationToken cancellationToken = default)
        {
            // RestoreBackupAsync starts by calling this method for its safety copy, so a restore
            // also throws here in the demo edition.
            if (AppRuntimeOptions.IsDemoEdition)
            {
                throw new InvalidOperationException("خاصية النسخ الاحتياطي للبيانات غير متاحة في النسخة التجريبية.");
            }

            if (string.IsNullOrWhiteSpace(backupPath))
                throw new ArgumentException("مسار الحفظ غير محدد.", nameof(backupPath));

            // The folder check runs on the path as given, before the extension change below, which
            // alters only the file name and keeps the folder.
            string directory = Path.GetDirectoryName(backupPath);
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                throw new DirectoryNotFoundException("مجلد الحفظ غير موجود.");

            // Any other or missing extension is replaced, e.g. "C:\Data\copy.bak" and
            // "C:\Data\copy" both become "C:\Data\copy.zip".
            if (!string.Equals(Path.GetExtension(backupPath), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                backupPath = Path.ChangeExtension(backupPath, ".zip");
            }

            // E.g. "C:\Data\copy.zip.tmp". A leftover from an earlier failed run is removed first,
            // because the FileStream below uses FileMode.CreateNew, which throws when the file
            // already exists.
            string tempPath = backupPath + ".tmp";
            if (File.Exists(tempPath))
                File.Delete(tempPath);

            // The context only supplies its connection string. All reads go through a separate
            // SqlConnection opened from that string, so no EF model or change tracking is
            // involved.
            await using var db = AppDbContextFactory.CreateDbContext();
            string connectionString = db.Database.GetDbConnection().ConnectionString;
            var csb = new SqlConnectionStringBuilder(connectionString);

            // InitialCatalog becomes the DatabaseName recorded in the manifest and in the status,
            // so a connection string that doesn't name a database is rejected here.
            if (string.IsNullOrWhiteSpace(csb.InitialCatalog))
                throw new InvalidOperationException("تعذر تحديد اسم قاعدة البيانات من سلسلة الاتصال.");

            await using var connection = new SqlConnection(csb.ConnectionString);
            await connection.OpenAsync(cancellationToken);

            // Both catalog reads run outside any transaction and before the file is created. The
            // lists they return decide which tables, columns and sequences the archive will hold.
            var tables = await LoadTableManifestsAsync(connection, transaction: null, cancellationToken);
            var sequences = await LoadSequenceManifestsAsync(connection, transaction: null, cancellationToken);

            // FormatVersion isn't set here; it comes from the BackupManifest property initializer.
            var manifest = new BackupManifest
            {
                CreatedAtUtc = DateTime.UtcNow,
                DatabaseName = csb.InitialCatalog,
                ServerName = csb.DataSource,
                Tables = tables,
                Sequences = sequences
            };

            try
            {
                await using (var fileStream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Create, leaveOpen: false, Encoding.UTF8))
                {
                    // Tables are written in manifest order, i.e. schema then name. EntryName and
                    // RowCount are filled on the same objects the manifest holds, so the manifest
                    // serialized after the loop records where each table's rows live and how many
                    // were written.
                    foreach (var table in manifest.Tables)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        table.EntryName = BuildTableEntryName(table);
                        table.RowCount = await WriteTableEntryAsync(connection, archive, table, cancellationToken);
                    }

                    // The manifest must be the last entry because it carries the EntryName and
                    // RowCount values set in the loop above.
                    var manifestEntry = archive.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);
                    await using var manifestStream = manifestEntry.Open();
                    await JsonSerializer.SerializeAsync(manifestStream, manifest, JsonOptions, cancellationToken);
                }

                // Runs only after the using block has disposed the archive and its stream, which
                // is when the zip's central directory is written; moving the file any earlier
                // would leave an incomplete zip at the target.
                File.Move(tempPath, backupPath, overwrite: true);
            }
            catch
            {
                // Any failure or cancellation while writing removes the partial temp file and
                // rethrows, so no .tmp or half-written target is left behind, and an existing file
                // at backupPath keeps its old content.
                TryDeleteFile(tempPath);
                throw;
            }

            // The size is only informational. If the file can't be inspected, the status is saved
            // with a null size rather than failing a backup that has already succeeded.
            long? sizeBytes = null;
            try
            {
                sizeBytes = new FileInfo(backupPath).Length;
            }
            catch
            {
                sizeBytes = null;
            }

            // CreatedAtLocal uses local time, while the manifest inside the archive records UTC.
            var status = new BackupStatus
            {
                CreatedAtLocal = DateTime.Now,
                DatabaseName = csb.InitialCatalog,
                FilePath = backupPath,
                SizeBytes = sizeBytes
            };

            // SaveStatus swallows its own errors, so the archive is still reported as created even
            // if the status file can't be written.
            SaveStatus(status);

            var message = new StringBuilder();
            message.AppendLine("تم إنشاء نسخة بيانات ZIP بنجاح.");
            message.AppendLine($"قاعدة البيانات: {csb.InitialCatalog}");
            message.AppendLine($"عدد الجداول: {manifest.Tables.Count}");
            message.AppendLine($"المسار: {backupPath}");

            return new BackupResult(status, message.ToString().Trim());
        }

        /// <summary>
        /// Replaces all data in the current database with the archive's content, in a fixed order.
        /// First come the user check, the path checks, a full safety backup of the current data,
        /// and the format and schema checks. Only then does a single transaction delete and reload
        /// everything. Any exception inside that transaction rolls it back and is rethrown, and the
        /// safety zip stays on disk in every case.
        /// </summary>
        public async Task<BackupResult> RestoreBackupAsync(
            string backupPath,
            string currentUsername,
            CancellationToken cancellationToken = default)
        {
            // The caller's name is compared after trimming and ignoring case, so " SysRoot "
            // passes, while a null name becomes null and fails.
            if (!string.Equals(currentUsername?.Trim(), "sysroot", StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("الاستيراد متاح لحساب sysroot فقط.");

            if (string.IsNullOrWhiteSpace(backupPath))
                throw new ArgumentException("مسار النسخة غير محدد.", nameof(backupPath));

            if (!File.Exists(backupPath))
                throw new FileNotFoundException("ملف النسخة غير موجود.", backupPath);

            // The safety copy goes beside the selected archive, or to the desktop when that folder
            // is missing. Because it is an ordinary CreateBackupAsync call, any failure there
            // stops the restore before the database is touched. It also saves a status, which this
            // method overwrites at the end.
            string safetyBackupPath = BuildSafetyBackupPath(backupPath);
            BackupResult safetyResult = await CreateBackupAsync(safetyBackupPath, cancellationToken);

            await using var db = AppDbContextFactory.CreateDbContext();
            string connectionString = db.Database.GetDbConnection().ConnectionString;
            var csb = new SqlConnectionStringBuilder(connectionString);

            await using var connection = new SqlConnection(csb.ConnectionString);
            await connection.OpenAsync(cancellationToken);

            // The archive stays open for the whole transaction because RestoreTableAsync reads
            // each table's entry from it while inserting.
            using (var archive = ZipFile.OpenRead(backupPath))
            {
                var manifest = await ReadManifestAsync(archive, cancellationToken);
                // A manifest without a FormatVersion property keeps the class default and
                // therefore passes this check.
                if (manifest.FormatVersion != FormatVersion)
                    throw new InvalidOperationException("صيغة نسخة البيانات غير مدعومة في هذا الإصدار.");

                // The live list, read before the transaction begins, is the set whose constraints
                // are toggled and whose rows are deleted. The manifest's list is the set whose
                // rows are inserted. The validation below requires every live table to appear in
                // the archive.
                var currentTables = await LoadTableManifestsAsync(connection, transaction: null, cancellationToken);
                ValidateBackupMatchesCurrentSchema(manifest, currentTables);

                // تمسح جميع الجداول الحالية ثم تدرج كل بيانات النسخة داخل Transaction واحد.
                await using SqlTransaction tx = (SqlTransaction)await connection.BeginTransactionAsync(cancellationToken);

                try
                {
                    // Constraints on every live table are switched off before any delete or
                    // insert. This lets rows go in table by table in manifest order, schema then
                    // name, without regard to references between tables.
                    await SetConstraintsAsync(connection, tx, currentTables, enabled: false, cancellationToken);

                    // مسح جميع الجداول الموجودة حاليًا بالترتيب المعكوس، ثم إدخال بيانات النسخة.
                    // لا توجد قائمة ثابتة من الجداول هنا؛ كل شيء يقرأ من النسخة والقاعدة الحالية.
                    foreach (var table in currentTables.AsEnumerable().Reverse())
                    {
                        // Every live table is emptied, in reverse schema-then-name order, before
                        // any insert starts, so each table receives only the archive's rows.
                        await ExecuteNonQueryAsync(
                            connection,
                            tx,
                            $"DELETE FROM {FullName(table)};",
                            cancellationToken);
                    }

                    // Each archived table is loaded with its archived column list. Live columns
                    // absent from that list are left out of the INSERT, so the database fills them
                    // as it does for any omitted column.
                    foreach (var table in manifest.Tables)
                    {
                        await RestoreTableAsync(connection, tx, archive, table, cancellationToken);
                    }

                    // Sequences are restarted after all rows are in. Constraints are then
                    // re-enabled WITH CHECK, which validates the reloaded rows; any violation
                    // throws, and the catch rolls everything back.
                    await RestoreSequencesAsync(connection, tx, manifest.Sequences, cancellationToken);
                    await SetConstraintsAsync(connection, tx, currentTables, enabled: true, cancellationToken);

                    await tx.CommitAsync(cancellationToken);
                }
                catch
                {
                    // Every failure, cancellation included, rolls back the transaction and is
                    // rethrown; the rollback is given the same token.
                    await tx.RollbackAsync(cancellationToken);
                    throw;
                }
            }

            // After a restore the status records the imported archive's path and the restore time,
            // replacing the status the safety backup saved.
            long? sizeBytes = null;
            try
            {
                sizeBytes = new FileInfo(backupPath).Length;
            }
            catch
            {
                sizeBytes = null;
            }

            var status = new BackupStatus
            {
                CreatedAtLocal = DateTime.Now,
                DatabaseName = csb.InitialCatalog,
                FilePath = backupPath,
                SizeBytes = sizeBytes
            };

            SaveStatus(status);

            var message = new StringBuilder();
            message.AppendLine("تم استيراد نسخة البيانات بنجاح.");
            message.AppendLine($"قاعدة البيانات: {csb.InitialCatalog}");
            message.AppendLine($"نسخة الأمان قبل الاستيراد: {safetyResult.Status.FilePath}");
            message.AppendLine($"النسخة المستوردة: {backupPath}");

            return new BackupResult(status, message.ToString().Trim());
        }

        /// <summary>
        /// Lists user tables sorted by schema then name. It skips tables SQL Server marks as
        /// shipped, plus the EF migrations history and diagram tables, so those are never archived,
        /// validated, emptied or reloaded. Every command gets the optional transaction, and both
        /// callers pass null. Columns are fetched in a second pass after the reader is disposed, so
        /// the connection has no open reader while each per-table column query runs.
        /// </summary>
        private static async Task<List<BackupTableManifest>> LoadTableManifestsAsync(
            SqlConnection connection,
            SqlTransaction? transaction,
            CancellationToken cancellationToken)
        {
            var tables = new List<BackupTableManifest>();

            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = @"
SELECT s.name AS SchemaName, t.name AS TableName, t.object_id AS ObjectId
FROM sys.tables t
INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
WHERE t.is_ms_shipped = 0
  AND t.name NOT IN ('__EFMigrationsHistory', 'sysdiagrams')
ORDER BY s.name, t.name;";

                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    // ObjectId is used only to query this table's columns. It is marked
                    // JsonIgnore, so it never reaches the manifest, and restore matches tables by
                    // schema and name instead.
                    tables.Add(new BackupTableManifest
                    {
                        Schema = reader.GetString(0),
                        Name = reader.GetString(1),
                        ObjectId = reader.GetInt32(2)
                    });
                }
            }

            foreach (var table in tables)
            {
                table.Columns = await LoadColumnManifestsAsync(connection, transaction, table.ObjectId, cancellationToken);
            }

            return tables;
        }

        /// <summary>
        /// Returns the table's non-computed columns, filtered further by system_type_id, in
        /// column_id order. That order fixes the SELECT list, the JSON property order written
        /// during backup and the parameter order used on restore. The type name comes from
        /// sys.types joined on user_type_id.
        /// </summary>
        private static async Task<List<BackupColumnManifest>> LoadColumnManifestsAsync(
            SqlConnection connection,
            SqlTransaction? transaction,
            int objectId,
            CancellationToken cancellationToken)
        {
            var columns = new List<BackupColumnManifest>();

            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"
SELECT
    c.name,
    ty.name,
    c.system_type_id,
    c.max_length,
    c.precision,
    c.scale,
    c.is_nullable,
    c.is_identity
FROM sys.columns c
INNER JOIN sys.types ty ON ty.user_type_id = c.user_type_id
WHERE c.object_id = @ObjectId
  AND c.is_computed = 0
  AND c.system_type_id <> 189
ORDER BY c.column_id;";

            // Typed as Int to match sys.columns.object_id.
            command.Parameters.Add(new SqlParameter("@ObjectId", SqlDbType.Int) { Value = objectId });

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // The getters follow the catalog column types: system_type_id, precision and scale
                // are tinyint, and max_length is smallint. max_length counts bytes and is -1 for
                // max types, which CreateParameter relies on.
                columns.Add(new BackupColumnManifest
                {
                    Name = reader.GetString(0),
                    SqlTypeName = reader.GetString(1),
                    SystemTypeId = reader.GetByte(2),
                    MaxLength = reader.GetInt16(3),
                    Precision = reader.GetByte(4),
                    Scale = reader.GetByte(5),
                    IsNullable = reader.GetBoolean(6),
                    IsIdentity = reader.GetBoolean(7)
                });
            }

            return columns;
        }

        /// <summary>
        /// Reads each sequence's current value and increment as text, so every numeric sequence
        /// type is read the same way, then parses both to long. A value that doesn't parse as a
        /// long becomes 0 through ParseLong.
        /// </summary>
        private static async Task<List<BackupSequenceManifest>> LoadSequenceManifestsAsync(
            SqlConnection connection,
            SqlTransaction? transaction,
            CancellationToken cancellationToken)
        {
            var sequences = new List<BackupSequenceManifest>();

            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"
SELECT
    s.name AS SchemaName,
    seq.name AS SequenceName,
    CONVERT(nvarchar(100), seq.current_value) AS CurrentValue,
    CONVERT(nvarchar(100), seq.increment) AS IncrementValue
FROM sys.sequences seq
INNER JOIN sys.schemas s ON s.schema_id = seq.schema_id
ORDER BY s.name, seq.name;";

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                sequences.Add(new BackupSequenceManifest
                {
                    Schema = reader.GetString(0),
                    Name = reader.GetString(1),
                    CurrentValue = ParseLong(reader.GetString(2)),
                    Increment = ParseLong(reader.GetString(3))
                });
            }

            return sequences;
        }

        /// <summary>
        /// Writes one entry shaped as {"schema":…,"name":…,"rows":[{column:value,…},…]} and returns
        /// the number of rows written. A table with no columns still gets an entry with an empty
        /// rows array, because RestoreTableAsync throws whenever a listed table's entry is missing.
        /// </summary>
        private static async Task<long> WriteTableEntryAsync(
            SqlConnection connection,
            ZipArchive archive,
            BackupTableManifest table,
            CancellationToken cancellationToken)
        {
            var entry = archive.CreateEntry(table.EntryName, CompressionLevel.Optimal);
            await using var stream = entry.Open();
            await using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false });

            writer.WriteStartObject();
            writer.WriteString("schema", table.Schema);
            writer.WriteString("name", table.Name);
            writer.WritePropertyName("rows");
            writer.WriteStartArray();

            if (table.Columns.Count == 0)
            {
                writer.WriteEndArray();
                writer.WriteEndObject();
                await writer.FlushAsync(cancellationToken);
                return 0;
            }

            string selectList = string.Join(", ", table.Columns.Select(c => Quote(c.Name)));

            await using var command = connection.CreateCommand();
            // Zero removes the command timeout, so reading a large table isn't stopped by the
            // default limit.
            command.CommandTimeout = 0;
            command.CommandText = $"SELECT {selectList} FROM {FullName(table)};";

            long rowCount = 0;

            // SequentialAccess streams each row instead of buffering it. It requires columns to be
            // read in ascending order, which the inner loop does by index, checking for null and
            // then reading each column once.
            await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess, cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                writer.WriteStartObject();

                for (int i = 0; i < table.Columns.Count; i++)
                {
                    // Property names are the stored column names. RestoreTableAsync looks them up
                    // with TryGetProperty, which matches case-sensitively, for each column in the
                    // manifest.
                    writer.WritePropertyName(table.Columns[i].Name);

                    if (await reader.IsDBNullAsync(i, cancellationToken))
                    {
                        writer.WriteNullValue();
                    }
                    else
                    {
                        WriteJsonValue(writer, reader.GetValue(i));
                    }
                }

                writer.WriteEndObject();
                rowCount++;
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
            await writer.FlushAsync(cancellationToken);
            return rowCount;
        }

        /// <summary>
        /// Inserts one table's archived rows one INSERT at a time through a single parameterized
        /// command. Its parameters are created once, and only their values change per row.
        /// IDENTITY_INSERT is switched on only when an identity column is among the archived
        /// columns and is switched off in the finally block. The identity is then reseeded.
        /// </summary>
        private static async Task RestoreTableAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            ZipArchive archive,
            BackupTableManifest table,
            CancellationToken cancellationToken)
        {
            // The entry lookup comes before the zero-column shortcut, so an archive lacking any
            // listed table's entry fails the restore, even for a table with no columns.
            var entry = archive.GetEntry(table.EntryName);
            if (entry == null)
                throw new InvalidOperationException($"ملف جدول {table.Schema}.{table.Name} غير موجود داخل النسخة.");

            if (table.Columns.Count == 0)
                return;

            bool identityColumnIncluded = table.Columns.Any(c => c.IsIdentity);

            // SQL Server lets only one table per session have IDENTITY_INSERT ON at a time, which
            // is why the finally below turns it off before the next table is processed.
            if (identityColumnIncluded)
            {
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    $"SET IDENTITY_INSERT {FullName(table)} ON;",
                    cancellationToken);
            }

            try
            {
                // The whole entry is parsed into memory as one JsonDocument, so memory use grows
                // with the size of the table.
                await using (var stream = entry.Open())
                using (var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken))
                {
                    if (!document.RootElement.TryGetProperty("rows", out var rowsElement) ||
                        rowsElement.ValueKind != JsonValueKind.Array)
                    {
                        throw new InvalidOperationException($"بيانات جدول {table.Schema}.{table.Name} غير صحيحة.");
                    }

                    string columnList = string.Join(", ", table.Columns.Select(c => Quote(c.Name)));
                    // Parameter names are positional, e.g. three columns give "@p0, @p1, @p2", so
                    // index i in the loops below always pairs column i with parameter i.
                    string parameterList = string.Join(", ", table.Columns.Select((_, i) => "@p" + i.ToString(CultureInfo.InvariantCulture)));

                    await using var insertCommand = connection.CreateCommand();
                    insertCommand.Transaction = transaction;
                    insertCommand.CommandTimeout = 0;
                    insertCommand.CommandText = $"INSERT INTO {FullName(table)} ({columnList}) VALUES ({parameterList});";

                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        insertCommand.Parameters.Add(CreateParameter("@p" + i.ToString(CultureInfo.InvariantCulture), table.Columns[i]));
                    }

                    foreach (var row in rowsElement.EnumerateArray())
                    {
                        for (int i = 0; i < table.Columns.Count; i++)
                        {
                            var column = table.Columns[i];
                            // A row without a column's property inserts NULL. ConvertJsonValue
                            // also maps JSON null to DBNull, and the ?? below only guards against
                            // a null return.
                            object? value = row.TryGetProperty(column.Name, out var valueElement)
                                ? ConvertJsonValue(valueElement, column)
                                : DBNull.Value;

                            insertCommand.Parameters[i].Value = value ?? DBNull.Value;
                        }

                        await insertCommand.ExecuteNonQueryAsync(cancellationToken);
                    }
                }
            }
            finally
            {
                if (identityColumnIncluded)
                {
                    await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        $"SET IDENTITY_INSERT {FullName(table)} OFF;",
                        cancellationToken);
                }
            }

            // Reseeding runs only when all inserts succeeded. If an insert throws, the finally
            // still turns IDENTITY_INSERT off, and the exception then skips the reseed.
            if (identityColumnIncluded)
            {
                await ReseedIdentityAsync(connection, transaction, table, cancellationToken);
            }
        }

        /// <summary>
        /// Restarts each archived sequence at its current value plus its increment, e.g. current 40
        /// and increment 5 give RESTART WITH 45, so the next value drawn follows the last one used
        /// before the backup. The OBJECT_ID check with type SO skips sequences that don't exist in
        /// the live database instead of failing.
        /// </summary>
        private static async Task RestoreSequencesAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            List<BackupSequenceManifest> sequences,
            CancellationToken cancellationToken)
        {
            foreach (var sequence in sequences)
            {
                long nextValue = sequence.CurrentValue + sequence.Increment;
                // Schema and name appear twice. They go inside an N'' literal with quotes doubled
                // by SqlString, and into a bracketed identifier built by FullName; e.g. schema
                // "dbo" with name "it's" gives N'dbo.it''s' and [dbo].[it's].
                string sql =
                    $"IF OBJECT_ID(N'{SqlString(sequence.Schema)}.{SqlString(sequence.Name)}', N'SO') IS NOT NULL " +
                    $"ALTER SEQUENCE {FullName(sequence)} RESTART WITH {nextValue.ToString(CultureInfo.InvariantCulture)};";

                await ExecuteNonQueryAsync(connection, transaction, sql, cancellationToken);
            }
        }

        /// <summary>
        /// Toggles all constraints of each given table, in list order. Disabling uses NOCHECK;
        /// enabling uses WITH CHECK, so rows inserted while constraints were off are checked when
        /// they come back on.
        /// </summary>
        private static async Task SetConstraintsAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            List<BackupTableManifest> tables,
            bool enabled,
            CancellationToken cancellationToken)
        {
            foreach (var table in tables)
            {
                string sql = enabled
                    ? $"ALTER TABLE {FullName(table)} WITH CHECK CHECK CONSTRAINT ALL;"
                    : $"ALTER TABLE {FullName(table)} NOCHECK CONSTRAINT ALL;";

                await ExecuteNonQueryAsync(connection, transaction, sql, cancellationToken);
            }
        }

        /// <summary>
        /// Every statement in the restore goes through here bound to the given transaction, which
        /// SqlClient requires for any command on a connection with an active transaction. A timeout
        /// of zero removes the time limit.
        /// </summary>
        private static async Task ExecuteNonQueryAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            string commandText,
            CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandTimeout = 0;
            command.CommandText = commandText;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// DBCC CHECKIDENT with RESEED and no explicit value resets the table's identity from the
        /// current maximum in its identity column, so new rows continue after the restored keys.
        /// The name is passed as a string literal, so single quotes are doubled rather than
        /// bracketed.
        /// </summary>
        private static async Task ReseedIdentityAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            BackupTableManifest table,
            CancellationToken cancellationToken)
        {
            string escapedTableName = (table.Schema + "." + table.Name).Replace("'", "''");
            await ExecuteNonQueryAsync(connection, transaction, $"DBCC CHECKIDENT ('{escapedTableName}', RESEED);", cancellationToken);
        }

        /// <summary>
        /// Throws when the archive has no manifest entry or the entry deserializes to null.
        /// Malformed JSON surfaces as the JsonException raised by the deserializer.
        /// </summary>
        private static async Task<BackupManifest> ReadManifestAsync(ZipArchive archive, CancellationToken cancellationToken)
        {
            var manifestEntry = archive.GetEntry(ManifestEntryName);
            if (manifestEntry == null)
                throw new InvalidOperationException("ملف النسخة غير صحيح: manifest.json غير موجود.");

            await using var stream = manifestEntry.Open();
            var manifest = await JsonSerializer.DeserializeAsync<BackupManifest>(stream, JsonOptions, cancellationToken);
            if (manifest == null)
                throw new InvalidOperationException("تعذر قراءة بيانات النسخة.");

            return manifest;
        }

        /// <summary>
        /// Enforces two rules. Every live table must exist in the archive, with all missing tables
        /// reported in one message. Every archived table must exist live with all of its archived
        /// column names, checked table by table. Live columns missing from the archive are allowed.
        /// Only names are compared, with keys of the form "schema.name" matched ignoring case.
        /// </summary>
        private static void ValidateBackupMatchesCurrentSchema(
            BackupManifest manifest,
            List<BackupTableManifest> currentTables)
        {
            // ToDictionary throws ArgumentException when two tables in one list share a key
            // ignoring case, e.g. dbo.Item and dbo.ITEM.
            var backupTables = manifest.Tables
                .ToDictionary(t => TableKey(t.Schema, t.Name), StringComparer.OrdinalIgnoreCase);

            var currentTableMap = currentTables
                .ToDictionary(t => TableKey(t.Schema, t.Name), StringComparer.OrdinalIgnoreCase);

            var missingTables = currentTables
                .Where(t => !backupTables.ContainsKey(TableKey(t.Schema, t.Name)))
                .Select(t => t.Schema + "." + t.Name)
                .ToList();

            if (missingTables.Count > 0)
            {
                throw new InvalidOperationException(
                    "نسخة البيانات لا تطابق إصدار البرنامج الحالي. الجداول الناقصة: " + string.Join(", ", missingTables));
            }

            foreach (var backupTable in manifest.Tables)
            {
                if (!currentTableMap.TryGetValue(TableKey(backupTable.Schema, backupTable.Name), out var currentTable))
                {
                    throw new InvalidOperationException($"الجدول {backupTable.Schema}.{backupTable.Name} غير موجود في قاعدة البيانات الحالية.");
                }

                HashSet<string> currentColumns = currentTable.Columns
                    .Select(c => c.Name)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                var missingColumns = backupTable.Columns
                    .Where(c => !currentColumns.Contains(c.Name))
                    .Select(c => c.Name)
                    .ToList();

                if (missingColumns.Count > 0)
                {
                    throw new InvalidOperationException(
                        $"نسخة البيانات لا تطابق الجدول {backupTable.Schema}.{backupTable.Name}. الأعمدة الناقصة: " + string.Join(", ", missingColumns));
                }
            }
        }

        /// <summary>
        /// Builds a parameter typed from the archived column metadata. For text and binary types,
        /// max_length becomes Size: -1 (max) stays -1, and Unicode types halve the byte count, e.g.
        /// nvarchar(50) has max_length 100 and gets Size 50, while varchar(50) gets 50. Math.Max
        /// keeps Size at least 1. Precision and scale are copied only for Decimal, Money and
        /// SmallMoney.
        /// </summary>
        private static SqlParameter CreateParameter(string name, BackupColumnManifest column)
        {
            var parameter = new SqlParameter(name, ToSqlDbType(column.SqlTypeName))
            {
                IsNullable = column.IsNullable
            };

            if (IsTextType(column.SqlTypeName) || IsBinaryType(column.SqlTypeName))
            {
                if (column.MaxLength < 0
                    || column.SqlTypeName.Equals("text", StringComparison.OrdinalIgnoreCase)
                    || column.SqlTypeName.Equals("ntext", StringComparison.OrdinalIgnoreCase)
                    || column.SqlTypeName.Equals("image", StringComparison.OrdinalIgnoreCase))
                {
                    parameter.Size = -1;
                }
                else
                {
                    parameter.Size = IsUnicodeTextType(column.SqlTypeName)
                        ? Math.Max(1, column.MaxLength / 2)
                        : Math.Max(1, (int)column.MaxLength);
                }
            }

            if (parameter.SqlDbType is SqlDbType.Decimal or SqlDbType.Money or SqlDbType.SmallMoney)
            {
                parameter.Precision = column.Precision;
                parameter.Scale = column.Scale;
            }

            return parameter;
        }

        /// <summary>
        /// Maps the catalog type name to SqlDbType ignoring case. numeric shares Decimal, and a
        /// null or any unlisted name falls back to NVarChar.
        /// </summary>
        private static SqlDbType ToSqlDbType(string sqlTypeName)
        {
            return (sqlTypeName ?? string.Empty).ToLowerInvariant() switch
            {
                "bigint" => SqlDbType.BigInt,
                "binary" => SqlDbType.Binary,
                "bit" => SqlDbType.Bit,
                "char" => SqlDbType.Char,
                "date" => SqlDbType.Date,
                "datetime" => SqlDbType.DateTime,
                "datetime2" => SqlDbType.DateTime2,
                "datetimeoffset" => SqlDbType.DateTimeOffset,
                "decimal" => SqlDbType.Decimal,
                "float" => SqlDbType.Float,
                "image" => SqlDbType.Image,
                "int" => SqlDbType.Int,
                "money" => SqlDbType.Money,
                "nchar" => SqlDbType.NChar,
                "ntext" => SqlDbType.NText,
                "numeric" => SqlDbType.Decimal,
                "nvarchar" => SqlDbType.NVarChar,
                "real" => SqlDbType.Real,
                "smalldatetime" => SqlDbType.SmallDateTime,
                "smallint" => SqlDbType.SmallInt,
                "smallmoney" => SqlDbType.SmallMoney,
                "text" => SqlDbType.Text,
                "time" => SqlDbType.Time,
                "tinyint" => SqlDbType.TinyInt,
                "uniqueidentifier" => SqlDbType.UniqueIdentifier,
                "varbinary" => SqlDbType.VarBinary,
                "varchar" => SqlDbType.VarChar,
                "xml" => SqlDbType.Xml,
                _ => SqlDbType.NVarChar
            };
        }

        /// <summary>
        /// Turns one JSON value into the CLR value the insert parameter expects, mirroring how
        /// WriteJsonValue wrote it. Binary comes from base64, decimals and dates from invariant
        /// strings, and numbers from either JSON numbers or numeric strings. Unlisted types such as
        /// char, varchar, nvarchar and xml pass through as strings. Any parse failure throws, which
        /// aborts the restore transaction.
        /// </summary>
        private static object? ConvertJsonValue(JsonElement element, BackupColumnManifest column)
        {
            if (element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
                return DBNull.Value;

            string sqlType = (column.SqlTypeName ?? string.Empty).ToLowerInvariant();

            if (IsBinaryType(sqlType))
            {
                // Binary, varbinary and image values were written with WriteBase64StringValue. A
                // JSON null never reaches this point because it returns DBNull above.
                return Convert.FromBase64String(element.GetString() ?? string.Empty);
            }

            // Decimal-like types are parsed from the invariant string WriteJsonValue wrote, so no
            // digits pass through double. Dates use RoundtripKind, so the Kind carried by the "O"
            // format comes back, e.g. a trailing "Z" parses as Utc. Time is parsed from the "c"
            // format, e.g. "01:02:03".
            return sqlType switch
            {
                "bigint" => GetInt64(element),
                "bit" => GetBoolean(element),
                "date" or "datetime" or "datetime2" or "smalldatetime" => DateTime.Parse(GetString(element), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                "datetimeoffset" => DateTimeOffset.Parse(GetString(element), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                "decimal" or "numeric" or "money" or "smallmoney" => decimal.Parse(GetString(element), CultureInfo.InvariantCulture),
                "float" => GetDouble(element),
                "int" => GetInt32(element),
                "real" => (float)GetDouble(element),
                "smallint" => (short)GetInt32(element),
                "time" => TimeSpan.Parse(GetString(element), CultureInfo.InvariantCulture),
                "tinyint" => (byte)GetInt32(element),
                "uniqueidentifier" => Guid.Parse(GetString(element)),
                _ => GetString(element)
            };
        }

        /// <summary>
        /// Writes one non-null column value in a form ConvertJsonValue can read back. Integers and
        /// floating values go out as JSON numbers. Decimal, dates, Guid and TimeSpan go out as
        /// invariant strings, byte arrays as base64, and anything else through Convert.ToString.
        /// </summary>
        private static void WriteJsonValue(Utf8JsonWriter writer, object value)
        {
            switch (value)
            {
                case byte[] bytes:
                    writer.WriteBase64StringValue(bytes);
                    break;
                case bool b:
                    writer.WriteBooleanValue(b);
                    break;
                case byte b:
                    writer.WriteNumberValue(b);
                    break;
                case short s:
                    writer.WriteNumberValue(s);
                    break;
                case int i:
                    writer.WriteNumberValue(i);
                    break;
                case long l:
                    writer.WriteNumberValue(l);
                    break;
                case float f:
                    writer.WriteNumberValue(f);
                    break;
                case double d:
                    writer.WriteNumberValue(d);
                    break;
                // Decimals are written as strings rather than JSON numbers so that their exact
                // digits survive.
                case decimal m:
                    writer.WriteStringValue(m.ToString(CultureInfo.InvariantCulture));
                    break;
                // The "O" round-trip format keeps all fractional digits and the Kind, e.g. a Utc
                // value ends with "Z".
                case DateTime dt:
                    writer.WriteStringValue(dt.ToString("O", CultureInfo.InvariantCulture));
                    break;
                case DateTimeOffset dto:
                    writer.WriteStringValue(dto.ToString("O", CultureInfo.InvariantCulture));
                    break;
                case Guid guid:
                    writer.WriteStringValue(guid);
                    break;
                case TimeSpan ts:
                    // "c" is the constant invariant TimeSpan format, e.g. one hour, two minutes
                    // and three seconds gives "01:02:03".
                    writer.WriteStringValue(ts.ToString("c", CultureInfo.InvariantCulture));
                    break;
                default:
                    // Strings reach this branch and are written unchanged; ConvertJsonValue later
                    // returns them as strings for their columns.
                    writer.WriteStringValue(Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
            }
        }

        /// <summary>
        /// Returns the content of a JSON string, or the raw token text for any other kind, e.g. the
        /// number 12 becomes "12" and true becomes "true".
        /// </summary>
        private static string GetString(JsonElement element)
        {
            return element.ValueKind == JsonValueKind.String
                ? element.GetString() ?? string.Empty
                : element.GetRawText();
        }

        /// <summary>
        /// This getter and the two below accept either a JSON number or a numeric string, e.g. 7 or
        /// "7", parsing strings with the invariant culture; other kinds throw from JsonElement.
        /// </summary>
        private static int GetInt32(JsonElement element)
        {
            return element.ValueKind == JsonValueKind.String
                ? int.Parse(GetString(element), CultureInfo.InvariantCulture)
                : element.GetInt32();
        }

        private static long GetInt64(JsonElement element)
        {
            return element.ValueKind == JsonValueKind.String
                ? long.Parse(GetString(element), CultureInfo.InvariantCulture)
                : element.GetInt64();
        }

        private static double GetDouble(JsonElement element)
        {
            return element.ValueKind == JsonValueKind.String
                ? double.Parse(GetString(element), CultureInfo.InvariantCulture)
                : element.GetDouble();
        }

        private static bool GetBoolean(JsonElement element)
        {
            // bool.Parse accepts "True" or "false" in any casing, matching the JSON booleans
            // WriteJsonValue writes.
            return element.ValueKind == JsonValueKind.String
                ? bool.Parse(GetString(element))
                : element.GetBoolean();
        }

        private static long ParseLong(string value)
        {
            // Returns 0 instead of throwing, e.g. for text that is empty or outside the long
            // range.
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long result)
                ? result
                : 0;
        }

        private static string BuildTableEntryName(BackupTableManifest table)
        {
            // E.g. schema "dbo" and table "Orders" give "tables/dbo.Orders.json".
            return $"tables/{SafeEntryName(table.Schema)}.{SafeEntryName(table.Name)}.json";
        }

        private static string SafeEntryName(string value)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            // Replaces each character that is invalid in a file name on this platform with '_',
            // e.g. "a/b" becomes "a_b".
            return new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// Builds a zip path stamped to the second with the yyyyMMdd_HHmmss pattern. It goes in the
        /// selected archive's folder, or on the desktop when that folder is blank or missing. A
        /// second restore within the same second produces the same name, and the Move in
        /// CreateBackupAsync then overwrites the earlier copy.
        /// </summary>
        private static string BuildSafetyBackupPath(string selectedBackupPath)
        {
            string directory = Path.GetDirectoryName(selectedBackupPath);
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                directory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }

            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            return Path.Combine(directory, $"Melrinix_BeforeRestore_{timestamp}.zip");
        }

        private static string TableKey(string schema, string name)
        {
            // Used for both sides of schema validation, e.g. "dbo.Orders"; the dictionaries built
            // from it ignore case.
            return schema + "." + name;
        }

        private static string FullName(BackupTableManifest table)
        {
            return Quote(table.Schema) + "." + Quote(table.Name);
        }

        private static string FullName(BackupSequenceManifest sequence)
        {
            return Quote(sequence.Schema) + "." + Quote(sequence.Name);
        }

        private static string Quote(string identifier)
        {
            // Brackets an identifier and doubles any closing bracket inside it, e.g. "a]b" becomes
            // "[a]]b]", so names with spaces or brackets can appear in the generated SQL.
            return "[" + identifier.Replace("]", "]]") + "]";
        }

        private static string SqlString(string value)
        {
            // Doubles single quotes for use inside a T-SQL string literal, e.g. "it's" becomes
            // "it''s".
            return value.Replace("'", "''");
        }

        private static bool IsBinaryType(string sqlTypeName)
        {
            // image counts as binary here, so its values are decoded from base64 on restore.
            return sqlTypeName.Equals("binary", StringComparison.OrdinalIgnoreCase)
                || sqlTypeName.Equals("varbinary", StringComparison.OrdinalIgnoreCase)
                || sqlTypeName.Equals("image", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsTextType(string sqlTypeName)
        {
            return sqlTypeName.Equals("char", StringComparison.OrdinalIgnoreCase)
                || sqlTypeName.Equals("varchar", StringComparison.OrdinalIgnoreCase)
                || sqlTypeName.Equals("text", StringComparison.OrdinalIgnoreCase)
                || IsUnicodeTextType(sqlTypeName);
        }

        private static bool IsUnicodeTextType(string sqlTypeName)
        {
            // xml is grouped with the Unicode types, so CreateParameter treats it as Unicode text
            // when sizing.
            return sqlTypeName.Equals("nchar", StringComparison.OrdinalIgnoreCase)
                || sqlTypeName.Equals("nvarchar", StringComparison.OrdinalIgnoreCase)
                || sqlTypeName.Equals("ntext", StringComparison.OrdinalIgnoreCase)
                || sqlTypeName.Equals("xml", StringComparison.OrdinalIgnoreCase);
        }

        private static void SaveStatus(BackupStatus status)
        {
            try
            {
                // Creates the app folder first, since the status file may be written before that
                // folder exists; any failure is ignored.
                string metadataPath = GetMetadataPath();
                Directory.CreateDirectory(Path.GetDirectoryName(metadataPath)!);
                string json = JsonSerializer.Serialize(status, JsonOptions);
                File.WriteAllText(metadataPath, json, Encoding.UTF8);
            }
            catch
            {
                // لا نكسر التصدير بسبب فشل كتابة معلومات عرض آخر نسخة.
            }
        }

        private static string GetMetadataPath()
        {
            // The path is fixed per user profile: LocalApplicationData, then the app's folder,
            // then the status file name.
            string localFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string appFolder = Path.Combine(localFolder, "Melrinix");
            return Path.Combine(appFolder, MetadataFileName);
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                // Best-effort delete, used when archive creation fails so that the original
                // exception is the one rethrown.
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // تجاهل فشل حذف ملف مؤقت.
            }
        }

        /// <summary>
        /// Serialized as manifest.json. The property initializers act as defaults on read, so a
        /// missing property keeps its default; e.g. missing Tables gives an empty list, which
        /// validation then rejects whenever the database has tables.
        /// </summary>
        private sealed class BackupManifest
        {
            public int FormatVersion { get; set; } = DatabaseBackupService.FormatVersion;
            public DateTime CreatedAtUtc { get; set; }
            public string DatabaseName { get; set; } = string.Empty;
            public string ServerName { get; set; } = string.Empty;
            public List<BackupTableManifest> Tables { get; set; } = new();
            public List<BackupSequenceManifest> Sequences { get; set; } = new();
        }

        /// <summary>
        /// One archived table. EntryName and RowCount are filled during backup, and Columns lists
        /// the insertable columns in column_id order. Restore builds each INSERT from this archived
        /// list, not from the live columns.
        /// </summary>
        private sealed class BackupTableManifest
        {
            public string Schema { get; set; } = "dbo";
            public string Name { get; set; } = string.Empty;
            public string EntryName { get; set; } = string.Empty;
            [System.Text.Json.Serialization.JsonIgnore]
            public int ObjectId { get; set; }
            public long RowCount { get; set; }
            public List<BackupColumnManifest> Columns { get; set; } = new();
        }

        /// <summary>
        /// Catalog facts for one column as read from sys.columns. MaxLength counts bytes and is -1
        /// for max types, while sizing and value conversion go by SqlTypeName.
        /// </summary>
        private sealed class BackupColumnManifest
        {
            public string Name { get; set; } = string.Empty;
            public string SqlTypeName { get; set; } = string.Empty;
            public int SystemTypeId { get; set; }
            public short MaxLength { get; set; }
            public byte Precision { get; set; }
            public byte Scale { get; set; }
            public bool IsNullable { get; set; }
            public bool IsIdentity { get; set; }
        }

        private sealed class BackupSequenceManifest
        {
            public string Schema { get; set; } = "dbo";
            public string Name { get; set; } = string.Empty;
            public long CurrentValue { get; set; }
            /// <summary>
            /// When the manifest lacks Increment, this default of 1 applies, so the sequence then
            /// restarts at CurrentValue + 1.
            /// </summary>
            public long Increment { get; set; } = 1;
        }
    }
}
