/*
 * The customer search behind the customers list: text, country, nationality, type and lawyer
 * filters, the caller's visibility, sorting and one page of flattened rows with the type, country
 * and lawyer names joined in.
 */
using Microsoft.EntityFrameworkCore;
using IxreNor.Contracts;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Services
{
    public partial class CustomersService
    {
        /// <summary>
        /// Admin-like users, accountants and team managers see every customer. Any other signed-in
        /// user sees the customers they created, those whose primary lawyer they are, those they
        /// are a co-lawyer on, and, as a team lead, those of their team's members. The text query
        /// matches the name, code, mobile, ID/registration number and e-mail.
        /// </summary>
        public async Task<CustomersSearchResultDto> SearchAsync(CustomersSearchFilterDto filter, CancellationToken ct)
        {
            // A null filter is treated as an empty one, so every optional criterion below is
            // skipped.
            filter ??= new CustomersSearchFilterDto();
            // A zero or negative page size falls back to 25 and a negative page index to 0; for
            // example, PageSize 0 with PageIndex -3 returns the first 25 rows.
            var pageSize = filter.PageSize <= 0 ? 25 : filter.PageSize;
            var pageIndex = Math.Max(0, filter.PageIndex);

            // Every query in this method runs on this one context, which is disposed when the
            // method returns.
            using var db = AppDbContextFactory.CreateDbContext();
            var query = db.Customers.AsNoTracking().AsQueryable();

            var auth = GetAuth();
            // Admin-like users, users with CanViewAll, accountants and team managers skip the
            // visibility filter entirely.
            if (!IsAdminLike(auth) && !auth.CanViewAll && !IsAccountant(auth) && !IsTeamManager(auth))
            {
                var uid = auth.UserId;
                // The team member ids are copied into a list so they can be used inside the query;
                // a user who is not a team lead gets an empty list, so both team clauses match
                // nothing.
                var teamUserIds = auth.IsTeamLead ? auth.MyTeamMemberIds.ToList() : new List<int>();
                query = query.Where(c =>
                    c.CreatedByUserId == uid
                    || c.PrimaryLawyerUserId == uid
                    || db.CustomerCoLawyers.Any(l => l.CustomerId == c.Id && l.UserId == uid)
                    || teamUserIds.Contains(c.CreatedByUserId)
                    || (c.PrimaryLawyerUserId.HasValue && teamUserIds.Contains(c.PrimaryLawyerUserId.Value)));
            }

            if (!string.IsNullOrWhiteSpace(filter.Query))
            {
                // The trimmed text is matched as a substring of each field, and Email is
                // null-checked first because it is optional.
                var q = filter.Query.Trim();
                query = query.Where(c =>
                    c.Name.Contains(q)
                    || c.Code.Contains(q)
                    || c.Mobile.Contains(q)
                    || c.IdOrRegNo.Contains(q)
                    || (c.Email != null && c.Email.Contains(q)));
            }

            // The country and nationality codes are compared exactly as sent, without trimming or
            // case folding.
            if (!string.IsNullOrWhiteSpace(filter.CountryIso2))
                query = query.Where(c => c.CountryIso2 == filter.CountryIso2);
            if (!string.IsNullOrWhiteSpace(filter.NationalityIso2))
                query = query.Where(c => c.NationalityIso2 == filter.NationalityIso2);
            // A type or lawyer id of zero or less means no filter, the same as a missing one.
            if (filter.CustomerTypeId is int typeId && typeId > 0)
                query = query.Where(c => c.CustomerTypeId == typeId);
            if (filter.PrimaryLawyerId is int lawyerId && lawyerId > 0)
                query = query.Where(c => c.PrimaryLawyerUserId == lawyerId);
            if (filter.AssociateLawyerId is int associateId && associateId > 0)
                query = query.Where(c => db.CustomerCoLawyers.Any(l => l.CustomerId == c.Id && l.UserId == associateId));

            // The count runs after all filters but before sorting and paging, so TotalCount covers
            // every match and not just one page.
            var total = await query.CountAsync(ct);

            // Any direction other than "desc", in any letter case, sorts ascending.
            var desc = string.Equals(filter.SortDirection, "desc", StringComparison.OrdinalIgnoreCase);
            // An empty or unrecognised column sorts by registration date, with Id breaking ties
            // between customers registered at the same time.
            query = (filter.SortColumn ?? string.Empty).ToLowerInvariant() switch
            {
                "code" => desc ? query.OrderByDescending(c => c.Code) : query.OrderBy(c => c.Code),
                "name" => desc ? query.OrderByDescending(c => c.Name) : query.OrderBy(c => c.Name),
                "customertypeid" => desc ? query.OrderByDescending(c => c.CustomerTypeId) : query.OrderBy(c => c.CustomerTypeId),
                _ => desc
                    ? query.OrderByDescending(c => c.RegistrationDate).ThenByDescending(c => c.Id)
                    : query.OrderBy(c => c.RegistrationDate).ThenBy(c => c.Id),
            };

            // Rows are skipped by page index times page size; for example, index 2 with size 25
            // returns rows 51 to 75. Only the listed columns are read.
            var page = await query
                .Skip(pageIndex * pageSize)
                .Take(pageSize)
                .Select(c => new
                {
                    c.Id, c.Code, c.Name, c.CustomerTypeId, c.MobileDialCode, c.Mobile,
                    c.CountryIso2, c.NationalityIso2, c.City, c.RegistrationDate, c.PrimaryLawyerUserId
                })
                .ToListAsync(ct);

            var ids = page.Select(c => c.Id).ToList();
            // The full type and country tables are loaded as id-to-name maps, so the lookups for
            // each row below need no further queries.
            var typeNames = await db.CustomerTypes.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.NameAr, ct);
            var countryNames = await db.Countries.AsNoTracking().ToDictionaryAsync(c => c.Iso2, c => c.NameAr, ct);
            // Co-lawyers are read only for the customers on this page.
            var coLawyers = await db.CustomerCoLawyers.AsNoTracking()
                .Where(l => ids.Contains(l.CustomerId))
                .Select(l => new { l.CustomerId, l.UserId })
                .ToListAsync(ct);
            // Primary lawyers and co-lawyers are merged into one distinct id list, so their names
            // are fetched in a single query.
            var userIds = page.Where(c => c.PrimaryLawyerUserId.HasValue).Select(c => c.PrimaryLawyerUserId!.Value)
                .Concat(coLawyers.Select(l => l.UserId)).Distinct().ToList();
            // Global query filters are ignored here, so a lawyer hidden by them still shows a
            // name.
            var userNames = await db.Users.IgnoreQueryFilters().AsNoTracking()
                .Where(u => userIds.Contains(u.Id))
                .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

            // TotalCount holds the full match count, while Items receives only this page's rows.
            var result = new CustomersSearchResultDto { TotalCount = total };
            foreach (var c in page)
            {
                // A co-lawyer whose user was not found is left out of the names.
                var coNames = coLawyers.Where(l => l.CustomerId == c.Id && userNames.ContainsKey(l.UserId))
                    .Select(l => userNames[l.UserId]).ToList();
                // A missing type or country name becomes an empty string, a missing primary lawyer
                // becomes null, and co-lawyer names are joined with an Arabic comma, or null when
                // there are none.
                result.Items.Add(new CustomersListItemDto
                {
                    Id = c.Id,
                    Code = c.Code,
                    Name = c.Name,
                    CustomerTypeName = typeNames.TryGetValue(c.CustomerTypeId, out var tn) ? tn : string.Empty,
                    MobileDialCode = c.MobileDialCode,
                    Mobile = c.Mobile,
                    CountryIso2 = c.CountryIso2,
                    NationalityIso2 = c.NationalityIso2 ?? string.Empty,
                    City = c.City,
                    CountryNameAr = countryNames.TryGetValue(c.CountryIso2, out var cn) ? cn : string.Empty,
                    RegisterDate = c.RegistrationDate,
                    PrimaryLawyerName = c.PrimaryLawyerUserId is int pl && userNames.TryGetValue(pl, out var pn) ? pn : null,
                    CoLawyersNames = coNames.Count > 0 ? string.Join("، ", coNames) : null,
                });
            }

            return result;
        }
    }
}
