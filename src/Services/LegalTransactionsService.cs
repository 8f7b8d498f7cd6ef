/*
 * Supplies the case-management screens with read-only lookups and helper logic over the EF Core
 * model. The lawyer picker comes from active Users sorted by name, and the customer picker comes
 * from ContractsService; GetLookupsAsync bundles the lawyers. SearchAsync pages the cases list,
 * scoped to the signed-in user unless the caller may view all. Private helpers probe EF model
 * metadata for the first matching property or entity name, convert between LegalCaseStatus and
 * Arabic text, decide whether an AuthContext counts as a team manager, and query CustomerCoLawyer
 * links. Every query shown uses the injected AppDbContext with AsNoTracking and only reads. Most
 * helpers catch every exception and return null, false or an empty result instead of throwing.
 */
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using IxreNor.Entities;
using IxreNor.Helpers.Export;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Models;

namespace IxreNor.Services
{
    public sealed class LegalTransactionsService
    {
        /// <summary>
        /// Every query and every metadata lookup here goes through this context. It comes from the
        /// caller and is never disposed here.
        /// </summary>
        private readonly AppDbContext _db;
        /// <summary>
        /// In the shown code this is only handed on to ContractsService. IsTeamLike takes its
        /// AuthContext as a parameter instead.
        /// </summary>
        private readonly AuthContext _auth;

        public LegalTransactionsService(AppDbContext db, AuthContext auth)
        {
            _db = db;
            _auth = auth;
        }

        // ------------------------------------------------------------
        // Lookups (as requested):
        //   المحامي الرئيسي => Users.FullName (no Entities.Lawyer usage)
        //   العميل => Customers.FullName (via ContractsService lite)
        // ------------------------------------------------------------
        public async Task<IReadOnlyList<UserLiteDto>> GetLawyersLiteAsync()
        {
            // Inactive users are filtered out and sorting runs in SQL before the projection. The
            // picker gets only Id and FullName, in alphabetical order.
            return await _db.Users.AsNoTracking()
                .Where(u => u.IsActive)
                .OrderBy(u => u.FullName)
                .Select(u => new UserLiteDto
                {
                    Id = u.Id,
                    FullName = u.FullName
                })
                .ToListAsync();
        }

        /// <summary>
        /// The ContractsService task is returned without being awaited here, so its faults surface
        /// where the caller awaits it.
        /// </summary>
        public Task<(int Id, string FullName)[]> GetCustomersLiteAsync()
        {
            // Reuse the same behavior (permissions) as Contracts.
            var svc = new ContractsService(_db, _auth);
            // A new ContractsService is built on every call, over the same context and auth
            // instances.
            return svc.GetCustomersLiteAsync();
        }

        public async Task<LegalTransactionsLookups> GetLookupsAsync()
        {
            // Only lawyers are loaded here, and the result holds no customer list.
            var lawyersTask = GetLawyersLiteAsync();

            // Once WhenAll finishes, the task is complete, so reading Result below returns at
            // once. A failed query rethrows from this await instead.
            await Task.WhenAll(lawyersTask);

            return new LegalTransactionsLookups
            {
                Lawyers = lawyersTask.Result
            };
        }

