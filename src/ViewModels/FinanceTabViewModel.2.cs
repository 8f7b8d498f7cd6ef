/*
 * Computes the finance tab's analytics and holds the receipt form's prefill and reset logic.
 * LoadFinanceAnalyticsAsync checks the user's role, then builds role-scoped receipt and expense
 * queries, sums and ranks them over the chosen date range, and fills a monthly revenue and expense
 * chart. LoadActivityStatsAsync uses the same range and role scoping on customers, cases and
 * contracts to produce counts, a monthly activity chart and a case status breakdown. Each load
 * opens its own AppDbContext, reads AuthService.Current once, and on any exception falls back to
 * zeroed totals and empty collections. The average revenue per new customer reads
 * FinanceTotalRevenue, so the finance load should finish before the activity load.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace IxreNor.ViewModels
{
    public partial class FinanceTabViewModel : BaseViewModel, IDisposable
    {
        /// <summary>
        /// Role names that IsAdminLike compares with the user's roles using a case-insensitive
        /// ordinal comparison.
        /// </summary>
        private static readonly string[] AdminAliases =
        {
            "Admin",
            "admin",
            "sysadmin",
            "administrator",
            "root",
            "system-admin",
            "AdminRole"
        };

        /// <summary>
        /// Statuses that count as a finished case. Both the activity counts and the completed-cases
        /// chart series use this list inside EF queries, where Contains becomes a server-side IN
        /// list.
        /// </summary>
        private static readonly LegalCaseStatus[] CompletedCaseStatuses =
        {
            LegalCaseStatus.Closed,
            LegalCaseStatus.Executed,
            LegalCaseStatus.ClosedByWaiver,
            LegalCaseStatus.FinalJudgment,
            LegalCaseStatus.Settled,
            LegalCaseStatus.ClosedByPayment,
            LegalCaseStatus.DismissedOnMerits,
            LegalCaseStatus.EndedForProceduralReasons,
            LegalCaseStatus.Withdrawn
        };

        /// <summary>
        /// One row of the receipts left join. Customer is null when the receipt's CustomerId
        /// matches no customer row.
        /// </summary>
        private sealed class ReceiptAnalyticsRecord
        {
            public ReceiptVoucher Receipt { get; set; } = null!;
            public Customer? Customer { get; set; }
        }

        /// <summary>
        /// One row of the contracts inner join, so every materialized row has a customer that
        /// exists in the database.
        /// </summary>
        private sealed class ContractAnalyticsRecord
        {
            public Contract Contract { get; set; } = null!;
            public Customer? Customer { get; set; }
        }

        /// <summary>
        /// Target shape for the server-side monthly sums. EF fills it from the grouped Select.
        /// </summary>
        private sealed class FinanceMonthAmount
        {
            public int Year { get; set; }
            public int Month { get; set; }
            public decimal Amount { get; set; }
        }

        /// <summary>
        /// Target shape for the server-side monthly counts that FindMonthCount looks up by year and
        /// month.
        /// </summary>
        private sealed class ActivityMonthCount
        {
            public int Year { get; set; }
            public int Month { get; set; }
            public int Count { get; set; }
        }

        /// <summary>
        /// A row in a top-five list. The query fills every field except Rank, which is numbered in
        /// memory afterwards.
        /// </summary>
        public sealed class FinanceRankingItem
        {
            public int Rank { get; set; }
            public string Name { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public DateTime Date { get; set; }
            public decimal Amount { get; set; }

            /// <summary>
            /// In a .NET custom format, '/' is replaced by the current culture's date separator, so
            /// the text depends on the UI culture.
            /// </summary>
            public string DateText => Date.ToString("yyyy/MM/dd");
            public string AmountText => FormatMoney(Amount);
        }

        /// <summary>
        /// One month of the finance chart. Net is derived on each read, so it always matches
        /// Revenue minus Expenses.
        /// </summary>
        public sealed class FinanceChartItem
        {
            public string MonthLabel { get; set; } = string.Empty;
            public decimal Revenue { get; set; }
            public decimal Expenses { get; set; }
            public decimal Net => Revenue - Expenses;

            public string RevenueText => FormatMoney(Revenue);
            public string ExpensesText => FormatMoney(Expenses);
            public string NetText => FormatMoney(Net);

            /// <summary>
            /// These are set only after every month has been added, because the scale depends on
            /// the largest amount across the whole chart.
            /// </summary>
            public double RevenueBarHeight { get; set; }
            public double ExpenseBarHeight { get; set; }
        }

        public sealed class ActivityChartItem
        {
            public string MonthLabel { get; set; } = string.Empty;
            public int NewCustomers { get; set; }
            public int NewCases { get; set; }
            public int CompletedCases { get; set; }
            public int NewContracts { get; set; }

            public double NewCustomersBarHeight { get; set; }
            public double NewCasesBarHeight { get; set; }
            public double CompletedCasesBarHeight { get; set; }
            public double NewContractsBarHeight { get; set; }

            /// <summary>
            /// Compact text for the four monthly counts, with thousands separators and no decimals.
            /// </summary>
            public string SummaryText =>
                $"عملاء {NewCustomers:N0} / قضايا {NewCases:N0} / منجز {CompletedCases:N0} / عقود {NewContracts:N0}";
        }

        /// <summary>
        /// One bar in the case status breakdown. Color holds a hex color string that the view turns
        /// into a brush.
        /// </summary>
        public sealed class CaseStatusSummaryItem
        {
            public string Label { get; set; } = string.Empty;
            public int Count { get; set; }
            public decimal Percent { get; set; }
            public double BarWidth { get; set; }
            public string Color { get; set; } = "#D4AF37";

            public System.Windows.Media.Brush ColorBrush
            {
                get
                {
                    try
                    {
                        // Each read builds a new brush from the string. A string that
                        // BrushConverter cannot parse throws, and the catch then gives the view
                        // gray.
                        return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(Color)!;
                    }
                    catch
                    {
                        return System.Windows.Media.Brushes.Gray;
                    }
                }
            }

            public string CountText => Count.ToString("N0");
            public string PercentText => $"{Percent:N1}%";
        }

        /// <summary>
        /// Fills the receipt form for an advance payment taken against a contract. Non-positive ids
        /// clear the id fields: a contractId of 0 sets ContractId to null. The method leaves
        /// Method, VoucherNo, ExpenseType and the payment-method search state as they were, so call
        /// ClearForm first if earlier input must not carry over.
        /// </summary>
        public void PrefillAdvanceReceiptFromContract(
            int customerId,
            string customerName,
            int contractId,
            string contractNumber,
            decimal advanceAmount)
        {
            InvoiceNumber = null;
            CustomerId = customerId > 0 ? customerId.ToString() : null;
            ContractId = contractId > 0 ? contractId.ToString() : null;
            // The transaction id is set to the literal "0" here, while ClearForm sets it to null.
            PaymentTransactionId = "0";
            Amount = advanceAmount;
            SelectedPaymentMethod = PaymentMethod.Cash;
            ReceivedAt = DateTime.Today;
            Notes = "دفعة مقدمة";
            CustomerName = customerName;
            ContractNumber = contractNumber;
        }

        /// <summary>
        /// Puts every receipt and expense form field back to its starting value, including the
        /// payment-method dropdown state. ExpenseType becomes the first available type, or null
        /// when ExpenseTypes is null or empty.
        /// </summary>
        private void ClearForm()
        {
            InvoiceNumber = null;
            CustomerId = null;
            ContractId = null;
            PaymentTransactionId = null;
            Amount = 0;
            SelectedPaymentMethod = PaymentMethod.Cash;
            PaymentMethodSearchText = string.Empty;
            IsPaymentMethodDropDownOpen = false;
            Method = null;
            ReceivedAt = DateTime.Today;
            Notes = null;
            CustomerName = null;
            ContractNumber = null;
            VoucherNo = string.Empty;
            ExpenseType = ExpenseTypes?.FirstOrDefault();
        }

        /// <summary>
        /// Loads the headline totals, the two top-five lists and the monthly finance chart. Each
        /// aggregate is a separate database round trip over the same composed queries.
        /// </summary>
        public async Task LoadFinanceAnalyticsAsync()
        {
            try
            {
                // The flag is reset before anything else, so it stays false if creating the
                // context or reading the auth state throws.
                CanViewFinanceReports = false;

                using var db = new AppDbContext();
                var auth = AuthService.Current;

                // This is the same rule as ComputeCanViewFinanceReports. Team managers and lawyers
                // stop at this check.
                CanViewFinanceReports = IsAdminLike(auth) || IsAccountant(auth);

                if (!CanViewFinanceReports)
                    return;

                // An unset start date defaults to five months before today. With today's month
                // this gives six calendar months in the chart.
                if (FinanceReportDateFrom == default(DateTime))
                    FinanceReportDateFrom = DateTime.Today.AddMonths(-5);

                if (FinanceReportDateTo == default(DateTime))
                    FinanceReportDateTo = DateTime.Today;

                // Times are stripped from both ends, and the end bound is the start of the next
                // day, so the whole last day is included. If `to` is the 10th, the range ends
                // before the 11th at 00:00.
                var from = FinanceReportDateFrom.Date;
                var to = FinanceReportDateTo.Date;
                var toExclusive = to.AddDays(1);

                // The range is cleared only when `from` is at least two days after `to`. When
                // `from` is exactly one day after `to`, the bounds are equal, so the queries run
                // and return zero rows and zero totals.
                if (toExclusive < from)
                {
                    ClearFinanceAnalyticsTotals();
                    return;
                }

                // The builders return composable queries. Nothing runs until the SumAsync,
                // CountAsync and ToListAsync calls below.
                var receiptsBase = await BuildScopedReceiptAnalyticsQueryAsync(db, auth);
                var expensesBase = await BuildScopedExpenseAnalyticsQueryAsync(db, auth);

                // Receipt dates use the receipt's ReceivedAt and expense dates use the voucher's
                // VoucherDate, each filtered to the same half-open range.
                var receipts = receiptsBase
                    .Where(x =>
                        x.Receipt.ReceivedAt >= from &&
                        x.Receipt.ReceivedAt < toExclusive);

                var expenses = expensesBase
                    .Where(x =>
                        x.VoucherDate >= from &&
                        x.VoucherDate < toExclusive);

                // Summing as decimal? makes SUM over no rows come back as null, which becomes 0. A
                // non-nullable Sum over an empty set would throw instead.
                FinanceTotalRevenue = await receipts
                    .SumAsync(x => (decimal?)x.Receipt.Amount) ?? 0m;

                FinanceTotalExpenses = await expenses
                    .SumAsync(x => (decimal?)x.Amount) ?? 0m;

                FinanceNetProfit = FinanceTotalRevenue - FinanceTotalExpenses;

                FinanceRevenueCount = await receipts.CountAsync();
                FinanceExpenseCount = await expenses.CountAsync();

                // The list is cleared before the await, so the view shows an empty list while the
                // query runs.
                TopRevenueItems.Clear();
                // Rows are sorted by largest amount, with ties going to the newer receipt, and
                // only five are kept. Receipts whose customer join found nothing show a fixed
                // Arabic placeholder name.
                var topRevenues = await receipts
                    .OrderByDescending(x => x.Receipt.Amount)
                    .ThenByDescending(x => x.Receipt.ReceivedAt)
                    .Take(5)
                    .Select(x => new FinanceRankingItem
                    {
                        Name = x.Customer != null ? x.Customer.Name : "عميل غير محدد",
                        Description = x.Receipt.InvoiceNumber,
                        Date = x.Receipt.ReceivedAt,
                        Amount = x.Receipt.Amount
                    })
                    .ToListAsync();

                // Ranks follow the order of the list, so they run from 1 up to at most 5.
                var rankIndex = 1;
                foreach (var item in topRevenues)
                {
                    item.Rank = rankIndex++;
                    TopRevenueItems.Add(item);
                }

                TopExpenseItems.Clear();
                // An expense row shows its supplier name, or the voucher number when no supplier
                // is set.
                var topExpenses = await expenses
                    .OrderByDescending(x => x.Amount)
                    .ThenByDescending(x => x.VoucherDate)
                    .Take(5)
                    .Select(x => new FinanceRankingItem
                    {
                        Name = x.SupplierName ?? x.VoucherNumber,
                        Description = x.Category,
                        Date = x.VoucherDate,
                        Amount = x.Amount
                    })
                    .ToListAsync();

                rankIndex = 1;
                foreach (var item in topExpenses)
                {
                    item.Rank = rankIndex++;
                    TopExpenseItems.Add(item);
                }

                // The already date-filtered queries are passed on, so the chart never shows data
                // outside the selected range.
                await LoadFinanceMonthlyChartAsync(receipts, expenses, from, to);
            }
            catch
            {
                // Any failure zeroes the figures and empties the lists, but CanViewFinanceReports
                // keeps the value it was given above.
                ClearFinanceAnalyticsTotals();
            }
        }

        /// <summary>
        /// Builds one chart item per month, with server-side grouped sums and months without data
        /// filled with zero. Both series share one height scale.
        /// </summary>
        private async Task LoadFinanceMonthlyChartAsync(
            IQueryable<ReceiptAnalyticsRecord> receipts,
            IQueryable<ExpenseVoucher> expenses,
            DateTime from,
            DateTime to)
        {
            FinanceChartItems.Clear();

            // The list holds at most the last twelve months of the range, and is empty when `from`
            // falls in a later month than `to`.
            var months = BuildChartMonths(from, to);
            if (months.Count == 0)
                return;

            // The window starts on the first of the first month, which can be before `from`.
            // Because the queries are already filtered from `from`, a range starting on the 15th
            // shows only half of that first month.
            var chartStart = months.First();
            var chartEndExclusive = months.Last().AddMonths(1);

            // Grouping by year and month runs in the database, so only one row per month with data
            // comes back.
            var revenueRows = await receipts
                .Where(x =>
                    x.Receipt.ReceivedAt >= chartStart &&
                    x.Receipt.ReceivedAt < chartEndExclusive)
                .GroupBy(x => new
                {
                    Year = x.Receipt.ReceivedAt.Year,
                    Month = x.Receipt.ReceivedAt.Month
                })
                .Select(g => new FinanceMonthAmount
                {
                    Year = g.Key.Year,
                    Month = g.Key.Month,
                    Amount = g.Sum(x => x.Receipt.Amount)
                })
                .ToListAsync();

            var expenseRows = await expenses
                .Where(x =>
                    x.VoucherDate >= chartStart &&
                    x.VoucherDate < chartEndExclusive)
                .GroupBy(x => new
                {
                    Year = x.VoucherDate.Year,
                    Month = x.VoucherDate.Month
                })
                .Select(g => new FinanceMonthAmount
                {
                    Year = g.Key.Year,
                    Month = g.Key.Month,
                    Amount = g.Sum(x => x.Amount)
                })
                .ToListAsync();

            foreach (var month in months)
            {
                // FirstOrDefault gives 0m for a month with no receipts, so every month still gets
                // an item.
                var revenue = revenueRows
                    .Where(x => x.Year == month.Year && x.Month == month.Month)
                    .Select(x => x.Amount)
                    .FirstOrDefault();

                var expense = expenseRows
                    .Where(x => x.Year == month.Year && x.Month == month.Month)
                    .Select(x => x.Amount)
                    .FirstOrDefault();

                FinanceChartItems.Add(new FinanceChartItem
                {
                    MonthLabel = month.ToString("MMM yyyy", CultureInfo.GetCultureInfo("ar-SA")),
                    Revenue = revenue,
                    Expenses = expense
                });
            }

            // The maximum is taken over revenue and expenses together, so both bar sets share one
            // scale. DefaultIfEmpty keeps Max from throwing on an empty list.
            var maxAmount = FinanceChartItems
                .SelectMany(x => new[] { x.Revenue, x.Expenses })
                .DefaultIfEmpty(0m)
                .Max();

            foreach (var item in FinanceChartItems)
            {
                item.RevenueBarHeight = CalculateBarHeight(item.Revenue, maxAmount);
                item.ExpenseBarHeight = CalculateBarHeight(item.Expenses, maxAmount);
            }
        }

        /// <summary>
        /// Loads activity counts, the average revenue per new customer, the monthly activity chart
        /// and the status breakdown. There is no role check here. Scoping comes only from the query
        /// builders, which return no rows for users without a matching role.
        /// </summary>
        public async Task LoadActivityStatsAsync()
        {
            try
            {
                using var db = new AppDbContext();
                var auth = AuthService.Current;

                // Uses the same default range as the finance load, so both loads describe the same
                // period.
                if (FinanceReportDateFrom == default(DateTime))
                    FinanceReportDateFrom = DateTime.Today.AddMonths(-5);

                if (FinanceReportDateTo == default(DateTime))
                    FinanceReportDateTo = DateTime.Today;

                var from = FinanceReportDateFrom.Date;
                var to = FinanceReportDateTo.Date;
                var toExclusive = to.AddDays(1);

                if (toExclusive < from)
                {
                    ClearActivityStatsTotals();
                    return;
                }

                var customersBase = await BuildScopedCustomerQueryAsync(db, auth);
                var casesBase = await BuildScopedLegalCaseQueryAsync(db, auth);
                var contractsBase = await BuildScopedContractQueryAsync(db, auth);

                // CreatedAtUtc is compared with the same local-midnight bounds that the finance
                // queries use.
                var customersInRange = customersBase
                    .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < toExclusive);

                var casesInRange = casesBase
                    .Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < toExclusive);

                // A case counts as completed in the range when its current status is in
                // CompletedCaseStatuses and it was last updated inside the range, whatever its
                // creation date.
                var completedCasesInRange = casesBase
                    .Where(x =>
                        CompletedCaseStatuses.Contains(x.Status) &&
                        x.LastUpdatedAtUtc >= from &&
                        x.LastUpdatedAtUtc < toExclusive);

                var contractsInRange = contractsBase
                    .Where(x => x.Contract.CreatedAtUtc >= from && x.Contract.CreatedAtUtc < toExclusive);

                NewCustomersCount = await customersInRange.CountAsync();
                NewCasesCount = await casesInRange.CountAsync();
                CompletedCasesCount = await completedCasesInRange.CountAsync();
                NewContractsCount = await contractsInRange.CountAsync();

                // Counts distinct customers created in the range who have at least one in-scope
                // contract. The contracts themselves are not date-filtered.
                var customersWithRevenue = await contractsBase
                    .Where(x => x.Customer != null &&
                                x.Customer.CreatedAtUtc >= from &&
                                x.Customer.CreatedAtUtc < toExclusive)
                    .Select(x => x.Customer!.Id)
                    .Distinct()
                    .CountAsync();

                // Reads FinanceTotalRevenue as the finance load left it. For example, 12,000 in
                // revenue and 4 such customers gives 3,000. Zero customers gives 0 instead of a
                // division by zero.
                AverageRevenuePerNewCustomer = customersWithRevenue == 0
                    ? 0m
                    : FinanceTotalRevenue / customersWithRevenue;

                // The context is passed along because the chart joins the status history table
                // directly.
                await LoadActivityMonthlyChartAsync(
                    db,
                    customersBase,
                    casesBase,
                    contractsBase,
                    from,
                    to);

                // The breakdown covers only cases created in the range, not every case in scope.
                await LoadCaseStatusSummaryAsync(casesInRange);
            }
            catch
            {
                // Any failure resets every activity figure, the chart and the breakdown together.
                ClearActivityStatsTotals();
            }
        }

        /// <summary>
        /// Builds twelve or fewer months of four count series from the unfiltered scoped queries,
        /// which are narrowed here to the chart window. All four series share one height scale.
        /// </summary>
        private async Task LoadActivityMonthlyChartAsync(
            AppDbContext db,
            IQueryable<Customer> customersBase,
            IQueryable<LegalCase> casesBase,
            IQueryable<ContractAnalyticsRecord> contractsBase,
            DateTime from,
            DateTime to)
        {
            ActivityChartItems.Clear();

            var months = BuildChartMonths(from, to);
            if (months.Count == 0)
                return;

            var chartStart = months.First();
            var chartEndExclusive = months.Last().AddMonths(1);

            // New customers are counted by the month of CreatedAtUtc.
            var customerRows = await customersBase
                .Where(x => x.CreatedAtUtc >= chartStart && x.CreatedAtUtc < chartEndExclusive)
                .GroupBy(x => new
                {
                    Year = x.CreatedAtUtc.Year,
                    Month = x.CreatedAtUtc.Month
                })
                .Select(g => new ActivityMonthCount
                {
                    Year = g.Key.Year,
                    Month = g.Key.Month,
                    Count = g.Count()
                })
                .ToListAsync();

            // Cases created in the window are inner-joined to their status history, so a case with
            // no history rows does not appear. Each case keeps only its earliest in-window history
            // entry and is counted once, in that entry's month. A case with entries in months 3
            // and 5 counts in month 3.
            var caseRows = await casesBase
                .Where(x => x.CreatedAtUtc >= chartStart && x.CreatedAtUtc < chartEndExclusive)
                .Select(x => new
                {
                    LegalCaseId = x.Id,
                    x.Status,
                    x.CreatedAtUtc
                })
                .Join(
                    db.LegalCaseStatusHistory,
                    ce => ce.LegalCaseId,
                    st => st.LegalCaseId,
                    (ce, st) => new
                    {
                        ce.LegalCaseId,
                        Status = st.ToStatus ?? st.FromStatus ?? ce.Status,
                        At = (DateTime?)st.AtUtc ?? ce.CreatedAtUtc
                    })
                .Where(x => x.At >= chartStart && x.At < chartEndExclusive)
                .GroupBy(x => x.LegalCaseId)
                .Select(g => g.OrderBy(x => x.At).First())
                .GroupBy(x => new
                {
                    Year = x.At.Year,
                    Month = x.At.Month
                })
                .Select(g => new ActivityMonthCount
                {
                    Year = g.Key.Year,
                    Month = g.Key.Month,
                    Count = g.Count()
                })
                .ToListAsync();

            // Completions come from history entries whose ToStatus is a completed status, scoped
            // through the join to casesBase.
            var completedRows = await (
                    from h in db.LegalCaseStatusHistory.AsNoTracking()
                    join lc in casesBase on h.LegalCaseId equals lc.Id
                    where h.AtUtc >= chartStart && h.AtUtc < chartEndExclusive
                          && CompletedCaseStatuses.Contains(h.ToStatus!.Value)
                    group h by new
                    {
                        // Including the case id in the first grouping means a case with several
                        // completing entries in one month counts once there. A case completing in
                        // both month 4 and month 6 counts in each.
                        h.LegalCaseId,
                        Year = h.AtUtc.Year,
                        Month = h.AtUtc.Month
                    }
                    into ch
                    select new
                    {
                        ch.Key.Year,
                        ch.Key.Month
                    })
                .GroupBy(x => new { x.Year, x.Month })
                .Select(g => new ActivityMonthCount
                {
                    Year = g.Key.Year,
                    Month = g.Key.Month,
                    Count = g.Count()
                })
                .ToListAsync();

            // Contracts are counted by the month of the contract's CreatedAtUtc.
            var contractRows = await contractsBase
                .Where(x =>
                    x.Contract.CreatedAtUtc >= chartStart &&
                    x.Contract.CreatedAtUtc < chartEndExclusive)
                .GroupBy(x => new
                {
                    Year = x.Contract.CreatedAtUtc.Year,
                    Month = x.Contract.CreatedAtUtc.Month
                })
                .Select(g => new ActivityMonthCount
                {
                    Year = g.Key.Year,
                    Month = g.Key.Month,
                    Count = g.Count()
                })
                .ToListAsync();

            // FindMonthCount returns 0 for a month with no row, so every month in the range gets a
            // chart item.
            foreach (var month in months)
            {
                ActivityChartItems.Add(new ActivityChartItem
                {
                    MonthLabel = month.ToString("MMM yyyy", CultureInfo.GetCultureInfo("ar-SA")),
                    NewCustomers = FindMonthCount(customerRows, month),
                    NewCases = FindMonthCount(caseRows, month),
                    CompletedCases = FindMonthCount(completedRows, month),
                    NewContracts = FindMonthCount(contractRows, month)
                });
            }

            // One maximum over all four series keeps customers, cases, completions and contracts
            // on the same height scale.
            var maxCount = ActivityChartItems
                .SelectMany(x => new[]
                {
                    x.NewCustomers,
                    x.NewCases,
                    x.CompletedCases,
                    x.NewContracts
                })
                .DefaultIfEmpty(0)
                .Max();

            foreach (var item in ActivityChartItems)
            {
                item.NewCustomersBarHeight = CalculateCountBarHeight(item.NewCustomers, maxCount);
                item.NewCasesBarHeight = CalculateCountBarHeight(item.NewCases, maxCount);
                item.CompletedCasesBarHeight = CalculateCountBarHeight(item.CompletedCases, maxCount);
                item.NewContractsBarHeight = CalculateCountBarHeight(item.NewContracts, maxCount);
            }
        }

        /// <summary>
        /// Fetches the count per raw status from the database, then groups those counts into the
        /// displayed categories in memory through OperationalCaseStatus. The categories can
        /// overlap: "completed" also adds up the three stages shown on their own rows. Each
        /// percentage is taken against the same total, so the percentages need not sum to 100.
        /// </summary>
        private async Task LoadCaseStatusSummaryAsync(IQueryable<LegalCase> casesBase)
        {
            CaseStatusSummaryItems.Clear();

            var counts = await casesBase
                .GroupBy(x => x.Status)
                .Select(g => new
                {
                    Status = g.Key,
                    Count = g.Count()
                })
                .ToListAsync();

            // The total is every case in the input, whichever category its status maps to.
            var total = counts.Sum(x => x.Count);

            // Adds up the counts of statuses whose mapped stage is non-null and one of the given
            // stages.
            int Stage(params LegalCaseStage[] stages) =>
                counts.Where(x =>
                        OperationalCaseStatus.FromLegalCaseStatus(x.Status)
                            .Stage is { } s && stages.Contains(s))
                    .Sum(x => x.Count);

            // Adds up the counts of statuses whose mapped flow state equals the given one.
            int Flow(OperationalCaseFlowState f) =>
                counts.Where(x =>
                        OperationalCaseStatus.FromLegalCaseStatus(x.Status)
                            .FlowState == f)
                    .Sum(x => x.Count);

            // Like Flow, but matches any of several flow states.
            int Flows(params OperationalCaseFlowState[] flows) =>
                counts.Where(x =>
                        flows.Contains(
                            OperationalCaseStatus.FromLegalCaseStatus(x.Status)
                                .FlowState))
                    .Sum(x => x.Count);

            // Adds up the count of one raw status, without going through the mapping.
            int Exact(LegalCaseStatus status) =>
                counts.Where(x => x.Status == status).Sum(x => x.Count);

            // The closed figure is the sum of three parts: statuses in the cancelled flow,
            // statuses in the settlement, appeal and execution stages, and the raw Cancelled
            // status.
            var completed = Flows(
                    OperationalCaseFlowState.Cancelled)
                + Stage(
                    LegalCaseStage.PaymentOrSettlement,
                    LegalCaseStage.AppealOrCassation,
                    LegalCaseStage.ExecutionClosure)
                + Exact(LegalCaseStatus.Cancelled);

            var appealOrCassation = Stage(LegalCaseStage.AppealOrCassation);
            var execution = Stage(LegalCaseStage.ExecutionClosure);

            var settlementNegotiation =
                Stage(LegalCaseStage.PaymentOrSettlement);

            // The order of these calls is the order of the rows in the view. Each row has a fixed
            // hex color.
            AddCaseStatusSummary("مسودة", Flow(OperationalCaseFlowState.New), total, "#64748B");
            AddCaseStatusSummary("قيد العمل", Flow(OperationalCaseFlowState.Active), total, "#38BDF8");
            AddCaseStatusSummary("معلقة", Flow(OperationalCaseFlowState.Waiting), total, "#F59E0B");
            AddCaseStatusSummary("بانتظار استكمال", Flow(OperationalCaseFlowState.AwaitingCompletion), total, "#F97316");
            AddCaseStatusSummary("بانتظار العميل", Flow(OperationalCaseFlowState.AwaitingClient), total, "#FACC15");
            AddCaseStatusSummary("بانتظار النتيجة", Flow(OperationalCaseFlowState.AwaitingOutcome), total, "#22C55E");
            AddCaseStatusSummary("تسوية", settlementNegotiation, total, "#38BDF8");
            AddCaseStatusSummary("استئناف", appealOrCassation, total, "#8B5CF6");
            AddCaseStatusSummary("تنفيذ", execution, total, "#06B6D4");
            AddCaseStatusSummary("مغلقة", completed, total, "#EF4444");
        }

        /// <summary>
        /// The percent is rounded to one decimal. With 3 cases out of 8 it is 37.5, and the bar
        /// width is 37.5 × 2.2 = 82.5. A zero count with a positive total still gets the minimum
        /// width of 6. A total of zero gives 0 for both.
        /// </summary>
        private void AddCaseStatusSummary(string label, int count, int total, string color)
        {
            var percent = total <= 0 ? 0m : Math.Round((decimal)count / total * 100m, 1);

            CaseStatusSummaryItems.Add(new CaseStatusSummaryItem
            {
                Label = label,
                Count = count,
                Percent = percent,
                BarWidth = total <= 0 ? 0 : Math.Max(6, (double)percent * 2.2),
                Color = color
            });
        }

        /// <summary>
        /// Reads the settings row with Id 1 and returns its office name. A fixed Arabic label is
        /// used when the row is missing or the name is null. An empty name is returned as is.
        /// </summary>
        private static async Task<string> LoadOfficeDisplayNameAsync(AppDbContext db)
        {
            var settings = await db.OfficeSettings
                .FirstOrDefaultAsync(x => x.Id == 1);

            return settings?.OfficeName
                   ?? "مكتب المحاماة";
        }

        /// <summary>
        /// Membership test against the shared completed-status list.
        /// </summary>
        private static bool IsCompletedCaseStatus(LegalCaseStatus status) =>
            CompletedCaseStatuses.Contains(status);

        /// <summary>
        /// Returns the first day of every month from the month of `from` through the month of `to`,
        /// both included. It returns an empty list when `from` lies in a later month.
        /// </summary>
        private static List<DateTime> BuildChartMonths(DateTime from, DateTime to)
        {
            var start = new DateTime(from.Year, from.Month, 1);
            var end = new DateTime(to.Year, to.Month, 1);

            var months = new List<DateTime>();
            for (var m = start; m <= end; m = m.AddMonths(1))
                months.Add(m);

            // Keep the chart readable when the selected range becomes too wide.
            if (months.Count > 12)
                months = months.Skip(months.Count - 12).ToList();

            return months;
        }

        /// <summary>
        /// Scales an amount against the chart maximum into a height from 8 to 150. Zero or negative
        /// values get a 4 stub. For example, 500 against 2,000 gives 37.5, and 5 against 2,000
        /// gives 0.375, which is raised to 8.
        /// </summary>
        private static double CalculateBarHeight(decimal amount, decimal maxAmount)
        {
            if (amount <= 0 || maxAmount <= 0)
                return 4;

            var value = (double)(amount / maxAmount) * 150d;
            return Math.Max(8d, Math.Min(150d, value));
        }

        /// <summary>
        /// Left-joins receipts to customers so that receipts without a customer still count. Admins
        /// and accountants see everything. Lawyers see receipts tied to themselves through the
        /// customer, the linked case or the case's customer. Everyone else sees only receipts they
        /// created.
        /// </summary>
        private async Task<IQueryable<ReceiptAnalyticsRecord>> BuildScopedReceiptAnalyticsQueryAsync(
            AppDbContext db,
            AuthContext? auth)
        {
            var q =
                from r in db.ReceiptVouchers.AsNoTracking()
                join c in db.Customers.AsNoTracking()
                    on r.CustomerId equals c.Id into customers
                from c in customers.DefaultIfEmpty()
                select new ReceiptAnalyticsRecord
                {
                    Receipt = r,
                    Customer = c
                };

            if (IsAdminLike(auth) || IsAccountant(auth))
                return q;

            if (IsLawyer(auth))
            {
                var userId = auth!.UserId;
                // The lawyer rule uses navigation properties, so EF adds the case and
                // case-customer joins only for this branch.
                return q.Where(x =>
                    (x.Customer != null && x.Customer.PrimaryLawyerUserId == userId) ||
                    (x.Receipt.LegalCaseId.HasValue && x.Receipt.LegalCase != null &&
                     (x.Receipt.LegalCase.PrimaryLawyerUserId == userId ||
                      (x.Receipt.LegalCase.Customer != null && x.Receipt.LegalCase.Customer.PrimaryLawyerUserId == userId))));
            }

            // Awaits a completed task so the method contains an await. It has no other effect.
            await Task.CompletedTask;
            return q.Where(x => x.Receipt.CreatedByUserId == auth!.UserId);
        }

        /// <summary>
        /// Scopes expense vouchers by the same role rules as receipts. Lawyers are matched through
        /// the voucher's customer or legal case instead of a join.
        /// </summary>
        private async Task<IQueryable<ExpenseVoucher>> BuildScopedExpenseAnalyticsQueryAsync(
            AppDbContext db,
            AuthContext? auth)
        {
            var q = db.ExpenseVouchers.AsNoTracking();

            if (IsAdminLike(auth) || IsAccountant(auth))
                return q;

            if (IsLawyer(auth))
            {
                var userId = auth!.UserId;
                return q.Where(v =>
                    (v.CustomerId.HasValue && v.Customer != null && v.Customer.PrimaryLawyerUserId == userId) ||
                    (v.LegalCaseId.HasValue && v.LegalCase != null &&
                     (v.LegalCase.PrimaryLawyerUserId == userId ||
                      (v.LegalCase.Customer != null && v.LegalCase.Customer.PrimaryLawyerUserId == userId))));
            }

            await Task.CompletedTask;
            return q.Where(v => v.CreatedByUserId == auth!.UserId);
        }

        /// <summary>
        /// Customers by role. Team managers see customers whose primary lawyer is on their active
        /// team. Lawyers see only their own customers. Other users get a query that always returns
        /// no rows, so their counts come out as zero.
        /// </summary>
        private async Task<IQueryable<Customer>> BuildScopedCustomerQueryAsync(
            AppDbContext db,
            AuthContext? auth)
        {
            var q = db.Customers.AsNoTracking();

            if (IsAdminLike(auth) || IsAccountant(auth))
                return q;

            if (IsTeamManager(auth))
            {
                var teamUserIds = await GetActiveTeamUserIdsForLeadAsync(db, auth!.UserId);
                // The team id list is sent to the database as an IN list. Customers with no
                // primary lawyer are excluded.
                return q.Where(x => x.PrimaryLawyerUserId != null && teamUserIds.Contains(x.PrimaryLawyerUserId.Value));
            }

            if (IsLawyer(auth))
                return q.Where(x => x.PrimaryLawyerUserId == auth!.UserId);

            await Task.CompletedTask;
            return q.Where(_ => false);
        }

        /// <summary>
        /// Cases by role, using the case's own primary lawyer. The rules otherwise match those for
        /// customers.
        /// </summary>
        private async Task<IQueryable<LegalCase>> BuildScopedLegalCaseQueryAsync(
            AppDbContext db,
            AuthContext? auth)
        {
            var q = db.LegalCases.AsNoTracking();

            if (IsAdminLike(auth) || IsAccountant(auth))
                return q;

            if (IsTeamManager(auth))
            {
                var teamUserIds = await GetActiveTeamUserIdsForLeadAsync(db, auth!.UserId);
                return q.Where(x => teamUserIds.Contains(x.PrimaryLawyerUserId));
            }

            if (IsLawyer(auth))
                return q.Where(x => x.PrimaryLawyerUserId == auth!.UserId);

            await Task.CompletedTask;
            return q.Where(_ => false);
        }

        /// <summary>
        /// Inner-joins contracts to customers, so contracts whose customer row is missing are never
        /// counted. Role scoping is then decided by that customer's primary lawyer.
        /// </summary>
        private async Task<IQueryable<ContractAnalyticsRecord>> BuildScopedContractQueryAsync(
            AppDbContext db,
            AuthContext? auth)
        {
            var q =
                from ct in db.Contracts.AsNoTracking()
                join c in db.Customers.AsNoTracking()
                    on ct.CustomerId equals c.Id
                select new ContractAnalyticsRecord
                {
                    Contract = ct,
                    Customer = c
                };

            if (IsAdminLike(auth) || IsAccountant(auth))
                return q;

            if (IsTeamManager(auth))
            {
                var teamUserIds = await GetActiveTeamUserIdsForLeadAsync(db, auth!.UserId);
                return q.Where(x => x.Customer != null && x.Customer.PrimaryLawyerUserId != null &&
                                    teamUserIds.Contains(x.Customer.PrimaryLawyerUserId.Value));
            }

            if (IsLawyer(auth))
                return q.Where(x => x.Customer != null && x.Customer.PrimaryLawyerUserId == auth!.UserId);

            await Task.CompletedTask;
            return q.Where(_ => false);
        }

        /// <summary>
        /// Resolves the set of users a team lead covers. A non-positive id gives an empty list. A
        /// user who leads no active team gets just their own id. Otherwise the result is every
        /// active member of each team they lead, without duplicates. The lead is included when
        /// their own membership row is active.
        /// </summary>
        private static async Task<List<int>> GetActiveTeamUserIdsForLeadAsync(AppDbContext db, int leadUserId)
        {
            if (leadUserId <= 0) return new List<int>();

            var leadTeamIds = await db.TeamMembers.AsNoTracking()
                .Where(tm => tm.UserId == leadUserId && tm.IsLead && tm.IsActive)
                .Select(tm => tm.TeamId)
                .ToListAsync();

            if (leadTeamIds.Count == 0)
                return new List<int> { leadUserId };

            return await db.TeamMembers.AsNoTracking()
                .Where(tm => leadTeamIds.Contains(tm.TeamId) && tm.IsActive)
                .Select(tm => tm.UserId)
                .Distinct()
                .ToListAsync();
        }

        /// <summary>
        /// Zeroes every finance figure and empties its lists. CanViewFinanceReports is left
        /// untouched.
        /// </summary>
        private void ClearFinanceAnalyticsTotals()
        {
            FinanceTotalRevenue = 0m;
            FinanceTotalExpenses = 0m;
            FinanceNetProfit = 0m;
            FinanceRevenueCount = 0;
            FinanceExpenseCount = 0;
            TopRevenueItems.Clear();
            TopExpenseItems.Clear();
            FinanceChartItems.Clear();
        }

        /// <summary>
        /// Zeroes every activity figure and empties the chart and the status breakdown.
        /// </summary>
        private void ClearActivityStatsTotals()
        {
            NewCustomersCount = 0;
            NewCasesCount = 0;
            CompletedCasesCount = 0;
            NewContractsCount = 0;
            AverageRevenuePerNewCustomer = 0m;
            ActivityChartItems.Clear();
            CaseStatusSummaryItems.Clear();
        }

        /// <summary>
        /// Looks up one month's count, giving 0 when there is no row for that month.
        /// </summary>
        private static int FindMonthCount(IEnumerable<ActivityMonthCount> items, DateTime month) =>
            items.Where(x => x.Year == month.Year && x.Month == month.Month)
                .Select(x => x.Count)
                .FirstOrDefault();

        /// <summary>
        /// The count version of CalculateBarHeight. For example, 3 against a maximum of 12 gives
        /// 37.5, and 1 against 100 is raised to 8.
        /// </summary>
        private static double CalculateCountBarHeight(int count, int maxCount)
        {
            if (count <= 0 || maxCount <= 0)
                return 4;

            var value = (double)count / maxCount * 150d;
            return Math.Max(8d, Math.Min(150d, value));
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed, or "-" when there is
        /// none.
        /// </summary>
        private static string FirstNonEmpty(params string?[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return "-";
        }

        /// <summary>
        /// Two decimals with the current culture's group separator, followed by a fixed currency
        /// suffix.
        /// </summary>
        private static string FormatMoney(decimal amount) => $"{amount:N2} ر.س";

        /// <summary>
        /// Maps a voucher category to its Arabic display label. Any value not listed gets the same
        /// label as GeneralExpense.
        /// </summary>
        private static string MapVoucherCategory(VoucherCategory category) => category switch
        {
            VoucherCategory.GeneralExpense => "مصروفات",
            VoucherCategory.CustodyHandover => "عهدة",
            VoucherCategory.SalaryPayment => "رواتب",
            VoucherCategory.SupplierPayment => "سداد مورد",
            VoucherCategory.Purchases => "مشتريات",
            VoucherCategory.Bonus => "مكافأة",
            VoucherCategory.LegalExpense => "مصاريف قضائية",
            VoucherCategory.CustomerExpense => "مصاريف عملاء",
            VoucherCategory.Rent => "إيجار",
            VoucherCategory.GovernmentExpense => "مصاريف حكومية",
            VoucherCategory.Advance => "سلفة",
            _ => "مصروفات"
        };

        // ================= Permissions / هوية النظام =================

        private static bool IsAdminLike(AuthContext? auth)
        {
            // A null auth context is never treated as an admin.
            if (auth == null) return false;
            // The explicit flags are checked first. Only then are the role names matched against
            // AdminAliases.
            if (auth.IsAdmin || auth.IsSystem || auth.CanEditAll || auth.HasRole("Admin")) return true;

            // Blank role names are skipped, and the rest are compared case-insensitively.
            return auth.Roles.Any(r =>
                !string.IsNullOrWhiteSpace(r) &&
                AdminAliases.Any(a => string.Equals(r, a, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Accepts several spellings of the accountant role. Whether a match ignores case depends
        /// on HasRole.
        /// </summary>
        private static bool IsAccountant(AuthContext? auth) =>
            auth != null &&
            (auth.HasRole("Finance.Accountant") ||
            auth.HasRole("accountant") ||
            auth.HasRole("Accountant") ||
            auth.HasRole("Finance.Accountant"));

        /// <summary>
        /// A plain "Manager" role also counts as a team manager, together with the named spellings.
        /// </summary>
        private static bool IsTeamManager(AuthContext? auth) =>
            auth != null &&
            (auth.HasRole("Team.Manager") ||
            auth.HasRole("team_manager") ||
            auth.HasRole("TeamManager") ||
            auth.HasRole("Team.Manager") ||
            auth.HasRole("Manager"));

        private static bool IsLawyer(AuthContext? auth) =>
            auth != null &&
            auth.IsLawyer;

        /// <summary>
        /// Grants viewing to any of the four recognized roles. Users with none of them, or with a
        /// null auth, are refused.
        /// </summary>
        private static bool ComputeCanView(AuthContext? auth)
        {
            if (auth == null) return false;

            if (IsAdminLike(auth)) return true;
            if (IsAccountant(auth)) return true;
            if (IsTeamManager(auth)) return true;
            if (IsLawyer(auth)) return true;

            return false;
        }

        /// <summary>
        /// Receipt creation uses the same four roles as viewing.
        /// </summary>
        private static bool ComputeCanCreateReceipt(AuthContext? auth)
        {
            if (auth == null) return false;

            if (IsAdminLike(auth)) return true;
            if (IsAccountant(auth)) return true;
            if (IsTeamManager(auth)) return true;
            if (IsLawyer(auth)) return true;

            return false;
        }

        /// <summary>
        /// Narrower than receipt creation: team managers and lawyers cannot create expenses.
        /// </summary>
        private static bool ComputeCanCreateExpense(AuthContext? auth)
        {
            if (auth == null) return false;

            // صادر فقط للأدمن والمحاسب
            if (IsAdminLike(auth)) return true;
            if (IsAccountant(auth)) return true;

            return false;
        }

        /// <summary>
        /// The order of the checks matters. The team manager check comes before the lawyer check,
        /// so a user holding both roles can edit only if they are also an admin or accountant.
        /// </summary>
        private static bool ComputeCanEditFinance(AuthContext? auth)
        {
            if (auth == null) return false;

            if (IsAdminLike(auth)) return true;
            if (IsAccountant(auth)) return true;

            if (IsTeamManager(auth)) return false;

            if (IsLawyer(auth)) return true;

            return false;
        }

        /// <summary>
        /// Export is allowed exactly when viewing is allowed.
        /// </summary>
        private static bool ComputeCanExportFinance(AuthContext? auth)
        {
            if (auth == null) return false;

            if (!ComputeCanView(auth)) return false;

            return true;
        }

        /// <summary>
        /// This matches the role check that LoadFinanceAnalyticsAsync applies before loading.
        /// </summary>
        private static bool ComputeCanViewFinanceReports(AuthContext? auth)
        {
            if (auth == null) return false;

            return IsAdminLike(auth) || IsAccountant(auth);
        }

        /// <summary>
        /// Safe to call more than once. The _disposed flag makes later calls return at once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            _disposed = true;

            // AuthService raises a static event, so unsubscribing here stops it from keeping this
            // view model alive and calling it after disposal.
            try { AuthService.CurrentUserChanged -= OnCurrentUserChanged; }
            catch { }

            // The child expense view model is disposed as well, and any exception from it is
            // swallowed so disposal always finishes.
            try { ExpenseVouchersTabVM?.Dispose(); }
            catch { }
        }
    }
}
