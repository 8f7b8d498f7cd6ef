/*
 * Defines the internal Hidden.* keys that BuildAuthContextAsync derives from role names and
 * appends to a user's permission list, plus helpers that tell such keys apart from ordinary ones.
 * The Scope* extension methods look these keys up ignoring case, while EffectivePermissionsForUi
 * removes them through WithoutHidden so they never reach user-facing lists or counts. Merge unions
 * key sets ignoring case and skips null sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxreNor.Infrastructure.Auth;

/// <summary>
/// مفاتيح داخلية (مخفقات) تُمنح تلقائياً بناءً على الدور ـRole→Hidden.
/// هذه المفاتيح مشتقة من الدور ولا تظهر في واجهات الصلاحيات.
/// </summary>
public static class HiddenPermissions
{
    /// <summary>
    /// Every key constant below starts with this prefix, which is what IsHidden tests for, ignoring
    /// case: "hidden.finance.all" counts as hidden, while a blank or null key never does, so
    /// WithoutHidden keeps it. A null key list passed to WithoutHidden is treated as empty.
    /// </summary>
    public const string Prefix = "Hidden.";

    /// <summary>رؤية كاملة للحسابات.</summary>
    public const string Finance_All = "Hidden.Finance.All";

    /// <summary>عدم رؤية أي قسم عام غير تعريفات الحسابات (لا قضايا/جلسات/مهام/نماذج/تقارير/صفحة رئيسية)، إلا ما يتبع الحسابات (أمر دفع، سند...). المحاسب.</summary>
    public const string NonFinance_None = "Hidden.NonFinance.None";

    /// <summary>عدم رؤية قسم الحسابات/أي شيء مرتبط به (المحامي المساعد).</summary>
    public const string Finance_None = "Hidden.Finance.None";

    /// <summary>لا يرى إلا القضايا التي قام بإنشائها هو أو أحد أعضاء فريق من فرقه (المحامي عموماً).</summary>
    public const string Clients_TeamOnly = "Hidden.Clients.TeamOnly";

    /// <summary>مجرد قراءة القضايا (المحامي المساعد).</summary>
    public const string Clients_TeamRead = "Hidden.Clients.Team.Read";

    /// <summary>تحرير متقدم على قضايا الفريق (Edit/Toggle/Transfer/Delete وفق قاعدة العرض) — للمحامي الأول والمحامي.</summary>
    public const string Clients_TeamWrite = "Hidden.Clients.Team.Write";

    /// <summary>إظهار زر إعادة تعيين داتا فاكتري (لـ sysroot).</summary>
    public const string System_DataFactoryReset = "Hidden.System.DataFactoryReset";

    /// <summary>هل المفتاح داخلي (مخفيَّ عن واجهات الصلاحيات)؟</summary>
    public static bool IsHidden(string key) => !string.IsNullOrWhiteSpace(key) && key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>ترجع قائمة المفاتيح بعد إزالة كل ما هو داخلي (Hidden.*).</summary>
    public static IEnumerable<string> WithoutHidden(IEnumerable<string> keys)
        => (keys ?? Array.Empty<string>()).Where(k => !IsHidden(k));

    /// <summary>دمج مجموعات من المفاتيح مع إزالة التكرار.</summary>
    public static IEnumerable<string> Merge(params IEnumerable<string>[] sets)
        => new HashSet<string>(
            sets
                .Where(s => s != null)
                .SelectMany(s => s!),
            StringComparer.OrdinalIgnoreCase);
}
