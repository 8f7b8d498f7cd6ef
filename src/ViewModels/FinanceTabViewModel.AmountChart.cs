/*
 * Builds an office letterhead title and monthly revenue and expense chart bars. The title comes
 * from the active settings row, or otherwise the highest id, and falls back to a fixed name on any
 * error. The chart loader runs two grouped database queries, walks the months built from the
 * range, and sizes both bars against one shared maximum before adding them to FinanceChartItems.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Services;

namespace IxreNor.ViewModels;

public partial class FinanceTabViewModel : BaseViewModel, IDisposable
{
    private static async Task<string> GetOfficeLetterheadLeftTitleAsync(AppDbContext db)
    {
        try
        {
            // Sorting IsActive descending puts active rows first, and ties go to the newest Id, so
            // one row is still chosen when several rows or none are active.
            var identity = await db.IdentitySettings
                .AsNoTracking()
                .OrderByDescending(x => x.IsActive)
                .ThenByDescending(x => x.Id)
                .Select(x => new { x.ArabicName, x.EnglishName })
                .FirstOrDefaultAsync();

            return FirstNonEmpty(
                identity?.ArabicName,
                identity?.EnglishName,
                "المكتب");
        }
        catch
        {
            // Any exception during the lookup yields the fixed title, so callers always get a
            // string.
            return "المكتب";
        }
    }

    private async Task LoadAmountChartDataAsync(
        IQueryable<ReceiptAnalyticsRecord> receipts,
        IQueryable<ExpenseVoucher> expenses,
        DateTime from,
        DateTime to)
    {
        // Grouping on year and month together keeps the same month of different years apart, and
        // the sums run in the database.
        var revenueByMonth = await receipts
            .GroupBy(x => new
            {
                x.Receipt.ReceivedAt.Year,
                x.Receipt.ReceivedAt.Month
            })
            .Select(g => new FinanceMonthAmount
            {
                Year = g.Key.Year,
                Month = g.Key.Month,
                Amount = g.Sum(x => x.Receipt.Amount)
            })
            .ToListAsync();

        var expensesByMonth = await expenses
            .GroupBy(x => new
            {
                x.VoucherDate.Year,
                x.VoucherDate.Month
            })
            .Select(g => new FinanceMonthAmount
            {
                Year = g.Key.Year,
                Month = g.Key.Month,
                Amount = g.Sum(x => x.TotalAmount)
            })
            .ToListAsync();

        var months = BuildChartMonths(from, to);

        // DefaultIfEmpty(0) stops Max from throwing when both lists are empty, and taking one
        // maximum across both series keeps the two kinds of bar on the same scale.
        var maxValue = revenueByMonth
            .Concat(expensesByMonth)
            .Select(x => x.Amount)
            .DefaultIfEmpty(0)
            .Max();

        foreach (var month in months)
        {
            // A month with no rows gets the default amount, zero, so it still gets an entry with
            // both values at zero.
            var revenue = revenueByMonth
                .Where(x => x.Year == month.Year && x.Month == month.Month)
                .Select(x => x.Amount)
                .FirstOrDefault();

            var expense = expensesByMonth
                .Where(x => x.Year == month.Year && x.Month == month.Month)
                .Select(x => x.Amount)
                .FirstOrDefault();

            FinanceChartItems.Add(new FinanceChartItem
            {
                MonthLabel = month.ToString("MM/yyyy"),
                Revenue = revenue,
                Expenses = expense,
                RevenueBarHeight = CalculateBarHeight(revenue, maxValue),
                ExpenseBarHeight = CalculateBarHeight(expense, maxValue)
            });
        }
    }
}
