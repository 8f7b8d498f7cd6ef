/*
 * Builds the case-status chart: one query fetches each case's status and stage, the groups are
 * counted in memory, and four summaries are added in a fixed order against the same total.
 */
using System;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Services;
using IxreNor.Views;

namespace IxreNor.ViewModels
{
    public partial class FinanceTabViewModel : BaseViewModel, IDisposable
    {
        private async Task LoadCaseStatusChartAsync(IQueryable<LegalCase> casesBase)
        {
            // Only the two fields the counts use are fetched.
            var statuses = await casesBase
                .Select(x => new { x.Status, x.CurrentStage })
                .ToListAsync();

            // When there are no cases, the method returns without adding any summary.
            if (statuses.Count <= 0)
            {
                return;
            }

            var total = statuses.Count;
            var closed = statuses.Count(x => IsCompletedCaseStatus(x.Status));
            var suspended = statuses.Count(x => x.Status == LegalCaseStatus.Suspended || x.Status == LegalCaseStatus.Postponed);
            // A case can be counted here and also as closed or suspended, so the groups may
            // overlap.
            var enforcement = statuses.Count(x => x.CurrentStage == LegalCaseStage.Enforcement || x.Status == LegalCaseStatus.UnderEnforcement);
            // Active counts the cases that fall in none of the other groups, so an overlapping
            // case is never taken away from the total more than once.
            var active = statuses.Count(x => !IsCompletedCaseStatus(x.Status)
                && x.Status != LegalCaseStatus.Suspended && x.Status != LegalCaseStatus.Postponed
                && x.CurrentStage != LegalCaseStage.Enforcement && x.Status != LegalCaseStatus.UnderEnforcement);

            AddCaseStatusSummary("نشطة", active, total, "#D4AF37");
            AddCaseStatusSummary("منجزة / منتهية", closed, total, "#2E7D32");
            AddCaseStatusSummary("معلقة", suspended, total, "#9E9E9E");
            AddCaseStatusSummary("تحت التنفيذ", enforcement, total, "#1565C0");
        }
    }
}