        /// <summary>
        /// One page of the cases list. Without CanViewAll the page is scoped to cases the signed-in
        /// user owns (primary lawyer, else creator), created, leads through a team, or reaches as a
        /// co-lawyer of the customer; with no signed-in user the result is empty. Filters: free-text
        /// tokens (each must match the case numbers, customer name/code or description), exact
        /// customer code, primary lawyer, status (enum name or Arabic word), case and court type
        /// (enum name or Arabic label), active-only and an open-date range. Newest open date first.
        /// </summary>
        public async Task<LegalTransactionsSearchResult> SearchAsync(LegalTransactionsSearchRequest req, CancellationToken ct = default)
        {
            req ??= new LegalTransactionsSearchRequest();
            var ctx = _auth ?? AuthService.GetCurrentUser();
            if (!req.CanViewAll && (ctx == null || ctx.UserId <= 0))
                return CreateEmptySearchResult();

            IQueryable<LegalCase> q = _db.LegalCases.AsNoTracking();

            if (!req.CanViewAll)
            {
                var uid = ctx!.UserId;
                var teamMemberIds = IsTeamLike(ctx) ? ctx.MyTeamMemberIds.ToList() : new List<int>();
                var coLawyerCustomerIds = BuildCoLawyerCustomersQuery(uid);
                q = q.Where(c => c.PrimaryLawyerUserId == uid
                                 || c.CreatedByUserId == uid
                                 || teamMemberIds.Contains(c.PrimaryLawyerUserId)
                                 || coLawyerCustomerIds.Contains(c.CustomerId));
            }

            foreach (var token in (req.Query ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                q = q.Where(c => (c.CaseNumber != null && c.CaseNumber.Contains(token))
                                 || (c.AppealCaseNumber != null && c.AppealCaseNumber.Contains(token))
                                 || (c.SupremeCaseNumber != null && c.SupremeCaseNumber.Contains(token))
                                 || (c.Description != null && c.Description.Contains(token))
                                 || (c.Customer != null && (c.Customer.Name.Contains(token) || c.Customer.Code.Contains(token))));
            }

            if (!string.IsNullOrWhiteSpace(req.CustomerCode))
            {
                var code = req.CustomerCode.Trim();
                q = q.Where(c => c.Customer != null && c.Customer.Code == code);
            }

            var lawyerProp = ResolveLegalCasesProperty("PrimaryLawyerUserId", "PrimaryLawyerId", "LawyerId");
            if (req.LawyerId is > 0 && lawyerProp != null)
            {
                var p = Expression.Parameter(typeof(LegalCase), "c");
                q = q.Where(Expression.Lambda<Func<LegalCase, bool>>(MakeIntPropEquals(p, lawyerProp, req.LawyerId.Value), p));
            }

            var status = ParseLegalCaseStatusOrNull(req.Status);
            if (status.HasValue)
                q = q.Where(c => c.Status == status.Value);

            var caseType = ParseEnumOrDisplay<LegalCaseType>(req.CaseType, LegalCaseReportExportHelper.GetCaseTypeDisplay);
            if (caseType.HasValue)
                q = q.Where(c => c.CaseType == caseType.Value);

            var court = ParseEnumOrDisplay<LegalCourtType>(req.CourtType, LegalCaseReportExportHelper.GetCourtDisplay);
            if (court.HasValue)
                q = q.Where(c => c.Court == court.Value);

            if (req.ShowOnlyActiveCases == true)
                q = q.Where(c => c.IsActive);

            if (req.StartDateFrom.HasValue)
            {
                var from = req.StartDateFrom.Value.ToDateTime(TimeOnly.MinValue);
                q = q.Where(c => (c.OpenDate ?? c.CreatedAt) >= from);
            }

            if (req.StartDateTo.HasValue)
            {
                var to = req.StartDateTo.Value.ToDateTime(TimeOnly.MaxValue);
                q = q.Where(c => (c.OpenDate ?? c.CreatedAt) <= to);
            }

            var total = await q.CountAsync(ct);
            if (total == 0)
                return CreateEmptySearchResult();

            var pageSize = req.PageSize > 0 ? req.PageSize : 20;
            var page = Math.Max(req.Page, 1);

            var rows = await q
                .OrderByDescending(c => c.OpenDate ?? c.CreatedAt)
                .ThenByDescending(c => c.Id)
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .Select(c => new
                {
                    c.Id,
                    c.CaseNumber,
                    c.CustomerId,
                    CustomerName = c.Customer != null ? c.Customer.Name : null,
                    CustomerPrimaryLawyerUserId = c.Customer != null ? c.Customer.PrimaryLawyerUserId : null,
                    c.CaseType,
                    c.Court,
                    OpenDate = c.OpenDate ?? c.CreatedAt,
                    c.Status,
                    c.PrimaryLawyerUserId,
                    PrimaryLawyerName = c.PrimaryLawyer != null ? c.PrimaryLawyer.FullName : null,
                    c.CreatedByUserId
                })
                .ToListAsync(ct);

            var primaryByCustomer = rows.GroupBy(r => r.CustomerId).ToDictionary(g => g.Key, g => g.First().CustomerPrimaryLawyerUserId);
            var coLawyers = await BuildCoLawyersNamesMapAsync(primaryByCustomer.Keys.ToList(), primaryByCustomer, ct);

            return new LegalTransactionsSearchResult
            {
                TotalCount = total,
                Items = rows.Select(r => new LegalTransactionListItem
                {
                    Id = r.Id,
                    CaseNumber = r.CaseNumber,
                    CustomerId = r.CustomerId,
                    CustomerName = r.CustomerName,
                    CaseTypeDisplay = LegalCaseReportExportHelper.GetCaseTypeDisplay(r.CaseType),
                    CourtName = LegalCaseReportExportHelper.GetCourtDisplay(r.Court),
                    OpenDate = r.OpenDate,
                    StatusDisplay = GetLegalCaseStatusDisplay(r.Status),
                    PrimaryLawyerUserId = r.PrimaryLawyerUserId,
                    PrimaryLawyerName = r.PrimaryLawyerName,
                    CoLawyersNames = coLawyers != null && coLawyers.TryGetValue(r.CustomerId, out var names) ? names : string.Empty,
                    CreatedByUserId = r.CreatedByUserId
                }).ToList()
            };
        }

        /// <summary>
        /// An enum member from its name or number, else from its Arabic label; blank or unknown
        /// text gives null (no filter).
        /// </summary>
        private static T? ParseEnumOrDisplay<T>(string? text, Func<T, string> display) where T : struct, Enum
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var t = text.Trim();
            if (Enum.TryParse<T>(t, ignoreCase: true, out var parsed)) return parsed;
            foreach (var v in Enum.GetValues<T>())
                if (display(v) == t) return v;
            return null;
        }

