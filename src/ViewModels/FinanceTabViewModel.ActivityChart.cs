/*
 * Builds the monthly activity chart for an inclusive date range. New customers, new cases and new
 * contracts are grouped by year and month in the database. Completed cases are grouped in memory
 * from status history. The largest single monthly count across all four series sets one shared
 * scale. Each month in the range is then appended to ActivityChartItems with its counts and bar
 * heights.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure;

namespace IxreNor.ViewModels
{
    public partial class FinanceTabViewModel : BaseViewModel, IDisposable
    {
        /// <summary>
        /// Only adds to ActivityChartItems and never clears it, so items from an earlier call
        /// remain unless the caller removes them first.
        /// </summary>
        private async Task LoadActivityChartAsync(
            DateTime from,
            DateTime to,
            IQueryable<Customer> customersBase,
            IQueryable<LegalCase> casesBase,
            IQueryable<ContractAnalyticsRecord> contractsBase,
            AppDbContext db)
        {
            // Makes the last day inclusive: when to is midnight at the start of a day, toExclusive
            // is midnight of the next day, so records from any time on that last day are counted.
            var toExclusive = to.AddDays(1);

            var createdCustomers = await customersBase
                .Where(x => x.CreatedAt >= from && x.CreatedAt < toExclusive)
                .GroupBy(x => new { x.CreatedAt.Year, x.CreatedAt.Month })
                .Select(g => new ActivityMonthCount
                {
                    Year = g.Key.Year,
                    Month = g.Key.Month,
                    Count = g.Count()
                })
                .ToListAsync();

            var createdCases = await casesBase
                .Where(x => x.CreatedAt >= from && x.CreatedAt < toExclusive)
                .GroupBy(x => new { x.CreatedAt.Year, x.CreatedAt.Month })
                .Select(g => new ActivityMonthCount
                {
                    Year = g.Key.Year,
                    Month = g.Key.Month,
                    Count = g.Count()
                })
                .ToListAsync();

            // Filters and groups by the related contract's creation time, and counts analytics
            // records rather than distinct contracts.
            var contracts = await contractsBase
                .Where(x => x.Contract.CreatedAt >= from && x.Contract.CreatedAt < toExclusive)
                .GroupBy(x => new { x.Contract.CreatedAt.Year, x.Contract.CreatedAt.Month })
                .Select(g => new ActivityMonthCount
                {
                    Year = g.Key.Year,
                    Month = g.Key.Month,
                    Count = g.Count()
                })
                .ToListAsync();

            // Loads the ids of every case in scope with no date filter, so a case created before
            // the range that is completed inside it is still counted.
            var scopedCaseIds = await casesBase.Select(x => x.Id).ToListAsync();
            var scopedCaseIdSet = scopedCaseIds.ToHashSet();

            // Only the date filter runs in SQL. The status and scope checks run in memory below,
            // against the id set.
            var completedStatusHistoriesRaw = await db.LegalCaseStatusHistories
                .AsNoTracking()
                .Where(x => x.ChangedAt >= from && x.ChangedAt < toExclusive)
                .Select(x => new { x.LegalCaseId, x.Status, x.ChangedAt })
                .ToListAsync();

            // Distinct counts a case once even if it was marked Completed several times in the
            // same month. A case completed in two different months counts in each.
            var completedCases = completedStatusHistoriesRaw
                .Where(x => IsCompletedCaseStatus(x.Status) && scopedCaseIdSet.Contains(x.LegalCaseId))
                .GroupBy(x => new { x.ChangedAt.Year, x.ChangedAt.Month })
                .Select(g => new ActivityMonthCount
                {
                    Year = g.Key.Year,
                    Month = g.Key.Month,
                    Count = g.Select(x => x.LegalCaseId).Distinct().Count()
                })
                .ToList();

            var chartMonths = BuildChartMonths(from, to);

            // The maximum is taken over all four series together, so bars for different series
            // share one scale. DefaultIfEmpty(0) stops Max from throwing when there is no data at
            // all and passes 0 instead.
            var maxCount = new[]
            {
                createdCustomers.Select(x => x.Count),
                createdCases.Select(x => x.Count),
                completedCases.Select(x => x.Count),
                contracts.Select(x => x.Count)
            }
            .SelectMany(x => x)
            .DefaultIfEmpty(0)
            .Max();

            // Every month from BuildChartMonths gets an item, so months without any activity still
            // appear on the chart.
            foreach (var monthStart in chartMonths)
            {
                var newCustomers = FindMonthCount(createdCustomers, monthStart);
                var newCases = FindMonthCount(createdCases, monthStart);
                var completedThisMonth = FindMonthCount(completedCases, monthStart);
                var newContracts = FindMonthCount(contracts, monthStart);

                ActivityChartItems.Add(new ActivityChartItem
                {
                    MonthLabel = $"{monthStart:MM/yyyy}",
                    NewCustomers = newCustomers,
                    NewCases = newCases,
                    CompletedCases = completedThisMonth,
                    NewContracts = newContracts,
                    NewCustomersBarHeight = CalculateCountBarHeight(newCustomers, maxCount),
                    NewCasesBarHeight = CalculateCountBarHeight(newCases, maxCount),
                    CompletedCasesBarHeight = CalculateCountBarHeight(completedThisMonth, maxCount),
                    NewContractsBarHeight = CalculateCountBarHeight(newContracts, maxCount)
                });
            }
        }
    }
}
