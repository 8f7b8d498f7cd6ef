/*
 * Handles the installments of contracts: the read methods join each installment to its contract
 * and customer and return detached DTOs or dashboard rows, while the write methods load a tracked
 * entity, change it and save it through the one AppDbContext the service holds. Every public
 * method first gets the current user from AuthService and runs a role gate, EnsureCanView or
 * EnsureCanEdit. Reads then keep only customer ids from GetDirectFinanceCustomerIdsAsync, and
 * writes check the target customer with EnsureEditOnContractAllowed. Status is never stored:
 * ComputeStatus works it out at read time from the amounts, the cancel flag and the due date.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Services
{
    public sealed class PaymentsService
    {
        /// <summary>
        /// Values a caller can put in PaymentSearchParams.Status. The numbers are set explicitly,
        /// so reordering the members does not change them.
        /// </summary>
        public enum PaymentStatusFilter
        {
            NotYetDue = 0,
            DueToday = 1,
            Overdue = 2,
            PartiallyPaid = 3,
            Paid = 4,
            Canceled = 5
        }

        /// <summary>
        /// Page counts from 1: SearchAsync skips (Page - 1) * PageSize rows, so Page 3 with
        /// PageSize 50 skips 100 rows and returns rows 101 to 150. Query is trimmed and matched as
        /// a substring of the contract number or the customer name. DueFrom and DueTo are inclusive
        /// and compared with the stored DueDate, time of day included.
        /// </summary>
        public sealed record PaymentSearchParams(
            string? Query = null,
            int? CustomerId = null,
            int? ContractId = null,
            DateTime? DueFrom = null,
            DateTime? DueTo = null,
            PaymentStatusFilter? Status = null,
            int Page = 1,
            int PageSize = 50);

        /// <summary>
        /// الدفعة كما تُعرض في نتائج البحث وفي GetByIdAsync، منفصلة عن EF entity.
        /// ComputedStatus تُحسب من AmountDue و AmountPaid و IsCanceled و DueDate.
        /// </summary>
        public sealed class PaymentTransactionDto
        {
            public int Id { get; init; }
            public int ContractId { get; init; }
            public string ContractNumber { get; init; } = string.Empty;
            public int CustomerId { get; init; }
            public string CustomerName { get; init; } = string.Empty;
            public int SequenceNo { get; init; }

            public DateTime DueDate { get; init; }
            public decimal AmountDue { get; init; }
            public decimal AmountPaid { get; init; }
            public bool IsCanceled { get; init; }
            public DateTime? CanceledAt { get; init; }
            public string? CancelNote { get; init; }

            public DateTime? PaidAt { get; init; }
            public string? Notes { get; init; }

            public DateTime CreatedAt { get; init; }
            public int? CreatedByUserId { get; init; }

            /// <summary>
            /// Filled by ComputeStatus when the row is read, so it reflects the clock at query
            /// time. A row read yesterday as NotYetDue may read as DueToday now.
            /// </summary>
            public PaymentStatus ComputedStatus { get; init; }
        }

        public sealed class PaymentSearchResult
        {
            /// <summary>
            /// Starts as an empty array, so a result built without items never exposes null.
            /// </summary>
            public IReadOnlyList<PaymentTransactionDto> Items { get; init; } = Array.Empty<PaymentTransactionDto>();
            /// <summary>
            /// Counts every row that matches the filters before paging, while Items holds at most
            /// PageSize of them.
            /// </summary>
            public int TotalCount { get; init; }
            public int Page { get; init; }
            public int PageSize { get; init; }
        }

        /// <summary>
        /// One row per pair of installment and receipt voucher. An installment with two vouchers
        /// gives two items with the same PaymentTransactionId that differ only in InvoiceNumber.
        /// One with no voucher gives a single item with an empty InvoiceNumber.
        /// </summary>
        public sealed class DashboardPaymentDueItem
        {
            public int PaymentTransactionId { get; init; }

            public int ContractId { get; init; }
            public string ContractNumber { get; init; } = string.Empty;

            public int CustomerId { get; init; }
            public string CustomerName { get; init; } = string.Empty;

            /// <summary>
            /// Never empty after GetPaymentsDueSoonAsync: a null user gives "-", and a blank or
            /// whitespace name is replaced by a fixed placeholder label.
            /// </summary>
            public string PrimaryLawyerFullName { get; init; } = string.Empty;

            public DateTime DueDate { get; init; }
            public decimal AmountDue { get; init; }
            public decimal AmountPaid { get; init; }

            public string InvoiceNumber { get; init; } = string.Empty;
        }

        public sealed class UpsertPaymentRequest
        {
            /// <summary>
            /// إذا كان 0 => إنشاء جديد. وإلا تعديل على السجل نفسه.
            /// </summary>
            public int Id { get; set; }

            /// <summary>
            /// ValidateUpsert enforces this by rejecting values of zero or below. The attributes in
            /// these request classes are checked only by code that runs DataAnnotations validation.
            /// </summary>
            [Required]
            public int ContractId { get; set; }

            /// <summary>
            /// اختياري: إذا تُرك فارغًا سيتم حسابه تلقائيًا (سياسة بسيطة: أكبر تسلسل للعقد + 1).
            /// </summary>
            public int? SequenceNo { get; set; }

            /// <summary>
            /// Stored unchanged into DueDate. ValidateUpsert rejects default(DateTime), and
            /// ComputeStatus compares only its date part with today's UTC date.
            /// </summary>
            [Required]
            public DateTime DueDateUtc { get; set; }

            /// <summary>
            /// An AmountDue of 0 never counts as paid: both CreateOrUpdateAsync and ComputeStatus
            /// require AmountDue &gt; 0 before treating an installment as paid.
            /// </summary>
            [Range(0, double.MaxValue)]
            public decimal AmountDue { get; set; }

            /// <summary>
            /// Used only when creating. On update the stored AmountPaid is kept as it is and
            /// changes only through ApplyPaymentAsync.
            /// </summary>
            [Range(0, double.MaxValue)]
            public decimal AmountPaid { get; set; }

            public string? Notes { get; set; }
        }

        public sealed class ApplyPaymentRequest
        {
            /// <summary>
            /// Must name an existing installment that is not canceled, or ApplyPaymentAsync throws
            /// before anything changes.
            /// </summary>
            [Required]
            public int PaymentTransactionId { get; set; }

            /// <summary>
            /// مبلغ السداد الإضافي (يُضاف على AmountPaid).
            /// </summary>
            [Range(0.01, double.MaxValue)]
            public decimal Amount { get; set; }

            /// <summary>
            /// Becomes PaidAt only when the added amount completes the installment; when null, the
            /// current UTC time is used. It is ignored while the installment is still short.
            /// </summary>
            public DateTime? PaidAtUtc { get; set; }
        }

        public sealed class CancelPaymentRequest
        {
            /// <summary>
            /// Naming an installment that is already canceled makes CancelAsync return without
            /// changing anything.
            /// </summary>
            [Required]
            public int PaymentTransactionId { get; set; }

            /// <summary>
            /// A null or whitespace note keeps any earlier note; otherwise the trimmed text
            /// replaces it.
            /// </summary>
            [MaxLength(500)]
            public string? CancelNote { get; set; }
        }

        /// <summary>
        /// One context per service instance. Writes depend on its change tracking between the load
        /// and SaveChangesAsync, and since a DbContext is not thread-safe, calls on one service
        /// instance must not overlap.
        /// </summary>
        private readonly AppDbContext _db;

        public PaymentsService(AppDbContext db)
        {
            _db = db;
        }

        /// <summary>
        /// بحث عن الدفعات/الأقساط مع دعم فلترة بالعميل والعقد والتواريخ.
        /// </summary>
        public async Task<PaymentSearchResult> SearchAsync(PaymentSearchParams p, CancellationToken ct = default)
        {
            var auth = AuthService.GetCurrentUser();
            // The role gate runs before any query, so a user without view rights gets
            // UnauthorizedAccessException rather than an empty page.
            EnsureCanView(auth);

            // Inner joins: an installment whose contract or customer row is missing is left out of
            // both the count and the page.
            var query = _db.PaymentTransactions
                .AsNoTracking()
                .Join(
                    _db.Contracts.AsNoTracking(),
                    pt => pt.ContractId,
                    c => c.Id,
                    (pt, c) => new { pt, c })
                .Join(
                    _db.Customers.AsNoTracking(),
                    pc => pc.c.CustomerId,
                    cust => cust.Id,
                    (pc, cust) => new { pc.pt, pc.c, cust });

            // Associates must NOT see finance — empty result for them.
            if (IsAssociateLawyer(auth))
                query = query.Where(_ => false);
            else if (RequiresDirectFinanceScope(auth))
            {
                // فلتر مباشر على العملاء المتاحين للـ Primary/TeamManager
                var allowedCustomerIds = await GetDirectFinanceCustomerIdsAsync(auth!, ct);
                // The id list is loaded first and sent as a parameter list, so the filter becomes
                // a membership test on customer ids. An empty list, from a non-positive user id or
                // a user with no customers, yields no rows.
                query = query.Where(x => allowedCustomerIds.Contains(x.cust.Id));
            }
            // These filters narrow the result after the scope filter. A scoped user who asks for
            // another team's customer gets an empty result, not an error.
            if (p.CustomerId != null)
                query = query.Where(x => x.cust.Id == p.CustomerId);
            if (p.ContractId != null)
                query = query.Where(x => x.c.Id == p.ContractId);
            // Whitespace-only text is ignored. Otherwise the trimmed text is matched as a
            // substring, and the database collation decides case sensitivity.
            if (!string.IsNullOrWhiteSpace(p.Query))
            {
                var q = p.Query.Trim();
                query = query.Where(x =>
                    x.c.ContractNumber.Contains(q) ||
                    x.cust.Name.Contains(q));
            }
            // Compared with the full DateTime, so a DueTo at midnight leaves out installments due
            // later that same day.
            if (p.DueFrom != null)
                query = query.Where(x => x.pt.DueDate >= p.DueFrom.Value);
            if (p.DueTo != null)
                query = query.Where(x => x.pt.DueDate <= p.DueTo.Value);
            // Status mirrors ComputeStatus in a form the database can run, by UTC calendar date.
            if (p.Status != null)
            {
                var today = DateTime.UtcNow.Date;
                var tomorrow = today.AddDays(1);
                query = p.Status.Value switch
                {
                    PaymentStatusFilter.Canceled => query.Where(x => x.pt.IsCanceled),
                    PaymentStatusFilter.Paid => query.Where(x => !x.pt.IsCanceled && x.pt.AmountDue > 0 && x.pt.AmountPaid >= x.pt.AmountDue),
                    PaymentStatusFilter.PartiallyPaid => query.Where(x => !x.pt.IsCanceled && x.pt.AmountPaid > 0 && x.pt.AmountPaid < x.pt.AmountDue),
                    PaymentStatusFilter.DueToday => query.Where(x => !x.pt.IsCanceled && x.pt.AmountPaid == 0 && x.pt.DueDate >= today && x.pt.DueDate < tomorrow),
                    PaymentStatusFilter.Overdue => query.Where(x => !x.pt.IsCanceled && x.pt.AmountPaid == 0 && x.pt.DueDate < today),
                    PaymentStatusFilter.NotYetDue => query.Where(x => !x.pt.IsCanceled &&
                        !(x.pt.AmountDue > 0 && x.pt.AmountPaid >= x.pt.AmountDue) &&
                        !(x.pt.AmountPaid > 0 && x.pt.AmountPaid < x.pt.AmountDue) &&
                        (x.pt.AmountPaid != 0 || x.pt.DueDate >= tomorrow)),
                    _ => query
                };
            }

            // Counted before ordering and paging so that TotalCount covers all matching rows. This
            // costs a separate round trip with the same filters.
            var total = await query.CountAsync(ct);

            // Ordering by contract and then by sequence number gives Skip and Take a stable order.
            // ComputeStatus cannot be translated to SQL, so EF Core runs it on each row after
            // reading, which is allowed in the final projection.
            var items = await query
                .OrderBy(x => x.c.Id)
                .ThenBy(x => x.pt.SequenceNo)
                .Skip((p.Page - 1) * p.PageSize)
                .Take(p.PageSize)
                .Select(x => new PaymentTransactionDto
                {
                    Id = x.pt.Id,
                    ContractId = x.c.Id,
                    ContractNumber = x.c.ContractNumber,
                    CustomerId = x.cust.Id,
                    CustomerName = x.cust.Name,
                    SequenceNo = x.pt.SequenceNo,
                    DueDate = x.pt.DueDate,
                    AmountDue = x.pt.AmountDue,
                    AmountPaid = x.pt.AmountPaid,
                    IsCanceled = x.pt.IsCanceled,
                    CanceledAt = x.pt.CanceledAt,
                    CancelNote = x.pt.CancelNote,
                    PaidAt = x.pt.PaidAt,
                    Notes = x.pt.Notes,
                    CreatedAt = x.pt.CreatedAt,
                    CreatedByUserId = x.pt.CreatedByUserId,
                    ComputedStatus = ComputeStatus(x.pt)
                })
                .ToListAsync(ct);

            // Page and PageSize come back as they were requested, so the caller can get the page
            // count as TotalCount divided by PageSize, rounded up.
            return new PaymentSearchResult
            {
                TotalCount = total,
                Page = p.Page,
                PageSize = p.PageSize,
                Items = items
            };
        }



// Dashboard lightweight export method.
//
// It avoids ordinary entity materialization (no Contract navigation,
// no Customer navigation, and no PrimaryLawyer navigation through a Contract). It
// returns a compact projection
// for bounded dashboard tiles.

public async Task<IReadOnlyList<PaymentsService.DashboardPaymentDueItem>> GetPaymentsDueSoonAsync(
    int daysAhead = 7,
    CancellationToken ct = default)
{
    var auth = AuthService.GetCurrentUser();
    EnsureCanView(auth);

    // The window uses UTC calendar days. With daysAhead 7, rows due from day D at 00:00 through
    // day D+7 at 00:00 qualify, so an installment due on D+7 after midnight is left out.
    var today = DateTime.UtcNow.Date;
    var to = today.AddDays(daysAhead);

    // Inner join to Users on the customer's PrimaryLawyerUserId, so a contract whose customer has
    // no matching primary lawyer row drops out of the dashboard.
    var query = _db.PaymentTransactions
        .AsNoTracking()
        .Join(
            _db.Contracts.AsNoTracking(),
            pt => pt.ContractId,
            c => c.Id,
            (pt, c) => new { pt, c })
        .Join(
            _db.Customers.AsNoTracking(),
            x => x.c.CustomerId,
            cust => cust.Id,
            (x, cust) => new { x.pt, x.c, cust })
        .Join(
            _db.Users.AsNoTracking(),
            x => x.cust.PrimaryLawyerUserId,
            plu => (int?)plu.Id,
            (x, plu) => new { x.pt, x.c, x.cust, plu });

    // Same scope rule as SearchAsync, applied inside the query after EnsureCanView has passed.
    if (IsAssociateLawyer(auth))
        query = query.Where(_ => false);
    else if (RequiresDirectFinanceScope(auth))
    {
        var allowedCustomerIds = await GetDirectFinanceCustomerIdsAsync(auth!, ct);
        query = query.Where(x => allowedCustomerIds.Contains(x.cust.Id));
    }

    // Keeps only open items: not canceled, not fully paid, due inside the window, and on a
    // contract whose status is not Canceled. A partly paid installment still shows. GroupJoin with
    // DefaultIfEmpty acts as a left join to receipt vouchers, so an installment with no voucher
    // still appears with an empty InvoiceNumber, and one with several vouchers appears once per
    // voucher.
    var rows = await query
        .Where(x =>
            x.pt.IsCanceled == false &&
            x.pt.DueDate >= today &&
            x.pt.DueDate <= to &&
            x.pt.AmountPaid < x.pt.AmountDue &&
            x.c.Status != "ملغي")
        .GroupJoin(
            _db.ReceiptVouchers.AsNoTracking(),
            x => x.pt.Id,
            rv => rv.PaymentTransactionId,
            (x, rvs) => new { x.pt, x.c, x.cust, x.plu, rvs })
        .SelectMany(
            x => x.rvs.DefaultIfEmpty(),
            (x, rv) => new DashboardPaymentDueItem
            {
                PaymentTransactionId = x.pt.Id,
                ContractId = x.c.Id,
                ContractNumber = x.c.ContractNumber,
                CustomerId = x.cust.Id,
                CustomerName = x.cust.Name,
                PrimaryLawyerFullName = x.plu == null ? "-" : ((x.plu.FullName + "").Trim().Length == 0 ? "بدون اسم" : (x.plu.FullName + "").Trim()),
                DueDate = x.pt.DueDate,
                AmountDue = x.pt.AmountDue,
                AmountPaid = x.pt.AmountPaid,
                InvoiceNumber = rv == null ? "" : (rv.ReceiptNumber ?? "")
            })
        .OrderBy(x => x.DueDate)
        .ToListAsync(ct);

    // Ordered by due date only, so rows due on the same date come back in database order.
    return rows;
}

        /// <summary>
        /// إضافة/تعديل دفعة (قسط) داخل عقد موجود.
        /// </summary>
        public async Task<int> CreateOrUpdateAsync(UpsertPaymentRequest req, CancellationToken ct = default)
        {
            // Validation runs before the user lookup, so a malformed request fails with
            // ValidationException even when nobody is signed in.
            ValidateUpsert(req);

            var auth = AuthService.GetCurrentUser();
            EnsureCanEdit(auth);

            // Loaded without tracking only to read CustomerId for the scope check; it is never
            // saved.
            var contract = await _db.Contracts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == req.ContractId, ct)
                ?? throw new InvalidOperationException("العقد غير موجود.");

            // ✅ حماية العقد/العميل
            EnsureEditOnContractAllowed(auth, contract.CustomerId);

            PaymentTransaction entity;

            if (req.Id == 0)
            {
                // The next sequence is the highest SequenceNo for the contract plus 1. The cast to
                // int? makes MaxAsync return null instead of throwing when the contract has no
                // installments, which gives 1. With existing 1, 2 and 5, the new one gets 6. A
                // SequenceNo supplied by the caller is used as given.
                var seq = req.SequenceNo ?? (await _db.PaymentTransactions
                    .Where(x => x.ContractId == req.ContractId)
                    .MaxAsync(x => (int?)x.SequenceNo, ct) ?? 0) + 1;

                // EnsureCanEdit throws when auth is null, so CreatedByUserId here always comes
                // from a signed-in user.
                entity = new PaymentTransaction
                {
                    ContractId = req.ContractId,
                    SequenceNo = seq,

                    DueDate = req.DueDateUtc,
                    AmountDue = req.AmountDue,
                    AmountPaid = req.AmountPaid,
                    Notes = req.Notes,
                    IsCanceled = false,

                    // ✅ حقول الأدِت
                    CreatedAt = DateTime.UtcNow,
                    CreatedByUserId = auth?.UserId
                };

                // Paid automatically if fully paid
                if (entity.AmountDue > 0 && entity.AmountPaid >= entity.AmountDue)
                    entity.PaidAt = DateTime.UtcNow;

                _db.PaymentTransactions.Add(entity);
                // SaveChangesAsync writes the key the database generates back onto the entity, and
                // that key is what the method returns.
                await _db.SaveChangesAsync(ct);
                return entity.Id;
            }

            // تعديل
            entity = await _db.PaymentTransactions.FirstOrDefaultAsync(x => x.Id == req.Id, ct)
                ?? throw new InvalidOperationException("القسط المطلوب غير موجود.");

            // Canceled installments cannot be edited. This check runs before the scope check.
            if (entity.IsCanceled)
                throw new InvalidOperationException("لا يمكن تعديل قسط ملغى.");

            // حماية إضافية (عقد القسط نفسه)
            var entityContract = entity.ContractId == contract.Id
                ? contract
                : await _db.Contracts.AsNoTracking().FirstAsync(x => x.Id == entity.ContractId, ct);
            // The scope check is repeated against the installment's own contract, because
            // req.ContractId may name a different contract from the stored one. The first check
            // covered only the requested contract. The installment keeps its stored ContractId,
            // since this path never reassigns it.
            EnsureEditOnContractAllowed(auth, entityContract.CustomerId);

            // DueDate and AmountDue are overwritten, while SequenceNo and ContractId from the
            // request are ignored on update.
            entity.DueDate = req.DueDateUtc;
            entity.AmountDue = req.AmountDue;

            // AmountPaid لا يُعدَّل هنا؛ السداد يتم عبر ApplyPaymentAsync
            entity.Notes = req.Notes;

            // Lowering AmountDue to or below the amount already paid marks the installment paid
            // now and keeps any earlier PaidAt. Raising it again leaves PaidAt in place;
            // ComputeStatus looks at the amounts, not at PaidAt.
            if (entity.AmountDue > 0 && entity.AmountPaid >= entity.AmountDue)
            {
                if (entity.PaidAt == null)
                    entity.PaidAt = DateTime.UtcNow;
            }

            await _db.SaveChangesAsync(ct);
            return entity.Id;
        }

        /// <summary>
        /// Records a further partial or full payment on one installment. The steps run in this
        /// order: role check, load, cancel check, customer scope. Nothing is saved unless all of
        /// them pass.
        /// </summary>
        public async Task ApplyPaymentAsync(ApplyPaymentRequest req, CancellationToken ct = default)
        {
            if (req == null) throw new ArgumentNullException(nameof(req));
            // Rejects zero or negative amounts in code, even when no DataAnnotations validation
            // has run.
            if (req.Amount <= 0) throw new ValidationException("المبلغ يجب أن يكون أكبر من صفر.");

            var auth = AuthService.GetCurrentUser();
            EnsureCanEdit(auth);

            var entity = await _db.PaymentTransactions.FirstOrDefaultAsync(x => x.Id == req.PaymentTransactionId, ct)
                ?? throw new InvalidOperationException("القسط غير موجود.");

            // Canceled installments refuse payments. This check runs before the scope check.
            if (entity.IsCanceled)
                throw new InvalidOperationException("لا يمكن السداد على قسط ملغى.");

            // حماية حسب العقد/العميل
            var contract = await _db.Contracts.AsNoTracking().FirstAsync(x => x.Id == entity.ContractId, ct);
            // Scope is checked against the customer of the installment's stored contract, loaded
            // just above. FirstAsync throws if that contract row is missing.
            EnsureEditOnContractAllowed(auth, contract.CustomerId);

            // Adds to the stored amount rather than replacing it: 300 already paid plus 200 on an
            // installment of 500 gives 500, which meets AmountDue, so PaidAt is set. Any later
            // top-up sets PaidAt again, and AmountPaid may then exceed AmountDue.
            entity.AmountPaid += req.Amount;

            // Auto mark paid if fully paid
            if (entity.AmountDue > 0 && entity.AmountPaid >= entity.AmountDue)
                entity.PaidAt = req.PaidAtUtc ?? DateTime.UtcNow;

            await _db.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Soft cancel: the row stays and gets IsCanceled, CanceledAt and an optional note. The
        /// amounts and PaidAt are left as they were, and ComputeStatus reports Canceled before any
        /// amount test.
        /// </summary>
        public async Task CancelAsync(CancelPaymentRequest req, CancellationToken ct = default)
        {
            if (req == null) throw new ArgumentNullException(nameof(req));

            var auth = AuthService.GetCurrentUser();
            EnsureCanEdit(auth);

            var entity = await _db.PaymentTransactions.FirstOrDefaultAsync(x => x.Id == req.PaymentTransactionId, ct)
                ?? throw new InvalidOperationException("القسط غير موجود.");

            // Returns silently for an installment that is already canceled, before the scope
            // check, so the first CanceledAt and note are kept.
            if (entity.IsCanceled)
                return;

            var contract = await _db.Contracts.AsNoTracking().FirstAsync(x => x.Id == entity.ContractId, ct);
            EnsureEditOnContractAllowed(auth, contract.CustomerId);

            entity.IsCanceled = true;
            // The cancel time is always the current UTC time; the caller cannot supply it.
            entity.CanceledAt = DateTime.UtcNow;
            entity.CancelNote = string.IsNullOrWhiteSpace(req.CancelNote) ? entity.CancelNote : req.CancelNote.Trim();

            await _db.SaveChangesAsync(ct);
        }

        // ---------------------
        // Helpers
        // ---------------------

        public async Task<PaymentTransactionDto?> GetByIdAsync(int id, CancellationToken ct = default)
        {
            var auth = AuthService.GetCurrentUser();
            EnsureCanView(auth);

            var query = _db.PaymentTransactions
                .AsNoTracking()
                .Join(
                    _db.Contracts.AsNoTracking(),
                    pt => pt.ContractId,
                    c => c.Id,
                    (pt, c) => new { pt, c })
                .Join(
                    _db.Customers.AsNoTracking(),
                    pc => pc.c.CustomerId,
                    cust => cust.Id,
                    (pc, cust) => new { pc.pt, pc.c, cust });

            // Scope is applied inside the query, so an installment outside the user's customers
            // returns null, just like a missing id, instead of raising an access error.
            if (IsAssociateLawyer(auth))
                query = query.Where(_ => false);
            else if (RequiresDirectFinanceScope(auth))
            {
                var allowedCustomerIds = await GetDirectFinanceCustomerIdsAsync(auth!, ct);
                query = query.Where(x => allowedCustomerIds.Contains(x.cust.Id));
            }

            // Same projection as SearchAsync, including ComputeStatus run on the client. Id is a
            // key, so at most one row matches.
            return await query
                .Where(x => x.pt.Id == id)
                .Select(x => new PaymentTransactionDto
                {
                    Id = x.pt.Id,
                    ContractId = x.c.Id,
                    ContractNumber = x.c.ContractNumber,
                    CustomerId = x.cust.Id,
                    CustomerName = x.cust.Name,
                    SequenceNo = x.pt.SequenceNo,
                    DueDate = x.pt.DueDate,
                    AmountDue = x.pt.AmountDue,
                    AmountPaid = x.pt.AmountPaid,
                    IsCanceled = x.pt.IsCanceled,
                    CanceledAt = x.pt.CanceledAt,
                    CancelNote = x.pt.CancelNote,
                    PaidAt = x.pt.PaidAt,
                    Notes = x.pt.Notes,
                    CreatedAt = x.pt.CreatedAt,
                    CreatedByUserId = x.pt.CreatedByUserId,
                    ComputedStatus = ComputeStatus(x.pt)
                })
                .FirstOrDefaultAsync(ct);
        }

        /// <summary>
        /// The order of checks matters: cancel beats amounts, and full payment beats dates. With
        /// 500 due, paying 500 gives Paid and paying 200 gives PartiallyPaid whatever the date.
        /// With 0 paid, a due date of tomorrow gives NotYetDue, today gives DueToday and yesterday
        /// gives Overdue, all by UTC calendar date.
        /// </summary>
        private static PaymentStatus ComputeStatus(PaymentTransaction e)
        {
            if (e.IsCanceled) return PaymentStatus.Canceled;

            // An AmountDue of 0 is never Paid: with 0 due and 0 paid, control reaches the date
            // checks, and the result depends on DueDate.
            if (e.AmountDue > 0 && e.AmountPaid >= e.AmountDue)
                return PaymentStatus.Paid;

            if (e.AmountPaid > 0 && e.AmountPaid < e.AmountDue)
                return PaymentStatus.PartiallyPaid;

            // غير مدفوع (0 مدفوع)
            var today = DateTime.UtcNow.Date;
            // Only the date parts are compared, so the time of day on DueDate does not change the
            // result.
            var due = e.DueDate.Date;

            // A non-zero AmountPaid that gets this far, such as 100 paid against 0 due, skips the
            // date test and falls through to NotYetDue.
            if (e.AmountPaid == 0)
            {
                if (today < due) return PaymentStatus.NotYetDue;
                if (today == due) return PaymentStatus.DueToday;
                return PaymentStatus.Overdue;
            }

            // fallback
            return PaymentStatus.NotYetDue;
        }

        // ---------------------
        // ✅ Permissions
        // ---------------------

        private static bool IsAdminLike(AuthContext? auth)
        {
            // A null context is never admin. Otherwise the AuthContext flags or any one of several
            // admin role spellings is enough.
            if (auth == null) return false;

            // ✅ الصلاحيات الإدارية الأساسية من AuthContext
            if (auth.IsAdmin || auth.IsSystem || auth.CanEditAll) return true;

            // ✅ طبقة توافق لأسماء الأدوار الإدارية
            return
                auth.HasRole("Admin") ||
                auth.HasRole("admin") ||
                auth.HasRole("sysadmin") ||
                auth.HasRole("administrator") ||
                auth.HasRole("root") ||
                auth.HasRole("system-admin") ||
                auth.HasRole("AdminRole");
        }

        /// <summary>
        /// Either role name qualifies. Accountants are exempt from customer scoping, so they see
        /// and edit every customer's installments.
        /// </summary>
        private static bool IsAccountant(AuthContext? auth)
        {
            if (auth == null) return false;
            return auth.HasRole("Finance.Accountant") || auth.HasRole("accountant") ||
                   auth.HasRole("Finance.Accountant");
        }

        /// <summary>
        /// Admin status overrides the associate role, so a user who holds both is treated as admin
        /// and is not blocked.
        /// </summary>
        private static bool IsAssociateLawyer(AuthContext? auth)
        {
            if (auth == null) return false;
            if (IsAdminLike(auth)) return false;
            return auth.HasRole("Lawyer.Associate") || auth.HasRole("lawyer.associate");
        }

        /// <summary>
        /// Any of these names counts as primary lawyer, the plain lawyer role included.
        /// CanViewFinance grants view for it, and the customer scope still applies.
        /// </summary>
        private static bool IsPrimaryLawyer(AuthContext? auth)
        {
            if (auth == null) return false;
            return auth.HasRole("Lawyer.Primary") || auth.HasRole("Lawyer") || auth.HasRole("lawyer") || auth.HasRole("lawyer.primary");
        }
        /// <summary>
        /// A broad Manager role also qualifies. For team managers, customers whose primary lawyer
        /// is a team member come into scope.
        /// </summary>
        private static bool IsTeamManager(AuthContext? auth)
        {
            if (auth == null) return false;
            return auth.HasRole("Team.Manager") || auth.HasRole("team_manager") || auth.HasRole("TeamManager") ||
                   auth.HasRole("team.manager") || auth.HasRole("Manager");
        }

        /// <summary>
        /// Any one of three permission keys is enough. An exception from these checks is treated as
        /// no permission instead of being passed on.
        /// </summary>
        private static bool HasFinanceViewPermission(AuthContext? auth)
        {
            if (auth == null) return false;
            try
            {
                return auth.Has("Finance.Receipts.View") ||
                       auth.Has("Finance.Payments.View") ||
                       auth.Has("Reports.Finance.View");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks run in this order: admin allows; an explicit finance scope of none denies; a
        /// finance scope of all allows; accountant or primary lawyer allows; then the finer-grained
        /// permissions decide. A team manager with none of those permissions is refused here,
        /// before any scoping.
        /// </summary>
        private static bool CanViewFinance(AuthContext? auth)
        {
            if (auth == null) return false;
            if (IsAdminLike(auth)) return true;   // admin persona يرى كل الدفعات
            if (auth.ScopeFinanceNone()) return false; // Finance.Scope.None — حرمان صريح
            if (auth.ScopeFinanceAll()) return true;
            if (IsAccountant(auth) || IsPrimaryLawyer(auth)) return true;
            return HasFinanceViewPermission(auth);
        }

        /// <summary>
        /// هل يجب حصر البيانات المالية في عملاء المستخدم أو فريقه مباشرة؟
        /// ينطبق على المحامي الأساسي ومدير الفريق، لا على الأدمن أو المحاسب.
        /// </summary>
        private static bool RequiresDirectFinanceScope(AuthContext? auth)
        {
            // True only for primary lawyers and team managers who are neither admin nor
            // accountant. Other users who passed CanViewFinance see every customer without
            // scoping.
            if (auth == null) return false;
            if (IsAdminLike(auth)) return false;
            if (IsAccountant(auth)) return false;
            return IsPrimaryLawyer(auth) || IsTeamManager(auth);
        }

        /// <summary>
        /// In scope are customers whose primary lawyer is the user, customers the user created,
        /// and, for team managers, customers whose primary lawyer is a team member. A user id of
        /// zero or below gives an empty list, which empties every scoped query.
        /// </summary>
        private async Task<List<int>> GetDirectFinanceCustomerIdsAsync(AuthContext auth, CancellationToken ct)
        {
            var userId = auth.UserId;
            if (userId <= 0) return new List<int>();

            // Distinct removes duplicate member ids before they go into the SQL parameter list. A
            // non-manager gets an empty list, which turns off the team clause.
            var teamUserIds = IsTeamManager(auth) && auth.MyTeamMemberIds != null
                ? auth.MyTeamMemberIds.Distinct().ToList()
                : new List<int>();

            return await _db.Customers
                .AsNoTracking()
                .Where(c => c.PrimaryLawyerUserId == userId ||
                            c.CreatedByUserId == userId ||
                            (teamUserIds.Count > 0 &&
                             c.PrimaryLawyerUserId != null &&
                             teamUserIds.Contains(c.PrimaryLawyerUserId.Value)))
                .Select(c => c.Id)
                .Distinct()
                .ToListAsync(ct);
        }

        /// <summary>
        /// فحص مباشر: هل العميل ضمن نطاق المستخدم أو فريقه؟
        /// استعلام Any دون تحميل الكيانات.
        /// </summary>
        private bool IsDirectFinanceCustomerAllowed(AuthContext auth, int customerId)
        {
            // Same ownership rule as GetDirectFinanceCustomerIdsAsync, applied to a single
            // customer. The two must change together, or reads and writes will disagree about
            // scope.
            var userId = auth.UserId;
            if (userId <= 0) return false;

            var teamUserIds = IsTeamManager(auth) && auth.MyTeamMemberIds != null
                ? auth.MyTeamMemberIds.Distinct().ToList()
                : new List<int>();

            // Runs the Any query synchronously, because EnsureEditOnContractAllowed is not async.
            return _db.Customers
                .AsNoTracking()
                .Any(c => c.Id == customerId &&
                          (c.PrimaryLawyerUserId == userId ||
                           c.CreatedByUserId == userId ||
                           (teamUserIds.Count > 0 &&
                            c.PrimaryLawyerUserId != null &&
                            teamUserIds.Contains(c.PrimaryLawyerUserId.Value))));
        }

        /// <summary>
        /// Called at the start of every read. Throws UnauthorizedAccessException when no user is
        /// signed in, for associates, and for anyone CanViewFinance refuses.
        /// </summary>
        private static void EnsureCanView(AuthContext? auth)
        {
            if (auth == null) throw new UnauthorizedAccessException("غير مسجّل الدخول.");

            // Associate lawyers cannot see finance data — explicit guard at service level
            if (IsAssociateLawyer(auth))
                throw new UnauthorizedAccessException("ليست لديك صلاحية لعرض الدفعات.");

            if (!CanViewFinance(auth))
                throw new UnauthorizedAccessException("ليست لديك صلاحية لعرض الدفعات.");
        }

        /// <summary>
        /// Grants edit by role alone. The customer scope is checked later, per contract, by
        /// EnsureEditOnContractAllowed, so every write needs both calls.
        /// </summary>
        private static void EnsureCanEdit(AuthContext? auth)
        {
            if (auth == null) throw new UnauthorizedAccessException("غير مسجّل الدخول.");

            // Associate lawyers cannot edit finance data
            if (IsAssociateLawyer(auth))
                throw new UnauthorizedAccessException("ليست لديك صلاحية لتعديل الدفعات.");


            if (IsAdminLike(auth)) return;
            if (auth.ScopeFinanceNone())
                throw new UnauthorizedAccessException("ليست لديك صلاحية لتعديل الدفعات.");
            if (IsAccountant(auth)) return;
            if (IsPrimaryLawyer(auth)) return;
            if (IsTeamManager(auth)) return;

            throw new UnauthorizedAccessException("ليست لديك صلاحية لتعديل الدفعات.");
        }

        /// <summary>
        /// الحماية الكاملة للكتابة: المحامي الأساسي/مدير الفريق يعدّلان دفعات عميلهما/فريقهما فقط.
        /// </summary>
        private void EnsureEditOnContractAllowed(AuthContext? auth, int customerId)
        {
            if (auth == null) throw new UnauthorizedAccessException("غير مسجّل الدخول.");
            if (IsAssociateLawyer(auth))
                throw new UnauthorizedAccessException("ليست لديك صلاحية للتعديل.");

            if (IsAdminLike(auth)) return;
            if (IsAccountant(auth)) return;

            // Primary lawyers and team managers need the customer to pass
            // IsDirectFinanceCustomerAllowed; otherwise this throws before any change is saved.
            if (RequiresDirectFinanceScope(auth))
            {
                if (IsDirectFinanceCustomerAllowed(auth, customerId))
                    return;
                throw new UnauthorizedAccessException("ليست لديك صلاحية للتعديل.");
            }

            throw new UnauthorizedAccessException("ليست لديك صلاحية للتعديل.");
        }

        /// <summary>
        /// Checks the request in code, separately from the DataAnnotations attributes: not null, a
        /// positive ContractId, a DueDateUtc other than default(DateTime), and amounts that are not
        /// negative. An AmountPaid above AmountDue is accepted.
        /// </summary>
        private static void ValidateUpsert(UpsertPaymentRequest r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            if (r.ContractId <= 0) throw new ValidationException("ContractId مطلوب.");
            if (r.DueDateUtc == default) throw new ValidationException("DueDateUtc مطلوب.");
            if (r.AmountDue < 0) throw new ValidationException("AmountDue يجب أن يكون رقمًا غير سالب.");
            if (r.AmountPaid < 0) throw new ValidationException("AmountPaid يجب أن يكون رقمًا غير سالب.");
        }
    }
}
