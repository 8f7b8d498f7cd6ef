/*
 * Lists the branches of law a case can belong to, each numbered explicitly so the values stay
 * fixed if members are reordered.
 */
namespace IxreNor.Entities;

/// <summary>
/// نوع الدعوى
/// </summary>
public enum LegalCaseType
{
    /// <summary>
    /// Zero is the default value, so a case with no type chosen reads as Unknown.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// قضايا الأحوال الشخصية
    /// </summary>
    PersonalStatus = 1,

    /// <summary>
    /// القضايا الجزائية
    /// </summary>
    Criminal = 2,

    /// <summary>
    /// القضايا التجارية
    /// </summary>
    Commercial = 3,

    /// <summary>
    /// القضايا العمالية
    /// </summary>
    Labor = 4,

    /// <summary>
    /// القضايا المدنية
    /// </summary>
    Civil = 5,

    /// <summary>
    /// القضايا الخاصة
    /// </summary>
    Specialized = 6,

    /// <summary>
    /// القضايا الإدارية
    /// </summary>
    Administrative = 7,
}
