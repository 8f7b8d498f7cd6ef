/*
 * Fills the dashboard's government-transaction follow-up collection using two database queries.
 * The first is one filtered and ordered projection over the transactions that
 * BuildAccessibleGovernmentTransactionsQuery allows for the current user. The second looks up the
 * distinct primary lawyers that those rows reference. Each row is then mapped to a
 * GovernmentTransactionFollowUpItem, with placeholder text for blank fields and helper methods for
 * the stage, status, priority and lawyer display values. Any exception ends the filling silently,
 * so the list can come out empty or partly filled.
 */
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;

namespace IxreNor.ViewModels
{
    public partial class DashboardViewModel : BaseViewModel
    {
        private async Task LoadAllGovernmentTransactionsFollowUpsAsync(
            AppDbContext db,
            AuthContext auth,
            CancellationToken ct = default)
        {
            // Clearing happens before the try block. A failure later on therefore leaves either no
            // items or only those added before the exception.
            GovernmentTransactionsFollowUps.Clear();

            try
            {
                var today = DateTime.Today;
                // dueLimit is midnight seven days ahead. If today is the 10th, the limit is the
                // 17th at 00:00, so a due date carrying a time later on the 17th is excluded. No
                // lower bound is applied, so past-due items stay in the list however old they are.
                var dueLimit = today.AddDays(7);

                // The sort key is 0 for rows whose due date falls before today's midnight, so
                // overdue rows come first. Rows are then ordered by the earliest due date, with a
                // higher Priority value first on ties. This matches IsOverdue below, because
                // comparing against midnight is the same as comparing the dates alone.
                var query = BuildAccessibleGovernmentTransactionsQuery(db, auth)
                    .AsNoTracking()
                    .Include(g => g.Customer)
                    .Include(g => g.AssignedUser)
                    .Where(g => g.IsActive)
                    .Where(g => g.DueDate.HasValue && g.DueDate.Value <= dueLimit)
                    .Where(g => g.Status != GovernmentTransactionStatus.Completed)
                    .Where(g => g.Status != GovernmentTransactionStatus.Cancelled)
                    .OrderBy(g => g.DueDate!.Value < today ? 0 : 1)
                    .ThenBy(g => g.DueDate)
                    .ThenByDescending(g => g.Priority)
                    .Select(g => new
                    {
                        GovernmentTransactionId = g.Id,
                        g.CustomerId,
                        g.TransactionNumber,
                        g.ExternalReferenceNumber,
                        CustomerCode = g.Customer != null ? g.Customer.Code : string.Empty,
                        CustomerName = g.Customer != null ? g.Customer.Name : string.Empty,
                        g.AuthorityName,
                        g.ServiceName,
                        g.CurrentStage,
                        g.Status,
                        g.Priority,
                        AssignedUserName = g.AssignedUser != null
                            ? (g.AssignedUser.FullName ?? g.AssignedUser.Username)
                            : string.Empty,
                        g.DueDate,
                        PrimaryLawyerUserId = g.Customer != null
                            ? g.Customer.PrimaryLawyerUserId
                            : null
                    });

                // The query runs in a single round trip here. The Customer null checks in the
                // projection become part of that query.
                var rows = await query.ToListAsync(ct);

                // Zero or negative ids are skipped, and Distinct makes sure each lawyer is fetched
                // only once however many rows share them.
                var lawyerIds = rows
                    .Where(x => x.PrimaryLawyerUserId.HasValue && x.PrimaryLawyerUserId.Value > 0)
                    .Select(x => x.PrimaryLawyerUserId!.Value)
                    .Distinct()
                    .ToList();

                var lawyerDisplayNames = new Dictionary<int, string>();

                // With no lawyer ids, the second query is skipped and the empty dictionary makes
                // every lookup below miss.
                if (lawyerIds.Count > 0)
                {
                    // A user's name is taken from FullName unless it is blank or whitespace, in
                    // which case Username is used. The assignee name above instead uses Username
                    // only when FullName is null.
                    lawyerDisplayNames = await db.Users
                        .AsNoTracking()
                        .Where(u => lawyerIds.Contains(u.Id))
                        .Select(u => new
                        {
                            u.Id,
                            u.FullName,
                            u.Username
                        })
                        .ToDictionaryAsync(
                            x => x.Id,
                            x => string.IsNullOrWhiteSpace(x.FullName) ? x.Username : x.FullName,
                            ct);
                }

                foreach (var row in rows)
                {
                    // The name stays null when the row has no lawyer or when that user was not
                    // returned by the lookup. Null is what reaches BuildShortLawyerName and
                    // GetLawyerColorBrush in that case.
                    string? lawyerDisplayName = null;

                    if (row.PrimaryLawyerUserId.HasValue &&
                        row.PrimaryLawyerUserId.Value > 0)
                    {
                        lawyerDisplayNames.TryGetValue(
                            row.PrimaryLawyerUserId.Value,
                            out lawyerDisplayName);
                    }

                    // Each transaction item gets a LegalCaseId of 0 and an empty CaseNumber. A
                    // missing TransactionNumber becomes "#" plus the id, so id 42 shows as "#42".
                    // Blank names get fixed Arabic placeholder text.
                    GovernmentTransactionsFollowUps.Add(
                        new GovernmentTransactionFollowUpItem
                        {
                            GovernmentTransactionId = row.GovernmentTransactionId,
                            CustomerId = row.CustomerId,
                            LegalCaseId = 0,

                            TransactionNumber = row.TransactionNumber ?? $"#{row.GovernmentTransactionId}",
                            ExternalReferenceNumber = row.ExternalReferenceNumber ?? string.Empty,

                            CustomerCode = row.CustomerCode ?? string.Empty,
                            CaseNumber = string.Empty,

                            CustomerName = string.IsNullOrWhiteSpace(row.CustomerName)
                                ? "غير محدد"
                                : row.CustomerName,

                            AuthorityName = string.IsNullOrWhiteSpace(row.AuthorityName)
                                ? "جهة حكومية"
                                : row.AuthorityName,

                            ServiceName = string.IsNullOrWhiteSpace(row.ServiceName)
                                ? "خدمة غير محددة"
                                : row.ServiceName,

                            StageDisplay = GetGovernmentTransactionStageDisplay(row.CurrentStage),
                            StatusDisplay = GetGovernmentTransactionStatusDisplay(row.Status),
                            PriorityDisplay = GetGovernmentTransactionPriorityDisplay(row.Priority),

                            AssignedUserName = string.IsNullOrWhiteSpace(row.AssignedUserName)
                                ? "غير محدد"
                                : row.AssignedUserName,

                            DueDate = row.DueDate,
                            IsOverdue = row.DueDate.HasValue && row.DueDate.Value.Date < today,

                            LawyerName = BuildShortLawyerName(lawyerDisplayName),
                            LawyerColorBrush = GetLawyerColorBrush(lawyerDisplayName)
                        });
                }
            }
            catch (Exception)
            {
                // نخلي المعاملات الحكومية لا تكسر لوحة التحكم أبدًا.
            }
        }
    }
}
