/*
 * The fixed priority keys stored in InternalTask.Priority, and their Arabic labels.
 */
namespace IxreNor.Entities;

public static class InternalTaskPriority
{
    /// <summary>Low priority.</summary>
    public const string Low = "Low";

    /// <summary>Normal priority (the column default).</summary>
    public const string Normal = "Normal";

    /// <summary>High priority.</summary>
    public const string High = "High";

    /// <summary>Urgent priority.</summary>
    public const string Urgent = "Urgent";

    /// <summary>Arabic label of a priority key; an unknown key is returned as given, blank as "-".</summary>
    public static string ToArabic(string? priority) => priority switch
    {
        Low => "منخفضة",
        Normal => "عادية",
        High => "عالية",
        Urgent => "عاجلة",
        _ => string.IsNullOrWhiteSpace(priority) ? "-" : priority
    };
}
