/*
 * Builds, posts, reverses and deletes monthly payroll runs through the EF Core context, and every
 * public method checks permissions before doing anything else. CreateRunAsync reads employees and
 * that month's posted expense vouchers. It prorates each employee's pay from the hire date,
 * subtracts advances and custody settlements, and saves the run with all its lines in one
 * SaveChanges. PostAsync turns each line with positive net pay into a salary payment voucher whose
 * InternalNotes carries an "AUTO:PAYROLL_RUN:{id}" marker, and UnpostAsync finds vouchers by that
 * same marker and removes them. DeleteRunAsync refuses posted runs, so a posted run must be
 * unposted first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Services
{
    /// <summary>
    /// إدارة مسيرات الرواتب (Payroll Runs):
    /// - إنشاء مسير لشهر/سنة من بيانات الموظفين النشطين.
    /// - حساب الأجر الشهري (قابل للتعديل لاحقاً في شاشة الرواتب).
    /// - ترحيل المسير إلى سندات صرف تلقائية (SalaryPayment) وإشعار نظام عبر AppEvents.
    /// </summary>
    public sealed class PayrollService
    {
        /// <summary>
        /// Every public method reads and saves through this single context, and an EF Core context
        /// does not support concurrent operations, so calls on one instance must not overlap.
        /// </summary>
        private readonly AppDbContext _db;

        /// <summary>
        /// An auth context passed here takes precedence over the globally current user in GetCtx.
        /// </summary>
        public PayrollService(AppDbContext db, AuthContext auth)
        {
            _db = db;
            _auth = auth;
        }

        /// <summary>
        /// When this is null, GetCtx falls back to AuthService's current user.
        /// </summary>
        private readonly AuthContext? _auth;

        /// <summary>
        /// If AuthService throws, the result is null, so every permission and role check below
        /// returns false and the Ensure methods throw UnauthorizedAccessException.
        /// </summary>
        private AuthContext? GetCtx()
        {
            if (_auth != null) return _auth;
            try { return AuthService.GetCurrentUser(); }
            catch { return null; }
        }

        /// <summary>
        /// Finds a type named exactly PermissionCatalog in this assembly, then its nested type and
        /// static field, and returns the field's value if it is a string. Any missing piece or
        /// reflection error gives null, and callers then fall back to a hard-coded "PayrollRuns.X"
        /// key. For example, ("PayrollRuns", "Post") reads PermissionCatalog.PayrollRuns.Post.
        /// </summary>
        private static string? GetPermissionKeyFromCatalog(string nestedTypeName, string constName)
        {
            if (string.IsNullOrWhiteSpace(nestedTypeName)) return null;
            if (string.IsNullOrWhiteSpace(constName)) return null;

            try
            {
                // Matches on the simple type name regardless of namespace, and the assembly's
                // types are scanned again on every permission check.
                var catalogType = typeof(PayrollService).Assembly.GetTypes()
                    .FirstOrDefault(t => string.Equals(t.Name, "PermissionCatalog", StringComparison.Ordinal));
                if (catalogType == null) return null;

                var nested = catalogType.GetNestedType(nestedTypeName, BindingFlags.Public | BindingFlags.NonPublic);
                if (nested == null) return null;

                var field = nested.GetField(constName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null) return null;

                return field.GetValue(null) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// Case-insensitive membership test against the user's permission list. A null context,
        /// blank key or null list gives false, and so does any exception thrown while enumerating.
        /// </summary>
        private static bool HasPermission(AuthContext? ctx, string permissionKey)
        {
            if (ctx == null) return false;
            if (string.IsNullOrWhiteSpace(permissionKey)) return false;

            try
            {
                if (ctx.Permissions != null && ctx.Permissions.Contains(permissionKey, StringComparer.OrdinalIgnoreCase))
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// A user counts as admin through either the IsAdmin flag or a role named "Admin", compared
        /// case-insensitively.
        /// </summary>
        private static bool IsAdminLike(AuthContext? ctx)
        {
            if (ctx == null) return false;
            if (ctx.IsAdmin) return true;

            if (ctx.Roles != null && ctx.Roles.Any(r => string.Equals(r, "Admin", StringComparison.OrdinalIgnoreCase)))
                return true;

            return false;
        }

        /// <summary>
        /// Either of the two accountant role names matches, case-insensitively; a null role list
        /// gives false.
        /// </summary>
        private static bool IsAccountant(AuthContext? ctx)
        {
            if (ctx == null) return false;
            if (ctx.Roles != null)
            {
                foreach (var r in ctx.Roles)
                {
                    if (string.Equals(r, "Accountant", StringComparison.OrdinalIgnoreCase)) return true;
                    if (string.Equals(r, "Finance.Accountant", StringComparison.OrdinalIgnoreCase)) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Every Ensure method uses the same order: the specific permission key first, then the
        /// admin or accountant role as a fallback, and it throws only when both fail. An admin or
        /// accountant therefore passes even without the specific permission.
        /// </summary>
        private void EnsureCanView()
        {
            var ctx = GetCtx();
            var key = GetPermissionKeyFromCatalog("PayrollRuns", "View") ?? "PayrollRuns.View";
            if (HasPermission(ctx, key)) return;
            if (IsAdminLike(ctx) || IsAccountant(ctx)) return;
            throw new UnauthorizedAccessException("صلاحية عرض المسيرات مرفوضة.");
        }

        private void EnsureCanCreate()
        {
            var ctx = GetCtx();
            var key = GetPermissionKeyFromCatalog("PayrollRuns", "Create") ?? "PayrollRuns.Create";
            if (HasPermission(ctx, key)) return;
            if (IsAdminLike(ctx) || IsAccountant(ctx)) return;
            throw new UnauthorizedAccessException("صلاحية إنشاء المسير مرفوضة.");
        }

        private void EnsureCanPost()
        {
            var ctx = GetCtx();
            var key = GetPermissionKeyFromCatalog("PayrollRuns", "Post") ?? "PayrollRuns.Post";
            if (HasPermission(ctx, key)) return;
            if (IsAdminLike(ctx) || IsAccountant(ctx)) return;
            throw new UnauthorizedAccessException("صلاحية ترحيل المسير مرفوضة.");
        }

        /// <summary>
        /// Unpost can be granted three ways, checked in order: the Unpost key, the Post key, then
        /// the admin or accountant roles.
        /// </summary>
        private void EnsureCanUnpost()
        {
            var ctx = GetCtx();
            var key = GetPermissionKeyFromCatalog("PayrollRuns", "Unpost") ?? "PayrollRuns.Unpost";
            if (HasPermission(ctx, key)) return;

            // Allow Post permission to unpost if Unpost isn't defined (backward compatibility)
            var postKey = GetPermissionKeyFromCatalog("PayrollRuns", "Post") ?? "PayrollRuns.Post";
            if (HasPermission(ctx, postKey)) return;

            if (IsAdminLike(ctx) || IsAccountant(ctx)) return;
            throw new UnauthorizedAccessException("صلاحية إلغاء ترحيل المسير مرفوضة.");
        }

        private void EnsureCanDelete()
        {
            var ctx = GetCtx();
            var key = GetPermissionKeyFromCatalog("PayrollRuns", "Delete") ?? "PayrollRuns.Delete";
            if (HasPermission(ctx, key)) return;
            if (IsAdminLike(ctx) || IsAccountant(ctx)) return;
            throw new UnauthorizedAccessException("صلاحية حذف المسير مرفوضة.");
        }

        /// <summary>
        /// جلب قائمة المسيرات (ويُفضّل استخدام بند سنة/شهر للعرض في الواجهة).
        /// </summary>
        public async Task<IReadOnlyList<PayrollRun>> GetRunsAsync(int? year = null, int? month = null, bool includeLines = false, CancellationToken ct = default)
        {
            // The year and month filters are optional and combine. With neither filter, every run
            // is returned, newest period first, and Id descending orders runs within the same
            // month. Lines are included only when includeLines is true.
            EnsureCanView();
            IQueryable<PayrollRun> q = _db.PayrollRuns;

            if (includeLines)
                q = q.Include(x => x.Lines);

            if (year.HasValue)
                q = q.Where(x => x.RunYear == year.Value);

            if (month.HasValue)
                q = q.Where(x => x.RunMonth == month.Value);

            return await q
                .OrderByDescending(x => x.RunYear)
                .ThenByDescending(x => x.RunMonth)
                .ThenByDescending(x => x.Id)
                .ToListAsync(ct);
        }

        /// <summary>
        /// جلب مسير واحد مع بنوده.
        /// </summary>
        public async Task<PayrollRun?> GetRunAsync(int runId, CancellationToken ct = default)
        {
            // Each line's Employee is loaded too, so callers can show names; an unknown id returns
            // null.
            EnsureCanView();
            return await _db.PayrollRuns
                .Include(x => x.Lines)
                .ThenInclude(l => l.Employee)
                .FirstOrDefaultAsync(x => x.Id == runId, ct);
        }

        /// <summary>
        /// إنشاء مسير شهري جديد.
        /// </summary>
        /// <param name="year">سنة المسير</param>
        /// <param name="month">شهر المسير (1..12)</param>
        /// <param name="runDate">تاريخ التنفيذ (افتراضي اليوم)</param>
        /// <param name="title">عنوان المسير (اختياري)</param>
        /// <param name="notes">ملاحظات (اختياري)</param>
        /// <param name="includeInactiveEmployees">تضمين الموظفين غير الناشطين</param>
        public async Task<int> CreateRunAsync(
            int year,
            int month,
            DateTime? runDate = null,
            string? title = null,
            string? notes = null,
            bool includeInactiveEmployees = false,
            CancellationToken ct = default)
        {
            // The permission check runs before argument validation, so an unauthorized caller gets
            // UnauthorizedAccessException even for out-of-range input.
            EnsureCanCreate();

            // Year must be 2000–2100 and month 1–12; out-of-range values throw before any database
            // access.
            if (year < 2000 || year > 2100)
                throw new ArgumentOutOfRangeException(nameof(year));
            if (month < 1 || month > 12)
                throw new ArgumentOutOfRangeException(nameof(month));

            // منع تكرار مسير لنفس الشهر/السنة
            if (await _db.PayrollRuns.AsNoTracking().AnyAsync(x => x.RunYear == year && x.RunMonth == month, ct))
                throw new InvalidOperationException("يوجد مسير رواتب لنفس السنة/الشهر مسبقًا.");

            // The run starts unposted. RunDate defaults to the local date, while CreatedAtUtc is
            // in UTC.
            var run = new PayrollRun
            {
                RunYear = year,
                RunMonth = month,
                RunDate = runDate ?? DateTime.Today,
                Title = title,
                Notes = notes,
                IsPosted = false,
                CreatedAtUtc = DateTime.UtcNow
            };

            // Inactive employees are excluded unless the caller opts in. AsNoTracking is used
            // because only values are copied into the lines.
            var empQuery = _db.Employees.AsNoTracking();
            if (!includeInactiveEmployees)
                empQuery = empQuery.Where(e => e.IsActive);

            // Employees are sorted by name and then grouped by trimmed FullName, keeping the first
            // of each group. A null name becomes an empty string, so employees sharing a trimmed
            // name, including all nameless ones, yield a single line.
            var rawEmployees = await empQuery.OrderBy(e => e.FullName).ToListAsync(ct);
            // Dedupe by fullName (prevents duplicate payroll lines if seed created duplicates)
            var employees = rawEmployees
                .GroupBy(e => (e.FullName ?? "").Trim())
                .Select(g => g.First())
                .ToList();

            // عدد أيام الشهر
            var startDate = new DateTime(year, month, 1);
            // Midnight of the last calendar day of the month; the voucher query above uses this as
            // its inclusive upper bound.
            var endDate = startDate.AddMonths(1).AddDays(-1);

            // جلب السندات المالية للشهر الحالي لتحديد الاستقطاعات
            var vouchers = await _db.ExpenseVouchers
                .AsNoTracking()
                .Where(v => v.VoucherDate >= startDate && v.VoucherDate <= endDate &&
                            v.EmployeeId != null &&
                            (v.IsPosted || v.Status == "Posted"))
                .ToListAsync(ct);

            // The vouchers loaded above are this month's posted vouchers (by flag or by status)
            // that are tied to an employee; they are loaded once and filtered per employee in
            // memory. This set skips any employee id seen a second time.
            var employeeIds = new HashSet<int>();

            foreach (var e in employees)
            {
                if (employeeIds.Contains(e.Id)) continue;
                employeeIds.Add(e.Id);

                // The proration denominator, 28 to 31 depending on the month and year.
                var daysInMonth = DateTime.DaysInMonth(year, month);
                
                // تحديد أيام العمل الفعلية في هذا الشهر للموظف
                var empStartDate = e.HireDate.Date;
                // Proration starts at the later of the hire date and the first of the month. It
                // always runs to month end, because no leaving date is used.
                var effectiveStartDate = empStartDate > startDate ? empStartDate : startDate;
                var effectiveEndDate = endDate; // إلى آخر الشهر
                
                // A hire date after month end means no line is created for that employee.
                if (effectiveStartDate > effectiveEndDate) continue; // لم يعمل خلال هذا الشهر

                // An inclusive day count. In a 30-day month, an employee hired on day 11 gets (30
                // - 11) + 1 = 20 worked days; an employee hired before the month gets all 30.
                var workedDays = (effectiveEndDate - effectiveStartDate).Days + 1;
                // After the check above, workedDays is at least 1, so this check never skips
                // anyone.
                if (workedDays <= 0) continue;

                // Continuing the example, 20/30 gives about 0.6667, so a base salary of 9,000
                // becomes 6,000.00 after rounding.
                var ratio = (decimal)workedDays / daysInMonth;
                // Each component is rounded to 2 decimals separately, with midpoints away from
                // zero. The sum of the rounded parts can therefore differ by a few hundredths from
                // prorating the total pay at once.
                var baseSalary = decimal.Round(e.BaseSalary * ratio, 2, MidpointRounding.AwayFromZero);
                var housing = decimal.Round(e.HousingAllowance * ratio, 2, MidpointRounding.AwayFromZero);
                var transport = decimal.Round(e.TransportationAllowance * ratio, 2, MidpointRounding.AwayFromZero);
                var other = decimal.Round(e.OtherAllowances * ratio, 2, MidpointRounding.AwayFromZero);

                // احتساب الاستقطاعات
                var empVouchers = vouchers.Where(v => v.EmployeeId == e.Id).ToList();
                // Commissions and rewards are always zero here, as are overtime and the social
                // security, absence and penalty deductions set on the line below.
                var commision = 0m;
                var rewards = 0m;
                // Custody handovers and advances are summed by absolute value, so a negative
                // voucher amount still counts as a deduction; an employee with no such vouchers
                // gets 0.
                var custodySettlement = empVouchers
                    .Where(v => v.Category == VoucherCategory.CustodyHandover)
                    .Sum(v => Math.Abs(v.TotalAmount));
                var advances = empVouchers
                    .Where(v => v.Category == VoucherCategory.Advance)
                    .Sum(v => Math.Abs(v.TotalAmount));

                var line = new PayrollRunLine
                {
                    EmployeeId = e.Id,
                    BaseSalary = baseSalary,
                    HousingAllowance = housing,
                    TransportationAllowance = transport,
                    OtherAllowances = other,
                    OvertimeAmount = 0m,
                    Commissions = commision,
                    Rewards = rewards,
                    SocialSecurityDeduction = 0m,
                    AbsenceDeduction = 0m,
                    PenaltiesDeduction = 0m,
                    AdvancesDeduction = advances,
                    CustodySettlementDeduction = custodySettlement,
                    Notes = ""
                };
                // Only nonzero deductions are noted, formatted with N0 so they show without
                // decimals; with neither deduction, Notes stays an empty string.
                var lineNotes = new List<string>();
                if (advances > 0) lineNotes.Add($"سلف: {advances:N0}");
                if (custodySettlement > 0) lineNotes.Add($"تسوية عهد: {custodySettlement:N0}");

                if (lineNotes.Any()) line.Notes = string.Join(" | ", lineNotes);

                // NetPay can be negative when advances and custody settlements exceed the prorated
                // earnings. PostAsync later skips such lines.
                line.TotalEarnings = line.BaseSalary + line.HousingAllowance + line.TransportationAllowance + line.OtherAllowances + line.OvertimeAmount + line.Commissions + line.Rewards;
                line.TotalDeductions = line.SocialSecurityDeduction + line.AbsenceDeduction + line.PenaltiesDeduction + line.AdvancesDeduction + line.CustodySettlementDeduction;
                line.NetPay = line.TotalEarnings - line.TotalDeductions;

                // Lines are attached to the run in memory, so the single SaveChanges below inserts
                // the run and all its lines together, and run.Id is filled only after that save.
                run.Lines.Add(line);
            }

            _db.PayrollRuns.Add(run);
            await _db.SaveChangesAsync(ct);
            return run.Id;
        }

        /// <summary>
        /// ترحيل المسير: إنشاء سندات صرف تلقائية (سند لكل موظف) ثم تعليم المسير كمُرحّل.
        /// </summary>
        public async Task PostAsync(int runId, PaymentMethod paymentMethod, int? paymentAccountId = null, CancellationToken ct = default)
        {
            // The whole delegate, transaction included, runs inside the provider's execution
            // strategy, so a retry replays every step from reloading the run.
            EnsureCanPost();
            await _db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
                await using var tx = await _db.Database.BeginTransactionAsync(ct);
                try
                {
                    var run = await _db.PayrollRuns
                        .Include(x => x.Lines).ThenInclude(l => l.Employee)
                        .FirstOrDefaultAsync(x => x.Id == runId, ct);

                    if (run == null) throw new InvalidOperationException("مسير الرواتب غير موجود.");
                    // An already-posted run returns without error and without committing anything.
                    if (run.IsPosted) return;
                    if (run.Lines == null || run.Lines.Count == 0) throw new InvalidOperationException("لا يمكن الترحيل: لا توجد بنود داخل المسير.");

                    // secondary idempotency guard
                    var autoKey = $"AUTO:PAYROLL_RUN:{run.Id}";
                    // A marker check against double posting: if any voucher already carries this
                    // run's marker, the run is only flagged posted with an "EV:EXISTS" note, and
                    // no new vouchers are created.
                    var anyAuto = await _db.ExpenseVouchers.AnyAsync(x => x.InternalNotes != null && x.InternalNotes.Contains(autoKey), ct);
                    if (anyAuto)
                    {
                        TryAppendNotes(run, $"EV:EXISTS");
                        run.IsPosted = true;
                        await _db.SaveChangesAsync(ct);
                        await tx.CommitAsync(ct);
                        return;
                    }

                    var ctx = GetCtx();
                    // A missing user or a non-positive user id throws here, before any voucher is
                    // built, and the catch below rolls back.
                    int createdByUserId = GetCurrentUserIdOrThrow(ctx);

                    var desc = run.Title ?? "مسير رواتب";
                    // The account is resolved from the optional id and the payment method.
                    // Anything this call throws propagates through the rollback below.
                    var paymentAccount = await PaymentAccountsService
                        .RequireActiveCompatibleAccountAsync(_db, paymentAccountId, paymentMethod, ct).ConfigureAwait(false);
                    var paymentMethodStr = paymentMethod.ToDisplayString();

                    var createdVouchers = new List<ExpenseVoucher>();

                    foreach (var line in run.Lines)
                    {
                        var amount = line.NetPay;
                        // Only positive net pay produces a voucher; lines with zero or negative
                        // net pay are skipped without notice.
                        if (amount <= 0m) continue;

                        var empName = line.Employee?.FullName ?? "غير معروف";
                        
                        // VoucherDate is the posting day, not the run's RunDate. InternalNotes
                        // holds the run marker plus the employee id, and UnpostAsync looks the
                        // voucher up by that marker.
                        var v = new ExpenseVoucher
                        {
                            VoucherNo = $"{GenerateVoucherNo(run)}-E{line.EmployeeId}",
                            VoucherDate = DateTime.Today,
                            Category = VoucherCategory.SalaryPayment,
                            TotalAmount = amount,
                            CurrencyCode = "SAR",
                            PaymentMethod = paymentMethodStr,
                            PaidFromAccountName = paymentAccount.Name,
                            PaymentAccountId = paymentAccount.Id,
                            PaymentAccountName = paymentAccount.Name,
                            Description = desc,
                            EmployeeId = line.EmployeeId,
                            SupplierName = empName,
                            Status = "Approved",
                            CreatedByUserId = createdByUserId,
                            CreatedAtUtc = DateTime.UtcNow,
                            InternalNotes = $"{autoKey}|EMP:{line.EmployeeId}"
                        };

                        _db.ExpenseVouchers.Add(v);
                        createdVouchers.Add(v);
                    }

                    // If every line has zero or negative net pay, nothing is created, and this
                    // throw rolls the transaction back.
                    if (createdVouchers.Count == 0)
                        throw new InvalidOperationException("إجمالي المسير يساوي صفر (لا يمكن الترحيل).");

                    // The first save assigns voucher Ids, which the "EV:{id}" notes need. The
                    // second save persists those notes and the posted flag, and both saves happen
                    // inside the same transaction.
                    await _db.SaveChangesAsync(ct); // حفظ لضمان ظهور الـ Ids
                    foreach (var v in createdVouchers) TryAppendNotes(run, $"EV:{v.Id}");

                    run.IsPosted = true;
                    await _db.SaveChangesAsync(ct);
                    await tx.CommitAsync(ct);

                    // Events are raised only after commit, so listeners see vouchers that are
                    // already saved. Exceptions from handlers are swallowed, so the post still
                    // counts as complete.
                    try
                    {
                        foreach (var v in createdVouchers)
                        {
                            AppEvents.RaiseExpenseVoucherCreated(new ExpenseVoucherCreatedEvent
                            {
                                ExpenseVoucherId = v.Id,
                                VoucherNo = v.VoucherNo,
                                Amount = v.TotalAmount,
                                VoucherDate = v.VoucherDate
                            });
                        }
                    }
                    catch { }
                }
                catch
                {
                    // Any failure before commit rolls back and rethrows, and the execution
                    // strategy may then retry the delegate.
                    await tx.RollbackAsync(ct);
                    throw;
                }
            });
        }

        /// <summary>
        /// إلغاء ترحيل المسير عبر حذف سندات الصرف التلقائية المرتبطة به.
        /// </summary>
        public async Task UnpostAsync(int runId, CancellationToken ct = default)
        {
            EnsureCanUnpost();
            await _db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
                await using var tx = await _db.Database.BeginTransactionAsync(ct);
                try
                {
                    // A missing or unposted run is a no-op and raises no error.
                    var run = await _db.PayrollRuns.FirstOrDefaultAsync(x => x.Id == runId, ct);
                    if (run == null) return;
                    if (!run.IsPosted) return;

                    var autoKey = $"AUTO:PAYROLL_RUN:{run.Id}";
                    // Uses the same marker text PostAsync writes, matched as a substring. Vouchers
                    // without the marker stay, and the run is flagged unposted even when no
                    // vouchers are found.
                    var autoVouchers = await _db.ExpenseVouchers
                        .Where(x => x.InternalNotes != null && x.InternalNotes.Contains(autoKey))
                        .ToListAsync(ct);

                    if (autoVouchers.Any())
                    {
                        _db.ExpenseVouchers.RemoveRange(autoVouchers);
                    }

                    // The "EV:" tokens from posting stay in run.Notes. A later post adds only
                    // tokens that are not already present there.
                    run.IsPosted = false;
                    await _db.SaveChangesAsync(ct);
                    await tx.CommitAsync(ct);
                }
                catch
                {
                    await tx.RollbackAsync(ct);
                    throw;
                }
            });
        }

        /// <summary>
        /// حذف مسير (يُمنع الحذف إذا كان مُرحّل).
        /// </summary>
        public async Task DeleteRunAsync(int runId, CancellationToken ct = default)
        {
            // A missing id returns silently and a posted run throws. Lines are removed explicitly
            // along with the run, so one SaveChanges deletes both.
            EnsureCanDelete();
            var run = await _db.PayrollRuns.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == runId, ct);
            if (run == null) return;
            if (run.IsPosted) throw new InvalidOperationException("لا يمكن حذف مسير مُرحّل. قم بإلغاء الترحيل أولاً.");

            if (run.Lines != null && run.Lines.Count > 0)
                _db.PayrollRunLines.RemoveRange(run.Lines);

            _db.PayrollRuns.Remove(run);
            await _db.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Sums NetPay over all lines, negative values included; null Lines gives 0.
        /// </summary>
        private static decimal CalculateRunTotal(PayrollRun run)
        {
            decimal total = 0m;
            if (run.Lines != null)
            {
                foreach (var ln in run.Lines)
                    total += ln.NetPay;
            }
            return total;
        }

        /// <summary>
        /// Produces "title - year/MM", using default text when the title is blank and padding the
        /// month to two digits, so month 3 shows as "/03".
        /// </summary>
        private static string BuildPayrollDescription(PayrollRun run)
        {
            var month = run.RunMonth;
            var year = run.RunYear;
            var title = string.IsNullOrWhiteSpace(run.Title) ? "مسير رواتب" : run.Title!.Trim();
            return $"{title} - {year}/{month:00}";
        }

        /// <summary>
        /// "PAY-" followed by the year, the two-digit month, a dash and the run id. In PostAsync,
        /// run 7 for month 3 with employee 42 becomes "PAY-{year}03-7-E42".
        /// </summary>
        private static string GenerateVoucherNo(PayrollRun run)
        {
            return $"PAY-{run.RunYear}{run.RunMonth:00}-{run.Id}";
        }

        /// <summary>
        /// Keyword match on the lower-cased, trimmed text. Anything containing a cash keyword maps
        /// to "Cash", and everything else, including empty input, maps to "Bank".
        /// </summary>
        private static string MapPaidFromAccountName(string paymentMethod)
        {
            if (string.IsNullOrWhiteSpace(paymentMethod)) return "Bank";
            var p = paymentMethod.Trim().ToLowerInvariant();

            if (p.Contains("cash") || p.Contains("نقد")) return "Cash";
            if (p.Contains("bank") || p.Contains("تحويل") || p.Contains("بنك")) return "Bank";
            return "Bank";
        }

        /// <summary>
        /// Adds the trimmed token after a " | " separator. A null run or blank token does nothing,
        /// and a token already contained anywhere in the notes, compared case-insensitively, is not
        /// added again.
        /// </summary>
        private static void TryAppendNotes(PayrollRun run, string token)
        {
            if (run == null) return;
            if (string.IsNullOrWhiteSpace(token)) return;
            var t = token.Trim();
            if (string.IsNullOrWhiteSpace(run.Notes))
            {
                run.Notes = t;
                return;
            }
            if (!run.Notes.Contains(t, StringComparison.OrdinalIgnoreCase))
                run.Notes = run.Notes + " | " + t;
        }

        /// <summary>
        /// Requires a context with a positive UserId; a null context and a zero or negative id both
        /// throw the same UnauthorizedAccessException.
        /// </summary>
        private static int GetCurrentUserIdOrThrow(AuthContext? ctx)
        {
            if (ctx == null) throw new UnauthorizedAccessException("لم يتم تحديد المستخدم الحالي.");
            if (ctx.UserId <= 0) throw new UnauthorizedAccessException("لم يتم تحديد المستخدم الحالي.");
            return ctx.UserId;
        }
    }
}
