/*
 * Computes profit-and-loss figures for a chosen date range, with a busy flag that stops
 * overlapping runs. The method first checks the user's rights, settles the date range and resolves
 * the signed-in user. It then narrows the user's scoped receipt and expense queries to the period.
 * Those two filtered queries are reused, on one database context, for totals, counts, the
 * top-eight rankings and the monthly chart. Results are written to shared properties and
 * collections, and the status message always reports the outcome.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;

namespace IxreNor.ViewModels
{
    /// <summary>
    /// تبويب الأرباح والخسائر داخل العقود.
    /// يحسب الأرباح من سندات القبض ويحسب الخسائر من سندات المصروف.
    /// </summary>
    public partial class FinanceTabViewModel : BaseViewModel, IDisposable
    {
        #region Analytics

        public async Task LoadFinanceAnalyticsAsync()
        {
            // The busy flag makes a second call return at once while a load is running, so two
            // runs never write into the shared lists together.
            if (IsFinanceAnalyticsBusy)
                return;

            IsFinanceAnalyticsBusy = true;
            FinanceAnalyticsStatusMessage = "جاري تحميل مؤشرات المالية...";

            // The lists are cleared before the rights and login checks, so a refused run shows
            // empty lists rather than rows from an earlier period.
            TopRevenueItems.Clear();
            TopExpenseItems.Clear();
            FinanceChartItems.Clear();

            try
            {
                if (!CanViewFinanceReports)
                {
                    ClearFinanceAnalyticsTotals();
                    FinanceAnalyticsStatusMessage = "لا تملك صلاحية عرض التقارير المالية.";
                    return;
                }

                // A missing start date falls back to January 1 of the current year, and a missing
                // end date to today. Taking .Date drops any time part, so both bounds fall on
                // midnight.
                var from = (FinanceAnalyticsFromDate ?? new DateTime(DateTime.Today.Year, 1, 1)).Date;
                var to = (FinanceAnalyticsToDate ?? DateTime.Today).Date;

                // Reversed bounds are swapped and written back, so the date pickers show the range
                // that was actually queried.
                if (from > to)
                {
                    (from, to) = (to, from);

                    FinanceAnalyticsFromDate = from;
                    FinanceAnalyticsToDate = to;
                }

                // The upper bound is midnight of the day after the end date, compared with <. A
                // record stamped late on the last day is therefore still counted, while midnight
                // of the next day is not.
                var toExclusive = to.AddDays(1);

                // The period text depends on the dates, which may just have been defaulted or
                // swapped, so the view is told to refresh it.
                OnPropertyChanged(nameof(FinanceAnalyticsPeriodText));

                // When AuthService.GetCurrentUser returns null, AuthContext.Current is tried next.
                var auth = AuthService.GetCurrentUser()
                    ?? AuthContext.Current;

                if (auth == null || auth.UserId <= 0)
                {
                    ClearFinanceAnalyticsTotals();
                    FinanceAnalyticsStatusMessage = "غير مسجّل الدخول.";
                    return;
                }

                // This context stays open for every query below, including the chart load, and is
                // disposed when the method exits.
                using var db = AppDbContextFactory.CreateDbContext();

                var receipts = await BuildScopedReceiptAnalyticsQueryAsync(db, auth);
                var expenses = await BuildScopedExpenseAnalyticsQueryAsync(db, auth);

                var receiptPeriod = receipts
                    .Where(x => x.Receipt.ReceivedAt >= from && x.Receipt.ReceivedAt < toExclusive);

                var expensePeriod = expenses
                    .Where(x => x.VoucherDate >= from && x.VoucherDate < toExclusive);

                // Casting to decimal? makes the sum of an empty period come back as null, which
                // then becomes 0.
                FinanceTotalRevenue = await receiptPeriod
                    .Select(x => (decimal?)x.Receipt.Amount)
                    .SumAsync() ?? 0m;

                FinanceTotalExpenses = await expensePeriod
                    .Select(x => (decimal?)x.TotalAmount)
                    .SumAsync() ?? 0m;

                // The net figure goes negative when expenses exceed revenue.
                FinanceNetProfit = FinanceTotalRevenue - FinanceTotalExpenses;

                FinanceRevenueCount = await receiptPeriod.CountAsync();
                FinanceExpenseCount = await expensePeriod.CountAsync();

                // Equal amounts are ordered with the newest first, and only eight rows are
                // projected and fetched.
                var topRevenues = await receiptPeriod
                    .OrderByDescending(x => x.Receipt.Amount)
                    .ThenByDescending(x => x.Receipt.ReceivedAt)
                    .Take(8)
                    .Select(x => new
                    {
                        x.Receipt.ReceiptNumber,
                        x.Receipt.InvoiceNumber,
                        x.Receipt.CustomerName,
                        CurrentCustomerName = x.Customer.Name,
                        x.Receipt.ContractNumber,
                        x.Receipt.Amount,
                        x.Receipt.ReceivedAt
                    })
                    .ToListAsync();

                var revenueRank = 1;

                foreach (var item in topRevenues)
                {
                    // The candidates are listed in priority order: the name stored on the receipt,
                    // then the linked customer's name, then a fixed label.
                    var customerName = FirstNonEmpty(
                        item.CustomerName,
                        item.CurrentCustomerName,
                        "إيراد");

                    var description = FirstNonEmpty(
                        item.ContractNumber,
                        item.InvoiceNumber,
                        item.ReceiptNumber,
                        "-");

                    // Rank is read and then incremented, so the first row gets rank 1.
                    TopRevenueItems.Add(new FinanceRankingItem
                    {
                        Rank = revenueRank++,
                        Date = item.ReceivedAt,
                        Name = customerName,
                        Description = description,
                        Amount = item.Amount
                    });
                }

                var topExpenses = await expensePeriod
                    .Include(x => x.Customer)
                    .Include(x => x.LegalCase)
                    .Include(x => x.Employee)
                    .OrderByDescending(x => x.TotalAmount)
                    .ThenByDescending(x => x.VoucherDate)
                    .Take(8)
                    .Select(x => new
                    {
                        x.VoucherNo,
                        x.TotalAmount,
                        x.VoucherDate,
                        x.Category,
                        x.SupplierName,
                        x.Description,
                        CustomerName = x.Customer != null ? x.Customer.Name : null,
                        EmployeeName = x.Employee != null ? x.Employee.FullName : null,
                        CaseNumber = x.LegalCase != null ? x.LegalCase.CaseNumber : null
                    })
                    .ToListAsync();

                var expenseRank = 1;

                foreach (var item in topExpenses)
                {
                    // The mapped category text is the last candidate for both the name and the
                    // description.
                    var name = FirstNonEmpty(
                        item.SupplierName,
                        item.CustomerName,
                        item.EmployeeName,
                        MapVoucherCategory(item.Category));

                    var description = FirstNonEmpty(
                        item.Description,
                        item.CaseNumber,
                        item.VoucherNo,
                        MapVoucherCategory(item.Category));

                    TopExpenseItems.Add(new FinanceRankingItem
                    {
                        Rank = expenseRank++,
                        Date = item.VoucherDate,
                        Name = name,
                        Description = description,
                        Amount = item.TotalAmount
                    });
                }

                // The chart receives the same filtered queries and the inclusive from and to
                // dates.
                await LoadAmountChartDataAsync(receiptPeriod, expensePeriod, from, to);

                // The empty-data message is chosen only when both the receipt count and the
                // voucher count are zero.
                FinanceAnalyticsStatusMessage = FinanceRevenueCount == 0 && FinanceExpenseCount == 0
                    ? "لا توجد بيانات مالية في الفترة المحددة."
                    : "تم تحديث الأرباح والخسائر.";
            }
            catch (Exception ex)
            {
                // Any failure resets the totals and appends the exception text to the status
                // message.
                ClearFinanceAnalyticsTotals();
                FinanceAnalyticsStatusMessage = "حدث خطأ أثناء تحميل مؤشرات المالية: " + ex.Message;
            }
            finally
            {
                // Because this runs in finally, the flag is cleared after early returns and
                // exceptions as well.
                IsFinanceAnalyticsBusy = false;
            }
        }

        #endregion
    }
}
