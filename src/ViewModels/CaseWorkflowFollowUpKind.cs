using IxreNor.Entities;

namespace IxreNor.ViewModels;

/// <summary>يطابق المسارات الظاهرة في نافذة برنامج العدل عند بند «إمكانيات».</summary>
public enum CaseWorkflowFollowUpKind
{
    /// <summary>حجز للحكم — يتّبع تقدّم التواريخ؛ لا نطرح الحكم ضمن هذه التهيئة.</summary>
    ReservedForJudgment = 0,

    /// <summary>إدخال حكم أو الطعن — لأجل صدور حكم في الدرجة التي تُسجَّل الآن.</summary>
    PostJudgmentDecision = 1,

    /// <summary>متابعة التنفيذ — يُطبَّق عند الحالة المناسبة فقط.</summary>
    Enforcement = 2
}
