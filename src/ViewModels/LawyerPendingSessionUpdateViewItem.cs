/*
 * Carries one pending session-record item for a lawyer's list as plain properties with no change
 * notification, so values must be filled before display. Only two labels are computed: the Hijri
 * session date, from the shared dashboard formatter, and the stage title, built by
 * LegalCaseSession from the litigation level and session number. Every other text, including the
 * delay and requirement wording, comes ready-made from the caller.
 */
using System;
using IxreNor.Entities;

namespace IxreNor.ViewModels
{
    public class LawyerPendingSessionUpdateViewItem
    {
        public int SessionId { get; set; }
        public int LegalCaseId { get; set; }
        public string SessionNumber { get; set; } = "";
        public LitigationLevel SessionLitigationLevel { get; set; } = LitigationLevel.FirstInstance;
        public string CaseNumber { get; set; } = "";
        public string CaseSubject { get; set; } = "";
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
        public string SessionStageNumberDisplay => LegalCaseSession.BuildSessionStageTitleDisplay(
            SessionLitigationLevel,
            SessionNumber);
    }
}
