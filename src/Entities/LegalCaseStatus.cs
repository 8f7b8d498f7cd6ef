namespace IxreNor.Entities;

/// <summary>
/// حالة القضية القانونية
/// </summary>
public enum LegalCaseStatus
{
    /// <summary>
    /// غير معروفة
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// مسجلة (قيد التقديم)
    /// </summary>
    Registered = 1,

    /// <summary>
    /// قيد النظر
    /// </summary>
    InProgress = 2,

    /// <summary>
    /// معلّقة
    /// </summary>
    Suspended = 3,

    /// <summary>
    /// مغلقة
    /// </summary>
    Closed = 10,

    /// <summary>
    /// منفذة
    /// </summary>
    Executed = 11,

    /// <summary>
    /// مغلقة بالتنازل
    /// </summary>
    ClosedByWaiver = 12,

    /// <summary>
    /// مفتوحة
    /// </summary>
    Open = 20,

    /// <summary>
    /// مؤجلة
    /// </summary>
    Postponed = 21,

    /// <summary>
    /// صدر حكم
    /// </summary>
    JudgmentIssued = 22,

    /// <summary>
    /// حكم مبرم
    /// </summary>
    FinalJudgment = 23,

    /// <summary>
    /// تمت تسوية القضية
    /// </summary>
    Settled = 24,

    /// <summary>
    /// مغلقة بالدفع
    /// </summary>
    ClosedByPayment = 25,

    /// <summary>
    /// مردودة في الأساس
    /// </summary>
    DismissedOnMerits = 26,

    /// <summary>
    /// منتهية لأسباب إجرائية
    /// </summary>
    EndedForProceduralReasons = 27,

    /// <summary>
    /// مسحوبة
    /// </summary>
    Withdrawn = 28,

    /// <summary>
    /// الطعن في القرار
    /// </summary>
    AppealFiled = 29,

    /// <summary>
    /// الطعن بالنقض
    /// </summary>
    CassationFiled = 30,

    /// <summary>
    /// قيد التنفيذ
    /// </summary>
    UnderEnforcement = 31,

    /// <summary>
    /// محجوزة للحكم
    /// </summary>
    ReservedForJudgment = 32,

    /// <summary>
    /// حذف الدعوى من دفتر الدعاوى
    /// </summary>
    StruckOut=33
}
