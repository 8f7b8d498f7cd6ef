/*
 * Hands out customer counters and codes from one of two stores, chosen by
 * AppDbContextFactory.IsSqliteMode. On SQLite, the Seed of the first CustomerNumberingSettings row
 * holds the next value to issue. Otherwise a database sequence issues values, and the same
 * settings row only records restarts. The entry points that issue, preview or restart the counter
 * call EnsureSequenceAsync first, so the store exists and is at least 1 before use.
 * RestartSeedAsync writes the sequence and the settings row together. PeekNextCounterAsync reads
 * both, plus the newest customer time, to predict the next value without consuming it.
 */
using System.Data;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using IxreNor.Infrastructure;
using AppDbContext = IxreNor.Infrastructure.AppDbContext;

namespace IxreNor.Services;

public static class NumberingService
{
    /// <summary>
    /// This name is interpolated into the DDL, but the sys.sequences lookups below use the literal
    /// name 'CustomerNumberSeq' in schema dbo, so the two must stay in step.
    /// </summary>
    private const string SequenceName = "[dbo].[CustomerNumberSeq]";
    private const string FixedPrefix = "CR";
    /// <summary>
    /// This is the floor for every counter: stored, restarted or returned values below it are
    /// raised to it, and it is cast to int for the settings Seed.
    /// </summary>
    private const long InitialCounter = 1;

    /// <summary>
    /// Can be called repeatedly: each step acts only when the object or row is missing or below 1.
    /// </summary>
    public static async Task EnsureSequenceAsync()
    {
        if (AppDbContextFactory.IsSqliteMode)
        {
            var sqliteDb = AppDbContextFactory.CreateDbContext();
            try
            {
                // Creates the local schema when the database is new, so the settings query that
                // follows has a table to read.
                await sqliteDb.Database.EnsureCreatedAsync();
                var existing = await sqliteDb.CustomerNumberingSettings.FirstOrDefaultAsync();
                if (existing is null)
                {
                    sqliteDb.CustomerNumberingSettings.Add(new CustomerNumberingSettings { Seed = (int)InitialCounter });
                    await sqliteDb.SaveChangesAsync();
                }
                else if (existing.Seed < InitialCounter)
                {
                    existing.Seed = (int)InitialCounter;
                    await sqliteDb.SaveChangesAsync();
                }

                // Returning inside the try still runs the finally, so the context is disposed on
                // both the success and the exception paths.
                return;
            }
            finally
            {
                await sqliteDb.DisposeAsync();
            }
        }

        await using var db = AppDbContextFactory.CreateDbContext();

            var createIfMissing = $"""
                IF NOT EXISTS (SELECT 1 FROM sys.sequences WHERE name = 'CustomerNumberSeq' AND schema_id = SCHEMA_ID('dbo'))
                BEGIN
                    CREATE SEQUENCE {SequenceName}
                        AS BIGINT
                        START WITH {InitialCounter}
                        INCREMENT BY 1
                        NO CACHE; -- يمكن استخدام CACHE لاحقاً عند الحاجة
                END
                """;

        await db.Database.ExecuteSqlRawAsync(createIfMissing);

        // The restart runs only when all four conditions hold: the Customers table exists, it has
        // no rows, the sequence exists, and the sequence is below 1. Any existing customer leaves
        // the sequence untouched.
        var resetIfEmpty = $"""
            IF OBJECT_ID(N'dbo.Customers', N'U') IS NOT NULL
               AND NOT EXISTS (SELECT 1 FROM dbo.Customers)
               AND EXISTS (SELECT 1 FROM sys.sequences WHERE name = 'CustomerNumberSeq' AND schema_id = SCHEMA_ID('dbo'))
               AND (SELECT CAST(current_value AS bigint) FROM sys.sequences WHERE name = 'CustomerNumberSeq' AND schema_id = SCHEMA_ID('dbo')) < {InitialCounter}
            BEGIN
                ALTER SEQUENCE {SequenceName} RESTART WITH {InitialCounter};
            END
            """;

        await db.Database.ExecuteSqlRawAsync(resetIfEmpty);
        // Server mode also keeps a settings row, because PeekNextCounterAsync reads its Seed and
        // LastReset as a reset snapshot.
        await EnsureSettingsRowAsync(db);
    }

