/*
 * Holds the finance tab's analytics helpers and the receipt form's prefill and reset logic: the
 * row shapes and the chart, ranking and case-status items, the completed-status list, the
 * role-scoped receipt, expense, customer, case and contract queries, the bar-height and
 * formatting helpers, and the permission rules. The loaders are elsewhere:
 * LoadFinanceAnalyticsAsync (FinanceAnalytics) with its monthly chart LoadAmountChartDataAsync
 * (AmountChart), and LoadActivityStatsAsync (ActivityStats) with LoadActivityChartAsync (ActivityChart)
 * and LoadCaseStatusChartAsync (CaseStatusChart).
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
        /// Statuses that count as a finished case. The activity counts, the completed-cases chart
        /// series and the case status chart test loaded rows against it (IsCompletedCaseStatus).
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
        /// A row in a top-eight ranking. LoadFinanceAnalyticsAsync fills it from the query and
        /// numbers Rank in memory.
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