        // ===== Helpers: Unified Legal Cases (no Entities.Lawyer) =====

        private string? ResolveLegalCasesProperty(params string[] names)
        {
            try
            {
                // Returns the first name, in argument order, that is a mapped property of
                // LegalCase. For example, ("CaseNo", "CaseNumber") with only CaseNumber mapped
                // gives "CaseNumber". Blank names are skipped, and a metadata exception gives
                // null, the same as no match.
                var et = _db.Model.FindEntityType(typeof(LegalCase));
                if (et is null) return null;

                foreach (var n in names)
                {
                    if (string.IsNullOrWhiteSpace(n)) continue;
                    var p = et.FindProperty(n);
                    if (p is not null) return n;
                }
                return null;
            }
            catch { return null; }
        }

        private Type? GetLegalCasesPropertyClrType(string name)
        {
            try
            {
                var et = _db.Model.FindEntityType(typeof(LegalCase));
                // Yields the mapped CLR type, such as int? for a nullable column. It gives null
                // when either the entity or the property is not in the model.
                return et?.FindProperty(name)?.ClrType;
            }
            catch { return null; }
        }

        private string? ResolveCustomersProperty(params string[] names)
        {
            try
            {
                // Follows the same first-match rules as the LegalCase resolver, but against the
                // Customer entity.
                var et = _db.Model.FindEntityType(typeof(Customer));
                if (et is null) return null;

                foreach (var n in names)
                {
                    if (string.IsNullOrWhiteSpace(n)) continue;
                    var p = et.FindProperty(n);
                    if (p is not null) return n;
                }
                return null;
            }
            catch { return null; }
        }