    public static async Task RestartSeedAsync(long seed)
    {
        // After normalizing, a seed of 0 or -5 becomes 1, so the ALTER text always gets a positive
        // integer literal.
        seed = NormalizeSeed(seed);
        // Runs before FirstAsync so that a settings row exists; FirstAsync throws on an empty
        // table.
        await EnsureSequenceAsync();

        if (AppDbContextFactory.IsSqliteMode)
        {
            var sqliteDb = AppDbContextFactory.CreateDbContext();
            try
            {
                var row = await sqliteDb.CustomerNumberingSettings.FirstAsync();
                row.Seed = ToSettingsSeed(seed);
                // LastReset is stamped in both branches; the server-side peek compares it with the
                // newest customer CreatedAt.
                row.LastReset = DateTime.UtcNow;
                await sqliteDb.SaveChangesAsync();
                return;
            }
            finally
            {
                await sqliteDb.DisposeAsync();
            }
        }

        await using var db = AppDbContextFactory.CreateDbContext();

        var restartSql = $"ALTER SEQUENCE {SequenceName} RESTART WITH {seed};";
        await db.Database.ExecuteSqlRawAsync(restartSql);
        // The row stores the seed capped to int: restarting at 3000000000 restarts the sequence
        // there but stores 2147483647.
        await SaveRestartSettingsAsync(db, seed);
    }

    /// <summary>
    /// Both wrappers forward to RestartSeedAsync, so they get the same normalization to at least 1.
    /// </summary>
    public static Task RestartThreeDigitsSeedAsync(int seed) => RestartSeedAsync((long)seed);

    public static Task RestartSequenceAsync(long start) => RestartSeedAsync(start);

    /// <summary>
    /// يسحب الرقم التالي من SEQUENCE داخل معاملة مساعدة عند فتح شاشة العميل.
    /// ملاحظة: الرقم المحجوز بهذه الطريقة يُعتبر مستهلكاً حسب طبيعة SEQUENCE.
    /// </summary>
    public static async Task<long> GetNextCounterAsync()
    {
        await EnsureSequenceAsync();

        if (AppDbContextFactory.IsSqliteMode)
        {
            var sqliteDb = AppDbContextFactory.CreateDbContext();
            try
            {
                // The read and the increment of Seed commit together in one transaction.
                await using var tran = await sqliteDb.Database.BeginTransactionAsync();
                var row = await sqliteDb.CustomerNumberingSettings.FirstAsync();
                // Seed is the value handed out now: Seed 5 returns 5 and stores 6. At int.MaxValue
                // it stays put, so every later call returns int.MaxValue.
                if (row.Seed < InitialCounter) row.Seed = (int)InitialCounter;
                var value = row.Seed;
                row.Seed = value == int.MaxValue ? int.MaxValue : value + 1;
                await sqliteDb.SaveChangesAsync();
                await tran.CommitAsync();
                return value;
            }
            finally
            {
                await sqliteDb.DisposeAsync();
            }
        }

        await using var db = AppDbContextFactory.CreateDbContext();
        await using (var connection = db.Database.GetDbConnection())
        {
            if (connection.State != ConnectionState.Open)
                await connection.OpenAsync();

            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT NEXT VALUE FOR [dbo].[CustomerNumberSeq];";

            var scalar = await command.ExecuteScalarAsync();
            // The sequence is BIGINT, so the scalar fits a long; the invariant culture keeps the
            // conversion independent of the machine locale.
            var counter = Convert.ToInt64(scalar, CultureInfo.InvariantCulture);
            return counter;
        }
    }

    /// <summary>
    /// This wrapper also consumes a value, exactly as GetNextCounterAsync does.
    /// </summary>
    public static Task<long> GetNextRawAsync()
        => GetNextCounterAsync();

