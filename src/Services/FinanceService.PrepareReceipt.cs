/*
 * Loads one receipt voucher by id, joined to its customer, and narrows the query by the current
 * user's roles before it runs. Two roles are refused with an exception before any database access.
 * The other limits are added as Where clauses, so a receipt the user may not see comes back as
 * null, just like a missing one. The untracked result is then rebuilt with a normalised method and
 * a composed method display text.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Services
{
    public sealed partial class FinanceService
    {
        public async Task<ReceiptVoucherDto?> PrepareReceiptVoucherAsync(
            int id,
            CancellationToken ct = default)
        {
            var user = AuthService.GetCurrentUser();
            // A missing user throws instead of returning null, so callers can tell "not signed in"
            // apart from "not found or not visible".
            if (user == null)
                throw new UnauthorizedAccessException("غير مسجّل الدخول.");

            var isAdminLike = IsAdminLike(user);
            var isAccountant = IsAccountant(user);
            var isReception = IsReception(user);
            var isPrimaryLawyer = IsPrimaryLawyer(user);
            var isAssociateLawyer = IsAssociateLawyer(user);
            // Any of these three role spellings counts as a team manager.
            var isTeamManager =
                user.HasRole("Team.Manager") ||
                user.HasRole("team_manager") ||
                user.HasRole("Manager");

            // This refusal is checked before admin or accountant status, so a user who also holds
            // an admin or accountant role is still refused.
            if (isAssociateLawyer)
                throw new UnauthorizedAccessException("لا تملك صلاحية الوصول إلى بيانات المالية.");

            if (isReception)
                throw new UnauthorizedAccessException("لا تملك صلاحية عرض بيانات المالية.");

            // This is an inner join, so a receipt whose CustomerId has no matching customer row is
            // never returned, even to administrators.
            var query =
                from rv in _db.ReceiptVouchers.AsNoTracking()
                join cust in _db.Customers.AsNoTracking()
                    on rv.CustomerId equals cust.Id
                where rv.Id == id
                select new { rv, cust };

            if (!isAdminLike && !isAccountant)
            {
                // The team manager branch takes precedence. A manager who is also a primary lawyer
                // sees their own clients only if their own id is in the list returned below.
                if (isTeamManager)
                {
                    var userId = user.UserId;
                    var teamUserIds = await GetActiveTeamUserIdsForLeadAsync(userId, ct);

                    // Customers with no PrimaryLawyerUserId are excluded for team managers.
                    query = query.Where(x =>
                        x.cust.PrimaryLawyerUserId != null &&
                        teamUserIds.Contains(x.cust.PrimaryLawyerUserId.Value));
                }
                else if (isPrimaryLawyer)
                {
                    var userId = user.UserId;
                    query = query.Where(x => x.cust.PrimaryLawyerUserId == userId);
                }
                else
                {
                    // Users with none of the allowed roles get a query that matches nothing, so
                    // the method returns null.
                    query = query.Where(x => false);
                }
            }

            var dto = await query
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
                .FirstOrDefaultAsync(ct);

            if (dto == null)
                return null;

            // Normalisation receives both the stored Method and MethodText, so MethodText can
            // inform the result when Method is blank or nonstandard.
            var normalizedMethod = NormalizePaymentMethod(dto.Method, dto.MethodText);

            // Every field is copied unchanged except Method and MethodText. A property added to
            // ReceiptVoucherDto must also be copied here, or it is lost.
            dto = new ReceiptVoucherDto
            {
                Id = dto.Id,
                ReceiptNumber = dto.ReceiptNumber,
                InvoiceNumber = dto.InvoiceNumber,
                CustomerId = dto.CustomerId,
                ContractId = dto.ContractId,
                PaymentTransactionId = dto.PaymentTransactionId,
                Amount = dto.Amount,
                Method = normalizedMethod,
                PaymentAccountId = dto.PaymentAccountId,
                PaymentAccountName = dto.PaymentAccountName,
                ReceivedAt = dto.ReceivedAt,
                Notes = dto.Notes,
                CreatedAt = dto.CreatedAt,
                CreatedByUserId = dto.CreatedByUserId,

                CustomerName = dto.CustomerName,
                ContractNumber = dto.ContractNumber,
                InstallmentText = dto.InstallmentText,
                MethodText = BuildMethodDisplay(
                    normalizedMethod,
                    dto.MethodText,
                    dto.PaymentAccountName)
            };

            return dto;
        }
    }
}
