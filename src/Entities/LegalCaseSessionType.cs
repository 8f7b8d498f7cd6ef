/*
 * Lists the kinds of hearing a case session can be, each with an explicit number.
 */
namespace IxreNor.Entities;

/// <summary>
/// نوع الجلسة
/// </summary>
public enum LegalCaseSessionType
{
    /// <summary>
    /// Zero covers a session whose kind was never set, since that is the enum default.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// جلسة أولى
    /// </summary>
    FirstSession = 1,

    /// <summary>
    /// جلسة مرافعة
    /// </summary>
    Pleading = 2,

    /// <summary>
    /// جلسة نظر دعوى واستصدار الحكم
    /// </summary>
    Judgment = 3,

    /// <summary>
    /// جلسة خبير
    /// </summary>
    Expert = 4,

    /// <summary>
    /// جلسة أخرى
    /// </summary>
    Other = 5
}