    /// <summary>
    /// يعرض الرقم التالي المتوقع من SEQUENCE بدون إنشاء عميل جديد.
    ///
    /// منطق الحساب بالترتيب:
    /// 1) إذا وُجد Reset Snapshot في CustomerNumberingSettings وكان أحدث عميل في الجدول أقدم من وقت الريسيت،
    ///    فالشاشة تعرض الرقم المحفوظ في Snapshot.
    /// 2) إذا كان current_value الحقيقي = 1 ولا يوجد أي عملاء، فالشاشة تعرض 1.
    /// 3) وإلا فالشاشة تعرض current_value + 1 لتمثل الرقم القادم المتوقع.
    /// </summary>
    public static async Task<long> PeekNextCounterAsync()
    {
        await EnsureSequenceAsync();

        if (AppDbContextFactory.IsSqliteMode)
        {
            var sqliteDb = AppDbContextFactory.CreateDbContext();
            try
            {
                var row = await sqliteDb.CustomerNumberingSettings.FirstAsync();
                // Seed already holds the next value here, so no +1 is applied, unlike the server
                // branch; a Seed of 0 previews as 1.
                return Math.Max(InitialCounter, row.Seed);
            }
            finally
            {
                await sqliteDb.DisposeAsync();
            }
        }

        await using var db = AppDbContextFactory.CreateDbContext();
        await using var connection = db.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync();

        await using var command = connection.CreateCommand();
        // Example: after values 1 to 7 are issued and customers exist with no newer reset,
        // current_value is 7 and the preview is 8. After a restart to 50 with no customer created
        // since, the snapshot Seed 50 is shown. The first customer created after LastReset
        // switches the preview back to current_value + 1.
        command.CommandText = """
            DECLARE @current bigint =
            (
                SELECT CAST(current_value AS bigint)
                FROM sys.sequences
                WHERE name = 'CustomerNumberSeq' AND schema_id = SCHEMA_ID('dbo')
            );

            DECLARE @seed int = NULL;
            DECLARE @lastReset datetime2 = NULL;
            DECLARE @latestCustomerCreatedAt datetime2 = NULL;

            IF OBJECT_ID(N'dbo.CustomerNumberingSettings', N'U') IS NOT NULL
            BEGIN
                SELECT TOP (1)
                    @seed = Seed,
                    @lastReset = LastReset
                FROM dbo.CustomerNumberingSettings
                ORDER BY Id;
            END

            IF OBJECT_ID(N'dbo.Customers', N'U') IS NOT NULL
            BEGIN
                SELECT @latestCustomerCreatedAt = MAX(CreatedAt)
                FROM dbo.Customers;
            END

            IF @lastReset IS NOT NULL
               AND @seed IS NOT NULL
               AND (@latestCustomerCreatedAt IS NULL OR @latestCustomerCreatedAt < @lastReset)
            BEGIN
                SELECT CAST(CASE WHEN @seed < 1 THEN 1 ELSE @seed END AS bigint);
            END
            ELSE IF @latestCustomerCreatedAt IS NULL AND @current <= 1
            BEGIN
                SELECT CAST(1 AS bigint);
            END
            ELSE
            BEGIN
                SELECT CAST(CASE WHEN @current < 1 THEN 1 ELSE @current + 1 END AS bigint);
            END
            """;

        var scalar = await command.ExecuteScalarAsync();
        // An empty or NULL result previews as 1, and anything below 1 is raised to 1.
        var peekCounter = scalar is null or DBNull
            ? InitialCounter
            : Math.Max(InitialCounter, Convert.ToInt64(scalar, CultureInfo.InvariantCulture));
        return peekCounter;
    }

    /// <summary>
    /// Does not call EnsureSequenceAsync, so it returns null when no settings row has been written
    /// yet.
    /// </summary>
    public static async Task<CustomerNumberingSettings?> LoadSettingsAsync()
    {
        await using var db = AppDbContextFactory.CreateDbContext();
        return await db.Set<CustomerNumberingSettings>().FirstOrDefaultAsync();
    }

