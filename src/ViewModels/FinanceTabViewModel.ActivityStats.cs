/*
 * Loads activity statistics for a chosen date range into view-model properties, with a busy flag
 * that blocks overlapping runs and an early stop when the user lacks report permission. It turns
 * the range into whole days with an exclusive upper bound. It then builds scoped customer, case,
 * contract and receipt queries from one context, counts period rows, sums receipts and derives the
 * average per new customer. The same context and queries then fill the monthly chart and the case
 * status summary. Any exception clears the totals, and the busy flag is always reset.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;

namespace IxreNor.ViewModels
{
    public partial class FinanceTabViewModel : BaseViewModel, IDisposable
    {
        /// <summary>
        /// تحميل إحصاءات «تفاصيل النشاط» للفترة المحددة؛ وإلا افتراضياً من بداية السنة إلى اليوم.
        /// </summary>
        public async Task LoadActivityStatsAsync()
        {
            // A second call while one is running returns at once and changes nothing.
            if (IsActivityStatsBusy)
                return;

            IsActivityStatsBusy = true;
            ActivityStatsStatusMessage = "جاري تحميل إحصاءات النشاط...";
            // Collections are emptied before the permission check, so a refused user sees them
            // empty.
            ActivityChartItems.Clear();
            CaseStatusSummaryItems.Clear();

            if (!CanViewFinanceReports)
            {
                ClearActivityStatsTotals();
                ActivityStatsStatusMessage = "لا تملك صلاحية عرض الإحصاءات.";
                // This return is outside the try, so the flag must be reset here by hand.
                IsActivityStatsBusy = false;
                return;
            }

            try
            {
                var today = DateTime.Today;
                // With no dates chosen, the range runs from 1 January of the current year to
                // today, with time parts dropped.
                var from = (ActivityStatsFromDate ?? new DateTime(today.Year, 1, 1)).Date;
                var to = (ActivityStatsToDate ?? today).Date;
                // Reversed dates are swapped and written back, so the bound properties show the
                // corrected order.
                if (from > to)
                {
                    (from, to) = (to, from);
                    ActivityStatsFromDate = from;
                    ActivityStatsToDate = to;
                }
                // For example, a 31 March end becomes "before 1 April", which keeps every time on
                // 31 March.
                var toExclusive = to.AddDays(1);
                // This is raised after any swap, so the period text shows the normalised dates.
                OnPropertyChanged(nameof(ActivityStatsPeriodText));

                var ctx = AuthService.GetCurrentUser() ?? AuthContext.Current;
                if (ctx == null || ctx.UserId <= 0)
                {
                    ClearActivityStatsTotals();
                    ActivityStatsStatusMessage = "غير مسجّل الدخول.";
                    // This return is inside the try, so finally still resets the busy flag.
                    return;
                }

                using var db = AppDbContextFactory.CreateDbContext();
                ActivityOfficeName = await GetOfficeLetterheadLeftTitleAsync(db);

                var customersQuery = await BuildScopedCustomerQueryAsync(db, ctx);
                var legalCasesQuery = await BuildScopedLegalCaseQueryAsync(db, ctx);
                var contractsQuery = await BuildScopedContractQueryAsync(db, ctx);
                var receiptsQuery = await BuildScopedReceiptAnalyticsQueryAsync(db, ctx);

                var periodCustomersQuery = customersQuery
                    .Where(x => x.CreatedAt >= from && x.CreatedAt < toExclusive);
                var periodCasesQuery = legalCasesQuery
                    .Where(x => x.CreatedAt >= from && x.CreatedAt < toExclusive);
                var periodContractsQuery = contractsQuery
                    .Where(x => x.Contract.CreatedAt >= from && x.Contract.CreatedAt < toExclusive);

                // The set holds every scoped case id, not only cases created in the period. It
                // limits status history to cases the user may see, and that filter runs in memory.
                var scopedCaseIdSet = (await legalCasesQuery
                    .Select(x => x.Id)
                    .ToListAsync()).ToHashSet();

                var statusRows = (await db.LegalCaseStatusHistories
                    .AsNoTracking()
                    .Where(x => x.ChangedAt >= from && x.ChangedAt < toExclusive)
                    .Select(x => new { x.LegalCaseId, x.Status, x.ChangedAt })
                    .ToListAsync())
                    .Where(x => scopedCaseIdSet.Contains(x.LegalCaseId))
                    .ToList();

                // Distinct makes a case completed more than once in the period count once.
                var completedCaseIds = statusRows
                    .Where(x => IsCompletedCaseStatus(x.Status))
                    .Select(x => x.LegalCaseId)
                    .Distinct()
                    .ToList();

                NewCustomersCount = await periodCustomersQuery.CountAsync();
                NewCasesCount = await periodCasesQuery.CountAsync();
                CompletedCasesCount = completedCaseIds.Count;
                NewContractsCount = await periodContractsQuery.CountAsync();
                // The nullable cast makes a sum over no receipts come back as null, which becomes
                // 0.
                var totalRevenue = (await receiptsQuery
                    .Where(x => x.Receipt.ReceivedAt >= from && x.Receipt.ReceivedAt < toExclusive)
                    .Select(x => (decimal?)x.Receipt.Amount)
                    .SumAsync()) ?? 0m;
                // For example, 12,000 received with 8 new customers gives 1,500, and zero new
                // customers gives 0 instead of dividing by zero.
                AverageRevenuePerNewCustomer = NewCustomersCount > 0
                    ? totalRevenue / NewCustomersCount
                    : 0m;

                // This call takes the scoped queries without the period filter, and the inclusive
                // end date rather than toExclusive.
                await LoadActivityChartAsync(from, to, customersQuery, legalCasesQuery, contractsQuery, db);
                await LoadCaseStatusChartAsync(legalCasesQuery);

                // The "no activity" message depends only on the four counts; revenue is not
                // checked.
                ActivityStatsStatusMessage = NewCustomersCount == 0
                    && NewCasesCount == 0
                    && CompletedCasesCount == 0
                    && NewContractsCount == 0
                    ? "لا توجد حركة نشاط في الفترة المحددة."
                    : "تم تحديث إحصاءات النشاط.";
            }
            catch (Exception)
            {
                // Totals are cleared so values from a failed run are not left showing.
                ClearActivityStatsTotals();
                ActivityStatsStatusMessage = "تعذر تحميل إحصاءات النشاط. حاول تحديث البيانات مرة أخرى.";
            }
            finally
            {
                IsActivityStatsBusy = false;
            }
        }
    }
}
