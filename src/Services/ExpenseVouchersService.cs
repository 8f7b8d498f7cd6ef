/*
 * Reads, creates, posts and edits expense vouchers and supplies lookup lists. Each public method
 * first requires a signed-in user from AuthService and then opens its own short-lived context from
 * AppDbContextFactory. Listing and lookups narrow rows by role: admin-like roles read from the
 * database see everything, lawyers see vouchers tied to their customers or cases, and other users
 * see only what they created. Creating resolves the payment method and an active compatible
 * account before validation, saves the voucher, then tries to add its amount to the customer's
 * oldest open installment and raises change events. Editing is limited to the sysroot user and
 * checks every linked record again.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Services;

/// <summary>
/// Holds no fields, so one instance can serve any caller; all state lives in the database and the
/// current auth context.
/// </summary>
public sealed class ExpenseVouchersService
{
    /// <summary>
    /// Passes a null internal-notes filter, so its results equal those of the five-argument
    /// overload called with null.
    /// </summary>
    public async Task<(IReadOnlyList<ExpenseVoucher> Items, int TotalCount)> GetExpenseVouchersPagedAsync(
        int pageIndex,
        int pageSize,
        string? searchQuery,
        CancellationToken ct = default)
        => await GetExpenseVouchersPagedAsync(pageIndex, pageSize, searchQuery, null, ct);

    /// <summary>
    /// تصفح سندات الصرف مع فلتر اختياري على الملاحظات الداخلية (InternalNotes).
    /// </summary>
    public async Task<(IReadOnlyList<ExpenseVoucher> Items, int TotalCount)> GetExpenseVouchersPagedAsync(
        int pageIndex,
        int pageSize,
        string? searchQuery,
        string? internalNotesFilter,
        CancellationToken ct = default)
    {
        var auth = AuthService.GetCurrentUser() ?? throw new UnauthorizedAccessException("غير مسجّل الدخول.");

        var userId = auth.UserId;

        using var db = AppDbContextFactory.CreateDbContext();

        // Admin-like status comes from the role rows in the database rather than from the auth
        // context's flags.
        var isAdminLike = await IsAdminLikeAsync(db, userId, ct);

        var q = db.ExpenseVouchers.AsNoTracking();

        // Rows are filtered only when the user is not admin-like and has a positive id; admin-like
        // users see every voucher.
        if (!isAdminLike && userId > 0)
        {
            // A voucher is visible to a lawyer when the user is the primary lawyer of its
            // customer, of its case, or of the case's own customer; the null checks let one
            // expression skip vouchers that have no customer or no case.
            if (auth.IsLawyer)
            {
                // مرتبط بالمشرفات/العميل: العميل له محامي رئيسي، أو قضية مرتبطة بعميل محامي مشرف عليها
                // (لا نستخدم CreatedByUserId كقاعدة أساسية للمحامي)
                q = q.Where(v =>
                    (v.CustomerId.HasValue && v.Customer != null && v.Customer.PrimaryLawyerUserId == userId) ||
                    (v.LegalCaseId.HasValue && v.LegalCase != null &&
                     (v.LegalCase.PrimaryLawyerUserId == userId ||
                      (v.LegalCase.Customer != null && v.LegalCase.Customer.PrimaryLawyerUserId == userId))));
            }
            else
            {
                // Any other non-admin user sees only the vouchers they created.
                q = q.Where(v => v.CreatedByUserId == userId);
            }
        }

        if (!string.IsNullOrWhiteSpace(searchQuery))
        {
            // The trimmed term is matched as a substring of the voucher number, supplier name or
            // description; null text columns are skipped rather than matched.
            var trim = searchQuery.Trim();
            q = q.Where(v =>
                v.VoucherNo.Contains(trim) ||
                (v.SupplierName != null && v.SupplierName.Contains(trim)) ||
                (v.Description != null && v.Description.Contains(trim)));
        }

        if (!string.IsNullOrWhiteSpace(internalNotesFilter))
        {
            var key = internalNotesFilter.Trim();
            // This filter is joined to the search with AND, so when both are given a row must
            // match both.
            q = q.Where(v => v.InternalNotes != null && v.InternalNotes.Contains(key));
        }

        // The total is counted after all filters but before paging, so it covers every matching
        // voucher, not just the current page.
        var totalCount = await q.CountAsync(ct);

        // An index below one is treated as the first page; for example, index 3 with size 20 skips
        // 40 rows and takes the next 20.
        if (pageIndex < 1) pageIndex = 1;

        // Sorts newest date first, with the voucher number breaking ties so that page boundaries
        // stay stable; the includes load the case, customer and employee with each row.
        var items = await q
            .Include(v => v.LegalCase)
            .Include(v => v.Customer)
            .Include(v => v.Employee)
            .OrderByDescending(v => v.VoucherDate)
            .ThenByDescending(v => v.VoucherNo)
            .Skip((pageIndex - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        return (items, totalCount);
    }

    public async Task CreateExpenseVoucherAsync(ExpenseVoucher entity, CancellationToken ct = default)
    {
        if (entity == null) throw new ArgumentNullException(nameof(entity));

        var auth = AuthService.GetCurrentUser() ?? throw new UnauthorizedAccessException("غير مسجّل الدخول.");

        if (!CanCreateExpenseVoucher(auth))
            throw new UnauthorizedAccessException("غير مصرح: إضافة سندات الصرف متاحة للمحاسب والإدمن فقط.");

        // The creator and creation time are filled only when the caller left them unset, and a
        // blank status defaults to Approved.
        if (entity.CreatedByUserId <= 0)
            entity.CreatedByUserId = auth.UserId;

        if (entity.CreatedAtUtc == default)
            entity.CreatedAtUtc = DateTime.UtcNow;

        if (string.IsNullOrWhiteSpace(entity.Status))
            entity.Status = "Approved";

        using var db = AppDbContextFactory.CreateDbContext();

        // تحويل نص طريقة الدفع إلى enum.
        // إذا فشل التحويل نستنتج طريقة الدفع من نوع حساب الصرف الفعّال.
        Entities.PaymentMethod typedMethod = Entities.PaymentMethod.Cash;
        bool methodParsed = false;
        // Any exception from parsing the display text is treated as an unparsed method instead of
        // failing the save.
        try
        {
            typedMethod = Entities.PaymentMethodExtensions.FromDisplayString(entity.PaymentMethod);
            methodParsed = true;
        }
        catch
        {
            methodParsed = false;
        }

        // When the text can't be parsed, the method is derived from the type of the chosen
        // account; that account must exist and be active, otherwise the voucher is rejected.
        if (!methodParsed)
        {
            var account = await PaymentAccountsService.FindAccountAsync(db, entity.PaymentAccountId, ct, requireActive: true)
                         .ConfigureAwait(false);
            if (account == null)
            {
                throw new ValidationException("طريقة الدفع أو حساب الصرف غير صالح.");
            }
            typedMethod = PaymentAccountsService.MapTypeToPaymentMethod(account.Type);
        }

        // However the method was found, the account must then be active and compatible with it;
        // the method text and both account-name fields are overwritten from this result, so the
        // stored values match the account.
        var paymentAccount = await PaymentAccountsService.RequireActiveCompatibleAccountAsync(
            db, entity.PaymentAccountId, typedMethod, ct).ConfigureAwait(false);

        entity.PaymentMethod        = Entities.PaymentMethodExtensions.ToDisplayString(typedMethod);
        entity.PaidFromAccountName  = paymentAccount.Name;
        entity.PaymentAccountName   = paymentAccount.Name;
        entity.PaymentAccountId     = paymentAccount.Id;

        // Validation runs only after the account step because it requires PaymentMethod and
        // PaidFromAccountName, which that step fills.
        ValidateCreate(entity);

        db.ExpenseVouchers.Add(entity);
        // The voucher is saved on its own first, so it stays stored even if the installment step
        // below fails; after this save entity.Id holds the generated key that the event uses.
        await db.SaveChangesAsync(ct);

        // Only legal or customer expenses that have a customer and a positive amount add to that
        // customer's dues; any exception in that block is caught and leaves this flag false.
        bool customerUpdated = false;

        // زيادة المستحق في أقساط العقود المرتبطة بالعميل عند الصرف عليه
        if (entity.CustomerId.HasValue && entity.TotalAmount > 0 &&
           (entity.Category == Entities.VoucherCategory.LegalExpense ||
            entity.Category == Entities.VoucherCategory.CustomerExpense))
        {
            // The installment chosen is the one with the earliest due date across all of the
            // customer's contracts that is not canceled and still has AmountPaid below AmountDue.
            try
            {
                // نبحث عن أقدم قسط غير ملغى وغير مدفوع بالكامل لهذا العميل
                var legalInstallment = await db.PaymentTransactions
                    .Join(db.Contracts,
                          pt => pt.ContractId,
                          c => c.Id,
                          (pt, c) => new { pt, c })
                    .Where(x => x.c.CustomerId == entity.CustomerId.Value &&
                                !x.pt.IsCanceled &&
                                x.pt.AmountPaid < x.pt.AmountDue)
                    .OrderBy(x => x.pt.DueDate)
                    .Select(x => x.pt)
                    .FirstOrDefaultAsync(ct);

                if (legalInstallment != null)
                {
                    // Example: a 1500 voucher on an installment due 10000 raises it to 11000. The
                    // note is appended to any existing notes, or stored without its leading space
                    // when there were none; N0 prints the amount without decimals.
                    legalInstallment.AmountDue += entity.TotalAmount; // زيادة الإجمالي المستحق
                    var extraNote = $" [إضافة {entity.TotalAmount:N0} مقابل سند صرف {entity.VoucherNo}]";
                    if (!string.IsNullOrEmpty(legalInstallment.Notes))
                        legalInstallment.Notes += extraNote;
                    else
                        legalInstallment.Notes = extraNote.Trim();

                    // The installment was loaded as tracked, so this second save writes its
                    // change; customerUpdated is set only after that save succeeds.
                    db.PaymentTransactions.Update(legalInstallment);
                    await db.SaveChangesAsync(ct);
                    customerUpdated = true;
                }
            }
            catch (Exception)
            {
                // نتجاهل الخطأ دون تعطيل الحفظ الأساسي
            }
        }

        // The created event is raised whether or not an installment changed; CustomersChanged
        // follows only when one did.
        AppEvents.RaiseExpenseVoucherCreated(new ExpenseVoucherCreatedEvent
        {
            ExpenseVoucherId = entity.Id,
            VoucherNo = entity.VoucherNo,
            Amount = entity.TotalAmount,
            VoucherDate = entity.VoucherDate
        });

        if (customerUpdated)
        {
            AppEvents.RaiseCustomersChanged();
        }
    }

    /// <summary>
    /// يُعلّم سند الصرف كمُرحّل ويسجّل وقت الترحيل والمستخدم الذي قام به.
    /// </summary>
    public async Task PostExpenseVoucherAsync(int voucherId, CancellationToken ct = default)
    {
        var auth = AuthService.GetCurrentUser() ?? throw new UnauthorizedAccessException("غير مسجّل الدخول.");

        // التحقق من الصلاحيات
        if (!auth.IsAdmin && !auth.IsSystem && !auth.CanEditAll && !auth.HasPermission("Finance.Payments.Post"))
            throw new UnauthorizedAccessException("غير مصرح: لا تملك صلاحية ترحيل سندات الصرف.");

        // A non-positive id or a missing voucher returns without error, while a voucher already
        // flagged as posted or holding status Posted throws, so a voucher is posted only once.
        if (voucherId <= 0)
            return;

        using var db = AppDbContextFactory.CreateDbContext();
        var entry = await db.ExpenseVouchers
            .FirstOrDefaultAsync(x => x.Id == voucherId, ct);

        if (entry == null)
            return;

        if (entry.IsPosted || string.Equals(entry.Status, "Posted", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("هذا السند مُرحّل بالفعل.");

        // IsPosted and the Posted status are set together because both are treated as posted
        // markers, here and in the update path.
        entry.IsPosted     = true;
        entry.PostedAtUtc  = DateTime.UtcNow;
        entry.PostedByUserId = auth.UserId;
        entry.Status       = "Posted";

        db.ExpenseVouchers.Update(entry);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Carries the editable fields; unlike the entity, it holds PaymentMethod as the enum, which
    /// the update converts to display text before storing.
    /// </summary>
    public sealed class UpdateExpenseVoucherRequest
    {
        public DateTime VoucherDate { get; init; }
        public VoucherCategory Category { get; init; }
        public decimal TotalAmount { get; init; }
        public string Description { get; init; } = string.Empty;
        public PaymentMethod PaymentMethod { get; init; }
        public int PaymentAccountId { get; init; }
        public string? SupplierName { get; init; }
        public int? CustomerId { get; init; }
        public int? LegalCaseId { get; init; }
        public int? EmployeeId { get; init; }
        public string? InternalNotes { get; init; }
    }

    public async Task UpdateExpenseVoucherAsync(int voucherId, UpdateExpenseVoucherRequest request, CancellationToken ct = default)
    {
        // Checks run in order: id, request, login, sysroot username, field rules, then database
        // lookups, so bad input fails before a context is opened.
        if (voucherId <= 0)
            throw new ValidationException("معرّف سند الصرف غير صالح.");

        if (request is null)
            throw new ArgumentNullException(nameof(request));

        var auth = AuthService.GetCurrentUser() ?? throw new UnauthorizedAccessException("غير مسجّل الدخول.");

        if (!IsSysRootUser(auth))
            throw new UnauthorizedAccessException("تعديل سندات الصرف متاح لمستخدم sysroot فقط.");

        ValidateUpdate(request);

        using var db = AppDbContextFactory.CreateDbContext();
        var entity = await db.ExpenseVouchers.FirstOrDefaultAsync(x => x.Id == voucherId, ct);
        if (entity == null)
            throw new InvalidOperationException("سند الصرف غير موجود.");

        // حماية من تعديل سند مُرحّل محاسبياً: مسموح لمستخدم sysroot فقط.
        if (entity.IsPosted || string.Equals(entity.Status, "Posted", StringComparison.OrdinalIgnoreCase))
        {
            if (!IsSysRootUser(auth))
                throw new InvalidOperationException("لا يمكن تعديل سند صرف مُرحّل.");
        }

        // التحقق من وجود حساب الصرف والتوافق مع طريقة الدفع
        var paymentAccount = await PaymentAccountsService.RequireActiveCompatibleAccountAsync(
            db, request.PaymentAccountId, request.PaymentMethod, ct).ConfigureAwait(false);

        // التحقق من وجود العميل
        if (request.CustomerId.HasValue)
        {
            var customerExists = await db.Customers.AsNoTracking().AnyAsync(x => x.Id == request.CustomerId.Value, ct);
            if (!customerExists) throw new ValidationException("العميل المحدد غير موجود.");
        }

        // التحقق من وجود الموظف
        if (request.EmployeeId.HasValue)
        {
            var employeeExists = await db.Employees.AsNoTracking().AnyAsync(x => x.Id == request.EmployeeId.Value, ct);
            if (!employeeExists) throw new ValidationException("الموظف المحدد غير موجود.");
        }

        // تحقق الاتساق بين العميل والقضية
        if (request.LegalCaseId.HasValue)
        {
            // When both a case and a customer are given, the case's CustomerId must equal the
            // chosen customer; a case given without a customer passes after the existence check
            // alone.
            var legalCase = await db.LegalCases
                .AsNoTracking()
                .Where(x => x.Id == request.LegalCaseId.Value)
                .Select(x => new { x.Id, x.CustomerId })
                .FirstOrDefaultAsync(ct);

            if (legalCase is null) throw new ValidationException("القضية المحددة غير موجودة.");
            if (request.CustomerId.HasValue && legalCase.CustomerId != request.CustomerId.Value)
                throw new ValidationException("القضية المحددة لا تتبع العميل المختار.");
        }

        // Only the date part is stored, dropping any time of day; Description is trimmed, and
        // blank optional texts become null.
        entity.VoucherDate = request.VoucherDate.Date;
        entity.Category = request.Category;
        entity.TotalAmount = request.TotalAmount;
        entity.PaymentMethod = Entities.PaymentMethodExtensions.ToDisplayString(request.PaymentMethod);  // ← نخزن نص العرض
        entity.PaymentAccountId = paymentAccount.Id;
        entity.PaymentAccountName = paymentAccount.Name;
        entity.PaidFromAccountName = paymentAccount.Name;
        entity.Description = request.Description.Trim();
        entity.SupplierName = NormalizeOptional(request.SupplierName);
        entity.CustomerId = request.CustomerId;
        entity.LegalCaseId = request.LegalCaseId;
        entity.EmployeeId = request.EmployeeId;
        entity.InternalNotes = NormalizeOptional(request.InternalNotes);

        // The entity was loaded as tracked, so SaveChanges writes only the columns whose values
        // changed.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// يرجع تسلسل السند التالي للشهر المحدد:
    /// آخر رقم سند في الشهر (بالترتيب التنازلي) + 1، أو 50 إن لم يوجد سند.
    /// </summary>
    public async Task<int> GetNextVoucherSequenceAsync(int prefixYear, int month, CancellationToken ct = default)
    {
        // Example: year 2026 and month 3 give the prefix 202603; if the highest stored number
        // starting with it is 20260357, the remainder 57 parses and 58 is returned.
        var prefix = $"{prefixYear}{month:D2}"; // مثال: "202603" لشهر مارس 2026
        
        using var db = AppDbContextFactory.CreateDbContext();
        
        // آخر رقم سند في الشهر بالترتيب التنازلي
        var lastVoucherNo = await db.ExpenseVouchers
            .AsNoTracking()
            .Where(v => v.VoucherNo.StartsWith(prefix))
            .OrderByDescending(v => v.VoucherNo.Length)
            .ThenByDescending(v => v.VoucherNo)
            .Select(v => v.VoucherNo)
            .FirstOrDefaultAsync(ct);

        // لا يوجد سندات في هذا الشهر → ابدأ من 50
        if (string.IsNullOrWhiteSpace(lastVoucherNo) || lastVoucherNo.Length <= prefix.Length)
            return 50;

        // A last number no longer than the prefix, or one whose remainder isn't an integer, yields
        // 50, the same as a month with no vouchers.
        if (int.TryParse(lastVoucherNo.Substring(prefix.Length), out var seq))
            return seq + 1;

        return 50;
    }

    /// <summary>
    /// An id-and-name pair for lookup lists; the query projections use the parameterless
    /// constructor with the init setters, and the two-argument one serves direct construction.
    /// </summary>
    public sealed class LookupItemDto
    {
        public int Id { get; init; }
        public string DisplayName { get; init; } = string.Empty;

        public LookupItemDto()
        {
        }

        public LookupItemDto(int id, string displayName)
        {
            Id = id;
            DisplayName = displayName;
        }
    }

    public async Task<IReadOnlyList<LookupItemDto>> GetCustomersLiteAsync(CancellationToken ct = default)
    {
        var auth = AuthService.GetCurrentUser() ?? throw new UnauthorizedAccessException("غير مسجّل الدخول.");
        var userId = auth.UserId;

        using var db = AppDbContextFactory.CreateDbContext();
        var isAdminLike = await IsAdminLikeAsync(db, userId, ct);

        var q = db.Customers.AsNoTracking();

        // Team managers are treated like admin-like users here and see every customer; other
        // non-admin users see only customers whose primary lawyer they are.
        if (!isAdminLike && userId > 0)
        {
            // مدير الفريق يرى جميع العملاء
            if (await IsTeamManagerAsync(db, userId, ct) == false)
            {
                q = q.Where(c => c.PrimaryLawyerUserId == userId);
            }
        }

        return await q
            .OrderBy(x => x.Name)
            .Select(x => new LookupItemDto { Id = x.Id, DisplayName = x.Name })
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<LookupItemDto>> GetLegalCasesLiteAsync(CancellationToken ct = default)
    {
        var auth = AuthService.GetCurrentUser() ?? throw new UnauthorizedAccessException("غير مسجّل الدخول.");
        var userId = auth.UserId;

        using var db = AppDbContextFactory.CreateDbContext();
        var isAdminLike = await IsAdminLikeAsync(db, userId, ct);

        var q = db.LegalCases.AsNoTracking();

        if (!isAdminLike && userId > 0)
        {
            // Non-admin users see cases where they are the primary lawyer or the creator; unlike
            // the voucher list, being the lawyer of a case's customer doesn't grant access.
            q = q.Where(x => x.PrimaryLawyerUserId == userId || x.CreatedByUserId == userId);
        }

        return await q
            .OrderBy(x => x.CaseNumber)
            .Select(x => new LookupItemDto { Id = x.Id, DisplayName = x.CaseNumber })
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<LookupItemDto>> GetLegalCasesLiteByCustomerAsync(int customerId, CancellationToken ct = default)
    {
        var auth = AuthService.GetCurrentUser() ?? throw new UnauthorizedAccessException("غير مسجّل الدخول.");
        var userId = auth.UserId;

        using var db = AppDbContextFactory.CreateDbContext();
        var isAdminLike = await IsAdminLikeAsync(db, userId, ct);

        // The customer filter always applies, and the same lawyer-or-creator rule as in the full
        // case list is added on top.
        var q = db.LegalCases.AsNoTracking().Where(x => x.CustomerId == customerId);

        if (!isAdminLike && userId > 0)
        {
            q = q.Where(x => x.PrimaryLawyerUserId == userId || x.CreatedByUserId == userId);
        }

        return await q
            .OrderBy(x => x.CaseNumber)
            .Select(x => new LookupItemDto { Id = x.Id, DisplayName = x.CaseNumber })
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<LookupItemDto>> GetEmployeesLiteAsync(CancellationToken ct = default)
    {
        // The auth lookup only ensures someone is signed in; the employee list is the same for
        // every user.
        var auth = AuthService.GetCurrentUser() ?? throw new UnauthorizedAccessException("غير مسجّل الدخول.");

        using var db = AppDbContextFactory.CreateDbContext();

        // Only SQL Server error 208 is turned into an empty list; any other database error still
        // propagates to the caller.
        try
        {
            return await db.Employees
                .AsNoTracking()
                .OrderBy(x => x.FullName)
                .Select(x => new LookupItemDto { Id = x.Id, DisplayName = x.FullName })
                .ToListAsync(ct);
        }
        catch (Microsoft.Data.SqlClient.SqlException sqlEx) when (sqlEx.Number == 208)
        {
            // جدول الموظفين غير موجود بعد
            return Array.Empty<LookupItemDto>();
        }
    }

    // -------------------- صلاحيات/خطوط حماية --------------------

    private static async Task<bool> IsAdminLikeAsync(AppDbContext db, int userId, CancellationToken ct)
    {
        // Role names are trimmed and lower-cased before comparison, so "Admin " and "ADMIN" both
        // match. Any failure, including a database error, returns false, which leaves the caller's
        // row filters in force.
        try
        {
            if (userId <= 0) return false;

            var roleNames = await db.UserRoles
                .AsNoTracking()
                .Where(ur => ur.UserId == userId)
                .Join(db.Roles.AsNoTracking(), ur => ur.RoleId, r => r.Id, (ur, r) => r.Name)
                .ToListAsync(ct);

            foreach (var roleName in roleNames)
            {
                var name = (roleName ?? string.Empty).Trim().ToLowerInvariant();
                if (name == "sysadmin" || name == "admin" || name == "accountant" || name == "finance.accountant") return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs the same role query as the admin check but matches the team-manager names
    /// case-insensitively; errors likewise return false.
    /// </summary>
    private static async Task<bool> IsTeamManagerAsync(AppDbContext db, int userId, CancellationToken ct)
    {
        try
        {
            if (userId <= 0) return false;

            var roleNames = await db.UserRoles
                .AsNoTracking()
                .Where(ur => ur.UserId == userId)
                .Join(db.Roles.AsNoTracking(), ur => ur.RoleId, r => r.Id, (ur, r) => r.Name)
                .ToListAsync(ct);

            foreach (var roleName in roleNames)
            {
                var name = (roleName ?? string.Empty).Trim();
                if (string.Equals(name, "team_manager", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "TeamManager", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Creation is allowed for admin, system or edit-all users and for any of the listed accountant
    /// role spellings; posting and editing use different checks.
    /// </summary>
    private static bool CanCreateExpenseVoucher(AuthContext auth)
    {
        if (auth.IsAdmin || auth.IsSystem || auth.CanEditAll) return true;
        return auth.HasRole("Finance.Accountant") ||
               auth.HasRole("accountant") || auth.HasRole("Accountant") || auth.HasRole("Finance.Accountant");
    }

    /// <summary>
    /// Grants the same users as the create check, plus anyone holding the Finance.Payments.Edit
    /// permission.
    /// </summary>
    private static bool CanEditExpenseVoucher(AuthContext auth)
    {
        if (auth.IsAdmin || auth.IsSystem || auth.CanEditAll) return true;

        return auth.HasPermission("Finance.Payments.Edit") ||
               auth.HasRole("Finance.Accountant") ||
               auth.HasRole("accountant") || auth.HasRole("Accountant") || auth.HasRole("Finance.Accountant");
    }

    /// <summary>
    /// Identifies sysroot by username alone, trimmed and compared case-insensitively, so " SysRoot"
    /// matches; a null context or username gives false.
    /// </summary>
    private static bool IsSysRootUser(AuthContext? auth)
    {
        return auth is not null &&
               string.Equals(auth.Username?.Trim(), "sysroot", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Field rules for edits that need no database. The amount must be positive and the enums must
    /// be defined values; the required links depend on the category, so for example SalaryPayment
    /// needs an employee and only LegalExpense may carry a case.
    /// </summary>
    private static void ValidateUpdate(UpdateExpenseVoucherRequest request)
    {
        if (request.VoucherDate == default)
            throw new ValidationException("تاريخ سند الصرف مطلوب.");
        if (!Enum.IsDefined(typeof(VoucherCategory), request.Category))
            throw new ValidationException("نوع الصرف غير صالح.");
        if (request.TotalAmount <= 0)
            throw new ValidationException("المبلغ يجب أن يكون أكبر من صفر.");
        if (!Enum.IsDefined(typeof(PaymentMethod), request.PaymentMethod))
            throw new ValidationException("طريقة الدفع غير صالحة.");
        if (request.PaymentAccountId <= 0)
            throw new ValidationException("حساب الصرف مطلوب.");
        if (string.IsNullOrWhiteSpace(request.Description))
            throw new ValidationException("البيان أو الوصف مطلوب.");
        if (RequiresFreeTextBeneficiary(request.Category) && string.IsNullOrWhiteSpace(request.SupplierName))
            throw new ValidationException("اسم المستفيد أو الجهة مطلوب.");
        if (RequiresCustomer(request.Category) && !request.CustomerId.HasValue)
            throw new ValidationException("العميل مطلوب لهذا النوع من الصرف.");
        if (RequiresEmployee(request.Category) && !request.EmployeeId.HasValue)
            throw new ValidationException("الموظف مطلوب لهذا النوع من الصرف.");
        if (request.Category != VoucherCategory.LegalExpense && request.LegalCaseId.HasValue)
            throw new ValidationException("ربط القضية متاح للمصاريف القضائية فقط.");
    }

    /// <summary>
    /// Lists the categories that need a free-text beneficiary in SupplierName; this helper and the
    /// two below are used only by ValidateUpdate, so creation enforces fewer category links.
    /// </summary>
    private static bool RequiresFreeTextBeneficiary(VoucherCategory category) =>
        category is VoucherCategory.GeneralExpense or VoucherCategory.GovernmentExpense;

    private static bool RequiresCustomer(VoucherCategory category) =>
        category is VoucherCategory.CustomerExpense;

    private static bool RequiresEmployee(VoucherCategory category) =>
        category is VoucherCategory.SalaryPayment or VoucherCategory.Bonus or VoucherCategory.Advance;

    /// <summary>
    /// Blank or whitespace-only input becomes null and other text is trimmed, so "  x  " becomes
    /// "x".
    /// </summary>
    private static string? NormalizeOptional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Creation requires a voucher number, date, defined category, method text, account id,
    /// positive amount, currency and account name; among category links, only SalaryPayment's
    /// employee is enforced.
    /// </summary>
    private static void ValidateCreate(ExpenseVoucher e)
    {
        if (e == null)
            throw new ArgumentNullException(nameof(e));

        if (string.IsNullOrWhiteSpace(e.VoucherNo))
            throw new ValidationException("رقم السند مطلوب.");

        if (e.VoucherDate == default)
            throw new ValidationException("تاريخ السند مطلوب.");

        if (!Enum.IsDefined(typeof(VoucherCategory), e.Category))
            throw new ValidationException("نوع الصرف مطلوب.");

        if (string.IsNullOrWhiteSpace(e.PaymentMethod))
            throw new ValidationException("طريقة الدفع مطلوبة.");

        if (!e.PaymentAccountId.HasValue)
            throw new ValidationException("حساب الصرف مطلوب.");

        if (e.TotalAmount <= 0)
            throw new ValidationException("المبلغ يجب أن يكون أكبر من صفر.");

        if (string.IsNullOrWhiteSpace(e.CurrencyCode))
            throw new ValidationException("العملة مطلوبة.");

        if (string.IsNullOrWhiteSpace(e.PaidFromAccountName))
            throw new ValidationException("الصرف من مطلوب.");

        if (string.IsNullOrWhiteSpace(e.Description))
            throw new ValidationException("الوصف مطلوب.");

        if (e.Category == VoucherCategory.SalaryPayment && !e.EmployeeId.HasValue)
            throw new ValidationException("الموظف مطلوب عند نوع الصرف رواتب.");
    }
}