        private Type? GetCustomersPropertyClrType(string name)
        {
            try
            {
                var et = _db.Model.FindEntityType(typeof(Customer));
                return et?.FindProperty(name)?.ClrType;
            }
            catch { return null; }
        }



        private static LegalCaseStatus? ParseLegalCaseStatusOrNull(string? text)
        {
            // Null, empty or whitespace text gives null, not a default status.
            if (string.IsNullOrWhiteSpace(text)) return null;

            var t = text.Trim();
            // Enum member names are tried first and case-insensitively, so " closed " trims and
            // parses to Closed. Enum.TryParse also accepts numeric text, which then skips the
            // Arabic checks.
            if (Enum.TryParse<LegalCaseStatus>(t, ignoreCase: true, out var parsed)) return parsed;

            // Arabic safety mapping (optional)
            if (t == "جديد") return LegalCaseStatus.Registered;
            // These are exact matches after trimming. Only StruckOut's display label from
            // GetLegalCaseStatusDisplay parses back here; the other display labels return null.
            if (t == "ساري") return LegalCaseStatus.InProgress;
            if (t == "مغلق") return LegalCaseStatus.Closed;
            // Two different Arabic words land on Closed, so parsing text is not a one-to-one
            // inverse of display.
            if (t == "ملغي") return LegalCaseStatus.Closed; // treat 'ملغي' as closed-ish bucket
            if (t == "مشطوبة" || t == "شطب") return LegalCaseStatus.StruckOut;

            return null;
        }

        private static string GetLegalCaseStatusDisplay(LegalCaseStatus status)
        {
            // Every named member gets a fixed Arabic label. A value with no named member falls to
            // ToString, which yields its number.
            return status switch
            {
                LegalCaseStatus.Registered => "مسجلة",
                LegalCaseStatus.Open => "مفتوحة",
                LegalCaseStatus.InProgress => "قيد النظر",
                LegalCaseStatus.Postponed => "مؤجلة",
                LegalCaseStatus.Suspended => "موقوفة",
                LegalCaseStatus.ReservedForJudgment => "محجوزة للحكم",
                LegalCaseStatus.JudgmentIssued => "صدر حكم",
                LegalCaseStatus.AppealFiled => "تم الاستئناف",
                LegalCaseStatus.CassationFiled => "تم النقض",
                LegalCaseStatus.FinalJudgment => "حكم نهائي",
                LegalCaseStatus.UnderEnforcement => "قيد التنفيذ",
                LegalCaseStatus.Executed => "تم التنفيذ",
                LegalCaseStatus.Settled => "تم الصلح",
                LegalCaseStatus.ClosedByPayment => "أغلقت بالسداد",
                LegalCaseStatus.ClosedByWaiver => "أغلقت بالتنازل",
                LegalCaseStatus.Withdrawn => "منسحبة",
                LegalCaseStatus.EndedForProceduralReasons => "انتهت إجرائياً",
                LegalCaseStatus.DismissedOnMerits => "مرفوضة موضوعياً",
                LegalCaseStatus.StruckOut => "مشطوبة",
                LegalCaseStatus.Closed => "مغلقة",
                _ => status.ToString()
            };
        }

