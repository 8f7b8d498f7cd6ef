/*
 * Serves the contracts screens: it reads contracts through an authorization-scoped query, saves
 * new, edited and renewed contracts, keeps each contract's PaymentTransaction instalments in line
 * with its total, issues an advance-payment receipt through FinanceService, stores attachments and
 * writes CSV exports. Reads start from BuildContractsQueryForAuth or BuildCustomersQueryForAuth.
 * Writes and attachment calls first test the AuthContext with IsAdminLike, IsOwnerOfCustomer and
 * IsTeamManagerOverLawyerAsync. A contract save always runs in this order: compute VAT and end
 * date, save the Contract row, then create the receipt and sync instalments, because both need the
 * saved Id.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Text;
using System.Linq;
using IxreNor.Entities;
using IxreNor.Helpers;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Models;
using Microsoft.Data.SqlClient;

namespace IxreNor.Services
{
    public sealed partial class ContractsService
    {
        /// <summary>
        /// The single context that every method reads and writes through, except
        /// UploadAttachmentAsync. Tracked entities from one call stay in it, which is why
        /// CreateRenewalAsync clears the ChangeTracker before each attempt.
        /// </summary>
        private readonly AppDbContext _db;
        /// <summary>
        /// Null when the one-argument constructor is used; create, renewal and attachment calls
        /// then fail with UnauthorizedAccessException.
        /// </summary>
        private readonly AuthContext? _auth;

        /// <summary>
        /// Row for the expiring-contracts list. EndDate holds the end date recomputed by
        /// ResolveContractEndDate from the schedule, which can differ from the stored
        /// Contract.EndDate. PrimaryLawyerFullName is empty when no lawyer is assigned or the
        /// lawyer's name is blank.
        /// </summary>
        public sealed class ExpiringContractDto
        {
            public int ContractId { get; set; }
            public int CustomerId { get; set; }
            public string ContractNumber { get; set; } = string.Empty;
            public string CustomerName { get; set; } = string.Empty;
            public string PrimaryLawyerFullName { get; set; } = string.Empty;
            public DateTime EndDate { get; set; }
            public string Status { get; set; } = string.Empty;
        }

        /// <summary>
        /// Builds a service with no user context, so _auth is null.
        /// </summary>
        public ContractsService(AppDbContext db)
        {
            _db = db;
            _auth = null;
        }

        public ContractsService(AppDbContext db, AuthContext? auth)
        {
            _db = db;
            _auth = auth;
        }

        /// <summary>
        /// Treats a user as an administrator if the system, admin or edit-all flag is set, or if
        /// they hold one of several admin role spellings; a null user is never admin-like.
        /// Admin-like users skip the ownership and team-manager checks in EnsureAttachmentAuthAsync
        /// and in the create and update paths.
        /// </summary>
        private static bool IsAdminLike(AuthContext? u)
            => u != null && (
                u.IsSystem || u.IsAdmin || u.CanEditAll ||
                u.HasRole("Admin") || u.HasRole("sysadmin") || u.HasRole("admin") ||
                u.HasRole("administrator") || u.HasRole("root") || u.HasRole("system-admin") ||
                u.HasRole("AdminRole"));

        /// <summary>هل المستخدم هو المحامي المسؤول (الأساسي) للعميل؟</summary>
        private bool IsOwnerOfCustomer(int? primaryLawyerUserId)
            => _auth != null && primaryLawyerUserId.HasValue && primaryLawyerUserId.Value == _auth.UserId;

        /// <summary>
        /// True when the user holds at least one of the five Contracts.* permissions; false for a
        /// null user.
        /// </summary>
        private bool HasAnyContractsPermission(AuthContext? u)
            => u != null && (
                u.HasPermission("Contracts.View") ||
                u.HasPermission("Contracts.Add") ||
                u.HasPermission("Contracts.Edit") ||
                u.HasPermission("Contracts.Delete") ||
                u.HasPermission("Contracts.Export"));

        /// <summary>
        /// Decides who may create or renew a contract: admin-like users, holders of Contracts.Add,
        /// and several team-manager and lawyer role spellings. It does not look at the customer;
        /// CreateOrUpdateInternalAsync checks customer scope separately for non-admins.
        /// </summary>
        private bool CanCreateContract()
            => _auth != null && (
                IsAdminLike(_auth) ||
                _auth.HasPermission("Contracts.Add") ||
                _auth.HasRole("Team.Manager") ||
                _auth.HasRole("team_manager") || _auth.HasRole("Manager") ||
                _auth.HasRole("Lawyer.Primary") || _auth.HasRole("lawyer") ||
                _auth.HasRole("Lawyer") || _auth.HasRole("lawyer.primary") ||
                _auth.HasRole("Lawyer.Primary"));

        /// <summary>
        /// Loads a contract through the authorization-scoped query. A contract the user cannot see
        /// therefore looks the same as a missing one: both raise KeyNotFoundException.
        /// </summary>
        private async Task<Contract> GetContractForAuthAsync(int contractId, CancellationToken ct)
        {
            return await BuildContractsQueryForAuth(true, false)
                .FirstOrDefaultAsync(c => c.Id == contractId, ct)
                ?? throw new KeyNotFoundException("العقد غير موجود.");
        }

        /// <summary>
        /// Gatekeeper for every attachment operation. It loads the contract first, so an invisible
        /// contract raises KeyNotFoundException before any permission error. Then it requires an
        /// AuthContext and allows admin-like users or the customer's primary lawyer. Only if both
        /// fail does it call IsTeamManagerOverLawyerAsync, so the team lookup costs a database call
        /// only when needed. IsOwnerOfCustomer is false for a customer with no primary lawyer.
        /// </summary>
        private async Task EnsureAttachmentAuthAsync(int contractId, CancellationToken ct)
        {
            var contract = await GetContractForAuthAsync(contractId, ct);
            if (_auth == null)
            {
                throw new UnauthorizedAccessException("غير مصرح.");
            }

            var allowed = IsAdminLike(_auth) || IsOwnerOfCustomer(contract.Customer?.PrimaryLawyerUserId);
            if (!allowed)
                allowed = await IsTeamManagerOverLawyerAsync(
                    contract.Customer?.PrimaryLawyerUserId, ct);

            if (!allowed)
                throw new UnauthorizedAccessException("ليست لديك صلاحية على مرفقات هذا العقد.");
        }

        /// <summary>بحث متقدّم + ترقيم</summary>
        public async Task<ContractsSearchResult> SearchAsync(
            ContractsSearchRequest req, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // Every filter below narrows the query returned by BuildContractsQueryForAuth, so the
            // count and the page cover only what that query returns.
            var q = BuildContractsQueryForAuth(true, true);

            // Building full-text CONTAINS-like filter in EF is awkward; we do Contains ignoring diacritics
            // by using SqlServer's default CI/AI collation behaviors where DB uses *_CI_AI (Arabic_CI_AI).
            if (!string.IsNullOrWhiteSpace(req.Query))
            {
                // One trimmed term is matched as a substring against the contract number, customer
                // name and service name; a row matches if any of the three contains it.
                var term = req.Query.Trim();
                q = q.Where(c =>
                    (c.ContractNumber != null && c.ContractNumber.Contains(term)) ||
                    (c.Customer != null && c.Customer.Name != null && c.Customer.Name.Contains(term)) ||
                    (c.Service != null && c.Service.ServiceName != null && c.Service.ServiceName.Contains(term)));
            }

            if (!string.IsNullOrWhiteSpace(req.CustomerCode))
            {
                // Customer code must match exactly after trimming, unlike the free-text query.
                var code = req.CustomerCode.Trim();
                q = q.Where(c => c.Customer != null && c.Customer.Code == code);
            }

            if (req.LawyerId.HasValue)
            {
                var lid = req.LawyerId.Value;
                // Filters by the customer's primary lawyer, not by who created the contract.
                q = q.Where(c => c.Customer != null && c.Customer.PrimaryLawyerUserId == lid);
            }

            if (!string.IsNullOrWhiteSpace(req.Status))
            {
                var st = req.Status.Trim();
                // Status is compared exactly against the trimmed text.
                q = q.Where(c => c.Status == st);
            }

            if (req.StartDateFrom.HasValue)
            {
                // The from-date starts at midnight, so contracts starting at any time that day are
                // included.
                var from = req.StartDateFrom.Value.ToDateTime(TimeOnly.MinValue);
                q = q.Where(c => c.StartDate >= from);
            }
            if (req.StartDateTo.HasValue)
            {
                // TimeOnly.MaxValue puts the upper bound at the last tick of the to-date, so the
                // whole day is included. Equal from and to dates select that single day.
                var to = req.StartDateTo.Value.ToDateTime(TimeOnly.MaxValue);
                q = q.Where(c => c.StartDate <= to);
            }

            // Counted before paging, so TotalCount reflects every match and not just the returned
            // page.
            var total = await q.CountAsync(ct);

            // Page and page size below 1 are treated as 1. Example: Page 3 with PageSize 20 gives
            // skip (3-1)*20 = 40 and returns rows 41 to 60 in CreatedAt-descending order.
            int skip = Math.Max(req.Page, 1) - 1;
            skip *= Math.Max(req.PageSize, 1);

            // Newest-created first. Projecting to an anonymous type limits the SQL to the listed
            // columns and reads the Customer and Service values without loading whole entities.
            var page = await q
                .OrderByDescending(c => c.CreatedAt)
                .Skip(skip)
                .Take(Math.Max(req.PageSize, 1))
                .Select(c => new
                {
                    c.Id,
                    c.ContractNumber,
                    CustomerCode = c.Customer != null ? c.Customer.Code : string.Empty,
                    CustomerName = c.Customer != null ? c.Customer.Name : string.Empty,
                    ServiceName = c.Service != null ? c.Service.ServiceName : string.Empty,
                    c.StartDate,
                    c.FirstDueDate,
                    c.Amount,
                    c.VatAmount,
                    c.TotalAmount,
                    c.Status,
                    PrimaryLawyerUserId = c.Customer != null ? c.Customer.PrimaryLawyerUserId : (int?)null,
                    c.CreatedAt
                })
                .ToListAsync(ct);

            // Resolve lawyer names from UserManager.User (dbo.Users)
            var lawyerIds = page.Select(x => x.PrimaryLawyerUserId).Where(id => id.HasValue).Select(id => id!.Value).Distinct().ToArray();
            // Lawyer names come from a second query: the whole Users table is read as Id and
            // FullName pairs, then filtered in memory to the Ids on this page. No user query runs
            // when no row on the page has a primary lawyer.
            var lawyerNames = new Dictionary<int, string>();

            if (lawyerIds.Length > 0)
            {
                var users = await _db.Set<User>()
                    .AsNoTracking()
                    .Select(u => new { u.Id, u.FullName })
                    .ToListAsync(ct);

                var idSet = lawyerIds.ToHashSet();
                foreach (var u in users.Where(u => idSet.Contains(u.Id)))
                {
                    var fullName = u.FullName ?? string.Empty;
                    // The ContainsKey guard keeps the first name seen for an Id, and a null
                    // FullName is stored as empty.
                    if (!lawyerNames.ContainsKey(u.Id)) lawyerNames[u.Id] = fullName;
                }
            }

            // Final shaping happens in memory: nulls become empty strings, DateTime values are cut
            // to DateOnly, and a blank or unknown lawyer name leaves PrimaryLawyerName empty.
            var items = page.Select(x =>
            {
                var lawyerName = string.Empty;
                if (x.PrimaryLawyerUserId.HasValue && lawyerNames.TryGetValue(x.PrimaryLawyerUserId.Value, out var ln) && !string.IsNullOrWhiteSpace(ln))
                    lawyerName = ln;

                return new ContractListItem
                {
                    Id = x.Id,
                    ContractNumber = x.ContractNumber ?? string.Empty,
                    CustomerCode = x.CustomerCode ?? string.Empty,
                    CustomerName = x.CustomerName ?? string.Empty,
                    ServiceName = x.ServiceName ?? string.Empty,
                    StartDate = x.StartDate.HasValue ? DateOnly.FromDateTime(x.StartDate.Value) : null,
                    FirstDueDate = x.FirstDueDate.HasValue ? DateOnly.FromDateTime(x.FirstDueDate.Value) : null,
                    Amount = x.Amount,
                    VatAmount = x.VatAmount,
                    TotalAmount = x.TotalAmount,
                    Status = x.Status ?? string.Empty,
                    PrimaryLawyerName = lawyerName,
                    CreatedAt = x.CreatedAt
                };
            }).ToArray();

            return new ContractsSearchResult
            {
                TotalCount = total,
                Items = items
            };
        }

        /// <summary>العقود التي تنتهي خلال عدد معيّن من الأيام ابتداءً من اليوم.</summary>
        public async Task<IReadOnlyList<ExpiringContractDto>> GetExpiringContractsAsync(int daysAhead = 30, CancellationToken ct = default)
        {
            // Zero or negative look-ahead falls back to the default of 30 days.
            if (daysAhead <= 0) daysAhead = 30;
            ct.ThrowIfCancellationRequested();

            var today = DateTime.Today;
            // With minDate at DateTime.MinValue the lower bound excludes nothing, so only maxDate
            // (today plus daysAhead) limits which end dates are kept.
            var minDate = DateTime.MinValue.Date;
            var maxDate = today.AddDays(daysAhead);

            // Cancelled contracts and contracts with TrackInDashboard off are dropped in SQL.
            // CreateRenewalAsync turns TrackInDashboard off on the contract it renews, so a
            // renewed contract leaves this list.
            var baseQuery = BuildContractsQueryForAuth(true, false)
                .Where(c => c.Status != "ملغي" && c.TrackInDashboard);

            // All remaining visible contracts are loaded with their schedule fields. The effective
            // end date comes from ResolveContractEndDate, a C# method that runs in memory, so the
            // date window cannot be applied in the query.
            var rows = await baseQuery
                .Select(c => new
                {
                    c.Id,
                    c.CustomerId,
                    c.ContractNumber,
                    CustomerName = c.Customer != null ? (c.Customer.Name ?? string.Empty) : string.Empty,
                    c.Status,
                    c.EndDate,
                    c.StartDate,
                    c.FirstDueDate,
                    c.Installments,
                    c.CycleType,
                    PrimaryLawyerUserId = c.Customer != null ? c.Customer.PrimaryLawyerUserId : (int?)null
                })
                .ToListAsync(ct);

            var lawyerIds = rows
                .Select(x => x.PrimaryLawyerUserId)
                .Where(id => id.HasValue)
                .Select(id => id!.Value)
                .Distinct()
                .ToArray();

            var lawyerNames = new Dictionary<int, string>();
            if (lawyerIds.Length > 0)
            {
                // Same name lookup as in SearchAsync: all users are read, then filtered in memory
                // to the lawyer Ids of the loaded rows.
                var users = await _db.Set<User>()
                    .AsNoTracking()
                    .Select(u => new { u.Id, u.FullName })
                    .ToListAsync(ct);

                var idSet = lawyerIds.ToHashSet();
                foreach (var u in users.Where(u => idSet.Contains(u.Id)))
                {
                    var fullName = u.FullName ?? string.Empty;
                    if (!lawyerNames.ContainsKey(u.Id)) lawyerNames[u.Id] = fullName;
                }
            }

            var result = new List<ExpiringContractDto>();
            foreach (var row in rows)
            {
                // A contract with instalments and a start or first due date gets an end date
                // recomputed from its schedule; otherwise the stored EndDate is used. A contract
                // with neither is skipped below.
                var effectiveEndDate = ResolveContractEndDate(
                    row.EndDate,
                    row.StartDate,
                    row.FirstDueDate,
                    row.CycleType,
                    row.Installments);

                if (!effectiveEndDate.HasValue)
                    continue;

                // Compared by date only. The value ResolveContractEndDate returns is already at
                // midnight, and it is what goes into the result.
                var endDate = effectiveEndDate.Value.Date;
                if (endDate < minDate || endDate > maxDate)
                    continue;

                var lawyerName = string.Empty;
                if (row.PrimaryLawyerUserId.HasValue && lawyerNames.TryGetValue(row.PrimaryLawyerUserId.Value, out var ln) && !string.IsNullOrWhiteSpace(ln))
                    lawyerName = ln;

                result.Add(new ExpiringContractDto
                {
                    ContractId = row.Id,
                    CustomerId = row.CustomerId,
                    ContractNumber = row.ContractNumber ?? string.Empty,
                    CustomerName = row.CustomerName,
                    PrimaryLawyerFullName = lawyerName,
                    EndDate = effectiveEndDate.Value,
                    Status = row.Status ?? string.Empty
                });
            }

            // Sorted in memory, soonest end date first.
            return result
                .OrderBy(x => x.EndDate)
                .ToList();
        }

        /// <summary>
        /// Loads one contract for the editor. FirstAsync raises InvalidOperationException, not
        /// KeyNotFoundException, when the scoped query has no such Id.
        /// </summary>
        public async Task<ContractDto> GetByIdAsync(int id, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var c = await BuildContractsQueryForAuth(true, true)
                .FirstAsync(x => x.Id == id, ct);

            // The previous contract's number is read directly from the Contracts set rather than
            // through BuildContractsQueryForAuth; it is null when there is no previous contract.
            var renewedFromContractNumber = c.RenewedFromContractId.HasValue
                ? await _db.Set<Contract>()
                    .AsNoTracking()
                    .Where(x => x.Id == c.RenewedFromContractId.Value)
                    .Select(x => x.ContractNumber)
                    .FirstOrDefaultAsync(ct)
                : null;

            // The end date shown is recomputed from the schedule and may differ from the stored
            // column; both EndDate and EndDateText use this value.
            var effectiveEndDate = ResolveContractEndDate(
                c.EndDate,
                c.StartDate,
                c.FirstDueDate,
                c.CycleType,
                c.Installments);
            // A recognisable stored method text wins. Otherwise the label comes from the stored
            // enum, and a null column gives the enum's default value.
            var advanceMethodText = NormalizeMethodText(c.AdvancePaymentMethodText, c.AdvancePaymentMethod.GetValueOrDefault());

            // Defaults shown to the form: renewal sequence 1 when unset, status 'new' when null,
            // and cycle 'monthly' when blank.
            var dto = new ContractDto
            {
                Id = c.Id,
                ContractNumber = c.ContractNumber ?? string.Empty,
                RenewalSequence = c.RenewalSequence <= 0 ? 1 : c.RenewalSequence,
                RenewedFromContractId = c.RenewedFromContractId,
                RenewalRootContractId = c.RenewalRootContractId,
                RenewedFromContractNumber = renewedFromContractNumber,

                CustomerId = c.CustomerId,
                CustomerCode = c.Customer?.Code ?? string.Empty,
                CustomerName = c.Customer?.Name ?? string.Empty,
                ServiceId = c.ServiceId,
                ServiceName = c.Service?.ServiceName ?? string.Empty,

                StartDate = c.StartDate.HasValue ? DateOnly.FromDateTime(c.StartDate.Value) : (DateOnly?)null,
                EndDate = effectiveEndDate.HasValue ? DateOnly.FromDateTime(effectiveEndDate.Value) : (DateOnly?)null,

                Amount = c.Amount,
                VatRate = c.VatRate,
                VatAmount = c.VatAmount,
                TotalAmount = c.TotalAmount,

                Status = c.Status ?? "جديد",
                PrimaryLawyerId = c.Customer?.PrimaryLawyerUserId,

                Notes = c.Notes,
                AdvancePayment = c.AdvancePayment,
                AdvanceReceiptVoucherId = c.AdvanceReceiptVoucherId,
                AdvancePaymentMethodText = advanceMethodText,
                AdvancePaymentAccountId = c.AdvancePaymentAccountId,
                AdvancePaymentAccountName = c.AdvancePaymentAccountName,
                AdvancePaymentRef = c.AdvancePaymentRef,
                AdvancePaymentDate = c.AdvancePaymentDate.HasValue ? DateOnly.FromDateTime(c.AdvancePaymentDate.Value) : (DateOnly?)null,
                AdvanceReceiptNotes = c.AdvanceReceiptNotes,

                StartDateText = c.StartDate.HasValue ? c.StartDate.Value.ToString("yyyy-MM-dd") : string.Empty,
                EndDateText   = effectiveEndDate.HasValue ? effectiveEndDate.Value.ToString("yyyy-MM-dd") : string.Empty,
                FirstDueDateText = c.FirstDueDate.HasValue ? c.FirstDueDate.Value.ToString("yyyy-MM-dd") : string.Empty,

                CycleType = string.IsNullOrWhiteSpace(c.CycleType) ? "شهري" : c.CycleType,
                Installments = c.Installments,
                FirstDueDate = c.FirstDueDate.HasValue ? DateOnly.FromDateTime(c.FirstDueDate.Value) : (DateOnly?)null,
                GraceDays = c.GraceDays,
                AutoCarryDifferences = c.AutoCarryDifferences,
                CountHolidaysAsNormalDays = c.CountHolidaysAsNormalDays
            };

            // Attachment sizes are computed in SQL (DATALENGTH on SQL Server, length() on SQLite), so no
            // file bytes are loaded here; a null length shows as 0.
            var attachments = await _db.Set<ContractAttachment>()
                .AsNoTracking()
                .Where(a => a.ContractId == id)
                .OrderByDescending(a => a.CreatedAt)
                .Select(a => new
                {
                    a.Id,
                    a.FileName,
                    a.ContentType,
                    Size = (long?)a.Bytes.Length,
                    a.CreatedAt
                })
                .ToListAsync(ct);

            // A missing content type is shown as application/octet-stream.
            dto.Attachments = new ObservableCollection<AttachmentDto>(attachments.Select(a => new AttachmentDto
            {
                Id = a.Id,
                FileName = a.FileName ?? string.Empty,
                ContentType = a.ContentType ?? "application/octet-stream",
                Size = a.Size ?? 0L,
                CreatedAt = a.CreatedAt
            }));

            return dto;
        }

        /// <summary>
        /// Builds an unsaved ContractDto (Id 0) pre-filled as the next renewal of a contract, for
        /// the user to review; nothing is written. It applies the refusals that CreateRenewalAsync
        /// repeats inside its transaction: no create permission, contract not visible, contract
        /// cancelled, or contract already renewed.
        /// </summary>
        public async Task<ContractDto> GetRenewalDraftAsync(int contractId, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            if (_auth == null || !CanCreateContract())
                throw new UnauthorizedAccessException("ليس لديك صلاحية لتجديد العقود.");

            var source = await BuildContractsQueryForAuth(true, true)
                .FirstOrDefaultAsync(x => x.Id == contractId, ct)
                ?? throw new KeyNotFoundException("العقد المطلوب تجديده غير موجود أو غير متاح لك.");

            if (string.Equals(source.Status, "ملغي", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("لا يمكن تجديد عقد ملغي.");

            // A contract counts as already renewed when any other contract names it in
            // RenewedFromContractId, so this check refuses a second renewal of the same contract.
            var existingRenewalNumber = await _db.Set<Contract>()
                .AsNoTracking()
                .Where(x => x.RenewedFromContractId == source.Id)
                .Select(x => x.ContractNumber)
                .FirstOrDefaultAsync(ct);

            if (!string.IsNullOrWhiteSpace(existingRenewalNumber))
                throw new InvalidOperationException($"تم تجديد هذا العقد مسبقًا بالعقد رقم {existingRenewalNumber}.");

            // Every renewal points at the first contract of its chain. A source without
            // RenewalRootContractId is itself the root and supplies its own number; otherwise the
            // root's number is read.
            var rootId = source.RenewalRootContractId ?? source.Id;
            var rootContractNumber = rootId == source.Id
                ? source.ContractNumber
                : await _db.Set<Contract>()
                    .AsNoTracking()
                    .Where(x => x.Id == rootId)
                    .Select(x => x.ContractNumber)
                    .FirstOrDefaultAsync(ct);

            if (string.IsNullOrWhiteSpace(rootContractNumber))
                throw new InvalidOperationException("تعذّر تحديد رقم العقد الأصلي لسلسلة التجديد.");

            // RenewalSequence values of 0 and 1 both count as the first contract, so the next
            // value is 2. Example: a source at sequence 2 under root number X-0003 yields sequence
            // 3 and number X-0003-R00003. checked makes an overflow at int.MaxValue throw instead
            // of wrapping.
            var nextRenewalSequence = checked(Math.Max(1, source.RenewalSequence) + 1);
            var suggestedContractNumber = FormatRenewalContractNumber(rootContractNumber, nextRenewalSequence);
            // The suggested start is the day after the source's end date. Without an end date it
            // is today, with no day added. The first due date is set to the same day.
            var sourceEndDate = (source.EndDate ?? DateTime.Today).Date;
            var suggestedStartDate = sourceEndDate.AddDays(source.EndDate.HasValue ? 1 : 0);

            // Money and schedule settings are copied. The advance payment, receipt and attachments
            // start empty, status is set to active, and a note names the source contract.
            var dto = new ContractDto
            {
                Id = 0,
                ContractNumber = suggestedContractNumber,
                RenewalSequence = nextRenewalSequence,
                RenewedFromContractId = source.Id,
                RenewalRootContractId = rootId,
                RenewedFromContractNumber = source.ContractNumber,

                CustomerId = source.CustomerId,
                CustomerCode = source.Customer?.Code ?? string.Empty,
                CustomerName = source.Customer?.Name ?? string.Empty,
                ServiceId = source.ServiceId,
                ServiceName = source.Service?.ServiceName ?? string.Empty,

                StartDate = DateOnly.FromDateTime(suggestedStartDate),
                StartDateText = suggestedStartDate.ToString("yyyy-MM-dd"),
                EndDate = null,
                EndDateText = string.Empty,

                Amount = source.Amount,
                VatRate = source.VatRate,
                VatAmount = source.VatAmount,
                TotalAmount = source.TotalAmount,
                Status = "ساري",
                PrimaryLawyerId = source.Customer?.PrimaryLawyerUserId,
                Notes = "تجديد للعقد رقم " + source.ContractNumber,

                AdvancePayment = 0,
                AdvanceReceiptVoucherId = null,
                AdvancePaymentMethod = PaymentMethod.Cash,
                AdvancePaymentMethodText = null,
                AdvancePaymentAccountId = null,
                AdvancePaymentAccountName = null,
                AdvancePaymentRef = null,
                AdvancePaymentDate = null,
                AdvanceReceiptNotes = null,

                CycleType = string.IsNullOrWhiteSpace(source.CycleType) ? "شهري" : source.CycleType,
                Installments = Math.Max(1, source.Installments),
                FirstDueDate = DateOnly.FromDateTime(suggestedStartDate),
                FirstDueDateText = suggestedStartDate.ToString("yyyy-MM-dd"),
                GraceDays = source.GraceDays,
                AutoCarryDifferences = source.AutoCarryDifferences,
                CountHolidaysAsNormalDays = source.CountHolidaysAsNormalDays,
                Attachments = new ObservableCollection<AttachmentDto>()
            };

            return dto;
        }

        /// <summary>
        /// Public entry for saving. A new DTO that carries RenewedFromContractId goes to
        /// CreateRenewalAsync; everything else goes straight to create or update.
        /// </summary>
        public Task CreateOrUpdateAsync(ContractDto dto, CancellationToken ct)
            => CreateOrUpdateInternalAsync(dto, ct, handleRenewalWorkflow: true);

        /// <summary>
        /// Single save routine behind create, update and renewal. CreateRenewalAsync calls it with
        /// handleRenewalWorkflow false so the call does not loop back into itself. With the flag
        /// off, a renewal DTO is created as a plain new contract using the number
        /// CreateRenewalAsync already set.
        /// </summary>
        private async Task CreateOrUpdateInternalAsync(ContractDto dto, CancellationToken ct, bool handleRenewalWorkflow)
        {
            ct.ThrowIfCancellationRequested();

            if (handleRenewalWorkflow && dto.Id == 0 && dto.RenewedFromContractId.HasValue)
            {
                await CreateRenewalAsync(dto, ct);
                return;
            }

            // ===== CREATE =====
            if (dto.Id == 0)
            {
                // Creation needs an AuthContext with create rights, then a positive customer Id,
                // then a positive service Id, checked in that order.
                if (_auth == null || !CanCreateContract())
                    throw new UnauthorizedAccessException("ليس لديك صلاحية لإضافة عقد.");

                if (dto.CustomerId <= 0)
                    throw new ArgumentException("العميل مطلوب لإنشاء العقد.", nameof(dto.CustomerId));

                if (dto.ServiceId <= 0)
                    throw new ArgumentException("الخدمة مطلوبة لإنشاء العقد.", nameof(dto.ServiceId));

                // منع إنشاء عقد لعميل خارج نطاق المحامي
                if (!IsAdminLike(_auth))
                {
                    // Non-admins may only create contracts for customers returned by
                    // BuildCustomersQueryForAuth; anyone else gets UnauthorizedAccessException.
                    var ownsCustomer = await BuildCustomersQueryForAuth()
                        .AnyAsync(c => c.Id == dto.CustomerId, ct);
                    if (!ownsCustomer)
                        throw new UnauthorizedAccessException("ليس لديك صلاحية على هذا العميل لإنشاء عقد.");
                }

                // إذا كانت الشاشة قد اقترحت رقمًا خاصًا بالتجديد، نحترمه كما هو.
                // وإلا نستخدم التسلسل التقليدي: CustomerCode-Year-####
                var number = dto.RenewedFromContractId.HasValue && !string.IsNullOrWhiteSpace(dto.ContractNumber)
                    ? dto.ContractNumber.Trim()
                    : await GenerateContractNumberAsync(dto.CustomerId, ct);

                // The VAT rate is a percentage, and zero or negative means no VAT. Example: Amount
                // 1000 and VatRate 15 give 0.15, VAT 150.00 and total 1150.00. Math.Round to two
                // places uses banker's rounding by default, so an exact half cent goes to the even
                // cent. The raw VatRate is still stored as given.
                var vatPercent = dto.VatRate <= 0 ? 0m : dto.VatRate;
                var vatPct = vatPercent / 100m;
                var vatAmount = Math.Round(dto.Amount * vatPct, 2);
                var totalAmount = Math.Round(dto.Amount + vatAmount, 2);

                var startDate = dto.StartDate?.ToDateTime(TimeOnly.MinValue);
                // The due date falls back to the start date, then to today in UTC. It only feeds
                // the end-date calculation; the entity stores the DTO's FirstDueDate as given,
                // possibly null.
                var firstDueDate = dto.FirstDueDate?.ToDateTime(TimeOnly.MinValue)
                                   ?? startDate
                                   ?? DateTime.UtcNow.Date;

                // At least one instalment is used. With a first due date always present here,
                // ResolveContractEndDate computes the end from the start date, or from the first
                // due date when there is no start date.
                var installments = Math.Max(1, dto.Installments);
                var endDate = ResolveContractEndDate(
                    null,
                    startDate,
                    firstDueDate,
                    dto.CycleType,
                    installments) ?? ComputeContractEndDate(firstDueDate, dto.CycleType, installments);

                // The method comes from the free text first; empty or unknown text maps to Cash.
                // The text is then rewritten to the canonical Arabic label.
                var methodEnumForSave = MapAdvancePaymentMethod(dto.AdvancePaymentMethodText);
                dto.AdvancePaymentMethodText = NormalizeMethodText(dto.AdvancePaymentMethodText, methodEnumForSave);

                // ربط وسيلة الدفع المقدمة بحساب خزينة حقيقي (اختياري للتوافق مع السجلات القديمة).
                var advanceAccountForSave = await PaymentAccountsService.FindAccountAsync(
                    _db, dto.AdvancePaymentAccountId, ct, requireActive: true).ConfigureAwait(false);

                // An account Id that FindAccountAsync does not return with requireActive set,
                // whether missing or inactive, stops the save. Giving no account Id at all is
                // allowed.
                if (dto.AdvancePaymentAccountId.HasValue && advanceAccountForSave == null)
                    throw new InvalidOperationException("وسيلة دفع الدفعة المقدّمة غير موجودة أو غير مفعلة.");

                // A chosen account overrides the typed method: the enum comes from the account
                // type, and the DTO's Id, name and method text are replaced from the account so
                // the stored fields agree.
                if (advanceAccountForSave != null)
                {
                    methodEnumForSave = PaymentAccountsService.MapTypeToPaymentMethod(advanceAccountForSave.Type);
                    dto.AdvancePaymentAccountId = advanceAccountForSave.Id;
                    dto.AdvancePaymentAccountName = advanceAccountForSave.Name;
                    dto.AdvancePaymentMethodText = methodEnumForSave.ToDisplayString();
                }

                // New contracts always start tracked on the dashboard. A blank status becomes
                // 'new' and a blank cycle becomes 'monthly'.
                var entity = new Contract
                {
                    ContractNumber      = number,
                    RenewalSequence     = dto.RenewalSequence <= 0 ? 1 : dto.RenewalSequence,
                    RenewedFromContractId = dto.RenewedFromContractId,
                    RenewalRootContractId = dto.RenewalRootContractId,

                    CustomerId          = dto.CustomerId,
                    ServiceId           = dto.ServiceId,

                    Amount              = dto.Amount,
                    VatRate             = dto.VatRate,
                    VatAmount           = vatAmount,
                    TotalAmount         = totalAmount,

                    StartDate           = startDate,
                    EndDate             = endDate,

                    Status              = string.IsNullOrWhiteSpace(dto.Status) ? "جديد" : dto.Status,
                    Notes               = dto.Notes,

                    AdvancePayment      = dto.AdvancePayment,
                    AdvancePaymentMethod = methodEnumForSave,
                    AdvancePaymentMethodText = dto.AdvancePaymentMethodText,
                    AdvancePaymentAccountId   = dto.AdvancePaymentAccountId,
                    AdvancePaymentAccountName = dto.AdvancePaymentAccountName,
                    AdvancePaymentRef         = dto.AdvancePaymentRef,
                    AdvancePaymentDate        = dto.AdvancePaymentDate?.ToDateTime(TimeOnly.MinValue),
                    AdvanceReceiptNotes       = dto.AdvanceReceiptNotes,

                    CycleType           = string.IsNullOrWhiteSpace(dto.CycleType) ? "شهري" : dto.CycleType,
                    Installments        = Math.Max(1, dto.Installments),
                    FirstDueDate        = dto.FirstDueDate?.ToDateTime(TimeOnly.MinValue),
                    GraceDays           = dto.GraceDays,
                    AutoCarryDifferences= dto.AutoCarryDifferences,
                    CountHolidaysAsNormalDays = dto.CountHolidaysAsNormalDays,
                    TrackInDashboard    = true,

                    CreatedAt           = DateTime.UtcNow
                };

                _db.Contracts.Add(entity);
                try
                {
                    await _db.SaveChangesAsync(ct);
                }
                catch (DbUpdateException ex)
                {
                    // Database errors are rethrown as InvalidOperationException with the inner
                    // exception's message, which carries the database's own error text.
                    var msg = ex.InnerException?.Message ?? ex.Message;
                    throw new InvalidOperationException($"خطأ في حفظ بيانات العقد (إضافة) في قاعدة البيانات: {msg}", ex);
                }
                // The saved Id and amounts are copied back to the caller's DTO before the receipt
                // and instalments are made, because GenerateInstallmentsAndAdvanceReceiptAsync
                // reads the DTO.
                dto.Id = entity.Id;
                dto.ContractNumber = entity.ContractNumber;
                dto.AdvanceReceiptVoucherId = entity.AdvanceReceiptVoucherId;
                dto.VatAmount = entity.VatAmount;
                dto.TotalAmount = entity.TotalAmount;

                // Runs after the save because the receipt and the instalment rows need the new
                // contract Id.
                await GenerateInstallmentsAndAdvanceReceiptAsync(entity, dto, ct);
                return;
            }

            // ===== UPDATE =====
            var e = await _db.Contracts
                .Include(x => x.Customer) // صلاحيات
                .FirstAsync(x => x.Id == dto.Id, ct);

            // فحص صلاحيات التعديل
            if (_auth != null)
            {
                // Editing needs admin-like rights or being the customer's primary lawyer; failing
                // both, the team-manager lookup is tried. Ownership is judged on the contract's
                // current customer, before any change from the DTO is applied. These checks run
                // only when an AuthContext was supplied.
                var hasOwnership = IsAdminLike(_auth)
                    || IsOwnerOfCustomer(e.Customer?.PrimaryLawyerUserId);

                if (!hasOwnership)
                    hasOwnership = await IsTeamManagerOverLawyerAsync(
                        e.Customer?.PrimaryLawyerUserId, ct);

                if (!hasOwnership)
                    throw new UnauthorizedAccessException("ليس لديك صلاحية لتعديل هذا العقد.");

                // منع نقل العقد إلى عميل خارج نطاق المحامي
                if (dto.CustomerId != e.CustomerId && !IsAdminLike(_auth))
                {
                    // Moving the contract to another customer also requires the new customer to be
                    // inside the user's customer scope, unless the user is admin-like.
                    var ownsTargetCustomer = await BuildCustomersQueryForAuth()
                        .AnyAsync(c => c.Id == dto.CustomerId, ct);
                    if (!ownsTargetCustomer)
                        throw new UnauthorizedAccessException("ليس لديك صلاحية على هذا العميل لتعديل العقد.");
                }
            }

            // The service is required on update too; this check runs after the permission checks.
            if (dto.ServiceId <= 0)
                throw new ArgumentException("الخدمة مطلوبة لتعديل العقد.", nameof(dto.ServiceId));

            e.CustomerId = dto.CustomerId;
            e.ServiceId = dto.ServiceId;

            e.Amount = dto.Amount;
            e.VatRate = dto.VatRate;
            // Same VAT rule as on creation, applied to the tracked entity.
            var p = dto.VatRate <= 0 ? 0m : dto.VatRate;
            var pct = p / 100m;
            e.VatAmount = Math.Round(dto.Amount * pct, 2);
            e.TotalAmount = Math.Round(dto.Amount + e.VatAmount, 2);

            e.StartDate = dto.StartDate?.ToDateTime(TimeOnly.MinValue);
            // Because installments is forced to at least 1, the schedule wins whenever a start or
            // first due date exists. The end date sent by the form is kept only when both are
            // empty.
            e.EndDate = ResolveContractEndDate(
                dto.EndDate?.ToDateTime(TimeOnly.MinValue),
                e.StartDate,
                dto.FirstDueDate?.ToDateTime(TimeOnly.MinValue),
                dto.CycleType,
                Math.Max(1, dto.Installments));
            // A blank status keeps the stored one, and becomes 'new' only when that is blank too.
            e.Status = string.IsNullOrWhiteSpace(dto.Status) ? (string.IsNullOrWhiteSpace(e.Status) ? "جديد" : e.Status) : dto.Status;
            e.Notes = dto.Notes;

            e.AdvancePayment = dto.AdvancePayment;
            // Same method and account resolution as on create; a selected account again overrides
            // the typed text.
            var methodEnumForUpdate = MapAdvancePaymentMethod(dto.AdvancePaymentMethodText);
            dto.AdvancePaymentMethodText = NormalizeMethodText(dto.AdvancePaymentMethodText, methodEnumForUpdate);

            var advanceAccountForUpdate = await PaymentAccountsService.FindAccountAsync(
                _db, dto.AdvancePaymentAccountId, ct, requireActive: true).ConfigureAwait(false);

            if (dto.AdvancePaymentAccountId.HasValue && advanceAccountForUpdate == null)
                throw new InvalidOperationException("وسيلة دفع الدفعة المقدّمة غير موجودة أو غير مفعلة.");

            if (advanceAccountForUpdate != null)
            {
                methodEnumForUpdate = PaymentAccountsService.MapTypeToPaymentMethod(advanceAccountForUpdate.Type);
                dto.AdvancePaymentAccountId = advanceAccountForUpdate.Id;
                dto.AdvancePaymentAccountName = advanceAccountForUpdate.Name;
                dto.AdvancePaymentMethodText = methodEnumForUpdate.ToDisplayString();
            }

            e.AdvancePaymentMethod = methodEnumForUpdate;
            e.AdvancePaymentMethodText = dto.AdvancePaymentMethodText;
            e.AdvancePaymentAccountId   = dto.AdvancePaymentAccountId;
            e.AdvancePaymentAccountName = dto.AdvancePaymentAccountName;
            e.AdvancePaymentRef         = dto.AdvancePaymentRef;
            e.AdvancePaymentDate        = dto.AdvancePaymentDate?.ToDateTime(TimeOnly.MinValue);
            e.AdvanceReceiptNotes       = dto.AdvanceReceiptNotes;

            e.CycleType = string.IsNullOrWhiteSpace(dto.CycleType) ? "شهري" : dto.CycleType;
            e.Installments = Math.Max(1, dto.Installments);
            e.FirstDueDate = dto.FirstDueDate?.ToDateTime(TimeOnly.MinValue);
            e.GraceDays = dto.GraceDays;
            e.AutoCarryDifferences = dto.AutoCarryDifferences;
            e.CountHolidaysAsNormalDays = dto.CountHolidaysAsNormalDays;

            try
            {
                await _db.SaveChangesAsync(ct);
            }
            catch (DbUpdateException ex)
            {
                var msg = ex.InnerException?.Message ?? ex.Message;
                throw new InvalidOperationException($"خطأ في حفظ بيانات العقد (تعديل) في قاعدة البيانات: {msg}", ex);
            }

            // Regenerate pending installments and create advance receipt if new
            await GenerateInstallmentsAndAdvanceReceiptAsync(e, dto, ct);

            // The DTO is refreshed after the instalment sync, so its voucher Id reflects any
            // receipt created during it.
            dto.ContractNumber = e.ContractNumber;
            dto.AdvanceReceiptVoucherId = e.AdvanceReceiptVoucherId;
            dto.VatAmount = e.VatAmount;
            dto.TotalAmount = e.TotalAmount;
        }

        /// <summary>
        /// Saves a renewal as one unit. Inside a transaction it rechecks access and the renewal
        /// rules on fresh data, creates the new contract with its receipt and instalments, then
        /// marks the source as renewed and removes it from the dashboard. The execution strategy
        /// may run the lambda more than once, so every attempt starts from a cleared ChangeTracker
        /// and a reset DTO.
        /// </summary>
        private async Task CreateRenewalAsync(ContractDto dto, CancellationToken ct)
        {
            if (_auth == null || !CanCreateContract())
                throw new UnauthorizedAccessException("ليس لديك صلاحية لتجديد العقود.");

            if (!dto.RenewedFromContractId.HasValue || dto.RenewedFromContractId.Value <= 0)
                throw new ArgumentException("العقد السابق مطلوب لإتمام التجديد.", nameof(dto.RenewedFromContractId));

            var sourceContractId = dto.RenewedFromContractId.Value;
            // A retrying execution strategy refuses user-started transactions unless they run
            // inside ExecuteAsync, which is why the transaction is opened within the strategy.
            var strategy = _db.Database.CreateExecutionStrategy();
            try
            {
                await strategy.ExecuteAsync(async () =>
                {
                    // مهم جدًا: إعادة تهيئة ChangeTracker لكل محاولة قبل استدعاء CreateOrUpdateInternalAsync.
                    _db.ChangeTracker.Clear();
                    // Id and voucher Id are cleared so that a retry after a failed attempt creates
                    // the contract again, instead of updating a row that was rolled back.
                    dto.Id = 0;
                    dto.AdvanceReceiptVoucherId = null;

                    await using var transaction = await _db.Database.BeginTransactionAsync(ct);

                    try
                    {
                        // Access check through the scoped query; a source it does not return is
                        // refused as not found or not available.
                        if (!await BuildContractsQueryForAuth(false, false)
                                .AnyAsync(x => x.Id == sourceContractId, ct))
                        {
                            throw new UnauthorizedAccessException("العقد المطلوب تجديده غير موجود أو غير متاح لك.");
                        }

                        // The source is then loaded tracked, with its customer, so its status can
                        // be changed in this same transaction.
                        var source = await _db.Contracts
                                         .Include(x => x.Customer)
                                         .FirstAsync(x => x.Id == sourceContractId, ct);

                        if (string.Equals(source.Status, "ملغي", StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("لا يمكن تجديد عقد ملغي.");

                        // Checked again inside the transaction, so a renewal saved after the draft
                        // was built is caught here.
                        var existingRenewalNumber = await _db.Set<Contract>()
                            .AsNoTracking()
                            .Where(x => x.RenewedFromContractId == source.Id)
                            .Select(x => x.ContractNumber)
                            .FirstOrDefaultAsync(ct);

                        if (!string.IsNullOrWhiteSpace(existingRenewalNumber))
                            throw new InvalidOperationException($"تم تجديد هذا العقد مسبقًا بالعقد رقم {existingRenewalNumber}.");

                        var rootId = source.RenewalRootContractId ?? source.Id;
                        var rootContractNumber = rootId == source.Id
                            ? source.ContractNumber
                            : await _db.Set<Contract>()
                                .AsNoTracking()
                                .Where(x => x.Id == rootId)
                                .Select(x => x.ContractNumber)
                                .FirstOrDefaultAsync(ct);

                        if (string.IsNullOrWhiteSpace(rootContractNumber))
                            throw new InvalidOperationException("تعذّر تحديد رقم العقد الأصلي لسلسلة التجديد.");

                        var nextRenewalSequence = checked(Math.Max(1, source.RenewalSequence) + 1);
                        var renewalContractNumber = FormatRenewalContractNumber(rootContractNumber, nextRenewalSequence);

                        // Customer, number and renewal links are forced from the source. The rest
                        // of the DTO, including service, amounts and schedule, is kept as the user
                        // edited it.
                        dto.CustomerId = source.CustomerId;
                        dto.ContractNumber = renewalContractNumber;
                        dto.RenewalSequence = nextRenewalSequence;
                        dto.RenewedFromContractId = source.Id;
                        dto.RenewalRootContractId = rootId;
                        dto.RenewedFromContractNumber = source.ContractNumber;

                        // Creates the new contract through the normal create path. The DTO's
                        // renewal number is kept there because RenewedFromContractId is set.
                        await CreateOrUpdateInternalAsync(dto, ct, handleRenewalWorkflow: false);

                        // The receipt step swallows its own failures. A missing voucher Id after a
                        // positive advance payment is therefore raised as an error here, so the
                        // whole renewal rolls back.
                        if (dto.AdvancePayment > 0 && !dto.AdvanceReceiptVoucherId.HasValue)
                            throw new InvalidOperationException("تعذّر إصدار سند قبض الدفعة المقدمة للعقد المجدد؛ لم يتم حفظ التجديد.");

                        // The source is marked 'renewed' and hidden from the dashboard only after
                        // the new contract has been saved.
                        source.Status = "مجدد";
                        source.TrackInDashboard = false;
                        await _db.SaveChangesAsync(ct);

                        await transaction.CommitAsync(ct);
                    }
                    catch
                    {
                        // Rollback ignores the caller's token so a cancellation cannot leave the
                        // transaction open. The DTO is reset so the caller never sees an Id that
                        // was rolled back, and the exception is rethrown.
                        await transaction.RollbackAsync(CancellationToken.None);
                        dto.Id = 0;
                        dto.AdvanceReceiptVoucherId = null;
                        throw;
                    }
                });
            }
            catch (DbUpdateException ex)
            {
                // Any database update error that escapes the strategy is reported as a possible
                // concurrent renewal, asking the user to refresh and check.
                throw new InvalidOperationException(
                    "تعذّر حفظ التجديد بسبب تعارض متزامن. حدّث قائمة العقود وتحقق هل تم التجديد مسبقًا.",
                    ex);
            }
        }

        /// <summary>
        /// Lists attachment metadata newest first, after the contract-level access check. Sizes
        /// come from the blob length in SQL, so no file bytes are loaded.
        /// </summary>
        public async Task<(int Id, string FileName, string ContentType, long Size, DateTime CreatedAt)[]> ListAttachmentsAsync(int contractId, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            await EnsureAttachmentAuthAsync(contractId, ct);
            var rows = await _db.ContractAttachments
                .AsNoTracking()
                .Where(a => a.ContractId == contractId)
                .OrderByDescending(a => a.CreatedAt)
                .Select(a => new { a.Id, a.FileName, a.ContentType, a.CreatedAt, Size = (long?)a.Bytes.Length })
                .ToArrayAsync(ct);

            return rows
                .Select(r => (r.Id, r.FileName, r.ContentType, r.Size ?? 0L, r.CreatedAt))
                .ToArray();
        }

        /// <summary>
        /// The attachment row, bytes included, is loaded before the access check so its ContractId
        /// is known. A missing Id raises KeyNotFoundException before any authorization error.
        /// </summary>
        public async Task<(string FileName, string ContentType, byte[] Bytes)> DownloadAttachmentAsync(int attachmentId, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var row = await _db.ContractAttachments
                .AsNoTracking()
                .Where(a => a.Id == attachmentId)
                .Select(a => new { a.Id, a.ContractId, a.FileName, a.ContentType, a.Bytes })
                .FirstOrDefaultAsync(ct);

            if (row == null) throw new KeyNotFoundException("المرفق غير موجود.");

            await EnsureAttachmentAuthAsync(row.ContractId, ct);
            return (row.FileName, row.ContentType, row.Bytes);
        }

        /// <summary>رفع مرفق جديد لعقد. يتحقق من الصلاحيات ومن عدم تكرار الاسم داخل العقد.</summary>
        public async Task<int> UploadAttachmentAsync(int contractId, string fileName, string contentType, byte[] bytes, CancellationToken ct)
        {
            // Name and content type are normalised by AttachmentFileNameHelper before any check,
            // with 'file' as the fallback name. The duplicate check and the stored row both use
            // the normalised name.
            var safeFileName = AttachmentFileNameHelper.NormalizeFileNameForStorage(fileName, "file");
            var safeContentType = AttachmentFileNameHelper.NormalizeContentTypeForStorage(contentType);

            if (string.IsNullOrWhiteSpace(safeFileName))
                throw new ArgumentException("اسم الملف مطلوب.", nameof(fileName));
            // Null or empty content is rejected.
            if (bytes is null || bytes.Length == 0)
                throw new ArgumentException("لا يوجد محتوى للملف.", nameof(bytes));

            await EnsureAttachmentAuthAsync(contractId, ct);

            // تحقق من عدم تكرار الاسم داخل هذا العقد
            using var db2 = AppDbContextFactory.CreateDbContext();
            // The duplicate-name check and the insert use a second context from
            // AppDbContextFactory, disposed when the method returns, so nothing is added to the
            // entities tracked by _db.
            if (await db2.ContractAttachments
                    .AsNoTracking()
                    .AnyAsync(a => a.ContractId == contractId && a.FileName == safeFileName, ct))
            {
                throw new InvalidOperationException("يوجد مرفق بنفس الاسم لهذا العقد.");
            }

            var att = new ContractAttachment
            {
                ContractId = contractId,
                FileName = safeFileName,
                ContentType = safeContentType,
                Bytes = bytes,
                CreatedAt = DateTime.UtcNow
            };
            db2.ContractAttachments.Add(att);
            try
            {
                await db2.SaveChangesAsync(ct);
            }
            catch (DbUpdateException ex)
            {
                // Save failures are reported with a message that BuildAttachmentSaveError builds
                // from the SQL error.
                throw new InvalidOperationException($"تعذّر حفظ المرفق \"{safeFileName}\". {BuildAttachmentSaveError(ex)}", ex);
            }
            // SaveChangesAsync fills in the generated key, so the new Id is available here.
            return att.Id;
        }

        /// <summary>إعادة تسمية المرفق. يتحقق من عدم تكرار الاسم الجديد داخل نفس العقد.</summary>
        public async Task RenameAttachmentAsync(int attachmentId, string newFileName, CancellationToken ct)
        {
            // The new name is validated by ValidateFileNameForRename and trimmed. It does not go
            // through the storage normalisation used on upload.
            AttachmentFileNameHelper.ValidateFileNameForRename(newFileName);
            var safeFileName = newFileName.Trim();

            // Loaded tracked, so the FileName change below is written by SaveChangesAsync.
            var att = await _db.ContractAttachments
                .FirstOrDefaultAsync(a => a.Id == attachmentId, ct)
                ?? throw new KeyNotFoundException("المرفق غير موجود.");

            await EnsureAttachmentAuthAsync(att.ContractId, ct);

            // تحقق من عدم تكرار الاسم الجديد داخل نفس العقد (باستثناء المرفق نفسه)
            if (await _db.ContractAttachments
                    .AsNoTracking()
                    .AnyAsync(a => a.ContractId == att.ContractId
                                   && a.FileName == safeFileName
                                   && a.Id != att.Id, ct))
            {
                throw new InvalidOperationException("يوجد مرفق آخر بنفس الاسم.");
            }

            att.FileName = safeFileName;
            try
            {
                await _db.SaveChangesAsync(ct);
            }
            catch (DbUpdateException ex)
            {
                throw new InvalidOperationException(
                    $"تعذّرت إعادة تسمية المرفق. {BuildAttachmentSaveError(ex)}",
                    ex);
            }
        }

        /// <summary>
        /// يترجم أخطاء الحفظ الشائعة في SQL Server إلى رسائل قابلة للعرض في الواجهة.
        /// </summary>
        private static string BuildAttachmentSaveError(DbUpdateException ex)
        {
            // maxNameLength only feeds the message text; no length is checked here.
            const int maxNameLength = 256;

            // Only a SqlException directly inside the DbUpdateException is inspected. Its errors
            // are scanned in order, and the first one with a known number decides the message.
            if (ex.InnerException is SqlException sqlEx)
            {
                foreach (SqlError err in sqlEx.Errors)
                {
                    // As the returned messages state, these numbers are mapped to a name or type
                    // too long for its column, a missing linked contract, and a duplicate
                    // attachment name.
                    if (err.Number is 2628 or 8152)
                    {
                        return $"اسم المرفق أو نوعه أطول من الحد المسموح في قاعدة البيانات ({maxNameLength} حرفًا لاسم الملف).";
                    }

                    if (err.Number == 547)
                    {
                        return "العقد المرتبط بالمرفق غير موجود أو لم يتم حفظه بشكل صحيح.";
                    }

                    if (err.Number is 2601 or 2627)
                    {
                        return "يوجد مرفق بنفس الاسم لهذا العقد.";
                    }
                }
            }

            // Any other failure falls back to the deepest inner exception's message.
            return GetInnermostMessage(ex);
        }

        /// <summary>
        /// Follows InnerException to the end of the chain. A blank final message is replaced by a
        /// generic hint to check the database details.
        /// </summary>
        private static string GetInnermostMessage(Exception ex)
        {
            var current = ex;
            while (current.InnerException != null)
                current = current.InnerException;

            return string.IsNullOrWhiteSpace(current.Message)
                ? "راجع تفاصيل قاعدة البيانات."
                : current.Message;
        }

        /// <summary>
        /// Deletes after the same access check as the other attachment calls. Unlike upload and
        /// rename, database errors here propagate unchanged.
        /// </summary>
        public async Task DeleteAttachmentAsync(int attachmentId, CancellationToken ct)
        {
            var att = await _db.ContractAttachments.FirstOrDefaultAsync(a => a.Id == attachmentId, ct)
                      ?? throw new KeyNotFoundException("المرفق غير موجود.");

            await EnsureAttachmentAuthAsync(att.ContractId, ct);

            _db.ContractAttachments.Remove(att);
            await _db.SaveChangesAsync(ct);
        }

        /// <summary>تصدير CSV سريع ومأمون.</summary>
        public async Task ExportToExcelAsync(IReadOnlyCollection<ContractListItem> items)
        {
            // Exports go to a Melrinix\Exports folder under the user's Documents, created if
            // missing. The file name carries local time to the second, and FileMode.Create
            // overwrites a file of the same name.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Melrinix", "Exports");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, $"Contracts_{DateTime.Now:yyyyMMdd_HHmmss}.csv");

            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            // The UTF-8 byte order mark lets spreadsheet programs detect the encoding of the
            // Arabic text.
            using var sw = new StreamWriter(fs, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

            await sw.WriteLineAsync("Id,ContractNumber,CustomerCode,CustomerName,ServiceName,StartDate,FirstDueDate,Amount,VatAmount,TotalAmount,Status,PrimaryLawyerName,CreatedAt");
            foreach (var x in items)
            {
                // Text columns are quoted through Csv, while Id, dates and amounts are written
                // bare. Dates use yyyy-MM-dd, amounts show up to two decimals, and an unset
                // CreatedAt becomes an empty cell. An empty collection yields only the header row.
                var line = string.Join(",",
                    x.Id.ToString(),
                    Csv(x.ContractNumber),
                    Csv(x.CustomerCode),
                    Csv(x.CustomerName),
                    Csv(x.ServiceName),
                    x.StartDate?.ToString("yyyy-MM-dd") ?? "",
                    x.FirstDueDate?.ToString("yyyy-MM-dd") ?? "",
                    x.Amount.ToString("0.##"),
                    x.VatAmount.ToString("0.##"),
                    x.TotalAmount.ToString("0.##"),
                    Csv(x.Status),
                    Csv(x.PrimaryLawyerName),
                    x.CreatedAt == default ? "" : x.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"));

                await sw.WriteLineAsync(line);
            }

            await sw.FlushAsync();
        }

        // =========================================================
        #region Lookups
        public async Task<(int Id, string Name)[]> GetCustomersLiteAsync()
        {
            // Customer picker list, limited to BuildCustomersQueryForAuth and sorted by name; null
            // names become empty strings.
            var list = await BuildCustomersQueryForAuth()
                .OrderBy(c => c.Name)
                .Select(c => new { c.Id, c.Name })
                .ToArrayAsync();
            return list.Select(c => (c.Id, c.Name ?? string.Empty)).ToArray();
        }

        /// <summary>
        /// Seeds three default services only when the Services table is empty. A failed save is
        /// ignored, so callers continue without the defaults.
        /// </summary>
        private async Task EnsureSeedServicesAsync()
        {
            if (await _db.Services.AsNoTracking().AnyAsync()) return;

            _db.Services.AddRange(
                new Service { ServiceName = "صياغة عقد", IsActive = true, CreatedAt = DateTime.UtcNow },
                new Service { ServiceName = "استشارة قانونية", IsActive = true, CreatedAt = DateTime.UtcNow },
                new Service { ServiceName = "مرافعة", IsActive = true, CreatedAt = DateTime.UtcNow });

            try
            {
                await _db.SaveChangesAsync();
            }
            catch
            {
                // Best-effort seeding only.
            }
        }
        #endregion
        // =========================================================

        private async Task GenerateInstallmentsAndAdvanceReceiptAsync(Contract entity, ContractDto dto, CancellationToken ct)
        {
            // الدفعة المقدمة لا يُنشأ لها حقل مستقل داخل التقسيط؛
            // يُنزَّل كسند قبض حقيقي ضمن دفتر الصندوق/حساب الوسيلة المختار
            // ثم تُحتسب لاحقًا من سداد أول قسط بشكل تلقائي.
            var vatPct = entity.VatRate <= 0 ? 0m : entity.VatRate;
            // Recomputes the total from the entity with the same VAT rule used when saving; this
            // total, not the DTO's, drives the instalments.
            var pct = vatPct / 100m;
            var vatAmount = Math.Round(entity.Amount * pct, 2);
            var total = Math.Round(entity.Amount + vatAmount, 2);

            // A receipt is made only for a positive advance payment when neither the entity nor
            // the DTO already has a positive voucher Id. Editing a contract that already has its
            // receipt therefore does not issue a second one.
            if (dto.AdvancePayment > 0 && !(entity.AdvanceReceiptVoucherId.HasValue && entity.AdvanceReceiptVoucherId.Value > 0) && !(dto.AdvanceReceiptVoucherId.HasValue && dto.AdvanceReceiptVoucherId.Value > 0))
            {
                try
                {
                    var finance = new FinanceService(_db);
                    // The receipt invoice number is CN-, then the contract number, then -ADV; for
                    // contract X-0001 it is CN-X-0001-ADV.
                    var invoiceNumber = "CN-" + entity.ContractNumber + "-ADV";
                    var methodEnum = MapAdvancePaymentMethod(dto.AdvancePaymentMethodText);
                    var methodText = NormalizeMethodText(dto.AdvancePaymentMethodText, methodEnum);

                    // The receipt date is the advance payment date at midnight when given,
                    // otherwise the current UTC time.
                    var receipt = await finance.CreateReceiptAsync(new FinanceService.CreateReceiptRequest
                    {
                        InvoiceNumber = invoiceNumber,
                        CustomerId = entity.CustomerId,
                        ContractId = entity.Id,
                        PaymentTransactionId = null,
                        Amount = dto.AdvancePayment,
                        Method = methodEnum,
                        PaymentAccountId = dto.AdvancePaymentAccountId,
                        PaymentAccountName = dto.AdvancePaymentAccountName,
                        ReceivedAtUtc = dto.AdvancePaymentDate?.ToDateTime(TimeOnly.MinValue) ?? DateTime.UtcNow,
                        Notes = BuildAdvanceReceiptNotes(dto),
                        MethodText = methodText
                    }, ct);

                    // The voucher Id is saved on the contract in its own SaveChangesAsync, then
                    // copied to the DTO, where CreateRenewalAsync checks it.
                    entity.AdvanceReceiptVoucherId = receipt.Id;
                    await _db.SaveChangesAsync(ct);
                    dto.AdvanceReceiptVoucherId = receipt.Id;
                }
                catch
                {
                    // لا نفشل إنشاء/تعديل العقد بسبب فشل تدوين سند الدفعة المقدمة.
                }
            }

            // Instalments are synchronised whether or not the receipt succeeded.
            await SynchronizeInstallmentsAsync(entity, dto, total, ct);
        }

        /// <summary>
        /// Reconciles the contract's PaymentTransaction rows with its current amount, advance
        /// payment, instalment count and cycle. Rows that are paid or linked to a receipt voucher
        /// are left untouched. Only unpaid, unlinked rows are added, deleted, renumbered, re-dated
        /// and re-priced, so that protected plus editable amounts match the total minus the advance
        /// payment.
        /// </summary>
        private async Task SynchronizeInstallmentsAsync(Contract entity, ContractDto dto, decimal total, CancellationToken ct)
        {
            var desiredInstallments = Math.Max(0, entity.Installments);
            // Example: total 1150 and advance 150 leave a remainder of 1000. An advance above the
            // total leaves 0, and a negative advance counts as 0.
            var targetRemainder = Math.Max(0m, total - Math.Max(0m, entity.AdvancePayment));

            // The schedule starts at the stored first due date, then the start date, then today in
            // UTC.
            var startDue = (entity.FirstDueDate
                            ?? entity.StartDate
                            ?? DateTime.UtcNow.Date);

            var cycleType = string.IsNullOrWhiteSpace(entity.CycleType)
                ? dto.CycleType
                : entity.CycleType;

            var contractId = entity.Id;
            // All rows are loaded tracked, cancelled ones included, so the changes below are
            // written by SaveChangesAsync.
            var existing = await _db.PaymentTransactions
                .Where(x => x.ContractId == contractId)
                .OrderBy(x => x.SequenceNo)
                .ThenBy(x => x.Id)
                .ToListAsync(ct);

            // الحالة الأولى: العقد الجديد لا يملك أي قسط بعد.
            // ننشئ هنا فقط الأقساط العادية، بقيمة المتبقي بعد خصم الدفعة المقدمة.
            if (existing.Count == 0)
            {
                // A contract with nothing left to pay after the advance gets no instalments at
                // all.
                if (desiredInstallments <= 0 || targetRemainder <= 0m)
                    return;

                var newInstallments = BuildNewInstallments(
                    entity.Id,
                    desiredInstallments,
                    targetRemainder,
                    startDue,
                    cycleType,
                    entity.AutoCarryDifferences,
                    _auth?.UserId);

                _db.PaymentTransactions.AddRange(newInstallments);
                await _db.SaveChangesAsync(ct);
                return;
            }

            // Rows referenced by any receipt voucher of this contract are protected even when
            // their AmountPaid is still zero.
            var linkedPaymentTransactionIds = await _db.ReceiptVouchers
                .AsNoTracking()
                .Where(x => x.ContractId == contractId && x.PaymentTransactionId.HasValue)
                .Select(x => x.PaymentTransactionId)
                .Distinct()
                .ToListAsync(ct);

            var linkedIdSet = linkedPaymentTransactionIds
                .Where(x => x.HasValue)
                .Select(x => x!.Value)
                .ToHashSet();

            // أقساط محجوزة لا يجوز إعادة توزيعها إطلاقًا:
            // - دفعة مسددة أي مبلغ
            // - أو دفعة مرتبطة بسند
            var protectedActive = existing
                .Where(x => !x.IsCanceled && IsProtectedPaymentTransaction(x, linkedIdSet))
                .OrderBy(x => x.SequenceNo)
                .ThenBy(x => x.Id)
                .ToList();

            // أقساط قابلة لإعادة التوزيع: مفعلة لكنها غير مسددة ولا مرتبطة بسند.
            var editableActive = existing
                .Where(x => !x.IsCanceled && !IsProtectedPaymentTransaction(x, linkedIdSet))
                .OrderBy(x => x.SequenceNo)
                .ThenBy(x => x.Id)
                .ToList();

            // Worked case: remainder 1000, four instalments wanted, row 1 paid with AmountDue 250,
            // and rows 2 to 4 unpaid. protectedTotal is 250, so 750 is left for editable rows, and
            // 3 editable rows are needed. Cancelled rows count in none of these figures.
            var protectedTotal = protectedActive.Sum(x => x.AmountDue);
            var remainingTargetForEditableOnly = Math.Max(0m, targetRemainder - protectedTotal);
            var requiredEditableCount = Math.Max(0, desiredInstallments - protectedActive.Count);

            // إذا كان عدد القابلة لإعادة التوزيع زائد فعلاً عن المطلوب بعد حماية المسدد والمرتبط بسند،
            // نحذفها لأن القيمة المتبقية أصبحت صفر أو لا تحتاج إلى هذا العدد من الأقساط.
            while (editableActive.Count > requiredEditableCount)
            {
                // Surplus editable rows are removed from the end of the SequenceNo order, so the
                // latest unpaid instalments go first. Example: cutting the count from 4 to 2 with
                // row 1 protected leaves one editable row, row 2.
                var extra = editableActive[editableActive.Count - 1];
                editableActive.RemoveAt(editableActive.Count - 1);
                existing.Remove(extra);
                _db.PaymentTransactions.Remove(extra);
            }

            // إذا زاد العدد المطلوب، ننشئ أقساطًا جديدة فقط للعدد الناقص.
            while (editableActive.Count < requiredEditableCount)
            {
                // New rows get their SequenceNo, DueDate and AmountDue in the loop further down.
                var created = new PaymentTransaction
                {
                    ContractId = entity.Id,
                    AmountPaid = 0m,
                    Notes = null,
                    IsCanceled = false,
                    CreatedAt = DateTime.UtcNow,
                    CreatedByUserId = _auth?.UserId
                };
                editableActive.Add(created);
                existing.Add(created);
                _db.PaymentTransactions.Add(created);
            }

            // إذا لم يبق للمحرر مبلغ أو لا توجد أقساط قابلة للتعديل، نحذف القابلة للتعديل فقط.
            // المحمي يبقى.
            if (remainingTargetForEditableOnly <= 0m || requiredEditableCount <= 0)
            {
                // When protected rows already cover the remainder or the wanted count, every
                // editable row is deleted. Protected rows stay as they are, even if their sum
                // differs from the target.
                foreach (var tx in editableActive.ToList())
                {
                    editableActive.Remove(tx);
                    existing.Remove(tx);
                    _db.PaymentTransactions.Remove(tx);
                }

                await _db.SaveChangesAsync(ct);
                return;
            }

            // نحدد أرقام التسلسل المحفوظة للأقساط المحمية حتى لا نعيد استخدامها للأقساط القابلة للتعديل.
            var reservedSequences = protectedActive
                .Select(x => x.SequenceNo)
                .Where(x => x > 0 && x <= Math.Max(desiredInstallments, protectedActive.Count))
                .ToHashSet();

            // نحتفظ بأرقام التسلسل الحالية للأقساط القابلة للتعديل قدر الإمكان،
            // ثم نملأ أي نقص برقم جديد غير مستخدم.
            var sequenceAssignments = Enumerable.Range(1, Math.Max(desiredInstallments, protectedActive.Count + editableActive.Count))
                .Where(no => !reservedSequences.Contains(no))
                .Take(editableActive.Count)
                .ToList();

            // sequenceAssignments hands out the lowest numbers not held by a protected row, up to
            // the larger of the wanted count and the current row count; in the worked case it
            // gives 2, 3 and 4. If that range runs out before every editable row has a number,
            // numbers continue upward from the highest one assigned.
            if (sequenceAssignments.Count < editableActive.Count)
            {
                var nextFallback = sequenceAssignments.Count == 0 ? 1 : sequenceAssignments.Max() + 1;
                while (sequenceAssignments.Count < editableActive.Count)
                    sequenceAssignments.Add(nextFallback++);
            }

            // Editable rows share whatever the protected rows do not cover; in the worked case 750
            // over three rows gives 250 each.
            var amounts = SplitAmount(remainingTargetForEditableOnly, editableActive.Count, entity.AutoCarryDifferences);

            for (var i = 0; i < editableActive.Count; i++)
            {
                var sequenceNo = sequenceAssignments[i];
                var tx = editableActive[i];
                tx.SequenceNo = sequenceNo;
                // Each row falls due at the schedule start plus (SequenceNo - 1) cycles, so its
                // due date matches its number even when numbering skips protected rows.
                tx.DueDate = ComputeNextDueDate(startDue, cycleType, sequenceNo - 1).Date;
                tx.AmountDue = amounts[i];

                // A row with nothing due has PaidAt cleared.
                if (tx.AmountDue <= 0m)
                    tx.PaidAt = null;
            }

            // Deletions, new rows and updates are written together in one SaveChangesAsync.
            await _db.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Builds a fresh schedule numbered 1 to installments, each instalment due one cycle after
        /// the previous, starting at startDue. Example: 3 monthly instalments starting on the 5th
        /// fall due on the 5th of that month and of the next two months.
        /// </summary>
        private static List<PaymentTransaction> BuildNewInstallments(
            int contractId,
            int installments,
            decimal amount,
            DateTime startDue,
            string? cycleType,
            bool autoCarryDifferences,
            int? createdByUserId)
        {
            var amounts = SplitAmount(amount, installments, autoCarryDifferences);
            var list = new List<PaymentTransaction>(installments);

            for (var i = 1; i <= installments; i++)
            {
                list.Add(new PaymentTransaction
                {
                    ContractId = contractId,
                    SequenceNo = i,
                    DueDate = ComputeNextDueDate(startDue, cycleType, i - 1).Date,
                    AmountDue = amounts[i - 1],
                    AmountPaid = 0m,
                    Notes = null,
                    IsCanceled = false,
                    CreatedAt = DateTime.UtcNow,
                    CreatedByUserId = createdByUserId
                });
            }

            return list;
        }

        /// <summary>
        /// Splits an amount into equal parts rounded to the cent and puts the rounding difference
        /// on the last part. Example: 1000 over 3 gives 333.33 each, summing to 999.99, so the last
        /// part becomes 333.34. A count of zero or less returns an empty list.
        /// </summary>
        private static List<decimal> SplitAmount(decimal amount, int count, bool autoCarryDifferences)
        {
            if (count <= 0)
                return new List<decimal>();

            var baseAmount = Math.Round(amount / count, 2);
            var amounts = Enumerable.Repeat(baseAmount, count).ToList();
            var diff = Math.Round(amount - amounts.Sum(), 2);
            if (diff != 0m)
            {
                if (autoCarryDifferences)
                    amounts[count - 1] = Math.Round(amounts[count - 1] + diff, 2);
                else
                    amounts[count - 1] = Math.Round(amounts[count - 1] + diff, 2);
            }

            return amounts;
        }

        /// <summary>
        /// Returns the end date of a schedule whenever there is at least one instalment and a start
        /// or first due date, using the start date as anchor when present. Only otherwise is the
        /// stored end date kept, cut to its date. Returns null when neither applies and no end date
        /// was stored.
        /// </summary>
        internal static DateTime? ResolveContractEndDate(
            DateTime? existingEndDate,
            DateTime? startDate,
            DateTime? firstDueDate,
            string? cycleType,
            int installments)
        {
            if (installments > 0)
            {
                var anchor = startDate ?? firstDueDate;
                if (anchor.HasValue)
                    return ComputeContractEndDate(anchor.Value, cycleType, installments);
            }

            return existingEndDate?.Date;
        }

        /// <summary>
        /// The end date is the day before the due date that would follow the last instalment.
        /// Example: anchored on the 10th, monthly, 3 instalments: step 3 lands on the 10th three
        /// months later, so the contract ends on the 9th of that month. A count of zero or less is
        /// treated as 1.
        /// </summary>
        private static DateTime ComputeContractEndDate(DateTime start, string? cycleType, int installmentsCount)
        {
            var count = installmentsCount <= 0 ? 1 : installmentsCount;
            var lastDueDate = ComputeNextDueDate(start.Date, cycleType, count);
            return lastDueDate.Date.AddDays(-1);
        }

        /// <summary>
        /// Cancelled, partly or fully paid, and voucher-linked rows count as protected.
        /// SynchronizeInstallmentsAsync filters out cancelled rows first, so there only payments
        /// and voucher links decide.
        /// </summary>
        private static bool IsProtectedPaymentTransaction(PaymentTransaction pt, HashSet<int> linkedIds)
        {
            // الحماية الصارمة: لا نحذف/نعيد توزيع أي قسط رقمي سبق تسجيل قيمة/حالة له،
            // سواء مسدد أو مربوط بسند أو ملغي.
            return pt.IsCanceled || pt.AmountPaid > 0m || linkedIds.Contains(pt.Id);
        }

        /// <summary>
        /// Returns start moved forward by stepIndex cycles. The cycle text is trimmed and compared,
        /// ignoring case, with the weekly, half-monthly (a fixed 15 days), quarterly, half-yearly
        /// and yearly labels; null or any other text counts as monthly. Each step is added to the
        /// original start, and AddMonths uses the month's last day when the day does not exist, so
        /// a schedule anchored on the 31st falls on the last day of shorter months.
        /// </summary>
        private static DateTime ComputeNextDueDate(DateTime start, string? cycleType, int stepIndex)
        {
            var cycle = cycleType?.Trim() ?? "شهري";
            if (string.Equals(cycle, "أسبوعي", StringComparison.OrdinalIgnoreCase))      return start.AddDays(7 * stepIndex);
            if (string.Equals(cycle, "نصف شهري", StringComparison.OrdinalIgnoreCase))    return start.AddDays(15 * stepIndex);
            if (string.Equals(cycle, "ربع سنوي", StringComparison.OrdinalIgnoreCase))    return start.AddMonths(3 * stepIndex);
            if (string.Equals(cycle, "نصف سنوي", StringComparison.OrdinalIgnoreCase))    return start.AddMonths(6 * stepIndex);
            if (string.Equals(cycle, "سنوي", StringComparison.OrdinalIgnoreCase))       return start.AddYears(1 * stepIndex);

            return start.AddMonths(1 * stepIndex); // شهري
        }

        private static PaymentMethod MapAdvancePaymentMethod(PaymentMethod method)
            => method;

        /// <summary>
        /// Maps free text to a PaymentMethod by substring, testing transfer, cheque, card or POS,
        /// wallet and cash words in that order. The first group that matches wins, so text
        /// containing both a cheque word and 'cash' maps to Check. Returns false, with Cash as the
        /// out value, for blank or unmatched text.
        /// </summary>
        private static bool TryMapAdvancePaymentMethod(string? method, out PaymentMethod mapped)
        {
            mapped = PaymentMethod.Cash;

            if (string.IsNullOrWhiteSpace(method))
                return false;

            var raw = method.Trim();

            if (raw.Contains("تحويل", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("bank", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("transfer", StringComparison.OrdinalIgnoreCase))
            {
                mapped = PaymentMethod.BankTransfer;
                return true;
            }

            if (raw.Contains("شيك", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("check", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("cheque", StringComparison.OrdinalIgnoreCase))
            {
                mapped = PaymentMethod.Check;
                return true;
            }

            if (raw.Contains("بطاقة", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("نقطة", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("pos", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("card", StringComparison.OrdinalIgnoreCase))
            {
                mapped = PaymentMethod.POS;
                return true;
            }

            if (raw.Contains("محفظة", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("wallet", StringComparison.OrdinalIgnoreCase))
            {
                mapped = PaymentMethod.EWallet;
                return true;
            }

            if (raw.Contains("نقد", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("cash", StringComparison.OrdinalIgnoreCase))
            {
                mapped = PaymentMethod.Cash;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same mapping, but returns Cash for blank or unrecognised text.
        /// </summary>
        private static PaymentMethod MapAdvancePaymentMethod(string? method)
            => TryMapAdvancePaymentMethod(method, out var mapped) ? mapped : PaymentMethod.Cash;

        /// <summary>
        /// Canonical Arabic labels; Cash and any value not listed get the cash label.
        /// </summary>
        private static string GetPaymentMethodArabicText(PaymentMethod method)
            => method switch
            {
                PaymentMethod.BankTransfer => "تحويل بنكي",
                PaymentMethod.POS => "نقطة بيع",
                PaymentMethod.Check => "شيك",
                PaymentMethod.EWallet => "محفظة إلكترونية",
                _ => "نقدًا"
            };

        /// <summary>
        /// Text that names a known method is replaced by that method's canonical label; otherwise
        /// the label of methodEnum is used. The result is therefore never the user's raw text.
        /// </summary>
        private static string NormalizeMethodText(string? providedText, PaymentMethod methodEnum)
            => TryMapAdvancePaymentMethod(providedText, out var mapped)
                ? GetPaymentMethodArabicText(mapped)
                : GetPaymentMethodArabicText(methodEnum);

        /// <summary>
        /// Receipt notes start with a fixed phrase for an automatic advance-payment voucher, then
        /// add the trimmed reference and the trimmed notes when present, joined by an em dash.
        /// </summary>
        private static string BuildAdvanceReceiptNotes(ContractDto dto)
        {
            var parts = new List<string> { "سند تلقائي للدفعة المقدّمة عند إنشاء العقد" };

            if (!string.IsNullOrWhiteSpace(dto.AdvancePaymentRef))
                parts.Add("مرجع العملية: " + dto.AdvancePaymentRef.Trim());

            if (!string.IsNullOrWhiteSpace(dto.AdvanceReceiptNotes))
                parts.Add(dto.AdvanceReceiptNotes.Trim());

            return string.Join(" — ", parts);
        }

        /// <summary>
        /// A renewal number is the trimmed root number plus -R and the sequence padded to five
        /// digits; root X-0003 at sequence 2 gives X-0003-R00002. Sequences below 2 and results
        /// over 64 characters are rejected.
        /// </summary>
        private static string FormatRenewalContractNumber(string rootContractNumber, int renewalSequence)
        {
            if (string.IsNullOrWhiteSpace(rootContractNumber))
                throw new ArgumentException("رقم العقد الأصلي مطلوب.", nameof(rootContractNumber));
            if (renewalSequence < 2)
                throw new ArgumentOutOfRangeException(nameof(renewalSequence), "تسلسل التجديد يجب أن يبدأ من 2.");

            var result = $"{rootContractNumber.Trim()}-R{renewalSequence:D5}";
            if (result.Length > 64)
                throw new InvalidOperationException("رقم العقد المجدد تجاوز الحد المسموح به (64 حرفًا).");
            return result;
        }

        /// <summary>
        /// يولّد رقم عقد فريدًا بالصيغة: {CustomerCode}-{Year}-{Serial4}
        /// مثال: C000125-2026-0001
        /// التوليد مبني على أعلى تسلسل موجود للعقود الخاصة بهذا العميل في هذه السنة (ليس مجرد Count+1).
        /// </summary>
        private async Task<string> GenerateContractNumberAsync(int customerId, CancellationToken ct)
        {
            // Reads the customer's code. Without a code, the number falls back to C plus the
            // current UTC time to the second.
            var customerCode = await _db.Customers
                .AsNoTracking()
                .Where(c => c.Id == customerId)
                .Select(c => c.Code)
                .FirstOrDefaultAsync(ct);

            if (string.IsNullOrWhiteSpace(customerCode))
                return $"C{DateTime.UtcNow:yyyyMMddHHmmss}";

            var year = DateTime.UtcNow.Year;
            var prefix = $"{customerCode}-{year}-";

            // Reads all of this customer's numbers that start with code-year- (UTC year) and finds
            // the largest numeric suffix in memory. Example: suffixes 0001 and 0007 give 0008,
            // written with four digits. Suffixes that do not parse, such as renewal numbers built
            // on one of these, are ignored, and gaps left below the maximum are not reused.
            var numbersForCustomerInYear = await _db.Contracts
                .AsNoTracking()
                .Where(c => c.CustomerId == customerId
                            && c.ContractNumber != null
                            && c.ContractNumber.StartsWith(prefix))
                .Select(c => c.ContractNumber)
                .ToListAsync(ct);

            var maxSeq = 0;
            foreach (var num in numbersForCustomerInYear)
            {
                if (int.TryParse(num.Length > prefix.Length
                    ? num[prefix.Length..]
                    : "", out var parsed) && parsed > maxSeq)
                    maxSeq = parsed;
            }

            var next = maxSeq + 1;
            return $"{prefix}{next:0000}";
        }

        /// <summary>
        /// Wraps a value in double quotes and doubles any quote inside it; null becomes an empty
        /// quoted field.
        /// </summary>
        private static string Csv(string? s)
            => "\"" + (s ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }
}
