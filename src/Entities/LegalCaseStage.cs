namespace IxreNor.Entities;

/// <summary>
/// الطور الحالي للقضية
/// </summary>
public enum LegalCaseStage
{
    /// <summary>
    /// تسجيل الدعوى
    /// </summary>
    Registration = 1,

    /// <summary>
    /// ترافع
    /// </summary>
    Pleading = 2,

    /// <summary>
    /// حكم
    /// </summary>
    Judgment = 3,

    /// <summary>
    /// اعتراض
    /// </summary>
    Objection = 4,

    /// <summary>
    /// تنفيذ
    /// </summary>
    Enforcement = 5
}
