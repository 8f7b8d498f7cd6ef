using System.Windows.Threading;
using IxreNor.Entities;

namespace IxreNor.ViewModels;

/// <summary>
/// فترة تصفية الجلسات
/// </summary>
public enum SessionFilterPeriod
{
    /// <summary>
    /// اليوم
    /// </summary>
    Today = 0,

    /// <summary>
    /// هذا الأسبوع
    /// </summary>
    ThisWeek = 1,

    /// <summary>
    /// هذا الشهر
    /// </summary>
    ThisMonth = 2
}