        private static bool HasRoleSafe(AuthContext? ctx, string roleKey)
        {
            try
            {
                // A null context, a blank key or an exception thrown by HasRole all give false,
                // never an exception.
                if (ctx is null) return false;
                if (string.IsNullOrWhiteSpace(roleKey)) return false;

                return ctx.HasRole(roleKey);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsTeamLike(AuthContext? ctx)
        {
            try
            {
                if (ctx is null) return false;

                // فريق/مدير فريق: نعتمد أي واحد منهم
                if (ctx.IsTeamLead) return true;

                // أو عبر الـ Roles (عدة صيغ محتملة لتفادي اختلاف أسماء المفاتيح)
                if (HasRoleSafe(ctx, "Team.Manager")) return true;
                if (HasRoleSafe(ctx, "team_manager")) return true;
                if (HasRoleSafe(ctx, "TeamManager")) return true;
                if (HasRoleSafe(ctx, "Team.Manager")) return true;
                if (HasRoleSafe(ctx, "Manager")) return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        private Type? ResolveCoLawyerLinkEntityClrType()
        {
            try
            {
                // Common candidate names (avoid hard-coding just one)
                var candidates = new[]
                {
                    "CustomerCoLawyer",
                    "CustomerCoLawyers",
                    "CustomerLawyer",
                    "CustomerLawyerLink",
                    "CustomerLawyerLinks",
                    "CustomerSharedLawyer",
                    "CustomerSharedLawyers",
                    "CustomerLawyerAssignment",
                    "CustomerLawyerAssignments"
                };

                // FirstOrDefault walks the model's entity types in enumeration order. Each type
                // passes on an exact case-insensitive name match or on containing a candidate. For
                // example, "CustomerCoLawyerHistory" contains "CustomerCoLawyer" and wins if it is
                // enumerated before CustomerCoLawyer itself.
                var entityType = _db.Model.GetEntityTypes()
                    .FirstOrDefault(x =>
                    {
                        try
                        {
                            // A type with an empty name is rejected, and an exception from one
                            // type only rejects that type rather than ending the scan.
                            var n = x.ClrType?.Name ?? string.Empty;
                            if (string.IsNullOrWhiteSpace(n)) return false;
                            // exact-ish / contains
                            foreach (var c in candidates)
                            {
                                if (string.Equals(n, c, StringComparison.OrdinalIgnoreCase))
                                    return true;
                            }
                            // last-resort heuristic: any type name containing one of the candidates
                            foreach (var c in candidates)
                            {
                                if (!string.IsNullOrWhiteSpace(c) && n.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0)
                                    return true;
                            }
                            return false;
                        }
                        catch { return false; }
                    });

                return entityType?.ClrType;
            }
            catch
            {
                return null;
            }
        }

        private string? ResolveLinkProperty(Type linkClrType, params string[] names)
        {
            try
            {
                // Uses the same first-match lookup as the LegalCase and Customer resolvers, but
                // against whatever link type is passed in.
                var et = _db.Model.FindEntityType(linkClrType);
                if (et is null) return null;

                foreach (var n in names)
                {
                    if (string.IsNullOrWhiteSpace(n)) continue;
                    var p = et.FindProperty(n);
                    if (p is not null) return n;
                }

                return null;
            }
            catch { return null; }
        }

        private Type? GetLinkPropertyClrType(Type linkClrType, string name)
        {
            try
            {
                var et = _db.Model.FindEntityType(linkClrType);
                return et?.FindProperty(name)?.ClrType;
            }
            catch { return null; }
        }

        private IQueryable<int> EmptyCustomerIdsQuery()
        {
            try
            {
                // Where(c => false) keeps this an EF query that returns no rows, so it can be
                // composed like the real customer-id queries. The catch falls back to an in-memory
                // empty sequence.
                return _db.Customers.AsNoTracking().Where(c => false).Select(c => c.Id);
            }
            catch
            {
                return Enumerable.Empty<int>().AsQueryable();
            }
        }

        private IQueryable<int> BuildCoLawyerCustomersQuery(int userId)
        {
            try
            {
                // Ids of zero or below short-circuit to the empty query without touching
                // CustomerCoLawyer.
                if (userId <= 0) return EmptyCustomerIdsQuery();

                // Distinct keeps each customer id once even if the same user-customer pair is
                // stored more than once.
                return _db.Set<CustomerCoLawyer>()
                    .AsNoTracking()
                    .Where(x => x.UserId == userId)
                    .Select(x => x.CustomerId)
                    .Distinct();
            }
            catch
            {
                // The query is deferred, so a database failure happens when the caller enumerates
                // it, not inside this catch.
                return EmptyCustomerIdsQuery();
            }
        }

        /// <summary>
        /// Holds a single customer-to-user link pair with two integer ids.
        /// </summary>
        private sealed class CoLawyerLinkRow
        {
            public int CustomerId { get; set; }
            public int UserId { get; set; }
        }

        private async Task<Dictionary<int, string>> BuildCoLawyersNamesMapAsync(
            List<int> customerIds,
            Dictionary<int, int?> primaryLawyerByCustomerId,
            CancellationToken ct)
        {
            try
            {
                // A null or empty id list returns an empty dictionary without a database round
                // trip.
                if (customerIds == null || customerIds.Count == 0)
                    return new Dictionary<int, string>();

                // A single query joins links to Users, drops inactive users and orders by
                // FullName. The Contains filter becomes a SQL IN list. Each name falls back to
                // Username when FullName is blank.
                var linkRows = await _db.Set<CustomerCoLawyer>()
                    .AsNoTracking()
                    .Join(
                        _db.Users.AsNoTracking(),
                        cl => cl.UserId,
                        u => u.Id,
                        (cl, u) => new { cl, u })
                    .Where(x =>
                        customerIds.Contains(x.cl.CustomerId) &&
                        x.u.IsActive)
                    .OrderBy(x => x.u.FullName)
                    .Select(x => new
                    {
                        CustomerId = x.cl.CustomerId,
                        UserId = x.cl.UserId,
                        UserName = string.IsNullOrWhiteSpace(x.u.FullName) ? x.u.Username : x.u.FullName
                    })
                    .ToListAsync(ct);

                // Grouping runs in memory and keeps the FullName order; names are joined with an
                // Arabic comma. Example: customer 7 links users 3 and 5 with primary map {7: 3},
                // so only user 5's name remains. Missing, null or non-positive primaries exclude
                // nobody. A customer whose only co-lawyer is the primary gets an empty string, and
                // a customer with no active links gets no key.
                return linkRows
                    .GroupBy(x => x.CustomerId)
                    .ToDictionary(
                        g => g.Key,
                        g => string.Join(" ، ",
                            g.Where(x =>
                                    primaryLawyerByCustomerId == null
                                    || !primaryLawyerByCustomerId.TryGetValue(g.Key, out var pId)
                                    || !pId.HasValue
                                    || pId.Value <= 0
                                    || x.UserId != pId.Value)
                             .Select(x => x.UserName)
                             .Where(x => !string.IsNullOrWhiteSpace(x))
                             .Distinct(StringComparer.OrdinalIgnoreCase)));
            }
            catch
            {
                // Any exception, including cancellation through ct, ends here, and the caller
                // receives null instead of a dictionary.
                return null!;
            }
        }

        /// <summary>
        /// A null column value coalesces to 0. So value 0 also matches rows where the property is
        /// null, while value 5 matches only rows holding 5.
        /// </summary>
        private static Expression MakeIntPropEquals(ParameterExpression param, string propName, int value)
        {
            // EF.Property<int?>(param, propName) == value => Convert + Coalesce
            var mi = typeof(EF).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .First(m => m.Name == "Property" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2)
                .MakeGenericMethod(typeof(int?));

            var propCall = Expression.Call(mi, param, Expression.Constant(propName));
            var coalesce = Expression.Coalesce(propCall, Expression.Constant(0, typeof(int?)));
            var asInt = Expression.Convert(coalesce, typeof(int));
            return Expression.Equal(asInt, Expression.Constant(value, typeof(int)));
        }

        private static LegalTransactionsSearchResult CreateEmptySearchResult()
        {
            // A new instance with a fresh list is returned on each call. Callers can enumerate or
            // add items without a null check, and instances are never shared.
            return new LegalTransactionsSearchResult
            {
                TotalCount = 0,
                Items = new List<LegalTransactionListItem>()
            };
        }
    }
}
