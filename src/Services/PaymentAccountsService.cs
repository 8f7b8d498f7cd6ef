/*
 * Holds the rules and data access for payment accounts. The static helpers map account types to
 * payment methods and back, filter and order account options for pickers, and reject an account
 * that does not suit the chosen method. EnsureDefaultAccountsAsync runs before most reads and
 * saves. It deactivates legacy check accounts and seeds one default account per type whose name is
 * missing, so callers never need a separate setup step. The instance methods each open their own
 * context from AppDbContextFactory, and the listing, lookup and saving ones first pass
 * EnsureCanManage. BuildStatementAsync sums receipt and expense vouchers into lines with an
 * opening balance and a running balance.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Infrastructure;

namespace IxreNor.Services;

public sealed class PaymentAccountsService
{
    /// <summary>
    /// Pairs an account type with its label for a type picker.
    /// </summary>
    public sealed class PaymentAccountTypeOption
    {
        public PaymentAccountType Type { get; init; }
        public string Display { get; init; } = string.Empty;
    }

    /// <summary>
    /// These labels are the same text that GetTypeDisplay returns, so a change to a label has to be
    /// made in both places.
    /// </summary>
    public static IReadOnlyList<PaymentAccountTypeOption> TypeOptions { get; } =
    [
        new() { Type = PaymentAccountType.Cash, Display = "نقد" },
        new() { Type = PaymentAccountType.Bank, Display = "بنك" },
        new() { Type = PaymentAccountType.POS, Display = "نقطة بيع" },
        new() { Type = PaymentAccountType.EWallet, Display = "محفظة" },
        new() { Type = PaymentAccountType.Other, Display = "أخرى" }
    ];

    /// <summary>
    /// Numeric value treated as a legacy check account type. Queries cast it to PaymentAccountType,
    /// so such rows can be excluded from lists and deactivated by EnsureDefaultAccountsAsync even
    /// if the enum has no member for it.
    /// </summary>
    private const int LegacyCheckAccountTypeValue = 3;

    /// <summary>
    /// Lightweight row for pickers; TypeDisplay and Method are computed from Type on each read
    /// rather than stored.
    /// </summary>
    public sealed class PaymentAccountOption
    {
        public int Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public PaymentAccountType Type { get; init; }
        public string TypeDisplay => GetTypeDisplay(Type);
        public string? BankName { get; init; }
        public string? AccountNumber { get; init; }
        public string? Iban { get; init; }
        public bool IsDefault { get; init; }
        public int SortOrder { get; init; }
        public PaymentMethod Method => MapTypeToPaymentMethod(Type);
        /// <summary>
        /// Falls back to the bare name only when the type label is blank; named enum members always
        /// have a label, so the usual form is the name, a dash, then the label.
        /// </summary>
        public string Display => string.IsNullOrWhiteSpace(TypeDisplay)
            ? Name
            : $"{Name} - {TypeDisplay}";
    }

    /// <summary>
    /// Full read model returned by the listing, lookup, save and statement methods; it is built
    /// only through ToDto.
    /// </summary>
    public sealed class PaymentAccountDto
    {
        public int Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public PaymentAccountType Type { get; init; }
        public string TypeDisplay => GetTypeDisplay(Type);
        public string? BankName { get; init; }
        public string? AccountNumber { get; init; }
        public string? Iban { get; init; }
        public decimal OpeningBalance { get; init; }
        public DateTime OpeningBalanceDate { get; init; }
        public bool IsActive { get; init; }
        public bool IsDefault { get; init; }
        public int SortOrder { get; init; }
        public string? Notes { get; init; }
        public DateTime CreatedAtUtc { get; init; }
        public DateTime? UpdatedAtUtc { get; init; }
    }

    /// <summary>
    /// Input for SaveAsync: an Id of zero or less creates a new account, and a positive Id edits
    /// that row. SaveAsync does not evaluate these attributes itself; ValidateSave re-checks the
    /// name rules in code.
    /// </summary>
    public sealed class SavePaymentAccountRequest
    {
        public int Id { get; init; }

        [Required]
        [MaxLength(128)]
        public string Name { get; init; } = string.Empty;

        public PaymentAccountType Type { get; init; }

        [MaxLength(128)]
        public string? BankName { get; init; }

        [MaxLength(64)]
        public string? AccountNumber { get; init; }

        [MaxLength(64)]
        public string? Iban { get; init; }

        public decimal OpeningBalance { get; init; }

        /// <summary>
        /// Defaults to the local date at the moment the request object is created.
        /// </summary>
        public DateTime OpeningBalanceDate { get; init; } = DateTime.Today;

        public bool IsActive { get; init; } = true;
        public bool IsDefault { get; init; }
        public int SortOrder { get; init; }

        [MaxLength(1000)]
        public string? Notes { get; init; }
    }

    /// <summary>
    /// Balance is settable because BuildStatementAsync fills it in after sorting, once the running
    /// total is known.
    /// </summary>
    public sealed class PaymentAccountStatementLine
    {
        public DateTime Date { get; init; }
        public string ReferenceType { get; init; } = string.Empty;
        public string ReferenceNo { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public decimal InAmount { get; init; }
        public decimal OutAmount { get; init; }
        public decimal Balance { get; set; }
    }

    /// <summary>
    /// ClosingBalance equals OpeningBalance plus TotalIn minus TotalOut; Lines starts with a
    /// synthetic opening row that is not counted in either total.
    /// </summary>
    public sealed class PaymentAccountStatement
    {
        public PaymentAccountDto Account { get; init; } = new();
        public DateTime From { get; init; }
        public DateTime To { get; init; }
        public decimal OpeningBalance { get; init; }
        public decimal TotalIn { get; init; }
        public decimal TotalOut { get; init; }
        public decimal ClosingBalance { get; init; }
        public IReadOnlyList<PaymentAccountStatementLine> Lines { get; init; } = Array.Empty<PaymentAccountStatementLine>();
    }

    /// <summary>
    /// Values without a named case, such as the legacy check value, fall back to the enum's
    /// ToString so they still show some text.
    /// </summary>
    public static string GetTypeDisplay(PaymentAccountType type) => type switch
    {
        PaymentAccountType.Cash => "نقد",
        PaymentAccountType.Bank => "بنك",
        PaymentAccountType.POS => "نقطة بيع",
        PaymentAccountType.EWallet => "محفظة",
        PaymentAccountType.Other => "أخرى",
        _ => type.ToString()
    };

    /// <summary>
    /// Every type not listed, including Cash, Other and the legacy value, maps to Cash.
    /// </summary>
    public static PaymentMethod MapTypeToPaymentMethod(PaymentAccountType type) => type switch
    {
        PaymentAccountType.Bank => PaymentMethod.BankTransfer,
        PaymentAccountType.POS => PaymentMethod.POS,
        PaymentAccountType.EWallet => PaymentMethod.EWallet,
        _ => PaymentMethod.Cash
    };

    /// <summary>
    /// Runs in the opposite direction to MapTypeToPaymentMethod but is not its inverse: both
    /// BankTransfer and Check need a Bank account, and any unlisted method needs an Other account.
    /// </summary>
    public static PaymentAccountType GetRequiredAccountType(PaymentMethod method) => method switch
    {
        PaymentMethod.Cash => PaymentAccountType.Cash,
        PaymentMethod.BankTransfer => PaymentAccountType.Bank,
        PaymentMethod.Check => PaymentAccountType.Bank,
        PaymentMethod.POS => PaymentAccountType.POS,
        PaymentMethod.EWallet => PaymentAccountType.EWallet,
        _ => PaymentAccountType.Other
    };

    /// <summary>
    /// Requires an exact type match; for example, Check with a Bank account is compatible, while
    /// Check with a Cash account is not.
    /// </summary>
    public static bool IsCompatible(PaymentMethod method, PaymentAccountType accountType)
        => accountType == GetRequiredAccountType(method);

    /// <summary>
    /// Keeps only the methods whose required account type occurs among the given accounts, and a
    /// null list offers nothing. For example, with only Cash and Bank accounts, Cash, BankTransfer
    /// and Check pass the filter, while POS and EWallet do not.
    /// </summary>
    public static IReadOnlyList<PaymentMethodOption> GetAvailablePaymentMethods(
        IEnumerable<PaymentAccountOption> activeAccounts)
    {
        var accountTypes = (activeAccounts ?? Array.Empty<PaymentAccountOption>())
            .Select(x => x.Type)
            .ToHashSet();

        return PaymentMethodExtensions.GetAllPaymentMethods()
            .Where(x => accountTypes.Contains(GetRequiredAccountType(x.Value)))
            .ToList();
    }

    /// <summary>
    /// Defaults come first, then lower SortOrder, then name, which is the same order as
    /// GetActiveOptionsAsync, so the first item works as a preselection.
    /// </summary>
    public static IReadOnlyList<PaymentAccountOption> GetCompatibleAccounts(
        IEnumerable<PaymentAccountOption> activeAccounts,
        PaymentMethod method)
    {
        return (activeAccounts ?? Array.Empty<PaymentAccountOption>())
            .Where(x => IsCompatible(method, x.Type))
            .OrderByDescending(x => x.IsDefault)
            .ThenBy(x => x.SortOrder)
            .ThenBy(x => x.Name)
            .ToList();
    }

    /// <summary>
    /// A null, non-positive, unknown or inactive id and a type mismatch all end in
    /// ValidationException, so callers get a user-facing message rather than null. The returned
    /// entity is tracked by db, because FindAccountAsync does not use AsNoTracking.
    /// </summary>
    public static async Task<PaymentAccount> RequireActiveCompatibleAccountAsync(
        AppDbContext db,
        int? paymentAccountId,
        PaymentMethod method,
        CancellationToken ct = default)
    {
        var account = await FindAccountAsync(db, paymentAccountId, ct).ConfigureAwait(false);
        if (account is null)
            throw new ValidationException("حساب التحصيل أو الصرف غير موجود أو غير مفعّل.");

        if (!IsCompatible(method, account.Type))
            throw new ValidationException(GetCompatibilityError(method));

        return account;
    }

    /// <summary>
    /// Gives the method-specific message shown when IsCompatible fails; methods without a case get
    /// a generic message.
    /// </summary>
    public static string GetCompatibilityError(PaymentMethod method) => method switch
    {
        PaymentMethod.Cash => "يجب اختيار صندوق نقدي لطريقة السداد نقدًا.",
        PaymentMethod.BankTransfer => "يجب اختيار حساب بنكي لطريقة التحويل البنكي.",
        PaymentMethod.Check => "يجب اختيار الحساب البنكي الذي سيُودع فيه الشيك.",
        PaymentMethod.POS => "يجب اختيار حساب نقطة بيع.",
        PaymentMethod.EWallet => "يجب اختيار حساب محفظة إلكترونية.",
        _ => "حساب التحصيل لا يتوافق مع طريقة السداد."
    };

    /// <summary>
    /// Runs on many reads, so it writes only when something actually changed. Defaults are matched
    /// by name, ignoring case, not by type.
    /// </summary>
    public static async Task EnsureDefaultAccountsAsync(
        AppDbContext db,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(db);

        // Read once so that every seeded account gets the same opening balance date.
        var today = DateTime.Today;
        var defaults = new[]
        {
            new PaymentAccount
            {
                Name = "الصندوق الرئيسي",
                Type = PaymentAccountType.Cash,
                IsDefault = true,
                SortOrder = 10,
                OpeningBalanceDate = today
            },
            new PaymentAccount
            {
                Name = "البنك الافتراضي",
                Type = PaymentAccountType.Bank,
                IsDefault = true,
                SortOrder = 20,
                OpeningBalanceDate = today
            },
            new PaymentAccount
            {
                Name = "نقطة البيع",
                Type = PaymentAccountType.POS,
                IsDefault = true,
                SortOrder = 30,
                OpeningBalanceDate = today
            },
            new PaymentAccount
            {
                Name = "محفظة إلكترونية",
                Type = PaymentAccountType.EWallet,
                IsDefault = true,
                SortOrder = 40,
                OpeningBalanceDate = today
            }
        };

        // Names of all accounts, active or not, count as existing, so a deactivated default is not
        // re-created.
        var existingNames = await db.PaymentAccounts.AsNoTracking()
            .Select(x => x.Name)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var names = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
        var changed = false;

        // Uses a tracked query, unlike the name list, because matched rows are edited and saved
        // below. A row matches either by the legacy type value or by the fixed name, whatever its
        // type.
        var legacyChecks = await db.PaymentAccounts
            .Where(x => x.Type == (PaymentAccountType)LegacyCheckAccountTypeValue || x.Name == "الشيكات")
            .ToListAsync(ct)
            .ConfigureAwait(false);

        foreach (var legacy in legacyChecks)
        {
            // Only active rows are touched, so a repeat call finds nothing to change and skips the
            // save.
            if (legacy.IsActive)
            {
                legacy.IsActive = false;
                legacy.UpdatedAtUtc = DateTime.UtcNow;
                changed = true;
            }
        }

        foreach (var account in defaults)
        {
            if (names.Contains(account.Name))
                continue;

            // Set here rather than in the initialisers so that only accounts actually added get a
            // creation time.
            account.OpeningBalance = 0;
            account.IsActive = true;
            account.CreatedAtUtc = DateTime.UtcNow;

            await db.PaymentAccounts.AddAsync(account, ct).ConfigureAwait(false);
            changed = true;
        }

        // Legacy deactivations and new defaults are committed together in one SaveChanges.
        if (changed)
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Overload with its own short-lived context; it performs no EnsureCanManage check.
    /// </summary>
    public async Task<IReadOnlyList<PaymentAccountOption>> GetActiveOptionsAsync(CancellationToken ct = default)
    {
        using var db = AppDbContextFactory.CreateDbContext();
        return await GetActiveOptionsAsync(db, ct).ConfigureAwait(false);
    }

    public static async Task<IReadOnlyList<PaymentAccountOption>> GetActiveOptionsAsync(
        AppDbContext db,
        CancellationToken ct = default)
    {
        // Seeds first so that a fresh database still returns options.
        await EnsureDefaultAccountsAsync(db, ct).ConfigureAwait(false);

        // Legacy check rows are filtered out even when they are still active.
        var rows = await db.PaymentAccounts.AsNoTracking()
            .Where(x => x.IsActive && x.Type != (PaymentAccountType)LegacyCheckAccountTypeValue)
            .OrderByDescending(x => x.IsDefault)
            .ThenBy(x => x.SortOrder)
            .ThenBy(x => x.Name)
            .Select(x => new PaymentAccountOption
            {
                Id = x.Id,
                Name = x.Name,
                Type = x.Type,
                BankName = x.BankName,
                AccountNumber = x.AccountNumber,
                Iban = x.Iban,
                IsDefault = x.IsDefault,
                SortOrder = x.SortOrder
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return rows;
    }

    /// <summary>
    /// Lists inactive accounts too, with active ones first, and leaves legacy check rows out.
    /// </summary>
    public async Task<IReadOnlyList<PaymentAccountDto>> GetAllAsync(CancellationToken ct = default)
    {
        var auth = AuthService.GetCurrentUser();
        EnsureCanManage(auth);

        using var db = AppDbContextFactory.CreateDbContext();
        await EnsureDefaultAccountsAsync(db, ct).ConfigureAwait(false);

        return await db.PaymentAccounts.AsNoTracking()
            .Where(x => x.Type != (PaymentAccountType)LegacyCheckAccountTypeValue)
            .OrderByDescending(x => x.IsActive)
            .ThenByDescending(x => x.IsDefault)
            .ThenBy(x => x.SortOrder)
            .ThenBy(x => x.Name)
            .Select(x => ToDto(x))
            .ToListAsync(ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A non-positive id returns null before the permission check runs. Legacy rows are not
    /// filtered here.
    /// </summary>
    public async Task<PaymentAccountDto?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        if (id <= 0)
            return null;

        var auth = AuthService.GetCurrentUser();
        EnsureCanManage(auth);

        using var db = AppDbContextFactory.CreateDbContext();
        var entity = await db.PaymentAccounts.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, ct)
            .ConfigureAwait(false);

        return entity is null ? null : ToDto(entity);
    }

    /// <summary>
    /// Permission and validation run before any database work. Defaults are seeded before the
    /// duplicate check so that seeded names count. Other defaults are cleared before a single
    /// SaveChanges commits everything.
    /// </summary>
    public async Task<PaymentAccountDto> SaveAsync(
        SavePaymentAccountRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var auth = AuthService.GetCurrentUser();
        EnsureCanManage(auth);
        ValidateSave(request);

        using var db = AppDbContextFactory.CreateDbContext();

        await EnsureDefaultAccountsAsync(db, ct).ConfigureAwait(false);

        var name = request.Name.Trim();
        // Compares the trimmed name for equality in the database, so case handling follows the
        // column collation. Excluding request.Id lets an account keep its own name when edited.
        var duplicate = await db.PaymentAccounts.AsNoTracking()
            .AnyAsync(x => x.Id != request.Id && x.Name == name, ct)
            .ConfigureAwait(false);

        if (duplicate)
            throw new ValidationException("اسم وسيلة الدفع مستخدم بالفعل.");

        PaymentAccount entity;
        // A positive id that no longer exists throws instead of creating a new row.
        if (request.Id > 0)
        {
            entity = await db.PaymentAccounts.FirstOrDefaultAsync(x => x.Id == request.Id, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("وسيلة الدفع غير موجودة.");
            entity.UpdatedAtUtc = DateTime.UtcNow;
        }
        else
        {
            // Added before its fields are set; because EF tracks this instance, the assignments
            // below are still saved.
            entity = new PaymentAccount
            {
                CreatedAtUtc = DateTime.UtcNow
            };

            await db.PaymentAccounts.AddAsync(entity, ct).ConfigureAwait(false);
        }

        entity.Name = name;
        entity.Type = request.Type;
        // Blank optional text is stored as null rather than as an empty or padded string.
        entity.BankName = string.IsNullOrWhiteSpace(request.BankName) ? null : request.BankName.Trim();
        entity.AccountNumber = string.IsNullOrWhiteSpace(request.AccountNumber) ? null : request.AccountNumber.Trim();
        entity.Iban = string.IsNullOrWhiteSpace(request.Iban) ? null : request.Iban.Trim();
        entity.OpeningBalance = request.OpeningBalance;
        // Drops the time part so the opening balance date is a whole day.
        entity.OpeningBalanceDate = request.OpeningBalanceDate.Date;
        entity.IsActive = request.IsActive;
        entity.IsDefault = request.IsDefault;
        entity.SortOrder = request.SortOrder;
        entity.Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim();

        // Keeps at most one default per type. For a new entity the Id is still zero, so no real
        // row is excluded and every other default of that type is cleared.
        if (entity.IsDefault)
        {
            var others = await db.PaymentAccounts
                .Where(x => x.Id != entity.Id && x.Type == entity.Type && x.IsDefault)
                .ToListAsync(ct)
                .ConfigureAwait(false);

            foreach (var other in others)
                other.IsDefault = false;
        }

        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        // The event is raised only after a successful save; handler failures are swallowed so they
        // cannot make a saved change look like it failed.
        try { AppEvents.RaisePaymentAccountsChanged(); }
        catch { /* ignore */ }

        return ToDto(entity);
    }

    /// <summary>
    /// Works on whole days: a missing start defaults to one month before today, a missing end
    /// defaults to today, and reversed bounds are swapped.
    /// </summary>
    public async Task<PaymentAccountStatement> BuildStatementAsync(
        int paymentAccountId,
        DateTime? from,
        DateTime? to,
        CancellationToken ct = default)
    {
        if (paymentAccountId <= 0)
            throw new ValidationException("اختر وسيلة دفع صحيحة.");

        using var db = AppDbContextFactory.CreateDbContext();

        var account = await db.PaymentAccounts.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == paymentAccountId, ct)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("وسيلة الدفع غير موجودة.");

        var fromDate = (from ?? DateTime.Today.AddMonths(-1)).Date;
        var toDate = (to ?? DateTime.Today).Date;
        if (toDate < fromDate)
            (fromDate, toDate) = (toDate, fromDate);

        var fromStart = fromDate;
        // Last tick of the end day, used as an inclusive upper bound for expense dates.
        var toEnd = toDate.AddDays(1).AddTicks(-1);

        // Receipt bounds go through KsaDateStartToStoredUtc to match how ReceivedAt is stored. The
        // upper bound is the start of the day after toDate and is compared exclusively.
        var receiptFromUtc = KsaDateStartToStoredUtc(fromDate);
        var receiptToExclusiveUtc = KsaDateStartToStoredUtc(toDate.AddDays(1));

        // The opening balance at fromDate is the account's OpeningBalance plus all earlier
        // receipts minus all earlier expenses; for example, 1000 + 400 − 150 = 1250.
        var openingBalance = account.OpeningBalance;

        var receiptBefore = await db.ReceiptVouchers.AsNoTracking()
            .Where(x => x.PaymentAccountId == account.Id && x.ReceivedAt < receiptFromUtc)
            .SumAsync(x => (decimal?)x.Amount, ct)
            .ConfigureAwait(false) ?? 0m;

        var expenseBefore = await db.ExpenseVouchers.AsNoTracking()
            .Where(x => x.PaymentAccountId == account.Id && x.VoucherDate < fromStart)
            .SumAsync(x => (decimal?)x.TotalAmount, ct)
            .ConfigureAwait(false) ?? 0m;

        openingBalance += receiptBefore - expenseBefore;

        // Loaded as raw stored values; the conversion with ToKsaFromStoredUtc runs in memory
        // afterwards.
        var receipts = await db.ReceiptVouchers.AsNoTracking()
            .Where(x => x.PaymentAccountId == account.Id && x.ReceivedAt >= receiptFromUtc && x.ReceivedAt < receiptToExclusiveUtc)
            .Select(x => new
            {
                Date = x.ReceivedAt,
                ReferenceNo = x.ReceiptNumber,
                Description = string.IsNullOrWhiteSpace(x.CustomerName)
                    ? (x.Notes ?? string.Empty)
                    : x.CustomerName,
                Amount = x.Amount
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var receiptLines = receipts.Select(x => new PaymentAccountStatementLine
        {
            Date = ToKsaFromStoredUtc(x.Date),
            ReferenceType = "سند قبض",
            ReferenceNo = x.ReferenceNo,
            Description = x.Description,
            InAmount = x.Amount,
            OutAmount = 0
        }).ToList();

        // Expenses are filtered by VoucherDate as stored, without the shift applied to receipts,
        // using the inclusive toEnd bound.
        var expenses = await db.ExpenseVouchers.AsNoTracking()
            .Where(x => x.PaymentAccountId == account.Id && x.VoucherDate >= fromStart && x.VoucherDate <= toEnd)
            .Select(x => new PaymentAccountStatementLine
            {
                Date = x.VoucherDate,
                ReferenceType = "سند صرف",
                ReferenceNo = x.VoucherNo,
                Description = string.IsNullOrWhiteSpace(x.SupplierName) ? x.Description : x.SupplierName,
                InAmount = 0,
                OutAmount = x.TotalAmount
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Merges both kinds by date; ties on the same date sort by reference type text and then by
        // reference number.
        var lines = receiptLines
            .Concat(expenses)
            .OrderBy(x => x.Date)
            .ThenBy(x => x.ReferenceType)
            .ThenBy(x => x.ReferenceNo)
            .ToList();

        // The opening row carries a balance but no amounts. TotalIn and TotalOut are summed over
        // lines rather than ordered, so this row is not counted.
        var ordered = new List<PaymentAccountStatementLine>
        {
            new()
            {
                Date = fromStart,
                ReferenceType = "رصيد بداية المدة",
                ReferenceNo = string.Empty,
                Description = "رصيد بداية الفترة",
                InAmount = 0,
                OutAmount = 0,
                Balance = openingBalance
            }
        };

        // For example, an opening balance of 1000 followed by a receipt of 500 and then an expense
        // of 200 gives line balances of 1500 and 1300, and ClosingBalance 1300. With no lines, the
        // closing balance equals the opening balance.
        var running = openingBalance;
        foreach (var line in lines)
        {
            running += line.InAmount - line.OutAmount;
            line.Balance = running;
            ordered.Add(line);
        }

        return new PaymentAccountStatement
        {
            Account = ToDto(account),
            From = fromDate,
            To = toDate,
            OpeningBalance = openingBalance,
            TotalIn = lines.Sum(x => x.InAmount),
            TotalOut = lines.Sum(x => x.OutAmount),
            ClosingBalance = running,
            Lines = ordered
        };
    }

    /// <summary>
    /// Takes the date part and subtracts three hours, so midnight of a day becomes 21:00 on the
    /// previous day; the kind is set to Unspecified.
    /// </summary>
    private static DateTime KsaDateStartToStoredUtc(DateTime ksaDate)
        => DateTime.SpecifyKind(ksaDate.Date, DateTimeKind.Unspecified).AddHours(-3d);

    /// <summary>
    /// The default DateTime passes through unchanged. Otherwise Utc is kept, Local is converted,
    /// and Unspecified is taken as UTC; then three hours are added and the kind is cleared. For
    /// example, a stored 21:00 reads as midnight of the next day.
    /// </summary>
    private static DateTime ToKsaFromStoredUtc(DateTime value)
    {
        if (value == default)
            return value;

        var utc = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };

        return DateTime.SpecifyKind(utc.AddHours(3d), DateTimeKind.Unspecified);
    }

    /// <summary>
    /// Returns null for a null or non-positive id without querying. The query is tracked, so
    /// callers may edit the result; passing false for requireActive also finds inactive accounts.
    /// </summary>
    public static async Task<PaymentAccount?> FindAccountAsync(
        AppDbContext db,
        int? paymentAccountId,
        CancellationToken ct = default,
        bool requireActive = true)
    {
        ArgumentNullException.ThrowIfNull(db);

        if (!paymentAccountId.HasValue || paymentAccountId.Value <= 0)
            return null;

        var query = db.PaymentAccounts.AsQueryable();
        if (requireActive)
            query = query.Where(x => x.IsActive);

        return await query
            .FirstOrDefaultAsync(x => x.Id == paymentAccountId.Value, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Seeds defaults, then returns the active default first, then by SortOrder and name,
    /// optionally limited to one type. It returns null when no active account matches.
    /// </summary>
    public static async Task<PaymentAccount?> GetDefaultOrFirstAsync(
        AppDbContext db,
        PaymentAccountType? preferredType = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        await EnsureDefaultAccountsAsync(db, ct).ConfigureAwait(false);

        var query = db.PaymentAccounts.Where(x => x.IsActive);

        if (preferredType.HasValue)
            query = query.Where(x => x.Type == preferredType.Value);

        return await query
            .OrderByDescending(x => x.IsDefault)
            .ThenBy(x => x.SortOrder)
            .ThenBy(x => x.Name)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Admin, system and edit-all users pass first; otherwise any accountant role listed here is
    /// enough. A null context is reported as not signed in, separately from lacking rights.
    /// </summary>
    private static void EnsureCanManage(IxreNor.Infrastructure.Auth.AuthContext? auth)
    {
        if (auth is null)
            throw new UnauthorizedAccessException("غير مسجّل الدخول.");

        if (auth.IsAdmin || auth.IsSystem || auth.CanEditAll)
            return;

        if (auth.HasRole("Finance.Accountant") ||
            auth.HasRole("accountant") ||
            auth.HasRole("Accountant") ||
            auth.HasRole("Finance.Accountant"))
        {
            return;
        }

        throw new UnauthorizedAccessException("غير مصرح بإدارة وسائل الدفع.");
    }

    private static void ValidateSave(SavePaymentAccountRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new ValidationException("اسم وسيلة الدفع مطلوب.");

        // The length is measured on the trimmed name, which is the value SaveAsync stores.
        if (request.Name.Trim().Length > 128)
            throw new ValidationException("اسم وسيلة الدفع أطول من المسموح.");

        // Rejects numeric values that the enum does not declare.
        if (!Enum.IsDefined(typeof(PaymentAccountType), request.Type))
            throw new ValidationException("نوع وسيلة الدفع غير صحيح.");

        // An unset DateTime is treated as a missing date.
        if (request.OpeningBalanceDate == default)
            throw new ValidationException("تاريخ رصيد أول مدة مطلوب.");
    }

    /// <summary>
    /// Plain field copy; GetAllAsync calls it inside a LINQ Select, and the other methods call it
    /// on loaded entities.
    /// </summary>
    private static PaymentAccountDto ToDto(PaymentAccount x) => new()
    {
        Id = x.Id,
        Name = x.Name,
        Type = x.Type,
        BankName = x.BankName,
        AccountNumber = x.AccountNumber,
        Iban = x.Iban,
        OpeningBalance = x.OpeningBalance,
        OpeningBalanceDate = x.OpeningBalanceDate,
        IsActive = x.IsActive,
        IsDefault = x.IsDefault,
        SortOrder = x.SortOrder,
        Notes = x.Notes,
        CreatedAtUtc = x.CreatedAtUtc,
        UpdatedAtUtc = x.UpdatedAtUtc
    };
}
