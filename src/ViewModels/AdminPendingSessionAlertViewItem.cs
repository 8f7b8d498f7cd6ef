/*
 * Holds one pending-session alert row for the administrator dashboard as plain properties without
 * change notification. It matches the lawyer item except that it has no case subject. Only the
 * stage title, built from level and number, and the Hijri date text, from the shared dashboard
 * formatter, are derived here. The requirement and delay texts arrive precomputed.
 */
using System;
using IxreNor.Entities;

namespace IxreNor.ViewModels
{
    public class AdminPendingSessionAlertViewItem
    {
        public int SessionId { get; set; }
        public int LegalCaseId { get; set; }
        public string SessionNumber { get; set; } = "";
        public LitigationLevel SessionLitigationLevel { get; set; } = LitigationLevel.FirstInstance;
        public string SessionStageNumberDisplay => LegalCaseSession.BuildSessionStageTitleDisplay(
            SessionLitigationLevel,
            SessionNumber);
        public string CaseNumber { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string LawyerName { get; set; } = "";
        public DateTime SessionDate { get; set; }
        public string SessionTimeText { get; set; } = "";
        public DateTime ScheduledAtLocal { get; set; }
        public TimeSpan DelayDuration { get; set; }
        public string RequirementText { get; set; } = "";
        public string DelayText { get; set; } = "";
        public bool RequiresSummary { get; set; }
        public bool RequiresNextStep { get; set; }
        public bool IsNextSessionDatePending { get; set; }

        public string DateDisplay => DashboardHijriDateFormatter.FormatHijri(SessionDate);
    }
}
