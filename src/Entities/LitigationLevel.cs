/*
 * Names the court level at which a case is heard.
 */
namespace IxreNor.Entities;

/// <summary>
/// مستوى التقاضي
/// </summary>
public enum LitigationLevel
{
    /// <summary>
    /// Zero is the default, meaning no level set.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// البداية
    /// </summary>
    FirstInstance = 1,

    /// <summary>
    /// استئناف
    /// </summary>
    Appeal = 2,

    /// <summary>
    /// نقض
    /// </summary>
    Supreme = 3,
}
