namespace IxreNor.Entities;

/// <summary>
/// نوع الجهة أو المحكمة التي تنظر القضية
/// </summary>
public enum LegalCourtType
{
    /// <summary>
    /// غير معروف
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// محكمة عامة
    /// </summary>
    GeneralCourt = 1,

    /// <summary>
    /// محكمة أحوال شخصية
    /// </summary>
    PersonalStatusCourt = 2,

    /// <summary>
    /// محكمة جزائية
    /// </summary>
    CriminalCourt = 3,

    /// <summary>
    /// محكمة تجارية
    /// </summary>
    CommercialCourt = 4,

    /// <summary>
    /// محكمة عمالية
    /// </summary>
    LaborCourt = 5,

    /// <summary>
    /// محكمة أو دائرة تنفيذ
    /// </summary>
    EnforcementCourt = 6,

    /// <summary>
    /// مجلس القضاء الإداري
    /// </summary>
    BoardOfGrievances = 7,

    /// <summary>
    /// محكمة الاستئناف
    /// </summary>
    CourtOfAppeal = 8,

    /// <summary>
    /// محكمة النقض
    /// </summary>
    SupremeCourt = 9,
}
