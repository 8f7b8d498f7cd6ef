namespace IxreNor.Entities;

/// <summary>
/// حالة الجلسة داخل القضية القانونية
/// </summary>
public enum LegalCaseSessionStatus
{
    /// <summary>
    /// مجدولة
    /// </summary>
    Scheduled = 1,

    /// <summary>
    /// منعقدة
    /// </summary>
    Completed = 2,

    /// <summary>
    /// مؤجلة
    /// </summary>
    Postponed = 3,

    /// <summary>
    /// ملغية
    /// </summary>
    Canceled = 4
}