    /// <summary>
    /// The counter is padded to at least three digits, then the two-digit year from clock, or from
    /// local time, is appended. Counter 7 gives CR007 plus the year digits, counter 1234 keeps all
    /// four digits, and 0 is allowed.
    /// </summary>
    public static string FormatForDisplay(long counter, DateTime? clock = null)
    {
        if (counter < 0L)
            throw new ArgumentOutOfRangeException(nameof(counter), "القيمة يجب أن تكون صفراً أو أكبر.");

        var dt = clock ?? DateTime.Now;
        var year = dt.ToString("yy", CultureInfo.InvariantCulture);
        var counterStr = counter.ToString("D3", CultureInfo.InvariantCulture);

        return $"{FixedPrefix}{counterStr}{year}";
    }

    /// <summary>
    /// This consumes a counter value even if the code is never saved on a customer.
    /// </summary>
    public static async Task<string> GetNextCustomerCodeAsync()
    {
        var nextCounter = await GetNextCounterAsync();
        return FormatForDisplay(nextCounter);
    }

    public static async Task<string> GetNextCustomerCodeAsync(AppDbContext db)
    {
        var nextCounter = await GetNextCounterAsync(db);
        return FormatForDisplay(nextCounter);
    }

    /// <summary>
    /// In server mode the given context is ignored and the sequence is used. On SQLite, the
    /// caller's context is used and its SaveChangesAsync also writes any other changes it tracks.
    /// </summary>
    public static async Task<long> GetNextCounterAsync(AppDbContext db)
    {
        if (db is null)
            throw new ArgumentNullException(nameof(db));

        if (!AppDbContextFactory.IsSqliteMode)
            return await GetNextCounterAsync();

        // EnsureSequenceAsync is not called on this path, so a missing row is created here with
        // Seed 1 and handed out in the same save.
        var settings = await db.CustomerNumberingSettings.FirstOrDefaultAsync();
        if (settings is null)
        {
            settings = new CustomerNumberingSettings { Seed = (int)InitialCounter };
            db.CustomerNumberingSettings.Add(settings);
        }

        if (settings.Seed < InitialCounter)
            settings.Seed = (int)InitialCounter;

        int current = settings.Seed;
        settings.Seed = current == int.MaxValue ? int.MaxValue : current + 1;
        await db.SaveChangesAsync();

        return current;
    }

    private static long NormalizeSeed(long seed)
        => seed < InitialCounter ? InitialCounter : seed;

    /// <summary>
    /// Normalizes first, then caps at int.MaxValue so that the long fits the int Seed column.
    /// </summary>
    private static int ToSettingsSeed(long seed)
        => (int)Math.Min(NormalizeSeed(seed), int.MaxValue);

    /// <summary>
    /// Works on the caller's context and only writes when the row is missing or its Seed is below
    /// 1.
    /// </summary>
    private static async Task EnsureSettingsRowAsync(AppDbContext db)
    {
        var existing = await db.CustomerNumberingSettings.FirstOrDefaultAsync();
        if (existing is null)
        {
            db.CustomerNumberingSettings.Add(new CustomerNumberingSettings { Seed = (int)InitialCounter });
            await db.SaveChangesAsync();
            return;
        }

        if (existing.Seed < InitialCounter)
        {
            existing.Seed = (int)InitialCounter;
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Updates the first settings row, or adds one with the seed and reset time when the table is
    /// empty, then saves once.
    /// </summary>
    private static async Task SaveRestartSettingsAsync(AppDbContext db, long seed)
    {
        var normalized = ToSettingsSeed(seed);
        var existing = await db.CustomerNumberingSettings.FirstOrDefaultAsync();
        if (existing is null)
        {
            db.CustomerNumberingSettings.Add(new CustomerNumberingSettings
            {
                Seed = normalized,
                LastReset = DateTime.UtcNow
            });
        }
        else
        {
            existing.Seed = normalized;
            existing.LastReset = DateTime.UtcNow;
        }

        await db.SaveChangesAsync();
    }
}
