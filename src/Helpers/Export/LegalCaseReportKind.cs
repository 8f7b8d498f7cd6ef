namespace IxreNor.Helpers.Export;

/// <summary>
/// نوع التقرير المطلوب: ملف قضية (كل المستندات) أو سجل جلسات فقط.
/// </summary>
public enum LegalCaseReportKind
{
    /// <summary>القضية كاملة — دليل بما في ذلك الجلسات.</summary>
    Case = 1,

    /// <summary>سجل متابعة الجلسات فقط.</summary>
    Sessions = 2
}
