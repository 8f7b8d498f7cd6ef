/*
 * Returns one page of receipt vouchers joined to their customers. Rows are first narrowed by the
 * signed-in user's roles, then by the optional request filters. The query is only composed until
 * CountAsync and ToListAsync, so scoping, filtering, ordering and paging all run in the database.
 * Team leads need an async lookup of their team's user ids before their filter can be added. After
 * loading, each row's payment method and its display text are recomputed in memory before the
 * result is returned.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxreNor.Entities;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Services
{
    public sealed partial class FinanceService
    {
        public async Task<ReceiptVouchersSearchResult> SearchReceiptVouchersAsync(ReceiptVouchersSearchRequest req, CancellationToken ct = default)
        {
            if (req == null) throw new ArgumentNullException(nameof(req));

            // A negative page index becomes 0. A page size of 0 or less defaults to 20 and is
            // capped at 200, so PageSize 500 gives 200 rows and page 3 skips 600.
            int page = req.PageIndex < 0 ? 0 : req.PageIndex;
            int pageSize = req.PageSize <= 0 ? 20 : req.PageSize;
            if (pageSize > 200) pageSize = 200;

            // -------------------------
            // Row-level scoping
            // -------------------------
            var cur = AuthService.GetCurrentUser();
            // Throwing here stops unauthenticated calls before any query is built or run.
            if (cur == null) throw new UnauthorizedAccessException("غير مسجّل الدخول.");

            // The flags are computed once. The branch order below decides precedence when a user
            // holds several roles: admin or accountant first, then reception, team manager,
            // primary lawyer and associate lawyer.
            bool isAdmin = IsAdminLike(cur);
            bool isAccountant = IsAccountant(cur);
            bool isReception = IsReception(cur);
            bool isPrimaryLawyer = IsPrimaryLawyer(cur);
            bool isAssociateLawyer = IsAssociateLawyer(cur);
            bool isTeamManager = cur.HasRole("Team.Manager") || cur.HasRole("team_manager") || cur.HasRole("Manager");

            // This is an inner join, so vouchers whose CustomerId matches no customer row are
            // dropped for every role, admins included. Customer fields are needed for both scoping
            // and the text search.
            var q =
                _db.ReceiptVouchers.AsNoTracking().Join(
                    _db.Customers.AsNoTracking(),
                    rv => rv.CustomerId,
                    cust => cust.Id,
                    (rv, cust) => new { rv, cust });

            // Admin / Accountant => no restriction
            if (!(isAdmin || isAccountant))
            {
                // Each restricted branch replaces q. Where(x => false) yields an empty page with
                // TotalCount 0 rather than an error.
                if (isReception)
                {
                    // Reception cannot view receipt vouchers (no permission)
                    q = q.Where(x => false);
                }
                else if (isTeamManager)
                {
                    // The id list is loaded first so Contains can translate into an IN list.
                    // Customers with a null PrimaryLawyerUserId never match, and an empty team
                    // list matches nothing.
                    var teamUserIds = await GetActiveTeamUserIdsForLeadAsync(cur.UserId, ct).ConfigureAwait(false);
                    q = q.Where(x => x.cust.PrimaryLawyerUserId != null && teamUserIds.Contains(x.cust.PrimaryLawyerUserId.Value));
                }
                else if (isPrimaryLawyer)
                {
                    // Copying UserId into a local lets EF Core send it as a query parameter.
                    int me = cur.UserId;
                    q = q.Where(x => x.cust.PrimaryLawyerUserId == me);
                }
                else if (isAssociateLawyer)
                {
                    q = q.Where(x => false);
                }
                else
                {
                    // unknown => deny
                    q = q.Where(x => false);
                }
            }

            if (!string.IsNullOrWhiteSpace(req.Query))
            {
                // The trimmed term is wrapped in % on both sides, so it matches anywhere inside
                // any listed column. A row matches if any one column matches.
                var term = req.Query.Trim();
                q = q.Where(x =>
                    // يسمح بالبحث برقم الإيصال
                    EF.Functions.Like(x.rv.ReceiptNumber, $"%{term}%") ||
                    EF.Functions.Like(x.rv.InvoiceNumber, $"%{term}%") ||
                    EF.Functions.Like(x.cust.Name, $"%{term}%") ||
                    EF.Functions.Like(x.rv.CustomerName, $"%{term}%") ||
                    EF.Functions.Like(x.rv.ContractNumber, $"%{term}%") ||
                    (x.rv.PaymentAccountName != null && EF.Functions.Like(x.rv.PaymentAccountName, $"%{term}%"))
                );
            }

            // A CustomerId of zero or less is treated as no filter rather than as a filter that
            // matches nothing. The contract and account filters below follow the same rule.
            if (req.CustomerId != null)
            {
                int cid = req.CustomerId.Value;
                if (cid > 0) q = q.Where(x => x.rv.CustomerId == cid);
            }

            if (req.ContractId != null)
            {
                int contractId = req.ContractId.Value;
                if (contractId > 0) q = q.Where(x => x.rv.ContractId == contractId);
            }

            if (req.Method != null)
            {
                // The method has no positive check, so every enum value, including the one stored
                // as 0, narrows the results.
                int m = (int)req.Method.Value;
                q = q.Where(x => (int)x.rv.Method == m);
            }

            if (req.PaymentAccountId != null)
            {
                int accountId = req.PaymentAccountId.Value;
                if (accountId > 0) q = q.Where(x => x.rv.PaymentAccountId == accountId);
            }

            if (req.FromUtc != null)
            {
                // The lower bound is inclusive and is compared exactly as given, whatever its
                // Kind.
                var fromUtc = req.FromUtc.Value;
                q = q.Where(x => x.rv.ReceivedAt >= fromUtc);
            }

            if (req.ToUtc != null)
            {
                var toUtc = req.ToUtc.Value;
                // A ToUtc of Unspecified kind is treated as a whole calendar day. For example,
                // 15:30 on a day becomes 23:59:59.9999999 of that day. Utc or Local values are
                // used as exact upper bounds.
                DateTime inclusiveTo = toUtc.Kind == DateTimeKind.Unspecified
                    ? toUtc.Date.AddDays(1).AddTicks(-1)
                    : toUtc;
                q = q.Where(x => x.rv.ReceivedAt <= inclusiveTo);
            }

            // The count runs on the filtered query before paging, so TotalCount covers all
            // matches. It is a separate round trip from the page query below.
            int totalCount = await q.CountAsync(ct).ConfigureAwait(false);

            // Ordering by ReceivedAt and then Id gives a stable order, so rows that share a
            // timestamp are not repeated or skipped across pages. Page 2 with size 20 skips 40
            // rows.
            var items = await q
                .OrderByDescending(x => x.rv.ReceivedAt)
                .ThenByDescending(x => x.rv.Id)
                .Skip(page * pageSize)
                .Take(pageSize)
                .Select(x => new ReceiptVoucherDto
                {
                    Id = x.rv.Id,
                    ReceiptNumber = x.rv.ReceiptNumber,
                    InvoiceNumber = x.rv.InvoiceNumber,
                    CustomerId = x.rv.CustomerId,
                    ContractId = x.rv.ContractId,
                    PaymentTransactionId = x.rv.PaymentTransactionId,

                    Amount = x.rv.Amount,
                    Method = x.rv.Method,
                    PaymentAccountId = x.rv.PaymentAccountId,
                    PaymentAccountName = x.rv.PaymentAccountName,

                    ReceivedAt = x.rv.ReceivedAt,
                    Notes = x.rv.Notes,

                    CreatedAt = x.rv.CreatedAt,
                    CreatedByUserId = x.rv.CreatedByUserId,

                    CustomerName = x.rv.CustomerName,
                    ContractNumber = x.rv.ContractNumber,
                    InstallmentText = x.rv.InstallmentText,
                    MethodText = x.rv.MethodText
                })
                .ToListAsync(ct)
                .ConfigureAwait(false);

            // Normalization runs after loading because NormalizePaymentMethod and
            // BuildMethodDisplay are C# methods that EF cannot translate. Each DTO is rebuilt with
            // every field copied, and only Method and MethodText change.
            var normalized = new List<ReceiptVoucherDto>(items.Count);
            foreach (var it in items)
            {
                var normalizedMethod = NormalizePaymentMethod(it.Method, it.MethodText);
                // The display text is built from the normalized method, not the stored one,
                // together with the stored text and the account name.
                var normalizedMethodText = BuildMethodDisplay(normalizedMethod, it.MethodText, it.PaymentAccountName);

                normalized.Add(new ReceiptVoucherDto
                {
                    Id = it.Id,
                    ReceiptNumber = it.ReceiptNumber,
                    InvoiceNumber = it.InvoiceNumber,
                    CustomerId = it.CustomerId,
                    ContractId = it.ContractId,
                    PaymentTransactionId = it.PaymentTransactionId,
                    Amount = it.Amount,
                    Method = normalizedMethod,
                    PaymentAccountId = it.PaymentAccountId,
                    PaymentAccountName = it.PaymentAccountName,
                    ReceivedAt = it.ReceivedAt,
                    Notes = it.Notes,
                    CreatedAt = it.CreatedAt,
                    CreatedByUserId = it.CreatedByUserId,
                    CustomerName = it.CustomerName,
                    ContractNumber = it.ContractNumber,
                    InstallmentText = it.InstallmentText,
                    MethodText = normalizedMethodText
                });
            }

            // Items holds at most pageSize entries and is empty past the last page, while
            // TotalCount still counts every match.
            return new ReceiptVouchersSearchResult
            {
                TotalCount = totalCount,
                Items = normalized
            };
        }
    }
}
